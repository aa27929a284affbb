// Stand-in for Unity's Input System package (UnityEngine.InputSystem, UnityEngine.InputSystem.Controls).
// Keyboard.current and Mouse.current always exist. The host presses keys and buttons through the
// stand-in's own ButtonControl.Press()/Release() (and Vector2Control.Set); wasPressedThisFrame and
// wasReleasedThisFrame hold during the next EngineLoop.Frame and are reset at its end.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    // The per-frame flags of all controls (the stand-in's own).
    internal static class InputState
    {
        internal static readonly List<ButtonControl> s_touched = new List<ButtonControl>();
        internal static void EndFrame()
        {
            foreach (var b in s_touched) { b.m_pressedThisFrame = false; b.m_releasedThisFrame = false; }
            s_touched.Clear();
            Mouse.current.delta.Set(Vector2.zero);
            Mouse.current.scroll.Set(Vector2.zero);
        }
        internal static void ResetAll()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            s_touched.Clear();
        }
    }

    public abstract class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName => name;
        public string path => "/" + name;
        public InputDevice device { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        public bool added => true;
        public bool enabled => true;
        public int deviceId { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> m_keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None && !m_keys.ContainsKey(k)) m_keys[k] = new KeyControl { keyCode = k, name = k.ToString(), device = this };
        }

        public KeyControl this[Key key] => m_keys.TryGetValue(key, out var c) ? c : null;
        public IEnumerable<KeyControl> allKeys => m_keys.Values;
        public ButtonControl anyKey
        {
            get
            {
                var any = new ButtonControl { name = "anyKey", device = this };
                foreach (var k in m_keys.Values)
                {
                    if (k.isPressed) any.m_pressed = true;
                    if (k.wasPressedThisFrame) any.m_pressedThisFrame = true;
                    if (k.wasReleasedThisFrame) any.m_releasedThisFrame = true;
                }
                return any;
            }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B]; public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D]; public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H]; public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J]; public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T]; public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V]; public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0]; public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6]; public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2]; public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4]; public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public ButtonControl forwardButton { get; } = new ButtonControl { name = "forwardButton" };
        public ButtonControl backButton { get; } = new ButtonControl { name = "backButton" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        public Mouse() { name = "Mouse"; }
        public void WarpCursorPosition(Vector2 position) => this.position.Set(position);
    }
}

namespace UnityEngine.InputSystem
{
    // Input actions: an action is pressed and released like a button (by the host, through the
    // stand-in's own Press()/Release()).
    public class InputAction
    {
        readonly ButtonControl m_button = new ButtonControl();
        public InputAction(string name = null) { this.name = name ?? ""; m_button.name = this.name; }
        public string name { get; }
        public bool enabled { get; private set; } = true;
        public bool triggered => m_button.wasPressedThisFrame;
        public bool WasPressedThisFrame() => m_button.wasPressedThisFrame;
        public bool WasReleasedThisFrame() => m_button.wasReleasedThisFrame;
        public bool WasPerformedThisFrame() => m_button.wasPressedThisFrame;
        public bool IsPressed() => m_button.isPressed;
        public bool IsInProgress() => m_button.isPressed;
        public TValue ReadValue<TValue>() where TValue : struct
            => typeof(TValue) == typeof(float) ? (TValue)(object)m_button.ReadValue() : default;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>The stand-in's own: presses the action's button.</summary>
        public void Press() => m_button.Press();
        /// <summary>The stand-in's own: releases the action's button.</summary>
        public void Release() => m_button.Release();
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly Dictionary<string, InputAction> m_actions = new Dictionary<string, InputAction>();
        public IEnumerable<InputAction> actions => m_actions.Values;
        // The stand-in makes an action the first time it is asked for by name.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (string.IsNullOrEmpty(actionNameOrId)) return null;
            var key = actionNameOrId.Contains("/") ? actionNameOrId.Substring(actionNameOrId.LastIndexOf('/') + 1) : actionNameOrId;
            if (!m_actions.TryGetValue(key, out var a)) m_actions[key] = a = new InputAction(key);
            return a;
        }
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public void Enable() { }
        public void Disable() { }
    }

    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset m_actions;
        public InputActionAsset actions { get => m_actions ?? (m_actions = ScriptableObject.CreateInstance<InputActionAsset>()); set => m_actions = value; }
        public string currentActionMap { get; set; } = "Movement";
        public void ActivateInput() { }
        public void DeactivateInput() { }
    }
}

namespace UnityEngine.InputSystem
{
    // The Input System's entry: state events are applied at once (the stand-in has no event queue).
    public static class InputSystem
    {
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device is Mouse m && state is LowLevel.MouseState ms)
            {
                Apply(m.leftButton, (ms.buttons & 1) != 0);
                Apply(m.rightButton, (ms.buttons & 2) != 0);
                Apply(m.middleButton, (ms.buttons & 4) != 0);
                m.position.Set(ms.position);
                m.delta.Set(ms.delta);
                m.scroll.Set(ms.scroll);
            }
        }
        static void Apply(ButtonControl b, bool down) { if (down) b.Press(); else b.Release(); }
        public static void Update() { }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public struct MouseState
    {
        public Vector2 position, delta, scroll;
        public ushort buttons;
        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var bit = (ushort)(1 << (int)button);
            if (state) buttons |= bit; else buttons &= (ushort)~bit;
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal bool m_pressed, m_pressedThisFrame, m_releasedThisFrame;
        public bool isPressed => m_pressed;
        public bool wasPressedThisFrame => m_pressedThisFrame;
        public bool wasReleasedThisFrame => m_releasedThisFrame;
        public override float ReadValue() => m_pressed ? 1f : 0f;

        /// <summary>The stand-in's own: presses the control (wasPressedThisFrame holds for the next frame).</summary>
        public void Press()
        {
            if (m_pressed) return;
            m_pressed = true; m_pressedThisFrame = true;
            InputState.s_touched.Add(this);
        }
        /// <summary>The stand-in's own: releases the control.</summary>
        public void Release()
        {
            if (!m_pressed) return;
            m_pressed = false; m_releasedThisFrame = true;
            InputState.s_touched.Add(this);
        }
        /// <summary>The stand-in's own: Press then Release, both seen in the next frame.</summary>
        public void Tap() { Press(); m_pressed = false; m_releasedThisFrame = true; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        public int scanCode => (int)keyCode;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 m_value;
        public override Vector2 ReadValue() => m_value;
        public AxisControl x => new AxisControl(m_value.x);
        public AxisControl y => new AxisControl(m_value.y);
        /// <summary>The stand-in's own: sets the value.</summary>
        public void Set(Vector2 value) => m_value = value;
    }

    public class AxisControl : InputControl<float>
    {
        readonly float m_value;
        public AxisControl() { }
        internal AxisControl(float v) { m_value = v; }
        public override float ReadValue() => m_value;
    }
}
