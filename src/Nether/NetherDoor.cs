/*
 * Creates and manages two networked portal doors for the Nether moon, built as building entrances
 * with ids 0 and 1. Init builds the prefabs, and Borrow copies icons and audio settings from the
 * game's own entrance prefab onto them when StartOfRound wakes. On the server, Spawn places fresh
 * instances at NetherWorld's door positions whenever a Nether level finishes generating. Despawn
 * removes them at round end or before a respawn, and the static main and fire fields hold the live
 * instances between those calls.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Nether;

[HarmonyPatch]
internal class NetherDoor : MonoBehaviour
{
    private static GameObject mainPrefab;
    private static GameObject firePrefab;
    private static NetworkObject main;
    private static NetworkObject fire;
    private static bool making;

    internal static void Init()
    {
        mainPrefab = Make("MineCompany_NetherPortal", 0);
        firePrefab = Make("MineCompany_NetherFireExit", 1);
    }

    /// <summary>
    /// Builds one prefab as a hold-to-use trigger: players hold for 1.5 seconds, and then a 1
    /// second cooldown applies. Each event gets a fresh object, so onInteract is never null when
    /// Awake adds to it.
    /// </summary>
    private static GameObject Make(string name, int id)
    {
        GameObject go = NetworkPrefabs.CreateNetworkPrefab(name);
        go.layer = 9;
        go.tag = "InteractTrigger";
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(0.8f, 3.2f, 2.4f);

        InteractTrigger button = go.AddComponent<InteractTrigger>();
        button.hoverTip = "Enter : [LMB]";
        button.holdTip = "";
        button.disabledHoverTip = "";
        button.holdInteraction = true;
        button.timeToHold = 1.5f;
        button.interactable = true;
        button.oneHandedItemAllowed = true;
        button.twoHandedItemAllowed = true;
        button.interactCooldown = true;
        button.cooldownTime = 1.0f;
        button.holdingInteractEvent = new InteractEventFloat();
        button.onInteractEarlyOtherClients = new InteractEvent();
        button.onInteract = new InteractEvent();
        button.onInteractEarly = new InteractEvent();
        button.onStopInteract = new InteractEvent();
        button.onCancelAnimation = new InteractEvent();

        AudioSource audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.maxDistance = 25f;
        audio.rolloffMode = AudioRolloffMode.Linear;

        EntranceTeleport tele = go.AddComponent<EntranceTeleport>();
        tele.isEntranceToBuilding = true;
        tele.entranceId = id;
        tele.audioReverbPreset = 2;
        tele.entrancePointAudio = audio;

        GameObject dest = new GameObject("telePoint");
        dest.transform.SetParent(go.transform, false);
        // Players arrive at telePoint, 2.2 along local x and 1.4 below the trigger's center.
        dest.transform.localPosition = new Vector3(2.2f, -1.4f, 0f);
        tele.entrancePoint = dest.transform;

        // AddComponent fires Awake synchronously; the prefab itself gets no listener.
        making = true;
        go.AddComponent<NetherDoor>();
        making = false;
        return go;
    }

    /// <summary>
    /// Runs for each spawned instance on the server and on clients, and wires a completed hold to
    /// the teleport. The prefab skips this through making.
    /// </summary>
    private void Awake()
    {
        if (making) return;
        gameObject.hideFlags = HideFlags.None;
        var button = GetComponent<InteractTrigger>();
        var et = GetComponent<EntranceTeleport>();
        button.onInteract.AddListener(_ => et.TeleportPlayer());
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Awake")]
    private static void Borrow()
    {
        // Finds the game's registered entrance prefab by name. The null-conditional sends a
        // missing NetworkManager to the warning as well.
        GameObject donor = NetworkManager.Singleton?.NetworkConfig.Prefabs.Prefabs
            .Select(p => p.Prefab)
            .FirstOrDefault(p => p != null && p.name == "EntranceTeleportA"
                              && p.GetComponent<EntranceTeleport>() != null);
        if (donor == null)
        {
            Plugin.Log.LogWarning("Nether: LC's entrance prefab not found; portals will be silent");
            return;
        }
        var et = donor.GetComponent<EntranceTeleport>();
        Plugin.Log.LogInfo($"Nether: LC's inside entrance uses reverb preset {et.audioReverbPreset}");

        var button = donor.GetComponent<InteractTrigger>();
        var donorAudio = donor.GetComponent<AudioSource>();
        // Changes are written to the prefabs, so every instance spawned afterwards carries them.
        foreach (GameObject go in new[] { mainPrefab, firePrefab })
        {
            var tele = go.GetComponent<EntranceTeleport>();
            tele.doorAudios = et.doorAudios;
            var it = go.GetComponent<InteractTrigger>();
            it.hoverIcon = button.hoverIcon;
            it.disabledHoverIcon = button.disabledHoverIcon;
            var audio = go.GetComponent<AudioSource>();
            audio.outputAudioMixerGroup = donorAudio.outputAudioMixerGroup;
            audio.volume = donorAudio.volume;
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(LethalLevelLoader.DungeonLoader), "PatchFireEscapes")]
    private static void FireEscapes(DunGen.DungeonGenerator dungeonGenerator)
    {
        if (!NetherLevel.IsNether) return;
        // On the Nether only, global props with ID 1231 get a count fixed at one, with both min
        // and max set to 1.
        foreach (var prop in dungeonGenerator.DungeonFlow.GlobalProps)
            if (prop.ID == 1231) prop.Count = new DunGen.IntRange(1, 1);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
    private static void Spawn()
    {
        // Only the server spawns, and clients receive the objects through netcode. Despawn first
        // clears portals left from an earlier generation.
        if (!NetherLevel.IsNether || !NetworkManager.Singleton.IsServer) return;
        Despawn();
        main = Place(mainPrefab, NetherWorld.MainDoor, NetherWorld.MainDoorRot);
        fire = Place(firePrefab, NetherWorld.FireDoor, NetherWorld.FireDoorRot);
        Plugin.Log.LogInfo($"Nether: portals spawned at {NetherWorld.MainDoor} and {NetherWorld.FireDoor}");
    }

    private static NetworkObject Place(GameObject prefab, Vector3 at, Quaternion rot)
    {
        // The extra -90 degrees about y is applied after rot, so it turns the portal within the
        // door's own frame.
        GameObject go = Object.Instantiate(prefab, at,
            rot * Quaternion.Euler(0f, -90f, 0f));
        NetworkObject no = go.GetComponent<NetworkObject>();
        // Passing false leaves destroyWithScene off.
        no.Spawn(false);
        return no;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
    internal static void Despawn()
    {
        // Despawn(true) also destroys each object. The fields are cleared even on clients or when
        // nothing was spawned, so the next Spawn starts fresh.
        foreach (var no in new[] { main, fire })
            if (no != null && no.IsSpawned && NetworkManager.Singleton.IsServer)
                no.Despawn(true);
        fire = null; main = null;
    }
}
