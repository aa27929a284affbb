using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace MineCompany.Nether;

internal static class FortressCaverns
{
    private enum Biome
    {
        Crimson,
        Warped,
        SoulSand,
        Basalt,
    }

    private const int R = 17;
    private const int Floor = -7;
    private const int Top = R + 5;
    private static float B => NetherWorld.B;

    internal static void Build(TileSet caverns)
    {
        foreach (Biome biome in Enum.GetValues(typeof(Biome)))
        {
            GameObject tile = FortressTiles.Done(Cavern(biome));
            tile.GetComponent<Tile>().RepeatMode = TileRepeatMode.Disallow;
            caverns.AddTile(tile, 1f, 0.5f);
        }
    }

    private static GameObject Cavern(Biome biome)
    {
        var (go, v) = FortressTiles.NewTile($"{biome}Cavern", new Vector3Int(-R, Floor, -R), new Vector3Int(R, Top, R));
        Transform t = go.transform;
        // The seed depends only on the biome, so each biome rebuilds the same room every time.
        // Changing the order of rng.Next calls below reshapes everything after that call.
        var rng = new System.Random(4100 + (int)biome * 77);
        float seed = rng.Next(1000);
        float seed2 = rng.Next(1000);
        int dim = 2 * R + 1;
        int[,] floor = new int[dim, dim];
        int[,] ceiling = new int[dim, dim];
        var pools = new List<Vector2Int>();
        string surface = biome switch
        {
            Biome.SoulSand => "soul_soil",
            Biome.Basalt => "basalt",
            _ => "netherrack",
        };

        // Terrain: noise floor and ceiling that close in toward the walls and flatten to level ground at
        // each opening.
        for (int i = 0; i < dim; i++)
        {
            for (int k = 0; k < dim; k++)
            {
                int x = i - R;
                int z = k - R;
                float h = Mathf.PerlinNoise((x + seed) * 0.09f, (z + seed2) * 0.09f);
                float edge = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) / (float)R;
                // edge is 0 at the center and 1 at the walls. Beyond 0.55 it rises quadratically
                // to 8, so the floor lifts and the roof drops near the walls. For example, edge
                // 0.775 gives (0.5)^2 * 8 = 2.
                float widen = Mathf.Pow(Mathf.Max(0f, edge - 0.55f) / 0.45f, 2f) * 8f;
                float floorF = (h - 0.45f) * (biome == Biome.Basalt ? 4f : 7f) + widen;
                float mouth = Mathf.Min(Mathf.Min(Dist(x, z, R, 0), Dist(x, z, -R, 0)), Mathf.Min(Dist(x, z, 0, R), Dist(x, z, 0, -R))) - 3f;
                // Multiplying by clamp01(mouth / 6) scales the floor to zero within 3 blocks of
                // each opening's center, then ramps it in linearly over the next 6. This leaves
                // the doorways level at y = 0. The clamp to -4..R-7 (10) keeps every column above
                // Floor (-7), so at least three solid layers remain.
                floor[i, k] = Mathf.Clamp(Mathf.RoundToInt(floorF * Mathf.Clamp01(mouth / 6f)), -4, R - 7);
                float h2 = Mathf.PerlinNoise((x + seed2) * 0.13f, (z + seed) * 0.13f);
                // The ceiling sits at R - 2 plus 0 to 6 of noise, lowered by half the wall rise.
                // It is clamped to at least floor + 6 so every column keeps six open blocks, and
                // to at most Top - 1 so one roof layer always exists.
                ceiling[i, k] = Mathf.Clamp(R - 2 + Mathf.RoundToInt(h2 * 6f) - Mathf.RoundToInt(widen * 0.5f), floor[i, k] + 6, Top - 1);
            }
        }

