/*
 * Shop items that each reproduce one Minecraft item's use, built on McShopItem. The base class
 * fills Def, poses the model in first-person view and consumes copies. The static UseUp finds the
 * copy's slot with SlotOf. It then destroys a hand slot, despawns a held storage copy, or clears
 * the storage slot and sends a named Net action, which OnDespawn handles by despawning that
 * network id. Init registers that handler and preloads the sounds. The totem and the shield hook
 * KillPlayer and DamagePlayer with Harmony prefixes.
 */
using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items
{
    /// <summary>Shop tools: each copies one Minecraft item's use.</summary>
    public abstract class McShopItem : GrabbableObject
    {
        public Def Def;
        private const string DespawnAction = "MineCompany.Despawn";
        /// <summary>
        /// Pseudo-index for the storage slot, which lies outside the ItemSlots array.
        /// </summary>
        private const int StorageSlot = 50;

        private void Awake()
        {
            gameObject.hideFlags = HideFlags.None;
        }

        public override void Start()
        {
            Content.IntoShipOnClient(this);
            base.Start();
            if (Def == null)
                Def = Content.Of(itemProperties);
        }

        protected void UseUp()
        {
            var holder = playerHeldBy;
            if (holder == null)
                return;
            UseUp(holder, this);
        }

        /// <summary>Owner: consume the copy. Slots shift on removal, so resolve the index here. Handheld copies are destroyed and synced; a held storage copy is despawned, otherwise the storage slot (index 50) is cleared, the carried weight refunded and the copy despawned network-wide.</summary>
        internal static void UseUp(PlayerControllerB p, GrabbableObject g)
        {
            // Slot -1 means the copy is in neither the hand slots nor storage, so nothing is
            // consumed.
            var slot = SlotOf(p, g);
            if (Plugin.AutoTest)
                Plugin.Log.LogInfo($"{g.itemProperties.itemName} used up: slot {slot} of {p.playerUsername}'s (current {p.currentItemSlot})");
            if (slot < 0)
                return;
            if (slot != StorageSlot)
            {
                p.DestroyItemInSlotAndSync(slot);
                return;
            }
            // A storage copy that is also the held object goes through the held-object despawn
            // instead of the steps below.
            if (p.currentlyHeldObjectServer == g)
            {
                p.DespawnHeldObject();
                return;
            }
            p.ItemOnlySlot = null;
            HUDManager.Instance.itemOnlySlotIcon.enabled = false;
            // Only weight - 1 is refunded, and the result stays between 1 and 10. For example,
            // carry 1.5 with an item of weight 1.2 drops to 1.3.
            p.carryWeight = Mathf.Clamp(p.carryWeight - (g.itemProperties.weight - 1f), 1f, 10f);
            // The copy is made ungrabbable and deactivated before the despawn action is sent.
            g.grabbable = false;
            g.deactivated = true;
            var id = g.NetworkObjectId;
            Net.Action(DespawnAction, w => w.WriteValueSafe(id));
        }

        private static void OnDespawn(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            // An id that is no longer spawned, or that has no GrabbableObject, is ignored, so a
            // repeated message does nothing.
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var n) || !n.TryGetComponent(out GrabbableObject g))
                return;
            // The holder's storage reference is cleared only if it still points at this object.
            if (g.playerHeldBy != null && g.playerHeldBy.ItemOnlySlot == g)
                g.playerHeldBy.ItemOnlySlot = null;
            n.Despawn(destroy: true);
        }

        /// <summary>Index of a held item in the player's slot array; the storage slot is index 50, beyond the array (and HUD).</summary>
        internal static int SlotOf(PlayerControllerB p, GrabbableObject g) => p.ItemOnlySlot == g ? StorageSlot : Array.IndexOf(p.ItemSlots, g);

        protected Transform Eye => playerHeldBy != null ? playerHeldBy.gameplayCamera.transform : null;

        /// <summary>First-person pose: offset follows the look, rotation turns into it.</summary>
        protected void HoldInView(Vector3 offset, Quaternion rotation)
        {
            // Pocketed or dropped items keep the pose the base class gives them.
            if (!isHeld || isPocketed || playerHeldBy == null)
                return;
            var eye = Eye;
            // The offset is in camera space (x right, y up, z forward). For example, (0.32, -0.26,
            // 0.75) sits right of and below the view centre, 0.75 ahead.
            transform.position = eye.TransformPoint(offset);
            transform.rotation = eye.rotation * rotation;
        }

        internal static void Init()
        {
            // Maps DespawnAction, the name UseUp sends, to OnDespawn.
            Net.Actions[DespawnAction] = OnDespawn;
            Sounds();
        }

        private static void Sounds() => McSounds.Load("random/bow", "mob/endermen/portal", "mob/endermen/portal2", "random/fuse", "item/totem/use_totem",
            "item/shield/block1", "item/shield/block2", "item/shield/block3", "item/shield/block4", "item/shield/block5");
    }

    public class EnderPearlItem : McShopItem
    {
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (!IsOwner || !buttonDown || playerHeldBy == null)
                return;
            var eye = Eye;
            // The pearl starts 0.6 units ahead of the eye and flies along the look direction; each
            // throw uses up one copy.
            Thrown.Throw(Thrown.Kind.Pearl, playerHeldBy, eye.position + eye.forward * 0.6f, eye.forward * Thrown.PearlSpeed);
            UseUp();
        }
    }

    public class TntItem : McShopItem
    {
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (!IsOwner || !buttonDown || playerHeldBy == null)
                return;
            var eye = Eye;
            Vector3 at;
            // A hit within 4 units places the TNT half its size plus 0.05 off the surface, so it
            // rests against the surface. With no hit, it goes one unit in front of the holder,
            // raised by its size. It is given zero velocity.
            if (Physics.Raycast(eye.position, eye.forward, out var hit, 4f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                at = hit.point + hit.normal * (Thrown.TntSize * 0.5f + 0.05f);
            else
                at = playerHeldBy.transform.position + playerHeldBy.transform.forward + Vector3.up * Thrown.TntSize;
            Thrown.Throw(Thrown.Kind.Tnt, playerHeldBy, at, Vector3.zero);
            UseUp();
        }
    }

    // save logic: the owner dies -> consume the held copy, restore 30 health, clear bleeding, cancel the kill
    [HarmonyPatch]
    public class TotemItem : McShopItem
    {
        public const int SavedHealth = 30;
        /// <summary>
        /// Glow template for the spark cubes, created on first use. Each cube gets its own copy.
        /// </summary>
        private static Material spark;

        /// <summary>
        /// Harmony prefix: returning false cancels KillPlayer.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        private static bool Save(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            var p = __instance;
            // Only the owning client decides, and only for a living player whose death is allowed.
            if (!p.IsOwner || p.isPlayerDead || !p.AllowPlayerDeath())
                return true;
            // never save while the ship is leaving or when left behind
            var round = StartOfRound.Instance;
            if (round == null || round.shipIsLeaving || causeOfDeath == CauseOfDeath.Abandoned)
                return true;
            // A totem in the storage slot is preferred over one in the hand slots.
            var t = p.ItemOnlySlot is TotemItem ? p.ItemOnlySlot : p.ItemSlots.FirstOrDefault(i => i is TotemItem);
            if (t == null)
                return true;
            UseUp(p, t);
            p.health = SavedHealth;
            p.MakeCriticallyInjured(false);
            HUDManager.Instance.UpdateHealthUI(p.health, false);
            HUDManager.Instance.SetCracksOnVisor(p.health);
            // Reports the restored health to the server with zero damage.
            p.DamagePlayerServerRpc(0, p.health);
            Plugin.Log.LogInfo($"Totem of Undying: {p.playerUsername} saved from {causeOfDeath}");
            // Runs on the player, so the effect continues after the totem copy is gone.
            p.StartCoroutine(Pop(p));
            return false;
        }

        /// <summary>The item floats up in front of the camera, sparks burst out, everything scales down and flies apart.</summary>
        private static IEnumerator Pop(PlayerControllerB p)
        {
            var sound = McSounds.Get("item/totem/use_totem");
            if (sound != null)
                AudioSource.PlayClipAtPoint(sound, p.transform.position + Vector3.up);
            var def = Content.Get("totem_of_undying");
            var eye = p.gameplayCamera.transform;
            var totem = new GameObject("TotemPop");
            totem.transform.SetParent(eye, false);
            totem.AddComponent<MeshFilter>().sharedMesh = def.Prefab.GetComponentInChildren<MeshFilter>().sharedMesh;
            Renderer r = totem.AddComponent<MeshRenderer>();
            r.sharedMaterial = def.Prefab.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (spark == null)
            {
                spark = new Material(Crafting.BlockMaterial()) { name = "MineCompanyTotemSpark" };
                McAssets.Glow(spark, Texture2D.whiteTexture, Color.white, 0.8f);
            }
            // 28 spark cubes, each paired with a velocity. Every third cube (10 of them) is gold
            // and the rest are green.
            var bits = new (Transform, Vector3)[28];
            for (var i = 0; i < bits.Length; i++)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so the sparks block nothing.
                UnityEngine.Object.Destroy(b.GetComponent<Collider>());
                var mat = new Material(spark);
                var col = i % 3 == 0 ? new Color(0.95f, 0.85f, 0.2f) : new Color(0.4f, 0.9f, 0.2f);
                mat.SetColor("_BaseColor", col); mat.SetColor("_EmissiveColor", col * 0.8f);
                b.GetComponent<MeshRenderer>().sharedMaterial = mat;
                b.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                b.transform.position = p.transform.position + Vector3.up * 1.2f;
                b.transform.localScale = Vector3.one * 0.06f;
                // Each velocity is a random direction at 2 to 4 units per second, plus 2 upward.
                bits[i] = (b.transform, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 4f) + Vector3.up * 2f);
            }
            for (var t = 0f; t < 1.6f; t += Time.deltaTime)
            {
                var f = t / 1.6f;
                // The totem rises from 0.25 below to 0.10 above eye level over the first half with
                // a sine ease-out, then holds. At f = 0.25 it is about level with the eye.
                totem.transform.localPosition = new Vector3(0f, -0.25f + 0.35f * Mathf.Sin(Mathf.Min(f * 2f, 1f) * Mathf.PI * 0.5f), 0.7f);
                totem.transform.localRotation = Quaternion.Euler(0f, Mathf.Sin(f * Mathf.PI * 3f) * 25f, 0f);
                // Full size until f = 0.8, then it shrinks linearly; at f = 0.9 it is half size.
                totem.transform.localScale = Vector3.one * (f < 0.8f ? 1f : (1f - f) * 5f);
                foreach (var (bt, vel) in bits)
                {
                    if (bt == null)
                        continue;
                    // The downward term grows with t and pulls the sparks down like gravity.
                    bt.position += (vel + Vector3.down * 3f * t) * Time.deltaTime;
                    bt.localScale = Vector3.one * 0.06f * (1f - f);
                }
                yield return null;
            }
            UnityEngine.Object.Destroy(totem);
            foreach (var (bt, _) in bits)
            {
                if (bt != null)
                {
                    // Each bit's material is its own copy, so it goes with the bit.
                    UnityEngine.Object.Destroy(bt.GetComponent<MeshRenderer>().sharedMaterial);
                    UnityEngine.Object.Destroy(bt.gameObject);
                }
            }
        }
    }

    public class BowItem : McShopItem
    {
        /// <summary>
        /// The battery charge holds arrows left as a fraction of this number.
        /// </summary>
        public const int Arrows = 20;
        /// <summary>
        /// Index 0 is the idle mesh and indexes 1 to 3 are the draw stages.
        /// </summary>
        internal static Mesh[] Stages;
        private MeshFilter filter;
        /// <summary>
        /// Time the draw began, or -1 when the bow is not drawn.
        /// </summary>
        private float drawStart = -1f;

        public override void Start()
        {
            base.Start();
            filter = GetComponentInChildren<MeshFilter>();
            // fresh copies carry the full magazine (the HUD shows the battery bar as arrows left)
            insertedBattery ??= new Battery(false, 1f);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (buttonDown)
            {
                drawStart = Time.time;
                return;
            }
            // A release with no recorded press, such as after pocketing or dropping, does nothing.
            if (drawStart < 0f)
                return;
            // A full draw takes one second. Holding 0.4 s gives draw 0.4, and a release under 0.1
            // s shoots nothing.
            var draw = Mathf.Clamp01((Time.time - drawStart) / 1f);
            drawStart = -1f;
            if (IsOwner && playerHeldBy != null && draw > 0.1f)
                Fire(draw);
        }

        private void Fire(float draw)
        {
            var eye = Eye;
            // Force is 1 below half draw, 2 below 0.99 and 3 at full draw. Speed goes from 10 to
            // 40, reaching 25 at half draw.
            var force = draw < 0.5f ? 1 : draw < 0.99f ? 2 : 3;
            Arrow.Shoot(playerHeldBy, eye.position + eye.forward * 0.5f, eye.forward * Mathf.Lerp(10f, 40f, draw), force);
            // A charge of 1 gives 20 - 1 = 19 arrows left and a new charge of 0.95; a charge of
            // 0.5 gives 9 and 0.45. The count never goes below 0.
            var left = Mathf.Max(0, Mathf.RoundToInt(insertedBattery.charge * Arrows) - 1);
            insertedBattery.charge = left / (float)Arrows;
            insertedBattery.empty = left == 0;
            // Sent as a percentage, so 19 arrows is sent as 95.
            SyncBatteryServerRpc(left * 100 / Arrows);
            Plugin.Log.LogInfo($"Bow: {playerHeldBy.playerUsername} shot (draw {draw:F2}, force {force}), {left} arrows left");
        }

        public override void PocketItem()
        {
            drawStart = -1f;
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            drawStart = -1f;
            base.DiscardItem();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // three-step pull; while drawing the bow comes up closer to the view
            var draw = drawStart < 0f ? -1f : Time.time - drawStart;
            if (filter != null && Stages != null)
                filter.sharedMesh = Stages[draw < 0f ? 0 : draw < 0.3f ? 1 : draw < 0.65f ? 2 : 3];
            var offset = draw < 0f ? new Vector3(0.32f, -0.26f, 0.75f) : new Vector3(0.14f, -0.12f, 0.7f);
            HoldInView(offset, Quaternion.Euler(0, 0, 45));
        }
    }

    // block: hold the raised item to stop melee hits from a close enemy in front
    [HarmonyPatch]
    public class ShieldItem : McShopItem
    {
        /// <summary>
        /// Speed is halved while blocking, and Unslow divides by the same factor to restore it.
        /// </summary>
        private const float Slow = 0.5f;
        private bool raised;
        private float raise;
        /// <summary>
        /// Kept so that the speed restore goes to the same player after a change of holder.
        /// </summary>
        private PlayerControllerB slowed;
        /// <summary>
        /// While true, Guard lets every hit through unchanged.
        /// </summary>
        internal static bool Bypass;

        public override void ItemActivate(bool used, bool buttonDown = true) => raised = buttonDown;

        public override void PocketItem()
        {
            raised = false;
            Unslow();
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            raised = false;
            Unslow();
            base.DiscardItem();
        }

        public override void Update()
        {
            base.Update();
            if (!IsOwner)
                return;
            var blocking = raised && isHeld && !isPocketed && playerHeldBy != null && !playerHeldBy.isPlayerDead;
            // Setting slowed stops the factor from being applied again on every frame.
            if (blocking && slowed == null)
            {
                slowed = playerHeldBy;
                slowed.movementSpeed *= 1f - Slow;
            }
            else if (!blocking || slowed != playerHeldBy)
                Unslow();
        }

        private void Unslow()
        {
            if (slowed != null)
                slowed.movementSpeed /= 1f - Slow;
            slowed = null;
        }

        public override void OnDestroy()
        {
            Unslow();
            base.OnDestroy();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // Raise eases toward its target at 6 per second, so a full raise takes about 0.17 s.
            raise = Mathf.MoveTowards(raise, raised ? 1f : 0f, Time.deltaTime * 6f);
            HoldInView(Vector3.Lerp(new Vector3(-0.5f, -0.42f, 0.85f), new Vector3(-0.24f, -0.24f, 0.8f), raise), Quaternion.Slerp(Quaternion.Euler(10, 35, 0), Quaternion.identity, raise));
        }

        /// <summary>A facing-cone block: a direction of zero is never blocked.</summary>
        internal static bool Blocks(PlayerControllerB p, Vector3 travel)
        {
            // The shield must be held, raised and at least halfway up.
            if (p == null || p.currentlyHeldObjectServer is not ShieldItem s || !s.raised || s.raise < 0.5f)
                return false;
            // from points back toward the source, flattened to the ground. A source straight ahead
            // (0 degrees) is blocked; one at the side (90 degrees) is not.
            var from = -travel;
            from.y = 0f;
            var look = p.transform.forward;
            look.y = 0f;
            return from.sqrMagnitude > 1e-4f && Vector3.Angle(look, from) < 60f;
        }

        internal static void Clank(PlayerControllerB p)
        {
            // The int overload excludes the upper bound, so this picks block1 to block5.
            var clip = McSounds.Get("item/shield/block" + UnityEngine.Random.Range(1, 6));
            if (clip != null)
                AudioSource.PlayClipAtPoint(clip, p.transform.position + Vector3.up, 0.9f);
        }

        /// <summary>
        /// Harmony prefix: returning false drops the hit, and damageNumber can be reduced in place.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        private static bool Guard(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            var p = __instance;
            if (Bypass || fallDamage || !p.IsOwner || p.currentlyHeldObjectServer is not ShieldItem s || !s.raised)
                return true;
            // blasts still hurt half as much
            if (causeOfDeath == CauseOfDeath.Blast)
            {
                // Integer halving with a minimum of 1: 7 becomes 3, and 1 stays 1.
                damageNumber = Mathf.Max(1, damageNumber / 2);
                return true;
            }
            if (causeOfDeath is CauseOfDeath.Drowning or CauseOfDeath.Suffocation or CauseOfDeath.Electrocution or CauseOfDeath.Burning or CauseOfDeath.Gravity)
                return true;
            // melee: blocking needs a live attacker close and in front
            var round = RoundManager.Instance;
            // Finds the nearest living enemy. If none is within 4.5 units, the hit goes through.
            var foe = round == null ? null : round.SpawnedEnemies.Where(e => e != null && !e.isEnemyDead).OrderBy(e => Vector3.Distance(e.transform.position, p.transform.position)).FirstOrDefault();
            if (foe == null || Vector3.Distance(foe.transform.position, p.transform.position) > 4.5f)
                return true;
            if (!Blocks(p, p.transform.position - foe.transform.position))
                return true;
            Clank(p);
            Plugin.Log.LogInfo($"Shield: blocked {damageNumber} from {foe.enemyType.enemyName}");
            return false;
        }
    }
}
