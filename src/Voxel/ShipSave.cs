/*
 * Keeps the ship's block edits across sessions by adding Harmony postfixes to the game's save,
 * load and reset routines. Saving flattens every cell of the Ship and ShipFine groups into one int
 * array, stored under a single key in the current save file. Loading replays that array through
 * BlockGroup.Apply, and resetting the ship forgets and empties both groups. Clients that are not
 * the server call Net.RequestEdits a few seconds after the round starts.
 */
using System.Linq;
using HarmonyLib;
using Unity.Netcode;

namespace MineCompany.Voxel;
// Ship edits are saved in the game's own save file and sent to late joiners.
[HarmonyPatch]
internal static class ShipSave
{
    /// <summary>
    /// Only these groups are saved and cleared; on load, records for any other group are skipped.
    /// </summary>
    private static readonly int[] groups = { BlockGroup.Ship, BlockGroup.ShipFine };
    private const string Key = "MineCompany.ShipBlocks";

    [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip))]
    private static void Save(GameNetworkManager __instance)
    {
        // Only the host writes, and challenge files never get saved ship blocks.
        if (!__instance.isHostingGame || StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
        // Each cell becomes five ints: group, x, y, z and the block through a byte cast, so Stone
        // at (1,2,3) in Ship stores Ship, 1, 2, 3, (int)Stone.
        var flat = new System.Collections.Generic.List<int>();
        foreach (int room in groups)
            if (BlockGroup.All.TryGetValue(room, out var world) && world != null)
                foreach (var kv in world.Cells) { flat.Add(room); flat.Add(kv.Key.x); flat.Add(kv.Key.y); flat.Add(kv.Key.z); flat.Add((byte)kv.Value); }
        try
        {
            // With no cells the key is deleted, so blocks from an earlier save are not loaded
            // again.
            if (flat.Count == 0) ES3.DeleteKey(Key, __instance.currentSaveFileName); else ES3.Save(Key, flat.ToArray(), __instance.currentSaveFileName);
            Plugin.Log.LogInfo($"Saved {flat.Count / 5} ship blocks");
        }
        catch (System.Exception e) { Plugin.Log.LogError("Ship blocks could not be saved: " + e); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
    private static void Load()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        try
        {
            if (!ES3.KeyExists(Key, file)) return;
            int[] d = ES3.Load<int[]>(Key, file);
            // Steps by whole five-int records; a trailing partial record is ignored because i + 4
            // must still be a valid index.
            for (int i = 0; i + 4 < d.Length; i += 5)
                if (groups.Contains(d[i])) BlockGroup.Apply(d[i], new UnityEngine.Vector3Int(d[i + 1], d[i + 2], d[i + 3]), (Block)d[i + 4]);
            // This count includes every record in the array, even those skipped for belonging to
            // another group.
            Plugin.Log.LogInfo($"Loaded {d.Length / 5} ship blocks");
        }
        catch (System.Exception e) { Plugin.Log.LogError("Ship blocks could not be loaded: " + e); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    private static void Reset()
    {
        int cleared = 0;
        foreach (int room in groups)
        {
            BlockGroup.Forget(room);
            if (!BlockGroup.All.TryGetValue(room, out var world) || world == null) continue;
            // Keys are copied into a list first, so Cells is not being enumerated while Set writes
            // Air into the world.
            foreach (var p in world.Cells.Select(kv => kv.Key).ToList()) { world.Set(p, Block.Air); cleared++; }
        }
        if (cleared > 0) Plugin.Log.LogInfo($"Fired: {cleared} ship blocks cleared");
    }

    // A client joining mid-session asks the host for the edits.
    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void AskOnJoin(StartOfRound __instance)
    {
        // Runs only on clients that are not the server.
        if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer) __instance.StartCoroutine(AskSoon());
    }
    private static System.Collections.IEnumerator AskSoon()
    {
        // Waits three seconds of scaled game time before sending the request.
        yield return new UnityEngine.WaitForSeconds(3f);
        Net.RequestEdits();
    }
}
