// Stand-in for DunGen's DungeonGenerator (DunGen). Plain and small: Generate lays one straight main path of tiles from
// the flow (start node, tiles from the lines' archetypes with the required injected tile sets in their depth range,
// goal node), each prefab first through `new TileProxy(prefab)` (a Harmony target) and then Object.Instantiate'd one
// after another along +x under Root by its bounds, joins neighbouring tiles' doorways (connector prefabs placed),
// blocks the unused ones (blocker prefabs placed) and trims global prop groups to the flow's counts. No rotation,
// branches, overlap tests or doorway alignment.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using UnityEngine;

namespace DunGen
{
    public enum TriggerPlacementMode
    {
        ThreeDimensional,
    }

    public enum AxisDirection
    {
        PosY,
    }

    [Serializable]
    public class DungeonGenerator
    {
        // The stand-in's own cap on the main path, so a generated dungeon stays small.
        internal const int MaxMainPathTiles = 8;

        public int Seed;
        public bool ShouldRandomizeSeed = true;
        public int MaxAttemptCount = 20;
        public bool GenerateAsynchronously;
        public float LengthMultiplier = 1f;
        public bool AllowTileRotation;
        public bool PlaceTileTriggers = true;
        public TriggerPlacementMode TriggerPlacement = TriggerPlacementMode.ThreeDimensional;
        public int TileTriggerLayer = 2;
        public bool AvoidCollisionsWithOtherDungeons = true;
        public float OverlapThreshold = 0.01f;
        public AxisDirection UpDirection = AxisDirection.PosY;
        public GameObject Root;
        public DungeonFlow DungeonFlow;

        public Dungeon CurrentDungeon { get; private set; }

        // Removes the last dungeon, if any.
        public void Clear()
        {
            if (CurrentDungeon != null) UnityEngine.Object.DestroyImmediate(CurrentDungeon.gameObject);
            CurrentDungeon = null;
        }

        public bool Generate()
        {
            if (DungeonFlow == null)
            {
                Debug.LogError("DunGen: no dungeon flow to generate");
                return false;
            }
            Clear();
            if (ShouldRandomizeSeed) Seed = new System.Random().Next();
            var random = new System.Random(Seed);

            List<GameObject> path = PlanMainPath(random);
            if (path.Count == 0)
            {
                Debug.LogError($"DunGen: flow {DungeonFlow.name} has no tiles");
                return false;
            }

            var root = new GameObject("Dungeon");
            if (Root != null) root.transform.SetParent(Root.transform, false);
            Dungeon dungeon = root.AddComponent<Dungeon>();
            float cursor = 0f;
            foreach (GameObject prefab in path)
            {
                // The generator's look at the prefab (Harmony-patched by the plug-in).
                new TileProxy(prefab, null);
                Tile tile = Place(prefab, root.transform, ref cursor);
                dungeon.AllTiles.Add(tile);
                dungeon.MainPathTiles.Add(tile);
            }

            // Each tile's doorway nearest the next tile joins that tile's doorway nearest back.
            for (int i = 1; i < dungeon.MainPathTiles.Count; i++)
            {
                Tile prev = dungeon.MainPathTiles[i - 1], next = dungeon.MainPathTiles[i];
                Doorway a = prev.UnusedDoorways.OrderByDescending(d => d.transform.position.x).FirstOrDefault();
                Doorway b = next.UnusedDoorways.OrderBy(d => d.transform.position.x).FirstOrDefault();
                if (a != null && b != null) Connect(dungeon, a, b, random);
            }
            foreach (Tile tile in dungeon.AllTiles)
                foreach (Doorway d in tile.UnusedDoorways)
                {
                    GameObject blocker = Pick(d.BlockerPrefabWeights, random);
                    if (blocker != null) Spawn(blocker, d.transform);
                }
            TrimGlobalProps(dungeon, random);

            CurrentDungeon = dungeon;
            return true;
        }

        // Start node, middle slots (lines' archetypes; required injections and normal nodes at their depths), goal node.
        private List<GameObject> PlanMainPath(System.Random random)
        {
            var nodes = DungeonFlow.Nodes.Where(n => n != null).OrderBy(n => n.Position).ToList();
            GraphNode start = nodes.FirstOrDefault(n => n.NodeType == NodeType.Start) ?? nodes.FirstOrDefault();
            GraphNode goal = nodes.LastOrDefault(n => n.NodeType == NodeType.Goal) ?? (nodes.Count > 1 ? nodes.Last() : null);

            var fixedSets = new List<(float depth, List<TileSet> sets)>();
            foreach (var n in nodes)
                if (n != start && n != goal) fixedSets.Add((n.Position, n.TileSets));
            foreach (var rule in DungeonFlow.TileInjectionRules)
                if (rule?.TileSet != null && rule.IsRequired && rule.CanAppearOnMainPath)
                    fixedSets.Add(((rule.NormalizedPathDepth.Min + rule.NormalizedPathDepth.Max) / 2f, new List<TileSet> { rule.TileSet }));

            int length = Mathf.RoundToInt(DungeonFlow.Length.GetRandom(random) * LengthMultiplier);
            length = Math.Max(Math.Min(length, MaxMainPathTiles), fixedSets.Count + 2);
            int middle = length - 2;

            // Slot i of the middle sits at depth (i + 1) / (length - 1).
            var slots = new List<TileSet>[middle];
            foreach (var (depth, sets) in fixedSets.OrderBy(f => f.depth))
            {
                int want = Mathf.Clamp(Mathf.RoundToInt(depth * (length - 1)) - 1, 0, middle - 1);
                int best = Enumerable.Range(0, middle).Where(i => slots[i] == null).OrderBy(i => Math.Abs(i - want)).First();
                slots[best] = sets;
            }
            for (int i = 0; i < middle; i++)
            {
                if (slots[i] != null) continue;
                float depth = (i + 1f) / (length - 1);
                GraphLine line = DungeonFlow.Lines.FirstOrDefault(l => l != null && depth >= l.Position && depth <= l.Position + l.Length)
                    ?? DungeonFlow.Lines.FirstOrDefault(l => l != null);
                var archetypes = line?.DungeonArchetypes.Where(a => a != null).ToList();
                if (archetypes == null || archetypes.Count == 0) continue;
                slots[i] = archetypes[random.Next(archetypes.Count)].TileSets;
            }

            var path = new List<GameObject>();
            var used = new List<GameObject>();
            void Add(List<TileSet> sets)
            {
                var usable = sets?.Where(s => s != null && s.TileWeights.Weights.Any(w => w?.Value != null)).ToList();
                if (usable == null || usable.Count == 0) return;
                TileSet set = usable[random.Next(usable.Count)];
                // Tiles that may not repeat are passed over once used (just the last one for DisallowImmediate).
                var skip = used.Where(p => Repeat(p) == TileRepeatMode.Disallow).ToList();
                if (path.Count > 0 && Repeat(path[path.Count - 1]) == TileRepeatMode.DisallowImmediate) skip.Add(path[path.Count - 1]);
                GameObject prefab = set.TileWeights.Pick(random, skip);
                if (prefab == null) return;
                path.Add(prefab);
                used.Add(prefab);
            }
            Add(start?.TileSets);
            foreach (var s in slots) Add(s);
            Add(goal?.TileSets);
            return path;
        }

