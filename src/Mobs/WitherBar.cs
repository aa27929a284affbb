using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
/// The wither's name and health, across the top of the screen, as vanilla's boss bar is:
/// shown while a living wither is within range. Nothing is drawn at any other time.
/// </summary>
internal class WitherBar : MonoBehaviour
{
    private static WitherBar instance;
    private static Texture2D white;
    private GUIStyle style;

    internal static void Ensure()
    {
        if (instance != null) return;
        var p = new GameObject("MineCompanyWitherBar") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(p);
        instance = p.AddComponent<WitherBar>();
    }

    /// <summary>The wither worth showing: alive, within 80 m, and the nearest to the player
    /// (or to the spectated player, once dead).</summary>
    internal static WitherAI Shown()
    {
        // Null until a local player exists, as in menus; nothing is drawn then.
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null) return null;
        var at = me.isPlayerDead && me.spectatedPlayerScript != null
            ? me.spectatedPlayerScript.transform.position : me.transform.position;
        // The 80 m limit is checked before sorting, so a far wither never shows even when it is
        // the only one.
        return WitherAI.All.Where(w => w != null && !w.isEnemyDead && Vector3.Distance(w.transform.position, at) < 80f)
            .OrderBy(w => Vector3.Distance(w.transform.position, at)).FirstOrDefault();
    }

    private void OnGUI()
    {
        // OnGUI runs once per event; drawing only on Repaint avoids doing the layout work several
        // times a frame.
        if (Event.current.type != EventType.Repaint) return;
        var w = Shown();
        if (w == null) return;
        white ??= Texture2D.whiteTexture;
        if (style == null) style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        // The label scales with the screen, e.g. 1080 px high gives a 24 px font.
        style.fontSize = Mathf.RoundToInt(Screen.height / 45f);
        var width = Screen.width * 0.4f;
        var bar = Screen.height * 0.014f;
        var x = (Screen.width - width) / 2f;
        var y = Screen.height * 0.06f;
        style.normal.textColor = Color.white;
        GUI.Label(new Rect(0, y - style.fontSize * 1.6f, Screen.width, style.fontSize * 1.5f), "Wither", style);
        GUI.color = new Color(0.12f, 0.02f, 0.15f, 0.85f);
        // The dark backing is two pixels larger on each side, so it frames the fill as a border.
        GUI.DrawTexture(new Rect(x - 2, y - 2, width + 4, bar + 4), white);
        GUI.color = new Color(0.66f, 0.12f, 0.8f, 1f);
        // The fill width is the bar width times Health01, so full health spans 40% of the screen
        // and zero draws nothing.
        GUI.DrawTexture(new Rect(x, y, width * w.Health01, bar), white);
        GUI.color = Color.white;
    }
}
