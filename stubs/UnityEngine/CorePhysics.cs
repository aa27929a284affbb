// Stand-in for the Unity engine's physics (UnityEngine): Physics, LayerMask, RaycastHit, Collider family,
// Rigidbody, CharacterController, Terrain. Bodies do not move. Raycast and RaycastAll answer with the hits
// against enabled box colliders (oriented boxes) and mesh colliders (front faces of their triangles); every
// other query, and every other collider, answers "no hit".
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum CollisionFlags { None = 0 }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // The game's layer names (index = layer).
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
            "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
            "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "", ""
        };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName && layerName.Length > 0) return i;
            return -1;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool queriesHitBackfaces { get; set; }

        // The ray test: every enabled collider on the masked layers (triggers only when asked), nearest first.
        static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, List<RaycastHit> all, out RaycastHit nearest)
        {
            nearest = default;
            float len = direction.magnitude;
            if (len < 1e-6f || !(maxDistance > 0f)) return false;
            var dir = direction / len;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            bool found = false;
            var list = Collider.s_all;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                if (c.m_destroyed) { list[i] = list[list.Count - 1]; list.RemoveAt(list.Count - 1); continue; }
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (!c.gameObject.activeInHierarchy || c.gameObject.IsAsset) continue;
                if (!c.Cast(origin, dir, maxDistance, out var h)) continue;
                all?.Add(h);
                if (!found || h.distance < nearest.distance) { nearest = h; found = true; }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, all, out _);
            return all.ToArray();
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        // The sphere is swept as a ray along its centre, stopped one radius short of what it meets.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results.Length == 0 || !Cast(origin, direction, maxDistance + radius, layerMask, queryTriggerInteraction, null, out var hit)) return 0;
            hit.distance = Mathf.Max(0f, hit.distance - radius);
            results[0] = hit;
            return 1;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => new Collider[0];
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
    }


    public class Collider : Component
    {
        // Every collider made (the ray test's list; destroyed ones are dropped as it meets them).
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Collider() => s_all.Add(this);
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // This collider's hit along a unit world direction (no hit unless the shape overrides it).
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit) { hit = default; return false; }

        // The ray in this transform's local space; the local direction is not normalised, so a distance along
        // it is the world distance.
        internal void ToLocal(Vector3 origin, Vector3 dir, out Vector3 lo, out Vector3 ld)
        {
            lo = transform.InverseTransformPoint(origin);
            ld = transform.InverseTransformPoint(origin + dir) - lo;
        }

        internal bool Hit(float t, Vector3 origin, Vector3 dir, Vector3 worldNormal, out RaycastHit hit)
        {
            hit = new RaycastHit { point = origin + dir * t, normal = worldNormal.normalized, distance = t, collider = this };
            return true;
        }

        // Slab test of a local ray against a box: entry distance, and the axis and side it enters through.
        internal static bool Slab(Vector3 lo, Vector3 ld, Vector3 min, Vector3 max, out float tin, out int axis, out float side)
        {
            tin = float.NegativeInfinity; axis = -1; side = 0f;
            float tout = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f) { if (lo[i] < min[i] || lo[i] > max[i]) return false; continue; }
                float t1 = (min[i] - lo[i]) / ld[i], t2 = (max[i] - lo[i]) / ld[i], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tin) { tin = t1; axis = i; side = s; }
                if (t2 < tout) tout = t2;
            }
            return axis >= 0 && tin <= tout && tout >= 0f;
        }

        // World bounds of a local box.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            var t = transform;
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            var e = size * 0.5f;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);

        // A ray that starts inside the box does not hit it.
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            ToLocal(origin, dir, out var lo, out var ld);
            if (!Slab(lo, ld, center - size * 0.5f, center + size * 0.5f, out float t, out int axis, out float side) || t < 0f || t > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = side;
            return Hit(t, origin, dir, transform.TransformDirection(n), out hit);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => WorldBox(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var s = Vector3.one * (radius * 2f);
                s[direction] = Mathf.Max(height, radius * 2f);
                return WorldBox(center, s);
            }
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        Vector3[] m_verts;
        int[] m_tris;
        // As in Unity, the collider keeps the mesh's shape from when it was assigned.
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_verts = value?.vertices; m_tris = value?.triangles; } }
        public override Bounds bounds => sharedMesh != null ? WorldBox(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;

        // Ray against each triangle (Moller-Trumbore) in local space; only front faces unless queriesHitBackfaces.
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (m_mesh == null || m_tris == null) return false;
            ToLocal(origin, dir, out var lo, out var ld);
            var bb = m_mesh.bounds;
            if (!Slab(lo, ld, bb.min - Vector3.one * 1e-3f, bb.max + Vector3.one * 1e-3f, out float tb, out _, out _) || tb > maxDistance) return false;
            float best = maxDistance;
            int bi = -1;
            for (int i = 0; i + 2 < m_tris.Length; i += 3)
            {
                Vector3 a = m_verts[m_tris[i]], e1 = m_verts[m_tris[i + 1]] - a, e2 = m_verts[m_tris[i + 2]] - a;
                var p = Vector3.Cross(ld, e2);
                float det = Vector3.Dot(e1, p);
                if (det < 1e-12f && !(Physics.queriesHitBackfaces && det < -1e-12f)) continue;
                float inv = 1f / det;
                var s = lo - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(ld, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t <= best) { best = t; bi = i; }
            }
            if (bi < 0) return false;
            var tr = transform;
            Vector3 wa = tr.TransformPoint(m_verts[m_tris[bi]]);
            return Hit(best, origin, dir, Vector3.Cross(tr.TransformPoint(m_verts[m_tris[bi + 1]]) - wa, tr.TransformPoint(m_verts[m_tris[bi + 2]]) - wa), out hit);
        }
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; set; }
        public CollisionFlags Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero; return CollisionFlags.None; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    // Terrain (UnityEngine): plain.
    public class TerrainData : Object
    {
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        public override Bounds bounds => terrainData != null ? new Bounds(transform.position + terrainData.size * 0.5f, terrainData.size) : base.bounds;
    }
}
