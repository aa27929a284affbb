/*
 * Shows a crafting panel for a player at the crafting table and routes recipe clicks to Crafting.
 * Show frees the cursor and freezes the player's look and move input. Update closes the panel when
 * the table is gone, when the player is more than 4 units from it or dead, when Escape is pressed,
 * or when the player interacts after a short delay. Draw runs in each GUI pass and lists every
 * recipe, enabling its button only when Crafting.CanCraft succeeds at the table. Close gives back
 * input and relocks the cursor.
 */
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineCompany;

/// Crafting table panel, drawn with IMGUI while the player's look and move input are disabled.
internal static class CraftMenu
{
    static PlayerControllerB player;
    static Vector2 scroll;
    static GUIStyle label, button, title;
    /// <summary>
    /// Time of the last Show. Update ignores the interact input for 0.2 seconds after it, so the
    /// press that opened the panel cannot close it straight away.
    /// </summary>
    static float openedAt;

    public static bool Open { get; private set; }

    public static void Show(PlayerControllerB p)
    {
        Open = true;
        player = p;
        openedAt = Time.time;
        p.disableLookInput = true;
        p.disableMoveInput = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public static void Close()
    {
        // Returning when already closed means a second Close in the same frame, from Draw and
        // Update, leaves input and cursor alone.
        if (!Open) return;
        Open = false;
        if (player != null) { player.disableLookInput = false; player.disableMoveInput = false; }
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    public static void Update(PlayerControllerB p)
    {
        var kb = Keyboard.current;
        if (Crafting.Table == null || Vector3.Distance(p.transform.position, Crafting.Table.position) > 4
            || p.isPlayerDead || kb?.escapeKey.wasPressedThisFrame == true
            || (Time.time - openedAt > 0.2f && Mining.Interact()))
            Close();
    }

    public static void Draw()
    {
        if (Crafting.Table == null) { Close(); return; }
        // Scale against a 720-pixel-high layout. On a 1080-pixel screen s is 1.5, so the panel is
        // 840 by 705 and the title uses 30-point text.
        float s = Screen.height / 720f;
        // Styles are built once and kept. Font sizes are set again on every call, so they follow
        // changes in screen height.
        label ??= new GUIStyle(GUI.skin.label) { wordWrap = true };
        button ??= new GUIStyle(GUI.skin.button);
        title ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        label.fontSize = button.fontSize = Mathf.RoundToInt(15 * s);
        title.fontSize = Mathf.RoundToInt(20 * s);

        float w = 560 * s, h = 470 * s;
        var r = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
        GUI.color = new Color(1, 1, 1, 0.97f);
        GUI.Box(r, ""); GUI.Box(r, "");

        GUILayout.BeginArea(new Rect(r.x + 12 * s, r.y + 10 * s, r.width - 24 * s, r.height - 20 * s));
        GUILayout.Label("Crafting table", title);
        GUILayout.Label("Blocks come from your block stock. Drop items (sticks, ingots, diamonds) on the floor next to the table.", label);
        scroll = GUILayout.BeginScrollView(scroll);
        var tablePos = Crafting.Table.position;
        for (int i = 0; i < Crafting.Recipes.Count; i++)
        {
            var recipe = Crafting.Recipes[i];
            bool ok = Crafting.CanCraft(recipe, tablePos, out var miss);
            GUILayout.BeginHorizontal();
            // Disabling the GUI greys out a button the player cannot afford. It is switched back
            // on before the label, so the cost text is drawn normally.
            GUI.enabled = ok;
            if (GUILayout.Button(recipe.Name, button, GUILayout.Width(170 * s), GUILayout.Height(30 * s)))
                Crafting.Craft(i);
            GUI.enabled = true;
            GUILayout.Label(ok ? recipe.Cost : recipe.Cost + "  <color=#ff7755>missing " + miss + "</color>", label);
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.Label("[E] or [Esc] to close", label);
        GUILayout.EndArea();
    }
}
