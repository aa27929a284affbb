// Stand-in for LethalLevelLoader's content registry (LethalLevelLoader): PatchedContent and ExtendedEvent.
// A small working replacement: keeps the registered mods and, once the game started, wrappers for the game's own
// levels and flows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalLevelLoader
{
    public static class PatchedContent
    {
        public static readonly List<ExtendedMod> ExtendedMods = new List<ExtendedMod>();
        /// <summary>Wrappers for the game's own levels, made when the game starts.</summary>
        public static readonly List<ExtendedLevel> VanillaExtendedLevels = new List<ExtendedLevel>();
        /// <summary>Wrappers for the game's own flows (RoundManager.dungeonFlowTypes), made when first needed.</summary>
        public static readonly List<ExtendedDungeonFlow> VanillaExtendedDungeonFlows = new List<ExtendedDungeonFlow>();

        public static IEnumerable<ExtendedLevel> CustomExtendedLevels => ExtendedMods.SelectMany(m => m.ExtendedLevels);
        public static IEnumerable<ExtendedDungeonFlow> CustomExtendedDungeonFlows => ExtendedMods.SelectMany(m => m.ExtendedDungeonFlows);

        public static List<ExtendedLevel> ExtendedLevels => VanillaExtendedLevels.Concat(CustomExtendedLevels).ToList();

        public static void RegisterExtendedMod(ExtendedMod extendedMod)
        {
            if (extendedMod == null) throw new ArgumentNullException(nameof(extendedMod));
            if (!ExtendedMods.Contains(extendedMod)) ExtendedMods.Add(extendedMod);
            LevelPatcher.Install();
        }

        /// <summary>The ExtendedLevel for a game level (custom or vanilla), or null.</summary>
        public static ExtendedLevel GetExtendedLevel(SelectableLevel level) =>
            level == null ? null : ExtendedLevels.FirstOrDefault(l => l.SelectableLevel == level);
    }

    /// <summary>A listener list without arguments.</summary>
    public class ExtendedEvent
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action listener)
        {
            if (listener != null) listeners.Add(listener);
        }

        /// <summary>Calls every listener; one that throws is logged and the rest still run.</summary>
        public void Invoke()
        {
            foreach (var listener in listeners.ToArray())
            {
                try { listener(); }
                catch (Exception e) { LevelPatcher.Log.LogError("A listener failed: " + e); }
            }
        }
    }
}
