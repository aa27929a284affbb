/*
 * Finds the newest release-numbered Minecraft version folder under the launcher directory and
 * opens its jar once. It serves PNG entries from that jar as point-filtered Unity textures. It
 * falls back to painted art when there is no jar or no entry, or when fallback art is forced.
 * JarPath, Texture and JarFile all go through Jar(), so the jar, its path and Source are set
 * together on first use. Decoded textures are cached by name, and Tiled keeps separate
 * Repeat-wrapped copies. The material helpers switch HDRP materials into alpha-clip, transparent
 * or emissive setups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace MineCompany
{
    /// <summary>
    /// Your Minecraft. If a launcher version folder is found on this machine, the textures are
    /// read straight out of client.jar, in the player's actual version. Nothing is bundled and
    /// nothing is copied.
    /// When no Minecraft is installed, painted fallback art keeps the mod playable.
    /// </summary>
    public static class McAssets
    {
        private static ZipArchive jar;
        /// <summary>
        /// Set once the search has run. It is never reset, so a failed search leaves jar null for
        /// the rest of the run.
        /// </summary>
        private static bool searched;
        private static string jarPath;
        public static string Source { get; private set; } = "fallback art";

        /// <summary>
        /// Reading this triggers the one-time search, so it is null when no jar was found.
        /// </summary>
        public static string JarPath
        {
            get
            {
                Jar();
                return jarPath;
            }
        }

        public static string MinecraftDir
        {
            get
            {
                // An empty or whitespace setting falls back to .minecraft under the roaming
                // application data folder.
                var configured = Plugin.MinecraftDirConfig;
                return string.IsNullOrWhiteSpace(configured)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft")
                    : configured;
            }
        }

        private static ZipArchive Jar()
        {
            if (searched) return jar;
            // Set before the search so a missing folder or an exception is not retried on later
            // calls.
            searched = true;
            try
            {
                var versions = Path.Combine(MinecraftDir, "versions");
                if (!Directory.Exists(versions)) return null;
                // A folder qualifies only if its name is two or three numeric parts and it holds a
                // jar named after the folder. So 1.20.1 is picked up and 1.20.1-forge is skipped,
                // and the highest by Version wins.
                var best = Directory.GetDirectories(versions)
                    .Select(d => new { name = Path.GetFileName(d), dir = d, jar = Path.Combine(d, Path.GetFileName(d) + ".jar") })
                    .Where(v => File.Exists(v.jar) && Regex.IsMatch(v.name, @"^\d+(\.\d+){1,2}$"))
                    .OrderByDescending(v => Version(v.name))
                    .FirstOrDefault();
                if (best == null) return null;
                jar = ZipFile.OpenRead(best.jar);
                jarPath = best.jar;
                Source = $"Minecraft {best.name} (your install)";
                Plugin.Log.LogInfo($"Using Minecraft textures from {best.jar}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not open a Minecraft jar, using fallback art: {e.Message}");
                // Callers get null and use the fallback art.
                jar = null;
            }
            return jar;
        }

        private static long Version(string v)
        {
            long n = 0;
            foreach (var part in (v + ".0.0").Split('.').Take(3))
                n = n * 10000 + (long.TryParse(part, out var x) ? x : 0);
            return n;
        }

        // One decoded copy per texture, cached by name.
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        public static Texture2D Texture(string name, bool strip = false)
        {
            // The strip flag is part of the key, so the full image and the cropped copy of the
            // same name are cached apart.
            var key = strip ? name + " (strip)" : name;
            if (cache.TryGetValue(key, out var hit)) return hit;
            // A bare name like stone maps to textures/block/stone.png, while a name with a slash
            // such as item/stick is taken relative to textures.
            var entryPath = name.Contains("/")
                ? $"assets/minecraft/textures/{name}.png"
                : $"assets/minecraft/textures/block/{name}.png";

            byte[] bytes = null;
            var j = Jar();
            // Forcing fallback art skips the jar even when one is open, so bytes stay null.
            if (j != null && !Plugin.ForceFallbackArt)
            {
                var e = j.GetEntry(entryPath);
                if (e != null)
                {
                    using var s = e.Open();
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }

            Texture2D t;
            if (bytes != null)
            {
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the placeholder 2x2 texture to the PNG's size.
                t.LoadImage(bytes);
                // A taller-than-wide image is cut down to its top square unless the caller asked
                // for the full strip.
                if (t.height > t.width && !strip) Crop(ref t);
            }
            else t = Fallback.Paint(name);

            // Jar and fallback results both get point filtering and clamping. Whichever is cached
            // is returned later even if ForceFallbackArt changes.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = key;
            cache[key] = t;
            return t;
        }

        // ---- materials --------------------------------------------------------------------

        /// <summary>Alpha clip at the shader's own _AlphaCutoff. Opaque once it passes, so
        /// nothing sorts.</summary>
        public static void Cutout(Material m, bool doubleSided = false, float cutoff = 0.5f)
        {
            if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", doubleSided ? 1 : 0);
            HDMaterial.SetAlphaClipping(m, true);
            HDMaterial.SetAlphaCutoff(m, cutoff);
            // ValidateMaterial reapplies the HDRP keywords from the changed properties so the clip
            // settings reach the shader.
            HDMaterial.ValidateMaterial(m);
        }

        /// <summary>Real half-transparency. It costs a sort per surface.</summary>
        public static void Translucent(Material m, bool doubleSided = false)
        {
            if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", doubleSided ? 1 : 0);
            // true selects the transparent surface type.
            HDMaterial.SetSurfaceType(m, true);
            HDMaterial.ValidateMaterial(m);
        }

        /// <summary>The shader's own emission slot, scaled from the tint.</summary>
        public static void Glow(Material m, Texture t, Color tint, float strength)
        {
            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
            m.SetTexture("_EmissiveColorMap", t);
            // The emission colour is the tint times strength, e.g. a tint of rgb (1, 0.5, 0) at
            // strength 2 gives (2, 1, 0).
            m.SetColor("_EmissiveColor", tint * strength);
            if (m.HasProperty("_EmissiveExposureWeight")) m.SetFloat("_EmissiveExposureWeight", 0f);
            HDMaterial.ValidateMaterial(m);
        }

        /// <summary>
        /// A Repeat-wrapped copy, for meshes that TILE the texture instead of covering a cell once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> tiled = new Dictionary<string, Texture2D>();
        public static Texture2D Tiled(string name)
        {
            // The null check also catches a cached copy that Unity has destroyed, which is then
            // rebuilt.
            if (tiled.TryGetValue(name, out var t) && t != null) return t;
            // A copy is made so the cached Clamp-wrapped texture returned by Texture keeps its
            // wrap mode.
            t = UnityEngine.Object.Instantiate(Texture(name));
            t.name = name + " (tiled)";
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Repeat;
            return tiled[name] = t;
        }

        private static void Crop(ref Texture2D t)
        {
            var cropped = new Texture2D(t.width, t.width, TextureFormat.RGBA32, false);
            // GetPixels counts rows from the bottom, so starting at height minus width takes the
            // top square: a 16x64 image reads the 16x16 block starting at y 48.
            cropped.SetPixels(t.GetPixels(0, t.height - t.width, t.width, t.width));
            cropped.Apply();
            // The source is destroyed because the ref now points at the cropped texture, which is
            // the one Texture caches.
            UnityEngine.Object.Destroy(t);
            t = cropped;
        }

        public static byte[] JarFile(string path)
        {
            // Returns the raw bytes of an entry by archive path, or null when there is no jar or
            // no such entry.
            var e = Jar()?.GetEntry(path);
            if (e == null) return null;
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
