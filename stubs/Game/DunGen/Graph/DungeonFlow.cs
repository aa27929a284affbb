// Stand-in for DunGen's flow graph: DungeonFlow, GraphNode, GraphLine, NodeType (DunGen.Graph). Plain data that the
// stand-in generator reads.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
        // A global prop group and how many of it a dungeon keeps.
        [Serializable]
        public class GlobalPropSettings
        {
            public int ID;
            public IntRange Count;

            public GlobalPropSettings(int id, IntRange count) { ID = id; Count = count; }
        }

        public IntRange Length = new IntRange(5, 10);
        public BranchMode BranchMode = BranchMode.Local;
        public IntRange BranchCount = new IntRange(1, 5);
        public float DoorwayConnectionChance;
        public bool RestrictConnectionToSameSection;
        public KeyManager KeyManager;
        public List<GlobalPropSettings> GlobalProps = new List<GlobalPropSettings>();
        public List<TileInjectionRule> TileInjectionRules = new List<TileInjectionRule>();
        public List<GraphNode> Nodes = new List<GraphNode>();
        public List<GraphLine> Lines = new List<GraphLine>();

        // Every tile set the nodes and the lines' archetypes (tile sets and branch caps) use, once each.
        public List<TileSet> GetUsedTileSets()
        {
            var sets = new List<TileSet>();
            void Add(IEnumerable<TileSet> from)
            {
                if (from == null) return;
                foreach (var s in from)
                    if (s != null && !sets.Contains(s)) sets.Add(s);
            }
            foreach (var n in Nodes) Add(n?.TileSets);
            foreach (var l in Lines)
                if (l?.DungeonArchetypes != null)
                    foreach (var a in l.DungeonArchetypes)
                        if (a != null) { Add(a.TileSets); Add(a.BranchCapTileSets); }
            return sets;
        }
    }

    public enum NodeType
    {
        /// <summary>
        /// DunGen's NodeType also has Normal for 0; this stub names only Start and Goal.
        /// </summary>
        Start = 1,
        Goal = 2,
    }

    [Serializable]
    public class GraphNode
    {
        public string Label;
        public NodeType NodeType;
        public float Position;
        public List<TileSet> TileSets = new List<TileSet>();

        /// <summary>
        /// The graph is ignored in this stub, unlike DunGen, whose node keeps it.
        /// </summary>
        public GraphNode(DungeonFlow graph) { }
    }

    [Serializable]
    public class GraphLine
    {
        public float Position;
        public float Length;
        public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>();

        /// <summary>
        /// Ignores the graph, which DunGen's line keeps.
        /// </summary>
        public GraphLine(DungeonFlow graph) { }
    }
}
