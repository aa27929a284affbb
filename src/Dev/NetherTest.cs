/*
 * A scripted walk through the Nether level that logs what it finds and takes screenshots, for use
 * as a coroutine. Run first checks that the current level is the Nether. It then logs the
 * entrances, the AI nodes, the ground under the arrival points and the NavMesh routes, and moves
 * the local player between fixed viewpoints, taking AutoTest shots and clean shots through
 * CleanShot and the local View helper. Next it goes through the fire exit and the portal, dumps
 * the dungeon's materials to text files, and checks a spawned skeleton, the lava and vine
 * materials, a glowstone and a lava pool. The doors array is found once near the start and reused
 * later, and each door is told apart by entranceId and isEntranceToBuilding.
 */
using System.Collections;
using System.IO;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using MineCompany.Mobs;
using MineCompany.Nether;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MineCompany.Dev;

/// <summary>
/// Walk-through of the Nether level: logs the entrances, AI nodes, ground and NavMesh paths, visits the
/// forest, the fire exit and the portal with shots and frame rates, dumps the dungeon's materials, and
/// checks the skeleton, lava and glowstone.
/// </summary>
internal static class NetherTest
{
    /// <summary>Screenshot through AutoTest.</summary>
    private static void Shot(string name) => AutoTest.Shot(name);

