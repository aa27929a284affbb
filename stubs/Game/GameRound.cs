// Stand-in for the game's round flow: StartOfRound (ship and lobby), RoundManager (level generation),
// TimeOfDay and GameNetworkManager. Plain: Awake/Start set Instance and the lists, the landing loads the
// level's scene through SceneManager, generates the interior (DunGen stand-in) and calls FinishGeneratingLevel;
// RoundManager's navmesh helpers sample the engine stand-in's navigation ground.
// Methods that the plug-in's Harmony patches target are marked NoInlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    // Stock content is there before Awake, as the game's scene data is (the plug-in's Awake prefix reads it).
    public AllItemsList allItemsList = GameStock.AllItems;
    public SelectableLevel[] levels = GameStock.Levels;
    public UnlockablesList unlockablesList = GameStock.Unlockables;

    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public bool allPlayersDead;
    public bool allowLocalPlayerDeath = true;
    public bool isChallengeFile;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool travellingToNewLevel;
    public Camera activeCamera;
    public Transform elevatorTransform;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Transform shipDoorNode;
    public Transform middleOfShipNode;
    public Transform outsideShipSpawnPosition;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Transform propsContainer;
    public int collidersAndRoomMaskAndDefault = 0x2B01;
    public int collidersRoomDefaultAndFoliage = 0x2B01 | (1 << 10);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
        // The other managers the ship scene holds in the game.
        GameStock.Ensure<RoundManager>("RoundManager");
        GameStock.Ensure<TimeOfDay>("TimeOfDay");
        GameStock.Ensure<HUDManager>("HUDManager");
        GameStock.Ensure<Terminal>("Terminal");
        GameStock.Ensure<ShipBuildModeManager>("ShipBuildModeManager");
        GameStock.Ensure<SoundManager>("SoundManager");
        GameStock.Ensure<IngamePlayerSettings>("IngamePlayerSettings");
        if (GetComponent<NetworkObject>() == null) gameObject.AddComponent<NetworkObject>();

        // The ship: elevator, bounds and nodes.
        var ship = new GameObject("HangarShip");
        elevatorTransform = ship.transform;
        var shipBox = ship.AddComponent<BoxCollider>();
        shipBox.isTrigger = true;
        // The room reaches from the spawn at the origin back to the furniture at z -3.75 and the build spots at -6.2.
        shipBox.size = new Vector3(18f, 8f, 12f);
        shipBox.center = new Vector3(0f, 0f, -3f);
        shipBounds = shipBox;
        var room = new GameObject("ShipInnerRoomBounds");
        room.transform.SetParent(ship.transform, false);
        var roomBox = room.AddComponent<BoxCollider>();
        roomBox.isTrigger = true;
        roomBox.size = new Vector3(12f, 5f, 10f);
        roomBox.center = new Vector3(0f, 2.4f, -3f);
        shipInnerRoomBounds = roomBox;
        // The floor the crew stands on, its top at the ship's origin.
        var floor = new GameObject("ShipFloor") { layer = 8 };
        floor.transform.SetParent(ship.transform, false);
        var floorBox = floor.AddComponent<BoxCollider>();
        floorBox.size = new Vector3(18f, 0.5f, 12f);
        floorBox.center = new Vector3(0f, -0.25f, -3f);
        shipDoorNode = Node(ship.transform, "ShipDoorNode", new Vector3(-7f, 0f, 0f));
        middleOfShipNode = Node(ship.transform, "MiddleOfShipNode", new Vector3(0f, 0.3f, 0f));
        outsideShipSpawnPosition = Node(ship.transform, "OutsideShipSpawn", new Vector3(-10f, 0f, 0f));
        playerSpawnPositions = new[] { Node(ship.transform, "PlayerSpawn", new Vector3(0f, 0.3f, 0f)) };
        propsContainer = new GameObject("Environment").transform;
        activeCamera = new GameObject("SpectateCamera").AddComponent<Camera>();

        // One local player.
        var body = new GameObject("Player") { layer = 3 };
        body.transform.position = playerSpawnPositions[0].position;
        body.AddComponent<NetworkObject>();
        var cc = body.AddComponent<CharacterController>();
        cc.radius = 0.4f;
        cc.height = 2.4f;
        cc.center = new Vector3(0f, 1.2f, 0f);
        var p = body.AddComponent<PlayerControllerB>();
        p.thisController = cc;
        p.playerEye = Node(body.transform, "PlayerEye", new Vector3(0f, 2.2f, 0f));
        var cam = new GameObject("MainCamera");
        cam.transform.SetParent(p.playerEye, false);
        p.gameplayCamera = cam.AddComponent<Camera>();
        var hand = new GameObject("HolderServer");
        hand.transform.SetParent(body.transform, false);
        hand.transform.localPosition = new Vector3(0.3f, 1.3f, 0.4f);
        p.quickMenuManager = GameStock.Ensure<QuickMenuManager>("QuickMenu");
        p.cursorTip = new GameObject("CursorTip").AddComponent<TMPro.TextMeshProUGUI>();
        p.helmetLight = Node(p.playerEye, "HelmetLight", Vector3.zero).gameObject.AddComponent<Light>();
        p.helmetLight.enabled = false;
        p.isInsideFactory = false;
        allPlayerScripts = new[] { p };
        localPlayerController = p;
        ClientPlayerList[0] = 0;
        var gnm = GameNetworkManager.Instance;
        if (gnm != null) gnm.localPlayerController = p;

        if (NetworkManager.Singleton != null)
            foreach (var prefab in GameStock.NetworkPrefabs)
                NetworkManager.Singleton.AddNetworkPrefab(prefab);
        currentLevel = levels.FirstOrDefault();
        currentLevelID = currentLevel != null ? currentLevel.levelID : 0;
        randomMapSeed = 1234;
    }

    private static Transform Node(Transform parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var no = GetComponent<NetworkObject>();
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            if (!no.IsSpawned) no.Spawn();
            foreach (var p in allPlayerScripts)
            {
                var pno = p.GetComponent<NetworkObject>();
                if (pno != null && !pno.IsSpawned) pno.Spawn();
            }
            LoadShipGrabbableItems();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// Loads what the save file holds for the ship (the game: items on board); the plug-in's postfix loads its blocks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems() { }

    /// Clears the ship back to a new crew's (after a firing).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        foreach (var u in unlockablesList.unlockables)
            if (!u.alreadyUnlocked) u.hasBeenUnlockedByPlayer = false;
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = 60;
    }

    /// Routing: sets the current level and changes the planet shown.
    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels.FirstOrDefault(l => l.levelID == levelID) ?? levels[Mathf.Clamp(levelID, 0, levels.Length - 1)];
        ChangePlanet();
    }

    /// <summary>
    /// Runs at once on the calling instance and sends nothing over the network; the game's
    /// ChangeLevelServerRpc is a Netcode server RPC that is sent to the host.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        travellingToNewLevel = true;
        ChangeLevel(levelID);
        travellingToNewLevel = false;
    }

    /// Routing by planet name (the stand-in's own helper for the host; finds the level whose PlanetName contains the text).
    public bool RouteTo(string planetName)
    {
        var level = levels.FirstOrDefault(l => l.PlanetName.ToLowerInvariant().Contains(planetName.ToLowerInvariant()));
        if (level == null) return false;
        ChangeLevel(level.levelID);
        return true;
    }

    /// <summary>
    /// The body is empty in this stub, so routing shows no planet model; the game's ChangePlanet
    /// replaces the shown planet with the new level's planet prefab.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangePlanet() { }

    /// The lever: lands on the current level.
    public void StartGame()
    {
        if (!inShipPhase || currentLevel == null) return;
        inShipPhase = false;
        shipIsLeaving = false;
        randomMapSeed = GameStock.NextSeed();
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
        shipHasLanded = true;
    }

    /// The ship takes off: the round ends and the ship returns to orbit.
    public void ShipLeave()
    {
        if (inShipPhase) return;
        shipIsLeaving = true;
        EndOfGame();
    }

    /// <summary>
    /// Everything here happens at once with no arguments; the game's EndOfGame is a coroutine that
    /// takes the round's counts and waits through the ship's departure before it resets the
    /// players.
    /// </summary>
    public void EndOfGame()
    {
        var rm = RoundManager.Instance;
        rm.DespawnPropsAtEndOfRound(false);
        rm.UnloadLevel();
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        foreach (var p in allPlayerScripts)
        {
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.isInsideFactory = false;
            p.TeleportPlayer(playerSpawnPositions[0].position);
        }
        allPlayersDead = false;
    }

    /// <summary>
    /// Like ChangeLevelServerRpc, this runs locally at once; the game's version is a Netcode server
    /// RPC.
    /// </summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        UnlockShipObject(unlockableID);
    }

    /// Unlocks a ship object; placeable furniture is spawned on the ship.
    public void UnlockShipObject(int unlockableID)
    {
        if (unlockableID < 0 || unlockableID >= unlockablesList.unlockables.Count) return;
        var u = unlockablesList.unlockables[unlockableID];
        if (u.hasBeenUnlockedByPlayer && u.maxNumber <= 1) return;
        u.hasBeenUnlockedByPlayer = true;
        if (u.IsPlaceable && u.spawnPrefab && u.prefabObject != null)
        {
            var go = Object.Instantiate(u.prefabObject, elevatorTransform.position, elevatorTransform.rotation);
            var no = go.GetComponent<NetworkObject>();
            if (no != null && IsServer && !no.IsSpawned) no.Spawn();
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public IndexedDungeonFlow[] dungeonFlowTypes = GameStock.FlowTypes;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new();
    public Transform spawnedScrapContainer;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public bool GotNavMeshPositionResult;
    public float currentEnemyPower;
    public float scrapValueMultiplier = 0.4f;
    public UnityEngine.Events.UnityEvent<bool> onPowerSwitch = new();
    private string loadedScene;

    public void Awake()
    {
        Instance = this;
        spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
    }

    /// The landing: loads the level's scene, generates the interior, then finishes the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        dungeonCompletedGenerating = false;
        dungeonFinishedGeneratingForAllPlayers = false;
        currentEnemyPower = 0f;
        // The stub loads the scene through Unity's SceneManager on this instance alone; the game's
        // host loads a moon through Netcode's scene manager, so that connected clients load it
        // too.
        SceneManager.LoadScene(newLevel.sceneName, LoadSceneMode.Additive);
        loadedScene = newLevel.sceneName;
        var scene = SceneManager.GetSceneByName(newLevel.sceneName);
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");

        // The interior.
        var gen = new GameObject("DungeonGenerator");
        gen.transform.position = new Vector3(0f, -200f, 0f);
        SceneManager.MoveGameObjectToScene(gen, scene);
        dungeonGenerator = gen.AddComponent<DunGen.RuntimeDungeon>();
        dungeonGenerator.GenerateOnStart = false;
        dungeonGenerator.Root = gen;
        dungeonGenerator.Generator.DungeonFlow = PickFlow(newLevel, randomSeed);
        dungeonGenerator.Generator.Seed = randomSeed;
        dungeonGenerator.Generator.ShouldRandomizeSeed = false;
        dungeonGenerator.Generate();
        FinishGeneratingLevel();
    }

    private DunGen.Graph.DungeonFlow PickFlow(SelectableLevel level, int seed)
    {
        var choices = level.dungeonFlowTypes.Where(f => f.rarity > 0 && f.id >= 0 && f.id < dungeonFlowTypes.Length).ToList();
        if (choices.Count == 0) return dungeonFlowTypes[0].dungeonFlow;
        var rnd = new System.Random(seed);
        int roll = rnd.Next(choices.Sum(c => c.rarity));
        foreach (var c in choices)
            if ((roll -= c.rarity) < 0) return dungeonFlowTypes[c.id].dungeonFlow;
        return dungeonFlowTypes[choices[0].id].dungeonFlow;
    }

    /// After the interior is made: spawns the tiles' synced objects (doors, entrances ...), sets the AI nodes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel()
    {
        foreach (var s in Object.FindObjectsOfType<SpawnSyncedObject>())
        {
            if (s.spawnPrefab == null) continue;
            var go = Object.Instantiate(s.spawnPrefab, s.transform.position, s.transform.rotation, s.transform);
            go.SetActive(true);
            var no = go.GetComponent<NetworkObject>();
            if (no != null && IsServer && !no.IsSpawned) no.Spawn(true);
        }
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        // No scrap or map hazards are spawned in this stub; in the game the host spawns them once
        // the level has finished generating.
        dungeonCompletedGenerating = true;
        dungeonFinishedGeneratingForAllPlayers = true;
        var round = StartOfRound.Instance;
        if (round != null) { round.shipHasLanded = true; round.inShipPhase = false; }
    }

    /// At the round's end: despawns enemies and (with despawnAllItems) every item not on the ship.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var e in SpawnedEnemies.ToArray())
            if (e != null) Object.Destroy(e.gameObject);
        SpawnedEnemies.Clear();
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            if (!g.isHeld && (despawnAllItems || !g.isInShipRoom)) Object.Destroy(g.gameObject);
    }

    /// Unloads the level's scene (the stand-in's own step of EndOfGame).
    public void UnloadLevel()
    {
        if (loadedScene != null) SceneManager.UnloadSceneAsync(loadedScene);
        loadedScene = null;
        dungeonGenerator = null;
        insideAINodes = new GameObject[0];
        outsideAINodes = new GameObject[0];
        dungeonCompletedGenerating = false;
    }

    /// Spawns an enemy of the type from its prefab and registers it.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count)
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        if (enemyType == null || enemyType.enemyPrefab == null) return default;
        var go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        go.SetActive(true);
        var no = go.GetComponentInChildren<NetworkObject>();
        if (no != null && !no.IsSpawned) no.Spawn(true);
        var ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null && !SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        currentEnemyPower += enemyType.PowerLevel;
        enemyType.numberSpawned++;
        return no;
    }

    /// The nearest navmesh point within sampleRadius (GotNavMeshPositionResult true), else the position itself (false).
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    /// The navmesh point nearest a random point in the sphere of the radius, else the position itself.
    public Vector3 GetRandomNavMeshPositionInRadiusSpherical(Vector3 pos, float radius = 10f, NavMeshHit navHit = default) =>
        NavMesh.SamplePosition(pos + Random.insideUnitSphere * radius, out navHit, radius, NavMesh.AllAreas) ? navHit.position : pos;

    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        foreach (var e in Object.FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance)
                return getTeleportPosition && e.entrancePoint != null ? e.entrancePoint.position : e.transform.position;
        return Vector3.zero;
    }

    /// <summary>
    /// noiseIsInsideClosedShip is ignored in this stub; the game halves the noise range when the
    /// noise comes from inside the closed ship.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (var e in SpawnedEnemies.ToArray())
            if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) < noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    public void SwitchPower(bool on) => onPowerSwitch?.Invoke(on);

    /// <summary>
    /// Runs locally on the caller; the game's version is a Netcode client RPC that the host sends
    /// to the clients.
    /// </summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out var no))
            {
                var g = no.GetComponent<GrabbableObject>();
                if (g != null) g.SetScrapValue(allScrapValue[i]);
            }
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    /// <summary>
    /// Nothing in this stub moves this value, so the clock stays at 0.1; in the game TimeOfDay
    /// advances the time of day as a round goes on.
    /// </summary>
    public float normalizedTimeOfDay = 0.1f;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public Animator sunAnimator;
    public Light sunDirect;
    public Light sunIndirect;

    public void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    public void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// Hosts a game (a NetworkManager is made if the scene has none) and opens the ship (StartOfRound).
    public void StartHost()
    {
        var nm = NetworkManager.Singleton ?? new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.StartHost();
        isHostingGame = true;
        // The game then loads the ship scene; here the ship is its StartOfRound (which makes the other managers).
        if (StartOfRound.Instance == null) new GameObject("StartOfRound").AddComponent<StartOfRound>();
    }

    /// Saves the game: the crew's credits and level, then the ship's items.
    public void SaveGame()
    {
        if (!isHostingGame) return;
        var round = StartOfRound.Instance;
        var terminal = Object.FindObjectOfType<Terminal>();
        // Only the level and credits keys are written in this stub; the game's SaveGame also
        // stores other values, such as the quota and the deadline.
        if (round != null) ES3.Save("CurrentPlanetID", round.currentLevelID, currentSaveFileName);
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        SaveItemsInShip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip() { }

    /// Leaves the game (shuts the network down).
    public void Disconnect()
    {
        // The stub only shuts the network down; the game's Disconnect also leaves the lobby and
        // goes back to the main menu scene.
        NetworkManager.Singleton?.Shutdown();
        isHostingGame = false;
    }
}
