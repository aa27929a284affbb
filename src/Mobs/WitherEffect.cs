/*
 * Runs the wither effect on the local player through one hidden object that survives scene loads
 * and is created on the first Apply. Apply sets or extends an end time, Update deals
 * Plugin.WitherTick damage once a second until that time, and OnGUI draws a pulsing dark vignette
 * for as long as the effect lasts. If there is no local player, or that player is dead, the effect
 * ends at once.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
/// The wither effect on the local player: it deals damage once a second until it wears
/// off, and darkens the edges of the screen meanwhile.
/// </summary>
internal class WitherEffect : MonoBehaviour
{
    private static WitherEffect instance;
    private static Texture2D vignette;
    private float until;
    private float nextTick;

    internal static bool On => instance != null && Time.time < instance.until;

    internal static void Apply(float seconds)
    {
        if (instance == null)
        {
            var p = new GameObject("MineCompanyWither") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(p);
            instance = p.AddComponent<WitherEffect>();
        }
        // The first tick comes a second after withering begins.
        if (!On) instance.nextTick = Time.time + 1f;
        // Max never shortens a running effect: with 4 s left, a new 3 s hit leaves the end time
        // where it was.
        instance.until = Mathf.Max(instance.until, Time.time + seconds);
        Plugin.Log.LogInfo($"Withered for {seconds:F0} s");
    }

    private void Update()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null || p.isPlayerDead) { until = 0; return; }
        if (!On || Time.time < nextTick) return;
        nextTick = Time.time + 1f;
        p.DamagePlayer(Plugin.WitherTick);
    }

    private void OnGUI()
    {
        if (!On || Event.current.type != EventType.Repaint) return;
        if (vignette == null)
        {
            vignette = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            vignette.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // d is the distance from the centre, scaled so the middle of an edge is about 1.
                // Alpha rises from 0 at d = .45 to 1 at d = 1.05, so the centre stays clear and
                // the corners (d near 1.4) are fully dark.
                var d = new Vector2((x + .5f) / 64 - .5f, (y + .5f) / 64 - .5f).magnitude * 2f;
                vignette.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((d - .45f) / .6f)));
            }
            vignette.Apply();
        }
        // left fades the vignette over the final second. Max keeps it at 30% or more until the
        // end, and pulse swings it between half and full strength.
        var left = Mathf.Clamp01(until - Time.time);
        var pulse = 0.75f + .25f * Mathf.Sin(Time.time * 6f);
        GUI.color = new Color(.07f, .05f, .06f, .95f * pulse * Mathf.Max(left, .3f));
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), vignette);
        GUI.color = Color.white;
    }
}