        private static TileRepeatMode Repeat(GameObject prefab)
        {
            Tile t = prefab.GetComponent<Tile>();
            return t != null ? t.RepeatMode : TileRepeatMode.Allow;
        }

        // Instantiates the tile under the dungeon with its low x face at the cursor, and moves the cursor past it.
        private static Tile Place(GameObject prefab, Transform parent, ref float cursor)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
            go.SetActive(true);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            Tile tile = go.GetComponent<Tile>();
            if (tile == null) tile = go.AddComponent<Tile>();
            // Fresh lists, so the placed tile never shares them with its prefab.
            tile.UsedDoorways = new List<Doorway>();
            tile.UnusedDoorways = new List<Doorway>();
            if (!tile.OverrideAutomaticTileBounds) tile.MeasuredLocalBounds = Measure(go);

            Bounds local = tile.LocalBounds;
            go.transform.localPosition = new Vector3(cursor - local.min.x, 0f, 0f);
            cursor += local.size.x;

            foreach (Doorway d in go.GetComponentsInChildren<Doorway>(true))
            {
                d.Tile = tile;
                d.UsedDoorPrefabInstance = null;
                tile.UnusedDoorways.Add(d);
            }
            return tile;
        }

        // The renderers' bounds relative to the tile's origin, or null when it has none.
        private static Bounds? Measure(GameObject go)
        {
            Bounds? b = null;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Bounds rb = r.bounds;
                if (rb.size == Vector3.zero) continue;
                rb.center -= go.transform.position;
                if (b == null) b = rb;
                else { Bounds e = b.Value; e.Encapsulate(rb); b = e; }
            }
            return b;
        }

        private static void Connect(Dungeon dungeon, Doorway a, Doorway b, System.Random random)
        {
            foreach (Doorway d in new[] { a, b })
            {
                d.Tile.UnusedDoorways.Remove(d);
                d.Tile.UsedDoorways.Add(d);
            }
            dungeon.Connections.Add(new DoorwayConnection(a, b));

            // The side with the higher priority (or the only side with connectors) supplies the door.
            Doorway owner = b.ConnectorPrefabWeights.Count > 0 && (a.ConnectorPrefabWeights.Count == 0 || b.DoorPrefabPriority > a.DoorPrefabPriority) ? b : a;
            GameObject connector = Pick(owner.ConnectorPrefabWeights, random);
            if (connector == null) return;
            GameObject door = Spawn(connector, a.transform);
            a.UsedDoorPrefabInstance = b.UsedDoorPrefabInstance = door;
            dungeon.Doors.Add(door);
        }

        private static GameObject Pick(List<GameObjectWeight> weights, System.Random random)
        {
            var pool = weights.Where(w => w != null && w.GameObject != null && w.Weight > 0f).ToList();
            if (pool.Count == 0) return null;
            float roll = (float)random.NextDouble() * pool.Sum(w => w.Weight);
            foreach (var w in pool)
            {
                roll -= w.Weight;
                if (roll <= 0f) return w.GameObject;
            }
            return pool[pool.Count - 1].GameObject;
        }

        private static GameObject Spawn(GameObject prefab, Transform at)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, at);
            go.SetActive(true);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            return go;
        }

        // Keeps a random Count of each global prop group the flow lists and destroys the rest.
        private void TrimGlobalProps(Dungeon dungeon, System.Random random)
        {
            var groups = dungeon.GetComponentsInChildren<GlobalProp>(true).GroupBy(p => p.PropGroupID).OrderBy(g => g.Key).ToList();
            foreach (var group in groups)
            {
                var settings = DungeonFlow.GlobalProps.FirstOrDefault(s => s != null && s.ID == group.Key);
                if (settings == null) continue;
                int keep = settings.Count != null ? settings.Count.GetRandom(random) : 1;
                foreach (GlobalProp p in group.OrderBy(_ => random.Next()).Skip(keep).ToList())
                    UnityEngine.Object.DestroyImmediate(p.gameObject);
            }
        }
    }
}
