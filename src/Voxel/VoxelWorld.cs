using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineCompany.Voxel
{
    /// <summary>
    /// A block replica of the ground around the ship.  The terrain is sampled into a height table
    /// once, the real ground underneath is cut away, and the blocks are meshed chunk by chunk.
    /// Player edits are the only changes that are stored.
    /// </summary>
    public class VoxelWorld : MonoBehaviour
    {
        public static VoxelWorld Instance;

        public const int Chunk = 16;      // blocks per chunk side

        /// <summary>Edge of one block in world metres.  Set when the world is created.</summary>
        public float S { get; private set; } = 1f;
        public const int Depth = 14;      // blocks below the surface down to the bedrock floor

        public bool Ready { get; private set; }
        public int ColumnCount { get; private set; }

        // --- the world ---------------------------------------------------------
        private int minX, minZ, sizeX, sizeZ;
        private int[] height;                       // surface y of each column, int.MinValue outside the region
        private int seed;
        private Biome biome;

        // Player edits are the only state that matters; everything else is re-derived from the seed.
        private readonly Dictionary<long, Block> edits = new Dictionary<long, Block>();
        private readonly HashSet<long> chunksWithEdits = new HashSet<long>();   // chunks that hold edits

        // Trees are laid once when the world builds and never change; the second table keeps the
        // highest tree block of each column.
        private readonly Dictionary<long, Block> trees = new Dictionary<long, Block>();
        private readonly Dictionary<long, int> treeTop = new Dictionary<long, int>();

        // --- meshing -----------------------------------------------------------
        private Material material;
        private int layer;
        private string surfaceTag;
        private readonly Dictionary<long, GameObject> chunks = new Dictionary<long, GameObject>();
        private readonly List<Object> copies = new List<Object>();   // trimmed meshes and terrain data made here
        private readonly HashSet<long> dirty = new HashSet<long>();
        // One reusable set of buffers, so rebuilding a chunk does not allocate new ones.
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        public enum Biome { Grass, Snow, Badlands, Desert, Stone }

        // --- scene hook --------------------------------------------------------

        /// <summary>Called for every scene that loads.  Builds the replica once the current level's
        /// own scene has loaded and has terrain; the company building is skipped.</summary>
        public static void OnLevelLoaded(Scene scene)
        {
            var level = StartOfRound.Instance?.currentLevel;
            if (level == null || scene.name != level.sceneName
                || level.sceneName == "CompanyBuilding")
                return;

            var terrain = FindTerrain(scene);
            if (terrain.Count == 0)
            {
                Plugin.Log.LogWarning("No terrain mesh found on " + level.PlanetName + "; it stays vanilla");
                return;
            }

            var go = new GameObject("MineCompanyVoxelWorld");
            SceneManager.MoveGameObjectToScene(go, scene);
            var world = go.AddComponent<VoxelWorld>();
            world.S = Plugin.BlockSize;
            go.transform.localScale = Vector3.one * world.S;
            Instance = world;
            world.StartCoroutine(world.Build(level, terrain));
        }

        /// <summary>Large walkable terrain in the scene: mesh colliders that look like terrain by
        /// name, material or layer, and Unity terrains.</summary>
        internal static List<Collider> FindTerrain(Scene scene)
        {
            var found = new List<Collider>();
            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var mc in root.GetComponentsInChildren<MeshCollider>())
                {
                    if (!mc.enabled || mc.isTrigger || mc.sharedMesh == null || !mc.sharedMesh.isReadable
                        || !Big(mc))
                        continue;
                    var r = mc.GetComponent<Renderer>();
                    string mat = r != null && r.sharedMaterial != null ? r.sharedMaterial.name.ToLower() : "";
                    if (mc.name.ToLower().Contains("terrain") || mat.Contains("terrain")
                        || mc.gameObject.layer == 25)
                        found.Add(mc);
                }
                foreach (var tc in root.GetComponentsInChildren<TerrainCollider>())
                    if (tc.enabled && !tc.isTrigger && tc.GetComponent<Terrain>() && Big(tc))
                        found.Add(tc);
            }
            return found;
        }

        private static bool Big(Collider c)
        {
            var b = c.bounds;
            return b.size.x * b.size.z >= 40000f
                && (c.transform.root.name + "/" + c.name).ToLower().Contains("outofbounds") == false;
        }

        /// <summary>The terrain's own HDRP lit material, or else any lit material in the scene.</summary>
        private static Material LitMaterial(List<Collider> terrain)
        {
            foreach (var col in terrain)
            {
                var mat = col.GetComponent<Renderer>()?.sharedMaterial;
                if (mat != null && mat.shader.name == "HDRP/Lit")
                    return mat;
            }
            foreach (var r in Object.FindObjectsOfType<MeshRenderer>())
                if (r.sharedMaterial != null && r.sharedMaterial.shader.name == "HDRP/Lit")
                    return r.sharedMaterial;
            return null;
        }

        private static Biome BiomeFor(SelectableLevel level, string tag)
        {
            string scene = level.sceneName;
            if (scene.Contains("Experimentation") || scene.Contains("Assurance") || scene.Contains("Offense"))
                return Biome.Badlands;
            if (scene.Contains("Rend") || scene.Contains("Dine") || scene.Contains("Titan"))
                return Biome.Snow;
            if (scene.Contains("Embrion"))
                return Biome.Stone;
            return tag switch
            {
                "Snow" => Biome.Snow,
                "Sand" => Biome.Desert,
                "Rock" => Biome.Stone,
                _ => Biome.Grass,
            };
        }

        private System.Collections.IEnumerator Build(SelectableLevel level,
            List<Collider> terrain)
        {
            float t0 = Time.realtimeSinceStartup;
            seed = StartOfRound.Instance.randomMapSeed;
            layer = terrain[0].gameObject.layer;
            // The tag comes from the terrain itself.
            surfaceTag = terrain[0].tag;
            if (surfaceTag == "Untagged") surfaceTag = "Grass";
            biome = BiomeFor(level, surfaceTag);

            // The look of the world is the surface the plane already has, took off the real mesh.
            material = Atlas.Material(LitMaterial(terrain));

            var ship = StartOfRound.Instance.elevatorTransform.position;
            // The region reaches past the main entrance, up to a limit.
            float radius = Plugin.TerrainRadius;
            foreach (var entrance in Object.FindObjectsOfType<EntranceTeleport>())
                if (entrance.isEntranceToBuilding)
                    radius = Mathf.Max(radius, Flat(entrance.transform.position - ship) + 30f);
            radius = Mathf.Min(radius, Plugin.TerrainMaxRadius);
            var bounds = terrain.Select(t => t.bounds)
                .Aggregate((a, b) => { a.Encapsulate(b); return a; });
            minX = Mathf.FloorToInt(Mathf.Max(ship.x - radius, bounds.min.x) / S);
            minZ = Mathf.FloorToInt(Mathf.Max(ship.z - radius, bounds.min.z) / S);
            sizeX = Mathf.CeilToInt(Mathf.Min(ship.x + radius, bounds.max.x) / S) - minX;
            sizeZ = Mathf.CeilToInt(Mathf.Min(ship.z + radius, bounds.max.z) / S) - minZ;
            height = new int[sizeX * sizeZ];

            float top = bounds.max.y + 5f;
            float r2 = radius * radius;
            int columns = 0;
            for (int z = 0; z < sizeZ; z++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    int c = z * sizeX + x;
                    height[c] = int.MinValue;
                    float wx = (minX + x + 0.5f) * S;
                    float wz = (minZ + z + 0.5f) * S;
                    float dx = wx - ship.x, dz = wz - ship.z;
                    // Outside the circle the column stays int.MinValue, which InRegion, SurfaceY
                    // and Natural treat as no ground at all.
                    if (dx * dx + dz * dz > r2) continue;   // corners round off, a block-square would not

                    // Ray down from above the terrain: the highest surface of any terrain piece counts.
                    var ray = new Ray(new Vector3(wx, top, wz), Vector3.down);
                    float spot = float.MinValue;
                    foreach (var col in terrain)
                        if (col.Raycast(ray, out var hit, top - bounds.min.y + 10f) && hit.point.y > spot)
                            spot = hit.point.y;
                    // Columns that no terrain piece covers stay outside the region, so the real
                    // ground around them is neither trimmed nor punched.
                    if (spot == float.MinValue) continue;

                    // The block whose top is nearest the hit point.
                    height[c] = Mathf.RoundToInt(spot / S) - 1;
                    columns++;
                }
                // Yields every 64 rows so the raycasting is spread over several frames instead of
                // stalling a single one.
                if (z % 64 == 63) yield return null;
            }
            ColumnCount = columns;

            // Trees go in before the real ground is trimmed and the chunks are built.
            PlantTrees(ship);

            foreach (var col in terrain)
            {
                if (col is MeshCollider mc) Trim(mc);
                else if (col is TerrainCollider tc) Holes(tc);
            }

            var cx0 = Mathf.FloorToInt(minX / (float)Chunk);
            var cz0 = Mathf.FloorToInt(minZ / (float)Chunk);
            var cx1 = Mathf.FloorToInt((minX + sizeX - 1) / (float)Chunk);
            var cz1 = Mathf.FloorToInt((minZ + sizeZ - 1) / (float)Chunk);
            int built = 0;
            for (int cz = cz0; cz <= cz1; cz++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    BuildChunk(cx, cz);
                    // Meshes 12 chunks per frame for the same reason.
                    if (++built % 12 == 0) yield return null;
                }

            Ready = true;
            Plugin.Log.LogInfo(
                $"Block world for {level.PlanetName}: {columns} columns, " +
                $"radius {radius:F0} m, biome {biome}, {chunks.Count} chunks, " +
                $"{Time.realtimeSinceStartup - t0:F1} s, textures: {McAssets.Source}");
            // Stored edits are requested only after Ready is true, so the edits that arrive can be
            // applied and remeshed.
            Net.RequestEdits();
        }

        // --- the forest --------------------------------------------------------

        /// <summary>
        /// Trees come straight off the seeded hash, so every client plants the same ones without
        /// anything being sent.
        /// </summary>
        private void PlantTrees(Vector3 ship)
        {
            int chance = biome switch { Biome.Grass => 45, Biome.Snow => 70, _ => 170 };
            var reserved = new List<Vector3> { ship };   // keep the pad and every way out walkable
            foreach (var e in Object.FindObjectsOfType<EntranceTeleport>())
                reserved.Add(e.transform.position);

            int planted = 0;
            // Leaves a two-column margin so the 5-wide canopy and the 3x3 level check stay inside
            // the height table.
            for (int z = 2; z < sizeZ - 2; z++)
                for (int x = 2; x < sizeX - 2; x++)
                {
                    int wx = minX + x, wz = minZ + z;
                    int column = height[z * sizeX + x];
                    // The salt 7777 keeps the tree roll independent of the ore hashes at the same
                    // coordinates. On average about one column in `chance` is a candidate.
                    if (column == int.MinValue || Hash(wx, 7777, wz) % (uint)chance != 0) continue;

                    var at = new Vector3((wx + 0.5f) * S, (column + 1) * S, (wz + 0.5f) * S);
                    // Trees keep 18 m clear of the ship and 8 m clear of each entrance, measured
                    // flat.
                    if (reserved.Any(r => Flat(r - at) < (r == ship ? 18f : 8f))) continue;

                    // Every cell of the 3x3 footprint must lie in the region and be within one
                    // block of the trunk's column height.
                    bool level = true;
                    for (int dz = -1; dz <= 1 && level; dz++)
                        for (int dx = -1; dx <= 1 && level; dx++)
                        {
                            int h = SurfaceY(wx + dx, wz + dz);
                            level = h != int.MinValue && Mathf.Abs(h - column) <= 1;
                        }
                    if (!level) continue;
                    // Scenery under the canopy would be buried in leaves or turned into firewood.
                    if (Physics.CheckBox(at + Vector3.up * (2.5f * S),
                            new Vector3(1.2f, 2.2f, 1.2f) * S, Quaternion.identity,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault & ~(1 << 8),
                            QueryTriggerInteraction.Ignore))
                        continue;

                    // Four or five stacked blocks of trunk, a 5-wide canopy under a 3-wide one and a cap.
                    int trunk = 4 + (int)(Hash(wx, 7778, wz) % 2);
                    // `top` is the highest log. Leaves fill top-2..top+1: 5-wide on the two layers
                    // below the top log, 3-wide level with it, and a plus-shaped cap one block
                    // above.
                    int top = column + trunk;
                    for (int y = top - 2; y <= top + 1; y++)
                    {
                        int off = y - top;
                        int radius = off >= 0 ? 1 : 2;
                        for (int dz = -radius; dz <= radius; dz++)
                            for (int dx = -radius; dx <= radius; dx++)
                            {
                                int adx = Mathf.Abs(dx), adz = Mathf.Abs(dz);
                                if (off == 1 && adx + adz > 1) continue;                    // no corners on the cap
                                // Skips corners of the square, except on lower canopy layers where
                                // the hash is odd. The hash is taken per block, so every client
                                // drops the same corners.
                                if (adx == radius && adz == radius && radius > 0
                                    && !(off < 0 && Hash(wx + dx, y, wz + dz) % 2 != 0))    // lower canopy keeps a few corners
                                    continue;
                                if (SurfaceY(wx + dx, wz + dz) >= y) continue;              // never bury a neighbour
                                PutTree(wx + dx, y, wz + dz, Block.Leaves);
                            }
                    }
                    for (int y = column + 1; y <= top; y++)
                        PutTree(wx, y, wz, Block.Log);
                    planted++;
                }
            Plugin.Log.LogInfo($"Planted {planted} trees");
        }

        private void PutTree(int x, int y, int z, Block b)
        {
            trees[Key(x, y, z)] = b;
            // Column keys use the low 40 bits of the block key layout (x in bits 20..39, z in bits
            // 0..19), which TreeTop must match exactly.
            long c = ((long)(x & 0xFFFFF) << 20) | (z & 0xFFFFF);
            treeTop[c] = treeTop.TryGetValue(c, out int t) ? Mathf.Max(t, y) : y;
        }

        /// <summary>The nearest log block, preferring lower ones unless another is clearly closer.</summary>
        public Vector3Int? NearestTree(Vector3 near)
        {
            Vector3Int? best = null;
            float bestDist = float.MaxValue;
            foreach (var kv in trees)
            {
                if (kv.Value != Block.Log) continue;
                Unpack(kv.Key, out int x, out int y, out int z);
                float d = (Center(new Vector3Int(x, y, z)) - near).sqrMagnitude;
                // A candidate replaces the best only when it is nearer and either is lower or is
                // more than 4 squared units nearer. Because of this the result can depend on
                // dictionary order.
                if (d < bestDist && (!best.HasValue || y < best.Value.y || d < bestDist - 4f))
                {
                    bestDist = d;
                    best = new Vector3Int(x, y, z);
                }
            }
            return best;
        }

        private int TreeTop(int x, int z)
            => treeTop.TryGetValue(((long)(x & 0xFFFFF) << 20) | (z & 0xFFFFF), out var y) ? y : int.MinValue;

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Where the ground is a TerrainCollider, not a mesh, there is nothing to trim: instead the
        /// terrain's own hole map is set wherever the voxel world takes over.
        /// </summary>
        private void Holes(TerrainCollider tc)
        {
            var terrain = tc.GetComponent<Terrain>();
            // Works on a copy of the terrain data, so the shared asset is never changed.
            var td = Object.Instantiate(terrain.terrainData);
            copies.Add(td);
            terrain.terrainData = td;
            tc.terrainData = td;   // the collider keeps pointing at the old data otherwise

            int res = td.holesResolution;
            var holes = td.GetHoles(0, 0, res, res);
            var tp = terrain.transform.position;
            var size = td.size;
            bool In(float fx, float fz)
                => InRegion(Mathf.FloorToInt((tp.x + fx * size.x) / S),
                            Mathf.FloorToInt((tp.z + fz * size.z) / S));

            int cut = 0;
            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    float x0 = x / (float)res, x1 = (x + 1) / (float)res;
                    float z0 = z / (float)res, z1 = (z + 1) / (float)res;
                    // Only hole cells with all four corners inside the region are cut, so the real
                    // ground still covers the rounded edge. Setting a cell to false makes it a
                    // hole.
                    if (In(x0, z0) && In(x1, z0) && In(x0, z1) && In(x1, z1))
                    { holes[z, x] = false; cut++; }
                }
            td.SetHoles(0, 0, holes);
            Plugin.Log.LogInfo($"Terrain {terrain.name}: {cut} of {res * res} hole cells punched");
        }

        /// <summary>
        /// Keeps only the triangles whose centroid is outside the replica region, so the blocks
        /// take over the ground inside it.
        /// </summary>
        private void Trim(MeshCollider mc)
        {
            var mesh = mc.sharedMesh;
            var raw = mesh.vertices;
            var t = mc.transform;
            var world = new Vector3[raw.Length];
            for (int i = 0; i < raw.Length; i++) world[i] = t.TransformPoint(raw[i]);

            // The collider gets an edited copy, so the original mesh asset stays untouched for any
            // other users of it.
            var m = Object.Instantiate(mesh);
            copies.Add(m);
            m.name = mesh.name + "_trimmed";
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var idx = mesh.GetTriangles(s);
                var keep = new List<int>(idx.Length);
                for (int i = 0; i < idx.Length; i += 3)
                {
                    var c = (world[idx[i]] + world[idx[i + 1]] + world[idx[i + 2]]) / 3f;
                    // Uses the centroid's block column, so a triangle that straddles the edge is
                    // kept or dropped whole.
                    if (!InRegion(Mathf.FloorToInt(c.x / S), Mathf.FloorToInt(c.z / S)))
                    { keep.Add(idx[i]); keep.Add(idx[i + 1]); keep.Add(idx[i + 2]); }
                }
                m.SetTriangles(keep, s);
            }
            mc.sharedMesh = m;
            // A renderer drawing the same mesh gets the trimmed copy too.
            var mf = mc.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh == mesh) mf.sharedMesh = m;
        }

        // --- queries -----------------------------------------------------------

        public bool InRegion(int x, int z)
        {
            int dx = x - minX, dz = z - minZ;
            return height != null && dx >= 0 && dz >= 0 && dx < sizeX && dz < sizeZ
                   && height[dz * sizeX + dx] != int.MinValue;
        }

        /// <summary>Centre of a block in world space.</summary>
        public Vector3 Center(Vector3Int b)
            => new Vector3(b.x + 0.5f, b.y + 0.5f, b.z + 0.5f) * S;

        public int SurfaceY(int x, int z)
            => InRegion(x, z) ? height[(z - minZ) * sizeX + (x - minX)] : int.MinValue;

        /// <summary>
        /// Packs a block position into 20 bits per axis, so each coordinate must stay within
        /// -524288..524287 or two positions share a key. Example: x = -1 masks to 0xFFFFF, and
        /// Unpack turns it back into -1 because 0xFFFFF &gt;= 0x80000.
        /// </summary>
        private static long Key(int x, int y, int z)
            // 20 bits each; Unpack sign-extends them again.
            => ((long)(x & 0xFFFFF) << 40) | ((long)(y & 0xFFFFF) << 20) | (z & 0xFFFFF);

        /// <summary>
        /// The chunk x fills the high 32 bits and z, cast to uint, fills the low 32 bits, so a
        /// negative cz does not spill into cx. LateUpdate splits the key back out by the same
        /// layout.
        /// </summary>
        private static long ChunkKey(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        /// <summary>The world as it is right now: a player edit if there is one, else the natural block.</summary>
        public Block Get(int x, int y, int z)
        {
            if (edits.TryGetValue(Key(x, y, z), out var b)) return b;
            return Natural(x, y, z);
        }

        private Block Natural(int x, int y, int z)
        {
            int s = SurfaceY(x, z);
            // Columns outside the region read as bedrock, so the edge never shows open faces into
            // the void and cannot be dug.
            if (s == int.MinValue) return Block.Bedrock;        // permanent wall around the region
            if (y > s) return trees.TryGetValue(Key(x, y, z), out var tree) ? tree : Block.Air;

            int depth = s - y;
            // Depth counts down from the surface block at 0. From depth 14 down everything is
            // bedrock, which matches Editable's lower limit of y > s - Depth.
            if (depth >= Depth) return Block.Bedrock;           // permanent floor

            if (depth == 0)
                return biome switch
                {
                    Biome.Snow => Block.SnowyGrass,
                    Biome.Badlands => Block.RedSand,
                    Biome.Desert => Block.Sand,
                    Biome.Stone => Block.Stone,
                    _ => Block.Grass,
                };
            if (depth < 3)
                return biome switch
                {
                    Biome.Badlands => Block.Terracotta,
                    Biome.Desert => Block.Sandstone,
                    Biome.Stone => Block.Stone,
                    _ => Block.Dirt,
                };

            // Ore pockets: 2-block cells so a pick finds several blocks in a spot; rarer ores only deeper down.
            uint cell = Hash(x >> 1, y >> 1, z >> 1);
            if ((Hash(x, y, z) & 3) != 0)
            {
                // The thresholds overlap, so deeper blocks keep the shallower ores too. Example at
                // depth 10 or more: roll 0..3 gives diamond, 4..11 gold, 12..29 iron and 30..54
                // coal.
                uint roll = cell % 1000;
                if (depth >= 10 && roll < 4) return Block.DiamondOre;
                if (depth >= 7 && roll < 12) return Block.GoldOre;
                if (depth >= 4 && roll < 30) return Block.IronOre;
                if (roll < 55) return Block.CoalOre;
            }
            return depth >= 11 ? Block.Deepslate : Block.Stone;
        }

        private uint Hash(int x, int y, int z)
        {
            unchecked
            {
                // All arithmetic wraps (unchecked). The same seed and coordinates always give the
                // same value on every client.
                uint h = (uint)seed * 2654435761u ^ (uint)x * 2246822519u
                         ^ (uint)y * 3266489917u ^ (uint)z * 668265263u;
                h = (h ^ (h >> 15)) * 0x2c1b3c6du;
                h = (h ^ (h >> 12)) * 0x297a2d39u;
                return h ^ (h >> 15);
            }
        }

        /// <summary>Only blocks inside the region, above the bedrock floor and below the build
        /// ceiling can change.</summary>
        public bool Editable(int x, int y, int z)
        {
            int s = SurfaceY(x, z);
            // The build ceiling is 63 blocks above the surface, matching the deep meshing range of
            // sy + 64.
            return s != int.MinValue && y > s - Depth && y < s + 64;
        }

        /// <summary>Sets the block, keeping only differences from the natural world, and marks the
        /// chunks that need remeshing.</summary>
        public void Set(int x, int y, int z, Block b)
        {
            if (!Editable(x, y, z)) return;
            long k = Key(x, y, z);
            // Writing back the natural block removes the edit instead of storing it, so Edits only
            // ever holds real differences.
            if (Natural(x, y, z) == b) edits.Remove(k); else edits[k] = b;
            int cx = Mathf.FloorToInt(x / (float)Chunk), cz = Mathf.FloorToInt(z / (float)Chunk);
            // Once a chunk is marked it stays marked, even after all its edits are undone, so it
            // keeps deep meshing.
            chunksWithEdits.Add(ChunkKey(cx, cz));
            dirty.Add(ChunkKey(cx, cz));
            // Neighbouring chunks may be hiding a face behind this block.
            int lx = x - cx * Chunk, lz = z - cz * Chunk;
            // A block on the chunk border also changes face visibility in the neighbouring chunk,
            // so that chunk is remeshed too.
            if (lx == 0) dirty.Add(ChunkKey(cx - 1, cz));
            if (lx == Chunk - 1) dirty.Add(ChunkKey(cx + 1, cz));
            if (lz == 0) dirty.Add(ChunkKey(cx, cz - 1));
            if (lz == Chunk - 1) dirty.Add(ChunkKey(cx, cz + 1));
        }

        public IEnumerable<KeyValuePair<long, Block>> Edits => edits;

        public static void Unpack(long k, out int x, out int y, out int z)
        {
            x = (int)((k >> 40) & 0xFFFFF); if (x >= 0x80000) x -= 0x100000;
            y = (int)((k >> 20) & 0xFFFFF); if (y >= 0x80000) y -= 0x100000;
            z = (int)(k & 0xFFFFF); if (z >= 0x80000) z -= 0x100000;
        }

        /// <summary>Edits can land in bursts; each dirty chunk is remeshed once per frame.</summary>
        private void LateUpdate()
        {
            if (dirty.Count == 0) return;
            // Iterates over a copy because BuildChunk may run while the set is being walked.
            foreach (long key in dirty.ToList())
            {
                int cx = (int)(key >> 32), cz = (int)(key & 0xFFFFFFFF);
                // Skips keys for chunks that were never built and hold no edits, such as
                // neighbours outside the region.
                if (chunks.ContainsKey(key) || chunksWithEdits.Contains(key)) BuildChunk(cx, cz);
            }
            dirty.Clear();
        }

        /// <summary>Block face under the crosshair, in world coordinates.</summary>
        public bool Raycast(Vector3 from, Vector3 dir, float range,
            out Vector3Int hit, out Vector3Int before)
        {
            hit = before = default;
            if (!Ready) return false;
            from /= S; range /= S;      // march in block units; callers work in world metres
            // Amanatides & Woo, walking the blocks a ray passes through.
            var c = new Vector3Int(Mathf.FloorToInt(from.x), Mathf.FloorToInt(from.y), Mathf.FloorToInt(from.z));
            var step = new Vector3Int(dir.x >= 0 ? 1 : -1, dir.y >= 0 ? 1 : -1, dir.z >= 0 ? 1 : -1);
            // A zero direction component gives infinity here, so that axis is never stepped.
            var tDelta = new Vector3(Mathf.Abs(1f / dir.x), Mathf.Abs(1f / dir.y), Mathf.Abs(1f / dir.z));
            var tMax = new Vector3((dir.x >= 0 ? c.x + 1 - from.x : from.x - c.x) * tDelta.x,
                                   (dir.y >= 0 ? c.y + 1 - from.y : from.y - c.y) * tDelta.y,
                                   (dir.z >= 0 ? c.z + 1 - from.z : from.z - c.z) * tDelta.z);
            var prev = c;
            float t = 0f;
            while (t <= range)
            {
                // Outside the region the check is skipped, so the bedrock wall cannot be hit or
                // targeted.
                if (InRegion(c.x, c.z) && Get(c.x, c.y, c.z) != Block.Air)
                {
                    // `before` is the empty cell the ray crossed just before the hit, which is
                    // where a placed block would go.
                    hit = c; before = prev; return true;
                }
                prev = c;
                if (tMax.x < tMax.y && tMax.x < tMax.z) { c.x += step.x; t = tMax.x; tMax.x += tDelta.x; }
                else if (tMax.y < tMax.z) { c.y += step.y; t = tMax.y; tMax.y += tDelta.y; }
                else { c.z += step.z; t = tMax.z; tMax.z += tDelta.z; }
            }
            return false;
        }

        // --- meshing -----------------------------------------------------------

        private static readonly Vector3Int[] Dirs =
        {
            Vector3Int.up, Vector3Int.down,
            new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
            Vector3Int.right, Vector3Int.left,
        };

        // Corner order per face for the winding below, unit cube with its corner at the origin.
        private static readonly Vector3[][] Corners =
        {
            new[] { new Vector3(0,1,0), new Vector3(0,1,1), new Vector3(1,1,1), new Vector3(1,1,0) }, // up
            new[] { new Vector3(0,0,0), new Vector3(1,0,0), new Vector3(1,0,1), new Vector3(0,0,1) }, // down
            new[] { new Vector3(1,0,1), new Vector3(1,1,1), new Vector3(0,1,1), new Vector3(0,0,1) }, // +z
            new[] { new Vector3(0,0,0), new Vector3(0,1,0), new Vector3(1,1,0), new Vector3(1,0,0) }, // -z
            new[] { new Vector3(1,0,0), new Vector3(1,1,0), new Vector3(1,1,1), new Vector3(1,0,1) }, // +x
            new[] { new Vector3(0,0,1), new Vector3(0,1,1), new Vector3(0,1,0), new Vector3(0,0,0) }, // -x
        };

        private void BuildChunk(int cx, int cz)
        {
            verts.Clear(); normals.Clear(); uvs.Clear(); tris.Clear();

            long ck = ChunkKey(cx, cz);
            // A chunk with player edits, or next to one, may show caves below the surface and
            // buildings above it, so its pillars are meshed from bedrock up to the build ceiling.
            bool deep = chunksWithEdits.Contains(ck)
                        || chunksWithEdits.Contains(ChunkKey(cx - 1, cz))
                        || chunksWithEdits.Contains(ChunkKey(cx + 1, cz))
                        || chunksWithEdits.Contains(ChunkKey(cx, cz - 1))
                        || chunksWithEdits.Contains(ChunkKey(cx, cz + 1));

            int ox = cx * Chunk, oz = cz * Chunk;
            for (int lz = 0; lz < Chunk; lz++)
            for (int lx = 0; lx < Chunk; lx++)
            {
                int x = ox + lx, z = oz + lz;
                int sy = SurfaceY(x, z);
                if (sy == int.MinValue) continue;

                int yMin = sy - Depth + 1;
                // Undeep pillars stop at the surface unless a tree reaches higher.
                int yMax = sy + (deep ? 64 : 0);
                yMax = Mathf.Max(yMax, TreeTop(x, z));

                if (!deep)
                {
                    // Elsewhere only the faces down to the lowest neighbouring surface can show.
                    int lowest = sy;
                    foreach (var d in Dirs)
                        if (d.y == 0)
                        {
                            int n = SurfaceY(x + d.x, z + d.z);
                            if (n != int.MinValue) lowest = Mathf.Min(lowest, n);
                        }
                    // A pillar below the lowest side neighbour's surface has no faces that can
                    // show, so that part is skipped. A pillar is never meshed below the bedrock
                    // layer.
                    yMin = Mathf.Max(yMin, lowest);
                }

                for (int y = yMin; y <= yMax; y++)
                {
                    Block b = Get(x, y, z);
                    if (b == Block.Air) continue;
                    var faces = Blocks.Faces[(int)b];

                    for (int f = 0; f < 6; f++)
                    {
                        var d = Dirs[f];
                        // Faces show only toward air. Get reads bedrock outside the region, so
                        // faces toward the outer wall are left out.
                        if (Get(x + d.x, y + d.y, z + d.z) != Block.Air) continue;

                        // The per-block face table holds three entries: top, bottom, and one
                        // shared by all sides.
                        string uv = faces[f == 0 ? 0 : f == 1 ? 2 : 1];
                        var u = Atlas.Uv(uv);
                        int v0 = verts.Count;
                        var corners = Corners[f];
                        for (int i = 0; i < 4; i++)
                            verts.Add(new Vector3(x + corners[i].x, y + corners[i].y, z + corners[i].z));

                        Vector3 n = d; normals.Add(n); normals.Add(n); normals.Add(n); normals.Add(n);
                        // Same U mapping along opposite sides of every face, so a single column
                        // reads continuous rings down its whole height.
                        uvs.Add(new Vector2(u.x, u.y)); uvs.Add(new Vector2(u.x, u.w));
                        uvs.Add(new Vector2(u.z, u.w)); uvs.Add(new Vector2(u.z, u.y));

                        tris.Add(v0); tris.Add(v0 + 1); tris.Add(v0 + 2);
                        tris.Add(v0); tris.Add(v0 + 2); tris.Add(v0 + 3);
                    }
                }
            }

            chunks.TryGetValue(ck, out var go);
            // A chunk that becomes empty is deactivated rather than destroyed, so it can be reused
            // later.
            if (verts.Count == 0) { if (go != null) go.SetActive(false); return; }

            if (go == null)
            {
                go = new GameObject($"Chunk {cx},{cz}") { layer = layer, tag = string.IsNullOrEmpty(surfaceTag) ? "Untagged" : surfaceTag };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                go.AddComponent<MeshCollider>();
                chunks[ck] = go;
            }
            go.SetActive(true);

            var mf = go.GetComponent<MeshFilter>();
            var mesh = mf.sharedMesh;
            // 32-bit indices are needed because deep chunks can pass 65535 vertices.
            if (mesh == null) mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, name = go.name };
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            mf.sharedMesh = mesh;
            var mc = go.GetComponent<MeshCollider>();
            mc.sharedMesh = null;         // toggling works around Unity keeping the old vertex set
            mc.sharedMesh = mesh;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The chunk meshes and the copies were made here, so they go with the world.
            foreach (var go in chunks.Values)
                if (go != null) Destroy(go.GetComponent<MeshFilter>().sharedMesh);
            foreach (var c in copies) Destroy(c);
        }
    }
}
