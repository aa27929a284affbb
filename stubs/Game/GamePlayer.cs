// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB) and its helpers.
// Plain: fields the plug-in reads; Update walks, falls and uses the held item (see there), DamagePlayer lowers health,
// KillPlayer kills, BeginGrabObject takes the prop in view; Harmony targets are NoInlining.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A pared-down player controller. Update moves the owned, living player by input and a fall speed
/// capped at -50, and passes ActivateItem presses and releases to the held item. DamagePlayer
/// clamps health and calls KillPlayer at zero, which refreshes StartOfRound.allPlayersDead. The
/// slot methods write ItemSlots together with currentlyHeldObjectServer.
/// </summary>
public enum CauseOfDeath
{
    Unknown, Gravity, Blast, Suffocation, Mauling,
    Drowning, Abandoned, Electrocution, Burning, Snipped
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath = CauseOfDeath.Unknown;
        public bool criticallyInjured;
        public Camera gameplayCamera;
        public Transform playerEye;
        public CharacterController thisController;
        public Light helmetLight;
        public QuickMenuManager quickMenuManager;
        public TextMeshProUGUI cursorTip;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public bool isClimbingLadder;
        public bool disableLookInput;
        public bool disableMoveInput;
        public float cameraUp;
        public Vector2 moveInputVector;
        public float carryWeight = 1f;
        public float movementSpeed = 4.6f;
        public float fallValue;
        public float fallValueUncapped;
        public EnemyAI inAnimationWithEnemy;
        public PlayerControllerB spectatedPlayerScript;

        /// The game's frame for the player: the ship flags follow the ship's bounds; the player it controls uses
        /// the held item on the ActivateItem action (press, then release) and walks by moveInputVector, falling
        /// under gravity, through its controller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var round = StartOfRound.Instance;
            if (round != null)
            {
                isInHangarShipRoom = round.shipInnerRoomBounds.bounds.Contains(transform.position);
                isInElevator = round.shipBounds.bounds.Contains(transform.position);
            }
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            var use = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("ActivateItem");
            if (currentlyHeldObjectServer != null && use != null)
            {
                if (use.WasPressedThisFrame()) currentlyHeldObjectServer.UseItemOnClient(true);
                else if (use.WasReleasedThisFrame()) currentlyHeldObjectServer.UseItemOnClient(false);
            }
            if (thisController == null || inSpecialInteractAnimation || isClimbingLadder) return;
            fallValue = thisController.isGrounded ? -1f : Mathf.Max(fallValue - 9.81f * Time.deltaTime, -50f);
            var walk = disableMoveInput ? Vector3.zero : (transform.right * moveInputVector.x + transform.forward * moveInputVector.y) * movementSpeed;
            thisController.Move((walk + Vector3.up * fallValue) * Time.deltaTime);
        }

        /// <summary>
        /// The body is empty here, while the game's LateUpdate does the player's per-frame upkeep.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }

        public bool AllowPlayerDeath()
        {
            var round = StartOfRound.Instance;
            return round == null || round.allowLocalPlayerDeath;
        }

        /// Lowers health; at 0 the player dies.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 20)
                criticallyInjured = true;
        }

        /// <summary>
        /// This only sets health on this instance and sends nothing, whereas in the game it is a
        /// ServerRpc that carries the new health to the server.
        /// </summary>
        public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount) => health = newHealthAmount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            var round = StartOfRound.Instance;
            if (round != null)
                round.allPlayersDead = System.Array.TrueForAll(round.allPlayerScripts, p => p == null || p.isPlayerDead || !p.isPlayerControlled);
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false,
            bool enableController = true)
        {
            transform.position = pos;
            ResetFallGravity();
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void ResetFallGravity() { fallValue = 0f; fallValueUncapped = 0f; }

        /// <summary>
        /// This tests only the distance and the angle from the eye's forward direction and ignores
        /// layerMask, whereas the game's check also casts a line, so walls block sight.
        /// </summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            var eye = playerEye != null ? playerEye : transform;
            var to = pos - eye.position;
            if (to.magnitude > range) return false;
            if (proximityAwareness > 0f && to.magnitude < proximityAwareness) return true;
            return Vector3.Angle(eye.forward, to) <= width;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            if (slot < 0 || slot >= ItemSlots.Length) return;
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != ItemSlots[slot]) currentlyHeldObjectServer.PocketItem();
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.EquipItem();
        }

        public float grabDistance = 3f;
        public int interactableObjectsMask = 832;

        /// The grab key: the prop the camera looks at (tag PhysicsProp) goes into the first empty slot, in hand.
        public void BeginGrabObject()
        {
            var cam = gameplayCamera.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, grabDistance, interactableObjectsMask)
                || hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp")) return;
            var g = hit.collider.GetComponent<GrabbableObject>();
            int slot = System.Array.IndexOf(ItemSlots, null);
            if (g == null || !g.grabbable || g.isHeld || slot < 0) return;
            g.playerHeldBy = this;
            g.isHeld = true;
            g.parentObject = transform.Find("HolderServer");
            g.GrabItem();
            SwitchToItemSlot(slot, g);
        }

        /// Drops the held item at the player's feet.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default,
            bool matchRotationOfParent = true)
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            int slot = System.Array.IndexOf(ItemSlots, g);
            if (slot >= 0) ItemSlots[slot] = null;
            currentlyHeldObjectServer = null;
            g.parentObject = null;
            g.transform.SetParent(null, true);
            g.transform.position = placeObject ? placePosition : transform.position;
            g.DiscardItem();
        }

        public void DespawnHeldObject()
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            DestroyItemInSlotAndSync(System.Array.IndexOf(ItemSlots, g));
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            if (itemSlot < 0 || itemSlot >= ItemSlots.Length) return;
            var g = ItemSlots[itemSlot];
            ItemSlots[itemSlot] = null;
            if (g == null) return;
            if (currentlyHeldObjectServer == g) currentlyHeldObjectServer = null;
            g.playerHeldBy = null;
            g.isHeld = false;
            Object.Destroy(g.gameObject);
        }
    }
}
