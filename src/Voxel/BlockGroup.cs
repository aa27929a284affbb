using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

// Chunked meshes of block cells on a lattice in the group's local space, one cell per local
// unit. Edits made while a group does not exist are parked and replayed when it is sealed.
namespace MineCompany.Voxel
{
    /// <summary>
    /// A group owns one GameObject; All maps each id to the live group for it, and pending holds
    /// edits for ids whose group does not exist yet.
    /// </summary>
    public class BlockGroup : MonoBehaviour
    {
        /// <summary>
        /// Fixed ids for the elevator and moon spreads, each at the plugin's block size and at the
        /// fine cell size; Resolve can build these on demand.
        /// </summary>
        public const int Ship = 1, Moon = 2, MoonFine = 3, ShipFine = 4;
        public const float FineCell = 0.125f;
        public const int Chunk = 16;
        public int Id;
        public Kind Type;
        public bool Inside;
        NavMeshObstacle obstacle;
        int naturalSolid;
        public static readonly Dictionary<int, BlockGroup> All = new();
        /// <summary>
        /// Parked edits are keyed by group id and then by cell, so a later edit to the same cell
        /// replaces the earlier one.
        /// </summary>
        static readonly Dictionary<int, Dictionary<Vector3Int, Block>> pending = new();

        public int Count => cells.Count;
        public IEnumerable<KeyValuePair<Vector3Int, Block>> Cells => cells;

        public static BlockGroup Create(int id, Kind type, Transform parent, Vector3 pos, Quaternion rot,
            Vector3 cellSize, bool inside, string tag = null)
        {
            // Recreating an id destroys the previous group first, so All never points at two live
            // objects for one id.
            if (All.TryGetValue(id, out var old) && old != null) Destroy(old.gameObject);
            var go = new GameObject($"MineCompany {type} {id}");
            go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(pos, rot);
            // The scale is set so the world size of one local unit equals cellSize, whatever the
            // parent's scale. Example: cellSize 0.5 under a parent of scale 2 gives a local scale
            // of 0.25.
            SetLossyScale(go.transform, cellSize);
            var g = go.AddComponent<BlockGroup>();
            g.Id = id; g.Type = type; g.Inside = inside;
            if (tag != null) g.surfaceTag = tag;
            All[id] = g;
            return g;
        }

        static void SetLossyScale(Transform t, Vector3 size)
        {
            var p = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(size.x / p.x, size.y / p.y, size.z / p.z);
        }

        // Snapshots the natural cells. `carve` adds a nav obstacle over the group's span
        // (a tree only over its trunk cell).
        public void Seal(bool carve)
        {
            // The snapshot must be taken before the parked edits are replayed, or saved edits
            // would count as natural and drop out of Edits.
            natural = new(cells);
            naturalSolid = cells.Values.Count(Blocks.Solid);
            if (carve && cells.Count > 0)
            {
                var lo = cells.Keys.Aggregate(Vector3Int.Min);
                var hi = cells.Keys.Aggregate(Vector3Int.Max);
                // A tree's obstacle covers only its trunk cell at the origin, whatever span its
                // cells have.
                if (Type == Kind.Tree) lo = hi = Vector3Int.zero;
                obstacle = gameObject.AddComponent<NavMeshObstacle>();
                obstacle.shape = NavMeshObstacleShape.Box;
                // Cells run from lo to hi+1 in local units, so the centre is (lo+hi+1)/2. Example:
                // cells from 0 to 2 give centre 1.5 and size 3.
                obstacle.center = (lo + hi + Vector3.one) * 0.5f;
                obstacle.size = hi - lo + Vector3.one;
                obstacle.carving = true;
                obstacle.carveOnlyStationary = true;
            }
            if (pending.TryGetValue(Id, out var saved))
            {
                // The entry is removed before replaying, because Set never parks edits, so
                // replayed edits apply only to this group.
                pending.Remove(Id);
                foreach (var kv in saved) Set(kv.Key, kv.Value);
            }
            // Every chunk holding a cell is marked dirty so the first Rebuild draws the whole
            // group, not only the edited chunks.
            foreach (var k in cells.Keys) dirty.Add(ChunkOf(k));
            Rebuild();
        }

