/*
 * Runs as a coroutine that walks the local player through four nether mobs in turn (a Ghast
 * outside, then Piglins, a Magma Cube and a Blaze inside) and logs what each does. KeepAlive runs
 * alongside it on the player, restoring health every frame and counting damage into the shared
 * hits counter, with by naming the current mob. Each section resets hits and by, spawns its mob,
 * aims the camera, takes screenshots through AutoTest.Shot and logs results before killing what it
 * spawned. The alive flag ties the two coroutines together, and the finally block clears it
 * however Run exits.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev;

/// <summary>
/// Dev harness: spawns each nether mob near the local player, screenshots it and logs how it
/// behaves, the damage it deals and the enemy power.
/// </summary>
internal static class NetherMobsTest
{
    /// <summary>
    /// Counts frames in which the player's health was found below 100, not separate blows.
    /// </summary>
    private static int hits;
    private static string by = "";

    /// <summary>
    /// Each frame while on() returns true, it treats any health under 100 as one hit of 100 minus
    /// health and then restores 100. For example, health 80 logs 20 damage. Two blows landing in
    /// the same frame are logged as a single hit.
    /// </summary>
    private static IEnumerator KeepAlive(PlayerControllerB p, System.Func<bool> on)
    {
        while (on())
        {
            if (p.health < 100) { hits++; Plugin.Log.LogInfo($"[nethermobs]   hit by the {by}: {100 - p.health} damage"); }
            p.health = 100;
            yield return null;
        }
    }

    internal static IEnumerator Run(StartOfRound s)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        var rm = RoundManager.Instance;
        // Polls every 0.5 s for at most 30 s, then carries on whether or not the dungeon has
        // finished generating.
        for (float w = 0; !rm.dungeonCompletedGenerating && w < 30; w += 0.5f) yield return new WaitForSeconds(0.5f);

        bool alive = true;
        // The lambda captures alive, so setting it false in finally ends KeepAlive the next time
        // it checks.
        p.StartCoroutine(KeepAlive(p, () => alive));
        try
        {
            p.TeleportPlayer(s.outsideShipSpawnPosition.position, true, 0f, false, true);
            yield return new WaitForSeconds(1);
            // The Ghast spawns at the outside AI node whose distance from this point is nearest 30
            // m. For example, a node at 28 m (off by 2) beats one at 35 m (off by 5).
            Vector3 me = p.transform.position;

            // --- the outdoor Ghast: up in the air, fires a Fireball -------------------
            Vector3 sky = rm.outsideAINodes.Select(n => n.transform.position)
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - 30f)).First();
            var res = rm.SpawnEnemyGameObject(sky, 0, -1, GhastAI.Type);
            res.TryGet(out var go, null);
            var ghast = go.GetComponent<GhastAI>();
            yield return new WaitForSeconds(2);                 // a few AI ticks to notice the player
            HerobrineScreen.Aim(p, ghast.eye.position, 1f);
            yield return new WaitForSeconds(4);
            AutoTest.Shot("m1-ghast");

            // shotAt stays -1 when no Fireball appears within 20 s, and the log then shows -1.0.
            hits = 0; by = "ghast";
            Fireball shot = null;
            float shotAt = -1, t0 = 0;
            for (; t0 < 20f && shot == null; t0 += 0.1f)
            {
                if ((shot = Object.FindObjectsOfType<Fireball>().FirstOrDefault()) != null) shotAt = t0;
                yield return new WaitForSeconds(0.1f);
            }
            Plugin.Log.LogInfo($"[nethermobs] ghast {Vector3.Distance(ghast.transform.position, me):F0} m off, " +
                $"{ghast.transform.position.y - me.y:F0} m up, state {ghast.currentBehaviourStateIndex}; fireball after {shotAt:F1} s");
            if (shot != null)
            {
                float t1;
                // Waits, for at most 8 s of frame time, until the fireball is within 4 m of the
                // camera or has been destroyed. A destroyed Unity object compares equal to null.
                for (t1 = 0; t1 < 8f && shot != null && Vector3.Distance(shot.transform.position, p.gameplayCamera.transform.position) > 4f; t1 += Time.deltaTime)
                    yield return null;
                if (shot != null)
                {
                    AutoTest.Shot("m2-fireball");
                    HerobrineScreen.Aim(p, ghast.transform.position + Vector3.up * 2, 1f);
                    yield return null;
                    // The direction passed is the camera's forward after the Aim call toward the
                    // ghast and the one-frame wait.
                    shot.Hit(1, p.gameplayCamera.transform.forward, p, true, 1);
                    for (t1 = 0; t1 < 6f && shot != null; t1 += Time.deltaTime) yield return null;
                }
                yield return new WaitForSeconds(1);
                Plugin.Log.LogInfo($"[nethermobs] knocked back: ghast hp {ghast.enemyHP}, dead {ghast.isEnemyDead}; player hit {hits} times");
            }
            // Removes the ghast before going inside so it does not linger into the indoor
            // sections.
            if (!ghast.isEnemyDead) ghast.KillEnemyOnOwnerClient(true);

            // --- inside, and the Piglins ----------------------------------------------
            Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
            yield return new WaitForSeconds(1.5f);
            me = p.transform.position;
            var path = new NavMeshPath();
            // Taken after the ghast is removed, so the final log compares the power from here on.
            float priorPower = rm.currentEnemyPower;

            // An inside node with a complete path to the player, about d metres off, preferably in view.
            Vector3 Near(float d) => rm.insideAINodes.Select(n => n.transform.position)
                .Select(n => rm.GetNavMeshPosition(n))
                .Where(n => NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), -1, path) && path.status == NavMeshPathStatus.PathComplete)
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - d)
                    + (Physics.Linecast(n + Vector3.up * 1.5f, p.gameplayCamera.transform.position, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? 8 : 0)).First();

            // Near adds 8 to a node's score when the linecast from 1.5 m above it to the camera
            // hits something. With d = 6, a visible node at 9 m scores 3 and beats a hidden node
            // at 6 m scoring 8. First throws if no node has a complete path.
            res = rm.SpawnEnemyGameObject(Near(6f), 0, -1, PiglinAI.Type);
            res.TryGet(out var pgo, null);
            var piglin = pgo.GetComponent<PiglinAI>();
            yield return new WaitForSeconds(1);
            // Gathers every PiglinAI present a second after the spawn, so the counts below cover
            // any others in the scene too.
            var pack = Object.FindObjectsOfType<PiglinAI>().ToList();
            // Places the player 1.6 m from the piglin, on the line toward the position recorded
            // after entering.
            p.TeleportPlayer(piglin.transform.position + (me - piglin.transform.position).normalized * 1.6f, true, 0f, false, true);
            hits = 0; by = "piglin (calm)";
            yield return new WaitForSeconds(1);
            HerobrineScreen.Aim(p, piglin.eye.position, 1f);
            yield return new WaitForSeconds(4);
            AutoTest.Shot("m3-piglin");
            Plugin.Log.LogInfo($"[nethermobs] piglins: a group of {pack.Count}; next to one for 5 s: {pack.Count(z => z.currentBehaviourStateIndex == PiglinAI.Chase)} angry, player hit {hits} times");
            // The hit direction points from the player to the piglin.
            piglin.HitEnemyOnLocalClient(1, piglin.transform.position - p.transform.position, p, true);
            hits = 0; by = "piglin (angry)";
            yield return new WaitForSeconds(2);
            AutoTest.Shot("m4-piglin-angry");
            Plugin.Log.LogInfo($"[nethermobs] hit one: {pack.Count(z => z.currentBehaviourStateIndex == PiglinAI.Chase)} of {pack.Count} angry, after " +
                $"{string.Join(",", pack.Select(z => z.targetPlayer?.playerUsername ?? "-").Distinct())}; player hit {hits} times in 2 s");
            // The null check drops piglins whose objects are already destroyed.
            foreach (var z in pack.Where(z => z != null && !z.isEnemyDead)) z.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(0.5f);
            // Returns the player to the spot recorded just after entering, before the next spawn.
            p.TeleportPlayer(me, true, 0f, false, true);
            yield return new WaitForSeconds(0.5f);

            // --- the Magma Cube: hops, and bursts into Magma Cubelets ------------------
            res = rm.SpawnEnemyGameObject(Near(9f), 0, -1, MagmaCubeAI.Types[2]);
            res.TryGet(out var mgo, null);
            var cube = mgo.GetComponent<MagmaCubeAI>();
            hits = 0; by = "magma cube";
            // topHeight records the highest local y of the cube's Model over 6 s. walked is the
            // straight-line distance from the spawn point, not the path length.
            float topHeight = 0; Vector3 startPos = cube.transform.position;
            for (t0 = 0; t0 < 6f; t0 += Time.deltaTime)
            {
                topHeight = Mathf.Max(topHeight, cube.Model.localPosition.y);
                // Fires on exactly one frame, the first one past 3 s. For example, with 0.02 s
                // frames, t0 = 3.01 passes because the previous t0, 2.99, is at or below 3.
                if (t0 > 3 && t0 - Time.deltaTime <= 3) HerobrineScreen.Aim(p, cube.transform.position + Vector3.up, 1f);
                yield return null;
            }
            float walked = Vector3.Distance(startPos, cube.transform.position);
            AutoTest.Shot("m5-magmacube");
            Plugin.Log.LogInfo($"[nethermobs] magma cube: hopped up to {topHeight:F2} m, moved {walked:F1} m in 6 s, " +
                $"state {cube.currentBehaviourStateIndex}; player hit {hits} times");

            // Captured before the killing hits, so the log shows how enemy power changes across
            // the split.
            float power = rm.currentEnemyPower;
            // Up to 8 hits of 1 damage, 0.2 s apart, stopping early once the cube is dead.
            for (int i = 0; i < 8 && !cube.isEnemyDead; i++) { cube.HitEnemyOnLocalClient(1, Vector3.forward, p, true); yield return new WaitForSeconds(0.2f); }
            yield return new WaitForSeconds(1);
            // Living Size 1 cubes that exist after the big one dies are counted as the results of
            // its split.
            var lets = Object.FindObjectsOfType<MagmaCubeAI>().Where(c => c.Size == 1 && !c.isEnemyDead).ToList();
            AutoTest.Shot("m6-magmacube-split");
            if (lets.Count > 0)
                for (int i = 0; i < 4 && !lets[0].isEnemyDead; i++) { lets[0].HitEnemyOnLocalClient(1, Vector3.forward, p, true); yield return new WaitForSeconds(0.2f); }
            yield return new WaitForSeconds(1);
            // Only Size 0 cubes still alive are counted, as the results of killing the first Size
            // 1 cube.
            int left = Object.FindObjectsOfType<MagmaCubeAI>().Count(c => c.Size == 0 && !c.isEnemyDead);
            Plugin.Log.LogInfo($"[nethermobs] magma cube killed: {lets.Count} medium; one of those killed: {left} small; enemy power {power} -> {rm.currentEnemyPower}");
            foreach (var c in Object.FindObjectsOfType<MagmaCubeAI>().Where(c => !c.isEnemyDead)) c.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(0.5f);

            // --- the Blaze: its fireballs, and how far it keeps ------------------------
            res = rm.SpawnEnemyGameObject(Near(11f), 0, -1, BlazeAI.Type);
            res.TryGet(out var bgo, null);
            var blaze = bgo.GetComponent<BlazeAI>();
            hits = 0; by = "blaze";
            int fireballs = 0;
            // The set makes each Fireball object count once, however many frames it stays in the
            // scene.
            var counted = new System.Collections.Generic.HashSet<Fireball>();
            // nearest starts at 99 so the first sample replaces it. Distances from the first 4 s
            // are left out of the range.
            float nearest = 99, farthest = 0;
            for (t0 = 0; t0 < 12f; t0 += Time.deltaTime)
            {
                foreach (var f in Object.FindObjectsOfType<Fireball>()) if (counted.Add(f)) fireballs++;
                float d = Vector3.Distance(blaze.transform.position, p.transform.position);
                if (t0 > 4) { nearest = Mathf.Min(nearest, d); farthest = Mathf.Max(farthest, d); }
                if (t0 > 5 && t0 - Time.deltaTime <= 5) HerobrineScreen.Aim(p, blaze.eye.position, 1f);
                if (t0 > 6 && t0 - Time.deltaTime <= 6) AutoTest.Shot("m7-blaze");
                yield return null;
            }
            Plugin.Log.LogInfo($"[nethermobs] blaze: state {blaze.currentBehaviourStateIndex}, {fireballs} fireballs in 12 s, " +
                $"kept {nearest:F1}-{farthest:F1} m; player hit {hits} times");
            Plugin.Log.LogInfo($"[nethermobs] enemy power at the start {priorPower}, now {rm.currentEnemyPower}");
        }
        // Cleared however the run ends, so the player is not kept alive after it.
        finally { alive = false; }
    }
}
