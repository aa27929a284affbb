/*
 * Runs a scripted wither test as a coroutine on the local player and reports each outcome through
 * Log. Run first waits for dungeon generation. It then spawns a wither skeleton inside, builds T
 * shapes of soul sand and skulls cell by cell with BuildT through Net.Edit, and drives the
 * resulting wither through timed checks. Count gives before-and-after item totals around each kill
 * or edit. The local flag alive is read by ScaryTest.KeepAlive for the whole run and cleared when
 * the run ends or stops early.
 */
using System.Collections;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using MineCompany.Mobs;
using MineCompany.Voxel;
using MineCompany.Items;

namespace MineCompany.Dev;

/// <summary>
/// Scripted run of the wither skeleton and the wither. A wither skeleton is spawned and
/// reacts to noise, then it is killed. Soul sand is laid with a wither skull on it and the
/// sand is mined away. The T is built outside, where a wither rises and is hit, fights a
/// zombie and the player, and takes arrows with and without armour. The T is then built
/// in a cavern and inside away from the caverns. Engine logs are tagged [wither].
/// </summary>
internal static class WitherTest
{
    static void Log(string s)
    {
        Plugin.Log.LogInfo("[wither] " + s);
    }

    static int Count(string id)
    {
        // Scans every GrabbableObject in the scene on each call, so the result is a snapshot;
        // callers wait after a kill or edit before recounting so that drops have appeared.
        return UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Count(g => g.itemProperties == Content.Get(id)?.Item);
    }

    // soul sand at the foot and across the bar, then the three skulls one at a time
    static IEnumerator BuildT(BlockGroup g, Vector3Int foot)
    {
        // With foot (10,5,3) this lays sand at (10,5,3), (9,6,3), (10,6,3) and (11,6,3), then
        // skulls at (9,7,3), (10,7,3) and (11,7,3).
        Net.Edit(g, foot, Block.SoulSand, false);
        for (int a = -1; a <= 1; a++) Net.Edit(g, foot + new Vector3Int(a, 1, 0), Block.SoulSand, false);
        // The shape is complete only when the third skull is placed, and the whole build takes
        // about 0.8 s of waits.
        yield return new WaitForSeconds(0.2f);
        for (int x = -1; x <= 1; x++)
        {
            Net.Edit(g, foot + new Vector3Int(x, 2, 0), Block.WitherSkull, false);
            yield return new WaitForSeconds(0.2f);
        }
    }

    internal static IEnumerator Run(StartOfRound s)
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        var rm = RoundManager.Instance;
        // Polls every 0.5 s for at most 30 s, then carries on even if generation never finished.
        for (var t = 0f; !rm.dungeonCompletedGenerating && t < 30f; t += 0.5f) yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(2f);

        var level = s.currentLevel;
        var skullDef = Content.Get("wither_skeleton_skull");
        // Rarity is logged as 0 when the skull is not in this level's scrap list.
        Log($"skull scrap rarity {level.spawnableScrap.FirstOrDefault(x => x.spawnableItem == skullDef.Item)?.rarity ?? 0}; "
            + $"skulls lying about {Count("wither_skeleton_skull")}; soul sand heaps {WorldGen.SoulSand.Count} ({WorldGen.SoulSand.Count(g => g.Inside)} inside, "
            + $"{WorldGen.SoulSand.Sum(g => g.Count)} blocks); wither skeletons in the list {level.Enemies.Any(e => e.enemyType == WitherSkeletonAI.Type)}");

        // ---------- the wither skeleton ----------
        var alive = true;
        // The lambda captures alive, so setting it to false in the early exit or the finally ends
        // the keep-alive coroutine.
        player.StartCoroutine(ScaryTest.KeepAlive(player, () => alive));
        try
        {
            // First throws if no main entrance with entrance id 0 exists, which ends the run
            // before anything is spawned.
            UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
            yield return new WaitForSeconds(1.5f);

            var me = player.transform.position;
            var path = new NavMeshPath();
            // Picks the inside AI node whose navmesh position has a complete path to the player
            // and whose distance is closest to d. With nodes at 5, 11 and 20 m and d = 12, the 11
            // m node wins. The player position is fixed at the time of the call to pos, and First
            // throws if no node is reachable.
            Vector3 pos(float d) => rm.insideAINodes.Select(n => rm.GetNavMeshPosition(n.transform.position))
                .Where(n => NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - d)).First();
            rm.SpawnEnemyGameObject(pos(12f), 0f, -1, WitherSkeletonAI.Type).TryGet(out var w, null);
            var wsAI = w.GetComponent<WitherSkeletonAI>();
            yield return new WaitForSeconds(4f);
            Log($"4 s near a still player ({Vector3.Distance(wsAI.transform.position, player.transform.position):F1} m): state {wsAI.currentBehaviourStateIndex}");

