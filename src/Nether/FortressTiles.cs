/*
 * Builds every room, hall and connector prefab of a DunGen dungeon out of voxel grids and
 * registers them in the tile sets it is given. Build creates the shared materials and the door
 * connector and blocker wall first, because Opening and the lamp and navigation helpers read those
 * statics. Each tile builder follows the same path: NewTile makes a GameObject under the temporary
 * workshop, Hollow carves the shell, later Set and Fill calls overwrite cells, Opening cuts
 * doorways, the small helpers add lights, AI nodes and spawns, and v.Build turns the grid into
 * meshes. Done then moves the finished prefab under root, and Finish destroys the workshop
 * afterwards.
 */
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MineCompany.Nether;

// Minecraft's fortress on DunGen, the base game's dungeon generator (Bunker and Mineshaft use the same).

internal static class FortressTiles
{
    /// <summary>
    /// Null until Build assigns them. GlowstoneOff is a renamed copy of Glowstone with black
    /// emissive colour; Hidden is a cutout copy of netherrack with an alpha of zero, and it is the
    /// material WalkSurface puts on navigation meshes.
    /// </summary>
    internal static Material Glowstone, GlowstoneOff, Hidden;

    /// <summary>
    /// The light colour Lamp uses when no colour is passed to it.
    /// </summary>
    internal static readonly Color GlowColour = new Color(1f, 0.74f, 0.45f);

    /// <summary>
    /// root receives the finished prefabs through Done; workshop is the temporary parent that
    /// NewTile, DoorConnector and Wall build under.
    /// </summary>
    private static Transform root, workshop;
    /// <summary>
    /// Opening adds these as the connector and blocker for every doorway, so they must be assigned
    /// before any tile builder runs.
    /// </summary>
    private static GameObject doorConnector, wall;

    /// <summary>
    /// Doorway's private socket field, read through reflection so that Opening can give every
    /// doorway FortressFlow.Socket.
    /// </summary>
    private static readonly FieldInfo socket = AccessTools.Field(typeof(Doorway), "socket");

    /// <summary>
    /// The order of steps matters: materials come before the lamps and walk surfaces that use them,
    /// and the connector and wall come before the tiles whose openings refer to them.
    /// </summary>
    internal static void Build(Transform parent, TileSet start, TileSet halls, TileSet rooms)
    {
        root = parent;
        workshop = new GameObject("NetherFortressWorkshop").transform;

        // These names go into NetherWorld.Cutout before any material is made below.
        foreach (string cutout in new[] { "warped_roots", "nether_wart_stage2", "twisting_vines", "twisting_vines_plant", "soul_fire_0", "spawner", "warped_fungus", "fire_0", "nether_sprouts" })
            NetherWorld.Cutout.Add(cutout);

        Glowstone = NetherWorld.Mat("glowstone", emissive: true);
        // Copying the material keeps the texture and settings; only the emissive colour differs,
        // so a lamp can be shown dark.
        GlowstoneOff = new Material(Glowstone) { name = "MC_glowstone_off" };
        GlowstoneOff.SetColor("_EmissiveColor", Color.black);
        // Invisible material for the walkable navigation surfaces.
        Hidden = new Material(NetherWorld.Mat("netherrack", false)) { name = "MC_hidden" };
        // A zero alpha together with the cutout setting leaves a renderer that draws nothing but
        // still carries a mesh.
        Hidden.SetColor("_BaseColor", new Color(0, 0, 0, 0));
        McAssets.Cutout(Hidden, false, 1f);

        // The connector and blocker go through Done as well, so they end up under root at the
        // origin like the tiles.
        doorConnector = Done(DoorConnector());
        wall = Done(Wall());

        // The start set holds the entrance room alone.
        start.AddTile(Done(StartRoom()), 1f, 1f);

		// Hallways take the path between irregular rooms.
        halls.AddTile(Done(Corridor(name: "Corridor", half: 3, lit: false)), 3f, 3f);
        halls.AddTile(Done(Corridor(name: "CorridorLit", half: 3, lit: true)), 2f, 2f);
        halls.AddTile(Done(Corridor(name: "LongCorridor", half: 6, lit: true)), 2f, 1.5f);
        // ways 4 opens all four sides; 3 leaves the +z side walled.
        halls.AddTile(Done(Crossing("Crossing", ways: 4)), 2f, 2f);
        halls.AddTile(Done(Crossing("Junction", ways: 3)), 3f, 3f);
        halls.AddTile(Done(Corner()), 1.5f, 1.5f);
        halls.AddTile(Done(Stairwell()), 1.5f, 1.2f);
        halls.AddTile(Done(LavaHall()), 0.6f, 0.4f);

        // The larger rooms, each with doors in their openings.
        rooms.AddTile(Done(Hall()), 1f, 1f);
        rooms.AddTile(Done(WartGarden()), 0.8f, 0.8f);
        rooms.AddTile(Done(SpawnerRoom()), 0.8f, 0.7f);
        rooms.AddTile(Done(Storeroom()), 0.4f, 1.2f);

		// The altar room has its own tile set, injected once onto the main path.
        TileSet altarRooms = ScriptableObject.CreateInstance<TileSet>();
        altarRooms.name = "NetherFortressAltar";
        altarRooms.AddTile(Done(AltarRoom()), 1f, 1f);
        // Required and main-path only, at a normalized depth of 0.5 to 0.9, so exactly one altar
        // room lands in the later half of the main path.
        FortressFlow.Flow.TileInjectionRules.Add(new TileInjectionRule
        {
            TileSet = altarRooms,
            IsRequired = true,
            CanAppearOnMainPath = true,
            CanAppearOnBranchPath = false,
            NormalizedPathDepth = new FloatRange(0.5f, 0.9f),
        });
    }

    /// <summary>
    /// Relies on Build having set workshop; the built prefabs were moved under root by Done before
    /// this.
    /// </summary>
    internal static void Finish() => Object.Destroy(workshop.gameObject);

