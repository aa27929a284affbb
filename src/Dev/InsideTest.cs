/*
 * Runs an in-dungeon check as a coroutine: it waits for dungeon generation, sends the local player
 * through the main entrance, then mines ore with a spawned pickaxe, hits a chest, clears a doorway
 * with a shovel and places torches. It logs block and scrap counts before and after each stage and
 * takes a screenshot through AutoTest.Shot. The ore, chest and door stages each pick the nearest
 * group of their kind from the player's position at that moment, so where one stage leaves the
 * player changes which target the next one picks. A missing target logs a warning and the run
 * moves on; only a missing main entrance ends it.
 */
using System.Collections;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MineCompany.Dev;

/// <summary>Enter the dungeon through the main entrance, pick a pickaxe, mine the nearest ore chunk, break the nearest chest,
/// chop through the nearest blocked doorway with a shovel, then place torches on the floor and on a wall.</summary>
internal static class InsideTest
{
    internal static IEnumerator Run(StartOfRound s)
    {
        PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        float waited = 0;
        // Polls every half second for up to 30 seconds (60 polls), then carries on whether or not
        // generation has finished.
        while (!RoundManager.Instance.dungeonCompletedGenerating && waited < 30) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
        Plugin.Log.LogInfo("[insidetest] " + WorldGen.Summary);
        // The entrance with id 0 that leads into the building is taken as the main entrance.
        EntranceTeleport main = Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0);
        if (main == null)
        {
            Plugin.Log.LogWarning("[insidetest] no main entrance");
            yield break;
        }
        main.TeleportPlayer();
        // Gives the teleport time to settle before isInsideFactory is logged.
        yield return new WaitForSeconds(1.5f);

        Plugin.Log.LogInfo($"[insidetest] inside={p.isInsideFactory} at {p.transform.position}");
        McTool pick = (McTool)Content.Spawn(Content.Get("iron_pickaxe"), p.transform.position + Vector3.up, 0, true);
        // One frame passes between spawning the pickaxe and grabbing it.
        yield return null;
        yield return ItemTest.Grab(p, pick);

