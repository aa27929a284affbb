/*
 * Runs a scripted presentation with the local player when the second line of the auto-test file
 * lists "showcase" or "showcase-herobrine". Run turns off local player death and waits for the
 * dungeon. It then plays CreeperAndSilverfish, which is skipped for the Herobrine-only option,
 * followed by Herobrine. Each beat shows HUD tips, moves the player through the main entrance,
 * spawns enemies with Spawn and turns the camera with Look and Track. Health is topped back up by
 * threshold checks inside the loops, and Track does nothing while HerobrineScreen is locked, so
 * camera control gives way to that lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Mobs;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace MineCompany.Dev
{
    // Presentation mode (auto-test line 2 "showcase" or "showcase-herobrine"): the player
    // can't die. Narrated beats over a healed, safeguarded run.
    internal static class ShowcaseTest
    {
        /// <summary>
        /// Set by ViewSpot to say whether a clear sight line on Herobrine was reached. Each
        /// ViewSpot call resets it first, and only ViewSpot reads it.
        /// </summary>
        private static bool found;

        internal static IEnumerator Run(StartOfRound s)
        {
            // The options sit on the file's second line, split on commas and trimmed, so "x,
            // showcase" still matches. A file with fewer than two lines gives no options, and the
            // run stops at the next check.
            var lines = File.ReadAllLines(Plugin.AutoTestFile);
            var o = lines.Length < 2
                ? Array.Empty<string>()
                : lines[1].Split(',').Select(x => x.Trim()).ToArray();
            bool onlyHerobrine = o.Contains("showcase-herobrine");
            // With neither option listed, the coroutine ends before it changes anything.
            if (!o.Contains("showcase") && !onlyHerobrine) yield break;

            // Caches the local player once, and the closing heal loop keeps working on this same
            // instance.
            var p = P;
            // Death stays disabled for the rest of the session, because nothing here turns it back
            // on.
            s.allowLocalPlayerDeath = false;
            float w = 0f;
            // Polls every half second for up to 30 seconds (60 polls). It carries on even if
            // generation never finishes, so later node searches may find fewer spots.
            while (!RoundManager.Instance.dungeonCompletedGenerating && w < 30f) { w += 0.5f; yield return new WaitForSeconds(0.5f); }

            Tip("MineCompany showcase", onlyHerobrine
                ? "Herobrine. The player can't die for this demo."
                : "Creeper, silverfish, then Herobrine. The player can't die for this demo.");
            yield return new WaitForSeconds(5f);
            // Yielding a nested IEnumerator runs it to the end before the next line, so the beats
            // play strictly in order.
            if (!onlyHerobrine) yield return CreeperAndSilverfish(s);
            yield return Herobrine(s);

            Tip("Showcase over", "Close the game whenever you like.");
            // Loops forever once a second and resets health below 30 to 100. It only ends when the
            // coroutine is stopped.
            while (true) { yield return new WaitForSeconds(1f); if (p.health < 30) p.health = 100; }
        }

        // One creeper (stalk, hiss, blast) then two silverfish - explained beats, no
        // Herobrine.
        private static IEnumerator CreeperAndSilverfish(StartOfRound s)
        {
            var p = P;
            Enter();
            yield return new WaitForSeconds(1.5f);
            // Spawn returns null when no reachable inside spot 25–45 m away exists, and the whole
            // creeper beat is then skipped.
            var cg = Spawn(CreeperAI.Type, 25f, 45f);
            var c = cg?.GetComponent<CreeperAI>();
            if (c != null)
            {
                Tip("Creeper", "Silent and very fast while nobody is looking at it...");
                // Gives the flattened vector from the creeper to the player. Adding it to the
                // camera position gives a point straight away from the creeper, so Look turns the
                // player's back to it.
                var away = p.transform.position - c.transform.position;
                away.y = 0f;
                yield return Look(() => p.gameplayCamera.transform.position + away, 1f);
                float t = 0f;
                // Waits up to 6 seconds for the creeper to come within 16 m, healing every frame.
                while (t < 6f && Vector3.Distance(c.transform.position, p.transform.position) > 16f)
                { Heal(); t += Time.deltaTime; yield return null; }
                Tip("Creeper", "...but once you see it, or it is close, it slows to a creeper's walk.");
                t = 0f;
                // Watches until the creeper dies, reaches the exploded state, or 25 seconds pass.
                while (c != null && !c.isEnemyDead && c.currentBehaviourStateIndex != CreeperAI.Exploded && t < 25f)
                {
                    // Setting t to 100 keeps the fuse tip from repeating and also pushes t past
                    // 25. The loop therefore ends after this frame once fusing starts.
                    if (c.currentBehaviourStateIndex == CreeperAI.Fuse && t < 100f)
                    {
                        Tip("Creeper", "Ssss... it hisses, swells and flashes, then blows like a landmine.");
                        t = 100f;
                    }
                    Track(c.eye.position, 6f);
                    Heal();
                    t += Time.deltaTime;
                    yield return null;
                }
                t = 0f;
                // Heals for four more seconds to cover the blast and what follows it.
                while (t < 4f) { Heal(); yield return null; t += Time.deltaTime; }
            }

            // --- silverfish ---
            Tip("Silverfish", "Quick little pests. Their bites are small, but two bites silently infect you.");
            yield return new WaitForSeconds(2f);
            // Tries two spawns 8–18 m away and drops any that fail, so fish can hold zero, one or
            // two entries. With none, the whole silverfish beat, including the return to the ship,
            // is skipped.
            var fish = new[] { Spawn(SilverfishAI.Type, 8f, 18f), Spawn(SilverfishAI.Type, 8f, 18f) }
                .Where(o => o != null).Select(o => o.GetComponent<SilverfishAI>()).ToList();
            if (fish.Count > 0)
            {
                float r = 0f;
                // Keeps the camera on the nearest silverfish until the player is infected or 25
                // seconds pass. Health is restored only below 40 here, against Heal's 50.
                while (!Infection.IsInfected(p) && r < 25f)
                {
                    Track(fish.OrderBy(h => Vector3.Distance(h.transform.position, p.transform.position)).First()
                        .transform.position, 6f);
                    if (p.health < 40) p.health = 100;
                    r += Time.deltaTime;
                    yield return null;
                }
                Tip("Silverfish", "Infected - but nobody is told. Only the odd chirp gives it away. Killing these two...");
                // Spends 2.5 seconds looking at the first listed silverfish before the kills.
                for (float q = 0f; q < 2.5f; q += Time.deltaTime) { Track(fish[0].transform.position, 6f); yield return null; }
                // Gives each silverfish two hits of 1 damage, 0.4 s apart. Two fish make four hits
                // over 1.6 s.
                foreach (var h in fish)
                    for (int i = 0; i < 2; i++)
                    { h.HitEnemyOnLocalClient(1, Vector3.forward, p); yield return new WaitForSeconds(0.4f); }
                yield return new WaitForSeconds(2f);
                Tip("Silverfish", "Infection spreads to anyone who gets close. Now back to the ship...");
                yield return new WaitForSeconds(3f);

                // Leaves through the main entrance first, then teleports to the middle of the
                // ship.
                Exit();
                yield return new WaitForSeconds(1f);
                p.TeleportPlayer(s.middleOfShipNode.position);
                yield return new WaitForSeconds(1f);
                Tip("Silverfish", "...where two silverfish crawl out of the infected player.");
                // Treats every live silverfish marked as outside as hatched. If there are none,
                // the tracking loop is skipped and the hit loop does nothing.
                var hatched = Object.FindObjectsOfType<SilverfishAI>().Where(j => !j.isEnemyDead && j.isOutside).ToList();
                // Follows the nearest hatched silverfish for up to 7 seconds.
                for (float q = 0f; q < 7f && hatched.Count > 0; q += Time.deltaTime)
                {
                    Track(hatched.OrderBy(l => Vector3.Distance(l.transform.position, p.transform.position)).First()
                        .transform.position, 6f);
                    if (p.health < 40) p.health = 100;
                    yield return null;
                }
                foreach (var h in hatched)
                    for (int i = 0; i < 2; i++)
                    { h.HitEnemyOnLocalClient(1, Vector3.forward, p); yield return new WaitForSeconds(0.4f); }
                // Resets to full health before the Herobrine beat.
                p.health = 100;
                yield return new WaitForSeconds(2f);
            }
        }

        private static IEnumerator Herobrine(StartOfRound s)
        {
            var p = P;
            // Runs for both options, and it is the only beat when "showcase-herobrine" is given.
            Tip("Herobrine", "He only shows himself in the dark: in the facility, or outside after dusk.");
            Enter();
            yield return new WaitForSeconds(1.5f);
            // Spawns him 10–30 m away, closer than the creeper's 25–45 m.
            var hg = Spawn(HerobrineAI.Type, 10f, 30f);
            var h = hg?.GetComponent<HerobrineAI>();
            if (h != null)
            {
                yield return new WaitForSeconds(1.5f);
                // ViewSpot moves the player, or as a fallback moves him, so that his whole body is
                // in line of sight.
                yield return ViewSpot(h);
                yield return new WaitForSeconds(1f);

                // --- glance for a few seconds then look away ---
                Tip("Herobrine", "Look at him and your screen fills with static...");
                // Ends after 3 s, at Stare 0.9, or on a lock, whichever comes first.
                for (float t = 0f; t < 3f && h.Stare < .9f && !HerobrineScreen.Locked; t += Time.deltaTime)
                { Track(h.eye.position, 8f); yield return null; }
                AutoTest.Shot("sc-1-glance");
                // Records stare, static level and visibility next to the sc-1-glance screenshot.
                Plugin.Log.LogInfo($"[showcase] glance: stare {h.Stare:F2}, static {HerobrineScreen.Shown:F2}, visible {h.Visible}");
                // Plays the look-away part only if no lock happened and he is still in his Passive
                // state. Otherwise it goes straight to the lock check.
                if (!HerobrineScreen.Locked && h.currentBehaviourStateIndex == HerobrineAI.Passive)
                {
                    var at = h.eye.position;
                    // Reflects his eye through the camera to get the point directly opposite him.
                    // For example, a camera at (0,2,0) and an eye at (5,2,0) give (-5,2,0).
                    var back = p.gameplayCamera.transform.position * 2f - at;
                    yield return Look(() => back, 0.6f);
                    Tip("Herobrine", "...look away and he is gone, somewhere else.");
                    yield return new WaitForSeconds(1.5f);
                    // Turns back toward where his eye was before looking away.
                    yield return Look(() => at, 1f);
                    yield return new WaitForSeconds(2.5f);

                    // --- find him again, stare till lock ---
                    Tip("Herobrine", "Find him again and stare for 2 seconds...");
                    // He may stand somewhere else now, so a fresh view spot is searched.
                    yield return ViewSpot(h);
                    yield return new WaitForSeconds(1f);
                    // Tracks his eye for up to 5 seconds and stops early once the screen locks.
                    for (float t = 0f; t < 5f && !HerobrineScreen.Locked; t += Time.deltaTime)
                    { Track(h.eye.position, 6f); yield return null; }
                }

                yield return new WaitForSeconds(1f);
                AutoTest.Shot("sc-2-stare");
                Plugin.Log.LogInfo($"[showcase] stare: locked {HerobrineScreen.Locked}, stare {h.Stare:F2}, visible {h.Visible}");
                // Without a lock the Herobrine beat ends here, and Run goes on to its closing tip.
                if (!HerobrineScreen.Locked)
                {
                    Tip("Herobrine", "(The demo couldn't get a clear look at him this time.)");
                    yield break;
                }
                Tip("Herobrine", "...and your view locks onto him for 5 seconds. Then he vanishes, angry.");
                while (HerobrineScreen.Locked) yield return null;
                yield return new WaitForSeconds(2f);

                // --- now angry, outside: he hunts the player ---
                Tip("Herobrine", "Angered, he hunts that player from the sky - outside only.");
                Exit();
                yield return new WaitForSeconds(1f);
                // A navmesh spot 15 m out from the ship door, towards the player.
                var doorPos = s.shipDoorNode.position;
                // With the player 40 m from the door, the raw point lies 15 m along that line.
                // GetNavMeshPosition with radius 8 then moves it onto the navmesh.
                var pt = RoundManager.Instance.GetNavMeshPosition(
                    doorPos + (p.transform.position - doorPos).normalized * 15f, default, 8f);
                p.TeleportPlayer(pt);
                yield return new WaitForSeconds(1.5f);
                // Spends 30 seconds outside, following his eye only while he is Visible.
                for (float t = 0f; t < 30f; t += Time.deltaTime)
                {
                    // Keep watching him while he hunts from the sky.
                    if (h.Visible) Track(h.eye.position, 5f);
                    // Takes the sky screenshot on a frame whose elapsed time is within one frame
                    // length of 6 s.
                    if (Mathf.Abs(t - 6f) < Time.deltaTime) AutoTest.Shot("sc-3-sky");
                    // Restores health only below 30 during the hunt.
                    if (p.health < 30) p.health = 100;
                    yield return null;
                }
            }
        }

        // ---- presentation helpers ----
        private static void Tip(string head, string body)
        {
            HUDManager.Instance.DisplayTip(head, body);
            // Mirrors every tip to the log under the [showcase] prefix.
            Plugin.Log.LogInfo($"[showcase] {head}: {body}");
        }

        /// <summary>
        /// Reads the local player again on every access, unlike the cached p locals.
        /// </summary>
        private static GameNetcodeStuff.PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;

        /// <summary>
        /// Restores health to 100 only below 50.
        /// </summary>
        private static void Heal() { if (P.health < 50) P.health = 100; }

        private static void Enter()
        {
            // Takes the entrance with id 0 that leads into the building. If none is found, the
            // player stays where they are.
            var door = Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0);
            door?.TeleportPlayer();
        }

        private static void Exit()
        {
            var door = Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(e => !e.isEntranceToBuilding && e.entranceId == 0);
            door?.TeleportPlayer();
        }

        private static IEnumerator Look(Func<Vector3> at, float seconds)
        {
            // Calls the target function again on every frame at a fixed speed of 4, so the look
            // can follow a moving point.
            for (float t = 0f; t < seconds; t += Time.deltaTime) { Track(at(), 4f); yield return null; }
        }

        private static void Track(Vector3 at, float speed = 6f)
        {
            // Scales the step by frame time, so speed is a per-second rate. During a lock the call
            // is skipped completely.
            if (!HerobrineScreen.Locked) HerobrineScreen.Aim(P, at, speed * Time.deltaTime);
        }

        // A random inside spot between min and max metres from the player, reachable on the
        // navmesh, spawned there.
        private static GameObject Spawn(EnemyType type, float min, float max)
        {
            var me = P.transform.position;
            // The player's position on the navmesh, used as the end of every path check.
            var target = RoundManager.Instance.GetNavMeshPosition(me, default, 5f);
            NavMeshPath path = new();
            // Shuffles the inside AI nodes with random sort keys and keeps those strictly between
            // min and max metres away. It takes the first node whose navmesh path to the player is
            // complete, reusing one NavMeshPath object.
            var spot = RoundManager.Instance.insideAINodes.Select(n => n.transform.position)
                .OrderBy(_ => UnityEngine.Random.value)
                .Where(n =>
                {
                    float d = Vector3.Distance(n, me);
                    return d > min && d < max;
                })
                .FirstOrDefault(n => NavMesh.CalculatePath(n, target, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete);
            // FirstOrDefault gives Vector3.zero when no node qualifies, and that value is treated
            // as failure.
            if (spot == default)
            {
                Plugin.Log.LogWarning($"[showcase] no spot for {type.enemyName}");
                return null;
            }
            // Spawns at the chosen node moved onto the navmesh. A failed TryGet leaves net null,
            // and Spawn then returns null.
            RoundManager.Instance.SpawnEnemyGameObject(
                    RoundManager.Instance.GetNavMeshPosition(spot, default, 5f), 0f, -1, type)
                .TryGet(out var net);
            return net == null ? null : net.gameObject;
        }

        // True if the whole body (feet, a little above, head) is in line of sight
        // from the camera.
        private static bool Sees(PlayerControllerB p, Vector3 feet, Vector3 eyeUp)
        {
            // Both StartOfRound layer masks are combined, and any collider in either one blocks
            // the line.
            int m = StartOfRound.Instance.collidersAndRoomMaskAndDefault
                  | StartOfRound.Instance.collidersRoomDefaultAndFoliage;
            var cam = p.gameplayCamera.transform.position;
            // Casts three lines from the camera to points at 100%, 65% and 25% of the eye offset
            // above the feet. With feet at y 0 and an offset of 2, the targets are at y 2, 1.3 and
            // 0.5. One hit anywhere fails the check.
            foreach (var f in new[] { 1f, .65f, .25f })
                if (Physics.Linecast(cam, feet + eyeUp * f, m,
                        QueryTriggerInteraction.Ignore)) return false;
            return true;
        }

        // Move to a spot with a clear sight line on him, so LOS is actually true.
        private static IEnumerator ViewSpot(HerobrineAI h)
        {
            var p = P;
            found = false;
            // Runs up to 8 rounds of searching, pausing 1 s after each failed round.
            for (int attempt = 0; attempt < 8 && !found; attempt++)
            {
                // Try candidate spots nearest-first.
                var cands = RoundManager.Instance.insideAINodes
                    .Select(n => RoundManager.Instance.GetNavMeshPosition(n.transform.position))
                    .Where(n =>
                    {
                        if (n == Vector3.zero) return false;
                        float d = Vector3.Distance(n, h.transform.position);
                        return d > 4f && d < 30f;
                    })
                    .OrderBy(n => Vector3.Distance(n, h.transform.position))
                    .Take(40)
                    .ToList();
                foreach (var n in cands)
                {
                    // Waits two frames after the teleport before testing the spot.
                    p.TeleportPlayer(n); yield return null; yield return null;
                    // Turns the camera fully toward the point opposite his eyes. Sees only uses
                    // the camera position, so which way it faces does not change the test.
                    HerobrineScreen.Aim(p, p.gameplayCamera.transform.position * 2f - h.eye.position, 1f);
                    yield return null;
                    // Tests from his transform position upward by his eye offset.
                    if (Sees(p, h.transform.position, h.eye.position - h.transform.position))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) yield return new WaitForSeconds(1f);
            }
            // No such spot: take the nearest inside spot near the player where the full body
            // would be visible, and drop him there.
            if (!found)
            {
                // Fallback: looks for a spot near the player from which his body would be visible,
                // and moves him there instead.
                var up = h.eye.position - h.transform.position;
                var c = RoundManager.Instance.insideAINodes.Select(n => RoundManager.Instance.GetNavMeshPosition(n.transform.position))
                    .Where(n =>
                    {
                        if (n == Vector3.zero) return false;
                        float d = Vector3.Distance(n, p.transform.position);
                        return d > 5f && d < 25f;
                    }).OrderBy(n => Vector3.Distance(n, p.transform.position))
                    .FirstOrDefault(n => Sees(p, n, up));
                // If no node passes, it tries a navmesh point 8 m behind the player.
                if (c == Vector3.zero)
                {
                    var q = RoundManager.Instance.GetNavMeshPosition(p.transform.position - p.transform.forward * 8f, default, 4f);
                    if (q != Vector3.zero && Sees(p, q, up)) c = q;
                }
                if (c != Vector3.zero)
                {
                    // Move just him, not the player.
                    h.transform.position = c;
                    // Makes sure the position moved directly on the transform reaches other
                    // clients.
                    h.SyncPositionToClients();
                    found = true;
                    yield return new WaitForSeconds(0.5f);
                }
            }
            // Logs the outcome whether or not a spot was found.
            Plugin.Log.LogInfo($"[showcase] view spot found {found}: {Vector3.Distance(p.transform.position, h.transform.position):F0} m from him, visible {h.Visible}, state {h.currentBehaviourStateIndex}");
        }
    }
}
