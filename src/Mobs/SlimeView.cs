/*
 * Keeps one hidden object alive across scene loads; its OnGUI paints a translucent green tint over
 * the screen while On is set.
 */
using UnityEngine;

namespace MineCompany.Mobs;

// While On is set, drape a dim, pulsing green wash over the whole viewport.
internal class SlimeView : MonoBehaviour
{
    internal static bool On;
    private static SlimeView instance;

    internal static void Ensure()
    {
        // Every call clears On, even when the instance already exists.
        On = false;
        if (instance != null) return;
        var go = new GameObject("MineCompanySlimeView") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        instance = go.AddComponent<SlimeView>();
    }

    private void OnGUI()
    {
        if (!On || Event.current.type != EventType.Repaint) return;
        // Alpha swings between 0.36 and 0.48, one cycle about every 1.26 seconds.
        float a = 0.42f + 0.06f * Mathf.Sin(Time.time * 5f);
        GUI.color = new Color(0.35f, 0.8f, 0.3f, a);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        // Restores the tint so later GUI drawing isn't green.
        GUI.color = Color.white;
    }
}
