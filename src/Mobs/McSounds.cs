/*
 * Loads named sounds from the local Minecraft install and generates fallback noise clips. It finds
 * the asset index through the version json beside the jar, then looks up each sound's hash in that
 * index and reads the hashed ogg object. Loading runs as a coroutine on one hidden holder that
 * persists across scenes. Clips land in a static dictionary, so Get returns null until a sound has
 * finished loading, or if it was never found. Fuse and Static are built on first use and then
 * cached.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace MineCompany.Mobs;

// Minecraft's own sounds, read by hash from the local install's asset objects, plus generated fallbacks.
public class McSounds : MonoBehaviour
{
    static McSounds instance;
    /// <summary>
    /// Keyed by the short name given to Load, such as "mob/silverfish/say1", with no
    /// "minecraft/sounds/" prefix and no ".ogg".
    /// </summary>
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    static AudioClip hiss;
    static AudioClip staticClip;

    public static AudioClip Get(string name)
    {
        AudioClip clip;
        return clips.TryGetValue(name, out clip) ? clip : null;
    }

    // The creeper fuse: Minecraft's sound if it was loaded, otherwise the hand-made hiss.
    public static AudioClip Fuse => Get("random/fuse") ?? hiss ?? (hiss = Hiss());

    internal static void Load(params string[] names)
    {
        // The holder is made only once; every later Load call starts a further LoadAll coroutine
        // on it.
        if (instance == null)
        {
            var holder = new GameObject("MineCompanySounds") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<McSounds>();
        }
        instance.StartCoroutine(instance.LoadAll(names));
    }

    IEnumerator LoadAll(string[] names)
    {
        string index = AssetIndex();
        // With no index found, nothing is loaded and nothing is logged.
        if (index == null) yield break;
        if (Plugin.ForceFallbackArt) yield break; // Testing the hand-made sounds
        string json = File.ReadAllText(index);
        int loaded = 0;
        foreach (string name in names)
        {
            // Captures the 40-hex-digit hash of the entry "minecraft/sounds/<name>.ogg"; the
            // pattern expects "hash" to be the first key of that entry.
            Match m = Regex.Match(json, "\"minecraft/sounds/" + Regex.Escape(name) + "\\.ogg\"\\s*:\\s*\\{\\s*\"hash\"\\s*:\\s*\"([0-9a-f]{40})\"");
            if (!m.Success) continue;
            string hash = m.Groups[1].Value;
            // Objects sit in a folder named after the hash's first two characters: hash "ab12…"
            // maps to objects/ab/ab12….
            string file = Path.Combine(McAssets.MinecraftDir, "assets", "objects", hash.Substring(0, 2), hash);
            if (!File.Exists(file)) continue;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + file.Replace('\\', '/'), AudioType.OGGVORBIS))
            {
                // Each request is awaited before the next starts, so sounds load one at a time.
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Sound " + name + ": " + req.error);
                    continue;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = "minecraft/" + name;
                clips[name] = clip;
                loaded++;
            }
        }
        Plugin.Log.LogInfo(string.Format("Loaded {0} of {1} Minecraft sounds", loaded, names.Length));
    }

    // The sound index the jar points to, in the client's own assets folder
    static string AssetIndex()
    {
        string jar = McAssets.JarPath;
        if (jar == null) return null;
        string json = Path.ChangeExtension(jar, ".json");
        if (!File.Exists(json)) return null;
        // Reads the id inside the version json's "assetIndex" object; [^}]* keeps the match within
        // that object.
        Match m = Regex.Match(File.ReadAllText(json), "\"assetIndex\"\\s*:\\s*\\{[^}]*\"id\"\\s*:\\s*\"([^\"]+)\"");
        if (!m.Success) return null;
        string index = Path.Combine(McAssets.MinecraftDir, "assets", "indexes", m.Groups[1].Value + ".json");
        return File.Exists(index) ? index : null;
    }

    // Generated static, made once and kept
    public static AudioClip Static => staticClip ?? (staticClip = StaticNoise());

    // Two seconds of filtered white noise with the odd pop
    static AudioClip StaticNoise()
    {
        int rate = 44100;
        int n = rate * 2;
        float[] data = new float[n];
        // A fixed seed gives the same clip on every run.
        var rng = new System.Random(11);
        float last = 0f;
        for (int i = 0; i < n; i++)
        {
            float white = (float)(rng.NextDouble() * 2 - 1);
            // Subtracting 0.6 of the previous white sample tilts the noise toward higher
            // frequencies.
            float s = white - last * 0.6f;
            last = white;
            // About one sample in 900 gets a pop of up to ±2, and the clamp keeps the sum within
            // ±1.
            float pop = rng.Next(900) == 0 ? (float)(rng.NextDouble() * 2 - 1) * 2f : 0f;
            data[i] = Mathf.Clamp(s * 0.4f + pop, -1f, 1f);
        }
        AudioClip clip = AudioClip.Create("MineCompanyStatic", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static AudioClip Hiss()
    {
        int rate = 44100;
        // 44100 × 3 / 2 gives 66150 samples, which is 1.5 seconds.
        int n = rate * 3 / 2;
        float[] data = new float[n];
        var rng = new System.Random(7);
        float last = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / n;
            // Filtered noise with a quick fade-in and a gentle swell
            float white = (float)(rng.NextDouble() * 2 - 1);
            float lp = white - last * 0.85f;
            last = white;
            // At t = 0 the envelope is 0, reaching 0.75 at t = 1/6, about 0.25 s. It then swells
            // linearly to 1.0 at the end.
            float env = Mathf.Min(1f, t * 6f) * (0.7f + 0.3f * t);
            data[i] = lp * 0.35f * env;
        }
        AudioClip clip = AudioClip.Create("MineCompanyHiss", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