    // A lit fire face, through HDRP's Unlit shader.
    private static readonly Dictionary<string, Material> fire = new();
	/// <summary>
	/// Caches by texture name, so every caller with the same name shares one material. Without
	/// HDRP/Unlit it falls back to an ordinary NetherWorld material and caches that instead. The y
	/// scale shows one square frame of a tall strip: a 16×256 texture gives 16/256 = 0.0625, one of
	/// 16 frames, and only such tall textures are added to NetherWorld.Animated.
	/// </summary>
	internal static Material FireGlow(string tex)
	{
        if (fire.TryGetValue(tex, out Material m)) return m;
        Shader unlit = Shader.Find("HDRP/Unlit");
        if (unlit == null) return fire[tex] = NetherWorld.Mat(tex, false);
        m = new Material(unlit) { name = "MC_" + tex + " (fire)" };
        Texture2D t = McAssets.Texture(tex, true);
        m.SetTexture("_UnlitColorMap", t);
        m.SetTextureScale("_UnlitColorMap", new Vector2(1, (float)t.width / t.height));
        float e = Plugin.NetherEmissive;
        // Plugin.NetherEmissive scales the unlit colour equally in red, green and blue,
        // brightening the fire past plain texture colour when it exceeds 1.
        m.SetColor("_UnlitColor", new Color(e, e, e, 1f));
        McAssets.Cutout(m, true, 0.5f);
        if (t.height > t.width) NetherWorld.Animated.Add(m);
        return fire[tex] = m;
    }

    // Tiles are positioned by their transform. A child at a nonzero local position would put the room off
    // its bounds, which DunGen and the networking both trust.
    internal static GameObject Done(GameObject go)
    {
        // SetParent with false keeps the local transform, and the next line then zeroes the
        // position anyway.
        go.transform.SetParent(root, false);
        go.transform.localPosition = Vector3.zero;
        return go;
    }

    /// <summary>
    /// The bounds run from the corner of the min cell to the max cell's corner plus one block, so
    /// the max cell lies inside them. Every tile may be rotated but not repeated, and the returned
    /// Voxels spans the same cell range as the bounds.
    /// </summary>
    internal static (GameObject go, Voxels v) NewTile(string name, Vector3Int min, Vector3Int max)
    {
        GameObject go = new("NetherFortress" + name);
        go.transform.SetParent(workshop, false);
        Tile tile = go.AddComponent<Tile>();
        tile.OverrideAutomaticTileBounds = true;
        Vector3 a = Voxels.Corner(min), b = Voxels.Corner(max) + Vector3.one * NetherWorld.B;
        tile.TileBoundsOverride = new Bounds((a + b) / 2, b - a);
        tile.AllowRotation = true;
        tile.RepeatMode = TileRepeatMode.Disallow;
        return (go, new Voxels(min, max));
    }

    /// <summary>
    /// Block size in world units, shortened for the geometry below.
    /// </summary>
    private static float B => NetherWorld.B;

    /// <summary>
    /// Deterministic for given coordinates, so a rebuilt tile looks the same each time; masking
    /// with int.MaxValue clears the sign bit, so a following % n gives 0..n-1.
    /// </summary>
    internal static int Hash(int x, int y, int z) => (x * 73856093 ^ y * 19349663 ^ z * 83492791) & int.MaxValue;
    /// <summary>
    /// About 7 cells in 100 come out cracked, chosen by position rather than by a random draw.
    /// </summary>
    internal static string Brick(int x, int y, int z) => Hash(x, y, z) % 100 < 7 ? "cracked_nether_bricks" : "nether_bricks";

    // An enclosure. The outer ring is bricks, everything inside it is nothing. A floor that is not of the
    // ordinary bricks (the altar) has to be explicit.
    internal static void Hollow(Voxels v, int x0, int y0, int z0, int x1, int y1, int z1, string floor = "nether_bricks")
    {
        // Cells on any of the six boundary planes become wall, all others null. Later Set and Fill
        // calls overwrite this shell, so every tile calls Hollow first.
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                {
                    // Order of choice for a shell cell: the bottom plane gets floor, the top plane
                    // plain bricks, the row just above the floor a red trim, and the rest Brick.
                    // For Hollow(-2,-1,-3,2,4,3) the floor is y=-1, the trim y=0, the ceiling y=4,
                    // and the inside x -1..1, y 0..3, z -2..2.
                    bool wall = x == x0 || x == x1 || y == y0 || y == y1 || z == z0 || z == z1;
                    v.Set(x, y, z, !wall ? null
                        : y == y0 ? floor : y == y1 ? "nether_bricks"
                        : y == y0 + 1 ? "red_nether_bricks" : Brick(x, y, z));
                }
    }

