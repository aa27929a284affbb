// Stand-in for the Unity engine's GameObject (UnityEngine). Plain: components, active state, tag, layer,
// name, scene; AddComponent runs Awake/OnEnable; activation changes run OnEnable/OnDisable.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_activeSelf = true;
        [NonSerialized] internal SceneData m_scene;
        [NonSerialized] internal string m_tag = "Untagged";
        [NonSerialized] internal int m_layer;
        [NonSerialized] string m_goName;
        // A prefab asset (not in any scene, never active in the hierarchy); see EngineLoop.CreatePrefab.
        [NonSerialized] internal bool m_asset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true)
        {
            m_scene = SceneManager.CreationTarget;
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null) foreach (var t in components) AddComponent(t);
        }
        // A bare GameObject with only its Transform, no scene yet (used by Instantiate).
        internal GameObject(string name, bool bare)
        {
            m_goName = name ?? "";
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
        }

        internal override string GetNameInternal() => m_goName;
        internal override void SetNameInternal(string value) => m_goName = value ?? "";

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                var t = m_transform;
                for (; ; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                    if (t.m_parent == null) break;
                }
                return !t.m_gameObject.m_asset;
            }
        }
        // Active as the component queries see it: a prefab asset counts as active (it only runs nothing).
        internal bool ActiveInTree => activeInHierarchy || (IsAsset && ActiveSelfChain());
        bool ActiveSelfChain() { for (var t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false; return true; }
        /// <summary>
        /// Any tag string is accepted here, and null becomes "Untagged", unlike Unity, which raises
        /// an error for a tag not defined in the project.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        /// <summary>
        /// Any int is stored here, unlike Unity, which only allows layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        public bool CompareTag(string tag) => m_tag == tag;
        public Scene scene
        {
            get
            {
                var r = m_transform.root.m_gameObject;
                return r.m_scene != null ? new Scene(r.m_scene) : default;
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != was) Activate(this, !was);
        }

        // Runs the activation messages through a hierarchy whose activeInHierarchy just changed.
        internal static void Activate(GameObject go, bool on)
        {
            if (go.m_destroyed) return;
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed || c.m_gameObject != go) continue;
                if (on)
                {
                    mb.DoAwake();
                    if (mb.m_enabled && go.activeInHierarchy && !mb.m_destroyed) mb.DoEnable();
                }
                else
                {
                    mb.DoDisable();
                    mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf && child.m_gameObject.activeInHierarchy == on)
                    Activate(child.m_gameObject, on);
        }

        // Swaps the Transform for a RectTransform (UI objects), keeping its place and values.
        internal bool IsAsset => m_transform.root.m_gameObject.m_asset;

        internal RectTransform EnsureRectTransform()
        {
            if (m_transform is RectTransform rt) return rt;
            var old = m_transform;
            rt = new RectTransform { m_gameObject = this };
            rt.m_localPosition = old.m_localPosition; rt.m_localRotation = old.m_localRotation; rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var c in old.m_children) { c.m_parent = rt; rt.m_children.Add(c); }
            old.m_children.Clear(); old.m_parent = null;
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent attributes are not honoured here, unlike Unity, which adds the required
        /// components first.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            var c = (Component)Serial.CreateBlank(componentType);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.AddBehaviour(mb);
                if (activeInHierarchy)
                {
                    mb.DoAwake();
                    if (mb.m_enabled && activeInHierarchy && !mb.m_destroyed) mb.DoEnable();
                }
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components) if (c.GetType().Name == type && !c.m_destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) l.Add(t);
            return l.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !ActiveInTree) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in m_transform.m_children)
            {
                var r = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            CollectT(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); CollectT(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectT(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(type, includeInactive, l, false);
            return l.ToArray();
        }

        void CollectT<T>(bool includeInactive, List<T> l)
        {
            if (!includeInactive && !ActiveInTree) return;
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) l.Add(t);
            foreach (var child in m_transform.m_children) child.m_gameObject.CollectT(includeInactive, l);
        }
        void Collect(Type type, bool includeInactive, List<Component> l, bool first)
        {
            if (!includeInactive && !ActiveInTree) return;
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) { l.Add(c); if (first) return; }
            foreach (var child in m_transform.m_children)
            {
                child.m_gameObject.Collect(type, includeInactive, l, first);
                if (first && l.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.ActiveInTree) continue;
                var r = t.m_gameObject.GetComponent<T>();
                if (r != null) return r;
            }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.ActiveInTree) continue;
                var r = t.m_gameObject.GetComponent(type);
                if (r != null) return r;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.ActiveInTree) continue;
                l.AddRange(t.m_gameObject.GetComponents<T>());
            }
            return l.ToArray();
        }

        // ---- finding GameObjects ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var path = name.TrimStart('/');
                int i = path.IndexOf('/');
                string first = i < 0 ? path : path.Substring(0, i);
                foreach (var g in LiveGameObjects())
                    if (g.m_transform.m_parent == null && g.name == first && g.activeInHierarchy)
                    {
                        if (i < 0) return g;
                        var t = g.m_transform.Find(path.Substring(i + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var g in LiveGameObjects())
                if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }
        /// <summary>
        /// An undefined tag simply finds nothing here, unlike Unity, which throws for a tag that is
        /// not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var g in LiveGameObjects())
                if (g.m_tag == tag && g.activeInHierarchy) return g;
            return null;
        }
        /// <summary>
        /// An undefined tag gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            foreach (var g in LiveGameObjects())
                if (g.m_tag == tag && g.activeInHierarchy) l.Add(g);
            return l.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is empty, with only a name, unlike Unity's built-in primitive meshes.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- destruction ----
        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            bool active = activeInHierarchy;
            RunDestroyMessages(active);
            m_transform.DetachBare();
            MarkTree();
        }
        void RunDestroyMessages(bool active)
        {
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    mb.DoDisable();
                    mb.StopAllCoroutines();
                    if (mb.m_awoken) Messages.Call(mb, "OnDestroy");
                }
            foreach (var child in m_transform.m_children.ToArray())
                if (!child.m_gameObject.m_destroyed) child.m_gameObject.RunDestroyMessages(active && child.m_gameObject.m_activeSelf);
        }
        void MarkTree()
        {
            foreach (var child in m_transform.m_children.ToArray()) child.m_gameObject.MarkTree();
            foreach (var c in m_components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }
}
