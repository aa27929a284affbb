using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineCompany.Voxel
{
    [HarmonyPatch]
    public static class WorldGen
    {
        // The overworld biomes, picked from the moon or from the terrain's tag.
        public enum Biome { Grass, Snow, Badlands, Desert, Stone }

        public static GameObject Root;

        public static readonly List<BlockGroup> Trees = new List<BlockGroup>();
        public static readonly List<BlockGroup> OreChunks = new List<BlockGroup>();
        public static readonly List<BlockGroup> Chests = new List<BlockGroup>();
        public static readonly List<BlockGroup> Doors = new List<BlockGroup>();
        /// <summary>Soul sand piles placed in the Nether, inside and around the ship.</summary>
        public static readonly List<BlockGroup> SoulSand = new List<BlockGroup>();

        // One id range per kind of group, so host and clients number the same
        // groups alike while each plants on its own.
        private const int TreeIds = 10000;
        private const int OreIds = 20000;
        private const int ChestIds = 30000;
        private const int DoorIds = 40000;
        private const int SoulIds = 50000;

        private static string levelScene;

        private static float S => Plugin.BlockSize;
        private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        public static string Summary =>
            $"{Trees.Count} trees, {OreChunks.Count} ore chunks, {Chests.Count} chests, {Doors.Count} blocked doorways; hash {Hash():X8}";

        private static uint Hash()
        {
            // FNV-1a over the id, position in tenths of a metre and cube count of each placed
            // group, so host and client summaries can be compared.
            uint h = 2166136261;
            // Only ids from TreeIds up, that is the groups made here, are hashed, in id order.
            foreach (BlockGroup g in BlockGroup.All.Values.Where(g => g != null && g.Id >= TreeIds).OrderBy(g => g.Id))
            {
                // Rounding to a tenth of a metre hides tiny float differences between machines.
                Vector3Int p = Vector3Int.RoundToInt(g.transform.position * 10);
                foreach (int v in new[] { g.Id, p.x, p.y, p.z, g.Count })
                { h = (h ^ (uint)v) * 16777619; }
            }
            return h;
        }

        // Loading the current moon's scene clears the blocks of the last level and
        // makes a new root in that scene; the company building gets none.
        public static void OnLevelLoaded(Scene scene)
        {
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            // Only the current moon's scene counts, so other scenes loading alongside it clear
            // nothing.
            if (level == null || scene.name != level.sceneName || level.sceneName == "CompanyBuilding") { return; }
            BlockGroup.ClearLevel();
            Trees.Clear(); OreChunks.Clear(); Chests.Clear(); Doors.Clear(); SoulSand.Clear();
            levelScene = scene.name;
            Root = new GameObject("MineCompanyBlocks");
            SceneManager.MoveGameObjectToScene(Root, scene);
        }

        // All terrain of the scene: big, enabled, solid mesh colliders that are
        // named or textured as terrain or lie on layer 25, and big terrain
        // colliders. Out-of-bounds colliders never count.
        internal static List<Collider> FindTerrain(Scene scene)
        {
            var found = new List<Collider>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (MeshCollider mc in root.GetComponentsInChildren<MeshCollider>())
                {
                    if (!mc.enabled || mc.isTrigger || mc.sharedMesh == null || !Big(mc)) { continue; }
                    Renderer rend = mc.GetComponent<Renderer>();
                    // With no renderer or material, only the name and layer tests can match.
                    string mat = rend != null && rend.sharedMaterial != null ? rend.sharedMaterial.name.ToLower() : "";
                    if (mc.name.ToLower().Contains("terrain") || mat.Contains("terrain") || mc.gameObject.layer == 25) { found.Add(mc); }
                }
                foreach (TerrainCollider tc in root.GetComponentsInChildren<TerrainCollider>())
                { if (tc.enabled && !tc.isTrigger && Big(tc)) { found.Add(tc); } }
            }
            return found;
        }

        /// <summary>
        /// 40000 square metres of horizontal bounds, for example 200 by 200 m, keeps small props
        /// out.
        /// </summary>
        private static bool Big(Collider c) => c.bounds.size.x * c.bounds.size.z >= 40000
                                               && (c.transform.root.name + "/" + c.name).ToLower().Contains("outofbounds") == false;

        private static Biome BiomeFor(SelectableLevel level, string tag)
        {
            string s = level.sceneName;
            if (s.Contains("Experimentation") || s.Contains("Assurance") || s.Contains("Offense")) { return Biome.Badlands; }
            if (s.Contains("Rend") || s.Contains("Dine") || s.Contains("Titan")) { return Biome.Snow; }
            if (s.Contains("Embrion")) { return Biome.Stone; }
            return tag == "Snow" ? Biome.Snow : tag == "Sand" ? Biome.Desert : tag == "Rock" ? Biome.Stone : Biome.Grass;
        }

        /// <summary>
        /// Trees in a disc around the ship, seeded by the map seed so the host and
        /// every client plant the same ones. Planted on terrain only
        /// (<see cref="FindTerrain"/>); without terrain, on layers 8 and 25.
        /// </summary>
        private static void PlantTrees(SelectableLevel level, Scene scene)
        {
            List<Collider> terrain = FindTerrain(scene);
            // The biome tag comes from the first terrain collider found; with no terrain,
            // "Untagged" falls through to the moon-name rules and then to Grass.
            Biome biome = BiomeFor(level, terrain.Count > 0 ? terrain[0].tag : "Untagged");
            // With TreeDensity 1, Grass wants 60 trees, Snow 35, Stone 10, and Badlands or Desert
            // 18.
            float density = Plugin.TreeDensity * (biome switch { Biome.Grass => 60, Biome.Snow => 35, Biome.Stone => 10, _ => 18 });
            int want = Mathf.RoundToInt(density);
            var rnd = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x7EE5);

            Vector3 ship = StartOfRound.Instance.elevatorTransform.position;
            var clear = new List<(Vector3 p, float r)> { (ship, 18f) };
            foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            { clear.Add((e.transform.position, 10f)); }

            var made = new List<Vector3>();
            float radius = Plugin.TreeRadius;
            // Up to eight tries per wanted tree, for example 480 tries for 60 trees; the loop
            // stops early once enough are made.
            for (int tries = 0; tries < want * 8 && made.Count < want; tries++)
            {
                // Square root keeps the tries even over the disc; every roll is made
                // before the raycast so the sequence depends only on the seed.
                double a = rnd.NextDouble() * Mathf.PI * 2, rr = Mathf.Sqrt((float)rnd.NextDouble()) * radius;
                // Height, yaw and the tree's own seed are rolled before the raycast, so a failed
                // try uses as many rolls as a good one and the host and clients stay in step.
                int height = 6 + rnd.Next(2);
                int yaw = rnd.Next(360);
                int seed = rnd.Next();
                if (!Physics.Raycast(new Vector3(ship.x + (float)(Math.Cos(a) * rr), ship.y + 250, ship.z + (float)(Math.Sin(a) * rr)),
                        Vector3.down, out RaycastHit hit, 600, Mask, QueryTriggerInteraction.Ignore)) { continue; }
                bool ground = terrain.Count > 0 ? terrain.Contains(hit.collider)
                    : hit.collider.gameObject.layer == 8 || hit.collider.gameObject.layer == 25;
                if (!ground || hit.normal.y < 0.85f) { continue; }
                Vector3 at = hit.point;

                // Keeps 18 m clear around the ship and 10 m around each entrance, and keeps trees
                // at least 4.5 m apart, measured flat.
                if (clear.Any(k => Flat(k.p - at) < k.r) || made.Any(p => Flat(p - at) < 4.5f)) { continue; }
                // A tree needs open air where its crown goes.
                Vector3 mid = at + Vector3.up * 4 * S;
                // The check box sits four cubes above the ground and is 2.8 by 5.2 by 2.8 cubes,
                // about the size of the crown.
                if (Physics.CheckBox(mid, new Vector3(1.4f, 2.6f, 1.4f) * S, Quaternion.identity, Mask, QueryTriggerInteraction.Ignore)) { continue; }
                // No trees in quicksand: look for its trigger within 3 m.
                if (Physics.OverlapSphere(at, 3f, ~0, QueryTriggerInteraction.Collide).Any(c => c.GetComponent<QuicksandTrigger>() != null)) { continue; }

                // The id comes from the try index, not the count of trees made, and the try index
                // follows from the seed, so host and clients give each tree the same id.
                var g = BlockGroup.Create(TreeIds + tries, BlockGroup.Kind.Tree, Root.transform, at - Vector3.up * 0.35f * S,
                    Quaternion.Euler(0, yaw, 0), Vector3.one * S, false, "Wood");
                Tree(g, height, new System.Random(seed));
                g.Seal(true);
                Trees.Add(g);
                made.Add(at);
            }
        }

        /// <summary>
        /// Oak: a log trunk with leaves around its top. The lower two leaf layers
        /// are five wide with their corners dropped at random, the upper two are
        /// a plus. The random calls depend only on the seed.
        /// </summary>
        private static void Tree(BlockGroup g, int trunk, System.Random r)
        {
            // For a trunk of 6, logs fill y 0 to 5 and leaves fill y 3 to 6.
            int top = trunk - 1;
            for (int y = top - 2; y <= top + 1; y++)
            {
                int off = y - top;
                int rad = off < 0 ? 2 : 1;
                for (int z = -rad; z <= rad; z++)
                {
                    for (int x = -rad; x <= rad; x++)
                    {
                        int ax = Mathf.Abs(x), az = Mathf.Abs(z);
                        // The topmost layer keeps only the centre and its four neighbours.
                        if (off == 1 && ax + az > 1) { continue; }
                        // The roll is made for every cell, corner or not, so the number of calls
                        // per tree is fixed and the leaf pattern depends only on the seed.
                        bool keep = r.Next(2) == 0;
                        // In the two lower layers each corner is dropped on a coin flip; at the
                        // trunk top the corners are always dropped.
                        if (ax == rad && az == rad && (off >= 0 || keep)) { continue; }
                        g.Set(new Vector3Int(x, y, z), Block.Leaves);
                    }
                }
            }
            // The trunk is set after the leaves so it overwrites the leaf cells on the axis.
            for (int y = 0; y <= top; y++) { g.Set(new Vector3Int(0, y, 0), Block.Log); }
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        public static BlockGroup NearestTree(Vector3 near) =>
            Trees.Where(t => t != null).OrderBy(t => (t.transform.position - near).sqrMagnitude).FirstOrDefault();

        // ---------------------------------------------------------------------
        // Inside: ore nodes and chests in dungeon rooms, blocked doorways
        // ---------------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
        private static void Inside(RoundManager __instance)
        {
            Dungeon dungeon = __instance.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon == null) { Plugin.Log.LogWarning("No dungeon to put blocks in"); return; }
            // Makes a root here when no level load set one up for the current moon.
            if (Root == null || levelScene != StartOfRound.Instance.currentLevel.sceneName)
            {
                Root = new GameObject("MineCompanyBlocks");
                SceneManager.MoveGameObjectToScene(Root, dungeon.gameObject.scene);
                levelScene = dungeon.gameObject.scene.name;
            }

            float start = Time.realtimeSinceStartup;
            // Only plants when none are planted yet, so a second pass on the same level does not
            // plant again; the Nether gets no trees.
            bool trees = Trees.Count == 0 && !NetherLevel.IsNether;
            if (trees) { PlantTrees(StartOfRound.Instance.currentLevel, Root.scene); }
            Plugin.Log.LogInfo($"Planted {Trees.Count} trees on {StartOfRound.Instance.currentLevel.PlanetName} in {(Time.realtimeSinceStartup - start) * 1000:F0} ms (textures: {McAssets.Source})");

            start = Time.realtimeSinceStartup;
            int seed = StartOfRound.Instance.randomMapSeed;
            var exits = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding).Select(e => e.transform.position).ToList();
            var scrapSpots = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.transform.position).ToList();
            // Nav node positions, tried first as floor spots.
            aiNodes = GameObject.FindGameObjectsWithTag("AINode").Select(n => n.transform.position).ToList();
            // The first main-path tile is the start room; it gets no ore and no chest, and its
            // doorways are never blocked.
            Tile startRoom = dungeon.MainPathTiles.Count > 0 ? dungeon.MainPathTiles[0] : null;
            rejects.Clear();
            // AllTiles is sorted by rounded position, so a room's index, and with it its rolls, is
            // the same on every machine whatever order the list comes in.
            List<Tile> tiles = dungeon.AllTiles.Where(t => t != null).OrderBy(t => Key(t.transform.position)).ToList();
            // Each room but the first gets an ore node or else, maybe, a chest.
            for (int i = 0; i < tiles.Count; i++)
            {
                Tile tile = tiles[i];
                var r = new System.Random(Mix(seed, i, 0xe5));
                // Both rolls are drawn before the start-room skip and before either branch, so r
                // is in the same state when it reaches TryOre or TryChest, and a room's placement
                // depends only on its index in the sorted list.
                double ore = r.NextDouble(), chest = r.NextDouble();
                if (tile == startRoom) { continue; }
                if (ore < Plugin.OreRoomChance) { TryOre(tile, i, r, exits, scrapSpots); }
                else if (chest < Plugin.ChestRoomChance) { TryChest(tile, i, r, exits, scrapSpots); }
            }

            // In the Nether, up to two soul sand piles per cavern room.
            if (NetherLevel.IsNether)
            {
                for (int i = 0; i < tiles.Count; i++)
                {
                    if (!tiles[i].name.Contains("Cavern")) { continue; }
                    for (int k = 0; k < 2; k++)
                    {
                        var r = new System.Random(Mix(seed, i * 2 + k, 0x5011));
                        var spot = FloorSpot(tiles[i], r, 3, 2, 2, exits, scrapSpots);
                        if (spot != null) { SoulPile(SoulIds + i * 2 + k, spot.Value.corner, spot.Value.rot, true); }
                    }
                }
                // And a few around the ship.
                SoulOutside(seed);
            }

            // Doorways are sorted by rounded position for the same reason, so each doorway gets
            // the same roll everywhere.
            var conns = dungeon.Connections.Where(c => c?.A != null && c.B != null)
                                           .OrderBy(c => Key(c.A.transform.position)).ToList();
            int blocked = 0;
            for (int i = 0; i < conns.Count; i++)
            {
                DoorwayConnection c = conns[i];
                var r = new System.Random(Mix(seed, i, 0xd00));
                double door = r.NextDouble();
                bool hasDoor = HasDoor(c.A) || HasDoor(c.B);
                // Counts doorways that already have a door; these are only logged, never walled.
                if (hasDoor) { blocked++; }
                // Doorways that roll high or already have a door stay open.
                if (door >= Plugin.DoorBlockChance || hasDoor) { continue; }
                // Keep the start room reachable.
                if (c.A.Tile == startRoom || c.B.Tile == startRoom) { continue; }
                // 64 is 8 m squared: doorways within 8 m of an exit stay open.
                if (exits.Any(e => (e - c.A.transform.position).sqrMagnitude < 64)) { continue; }
                TryDoor(c.A, i, r);
            }

            Plugin.Log.LogInfo(
                $"Facility blocks: {OreChunks.Count} ore chunks, {Chests.Count} chests in {tiles.Count} rooms; " +
                $"{Doors.Count} of {conns.Count} doorways blocked ({blocked} have doors); " +
                $"{(Time.realtimeSinceStartup - start) * 1000:F0} ms. {Summary}");
            Plugin.Log.LogInfo("Spots turned down: " + string.Join(", ", rejects.Select(kv => kv.Key + " " + kv.Value)));
            // While auto-testing, write every group to a file so the host's and the
            // client's plants can be compared.
            if (Plugin.AutoTest && Directory.CreateDirectory(Dev.AutoTest.OutDir) != null)
            {
                File.WriteAllLines(Path.Combine(Dev.AutoTest.OutDir, "groups-" + (Dev.AutoTest.IsClient ? "client" : "host") + ".txt"),
                    BlockGroup.All.Values.Where(g => g != null).OrderBy(g => g.Id)
                        .Select(g => $"{g.Id} {g.transform.position.x:F3} {g.transform.position.y:F3} {g.transform.position.z:F3} {g.transform.eulerAngles.y:F1} {g.Count}"));
            }
            Net.RequestEdits();
        }

        private static bool HasDoor(Doorway d)
        {
            GameObject o = d.UsedDoorPrefabInstance;
            if (o == null) { return false; }
            // A doorway has a door if its prefab holds a DoorLock or spawns a
            // prefab that does.
            if (o.GetComponentInChildren<DoorLock>(true) != null) { return true; }
            return o.GetComponentsInChildren<SpawnSyncedObject>(true)
                .Any(s => s.spawnPrefab != null && s.spawnPrefab.GetComponentInChildren<DoorLock>(true) != null);
        }

        private static readonly Dictionary<string, int> rejects = new Dictionary<string, int>();
        private static List<Vector3> aiNodes = new List<Vector3>();
        private static void Reject(string why) => rejects[why] = rejects.TryGetValue(why, out int n) ? n + 1 : 1;

        // Position rounded to a quarter metre: a sort key that is the same on the
        // host and on every client.
        private static (int, int, int) Key(Vector3 p)
        {
            // Rounding to a quarter metre.
            Vector3Int v = Vector3Int.RoundToInt(p * 4f);
            return (v.x, v.y, v.z);
        }

        // Hash of (map seed, index, salt), so every per-room and per-doorway roll
        // is the same on the host and on every client.
        private static int Mix(int seed, int i, int salt)
        {
            // The int multiplications wrap on overflow and mix seed, index and salt into one
            // value.
            int h = seed * unchecked((int)0x9e3779b1) ^ i * unchecked((int)0x85ebca77) ^ salt * unchecked((int)0xC2B2AE3D);
            h = (h ^ (int)((uint)h >> 15)) * 0x2C1B3C6D;
            // The sign bit is cleared so the result is a non-negative seed for System.Random.
            h = (h ^ (int)((uint)h >> 12)) & 0x7fffffff;
            return h;
        }

        /// <summary>
        /// Lowest floor height under a w x d footprint, or null when the floor
        /// there is uneven or something stands in the footprint at any of three
        /// heights.
        /// </summary>
        private static float? Clear(Vector3 floor, Quaternion rot, int w, int d, int h)
        {
            // Half the footprint plus 5 cm of margin on each side.
            float hw = w * S * 0.5f + 0.05f, hd = d * S * 0.5f + 0.05f;
            float top = h * S + 0.6f;
            float lo = floor.y, hi = floor.y;
            // Steps of a third give seven by seven downward rays over the footprint.
            for (float x = -hw; x <= hw + 0.01f; x += hw / 3)
            {
                for (float z = -hd; z <= hd + 0.01f; z += hd / 3)
                {
                    if (!Physics.Raycast(floor + rot * new Vector3(x, 0, z) + Vector3.up * top,
                            Vector3.down, out RaycastHit hit, top + 0.8f, Mask, QueryTriggerInteraction.Ignore)) { return null; }
                    lo = Mathf.Min(lo, hit.point.y);
                    hi = Mathf.Max(hi, hit.point.y);
                }
            }
            // Floor heights under the footprint may differ by at most 0.6 m.
            if (hi - lo > 0.6f) { return null; }
            // Side rays run just above the highest floor, at 1.4 m, and just under the top of the
            // group.
            foreach (float shin in new[] { hi - floor.y + 0.35f, 1.4f, h * S - 0.1f })
            {
                // Corners plus the middle of each edge, so a wall standing inside the
                // footprint but off-centre is still caught by the side rays.
                foreach (var lat in new[] { (-hw, -hd), (hw, -hd), (-hw, hd), (hw, hd), (0f, hd), (0f, -hd), (hw, 0f), (-hw, 0f) })
                {
                    Vector3 o = floor + Vector3.up * shin;
                    Vector3 dir = rot * new Vector3(lat.Item1, 0, lat.Item2);
                    if (Physics.Raycast(o, dir.normalized, dir.magnitude, Mask, QueryTriggerInteraction.Ignore)) { return null; }
                }
            }
            // The group sits at the lowest floor height found, so no gap opens under it.
            return lo;
        }

        private static (Vector3 corner, Quaternion rot)? FloorSpot(Tile tile, System.Random r, int w, int d, int h,
            List<Vector3> exits, List<Vector3> scrapSpots)
        {
            // The tile's own quarter turn, plus a random quarter turn.
            Bounds b = tile.Bounds;
            // A half turn at most, so on a square tile the footprint lines up with the tile's
            // walls.
            float yaw = Mathf.Round(tile.transform.eulerAngles.y / 90f) * 90f + r.Next(2) * 90f;
            var rot = Quaternion.Euler(0, yaw, 0);
            // All twelve random candidates are rolled up front, so r's later state does not depend
            // on which candidate wins.
            var corners = Enumerable.Range(0, 12).Select(_ => new Vector3((float)r.NextDouble(), 0, (float)r.NextDouble())).ToList();

            // Up to eight nav nodes inside the room, in position order, then twelve random spots
            // inset 1 m from the walls.
            foreach (Vector3 near in aiNodes.Where(n => b.Contains(n)).OrderBy(n => Key(n)).Take(8)
                         .Concat(corners.Select(u => new Vector3(Mathf.Lerp(b.min.x + 1f, b.max.x - 1f, u.x), 0, Mathf.Lerp(b.min.z + 1f, b.max.z - 1f, u.z)))))
            {
                // Nav nodes are cast from just above them, random spots from the top
                // of the room.
                if (!Physics.Raycast(new Vector3(near.x, near.y == 0 ? b.max.y - 0.3f : near.y + 1.5f, near.z), Vector3.down, out RaycastHit hit, b.size.y + 1, Mask, QueryTriggerInteraction.Ignore)) { Reject("no floor"); continue; }
                if (hit.normal.y < 0.8f) { Reject("slope"); continue; }
                Vector3 floor = hit.point;
                // The spot must lie inside the room, on flat and clear floor.
                if (!b.Contains(floor + Vector3.up * 0.1f)) { Reject("outside room"); continue; }
                float? bottom = Clear(floor, rot, w, d, h);
                if (bottom == null) { Reject("not clear"); continue; }
                floor.y = bottom.Value;
                if (Physics.Raycast(floor + Vector3.up * 0.5f, Vector3.up, h * S + 0.4f, Mask, QueryTriggerInteraction.Ignore)) { Reject("low ceiling"); continue; }
                // For a 3 by 2 footprint, reach is 2.25 cubes plus 0.6 m.
                float reach = Mathf.Max(w, d) * S * 0.75f + 0.6f;
                if (scrapSpots.Any(s => (s - floor).sqrMagnitude < reach * reach)) { Reject("scrap spot"); continue; }
                // 36 is 6 m squared from any exit.
                if (exits.Any(e => (e - floor).sqrMagnitude < 36)) { Reject("exit"); continue; }
                // Doorways get two more metres than scrap spots.
                if (tile.UsedDoorways.Any(dw => dw != null && (dw.transform.position - floor).sqrMagnitude < (reach + 2) * (reach + 2))) { Reject("doorway"); continue; }
                // Returns the corner, not the centre: half the footprint back from the floor spot
                // and 2 cm down, so the group is centred on that spot.
                return (floor - rot * new Vector3(w * S * 0.5f, 0.02f, d * S * 0.5f), rot);
            }
            return null;
        }

        private static void TryOre(Tile tile, int ti, System.Random r, List<Vector3> exits, List<Vector3> scrapSpots)
        {
            int w = 2 + (r.Next(3) == 0 ? 1 : 0), d = 2, h = 2;
            int nodes = 1 + r.Next(4);
            // The ore picks and the fill seed are rolled before any FloorSpot call, so falling
            // back to a smaller footprint never changes which ores are chosen.
            var ores = Enumerable.Range(0, nodes).Select(_ => (r.Next(100), r.Next(1000))).ToList();
            int insideSeed = r.Next();

            // Fall back to smaller footprints where no spot fits.
            (Vector3 corner, Quaternion rot)? spot = FloorSpot(tile, r, w, d, h, exits, scrapSpots);
            // A 3 by 2 or 2 by 2 footprint falls back to 2 by 1, then to a single cube.
            if (spot == null && w * d > 2) { w = 2; d = 1; spot = FloorSpot(tile, r, w, d, h, exits, scrapSpots); }
            if (spot == null) { w = d = 1; spot = FloorSpot(tile, r, w, d, h, exits, scrapSpots); }
            if (spot == null) { return; }
            bool nether = NetherLevel.IsNether;
            var g = BlockGroup.Create(OreIds + ti, BlockGroup.Kind.Ore, Root.transform, spot.Value.corner, spot.Value.rot,
                Vector3.one * S, true, "Rock");
            var cells = new List<Vector3Int>();
            // A solid block of stone; the corners of the top layer stay only a
            // third of the time.
            var fill = new System.Random(insideSeed);
            for (int y = 0; y < h; y++)
                for (int z = 0; z < d; z++)
                    for (int x = 0; x < w; x++)
                    {
                        // Top-layer corners exist only when the footprint is at least 2 by 2.
                        bool corner = w > 1 && d > 1 && y == h - 1 && (x == 0 || x == w - 1) && (z == 0 || z == d - 1);
                        if (!corner || fill.Next(3) == 0)
                        {
                            Vector3Int c = new Vector3Int(x, y, z);
                            g.Set(c, nether ? Block.Netherrack : Block.Stone);
                            cells.Add(c);
                        }
                    }
            // Each node rolled above turns one cube into ore, repeats allowed. The
            // Nether has its own ores.
            foreach ((int roll, int cell) in ores)
            {
                Block ore = nether
                    ? roll < 55 ? Block.NetherQuartzOre : roll < 85 ? Block.NetherGoldOre : roll < 95 ? Block.Glowstone : Block.DiamondOre
                    : roll < 45 ? Block.CoalOre : roll < 75 ? Block.IronOre : roll < 92 ? Block.GoldOre : Block.DiamondOre;
                // cells is never empty, because the bottom layer has no dropped corners; the
                // modulo maps the roll onto the cubes actually placed, and the same cube may be
                // picked twice.
                g.Set(cells[cell % cells.Count], ore);
            }
            g.Seal(true);
            OreChunks.Add(g);
        }

        private static void TryChest(Tile tile, int ti, System.Random r, List<Vector3> exits, List<Vector3> scrapSpots)
        {
            (Vector3 corner, Quaternion rot)? spot = FloorSpot(tile, r, 1, 1, 1, exits, scrapSpots);
            if (spot == null) { return; }
            var g = BlockGroup.Create(ChestIds + ti, BlockGroup.Kind.Chest, Root.transform, spot.Value.corner, spot.Value.rot,
                Vector3.one * S, true, "Wood");
            g.Set(Vector3Int.zero, Block.Chest);
            g.Seal(true);
            Chests.Add(g);
        }

        // Soul sand pile: a layer three cubes long and two wide, with two cubes
        // on top.
        private static void SoulPile(int id, Vector3 corner, Quaternion rot, bool inside)
        {
            var g = BlockGroup.Create(id, BlockGroup.Kind.Ore, Root.transform, corner, rot, Vector3.one * S,
                inside, "Gravel");
            for (int z = 0; z < 2; z++)
                for (int x = 0; x < 3; x++)
                    g.Set(new Vector3Int(x, 0, z), Block.SoulSand);
            g.Set(new Vector3Int(0, 1, 0), Block.SoulSand);
            g.Set(new Vector3Int(1, 1, 1), Block.SoulSand);
            g.Seal(true);
            SoulSand.Add(g);
        }

        private static void SoulOutside(int seed)
        {
            // Same seed on host and client, so both worlds scatter the piles identically.
            var r = new System.Random(seed ^ 0x5011);
            Vector3 ship = StartOfRound.Instance.elevatorTransform.position;
            int placed = 0;
            // At most three piles, from up to 40 tries, 15 to 45 m from the ship.
            for (int tries = 0; tries < 40 && placed < 3; tries++)
            {
                double a = r.NextDouble() * Mathf.PI * 2;
                double d = 15 + r.NextDouble() * 30;
                int yaw = r.Next(4) * 90;
                if (!Physics.Raycast(new Vector3(ship.x + (float)(Math.Cos(a) * d), ship.y + 120, ship.z + (float)(Math.Sin(a) * d)),
                        Vector3.down, out RaycastHit hit, 300, Mask, QueryTriggerInteraction.Ignore)) { continue; }
                // The ground must be near flat, within 25 m of the ship's height, and not a block
                // group already placed.
                if (hit.normal.y < 0.9f || Mathf.Abs(hit.point.y - ship.y) > 25 || hit.collider.GetComponentInParent<BlockGroup>() != null
                    // Never below the lava level.
                    || hit.point.y < NetherWorld.LavaY + 1f) { continue; }
                Quaternion rot = Quaternion.Euler(0, yaw, 0);
                // Ids start 900 above SoulIds; the offset centres the 3 by 2 pile on the hit and
                // sinks it 0.3 of a cube.
                SoulPile(SoulIds + 900 + placed, hit.point - rot * new Vector3(1.5f * S, 0.3f * S, S), rot, false);
                placed++;
            }
        }

        private static void TryDoor(Doorway dw, int ci, System.Random r)
        {
            Block wall = r.Next(2) == 0 ? Block.Planks : Block.Dirt;
            bool nether = NetherLevel.IsNether;
            int innerSeed = r.Next();
            Transform t = dw.transform;
            Vector3 face = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, face);
            // A doorway with no floor within 3 m below gets no wall.
            if (!Physics.Raycast(t.position + Vector3.up, Vector3.down, out RaycastHit h, 3, Mask, QueryTriggerInteraction.Ignore)) { return; }
            Vector3 floor = h.point;
            Vector3 opening = floor + Vector3.up * 1.2f;

            float w = dw.Socket != null ? dw.Socket.Size.x : 4f;
            float ht = dw.Socket != null ? dw.Socket.Size.y : 4f;
            // Distance from the opening to each jamb; with no hit, half the socket width, or half
            // of 4 m when there is no socket.
            float left = Physics.Raycast(opening, -side, out RaycastHit l, w, Mask, QueryTriggerInteraction.Ignore) ? l.distance : w * 0.5f;
            float right = Physics.Raycast(opening, side, out RaycastHit rr, w, Mask, QueryTriggerInteraction.Ignore) ? rr.distance : w * 0.5f;
            // Height up to the lintel, measured from 0.2 m above the floor, with that 0.2 m added
            // back.
            float up = Physics.Raycast(floor + Vector3.up * 0.2f, Vector3.up, out RaycastHit u, ht + 2, Mask, QueryTriggerInteraction.Ignore) ? u.distance + 0.2f : ht;
            float width = left + right;
            // Openings outside 1 to 7 m wide or 2 to 8 m high are left alone.
            if (width < 1f || width > 7f || up < 2f || up > 8f) { return; }

            // Cells are stretched to width / cols and up / rows so the wall fills the opening
            // exactly; it has at least two rows.
            int cols = Mathf.Max(1, Mathf.RoundToInt(width / S));
            int rows = Mathf.Max(2, Mathf.RoundToInt(up / S));
            float thick = S * 0.6f;
            // Corner at the left jamb, half a layer behind the doorway; the wall is
            // one layer deep along the door's forward.
            Vector3 corner = floor - side * left - face * (thick * 0.5f);
            var g = BlockGroup.Create(DoorIds + ci, BlockGroup.Kind.Door, Root.transform, corner,
                Quaternion.LookRotation(face, Vector3.up), new Vector3(width / cols, up / rows, thick),
                true, wall == Block.Planks ? "Wood" : "Gravel");
            System.Random inner = new System.Random(innerSeed);
            for (int row = 0; row < rows; row++)
                for (int x = 0; x < cols; x++)
                {
                    // Mostly the wall material, with a few of the other one mixed in so
                    // the doorway reads as a patched wall rather than a panel.
                    Block b = inner.Next(5) == 0 ? (wall == Block.Planks ? Block.Dirt : Block.Planks) : wall;
                    // In the Nether, planks become netherrack and dirt becomes soul sand.
                    g.Set(new Vector3Int(x, row, 0), !nether ? b : b == Block.Planks ? Block.Netherrack : Block.SoulSand);
                }
            g.Seal(true);
            Doors.Add(g);
        }
    }
}