        public static BlockGroup Resolve(int id)
        {
            if (All.TryGetValue(id, out var g) && g != null) return g;
            // Only the elevator and moon ids can be created here; any other id that has no live
            // group yields null, and its edits are parked.
            float c = Plugin.BlockSize;
            var ss = StartOfRound.Instance;
            if ((id == Ship || id == ShipFine) && ss != null)
            {
                var tr = ss.elevatorTransform;
                // The floor height is sampled at a fixed spot in the elevator and the group sits
                // at that height under the elevator's origin.
                var p = Crafting.Floor(tr, new Vector3(1.5f, 0, -6.2f));
                g = Create(id, Kind.Free,
                    tr, tr.TransformPoint(new Vector3(0, p.y, 0)), tr.rotation, Vector3.one * (id == Ship ? c : FineCell), false, "Wood");
            }
            else if (id == Moon || id == MoonFine)
            {
                var root = WorldGen.Root;
                // With no generated world there is no moon group, so edits to it stay parked.
                if (root == null) return null;
                g = Create(id, Kind.Free,
                    root.transform, Vector3.zero, Quaternion.identity, Vector3.one * (id == Moon ? c : FineCell), false, "Wood");
            }
            else
            {
                return null;
            }
            // Sealing right away makes an empty natural snapshot, so every cell in an on-demand
            // group counts as an edit.
            g.Seal(false);
            return g;
        }

        // Every edit goes to the group if it exists and to a parked dictionary if it does not,
        // so nothing depends on who saved first or whether a level is loaded right now.
        public static void Apply(int id, Vector3Int c, Block b)
        {
            var g = Resolve(id);
            if (g != null) { g.Set(c, b); return; }
            if (!pending.TryGetValue(id, out var m)) pending[id] = m = new();
            m[c] = b;
        }

        // Only the elevator's parked edits survive level changes.
        public static void ClearLevel()
        {
            // The key list is copied first because removing entries while enumerating the
            // dictionary would throw.
            foreach (var id in pending.Keys.ToList())
                if (id != Ship && id != ShipFine) pending.Remove(id);
        }

        // A discarded save's parked edits must not follow the player into the next one.
        public static void Forget(int id) => pending.Remove(id);

        public Block Get(Vector3Int c) => cells.TryGetValue(c, out var b) ? b : Block.Air;

        public void Set(Vector3Int c, Block b)
        {
            // Air is never stored; an absent cell reads as Air through Get.
            if (b == Block.Air) cells.Remove(c); else cells[c] = b;
            var k = ChunkOf(c);
            if (!byChunk.TryGetValue(k, out var set)) byChunk[k] = set = new();
            if (b == Block.Air) set.Remove(c); else set.Add(c);
            dirty.Add(k);
            // Neighbouring chunks are marked too, since a face on the shared border may appear or
            // vanish when this cell changes.
            for (int i = 0; i < 6; i++)
            {
                var o = ChunkOf(c + Dirs[i]);
                if (o != k) dirty.Add(o);
            }
        }

        // The delta against the natural generation, for saving. `natural` is the snapshot
        // taken by Seal.
        public IEnumerable<KeyValuePair<Vector3Int, Block>> Edits()
        {
            // Changed and added cells come first, then removed natural cells reported as Air; an
            // edit back to the natural block produces nothing.
            foreach (var kv in cells)
                if (!natural.TryGetValue(kv.Key, out var n) || n != kv.Value)
                    yield return kv;
            foreach (var kv in natural)
                if (!cells.ContainsKey(kv.Key))
                    yield return new(kv.Key, Block.Air);
        }

