/*
 * Runs a scripted in-game check of the BigSlimeAI enemy as a coroutine. It waits for the dungeon,
 * logs which moons list the slime, moves the local player inside through the main entrance, then
 * runs two rounds. Each round spawns a slime near the player and records when it starts hunting,
 * when it carries the player and when it lets go, then logs how far and how fast the player was
 * carried. In the second round the slime is hit once it has carried the player for 2 s, and after
 * the first round it is pinned in view for a screenshot with renderer diagnostics. A shared flag
 * is read by ScaryTest.KeepAlive until the finally block clears it.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev;

internal static class SlimeTest
{
    private static void Log(string s) => Plugin.Log.LogInfo("[slime] " + s);

    internal static System.Collections.IEnumerator Run(StartOfRound s)
    {
        RoundManager rm = RoundManager.Instance;
        PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        // Waits at most 30 s, in 0.5 s steps, and goes on even if generation has not finished.
        for (float t = 0; !rm.dungeonCompletedGenerating && t < 30; t += 0.5f) yield return new WaitForSeconds(0.5f);
        Log($"moon {s.currentLevel.PlanetName}: in the inside list {s.currentLevel.Enemies.Any(e => e.enemyType == BigSlimeAI.Type)}; moons with it {s.levels.Count(l => l.Enemies.Any(e => e.enemyType == BigSlimeAI.Type))} of {s.levels.Length}");
        bool alive = true;
        // The lambda lets ScaryTest.KeepAlive read the local flag, which the finally block sets to
        // false when this coroutine ends or throws.
        p.StartCoroutine(ScaryTest.KeepAlive(p, () => alive));
        try
        {
            // First throws if no main entrance exists.
            Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
            yield return new WaitForSeconds(1.5f);
            // This spot is the point each round starts from and the target every candidate node
            // must reach.
            Vector3 me = p.transform.position;
            Vector3 door = RoundManager.FindMainEntrancePosition(true, false);
            NavMeshPath path = new NavMeshPath();
            // Snaps each inside AI node to the navmesh and keeps only nodes with a complete path
            // to the player. It then ranks them by how far their distance from the player is from
            // d, adding 8 when a line from 2 m above the node to the camera is blocked. With d =
            // 9, a node 11 m away in plain sight scores 2 and beats a node 9 m away behind a wall,
            // which scores 8. The path object is reused for every node.
            Vector3 Ring(float d) => rm.insideAINodes
                .Select(n => rm.GetNavMeshPosition(n.transform.position))
                .Where(n => NavMesh.CalculatePath(n, rm.GetNavMeshPosition(me), -1, path) && path.status == NavMeshPathStatus.PathComplete)
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n, me) - d) + (Physics.Linecast(n + Vector3.up * 2, p.gameplayCamera.transform.position, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? 8 : 0))
                .First();
            for (int round = 0; round < 2; round++)
            {
                p.TeleportPlayer(me, true);
                yield return new WaitForSeconds(0.5f);
                NetworkObject no = rm.SpawnEnemyGameObject(Ring(9), 0, -1, BigSlimeAI.Type).TryGet(out NetworkObject n2) ? n2 : null;
                BigSlimeAI slime = no.GetComponent<BigSlimeAI>();
                // A value of -1 means the event has not happened yet. t adds up frame times, so
                // the loop stops after 45 s of game time.
                float hunt = -1, swallow = -1, out_ = -1, carried = 0, t = 0;
                Vector3 onPlayer = p.transform.position;
                while (t < 45)
                {
                    if (hunt < 0 && slime.currentBehaviourStateIndex == BigSlimeAI.Hunt) hunt = t;
                    // Only the first frame the player is carried counts, and the player's position
                    // on that frame is the reference for how far they were carried.
                    if (swallow < 0 && slime.Carried == p)
                    {
                        swallow = t;
                        onPlayer = p.transform.position;
                        Log($"swallowed after {t:F1} s, {Vector3.Distance(onPlayer, door):F0} m from the entrance");
                    }
                    if (swallow >= 0 && out_ < 0)
                    {
                        // Keeps the largest straight-line distance from the catch point, not the
                        // length of the route taken.
                        carried = Mathf.Max(carried, Vector3.Distance(p.transform.position, onPlayer));
                        // The window is 0.1 s wide, so a screenshot can be taken on several
                        // frames, or on none if a frame lasts longer than that.
                        if (t - swallow > 1f && t - swallow < 1.1f) AutoTest.Shot($"s{round + 1}-inside");
                        // Hits the slime again on every frame after the first 2 s until it lets
                        // go.
                        if (round == 1 && t - swallow > 2f) slime.HitEnemyOnLocalClient(1, Vector3.forward, null, true);
                        if (slime.Carried == null) { out_ = t; break; }
                    }
                    yield return null;
                    t += Time.deltaTime;
                }
                yield return new WaitForSeconds(0.5f);
                // For example, 12 m carried between a catch at 5 s and release at 9 s gives 3 m/s.
                // The result is 0 if the player was never caught or never let go.
                float speed = out_ > swallow && swallow >= 0 ? carried / (out_ - swallow) : 0;
                Log($"round {round + 1}: hunt after {hunt:F1} s, caught after {swallow:F1} s, out after {(out_ >= 0 ? out_ - swallow : -1):F1} s, carried {carried:F0} m (~{speed:F1} m/s); " +
                    $"now {Vector3.Distance(p.transform.position, door):F0} m from the entrance (was {Vector3.Distance(onPlayer, door):F0}); player free {!p.inSpecialInteractAnimation}, slime state {slime.currentBehaviourStateIndex}, HP {slime.enemyHP}");
                if (round == 0)
                {
                    // Put the slime in the most open direction around the player for the photo.
                    Vector3 eyeAt = p.gameplayCamera.transform.position;
                    // Tests 16 directions 22.5 degrees apart and picks the one whose ray runs
                    // furthest, up to 12 m. On a tie the earlier direction wins.
                    Vector3 shootDir = Enumerable.Range(0, 16).Select(i => Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward)
                        .OrderByDescending(d => Physics.Raycast(eyeAt, d, out RaycastHit h, 12f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? h.distance : 12f).First();
                    Vector3 shotAt = rm.GetNavMeshPosition(p.transform.position + shootDir * 5, default, 2);
                    slime.agent.Warp(shotAt);
                    // Stopping the agent keeps the slime from walking away from the spot it was
                    // warped to.
                    slime.agent.isStopped = true;
                    p.helmetLight.enabled = true;
                    // Sets the slime's position and the player's aim again on every frame for 1.5
                    // s, so the shot frames it.
                    for (float l = 0; l < 1.5f; l += Time.deltaTime)
                    {
                        slime.transform.position = shotAt;
                        Mobs.HerobrineScreen.Aim(p, shotAt + Vector3.up * 1.2f);
                        yield return null;
                    }
                    MeshRenderer[] parts = slime.GetComponentsInChildren<MeshRenderer>();
                    Log($"shot: slime {Vector3.Distance(shotAt, p.transform.position):F1} m off (at {slime.transform.position}), renderers {string.Join(", ", parts.Select(r => $"{r.name} {(r.enabled && r.gameObject.activeInHierarchy ? "on" : "off")} {r.sharedMaterial?.name} q{r.sharedMaterial?.renderQueue}"))}");
                    Camera camera = p.gameplayCamera;
                    // A viewport z below 0, or x or y outside 0 to 1, means the point is off
                    // screen.
                    Log($"view: slime at viewport {camera.WorldToViewportPoint(shotAt + Vector3.up * 1.2f)}, model at {slime.Model.position} scale {slime.Model.lossyScale}, bounds {string.Join("; ", parts.Select(r => $"{r.name} {r.bounds.center} {r.bounds.size} visible {r.isVisible} layer {r.gameObject.layer}"))}, cam mask {camera.cullingMask:X}");
                    AutoTest.Shot("s0-slime");
                    yield return null;
                    p.helmetLight.enabled = false;
                }
                // Removes the slime so the next round starts with only the new one.
                slime.KillEnemyOnOwnerClient(true);
                yield return new WaitForSeconds(0.5f);
            }
        }
        finally { alive = false; }
    }
}
