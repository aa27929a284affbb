// Stand-in for the Unity engine's physics (UnityEngine): Physics, LayerMask, RaycastHit, Collider family,
// Rigidbody, CharacterController, Terrain. Bodies do not move by themselves. Rays and sphere sweeps hit
// enabled box colliders (oriented boxes), sphere, capsule and character controller capsules and mesh
// colliders (front faces of their triangles); a sweep is a ray along the sphere's centre, the sphere's
// radius added to boxes and capsules and taken off the distance to meshes. Linecast is a ray over the
// segment. OverlapSphere, CheckBox and CheckCapsule test the world bounds of colliders, and the triangles
// of mesh colliders and whether the shape starts within the solid they close. Every query honours the
// layer mask and the trigger rule; a ray that starts inside a collider does not hit it.
// CharacterController.Move collides (see there); terrains are never hit. Triggers get OnTriggerStay for
// character controllers in them.
using System;
using System.Collections.Generic;
using System.Linq;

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

        // The colliders a query sees: enabled, active, on the masked layers (triggers only when asked), not
        // under `skip`. Destroyed ones are dropped as they are met.
        internal static List<Collider> Live(int layerMask, QueryTriggerInteraction q, Transform skip = null)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var found = new List<Collider>();
            var list = Collider.s_all;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                if (c.m_destroyed) { list[i] = list[list.Count - 1]; list.RemoveAt(list.Count - 1); continue; }
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (!c.gameObject.activeInHierarchy || c.gameObject.IsAsset || (skip != null && c.transform.IsChildOf(skip))) continue;
                found.Add(c);
            }
            return found;
        }

        // The ray (or sphere sweep of `radius`) test: each collider's hit, nearest first into `all`.
        internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction q,
            List<RaycastHit> all, out RaycastHit nearest, Transform skip = null)
        {
            nearest = default;
            float len = direction.magnitude;
            if (len < 1e-6f || !(maxDistance > 0f)) return false;
            var dir = direction / len;
            bool found = false;
            foreach (var c in Live(layerMask, q, skip))
            {
                if (!c.Cast(origin, dir, maxDistance, radius, out var h)) continue;
                all?.Add(h);
                if (!found || h.distance < nearest.distance) { nearest = h; found = true; }
            }
            all?.Sort((a, b) => a.distance.CompareTo(b.distance));
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, null, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, all, out _);
            return all.ToArray();
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(start, end - start, (end - start).magnitude, 0f, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, null, out hitInfo);
        // Every hit along the sweep, nearest first, as many as fit.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, all, out _);
            int n = Math.Min(all.Count, results.Length);
            all.CopyTo(0, results, 0, n);
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).FindAll(c => c.Overlaps(position, position, radius)).ToArray();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layermask, queryTriggerInteraction).Exists(c => c.Overlaps(center, halfExtents, orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f ? Quaternion.identity : orientation));
        // The trigger message, played for character controllers only: each fixed step, OnTriggerStay(controller)
        // goes to the behaviours of every trigger whose bounds meet a controller's.
        internal static void Triggers()
        {
            var live = Live(AllLayers, QueryTriggerInteraction.Collide);
            var bodies = live.FindAll(c => c is CharacterController && !c.isTrigger);
            if (bodies.Count == 0) return;
            foreach (var t in live)
                if (t.isTrigger)
                    foreach (var b in bodies)
                        if (t.bounds.Intersects(b.bounds))
                            foreach (var mb in t.GetComponents<MonoBehaviour>())
                                if (!mb.m_destroyed && Messages.Find(mb.GetType(), "OnTriggerStay", 1) is { } m) Messages.Invoke(m, mb, new object[] { b });
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).Exists(c => c.Overlaps(start, end, radius));
    }


    public class Collider : Component
    {
        // Every collider made (the queries' list; destroyed ones are dropped as they meet them).
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Collider() => s_all.Add(this);
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // This collider's hit along a unit world direction, for a sphere of `radius` swept along it (no hit
        // unless the shape overrides it).
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit) { hit = default; return false; }

        // Overlap with a world capsule a-b of radius r (a sphere when a == b), tested as spheres along it
        // against the world bounds.
        internal virtual bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            var box = bounds;
            foreach (var c in Along(a, b, r))
                if (box.SqrDistance(c) <= r * r) return true;
            return false;
        }

        // The centres of the spheres a capsule a-b of radius r is tested as, half a radius apart.
        internal static IEnumerable<Vector3> Along(Vector3 a, Vector3 b, float r)
        {
            int n = r > 0f ? Mathf.CeilToInt((b - a).magnitude / (r * 0.5f)) : 1;
            for (int i = 0; i <= n; i++) yield return Vector3.Lerp(a, b, n == 0 ? 0f : (float)i / n);
        }

        // Overlap with a world oriented box, by its world bounds against this collider's.
        internal virtual bool Overlaps(Vector3 center, Vector3 half, Quaternion rot) => bounds.Intersects(BoxBounds(center, half, rot));

        internal static Bounds BoxBounds(Vector3 center, Vector3 half, Quaternion rot)
        {
            Vector3 x = rot * Vector3.right * half.x, y = rot * Vector3.up * half.y, z = rot * Vector3.forward * half.z;
            var e = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(center, e * 2f);
        }

        // The ray in this transform's local space; the local direction is not normalised, so a distance along
        // it is the world distance.
        internal void ToLocal(Vector3 origin, Vector3 dir, out Vector3 lo, out Vector3 ld)
        {
            lo = transform.InverseTransformPoint(origin);
            ld = transform.InverseTransformPoint(origin + dir) - lo;
        }

        internal bool Hit(float t, Vector3 origin, Vector3 dir, Vector3 worldNormal, float radius, out RaycastHit hit)
        {
            var n = worldNormal.normalized;
            hit = new RaycastHit { point = origin + dir * t - n * radius, normal = n, distance = t, collider = this };
            return true;
        }

        // Slab test of a local ray against a box: entry distance, and the axis and side it enters through.
        internal static bool Slab(Vector3 lo, Vector3 ld, Vector3 min, Vector3 max, out float tin, out int axis, out float side) => Slab(lo, ld, min, max, out tin, out _, out axis, out side);
        internal static bool Slab(Vector3 lo, Vector3 ld, Vector3 min, Vector3 max, out float tin, out float tout, out int axis, out float side)
        {
            tin = float.NegativeInfinity; axis = -1; side = 0f;
            tout = float.PositiveInfinity;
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

        // A capsule's world segment a-b and radius, from its local centre, radius, height and axis (-1: a sphere).
        internal void WorldCapsule(Vector3 center, float radius, float height, int axis, out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            var s = t.lossyScale;
            float k = 0f;
            for (int i = 0; i < 3; i++) if (i != axis) k = Mathf.Max(k, Mathf.Abs(s[i]));
            r = radius * k;
            float half = axis < 0 ? 0f : Mathf.Max(0f, height * Mathf.Abs(s[axis]) * 0.5f - r);
            var up = t.rotation * (axis == 0 ? Vector3.right : axis == 2 ? Vector3.forward : Vector3.up);
            var c = t.TransformPoint(center);
            a = c - up * half; b = c + up * half;
        }

        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r)
        {
            var box = new Bounds(a, Vector3.one * (2f * r));
            box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return box;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // A unit ray against the capsule a-b of radius r (grown by the sweep's radius): the entry through its
        // side or through either end's sphere.
        internal bool CastCapsule(Vector3 a, Vector3 b, float r, Vector3 o, Vector3 d, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            r += radius;
            if ((OnSegment(a, b, o) - o).sqrMagnitude < r * r) return false;
            float best = float.PositiveInfinity;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard, k1 = baba * Vector3.Dot(d, oa) - baoa * bard, k0 = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba;
            float h = k1 * k1 - k2 * k0;
            if (k2 > 1e-9f && h >= 0f)
            {
                float t = (-k1 - Mathf.Sqrt(h)) / k2, y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba) best = t;
            }
            foreach (var c in new[] { a, b })
            {
                var oc = o - c;
                float b2 = Vector3.Dot(d, oc), h2 = b2 * b2 - (oc.sqrMagnitude - r * r);
                if (h2 < 0f) continue;
                float t = -b2 - Mathf.Sqrt(h2);
                if (t >= 0f && t < best) best = t;
            }
            if (best > maxDistance) return false;
            var p = o + d * best;
            return Hit(best, o, d, p - OnSegment(a, b, p), radius, out hit);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);

        // The box grown by the sweep's radius; a ray that starts inside the box does not hit it.
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            ToLocal(origin, dir, out var lo, out var ld);
            var s = transform.lossyScale;
            var grow = new Vector3(radius / Mathf.Max(Mathf.Abs(s.x), 1e-6f), radius / Mathf.Max(Mathf.Abs(s.y), 1e-6f), radius / Mathf.Max(Mathf.Abs(s.z), 1e-6f));
            if (!Slab(lo, ld, center - size * 0.5f - grow, center + size * 0.5f + grow, out float t, out int axis, out float side) || t < 0f || t > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = side;
            return Hit(t, origin, dir, transform.TransformDirection(n), radius, out hit);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds { get { WorldCapsule(center, radius, 0f, -1, out var a, out var b, out var r); return CapsuleBounds(a, b, r); } }
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float sweep, out RaycastHit hit)
        {
            WorldCapsule(center, radius, 0f, -1, out var a, out var b, out var r);
            return CastCapsule(a, b, r, origin, dir, maxDistance, sweep, out hit);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds { get { WorldCapsule(center, radius, height, direction, out var a, out var b, out var r); return CapsuleBounds(a, b, r); } }
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float sweep, out RaycastHit hit)
        {
            WorldCapsule(center, radius, height, direction, out var a, out var b, out var r);
            return CastCapsule(a, b, r, origin, dir, maxDistance, sweep, out hit);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        Vector3[] m_verts;
        int[] m_tris;
        // The triangles by column of a grid over the local x/z of the shape (made on first use), so a query
        // tests only the columns it crosses.
        List<int>[] m_cells;
        int m_n;
        Bounds m_box;
        // As in Unity, the collider keeps the mesh's shape from when it was assigned.
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_verts = value?.vertices; m_tris = value?.triangles; m_cells = null; } }
        public override Bounds bounds => Ready ? WorldBox(m_box.center, m_box.size) : base.bounds;

        bool Ready
        {
            get
            {
                if (m_mesh == null || m_tris == null || m_tris.Length < 3) return false;
                if (m_cells != null) return true;
                m_box = new Bounds(m_verts[m_tris[0]], Vector3.zero);
                foreach (int v in m_tris) m_box.Encapsulate(m_verts[v]);
                m_n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(m_tris.Length / 12f)), 1, 64);
                m_cells = new List<int>[m_n * m_n];
                for (int i = 0; i < m_cells.Length; i++) m_cells[i] = new List<int>();
                for (int i = 0; i + 2 < m_tris.Length; i += 3)
                {
                    Vector3 a = m_verts[m_tris[i]], b = m_verts[m_tris[i + 1]], c = m_verts[m_tris[i + 2]];
                    int x1 = Cell(Mathf.Max(a.x, Mathf.Max(b.x, c.x)), 0), z1 = Cell(Mathf.Max(a.z, Mathf.Max(b.z, c.z)), 2);
                    for (int x = Cell(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), 0); x <= x1; x++)
                        for (int z = Cell(Mathf.Min(a.z, Mathf.Min(b.z, c.z)), 2); z <= z1; z++) m_cells[x * m_n + z].Add(i);
                }
                return true;
            }
        }

        float Width(int axis) => Mathf.Max(m_box.size[axis], 1e-4f) / m_n;
        int Cell(float v, int axis) => Mathf.Clamp(Mathf.FloorToInt((v - m_box.min[axis]) / Width(axis)), 0, m_n - 1);

        // Ray against the triangles of the shape; only front faces unless queriesHitBackfaces. A sweep's radius
        // is taken off the distance.
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            if (!Ready) return false;
            ToLocal(origin, dir, out var lo, out var ld);
            if (!Nearest(lo, ld, maxDistance + radius, Physics.queriesHitBackfaces, out float best, out int bi)) return false;
            var tr = transform;
            Vector3 wa = tr.TransformPoint(m_verts[m_tris[bi]]);
            Hit(best, origin, dir, Vector3.Cross(tr.TransformPoint(m_verts[m_tris[bi + 1]]) - wa, tr.TransformPoint(m_verts[m_tris[bi + 2]]) - wa), 0f, out hit);
            hit.distance = Mathf.Max(0f, best - radius);
            return true;
        }

        // The nearest triangle (Moller-Trumbore) along a local ray, through the columns it crosses in order.
        bool Nearest(Vector3 lo, Vector3 ld, float reach, bool back, out float best, out int bi)
        {
            best = reach; bi = -1;
            if (!Slab(lo, ld, m_box.min - Vector3.one * 1e-3f, m_box.max + Vector3.one * 1e-3f, out float t0, out float t1, out _, out _) || t0 > reach) return false;
            var p = lo + ld * Mathf.Max(t0, 0f);
            int ix = Cell(p.x, 0), iz = Cell(p.z, 2), sx = ld.x > 0f ? 1 : -1, sz = ld.z > 0f ? 1 : -1;
            float tx = Next(lo.x, ld.x, ix, sx, 0, out float dx), tz = Next(lo.z, ld.z, iz, sz, 2, out float dz);
            while (true)
            {
                foreach (int i in m_cells[ix * m_n + iz])
                    if (RayTri(lo, ld, m_verts[m_tris[i]], m_verts[m_tris[i + 1]], m_verts[m_tris[i + 2]], back, out float t) && t >= 0f && t <= best) { best = t; bi = i; }
                float exit = Mathf.Min(tx, tz);
                if (best <= exit || exit > Mathf.Min(t1, reach)) break;
                if (tx < tz) { ix += sx; tx += dx; } else { iz += sz; tz += dz; }
                if (ix < 0 || ix >= m_n || iz < 0 || iz >= m_n) break;
            }
            return bi >= 0;
        }

        // Whether a world point lies in the solid the faces close (or under a ground): the nearest triangle
        // straight above it faces away from it.
        bool Inside(Vector3 p)
        {
            ToLocal(p, Vector3.up, out var lo, out var ld);
            if (!Nearest(lo, ld, float.PositiveInfinity, true, out _, out int i)) return false;
            Vector3 a = m_verts[m_tris[i]];
            return Vector3.Dot(Vector3.Cross(m_verts[m_tris[i + 1]] - a, m_verts[m_tris[i + 2]] - a), ld) > 0f;
        }

        // Where the ray next leaves the column `i` along an axis, and the distance between column walls.
        float Next(float o, float d, int i, int s, int axis, out float step)
        {
            if (Mathf.Abs(d) < 1e-9f) { step = float.PositiveInfinity; return float.PositiveInfinity; }
            step = Width(axis) / Mathf.Abs(d);
            return (m_box.min[axis] + (i + (s > 0 ? 1 : 0)) * Width(axis) - o) / d;
        }

        // A ray against one triangle, front faces only unless `back`.
        internal static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool back, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (det < 1e-12f && !(back && det < -1e-12f)) return false;
            var s = o - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) / det;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) / det;
            return true;
        }

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            return Triangles(CapsuleBounds(a, b, r), (p, q, s) => Along(a, b, r).Any(c => SphereTri(c, r, p, q, s)))
                || (bounds.Contains(a) && Inside(a));
        }

        internal override bool Overlaps(Vector3 center, Vector3 half, Quaternion rot)
        {
            var inv = Quaternion.Inverse(rot);
            return Triangles(BoxBounds(center, half, rot), (p, q, s) =>
            {
                var v = new[] { inv * (p - center), inv * (q - center), inv * (s - center) };
                // An edge of the triangle in the box, or an edge of the box through the triangle.
                for (int i = 0; i < 3; i++)
                    if (Slab(v[i], v[(i + 1) % 3] - v[i], -half, half, out float tin, out _, out _) && tin <= 1f) return true;
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                    {
                        if ((i & bit) != 0) continue;
                        Vector3 c0 = Corner(half, i), c1 = Corner(half, i | bit);
                        if (RayTri(c0, c1 - c0, v[0], v[1], v[2], true, out float t) && t >= 0f && t <= 1f) return true;
                    }
                return false;
            }) || (bounds.Contains(center) && Inside(center));
        }

        static Vector3 Corner(Vector3 e, int i) => new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);

        // Whether a triangle (in world space) near the world box passes the test.
        bool Triangles(Bounds world, Func<Vector3, Vector3, Vector3, bool> test)
        {
            if (!Ready || !bounds.Intersects(world)) return false;
            var tr = transform;
            var local = new Bounds(tr.InverseTransformPoint(world.center), Vector3.zero);
            for (int i = 0; i < 8; i++) local.Encapsulate(tr.InverseTransformPoint(world.center + Corner(world.extents, i)));
            var seen = new HashSet<int>();
            for (int x = Cell(local.min.x, 0); x <= Cell(local.max.x, 0); x++)
                for (int z = Cell(local.min.z, 2); z <= Cell(local.max.z, 2); z++)
                    foreach (int i in m_cells[x * m_n + z])
                    {
                        Vector3 a = m_verts[m_tris[i]], b = m_verts[m_tris[i + 1]], c = m_verts[m_tris[i + 2]];
                        var box = new Bounds(a, Vector3.zero);
                        box.Encapsulate(b); box.Encapsulate(c);
                        if (box.Intersects(local) && seen.Add(i) && test(tr.TransformPoint(a), tr.TransformPoint(b), tr.TransformPoint(c))) return true;
                    }
            return false;
        }

        // A sphere against a triangle: near its plane and over it, or near one of its edges.
        static bool SphereTri(Vector3 c, float r, Vector3 a, Vector3 b, Vector3 d)
        {
            var n = Vector3.Cross(b - a, d - a);
            if (n.sqrMagnitude > 1e-12f)
            {
                n = n.normalized;
                float h = Vector3.Dot(c - a, n);
                if (Mathf.Abs(h) > r) return false;
                var p = c - n * h;
                if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= 0f && Vector3.Dot(Vector3.Cross(d - b, p - b), n) >= 0f
                    && Vector3.Dot(Vector3.Cross(a - d, p - d), n) >= 0f) return true;
            }
            return (OnSegment(a, b, c) - c).sqrMagnitude <= r * r || (OnSegment(b, d, c) - c).sqrMagnitude <= r * r || (OnSegment(d, a, c) - c).sqrMagnitude <= r * r;
        }
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; } = new Vector3(0f, 1f, 0f);
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public override Bounds bounds { get { WorldCapsule(center, radius, height, 1, out var a, out var b, out var r); return CapsuleBounds(a, b, r); } }
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float sweep, out RaycastHit hit)
        {
            WorldCapsule(center, radius, height, 1, out var a, out var b, out var r);
            return CastCapsule(a, b, r, origin, dir, maxDistance, sweep, out hit);
        }

        // What the body meets (the game's layer matrix): solid colliders on every layer but the players', the
        // props', the physics objects', the enemies', the ragdolls' and the scan nodes'; never its own.
        const int Solid = ~((1 << 3) | (1 << 6) | (1 << 12) | (1 << 19) | (1 << 20) | (1 << 22));
        const float Skin = 0.02f;

        // The stand-in's move, the body upright with its feet at the transform: the part along the ground is
        // stopped and slid along what it meets above stepOffset; then the feet stand on the highest ground
        // found under the new place from stepOffset above them (so steps are climbed) down to where the
        // motion's downward part takes them, or they fall by it; an upward part stops under a ceiling.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) return CollisionFlags.None;
            var t = transform;
            Vector3 from = t.position, pos = from, up = Vector3.up;
            float reach = new Vector2(motion.x, motion.z).magnitude + radius + Mathf.Abs(motion.y) + stepOffset + height;
            var near = Physics.Live(Solid, QueryTriggerInteraction.Ignore, t).FindAll(c => c.bounds.SqrDistance(from) <= reach * reach);
            bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
            {
                hit = default;
                bool found = false;
                foreach (var c in near)
                    if (c.Cast(o, d, max, 0f, out var h) && (!found || h.distance < hit.distance)) { hit = h; found = true; }
                return found;
            }

            var flat = new Vector3(motion.x, 0f, motion.z);
            for (int i = 0; i < 3 && flat.sqrMagnitude > 1e-12f; i++)
            {
                float len = flat.magnitude, free = len;
                var dir = flat / len;
                var side = Vector3.Cross(up, dir) * (radius * 0.7f);
                var n = Vector3.zero;
                foreach (float y in new[] { Mathf.Min(stepOffset + Skin, height - Skin), height * 0.5f + stepOffset * 0.5f, height - Skin })
                    foreach (var s in new[] { Vector3.zero, side, -side })
                        if (Ray(pos + up * y + s, dir, len + radius, out var h) && h.distance - radius < free) { free = Mathf.Max(0f, h.distance - radius); n = h.normal; }
                if (free >= len) { pos += flat; break; }
                pos += dir * Mathf.Max(0f, free - Skin);
                n.y = 0f;
                flat = n.sqrMagnitude > 1e-6f ? Vector3.ProjectOnPlane(dir * (len - free), n.normalized) : Vector3.zero;
            }

            isGrounded = false;
            if (motion.y > 0f)
                pos.y += Ray(pos + up * (height - Skin), up, motion.y + Skin, out var ceiling) ? Mathf.Max(0f, ceiling.distance - Skin) : motion.y;
            else
            {
                float ground = float.NegativeInfinity, r = radius * 0.7f;
                foreach (var s in new[] { Vector3.zero, Vector3.right * r, Vector3.left * r, Vector3.forward * r, Vector3.back * r })
                    if (Ray(pos + up * (stepOffset + Skin) + s, Vector3.down, stepOffset + 2f * Skin - motion.y, out var g)) ground = Mathf.Max(ground, g.point.y);
                isGrounded = ground > float.NegativeInfinity;
                pos.y = isGrounded ? ground : pos.y + motion.y;
            }
            t.position = pos;
            velocity = Time.deltaTime > 0f ? (pos - from) / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }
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