    // 3 wide by 4 tall, and its plane is the wall. ``c`` centres the opening along the wall, ``y`` is its bottom row.
    internal static Doorway Opening(GameObject go, Voxels v, Vector3Int dir, int c, int y, bool door)
    {
        // Clears a 3-wide, 4-tall hole in the boundary plane the direction faces: x of Min or Max
        // for an x direction, otherwise z. For Opening(.., forward, 0, 0, ..) on a corridor of
        // half 3, cells x -1..1, y 0..3 at z=3 become null.
        for (int i = -1; i <= 1; i++)
            for (int j = y; j < y + 4; j++)
                v.Set(dir.x != 0 ? (dir.x > 0 ? v.Max.x : v.Min.x) : c + i,
                      j,
                      dir.x != 0 ? c + i : (dir.z > 0 ? v.Max.z : v.Min.z), null);

        // Half a block beyond the boundary index on the facing axis, and c and y scaled by B on
        // the others; for the example above this is (0, 0, 3.5B).
        Vector3 position = dir.x != 0
            ? new Vector3((dir.x > 0 ? v.Max.x + .5f : v.Min.x - .5f) * B, y * B, c * B)
            : new Vector3(c * B, y * B, (dir.z > 0 ? v.Max.z + .5f : v.Min.z - .5f) * B);

        GameObject d = new("Doorway");
        d.transform.SetParent(go.transform, false);
        d.transform.localPosition = position;
        // Forward points out of the tile along dir.
        d.transform.localRotation = Quaternion.LookRotation(dir);

        Doorway doorway = d.AddComponent<Doorway>();
        socket.SetValue(doorway, FortressFlow.Socket);
        // Only a door opening gets the connector, with a door priority of 1; a plain opening stays
        // a bare archway.
        if (door)
        {
            doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(doorConnector, 1f));
            doorway.DoorPrefabPriority = 1;
        }
        // Every opening, door or not, gets the brick wall as its blocker.
        doorway.BlockerPrefabWeights.Add(new GameObjectWeight(wall, 1f));
        return doorway;
    }

    // ---- geometry -------------------------------------------------------------------------------------

    internal static void Box(VoxelMesh m, Vector3 lo, Vector3 hi, string tex, bool glow = false)
    {
        // One Face per side, facing -z, +z, -x, +x, +y and -y in that order, so a box of any size
        // is tiled in B squares.
        Vector3 size = hi - lo;
        Face(m, lo, Vector3.right * size.x, Vector3.up * size.y, Vector3.back, tex, glow);
        Face(m, new Vector3(hi.x, lo.y, hi.z), Vector3.left * size.x, Vector3.up * size.y, Vector3.forward, tex, glow);
        Face(m, new Vector3(lo.x, lo.y, hi.z), Vector3.back * size.z, Vector3.up * size.y, Vector3.left, tex, glow);
        Face(m, new Vector3(hi.x, lo.y, lo.z), Vector3.forward * size.z, Vector3.up * size.y, Vector3.right, tex, glow);
        Face(m, new Vector3(lo.x, hi.y, lo.z), Vector3.right * size.x, Vector3.forward * size.z, Vector3.up, tex, glow);
        Face(m, new Vector3(lo.x, lo.y, hi.z), Vector3.right * size.x, Vector3.back * size.z, Vector3.down, tex, glow);
    }

    // ``B`` squares along what it is given, never a stretched one.
    internal static void Face(VoxelMesh m, Vector3 o, Vector3 u, Vector3 v, Vector3 n, string tex, bool glow)
    {
        // Zero-length edges produce no quads. The 1e-4 margins stop float rounding from adding a
        // sliver of a tile at the far edge.
        float w = u.magnitude, h = v.magnitude;
        if (w < 1e-4f || h < 1e-4f) return;
        u /= w;
        v /= h;
        for (float a = 0; a < w - 1e-4f; a += B)
            for (float d = 0; d < h - 1e-4f; d += B)
            {
                // The last row and column are clipped to what is left, and the UV range shrinks
                // with them, so the texture is cropped rather than squeezed: a width of 2.5B gives
                // quads of B, B and 0.5B, the last using U 0..0.5.
                float eu = Mathf.Min(B, w - a), ev = Mathf.Min(B, h - d);
                Vector3 p = o + u * a + v * d;
                m.Quad(p, p + v * ev, p + u * eu + v * ev, p + u * eu, n, tex, glow, Vector2.zero, new Vector2(eu / B, ev / B));
            }
    }

    // ---- lamps and loot --------------------------------------------------------------------------------

    // The block with its own HDRP light, shadows off.
    // ``size`` shrinks the cube, because a 1-block lamp against a wall otherwise swallows it.
    internal static GameObject Lamp(Transform parent, Vector3 block, Vector3 light, float lumens, float range,
        float size = 0f, Color? colour = null)
    {
        // The lamp object sits at block; the cube and the light are its children.
        GameObject lamp = new("GlowstoneLamp");
        lamp.transform.SetParent(parent, false);
        lamp.transform.localPosition = block;

        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The primitive's collider is removed, so the cube has no collision.
        Object.DestroyImmediate(box.GetComponent<BoxCollider>());
        box.name = "Glowstone";
        box.transform.SetParent(lamp.transform, false);
        // size 0 means a full block of B.
        box.transform.localScale = Vector3.one * (size > 0 ? size : B);
        MeshRenderer r = box.GetComponent<MeshRenderer>();
        r.sharedMaterial = Glowstone;
        r.shadowCastingMode = ShadowCastingMode.Off;

        FortressLamp fl = lamp.AddComponent<FortressLamp>();
        fl.Block = r;
        // The light is placed at light minus block because it is a child of the lamp, so both
        // arguments are given in the parent's space.
        fl.Light = Light(lamp.transform, light - block, colour ?? GlowColour, lumens, range);
        return lamp;
    }

    /// <summary>
    /// An HDRP point light in lumens with shadows and volumetrics off; returns the Light component
    /// that AddHDLight puts on the new object.
    /// </summary>
    internal static Light Light(Transform parent, Vector3 at, Color c, float lumens, float range)
    {
        GameObject go = new("Light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        HDAdditionalLightData data = go.AddHDLight(HDLightTypeAndShape.Point);
        data.SetColor(c);
        data.SetIntensity(lumens, LightUnit.Lumen);
        data.SetRange(range);
        data.EnableShadows(false);
        data.affectsVolumetric = false;
        return go.GetComponent<Light>();
    }

    // A lamp set into the ceiling at cell (x,y,z), shining down.
    internal static void CeilingLamp(GameObject go, Voxels v, int x, int y, int z, float lumens = 700, float range = 11f)
    {
        // The ceiling cell is emptied to hold the cube, which sits half a block above the cell's
        // y, while the light goes 0.7 of a block below it, out in the room. For a ceiling at y=4
        // the cube is at 4.5 and the light at 3.3.
        v.Set(x, y, z, null);
        Lamp(go.transform, Voxels.At(x, y + .5f, z), Voxels.At(x, y - .7f, z), lumens, range);
    }

    /// <summary>
    /// The node carries no component; the "AINode" tag is all that marks it.
    /// </summary>
    internal static void Node(Transform t, Vector3 p)
    {
        GameObject n = new("AINode") { tag = "AINode" };
        n.transform.SetParent(t, false);
        n.transform.localPosition = p;
    }

    // A scrap spawn from the fortress's own item lists.
    internal static void Scrap(Transform t, Vector3 p, float range, bool small = false)
    {
        GameObject s = new("ScrapSpawn");
        s.transform.SetParent(t, false);
        // Raised 0.3 above the given point.
        s.transform.localPosition = p + Vector3.up * .3f;
        RandomScrapSpawn r = s.AddComponent<RandomScrapSpawn>();
        // small chooses FortressFlow.Small, otherwise FortressFlow.General.
        r.spawnableItems = small ? FortressFlow.Small : FortressFlow.General;
        r.itemSpawnRange = range;
    }

    // A map hazard spawn point.
    internal static void Hazard(Transform t, Vector3 p, float range)
    {
        GameObject s = new("MapHazardSpawn");
        s.transform.SetParent(t, false);
        s.transform.localPosition = p;
        RandomMapObject r = s.AddComponent<RandomMapObject>();
        // A copy of FortressFlow.Hazards, so each spawn point has a list of its own.
        r.spawnablePrefabs = new List<GameObject>(FortressFlow.Hazards);
        r.spawnRange = range;
    }

    // A spawn point, optionally in a DunGen global prop group, with an optional synced prefab.
    private static GameObject Spawner(Transform t, string name, int prop, GameObject prefab,
        Vector3 p, Quaternion rot, float main = 1f, float branch = 1f)
    {
        // A negative prop adds no GlobalProp, and a null prefab adds no SpawnSyncedObject, leaving
        // a bare marker.
        GameObject s = new(name);
        s.transform.SetParent(t, false);
        s.transform.localPosition = p;
        s.transform.localRotation = rot;
        if (prop >= 0)
        {
            GlobalProp gp = s.AddComponent<GlobalProp>();
            gp.PropGroupID = prop;
            gp.MainPathWeight = main;
            gp.BranchPathWeight = branch;
        }
        if (prefab != null) s.AddComponent<SpawnSyncedObject>().spawnPrefab = prefab;
        return s;
    }

    // A wall-mounted vent.
    internal static void VentAt(Transform t, Vector3 floorAtWall, Vector3 inward)
    {
        // The yaw follows the inward direction with a quarter turn added, and the vent stands 0.26
        // out from the wall face.
        Quaternion r = Quaternion.Euler(90f, Quaternion.LookRotation(inward).eulerAngles.y + 90f, 0f);
        Spawner(t, "Vent", 5, FortressFlow.Vent, floorAtWall + inward * .26f, r);
    }

    internal static void BreakerAt(Transform t, Vector3 floorAtWall, Vector3 inward)
    {
        // 1.83 above the floor and 0.26 out from the wall, turned to the inward yaw.
        Spawner(t, "BreakerBoxSpawn", 25, FortressFlow.Breaker,
            floorAtWall + Vector3.up * 1.83f + inward * .26f,
            Quaternion.Euler(270f, Quaternion.LookRotation(inward).eulerAngles.y, 0f));
    }

    // The face of a wall cell, which is where a panel or a lever is fastened.
    internal static Vector3 WallFace(int x, int y, int z, Vector3Int inward) => Voxels.At(x, y, z) + (Vector3)inward * (B / 2);

    // ---- tiles -----------------------------------------------------------------------------------------

    // The connector: a brick frame around the opening, with the door spawned in it.
    private static GameObject DoorConnector()
    {
        GameObject go = new("NetherFortressDoor");
        go.transform.SetParent(workshop, false);

        // half and height are in blocks, but reveal, upper and depth are absolute values, so the
        // gap is 1.9 wide and 3.3 tall whatever B is.
        float half = 1.5f * B, height = 4 * B, reveal = .95f, upper = 3.3f, depth = .3f;

        VoxelMesh m = new();
        // Left jamb, right jamb, and the lintel above the gap.
        Box(m, new Vector3(-half, 0, -depth), new Vector3(-reveal, height, depth), "nether_bricks");
        Box(m, new Vector3(reveal, 0, -depth), new Vector3(half, height, depth), "nether_bricks");
        Box(m, new Vector3(-reveal, upper, -depth), new Vector3(reveal, height, depth), "nether_bricks");

        GameObject panel = new("Panel") { layer = 8, tag = "Concrete" };
        panel.transform.SetParent(go.transform, false);
        m.Apply(panel, true);

        // Placed at the origin with no prop group, so every connector spawns its door.
        Spawner(go.transform, "DoorSpawn", -1, FortressFlow.DoorSpawn, Vector3.zero, Quaternion.identity);
        return go;
    }

    // The blocker for an unused opening: a brick wall, which may hold a fire exit.
    private static GameObject Wall()
    {
        GameObject go = new("NetherFortressWall");
        go.transform.SetParent(workshop, false);

        VoxelMesh m = new();
        // A 3×4 grid of single faces at z=-B facing back; the bottom row is red like the trim row
        // Hollow gives every room, and the others use Brick with z held at 7.
        for (int x = -1; x <= 1; x++)
            for (int y = 0; y < 4; y++)
                m.Side(new Vector3((x - .5f) * B, y * B, -B), Vector3.back, y == 0 ? "red_nether_bricks" : Brick(x, y, 7), false);

        GameObject bricks = new("Bricks") { layer = 8, tag = "Concrete" };
        bricks.transform.SetParent(go.transform, false);
        m.Apply(bricks, false);
        // The collider spans 3B by 4B and the block from z=-B to 0, matching the faces drawn.
        BoxCollider box = bricks.AddComponent<BoxCollider>();
        box.center = new Vector3(0, 2 * B, -.5f * B);
        box.size = new Vector3(3 * B, 4 * B, B);

        // Prop group 1231 with a main-path weight of 0.05 against 1 on branch paths. The door,
        // entrance trigger and small lamp below are all children of this object, so they come and
        // go with it.
        GameObject exit = Spawner(go.transform, "FireExit", 1231, null, Vector3.zero, Quaternion.identity, .05f, 1f);

        McDoor.Build(exit.transform, new Vector3(0, 0, -B - .12f), Quaternion.LookRotation(Vector3.back), B, 2 * B);
        Spawner(exit.transform, "SpawnEntranceBTrigger", -1, FortressFlow.EntranceB, new Vector3(0, 1.63f, -B - .2f), Quaternion.Euler(0f, 90f, 0f));
        Lamp(exit.transform, new Vector3(0, 2.4f * B, -B - .2f * B), new Vector3(0, 2.2f * B, -B - 1f), 350, 7f, size: .4f * B);
        return go;
    }

    // The entrance room with the portal. Quiet: no scrap, no hazard.
    private static GameObject StartRoom()
    {
        // 11 by 8 by 11 cells, with the floor at y=-1.
        var (go, v) = NewTile("Entrance", new Vector3Int(-5, -1, -5), new Vector3Int(5, 6, 5));
        Hollow(v, -5, -1, -5, 5, 6, 5);

        // An obsidian frame on the wall with the portal inside it.
        for (int z = -2; z <= 2; z++)
            for (int y = 0; y <= 4; y++)
            {
                // Border cells of the 5×5 square z -2..2, y 0..4 on the x=-5 wall are obsidian and
                // the inner 3×3 is portal. The border is doubled at x=-4 everywhere except the
                // bottom row, which would stand on the walkable floor.
                bool frame = z == -2 || z == 2 || y == 0 || y == 4;
                v.Set(-5, y, z, frame ? "obsidian" : "nether_portal");
                if (frame && y > 0) v.Set(-4, y, z, "obsidian");
            }

        Transform t = go.transform;
        // The trigger sits just inside the portal wall, 0.3 in from x = -4.5B.
        Spawner(t, "SpawnEntranceTrigger", -1, FortressFlow.EntranceA,
            new Vector3((-4.5f * B) + .3f, 1.63f, 0), Quaternion.identity);
        // A purple light near the portal.
        Light(t, Voxels.At(-3, 2, 0), new Color(.6f, .25f, 1f), 500, 9f);

        // Three ways out, none with a door: +x centred, and ±z offset to c=1.
        Opening(go, v, Vector3Int.right, 0, 0, false);
        Opening(go, v, Vector3Int.forward, 1, 0, false);
        Opening(go, v, Vector3Int.back, 1, 0, false);
        CeilingLamp(go, v, 2, 6, -2);
        CeilingLamp(go, v, 2, 6, 2);

        foreach ((int x, int z) in new[] { (0, 0), (3, 3), (3, -3), (-2, 0), (-2, 3) }) Node(t, Voxels.At(x, 0, z));
        // WallFace gives the inner face of wall cell (-3, 0, 5), facing -z into the room.
        BreakerAt(t, WallFace(-3, 0, 5, Vector3Int.back), Vector3.back);

        v.Build(t);
        return go;
    }

    // A straight corridor, open at both ends.
    private static GameObject Corridor(string name, int half, bool lit)
    {
        // 5 wide, 6 tall and 2·half+1 long in cells.
        var (go, v) = NewTile(name, new Vector3Int(-2, -1, -half), new Vector3Int(2, 4, half));
        Hollow(v, -2, -1, -half, 2, 4, half);

        // Chiselled pillars at the ends, and in the middle of a long one.
        int[] pillars = half >= 5 ? new[] { -half, 0, half } : new[] { -half, half };
        foreach (int z in pillars)
            for (int y = 0; y <= 3; y++) { v.Set(-2, y, z, "chiseled_nether_bricks"); v.Set(2, y, z, "chiseled_nether_bricks"); }

        // Open at both ends of the z axis.
        Opening(go, v, Vector3Int.back, 0, 0, false);
        Opening(go, v, Vector3Int.forward, 0, 0, false);
        Transform t = go.transform;

        if (lit) CeilingLamp(go, v, 0, 4, 0, 600, 10f);
        // Nodes every 4 blocks from one inside the end: half 3 gives z=-2 and 2; half 6 gives -5,
        // -1 and 3.
        for (int z = -half + 1; z <= half - 1; z += 4) Node(t, Voxels.At(0, 0, z));

        // Only corridors of half 5 or more get full-size scrap, a hazard, a vent and a breaker;
        // shorter ones get a single small scrap spawn.
        if (half >= 5) { Scrap(t, Voxels.At(0, 0, 3), 1.5f); Hazard(t, Voxels.At(0, 0, -2), 2f); VentAt(t, WallFace(-2, 0, -4, Vector3Int.right), Vector3.right); BreakerAt(t, WallFace(2, 0, 4, Vector3Int.left), Vector3.left); }
        else Scrap(t, Voxels.At(0, 0, 0), 1f, small: true);

        v.Build(t);
        return go;
    }

    // A crossing of four ways, or a junction of three.
    private static GameObject Crossing(string name, int ways)
    {
        // 7 by 8 by 7 cells, with the floor at y=-1 and the ceiling at y=6.
        var (go, v) = NewTile(name, new Vector3Int(-3, -1, -3), new Vector3Int(3, 6, 3));
        // Each pillar at x,z = ±2 lies outside the opening span -1..1 on every side.
        Hollow(v, -3, -1, -3, 3, 6, 3);

        // Four pillars, at the corners, clear of the openings.
        foreach ((int x, int z) in new[] { (-2, -2), (-2, 2), (2, -2), (2, 2) })
            for (int y = 0; y <= 5; y++) v.Set(x, y, z, y == 5 ? "nether_bricks" : "chiseled_nether_bricks");

        Opening(go, v, Vector3Int.back, 0, 0, false);
        Opening(go, v, Vector3Int.right, 0, 0, false);
        Opening(go, v, Vector3Int.left, 0, 0, false);
        // Without the forward opening the +z wall stays solid, which is where the three-way
        // version mounts its vent.
        if (ways == 4) Opening(go, v, Vector3Int.forward, 0, 0, false);

        Transform t = go.transform;
        CeilingLamp(go, v, 0, 6, 0, 800, 12f);
        Node(t, Voxels.At(0, 0, 0));
        Hazard(t, Voxels.At(0, 0, 0), 1.5f);

        if (ways == 3) { VentAt(t, WallFace(0, 0, 3, Vector3Int.back), Vector3.back); Scrap(t, Voxels.At(0, 0, 2), 1f, small: true); }

        v.Build(t);
        return go;
    }

    // A corner.
    private static GameObject Corner()
    {
        // The smallest hall, 5 by 6 by 5 cells.
        var (go, v) = NewTile("Corner", new Vector3Int(-2, -1, -2), new Vector3Int(2, 4, 2));
        Hollow(v, -2, -1, -2, 2, 4, 2);

        // Back and right, so the path turns a quarter.
        Opening(go, v, Vector3Int.back, 0, 0, false);
        Opening(go, v, Vector3Int.right, 0, 0, false);

        Transform t = go.transform;
        Node(t, Voxels.At(0, 0, 0));
        v.Build(t);
        return go;
    }

    // A stairwell up to an opening four blocks above the entrance.
    private static GameObject Stairwell()
    {
        // The tile is 11 blocks tall so the upper opening, four rows up, still fits under the
        // ceiling at y=9.
        var (go, v) = NewTile("Stairwell", new Vector3Int(-2, -1, -5), new Vector3Int(2, 9, 5));
        Hollow(v, -2, -1, -5, 2, 9, 5);

        // Steps of bricks under the walkable row.
        for (int z = -2; z <= 1; z++)
            for (int y = 0; y < z + 2; y++) v.Fill(-1, y, z, 1, y, z, "nether_bricks");
        // The step loop fills rows below z+2: nothing at z=-2, y 0 at z=-1, up to y 2 at z=1. This
        // platform then raises z 2..4 to y 3, so the floor there is at 4, the row of the upper
        // opening.
        v.Fill(-1, 0, 2, 1, 3, 4, "nether_bricks"); // the platform above the top step

        VoxelMesh m = new();
        for (int i = 0; i < 8; i++)
        {
            // Eight half-block boxes, each 0.5B deep and rising 0.5B, from z=-2.5B to 1.5B, give
            // visible half steps over the full-block fill.
            float z = (-2.5f + i * .5f) * B, y0 = i * .5f * B, y1 = (i + 1) * .5f * B;
            Box(m, new Vector3(-1.5f * B, y0, z), new Vector3(1.5f * B, y1, z + .5f * B), "nether_bricks");
        }
        GameObject steps = new("Steps") { layer = 8 };
        steps.transform.SetParent(go.transform, false);
        m.Apply(steps, true);
        // Layer 8, with no tag, unlike the door and wall meshes.
        steps.AddComponent<StepBlocks>();

        // The walkable ramp over the steps.
        Walk(go.transform, "Ramp", new[] { (-3.5f, 0f), (-2.75f, 0f), (1.25f, 4f), (1.75f, 4f) }, 1.5f);

        // The ramp above climbs from y 0 at z -3.5 to y 4 at z 1.25 and stays level to 1.75, so
        // the lower opening is at row 0 and the upper one at row 4.
        Opening(go, v, Vector3Int.back, 0, 0, false);
        Opening(go, v, Vector3Int.forward, 0, 4, false);

        Transform t = go.transform;
        // A lamp set into the side wall lights the landing.
        v.Set(-2, 6, 0, null);
        // The cell was cleared in the side wall; the light sits one block in from it.
        Lamp(t, Voxels.At(-2, 6.5f, 0), Voxels.At(-1, 6, 0), 700, 12f);
        Node(t, Voxels.At(0, 0, -4));
        // One node at the bottom and one on the landing.
        Node(t, Voxels.At(0, 4, 3));

        v.Build(t);
        return go;
    }

    // A walkable navigation strip along a (z, y) profile, ``halfWidth`` blocks either side of the middle.
    internal static void Walk(Transform parent, string name, (float z, float y)[] profile, float halfWidth)
    {
        List<Vector3> verts = new();
        List<int> tris = new();
        // Each profile point adds a left and right vertex, and each pair after the first closes a
        // quad with the pair before: four points give 8 vertices, 3 quads and 18 indices. Fewer
        // than two points give no triangles.
        for (int i = 0; i < profile.Length; i++)
        {
            verts.Add(new Vector3(-halfWidth * B, profile[i].y * B, profile[i].z * B));
            verts.Add(new Vector3(halfWidth * B, profile[i].y * B, profile[i].z * B));
            if (i == 0) continue;
            int a = (i - 1) * 2;
            tris.AddRange(new[] { a, a + 2, a + 3, a, a + 3, a + 1 });
        }
        Mesh mesh = new() { name = name };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        WalkSurface(parent, name, mesh);
    }

    internal static void WalkSurface(Transform parent, string name, Mesh mesh)
    {
        // No collider is added; the object has only a mesh and the Hidden material.
        GameObject nav = new(name + "Nav") { layer = 15 }; // AI Navigation
        nav.transform.SetParent(parent, false);
        nav.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = nav.AddComponent<MeshRenderer>();
        r.sharedMaterial = Hidden;
        r.shadowCastingMode = ShadowCastingMode.Off;
    }

    // A bridge over a lava sea.
    private static GameObject LavaHall()
    {
        // 15 by 14 by 21 cells, deep enough for the lava below the walkway.
        var (go, v) = NewTile("LavaHall", min: new Vector3Int(-7, -6, -10), max: new Vector3Int(7, 7, 10));
        Hollow(v, -7, -6, -10, 7, 7, 10, floor: "netherrack");

        // The sea, and the walkway over it.
        v.Fill(-6, -5, -9, 6, -5, 9, "lava_still");
        // Lava covers the inside, x -6..6 and z -9..9, at y=-5 above the netherrack floor. The
        // bridge is three blocks wide at y=-1 and runs to both openings at z=±10.
        v.Fill(-1, -1, -9, 1, -1, 9, "nether_bricks");
        v.Fill(-2, -1, -9, -2, 0, 9);
        v.Fill(2, -1, -9, 2, 0, 9);

        // Pillars under the bridge, and chiselled columns on the side walls.
        foreach (int z in new[] { -6, 0, 6 })
        {
            // Each pillar rises from the lava to y=-2, ending just below the bridge deck.
            v.Fill(-2, -5, z, 2, -2, z, "nether_bricks");
            for (int y = -5; y <= 6; y++) { v.Set(-6, y, z, "chiseled_nether_bricks"); v.Set(6, y, z, "chiseled_nether_bricks"); }
        }

        Opening(go, v, Vector3Int.back, 0, 0, false);
        Opening(go, v, Vector3Int.forward, 0, 0, false);

        Transform t = go.transform;
        // The glow of the lava.
        foreach ((int x, int z) in new[] { (-4, -3), (4, 3), (-4, 7), (4, -7) })
            Light(t, Voxels.At(x, -2.5f, z), new Color(1f, .45f, .15f), 2600f, 17f);
        CeilingLamp(go, v, 0, 7, 0, 600, 10f);

        // The damage trigger over the lava.
        GameObject sea = new("Lava") { layer = 13 };
        sea.transform.SetParent(t, false);
        BoxCollider damage = sea.AddComponent<BoxCollider>();
        damage.isTrigger = true;
        // 13 by 19 blocks matches the lava area x -6..6 and z -9..9; the box is one block tall
        // around y=-4.6.
        damage.center = Voxels.At(0, -4.6f, 0);
        damage.size = new Vector3(13 * B, 1 * B, 19 * B);
        sea.AddComponent<FortressLava>();

        // Marks the lava as off limits to navigation.
        NavMeshModifierVolume off = sea.AddComponent<NavMeshModifierVolume>();
        // Two blocks tall over the same area, so the lava and the air just above it are taken out
        // of navigation.
        off.center = Voxels.At(0, -4.5f, 0);
        off.size = new Vector3(13 * B, 2 * B, 19 * B);
        off.area = 1; // Not Walkable

        // Nodes along the bridge only.
        foreach (int z in new[] { -8, -3, 3, 8 }) Node(t, Voxels.At(0, 0, z));

        Scrap(t, Voxels.At(0, 0, 5), 1f);
        Scrap(t, Voxels.At(0, 0, -5), 1f);
        Hazard(t, Voxels.At(0, 0, 0), 2f);

        v.Build(t);
        return go;
    }

    // A square room with an opening on every face.
    private static GameObject Hall()
    {
        // 13 by 8 by 13 cells, with a door in each of the four openings.
        var (go, v) = NewTile("Hall", new Vector3Int(-6, -1, -6), new Vector3Int(6, 6, 6));
        Hollow(v, -6, -1, -6, 6, 6, 6);

        // Four pillars.
        foreach ((int x, int z) in new[] { (-3, -3), (-3, 3), (3, -3), (3, 3) })
            for (int y = 0; y <= 5; y++) v.Set(x, y, z, y == 0 || y == 5 ? "chiseled_nether_bricks" : "nether_bricks");

        Opening(go, v, Vector3Int.back, 0, 0, true);
        Opening(go, v, Vector3Int.forward, 0, 0, true);
        Opening(go, v, Vector3Int.right, 0, 0, true);
        Opening(go, v, Vector3Int.left, 0, 0, true);

        Transform t = go.transform;
        // Two lamps, offset to either side of the middle.
        CeilingLamp(go, v, -3, 6, 0, 800, 12f);
        CeilingLamp(go, v, 3, 6, 0, 800, 12f);
        foreach ((int x, int z) in new[] { (0, 0), (-4, -4), (4, 4), (-4, 4), (4, -4) }) Node(t, Voxels.At(x, 0, z));
        Scrap(t, Voxels.At(-4, 0, -4), 1.5f);
        Scrap(t, Voxels.At(4, 0, 4), 1.5f);
        Scrap(t, Voxels.At(0, 0, 0), 2f);
        Hazard(t, Voxels.At(0, 0, 0), 3f);
        BreakerAt(t, WallFace(-6, 0, -3, Vector3Int.right), Vector3.right);
        VentAt(t, WallFace(4, 0, 6, Vector3Int.back), Vector3.back);

        v.Build(t);
        return go;
    }

    // The altar room: the apparatus on a plinth in the middle, two doors.
    private static GameObject AltarRoom()
    {
        var (go, v) = NewTile("Altar", new Vector3Int(-6, -1, -6), new Vector3Int(6, 8, 6));

        // The blackstone floor is passed to Hollow, as its comment requires.
        Hollow(v, -6, -1, -6, 6, 8, 6, floor: "polished_blackstone_bricks");
        v.Fill(-1, 0, -1, 1, 0, 1, "polished_blackstone_bricks");
        // The centre cell of the 3×3 plinth is gilded, under the apparatus.
        v.Set(0, 0, 0, "gilded_blackstone");

        // Four pillars, each with a gap for its lamp.
        foreach ((int x, int z) in new[] { (-3, -3), (-3, 3), (3, -3), (3, 3) })
        {
            for (int y = 0; y <= 7; y++) v.Set(x, y, z, "polished_blackstone_bricks");
            // The gap at y=3 holds the lamp placed below.
            v.Set(x, 3, z, null);
        }

        Opening(go, v, Vector3Int.back, 0, 0, true);
        Opening(go, v, Vector3Int.forward, 0, 0, true);

        Transform t = go.transform;

        foreach ((int x, int z) in new[] { (-3, -3), (-3, 3), (3, -3), (3, 3) })
            Lamp(t, Voxels.At(x, 3.5f, z), Voxels.At(x * .6f, 3.5f, z * .6f), 450, 9f);

        // Prop group 0, raised one block plus 0.45 to stand on the plinth.
        Spawner(t, "LungSpawn", 0, FortressFlow.Apparatus, new Vector3(0, B + .45f, 0),
            Quaternion.Euler(0f, 90f, 270f));

        foreach ((int x, int z) in new[] { (0, -4), (0, 4), (-4, 0), (4, 0) }) Node(t, Voxels.At(x, 0, z));
        Scrap(t, Voxels.At(-4, 0, -4), 1f);
        Hazard(t, Voxels.At(0, 0, 3), 2f);
        VentAt(t, WallFace(-6, 0, 4, Vector3Int.right), Vector3.right);
        v.Build(t);
        return go;
    }

    // The farm: nether wart growing on soul sand, open at both ends.
    private static GameObject WartGarden()
    {
        // 11 by 7 by 15 cells, with doors at both z ends.
        var (go, v) = NewTile("WartGarden", new Vector3Int(-5, -1, -7), new Vector3Int(5, 5, 7));
        Hollow(v, -5, -1, -7, 5, 5, 7);

        // Soul-sand beds three wide at x=-4..-2 and x=2..4, running z=-5..5.
        foreach (int x0 in new[] { -4, 2 })
            for (int x = x0; x <= x0 + 2; x++)
                for (int z = -5; z <= 5; z++)
                {
                    // Soul sand replaces the floor row at y=-1: 2 beds × 3 × 11 = 66 cells.
                    v.Set(x, -1, z, "soul_sand");
                    // A wart plant stands on each cell whose hash is not a multiple of 5, about
                    // four in five, at the same spots on every build.
                    if (Hash(x, 0, z) % 5 != 0) v.Plants.Add(new(new Vector3Int(x, 0, z), "nether_wart_stage2"));
                }

        Opening(go, v, Vector3Int.back, 0, 0, true);
        Opening(go, v, Vector3Int.forward, 0, 0, true);

        Transform t = go.transform;
        CeilingLamp(go, v, 0, 5, -3, 600, 10f);
        CeilingLamp(go, v, 0, 5, 3, 600, 10f);
        foreach (int z in new[] { -5, 0, 5 }) Node(t, Voxels.At(0, 0, z));
        Scrap(t, Voxels.At(-3, 0, 0), 2f);
        Scrap(t, Voxels.At(3, 0, 0), 2f);
        VentAt(t, WallFace(3, 0, -7, Vector3Int.forward), Vector3.forward);

        v.Build(t);
        return go;
    }

    // The spawner room: a burning spawner cage on a plinth.
    private static GameObject SpawnerRoom()
    {
        // 13 by 9 by 13 cells, with doors on three sides and -z... rather +z left walled where the
        // breaker hangs.
        var (go, v) = NewTile("Spawner", new Vector3Int(-6, -1, -6), new Vector3Int(6, 7, 6));
        Hollow(v, -6, -1, -6, 6, 7, 6);

        // A plinth for the cage to stand on.
        v.Fill(-1, 0, -1, 1, 0, 1, "nether_bricks");
        Transform t = go.transform;

        VoxelMesh m = new();
        // A one-block box at cell (0,1,0), on top of the plinth at y=0.
        Box(m, Voxels.Corner(new Vector3Int(0, 1, 0)), Voxels.Corner(new Vector3Int(0, 1, 0)) + Vector3.one * B, "spawner");
        GameObject cage = new("SpawnerCage");
        cage.transform.SetParent(t, false);
        m.Apply(cage, false);
        v.Plants.Add(new(new Vector3Int(0, 1, 0), "fire_0"));
        // The fire plant and low flames share the cage's cell.
        v.LowFlames.Add(new(0, 1, 0));

        // A warm light two blocks above the cage.
        Light(t, Voxels.At(0, 3, 0), new Color(1f, .55f, .2f), 500, 10f);

        Opening(go, v, Vector3Int.back, 0, 0, true);
        Opening(go, v, Vector3Int.right, 0, 0, true);
        Opening(go, v, Vector3Int.left, 0, 0, true);
        CeilingLamp(go, v, 0, 7, 4, 600, 10f);

        foreach ((int x, int z) in new[] { (-4, -4), (4, -4), (-4, 4), (4, 4), (0, -4) }) Node(t, Voxels.At(x, 0, z));
        Scrap(t, Voxels.At(-4, 0, 4), 1.5f);
        Scrap(t, Voxels.At(4, 0, 4), 1.5f);
        Hazard(t, Voxels.At(0, 0, -3), 2.5f);
        BreakerAt(t, WallFace(2, 0, 6, Vector3Int.back), Vector3.back);
        v.Build(t);
        return go;
    }

    // Cramped: gilded blackstone crates to hide behind, with a single opening.
    private static GameObject Storeroom()
    {
        // 9 by 7 by 9 cells with one doored opening, so it is always a dead end.
        var (go, v) = NewTile("Storeroom", min: new Vector3Int(-4, -1, -4), max: new Vector3Int(4, 5, 4));
        Hollow(v, -4, -1, -4, 4, 5, 4);
        foreach ((int x, int z) in new[] { (-3, 3), (3, 3), (-3, -3) })
        {
            v.Set(x, 0, z, "gilded_blackstone");
            // A second crate on top wherever the hash is even, fixed per position.
            if (Hash(x, 1, z) % 2 == 0) v.Set(x, 1, z, "gilded_blackstone");
        }
        v.Set(-2, 0, 3, "blackstone");

        Opening(go, v, Vector3Int.back, 0, 0, true);

        Transform t = go.transform;
        CeilingLamp(go, v, 0, 5, 1, 450, 9f);
        Node(t, Voxels.At(0, 0, 0));
        // The scrap spawns sit between the crates, so items can lie behind them.
        Scrap(t, Voxels.At(1, 0, 2f), 1.5f);
        Scrap(t, Voxels.At(-1, 0, -1), 1.5f);
        BreakerAt(t, WallFace(4, 0, 0, Vector3Int.left), Vector3.left);
        VentAt(t, WallFace(-4, 0, 0, Vector3Int.right), Vector3.right);

        v.Build(t);
        return go;
    }
}
