/*
 * Runs a scripted skeleton check as a coroutine. It waits for the dungeon and enters through the
 * main entrance, then spawns a skeleton at a visible, reachable spot and logs its behaviour while
 * the player stands, strafes, is rushed and watches a zombie feud. It then repeats the check
 * outside with baboon hawks and daylight. KeepAlive runs on the player at the same time and shares
 * the static hits counter with Run. The captured alive flag stops KeepAlive once Run finishes or
 * its iterator is disposed, because the finally block clears it.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MineCompany.Dev;

/// <summary>
/// "skeleton": a skeleton is spawned ten to fourteen metres away and in
/// view, the local player is kept at full health and the hits are counted, the
/// shooting is photographed, the player strafes and is rushed up close, a
/// zombie is spawned between them and the feud is traced until one dies, and
/// the skeleton's state afterwards is checked. Outside, a skeleton is watched
/// with baboon hawks around it and then left to burn in daylight.
/// </summary>
internal static class SkeletonTest
{
    /// <summary>
    /// Written by KeepAlive and read by Run; each phase sets it to zero before measuring, so the
    /// logged count covers only that phase.
    /// </summary>
    private static int hits;

    internal static IEnumerator Run(StartOfRound s)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        var rm = RoundManager.Instance;
        float t0 = 0f;
        // Polls in half-second steps for up to 30 s, then carries on even if generation has not
        // finished.
        while (!rm.dungeonCompletedGenerating && t0 < 30f) { t0 += 0.5f; yield return new WaitForSeconds(0.5f); }
        Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
        yield return new WaitForSeconds(1.5f);
        // The starting spot is used for the spawn search and is where the player is sent back to
        // after the rush.
        var me = p.transform.position;
        bool alive = true;
        // Started on the player rather than chained here, so it keeps healing every frame while
        // this coroutine waits.
        p.StartCoroutine(KeepAlive(p, () => alive));
        try
        {

            var path = new NavMeshPath();
            // A candidate node must lie 10 to 14 m away in a straight line, have a clear line from
            // 1.5 m above it to the camera, and have a complete navmesh path to the player's
            // snapped position.
            Vector3 sp = rm.insideAINodes
                .Select(n => rm.GetNavMeshPosition(n.transform.position, default, 5f))
                .Where(n => { float d = Vector3.Distance(n, me); return d > 10f && d < 14f
                         && !Physics.Linecast(n + Vector3.up * 1.5f, p.gameplayCamera.transform.position,
                                              s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore); })
                .FirstOrDefault(n => NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me, default, 5f), NavMesh.AllAreas, path)
                                  && path.status == NavMeshPathStatus.PathComplete);
            // FirstOrDefault yields Vector3.zero when nothing qualifies. The fallback then takes
            // the node whose distance is nearest 12 m, so a node at 11.5 m (0.5 off) beats one at
            // 13 m (1 off).
            if (sp == default)
                sp = rm.insideAINodes.Select(n => rm.GetNavMeshPosition(n.transform.position, default, 5f))
                    .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - 12f)).First();

            rm.SpawnEnemyGameObject(sp, 0f, -1, SkeletonAI.Type).TryGet(out NetworkObject skel);
            var sk = skel.GetComponent<SkeletonAI>();
            // Distance and line of sight are recomputed from the chosen point because the fallback
            // point need not meet the search's conditions.
            Plugin.Log.LogInfo($"[skeletontest] skeleton {Vector3.Distance(sp, me):F1} m away, in view {!Physics.Linecast(sp + Vector3.up * 1.5f, p.gameplayCamera.transform.position, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)}");

            // (a) attacks.
            hits = 0;
            float minD = 99f, maxD = 0f;
            bool shot = false;
            // Time is summed from frame deltas, so the loop lasts about 10 s of frames, whatever
            // the frame rate.
            for (float t = 0f; t < 10f; t += Time.deltaTime)
            {
                float d = Vector3.Distance(sk.transform.position, p.transform.position);
                // The first 3 s are left out so the skeleton's approach does not widen the logged
                // distance range.
                if (t > 3f) { minD = Mathf.Min(minD, d); maxD = Mathf.Max(maxD, d); }
                // The screenshot is taken once, after 4 s and only in the Fight state. The frame
                // yielded after aiming lets the camera turn before the shot.
                if (!shot && t > 4f && sk.currentBehaviourStateIndex == SkeletonAI.Fight) { shot = true; HerobrineScreen.Aim(p, sk.eye.position); yield return null; AutoTest.Shot("19-skeleton"); }
                yield return null;
            }
            Plugin.Log.LogInfo($"[skeletontest] standing 10 s: state {sk.currentBehaviourStateIndex}, hit {hits} times, kept {minD:F1}-{maxD:F1} m");

            // (b) strafing.
            hits = 0;
            // Crossing up with the direction to the skeleton gives a horizontal sideways axis.
            var side = Vector3.Cross(Vector3.up, (sk.transform.position - p.transform.position).normalized);
            for (float t = 0f; t < 10f; t += Time.deltaTime)
            {
                // The sine changes sign every 1.2 s: positive for t from 0 to 1.2, negative from
                // 1.2 to 2.4. This flips the strafe direction at 4.6 m/s, with a small downward
                // push added each frame.
                float dir = Mathf.Sign(Mathf.Sin(t * Mathf.PI / 1.2f));
                p.thisController.Move(side * dir * 4.6f * Time.deltaTime + Vector3.down * 0.1f);
                yield return null;
            }
            Plugin.Log.LogInfo($"[skeletontest] strafing 10 s: hit {hits} times");

            // (c) rushed.
            Vector3 rushed = rm.GetNavMeshPosition(sk.transform.position + (p.transform.position - sk.transform.position).normalized * 3f, default, 2f);
            // The target is 3 m from the skeleton on the player's side, snapped to the navmesh
            // within 2 m.
            p.TeleportPlayer(rushed, false, 0f, false, true);
            yield return new WaitForSeconds(3f);
            Plugin.Log.LogInfo($"[skeletontest] rushed to 3 m: 3 s later {Vector3.Distance(sk.transform.position, p.transform.position):F1} m");
            p.TeleportPlayer(me, false, 0f, false, true);
            yield return new WaitForSeconds(2f);

            // (d) the zombie feud, then the state afterwards. The zombie is put
            // between them, in the line of fire.
            Vector3 mid = rm.GetNavMeshPosition(Vector3.Lerp(sk.transform.position, p.transform.position, 0.45f), default, 2f);
            // A lerp factor of 0.45 puts the zombie slightly nearer the skeleton than the player,
            // on the line between them.
            var zomb = Groups.SpawnFree(ZombieAI.Type, mid) as ZombieAI;
            EnemyAI foe = null;
            float tf = 0f;
            // Checks every 0.25 s for up to 20 s. The step is added after each check, so a foe
            // found on the first check logs 0.25 s.
            for (; tf < 20f && foe == null; tf += 0.25f) { foe = Feuds.TargetOf(zomb); yield return new WaitForSeconds(0.25f); }
            Plugin.Log.LogInfo($"[skeletontest] zombie in the line of fire: feud after {tf:F1} s, zombie's foe {(foe == sk ? "the skeleton" : foe?.name ?? "none")}, skeleton's foe {(Feuds.TargetOf(sk) == zomb ? "the zombie" : "none")}, zombie hp {zomb.enemyHP}");
            // The extra 1.5 s lets the fight get under way before the picture.
            if (foe != null) { yield return new WaitForSeconds(1.5f); HerobrineScreen.Aim(p, zomb.eye.position); yield return null; AutoTest.Shot("19b-feud"); }

            float tk = 0f;
            // Waits in half-second steps for up to 25 s, or until either one dies.
            for (; tk < 25f && !zomb.isEnemyDead && !sk.isEnemyDead; tk += 0.5f) yield return new WaitForSeconds(0.5f);
            Plugin.Log.LogInfo($"[skeletontest] fight over after {tk:F1} s: zombie dead {zomb.isEnemyDead}, skeleton dead {sk.isEnemyDead} (hp {sk.enemyHP})");
            // Only a surviving skeleton is given 2 s more to show whether it turns back to the
            // player.
            if (!sk.isEnemyDead)
            {
                yield return new WaitForSeconds(2f);
                Plugin.Log.LogInfo($"[skeletontest] then: skeleton state {sk.currentBehaviourStateIndex}, after the player {sk.targetPlayer == p}");
            }

            // Leaves through the outside side of the main entrance.
            Object.FindObjectsOfType<EntranceTeleport>().First(e => !e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
            yield return new WaitForSeconds(1f);
            // Picks the outside node whose distance from the player is nearest 20 m.
            Vector3 outN = rm.outsideAINodes.Select(n => n.transform.position).OrderBy(n => Mathf.Abs(Vector3.Distance(n, p.transform.position) - 20f)).First();

            // Outside: the no-burn flag keeps the skeleton from catching fire while
            // the baboon hawks are watched, and the burn is turned back on afterwards.
            SkeletonAI.NoBurn = true;
            // The flag is set before the spawn, so the skeleton cannot catch fire while the hawks
            // are watched.
            rm.SpawnEnemyGameObject(rm.GetNavMeshPosition(outN, default, 5f), 0f, -1, SkeletonAI.Type).TryGet(out NetworkObject skel2);
            var sk2 = skel2.GetComponent<SkeletonAI>();
            // The baboon hawk type is the first enemy in any level's lists whose
            // prefab carries the baboon script.
            var baboonType = s.levels.SelectMany(l => l.OutsideEnemies.Concat(l.DaytimeEnemies).Concat(l.Enemies))
                .Select(e => e.enemyType)
                .FirstOrDefault(bl => bl != null && bl.enemyPrefab != null && bl.enemyPrefab.GetComponent<BaboonBirdAI>() != null);
            // The three hawks are placed 120 degrees apart, 9 m out from the node. Spawns that do
            // not resolve are dropped, so the list can hold fewer than three.
            var baboons = Enumerable.Range(0, 3).Select(i => rm.SpawnEnemyGameObject(
                rm.GetNavMeshPosition(outN + Quaternion.Euler(0, i * 120, 0) * Vector3.forward * 9f, default, 4f),
                0f, -1, baboonType)).Select(r => r.TryGet(out NetworkObject n) ? n.GetComponent<BaboonBirdAI>() : null)
                .Where(b => b != null).ToList();
            yield return new WaitForSeconds(12f);
            // A hawk counts as focused when its threat is the skeleton itself or a SkeletonThreat.
            Plugin.Log.LogInfo($"[skeletontest] {baboons.Count} baboon hawks by a skeleton for 12 s: focused on it {baboons.Count(b => b.focusedThreat?.threatScript is SkeletonAI || b.focusedThreat?.threatScript is SkeletonThreat)}, skeleton hp {sk2.enemyHP}, dead {sk2.isEnemyDead}; baboons hp {string.Join(",", baboons.Select(b => b.enemyHP))}");
            if (!sk2.isEnemyDead)
            {
                HerobrineScreen.Aim(p, sk2.eye.position);
                yield return null;
                AutoTest.Shot("19c-baboons");
                // Once burning is allowed again, 7 s of daylight decide whether the skeleton dies.
                SkeletonAI.NoBurn = false;
                yield return new WaitForSeconds(7f);
                Plugin.Log.LogInfo($"[skeletontest] daylight (time {TimeOfDay.Instance.normalizedTimeOfDay:F2}): after 7 s skeleton dead {sk2.isEnemyDead}");
            }
            // Also clears the flag when the skeleton died among the hawks, so both branches leave
            // burning enabled.
            SkeletonAI.NoBurn = false;
        }
        finally { alive = false; }
    }

    /// <summary>
    /// Checks once per frame. Several hits within one frame count as a single hit, and their total
    /// damage is logged. Health is set to 100 every frame, even when no hit was seen.
    /// </summary>
    private static IEnumerator KeepAlive(PlayerControllerB p, System.Func<bool> on)
    {
        while (on())
        {
            if (p.health < 100) { hits++; Plugin.Log.LogInfo($"[skeletontest]   hit: {100 - p.health} damage"); }
            p.health = 100;
            yield return null;
        }
    }
}
