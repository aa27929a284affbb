using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
using Quaternion = UnityEngine.Quaternion;

namespace MineCompany.Dev;

/// <summary>
/// "skulluse": what a click with a held wither skeleton skull does. One skull
/// is clicked onto the top of an outside soul sand heap; then a soul sand T is
/// built outside by the ship and in the cavern, three skulls are clicked onto
/// each, and the withers are counted.
/// </summary>
internal static class SkullUseTest
{
    private static void Log(string s) => Plugin.Log.LogInfo($"[skulluse] {s}");

    internal static IEnumerator Run(StartOfRound s)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        var rm = RoundManager.Instance;
        float t0 = 0f;
        while (!rm.dungeonCompletedGenerating && t0 < 30f) { t0 += 0.5f; yield return new WaitForSeconds(0.5f); }
        yield return new WaitForSeconds(2f);
        bool alive = true;
        // The shared keep-alive from the scary test, stopped by clearing alive at the end.
        p.StartCoroutine(ScaryTest.KeepAlive(p, () => alive));

        // A soul sand heap outside; the feet are put on the floor by a
        // raycast down.
        var heap = WorldGen.SoulSand.FirstOrDefault(g => g != null && !g.Inside);
        if (heap == null) { Log("no outside soul sand heap"); alive = false; yield break; }
        // The highest soul sand cell of the heap, so the skull is clicked onto its top face.
        Vector3Int top = heap.Cells.Where(kv => kv.Value == Block.SoulSand).Select(kv => kv.Key).OrderByDescending(c => c.y).First();
        // Stands 3.5 m to the side of the heap; a down raycast from 10 m above puts the feet on
        // the ground, and the point is kept as it is if nothing is hit.
        Vector3 fo = heap.Center(new Vector3Int(1, 0, 0)) + heap.transform.right * -3.5f;
        if (Physics.Raycast(fo + Vector3.up * 10f, Vector3.down, out RaycastHit rf, 30f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            fo = rf.point;
        p.TeleportPlayer(fo, true, 0f, false, true);
        yield return new WaitForSeconds(1f);
        yield return Click(p, heap, top, "s1-heap");
        Log($"heap: skull block on top {heap.Get(top + Vector3Int.up) == Block.WitherSkull}, skull items left {Object.FindObjectsOfType<SkullItem>().Length}");

        // Outside next to the ship.
        var ob = BlockGroup.Resolve(2);
        Vector3 o = rm.GetNavMeshPosition(s.outsideShipSpawnPosition.position + Vector3.forward * 14f, default, 8f);
        if (Physics.Raycast(o + Vector3.up * 3f, Vector3.down, out RaycastHit ro, 10f,
            s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) o = ro.point;
        Vector3Int cell = ob.CellAt(o + Vector3.up * 0.1f);
        yield return TByClicks(p, ob, cell, "outside");

        // In the cavern, after any living withers are killed.
        var cave = WorldGen.SoulSand.FirstOrDefault(g => g != null && g.Inside);
        if (cave != null)
        {
            // Withers already alive are killed first so the cavern count starts from those that
            // remain.
            foreach (WitherAI boss in WitherAI.All.Where(x => x != null && !x.isEnemyDead).ToList())
                boss.KillEnemyOnOwnerClient(true);
            Vector3Int c = cave.Cells.Where(kv => kv.Value == Block.SoulSand).Select(kv => kv.Key).OrderByDescending(k => k.y).First();
            p.TeleportPlayer(rm.GetNavMeshPosition(cave.Center(c) + Vector3.forward * 4f, default, 6f), true, 0f, false, true);
            // Set by hand because a teleport to a point inside does not pass through an entrance.
            p.isInsideFactory = true;
            yield return new WaitForSeconds(1f);
            yield return TByClicks(p, cave, c + Vector3Int.up, "cavern");
        }
        else Log("no soul sand heap inside");
        alive = false;
    }

    /// <summary>
    /// Builds a soul sand T at the foot cell through Net, clicks a skull onto
    /// each of its three top cells, photographs the last one, and logs whether
    /// the withers came and the T was used up.
    /// </summary>
    private static IEnumerator TByClicks(PlayerControllerB p, BlockGroup g, Vector3Int foot, string where)
    {
        // Foot cell plus three cells across the row above make the T; the skulls go one row higher
        // still.
        Net.Edit(g, foot, Block.SoulSand);
        for (int x = -1; x <= 1; x++) Net.Edit(g, foot + new Vector3Int(x, 1, 0), Block.SoulSand);
        yield return new WaitForSeconds(0.3f);
        // Living withers before the clicks, compared with the count afterwards.
        int withers = WitherAI.All.Count(d => d != null && !d.isEnemyDead);

        // The player stands 2.6 m in front of the T and steps sideways a cell
        // for each skull.
        Vector3 stand = g.Center(foot) - g.transform.forward * 2.6f;
        if (Physics.Raycast(stand + Vector3.up * 2f, Vector3.down, out RaycastHit r, 8f,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            stand = r.point;
        for (int x = -1; x <= 1; x++)
        {
            // Moves one cell width sideways per skull, so each top cell is clicked from straight
            // in front of it.
            p.TeleportPlayer(stand + g.transform.right * x * g.HalfExtents.x * 2f, true, 0f, false, true);
            yield return new WaitForSeconds(0.4f);
            yield return Click(p, g, foot + new Vector3Int(x, 1, 0), x == 1 ? "s2-" + where : null);
            // x runs -1 to 1, so the skulls are logged as 1 to 3.
            Log($"{where}: skull {x + 2} placed {g.Get(foot + new Vector3Int(x, 2, 0)) == Block.WitherSkull}");
        }
        yield return new WaitForSeconds(1f);
        Log($"{where}: withers {withers} -> {WitherAI.All.Count(e => e != null && !e.isEnemyDead)}, T used up {g.Get(foot) == Block.Air}");
    }

    /// <summary>
    /// Spawns a skull, picks it up, aims at the top face of a cell and clicks.
    /// </summary>
    private static IEnumerator Click(PlayerControllerB p, BlockGroup g, Vector3Int cell, string shot)
    {
        // The held item is dropped first so that the grab below takes the new skull.
        if (p.currentlyHeldObjectServer != null) { p.DiscardHeldObject(); yield return new WaitForSeconds(0.3f); }
        var skull = Content.Spawn(Content.Get("wither_skeleton_skull"), p.transform.position + Vector3.up, 0, p.isInsideFactory) as SkullItem;
        yield return new WaitForSeconds(0.5f);
        if (skull == null) { Log("the spawned skull is not a SkullItem"); yield break; }

        var cam = p.gameplayCamera.transform;
        // Makes up to five attempts; each time the skull is held in front of the camera as if
        // already landed, then grabbed.
        for (int tries = 0; tries < 5 && !skull.isHeld; tries++)
        {
            p.cameraUp = 0f;
            cam.localEulerAngles = Vector3.zero;
            for (int k = 0; k < 3; k++)
            {
                skull.fallTime = 1f;
                skull.hasHitGround = true;
                skull.reachedFloorTarget = true;
                skull.transform.position = cam.position + cam.forward * 0.9f;
                // The floor target is set to where the skull now is so it does not fall back to
                // the old spot.
                skull.targetFloorPosition = skull.transform.localPosition;
                yield return null;
            }
            p.BeginGrabObject();
            yield return new WaitForSeconds(1f);
        }
        if (!skull.isHeld) { Log("could not take the skull"); yield break; }

        // Aims just short of the top face so the ray hits that cell's upper side and not the cell
        // next to it.
        Vector3 face = g.Center(cell) + g.transform.up * g.HalfExtents.y * 0.9f;
        Log($"click: eye {cam.position}, face {face} ({Vector3.Distance(cam.position, face):F1} m), cell size {g.HalfExtents * 2f}");

        for (float t = 0f; t < 0.6f; t += Time.deltaTime) { HerobrineScreen.Aim(p, face); yield return null; }
        if (shot != null) { AutoTest.Shot(shot); yield return null; }

        var mouse = UnityEngine.InputSystem.Mouse.current;
        // A press and a release are queued through the input system so the item's use path runs as
        // for a real click, with aim held for three frames between them.
        UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse,
            new UnityEngine.InputSystem.LowLevel.MouseState().WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true));
        for (int tries = 0; tries < 3; tries++) { HerobrineScreen.Aim(p, face); yield return null; }
        UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse,
            new UnityEngine.InputSystem.LowLevel.MouseState().WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, false));
        yield return new WaitForSeconds(0.5f);
    }
}
