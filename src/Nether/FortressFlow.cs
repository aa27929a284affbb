using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MineCompany.Nether;

/// <summary>
/// The Nether's own dungeon, so it isn't the Facility with brown walls. It is a whole dungeon flow with four tile
/// sets of its own, registered with LethalLevelLoader for the "66 Nether" moon only.
/// </summary>
[HarmonyPatch]
internal static class FortressFlow
{
    private static readonly FieldInfo proxyDoorways = AccessTools.Field(typeof(TileProxy), "doorways");
    private static readonly MethodInfo setDisabled = AccessTools.PropertySetter(typeof(DoorwayProxy), "IsDisabled");

    internal static DungeonFlow Flow;
    internal static ExtendedDungeonFlow Extended;
    internal static GameObject Root;
    internal static DoorwaySocket Socket;
    private static TileSet start, halls, rooms, caverns;
    private static bool built;

    // What the Facility decorated its tiles with.
    internal static GameObject DoorSpawn, EntranceA, EntranceB, Apparatus, Breaker, Vent;
    internal static ItemGroup General, Small;

    /// <summary>
    /// The fortress is current only when the round's generator is running our Flow, so this is
    /// false between rounds and on other moons.
    /// </summary>
    internal static bool IsCurrent => Flow != null && RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow == Flow;

    /// <summary>
    /// The whole flow: four tile sets of our own. The start is the arrival chamber; the goal is one of the rooms.
    /// </summary>
    internal static ExtendedDungeonFlow Create()
    {
        TileSet Set(string n) { var t = ScriptableObject.CreateInstance<TileSet>(); t.name = n; return t; }
        start = Set("NetherFortressStart"); halls = Set("NetherFortressHalls");
        rooms = Set("NetherFortressRooms"); caverns = Set("NetherFortressCaverns");

        var archetype = ScriptableObject.CreateInstance<DungeonArchetype>(); archetype.name = "NetherFortressArchetype";
        archetype.TileSets = new() { halls, rooms, caverns };
        archetype.BranchCapTileSets = new() { rooms };
        archetype.BranchCount = new IntRange(6, 9);
        archetype.BranchingDepth = new IntRange(2, 4);

        Flow = ScriptableObject.CreateInstance<DungeonFlow>(); Flow.name = "NetherFortressFlow";
        Flow.Length = new IntRange(12, 14);
        Flow.BranchMode = BranchMode.Local;
        // A chance of 1 joins every pair of doorways that line up, which closes the layout into
        // loops instead of leaving dead-end walls.
        Flow.DoorwayConnectionChance = 1f;

        Flow.Nodes = new()
        {
            new GraphNode(Flow) { Label = "Start", NodeType = NodeType.Start, Position = 0, TileSets = new() { start } },
            new GraphNode(Flow) { Label = "Goal", NodeType = NodeType.Goal, Position = 1, TileSets = new() { rooms } },
        };
        Flow.Lines = new() { new GraphLine(Flow) { Position = 0, Length = 1, DungeonArchetypes = new() { archetype } } };
        Flow.GlobalProps = new()
        {
            new DungeonFlow.GlobalPropSettings(0, new IntRange(1, 1)),
            new DungeonFlow.GlobalPropSettings(25, new IntRange(1, 1)),
            new DungeonFlow.GlobalPropSettings(5, new IntRange(5, 7)),
            new DungeonFlow.GlobalPropSettings(1231, new IntRange(1, 1)),
        };

        // One cavern, always, somewhere along the main path.
        Flow.TileInjectionRules.Add(new TileInjectionRule
        {
            TileSet = caverns, IsRequired = true, CanAppearOnMainPath = true, CanAppearOnBranchPath = false,
            NormalizedPathDepth = new FloatRange(0.2f, 0.7f),
        });

        Socket = ScriptableObject.CreateInstance<DoorwaySocket>(); Socket.name = "NetherFortressSocket";
        // The socket's size field has no public setter. With 3 by 4 blocks, every fortress doorway
        // matches only another one of the same size.
        AccessTools.Field(typeof(DoorwaySocket), "size").SetValue(Socket,
            new Vector2(3 * NetherWorld.B, 4 * NetherWorld.B));

        Extended = ScriptableObject.CreateInstance<ExtendedDungeonFlow>(); Extended.name = "NetherFortressExtendedFlow";
        Extended.DungeonFlow = Flow;
        Extended.DungeonName = "Nether Fortress";
        Extended.LevelMatchingProperties = LevelMatchingProperties.Create(Extended);
        // The weight 300 is the same value OnlyOnTheNether gives the flow.
        Extended.LevelMatchingProperties.planetNames.Add(new(NetherLevel.Planet, 300));
        return Extended;
    }