        public Vector3Int CellAt(Vector3 world) => Vector3Int.FloorToInt(transform.InverseTransformPoint(world));
        public Vector3 Center(Vector3Int c) => transform.TransformPoint(c + Vector3.one * 0.5f);
        // A cell is one local unit, so half its world size is half the lossy scale.
        public Vector3 HalfExtents => Vector3.Scale(transform.lossyScale, Vector3.one * 0.5f);
        /// <summary>
        /// Floor division keeps negative cells in the right chunk. Example: x = -1 gives chunk -1,
        /// not 0 as truncation would.
        /// </summary>
        static Vector3Int ChunkOf(Vector3Int c) => new(Mathf.FloorToInt(c.x / (float)Chunk), Mathf.FloorToInt(c.y / (float)Chunk), Mathf.FloorToInt(c.z / (float)Chunk));

        /// <summary>
        /// Edits during a frame are batched, so each dirty chunk is rebuilt at most once per frame.
        /// </summary>
        void LateUpdate() { if (dirty.Count > 0) Rebuild(); }

        void Rebuild()
        {
            foreach (var k in dirty) BuildChunk(k);
            dirty.Clear();
            SyncTorches();
            // The obstacle is only toggled, never removed, so carving follows the current blocking
            // rule.
            if (obstacle != null) obstacle.enabled = Blocking();
        }

        // Trees block against their old footprint so the AI walks around on its own path. A
        // door is a switch: it blocks while its opening reads closed. Everything else keeps
        // the old body rule: taller than it was.
        bool Blocking()
        {
            if (Type == Kind.Tree) return Blocks.Solid(Get(Vector3Int.zero));
            if (Type == Kind.Door)
            {
                foreach (var a in natural)
                    if (a.Key.y == 0 && !Blocks.Solid(Get(a.Key)) && !Blocks.Solid(Get(a.Key + Vector3Int.up))) return false;
                return true;
            }
            // Example: a group that had 10 solid cells blocks while more than 5 remain.
            return cells.Values.Count(Blocks.Solid) * 2 > naturalSolid;
        }

        // Torch cells get a trigger for hits and, up to a shared cap, a point light; skull
        // cells get a head.
        void SyncTorches()
        {
            // Keys are copied because entries are removed during the loop; a skull cell also keeps
            // its entry.
            foreach (var stale in torches.Keys.ToList())
                if (!Blocks.IsTorch(Get(stale)) && Get(stale) != Block.WitherSkull)
                {
                    Destroy(torches[stale]);
                    torches.Remove(stale);
                }
            foreach (var kv in cells)
                if (kv.Value == Block.WitherSkull && !torches.ContainsKey(kv.Key))
                    torches[kv.Key] = Skull(kv.Key);
                else if (Blocks.IsTorch(kv.Value) && !torches.ContainsKey(kv.Key))
                {
                    TorchShape(kv.Value, kv.Key, out var at, out var axis, out var k);
                    var rod = new GameObject("Torch") { layer = 2 };
                    rod.transform.SetParent(transform, false);
                    rod.transform.localPosition = at + axis * (0.3125f * k);
                    rod.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
                    var box = rod.AddComponent<BoxCollider>();
                    box.isTrigger = true;
                    box.size = new Vector3(0.3125f, 0.75f, 0.3125f) * k;
                    var hit = rod.AddComponent<TorchHit>();
                    hit.Group = this; hit.Cell = kv.Key;
                    // Lights destroyed elsewhere leave null entries; they are dropped so the cap
                    // counts only live lights across all groups.
                    lights.RemoveAll(l => l == null);
                    if (lights.Count < Plugin.MaxTorchLights)
                    {
                        var glow = new GameObject("Light");
                        glow.transform.SetParent(rod.transform, false);
                        glow.transform.localPosition = Vector3.up * 0.4f * k;
                        var l = glow.AddHDLight(HDLightTypeAndShape.Point);
                        // -1 leaves the colour temperature unused so the light takes the given
                        // colour.
                        l.SetColor(new Color(1f, 0.72f, 0.42f), -1);
                        l.SetIntensity(Plugin.TorchLumens, LightUnit.Lumen);
                        l.SetRange(10f);
                        l.EnableShadows(false);
                        l.affectsVolumetric = false;
                        lights.Add(glow.GetComponent<Light>());
                    }
                    torches[kv.Key] = rod;
                }
        }

