// Stand-in for the Unity engine's Object.Instantiate (UnityEngine). Copies a GameObject hierarchy (new
// GameObjects, components copied field by field as the engine's serialiser would, references into the
// copied hierarchy pointed at the copies) and runs Awake/OnEnable on the copies when they are active.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var copy = CloneLoose(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneTree(srcGo, null, map, pairs);
            root.m_activeSelf = srcGo.m_activeSelf;
            root.name = srcGo.name + "(Clone)";
            foreach (var p in pairs) Serial.CopyFields(p.Key, p.Value, map);

            var st = srcGo.transform; var rt = root.transform;
            root.m_scene = SceneManagement.SceneManager.CreationTarget;
            if (position.HasValue)
            {
                if (parent != null) rt.AttachBare(parent);
                rt.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null)
            {
                rt.AttachBare(parent);
                if (worldStays) { rt.SetPositionAndRotation(st.position, st.rotation); }
            }
            else
            {
                rt.m_localPosition = st.position; rt.m_localRotation = st.rotation;
            }
            if (root.activeInHierarchy) GameObject.Activate(root, true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, true);
            go.m_activeSelf = src.m_activeSelf;
            go.hideFlags = src.hideFlags;
            go.m_tag = src.m_tag;
            go.m_layer = src.m_layer;
            map[src] = go;
            var t = go.transform; var s = src.transform;
            map[s] = t;
            t.m_localPosition = s.m_localPosition; t.m_localRotation = s.m_localRotation; t.m_localScale = s.m_localScale;
            if (parent != null) t.AttachBare(parent);
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Serial.CreateBlank(c.GetType());
                copy.m_gameObject = go;
                copy.hideFlags = c.hideFlags;
                go.m_components.Add(copy);
                if (copy is MonoBehaviour mb) EngineLoop.AddBehaviour(mb);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in s.m_children.ToArray())
                CloneTree(child.gameObject, t, map, pairs);
            return go;
        }

        // A copy of an object outside any hierarchy (ScriptableObject, Material, ...).
        static Object CloneLoose(Object original)
        {
            var type = original.GetType();
            var copyCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type }, null);
            if (copyCtor != null) return (Object)copyCtor.Invoke(new object[] { original });
            var copy = (Object)Serial.CreateBlank(type);
            Serial.CopyFields(original, copy, new Dictionary<Object, Object> { [original] = copy });
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject) { Messages.Call(copy, "Awake"); Messages.Call(copy, "OnEnable"); }
            return copy;
        }
    }

    // Field copying in the manner of the engine's serialiser.
    internal static class Serial
    {
        static readonly object Skip = new object();

        internal static object CreateBlank(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException)
            {
                var o = FormatterServices.GetUninitializedObject(type);
                (o as Object)?.Register();
                return o;
            }
        }

        // Engine-side types (this stand-in's own components) copy every field; others only serialised ones.
        static bool IsEngineType(Type t)
        {
            if (t.Assembly != typeof(Object).Assembly || t.Namespace == null) return false;
            return t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro") || t.Namespace.StartsWith("Unity.AI");
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    if (!engine)
                    {
                        if (f.IsInitOnly) continue;
                        // A private field marked only with [SerializeReference] is skipped here,
                        // unlike Unity, which serialises such fields and so copies them on
                        // Instantiate.
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    }
                    var v = CopyValue(f.GetValue(src), map, engine, depth);
                    if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool engine, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            // Every value type is returned whole here, including a custom struct without
            // [Serializable], which Unity leaves out of a copy. Object references inside a struct
            // also keep pointing at the originals rather than the copies, whereas Unity remaps
            // references inside a struct it serialises.
            if (t.IsPrimitive || t.IsEnum || t.IsValueType || v is string) return v;
            if (depth > 8) return engine ? v : Skip;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    var e = CopyValue(a.GetValue(i), map, engine, depth + 1);
                    copy.SetValue(ReferenceEquals(e, Skip) ? a.GetValue(i) : e, i);
                }
                return copy;
            }
            // Arrays and List<T> are copied here even when their elements are themselves arrays or
            // lists; Unity does not serialise nested collections like these.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var x in src)
                {
                    var e = CopyValue(x, map, engine, depth + 1);
                    copy.Add(ReferenceEquals(e, Skip) ? x : e);
                }
                return copy;
            }
            if (v is Delegate) return engine ? v : Skip;
            bool serialisable = t.IsSerializable && t.Assembly != typeof(object).Assembly
                && !(t.Namespace ?? "").StartsWith("System");
            if (serialisable)
            {
                var copy = CreateBlank(t);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return engine ? v : Skip;
        }
    }
}
