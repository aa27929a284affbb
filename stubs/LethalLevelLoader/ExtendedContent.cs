// Stand-in for LethalLevelLoader's content classes (LethalLevelLoader): ExtendedContent, ExtendedLevel,
// ExtendedDungeonFlow (+ WithRarity), ExtendedMod, LevelMatchingProperties and StringWithRarity.
// A small working replacement: plain holders for what a mod registers; PatchedContent keeps them.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using UnityEngine;

namespace LethalLevelLoader
{
    /// <summary>Base of every piece of content a mod registers.</summary>
    public abstract class ExtendedContent : ScriptableObject
    {
        public ExtendedMod ExtendedMod { get; internal set; }
    }

    /// <summary>A moon: the game's SelectableLevel plus its route price.</summary>
    public class ExtendedLevel : ExtendedContent
    {
        public SelectableLevel SelectableLevel;
        public bool OverrideDynamicRiskLevelAssignment;
        /// <summary>Whether it wraps one of the game's own levels.</summary>
        public bool IsVanilla { get; internal set; }

        /// <summary>Credits the route costs (the game stand-in's terminal has no route nodes to keep in step).</summary>
        public int RoutePrice { get; set; }
    }

    /// <summary>An interior: a DunGen flow and the levels it is offered for.</summary>
    public class ExtendedDungeonFlow : ExtendedContent
    {
        public DungeonFlow DungeonFlow;
        public string DungeonName;
        public LevelMatchingProperties LevelMatchingProperties;
        public bool IsVanilla { get; internal set; }

        /// <summary>The flow's tile prefabs, collected the first time they are asked for (set to null to collect again).</summary>
        public List<Tile> AllTiles { get; private set; }

        internal List<Tile> CollectTiles()
        {
            if (AllTiles == null && DungeonFlow != null)
                AllTiles = DungeonFlow.GetUsedTileSets().Where(s => s != null)
                    .SelectMany(s => s.TileWeights.Weights).Select(w => w.Value).Where(v => v != null)
                    .Select(v => v.GetComponent<Tile>()).Where(t => t != null).Distinct().ToList();
            return AllTiles;
        }
    }

    /// <summary>A flow with the weight it has on one level.</summary>
    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;

        public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow extendedDungeonFlow, int rarity)
        {
            this.extendedDungeonFlow = extendedDungeonFlow;
            this.rarity = rarity;
        }
    }

    /// <summary>A mod's bundle of levels and flows.</summary>
    public class ExtendedMod : ScriptableObject
    {
        public string ModName;
        public string AuthorName;
        public List<ExtendedLevel> ExtendedLevels = new List<ExtendedLevel>();
        public List<ExtendedDungeonFlow> ExtendedDungeonFlows = new List<ExtendedDungeonFlow>();

        public static ExtendedMod Create(string modName, string authorName, ExtendedContent[] extendedContents)
        {
            var mod = CreateInstance<ExtendedMod>();
            mod.name = modName;
            mod.ModName = modName;
            mod.AuthorName = authorName;
            foreach (var content in extendedContents ?? Array.Empty<ExtendedContent>())
                mod.RegisterExtendedContent(content);
            return mod;
        }

        public void RegisterExtendedContent(ExtendedContent content)
        {
            switch (content)
            {
                case ExtendedLevel level when !ExtendedLevels.Contains(level):
                    ExtendedLevels.Add(level);
                    break;
                case ExtendedDungeonFlow flow when !ExtendedDungeonFlows.Contains(flow):
                    ExtendedDungeonFlows.Add(flow);
                    break;
                case null:
                    throw new ArgumentNullException(nameof(content));
                default:
                    return;
            }
            content.ExtendedMod = this;
        }
    }

    /// <summary>A name with a weight (a planet name, a tag).</summary>
    public class StringWithRarity
    {
        public string Name;
        public int Rarity;

        public StringWithRarity(string name, int rarity)
        {
            Name = name;
            Rarity = rarity;
        }
    }

    /// <summary>Which levels a piece of content goes to, by planet name.</summary>
    public class LevelMatchingProperties : ScriptableObject
    {
        public List<StringWithRarity> planetNames = new List<StringWithRarity>();

        public static LevelMatchingProperties Create(ExtendedContent extendedContent)
        {
            var props = CreateInstance<LevelMatchingProperties>();
            props.name = (extendedContent != null ? extendedContent.name : "") + "LevelMatchingProperties";
            return props;
        }

        /// <summary>The highest weight among the planet names that match the level (0 when none does).</summary>
        public int GetDynamicRarity(ExtendedLevel level)
        {
            if (level?.SelectableLevel == null) return 0;
            string planet = Sanitise(level.SelectableLevel.PlanetName);
            int best = 0;
            foreach (var entry in planetNames)
            {
                string name = Sanitise(entry?.Name);
                if (name.Length > 0 && (planet.Contains(name) || name.Contains(planet) && planet.Length > 0))
                    best = Math.Max(best, entry.Rarity);
            }
            return best;
        }

        // Letters only, lower case: "66 Nether" and "nether" match.
        private static string Sanitise(string s) =>
            s == null ? "" : new string(s.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
    }
}