        // A skull head on the cell's floor, scaled back to world size so the mesh keeps its
        // proportions whatever scale the group runs at.
        GameObject Skull(Vector3Int c)
        {
            var pivot = new GameObject("WitherSkull") { layer = 2 };
            pivot.transform.SetParent(transform, false);
            pivot.transform.localPosition = c + new Vector3(0.5f, 0, 0.5f);
            var u = transform.lossyScale;
            // The inverse of the group's lossy scale brings the head back to world size.
            pivot.transform.localScale = new Vector3(1 / u.x, 1 / u.y, 1 / u.z);
            var head = new GameObject("Head") { layer = 0 };
            head.transform.SetParent(pivot.transform, false);
            head.AddComponent<MeshFilter>().sharedMesh = Mobs.WitherSkeletonAI.SkullMesh(0f, false);
            head.AddComponent<MeshRenderer>().sharedMaterial = Mobs.WitherSkeletonAI.SkullMaterial();
            // The skull box is 8 sixteenths of a block wide, standing on the floor of the cell.
            float s = Plugin.BlockSize / 16f;
            var box = pivot.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = Vector3.up * 4 * s;
            box.size = Vector3.one * 8 * s;
            var hit = pivot.AddComponent<TorchHit>();
            hit.Group = this; hit.Cell = c;
            return pivot;
        }

        // A world torch leans into its mounting block at the same slope the item uses, and
        // floor torches sit clear of the cell below. Everything scales with the group's cell,
        // so a finer spread keeps the same proportions.
        void TorchShape(Block b, Vector3Int c, out Vector3 p0, out Vector3 axis, out float k)
        {
            // k is the plugin block size in cell units, so torch sizes stay the same in world
            // space. Example: on a fine group with a block size of 1, k is 1 / 0.125 = 8.
            k = Plugin.BlockSize / transform.lossyScale.x;
            var center = c + new Vector3(0.5f, 0, 0.5f);
            var lean = b switch { Block.TorchPX => Vector3.right, Block.TorchNX => Vector3.left,
                Block.TorchPZ => Vector3.forward, Block.TorchNZ => Vector3.back, _ => Vector3.zero };
            if (lean == Vector3.zero) { p0 = center; axis = Vector3.up; return; }
            // A wall torch starts at the face of its mounting cell, raised by a quarter block but
            // never more than 0.6 cells.
            p0 = center - lean * 0.5f + Vector3.up * Mathf.Min(0.25f * k, 0.6f);
            axis = (Vector3.up + lean * 0.42f).normalized;
        }

