// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement) and its event delegates
// (UnityEngine.Events). Plain: a scene is a name and the root GameObjects that belong to it; loading a
// scene creates it empty, lets the stand-in's own sceneBuilding hook fill it (the game stand-in), then
// raises sceneLoaded through Internal_SceneLoaded; unloading destroys its roots.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    using Object = UnityEngine.Object;

    /// <summary>
    /// Delegates, runtime-only UnityEvents and a scene manager whose scenes are SceneData records
    /// reached through Scene handles; a root belongs to a scene through its m_scene field, and new
    /// roots go to the scene being built during a load, otherwise to the active scene.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    // Persistent (editor-set) listeners do not exist in the stand-in; runtime listeners do.
    [Serializable]
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToArray()) c(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0, T1>> m_calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0, T1 arg1) { foreach (var c in m_calls.ToArray()) c(arg0, arg1); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    // A scene's state (the Scene struct is a handle to it).
    internal sealed class SceneData
    {
        internal int handle;
        internal string name = "", path = "";
        internal bool loaded;
        internal int buildIndex = -1;
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData m_data;
        internal Scene(SceneData data) { m_data = data; }
        internal SceneData Data => m_data;

        public int handle => m_data?.handle ?? 0;
        public string name { get => m_data?.name; set { if (m_data != null) m_data.name = value ?? ""; } }
        public string path => m_data?.path ?? "";
        public int buildIndex => m_data?.buildIndex ?? -1;

        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            GetRootGameObjects(l);
            return l.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (m_data == null) return;
            foreach (var g in Object.LiveGameObjects())
                if (g.m_transform.m_parent == null && g.m_scene == m_data) rootGameObjects.Add(g);
        }

        public static bool operator ==(Scene a, Scene b) => a.m_data == b.m_data;
        public static bool operator !=(Scene a, Scene b) => a.m_data != b.m_data;
        public bool Equals(Scene other) => m_data == other.m_data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "";
    }

    public class SceneManager
    {
        static int s_nextHandle;
        static readonly List<SceneData> s_scenes = new List<SceneData>();
        static SceneData s_active;
        static SceneData s_target;
        internal static SceneData s_dontDestroy = new SceneData { handle = -1, name = "DontDestroyOnLoad", loaded = true };

        static SceneManager() => ResetScenes();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The stand-in's own hook (not Unity API): raised while a scene being loaded is still
        /// empty, before sceneLoaded; root GameObjects created during it belong to the new scene. The game
        /// stand-in fills its scenes here.</summary>
        public static event Action<Scene> sceneBuilding;

        // The scene new root GameObjects go to.
        internal static SceneData CreationTarget => s_target ?? s_active;

        internal static void ResetScenes()
        {
            s_scenes.Clear();
            s_target = null;
            s_active = NewScene("InitScene", 0);
            s_active.loaded = true;
        }

        static SceneData NewScene(string name, int buildIndex)
        {
            var d = new SceneData { handle = ++s_nextHandle, name = name, path = "Assets/Scenes/" + name + ".unity", buildIndex = buildIndex };
            s_scenes.Add(d);
            return d;
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (var s in s_scenes) if (s.name == name || s.path == name) return new Scene(s);
            return default;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || scene.Data == null) return;
            if (go.transform.m_parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            go.m_scene = scene.Data;
        }

        // ---- loading ----
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(sceneName, mode);

        /// <summary>
        /// Loading runs to completion inside the call, sceneLoaded included, whereas Unity finishes
        /// a LoadScene call only on the next frame.
        /// </summary>
        static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in s_scenes.ToArray()) Unload(s, false);
            var d = NewScene(name, s_scenes.Count);
            var scene = new Scene(d);
            if (mode == LoadSceneMode.Single || s_active == null || !s_active.loaded) s_active = d;
            var previousTarget = s_target;
            s_target = d;
            try { sceneBuilding?.Invoke(scene); }
            finally { s_target = previousTarget; }
            d.loaded = true;
            if (mode == LoadSceneMode.Single) Time.LevelLoaded();
            Internal_SceneLoaded(ref scene, mode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Internal_SceneLoaded(ref Scene scene, LoadSceneMode mode)
        {
            sceneLoaded?.Invoke(scene, mode);
        }

        // ---- unloading ----
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        /// <summary>
        /// The scene's roots are destroyed before this returns, unlike Unity, where unloading
        /// proceeds over later frames through the returned operation.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.Data == null || !s_scenes.Contains(scene.Data)) return null;
            Unload(scene.Data);
            return new AsyncOperation();
        }

        static void Unload(SceneData d, bool fallback = true)
        {
            foreach (var g in new Scene(d).GetRootGameObjects()) Object.DestroyNow(g);
            d.loaded = false;
            s_scenes.Remove(d);
            if (s_active == d) s_active = s_scenes.Count > 0 ? s_scenes[s_scenes.Count - 1] : null;
            if (s_active == null && fallback)
            {
                // The engine always keeps one scene; an empty one stands in until the next load.
                s_active = NewScene("Untitled", -1);
                s_active.loaded = true;
            }
        }
    }
}
