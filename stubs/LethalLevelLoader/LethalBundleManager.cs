// Stand-in for LethalLevelLoader's bundle bookkeeping (LethalLevelLoader.LethalBundleManager and
// LethalLevelLoader.AssetBundles.AssetBundleLoader). A small working replacement: the known scene bundles are the
// .lethalbundle files under the plug-ins folder; WriteKnownSceneBundles writes their names to LLL's cache file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;

namespace LethalLevelLoader
{
    public static class LethalBundleManager
    {
        /// <summary>The cache file the known scene bundles are written to.</summary>
        public static string CacheFile => Path.Combine(Paths.BepInExRootPath, "cache", "LethalLevelLoader", "KnownSceneBundles.txt");

        /// <summary>Writes the known scene bundles to the cache file (a Harmony target of the plug-in).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteKnownSceneBundles()
        {
            var lines = AssetBundles.AssetBundleLoader.knownSceneBundles
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Key + ": " + string.Join(", ", kv.Value));
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllLines(CacheFile, lines);
        }
    }
}

namespace LethalLevelLoader.AssetBundles
{
    public static class AssetBundleLoader
    {
        /// <summary>Scene bundle file name (lower case) to the scene names it holds (unknown here: empty).</summary>
        public static Dictionary<string, List<string>> knownSceneBundles = new Dictionary<string, List<string>>();

        /// <summary>Adds the .lethalbundle files found under the plug-ins folder.</summary>
        internal static void FindSceneBundles()
        {
            if (!Directory.Exists(Paths.PluginPath)) return;
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.lethalbundle", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(file).ToLowerInvariant();
                if (!knownSceneBundles.ContainsKey(name)) knownSceneBundles[name] = new List<string>();
            }
        }
    }
}
