// Stand-in for the game's enemy classes (EnemyAI, EnemyType, EnemyAICollisionDetect, threats and hits).
// Plain: the fields and methods the plug-in's mobs use, with simple bodies; their agents walk on the engine stand-in's
// navigation (destinations and checked paths are sampled onto its ground).
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum NavSizeLimit { NoLimit }

public enum ThreatType { ForestGiant }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public interface IVisibleThreat
{
    ThreatType type { get; }
    int GetThreatLevel(Vector3 seenByPosition);
    int GetInterestLevel();
    Transform GetThreatLookTransform();
    Transform GetThreatTransform();
    Vector3 GetThreatVelocity();
    float GetVisibility();
    int SendSpecialBehaviour(int id);
    GrabbableObject GetHeldObject();
    bool IsThreatDead();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public int numberSpawned;
    public int MaxCount = 1;
    public float PowerLevel = 1f;
    public bool canDie = true;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public NavSizeLimit SizeLimit = NavSizeLimit.NoLimit;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class EnemyBehaviourState
{
    public string name;
    public string parameterString;
}

/// A search through AI nodes; plain.
public class AISearchRoutine
{
    public bool inProgress;
    public List<GameObject> unsearchedNodes = new();
    public GameObject currentTargetNode;
}

/// Links an enemy's hit box to its AI.
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    /// The engine's trigger message: a player's body in the box collides with the enemy.
    private void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.GetComponent<PlayerControllerB>() != null) mainScript.OnCollideWithPlayer(other);
    }

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 80;
    public int minRange = 5;
    public bool requiresLineOfSight = true;
    public string headerText;
    public string subText;
    public int creatureScanID = -1;
    public int nodeType;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public NetworkObject thisNetworkObject;
    public RoundManager roundManager;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public bool isEnemyDead;
    public bool isOutside;
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float exitVentAnimationTime = 1f;
    public Vector3 serverPosition;
    public Transform eye;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public GameObject[] allAINodes = new GameObject[0];
    public AISearchRoutine currentSearch = new();
    public bool removedPowerLevel;
    private float updateDestinationInterval;

    public virtual void Awake() { }

    public virtual void Start()
    {
        roundManager = RoundManager.Instance;
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        thisNetworkObject = GetComponentInChildren<NetworkObject>();
        serverPosition = transform.position;
        if (roundManager != null)
            allAINodes = (isOutside ? roundManager.outsideAINodes : roundManager.insideAINodes) ?? new GameObject[0];
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this))
            RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    /// Runs DoAIInterval every AIIntervalTime seconds while alive.
    public virtual void Update()
    {
        if (isEnemyDead) return;
        // Only the interval countdown runs here. The game's Update also does position syncing and
        // other per-frame work, and runs DoAIInterval only on the owning client.
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null)
            destination = targetPlayer.transform.position;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh)
            agent.SetDestination(destination);
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1) => HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Object.Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (isEnemyDead) return;
        KillEnemy(overrideDestroy || (enemyType != null && !enemyType.canDie));
    }

    /// <summary>
    /// Runs KillEnemy locally; in the game this is a server RPC sent over the network.
    /// </summary>
    public void KillEnemyServerRpc(bool destroy) => KillEnemy(destroy);

    public void SwitchToBehaviourState(int stateIndex)
    {
        if (stateIndex == currentBehaviourStateIndex) return;
        // Only the index changes here; the game's version also passes the switch on to the other
        // clients.
        currentBehaviourStateIndex = stateIndex;
    }

    /// With checkForPath, only a point near the navmesh that a complete path reaches is taken.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            var path = new NavMeshPath();
            position = RoundManager.Instance.GetNavMeshPosition(position, default, 1.75f);
            if (!RoundManager.Instance.GotNavMeshPositionResult || !agent.CalculatePath(position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        }
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false,
        bool overrideRoamingInProgress = false)
    {
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        return true;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        currentSearch.unsearchedNodes = allAINodes.Where(n => n != null).OrderBy(n => Vector3.Distance(n.transform.position, startOfSearch)).ToList();
        currentSearch.currentTargetNode = currentSearch.unsearchedNodes.FirstOrDefault();
        // The stub only heads for the nearest node. The game's search then works through the
        // remaining nodes over time, which nothing here does.
        if (currentSearch.currentTargetNode != null) SetDestinationToPosition(currentSearch.currentTargetNode.transform.position);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) { search.unsearchedNodes.Clear(); search.currentTargetNode = null; }
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || other == null) return null;
        var p = other.gameObject.GetComponent<PlayerControllerB>();
        if (p == null || p.isPlayerDead || !p.isPlayerControlled) return null;
        if (!overrideIsInsideFactoryCheck && p.isInsideFactory == isOutside) return null;
        return p;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        if (RoundManager.Instance != null)
            allAINodes = (outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes) ?? new GameObject[0];
    }

    /// <summary>
    /// Here it only records the position; the game's version sends it to the other clients.
    /// </summary>
    public void SyncPositionToClients() => serverPosition = transform.position;

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        var no = thisNetworkObject != null ? thisNetworkObject : GetComponent<NetworkObject>();
        if (no != null && no.IsSpawned) no.ChangeOwnership(newOwnerClientId);
    }

    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool skipRenderers = false)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }
}

/// A threat an enemy has seen.
public class Threat
{
    public IVisibleThreat threatScript;
}

/// The game's baboon hawk (an outside enemy); plain.
public class BaboonBirdAI : EnemyAI
{
    public Threat focusedThreat;
}
