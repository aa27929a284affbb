/*
 * Runs a scripted enderman test in the live round and writes each measured result to the plugin
 * log. It waits for the dungeon, logs which moons list the enemy, then moves the local player
 * inside and runs five scenarios one after another. Each scenario spawns a fresh enemy into the
 * shared nref, net and em locals, steers the player's camera and position, and resets the player
 * to the start point me. A keep-alive coroutine runs alongside and reads the alive flag, which the
 * finally block clears once the iterator ends or is disposed.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev;

/// <summary>
/// Enderman autotest: which moons list it, staring it down until it hunts (counting its blinks), three
/// arrows, running off with dropped scrap and dropping it again, a kill while it carries the scrap, and
/// whether it stays outside in daylight.
/// </summary>
internal static class EndermanTest
{
    /// <summary>
    /// The fixed prefix lets these lines be picked out of the shared plugin log.
    /// </summary>
    private static void Log(string s) => Plugin.Log.LogInfo("[enderman] " + s);

    internal static IEnumerator Run(StartOfRound s)
    {
        var local = GameNetworkManager.Instance.localPlayerController;
        var rm = RoundManager.Instance;
        // Polls every 0.5 s for at most 60 checks (30 s), then goes on even if generation never
        // finished.
        for (var t = 0f; !rm.dungeonCompletedGenerating && t < 30f; t += .5f) yield return new WaitForSeconds(.5f);
        var lvl = s.currentLevel;
        // The level counts cover every entry in s.levels, not just the current moon.
        Log($"moon {lvl.PlanetName}: inside list {lvl.Enemies.Any(e => e.enemyType == EndermanAI.Type)}, outside list {lvl.OutsideEnemies.Any(e => e.enemyType == EndermanAI.Type)}; " +
            $"moons with it inside {s.levels.Count(l => l.Enemies.Any(e => e.enemyType == EndermanAI.Type))} of {s.levels.Length}, outside {s.levels.Count(l => l.OutsideEnemies.Any(e => e.enemyType == EndermanAI.Type))}");

        var alive = true;
        // The lambda captures the alive local, so setting it false in finally is what KeepAlive
        // sees.
        local.StartCoroutine(ScaryTest.KeepAlive(local, () => alive));
        try
        {
            // First throws if there is no building entrance with id 0, which ends the test before
            // the try body does anything else.
            Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
            yield return new WaitForSeconds(1.5f);

            NetworkObjectReference nref;
            EndermanAI em;
            // Taken after the teleport and wait, so this is the inside position that later
            // scenarios reset to and that Spot measures from.
            var me = local.transform.position;
            NavMeshPath path = new();
            // reachable node spots at about the given distance, preferring ones the camera can see from head height
            Vector3 Spot(float d) => rm.insideAINodes.Select(n => rm.GetNavMeshPosition(n.transform.position))
                .Where(n => NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - d) + (Physics.Linecast(n + Vector3.up * 2.5f, local.gameplayCamera.transform.position,
                    s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? 8f : 0f)).First();

            // Spot picks the node closest to the wanted distance, adding 8 when the line of sight
            // is blocked. A visible node 11 m away scores 1 and beats a hidden node at exactly 10
            // m, which scores 8. Nodes without a complete path to me are skipped, and First throws
            // if none are left.
            nref = rm.SpawnEnemyGameObject(Spot(10f), 0f, -1, EndermanAI.Type); nref.TryGet(out var net, null); em = net.GetComponent<EndermanAI>();
            yield return new WaitForSeconds(1f);
            // Aims at the legs rather than the head for 3 s of frame time, and the log then shows
            // which state that left it in.
            for (var t = 0f; t < 3f; t += Time.deltaTime) { HerobrineScreen.Aim(local, em.LegL.position); yield return null; }
            Log($"3 s looking at its legs from {Vector3.Distance(em.transform.position, local.transform.position):F1} m: state {em.currentBehaviourStateIndex}");

            // looked in the face: stare, then hunt; two seconds into the hunt the player gets away
            var stare = -1f; var hunt = -1f;
            var blinks = 0;
            var ranOff = false;
            var at = em.transform.position;
            for (var t = 0f; t < 12f; t += Time.deltaTime)
            {
                // Re-aims at the head only until the stare is seen, so the player stops forcing
                // eye contact after that.
                if (stare < 0f) HerobrineScreen.Aim(local, em.Head.position + Vector3.up * .25f);
                if (stare < 0f && em.currentBehaviourStateIndex == EndermanAI.Stare) { stare = t; AutoTest.Shot("e1-stare"); }
                if (hunt < 0f && em.currentBehaviourStateIndex == EndermanAI.Hunt) hunt = t;
                // A jump of more than 3 m between two frames counts as a blink, while normal
                // walking moves far less per frame.
                if (Vector3.Distance(at, em.transform.position) > 3f) blinks++;
                at = em.transform.position;
                // This runs once, 2 s after the hunt starts. Spot(25f) is measured from me, not
                // from where the player stands now.
                if (hunt >= 0f && t - hunt > 2f && !ranOff)
                {
                    ranOff = true;
                    local.TeleportPlayer(Spot(25f));
                    at = em.transform.position;
                    Log($"ran {Vector3.Distance(local.transform.position, em.transform.position):F1} m off");
                }
                yield return null;
            }
            // A stare or hunt time of -1.00 means that state was never reached within the 12 s.
            Log($"looked in the face: stare after {stare:F2} s, hunt after {hunt:F2} s, {blinks} blinks, target {em.targetPlayer?.playerUsername ?? "none"}, player hit {ScaryTest.Hits} times, now {Vector3.Distance(em.transform.position, local.transform.position):F1} m off");
            em.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(.5f);
            local.TeleportPlayer(me);
            yield return new WaitForSeconds(.5f);

            // three arrows
            nref = rm.SpawnEnemyGameObject(Spot(12f), 0f, -1, EndermanAI.Type); nref.TryGet(out net, null); em = net.GetComponent<EndermanAI>();
            yield return new WaitForSeconds(1f);
            // HP is read before any shot so the log shows the change over all three arrows.
            var hp = em.enemyHP;
            for (var i = 0; i < 3; i++)
            {
                // Aims from the camera at a point 1.5 m above the enemy's origin, re-read before
                // each shot so the aim follows it as it moves.
                Vector3 a = local.gameplayCamera.transform.position, d = em.transform.position + Vector3.up * 1.5f - a;
                Arrow.Shoot(local, a, d.normalized * 40f, 3);
                yield return new WaitForSeconds(1.5f);
            }
            Log($"3 arrows: HP {hp} -> {em.enemyHP}, state {em.currentBehaviourStateIndex}");
            em.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(.5f);

            // scrap thief: dropped scrap next to it, the player far away
            local.TeleportPlayer(me);
            var where = Spot(14f);
            nref = rm.SpawnEnemyGameObject(where, 0f, -1, EndermanAI.Type); nref.TryGet(out net, null); em = net.GetComponent<EndermanAI>();
            // First throws if the content list has no gold_ingot entry.
            var item = Content.All.First(d => d.Id == "gold_ingot");
            // The scrap lands 2 m along world right and 0.5 m up from the spawn point, so it is
            // within reach but not under the enemy.
            var gold = Content.Spawn(item, where + Vector3.up * .5f + Vector3.right * 2f, 50, true);
            yield return new WaitForSeconds(1f);
            var placed = gold.transform.position;
            // Moves the player about 60 m from the start point so the enemy is left alone with the
            // scrap.
            local.TeleportPlayer(Spot(60f));
            em.StealSoon();
            float took = -1f, dropped = -1f;
            // Up to 120 polls. t advances by 0.25 per pass and does not include the time spent in
            // the screenshot block.
            for (var t = 0f; t < 30f; t += .25f)
            {
                if (took < 0f && em.Held == gold)
                {
                    took = t;
                    var from = local.transform.position;
                    // a quick look at it carrying the scrap, lit by the helmet light
                    local.TeleportPlayer(rm.GetNavMeshPosition(em.transform.position + em.transform.forward * 3.5f, default, 2f));
                    local.helmetLight.enabled = true;
                    for (var w = 0f; w < .3f; w += Time.deltaTime) { HerobrineScreen.Aim(local, em.Hands.position); yield return null; }
                    AutoTest.Shot("e2-carrying");
                    // Waits one more frame with the helmet light still on before switching it off
                    // and returning.
                    yield return null;
                    local.helmetLight.enabled = false;
                    local.TeleportPlayer(from);
                }
                // The drop is only counted after a take, so the empty hands before the theft do
                // not end the loop.
                if (took >= 0f && dropped < 0f && em.Held == null) { dropped = t; break; }
                yield return new WaitForSeconds(.25f);
            }
            // Gives the dropped scrap time to settle before its position and grabbable state are
            // logged.
            yield return new WaitForSeconds(1.5f);
            Log($"scrap: put at {placed}, taken after {took:F1} s, dropped after {dropped:F1} s at {gold.transform.position} ({Vector3.Distance(placed, gold.transform.position):F1} m from where it was), grabbable {gold.grabbable}");

            // killed while carrying: the scrap has to come loose and be grabbable again
            local.TeleportPlayer(me);
            where = Spot(14f);
            nref = rm.SpawnEnemyGameObject(where, 0f, -1, EndermanAI.Type); nref.TryGet(out net, null); em = net.GetComponent<EndermanAI>();
            var loose = Content.Spawn(item, where + Vector3.up * .5f + Vector3.right * 2f, 50, true);
            yield return new WaitForSeconds(1f);
            local.TeleportPlayer(Spot(60f));
            em.StealSoon();
            // Waits up to 80 polls (20 s) and stops early once the enemy holds the scrap.
            for (var t = 0f; t < 20f && em.Held != loose; t += .25f) yield return new WaitForSeconds(.25f);
            var carrying = em.Held == loose;
            // Recorded before the kill so the log can show how far the scrap fell below where it
            // was held.
            var hands = em.Hands.position;
            Log($"carrying before the kill: {carrying}, item parent {(loose.parentObject != null ? loose.parentObject.name : "none")}, held by enemy {loose.isHeldByEnemy}");
            // This kill passes false, and the following lines still read the enemy's transform,
            // Held and isEnemyDead.
            em.KillEnemyOnOwnerClient(false);
            yield return new WaitForSeconds(3f);
            Log($"killed: enderman dead {em.isEnemyDead}, holds {(em.Held != null ? em.Held.itemProperties.itemName : "nothing")}; item parent {(loose.parentObject != null ? loose.parentObject.name : "none")}, held by enemy {loose.isHeldByEnemy}, grabbable {loose.grabbable}, at {loose.transform.position} ({Vector3.Distance(loose.transform.position, em.transform.position):F1} m from the body, {hands.y - loose.transform.position.y:F1} m below the hands it was in)");
            local.TeleportPlayer(rm.GetNavMeshPosition(loose.transform.position, default, 2f));
            yield return new WaitForSeconds(.5f);
            yield return ItemTest.Grab(local, loose);
            Log($"picked back up: {loose.isHeld && loose.playerHeldBy == local}");
            // Drops whatever the grab left in the player's hands, so the next scenario starts
            // empty-handed.
            if (local.currentlyHeldObjectServer != null) local.DiscardHeldObject(false, null, default, true);

            // daylight: outside by the ship
            nref = rm.SpawnEnemyGameObject(rm.GetNavMeshPosition(s.outsideShipSpawnPosition.position + Vector3.forward * 12f, default, 6f), 0f, -1, EndermanAI.Type);
            nref.TryGet(out net, null); em = net.GetComponent<EndermanAI>();
            yield return new WaitForSeconds(3f);
            // em != null uses Unity's null check, so an enemy destroyed during the 3 s reports
            // false here.
            Log($"outside at time of day {TimeOfDay.Instance.normalizedTimeOfDay:F2} on {lvl.PlanetName}: still there {em != null && !em.isEnemyDead}");
            // The kill is skipped when the enemy is already destroyed.
            if (em != null) em.KillEnemyOnOwnerClient(true);
        }
        finally { alive = false; }
    }
}
