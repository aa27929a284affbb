/*
 * Checks silverfish bites and infection end to end with the local player. After waiting for the
 * dungeon, it enters the facility and spawns one silverfish 8–25 m away on a node with a reachable
 * path. It logs each bite until infection, player death or 25 seconds. Then it reports whether
 * that silverfish is gone, hits it twice if not, goes outside and to the ship, and compares live
 * silverfish counts. Unlike the showcase, it neither disables death nor heals.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Mobs;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace MineCompany.Dev
{
    // Silverfish + infection verification (auto-test line 2 "silverfish"):
    // spawn a silverfish near the player in the facility, wait until the player
    // is infected, then hit it twice if it is still there. Then leave the
    // facility for the ship and check for hatched silverfish.
    internal static class SilverfishTest
    {
        internal static IEnumerator Run(StartOfRound s)
        {
            var p = GameNetworkManager.Instance.localPlayerController;
            float w = 0f;
            // Waits for the dungeon for up to 30 seconds, checking every half second.
            while (!RoundManager.Instance.dungeonCompletedGenerating && w < 30f) { w += .5f; yield return new WaitForSeconds(.5f); }
            Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
            yield return new WaitForSeconds(1.5f);
            var me = p.transform.position;
            var path = new NavMeshPath();
            // Takes nodes in list order, without shuffling, and picks the first 8–25 m away whose
            // path to the player's navmesh point is complete.
            var spot = RoundManager.Instance.insideAINodes.Select(n => n.transform.position)
                .Where(n => { float d = Vector3.Distance(n, me); return d > 8f && d < 25f; })
                .Where(n => NavMesh.CalculatePath(n, RoundManager.Instance.GetNavMeshPosition(me), NavMesh.AllAreas, path)
                            && path.status == NavMeshPathStatus.PathComplete)
                .FirstOrDefault();
            RoundManager.Instance.SpawnEnemyGameObject(RoundManager.Instance.GetNavMeshPosition(spot), 0f, -1, SilverfishAI.Type)
                .TryGet(out var net);
            var fish = net.GetComponent<SilverfishAI>();
            Plugin.Log.LogInfo($"[silverfishtest] spawned {Vector3.Distance(spot, me):F0} m away");
            // Holds the last seen health, so each drop is logged once, for example "100 -> 90".
            int hp = p.health;
            bool shot = false;
            float t = 0f;
            while (!Infection.IsInfected(p) && t < 25f && !p.isPlayerDead)
            {
                float d = Vector3.Distance(fish.transform.position, p.transform.position);
                // Takes the screenshot once, the first time it is within 2.5 m. It aims and waits
                // a frame so the turned camera is in the picture.
                if (!shot && d < 2.5f)
                {
                    shot = true;
                    HerobrineScreen.Aim(p, fish.transform.position, 1f);
                    yield return null;
                    AutoTest.Shot("17-silverfish");
                }
                if (p.health < hp)
                {
                    Plugin.Log.LogInfo($"[silverfishtest] bitten at {t:F1} s: {hp} -> {p.health}");
                    hp = p.health;
                }
                t += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(.5f);
            Plugin.Log.LogInfo($"[silverfishtest] infected {Infection.IsInfected(p)} after {t:F1} s, health {p.health}");
            // The silverfish that infected you should have burrowed in.
            yield return new WaitForSeconds(1f);
            // The comparison with null uses Unity's overloaded equality, which is true once the
            // object has been destroyed.
            Plugin.Log.LogInfo($"[silverfishtest] the infecting silverfish burrowed in: gone {fish == null}");
            if (fish != null)
            {
                // Still here: hit it twice.
                for (int i = 0; i < 2; i++)
                {
                    fish.HitEnemyOnLocalClient(1, Vector3.forward, p);
                    yield return new WaitForSeconds(.3f);
                }
                Plugin.Log.LogInfo($"[silverfishtest] hit twice: dead {fish.isEnemyDead}");
            }
            // Leave the facility, then go to the ship.
            Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => !e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
            yield return new WaitForSeconds(1f);
            // Counts live silverfish after leaving the building but before reaching the ship, as
            // the baseline for the hatch count.
            int before = Object.FindObjectsOfType<SilverfishAI>().Count(f => !f.isEnemyDead);
            Plugin.Log.LogInfo($"[silverfishtest] outside, still infected {Infection.IsInfected(p)}; walking to the ship");
            p.TeleportPlayer(s.middleOfShipNode.position);
            yield return new WaitForSeconds(1.5f);
            // Counts again after 1.5 s at the ship, and the log also reports how many are outside.
            var hatched = Object.FindObjectsOfType<SilverfishAI>().Where(f => !f.isEnemyDead).ToList();
            Plugin.Log.LogInfo($"[silverfishtest] at the ship: infected {Infection.IsInfected(p)}, live silverfish {before} -> {hatched.Count}, outside {hatched.Count(f => f.isOutside)}");
            if (hatched.Count > 0)
            {
                // Aims at the first live silverfish found, then waits a frame before the
                // screenshot.
                HerobrineScreen.Aim(p, hatched[0].transform.position, 1f);
                yield return null;
                AutoTest.Shot("17b-hatched");
            }
            // Health and infection after 5 s at the ship.
            hp = p.health;
            yield return new WaitForSeconds(5f);
            Plugin.Log.LogInfo($"[silverfishtest] 5 s later: health {hp} -> {p.health}, infected again {Infection.IsInfected(p)}");
        }
    }
}
