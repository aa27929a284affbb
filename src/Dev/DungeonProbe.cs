/*
 * Writes a plain-text dump of the facility dungeon setup after a one-second coroutine delay. Run
 * reads the generator and the first flow type, and collects tile prefabs from the flow's tilesets
 * and injection rules. It then dumps each tile, whose doorways feed a shared connector set, then
 * the connector and blocker prefabs, then props, spawns and navmesh data. Every helper appends to
 * one StringBuilder, which is written to a single file at the end.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using DunGen;
using DunGen.Adapters;
using DunGen.Graph;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Dev
{
    /// <summary>
    /// Dump the facility dungeon setup to dungeon-facility.txt in the auto-test output folder — flow config, tiles with their
    /// contents, connectors, blockers, props, synced spawns and the navmesh setup.
    /// </summary>
    internal static class DungeonProbe
    {
        internal static IEnumerator Run(StartOfRound s)
        {
            // WaitForSeconds uses scaled time, so this wait stalls while the time scale is zero.
            // Nothing is read before it finishes.
            yield return new WaitForSeconds(1f);
            var rm = RoundManager.Instance;
            var sb = new StringBuilder();

            var gen = rm.dungeonGenerator;
            // A missing generator only skips this header. The flow dump below does not depend on
            // it.
            if (gen != null)
            {
                sb.AppendLine($"generator object {gen.name}: components {string.Join(", ", gen.GetComponents<Component>().Select(c => c.GetType().FullName))}");
                // Children often repeat the same behaviour types, so Distinct keeps one entry per
                // type.
                sb.AppendLine("  adapters on generator/children: " + string.Join(", ", gen.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().FullName).Distinct()));
                var g = gen.Generator;
                sb.AppendLine($"  Generator: maxAttempts {g.MaxAttemptCount} lengthMult {g.LengthMultiplier} allowImmediate {g.GenerateAsynchronously} root {g.Root?.name} upDirection {g.UpDirection}");
            }
            // Every flow type gets one summary line, but only flow type 0 is dumped in detail
            // below.
            for (var i = 0; i < rm.dungeonFlowTypes.Length; i++)
                sb.AppendLine($"flow type {i}: {rm.dungeonFlowTypes[i].dungeonFlow?.name} mapTileSize {rm.dungeonFlowTypes[i].MapTileSize} restrict {rm.dungeonFlowTypes[i].restrictBounds} culling {rm.dungeonFlowTypes[i].cullingTileDepth}");

            var flow = rm.dungeonFlowTypes[0].dungeonFlow;
            Flow(sb, flow);

            // A set, because one tile prefab can appear in several tilesets or injection rules and
            // should be dumped once.
            var tilePrefabs = new System.Collections.Generic.HashSet<GameObject>();
            foreach (var ts in flow.GetUsedTileSets())
                foreach (var w in ts.TileWeights.Weights)
                    if (w.Value != null)
                        tilePrefabs.Add(w.Value);
            // Injection tilesets are added too, so tiles that are only placed by injection still
            // get a section.
            foreach (var inj in flow.TileInjectionRules)
                foreach (var w in inj.TileSet.TileWeights.Weights)
                    if (w.Value != null)
                        tilePrefabs.Add(w.Value);
            // TilePrefab fills this set from each doorway's connector and blocker weights. It must
            // run for every tile before the connector section and Pieces read the set.
            var connectors = new System.Collections.Generic.HashSet<GameObject>();
            // HashSet order is unspecified, so sorting by name keeps the file's section order
            // stable between runs.
            foreach (var t in tilePrefabs.OrderBy(t => t.name))
                TilePrefab(sb, t, connectors);
            sb.AppendLine();
            sb.AppendLine("=== connector / blocker prefabs");
            foreach (var c in connectors.OrderBy(c => c.name))
                Contents(sb, c, "  ");

            Pieces(sb, tilePrefabs, connectors);

            // WriteAllText replaces any earlier dump at the same path.
            File.WriteAllText(Path.Combine(AutoTest.OutDir, "dungeon-facility.txt"), sb.ToString());
            Plugin.Log.LogInfo($"[dungeonprobe] {tilePrefabs.Count} tiles, {connectors.Count} connector/blocker prefabs written");
        }

        /// <summary>
        /// Dumps one of each global prop and each synced spawn prefab found in the tiles and connectors, then the navmesh
        /// adapter, the scene navmesh surfaces and the layer names.
        /// </summary>
        private static void Pieces(StringBuilder sb, System.Collections.Generic.HashSet<GameObject> tiles, System.Collections.Generic.HashSet<GameObject> connectors)
        {
            sb.AppendLine();
            sb.AppendLine("=== pieces");
            var seenProps = new System.Collections.Generic.HashSet<int>();
            // Concat is lazy and is enumerated once per loop below. A prefab found in both sets is
            // visited twice.
            var allPrefabs = tiles.Concat(connectors);
            foreach (var root in allPrefabs)
            foreach (var p in root.GetComponentsInChildren<GlobalProp>(true))
            {
                // Props are keyed by group ID times 1000 plus the low 8 bits of the name hash. For
                // example, group 3 with a hash ending in byte 17 gives key 3017. Only the first
                // prop with a given key is printed.
                if (!seenProps.Add(p.PropGroupID * 1000 + (p.name.GetHashCode() & 255)))
                    continue;
                var t = p.transform;
                // The bounds start as a zero-size box at the prop's position, so that point is
                // always inside the result.
                var b = new Bounds(t.position, Vector3.zero);
                foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                {
                    // Each renderer corner is converted into the prop's local space and then
                    // shifted by its world position. Subtracting t.position when printing
                    // therefore gives a local centre.
                    b.Encapsulate(t.InverseTransformPoint(r.bounds.min) + t.position);
                    b.Encapsulate(t.InverseTransformPoint(r.bounds.max) + t.position);
                }
                // Skip(1) drops the prop's own transform, which GetComponentsInChildren returns
                // first. Take(12) caps the child list per prop.
                sb.AppendLine($"  prop {p.PropGroupID} {p.name} in {root.name}: pos {t.position} rot {t.rotation.eulerAngles} scale {t.lossyScale}; local bounds centre {b.center - t.position} size {b.size}; children {string.Join(", ", t.GetComponentsInChildren<Transform>(true).Skip(1).Take(12).Select(c => $"{c.name}@{t.InverseTransformPoint(c.position)}/{(Quaternion.Inverse(t.rotation) * c.rotation).eulerAngles}"))}");
            }

            // Placements are grouped by spawn prefab, and only the first placement of each prefab
            // is printed. Placements with no prefab are filtered out first.
            foreach (var go in allPrefabs.SelectMany(x => x.GetComponentsInChildren<SpawnSyncedObject>(true)).Where(x => x.spawnPrefab != null).GroupBy(x => x.spawnPrefab).Select(g => g.First()))
            {
                var prefab = go.spawnPrefab;
                // These bounds start at the prefab origin, so the origin is always included and
                // the reported centre is in prefab-local space.
                var b = new Bounds(Vector3.zero, Vector3.zero);
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    b.Encapsulate(prefab.transform.InverseTransformPoint(r.bounds.min));
                    b.Encapsulate(prefab.transform.InverseTransformPoint(r.bounds.max));
                }
                // Only prefabs containing an EntranceTeleport get the entrance point and its
                // forward direction appended.
                var entrance = prefab.GetComponentInChildren<EntranceTeleport>(true);
                // Only the first six colliders are listed, to keep each spawn line bounded.
                var cols = string.Join(", ", prefab.GetComponentsInChildren<Collider>(true).Take(6).Select(c => $"{c.GetType().Name} {c.name} trig {c.isTrigger} {prefab.transform.InverseTransformPoint(c.bounds.center)} size {c.bounds.size}"));
                sb.AppendLine($"  spawn {prefab.name} (from {go.name} at {go.transform.localPosition}/{go.transform.localRotation.eulerAngles} under {go.transform.parent?.name}): prefab rot {prefab.transform.rotation.eulerAngles} scale {prefab.transform.localScale} bounds centre {b.center} size {b.size}{(entrance != null ? $"; entrancePoint {prefab.transform.InverseTransformPoint(entrance.entrancePoint.position)} fwd {prefab.transform.InverseTransformDirection(entrance.entrancePoint.forward)}" : "")}; colliders {cols}");
            }

            // navmesh setup: adapter on the generator, scene surfaces, layer names
            var dunGenerator = RoundManager.Instance.dungeonGenerator;
            // The adapter is looked up on the generator object itself, not on its children.
            var adapterComp = dunGenerator != null ? dunGenerator.GetComponent<UnityNavMeshAdapter>() : null;
            if (adapterComp != null)
                sb.AppendLine($"  navmesh adapter: mode {adapterComp.BakeMode} layers {adapterComp.LayerMask.value} links {adapterComp.AddNavMeshLinksBetweenRooms} agents {adapterComp.NavMeshAgentTypes.Count}");
            var surfaces = UnityEngine.Object.FindObjectsOfType<NavMeshSurface>();
            // Only four surfaces are detailed, but the count on the next line includes all of
            // them.
            foreach (var ns in surfaces.Take(4))
                sb.AppendLine($"  surface on {ns.name}: geometry {ns.useGeometry} collect {ns.collectObjects} layers {ns.layerMask.value} agent {ns.agentTypeID}");
            // LayerToName returns an empty string for unnamed layers. Dropping entries that end in
            // "=" leaves only named layers out of all 32.
            sb.AppendLine($"  {surfaces.Length} surfaces; layers: {string.Join(", ", Enumerable.Range(0, 32).Select(i => $"{i}={LayerMask.LayerToName(i)}").Where(x => !x.EndsWith("=")))}");
        }

        private static void Flow(StringBuilder sb, DungeonFlow f)
        {
            sb.AppendLine($"=== flow {f.name}: length {f.Length.Min}-{f.Length.Max}, branch mode {f.BranchMode} count {f.BranchCount.Min}-{f.BranchCount.Max}, doorway connection chance {f.DoorwayConnectionChance}, same section {f.RestrictConnectionToSameSection}");
            sb.AppendLine("  global props: " + string.Join(", ", f.GlobalProps.Select(p => $"{p.ID} x{p.Count.Min}-{p.Count.Max}")));
            // The null-conditionals leave blanks when the flow has no key manager or no key list.
            sb.AppendLine($"  key manager: {f.KeyManager?.name} keys {f.KeyManager?.Keys?.Count}");
            foreach (var inj in f.TileInjectionRules)
                sb.AppendLine($"  injection: {inj.TileSet?.name} required {inj.IsRequired} onPath {inj.CanAppearOnMainPath} onBranch {inj.CanAppearOnBranchPath} depth {inj.NormalizedPathDepth.Min}-{inj.NormalizedPathDepth.Max}");

            foreach (var n in f.Nodes)
                sb.AppendLine($"  node {n.Label} ({n.NodeType}) at {n.Position}: tilesets {string.Join(", ", n.TileSets.Select(t => t?.name))}");
            // A line's start and end come from its Position and Position plus Length on the flow's
            // path.
            foreach (var ln in f.Lines)
            {
                sb.AppendLine($"  line {ln.Position}-{ln.Position + ln.Length}: archetypes {string.Join(", ", ln.DungeonArchetypes.Select(a => a?.name))}");
                foreach (var a in ln.DungeonArchetypes)
                    sb.AppendLine($"    archetype {a.name}: branches {a.BranchCount.Min}-{a.BranchCount.Max} depth {a.BranchingDepth.Min}-{a.BranchingDepth.Max}, tilesets {string.Join(", ", a.TileSets.Select(t => t?.name))}, caps {string.Join(", ", a.BranchCapTileSets.Select(t => t?.name))}");
            }

            // Each tileset lists every weighted tile with its separate main-path and branch-path
            // weights.
            foreach (var ts in f.GetUsedTileSets())
                sb.AppendLine($"  tileset {ts.name}: {string.Join(", ", ts.TileWeights.Weights.Select(w => $"{w.Value?.name} (main {w.MainPathWeight} branch {w.BranchPathWeight})"))}");
        }

        private static void TilePrefab(StringBuilder sb, GameObject t, System.Collections.Generic.HashSet<GameObject> connectors)
        {
            // A prefab without a Tile component still gets dumped, and the Tile fields print blank
            // through the null-conditionals.
            var tile = t.GetComponent<Tile>();
            // The box starts at the tile origin with zero size, so the origin always lies inside
            // it. The centre is printed relative to the origin.
            var b = new Bounds(t.transform.position, Vector3.zero);
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                b.Encapsulate(r.bounds);
            sb.AppendLine();
            sb.AppendLine($"=== tile {t.name}: renderer bounds size {b.size} centre {b.center - t.transform.position}; override bounds {tile?.OverrideAutomaticTileBounds} {tile?.TileBoundsOverride}; rotation {tile?.AllowRotation} repeat {tile?.RepeatMode}");
            foreach (var d in t.GetComponentsInChildren<Doorway>(true))
            {
                sb.AppendLine($"  doorway {d.name} at {d.transform.position - t.transform.position} facing {d.transform.forward}: socket {d.Socket?.name} size {d.Socket?.Size}, connectors {string.Join(", ", d.ConnectorPrefabWeights.Select(w => w.GameObject?.name + "x" + w.Weight))}, blockers {string.Join(", ", d.BlockerPrefabWeights.Select(w => w.GameObject?.name + "x" + w.Weight))}, scene connectors {d.ConnectorSceneObjects.Count} blockers {d.BlockerSceneObjects.Count}");
                // Connector and blocker prefabs go into the caller's shared set. Null entries are
                // skipped.
                foreach (var w in d.ConnectorPrefabWeights.Concat(d.BlockerPrefabWeights))
                    if (w.GameObject != null)
                        connectors.Add(w.GameObject);
            }
            Contents(sb, t, "  ");
        }

        private static void Contents(StringBuilder sb, GameObject root, string pad)
        {
            // Null entries, such as components whose script cannot be loaded, are dropped before
            // anything reads their type.
            var all = root.GetComponentsInChildren<Component>(true).Where(c => c != null).ToList();
            // This is a histogram of component types under the root, largest count first. For
            // example, "Transform 40, MeshRenderer 12".
            sb.AppendLine(pad + $"{root.name}: " + string.Join(", ", all.GroupBy(c => c.GetType().Name).OrderByDescending(x => x.Count()).Select(x => $"{x.Key} {x.Count()}")));
            // Untagged transforms are excluded, so only explicitly tagged objects are counted.
            var tags = root.GetComponentsInChildren<Transform>(true).Where(x => x.tag != "Untagged").GroupBy(x => x.tag).Select(x => $"{x.Key} {x.Count()}");
            sb.AppendLine(pad + "  tags: " + string.Join(", ", tags));
            // Colliders are counted by the name of their GameObject's layer.
            var layers = root.GetComponentsInChildren<Collider>(true).GroupBy(c => LayerMask.LayerToName(c.gameObject.layer)).Select(x => $"{x.Key} {x.Count()}");
            sb.AppendLine(pad + "  collider layers: " + string.Join(", ", layers));
            foreach (var c in all)
            {
                // The cases are tested in order and the first matching type wins. Any component
                // that matches none yields null and prints nothing.
                var line = c switch
                {
                    SpawnSyncedObject s => "SpawnSyncedObject " + s.name + " -> " + s.spawnPrefab?.name,
                    RandomMapObject r => "RandomMapObject " + r.name + ": " + string.Join(", ", r.spawnablePrefabs.Select(p => p?.name)),
                    RandomScrapSpawn _ => null, // summarized once below instead of one per instance
                    EntranceTeleport e => $"EntranceTeleport {e.name}: id {e.entranceId} toBuilding {e.isEntranceToBuilding} netobj {e.GetComponent<NetworkObject>() != null}",
                    GlobalProp gp => $"GlobalProp {gp.name}: id {gp.PropGroupID} main {gp.MainPathWeight} branch {gp.BranchPathWeight}",
                    LocalPropSet lp => $"LocalPropSet {lp.name}: {lp.Props.Weights.Count} props, count {lp.PropCount.Min}-{lp.PropCount.Max}",
                    EnemyVent v => "EnemyVent " + v.name,
                    Light lt => $"Light {lt.name} {lt.type} range {lt.range:F1} intensity {lt.intensity:F1} tag {lt.tag} parent {lt.transform.parent?.name}",
                    NetworkObject n => "NetworkObject " + n.name,
                    _ => null,
                };
                // Null lines, from unlisted types and from RandomScrapSpawn, are skipped.
                if (line != null)
                    sb.AppendLine(pad + "  " + line);
            }

            // Scrap spawns are summarised once with distinct item groups and distinct ranges. For
            // example, five spawns that all use range 1 print "x5" and "spread 1".
            var spawns = root.GetComponentsInChildren<RandomScrapSpawn>(true);
            if (spawns.Length > 0)
            {
                sb.AppendLine($"{pad}  RandomScrapSpawn x{spawns.Length}: groups {string.Join(", ", spawns.Select(x => x.spawnableItems?.name).Distinct())}, spread {string.Join(", ", spawns.Select(x => x.itemSpawnRange).Distinct())}");
            }
        }
    }
}
