using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev;

/// <summary>
/// Test harness for HerobrineAI. Spawns him inside near the player, logs a
/// short glance, a stare and the lock that follows, then walks outside and
/// logs the hunt over twenty seconds.
/// </summary>
internal static class HerobrineTest
{
    internal static IEnumerator Run(StartOfRound s)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        float waited = 0;
        // The wait for generation gives up after 30 s (60 steps of 0.5 s), and the test then goes
        // on regardless.
        while (!RoundManager.Instance.dungeonCompletedGenerating && waited < 30) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }

        if (!p.isInsideFactory)
        {
            (Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0))?.TeleportPlayer();
            yield return new WaitForSeconds(1.5f);
        }
        // The inside node nearest the player.
        var onNode = RoundManager.Instance.insideAINodes.Select(n => n.transform.position)
            .OrderBy(n => Vector3.Distance(n, p.transform.position)).First();
        var at = RoundManager.Instance.SpawnEnemyGameObject(
            RoundManager.Instance.GetNavMeshPosition(onNode, default, 5f), 0, -1, HerobrineAI.Type);
        at.TryGet(out var obj);
        var h = obj.GetComponent<HerobrineAI>();
        yield return new WaitForSeconds(1.5f);
        Plugin.Log.LogInfo($"[herobrinetest] spawned; {Vector3.Distance(h.transform.position, p.transform.position):F0} m away, visible {h.Visible}, dark here {HerobrineAI.Dark(h.transform.position)}, dark outside {HerobrineAI.Dark(Vector3.zero)}");

        // From a node with a clear sight of him: a short glance, then looking away.
        yield return ViewSpot(p, h);
        yield return Face(p, h, 0.8f);
        var was = h.transform.position;
        Plugin.Log.LogInfo($"[herobrinetest] glanced: stare {h.Stare:F2}, static {HerobrineScreen.Shown:F2}");
        // Aiming at the camera position mirrored through itself points the view straight away from
        // his eye.
        HerobrineScreen.Aim(p, p.gameplayCamera.transform.position - (h.eye.position - p.gameplayCamera.transform.position));
        yield return new WaitForSeconds(1.5f);
        Plugin.Log.LogInfo($"[herobrinetest] looked away: moved {Vector3.Distance(was, h.transform.position):F1} m, state {h.currentBehaviourStateIndex}");

        yield return ViewSpot(p, h);
        yield return Face(p, h, 1.2f);
        Plugin.Log.LogInfo($"[herobrinetest] staring 1.2 s: stare {h.Stare:F2}, static {HerobrineScreen.Shown:F2}");
        AutoTest.Shot("16-herobrine-stare");

        // Hold on him until the screen locks.
        float wait = 0;
        // The lock is held for at most 3 s more. The logged total adds the 1.2 s stare from
        // before.
        while (!HerobrineScreen.Locked && wait < 3) { HerobrineScreen.Aim(p, h.eye.position); wait += Time.deltaTime; yield return null; }
        Plugin.Log.LogInfo($"[herobrinetest] locked {HerobrineScreen.Locked} after {1.2f + wait:F1} s; look input off {p.disableLookInput}");
        yield return new WaitForSeconds(0.5f);

        // Try to look away during the lock.
        HerobrineScreen.Aim(p, p.transform.position - p.transform.forward * 5);
        yield return new WaitForSeconds(1.5f);
        var cam = p.gameplayCamera.transform;
        Plugin.Log.LogInfo($"[herobrinetest] during lock: state {h.currentBehaviourStateIndex}, static {HerobrineScreen.Shown:F2}, view off him by {Vector3.Angle(cam.forward, h.eye.position - cam.position):F0} deg");
        AutoTest.Shot("16b-herobrine-locked");
        yield return new WaitForSeconds(4f);
        Plugin.Log.LogInfo($"[herobrinetest] after lock: state {h.currentBehaviourStateIndex}, locked {HerobrineScreen.Locked}, look input off {p.disableLookInput}, visible {h.Visible}");

        // Outside: the hunt, logged every second for twenty seconds, and a shot
        // of the sky once he circles.
        (Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => !e.isEntranceToBuilding && e.entranceId == 0))?.TeleportPlayer();
        yield return new WaitForSeconds(1);
        var outside = RoundManager.Instance.outsideAINodes.Select(o => o.transform.position)
            .Where(o => { var d = Vector3.Distance(o, p.transform.position); return d > 10 && d < 40 && !Physics.Raycast(o + Vector3.up * 2, Vector3.up, 60, StartOfRound.Instance.collidersAndRoomMaskAndDefault); })
            .OrderBy(o => Vector3.Distance(o, p.transform.position)).FirstOrDefault();
        // When no node qualifies, the result is the default vector, and the player stays at the
        // exit.
        if (outside != default) p.TeleportPlayer(RoundManager.Instance.GetNavMeshPosition(outside, default, 5f));
        yield return new WaitForSeconds(0.5f);
        int hp = p.health, hits = 0; bool shot = false;
        // The loop steps every 0.25 s for 20 s and ends early if the player dies. A hit is counted
        // each time health drops.
        for (float t = 0; t < 20 && !p.isPlayerDead; t += 0.25f)
        {
            var d = h.transform.position - p.transform.position;
            if (p.health < hp) { hits++; hp = p.health; }
            // Repeat below 0.25 is true once per second, on the whole-second steps.
            if (Mathf.Repeat(t, 1f) < 0.25f) Plugin.Log.LogInfo($"[herobrinetest] t {t:F1} {h.Phase} height {d.y:F1} dist {new Vector2(d.x, d.z).magnitude:F1} visible {h.Visible} health {p.health}");
            // The sky is shot once, only while he is circling and after the first 3 s.
            if (!shot && h.Phase == "circle" && t > 3)
            {
                shot = true;
                for (float a = 0; a < 0.5f; a += Time.deltaTime)   // face him before the shot
                {
                    HerobrineScreen.Aim(p, h.eye.position);
                    yield return null;
                }
                AutoTest.Shot("16c-herobrine-sky");
            }
            yield return new WaitForSeconds(0.25f);
        }
        Plugin.Log.LogInfo($"[herobrinetest] outside: {hits} hits, player dead {p.isPlayerDead} ({p.causeOfDeath}), health {p.health}, state {h.currentBehaviourStateIndex}");
        yield return new WaitForSeconds(2);
        Plugin.Log.LogInfo($"[herobrinetest] after the hunt: state {h.currentBehaviourStateIndex}");
    }

    /// <summary>
    /// Teleports the player to the nearest node with an open sightline to his
    /// eye (clear of walls), so the harness tests his own view rather than
    /// where on a sweep he happens to be.
    /// </summary>
    static IEnumerator ViewSpot(PlayerControllerB p, HerobrineAI h)
    {
        var spots = RoundManager.Instance.insideAINodes
            .Select(n => RoundManager.Instance.GetNavMeshPosition(n.transform.position, default, 5f))
            .Where(n => n != default)
            .Where(n => { var d = Vector3.Distance(n, h.transform.position); return d > 5 && d < 25; })
            .OrderBy(n => Vector3.Distance(n, h.transform.position)).Take(25).ToList();
        foreach (var spot in spots)
        {
            p.TeleportPlayer(spot);
            // Two frames let the teleport settle before the view turns.
            yield return null;
            yield return null;
            // Look away from him before checking the sightline.
            HerobrineScreen.Aim(p, p.gameplayCamera.transform.position * 2 - h.eye.position);
            yield return null;
            if (!Physics.Linecast(p.playerEye.position, h.eye.position, StartOfRound.Instance.collidersRoomDefaultAndFoliage, QueryTriggerInteraction.Ignore))
            {
                Plugin.Log.LogInfo($"[herobrinetest] moved to a spot {Vector3.Distance(spot, h.transform.position):F0} m from him");
                yield break;
            }
        }
        Plugin.Log.LogWarning($"[herobrinetest] none of {spots.Count} spots has a view of him");
    }

    /// <summary>Points the player's eye at him for the given seconds.</summary>
    static IEnumerator Face(PlayerControllerB p, HerobrineAI h, float seconds)
    {
        // The aim is repeated every frame, so his movement is tracked for the full duration.
        for (float t = 0; t < seconds; t += Time.deltaTime)
        {
            HerobrineScreen.Aim(p, h.eye.position);
            yield return null;
        }
    }
}
