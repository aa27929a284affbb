using DunGen;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MineCompany.Nether;

/// <summary>
/// Re-skins the generated facility as a nether fortress once the level has finished generating: the tiles'
/// surfaces get nether brick and blackstone, the start room is dressed, its hanging lights become glowstone
/// globes, the lights are warmed toward amber and the doors turn crimson.
/// </summary>
[HarmonyPatch]
internal static class Fortress
{
    const string Hidden = "-";  // no texture: the surface is cut out entirely

    /// <summary>
    /// What the fortress is lined with, keyed by the facility's own material names, with the tiling factor
    /// applied on top of the original texture scale.
    /// </summary>
    static readonly Dictionary<string, (string tex, float tiling)> skins = new()
    {
        ["BrickWall"]                  = ("nether_bricks",        1.2f),
        ["InsideFactoryWallCeiling 1"] = ("nether_bricks",        1.6f),
        ["TileFloor"]                  = ("red_nether_bricks",    2.9f),
        ["CementFloor1"]               = ("red_nether_bricks",    1.6f),
        ["MetalWall"]                  = ("blackstone",           1.6f),
        ["CementFloor1 1"]             = ("nether_bricks",        2f),
        ["Concrete2"]                  = ("red_nether_bricks",    1.6f),
    };

    /// <summary>
    /// The start room, the exits and the door frames. Metal goes blackstone or gilded blackstone, doors become
    /// crimson planks, and small fittings are hidden.
    /// </summary>
    static readonly Dictionary<string, (string tex, float tiling)> entrance = new()
    {
        ["DoorMetal"]      = ("crimson_planks", 1),
        ["Material"]       = ("polished_blackstone_bricks", 1),
        ["Material.001"]   = ("gilded_blackstone", 1),
        ["DarkSteel"]      = ("blackstone", 1),
        ["ScaffoldingMetal 1"] = ("polished_blackstone_bricks", 1),
        ["MetalBar"]       = ("gilded_blackstone", 1),
        ["CatwalkGrate"]   = ("polished_blackstone", 1),
        ["WallMountedObject"] = (Hidden, 1),
        ["RedPlastic"]     = (Hidden, 1),
        ["BlackCord"]      = (Hidden, 1),
        ["OrangeRubber"]   = (Hidden, 1),
        ["BlackRubber"]    = ("blackstone", 1),
    };

    /// <summary>Start room objects that are switched off rather than re-skinned.</summary>
    static readonly string[] machinery =
        { "IndustrialFan", "Cords", "Cords2", "Pipes", "LightBehindDoor" };

    /// <summary>
    /// Re-skinned copies keyed by the original material, so each later generation reuses them instead of
    /// building new ones.
    /// </summary>
    static readonly Dictionary<Material, Material> made = new();

