/*
 * Builds a lava-world outdoor level in code when the scene named by NetherLevel.SceneName loads. A
 * Harmony prefix on the scene-loaded hook first fills shared static grids (H heights, Top surface
 * kinds, Glow seeds) from a fixed seed, then flattens pads and a causeway and grades the slopes.
 * It then hands those grids to Structures, voxel chunk meshes, a lava sheet, sky, fog and light,
 * game system objects, and finally a NavMesh bake. The bake runs on smooth ground colliders, and
 * afterwards the blocky chunk colliders are switched on in their place. Tick scrolls animated
 * texture strips each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MineCompany.Nether;

[HarmonyPatch]
internal static class NetherWorld
{
    /// <summary>
    /// N is the grid width in columns, so cells run 0..255 on both axes. Lava and Plateau are
    /// heights in H units, and Seed fixes the noise so every load yields the same map.
    /// </summary>
    public const int N = 256, Lava = 9, Plateau = 17, Seed = 1337;
    /// <summary>
    /// Column coordinates of key sites. Origin is derived so that ShipCol's corner lands at world x
    /// = 2, z = -13, because World(158, k, 128).x = 2 - 158B + 158B.
    /// </summary>
    internal static readonly Vector2Int ShipCol = new(158, 128), PadCol = new(144, 136);
    internal static readonly Vector2Int FortCol = new(86, 134), FireCol = new(166, 70);
    internal static readonly Vector2Int ForestCol = new(198, 178);
    /// <summary>
    /// Heights run in the same units as k in World, so TopY(i, j) = Y0 + H[i, j] * B. With Y0 =
    /// -Plateau * B, a plateau column (H = 17) has its top at world y = 0.
    /// </summary>
    internal static int[,] H;              // terrain height in 0.5 m steps above the world floor
    internal static byte[,] Top;           // 0 netherrack, 1 soul sand, 2 basalt, 3 nylium
    internal static readonly List<Vector3> Glow = new();
    /// <summary>
    /// BuildTerrain skips the top face of any column listed here, so whatever is placed over it
    /// covers the hole.
    /// </summary>
    internal static readonly HashSet<Vector2Int> Covered = new();  // solid blocks to bury under surface
    internal static readonly Dictionary<Vector2Int, int> Falls = new();
    internal static Vector3 MainDoor, FireDoor;
    internal static Quaternion MainDoorRot, FireDoorRot;
    internal static GameObject Root;
    internal static System.Random Rng;
    internal static float B => Plugin.BlockSize;
    /// <summary>
    /// Sinks the world so that the Plateau height sits at y = 0.
    /// </summary>
    internal static float Y0 => -Plateau * B;
    internal static Vector3 Origin => new(2 - ShipCol.x * B, Y0, -13 - ShipCol.y * B);
    internal static Vector3 World(float i, float k, float j) => Origin + new Vector3(i * B, k * B, j * B);
    internal static float TopY(int i, int j) => Y0 + H[i, j] * B;
    internal static float LavaY => Y0 + (Lava - 0.12f) * B;
    /// <summary>
    /// Chebyshev distance from the grid centre scaled to 0..1. For example, (0, 128) gives 1 and
    /// (200, 128) gives 72 / 128 ≈ 0.56. Values above .82 form the raised rim.
    /// </summary>
    internal static float Edge(int i, int j) => Mathf.Max(Mathf.Abs(i - 128f), Mathf.Abs(j - 128f)) / 128f;
    internal static Vector2Int Col(Vector3 p)
    {
        // Inverse of World on x and z. For example, Origin + (3.5B, y, 2.2B) gives (3, 2).
        // Anything outside the grid returns (-1, -1), so callers must check for that sentinel
        // before indexing H.
        var b = (p - Origin) / B;
        int i = Mathf.FloorToInt(b.x), j = Mathf.FloorToInt(b.z);
        return i >= 0 && j >= 0 && i < N && j < N ? new Vector2Int(i, j) : new Vector2Int(-1, -1);
    }

    /// <summary>
    /// A prefix with Priority.First runs before the original SceneManager hook and before other
    /// prefixes. It returns void, so the original still runs afterwards.
    /// </summary>
    [HarmonyPatch(typeof(SceneManager), "Internal_SceneLoaded"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void OnSceneLoaded(ref Scene scene)
    {
        // Every other scene passes through untouched.
        if (scene.name != NetherLevel.SceneName) return;
        var t0 = Time.realtimeSinceStartup;
        Root = new GameObject("Environment");
        // Placing Root in the loaded scene ties its lifetime to that scene.
        SceneManager.MoveGameObjectToScene(Root, scene);
        // The order below matters. Every later step reads H and Top. BuildTerrain consults Covered
        // after Structures.Plan has run. BakeNavMesh comes last so it collects every collider
        // under Root.
        Generate();
        Structures.Plan(Root.transform);
        var terrain = BuildTerrain(Root.transform);
        Structures.Build(Root.transform);
        BuildLava(Root.transform);
        BuildAtmosphere(scene);
        BuildSystems(scene);
        BakeNavMesh();
        Plugin.Log.LogInfo($"Nether: built in {(Time.realtimeSinceStartup - t0) * 1000:F0} ms; {terrain}");
    }

    private static void Generate()
    {
        H = new int[N, N]; Top = new byte[N, N]; Glow.Clear();
        var rnd = new System.Random(Seed);
        // Random offsets into Perlin space, taken from the seeded generator, so they are the same
        // on every load.
        float ox = rnd.Next(10000), oz = rnd.Next(10000);
        float Fbm(float x, float z, float f)
        {
            // Four octaves with halving weight and doubling frequency. The weights sum to 1.875,
            // and dividing by that keeps the result in Perlin's roughly 0..1 range.
            float s = 0, a = 1, tw = 0;
            for (int o = 0; o < 4; o++) { s += Mathf.PerlinNoise(ox + x * f, oz + z * f) * a; tw += a; a *= .5f; f *= 2; }
            return s / tw;
        }
        // heightfield: noise bands, ridges over the lava regions and a raised rim
        for (int i = 0; i < N; i++)
            for (int j = 0; j < N; j++)
            {
                float band = Fbm(i, j, .03f);
                // Base height runs from 3 (band 0) to 37 (band 1). The power of 1.4 makes low
                // ground more common than high ground.
                float h = 3f + Mathf.Pow(band, 1.4f) * 34f;
                // The lava mask is 0 below .52 and 1 above .7, so ridges rise only where this
                // low-frequency noise is high.
                float lava = Mathf.InverseLerp(.52f, .7f, Fbm(i + 1300, j + 1300, .012f));
                // 1 - |2n - 1| peaks at n = .5, and the power of 2.5 narrows the peak into a sharp
                // crest, adding up to 22 at full mask.
                float ridge = Mathf.Pow(1 - Mathf.Abs(2 * Mathf.PerlinNoise(ox + i * .045f + 77, oz + j * .045f + 77) - 1), 2.5f);
                h += lava * ridge * 22f;
                float edge = Edge(i, j);
                // Rim ramp: edge .91 adds (.09 / .18) * 30 = 15, and the outermost ring adds 30.
                if (edge > .82f) h += (edge - .82f) / .18f * 30f;
                H[i, j] = Mathf.RoundToInt(h);
                float bn = Fbm(i + 500, j + 500, .05f), sn = Fbm(i + 900, j + 900, .08f);
                // Soul sand wins over basalt where both noises pass their thresholds. Everything
                // else is netherrack.
                Top[i, j] = bn > .64f ? (byte)1 : sn > .68f ? (byte)2 : (byte)0;
                // Nylium forest with a noisy radius of 30 to 52 columns around ForestCol,
                // overriding the earlier choice.
                if (Dist(i, j, ForestCol) < 30 + Fbm(i + 2100, j + 2100, .09f) * 22) Top[i, j] = 3;
            }
        // plateaus (flat pads carved as soft terraces) and the causeway that joins them
        Flatten(ShipCol, 15, Plateau); Flatten(PadCol, 7, Plateau); Flatten(FortCol, 13, Plateau); Flatten(FireCol, 6, 14);
        // Runs after the fire pad is flattened and only ever raises cells, so it builds a ridge
        // from height 17 at the ship down to 14 at FireCol.
        Causeway(ShipCol, FireCol, 14);
        // gentle grading so the rover never has to climb a step it can't see; plateaus stay cliff-faced
        for (int pass = 0; pass < 6; pass++)
            for (int i = 1; i < N - 1; i++)
                for (int j = 1; j < N - 1; j++)
                {
                    // Rim cells are skipped so the ramp built above survives grading.
                    if (Edge(i, j) > .82f) continue;
                    int lo = Mathf.Min(Mathf.Min(H[i - 1, j], H[i + 1, j]), Mathf.Min(H[i, j - 1], H[i, j + 1]));
                    int hi = Mathf.Max(Mathf.Max(H[i - 1, j], H[i + 1, j]), Mathf.Max(H[i, j - 1], H[i, j + 1]));
                    // First caps a cell at 2 above its lowest neighbour, then lifts it to 2 below
                    // its highest. With neighbours 10, 11, 11, 12 and H = 20, it ends at 12. Six
                    // passes let the change spread outward across the grid.
                    if (H[i, j] > lo + 2 && !Protected(i, j)) H[i, j] = lo + 2;
                    if (H[i, j] < hi - 2 && !Protected(i, j)) H[i, j] = hi - 2;
                }
        // glowstone seeds on exposed ledges
        for (int a = 0; a < 44; a++)
        {
            // A seed is kept only if it passes the checks, so Glow holds at most 44 entries, kept
            // 12 columns away from the border.
            int i = rnd.Next(12, N - 12), j = rnd.Next(12, N - 12);
            if (H[i, j] > 10 && !Protected(i, j) && Top[i, j] != 3) Glow.Add(new Vector3(i, H[i, j], j));
        }
        // A second generator seeded with Seed + 1, so its sequence is fixed per load and
        // independent of the draws above.
        Rng = new System.Random(Seed + 1);
    }

    /// <summary>
    /// Each radius here is 2 or 3 columns wider than the matching Flatten radius. Grading therefore
    /// never touches a pad's flat core or a little beyond it, while the outer soft band still gets
    /// smoothed.
    /// </summary>
    internal static bool Protected(int i, int j)
        => Dist(i, j, ShipCol) < 17 || Dist(i, j, PadCol) < 9 || Dist(i, j, FortCol) < 15
        || Dist(i, j, FireCol) < 9 || NearRoute(i, j);
    private static bool NearRoute(int i, int j)
    {
        float Seg(Vector2Int a, Vector2Int b)
        {
            // Distance from (i, j) to the segment a-b. The projection t is clamped to 0..1, so
            // points past an end measure to that endpoint.
            var p = new Vector2(i, j); Vector2 d = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
            return Vector2.Distance(p, a + d * t);
        }
        return Seg(ShipCol, FortCol) < 5 || Seg(ShipCol, FireCol) < 6;
    }
    internal static float Dist(int i, int j, Vector2Int c) => Vector2.Distance(new Vector2(i, j), c);

    private static void Flatten(Vector2Int c, int radius, int height)
    {
        // Cells within radius become exactly height and netherrack. Cells in the next 8 columns
        // blend linearly back to their own height. For example, with radius 15 and d = 19, the
        // cell takes the midpoint of height and its old value.
        int soft = 8;
        // Upper bounds are exclusive, so the last row and column of the soft band are skipped. It
        // is clamped to the grid at both ends.
        for (int i = Mathf.Max(0, c.x - radius - soft); i < Mathf.Min(N, c.x + radius + soft); i++)
            for (int j = Mathf.Max(0, c.y - radius - soft); j < Mathf.Min(N, c.y + radius + soft); j++)
            {
                float d = Dist(i, j, c);
                if (d <= radius) { H[i, j] = height; Top[i, j] = 0; }
                else if (d < radius + soft) H[i, j] = Mathf.RoundToInt(Mathf.Lerp(height, H[i, j], (d - radius) / soft));
            }
    }
    private static void Causeway(Vector2Int a, Vector2Int b, int height)
    {
        // The step is half a column of path length, so consecutive 7×7 stamps overlap and leave no
        // gaps.
        for (float t = 0; t <= 1; t += .5f / Vector2.Distance(a, b))
        {
            var c = Vector2.Lerp(a, b, t);
            for (int i = -3; i <= 3; i++)
                for (int j = -3; j <= 3; j++)
                {
                    int x = Mathf.RoundToInt(c.x) + i, y = Mathf.RoundToInt(c.y) + j;
                    if (x < 0 || y < 0 || x >= N || y >= N) continue;
                    // The target height slides from Plateau at a to height at b, and lower cells
                    // are raised to it.
                    int ch = Mathf.RoundToInt(Mathf.Lerp(Plateau, height, t));
                    if (H[x, y] < ch) H[x, y] = ch;
                }
        }
    }

    internal static readonly HashSet<string> Cutout = new() { "weeping_vines", "weeping_vines_plant", "crimson_roots", "crimson_fungus", "crimson_door_top", "crimson_door_bottom" };
    private static readonly Dictionary<string, Material> mats = new();
    internal static readonly List<Material> Animated = new();
    /// <summary>
    /// Materials are cached by texture name, so the first call fixes whether a texture is emissive
    /// for every later caller.
    /// </summary>
    internal static Material Mat(string tex, bool emissive = false)
    {
        if (mats.TryGetValue(tex, out var m)) return m;
        m = new Material(Crafting.BlockMaterial()) { name = "MC_" + tex };
        var t = McAssets.Texture(tex, true);
        m.SetTexture("_BaseColorMap", t); m.SetTexture("_MainTex", t);
        if (Cutout.Contains(tex)) McAssets.Cutout(m);
        // A strip that is taller than wide shows one square frame. For example, 16×256 gives a
        // scale of 1/16, and Tick scrolls the offset through those 16 frames.
        if (t != null && t.height > t.width)
        {
            // vertical frame strip: show one frame at a time
            m.SetTextureScale("_BaseColorMap", new Vector2(1, (float)t.width / t.height));
            Animated.Add(m);
        }
        // The emissive map reuses the base scale so the glow stays on the same frame.
        if (emissive) { McAssets.Glow(m, t, Color.white, Plugin.NetherEmissive); m.SetTextureScale("_EmissiveColorMap", m.GetTextureScale("_BaseColorMap")); }
        return mats[tex] = m;
    }

    // ---- terrain -----------------------------------------------------------------------------

    private static readonly List<MeshCollider> blockColliders = new(), groundColliders = new();

    private static string BuildTerrain(Transform parent)
    {
        int faces = 0, chunks = 0;
        // ground collider vertices average the four columns around each corner
        float Corner(int i, int j)
        {
            float s = 0;
            for (int u = -1; u <= 0; u++) for (int v = -1; v <= 0; v++)
                s += H[Mathf.Clamp(i + u, 0, N - 1), Mathf.Clamp(j + v, 0, N - 1)];
            return s / 4;
        }
        blockColliders.Clear();
        groundColliders.Clear();
        // 16×16-column chunks make 16 per axis, and chunks with no faces are dropped.
        for (int ci = 0; ci < N; ci += 16)
            for (int cj = 0; cj < N; cj += 16)
            {
                var vm = new VoxelMesh();
                for (int i = ci; i < ci + 16; i++)
                    for (int j = cj; j < cj + 16; j++)
                    {
                        int h = H[i, j];
                        string surface = Top[i, j] switch { 1 => "soul_sand", 2 => "basalt_top", 3 => "crimson_nylium", _ => "netherrack" };
                        string side = Top[i, j] switch { 1 => "soul_sand", 2 => "basalt_side", 3 => "crimson_nylium_side", _ => "netherrack" };
                        if (!Covered.Contains(new(i, j)))
                            vm.Top(World(i, h - 1, j), surface);
                        foreach (var (di, dj, dir) in new (int, int, Vector3)[] { (1, 0, Vector3.right), (-1, 0, Vector3.left), (0, 1, Vector3.forward), (0, -1, Vector3.back) })
                        {
                            int ni = i + di, nj = j + dj;
                            // Off-grid neighbours count as height 0, so border columns still get
                            // walls, though never below level 8.
                            int below = ni < 0 || nj < 0 || ni >= N || nj >= N ? 0 : H[ni, nj];
                            for (int k = Mathf.Max(below, 8); k < h; k++)   // no tall backs, no floor walls
                                vm.Side(World(i, k, j), dir, k == h - 1 ? side : "netherrack");
                        }
                    }
                if (vm.Faces == 0) continue;
                faces += vm.Faces; chunks++;
                var go = new GameObject($"Chunk {ci / 16},{cj / 16}") { layer = 8, tag = "Gravel" };
                go.transform.SetParent(parent, false);
                vm.Apply(go, true);
                var chunk = go.GetComponent<MeshCollider>();
                // The chunk's own collider is kept off during the bake so the NavMesh sees only
                // the smooth ground. BakeNavMesh turns it back on.
                chunk.enabled = false;
                go.AddComponent<StepBlocks>();
                blockColliders.Add(chunk);
            }
        // smooth ground colliders for the nav mesh bake; afterwards the block colliders take over
        for (int ci = 0; ci < N; ci += 64)
            for (int cj = 0; cj < N; cj += 64)
            {
                // Sections of 64 columns give 4 per axis. Vertices form a (wi+1)×(wj+1) grid
                // indexed i*(wj+1)+j, and each cell contributes two triangles.
                int wi = Mathf.Min(64, N - ci), wj = Mathf.Min(64, N - cj);
                var verts = new Vector3[(wi + 1) * (wj + 1)];
                for (int i = 0; i <= wi; i++)
                    for (int j = 0; j <= wj; j++)
                        verts[i * (wj + 1) + j] = World(ci + i, Corner(ci + i, cj + j), cj + j);
                var tris = new List<int>();
                for (int i = 0; i < wi; i++)
                    for (int j = 0; j < wj; j++)
                    {
                        int a = i * (wj + 1) + j, b = a + 1, c = a + wj + 1, d = c + 1;
                        tris.AddRange(new[] { a, b, d, a, d, c });
                    }
                var mesh = new Mesh { name = $"NetherGround {ci / 64},{cj / 64}" };
                mesh.vertices = verts; mesh.triangles = tris.ToArray(); mesh.RecalculateNormals(); mesh.RecalculateBounds();
                var go = new GameObject("Ground") { layer = 8, tag = "Gravel" };
                go.transform.SetParent(parent, false);
                groundColliders.Add(go.AddComponent<MeshCollider>());
                go.GetComponent<MeshCollider>().sharedMesh = mesh;
            }
        return $"{chunks} chunks, {faces} faces, {Glow.Count} glowstone spires, {Structures.Summary}";
    }

    private static void BuildLava(Transform parent)
    {
        var go = new GameObject("Lava") { layer = 8 };
        go.transform.SetParent(parent, false);
        var vm = new VoxelMesh();
        for (int i = 0; i < N; i++)
            for (int j = 0; j < N; j++)
                if (H[i, j] < Lava)
                    vm.Top(World(i, Lava - 1.12f, j), "lava_still", true);   // Top adds the block: the surface is at LavaY
        vm.Apply(go, false);
        // Keep actors on solid ground. One volume covers the sea.
        var volume = new GameObject("LavaNoWalk");
        volume.transform.SetParent(parent, false);
        var mod = volume.AddComponent<NavMeshModifierVolume>();
        // The volume spans the whole grid, from 30 units below Y0 up to .3 under the lava surface.
        // Area 1 is Unity's built-in Not Walkable, so the bake leaves no walkable surface in that
        // span.
        float y = LavaY - .3f, bottom = Y0 - 30;
        mod.center = new Vector3(Origin.x + N * B / 2, (y + bottom) / 2, Origin.z + N * B / 2);
        mod.size = new Vector3(N * B, y - bottom, N * B);
        mod.area = 1;
        // NetherTicker is attached to Root so it lives and dies with the scene.
        parent.gameObject.AddComponent<NetherTicker>();
    }

    // ---- the sky, the fog, the run ------------------------------------------------------------

    internal static Fog FogComp;
    private static void BuildAtmosphere(Scene scene)
    {
        var volume = new GameObject("NetherVolume");
        SceneManager.MoveGameObjectToScene(volume, scene);
        var v = volume.AddComponent<Volume>();
        v.isGlobal = true; v.priority = 5;
        var profile = UnityEngine.ScriptableObject.CreateInstance<VolumeProfile>();
        var env = profile.Add<VisualEnvironment>(true);
        env.skyType.value = (int)SkyType.Gradient;
        env.skyAmbientMode.value = SkyAmbientMode.Dynamic;
        var sky = profile.Add<GradientSky>(true);
        sky.top.value = new Color(.16f, .02f, .01f); sky.middle.value = new Color(.45f, .08f, .03f); sky.bottom.value = new Color(.6f, .15f, .04f);
        sky.gradientDiffusion.value = 1.5f; sky.exposure.value = 0;
        var fog = profile.Add<Fog>(true);
        // Kept in a static so the fog can be adjusted after the build.
        FogComp = fog;
        fog.enabled.value = true;
        fog.colorMode.value = FogColorMode.ConstantColor;
        fog.color.value = new Color(0.32f, 0.06f, 0.03f);
        fog.meanFreePath.value = Plugin.NetherFog;
        fog.baseHeight.value = 20; fog.maximumHeight.value = 160;
        fog.maxFogDistance.value = 600; fog.enableVolumetricFog.value = true; fog.albedo.value = new Color(.7f, .3f, .2f);
        v.sharedProfile = profile;
        // a dim red directional light
        var sun = new GameObject("NetherGlow");
        SceneManager.MoveGameObjectToScene(sun, scene);
        sun.transform.rotation = Quaternion.Euler(70, 30, 0);
        var hd = sun.AddHDLight(HDLightTypeAndShape.Directional);
        hd.SetColor(new Color(1f, .45f, .3f)); hd.SetIntensity(Plugin.NetherLight, LightUnit.Lux);
        hd.EnableShadows(true);
    }

    private static void BuildSystems(Scene scene)
    {
        var systems = new GameObject("Systems");
        SceneManager.MoveGameObjectToScene(systems, scene);
        new GameObject("MapPropsContainer") { tag = "MapPropsContainer" }.transform.SetParent(systems.transform, false);
        var reverb = systems.AddComponent<AudioReverbPresets>();
        // Eight presets that are identical except index 2, which sets indoor lighting and disables
        // weather instead of enabling the level's weather.
        reverb.audioPresets = new AudioReverbTrigger[8];
        for (int p = 0; p < reverb.audioPresets.Length; p++)
        {
            var trigger = new GameObject("ReverbPreset" + p).AddComponent<AudioReverbTrigger>();
            trigger.transform.SetParent(systems.transform, false);
            trigger.audioChanges = Array.Empty<switchToAudio>();
            trigger.setInsideAtmosphere = true;
            trigger.insideLighting = p == 2;
            trigger.disableAllWeather = p == 2;
            trigger.enableCurrentLevelWeather = p != 2;
            reverb.audioPresets[p] = trigger;
        }
        var node = new GameObject("ItemShipLandingPosition") { tag = "ItemShipLandingNode" };
        node.transform.SetParent(systems.transform, false);
        // Centres the landing node on the PadCol cell at plateau height, on top of the flattened
        // pad.
        node.transform.position = World(PadCol.x + .5f, Plateau, PadCol.y + .5f);
        // AI outside-nodes on a grid over the land
        int nodes = 0;
        // Candidates every 9 columns from 6 to 249 give 28 per axis, so at most 784 nodes. Cells
        // at or below lava height, near the rim, or blocked by structures are skipped.
        for (int i = 6; i < N - 6; i += 9)
            for (int j = 6; j < N - 6; j += 9)
            {
                if (H[i, j] <= Lava || Edge(i, j) > .80f || Structures.Blocked(i, j)) continue;
                var n = new GameObject("OutsideNode") { tag = "OutsideAINode" };
                n.transform.SetParent(systems.transform, false);
                n.transform.position = World(i + .5f, H[i, j], j + .5f);
                nodes++;
            }
        // no spawns at the entrances
        foreach (var door in new[] { MainDoor, FireDoor })
        {
            var block = new GameObject("SpawnBlocker") { tag = "SpawnDenialPoint" };
            block.transform.SetParent(systems.transform, false);
            block.transform.position = door;
        }
        // the buried interior
        var dungeon = new GameObject("DungeonGenerator");
        // The object stays inactive while its components are added and configured, so their Awake
        // runs only once SetActive(true) is reached.
        dungeon.SetActive(false);
        dungeon.transform.SetParent(systems.transform, false);
        var levelRoot = new GameObject("LevelGenerationRoot");
        levelRoot.transform.SetParent(systems.transform, false);
        levelRoot.transform.position = new(-24.35f, -219.6f, 69.9f);
        var runtime = dungeon.AddComponent<DunGen.RuntimeDungeon>();
        runtime.GenerateOnStart = false;
        runtime.Root = levelRoot;
        var gen = runtime.Generator;
        gen.Root = levelRoot;
        gen.LengthMultiplier = 1.5f;
        gen.MaxAttemptCount = 20;
        gen.ShouldRandomizeSeed = false; gen.AllowTileRotation = false;
        gen.PlaceTileTriggers = true; gen.TriggerPlacement = DunGen.TriggerPlacementMode.ThreeDimensional; gen.TileTriggerLayer = 2;
        gen.AvoidCollisionsWithOtherDungeons = true; gen.OverlapThreshold = .01f;
        var adapter = dungeon.AddComponent<DunGen.Adapters.UnityNavMeshAdapter>();
        adapter.BakeMode = DunGen.Adapters.UnityNavMeshAdapter.RuntimeNavMeshBakeMode.FullDungeonBake;
        adapter.AddNavMeshLinksBetweenRooms = true; adapter.NavMeshLinkDistanceFromDoorway = 2.5f;
        adapter.AutoGenerateFullRebakeSurfaces = true;
        dungeon.SetActive(true);
        Plugin.Log.LogInfo($"Nether: {nodes} outside AI nodes; main entrance {MainDoor}, fire exit {FireDoor}");
    }

    private static void BakeNavMesh()
    {
        Root.tag = "OutsideLevelNavMesh";
        var surface = Root.AddComponent<NavMeshSurface>();
        surface.agentTypeID = 0;
        surface.collectObjects = CollectObjects.Children;
        surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
        // Collects colliders on layers 0, 8, 11 and 15 among Root's children. Only the ground
        // colliders and any structure colliders are enabled at this moment.
        surface.layerMask = 1 | (1 << 8) | (1 << 11) | (1 << 15);
        surface.overrideVoxelSize = true; surface.voxelSize = .3f;
        surface.BuildNavMesh();

        // Swap after baking: blocky chunk colliders for physics, smooth ground colliders off.
        foreach (var c in blockColliders)
            if (c != null) c.enabled = true;
        foreach (var c in groundColliders)
            if (c != null) c.enabled = false;

        var t = NavMesh.CalculateTriangulation();
        // An empty triangulation logs a default zero Bounds instead of indexing vertices[0].
        var b = t.vertices.Length == 0 ? new Bounds() : new Bounds(t.vertices[0], Vector3.zero);
        foreach (var v in t.vertices) b.Encapsulate(v);
        Plugin.Log.LogInfo($"Nether: NavMesh {t.indices.Length / 3} triangles over {b.min} - {b.max}");
    }

    internal static void Tick()
    {
        // Frames advance ten times per second of game time.
        float frame = Mathf.Floor(Time.time * 10);
        foreach (var m in Animated)
        {
            if (m == null) continue;
            // Prefers the unlit map when a material has one, so converted materials keep
            // animating.
            var prop = m.HasProperty("_UnlitColorMap") ? "_UnlitColorMap" : "_BaseColorMap";
            // The frame count is recovered from the scale set in Mat. For example, 1 / (1/16)
            // gives 16, and the offset steps through 0, 1/16, and so on up to 15/16.
            float cycle = Mathf.Round(1 / m.GetTextureScale(prop).y);
            var off = new Vector2(0, frame % cycle / cycle);
            m.SetTextureOffset(prop, off);
            if (m.HasProperty("_EmissiveColorMap")) m.SetTextureOffset("_EmissiveColorMap", off);
        }
    }
}