    /// <summary>
    /// The tiles are built from the Facility's pieces once, as the first round starts, into an inactive template root
    /// that outlives the scene. If anything fails the start set is emptied, so the Nether keeps the Facility inside.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void Build()
    {
        // Start runs again on every lobby, but the templates live under DontDestroyOnLoad, so they
        // are built only once per session.
        if (built || Flow == null || !Plugin.NetherFortress) return;
        // This is set before the try, so a failed build is not tried again on the next lobby.
        built = true;
        try
        {
            Harvest();

            Root = new GameObject("NetherFortressTemplates");
            // The root stays inactive so the templates never show up or run in the scene; DunGen
            // only instantiates them.
            Root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(Root);
            var t0 = Time.realtimeSinceStartup;
            FortressTiles.Build(Root.transform, start, halls, rooms);
            FortressCaverns.Build(caverns);
            // Finish is called after the caverns are built, so it sees the tiles from both
            // builders.
            FortressTiles.Finish();

            // LethalLevelLoader caches the flow's tiles the first time it's asked, possibly before the tiles existed:
            // dropping the cache makes it collect them again.
            AccessTools.Field(typeof(ExtendedDungeonFlow), "<AllTiles>k__BackingField")?.SetValue(Extended, null);

            Plugin.Log.LogInfo($"Nether fortress: {Root.transform.childCount} templates in {(Time.realtimeSinceStartup - t0) * 1000:F0} ms; "
                + $"{start.TileWeights.Weights.Count} start, {halls.TileWeights.Weights.Count} hall, "
                + $"{rooms.TileWeights.Weights.Count} room, {caverns.TileWeights.Weights.Count} cavern tiles");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Nether fortress: couldn't build its tiles, the Nether keeps the Facility inside: {e}");
            // Emptying the start set is what turns Ready false, and that leaves the fortress out
            // of the Nether's flows.
            start.TileWeights.Weights.Clear();
        }
    }

    private static bool Ready => built && start.TileWeights.Weights.Count > 0;

    /// <summary>
    /// The pieces our floors kit themselves from, taken from the Facility's flow ("Level1Flow", or the first flow):
    /// the prefabs its tiles and doorway connectors and blockers spawn, its random map hazards and its scrap groups.
    /// </summary>
    private static void Harvest()
    {
        var flow = RoundManager.Instance.dungeonFlowTypes
            .Select(t => t.dungeonFlow).FirstOrDefault(f => f != null && f.name == "Level1Flow")
            ?? RoundManager.Instance.dungeonFlowTypes[0].dungeonFlow;
        // Only non-null tiles are kept, once each; connectors and blockers come from their
        // doorways, since spawn points and hazards may sit on those as well as on tiles.
        var used = flow.GetUsedTileSets().SelectMany(s => s.TileWeights.Weights).Select(w => w.Value).Where(v => v != null).Distinct().ToList();
        var pieces = used.Concat(used.SelectMany(t => t.GetComponentsInChildren<Doorway>(true))
                .SelectMany(d => d.ConnectorPrefabWeights.Concat(d.BlockerPrefabWeights)).Select(w => w.GameObject)
                .Where(g => g != null)).Distinct().ToList();
        var spawns = pieces.SelectMany(p => p.GetComponentsInChildren<SpawnSyncedObject>(true))
            .Where(s => s.spawnPrefab != null).ToList();
        GameObject Spawned(string name) => spawns.Select(s => s.spawnPrefab).FirstOrDefault(p => p.name == name);
        DoorSpawn = Spawned("SteelDoorMapModel");
        EntranceA = Spawned("EntranceTeleportA"); EntranceB = Spawned("EntranceTeleportB");
        Apparatus = Spawned("LungApparatus"); Breaker = Spawned("BreakerBox"); Vent = Spawned("VentEntrance");
        Hazards = pieces.SelectMany(p => p.GetComponentsInChildren<RandomMapObject>(true))
            .SelectMany(m => m.spawnablePrefabs).Where(p => p != null).Distinct().ToList();
        var scrap = pieces.SelectMany(p => p.GetComponentsInChildren<RandomScrapSpawn>(true)).Select(s => s.spawnableItems)
            .Where(g => g != null).Distinct().ToList();
        // If the group names don't match, the first scrap group found takes General's place, and
        // Small falls back to General.
        General = scrap.FirstOrDefault(g => g.name == "GeneralItemClass") ?? scrap.FirstOrDefault();
        Small = scrap.FirstOrDefault(g => g.name == "SmallItems") ?? General;
        // A kit that didn't come in refuses the build instead of shipping a fortress without it.
        var missing = new (string name, UnityEngine.Object piece)[]
        {
            ("door", DoorSpawn), ("entrance", EntranceA), ("fire exit", EntranceB), ("apparatus", Apparatus),
            ("breaker", Breaker), ("vent", Vent), ("scrap", General),
        }.Where(x => x.piece == null).Select(x => x.name).ToList();
        // A missing Small is not checked here, because it always falls back to General.
        if (missing.Count > 0)
            throw new Exception("the Facility has no " + string.Join(", ", missing));
        Plugin.Log.LogInfo($"Nether fortress: LC's pieces from {flow.name}: hazards {string.Join(", ", Hazards.Select(h => h.name))}"
            + $"; scrap groups {string.Join(", ", scrap.Select(g => g.name))}");
    }

