using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
///  An arrow in flight, fired by a Skeleton or by a player with the Bow. Every machine flies its own copy of the
///  shot: the host deals the hits on enemies, and the hit player's own machine deals the hit on that player.
/// </summary>
[HarmonyPatch]
public class Arrow : MonoBehaviour
{
    private const string Msg = "MineCompany.Arrow";
    internal static void Init()
    {
    }

    //  every shot goes out to the other machines over a named message; the host passes shots from a guest's
    //  player on to the rest.
    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    static void Register()
    {
        // Feuds are cleared whenever the round starts so no entry outlives the mobs it names.
        Feuds.Clear();
        NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Msg, (sender, r) =>
        {
            r.ReadValueSafe(out byte who);
            r.ReadValueSafe(out ulong netObj);
            r.ReadValueSafe(out Vector3 from);
            r.ReadValueSafe(out Vector3 velocity);
            r.ReadValueSafe(out byte force);
            SkeletonAI shooter = null;
            PlayerControllerB archer = null;
            // If the shooter's object is not spawned here, both stay null and the arrow still
            // flies, as one with no shooter.
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(netObj, out var shooterObj))
                if (who == 1) shooterObj.TryGetComponent(out archer);
                else shooterObj.TryGetComponent(out shooter);
            //  the host takes a player's shot only from that player's own client
            if (who == 1 && NetworkManager.Singleton.IsServer && (archer == null || shooterObj.OwnerClientId != sender))
                return;
            Spawn(shooter, archer, from, velocity, force);
            //  and out to the rest of us if it came from someone's own client
            if (who == 1 && NetworkManager.Singleton.IsServer)
                Send(who, netObj, from, velocity, force, sender);
        });
    }

    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    static void Unregister()
    {
        NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler(Msg);
    }

    internal static void Fire(SkeletonAI s, Vector3 from, Vector3 v)
    {
        Spawn(s, null, from, v, 1);
        // The shooting machine flies its own arrow at once and sends the shot to the rest rather
        // than waiting for it to come back.
        Send(0, s.NetworkObjectId, from, v, 1);
    }

    internal static void Shoot(PlayerControllerB p, Vector3 from, Vector3 v, int force)
    {
        Spawn(null, p, from, v, force);
        Send(1, p.NetworkObjectId, from, v, (byte)force);
    }

    static void Send(byte fromPlayer, ulong id, Vector3 from, Vector3 v, byte force, ulong except = ulong.MaxValue)
    {
        var net = NetworkManager.Singleton;
        // Sixty-four bytes holds the message: one byte, an eight-byte id, two twelve-byte vectors
        // and one byte, 34 bytes in all.
        using (var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
        {
            w.WriteValueSafe(fromPlayer); w.WriteValueSafe(id);
            w.WriteValueSafe(from); w.WriteValueSafe(v); w.WriteValueSafe(force);
            if (net.IsServer)
            {
                // The host never sends to itself, and leaves out the client the shot came from,
                // which already flies its own copy.
                var to = net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId && c != except).ToList();
                // With no guests connected, nothing is sent.
                if (to.Count > 0) net.CustomMessagingManager.SendNamedMessage(Msg, to, w);
            }
            else
                net.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w);
        }
    }

    //  The damage a player's arrow deals to a player, by how strongly the bow was drawn
    private static int PlayerDamage(int force) => force >= 3 ? 25 : force == 2 ? 18 : 10;
    static void Spawn(SkeletonAI s, PlayerControllerB p, Vector3 from, Vector3 v, int force)
    {
        // The mesh and material are built once, the first time any arrow spawns, and then shared
        // by every arrow.
        if (mesh == null)
        {
            var tex = McAssets.Texture("item/arrow");
            mesh = ItemMesh.Build(tex);
            material = new Material(Crafting.BlockMaterial()) { name = "MineCompanyArrow" };
            material.SetTexture("_BaseColorMap", tex);
            material.SetTexture("_MainTex", tex);
        }
        var arrow = new GameObject("MineCompanyArrow");
        arrow.transform.position = from;
        arrow.transform.rotation = Quaternion.LookRotation(v);
        var model = new GameObject("Model");
        model.transform.SetParent(arrow.transform, false);
        //  the arrow is drawn as a plane (it is a flat texture) turned diagonal in the inventory, so in the world
        //  its long side has to be turned to point the way it flies and it has to be seen on both sides of it
        model.transform.localRotation = Quaternion.Inverse(
            Quaternion.LookRotation(new Vector3(1, 1, 0).normalized, new Vector3(-1, 1, 0).normalized));
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = material;

        var a = arrow.AddComponent<Arrow>();
        a.shooter = s;
        a.archer = p;
        // Force is kept within 1 to 3; it is also the damage dealt to enemies, and for a player's
        // shot the network carries it as a byte.
        a.force = Mathf.Clamp(force, 1, 3);
        a.velocity = v;
        a.born = Time.time;
        var bow = McSounds.Get("random/bow");
        if (bow != null)
        {
            if (s != null) s.creatureSFX.PlayOneShot(bow);
            else if (p != null) AudioSource.PlayClipAtPoint(bow, from, 0.8f);
        }
    }

    readonly RaycastHit[] hits = new RaycastHit[16];

    public const float Gravity = 6f;
    //  players and enemies; the walls come with the room mask
    static readonly int mask = (1 << 3) | (1 << 19);
    static Mesh mesh;
    static Material material;

    SkeletonAI shooter;
    PlayerControllerB archer;
    int force = 1;
    Vector3 velocity;
    float born, stuck = -1;
    //  an enderman dodges at most one arrow every half second; the arrow flies on through it
    float dodged;

    void Update()
    {
        if (stuck >= 0f) { if (Time.time - stuck > 10f) Destroy(gameObject); return; }
        // An arrow that has not stuck lasts six seconds.
        if (Time.time - born > 6f) { Destroy(gameObject); return; }
        var dt = Time.deltaTime;
        var pos = transform.position;
        // The step uses the velocity from before gravity is applied this frame, so the sweep
        // matches the distance the arrow is then moved by below.
        var move = velocity * dt;
        velocity.y -= Gravity * dt;
        var layers = mask | StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // The sweep runs from the current position along this frame's move, so a fast arrow cannot
        // pass through a thin collider between frames; at most sixteen hits are seen per frame.
        var n = Physics.SphereCastNonAlloc(pos, 0.08f, move.normalized, hits, move.magnitude,
            layers, QueryTriggerInteraction.Collide);
        //  the nearest thing in the way first - walls included, so a player behind a wall cannot be hit
        foreach (var h in hits.Take(n).OrderBy(h => h.distance))
        {
            var col = h.collider;
            if (col.isTrigger)
            {
                var det = col.GetComponent<EnemyAICollisionDetect>();
                if (det == null || det.mainScript == null || det.mainScript == shooter || det.mainScript.isEnemyDead)
                    continue;
                if (det.mainScript is EndermanAI enderman)
                {
                    // Only the host makes the enderman dodge, and any later hit on it within half
                    // a second is ignored so the arrow passes through instead of hitting it.
                    if (!NetworkManager.Singleton.IsServer || Time.time <= dodged) continue;
                    dodged = Time.time + 0.5f;
                    enderman.Dodge();
                    continue;
                }
                //  the Wither's armour turns arrows aside
                if (det.mainScript is WitherAI wither && wither.Armored)
                {
                    var glance = McSounds.Get("random/bowhit" + Random.Range(1, 5));
                    if (glance != null) AudioSource.PlayClipAtPoint(glance, h.point, 0.8f);
                    if (Plugin.AutoTest) Plugin.Log.LogInfo("Arrow: glanced off the Wither's armour");
                    Destroy(gameObject);
                    return;
                }
                //  the host deals the hit; a Skeleton's arrow also sets the mob it hit against that Skeleton
                if (NetworkManager.Singleton.IsServer)
                {
                    // The archer is passed so the hit is credited to the player who shot; for a
                    // Skeleton's arrow it is null.
                    det.mainScript.HitEnemyOnLocalClient(force, velocity.normalized, archer, true, -1);
                    if (shooter != null) Feuds.Start(det.mainScript, shooter);
                }
                // Every machine removes its own copy on an enemy hit, even where no damage is
                // dealt, so all copies vanish at the same spot.
                Hit(h, false);
                return;
            }
            var player = col.GetComponentInParent<PlayerControllerB>();
            if (player != null)
            {
                // An arrow passes through its own archer and through dead players.
                if (player.isPlayerDead || player == archer) continue;
                //  only the hit player's own machine deals the damage, or the shield's clank
                if (player == GameNetworkManager.Instance.localPlayerController)
                {
                    // Bypass is set only around the call and reset in finally, so it cannot stay
                    // set if DamagePlayer throws.
                    if (ShieldItem.Blocks(player, velocity)) ShieldItem.Clank(player);
                    else { ShieldItem.Bypass = true; try { player.DamagePlayer(archer != null ? PlayerDamage(force) : Plugin.SkeletonDamage, true, true, CauseOfDeath.Snipped, 0, false, velocity.normalized * 2f); } finally { ShieldItem.Bypass = false; } }
                }
                Hit(h, false);
                return;
            }
            //  anything else that catches the sphere - the terrain, a wall - stops the arrow; one still inside
            //  its own shooter's body (a skeleton, walking towards its target and through its own model) is not
            //  something it hit
            if (shooter != null && col.transform.IsChildOf(shooter.transform)) continue;
            Hit(h, true);
            return;
        }
        transform.position = pos + move;
        // Below about 0.1 of speed the facing is kept, because a LookRotation of a near-zero
        // vector is unreliable.
        if (velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    void Hit(RaycastHit h, bool wall)
    {
        if (Plugin.AutoTest) Plugin.Log.LogInfo($"Arrow ({(archer != null ? archer.playerUsername : shooter != null ? "skeleton" : "?")}) hit {h.collider.name} (layer {h.collider.gameObject.layer}) after {Time.time - born:F2} s");
        var clip = McSounds.Get("random/bowhit" + Random.Range(1, 5));
        if (clip != null) AudioSource.PlayClipAtPoint(clip, h.point, 0.7f);
        if (!wall) { Destroy(gameObject); return; }
        //  stuck in the wall, sticking out at the angle it flew in, then gone
        transform.position = h.point - velocity.normalized * 0.15f;
        // From here Update only counts the ten seconds before the arrow is removed.
        stuck = Time.time;
    }
}
