// Stand-in for Unity's Input System package (UnityEngine.InputSystem, UnityEngine.InputSystem.Controls).
// Keyboard.current and Mouse.current always exist. The host presses keys and buttons through the
// stand-in's own ButtonControl.Press()/Release() (and Vector2Control.Set); wasPressedThisFrame
// holds during the next EngineLoop.Frame and is reset at its end. Queued state events are applied
// when the next frame starts.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    // The per-frame flags of all controls (the stand-in's own).
    internal static class InputState
    {
        internal static readonly List<ButtonControl> s_touched = new List<ButtonControl>();
        internal static readonly List<Action> s_queued = new List<Action>();
        internal static void BeginFrame()
        {
            var batch = s_queued.ToArray();
            s_queued.Clear();
            foreach (var e in batch) e();
        }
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
            s_queued.Clear();
        }
    }

    public abstract class InputControl
    {
        public string name { get; internal set; } = "";
        public InputDevice device { get; internal set; }
    }

    public class InputDevice : InputControl
    {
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

        public KeyControl escapeKey => this[Key.Escape];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        public Mouse() { name = "Mouse"; }
    }
}

namespace UnityEngine.InputSystem
{
    // Input actions: an action is pressed and released like a button, its own or the control it is
    // bound to (the stand-in's own InputActionAsset.Bind).
    public class InputAction
    {
        readonly ButtonControl m_button = new ButtonControl();
        internal Func<ButtonControl> m_bound;
        public InputAction(string name = null) { this.name = name ?? ""; m_button.name = this.name; }
        public string name { get; }
        ButtonControl Control => m_bound?.Invoke() ?? m_button;
        public bool WasPressedThisFrame() => Control.wasPressedThisFrame;
        internal bool WasReleasedThisFrame() => Control.m_releasedThisFrame;
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly Dictionary<string, InputAction> m_actions = new Dictionary<string, InputAction>();
        // The stand-in makes an action the first time it is asked for by name.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (string.IsNullOrEmpty(actionNameOrId)) return null;
            var key = actionNameOrId.Contains("/") ? actionNameOrId.Substring(actionNameOrId.LastIndexOf('/') + 1) : actionNameOrId;
            if (!m_actions.TryGetValue(key, out var a)) m_actions[key] = a = new InputAction(key);
            return a;
        }
        internal void Bind(string action, Func<ButtonControl> control) => FindAction(action).m_bound = control;
    }

    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset m_actions;
        public InputActionAsset actions { get => m_actions ?? (m_actions = ScriptableObject.CreateInstance<InputActionAsset>()); set => m_actions = value; }
    }
}

namespace UnityEngine.InputSystem
{
    // The Input System's entry: state events are applied when the next frame starts, so that its
    // Updates see them.
    public static class InputSystem
    {
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device is Mouse m && state is LowLevel.MouseState ms) InputState.s_queued.Add(() =>
            {
                Apply(m.leftButton, (ms.buttons & 1) != 0);
                Apply(m.rightButton, (ms.buttons & 2) != 0);
                Apply(m.middleButton, (ms.buttons & 4) != 0);
                m.position.Set(ms.position);
                m.delta.Set(ms.delta);
                m.scroll.Set(ms.scroll);
            });
        }
        static void Apply(ButtonControl b, bool down) { if (down) b.Press(); else b.Release(); }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum MouseButton { Left }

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
    public class ButtonControl : InputControl
    {
        internal bool m_pressed, m_pressedThisFrame, m_releasedThisFrame;
        public bool wasPressedThisFrame => m_pressedThisFrame;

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
    }

    public class Vector2Control : InputControl
    {
        Vector2 m_value;
        /// <summary>The stand-in's own: sets the value.</summary>
        public void Set(Vector2 value) => m_value = value;
    }
}
