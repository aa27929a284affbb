using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Mobs;
using UnityEngine;
using UnityEngine.AI;

// dev: spawn a zombie group inside, look at idle and chase, then at how the zombies follow the player
// outside and back in again.
namespace MineCompany.Dev
{
    static class ZombieTest
    {
        internal static IEnumerator Run(StartOfRound s)
        {
            // Only the local player is tested; every teleport, hit and health reset below acts on
            // this client's controller.
            var p = GameNetworkManager.Instance.localPlayerController;
            var rm = RoundManager.Instance;
            // let the dungeon finish generating first
            for (float w = 0; !rm.dungeonCompletedGenerating && w < 30; w += 0.5f) yield return new WaitForSeconds(0.5f);

            // spawn from an inside node 12 to 25 m off the player that has a complete path to them
            var inDoor = Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0);
            // The player is moved in before the node search, because the 12 to 25 m window is
            // measured from where they stand after the teleport.
            inDoor.TeleportPlayer();
            yield return new WaitForSeconds(1.5f);
            var me = p.transform.position;
            var path = new NavMeshPath();
            // FirstOrDefault yields Vector3.zero when no node qualifies, so the spawn then lands
            // at the navmesh point nearest the origin and the spread figure is measured from it.
            var node = rm.insideAINodes.Select(n => n.transform.position)
                .Where(n => { var dd = Vector3.Distance(n, me); return dd > 12 && dd < 25; })
                .FirstOrDefault(n => NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete);
            // Power and spawn count are read before the spawn so the log shows how much one group
            // adds to each.
            var power = rm.currentEnemyPower;
            var counted = ZombieAI.Type.numberSpawned;
            rm.SpawnEnemyGameObject(rm.GetNavMeshPosition(node), 0f, -1, ZombieAI.Type);
            yield return new WaitForSeconds(1.5f);
            var all = Object.FindObjectsOfType<ZombieAI>().ToList();
            Plugin.Log.LogInfo($"[zombietest] group of {all.Count}: free {all.Count(z => z.removedPowerLevel)}, " +
                $"spread {all.Max(z => Vector3.Distance(z.transform.position, node)):F1} m, power {power} -> {rm.currentEnemyPower}, " +
                $"counted {counted} -> {ZombieAI.Type.numberSpawned}");

