// The game stand-in's own stock content (not a game class): the least of the game's data that the plug-in reads,
// as blank placeholders — the grabbable items "Shovel" and "Toy cube", the vanilla moons (Experimentation's scene is
// "Level1Experimentation"), the Facility flow "Level1Flow" with the pieces its tiles spawn (SteelDoorMapModel,
// EntranceTeleportA/B, LungApparatus, BreakerBox, VentEntrance, map hazards, scrap groups; each tile with a floor,
// walls on its two sides with no doorway and the wall and floor materials the Nether re-skins; a blocked doorway
// walled across), and the moon dressing (flat terrain, outside AI nodes and the two outside doors) that a vanilla
// moon scene holds.
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameStock
{
    private static bool built;

    // A stock moon's scene is dressed while it is being built, so it is whole when sceneLoaded is raised.
    static GameStock() => SceneManager.sceneBuilding += scene => { if (IsStockScene(scene.name)) DressMoon(scene); };
    private static AllItemsList allItems;
    private static SelectableLevel[] levels;
    private static UnlockablesList unlockables;
    private static IndexedDungeonFlow[] flowTypes;
    private static readonly List<GameObject> networkPrefabs = new();
    private static int seedCounter = 1;

    public static AllItemsList AllItems { get { Build(); return allItems; } }
    public static SelectableLevel[] Levels { get { Build(); return levels; } }
    public static UnlockablesList Unlockables { get { Build(); return unlockables; } }
    public static IndexedDungeonFlow[] FlowTypes { get { Build(); return flowTypes; } }
    public static IReadOnlyList<GameObject> NetworkPrefabs { get { Build(); return networkPrefabs; } }

    /// The vanilla moons: planet name and scene name.
    private static readonly (string planet, string scene)[] Moons =
    {
        ("41 Experimentation", "Level1Experimentation"), ("220 Assurance", "Level2Assurance"), ("56 Vow", "Level3Vow"),
        ("21 Offense", "Level7Offense"), ("61 March", "Level4March"), ("85 Rend", "Level5Rend"), ("7 Dine", "Level6Dine"),
        ("8 Titan", "Level8Titan"), ("5 Embrion", "Level11Embrion"),
    };

    public static bool IsStockScene(string sceneName) => Moons.Any(m => m.scene == sceneName);

    /// Seeds for the landings (changes each round, as the game's do).
    public static int NextSeed() => 1000 + 7919 * seedCounter++ % 99991;

    /// Finds or makes the single component T on its own GameObject.
    public static T Ensure<T>(string name) where T : Component
    {
        var found = Object.FindObjectOfType<T>();
        return found != null ? found : new GameObject(name).AddComponent<T>();
    }

    /// A blank prefab asset (it runs nothing; its copies are active).
    private static GameObject Prefab(string name, bool network = false)
    {
        var go = EngineLoop.CreatePrefab(name);
        if (network)
        {
            go.AddComponent<NetworkObject>();
            networkPrefabs.Add(go);
        }
        return go;
    }

    /// A prop the player can grab, as the game's items are: layer 6 ("Props"), the "PhysicsProp" tag and a collider.
    private static GameObject Grabbable(GameObject go)
    {
        go.layer = 6;
        go.tag = "PhysicsProp";
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        return go;
    }

    /// A solid box on the Room layer (8).
    private static void Solid(GameObject parent, string name, Vector3 center, Vector3 size)
    {
        var box = Child(parent, name, Vector3.zero).AddComponent<BoxCollider>();
        box.gameObject.layer = 8;
        box.center = center;
        box.size = size;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    private static void Build()
    {
        if (built) return;
        built = true;
        var lit = new Material(Shader.Find("HDRP/Lit")) { name = "ShovelMat" };
        var facility = new[] { new Material(lit) { name = "BrickWall" }, new Material(lit) { name = "TileFloor" } };

        // Items.
        var shovelPrefab = Grabbable(Prefab("Shovel", true));
        var shovel = shovelPrefab.AddComponent<Shovel>();
        Child(shovelPrefab, "Model", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = lit;
        shovelPrefab.AddComponent<AudioSource>();
        shovel.shovelAudio = shovelPrefab.GetComponent<AudioSource>();
        shovel.reelUp = NewClip("ShovelReelUp");
        shovel.swing = NewClip("ShovelSwing");
        shovel.hitSFX = new[] { NewClip("ShovelHit0"), NewClip("ShovelHit1") };
        var shovelItem = ScriptableObject.CreateInstance<Item>();
        shovelItem.name = "Shovel";
        shovelItem.itemName = "Shovel";
        shovelItem.itemId = 5;
        shovelItem.creditsWorth = 30;
        shovelItem.weight = 1.08f;
        shovelItem.twoHanded = false;
        shovelItem.isDefensiveWeapon = true;
        shovelItem.holdButtonUse = true;
        shovelItem.spawnPrefab = shovelPrefab;
        shovel.itemProperties = shovelItem;

        var cubePrefab = Grabbable(Prefab("ToyCube", true));
        var cube = cubePrefab.AddComponent<PhysicsProp>();
        Child(cubePrefab, "Model", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = lit;
        var cubeItem = ScriptableObject.CreateInstance<Item>();
        cubeItem.name = "ToyCube";
        cubeItem.itemName = "Toy cube";
        cubeItem.itemId = 66;
        cubeItem.isScrap = true;
        cubeItem.minValue = 24;
        cubeItem.maxValue = 44;
        cubeItem.spawnPrefab = cubePrefab;
        cube.itemProperties = cubeItem;

        allItems = ScriptableObject.CreateInstance<AllItemsList>();
        allItems.itemsList.Add(shovelItem);
        allItems.itemsList.Add(cubeItem);
        unlockables = ScriptableObject.CreateInstance<UnlockablesList>();

        var general = ScriptableObject.CreateInstance<ItemGroup>(); general.name = "GeneralItemClass";
        var small = ScriptableObject.CreateInstance<ItemGroup>(); small.name = "SmallItems";
        cubeItem.spawnPositionTypes = new List<ItemGroup> { general, small };

        // Map hazards and the pieces the Facility's tiles spawn.
        var landminePrefab = Prefab("Landmine", true);
        landminePrefab.AddComponent<Landmine>().mineDetonate = NewClip("MineDetonate");
        var turretPrefab = Prefab("TurretContainer", true);
        turretPrefab.AddComponent<Turret>();
        var doorPrefab = Prefab("SteelDoorMapModel", true);
        doorPrefab.AddComponent<DoorLock>();
        var entranceA = Entrance("EntranceTeleportA", 0);
        var entranceB = Entrance("EntranceTeleportB", 1);
        var lung = Prefab("LungApparatus", true);
        var lungItem = ScriptableObject.CreateInstance<Item>();
        lungItem.name = lungItem.itemName = "Apparatus";
        lungItem.isScrap = true;
        lung.AddComponent<LungProp>().itemProperties = lungItem;
        var breaker = Prefab("BreakerBox", true);
        breaker.AddComponent<BreakerBox>();
        var vent = Prefab("VentEntrance", true);
        vent.AddComponent<EnemyVent>();

        // The Facility flow.
        var blocker = Prefab("WallBlocker");  // a wall across the doorway's side of the tile
        Solid(blocker, "Wall", new Vector3(0f, 3f, 0f), new Vector3(16f, 6f, 0.2f));
        var connector = Prefab("DoorConnector");
        Child(connector, "DoorSpawn", Vector3.zero).AddComponent<SpawnSyncedObject>().spawnPrefab = doorPrefab;
        var frame = Prefab("DoorFrame");  // a doorway with no door
        GameObject Tile(string name, params (string name, GameObject spawn)[] spawns)
        {
            var t = Prefab(name);
            var tile = t.AddComponent<DunGen.Tile>();
            tile.OverrideAutomaticTileBounds = true;
            tile.TileBoundsOverride = new Bounds(new Vector3(0f, 3f, 0f), new Vector3(16f, 6f, 16f));
            foreach (var (x, side) in new[] { (-8f, "West"), (8f, "East") })
            {
                var d = Child(t, "Doorway" + side, new Vector3(x, 0f, 0f)).AddComponent<Doorway>();
                d.transform.localRotation = Quaternion.Euler(0f, x < 0 ? -90f : 90f, 0f);
                d.ConnectorPrefabWeights.Add(new GameObjectWeight(connector, 1f));
                d.ConnectorPrefabWeights.Add(new GameObjectWeight(frame, 1f));
                d.BlockerPrefabWeights.Add(new GameObjectWeight(blocker, 1f));
                tile.AllDoorways.Add(d);
            }
            // The room's floor, its top at the tile's floor, and its walls along the two sides with no doorway.
            Solid(t, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(16f, 0.2f, 16f));
            Solid(t, "WallSouth", new Vector3(0f, 3f, -8f), new Vector3(16f, 6f, 0.2f));
            Solid(t, "WallNorth", new Vector3(0f, 3f, 8f), new Vector3(16f, 6f, 0.2f));
            // The Facility's wall and floor surfaces, by their material names (the Nether re-skins them).
            Child(t, "Walls", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterials = facility;
            Child(t, "AINode", new Vector3(0f, 0f, 4f)).tag = "AINode";
            Child(t, "AINode", new Vector3(0f, 0f, -4f)).tag = "AINode";
            var scrap = Child(t, "ScrapSpawn", new Vector3(3f, 0.5f, 3f)).AddComponent<RandomScrapSpawn>();
            scrap.spawnableItems = general;
            scrap.itemSpawnRange = 2f;
            var smallSpawn = Child(t, "SmallScrapSpawn", new Vector3(-3f, 0.5f, 3f)).AddComponent<RandomScrapSpawn>();
            smallSpawn.spawnableItems = small;
            var hazard = Child(t, "MapHazard", new Vector3(0f, 0f, 0f)).AddComponent<RandomMapObject>();
            hazard.spawnablePrefabs = new List<GameObject> { landminePrefab, turretPrefab };
            foreach (var (n, spawn) in spawns)
                Child(t, n, new Vector3(-5f, 0f, -5f)).AddComponent<SpawnSyncedObject>().spawnPrefab = spawn;
            return t;
        }
        var startSet = Set("Level1StartTiles", Tile("StartRoom", ("SpawnEntranceTrigger", entranceA)));
        var hallSet = Set("Level1Hallways", Tile("HallwayTile", ("VentSpawn", vent)), Tile("HallwayCrossTile"));
        var roomSet = Set("Level1Rooms", Tile("BreakerRoomTile", ("BreakerBoxSpawn", breaker)),
            Tile("FireExitTile", ("SpawnEntranceBTrigger", entranceB)), Tile("RoomTile"));
        var goalSet = Set("Level1GoalTiles", Tile("LungRoomTile", ("LungSpawn", lung)));
        var archetype = ScriptableObject.CreateInstance<DungeonArchetype>();
        archetype.name = "Level1Archetype";
        archetype.TileSets.Add(hallSet);
        archetype.TileSets.Add(roomSet);
        var flow = ScriptableObject.CreateInstance<DungeonFlow>();
        flow.name = "Level1Flow";
        flow.Length = new IntRange(6, 8);
        flow.Nodes.Add(new GraphNode(flow) { Label = "Start", NodeType = NodeType.Start, Position = 0f, TileSets = new List<TileSet> { startSet } });
        flow.Nodes.Add(new GraphNode(flow) { Label = "Goal", NodeType = NodeType.Goal, Position = 1f, TileSets = new List<TileSet> { goalSet } });
        flow.Lines.Add(new GraphLine(flow) { Position = 0f, Length = 1f, DungeonArchetypes = new List<DungeonArchetype> { archetype } });
        flow.TileInjectionRules.Add(new TileInjectionRule { TileSet = Set("Level1FireExit", Tile("FireExitRoomTile", ("SpawnEntranceBTrigger", entranceB))),
            IsRequired = true, CanAppearOnMainPath = true, NormalizedPathDepth = new FloatRange(0.4f, 0.6f) });
        flowTypes = new[] { new IndexedDungeonFlow { dungeonFlow = flow, MapTileSize = 1f } };

        // The moons.
        var moonList = new List<SelectableLevel>();
        for (int i = 0; i < Moons.Length; i++)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = Moons[i].planet.Split(' ')[1] + "Level";
            level.PlanetName = Moons[i].planet;
            level.sceneName = Moons[i].scene;
            level.levelID = i;
            level.riskLevel = "C";
            level.planetPrefab = Prefab(Moons[i].scene + "Planet");
            Child(level.planetPrefab, "Globe", Vector3.zero).AddComponent<MeshFilter>();
            level.spawnableScrap.Add(new SpawnableItemWithRarity(cubeItem, 40));
            level.spawnableMapObjects = new[] { new SpawnableMapObject { prefabToSpawn = landminePrefab } };
            level.dungeonFlowTypes = new[] { new IntWithRarity(0, 300) };
            moonList.Add(level);
        }
        levels = moonList.ToArray();
    }

    private static AudioClip NewClip(string name) => AudioClip.Create(name, 441, 1, 44100, false);

    private static TileSet Set(string name, params GameObject[] tiles)
    {
        var set = ScriptableObject.CreateInstance<TileSet>();
        set.name = name;
        foreach (var t in tiles) set.AddTile(t, 1f, 1f);
        return set;
    }

    private static GameObject Entrance(string name, int id)
    {
        var go = Prefab(name, true);
        go.AddComponent<InteractTrigger>();
        go.AddComponent<AudioSource>();
        var e = go.AddComponent<EntranceTeleport>();
        e.entranceId = id;
        e.isEntranceToBuilding = false;
        e.audioReverbPreset = 2;
        e.doorAudios = new[] { NewClip(name + "Door") };
        e.entrancePoint = Child(go, "entrancePoint", new Vector3(1.5f, 0f, 0f)).transform;
        return go;
    }

    /// What a vanilla moon scene holds that the plug-in reads: the ground (a flat 400 m square of terrain, layer 8),
    /// outside AI nodes and the main entrance and fire exit.
    public static void DressMoon(Scene scene)
    {
        var root = new GameObject("Environment");
        SceneManager.MoveGameObjectToScene(root, scene);
        var ground = new Mesh { name = "Terrain" };
        ground.vertices = new[] { new Vector3(-200f, 0f, -200f), new Vector3(-200f, 0f, 200f), new Vector3(200f, 0f, 200f), new Vector3(200f, 0f, -200f) };
        ground.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        var terrain = Child(root, "Terrain", Vector3.zero);
        terrain.layer = 8;
        terrain.AddComponent<MeshFilter>().sharedMesh = ground;
        terrain.AddComponent<MeshCollider>().sharedMesh = ground;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            var node = Child(root, "OutsideAINode", new Vector3(Mathf.Cos(a) * 40f, 0f, Mathf.Sin(a) * 40f));
            node.tag = "OutsideAINode";
        }
        foreach (var (id, at) in new[] { (0, new Vector3(60f, 0f, 0f)), (1, new Vector3(0f, 0f, 60f)) })
        {
            var door = Child(root, id == 0 ? "EntranceTeleportA" : "EntranceTeleportB", at);
            door.AddComponent<InteractTrigger>();
            var e = door.AddComponent<EntranceTeleport>();
            e.entranceId = id;
            e.isEntranceToBuilding = true;
            e.entrancePoint = Child(door, "entrancePoint", new Vector3(-1.5f, 0f, 0f)).transform;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                var no = door.AddComponent<NetworkObject>();
                no.Spawn(true);
            }
        }
    }
}
