// Stand-in for LethalLevelLoader's DungeonManager and DungeonLoader (LethalLevelLoader).
// A small working replacement: which flows a level may get, and the fire-exit count of the chosen flow.
// Both methods are Harmony targets of the plug-in, so they stay NoInlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using UnityEngine;

namespace LethalLevelLoader
{
    public static class DungeonManager
    {
        /// <summary>
        /// The level's own flows (SelectableLevel.dungeonFlowTypes, by RoundManager.dungeonFlowTypes index) at their
        /// weights, plus every registered flow whose LevelMatchingProperties give the level a weight above 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
        {
            var result = new List<ExtendedDungeonFlowWithRarity>();
            var level = extendedLevel?.SelectableLevel;
            if (level == null) return result;

            var indexed = RoundManager.Instance?.dungeonFlowTypes;
            if (indexed != null && level.dungeonFlowTypes != null)
                foreach (var entry in level.dungeonFlowTypes)
                {
                    if (entry == null || entry.rarity <= 0 || entry.id < 0 || entry.id >= indexed.Length) continue;
                    var flow = VanillaFlow(indexed[entry.id]?.dungeonFlow);
                    if (flow != null) result.Add(new ExtendedDungeonFlowWithRarity(flow, entry.rarity));
                }

            foreach (var flow in PatchedContent.CustomExtendedDungeonFlows)
            {
                int rarity = flow.LevelMatchingProperties != null ? flow.LevelMatchingProperties.GetDynamicRarity(extendedLevel) : 0;
                if (rarity > 0) result.Add(new ExtendedDungeonFlowWithRarity(flow, rarity));
            }

            if (debugResults)
                LevelPatcher.Log.LogInfo($"Valid flows for {level.PlanetName}: "
                    + string.Join(", ", result.Select(r => $"{r.extendedDungeonFlow.DungeonName} {r.rarity}")));
            return result;
        }

        // The wrapper of one of the game's own flows, made the first time it is needed.
        private static ExtendedDungeonFlow VanillaFlow(DungeonFlow flow)
        {
            if (flow == null) return null;
            var wrapper = PatchedContent.VanillaExtendedDungeonFlows.FirstOrDefault(f => f.DungeonFlow == flow);
            if (wrapper != null) return wrapper;
            wrapper = ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
            wrapper.name = flow.name + "ExtendedDungeonFlow";
            wrapper.DungeonFlow = flow;
            wrapper.DungeonName = flow.name;
            wrapper.IsVanilla = true;
            PatchedContent.VanillaExtendedDungeonFlows.Add(wrapper);
            return wrapper;
        }
    }

    public static class DungeonLoader
    {
        /// <summary>The global prop of the fire exits (1231) spawns once for each fire exit the moon has outside.</summary>
        public const int FireExitPropID = 1231;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PatchFireEscapes(DungeonGenerator dungeonGenerator, ExtendedLevel extendedLevel)
        {
            var props = dungeonGenerator?.DungeonFlow?.GlobalProps;
            if (props == null) return;
            int exits = Object.FindObjectsOfType<EntranceTeleport>().Count(e => e.isEntranceToBuilding && e.entranceId > 0);
            if (exits <= 0) return;
            foreach (var prop in props)
                if (prop.ID == FireExitPropID) prop.Count = new IntRange(exits, exits);
        }
    }
}
