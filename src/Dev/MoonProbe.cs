/*
 * Waits for the round's dungeon to finish generating, then walks the loaded moon scene and writes
 * a plain-text snapshot of it to moonprobe.txt in AutoTest.OutDir. Run is a coroutine, so it must
 * be started on a MonoBehaviour and is given the StartOfRound whose current level picks the scene.
 * Run builds every line into one StringBuilder, section by section, and writes the file once at
 * the end. Comps and Val are the shared formatters that turn a GameObject's components and a
 * volume parameter's value into short text.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DunGen;
using DunGen.Adapters;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MineCompany.Dev
{
    /// <summary>
    /// Stateless holder for the probe coroutine and its two formatting helpers; nothing is cached
    /// between runs.
    /// </summary>
    internal static class MoonProbe
    {
        // Once the dungeon has generated (or after 30s), dumps the current moon's ship state,
        // tagged level nodes, entrances, dungeon generator, nav surface, volumes, sun and scene
        // roots to moonprobe.txt.
        internal static IEnumerator Run(StartOfRound s)
        {
            var rm = RoundManager.Instance;
            float waited = 0f;
            // Polls every 0.5s and adds 0.5 to the counter each pass, so after 60 passes (30s) it
            // carries on even if generation never finished, and the dump may then show a
            // half-built dungeon.
            while (!rm.dungeonCompletedGenerating && waited < 30f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            var b = new StringBuilder();

            // 0) ship position and state
            b.AppendLine($"ship elevator {s.elevatorTransform.position} rot {s.elevatorTransform.eulerAngles}; door node {s.shipDoorNode.position}; middle {s.middleOfShipNode.position}; landed {s.shipHasLanded}");

            // 1) level nodes by tag
            foreach (var tag in new[] { "ItemShipLandingNode", "MapPropsContainer", "SpawnDenialPoint", "OutsideLevelNavMesh", "SpecialStartRoomBounds" })
            {
                foreach (var n in GameObject.FindGameObjectsWithTag(tag))
                    b.AppendLine($"tag {tag}: '{n.name}' at {n.transform.position} scene {n.scene.name} comps {Comps(n)}");
            }
            // 1b) the outside AI nodes and their height range
            var outside = GameObject.FindGameObjectsWithTag("OutsideAINode");
            // Min and Max over the node heights give the vertical band the outside nodes span;
            // only the first node's components and layer are printed as a sample.
            b.AppendLine($"OutsideAINode x{outside.Length}; y range {outside.Min(n => n.transform.position.y):F1}..{outside.Max(n => n.transform.position.y):F1}; first '{outside[0].name}' comps {Comps(outside[0])} layer {outside[0].layer}");

            // 2) this scene's entrances, with the details that decide whether the door can work
            foreach (var e in Object.FindObjectsOfType<EntranceTeleport>().Where(e => e.isEntranceToBuilding))
            {
                b.AppendLine($"entrance id {e.entranceId} '{e.name}' at {e.transform.position} rot {e.transform.eulerAngles} scene {e.gameObject.scene.name} point {e.entrancePoint?.position} layer {e.gameObject.layer} tag {e.tag}");
                b.AppendLine($"  comps {Comps(e.gameObject)}; netobj {e.NetworkObject != null}; audio {e.entrancePointAudio?.name} clips {e.doorAudios?.Length}; animator {e.thisEntranceAnimator?.name}; preset {e.audioReverbPreset}");
                // Passing true includes inactive children, and the entrance's own Transform comes
                // first in the result.
                foreach (var t in e.GetComponentsInChildren<Transform>(true))
                    b.AppendLine($"    child '{t.name}' layer {t.gameObject.layer} tag {t.tag} local {t.localPosition} comps {Comps(t.gameObject)}");
                var trig = e.GetComponentInChildren<InteractTrigger>(true);
                if (trig != null)
                    b.AppendLine($"  trigger: tip '{trig.hoverTip}' hold {trig.holdInteraction} time {trig.timeToHold} icon {trig.hoverIcon?.name} interactable {trig.interactable} oneHand {trig.oneHandedItemAllowed} twoHand {trig.twoHandedItemAllowed} events {trig.onInteract.GetPersistentEventCount()}");
                // The trig != null test in the loop condition skips listing when no trigger
                // exists; only persistent (inspector-assigned) listeners are counted, not ones
                // added at runtime.
                for (int i = 0; trig != null && i < trig.onInteract.GetPersistentEventCount(); i++)
                    b.AppendLine($"    onInteract {trig.onInteract.GetPersistentTarget(i)?.GetType().Name}.{trig.onInteract.GetPersistentMethodName(i)}");
            }

            // 3) dungeon identity, what generated and what did not
            var rd = Object.FindObjectOfType<RuntimeDungeon>();
            if (rd != null)
            {
                b.AppendLine($"RuntimeDungeon '{rd.name}' at {rd.transform.position} scene {rd.gameObject.scene.name} root '{rd.Root?.name}' at {rd.Root?.transform.position} generateOnStart {rd.GenerateOnStart}");
                // Reflects over the generator's public instance fields; a field that throws on
                // read is left null and skipped.
                foreach (var f in typeof(DungeonGenerator).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object v = null;
                    try { v = f.GetValue(rd.Generator); } catch { }
                    // Null values and collections are skipped so only scalar settings print;
                    // strings are not ICollection and still appear.
                    if (v != null && !(v is System.Collections.ICollection))
                        b.AppendLine($"  gen.{f.Name} = {v}");
                }
                foreach (var c in rd.GetComponents<Component>())
                    b.AppendLine($"  comp {c.GetType().FullName}");
            }
            // 4) the outside nav surface settings
            var nmGo = GameObject.FindGameObjectWithTag("OutsideLevelNavMesh");
            var nm = nmGo?.GetComponent<NavMeshSurface>();
            if (nm != null)
            {
                b.AppendLine($"NavMeshSurface agent {nm.agentTypeID} collect {nm.collectObjects} layers {nm.layerMask.value} geometry {nm.useGeometry} area {nm.defaultArea} size {nm.size} center {nm.center} overrideVoxel {nm.overrideVoxelSize} {nm.voxelSize}");
            }
            // 5) every volume in this moon's scene with its state and components
            foreach (var v in Object.FindObjectsOfType<Volume>().Where(v => v.gameObject.scene.name == s.currentLevel.sceneName))
                b.AppendLine($"Volume '{v.name}' global {v.isGlobal} priority {v.priority} weight {v.weight} profile {v.sharedProfile?.name}: " +
                    string.Join(", ", v.sharedProfile?.components.Select(c => c.GetType().Name) ?? new string[0]));

            // Second pass over the same volumes, limited to those that have a profile, to list
            // each overridden parameter.
            foreach (var vol in Object.FindObjectsOfType<Volume>().Where(v => v.gameObject.scene.name == s.currentLevel.sceneName && v.sharedProfile != null))
            {
                var col = vol.GetComponent<Collider>();
                b.AppendLine($"profile '{vol.sharedProfile.name}' on '{vol.name}' at {vol.transform.position} collider {col?.bounds}");
                foreach (var c in vol.sharedProfile.components)
                {
                    // overridden parameters, named by the field that holds them
                    for (int i = 0; i < c.parameters.Count; i++)
                    {
                        // Names a parameter by finding the public field whose value is that same
                        // parameter object (both sides are typed object, so == compares
                        // references); if none matches, the index is printed instead.
                        var f = c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.GetValue(c) == c.parameters[i]);
                        // Parameters without overrideState are skipped, so only settings the
                        // profile actually changes are shown.
                        if (c.parameters[i].overrideState) b.AppendLine($"  {c.GetType().Name}.{f?.Name ?? i.ToString()} = {Val(c.parameters[i])}");
                    }
                }
            }
            // the dungeon's nav mesh adapter settings
            var adp = (rd != null) ? rd.GetComponent<UnityNavMeshAdapter>() : null;
            if (adp != null)
                foreach (var f in adp.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    var v = f.GetValue(adp);
                    // Arrays are expanded element by element: each element becomes its public
                    // fields as name:value joined by commas, elements are joined by "|", and null
                    // elements print "null"; for two elements with fields A and B this gives
                    // "A:1,B:2|A:3,B:4".
                    b.AppendLine($"  adapter.{f.Name} = {(v is Array av ? string.Join("|", av.Cast<object>().Select(o => o == null ? "null" : string.Join(",", o.GetType().GetFields().Select(ff => ff.Name + ":" + ff.GetValue(o)))) ) : v)}");
                }

            // 6) where this moon's own scene put its level content
            foreach (var root in new[] { "Systems", "NodesAndPoints", "OutOfBoundsTerrain", "StaticLightingSky" })
            {
                var scene = SceneManager.GetSceneByName(s.currentLevel.sceneName);
                // A root name not present in the scene is skipped.
                var go = scene.GetRootGameObjects().FirstOrDefault(r => r.name == root);
                if (go == null) continue;
                // At most 60 transforms per root are listed, the root itself first, including
                // inactive ones.
                foreach (var t in go.GetComponentsInChildren<Transform>(true).Take(60))
                    b.AppendLine($"  {root}/.../{t.name} tag {t.tag} layer {t.gameObject.layer} at {t.position} comps {Comps(t.gameObject)}");
            }
            // 7) sun as the moon's own scene rigged it
            var td = TimeOfDay.Instance;
            if (td.sunDirect != null)
            {
                // Both the Light's own intensity and the HD light data's intensity are printed;
                // the hd part is blank when that component is absent.
                var hd = td.sunDirect.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                b.AppendLine($"sun intensity {td.sunDirect.intensity} colour {td.sunDirect.color} hd {hd?.intensity}");
            }
            // Printed whether or not sunDirect exists; missing references appear as blanks.
            b.AppendLine($"TimeOfDay sunAnimator {td.sunAnimator?.name} ({td.sunAnimator?.gameObject.scene.name}) sunDirect {td.sunDirect?.name} sunIndirect {td.sunIndirect?.name}");
            // 8) scene root list
            var sc = SceneManager.GetSceneByName(s.currentLevel.sceneName);
            var roots = sc.GetRootGameObjects();
            b.AppendLine("scene roots: " + string.Join(", ", roots.Select(r => r.name)));

            // Overwrites any earlier moonprobe.txt, so only the latest run is kept.
            File.WriteAllText(Path.Combine(AutoTest.OutDir, "moonprobe.txt"), b.ToString());
            Plugin.Log.LogInfo("[moonprobe] wrote moonprobe.txt");
        }
        /// <summary>
        /// Reads the "value" property through reflection so any parameter type can be shown without
        /// knowing its generic argument.
        /// </summary>
        static string Val(VolumeParameter p)
        {
            var v = p.GetType().GetProperty("value")?.GetValue(p);
            // Unity objects print by name; a destroyed object compares equal to null and prints
            // "null".
            if (v is UnityEngine.Object uo) return uo != null ? uo.name : "null";
            return v?.ToString() ?? "null";
        }
        static string Comps(GameObject g)
        {
            // Joins component type names with "+", dropping Transform; a null entry, as with a
            // missing script, prints "missing", giving for example
            // "MeshFilter+MeshRenderer+missing".
            return string.Join("+", g.GetComponents<Component>().Select(c => c == null ? "missing" : c.GetType().Name).Where(n => n != "Transform"));
        }
    }
}