            // -1 means the event never happened within the loop.
            float listening = -1f, hunting = -1f, withered = -1f;
            var hits = ScaryTest.Hits;
            for (float t = 0f; t < 20f; t += 0.1f)
            {
                // Mathf.Repeat makes a noise on the first tick of each 1.5 s window while the
                // skeleton is not hunting. Because t builds up in 0.1 steps, the windows are
                // approximate.
                if (hunting < 0f && Mathf.Repeat(t, 1.5f) < 0.1f) rm.PlayAudibleNoise(player.transform.position, 25f, 0.8f, 0);
                // The log reads state 2 as listening and state 1 as hunting.
                if (listening < 0f && wsAI.currentBehaviourStateIndex == 2) listening = t;
                if (hunting < 0f && wsAI.currentBehaviourStateIndex == 1) hunting = t;
                if (withered < 0f && WitherEffect.On) { withered = t; AutoTest.Shot("w1-withered"); }
                // The loop stops 3 s after the wither effect starts, or after 20 s if it never
                // starts.
                if (withered >= 0f && t - withered > 3f) break;
                yield return new WaitForSeconds(0.1f);
            }
            Log($"noises: listening after {listening:F1} s, hunting after {hunting:F1} s, withered after {withered:F1} s, player hit {ScaryTest.Hits - hits} times, health now {player.health}");

            var skullsBefore = Count("wither_skeleton_skull");
            wsAI.KillEnemyOnOwnerClient(false);
            yield return new WaitForSeconds(1.5f);
            Log($"killed: skulls {skullsBefore} -> {Count("wither_skeleton_skull")}");