    [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
    static void Retexture(RoundManager __instance)
    {
        if (!NetherLevel.IsNether) return;

        var dungeon = __instance.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon == null) return;

        // The fortress flow brings its own tiles, so only the doors are handled there.
        if (FortressFlow.IsCurrent)
        {
            Plugin.Log.LogInfo($"Nether fortress: {dungeon.AllTiles.Count} tiles " +
                $"({string.Join(", ", dungeon.AllTiles.GroupBy(t => t.name.Replace("(Clone)", "").Replace("NetherFortress", "")).Select(g => $"{g.Key} x{g.Count()}"))}), " +
                $"{Doors()} crimson doors");
            __instance.StartCoroutine(DoorsLater());
            return;
        }

        int surfaces = 0, lights = 0, doors = 0, entranceSurfaces = 0;

        foreach (var r in dungeon.GetComponentsInChildren<MeshRenderer>(true)) surfaces += Apply(r, skins);

        // The first tile whose name starts with "StartRoom" is taken; without one, the entrance
        // dressing and globes are skipped.
        var start = dungeon.AllTiles.FirstOrDefault(t => t != null && t.name.StartsWith("StartRoom"));
        if (start != null)
        {
            // Bounds is a struct, so Expand changes only this local copy and leaves the tile's own
            // bounds alone.
            var reach = start.Bounds; reach.Expand(1f);  // the doors sit flush in the wall just outside the footprint
            // Everything near the start room: the dungeon's own renderers, the exits' renderers and the fake
            // steel doors.
            foreach (var r in dungeon.GetComponentsInChildren<MeshRenderer>(true).Concat(
                Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding)
                    .SelectMany(e => e.GetComponentsInChildren<MeshRenderer>(true))
                    .Concat(Object.FindObjectsOfType<MeshRenderer>().Where(r => r.transform.parent != null && r.transform.parent.name.StartsWith("SteelDoorFake"))))
                .Where(r => r != null && reach.Intersects(r.bounds)).Distinct())
                entranceSurfaces += Apply(r, entrance);

            // The list is materialised before deactivating, so switching objects off cannot
            // disturb the enumeration.
            foreach (var t in start.GetComponentsInChildren<Transform>(true).Where(t => machinery.Contains(t.name)).ToList())
                t.gameObject.SetActive(false);

            // Each hanging light's visible renderers are hidden and a glowstone globe is put where the first
            // one was.
            foreach (var s in start.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("HangingLight")).ToList())
            {
                // Only renderers still enabled count, so a light that already has its housings
                // hidden is skipped.
                var housings = s.GetComponentsInChildren<MeshRenderer>(true).Where(m => m.enabled).ToList();
                if (housings.Count == 0) continue;

                // The position is read before the housings are disabled and is used for the
                // globe's placement.
                var world = housings[0].bounds.center;
                foreach (var h in housings) h.enabled = false;

                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The sphere's collider is removed so the globe cannot block movement.
                Object.Destroy(ball.GetComponent<Collider>());
                ball.name = "Glowstone";
                // The globe is parented with its world position kept, then moved onto the first
                // housing's centre.
                ball.transform.SetParent(s, true);
                ball.transform.position = world;
                // Dividing by the parent's lossy x scale cancels the parent's scaling, so the
                // globe ends up near NetherWorld.B in world size; the 0.01 floor guards against a
                // zero scale.
                ball.transform.localScale = Vector3.one * (NetherWorld.B / Mathf.Max(0.01f, s.lossyScale.x));
                ball.GetComponent<MeshRenderer>().sharedMaterial = NetherWorld.Mat("glowstone", true);
            }
        }

        doors = Doors();
        __instance.StartCoroutine(DoorsLater());

        // Washing the lamps' colour toward amber keeps the facility from glowing its native tint.
        foreach (var li in dungeon.GetComponentsInChildren<Light>(true))
        {
            // Moves 70% of the way to amber: white (1,1,1) becomes (1, 0.685, 0.51).
            li.color = Color.Lerp(li.color, new Color(1f, 0.55f, 0.3f), 0.7f);
            lights++;
        }

        Plugin.Log.LogInfo($"Nether: fortress re-skinned {surfaces} facility surfaces, {entranceSurfaces} more in the entrance room, {lights} lights, {doors} crimson doors");
    }

    /// <summary>
    /// Turns every door mesh below the surface crimson and re-skins the door frames; returns how many doors
    /// were changed.
    /// </summary>
    static int Doors()
    {
        int n = 0;
        foreach (var r in Object.FindObjectsOfType<MeshRenderer>(true))
        {
            // Only meshes below y = -80 are touched, which keeps doors and frames above that
            // height unchanged.
            if (r == null || r.transform.position.y > -80f) continue;
            // Only doors that McDoor.Over reports as changed are counted; frames are re-skinned
            // but never counted.
            if (r.name == "DoorMesh" && McDoor.Over(r)) n++;
            else if (r.name == "DoorFrame") Apply(r, entrance);
        }
        return n;
    }

    static IEnumerator DoorsLater()
    {
        // Doors keep appearing after the level loads, so the pass is repeated for a while.
        for (int pass = 0; pass < 15; pass++)
        {
            // The first two waits are 3 s and the rest 4 s, so the 15 passes cover 2×3 + 13×4 = 58
            // s.
            yield return new WaitForSeconds(pass < 2 ? 3f : 4f);
            // Stops early once the level is no longer the nether variant, so a later level is
            // never recoloured.
            if (!NetherLevel.IsNether) yield break;
            var n = Doors();
            if (n > 0) Plugin.Log.LogInfo($"Nether: {n} more crimson doors");
        }
    }

    static int Apply(Renderer r, Dictionary<string, (string tex, float tiling)> with)
    {
        // Shared materials are swapped, not per-renderer instances, so every renderer using the
        // same original ends up on the same cached copy.
        var ms = r.sharedMaterials;
        int n = 0;
        for (int i = 0; i < ms.Length; i++)
        {
            var m = Skin(ms[i], with);
            // Reference comparison: Skin returns the same material when nothing matched, so only
            // real swaps are counted.
            if (m != ms[i]) { ms[i] = m; n++; }
        }
        // sharedMaterials hands back a copy of the array, so edits only take effect once the whole
        // array is assigned back.
        if (n > 0) r.sharedMaterials = ms;
        return n;
    }

    static Material Skin(Material m, Dictionary<string, (string tex, float tiling)> with)
    {
        if (m == null || !with.TryGetValue(m.name, out var skin)) return m;
        // A cached copy is reused only while it still exists; a destroyed copy compares equal to
        // null under Unity's overload, so it is rebuilt.
        if (made.TryGetValue(m, out var mat) && mat != null) return mat;

        if (skin.tex == Hidden)
        {
            // Alpha zero before the cutout, so the surface is clipped away completely.
            var zero = new Material(m) { name = m.name + " (nether)" };
            zero.SetColor("_BaseColor", new Color(0, 0, 0, 0));
            McAssets.Cutout(zero, false, 1f);
            // The cut-out copy is cached like any other, so every surface with this material
            // shares it.
            return made[m] = zero;
        }

        var tex = McAssets.Tiled(skin.tex);
        // With no texture available the original material is kept and not cached, so a later call
        // tries again.
        if (tex == null) return m;

        var n = new Material(m) { name = m.name + " (nether)" };
        // The new tiling multiplies the original scale, e.g. an original (2, 2) with factor 1.6
        // gives (3.2, 3.2).
        var scale = (m.HasProperty("_BaseColorMap") ? m.GetTextureScale("_BaseColorMap") : Vector2.one) * skin.tiling;

        n.SetTexture("_BaseColorMap", tex);
        n.SetTextureScale("_BaseColorMap", scale);
        n.SetColor("_BaseColor", Color.white);

        // The original detail maps would not match the new texture, so they are cleared rather than kept.
        foreach (var prop in new[] { "_NormalMap", "_MaskMap", "_HeightMap", "_DetailMap" })
            if (n.HasProperty(prop)) n.SetTexture(prop, null);
        // The keywords are turned off along with the cleared textures so the shader stops sampling
        // those maps.
        n.DisableKeyword("_NORMALMAP");
        n.DisableKeyword("_MASKMAP");
        n.DisableKeyword("_HEIGHTMAP");
        n.DisableKeyword("_DETAIL_MAP");
        if (n.HasProperty("_Smoothness")) n.SetFloat("_Smoothness", 0.1f);  // stone, not machined gloss

        return made[m] = n;
    }
}
