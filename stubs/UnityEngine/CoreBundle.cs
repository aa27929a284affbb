// Stand-in for the Unity engine's AssetBundle and Resources (UnityEngine). Plain: LoadFromFile opens a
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
        public bool isStreamedSceneAssetBundle { get; set; }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);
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
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        public static AssetBundle LoadFromMemory(byte[] binary) => binary != null ? new AssetBundle { name = "memory" } : null;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { s_loaded.RemoveAll(b => b == null); return s_loaded.ToArray(); }
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { foreach (var b in s_loaded.ToArray()) b?.Unload(unloadAllObjects); }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(GameObject));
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
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { asset = LoadAsset<T>(name) };
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest { asset = LoadAsset(name, type) };

        public Object[] LoadAllAssets() { var l = new List<Object>(); foreach (var a in m_assets.Values) if (a != null) l.Add(a); return l.ToArray(); }
        public T[] LoadAllAssets<T>() where T : Object { var l = new List<T>(); foreach (var a in m_assets.Values) if (a is T t && t != null) l.Add(t); return l.ToArray(); }
        public Object[] LoadAllAssets(Type type) { var l = new List<Object>(); foreach (var a in m_assets.Values) if (a != null && type.IsInstanceOfType(a)) l.Add(a); return l.ToArray(); }
        public string[] GetAllAssetNames() { var l = new List<string>(); foreach (var k in m_assets.Keys) l.Add(k.Substring(k.IndexOf('|') + 1)); return l.ToArray(); }
        public string[] GetAllScenePaths() => new string[0];
        public bool Contains(string name) => true;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in m_assets.Values) if (a != null) DestroyNow(a);
            m_assets.Clear();
            s_loaded.Remove(this);
            DestroyNow(this);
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

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
        public Object[] allAssets => asset != null ? new[] { asset } : new Object[0];
    }
    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest();
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        // Every object of the type, inactive and hidden ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = Object.FindEvery(typeof(T));
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)l[i];
            return a;
        }
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindEvery(type).ToArray();
    }
}
