// Stand-in for the Unity engine's AssetBundle (UnityEngine). Plain: LoadFromFile opens a
// file that exists (null otherwise) and hands out blank placeholder assets by name, one per name and type.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();
        /// <summary>The file the bundle was opened from (the stand-in's own).</summary>
        public string path { get; private set; }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var full = Path.GetFullPath(path);
            // (The engine refuses a second load of an open bundle; the stand-in hands back the open one.)
            foreach (var b in s_loaded)
                if (b != null && b.path == full) return b;
            var bundle = new AssetBundle { path = full, name = Path.GetFileName(path) };
            s_loaded.Add(bundle);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (name == null) return null;
            var key = type.FullName + "|" + name;
            if (m_assets.TryGetValue(key, out var have) && have != null) return have;
            var asset = MakePlaceholder(name, type);
            // The placeholder file lists the child paths of its GameObjects, one "Name/Child/..." a line.
            if (asset is GameObject go)
                foreach (var line in File.ReadAllLines(path))
                    if (line.StartsWith(name + "/"))
                    {
                        var parent = go.transform;
                        foreach (var part in line.Substring(name.Length + 1).Split('/'))
                        {
                            var child = parent.Find(part);
                            if (child == null) { child = new GameObject(part).transform; child.SetParent(parent, false); }
                            parent = child;
                        }
                    }
            if (asset != null) m_assets[key] = asset;
            return asset;
        }

        // A blank asset of the asked type with that name.
        internal static Object MakePlaceholder(string name, Type type)
        {
            Object asset;
            if (type == typeof(GameObject) || type == typeof(Object))
            {
                return EngineLoop.CreatePrefab(name);
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = (GameObject)MakePlaceholder(name, typeof(GameObject));
                return type == typeof(Transform) ? go.transform : go.AddComponent(type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type)) asset = ScriptableObject.CreateInstance(type);
            else if (type == typeof(Texture2D) || type == typeof(Texture)) asset = new Texture2D(2, 2);
            else if (type == typeof(Material)) asset = new Material(Shader.Find("HDRP/Lit"));
            else if (type == typeof(AudioClip)) asset = AudioClip.Create(name, 44100, 1, 44100, false);
            else if (type.IsAbstract) return null;
            else asset = (Object)Serial.CreateBlank(type);
            asset.name = name;
            asset.hideFlags = HideFlags.HideAndDontSave;
            return asset;
        }
    }
}
