/*
 * Runs as a coroutine that waits three seconds, confirms the generated dungeon uses the fortress
 * flow, and then reports on it through the plugin log and screenshots. It counts tiles by kind,
 * lists entrances and props, finds AI nodes that are not within 1.5 units of the NavMesh, and
 * finds tiles whose nodes cannot be pathed to from the main entrance's inner side. It then moves
 * the local player in through the main entrance, poses at one node for each tile kind to take
 * shots, switches the power off and on to count lit lamps, and leaves through a fire exit. The
 * tile list and the doors and nodes arrays gathered early are reused by every later step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev;

/// <summary>
/// Walks the fortress flow: logs its tiles, doors, AI nodes and how far the
/// NavMesh reaches, shoots each kind of tile, then checks the lamps against
/// the power and goes out through the fire exit.
/// </summary>
internal static class FortressTest
{
    static void Log(string s) => Plugin.Log.LogInfo("[fortresstest] " + s);

    /// <summary>
    /// Each yield hands control back to Unity for the given time, so teleports and power switches
    /// can settle before anything is logged or captured.
    /// </summary>
    internal static IEnumerator Run(StartOfRound s)
    {
        yield return new WaitForSeconds(3);

        var rm = RoundManager.Instance;
        var p = GameNetworkManager.Instance.localPlayerController;
        // If any link in this null-conditional chain is missing, dungeon is null; the log line
        // below still prints, and the run then ends.
        var dungeon = rm.dungeonGenerator?.Generator?.CurrentDungeon;
        Log($"flow {rm.dungeonGenerator?.Generator?.DungeonFlow?.name}, ours {FortressFlow.IsCurrent}, tiles {dungeon?.AllTiles.Count}");
        if (dungeon == null) yield break;

        if (!FortressFlow.IsCurrent)
            yield break;

        // Copied to a list once because the tiles are grouped, searched by bounds and iterated
        // several more times below.
        var tiles = dungeon.AllTiles.ToList();
        // Kind strips the clone suffix and the shared prefix, so every instance of one tile prefab
        // falls under the same key.
        foreach (var g in tiles.GroupBy(t => Kind(t)))
            Log($"  {g.Key} x{g.Count()}");

        // The doors: the main entrance and the fire exits.
        var doors = Object.FindObjectsOfType<EntranceTeleport>();
        foreach (var d in doors)
            Log($"entrance {d.name} id {d.entranceId} outside {d.isEntranceToBuilding} at {d.transform.position}");

        Log($"apparatus {Object.FindObjectsOfType<LungProp>().Length}, breaker {Object.FindObjectsOfType<BreakerBox>().Length}, vents {Object.FindObjectsOfType<EnemyVent>().Length}, " +
            $"doors {Object.FindObjectsOfType<DoorLock>().Length}, landmines {Object.FindObjectsOfType<Landmine>().Length}, turrets {Object.FindObjectsOfType<Turret>().Length}, " +
            $"scrap inside {Object.FindObjectsOfType<GrabbableObject>().Count(g => g.isInFactory && g.itemProperties.isScrap)}, lamps {Object.FindObjectsOfType<FortressLamp>().Length}");

        // Every AI node should be on the NavMesh.
        var nodes = GameObject.FindGameObjectsWithTag("AINode");
        // A node counts as on the mesh only if a NavMesh point lies within 1.5 units. The same
        // test is repeated below to list up to 8 failures and to probe up to 3 of them.
        int onMesh = nodes.Count(n => NavMesh.SamplePosition(n.transform.position, out _, 1.5f, NavMesh.AllAreas));
        Log($"AI nodes {nodes.Length}, {onMesh} on the NavMesh");
        foreach (var n in nodes.Where(n => !NavMesh.SamplePosition(n.transform.position, out _, 1.5f, NavMesh.AllAreas)).Take(8))
            Log($"  off the NavMesh: {n.transform.position} in {Kind(tiles.FirstOrDefault(t => t.Bounds.Contains(n.transform.position)))}");

        // Every enabled obstacle that carves the NavMesh.
        foreach (var o in Object.FindObjectsOfType<NavMeshObstacle>().Where(o => o.enabled && o.carving))
            Log($"  carving: {o.transform.root.name}/{o.name} at {o.transform.position} size {o.size}");

        // What is in the way of a node.
        foreach (var n in nodes.Where(n => !NavMesh.SamplePosition(n.transform.position, out _, 1.5f, NavMesh.AllAreas)).Take(3))
        {
            // Checks a sphere of radius 2 centred one unit above the node, across all layers and
            // including triggers, and lists every collider found there.
            var cs = Physics.OverlapSphere(n.transform.position + Vector3.up, 2f, Physics.AllLayers, QueryTriggerInteraction.Collide);
            Log($"  near {n.transform.position}: {string.Join(", ", cs.Select(c => $"{c.transform.root.name}/{c.name} L{c.gameObject.layer}"))}");
        }

        // Whether the apparatus and each tile's nodes can be reached from the entrance.
        var lung = Object.FindObjectOfType<LungProp>();
        // Doors with entranceId 0 are the main entrance: the one marked isEntranceToBuilding is
        // used to walk in, and the other side supplies the path start.
        var entrance = doors.FirstOrDefault(d => d.isEntranceToBuilding && d.entranceId == 0);
        var inside = doors.FirstOrDefault(d => !d.isEntranceToBuilding && d.entranceId == 0);
        if (lung != null && inside != null)
        {
            var path = new NavMeshPath();
            // Both ends are snapped to the mesh within 3 units, a wider radius than the node test,
            // because CalculatePath works between points on the NavMesh.
            NavMesh.SamplePosition(inside.entrancePoint.position, out var onMeshHit, 3f, NavMesh.AllAreas);
            NavMesh.SamplePosition(lung.transform.position, out var onMeshLung, 3f, NavMesh.AllAreas);
            NavMesh.CalculatePath(onMeshHit.position, onMeshLung.position, NavMesh.AllAreas, path);
            // The last corner, or a zero vector when the path has no corners, is logged beside the
            // apparatus position to show where the path stopped.
            Log($"path from the entrance to the apparatus: {path.status}, {path.corners.Length} corners, {Vector3.Distance(inside.transform.position, lung.transform.position):F0} m apart, ends {(path.corners.Length > 0 ? path.corners[path.corners.Length - 1] : default)} (apparatus at {lung.transform.position})");
            foreach (var t in tiles)
            {
                // Nodes are matched to tiles by bounding box, so a node inside overlapping bounds
                // is counted for each of those tiles.
                var here = nodes.Where(n => t.Bounds.Contains(n.transform.position)).ToList();
                if (here.Count == 0) continue;
                int reachable = 0;
                foreach (var n in here)
                {
                    // Off-mesh nodes are skipped but stay in here.Count. With 5 nodes, one off the
                    // mesh and four complete paths, the log reads 4/5.
                    if (!NavMesh.SamplePosition(n.transform.position, out var nmh, 1.5f, NavMesh.AllAreas)) continue;
                    var path2 = new NavMeshPath();
                    NavMesh.CalculatePath(onMeshHit.position, nmh.position, NavMesh.AllAreas, path2);
                    if (path2.status == NavMeshPathStatus.PathComplete) reachable++;
                }
                if (reachable < here.Count)
                    Log($"  {Kind(t)} at {t.transform.position}: {reachable}/{here.Count} nodes reachable");
            }
        }

        // A door and the renderers under its root.
        var doorLock = Object.FindObjectOfType<DoorLock>();
        if (doorLock != null)
            Log($"a door: {doorLock.name} at {doorLock.transform.position}, renderers {string.Join(", ", doorLock.transform.root.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name).Distinct())}");

        // In through the main entrance.
        if (entrance != null)
        {
            entrance.TeleportPlayer();
            yield return new WaitForSeconds(3);
            Log($"used the entrance: inside={p.isInsideFactory} at {p.transform.position} facing {p.transform.forward}, grounded={p.thisController.isGrounded}; the trigger faces {inside?.entrancePoint.forward}");
            AutoTest.Shot("f0-arrival");
        }

        // One of each tile, looking from a node towards the tile's middle.
        int shot = 0;
        foreach (var g in tiles.GroupBy(t => Kind(t)))
        {
            var tile = g.First();
            var b = tile.Bounds;
            // The AI node in the tile nearest its centre.
            var node = nodes.Where(n => b.Contains(n.transform.position))
                .OrderBy(n => Vector3.Distance(n.transform.position, b.center)).FirstOrDefault();
            // The camera is put at 1.7 units above the node, or above the tile centre if the tile
            // has no node. The teleport below subtracts that height again to place the feet.
            var stand = (node != null ? node.transform.position : b.center) + Vector3.up * 1.7f;
            var dir = b.center - stand;
            dir.y = 0;
            // The view direction is flattened. If the standing spot is within one unit of the
            // centre horizontally, the view falls back to the longer axis: bounds of 20 by 8 in x
            // and z give +x.
            if (dir.sqrMagnitude < 1) dir = b.size.x > b.size.z ? Vector3.right : Vector3.forward;
            p.TeleportPlayer(stand - Vector3.up * 1.7f, true, Quaternion.LookRotation(dir).eulerAngles.y);
            // Resets the camera pitch so the player-view shot is level.
            p.gameplayCamera.transform.localEulerAngles = Vector3.zero;
            yield return new WaitForSeconds(2);
            // Only the first four kinds get a player-view shot, plus any cavern kind. Every kind
            // gets a clean shot tilted slightly downward.
            if (shot++ < 4 || g.Key.Contains("Cavern"))
                AutoTest.Shot("f1-" + g.Key);
            yield return NetherTest.CleanShot(stand, Quaternion.LookRotation(dir.normalized + Vector3.down * 0.1f), "f2-" + g.Key);
            if (g.Key.Contains("Cavern"))                            // across it, at an angle, what is inside
            {
                // The camera is raised by 40% of the half-height and pulled back along the view by
                // 80% of the x half-width. With extents (10, 6, 10) that is 2.4 up and 8 back,
                // looking at the centre.
                var high = b.center + Vector3.up * (b.extents.y * 0.4f) - dir.normalized * b.extents.x * 0.8f;
                yield return NetherTest.CleanShot(high, Quaternion.LookRotation(b.center - high), "f3-" + g.Key + "-overview");
            }
        }

        // Power off, on: the lamps follow the facility's lights.
        var lamps = Object.FindObjectsOfType<FortressLamp>();
        rm.SwitchPower(false);
        yield return new WaitForSeconds(1);
        // Lamps whose Light is null count as unlit after both switches. The one-second waits give
        // the lamps time to react.
        Log($"power off: {lamps.Count(l => l.Light != null && l.Light.enabled)} of {lamps.Length} lamps still lit");
        rm.SwitchPower(true);
        yield return new WaitForSeconds(1);
        Log($"power on: {lamps.Count(l => l.Light != null && l.Light.enabled)} of {lamps.Length} lamps lit");

        // A fire exit is the inner side of a door whose id is not zero. Only the first one found
        // is used.
        var fire = doors.FirstOrDefault(d => !d.isEntranceToBuilding && d.entranceId != 0);
        if (fire != null)
        {
            // Places the player 1.5 units out from the exit's entrance point, turned to face back
            // toward it.
            p.TeleportPlayer(fire.entrancePoint.position + fire.entrancePoint.forward * 1.5f, true, Quaternion.LookRotation(-fire.entrancePoint.forward).eulerAngles.y);
            yield return new WaitForSeconds(2);
            AutoTest.Shot("f4-fire-exit");
            var ep = fire.entrancePoint.position + fire.entrancePoint.forward * 2.5f + Vector3.up * 1.6f;
            yield return NetherTest.CleanShot(ep, Quaternion.LookRotation(fire.transform.position + Vector3.up * 0.3f - ep), "f4-fire-exit");
            fire.TeleportPlayer();
            yield return new WaitForSeconds(2);
            Log($"through the fire exit: inside={p.isInsideFactory} at {p.transform.position}");
        }
    }

    /// <summary>
    /// For example, "NetherFortressCavern(Clone)" becomes "Cavern".
    /// </summary>
    static string Kind(Tile t) => t == null ? "none" : t.name.Replace("(Clone)", "").Replace("NetherFortress", "").Trim();
}