        // Basalt caverns get a few small lava pools.
        if (biome == Biome.Basalt)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int px = rng.Next(-R + 5, R - 4);
                int pz = rng.Next(-R + 5, R - 4);
                // Pools are kept out of the two center strips that lead to the openings, so the
                // paths to the doorways never cross lava. Attempts that land there are dropped,
                // which means a room can end up with fewer than five pools or none.
                if (Mathf.Abs(px) < 5 || Mathf.Abs(pz) < 5)
                {
                    continue;
                }
                int r = 1 + rng.Next(2);
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dz = -r; dz <= r; dz++)
                    {
                        // The r * r + 1 test rounds out the disc a little. For r = 1 it keeps the
                        // full 3x3 square, because the corners give 2 <= 2.
                        if (dx * dx + dz * dz <= r * r + 1)
                        {
                            pools.Add(new Vector2Int(px + dx, pz + dz));
                        }
                    }
                }
            }
        }
        // The list can contain duplicates where pools overlap. The set is used for membership
        // tests, while the list drives the per-cell lava triggers and lights below.
        var poolSet = new HashSet<Vector2Int>(pools);

        for (int i = 0; i < dim; i++)
        {
            for (int k = 0; k < dim; k++)
            {
                int x = i - R;
                int z = k - R;
                // The outer ring is filled solid from Floor to Top as the wall. Openings are cut
                // through it later.
                if (Mathf.Abs(x) == R || Mathf.Abs(z) == R)
                {
                    v.Fill(x, Floor, z, x, Top, z, surface);
                    continue;
                }
                int f = floor[i, k];
                for (int y = Floor; y < f; y++)
                {
                    v.Set(x, y, z, y == f - 1 ? Surface(biome, x, z, seed) : Under(biome));
                }
                if (poolSet.Contains(new Vector2Int(x, z)))
                {
                    // The pool replaces the top surface block with lava, so the walkable level
                    // over it stays at f.
                    v.Set(x, f - 1, z, "lava_still");
                }
                else if (biome == Biome.Basalt && FortressTiles.Hash(x, 3, z) % 100 < 6)
                {
                    v.Set(x, f - 1, z, "magma");
                }
                for (int y = ceiling[i, k]; y <= Top; y++)
                {
                    v.Set(x, y, z, Ceiling(biome));
                }
            }
        }

        // Stalactites hanging from the roof.
        for (int i = 0; i < 26; i++)
        {
            int x = rng.Next(-R + 2, R - 1);
            int z = rng.Next(-R + 2, R - 1);
            int roof = ceiling[x + R, z + R];
            int len = 2 + rng.Next(4);
            for (int y = roof - len; y < roof; y++)
            {
                // Drips stop more than four blocks above the floor, so a low roof never gets a
                // spike in the walking space.
                if (y > floor[x + R, z + R] + 4)
                {
                    v.Set(x, y, z, Ceiling(biome));
                }
            }
        }

        // Biome dressing: trees and vines on the fungus biomes, bone arches and soul fire pits on soul sand,
        // basalt pillars and lit lava pools on the basalt plains.
        int lights = 0;
        switch (biome)
        {
            case Biome.Crimson:
            case Biome.Warped:
                bool crimson = biome == Biome.Crimson;
                string stem = crimson ? "crimson_stem" : "warped_stem";
                string cap = crimson ? "nether_wart_block" : "warped_wart_block";
                int trees = 0;
                for (int attempt = 0, placed = 0; attempt < 40 && placed < 9; attempt++)
                {
                    int x = rng.Next(-R + 4, R - 4);
                    int z = rng.Next(-R + 4, R - 4);
                    if (Mouth(x, z) < 6f)
                    {
                        continue;
                    }
                    bool big = placed < 3;
                    // Only the first four big trees get their own light. Small trees are never lit
                    // because Fungus lights only big ones.
                    if (Fungus(v, t, x, z, floor[x + R, z + R], ceiling[x + R, z + R], big, rng, stem, cap, crimson, trees < 4))
                    {
                        placed++;
                        if (big)
                        {
                            trees++;
                        }
                    }
                }
                for (int x = -R + 1; x < R; x++)
                {
                    for (int z = -R + 1; z < R; z++)
                    {
                        int f = floor[x + R, z + R];
                        // Plants go only on open nylium. Cells with stems or other blocks at floor
                        // level are skipped.
                        if (v.Get(x, f, z) != null)
                        {
                            continue;
                        }
                        if (v.Get(x, f - 1, z) != (crimson ? "crimson_nylium" : "warped_nylium"))
                        {
                            continue;
                        }
                        int roll = FortressTiles.Hash(x, f, z) % 100;
                        if (roll < 14)
                        {
                            v.Plants.Add(new(new Vector3Int(x, f, z), crimson ? "crimson_roots" : "warped_roots"));
                        }
                        else if (roll < 17)
                        {
                            v.Plants.Add(new(new Vector3Int(x, f, z), crimson ? "crimson_fungus" : "warped_fungus"));
                        }
                        else if (!crimson && roll < 24)
                        {
                            v.Plants.Add(new(new Vector3Int(x, f, z), "nether_sprouts"));
                        }
                        else if (!crimson && roll < 27)
                        {
                            int height = 1 + FortressTiles.Hash(x, 9, z) % 5;
                            for (int h = 0; h < height && f + h < ceiling[x + R, z + R] - 1; h++)
                            {
                                v.Plants.Add(new(new Vector3Int(x, f + h, z), h == height - 1 ? "twisting_vines" : "twisting_vines_plant"));
                            }
                        }
                    }
                }
                if (crimson)
                {
                    // Weeping vines hanging from the roof.
                    for (int attempt = 0; attempt < 40; attempt++)
                    {
                        int x = rng.Next(-R + 1, R);
                        int z = rng.Next(-R + 1, R);
                        int roof = ceiling[x + R, z + R];
                        int len = 1 + rng.Next(6);
                        // Vines need an open cell under the roof. Each one stops two blocks above
                        // the floor.
                        if (v.Get(x, roof - 1, z) != null)
                        {
                            continue;
                        }
                        for (int h = 1; h <= len && roof - h > floor[x + R, z + R] + 2; h++)
                        {
                            v.Plants.Add(new(new Vector3Int(x, roof - h, z), h == len ? "weeping_vines" : "weeping_vines_plant"));
                        }
                    }
                }
                FortressTiles.Light(t, Voxels.At(0f, 13f, 0f), crimson ? new Color(1f, 0.3f, 0.25f) : new Color(0.25f, 0.8f, 0.75f), 2500f, 34f);
                break;

            case Biome.SoulSand:
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    int x = rng.Next(-R + 5, R - 5);
                    int z = rng.Next(-R + 5, R - 5);
                    if (Mouth(x, z) < 6f)
                    {
                        continue;
                    }
                    bool north = rng.Next(2) == 0;
                    int f = floor[x + R, z + R];
                    int radius = 4 + rng.Next(4);
                    int height = 4 + rng.Next(3);
                    // Ribs are placed on every other step along the arch axis. Each rib is a pair
                    // of columns that start 2 apart on either side and lean inward by up to 2 as
                    // bob grows toward the top. For example, at y = height, bob = 2, so both
                    // columns meet on the center line.
                    for (int d = -radius; d <= radius; d += 2)
                    {
                        for (int y = 0; y <= height; y++)
                        {
                            // Each column rides the chord between the rim and the crest, bobbing a little on
                            // the way, and they converge at the top where the ribs meet.
                            int a = north ? x + d : x;
                            int b = north ? z : z + d;
                            // Columns that would reach into the wall ring or the cell next to it
                            // are skipped, so arches never touch the walls.
                            if (Mathf.Abs(a) >= R - 1 || Mathf.Abs(b) >= R - 1)
                            {
                                continue;
                            }
                            int bob = Mathf.RoundToInt(Mathf.Sin(y / (float)height * Mathf.PI * 0.5f) * 2f);
                            int px = north ? a : a - 2 + bob;
                            int pz = north ? b - 2 + bob : b;
                            int qx = north ? a : a + 2 - bob;
                            int qz = north ? b + 2 - bob : b;
                            v.Set(px, f + y, pz, "bone_block");
                            v.Set(qx, f + y, qz, "bone_block");
                        }
                    }
                    for (int d = -radius; d <= radius; d++)
                    {
                        int cx = north ? x + d : x;
                        int cz = north ? z : z + d;
                        if (Mathf.Abs(cx) < R - 1 && Mathf.Abs(cz) < R - 1)
                        {
                            v.Set(cx, f + height, cz, "bone_block");
                        }
                    }
                }
                for (int pit = 0; pit < 7; pit++)
                {
                    int x = rng.Next(-R + 3, R - 3);
                    int z = rng.Next(-R + 3, R - 3);
                    if (Mouth(x, z) < 5f)
                    {
                        continue;
                    }
                    int lit = 0;
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        for (int dz = -2; dz <= 2; dz++)
                        {
                            int px = x + dx;
                            int pz = z + dz;
                            int f = floor[px + R, pz + R];
                            // About a third of the cells in the 5x5 area catch fire. Cells blocked
                            // by bones or other blocks at floor level are skipped. The ground
                            // under each fire becomes soul soil.
                            if (rng.Next(3) != 0 || v.Get(px, f, pz) != null)
                            {
                                continue;
                            }
                            v.Set(px, f - 1, pz, "soul_soil");
                            v.Plants.Add(new(new Vector3Int(px, f, pz), "soul_fire_0"));
                            lit++;
                        }
                    }
                    // lights counts the room's small lights, pits' and pools' alike. At most six
                    // are added, and only for pits that actually lit at least one cell.
                    if (lit > 0 && lights < 6)
                    {
                        FortressTiles.Light(t, Voxels.At(x, floor[x + R, z + R] + 3.5f, z), new Color(0.35f, 0.85f, 1f), 600f, 13f);
                        lights++;
                    }
                }
                FortressTiles.Light(t, Voxels.At(0f, 13f, 0f), new Color(0.3f, 0.65f, 0.8f), 1800f, 34f);
                break;

            case Biome.Basalt:
                for (int attempt = 0; attempt < 14; attempt++)
                {
                    int x = rng.Next(-R + 3, R - 3);
                    int z = rng.Next(-R + 3, R - 3);
                    if (Mouth(x, z) < 6f || poolSet.Contains(new Vector2Int(x, z)))
                    {
                        continue;
                    }
                    int width = rng.Next(3) == 0 ? 2 : 1;
                    bool tall = rng.Next(3) > 0;
                    for (int dx = 0; dx < width; dx++)
                    {
                        for (int dz = 0; dz < width; dz++)
                        {
                            int f = floor[x + dx + R, z + dz + R];
                            // Tall pillars reach the ceiling; short ones rise 3 to 7 blocks. In a
                            // 2x2 pillar, each column follows its own floor height, and for short
                            // pillars each column draws its own random height.
                            int top = tall ? ceiling[x + dx + R, z + dz + R] : f + 3 + rng.Next(5);
                            for (int y = f; y < top; y++)
                            {
                                v.Set(x + dx, y, z + dz, "basalt");
                            }
                        }
                    }
                }
                var lantern = new HashSet<Vector2Int>();
                foreach (Vector2Int pool in pools)
                {
                    int f = floor[pool.x + R, pool.y + R];
                    // One trigger is added per list entry. Overlapping pools therefore produce
                    // more than one trigger on the same cell.
                    GameObject pit = new GameObject("Lava") { layer = 13 };
                    pit.transform.SetParent(t, false);
                    var trigger = pit.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    trigger.center = Voxels.At(pool.x, f - 0.6f, pool.y);
                    trigger.size = new Vector3(B, 0.8f * B, B);
                    pit.AddComponent<FortressLava>();
                    // Keep agents off the lava.
                    var carve = pit.AddComponent<Unity.AI.Navigation.NavMeshModifierVolume>();
                    carve.center = trigger.center;
                    carve.size = new Vector3(B, 2f * B, B);
                    // Area 1 is Unity's built-in Not Walkable area. The volume is twice the
                    // trigger's height so it also clears the nav surface above the lava.
                    carve.area = 1;

                    // Pools are grouped into 4x4 cells so each one gets at most one light. Integer
                    // division rounds toward zero, so the cells on either side of zero merge into
                    // one 7-wide cell.
                    var cell = new Vector2Int(pool.x / 4, pool.y / 4);
                    if (lantern.Add(cell) && lights < 6)
                    {
                        FortressTiles.Light(t, Voxels.At(pool.x, f + 1f, pool.y), new Color(1f, 0.45f, 0.15f), 1300f, 14f);
                        lights++;
                    }
                }
                FortressTiles.Light(t, Voxels.At(0f, 13f, 0f), new Color(0.55f, 0.5f, 0.55f), 1500f, 34f);
                break;
        }

        foreach (Vector3Int dir in new[] { Vector3Int.right, Vector3Int.left, Vector3Int.forward, Vector3Int.back })
        {
            FortressTiles.Opening(go, v, dir, 0, 0, false);
        }
        // The ground mesh is built after all the dressing but before nodes and scrap. It depends
        // only on the height grid and the pools, not on any placed blocks.
        Ground(t, floor, poolSet);

        // AI nodes on a loose grid, then scattered scrap with the occasional hazard.
        for (int x = -R + 3; x < R - 2; x += 5)
        {
            for (int z = -R + 3; z < R - 2; z += 5)
            {
                int f = floor[x + R, z + R];
                // A node needs both its own cell and the cell above it to be clear. This keeps
                // nodes out of stems, pillars and bone columns.
                if (poolSet.Contains(new Vector2Int(x, z)) || v.Get(x, f, z) != null || v.Get(x, f + 1, z) != null)
                {
                    continue;
                }
                FortressTiles.Node(t, Voxels.At(x, f, z));
            }
        }
        int scrapped = 0;
        for (int attempt = 0; attempt < 40 && scrapped < 8; attempt++)
        {
            int x = rng.Next(-R + 3, R - 2);
            int z = rng.Next(-R + 3, R - 2);
            int f = floor[x + R, z + R];
            if (poolSet.Contains(new Vector2Int(x, z)) || v.Get(x, f, z) != null)
            {
                continue;
            }
            FortressTiles.Scrap(t, Voxels.At(x, f, z), 2f, false);
            scrapped++;
            // A hazard goes with the 1st and 5th scrap, so a room gets at most two.
            if (scrapped % 4 == 1)
            {
                FortressTiles.Hazard(t, Voxels.At(x, f, z), 3f);
            }
        }

        // Vents on two of the walls.
        FortressTiles.VentAt(t, FortressTiles.WallFace(R, 0, 3, Vector3Int.left), Vector3.left);
        FortressTiles.VentAt(t, FortressTiles.WallFace(-3, 0, -R, Vector3Int.forward), Vector3.forward);

        v.Build(t, "Gravel");
        return go;
    }

    private static float Dist(int x, int z, int ax, int az) => Mathf.Sqrt((x - ax) * (x - ax) + (z - az) * (z - az));

    private static float Mouth(int x, int z) => Mathf.Min(Mathf.Min(Dist(x, z, R, 0), Dist(x, z, -R, 0)), Mathf.Min(Dist(x, z, 0, R), Dist(x, z, 0, -R)));

    private static string Surface(Biome b, int x, int z, float seed) => b switch
    {
        Biome.Crimson => "crimson_nylium",
        Biome.Warped => "warped_nylium",
        Biome.SoulSand => Mathf.PerlinNoise((x + seed) * 0.2f, z * 0.2f) > 0.55f ? "soul_soil" : "soul_sand",
        _ => Mathf.PerlinNoise((x + seed) * 0.17f, z * 0.17f) > 0.5f ? "blackstone" : "basalt",
    };

    private static string Under(Biome b) => b switch
    {
        Biome.SoulSand => "soul_soil",
        Biome.Basalt => "basalt",
        _ => "netherrack",
    };

    private static string Ceiling(Biome b) => b switch
    {
        Biome.SoulSand => "netherrack",
        Biome.Basalt => "basalt",
        _ => "netherrack",
    };

    private static bool Fungus(Voxels v, Transform t, int x, int z, int ground, int ceiling, bool big, System.Random r, string stem, string cap, bool vines, bool light)
    {
        int stemThickness = big ? 2 : 1;
        int height = big ? 9 + r.Next(4) : 5 + r.Next(3);
        int top = ground + height;
        int rim = big ? 4 : 2;
        int zones = big ? 3 : 2;
        // The cap top is lowered to ceiling - 2 to keep one clear block below the roof.
        if (top >= ceiling - 1)
        {
            // Make the stalk fit instead of punching the cap through the mesh.
            top = ceiling - 2;
        }
        // A tree is rejected if lowering it would leave less than three blocks of stem below the
        // cap's lowest ring. The caller then counts the attempt as failed.
        if (top - zones < ground + 3)
        {
            return false;
        }
        for (int y = ground; y < top; y++)
        {
            for (int dx = 0; dx < stemThickness; dx++)
            {
                for (int dz = 0; dz < stemThickness; dz++)
                {
                    v.Set(x + dx, y, z + dz, stem);
                }
            }
        }
        // cx is the stem's center offset: 0 for a 1-wide stem and 0.5 for a 2-wide one. It
        // measures the cap rings from the trunk's center.
        float cx = (stemThickness - 1) / 2f;
        for (int i = 0; i <= zones; i++)
        {
            int y = top - i;
            int radius = Mathf.Min(rim, 1 + i + (big ? 1 : 0));
            for (int dx = -radius; dx <= radius + stemThickness - 1; dx++)
            {
                for (int dz = -radius; dz <= radius + stemThickness - 1; dz++)
                {
                    int px = x + dx;
                    int pz = z + dz;
                    if (Mathf.Abs(px) >= R - 1 || Mathf.Abs(pz) >= R - 1)
                    {
                        continue;
                    }
                    float ex = Mathf.Abs(dx - cx) - (stemThickness - 1) / 2f;
                    float ez = Mathf.Abs(dz - cx) - (stemThickness - 1) / 2f;
                    bool rimCell = Mathf.Max(ex, ez) >= radius - 0.01f;
                    bool cornerCut = ex >= radius - 0.01f && ez >= radius - 0.01f;
                    // Only the top layer is filled solid. The layers below keep just their outer
                    // ring, so the cap is hollow underneath.
                    if (i > 0 && !rimCell)
                    {
                        continue;
                    }
                    // The lowest ring always loses its corners. Upper layers lose each corner one
                    // time in three.
                    if (cornerCut && (i == zones || r.Next(3) == 0))
                    {
                        continue;
                    }
                    // Thin out the lowest ring a little.
                    if (i == zones && r.Next(4) == 0)
                    {
                        continue;
                    }
                    v.Set(px, y, pz, r.Next(100) < 10 ? "shroomlight" : cap);
                    if (vines && i == zones && r.Next(3) == 0)
                    {
                        int drop = 1 + r.Next(4);
                        for (int d = 1; d <= drop && y - d > ground + 1; d++)
                        {
                            v.Plants.Add(new(new Vector3Int(px, y - d, pz), d == drop ? "weeping_vines" : "weeping_vines_plant"));
                        }
                    }
                }
            }
        }
        if (big && light)
        {
            FortressTiles.Light(t, Voxels.At(x + cx, top - zones - 1, z + cx), new Color(1f, 0.55f, 0.35f), 1400f, 16f);
        }
        return true;
    }

    // One continuous floor mesh over the column heights, each corner averaging the four cells around it so
    // the ground slopes instead of stepping. Pool cells are sunk by most of a block so the shore dips down
    // toward the lava.
    private static void Ground(Transform t, int[,] floor, HashSet<Vector2Int> pools)
    {
        const int n = 2 * R + 1;
        // The vertex at grid corner (i, k) averages cells i-1..i by k-1..k. Indices are clamped to
        // the interior 1..n-2, so the edge vertices copy their inner neighbors and ignore the wall
        // columns.
        float Height(int i, int k)
        {
            float sum = 0f;
            for (int di = -1; di <= 0; di++)
            {
                for (int dk = -1; dk <= 0; dk++)
                {
                    int a = Mathf.Clamp(i + di, 1, n - 2);
                    int b = Mathf.Clamp(k + dk, 1, n - 2);
                    // Subtracting 0.85 sinks a pool cell so its surface meets the lava sitting at
                    // f - 1. Neighboring vertices are pulled partway down by the average.
                    sum += floor[a, b] - (pools.Contains(new Vector2Int(a - R, b - R)) ? 0.85f : 0f);
                }
            }
            return sum / 4f;
        }
        var verts = new List<Vector3>();
        // There are (n-1) squared vertices, one per interior cell corner, running from -R+0.5 to
        // in block units.
        for (int i = 1; i <= n - 1; i++)
        {
            for (int k = 1; k <= n - 1; k++)
            {
                verts.Add(new Vector3(
                    (i - R - 0.5f) * B,
                    Height(i, k) * B,
                    (k - R - 0.5f) * B));
            }
        }
        int perRow = n - 1;
        int Index(int i, int k) => i * perRow + k;
        var triangles = new List<int>();
        for (int i = 0; i < perRow - 1; i++)
        {
            for (int k = 0; k < perRow - 1; k++)
            {
                int a = Index(i, k), b = Index(i, k + 1), c = Index(i + 1, k), d = Index(i + 1, k + 1);
                // This is two triangles per quad. Their winding is set to face upward for Unity's
                // clockwise front faces.
                triangles.AddRange(new[] { a, b, d, a, d, c });
            }
        }
        var mesh = new Mesh { name = "CavernGround" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        FortressTiles.WalkSurface(t, "Ground", mesh);
    }
}
