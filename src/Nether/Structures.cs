/*
 * Generates the Nether's placed structures as a sparse voxel map, then turns that map into meshes,
 * a collider and lights. Plan must run first. It clears all shared state and lays out the bridge,
 * fortress, fire hut, spires and then the random features, in a fixed order. The order matters
 * because later placers skip columns that earlier ones marked in taken or Falls. Plan also fills
 * Covered and the door fields, and creates every light through Lamp. Build then reads the same
 * cells and plants to emit culled visible faces, crossed plant quads, the fire hut door and a
 * separate collider mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using static MineCompany.Nether.NetherWorld;

namespace MineCompany.Nether
{
    /// A bridge to a fortress, a fire hut, glowstone spires, a crimson fungus forest, a basalt delta, stone arches and lava falls — all generated into the terrain.
    internal static class Structures
    {
        /// <summary>
        /// Voxel map keyed by (i, k, j) with k vertical; Set overwrites an existing entry, so the
        /// last placer wins a shared cell.
        /// </summary>
        static readonly Dictionary<Vector3Int, string> cells = new();
        /// <summary>
        /// Textures whose faces are passed to VoxelMesh with the glow flag set; the flag follows
        /// the cell's own texture even when ends swaps the face texture.
        /// </summary>
        static readonly HashSet<string> glowing = new() { "glowstone", "nether_portal", "shroomlight", "lava_flow" };
        /// <summary>
        /// Non-solid textures: they get no collider faces and never mark taken, and solid faces
        /// next to them are still drawn.
        /// </summary>
        static readonly HashSet<string> open = new() { "nether_portal", "lava_flow" };
        /// <summary>
        /// Replacement textures used only for the up and down faces, so stems and basalt show end
        /// grain on top and bottom.
        /// </summary>
        static readonly Dictionary<string, string> ends = new() { ["crimson_stem"] = "crimson_stem_top", ["basalt_side"] = "basalt_top" };
        /// <summary>
        /// Positions drawn as two crossed double-sided quads in Build; they have no collider.
        /// </summary>
        static readonly List<(Vector3Int at, string tex)> plants = new();
        /// <summary>
        /// Columns holding a solid cell no higher than H + 2; Forest, Deltas and Lavafalls avoid
        /// these, and Blocked exposes them.
        /// </summary>
        static readonly HashSet<Vector2Int> taken = new();
        /// <summary>
        /// Feature counts reported by Summary; Deltas, Arches and Lavafalls also use them as their
        /// stop conditions.
        /// </summary>
        static int fungi, pillars, arches, falls;
        const int S = N;   // the grid is N columns a side
        /// <summary>
        /// Set by FireHut during Plan and read by Build for McDoor, so Build depends on Plan having
        /// run.
        /// </summary>
        static Vector3 FireDoorBottom;
        internal static string Summary => $"{fungi} huge crimson fungi, {pillars} basalt pillars, {arches} arches, {falls} lavafalls";
        internal static bool Blocked(int i, int j) => taken.Contains(new Vector2Int(i, j));

        internal static void Plan(Transform parent)
        {
            // Every collection is shared static state, so this reset is what lets Plan run again
            // without stacking a second world's blocks onto the first.
            cells.Clear(); plants.Clear(); taken.Clear(); Covered.Clear(); Falls.Clear();
            fungi = pillars = arches = falls = 0;
            // Deck level in grid units for the bridge; bridge samples where H exceeds it are
            // skipped.
            const int deck = 16;
            Bridge(ShipCol, FortCol, deck);
            Fortress(FortCol);
            FireHut(FireCol);
            // Spires run before Forest and Deltas so their taken columns already keep fungi
            // undergrowth and pillars away.
            foreach (var at in Glow) Spire(Vector3Int.RoundToInt(at), parent);
            Forest();
            Deltas();
            Arches();
            Lavafalls();
            // A cell at exactly H - 1 replaces the top voxel of its column; each lava_flow cell
            // from Lavafalls is such a case, as is the fortress floor where H equals Plateau.
            foreach (var at in cells.Keys)
                if (at.x >= 0 && at.z >= 0 && at.x < S && at.z < S && at.y == H[at.x, at.z] - 1) Covered.Add(new Vector2Int(at.x, at.z));
        }

        internal static void Build(Transform parent)
        {
            var solid = new VoxelMesh();
            foreach (var kv in cells)
                foreach (var d in new[] { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.forward, Vector3Int.back })
                {
                    var next = kv.Key + d;
                    // Hides the face between two solid cells; a face touching an open cell on
                    // either side is never hidden here.
                    if (cells.TryGetValue(next, out var n) && !open.Contains(n) && !open.Contains(kv.Value)) continue;
                    // Hides faces inside a run of the same open texture, such as between two
                    // portal cells.
                    if (open.Contains(kv.Value) && cells.TryGetValue(next, out var m) && m == kv.Value) continue;
                    // A face is drawn only toward the grid edge, toward a column's air at or above
                    // its H, or toward another cell, which is an open neighbour after the checks
                    // above; faces buried in ground are dropped.
                    if (next.x < 0 || next.z < 0 || next.x >= S || next.z >= S || next.y >= H[next.x, next.z] || cells.ContainsKey(next))
                    {
                        var at = World(kv.Key.x, kv.Key.y, kv.Key.z);
                        var tex = kv.Value;
                        // Only vertical faces take the ends texture; sides keep the cell's own
                        // texture.
                        if (d == Vector3Int.up || d == Vector3Int.down) if (ends.TryGetValue(tex, out var e)) tex = e;
                        bool glow = glowing.Contains(kv.Value);
                        if (d == Vector3Int.up) solid.Top(at, tex, glow); else solid.Side(at, d, tex, glow);
                    }
                }
            // Visible structure mesh; its collision comes from the separate StructureCollider
            // built below.
            var obj = new GameObject("Structures") { layer = 8, tag = "Concrete" };
            obj.transform.SetParent(parent, false);
            solid.Apply(obj);
            var plantMesh = new VoxelMesh();
            foreach (var plant in plants)
            {
                var at = World(plant.at.x, plant.at.y, plant.at.z);
                for (int diag = 0; diag < 2; diag++)
                {
                    // Diagonal 0 runs from the cell corner to the opposite corner; diagonal 1 uses
                    // the other two corners, giving an X footprint B wide.
                    var p0 = diag == 0 ? at : at + new Vector3(0, 0, B);
                    var p1 = diag == 0 ? at + new Vector3(B, 0, B) : at + new Vector3(B, 0, 0);
                    var n = Vector3.Cross(p1 - p0, Vector3.up).normalized;
                    // Each diagonal gets two quads with reversed order and opposite normals, so
                    // the plant is visible from both sides.
                    plantMesh.Quad(p0, p0 + Vector3.up * B, p1 + Vector3.up * B, p1, -n, plant.tex);
                    plantMesh.Quad(p1, p1 + Vector3.up * B, p0 + Vector3.up * B, p0, n, plant.tex);
                }
            }
            // No Plants object is created when nothing was placed.
            if (plantMesh.Faces > 0)
            {
                var plantObj = new GameObject("Plants") { layer = 8 };
                plantObj.transform.SetParent(parent, false);
                plantMesh.Apply(plantObj);
            }
            McDoor.Build(parent, FireDoorBottom, FireDoorRot, B, B * 2);

            // Unlike the visible mesh, collider faces are not culled against ground or grid
            // bounds; only faces between two solid cells are skipped.
            var colliderMesh = new VoxelMesh();
            foreach (var kv in cells)
                if (!open.Contains(kv.Value))
                    foreach (var d in new[] { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.forward, Vector3Int.back })
                    {
                        // A solid face toward an open cell stays, so portal and lava cells leave a
                        // wall behind them rather than a hole.
                        if (cells.TryGetValue(kv.Key + d, out var n) && !open.Contains(n)) continue;
                        var at = World(kv.Key.x, kv.Key.y, kv.Key.z);
                        if (d == Vector3Int.up) colliderMesh.Top(at, "c"); else colliderMesh.Side(at, d, "c");
                    }
            var collider = new GameObject("StructureCollider") { layer = 8, tag = "Concrete" };
            collider.transform.SetParent(parent, false);
            collider.AddComponent<MeshCollider>().sharedMesh = colliderMesh.ColliderMesh();
            collider.AddComponent<StepBlocks>();
        }

        /// Only the column beneath a solid block slab — never a doorway, which stays reachable and walkable.
        static void Set(int i, int k, int j, string tex)
        {
            // Only i and j are bounds-checked; k is not limited here.
            if (i < 0 || j < 0 || i >= S || j >= S) return;
            cells[new Vector3Int(i, k, j)] = tex;
            // Only solid cells near ground level reserve a column, so high caps and bridge decks
            // over open ground can still leave it free.
            if (!open.Contains(tex) && k <= H[i, j] + 2) taken.Add(new Vector2Int(i, j));
        }

        static void Bridge(Vector2Int a, Vector2Int b, int deck)
        {
            // side is dir turned 90 degrees and spreads the deck five cells wide (w from -2 to 2).
            var dir = ((Vector2)(b - a)).normalized;
            var side = new Vector2(-dir.y, dir.x);
            float length = Vector2.Distance(a, b);
            // Starts 10 units from a and stops 8 short of b; the half-unit step makes each cell
            // hit more than once, which Set simply overwrites.
            for (float d = 10; d < length - 8; d += 0.5f)
            {
                var c = (Vector2)a + dir * d;
                for (int w = -2; w <= 2; w++)
                {
                    var p = c + side * w;
                    int i = Mathf.RoundToInt(p.x), j = Mathf.RoundToInt(p.y);
                    // Where the ground rises above the deck the bridge passes into it, and no
                    // bricks are placed.
                    if (H[i, j] > deck) continue;
                    Set(i, deck, j, "nether_bricks");
                    if (Mathf.Abs(w) == 2) Set(i, deck + 1, j, "nether_bricks");
                    // The outer rows get a rail one cell above the deck; a pier drops where d
                    // rounds to a multiple of 6. Mathf.RoundToInt rounds halves to even, so d =
                    // 11.5, 12 and 12.5 all give 12 and share one pier.
                    if (Mathf.Abs(w) == 2 && Mathf.RoundToInt(d) % 6 == 0)
                        for (int k = deck - 1; k >= Mathf.Max(H[i, j], 7); k--) Set(i, k, j, "nether_bricks");
                }
            }
        }

        static void Fortress(Vector2Int c)
        {
            // An 11 by 11 box whose floor slab sits at Plateau - 1, with the roof 7 cells above
            // the floor.
            const int floor = Plateau, half = 5, height = 7, roof = floor + height;
            for (int dx = -half; dx <= half; dx++)
                for (int dz = -half; dz <= half; dz++)
                {
                    int i = c.x + dx, j = c.y + dz;
                    bool wall = Mathf.Abs(dx) == half || Mathf.Abs(dz) == half;
                    Set(i, floor - 1, j, "nether_bricks");
                    Set(i, roof, j, "nether_bricks");
                    if (wall)
                    {
                        for (int k = floor; k < roof; k++) Set(i, k, j, "nether_bricks");
                        // Battlements stand on wall cells where dx + dz is even; C# gives negative
                        // remainders, but -2 % 2 is still 0, so the pattern holds on both sides.
                        if ((dx + dz) % 2 == 0) Set(i, roof + 1, j, "nether_bricks");
                    }
                }
            // A doorway and two windows in the east wall.
            for (int dz = -1; dz <= 1; dz++)
                for (int y = floor; y < floor + 4; y++)
                    cells.Remove(new Vector3Int(c.x + half, y, c.y + dz));
            // Window gaps two cells tall, at dz = -3 and 3, starting two cells above the floor.
            foreach (int dz in new[] { -3, 3 })
                for (int y = floor + 2; y < floor + 4; y++)
                    cells.Remove(new Vector3Int(c.x + half, y, c.y + dz));
            // The portal stands one cell inside the west wall: a 4 wide by 5 tall obsidian frame
            // around a 2 by 3 portal field.
            int xPos = c.x - half + 1;
            for (int dz = -2; dz <= 1; dz++)
                for (int y = floor; y < floor + 5; y++)
                {
                    bool frame = dz == -2 || dz == 1 || y == floor || y == floor + 4;
                    Set(xPos, y, c.y + dz, frame ? "obsidian" : "nether_portal");
                }
            // MainDoor is placed inside the portal and faces +x toward the doorway.
            MainDoor = World(xPos + 0.5f, floor + 1.5f, c.y);
            MainDoorRot = Quaternion.LookRotation(Vector3.right);
            Lamp(World(c.x, floor + height - 1, c.y), new Color(1f, 0.6f, 0.3f), 2500, 18, true);
        }

        static void FireHut(Vector2Int c)
        {
            // A 7 by 7 hut whose floor slab is at 13 and roof at 20. The chimney ring reaches up
            // to floor + top - 1 = 25, and the glowstone fire sits at 26.
            const int floor = 14, half = 3, height = 6, roof = floor + height, top = 12;
            for (int dx = -half; dx <= half; dx++)
                for (int dz = -half; dz <= half; dz++)
                {
                    int i = c.x + dx, j = c.y + dz;
                    bool wall = Mathf.Abs(dx) == half || Mathf.Abs(dz) == half;
                    Set(i, floor - 1, j, "red_nether_bricks");
                    Set(i, roof, j, "nether_bricks");
                    if (wall)
                        for (int k = floor; k < roof; k++)
                            Set(i, k, j, Mathf.Abs(dx) == half && Mathf.Abs(dz) == half ? "polished_blackstone_bricks" : "nether_bricks");
                    // The ring where |dx| or |dz| is 2 is the 5 by 5 chimney shell, one cell
                    // inside the walls, so it never meets the battlements.
                    if (Mathf.Abs(dx) <= 2 && Mathf.Abs(dz) <= 2 && (Mathf.Abs(dx) == 2 || Mathf.Abs(dz) == 2))
                        for (int k = roof + 1; k < floor + top; k++) Set(i, k, j, "nether_bricks");
                    if (wall && (dx + dz) % 2 == 0) Set(i, roof + 1, j, "nether_bricks");
                }
            // The fire on top of the chimney.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    Set(c.x + dx, floor + top, c.y + dz, "glowstone");
            Lamp(World(c.x + 0.5f, floor + top + 2.5f, c.y + 0.5f), new Color(1f, 0.8f, 0.45f), Plugin.GlowstoneLumens * 1.5f, 34, true);
            // One open doorway.
            for (int dx = -1; dx <= 1; dx++)
                for (int y = floor; y < floor + 3; y++)
                    cells.Remove(new Vector3Int(c.x + dx, y, c.y + half));
            // A blackstone frame for the door in the opposite wall.
            int zPos = c.y - half;
            // The frame overwrites wall cells at x ± 1 and adds a lintel; the two cells between
            // them stay brick, and McDoor is drawn over them.
            for (int y = floor; y <= floor + 2; y++)
            {
                Set(c.x - 1, y, zPos, "polished_blackstone_bricks");
                Set(c.x + 1, y, zPos, "polished_blackstone_bricks");
            }
            Set(c.x, floor + 2, zPos, "polished_blackstone_bricks");
            // The door sits on the grid plane zPos + 1, where the south wall meets the interior,
            // nudged 0.1 along +z.
            FireDoorBottom = World(c.x + 0.5f, floor, zPos + 1) + new Vector3(0, 0, 0.1f);
            FireDoor = FireDoorBottom + new Vector3(0, B, 0.35f);
            FireDoorRot = Quaternion.LookRotation(Vector3.forward);
            Lamp(World(c.x + 0.5f, floor + height - 1, c.y + 0.5f), new Color(1f, 0.6f, 0.3f), 1500, 12, true);
        }

        static void Forest()
        {
            var rng = Rng;
            var placed = new List<Vector2Int>();
            // Up to 900 attempts for at most 34 fungi, each kept at least 7 columns from any
            // other; one in four is big.
            for (int t = 0; t < 900 && placed.Count < 34; t++)
            {
                int i = rng.Next(8, S - 8), j = rng.Next(8, S - 8);
                // Fungi grow only where Top is 3 and H exceeds 10, outside protected columns and
                // where Edge is at most 0.8.
                if (Top[i, j] != 3 || H[i, j] <= 10 || Protected(i, j) || Edge(i, j) > 0.8f) continue;
                if (placed.Any(p => Vector2Int.Distance(p, new Vector2Int(i, j)) < 7)) continue;
                placed.Add(new Vector2Int(i, j));
                Fungus(i, j, rng.Next(4) == 0, rng);
            }
            fungi = placed.Count;

            for (int i = 1; i < S - 1; i++)
                for (int j = 1; j < S - 1; j++)
                {
                    // Undergrowth skips taken columns, so no roots appear under stems. Of the
                    // remaining columns, 7 percent get roots and 2 percent a small fungus, sitting
                    // at y = H.
                    if (Top[i, j] != 3 || H[i, j] <= Lava || taken.Contains(new Vector2Int(i, j)) || Protected(i, j)) continue;
                    int roll = rng.Next(100);
                    if (roll < 7) plants.Add((new Vector3Int(i, H[i, j], j), "crimson_roots"));
                    else if (roll < 9) plants.Add((new Vector3Int(i, H[i, j], j), "crimson_fungus"));
                }
        }

        static void Fungus(int i, int j, bool big, System.Random r)
        {
            int ground = H[i, j];
            int b = big ? 2 : 1;                     // stems: 1x1, or 2x2
            // Stems are 11 to 15 tall for big fungi and 6 to 9 for small ones.
            int stemHeight = big ? 11 + r.Next(5) : 6 + r.Next(4);
            int capBase = ground + stemHeight;
            int capRadius = big ? 4 : 2 + r.Next(2);
            int capDepth = big ? 4 : 3;
            for (int y = ground; y < capBase; y++)
                for (int dx = 0; dx < b; dx++)
                    for (int dz = 0; dz < b; dz++)
                        Set(i + dx, y, j + dz, "crimson_stem");
            // For a 2 by 2 stem mid is 0.5, so ex and ez below measure how far a cell lies outside
            // the stem footprint. For example, dx = 0 or 1 gives 0, and dx = -1 or 2 gives 1.
            float mid = (b - 1) / 2f;                // stem centre, in world steps
            for (int layer = 0; layer <= capDepth; layer++)
            {
                int y = capBase - layer;
                // The cap widens as it goes down. For a big fungus, reach is 2 at layer 0, 3 at
                // layer 1 and 4 from layer 2 to 4. Layer 0 is solid; lower layers keep only their
                // rim.
                int reach = Mathf.Min(capRadius, 1 + layer + (big ? 1 : 0));
                for (int dx = -reach; dx <= reach + b - 1; dx++)
                    for (int dz = -reach; dz <= reach + b - 1; dz++)
                    {
                        float ex = Mathf.Abs(dx - mid) - (b - 1) / 2f, ez = Mathf.Abs(dz - mid) - (b - 1) / 2f;
                        bool edge = Mathf.Max(ex, ez) >= reach - 0.01f;
                        bool corner = ex >= reach - 0.01f && ez >= reach - 0.01f;
                        if (layer > 0 && !edge) continue;
                        // Rim corners are always dropped on the lowest layer and one time in three
                        // above it, rounding the cap; the lowest layer also loses a quarter of its
                        // cells at random.
                        if (corner && (layer == capDepth || r.Next(3) == 0)) continue;
                        if (layer == capDepth && r.Next(4) == 0) continue;
                        // About 9 percent of cap cells become shroomlight.
                        Set(i + dx, y, j + dz, r.Next(100) < 9 ? "shroomlight" : "nether_wart_block");
                        if (layer == capDepth && r.Next(3) == 0)
                        {
                            int vines = 1 + r.Next(big ? 6 : 4);
                            // Vines hang only while they stay above the clamped column's H; the
                            // lowest one gets the weeping_vines tip texture.
                            for (int v = 1; v <= vines && y - v > H[Mathf.Clamp(i + dx, 0, S - 1), Mathf.Clamp(j + dz, 0, S - 1)]; v++)
                                plants.Add((new Vector3Int(i + dx, y - v, j + dz), v == vines ? "weeping_vines" : "weeping_vines_plant"));
                        }
                    }
            }
            // Only big fungi get a light, placed one cell under the cap's lowest layer.
            if (big) Lamp(World(i + b / 2f, capBase - capDepth - 1, j + b / 2f), new Color(1f, 0.55f, 0.35f), 1400, 16, false);
        }

        static void Deltas()
        {
            var rng = Rng;
            // Up to 600 attempts for at most 46 pillars, only where Top is 2, H is above Lava and
            // the column is not protected or taken.
            for (int t = 0; t < 600 && pillars < 46; t++)
            {
                int i = rng.Next(8, S - 8), j = rng.Next(8, S - 8);
                if (Top[i, j] != 2 || H[i, j] <= Lava || Protected(i, j) || taken.Contains(new Vector2Int(i, j))) continue;
                int width = rng.Next(3) == 0 ? 2 : 1;
                int height = 3 + rng.Next(8);
                for (int dx = 0; dx < width; dx++)
                    for (int dz = 0; dz < width; dz++)
                    {
                        if (i + dx >= S || j + dz >= S) continue;
                        // Each column fills from its own H up to the anchor's H + height - (dx +
                        // dz). In a 2 by 2 pillar the far corner is therefore two cells lower, and
                        // a column already higher than that gets nothing.
                        for (int k = H[i + dx, j + dz]; k < H[i, j] + height - (dx + dz); k++)
                            Set(i + dx, k, j + dz, "basalt_side");
                    }
                pillars++;
            }
        }

        static void Arches()
        {
            var rng = Rng;
            // Up to 400 attempts for at most 6 arches; unlike the other features, arches do not
            // check taken.
            for (int t = 0; t < 400 && arches < 6; t++)
            {
                var from = new Vector2Int(rng.Next(20, S - 20), rng.Next(20, S - 20));
                float angle = (float)(rng.NextDouble() * Mathf.PI * 2);
                int span = 16 + rng.Next(14);
                var to = from + Vector2Int.RoundToInt(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * span);
                // The far end must land at least 12 columns from every grid edge; both ends and
                // the midpoint must be unprotected, and both ends must have H above 11.
                if (to.x < 12 || to.y < 12 || to.x >= S - 12 || to.y >= S - 12) continue;
                if (Protected(from.x, from.y) || Protected(to.x, to.y) || Protected((from.x + to.x) / 2, (from.y + to.y) / 2)) continue;
                int ga = H[from.x, from.y], gb = H[to.x, to.y];
                if (ga <= 11 || gb <= 11) continue;
                int apexLift = 8 + rng.Next(6);
                // A step of 0.5 / span gives about two samples per column along the span.
                for (float d = 0; d <= 1f; d += 0.5f / span)
                {
                    var p = Vector2.Lerp(from, to, d);
                    // A sine bump on the line between the end heights: with apexLift 10, d = 0.5
                    // lies 10 above the average of ga and gb.
                    int ground = Mathf.RoundToInt(Mathf.Lerp(ga, gb, d) + Mathf.Sin(d * Mathf.PI) * apexLift);
                    for (int dx = 0; dx < 2; dx++)
                        for (int dz = 0; dz < 2; dz++)
                            for (int dy = 0; dy < 2; dy++)
                            {
                                int i = Mathf.RoundToInt(p.x) + dx, j = Mathf.RoundToInt(p.y) + dz;
                                if (i < 0 || j < 0 || i >= S || j >= S) continue;
                                // Springing from the ground at both ends; only the curve in between.
                                int from0 = (d < 0.12f || d > 0.88f) ? H[i, j] : ground;
                                // Each sample fills a 2 by 2 footprint, and dy lets the top reach
                                // ground + 1, making the curve two cells thick.
                                for (int k = from0; k <= ground + dy; k++)
                                {
                                    // A streak of quartz.
                                    Set(i, k, j, (i + k) % 11 == 0 ? "nether_quartz_ore" : "netherrack");
                                }
                            }
                }
                arches++;
            }
        }

        static void Lavafalls()
        {
            var rng = Rng;
            var middle = new Vector2(S / 2f, S / 2f);
            // Up to 300 random directions from the grid centre for at most 9 falls.
            for (int t = 0; t < 300 && falls < 9; t++)
            {
                float angle = (float)(rng.NextDouble() * Mathf.PI * 2);
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var side = new Vector2(-dir.y, dir.x);
                var columns = new List<Vector2Int>();
                bool reachedLava = false;
                // Marches inward from 93 percent to 45 percent of the half-width, collecting a
                // two-column-wide strip until H drops below Lava.
                for (float x = S / 2f * 0.93f; x > S / 2f * 0.45f; x -= 0.5f)
                {
                    var p = middle + dir * x;
                    int i = Mathf.RoundToInt(p.x), j = Mathf.RoundToInt(p.y);
                    if (H[i, j] < Lava) { reachedLava = true; break; }
                    // A protected column ends the march without setting reachedLava, so the
                    // direction is rejected.
                    if (Protected(i, j)) break;
                    for (int w = 0; w < 2; w++)
                    {
                        var cc = p + side * w;
                        var column = new Vector2Int(Mathf.RoundToInt(cc.x), Mathf.RoundToInt(cc.y));
                        if (!columns.Contains(column)) columns.Add(column);
                    }
                }
                if (!reachedLava || columns.Count < 12) continue;
                // A strip touching an existing fall or a taken column is dropped whole.
                if (columns.Any(col => Falls.ContainsKey(col) || taken.Contains(col))) continue;
                foreach (var col in columns)
                {
                    int ground = H[col.x, col.y];
                    if (ground < Lava) continue;
                    // The lava replaces the top voxel at ground - 1, which Plan then records in
                    // Covered; Falls keeps ground + 1 per column.
                    Set(col.x, ground - 1, col.y, "lava_flow");
                    Falls[col] = ground + 1;
                }
                falls++;
            }
        }

        static void Spire(Vector3Int at, Transform parent)
        {
            // Height 3 to 6 from the position for non-negative coordinates: at (10, y, 4), 70 + 52
            // = 122, 122 % 4 = 2, so the column is 5 tall.
            int n = 3 + (at.x * 7 + at.z * 13) % 4;
            for (int k = at.y; k < at.y + n; k++) Set(at.x, k, at.z, "netherrack");
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (Mathf.Abs(dx) + Mathf.Abs(dz) < 2 || (at.x + dx + at.z + dz) % 3 == 0)
                        Set(at.x + dx, at.y + n, at.z + dz, "glowstone");
            Set(at.x, at.y + n + 1, at.z, "glowstone");
            Lamp(World(at.x + 0.5f, at.y + n + 3.5f, at.z + 0.5f), new Color(1f, 0.85f, 0.5f), Plugin.GlowstoneLumens, 28);
        }

        static void Lamp(Vector3 at, Color c, float lumens, float range, bool volumetric = true)
        {
            var obj = new GameObject("NetherLight");
            // Lights hang under Root, not under the parent passed to Plan or Build.
            obj.transform.SetParent(Root.transform, false);
            obj.transform.position = at;
            var light = obj.AddHDLight(HDLightTypeAndShape.Point);
            light.SetColor(c);
            light.SetIntensity(lumens, LightUnit.Lumen);
            light.SetRange(range);
            // Shadows are turned off on every light made here; only the volumetric flag changes
            // between calls.
            light.EnableShadows(false);
            light.affectsVolumetric = volumetric;
        }
    }
}