            // ---------- the fabrication T ----------
            player.TeleportPlayer(s.outsideShipSpawnPosition.position);
            player.isInsideFactory = false;
            yield return new WaitForSeconds(1.5f);
            var blocksOut = BlockGroup.Resolve(2);
            // Aims 14 m forward of the ship spawn, snapped to the navmesh within 8 m.
            var ground = rm.GetNavMeshPosition(s.outsideShipSpawnPosition.position + Vector3.forward * 14f, default, 8f);
            // Casts down from 3 m above to land on the real collider surface. If the cast misses,
            // the navmesh point is kept.
            if (Physics.Raycast(ground + Vector3.up * 3f, Vector3.down, out var gh, 10f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) ground = gh.point;
            // The 0.1 m lift keeps the lookup off the boundary of the cell below the surface.
            var foot = blocksOut.CellAt(ground + Vector3.up * 0.1f);
            // soul sand with a skull sitting on it, then the sand is mined from under the skull
            var sand = foot + new Vector3Int(4, 0, 0);
            Net.Edit(blocksOut, sand, Block.SoulSand, false);
            Net.Edit(blocksOut, sand + Vector3Int.up, Block.WitherSkull, false);
            yield return new WaitForSeconds(0.5f);
            var skullsThere = Count("wither_skeleton_skull");
            // The true flag here differs from the false used when placing blocks. The log then
            // compares the skull block and skull items before and after the sand is removed.
            Net.Edit(blocksOut, sand, Block.Air, true);
            yield return new WaitForSeconds(1f);
            Log($"mined the soul sand under a skull: skull block {blocksOut.Get(sand + Vector3Int.up)}, skull items {skullsThere} -> {Count("wither_skeleton_skull")}");

            // Destroyed entries compare equal to null in Unity, so only live withers are counted.
            var withersBefore = WitherAI.All.Count(x => x != null);
            yield return BuildT(blocksOut, foot);
            yield return new WaitForSeconds(0.5f);
            // The newly formed wither is taken to be the last non-null entry.
            var witherOut = WitherAI.All.LastOrDefault(x => x != null);
            Log($"T outside: withers {withersBefore} -> {WitherAI.All.Count(x => x != null)}; T blocks left {blocksOut.Get(foot)} {blocksOut.Get(foot + new Vector3Int(0, 2, 0))}");
            // None of the later steps can run without a wither.
            if (witherOut == null) { alive = false; yield break; }

            // hit while rising
            var rising = witherOut.enemyHP;
            witherOut.HitEnemyOnLocalClient(3, Vector3.forward, player, true, -1);
            yield return new WaitForSeconds(0.2f);
            Log($"hit while rising: HP {rising} -> {witherOut.enemyHP}, bar {(WitherBar.Shown() == witherOut ? "shown" : "not shown")} at {witherOut.Health01:F2}");
            // The player is moved 25 m back, and the zombie is spawned 9 m to the wither's right.
            player.TeleportPlayer(rm.GetNavMeshPosition(witherOut.transform.position + Vector3.back * 25f, default, 6f));
            var zpos = rm.GetNavMeshPosition(witherOut.transform.position + Vector3.right * 9f, default, 6f);
            rm.SpawnEnemyGameObject(zpos, 0f, -1, ZombieAI.Type).TryGet(out var z, null);
            var zombie = z.GetComponent<EnemyAI>();
            for (float t = 0f; t < 10f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            Log($"after rising: state {witherOut.currentBehaviourStateIndex}, size {witherOut.Model.localScale.x:F2}, player health {player.health}");
            AutoTest.Shot("w2-wither");

            // the wither held in front of the player with the helmet light on, the screen aimed at it
            player.helmetLight.enabled = true;
            // Flattens the facing to the horizontal plane so the held point is 9 m ahead and 1.5 m
            // up.
            var hb = player.transform.forward; hb.y = 0f; hb.Normalize();
            var hbAt = player.transform.position + hb * 9f + Vector3.up * 1.5f;
            // Each frame for 1.5 s, the wither is pinned at that point facing the player, and the
            // screen is aimed 2 m above it.
            for (float t = 0f; t < 1.5f; t += Time.deltaTime) { witherOut.transform.position = hbAt; witherOut.transform.rotation = Quaternion.LookRotation(-hb); HerobrineScreen.Aim(player, hbAt + Vector3.up * 2f, 1f); yield return null; }
            AutoTest.Shot("w2b-close");
            player.helmetLight.enabled = false;

            // the zombie
            var zHP = zombie.enemyHP; hits = ScaryTest.Hits;
            // Waits up to 15 s, or less if the zombie dies.
            for (float t = 0f; t < 15f && !zombie.isEnemyDead; t += 0.5f) yield return new WaitForSeconds(0.5f);
            Log($"vs the zombie: zombie HP {zHP} -> {zombie.enemyHP}, dead {zombie.isEnemyDead}");

            // ...and the player
            for (float t = 0f; t < 12f && ScaryTest.Hits == hits; t += 0.5f) yield return new WaitForSeconds(0.5f);
            Log($"vs the player: hit {ScaryTest.Hits - hits} times, withered {WitherEffect.On}, health {player.health}");
            player.TeleportPlayer(rm.GetNavMeshPosition(witherOut.transform.position + Vector3.back * 7f, default, 6f));
            yield return new WaitForSeconds(0.3f);

            // ---------- arrows, without and with its armour ----------
            void Shoot()
            {
                // The arrow starts 2 m along the line from the camera to a point 2 m above the
                // wither, with a speed of 50.
                var from = player.gameplayCamera.transform.position; var to = witherOut.transform.position + Vector3.up * 2f;
                Arrow.Shoot(player, from + (to - from).normalized * 2f, (to - from).normalized * 50f, 2);
            }
            var hpWas = witherOut.enemyHP;
            for (int i = 0; i < 2; i++) { Shoot(); yield return new WaitForSeconds(1f); }
            Log($"2 arrows unarmoured: HP {hpWas} -> {witherOut.enemyHP}");

            // below half health it is armoured
            witherOut.enemyHP = Plugin.WitherHP / 2 - 1;
            // The wait gives the armour a chance to take effect before the next two arrows.
            yield return new WaitForSeconds(0.5f);
            hpWas = witherOut.enemyHP;
            for (int i = 0; i < 2; i++) { Shoot(); yield return new WaitForSeconds(1f); }
            Log($"2 arrows armoured ({witherOut.Armored}): HP {hpWas} -> {witherOut.enemyHP}");
            AutoTest.Shot("w3-armoured");

            var dashed = 0;
            // Sampled every 0.25 s, so 60 samples cover 15 s, and dividing by 4 turns samples into
            // seconds.
            for (float t = 0f; t < 15f; t += 0.25f) { if (witherOut.currentBehaviourStateIndex == WitherAI.Dash) dashed++; yield return new WaitForSeconds(0.25f); }
            Log($"armoured for 15 s: {dashed/4f:F1} s dashing, player health {player.health}");
            var nstarsBefore = Count("nether_star");
            witherOut.KillEnemyOnOwnerClient(false);
            yield return new WaitForSeconds(2f);
            Log($"killed: Nether stars {nstarsBefore} -> {Count("nether_star")}, bar {(WitherBar.Shown() != null ? "still shown" : "gone")}");

            // ---------- the T in a cavern ----------
            _ = rm.dungeonGenerator.Generator.CurrentDungeon.AllTiles;
            var inCavern = WorldGen.SoulSand.FirstOrDefault(g => g != null && g.Inside);
            if (inCavern != null)
            {
                // The T foot goes 3 cells above the highest soul sand cell, so the whole shape
                // sits above the heap.
                var top = inCavern.Cells.Where(kv => kv.Value == Block.SoulSand).Select(kv => kv.Key).OrderByDescending(k => k.y).First();
                var cell = top + new Vector3Int(0, 3, 0);
                // Null when the heap is not inside a cavern; the bounds check below then never
                // counts an exit.
                var bounds = WitherAltar.CavernAt(inCavern.transform.position);
                player.TeleportPlayer(rm.GetNavMeshPosition(inCavern.Center(top) + Vector3.forward * 6f, default, 6f));
                player.isInsideFactory = true;
                yield return new WaitForSeconds(1f);
                withersBefore = WitherAI.All.Count(x => x != null);
                yield return BuildT(inCavern, cell);
                yield return new WaitForSeconds(0.5f);
                // Dead withers are skipped, so the outdoor wither killed earlier is not picked up.
                var witherHere = WitherAI.All.LastOrDefault(x => x != null && !x.isEnemyDead);
                Log($"T in a cavern ({bounds?.size}): withers {withersBefore} -> {WitherAI.All.Count(x => x != null)}");
                if (witherHere != null)
                {
                    // how often it leaves the cavern's bounds
                    var outside = 0;
                    // Fifty checks at 0.5 s intervals, which matches the "of 50" in the log.
                    for (float t = 0f; t < 25f; t += 0.5f)
                    {
                        if (bounds.HasValue && !bounds.Value.Contains(witherHere.transform.position)) outside++;
                        yield return new WaitForSeconds(0.5f);
                    }
                    AutoTest.Shot("w4-cavern");
                    Log($"25 s in the cavern: outside its bounds {outside} of 50 checks, state {witherHere.currentBehaviourStateIndex}, player health {player.health}");
                    witherHere.KillEnemyOnOwnerClient(true);
                    yield return new WaitForSeconds(1f);
                }
            }
            else Log("no soul sand heap inside");

            // ---------- and at a place inside that is not a cavern ----------
            var outsideCave = BlockGroup.All.Values
                .FirstOrDefault(g => g != null && g.Inside && !WitherAltar.CavernAt(g.transform.position).HasValue && g.Count > 0);
            if (outsideCave != null)
            {
                // Builds 3 cells above the highest cell of any block type in that group.
                var cell = outsideCave.Cells.Select(kv => kv.Key).OrderByDescending(k => k.y).First() + new Vector3Int(0, 3, 0);
                var withersNow = WitherAI.All.Count(x => x != null && !x.isEnemyDead);
                yield return BuildT(outsideCave, cell);
                yield return new WaitForSeconds(0.5f);
                // Reports whether the centre skull cell still holds a skull block after the build.
                Log($"T outside the caverns ({outsideCave.name}): withers {withersNow} -> {WitherAI.All.Count(x => x != null && !x.isEnemyDead)}, skulls still there {outsideCave.Get(cell + new Vector3Int(0, 2, 0)) == Block.WitherSkull}");
            }
        }
        // Ends the keep-alive coroutine started before the skeleton test, however the run ends.
        finally { alive = false; }
    }
}
