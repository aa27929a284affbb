// Stand-in for the game's ship, terminal, HUD, menu and door classes (Terminal, UnlockableItem, PlaceableShipObject,
// AutoParentToShip, ShipBuildModeManager, HUDManager, MenuManager, PreInitSceneScript, EntranceTeleport, InteractTrigger ...).
// Plain: fields the plug-in reads; Harmony targets (AutoParentToShip.Awake, MenuManager.Start, PreInitSceneScript.Start,
// Terminal.Awake) are NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Data holders and thin behaviours for the ship, terminal, HUD, menus and doors. AutoParentToShip
/// keeps an object at a stored offset from StartOfRound's elevatorTransform on every LateUpdate.
/// ShipBuildModeManager places furniture through that offset and marks its unlockable as moved.
/// EntranceTeleport finds the door with the same entranceId on the other side of the building and
/// moves the local player there.
/// </summary>
public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class TerminalKeyword : ScriptableObject { }

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
    public int groupCredits = 60;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool IsPlaceable;
    public bool spawnPrefab;
    public bool alwaysInStock;
    public bool canBeStored;
    public int maxNumber = 1;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public AudioClip placeObjectSFX;
    public float yOffset;
    public bool AllowPlacementOnCounters;
    public int unlockableID;
}

/// Keeps ship furniture at its offset in the ship.
public class AutoParentToShip : MonoBehaviour
{
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public int unlockableID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.elevatorTransform == null) return;
        if (!overrideOffset)
        {
            positionOffset = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(transform.position);
            rotationOffset = transform.eulerAngles;
        }
        MoveToOffset();
    }

    public void LateUpdate() => MoveToOffset();

    public void MoveToOffset()
    {
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) return;
        transform.position = ship.TransformPoint(positionOffset);
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    public bool CanConfirmPosition;
    public PlaceableShipObject placingObject;
    public PlayerControllerB player;
    public Collider[] collidersInPlacingObject = new Collider[0];
    public float timeSincePlacingObject;
    public Transform ghostObject;
    public MeshFilter ghostObjectMesh;
    public MeshRenderer ghostObjectRenderer;
    public Material ghostObjectGreen;

    public void Awake()
    {
        Instance = this;
        var ghost = new GameObject("PlacementGhost");
        ghostObject = ghost.transform;
        ghostObjectMesh = ghost.AddComponent<MeshFilter>();
        ghostObjectRenderer = ghost.AddComponent<MeshRenderer>();
        ghostObjectGreen = new Material(Shader.Find("HDRP/Unlit")) { name = "GhostGreen" };
    }

    public bool PlayerMeetsConditionsToBuild(bool log = true)
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        return p != null && !p.isPlayerDead && StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase == false
            ? p.isInHangarShipRoom : p != null && !p.isPlayerDead;
    }

    /// The ghost sits where the player looks, 3 m ahead, on the ship floor.
    public void CreateGhostObjectAndHighlight()
    {
        if (placingObject == null) return;
        ghostObject.gameObject.SetActive(true);
        if (placingObject.mainMesh != null) ghostObjectMesh.sharedMesh = placingObject.mainMesh.sharedMesh;
        var p = player != null ? player : GameNetworkManager.Instance?.localPlayerController;
        if (p != null)
        {
            var fwd = p.transform.forward; fwd.y = 0f;
            var at = p.transform.position + fwd.normalized * 2.2f;
            ghostObject.position = at;
            ghostObject.rotation = p.transform.rotation;
        }
        // Here the position is always accepted and the ghost always turns green, with no overlap
        // test, whereas in the game the ghost turns red and placement is refused when it collides.
        CanConfirmPosition = true;
        ghostObjectRenderer.sharedMaterial = ghostObjectGreen;
    }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        InBuildMode = false;
        if (placingObject != null)
            foreach (var c in collidersInPlacingObject) if (c != null) c.enabled = true;
        if (cancelBeforePlacement) placingObject = null;
    }

    /// Moves the furniture to the placement and records it on its unlockable.
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject,
        bool placementSFX = true)
    {
        var round = StartOfRound.Instance;
        if (placeableObject == null || round == null) return;
        var auto = placeableObject.parentObject;
        var root = auto != null ? auto.transform : placeableObject.transform;
        var ship = round.elevatorTransform;
        var offset = placeableObject.mainTransform != null ? placeableObject.mainTransform.position - root.position : Vector3.zero;
        if (auto != null)
        {
            auto.overrideOffset = true;
            auto.positionOffset = ship.InverseTransformPoint(placementPosition - offset);
            auto.rotationOffset = placementRotation;
            auto.MoveToOffset();
        }
        else
        {
            root.position = placementPosition - offset;
            root.eulerAngles = placementRotation;
        }
        int id = placeableObject.unlockableID;
        if (id >= 0 && id < round.unlockablesList.unlockables.Count)
        {
            var u = round.unlockablesList.unlockables[id];
            u.hasBeenMoved = true;
            u.placedPosition = root.position;
        }
    }

    /// <summary>
    /// This places the object locally at once, with placementSFX off and playerWhoMoved unused,
    /// whereas in the game it is a ServerRpc that runs on the server.
    /// </summary>
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (!objectRef.TryGet(out var no)) return;
        var pso = no.GetComponentInChildren<PlaceableShipObject>();
        if (pso != null) PlaceShipObject(newPosition, newRotation, pso, false);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public Image itemOnlySlotIcon;

    public void Awake()
    {
        Instance = this;
        itemOnlySlotIcon = new GameObject("ItemOnlySlotIcon").AddComponent<Image>();
    }

    /// <summary>
    /// These three HUD calls do nothing here, whereas the game shows the tip, updates the health
    /// display and cracks the visor.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { }

    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    public void SetCracksOnVisor(float health) { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class SoundManager : NetworkBehaviour { }

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;
    // The game's bindings that the stand-in plays: ActivateItem is the left mouse button.
    public void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions.Bind("ActivateItem", () => Mouse.current.leftButton);
    }
}