        // One quad per exposed face of each solid cell, then the torch sticks; the collider
        // only takes the solid part.
        void BuildChunk(Vector3Int key)
        {
            verts.Clear(); normals.Clear(); uvs.Clear(); tris.Clear();
            if (byChunk.TryGetValue(key, out var set))
                foreach (var c in set)
                {
                    var b = Get(c);
                    if (!Blocks.Solid(b)) continue;
                    var f = Blocks.Faces[(int)b];
                    for (int i = 0; i < 6; i++)
                    {
                        if (Blocks.Solid(Get(c + Dirs[i]))) continue;
                        // Faces map to the block's texture list: up uses entry 0, down entry 2, -z
                        // entry 3 when the block has a fourth texture, and the other sides entry
                        // 1.
                        int side = i == 0 ? 0 : i == 1 ? 2 : i == 3 && f.Length > 3 ? 3 : 1;
                        Quad(Corners[i], c, Dirs[i], Atlas.Uv(f[side]));
                    }
                }
            // Solid faces are written before torch sticks, so the first solidVerts vertices and
            // solidTris indices are exactly the solid part.
            var solidVerts = verts.Count;
            var solidTris = tris.Count;
            if (set != null)
                foreach (var c in set)
                {
                    var b = Get(c);
                    if (!Blocks.IsTorch(b)) continue;
                    TorchShape(b, c, out var p0, out var axis, out var k);
                    Stick(p0, Quaternion.FromToRotation(Vector3.up, axis), k);
                }

            chunks.TryGetValue(key, out var go);
            // An empty chunk keeps its object and is only hidden, so it can be reused on a later
            // edit.
            if (verts.Count == 0)
            {
                if (go != null) go.SetActive(false);
                return;
            }
            if (go == null)
            {
                go = new GameObject($"Chunk {key}") { layer = 8 };
                // Setting a tag that does not exist throws; the chunk then keeps the default tag.
                try { go.tag = surfaceTag; } catch { }
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>().sharedMaterial = Crafting.BlockMaterial();
                go.AddComponent<MeshCollider>();
                chunks[key] = go;
            }
            go.SetActive(true);
            var mf = go.GetComponent<MeshFilter>();
            var mesh = mf.sharedMesh;
            // 32-bit indices let a full chunk go past the 65535-vertex limit of 16-bit indices.
            if (mesh is null) mesh = new Mesh { indexFormat = IndexFormat.UInt32, name = go.name };
            mesh.Clear();
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            mf.sharedMesh = mesh;
            var col = go.GetComponent<MeshCollider>();
            // A collider mesh of its own from the last rebuild goes before a new one is made.
            if (col.sharedMesh != null && col.sharedMesh != mesh) Destroy(col.sharedMesh);
            // The collider mesh is cleared first so the physics shape is rebuilt even when the
            // same mesh object is assigned again.
            col.sharedMesh = null;
            if (solidTris == 0) { col.enabled = false; return; }
            col.enabled = true;
            // With no torch sticks the render mesh doubles as the collider.
            if (solidTris == tris.Count) { col.sharedMesh = mesh; return; }
            // Torch sticks get no collision, so the collider gets its own mesh of the solid part.
            var colMesh = new Mesh { indexFormat = IndexFormat.UInt32, name = go.name + " collider" };
            colMesh.SetVertices(verts.GetRange(0, solidVerts));
            colMesh.SetTriangles(tris.GetRange(0, solidTris), 0);
            col.sharedMesh = colMesh;
        }

        /// <summary>
        /// The four corners go in a fixed order, and the UVs and two triangles follow that order;
        /// Corners must keep it.
        /// </summary>
        static void Quad(Vector3[] corners, Vector3 at, Vector3 n, Vector4 uv)
        {
            var start = verts.Count;
            foreach (var p in corners) verts.Add(at + p);
            for (int i = 0; i < 4; i++) normals.Add(n);
            uvs.Add(new(uv.x, uv.y)); uvs.Add(new(uv.x, uv.w)); uvs.Add(new(uv.z, uv.w)); uvs.Add(new(uv.z, uv.y));
            tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
        }

