// Stand-in for DunGen's TileSet, DungeonArchetype, TileInjectionRule, BranchMode and KeyManager (DunGen). Plain data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();

        public void AddTile(GameObject tilePrefab, float mainPathWeight, float branchPathWeight)
            => TileWeights.Weights.Add(new GameObjectChance(tilePrefab, mainPathWeight, branchPathWeight));
    }

    public class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        public List<TileSet> BranchCapTileSets = new List<TileSet>();
        public IntRange BranchCount = new IntRange(1, 5);
        public IntRange BranchingDepth = new IntRange(2, 4);
    }

    // A tile set that the generator must (or may) put somewhere along the dungeon.
    [Serializable]
    public class TileInjectionRule
    {
        public TileSet TileSet;
        public FloatRange NormalizedPathDepth = new FloatRange(0f, 1f);
        public bool CanAppearOnMainPath = true;
        public bool CanAppearOnBranchPath;
        public bool IsRequired;
    }

    public enum BranchMode
    {
        /// <summary>
        /// Only Local is defined in this stub; DunGen's BranchMode also has Global.
        /// </summary>
        Local,
    }

    public class KeyManager : ScriptableObject
    {
        public List<Key> Keys = new List<Key>();
    }

    [Serializable]
    public class Key { }
}
