// Stand-in for LethalLib's Levels module (LethalLib.Modules): the level flags content is registered for.
// A small working replacement: flags plus the matching of a game level to them.
using System;
using System.Linq;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            ExperimentationLevel = 1 << 1,
            AssuranceLevel = 1 << 2,
            VowLevel = 1 << 3,
            OffenseLevel = 1 << 4,
            MarchLevel = 1 << 5,
            RendLevel = 1 << 6,
            DineLevel = 1 << 7,
            TitanLevel = 1 << 8,
            AdamanceLevel = 1 << 9,
            ArtificeLevel = 1 << 10,
            EmbrionLevel = 1 << 11,
            Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel | OffenseLevel | MarchLevel | RendLevel
                      | DineLevel | TitanLevel | AdamanceLevel | ArtificeLevel | EmbrionLevel,
            /// <summary>Every level that is not one of the game's own.</summary>
            Modded = 1 << 30,
            All = ~0,
        }

        /// <summary>
        /// The flag of a game level: from its asset name ("ExperimentationLevel") or its planet name
        /// ("41 Experimentation"); a level that is neither is Modded.
        /// </summary>
        public static LevelTypes TypeOf(SelectableLevel level)
        {
            if (level == null) return LevelTypes.None;
            foreach (string candidate in new[] { level.name, PlanetWord(level.PlanetName) + "Level" })
                if (!string.IsNullOrEmpty(candidate) && Enum.TryParse(candidate, true, out LevelTypes t)
                    && t != LevelTypes.None && (t & LevelTypes.Vanilla) == t && IsSingleFlag(t))
                    return t;
            return LevelTypes.Modded;
        }

        /// <summary>Whether content registered for <paramref name="flags"/> goes to this level.</summary>
        public static bool Matches(LevelTypes flags, SelectableLevel level)
        {
            if (flags == LevelTypes.All) return true;
            return (flags & TypeOf(level)) != 0;
        }

        // "41 Experimentation" -> "Experimentation".
        private static string PlanetWord(string planet) =>
            planet == null ? null : new string(planet.Where(char.IsLetter).ToArray());

        private static bool IsSingleFlag(LevelTypes t) => ((int)t & ((int)t - 1)) == 0;
    }
}