        // The face quads scaled to a stick: 2 px square, 10 px tall, facing outward.
        static void Stick(Vector3 p0, Quaternion rot, float k)
        {
            var t = Atlas.Uv("torch");
            Vector4 Sub(float x0, float y0, float x1, float y1) =>
                new(Mathf.Lerp(t.x, t.z, x0 / 16), Mathf.Lerp(t.y, t.w, y0 / 16), Mathf.Lerp(t.x, t.z, x1 / 16), Mathf.Lerp(t.y, t.w, y1 / 16));
            // Texture rows are in sixteenths of the atlas tile: the sides use a 2 px strip 10 px
            // tall, the top its upper 2 px and the bottom its lower 2 px.
            var side = Sub(7, 0, 9, 10);
            var top = Sub(7, 8, 9, 10);
            var bot = Sub(7, 0, 9, 2);
            var px = k / 16f;
            for (int i = 0; i < 6; i++)
            {
                var c = new Vector3[4];
                for (int j = 0; j < 4; j++)
                {
                    var p = Corners[i][j];
                    // The unit cube corners are centred on x and z and scaled to 2 by 10 by 2 px,
                    // then turned onto the torch axis.
                    c[j] = rot * new Vector3((p.x - 0.5f) * 2 * px, p.y * 10 * px, (p.z - 0.5f) * 2 * px);
                }
                var start = verts.Count;
                foreach (var p in c) verts.Add(p0 + p);
                for (int j = 0; j < 4; j++) normals.Add(rot * (Vector3)Dirs[i]);
                var uv = i == 0 ? top : i == 1 ? bot : side;
                uvs.Add(new(uv.x, uv.y)); uvs.Add(new(uv.x, uv.w)); uvs.Add(new(uv.z, uv.w)); uvs.Add(new(uv.z, uv.y));
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
            }
        }

        /// <summary>
        /// The entry is removed only if it still points at this object, since Create registers the
        /// new group before the old one is destroyed.
        /// </summary>
        void OnDestroy()
        {
            if (All.TryGetValue(Id, out var g) && g == this) All.Remove(Id);
            // The chunk meshes were made here, so they go with the group.
            foreach (var go in chunks.Values)
                if (go != null)
                {
                    var own = go.GetComponent<MeshCollider>().sharedMesh;
                    if (own != null) Destroy(own);
                    Destroy(go.GetComponent<MeshFilter>().sharedMesh);
                }
        }

        /// <summary>
        /// The order here is the order the Corners table and the face texture choice rely on.
        /// </summary>
        static readonly Vector3Int[] Dirs = { Vector3Int.up, Vector3Int.down, new(0, 0, 1), new(0, 0, -1), Vector3Int.right, Vector3Int.left };
        // One quad per direction, in the order of Dirs: up, down, +z, -z, +x, -x
        static readonly Vector3[][] Corners =
        {
            new[] { new Vector3(0,1,0), new Vector3(0,1,1), new Vector3(1,1,1), new Vector3(1,1,0) },
            new[] { new Vector3(0,0,0), new Vector3(1,0,0), new Vector3(1,0,1), new Vector3(0,0,1) },
            new[] { new Vector3(1,0,1), new Vector3(1,1,1), new Vector3(0,1,1), new Vector3(0,0,1) },
            new[] { new Vector3(0,0,0), new Vector3(0,1,0), new Vector3(1,1,0), new Vector3(1,0,0) },
            new[] { new Vector3(1,0,0), new Vector3(1,1,0), new Vector3(1,1,1), new Vector3(1,0,1) },
            new[] { new Vector3(0,0,1), new Vector3(0,1,1), new Vector3(0,1,0), new Vector3(0,0,0) },
        };
        readonly Dictionary<Vector3Int, Block> cells = new();
        Dictionary<Vector3Int, Block> natural = new();
        readonly Dictionary<Vector3Int, HashSet<Vector3Int>> byChunk = new();
        readonly Dictionary<Vector3Int, GameObject> chunks = new();
        readonly Dictionary<Vector3Int, GameObject> torches = new();
        readonly HashSet<Vector3Int> dirty = new();
        string surfaceTag = "Untagged";
        static readonly List<Light> lights = new();
        static readonly List<Vector3> verts = new(), normals = new();
        static readonly List<Vector2> uvs = new();
        static readonly List<int> tris = new();

        public class TorchHit : MonoBehaviour
        {
            public BlockGroup Group;
            public Vector3Int Cell;
        }

        public enum Kind
        {
            Free = 0,
            Tree = 1,
            Ore = 2,
            Chest = 3,
            Door = 4,
        }
    }
}
