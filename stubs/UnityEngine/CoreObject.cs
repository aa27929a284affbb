// Stand-in for the Unity engine's Object (UnityEngine). Plain: a name, an instance id, the engine's
// null rule for destroyed objects, Instantiate/Destroy and the Find* queries over a registry of live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object
    {
        // The registry of live objects, by runtime type (destroyed ones are dropped lazily).
        sealed class TypeList { public readonly List<Object> items = new List<Object>(); public int dead; }
        static readonly Dictionary<Type, TypeList> s_byType = new Dictionary<Type, TypeList>();
        static readonly Dictionary<Type, List<TypeList>> s_matches = new Dictionary<Type, List<TypeList>>();
        static int s_nextId;

        [NonSerialized] internal int m_id;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_registered;
        [NonSerialized] string m_name = "";

        public HideFlags hideFlags;

        public Object() { Register(); }

        internal void Register()
        {
            if (m_registered) return;
            m_registered = true;
            m_id = ++s_nextId;
            if (m_name == null) m_name = "";
            var t = GetType();
            if (!s_byType.TryGetValue(t, out var l)) { s_byType[t] = l = new TypeList(); s_matches.Clear(); }
            l.items.Add(this);
        }

        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (m_registered && s_byType.TryGetValue(GetType(), out var l) && ++l.dead > 32 && l.dead > l.items.Count / 2)
            {
                l.items.RemoveAll(o => o.m_destroyed);
                l.dead = 0;
            }
        }

        // Live objects of a type (derived types included), oldest first.
        internal static List<Object> Live(Type type)
        {
            if (!s_matches.TryGetValue(type, out var lists))
            {
                lists = new List<TypeList>();
                foreach (var kv in s_byType) if (type.IsAssignableFrom(kv.Key)) lists.Add(kv.Value);
                s_matches[type] = lists;
            }
            var r = new List<Object>();
            foreach (var l in lists) foreach (var o in l.items) if (!o.m_destroyed) r.Add(o);
            if (lists.Count > 1) r.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return r;
        }
        internal static List<GameObject> LiveGameObjects()
        {
            var r = new List<GameObject>();
            if (s_byType.TryGetValue(typeof(GameObject), out var l))
                foreach (var o in l.items) if (!o.m_destroyed) r.Add((GameObject)o);
            return r;
        }
        internal static void ClearRegistry() { s_byType.Clear(); s_matches.Clear(); }

        internal bool IsAlive => !m_destroyed;

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        internal virtual string GetNameInternal() => m_name;
        internal virtual void SetNameInternal(string value) => m_name = value ?? "";

        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_destroyed);
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Unity's null rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The flag is ignored, so assets are destroyed too; Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform tr: Debug.LogError("Can't destroy Transform component of '" + tr.name + "'."); break;
                case Component c: c.DestroyComponent(); break;
                default:
                    Messages.Call(obj, "OnDisable");
                    Messages.Call(obj, "OnDestroy");
                    obj.MarkDestroyed();
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            root.m_scene = SceneManagement.SceneManager.s_dontDestroy;
        }

        // ---- Find ----
        // Whether obj counts for the Find queries: live, not hidden from saving, and active unless asked.
        static bool Findable(Object o, bool includeInactive)
        {
            if (o.m_destroyed) return false;
            if ((o.hideFlags & HideFlags.DontSave) != 0) return false;
            GameObject go = o as GameObject ?? (o as Component)?.m_gameObject;
            if (go is null) return true;
            if (go.m_destroyed || (go.hideFlags & HideFlags.DontSave) != 0 || go.IsAsset) return false;
            if (!includeInactive && !go.activeInHierarchy) return false;
            return true;
        }

        static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            var list = new List<Object>();
            foreach (var o in Live(type))
            {
                if (!Findable(o, includeInactive)) continue;
                list.Add(o);
                if (firstOnly) break;
            }
            return list;
        }

        static T[] Cast<T>(List<Object> l)
        {
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i];
            return a;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(FindAll(typeof(T), false, false));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Cast<T>(FindAll(typeof(T), includeInactive, false));
        public static T FindObjectOfType<T>() where T : Object { var l = FindAll(typeof(T), false, true); return l.Count > 0 ? (T)l[0] : null; }
    }
}
