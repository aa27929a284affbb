/*
 * Tracks which players carry the silverfish infection as a bitmask, one bit per index in
 * allPlayerScripts. A client's bite report travels through the Net "silverfish-bite" action to
 * ServerBite, which counts bites and sets the player's bit on the second one. Set changes the mask
 * only on the server, and Send applies it locally and broadcasts it, with Update resending it
 * about every five seconds. Update plays chirps for carriers on every peer, and on the server it
 * clears dead carriers, spreads the infection and hatches carriers at the ship. Register and
 * Unregister reset the state around each StartOfRound.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs;

// The silverfish infection. Two bites and a player carries the swarm, passing it
// to anyone standing close who is away from the ship. A carrier who comes back to
// the landed ship hatches two silverfish and is cleared. The server owns the mask
// and sends it to every client.
[HarmonyPatch]
public class Infection : MonoBehaviour
{
    private const string Msg = "MineCompany.Infected";
    /// <summary>
    /// Bit i stands for allPlayerScripts[i]; clients only write it through Apply when the server's
    /// message arrives.
    /// </summary>
    public static ulong Mask; // bit per player
    /// <summary>
    /// Bite count per player index, used only on the server; clearing a player resets it to zero,
    /// so two new bites are needed to reinfect them.
    /// </summary>
    private static readonly Dictionary<int, int> bites = new();
    /// <summary>
    /// Time.time of each player's next chirp; a missing entry means the first chirp has not been
    /// scheduled yet.
    /// </summary>
    private static readonly Dictionary<int, float> nextChirp = new();
    /// <summary>
    /// nextSend is the earliest time for the periodic resend; nextTick spaces the server's spread
    /// checks 0.25 seconds apart.
    /// </summary>
    private static float nextSend, nextTick;
    private static Infection instance;

    /// <summary>
    /// Distance between two players below which the infection passes.
    /// </summary>
    public const float SpreadRange = 2.5f;
    /// <summary>
    /// Distance from the ship door node that still counts as being at the ship.
    /// </summary>
    public const float ShipRange = 8f;

    public static bool IsInfected(PlayerControllerB p) =>
        p != null && (Mask & (1ul << Index(p))) != 0;

    /// <summary>
    /// Gives -1 for a player missing from the array; Set and ServerBite ignore negative indices.
    /// </summary>
    private static int Index(PlayerControllerB p) =>
        Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p);

    private static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    internal static void Init()
    {
        // Reads the player index and then the fish's network object id, in the order Bitten writes
        // them.
        Net.Actions["silverfish-bite"] = (_, r) => { r.ReadValueSafe(out int i); r.ReadValueSafe(out ulong fish); ServerBite(i, fish); };
        // The hidden object survives scene loads, so its Update keeps running between rounds.
        var go = new GameObject("MineCompanyInfection") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        instance = go.AddComponent<Infection>();
    }

    // Every round starts clean; clients take the mask the server sends.
    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void Register()
    {
        Mask = 0;
        bites.Clear();
        NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Msg, (_, r) =>
        {
            r.ReadValueSafe(out ulong m);
            Apply(m);
        });
    }

    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    private static void Unregister()
    {
        Mask = 0;
        bites.Clear();
        // Dropping the handler here pairs with registering it in Register, so each StartOfRound
        // registers it only once.
        NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler(Msg);
    }

    internal static void Bitten(PlayerControllerB p, SilverfishAI fish)
    {
        // Only the index and network id cross the wire; the server resolves both again.
        int i = Index(p);
        ulong id = fish.NetworkObjectId;
        Net.Action("silverfish-bite", w =>
        {
            w.WriteValueSafe(ref i);
            w.WriteValueSafe(ref id);
        });
    }

    private static void ServerBite(int i, ulong fish)
    {
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        // Bites on a player at the ship are not counted, and an out-of-range index is dropped.
        if (i < 0 || i >= all.Length || AtShip(all[i]))
        {
            return;
        }
        // TryGetValue leaves n at 0 on a first bite, so the first bite records 1 and the second
        // reaches the threshold.
        bites.TryGetValue(i, out int n);
        bites[i] = ++n;
        Plugin.Log.LogInfo($"Silverfish: player #{i} bitten ({n})");
        // Later bites on a carrier only raise the count.
        if (n >= 2 && (Mask & (1ul << i)) == 0)
        {
            Set(i, true);
            // The fish leaves the world once it has burrowed in;
            // one that has already died on its own is left alone.
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(fish, out var no) &&
                no.TryGetComponent(out SilverfishAI f) && !f.isEnemyDead)
            {
                f.KillEnemyServerRpc(true);
                Plugin.Log.LogInfo($"Silverfish: burrowed into player #{i}");
            }
        }
    }

    internal static void Set(int i, bool infected)
    {
        if (!IsServer || i < 0) { return; }
        // Example: with Mask 0b0101, infecting player 1 gives 0b0111, and clearing player 2 gives
        // 0b0001.
        ulong m = infected ? Mask | (1ul << i) : Mask & ~(1ul << i);
        // The count is reset before the no-change check, so clearing a clean player still zeroes
        // their bites.
        if (!infected) { bites[i] = 0; }
        if (m == Mask) { return; }
        Plugin.Log.LogInfo($"Silverfish: player #{i} {(infected ? "infected" : "clean")}");
        Send(m);
    }

    private static void Send(ulong m)
    {
        // The change also pushes back the periodic resend by five seconds.
        Apply(m);
        nextSend = Time.time + 5f;
        var net = NetworkManager.Singleton.CustomMessagingManager;
        // Eight bytes hold the single ulong; ReliableSequenced makes clients apply masks in the
        // order they were sent.
        using var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(ref m);
        net.SendNamedMessageToAll(Msg, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void Apply(ulong m) => Mask = m;

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        // A client with an empty mask has no chirps to play, while the server continues so that it
        // can resend.
        if (round == null || (Mask == 0 && !IsServer))
        {
            return;
        }

        for (int i = 0; i < round.allPlayerScripts.Length && Mask != 0; i++)
        {
            PlayerControllerB p = round.allPlayerScripts[i];
            if (!IsInfected(p) || !p.isPlayerControlled || p.isPlayerDead)
            {
                continue;
            }
            // The first time a carrier is seen, only a delay of 4 to 10 seconds is scheduled, and
            // nothing plays yet.
            if (!nextChirp.TryGetValue(i, out float t))
            {
                nextChirp[i] = Time.time + UnityEngine.Random.Range(4f, 10f);
            }
            else if (Time.time >= t)
            {
                nextChirp[i] = Time.time + UnityEngine.Random.Range(8f, 18f);
                // The integer Random.Range excludes its upper bound, so this picks say1 to say4.
                var clip = McSounds.Get("mob/silverfish/say" + UnityEngine.Random.Range(1, 5));
                if (clip != null)
                {
                    AudioSource.PlayClipAtPoint(clip, p.transform.position + Vector3.up, 0.7f);
                }
            }
        }

        if (!IsServer || Time.time < nextTick)
        {
            return;
        }
        nextTick = Time.time + 0.25f;

        // The IsListening check stops sends while networking is not running.
        if (Time.time > nextSend && NetworkManager.Singleton.IsListening)
        {
            Send(Mask);
        }
        if (Mask == 0)
        {
            return;
        }

        PlayerControllerB[] all = round.allPlayerScripts;
        for (int i = 0; i < all.Length; i++)
        {
            if ((Mask & (1ul << i)) == 0)
            {
                continue;
            }
            PlayerControllerB p = all[i];
            if (!p.isPlayerControlled || p.isPlayerDead)
            {
                // Clearing a dead or uncontrolled carrier also resets their bite count.
                Set(i, false);
                continue;
            }
            for (int j = 0; j < all.Length; j++)
            {
                PlayerControllerB q = all[j];
                // Set updates Mask at once, so a player infected here with a higher index can
                // spread it again later in this same pass.
                if (j != i && (Mask & (1ul << j)) == 0 && q.isPlayerControlled && !q.isPlayerDead &&
                    !AtShip(q) && Vector3.Distance(p.transform.position, q.transform.position) < SpreadRange)
                {
                    Set(j, true);
                }
            }
            // Back at the landed ship: the swarm hatches and the player is cleared.
            if (round.shipHasLanded && !round.inShipPhase && round.currentLevel != null &&
                round.currentLevel.spawnEnemiesAndScrap && AtShip(p))
            {
                // This happens only on a level that spawns enemies and scrap.
                Hatch(p);
                Set(i, false);
            }
        }
    }

    /// <summary>
    /// A player inside the factory never counts as at the ship, even near the door.
    /// </summary>
    private static bool AtShip(PlayerControllerB p) =>
        !p.isInsideFactory && (p.isInHangarShipRoom ||
                               Vector3.Distance(p.transform.position, StartOfRound.Instance.shipDoorNode.position) < ShipRange);

    private static void Hatch(PlayerControllerB p)
    {
        for (int i = 0; i < 2; i++)
        {
            // Example: fish 0 lands 1.5 units out at a yaw of 0 ± 40 degrees, and fish 1 lands
            // opposite at 180 ± 40 degrees.
            Vector3 around = p.transform.position +
                             Quaternion.Euler(0f, i * 180f + UnityEngine.Random.Range(-40f, 40f), 0f) * Vector3.forward * 1.5f;
            // The lot drops near the sick player; off the navmesh, at the ship door.
            Vector3 at = RoundManager.Instance.GetNavMeshPosition(around, default, 5f);
            if (!RoundManager.Instance.GotNavMeshPositionResult)
            {
                at = RoundManager.Instance.GetNavMeshPosition(StartOfRound.Instance.shipDoorNode.position, default, 8f);
            }
            Groups.SpawnFree(SilverfishAI.Type, at, UnityEngine.Random.Range(0f, 360f));
        }
        Plugin.Log.LogInfo($"Silverfish: two hatched from {p.playerUsername}");
    }
}