    internal static List<GameObject> Hazards = new();

    [HarmonyPostfix, HarmonyPatch(typeof(DungeonManager), "GetValidExtendedDungeonFlows")]
    private static void OnlyOnTheNether(ExtendedLevel extendedLevel, List<ExtendedDungeonFlowWithRarity> __result)
    {
        if (Extended == null) return;
        // Our flow is stripped from every level's list first, so LethalLevelLoader's name matching
        // can never put it on another moon.
        __result.RemoveAll(x => x.extendedDungeonFlow == Extended);
        // If the build failed, Ready is false and the Nether keeps whatever flows it was offered.
        if (extendedLevel != NetherLevel.Extended || !Ready) return;
        // On the Nether the list is replaced outright, so the fortress is the only interior it can
        // roll.
        __result.Clear();
        __result.Add(new ExtendedDungeonFlowWithRarity(Extended, 300));
    }

    /// <summary>
    /// A template tile's doorways: one proxy for each of the prefab's doorways, filed as entrance or exit like the
    /// prefab's, and disabled where the predicate doesn't allow it.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(TileProxy), MethodType.Constructor, [typeof(GameObject), typeof(Func<Doorway, int, bool>)])]
    private static void TemplateDoorways(TileProxy __instance, GameObject prefab, Func<Doorway, int, bool> allowedDoorwayPredicate)
    {
        // Only fills in prefabs parented under the template root, and only when the stock
        // constructor left the proxy with no doorways; Facility tiles and other flows go through
        // untouched.
        if (Root == null || prefab.transform.parent != Root.transform || __instance.Doorways.Count > 0) return;
        var doorways = (List<DoorwayProxy>)proxyDoorways.GetValue(__instance);
        var all = prefab.GetComponentsInChildren<Doorway>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var d = all[i];
            // The index handed to the proxy and to the predicate is the doorway's position in
            // GetComponentsInChildren, inactive ones included, so it stays steady from one run to
            // the next.
            var proxy = new DoorwayProxy(__instance, i, d, d.transform.position, d.transform.rotation);
            doorways.Add(proxy);
            if (__instance.PrefabTile.Entrances.Contains(d)) __instance.Entrances.Add(proxy);
            if (__instance.PrefabTile.Exits.Contains(d)) __instance.Exits.Add(proxy);
            // IsDisabled has a private setter, so the proxy is switched off through reflection
            // rather than being left out, which keeps the indices lined up with the prefab's
            // doorways.
            if (allowedDoorwayPredicate != null && !allowedDoorwayPredicate(d, i)) setDisabled.Invoke(proxy, new object[] { true });
        }
    }
}
