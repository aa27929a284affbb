// Stand-in for LethalLevelLoader's game hooks (LethalLevelLoader): Patches (its public state and events) and the
// Harmony postfixes/prefixes that put registered levels and flows into the game stand-in.
// A small working replacement. On StartOfRound.Awake: the game's own levels are wrapped, OnAfterVanillaContentCollected
// is raised, then the registered levels are appended to StartOfRound.levels (levelID = index). On DunGen's
// DungeonGenerator.Generate of the round's interior: the flow is picked from DungeonManager.GetValidExtendedDungeonFlows
// and the fire exits are patched (DungeonLoader.PatchFireEscapes).
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using DunGen;
using HarmonyLib;

namespace LethalLevelLoader
{
    public static class Patches
    {
        /// <summary>The live StartOfRound, set when it wakes.</summary>
        public static StartOfRound StartOfRound;

        /// <summary>Raised on every game start once the game's own levels, items and flows exist, before modded levels join.</summary>
        public static ExtendedEvent OnAfterVanillaContentCollected = new ExtendedEvent();
    }

    internal static class LevelPatcher
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("LethalLevelLoader");
        private static bool installed;

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            var harmony = new Harmony("imabatby.lethallevelloader");
            Patch(harmony, typeof(StartOfRound), "Awake", nameof(StartOfRoundAwake), postfix: true);
            Patch(harmony, typeof(DungeonGenerator), "Generate", nameof(BeforeGenerate), postfix: false);
        }

        private static void Patch(Harmony harmony, Type type, string method, string patch, bool postfix)
        {
            MethodInfo target = AccessTools.Method(type, method, Type.EmptyTypes);
            if (target == null) throw new MissingMethodException(type.Name, method);
            // Low priority: LethalLib's postfix on the same method (stock content completed) runs first.
            var hm = new HarmonyMethod(typeof(LevelPatcher).GetMethod(patch, BindingFlags.Static | BindingFlags.NonPublic))
                { priority = Priority.Low };
            if (postfix) harmony.Patch(target, postfix: hm);
            else harmony.Patch(target, prefix: hm);
        }

        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            Patches.StartOfRound = __instance;
            var levels = (__instance.levels ?? Array.Empty<SelectableLevel>()).ToList();

            // Wrap the game's own levels (those that are no mod's) once.
            foreach (var level in levels)
                if (level != null && PatchedContent.GetExtendedLevel(level) == null)
                {
                    var wrapper = UnityEngine.ScriptableObject.CreateInstance<ExtendedLevel>();
                    wrapper.name = level.name + "ExtendedLevel";
                    wrapper.SelectableLevel = level;
                    wrapper.IsVanilla = true;
                    PatchedContent.VanillaExtendedLevels.Add(wrapper);
                }

            Patches.OnAfterVanillaContentCollected.Invoke();

            foreach (var extended in PatchedContent.CustomExtendedLevels)
            {
                var level = extended.SelectableLevel;
                if (level == null) continue;
                if (!levels.Contains(level)) levels.Add(level);
                level.levelID = levels.IndexOf(level);
            }
            __instance.levels = levels.ToArray();
            AssetBundles.AssetBundleLoader.FindSceneBundles();
            LethalBundleManager.WriteKnownSceneBundles();
        }

        /// <summary>For the round's interior: the flow is chosen from the level's valid flows by weight (seeded).</summary>
        private static void BeforeGenerate(DungeonGenerator __instance)
        {
            var round = RoundManager.Instance;
            if (round == null || round.dungeonGenerator == null || round.dungeonGenerator.Generator != __instance) return;
            var extended = PatchedContent.GetExtendedLevel(round.currentLevel);
            if (extended == null) return;

            var flows = DungeonManager.GetValidExtendedDungeonFlows(extended, false)
                .Where(f => f?.extendedDungeonFlow?.DungeonFlow != null && f.rarity > 0).ToList();
            if (flows.Count > 0)
            {
                var random = new Random(__instance.Seed);
                int roll = random.Next(flows.Sum(f => f.rarity));
                var chosen = flows.First();
                foreach (var f in flows)
                    if ((roll -= f.rarity) < 0) { chosen = f; break; }
                __instance.DungeonFlow = chosen.extendedDungeonFlow.DungeonFlow;
                chosen.extendedDungeonFlow.CollectTiles();
                Log.LogInfo($"{extended.SelectableLevel.PlanetName}: interior {chosen.extendedDungeonFlow.DungeonName} ({chosen.rarity} of {flows.Sum(f => f.rarity)})");
            }
            if (__instance.DungeonFlow != null) DungeonLoader.PatchFireEscapes(__instance, extended);
        }
    }
}
