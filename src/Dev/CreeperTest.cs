/*
 * Spawns Creepers inside the facility around the local player to check two behaviours. A near one
 * is hit four times to see whether it dies. A farther one walks up while the player's back is
 * turned; the player turns at 8 m, the test logs the creeper's top navigation speed while seen and
 * while unseen, and it watches for the Fuse state. Spawn picks an inside AI node within a distance
 * band that has a complete navmesh path to the player. The test first waits up to 30 s for dungeon
 * generation and enters through the main entrance if the player is outside.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;
using MineCompany.Mobs;

namespace MineCompany.Dev
{
    internal static class CreeperTest
    {
        // A Creeper walking at a player who has their back to it, then what it does once they turn to face it.
        internal static IEnumerator Run(StartOfRound s)
        {
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            float wait = 0f;
            // Polls every 0.5 s and carries on after 30 s even if generation has not finished.
            while (!RoundManager.Instance.dungeonCompletedGenerating && wait < 30f) { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            if (!p.isInsideFactory)
            {
                // Uses the entrance with id 0 that leads into the building; if none is found, the
                // null-conditional call does nothing.
                UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
                yield return new WaitForSeconds(1.5f);
            }
            // Captured once; both spawn bands and the later turn-away teleport use this point.
            Vector3 me = p.transform.position;

            CreeperAI c;

            // --- 12 to 25 metres away: hit it four times ------------------------------------------------------
            c = Spawn(me, 12f, 25f);
            yield return new WaitForSeconds(1f);
            if (c != null)
            {
                // Four hits of 1 damage each, 0.3 s apart, credited to the local player.
                for (int i = 0; i < 4; i++) { c.HitEnemyOnLocalClient(1, Vector3.forward, p, true, -1); yield return new WaitForSeconds(0.3f); }
                yield return new WaitForSeconds(1f);
                Plugin.Log.LogInfo($"[creepertest] hit 4 times: dead {c.isEnemyDead}, hp {c.enemyHP}");
            }

            // --- Mid range: start out of sight, close in, then turn to face it ---------------------------------
            c = Spawn(me, 28f, 60f);
            // The second stage needs a creeper to follow, so without one the test ends.
            if (c == null) yield break;
            yield return new WaitForSeconds(0.3f);
            // away points from the creeper to the player, so LookRotation(away) gives a yaw facing
            // away from it; the teleport to the same spot only sets that yaw.
            Vector3 away = me - c.transform.position;
            away.y = 0f;
            p.TeleportPlayer(me, true, Quaternion.LookRotation(away).eulerAngles.y, false, true); // back turned to it

            float t = 0f;
            float maxUnseen = 0f, maxSeen = 0f;
            bool turned = false;
            // Runs at most 40 s in 0.25 s steps and ends early if either the creeper or the player
            // dies.
            while (t < 40f && !c.isEnemyDead && !p.isPlayerDead)
            {
                float dist = Vector3.Distance(c.transform.position, p.transform.position);
                bool seen = p.HasLineOfSightToPosition(c.eye.position, 60f, 80);
                // The agent's speed is recorded as the largest seen so far in whichever bucket
                // matches the current line of sight.
                if (seen) maxSeen = Mathf.Max(maxSeen, c.agent.speed); else maxUnseen = Mathf.Max(maxUnseen, c.agent.speed);
                // t advances in 0.25 steps, so Repeat(t, 1) < 0.25 is true at 0, 1, 2 and so on:
                // one log line per second.
                if (Mathf.Repeat(t, 1f) < 0.25f) Plugin.Log.LogInfo($"[creepertest] t {t:F1} dist {dist:F1} speed {c.agent.speed:F1} seen {seen} state {c.currentBehaviourStateIndex}");
                // The turn happens once, the first time the creeper comes within 8 m.
                if (!turned && dist < 8f)
                {
                    turned = true;
                    // Face it.
                    Vector3 toward = c.transform.position - p.transform.position; toward.y = 0f;
                    p.TeleportPlayer(p.transform.position, true, Quaternion.LookRotation(toward).eulerAngles.y, false, true);
                    p.cameraUp = 10f; p.gameplayCamera.transform.localEulerAngles = new Vector3(10f, 0f, 0f);
                    yield return new WaitForSeconds(0.3f);
                    AutoTest.Shot("15-creeper");
                }
                // Reaching Fuse ends the loop only after the player has turned; a screenshot
                // follows 0.9 s later.
                if (c.currentBehaviourStateIndex == CreeperAI.Fuse && turned) { yield return new WaitForSeconds(0.9f); AutoTest.Shot("15b-fuse"); break; }
                t += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(1.5f);
            // c == null uses Unity's overloaded check, so it reports true once the creeper's
            // object has been destroyed.
            Plugin.Log.LogInfo($"[creepertest] fastest unseen {maxUnseen:F1}, fastest seen {maxSeen:F1}; state {c.currentBehaviourStateIndex}; player dead {p.isPlayerDead} ({p.causeOfDeath}), health {p.health}; creeper gone {c == null}");
            AutoTest.Shot("15c-after");
        }

        private static CreeperAI Spawn(Vector3 me, float min, float max)
        {
            NavMeshPath path = new NavMeshPath();
            // Takes the first node strictly between min and max metres from the player from which
            // a path to the navmesh point near the player is complete; the same path object is
            // reused for every check.
            Vector3 node = RoundManager.Instance.insideAINodes.Select(n => n.transform.position)
                .Where(n => { float d = Vector3.Distance(n, me); return d > min && d < max; })
                .FirstOrDefault(n => NavMesh.CalculatePath(n, RoundManager.Instance.GetNavMeshPosition(me, default, 5f), -1, path) && path.status == NavMeshPathStatus.PathComplete);
            // FirstOrDefault returns Vector3.zero when no node qualifies, which is treated as no
            // spawn point.
            if (node == Vector3.zero) { Plugin.Log.LogWarning($"[creepertest] no node {min}-{max} m away"); return null; }
            // Spawns at the navmesh position nearest the chosen node, within 5 m, with a yaw of 0.
            NetworkObjectReference r = RoundManager.Instance.SpawnEnemyGameObject(RoundManager.Instance.GetNavMeshPosition(node, default, 5f), 0f, -1, CreeperAI.Type);
            // If TryGet fails, obj stays null and the method returns null.
            r.TryGet(out NetworkObject obj);
            CreeperAI c = obj?.GetComponent<CreeperAI>();
            Plugin.Log.LogInfo($"[creepertest] spawned creeper {c != null} {Vector3.Distance(node, me):F0} m away");
            return c;
        }
    }
}
