/*
 * Runs a scripted tour of three Nether encounters (a blaze, a magma cube and piglins) inside the
 * generated building, logging mob states and taking screenshots at fixed points. Run is a
 * coroutine that moves the player, spawns each mob, waits, and then reads the mob's state.
 * Alongside it, KeepAlive resets the player's health every frame and counts each frame of damage
 * into the shared Hits counter. Run reads Hits, or the change in Hits since a snapshot, to report
 * the damage from each stage. The encounters run in order, and each one clears its mobs before the
 * next one starts.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Mobs;
using MineCompany.Nether;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev
{
    /// <summary>Walks through the blaze, magma cube and piglin encounters, logging what each mob does and taking screenshots along the way.</summary>
    internal static class ScaryTest
    {
        /// <summary>
        /// Counts frames in which KeepAlive found health below 100. It is never reset here, so Run
        /// subtracts an earlier snapshot to isolate one stage.
        /// </summary>
        internal static int Hits;

        private static void Log(string s) => Plugin.Log.LogInfo("[scary] " + s);

        /// <summary>Waits for the building, enters through the main entrance, then runs each encounter while the player is kept alive.</summary>
        internal static IEnumerator Run(StartOfRound s)
        {
            var local = GameNetworkManager.Instance.localPlayerController;
            var rm = RoundManager.Instance;
            // Polls every 0.5 s for at most 30 s, then carries on even if the dungeon has not
            // finished generating.
            for (float w = 0f; !rm.dungeonCompletedGenerating && w < 30f; w += 0.5f) yield return new WaitForSeconds(0.5f);

            bool alive = true;
            // The lambda reads the local alive flag, so clearing it when the run ends, however it
            // ends, stops KeepAlive on its next frame.
            local.StartCoroutine(KeepAlive(local, () => alive));
            try
            {
                // First throws if no building entrance with entranceId 0 exists; the finally block
                // still clears the alive flag.
                Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
                yield return new WaitForSeconds(1.5f);

                // The arrival point inside the entrance; later steps use it as the anchor for
                // spawn distances, path checks and return teleports.
                var me = local.transform.position;
                NavMeshPath path = new NavMeshPath();

                // Blaze near the entrance; no helmet light yet, so we see it while it is far
                local.helmetLight.enabled = false;
                // Snaps every inside AI node to the navmesh and keeps only nodes with a complete
                // path back to the player. It then picks the node whose distance differs least
                // from d, adding an 8-point penalty when sight is asked for and a line from 1.5 m
                // above the node to the camera is blocked. For d = 18, a visible node at 21 m
                // scores 3 and beats a blocked node at exactly 18 m, which scores 8.
                System.Func<float, bool, Vector3> place = (d, sight) => rm.insideAINodes.Select(n => rm.GetNavMeshPosition(n.transform.position)).Where(n =>
                    NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), -1, path) && path.status == NavMeshPathStatus.PathComplete)
                    .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - d) + ((sight && Physics.Linecast(n + Vector3.up * 1.5f, local.gameplayCamera.transform.position, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) ? 8f : 0f)).First();
                rm.SpawnEnemyGameObject(place(18f, true), 0f, -1, BlazeAI.Type).TryGet(out var blazeObject);
                var blaze = blazeObject.GetComponent<BlazeAI>();
                yield return new WaitForSeconds(4f);
                Log($"blaze {Vector3.Distance(blaze.transform.position, local.transform.position):F1} m off, no light: target {blaze.targetPlayer?.playerUsername ?? "none"}, state {blaze.currentBehaviourStateIndex}");

                // The fortress lamps around the blaze and further off
                var lamps = Object.FindObjectsOfType<FortressLamp>();
                var nearBlaze = lamps.Where(l => Vector3.Distance(l.transform.position, blaze.transform.position) < 10f).ToList();
                Log($"lamps within 10 m of the blaze: {nearBlaze.Count(l => l.Light != null && l.Light.enabled)} of {nearBlaze.Count} lit; further than 16 m from every blaze ({BlazeAI.All.Count(b => b != null && !b.isEnemyDead)} alive): {lamps.Where(l => BlazeAI.Nearest(l.transform.position) > 16f).Count(l => l.Light != null && l.Light.enabled)} of {lamps.Count(l => BlazeAI.Nearest(l.transform.position) > 16f)} lit");
                Log($"lamps: {lamps.Count(l => l.isActiveAndEnabled)} active, {lamps.Count(l => l.Powered)} powered, {lamps.Count(l => l.Light != null && l.Light.enabled)} lights on, {lamps.Count(l => l.Light == null)} without a light");

                // Now the helmet light on, counting the fire patches
                local.helmetLight.enabled = true;
                int patches = 0; var seen = new System.Collections.Generic.HashSet<FirePatch>();
                // Advances by frame time, so the loop runs for 14 s of game time, whatever the
                // frame rate.
                for (float r = 0f; r < 14f; r += Time.deltaTime)
                {
                    // The set makes each patch count once across all frames, so patches is the
                    // number of distinct patches seen in the window.
                    foreach (var p in Object.FindObjectsOfType<FirePatch>()) if (seen.Add(p)) patches++;
                    // True only on the frame where r first passes 3 s. With 0.02 s frames, for
                    // example, r goes from 2.99 to 3.01 and this logs once.
                    if (r > 3f && r - Time.deltaTime <= 3f) Log($"helmet light on: target {blaze.targetPlayer?.playerUsername ?? "none"}, state {blaze.currentBehaviourStateIndex}");
                    if (r > 6f && r - Time.deltaTime <= 6f) { HerobrineScreen.Aim(local, blaze.eye.position, 1f); AutoTest.Shot("s1-blaze-lamps"); }
                    yield return null;
                }
                Log($"blaze fire patches in 14 s: {patches}; player hit {Hits} times");
                // Snapshot so the fire-patch stage can report only its own hits.
                int hits = Hits;

                // The blaze's own shot, flying down at the floor until it lands
                var spot = rm.GetNavMeshPosition(local.transform.position + local.transform.forward * 1.5f, default(NavMeshHit), 1f);
                // The shot starts 3 m above the target, moving straight down at 12 m/s, so it
                // lands about 0.25 s later, inside the 0.6 s wait.
                Fireball.Fire(blaze, Fireball.Kind.Small, spot + Vector3.up * 3f, Vector3.down * 12f);
                yield return new WaitForSeconds(0.6f);
                Log($"fireball at the floor: {Object.FindObjectsOfType<FirePatch>().Length} patches burning");
                // Moves the player onto the impact point so the fire patch there can hurt them.
                local.TeleportPlayer(spot, true);
                yield return new WaitForSeconds(3.5f);
                Log($"fire patch: player hit {Hits - hits} times (the fireball itself counts once)");

                // Kill the blaze and count the lamps still lit
                local.helmetLight.enabled = false;
                blaze.KillEnemyOnOwnerClient(true);
                yield return new WaitForSeconds(1f);
                // Reuses the lamp array found earlier, so lamps spawned after that search are not
                // counted.
                Log($"blaze gone: {lamps.Count(l => l.Light != null && l.Light.enabled)} of {lamps.Length} lamps lit; within 10 m of another blaze {lamps.Count(l => BlazeAI.Nearest(l.transform.position) < 10f)}");
                local.TeleportPlayer(me, true);
                yield return new WaitForSeconds(0.5f);

                // Magma cube away from the entrance; wait for it to go dormant
                rm.SpawnEnemyGameObject(place(12f, false), 0f, -1, MagmaCubeAI.Types[2]).TryGet(out var cubeObject);
                var cube = cubeObject.GetComponent<MagmaCubeAI>();
                // Stays at -1 if the cube never went dormant within 25 s, and the log then shows
                // -1.0.
                float seenDormant = -1f;
                for (float r = 0f; r < 25f; r += 0.25f)
                {
                    if (cube.currentBehaviourStateIndex == MagmaCubeAI.Dormant) { seenDormant = r; break; }
                    yield return new WaitForSeconds(0.25f);
                }
                Log($"magma cube: dormant after {seenDormant:F1} s at {cube.transform.position} ({Vector3.Distance(cube.transform.position, me):F1} m from the entrance), disguise shown {cube.transform.Find("Disguise")?.gameObject.activeSelf}, model shown {cube.Model.gameObject.activeSelf}");

                // Step to a spot 7 m from it
                System.Func<float, Vector3> around = d => Enumerable.Range(0, 16).Select(i => rm.GetNavMeshPosition(cube.transform.position + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * d, default(NavMeshHit), 1f)).Where(n =>
                    NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), -1, path) && path.status == NavMeshPathStatus.PathComplete)
                    .OrderBy(n => Mathf.Abs(Vector3.Distance(n, cube.transform.position) - d)).DefaultIfEmpty(me).First();
                var walkSpot = around(7f); var dir0 = walkSpot - cube.transform.position; dir0.y = 0f;
                // The camera sits 5 m from the cube on the player's side, 1.8 m up, and the shot
                // aims 1 m above the cube's origin.
                var camPos = cube.transform.position + dir0.normalized * 5f + Vector3.up * 1.8f;
                local.TeleportPlayer(walkSpot, true);
                yield return new WaitForSeconds(1f);

                // Shot on arrival, then the first attacks
                yield return NetherTest.CleanShot(camPos, Quaternion.LookRotation(cube.transform.position + Vector3.up - camPos), "s2-magma-dormant");
                Log($"7 m away: state {cube.currentBehaviourStateIndex}");
                var spot2 = around(2.5f);
                local.TeleportPlayer(spot2, true);
                yield return new WaitForSeconds(1.2f);
                Log($"{Vector3.Distance(spot2, cube.transform.position):F1} m away: state {cube.currentBehaviourStateIndex}, target {cube.targetPlayer?.playerUsername ?? "none"}, player hit {Hits} times");
                AutoTest.Shot("s3-magma-awake");
                // Up to eight 1-damage hits, 0.2 s apart, stopping early once the cube dies.
                for (int i = 0; i < 8 && !cube.isEnemyDead; i++)
                {
                    cube.HitEnemyOnLocalClient(1, Vector3.forward, local, true);
                    yield return new WaitForSeconds(0.2f);
                }

                // Count the medium cubes it split into, then kill them all
                yield return new WaitForSeconds(2f);
                // Size 1 is the size this test counts as medium split children.
                var kids = Object.FindObjectsOfType<MagmaCubeAI>().Where(c => !c.isEnemyDead && c.Size == 1).ToList();
                Log($"split: {kids.Count} medium, hunting {kids.Count(c => c.currentBehaviourStateIndex == MagmaCubeAI.Hunt)}");
                // Kills every living magma cube, not only the medium ones, so none carry over into
                // the piglin stage.
                foreach (var c in Object.FindObjectsOfType<MagmaCubeAI>().Where(c => !c.isEnemyDead)) c.KillEnemyOnOwnerClient(true);
                yield return new WaitForSeconds(0.5f);

                // A piglin, then gold in hand: kept on the first run, dropped once warned on the second
                var gold = Items.Content.All.First(d => d.Id == "gold_ingot");
                // On run 0 the gold is kept; on run 1 it is dropped as soon as a piglin warns.
                for (int run = 0; run < 2; run++)
                {
                    local.TeleportPlayer(me, true);
                    yield return new WaitForSeconds(0.5f);
                    // Each run spawns one piglin about 8 m off and in view, but pigs collects
                    // every living piglin.
                    rm.SpawnEnemyGameObject(place(8f, true), 0f, -1, PiglinAI.Type).TryGet(out _);
                    yield return new WaitForSeconds(1.5f);
                    var pigs = Object.FindObjectsOfType<PiglinAI>().Where(z => !z.isEnemyDead).ToList();
                    Log($"piglins (run {run}): {pigs.Count}, angry before gold {pigs.Count(z => z.currentBehaviourStateIndex != PiglinAI.Idle)}");
                    var ingot = Items.Content.Spawn(gold, local.gameplayCamera.transform.position + local.gameplayCamera.transform.forward * 0.8f, 100, true);
                    yield return ItemTest.Grab(local, ingot);
                    // Throws if no piglin is alive after the spawn.
                    HerobrineScreen.Aim(local, pigs[0].eye.position, 1f);
                    // warned records the time of the first Warn state, sampled every 0.1 s over
                    // about 40 steps.
                    float warned = -1f; float t = 0f;
                    while (t < 4f)
                    {
                        if (warned < 0f && pigs.Any(z => z.currentBehaviourStateIndex == PiglinAI.Warn)) warned = t;
                        // The held-object check makes the drop happen once, not on every later
                        // sample.
                        if (run == 1 && warned >= 0f && local.currentlyHeldObjectServer != null) { local.DiscardHeldObject(false); Log("dropped the gold"); }
                        t += 0.1f; yield return new WaitForSeconds(0.1f);
                    }
                    Log($"gold held (run {run}, {(run == 0 ? "kept" : "dropped when warned")}): warned after {warned:F1} s; now {pigs.Count(z => z.currentBehaviourStateIndex == PiglinAI.Chase)} chasing, {pigs.Count(z => z.currentBehaviourStateIndex == PiglinAI.Warn)} warning, {pigs.Count(z => z.currentBehaviourStateIndex == PiglinAI.Idle)} calm; player hit {Hits} times");
                    if (run == 0) AutoTest.Shot("s4-piglins-gold");
                    foreach (var z in pigs.Where(z => z != null && !z.isEnemyDead)) z.KillEnemyOnOwnerClient(true);
                    // Clears the hand after run 0, where the gold was kept, so each run starts
                    // empty-handed.
                    if (local.currentlyHeldObjectServer != null) local.DiscardHeldObject(false);
                    yield return new WaitForSeconds(0.5f);
                }
            }
            finally { alive = false; }
        }

        /// <summary>
        /// Runs once per frame until on() returns false.
        /// </summary>
        internal static IEnumerator KeepAlive(PlayerControllerB p, System.Func<bool> on)
        {
            while (on())
            {
                // Health is restored every frame, so 100 minus health is the damage taken since
                // the last frame, and several hits in one frame count as a single hit.
                if (p.health < 100) { Hits++; Plugin.Log.LogInfo($"[scary]   hit: {100 - p.health} damage"); }
                p.health = 100;
                yield return null;
            }
        }
    }
}