    /// <summary>
    /// Grabs a frame from a standalone camera into a private render target, without the UI layer and
    /// layer 23, and writes it to the output folder as "name-clean.png".
    /// </summary>
    internal static IEnumerator CleanShot(Vector3 at, Quaternion look, string name)
    {
        // The camera, its render target and the readback texture are all created here and
        // destroyed at the end, so a call that runs to completion leaves none of them in the
        // scene.
        var go = new GameObject("MineCompanyShotCam");
        go.transform.SetPositionAndRotation(at, look);
        var cam = go.AddComponent<Camera>();
        go.AddComponent<HDAdditionalCameraData>();
        cam.fieldOfView = 66f;
        cam.nearClipPlane = 0.1f;
        cam.farClipPlane = 600f;
        // Takes the gameplay camera's mask and clears only bits 23 and 5, so every other layer the
        // player sees is still drawn.
        cam.cullingMask = GameNetworkManager.Instance.localPlayerController.gameplayCamera.cullingMask
            & ~(1 << 23) & ~(1 << 5); // no layer 23, no UI
        // A 1280x720 target with a 24-bit depth buffer; the readback below uses RGB24, so alpha is
        // dropped from the PNG.
        var rt = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32);
        cam.targetTexture = rt;
        // Render live for a moment so the exposure settles, then grab.
        for (float t = 0; t < 1.5f; t += Time.unscaledDeltaTime)
        {
            yield return null;
        }
        // Waiting for the end of the frame lets this frame's rendering finish before the pixels
        // are read.
        yield return new WaitForEndOfFrame();
        // ReadPixels copies from whatever RenderTexture is active, so the target is swapped in and
        // the previous one is put back right after.
        var previous = RenderTexture.active;
        RenderTexture.active = rt;
        var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        tex.Apply();
        RenderTexture.active = previous;
        File.WriteAllBytes(Path.Combine(AutoTest.OutDir, name + "-clean.png"), tex.EncodeToPNG());
        // The camera is detached from the target before the target is destroyed.
        cam.targetTexture = null;
        Object.Destroy(go);
        Object.Destroy(rt);
        Object.Destroy(tex);
    }

    /// <summary>
    /// The main coroutine: it expects the local player to be in a loaded round, and it moves that
    /// player, changes their health and spawns an enemy along the way.
    /// </summary>
    internal static IEnumerator Run(StartOfRound s)
    {
        // The local player is captured by View and used by every step below.
        var p = GameNetworkManager.Instance.localPlayerController;

        // Stands the player dist metres from the target along fromDir (snapped to the NavMesh), facing it,
        // then logs the frame rate and the lights in the scene and takes a clean shot.
        IEnumerator View(Vector3 target, Vector3 fromDir, float dist, float up, string shot)
        {
            // The stand point is snapped to the nearest NavMesh point within 30 m; if none is
            // found, the raw point is used as it is.
            var stand = target + fromDir.normalized * dist;
            if (NavMesh.SamplePosition(stand, out var hit, 30f, NavMesh.AllAreas))
            {
                stand = hit.position;
            }
            var toTarget = target - stand;
            // The yaw comes from Atan2(x, z) in degrees: a target straight along +Z gives 0°, and
            // one along +X gives 90°.
            p.TeleportPlayer(stand + Vector3.up * up, withRotation: true, rot: Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg);
            // The six-second wait comes before the frame rate is measured.
            yield return new WaitForSeconds(6f);
            var frames = 0;
            var t0 = Time.realtimeSinceStartup;
            // Frames are counted over two seconds of real time, so the logged rate is frames / 2;
            // for example, 120 frames are logged as 60 fps.
            while (Time.realtimeSinceStartup - t0 < 2f)
            {
                frames++;
                yield return null;
            }
            // Only lights that are enabled and on an active object are counted.
            Plugin.Log.LogInfo($"[nethertest] {shot}: {frames / 2f:F0} fps, {Object.FindObjectsOfType<Light>().Count(l => l.enabled && l.gameObject.activeInHierarchy)} lights in the scene");
            yield return CleanShot(p.gameplayCamera.transform.position, p.gameplayCamera.transform.rotation, shot);
        }

        // Everything below assumes the Nether's world data, so on any other level the run only
        // logs a warning and stops.
        if (!NetherLevel.IsNether)
        {
            Plugin.Log.LogWarning($"[nethertest] not on the Nether but {s.currentLevel.PlanetName}");
            yield break;
        }

        var doors = Object.FindObjectsOfType<EntranceTeleport>();
        // FindExitPoint is called before exitScript is read; when it returns false the exit is
        // logged as "none".
        Plugin.Log.LogInfo($"[nethertest] entrances: {string.Join("; ", doors.Select(d => $"{d.name} id {d.entranceId} in={d.isEntranceToBuilding} at {d.transform.position} exit={(d.FindExitPoint() ? d.exitScript.entrancePoint.position.ToString() : "none")}"))}");
        Plugin.Log.LogInfo($"[nethertest] outside nodes {RoundManager.Instance.outsideAINodes.Length}, inside nodes {RoundManager.Instance.insideAINodes.Length}," +
                           $" scrap {Object.FindObjectsOfType<GrabbableObject>().Count(g => g.itemProperties.isScrap)}");

        yield return new WaitForSeconds(1f);
        Shot("n1-ship");

        p.TeleportPlayer(s.outsideShipSpawnPosition.position, withRotation: true, rot: 270f);
        yield return new WaitForSeconds(1.5f);
        Shot("n2-outside");

        // Pull back and up for a look at the whole holm.
        p.TeleportPlayer(s.outsideShipSpawnPosition.position + new Vector3(15f, 12f, 15f), withRotation: true, rot: 225f);
        yield return new WaitForSeconds(1.5f);
        Shot("n3-overview");

        // What is under each arrival point, and how far it is to the NavMesh; then the walking paths
        // from the ship to the portal and to the fire exit door.
        foreach (var (what, at) in new[] { ("ship spawn", s.outsideShipSpawnPosition.position),
                                           ("fire door", NetherWorld.FireDoor), ("portal", NetherWorld.MainDoor) })
        {
            // The ray starts 2 m above the point and reaches 60 m down, so it finds ground up to
            // 58 m below; trigger colliders are ignored.
            var surfaceHit = Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var surface, 60f,
                                       s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            var meshHit = NavMesh.SamplePosition(at, out var meshPoint, 40f, NavMesh.AllAreas);
            Plugin.Log.LogInfo($"[nethertest] under the {what} {at}: {(surfaceHit ? $"{surface.collider.name} at y {surface.point.y:F2}" : "nothing")}; " +
                               $"NavMesh {(meshHit ? $"{meshPoint.position} ({Vector3.Distance(meshPoint.position, at):F1} m)" : "none within 40 m")}");
        }
        // One NavMeshPath is reused for both routes, and each CalculatePath call overwrites its
        // corners.
        var path = new NavMeshPath();
        NavMesh.SamplePosition(s.outsideShipSpawnPosition.position, out var from, 5f, NavMesh.AllAreas);
        // The portal end of the route is 2 m in front of the gate along MainDoorRot's forward, and
        // both ends are snapped within 5 m.
        NavMesh.SamplePosition(NetherWorld.MainDoor + NetherWorld.MainDoorRot * Vector3.forward * 2f, out var to, 5f, NavMesh.AllAreas);
        NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, path);
        var pathM = 0f;
        // The route length is the sum of the straight segments between corners: corners (0,0,0),
        // (3,0,4) and (3,0,10) give 5 + 6 = 11 m. Fewer than two corners give 0.
        for (var i = 1; i < path.corners.Length; i++)
        {
            pathM += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        }
        Plugin.Log.LogInfo($"[nethertest] path ship {from.position} -> portal {to.position}: " +
                           $"{path.status}, {pathM:F0} m, {path.corners.Length} corners");
        NavMesh.SamplePosition(NetherWorld.FireDoor + NetherWorld.FireDoorRot * Vector3.forward * 2f, out var fireGate, 5f, NavMesh.AllAreas);
        // The second route starts from the same snapped ship point, and its end is 2 m in front of
        // the fire door.
        NavMesh.CalculatePath(from.position, fireGate.position, NavMesh.AllAreas, path);
        pathM = 0f;
        for (var i = 1; i < path.corners.Length; i++)
        {
            pathM += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        }
        Plugin.Log.LogInfo($"[nethertest] path ship -> fire exit door {fireGate.position}: {path.status}, {pathM:F0} m");

        // The forest column, seen from out towards the ship and from inside it.
        var c = NetherWorld.ForestCol;
        // The target is 4 units above the value H holds for ForestCol, converted to a world
        // position by World.
        var into = NetherWorld.World(c.x, NetherWorld.H[c.x, c.y] + 4, c.y);
        // The first view stands 30 m from the forest on the ship's side; the second stands 8 m
        // along +X.
        yield return View(into, s.outsideShipSpawnPosition.position - into, 30f, 1f, "n3b-forest");
        yield return View(into, Vector3.right, 8f, 1f, "n3c-in-the-forest");

        // The fire exit tower, then through the fire exit door and back out.
        yield return View(NetherWorld.FireDoor + Vector3.up * 4f, NetherWorld.FireDoorRot * Vector3.forward, 18f,
            1f, "n3d-fire-tower");
        // The door with id 1 that leads in is taken as the fire exit; if it is missing, the whole
        // fire exit step is skipped.
        var fireExit = doors.FirstOrDefault(d => d.isEntranceToBuilding && d.entranceId == 1);
        if (fireExit != null)
        {
            yield return AutoTest.Stand(p, NetherWorld.FireDoor, 3f, NetherWorld.FireDoorRot * Vector3.forward);
            yield return new WaitForSeconds(4f);
            Shot("n3e-fire-door");
            fireExit.TeleportPlayer();
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[nethertest] through the fire exit door: inside={p.isInsideFactory} at {p.transform.position}");
            // The way back is the door with the same id on the other side; if it is missing, the
            // player stays inside.
            var back = doors.FirstOrDefault(d => !d.isEntranceToBuilding && d.entranceId == 1);
            back?.TeleportPlayer();
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[nethertest] back out of the fire exit: inside={p.isInsideFactory}, " +
                               $"{Vector3.Distance(p.transform.position, NetherWorld.FireDoor):F1} m from the door");
        }

        // The portal: stand at the gate, then go through it.
        var portal = doors.FirstOrDefault(d => d.isEntranceToBuilding && d.entranceId == 0);
        if (portal != null)
        {
            yield return AutoTest.Stand(p, NetherWorld.MainDoor, 6f, NetherWorld.MainDoorRot * Vector3.forward);
            yield return new WaitForSeconds(4f);
            Shot("n4-gate");
            // The position is recorded, then compared after three seconds to show whether the
            // player drifts off the gate and is still grounded.
            var pad = p.transform.position;
            yield return new WaitForSeconds(3f);
            Plugin.Log.LogInfo($"[nethertest] at the gate: moved {Vector3.Distance(pad, p.transform.position):F2} m in 3 s, grounded={p.thisController.isGrounded}");
            Shot("n4b-gate-later");
            portal.TeleportPlayer();
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[nethertest] used the portal: inside={p.isInsideFactory} at {p.transform.position}");
            // The arrival point is kept for the material scan and for the four looks around.
            var here = p.transform.position;

            // The materials within 6 m of the arrival.
            var nearby = Object.FindObjectsOfType<MeshRenderer>()
                .Where(r => r.enabled && r.bounds.SqrDistance(here) < 36f)
                .SelectMany(r => r.sharedMaterials.Where(m => m != null)
                    .Select(m => $"{m.name} | {(m.mainTexture != null ? m.mainTexture.name : "-")} | {r.name} < {(r.transform.parent != null ? r.transform.parent.name : "")} | {Mathf.Sqrt(r.bounds.SqrDistance(here)):F1} m"))
                .Distinct()
                .OrderBy(x => x);
            File.WriteAllLines(Path.Combine(AutoTest.OutDir, "arrival-materials.txt"), nearby);

            // From the arrival, look out in all four directions.
            for (var i = 0; i < 4; i++)
            {
                // The rotation steps through 0°, 90°, 180° and 270°. The camera's local angles are
                // reset so that a pitch from an earlier view does not carry over.
                p.TeleportPlayer(here, withRotation: true, rot: i * 90f);
                p.gameplayCamera.transform.localEulerAngles = Vector3.zero;
                yield return new WaitForSeconds(5f);
                var cam = p.gameplayCamera.transform;
                Plugin.Log.LogInfo($"[nethertest] view {i}: camera {cam.position} looking {cam.forward}, active camera {StartOfRound.Instance.activeCamera?.name}");
                Shot("n5-inside-" + i);
                // The clean shot gets "-clean.png" added to the same name as the normal shot.
                yield return NetherTest.CleanShot(cam.position, cam.rotation, "n5-inside-" + i);
            }

            var dungeon = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon;
            var paletteCount = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var r in dungeon.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    // The key combines the material, its main texture and its shader; empty
                    // material slots are counted under "null".
                    var key = $"{(m != null ? m.name : "null")} | {(m != null && m.mainTexture != null ? m.mainTexture.name : "-")} | {(m != null ? m.shader.name : "-")}";
                    // A key seen for the first time gets 1; after that, each sighting adds one.
                    paletteCount[key] = paletteCount.TryGetValue(key, out var n) ? n + 1 : 1;
                }
            }
            File.WriteAllLines(Path.Combine(AutoTest.OutDir, "dungeon-materials.txt"),
                paletteCount.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value,5}  {kv.Key}"));
            // The first tile whose name starts with "StartRoom"; without one, the start room dumps
            // are skipped.
            var start = dungeon.AllTiles.FirstOrDefault(t => t.name.StartsWith("StartRoom"));
            if (start != null)
            {
                // Path below the start room, size, visibility, colliders and materials of every renderer,
                // plus the room's lights and animators.
                string Where(Transform t) => t != start.transform && t.parent != null ? $"{Where(t.parent)}/{t.name}" : t.name;
                string Describe(Renderer r) => $"{Where(r.transform)} | size {r.bounds.size.ToString("F1")} | " +
                    $"{(r.enabled && r.gameObject.activeInHierarchy ? "on" : "off")} | colliders {r.GetComponents<Collider>().Length} | " +
                    $"{string.Join(",", r.sharedMaterials.Where(m => m != null).Select(m => m.name))}";

                var count = new System.Collections.Generic.Dictionary<string, int>();
                foreach (var r in start.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (var m in r.sharedMaterials)
                    {
                        // Unlike the dungeon-wide count, this key ends with the renderer's name
                        // instead of the shader.
                        var key = $"{(m != null ? m.name : "null")} | {(m != null && m.mainTexture != null ? m.mainTexture.name : "-")} | {r.name}";
                        count[key] = count.TryGetValue(key, out var n) ? n + 1 : 1;
                    }
                }

                // This list takes every Renderer type, not just MeshRenderer, and includes
                // inactive children; the lights and animators follow after.
                var objects = start.GetComponentsInChildren<Renderer>(true).Select(Describe)
                    .Concat(start.GetComponentsInChildren<Light>(true).Select(l => $"LIGHT {Where(l.transform)} {l.type} {l.range:F0}"))
                    .Concat(start.GetComponentsInChildren<Animator>(true).Select(an => $"ANIM {Where(an.transform)}"));
                File.WriteAllLines(Path.Combine(AutoTest.OutDir, "start-room-objects.txt"), objects);

                File.WriteAllLines(Path.Combine(AutoTest.OutDir, "start-room-materials.txt"),
                    new[] { start.name }.Concat(count.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value,5}  {kv.Key}")));
            }

            // The door with id 0 that does not lead in is the way back outside; if it is missing,
            // the position is still logged from inside.
            var entrance = doors.FirstOrDefault(d => !d.isEntranceToBuilding && d.entranceId == 0);
            if (entrance != null)
            {
                entrance.TeleportPlayer();
                yield return new WaitForSeconds(2f);
            }
            Plugin.Log.LogInfo($"[nethertest] came back out: inside={p.isInsideFactory} at {p.transform.position}");
        }
        else
        {
            Plugin.Log.LogWarning("[nethertest] no main entrance");
        }

        // A skeleton beside the ship spawn: its material and a close look.
        var eye = s.outsideShipSpawnPosition.position + Vector3.up * 1.6f;
        var away = Vector3.left;
        // The enemy is spawned 3 m along -X from the spawn. TryGet leaves skeleton null if the
        // returned reference does not resolve, and then the check is skipped.
        RoundManager.Instance.SpawnEnemyGameObject(s.outsideShipSpawnPosition.position + away * 3f, 0f, -1,
            SkeletonAI.Type).TryGet(out var skeleton);
        yield return new WaitForSeconds(1f);
        if (skeleton != null)
        {
            var ai = skeleton.GetComponent<EnemyAI>();
            var renderer = ai.GetComponentInChildren<MeshRenderer>();
            Plugin.Log.LogInfo($"[nethertest] skeleton material: alpha test {renderer.sharedMaterial.IsKeywordEnabled("_ALPHATEST_ON")}, double-sided {renderer.sharedMaterial.IsKeywordEnabled("_DOUBLESIDED_ON")}, cull {renderer.sharedMaterial.GetFloat("_CullMode")}");
            // The AI and its agent are turned off so the skeleton stays where it is placed, 2.2 m
            // out, for the shot; it is killed afterwards.
            ai.enabled = false;
            if (ai.agent != null)
            {
                ai.agent.enabled = false;
            }
            ai.transform.position = s.outsideShipSpawnPosition.position + away * 2.2f;
            // The camera aims 1.1 m above the skeleton's position.
            yield return CleanShot(eye, Quaternion.LookRotation(ai.transform.position + Vector3.up * 1.1f - eye), "n7-skeleton");
            ai.KillEnemyOnOwnerClient(true);
        }

        var lava = NetherWorld.Mat("lava_still", true);
        // The exposure weight is logged as -1 when the material lacks that property.
        Plugin.Log.LogInfo($"[nethertest] lava material: emissive {lava.GetColor("_EmissiveColor")}, exposure weight {(lava.HasProperty("_EmissiveExposureWeight") ? lava.GetFloat("_EmissiveExposureWeight") : -1)}");
        var vine = NetherWorld.Mat("weeping_vines", false);
        Plugin.Log.LogInfo($"[nethertest] vine material: alpha test {vine.IsKeywordEnabled("_ALPHATEST_ON")}, double-sided {vine.IsKeywordEnabled("_DOUBLESIDED_ON")}");
        if (NetherWorld.Glow.Count > 0)
        {
            // The nearest glowstone to the spawn, seen from above and aside.
            var g = NetherWorld.Glow.OrderBy(v => Vector3.Distance(NetherWorld.World(v.x, v.y, v.z), eye)).First();
            // The focus is offset by half a unit in x and z and 5 up from the entry, and the
            // camera looks at it from 10 units out on both axes and 2 up.
            var focus = NetherWorld.World(g.x + .5f, g.y + 5f, g.z + .5f);
            var above = focus + new Vector3(10f, 2f, 10f);
            yield return NetherTest.CleanShot(above, Quaternion.LookRotation(focus - above), "n8-glowstone");
        }

        // The nearest open lava pool to the ship: step in, then back to the ship if still alive.
        var pool = default(Vector2Int);
        float best = float.MaxValue;
        var col = NetherWorld.Col(s.outsideShipSpawnPosition.position);
        // Every column in the N by N grid is checked: a column is a pool when H there is below
        // Lava and it is not in Covered. The nearest by squared grid distance to the ship's column
        // wins, and ties keep the first one found. With the ship at (10,10), a pool at (12,10)
        // scores 4 and beats one at (11,12), which scores 5. If none match, pool stays (0,0).
        for (var x = 0; x < NetherWorld.N; x++)
        {
            for (var z = 0; z < NetherWorld.N; z++)
            {
                if (NetherWorld.H[x, z] < NetherWorld.Lava && !NetherWorld.Covered.Contains(new Vector2Int(x, z)))
                {
                    var d = (new Vector2Int(x, z) - col).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        pool = new Vector2Int(x, z);
                    }
                }
            }
        }
        // Health is set to 100 so the logged drop starts from a known value; the log line prints
        // that 100 as a constant.
        p.health = 100;
        p.TeleportPlayer(NetherWorld.World(pool.x + .5f, 8.5f, pool.y + .5f), withRotation: true, rot: 0);
        yield return new WaitForSeconds(1.2f);
        Plugin.Log.LogInfo($"[nethertest] in lava at {pool} ({p.transform.position.y:F1} vs lava {NetherWorld.LavaY:F1}): health {100} -> {p.health}, dead={p.isPlayerDead}");
        Shot("n6-lava");
        var camAt = NetherWorld.World(pool.x + .5f, 15f, pool.y + .5f) + new Vector3(8f, 0f, 8f);
        yield return NetherTest.CleanShot(camAt, Quaternion.LookRotation(NetherWorld.World(pool.x + .5f, 9f, pool.y + .5f) - camAt), "n6-lava");
        // Only a surviving player is healed and sent back to the ship.
        if (!p.isPlayerDead)
        {
            p.health = 100;
            p.TeleportPlayer(s.outsideShipSpawnPosition.position);
        }
        yield return new WaitForSeconds(1f);
    }
}
