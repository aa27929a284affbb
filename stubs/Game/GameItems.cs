// Stand-in for the game's item classes (Item, GrabbableObject, Shovel, Battery, item groups and spawn lists).
// Plain: fields the plug-in reads and the virtual hooks it overrides; Shovel.HitShovel is a Harmony target (NoInlining).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public float weight = 1f;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool requiresBattery;
    public bool automaticallySetUsingPower = true;
    public bool itemIsTrigger;
    public bool syncUseFunction;
    public bool itemSpawnsOnGround = true;
    public bool isConductiveMetal;
    public bool isDefensiveWeapon;
    public bool holdButtonUse;
    public bool canBeGrabbedBeforeGameStart;
    public string[] toolTips = new string[0];
    public List<ItemGroup> spawnPositionTypes = new();
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public Sprite itemIcon;
    public float verticalOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public string grabAnim;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity(Item spawnableItem, int rarity) { this.spawnableItem = spawnableItem; this.rarity = rarity; }
}

/// An item's battery (charge 0..1).
public class Battery
{
    public bool empty;
    public float charge = 1f;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public PlayerControllerB previousPlayerHeldBy;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool deactivated;
    public bool isBeingUsed;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool isInFactory = true;
    public bool scrapPersistedThroughRounds;
    public int scrapValue;
    public Battery insertedBattery;
    public float fallTime = 1f;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public int floorYRot = -1;
    public Transform parentObject;
    public Renderer mainObjectRenderer;

    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null) insertedBattery = new Battery(false, 1f);
        startFallingPosition = transform.position;
        targetFloorPosition = transform.localPosition;
    }

    public virtual void Update()
    {
        // Any fall ends at once here; the game's version moves the item down to
        // targetFloorPosition over time.
        if (fallTime < 1f) { fallTime = 1f; reachedFloorTarget = true; hasHitGround = true; }
    }

    /// Held items follow their parent (the holder's hand); others stay put.
    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            // The item's positionOffset and rotationOffset are not applied here, unlike the game,
            // which adds them to the parent's pose.
            transform.rotation = parentObject.rotation;
            transform.position = parentObject.position;
        }
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void EquipItem() { isPocketed = false; EnableItemMeshes(true); }

    public virtual void PocketItem() { isPocketed = true; EnableItemMeshes(false); }

    public virtual void DiscardItem()
    {
        if (playerHeldBy != null) previousPlayerHeldBy = playerHeldBy;
        playerHeldBy = null;
        isHeld = false;
        isPocketed = false;
        EnableItemMeshes(true);
    }

    public virtual void GrabItem() { }

    public void UseItemOnClient(bool buttonDown = true)
    {
        isBeingUsed = buttonDown;
        ItemActivate(isBeingUsed, buttonDown);
    }

    public void SyncBatteryServerRpc(int charge)
    {
        if (insertedBattery == null) insertedBattery = new Battery(false, 1f);
        // Runs locally with no network message, unlike the game's server RPC. The charge comes in
        // as a percent, so 50 gives 0.5, and 0 or less marks the battery empty.
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.enabled = enable;
    }

    public virtual void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null) { node.subText = "Value: $" + setValueTo; }
    }
}

public class PhysicsProp : GrabbableObject { }

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip reelUp;
    public AudioClip swing;
    public AudioClip[] hitSFX = new AudioClip[0];

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null) return;
        if (!buttonDown) HitShovel(false);
    }

    /// The swing's hit; the plug-in's mining prefixes this. Physics finds nothing to hit here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        if (previousPlayerHeldBy == null) previousPlayerHeldBy = playerHeldBy;
    }
}

public class LungProp : GrabbableObject { }

public class FlashlightItem : GrabbableObject { }

/// Quicksand on some moons; plain.
public class QuicksandTrigger : MonoBehaviour { }

public class WalkieTalkie : GrabbableObject
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

public class Landmine : NetworkBehaviour
{
    public AudioClip mineDetonate;

    /// An explosion: players in range take damage (killed inside killRange), enemies whose hit box is in range are hit.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null,
        bool goThroughCar = false)
    {
        // spawnExplosionEffect and overridePrefab are ignored here; in the game they spawn the
        // explosion's visual effect, or the given prefab instead.
        var round = StartOfRound.Instance;
        if (round != null)
            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead) continue;
                float d = Vector3.Distance(p.transform.position, explosionPosition);
                if (d < killRange) p.KillPlayer((p.transform.position - explosionPosition).normalized * 40f, true, CauseOfDeath.Blast);
                else if (d < damageRange) p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
            }
        // Enemies are found by their enabled hit boxes in range, each hit once.
        var hit = new HashSet<EnemyAI>();
        foreach (var c in Physics.OverlapSphere(explosionPosition, damageRange, Physics.AllLayers, QueryTriggerInteraction.Collide))
        {
            var e = c.GetComponent<EnemyAICollisionDetect>()?.mainScript;
            if (e != null && !e.isEnemyDead && hit.Add(e)) e.HitEnemyOnLocalClient(6, e.transform.position - explosionPosition);
        }
    }
}

public class Turret : NetworkBehaviour { }

public class DoorLock : NetworkBehaviour { }

public class BreakerBox : NetworkBehaviour { }

public class EnemyVent : NetworkBehaviour { }

/// A spot in a tile that spawns a prefab when the level is made.
public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

/// A spot in a tile that may spawn one of the map hazards.
public class RandomMapObject : MonoBehaviour
{
    public List<GameObject> spawnablePrefabs = new();
    public float spawnRange;
}

/// A spot in a tile where scrap of a group may spawn.
public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public float itemSpawnRange;
}