        // The null filter drops entries that are null or destroyed Unity objects before sorting by
        // squared distance.
        BlockGroup ore = WorldGen.OreChunks.Where(g => g != null).OrderBy(g => (g.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
        if (ore != null)
        {
            // the first ore voxel with an open side face; the player stands square to that face
            Vector3Int cell = default;
            Vector3Int dir = default;
            bool exposed = false;
            // Only horizontal neighbours are checked, so the chosen face is a side face. The
            // exposed flag keeps the first match. If no cell qualifies, cell and dir stay at zero.
            foreach (var kv in ore.Cells.Where(kv => Blocks.IsOre(kv.Value)))
            {
                foreach (Vector3Int n in new[] { Vector3Int.right, Vector3Int.left, new(0, 0, 1), new(0, 0, -1) })
                {
                    if (!exposed && ore.Get(kv.Key + n) == Block.Air) { cell = kv.Key; dir = n; exposed = true; }
                }
            }
            // The block is read before swinging so the log can show what was there and what is
            // left.
            Block mined = ore.Get(cell);
            // Turns the local grid direction into world space. For example, on a chunk yawed 90
            // degrees, a dir of (1,0,0) becomes world (0,0,-1).
            Vector3 outward = ore.transform.TransformDirection(dir);
            yield return AutoTest.Stand(p, ore.Center(cell), 2.3f, outward);
            AutoTest.Shot("11-ore");
            // This count is compared after the swings to show whether mining dropped scrap.
            int scrapBefore = Object.FindObjectsOfType<McScrap>().Length;
            yield return ItemTest.Swing(p, 5);
            yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo($"[insidetest] ore chunk {ore.Id}: mined {mined} at {cell}: now {ore.Get(cell)}; scrap {scrapBefore} -> {Object.FindObjectsOfType<McScrap>().Length}; drop inFactory {Object.FindObjectsOfType<McScrap>().LastOrDefault()?.isInFactory}");
            AutoTest.Shot("11b-ore-mined");
        }
        else { Plugin.Log.LogWarning("[insidetest] no ore chunks"); }

        BlockGroup chest = WorldGen.Chests.Where(g => g != null).OrderBy(g => (g.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
        if (chest != null)
        {
            // corner voxel, faced from the front
            yield return AutoTest.Stand(p, chest.Center(Vector3Int.zero), 2.2f, -chest.transform.forward);
            AutoTest.Shot("12-chest");
            int scrapBefore = Object.FindObjectsOfType<McScrap>().Length;
            yield return ItemTest.Swing(p, 2);
            yield return new WaitForSeconds(1.5f);
            Plugin.Log.LogInfo($"[insidetest] chest {chest.Id}: now {chest.Get(Vector3Int.zero)}; scrap {scrapBefore} -> {Object.FindObjectsOfType<McScrap>().Length}");
            AutoTest.Shot("12b-chest-loot");
        }
        else { Plugin.Log.LogWarning("[insidetest] no chests"); }

        // Drops the pickaxe before the shovel is spawned and grabbed.
        p.DiscardHeldObject();
        yield return new WaitForSeconds(0.5f);

        BlockGroup door = WorldGen.Doors.Where(g => g != null).OrderBy(g => (g.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
        if (door != null)
        {
            // Read before mining so its enabled state afterwards can be logged, or "none" if the
            // door has no obstacle.
            NavMeshObstacle obstacle = door.GetComponent<NavMeshObstacle>();
            Vector3Int cell = new(0, 0, 0);
            yield return AutoTest.Stand(p, door.Center(cell + Vector3Int.up), 2.4f, -door.transform.forward);
            AutoTest.Shot("13-door");

            // Spawns the Shovel from the round's item list and network-spawns it. First throws if
            // no item has that name.
            GameObject swing = Object.Instantiate(s.allItemsList.itemsList.First(it => it.itemName == "Shovel").spawnPrefab, p.transform.position + Vector3.up, Quaternion.identity, RoundManager.Instance.spawnedScrapContainer);
            swing.GetComponent<NetworkObject>().Spawn();
            yield return ItemTest.Grab(p, swing.GetComponent<GrabbableObject>());
            int before = door.Count;
            // Hits the bottom cell of the doorway and then the cell above it, moving in front of
            // each one first.
            foreach (Vector3Int v in new[] { cell, cell + Vector3Int.up })
            {
                yield return AutoTest.Stand(p, door.Center(v), 2f, -door.transform.forward);
                yield return ItemTest.Swing(p, 2);
            }
            yield return null;
            Plugin.Log.LogInfo($"[insidetest] door {door.Id} ({door.transform.lossyScale}): blocks {before} -> {door.Count}; navmesh obstacle {(obstacle != null ? obstacle.enabled.ToString() : "none")}; stock {string.Join(", ", Mining.Stock.Select(kv => kv.Key + "=" + kv.Value))}");
            // Steps back to a wider distance for the screenshot of the opened doorway.
            yield return AutoTest.Stand(p, door.Center(cell + Vector3Int.up), 3f, -door.transform.forward);
            AutoTest.Shot("13b-door-open");
            p.DiscardHeldObject();
            yield return new WaitForSeconds(0.5f);
        }
        else { Plugin.Log.LogWarning("[insidetest] no blocked doorways"); }

        // one torch on the floor, then turn in 45-degree steps until a wall is in reach and place one there
        Mining.AddStock(Block.Torch, 4);
        // Stocks four torches and selects them so Mining.Place has something to place.
        Mining.Selected = Block.Torch;
        if (p.helmetLight != null) { p.helmetLight.enabled = false; }
        Transform cam = p.gameplayCamera.transform;
        // Sets the player's pitch value and the camera angle together to look 55 degrees down at
        // the floor.
        p.cameraUp = 55;
        cam.localEulerAngles = new Vector3(55, 0, 0);
        yield return null;
        bool placedOnTheFloor = Mining.Place(p);
        bool placedOnTheWall = false;
        // Eight 45-degree turns cover a full circle; the loop stops as soon as a wall torch is
        // placed.
        for (int i = 0; i < 8 && !placedOnTheWall; i++)
        {
            p.TeleportPlayer(p.transform.position, true, p.transform.eulerAngles.y + 45);
            yield return new WaitForSeconds(0.2f);
            p.cameraUp = 5;
            cam.localEulerAngles = new Vector3(5, 0, 0);
            yield return null;
            // The raycast with a 4.4 reach checks that a surface is in front of the camera before
            // a placement is tried.
            if (Physics.Raycast(cam.position, cam.forward, 4.4f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) { placedOnTheWall = Mining.Place(p); }
        }
        BlockGroup group = BlockGroup.Resolve(3);
        // A null group is logged with a blank count and an empty cell list.
        Plugin.Log.LogInfo($"[insidetest] torches: floor {placedOnTheFloor}, wall {placedOnTheWall}; fine grid {group?.Count} cells: {string.Join(", ", group?.Cells.Select(kv => kv.Value.ToString()) ?? System.Array.Empty<string>())}; torches {Object.FindObjectsOfType<BlockGroup.TorchHit>().Length} with lights {Object.FindObjectsOfType<BlockGroup.TorchHit>().Count(t => t.GetComponentInChildren<Light>() != null)}");

        // turn around, step back and turn again to look at the placed torches
        p.TeleportPlayer(p.transform.position, true, p.transform.eulerAngles.y + 180);
        yield return new WaitForSeconds(0.3f);
        // After the first half turn, moving 1.5 forward and turning again leaves the player 1.5
        // units behind the starting spot, facing the original direction.
        p.TeleportPlayer(p.transform.position + p.transform.forward * 1.5f, true, p.transform.eulerAngles.y + 180);
        yield return new WaitForSeconds(0.3f);
        p.cameraUp = 20;
        cam.localEulerAngles = new Vector3(20, 0, 0);
        yield return new WaitForSeconds(1.5f);
        AutoTest.Shot("14-torches");
    }
}