/// The first scene: chooses online or LAN.
public class PreInitSceneScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>
    /// The body is empty here, whereas in the game this records the online or LAN choice and moves
    /// on to the menu.
    /// </summary>
    public void ChooseLaunchOption(bool online) { }
}

/// The main menu.
public class MenuManager : MonoBehaviour
{
    public bool isInitScene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public void StartAClient()
    {
        var nm = NetworkManager.Singleton ?? new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.StartClient();
    }
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

[Serializable]
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "";
    public string holdTip = "";
    public string disabledHoverTip = "";
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public InteractEventFloat holdingInteractEvent = new();
    public InteractEvent onInteractEarlyOtherClients = new();
    public InteractEvent onInteract = new();
    public InteractEvent onInteractEarly = new();
    public InteractEvent onStopInteract = new();
    public InteractEvent onCancelAnimation = new();
}

/// A door between the moon and the interior; TeleportPlayer moves the local player to the paired door.
public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;
    public int audioReverbPreset = -1;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios = new AudioClip[0];
    public Animator thisEntranceAnimator;
    public float timeAtLastUse;

    public bool FindExitPoint()
    {
        exitScript = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e != this && e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        return exitScript != null;
    }

    public void TeleportPlayer()
    {
        if ((exitScript == null && !FindExitPoint()) || exitScript.entrancePoint == null) return;
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null) return;
        p.TeleportPlayer(exitScript.entrancePoint.position);
        p.isInsideFactory = isEntranceToBuilding;
        p.isInHangarShipRoom = false;
        p.isInElevator = false;
    }
}

public class switchToAudio { }

public class AudioReverbTrigger : MonoBehaviour
{
    public bool disableAllWeather;
    public bool enableCurrentLevelWeather;
    public bool insideLighting;
    public bool setInsideAtmosphere;
    public switchToAudio[] audioChanges = new switchToAudio[0];
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}