            // keep the player alive so the remaining steps can be looked at
            bool alive = true;
            // The coroutine runs on the player and restores health to 100 every frame until the
            // flag is cleared as the run ends; a hit that kills outright within a single frame can
            // still get through.
            p.StartCoroutine(KeepAlive(p, () => alive));
            try
            {
                yield return new WaitForSeconds(1f);
                Plugin.Log.LogInfo($"[zombietest] idle before the hit: {all.Count(z => z.currentBehaviourStateIndex == ZombieAI.Idle)} of {all.Count}");
                // Hitting the zombie nearest the player should switch the group from idle (state 0) to
                // chasing (state 1).
                all.OrderBy(z => Vector3.Distance(z.transform.position, me)).First().HitEnemyOnLocalClient(1, Vector3.forward, p);
                yield return new WaitForSeconds(0.6f);
                Plugin.Log.LogInfo($"[zombietest] hit one: chasing {all.Count(z => z.currentBehaviourStateIndex == ZombieAI.Chase)} of {all.Count}");
                for (float t = 0; t < 8; t += 0.5f)
                {
                    // Dead zombies are left out; Min throws if none are alive.
                    if (all.Where(z => !z.isEnemyDead).Min(z => Vector3.Distance(z.transform.position, p.transform.position)) < 3)
                    { Plugin.Log.LogInfo($"[zombietest] reached the player in {t:F1} s"); break; }
                    yield return new WaitForSeconds(0.5f);
                }
                // The screenshot and speed log use whichever live zombie is closest once the chase
                // wait ends, which need not be the one that was hit.
                var chaser = all.Where(z => !z.isEnemyDead).OrderBy(z => Vector3.Distance(z.transform.position, p.transform.position)).First();
                HerobrineScreen.Aim(p, chaser.eye.position, 1f); yield return null;
                AutoTest.Shot("18-zombies");
                Plugin.Log.LogInfo($"[zombietest] chase speed {chaser.agent.speed} m/s, health {p.health}");
                // kill one follower and see whether the power level goes back with it
                power = rm.currentEnemyPower;
                // Kills a free follower, not the chaser, and throws if there is none; power is re-read
                // first so only this kill shows in the log.
                all.First(z => z.removedPowerLevel && z != chaser).KillEnemyOnOwnerClient(true);
                yield return new WaitForSeconds(0.5f);
                Plugin.Log.LogInfo($"[zombietest] a follower despawned: power {power} -> {rm.currentEnemyPower}");
                // Dead or destroyed zombies are dropped here, so every count after this covers
                // survivors only.
                all = all.Where(z => z != null && !z.isEnemyDead).ToList();

                // outside: wait for a zombie to follow, then move the player 25 m along the navmesh towards the ship
                // and watch what the zombies outside do
                Object.FindObjectsOfType<EntranceTeleport>().First(e => !e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
                yield return new WaitForSeconds(0.5f);
                var outside = p.transform.position;
                var seenOut = -1f;
                // seenOut stays -1 if no zombie comes out within 45 s.
                for (float t = 0; t < 45; t += 0.5f)
                {
                    if (all.Any(z => z != null && z.isOutside)) { seenOut = t; break; }
                    yield return new WaitForSeconds(0.5f);
                }
                Plugin.Log.LogInfo($"[zombietest] first zombie outside after {seenOut:F1} s ({all.Count(z => z != null && z.isOutside)} of {all.Count})");
                var p2p = new NavMeshPath();
                NavMesh.CalculatePath(rm.GetNavMeshPosition(outside), rm.GetNavMeshPosition(s.shipDoorNode.position), NavMesh.AllAreas, p2p);
                var st = outside; float budget = 25;
                // Walks the path corners until 25 m are used up. Legs of 10, 10 and 10 m stop 5 m
                // along the third leg; a shorter path ends at its last corner, and with no path the
                // player stays at the door.
                for (int c = 1; c < p2p.corners.Length && budget > 0; c++)
                {
                    var len = Vector3.Distance(p2p.corners[c - 1], p2p.corners[c]);
                    st = Vector3.MoveTowards(p2p.corners[c - 1], p2p.corners[c], budget);
                    budget -= len;
                }
                p.TeleportPlayer(st);
                Plugin.Log.LogInfo($"[zombietest] walked {Vector3.Distance(outside, p.transform.position):F1} m off towards the ship");
                for (float t = 0; t < 12; t += 2f)
                {
                    yield return new WaitForSeconds(2f);
                    foreach (var z in all.Where(z => z != null && z.isOutside))
                        Plugin.Log.LogInfo($"[zombietest]   {t + 2f:F0} s: zombie {z.NetworkObjectId} {Vector3.Distance(z.transform.position, p.transform.position):F1} m off, " +
                            $"speed {z.agent.velocity.magnitude:F1}, on navmesh {z.agent.isOnNavMesh}, path {z.agent.pathStatus}, moving to player {z.movingTowardsTargetPlayer}");
                }
                // follower is the nearest zombie outside, or null; it is also the one watched for following
                // the player back in.
                var follower = all.Where(z => z != null && z.isOutside).OrderBy(z => Vector3.Distance(z.transform.position, p.transform.position)).FirstOrDefault();
                if (follower != null) { HerobrineScreen.Aim(p, follower.eye.position, 1f); yield return null; AutoTest.Shot("18b-zombie-outside"); }
                Plugin.Log.LogInfo($"[zombietest] 12 s after walking off: outside {all.Count(z => z != null && z.isOutside)}, " +
                    $"nearest {(follower ? Vector3.Distance(follower.transform.position, p.transform.position) : -1):F1} m, chasing {all.Count(z => z != null && z.currentBehaviourStateIndex == ZombieAI.Chase)}");
                // back inside through the door, then see whether the nearest zombie outside follows
                inDoor.TeleportPlayer(); yield return new WaitForSeconds(0.5f);
                Plugin.Log.LogInfo($"[zombietest] back inside: inside factory {p.isInsideFactory}, at {p.transform.position}, dead {p.isPlayerDead}");
                for (float t = 0; t < 45; t += 0.5f)
                {
                    // With no zombie outside, follower is null and this waits the full 45 s.
                    if (follower != null && !follower.isOutside) { Plugin.Log.LogInfo($"[zombietest] back inside after the player in {t:F1} s"); break; }
                    yield return new WaitForSeconds(0.5f);
                }
                if (p.isPlayerDead) Plugin.Log.LogInfo($"[zombietest] player died: {p.causeOfDeath}");
                Plugin.Log.LogInfo($"[zombietest] end: inside {all.Count(z => z != null && !z.isOutside)}, outside {all.Count(z => z != null && z.isOutside)}, player health {p.health}");
            }
            // Clearing the flag ends KeepAlive on its next frame, however the run ends.
            finally { alive = false; }
        }
        static IEnumerator KeepAlive(PlayerControllerB p, System.Func<bool> on) { while (on()) { p.health = 100; yield return null; } }
    }
}
