/*
 * Throws an ender pearl or lit TNT that every player sees, by sending a named network message.
 * Throw spawns the local copy and sends it on. When the server receives it, it spawns its own copy
 * and relays it to the other clients, so each machine simulates its own projectile. Update applies
 * gravity and sphere-casts each frame's step. A pearl teleports its thrower on the thrower's own
 * machine when it hits something, while TNT settles, flashes and explodes when the fuse runs out.
 * The handler is registered in StartOfRound.Start and removed before StartOfRound.OnDestroy.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Task = System.Threading.Tasks.Task;
namespace MineCompany.Items;

/// A thrown ender pearl or lit TNT, mirrored to every player over a named message.
[HarmonyPatch]
public class Thrown : MonoBehaviour
{
    public enum Kind : byte { Pearl, Tnt }
    private const string Msg = "MineCompany.Thrown";
    /// <summary>
    /// Gravity is subtracted from velocity.y every frame, in units per second squared. Fuse is the
    /// number of seconds from spawn until TNT explodes.
    /// </summary>
    public const float PearlSpeed = 24f, Gravity = 15f, Fuse = 4f;
    public static float TntSize => Plugin.BlockSize * 0.8f;
    private static Material flash;
    private Kind kind;
    private PlayerControllerB thrower;
    private Vector3 velocity;
    private float born;
    private bool resting;
    /// <summary>
    /// Reused buffer for SphereCastNonAlloc, so no array is allocated each frame. Any hits past the
    /// eighth are dropped.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[8];

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void Register() => NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Msg, (sender, r) =>
    {
        // The read order must match the write order in Send: kind byte, thrower network object id,
        // start position, velocity.
        byte k; r.ReadValueSafe(out k);
        ulong id; r.ReadValueSafe(out id);
        Vector3 from; r.ReadValueSafe(out from);
        Vector3 v; r.ReadValueSafe(out v);
        PlayerControllerB p = null;
        // If the thrower's object is not spawned on this machine, p stays null. The projectile
        // still flies, but Land teleports nobody.
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj))
            obj.TryGetComponent(out p);
        Spawn((Kind)k, p, from, v);
        // Only the server relays, and it leaves out the sender, who already spawned its own copy.
        // Clients that receive the relay do not send it again.
        if (NetworkManager.Singleton.IsServer) Send((Kind)k, id, from, v, sender);          // relay to the others
    });
    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    private static void Unregister() => NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler(Msg);

    /// <summary>
    /// The thrower's copy spawns at once instead of waiting for a network round trip.
    /// </summary>
    internal static void Throw(Kind k, PlayerControllerB p, Vector3 from, Vector3 v)
    {
        Spawn(k, p, from, v);
        Send(k, p.NetworkObjectId, from, v);
    }
    /// <summary>
    /// Setting except to ulong.MaxValue leaves no client out, which is what a new throw needs.
    /// </summary>
    private static void Send(Kind k, ulong id, Vector3 from, Vector3 v, ulong except = ulong.MaxValue)
    {
        var nm = NetworkManager.Singleton;
        using var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
        byte kb = (byte)k; w.WriteValueSafe(in kb); w.WriteValueSafe(in id); w.WriteValueSafe(in from); w.WriteValueSafe(in v);
        if (nm.IsServer)
        {
            // The server leaves out its own id because it has already spawned its copy locally.
            var conns = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId && c != except).ToList();
            if (conns.Count > 0) nm.CustomMessagingManager.SendNamedMessage(Msg, conns, w, NetworkDelivery.ReliableSequenced);
        }
        else nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }

    private static void Spawn(Kind k, PlayerControllerB p, Vector3 from, Vector3 v)
    {
        // Builds a bare visual copy: the mesh and materials from the first MeshRenderer in the
        // item prefab, with no colliders.
        var def = Content.Get(k == Kind.Pearl ? "ender_pearl" : "tnt");
        var g = new GameObject("MineCompany" + (k == Kind.Pearl ? "EnderPearl" : "Tnt"));
        g.transform.position = from;
        var model = new GameObject("Model");
        model.transform.SetParent(g.transform, false);
        var r = def.Prefab.GetComponentInChildren<MeshRenderer>();
        model.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
        var mr = model.AddComponent<MeshRenderer>();
        mr.sharedMaterials = r.sharedMaterials;
        model.transform.localScale =
            Vector3.one * (k == Kind.Tnt ? TntSize / Content.TntItemSize : 1f);

        var t = g.AddComponent<Thrown>();
        t.kind = k; t.thrower = p; t.velocity = v; t.born = Time.time;
        // The renderer and its original materials are kept so Update can swap them while flashing
        // and restore them.
        t.body = mr; t.normal = r.sharedMaterials;
        if (k == Kind.Pearl)
        {
            var snd = McSounds.Get("random/bow");
            if (snd != null) AudioSource.PlayClipAtPoint(snd, from, 0.5f);
        }
        else
        {
            // The looping fuse sound is attached to the object, so it moves with the TNT and stops
            // when the object is destroyed.
            var src = g.AddComponent<AudioSource>();
            src.clip = McSounds.Fuse;
            src.loop = true; src.spatialBlend = 1;
            src.rolloffMode = AudioRolloffMode.Linear; src.maxDistance = 25;
            src.Play();
        }
        Plugin.Log.LogInfo($"{k} from {(p != null ? p.playerUsername : "?")} at {from}");
    }

    private MeshRenderer body;
    private Material[] normal;
    void Update()
    {
        if (kind == Kind.Tnt)
        {
            float age = Time.time - born;
            if (age >= Fuse) { Explode(); return; }
            // Flashing white before it pops (also grows).
            if (flash == null)
            {
                // Made once on first use and shared by every TNT instance.
                flash = new Material(Crafting.BlockMaterial()) { name = "MineCompanyTntFlash" };
                McAssets.Glow(flash, Texture2D.whiteTexture, Color.white, 0.9f);
            }
            // The flash rate doubles after 2.5 s. At age 1.2, Repeat(2.4, 1) is 0.4, so it is on.
            // At age 3.1, Repeat(12.4, 1) is 0.4, so it is on.
            bool on = Mathf.Repeat(age * (age > 2.5f ? 4f : 2f), 1f) < 0.5f;
            body.sharedMaterials = on ? normal.Select(_ => flash).ToArray() : normal;
            // In the last half second the TNT grows by up to 15%. At age 3.9 the scale is 1 + 0.4
            // × 0.3 = 1.12 times its base size.
            body.transform.localScale = Vector3.one * TntSize / Content.TntItemSize
                * (1 + (age > Fuse - 0.5f ? (age - Fuse + 0.5f) * 0.3f : 0));
            // TNT at rest skips motion but keeps flashing and growing until the fuse runs out.
            if (resting) return;
        }
        else
        {
            if (Time.time - born > 6) { Destroy(gameObject); return; }
            body.transform.Rotate(0, 360 * Time.deltaTime, 0);     // the model, not the flight path
        }
        if (Time.time - born > 10) { Destroy(gameObject); return; }

        float dt = Time.deltaTime;
        var from = transform.position;
        velocity.y -= Gravity * dt;
        var step = velocity * dt;
        float rad = kind == Kind.Tnt ? TntSize * 0.45f : 0.1f;
        // A zero-length step skips the cast.
        int n = step.sqrMagnitude < 1e-8f ? 0
            : Physics.SphereCastNonAlloc(from, rad, step.normalized, hits, step.magnitude,
                  StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        // Drops hits with distance 0 at the zero point, which Unity reports for colliders already
        // overlapping the sphere when the cast starts. The nearest remaining hit wins.
        RaycastHit? hit = hits.Take(n).Where(h => h.distance > 0 || h.point != Vector3.zero)
            .OrderBy(h => h.distance).Select(h => (RaycastHit?)h).FirstOrDefault();
        if (hit == null) transform.position = from + step;
        else if (kind == Kind.Pearl) Land(hit.Value);
        else
        {   // TNT comes to rest on a floor, slides along anything steeper, and waits out the fuse
            var h = hit.Value;
            transform.position = from + step.normalized * h.distance;
            // A normal with y greater than 0.5 is within 60° of straight up, so it counts as a
            // floor.
            if (h.normal.y > 0.5f) { resting = true; velocity = Vector3.zero; }
            else velocity = Vector3.ProjectOnPlane(velocity, h.normal);
        }
    }

    /// The thrower is moved to where it lands.
    void Land(RaycastHit h)
    {
        var snd = McSounds.Get(UnityEngine.Random.value < 0.5f ? "mob/endermen/portal" : "mob/endermen/portal2");
        if (snd != null) AudioSource.PlayClipAtPoint(snd, h.point, 0.8f);
        var me = GameNetworkManager.Instance.localPlayerController;
        // Every client runs Land, but only the thrower's own machine moves and damages the
        // thrower.
        if (thrower != null && thrower == me && !me.isPlayerDead)
        {
            var at = h.point + h.normal * 0.4f;     // off the surface, along the normal it landed on
            if (h.normal.y < -0.5f) at += Vector3.down * 1.8f;        // a ceiling: the feet are down there
            else if (h.normal.y < 0.5f) at += Vector3.down * 0.3f;    // a wall: a head-height spot is still the floor
            me.TeleportPlayer(at, false, 0, false, true);
            me.DamagePlayer(5, true, true);
            Plugin.Log.LogInfo($"Ender pearl: {me.playerUsername} to {at}");
        }
        Destroy(gameObject);
    }
    void Explode()
    {
        var at = transform.position;
        Plugin.Log.LogInfo($"TNT exploded at {at}");
        // Each machine spawns the explosion from its own copy. BreakBlocks below runs on the
        // server only, so blocks break just once.
        Landmine.SpawnExplosion(at, true, 3f, 6.5f, 60, 0f);
        var boom = CreeperAI.DetonateSound();
        if (boom != null) AudioSource.PlayClipAtPoint(boom, at, 1f);
        if (NetworkManager.Singleton.IsServer) CreeperAI.BreakBlocks(at, 3.5f);
        Destroy(gameObject);
    }
}
