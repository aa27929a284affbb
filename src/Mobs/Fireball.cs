/*
 * Spawns and flies ghast fireballs, blaze fireballs and wither skulls, and keeps every machine's
 * copy of each shot in step through one named network message. Fire builds the shot locally and
 * sends a Spawned message under a shared id. Register's handler rebuilds the shot on the receiving
 * machine and, on the host, relays it to the other clients. Each shot moves and collides in its
 * own Update, and Land plays out its explosion, fizz or fire patch before destroying it. A
 * player's Hit on a ghast fireball bounces it locally and sends a Reflected message along the same
 * path.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MineCompany.Mobs
{
    // The shots the nether mobs throw: a ghast's fireball, a blaze's fireball and a wither's
    // skulls. Every machine flies its own copy; a player is hurt only on his own machine and
    // mobs only on the host. A ghast fireball can be knocked back by a player's hit.
    //
    // It flies forward in its own Update and collides with a sphere cast each frame.
    [HarmonyPatch]
    public class Fireball : MonoBehaviour, IHittable
    {
        public enum Kind : byte { Small, Big, WitherSkull, BlueSkull }

        public const float SmallSpeed = 16f;
        public const float BigSpeed = 13f;
        public const float SkullSpeed = 15f;
        public const float BlueSpeed = 7f;

        /// <summary>
        /// Maps shot id to its live component so an incoming Reflected message can find the right
        /// ball; entries are added in Spawn and removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<int, Fireball> live = new Dictionary<int, Fireball>();
        /// <summary>
        /// Built once on the first shot and shared by every later one; big is the same material as
        /// small.
        /// </summary>
        private static Material small, big, skull, blue;
        private static Mesh skullMesh;

        private const string Msg = "MineCompany.Fireball";

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
        private static void Register()
        {
            // Ids from the previous round are dropped before the handler is registered again.
            live.Clear();
            NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Msg,
                (ulong sender, FastBufferReader r) =>
                {
                    // Reads must follow the write order in Send and in the bodies built by Fire
                    // and Hit: op byte, then the int id, then the op's own fields.
                    r.ReadValueSafe(out byte op);
                    r.ReadValueSafe(out int fid);
                    if (op == Spawned)
                    {
                        r.ReadValueSafe(out byte k);
                        r.ReadValueSafe(out ulong owner);
                        r.ReadValueSafe(out Vector3 from);
                        r.ReadValueSafe(out Vector3 v);
                        EnemyAI shooter = null;
                        // The shooter is found by network object id; if it is not spawned here the
                        // shot still flies, with a null shooter.
                        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(owner, out NetworkObject obj))
                            obj.TryGetComponent(out shooter);
                        Spawn(fid, (Kind)k, shooter, from, v);
                        // The host relays to every other client but skips the sender, which
                        // already has its copy.
                        if (NetworkManager.Singleton.IsServer)
                            Send(Spawned, fid, w => { w.WriteValueSafe(ref k); w.WriteValueSafe(ref owner); w.WriteValueSafe(ref from); w.WriteValueSafe(ref v); }, sender);
                    }
                    else
                    {
                        r.ReadValueSafe(out Vector3 at);
                        r.ReadValueSafe(out Vector3 v);
                        // A Reflected message for a shot that has already landed or expired here
                        // is ignored, though the host still relays it.
                        if (live.TryGetValue(fid, out Fireball f) && f != null)
                            f.Bounce(at, v);
                        if (NetworkManager.Singleton.IsServer)
                            Send(Reflected, fid, w => { w.WriteValueSafe(ref at); w.WriteValueSafe(ref v); }, sender);
                    }
                });
        }

        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        private static void Unregister()
        {
            NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler(Msg);
        }

        /// <summary>
        /// On the host the message goes to every connected client except the host itself and the
        /// except id; on a client it goes only to the host, which relays it through the handler
        /// above.
        /// </summary>
        private static void Send(byte op, int fid, Action<FastBufferWriter> body, ulong except = ulong.MaxValue)
        {
            NetworkManager n = NetworkManager.Singleton;
            using FastBufferWriter w = new FastBufferWriter(96, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(ref op);
            w.WriteValueSafe(ref fid);
            body(w);
            if (n.IsServer)
            {
                List<ulong> to = n.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId && c != except).ToList();
                // Sending is skipped when no client is left to receive it, such as a host playing
                // alone.
                if (to.Count > 0)
                    n.CustomMessagingManager.SendNamedMessage(Msg, to, w);
            }
            else
            {
                n.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w);
            }
        }

        // The shot is spawned here and sent on under the same id: from the host to every
        // client, from a client to the host, which passes it on to the other clients. The id
        // carries the firing machine's client id in its top byte, so two machines' ids never meet.
        internal static void Fire(EnemyAI s, Kind k, Vector3 from, Vector3 v)
        {
            // For example, client 2 firing when nextId was 4 gets (2 << 24) | 5 = 33554437; the
            // counter is per machine, so the top byte keeps ids apart.
            int fid = (int)NetworkManager.Singleton.LocalClientId << 24 | ++nextId;
            // The firing machine spawns its own copy at once instead of waiting for the message to
            // come back.
            Spawn(fid, k, s, from, v);
            Send(Spawned, fid, w =>
            {
                byte b = (byte)k;
                w.WriteValueSafe(ref b);
                // The shooter travels as its network object id so the receiver can look it up
                // again.
                ulong o = s.NetworkObjectId;
                w.WriteValueSafe(ref o);
                w.WriteValueSafe(ref from);
                w.WriteValueSafe(ref v);
            });
        }

        private static void Spawn(int fid, Kind k, EnemyAI s, Vector3 from, Vector3 v)
        {
            if (small == null)
            {
                Texture2D t = McAssets.Texture("item/fire_charge", false);
                small = new Material(Crafting.BlockMaterial()) { name = "MineCompanyFireball" };
                small.SetTexture("_BaseColorMap", t);
                small.SetTexture("_MainTex", t);
                McAssets.Glow(small, t, new Color(1f, 0.85f, 0.7f), 0.9f);
                McAssets.Cutout(small, true, 0.5f);
                big = small;
            }
            // Both skull kinds share the mesh, the light colour and the sound, and differ only in
            // material, damage, blast radius and block-breaking radius.
            bool skulled = k == Kind.WitherSkull || k == Kind.BlueSkull;
            GameObject go = new GameObject(k == Kind.Big ? "MineCompanyGhastFireball"
                : skulled ? "MineCompanyWitherSkull" : "MineCompanyBlazeFireball") { layer = 19 };
            go.transform.position = from;
            // A ghast fireball is one block wide and the other kinds are 0.3125 of a block; for
            // skulls the size is used only through the light and collider choices below.
            float size = (k == Kind.Big ? 1f : 0.3125f) * Plugin.BlockSize;
            GameObject quad;
            if (skulled)
            {
                if (skullMesh == null)
                {
                    // The skull shot is a single 8-unit cube scaled by a sixteenth of a block and
                    // then by 0.8.
                    CreeperMesh c = new CreeperMesh(Plugin.BlockSize / 16f * 0.8f, 64);
                    c.Box(new Vector3(-4f, -4f, -4f), new Vector3(8f, 8f, 8f), 0, 35);
                    skullMesh = c.Mesh("MineCompanyWitherSkullShot");
                    skull = WitherAI.Skin("entity/wither/wither", 0.15f);
                    blue = WitherAI.Skin("entity/wither/wither_invulnerable", 0.6f);
                }
                quad = new GameObject("Skull");
                quad.AddComponent<MeshFilter>().sharedMesh = skullMesh;
                quad.AddComponent<MeshRenderer>().sharedMaterial = k == Kind.BlueSkull ? blue : skull;
            }
            else
            {
                quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The primitive's collider is removed so that the quad never blocks or triggers
                // anything; hits are found by the sphere cast in Update.
                UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
                quad.transform.localScale = Vector3.one * size;
                quad.GetComponent<MeshRenderer>().sharedMaterial = k == Kind.Big ? big : small;
            }
            quad.transform.SetParent(go.transform, false);
            quad.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            if (k == Kind.Big)
            {
                // Only the ghast fireball gets a collider of its own, matching Hit, which answers
                // only for Big.
                SphereCollider sc = go.AddComponent<SphereCollider>();
                sc.isTrigger = true;
                sc.radius = size * 0.7f;
                Rigidbody rb = go.AddComponent<Rigidbody>();
                // Kinematic with no gravity, so the body never moves the ball; its position is set
                // only in Update and Bounce.
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(go.transform, false);
            HDAdditionalLightData l = glow.AddHDLight(HDLightTypeAndShape.Point);
            l.SetColor(skulled ? new Color(0.45f, 0.5f, 0.9f) : new Color(1f, 0.5f, 0.2f), -1f);
            // Ghast fireballs shine at 1500 lumens over 10 units, blaze fireballs at 300 and
            // skulls at 120, both over 4.
            l.SetIntensity(k == Kind.Big ? 1500f : skulled ? 120f : 300f, LightUnit.Lumen);
            l.SetRange(k == Kind.Big ? 10f : 4f);
            l.EnableShadows(false);
            Fireball b = go.AddComponent<Fireball>();
            b.id = fid;
            b.kind = k;
            b.shooter = s;
            b.velocity = v;
            b.born = Time.time;
            b.quad = quad.transform;
            // Registering under the id lets a later Reflected message find this ball.
            live[fid] = b;
            if (Plugin.AutoTest)
                Plugin.Log.LogInfo($"Fireball {fid} ({k}) flying from {from}");
            // Copies spawned for a shooter that is not found here fly silently.
            if (s != null)
            {
                AudioClip clip = McSounds.Get(skulled ? "mob/wither/shoot" : "mob/ghast/fireball4");
                if (clip != null)
                    s.creatureSFX.PlayOneShot(clip, k == Kind.Big || skulled ? 1f : 0.5f);
            }
        }

        /// <summary>
        /// At most 16 contacts are read per frame.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private static readonly int enemies = 1 << 19;

        private int id;
        private Kind kind;
        private EnemyAI shooter;
        private Vector3 velocity;
        private float born;
        private bool reflected;
        private Transform quad;

        private void OnDestroy()
        {
            live.Remove(id);
        }

        private void Update()
        {
            // A shot that hits nothing for 12 seconds is removed; Bounce resets this clock.
            if (Time.time - born > 12f)
            {
                Destroy(gameObject);
                return;
            }
            Camera ca = StartOfRound.Instance.activeCamera;
            if (kind == Kind.WitherSkull || kind == Kind.BlueSkull)
            {
                // Skulls face their direction of flight, skipped when nearly stopped so
                // LookRotation gets a usable vector.
                if (velocity.sqrMagnitude > 0.01f)
                    quad.rotation = Quaternion.LookRotation(velocity);
            }
            else if (ca != null)
            {
                // Fireball quads are turned to face the active camera every frame.
                quad.rotation = Quaternion.LookRotation(quad.position - ca.transform.position);
            }
            float dt = Time.deltaTime;
            Vector3 p = transform.position;
            Vector3 step = velocity * dt;
            // Cast radius: 0.5 for a ghast fireball, 0.15 for a blaze fireball, 0.3 for either
            // skull.
            float rad = kind == Kind.Big ? 0.5f : kind == Kind.Small ? 0.15f : 0.3f;
            int n = Physics.SphereCastNonAlloc(p, rad, step.normalized, hits, step.magnitude,
                enemies | 8 | StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Collide);
            // Contacts are sorted nearest first so the first one that counts decides where the
            // shot lands.
            foreach (RaycastHit h in hits.Take(n).OrderBy(h => h.distance))
            {
                Collider c = h.collider;
                if (c.transform == transform)
                    continue; // the one we started inside
                // Trigger colliders count only as enemy hitboxes; any other trigger is passed
                // through.
                if (c.isTrigger)
                {
                    EnemyAICollisionDetect hb = c.GetComponent<EnemyAICollisionDetect>();
                    if (hb == null || hb.mainScript == null || hb.mainScript.isEnemyDead
                        || (hb.mainScript == shooter && !reflected))
                        continue; // the shooter is passed unless the ball was knocked back
                    // Enemy damage is dealt only on the host so each hit lands once: a ghast
                    // fireball hits for 2, or 3 once knocked back; a blaze fireball for 1; a
                    // wither skull for 2 and a blue skull for 3.
                    if (NetworkManager.Singleton.IsServer)
                    {
                        hb.mainScript.HitEnemyOnLocalClient(kind == Kind.Big ? (reflected ? 3 : 2)
                            : kind == Kind.Small ? 1 : kind == Kind.BlueSkull ? 3 : 2, velocity.normalized, null, true);
                        if (shooter != null && hb.mainScript != shooter)
                            Feuds.Start(hb.mainScript, shooter); // and the next thing it sees is what hit it
                    }
                    // Every machine still lands its own copy here, so the explosion, sound and
                    // despawn happen everywhere.
                    Land(h.point, c);
                    return;
                }
                // The shooter's own body never stops the shot.
                if (shooter != null && c.transform.IsChildOf(shooter.transform))
                    continue;
                // Found through the parents, so a hit on any child collider of a player counts as
                // that player.
                PlayerControllerB pl = c.GetComponentInParent<PlayerControllerB>();
                if (pl != null)
                {
                    if (pl.isPlayerDead)
                        continue;
                    // Only the blaze fireball hurts a player directly, and only on that player's
                    // own machine; the other kinds hurt players through their explosion in Land.
                    if (kind == Kind.Small && pl == GameNetworkManager.Instance.localPlayerController)
                    {
                        // A raised shield stops it; otherwise it burns.
                        if (Items.ShieldItem.Blocks(pl, velocity))
                            Items.ShieldItem.Clank(pl);
                        else
                            pl.DamagePlayer(Plugin.BlazeDamage, true, true, CauseOfDeath.Burning, 0, false, velocity.normalized * 2f);
                    }
                }
                // A player hit passes a zero normal, so a blaze shot that strikes a player never
                // leaves a fire patch.
                Land(h.point, c, pl == null ? h.normal : Vector3.zero);
                return;
            }
            // Reached only when nothing in this frame's path stopped the shot.
            transform.position = p + step;
        }

        private void Land(Vector3 at, Collider on, Vector3 normal = default)
        {
            if (Plugin.AutoTest)
                Plugin.Log.LogInfo($"Fireball {id} ({kind}) landed on {on.name} (layer {on.gameObject.layer}) {Vector3.Distance(at, GameNetworkManager.Instance.localPlayerController.transform.position):F1} m from the player");
            if (kind == Kind.Big)
            {
                // The explosion runs on every machine, while blocks are broken only on the host.
                Landmine.SpawnExplosion(at, true, 1.2f, 4.5f, Plugin.GhastDamage);
                AudioClip s = CreeperAI.DetonateSound();
                if (s != null)
                    AudioSource.PlayClipAtPoint(s, at, 0.8f);
                if (NetworkManager.Singleton.IsServer)
                    CreeperAI.BreakBlocks(at, 2f);
            }
            else if (kind == Kind.WitherSkull || kind == Kind.BlueSkull)
            {
                bool blue = kind == Kind.BlueSkull;
                // the withers' own hitboxes are kept out of the blast
                List<Collider> witherBoxes = WitherAI.All.Where(x => x != null).SelectMany(x => x.GetComponentsInChildren<EnemyAICollisionDetect>())
                    .Select(c => c.GetComponent<Collider>()).Where(c => c != null && c.enabled).ToList();
                // The hitboxes are turned back on in finally, so an exception in the explosion
                // cannot leave the withers without them.
                foreach (Collider b in witherBoxes)
                    b.enabled = false;
                try
                {
                    Landmine.SpawnExplosion(at, true, 0f, blue ? 4f : 3f, Plugin.WitherSkullDamage);
                }
                finally
                {
                    foreach (Collider b in witherBoxes)
                        b.enabled = true;
                }
                AudioClip s = CreeperAI.DetonateSound();
                if (s != null)
                    AudioSource.PlayClipAtPoint(s, at, 0.5f);
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                // The distance is taken from one unit above the player's position, within the same
                // 3 or 4 unit radius as the blast.
                if (local != null && !local.isPlayerDead
                    && Vector3.Distance(local.transform.position + Vector3.up, at) < (blue ? 4f : 3f))
                    WitherEffect.Apply(Plugin.WitherSeconds + 2f);
                if (NetworkManager.Singleton.IsServer)
                    CreeperAI.BreakBlocks(at, blue ? 2.6f : 1.4f);
            }
            else
            {
                AudioClip s = McSounds.Get("random/fizz");
                if (s != null)
                    AudioSource.PlayClipAtPoint(s, at, 0.5f);
                // A blaze fireball starts a fire only on a surface facing mostly upward, where a
                // normal's y above 0.6 means a slope under about 53 degrees.
                if (normal.y > 0.6f && shooter is BlazeAI && Plugin.BlazeFirePatches)
                    FirePatch.Start(at);
            }
            Destroy(gameObject);
        }

        // A player's hit knocks a ghast fireball back along his view; the others are told.
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Other kinds, and hits with no player, return false and leave the shot flying.
            if (kind != Kind.Big || playerWhoHit == null)
                return false;
            // The new speed is 1.4 times the ghast fireball speed, 13 × 1.4 = 18.2 units per
            // second, along the hitting player's view.
            Vector3 v = playerWhoHit.gameplayCamera.transform.forward * BigSpeed * 1.4f;
            Bounce(transform.position, v);
            // The current position goes with the new velocity so every copy restarts from the same
            // point.
            Send(Reflected, id, w => { Vector3 p = transform.position; w.WriteValueSafe(ref p); w.WriteValueSafe(ref v); });
            Plugin.Log.LogInfo($"Fireball {id}: knocked back by {playerWhoHit.playerUsername}");
            return true;
        }

        private void Bounce(Vector3 at, Vector3 v)
        {
            transform.position = at;
            velocity = v;
            // Once reflected, the ball can hit its own shooter and deals 3 to enemies instead of
            // 2.
            reflected = true;
            born = Time.time; // a reflected ball gets its life back
            AudioClip c = McSounds.Get("random/bowhit1");
            if (c != null)
                AudioSource.PlayClipAtPoint(c, at, 0.7f);
        }

        internal static void Init()
        {
            // Preloads the clips the shots and fire patches fetch later with McSounds.Get.
            McSounds.Load("mob/ghast/fireball4", "random/fizz", "fire/fire", "mob/wither/shoot");
        }

        /// <summary>
        /// Counts shots fired from this machine; it fills the low bits of each id.
        /// </summary>
        private static int nextId;
        private const byte Spawned = 0, Reflected = 1;
    }

    // A fire patch: where a blaze's shot lands on a floor it burns for a while and hurts the
    // local player who stands in it.
    public class FirePatch : MonoBehaviour
    {
        /// <summary>
        /// Seconds a patch lasts, and the horizontal reach in which it burns the local player.
        /// </summary>
        public const float Life = 3.5f;
        public const float Radius = 0.7f;

        private float born, nextBurn;
        private HDAdditionalLightData glow;

        internal static void Start(Vector3 at)
        {
            float b = Plugin.BlockSize;
            GameObject go = new GameObject("MineCompanyFirePatch");
            go.transform.position = at;
            Material fire = Nether.FortressTiles.FireGlow("fire_0");
            // The four quads share one material.
            for (int i = 0; i < 4; i++)
            {
                // four crossed, slightly tilted quads
                GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(go.transform, false);
                q.transform.localScale = new Vector3(b * 0.9f, b * 1.1f, 1f);
                // Two quads face forward and two are turned 90 degrees, and in each pair one leans
                // 12 degrees forward and the other 12 degrees back.
                q.transform.localRotation = Quaternion.Euler(i % 2 == 0 ? 12f : -12f, i < 2 ? 0f : 90f, 0f);
                q.transform.localPosition = Vector3.up * b * 0.5f;
                Renderer r = q.GetComponent<Renderer>();
                r.sharedMaterial = fire;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            GameObject lg = new GameObject("Glow");
            lg.transform.SetParent(go.transform, false);
            lg.transform.localPosition = Vector3.up * 0.6f;
            FirePatch f = go.AddComponent<FirePatch>();
            f.glow = lg.AddHDLight(HDLightTypeAndShape.Point);
            f.glow.SetColor(new Color(1f, 0.55f, 0.2f), -1f);
            f.glow.SetIntensity(400f, LightUnit.Lumen);
            f.glow.SetRange(5f);
            f.glow.EnableShadows(false);
            f.born = Time.time;
            AudioClip s = McSounds.Get("fire/fire");
            if (s != null)
                AudioSource.PlayClipAtPoint(s, at, 0.6f);
        }

        private void Update()
        {
            float t = Time.time - born;
            if (t > Life)
            {
                Destroy(gameObject);
                return;
            }
            if (glow != null)
                glow.SetIntensity(Mathf.Lerp(400f, 80f, t / Life) * UnityEngine.Random.Range(0.75f, 1.1f), LightUnit.Lumen);
            PlayerControllerB lp = GameNetworkManager.Instance?.localPlayerController;
            // nextBurn starts at zero, so the first contact burns at once and later ones wait half
            // a second.
            if (lp == null || lp.isPlayerDead || Time.time < nextBurn)
                return;
            Vector3 d = lp.transform.position - transform.position;
            // The player must be within 1.2 units above or below and 0.7 units across the ground.
            if (Mathf.Abs(d.y) > 1.2f || new Vector2(d.x, d.z).magnitude > Radius)
                return;
            nextBurn = Time.time + 0.5f;
            // Each burn deals half the blaze damage rounded down, but never less than 1; a blaze
            // damage of 5 burns for 2.
            lp.DamagePlayer(Mathf.Max(1, Plugin.BlazeDamage / 2), true, true, CauseOfDeath.Burning);
        }
    }
}
