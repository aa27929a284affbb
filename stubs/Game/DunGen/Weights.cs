// Stand-in for DunGen's weighted prefab lists: GameObjectWeight, GameObjectChance, GameObjectChanceTable (DunGen). Plain data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    // A doorway's connector or blocker prefab with its weight.
    [Serializable]
    public class GameObjectWeight
    {
        public GameObject GameObject;
        public float Weight = 1f;

        public GameObjectWeight(GameObject gameObject, float weight = 1f) { GameObject = gameObject; Weight = weight; }
    }

    // A tile (or prop) with its weights on the main path and on branches.
    [Serializable]
    public class GameObjectChance
    {
        public GameObject Value;
        public float MainPathWeight = 1f;
        public float BranchPathWeight = 1f;

        public GameObjectChance(GameObject value, float mainPathWeight = 1f, float branchPathWeight = 1f)
        {
            Value = value; MainPathWeight = mainPathWeight; BranchPathWeight = branchPathWeight;
        }
    }

    [Serializable]
    public class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();

        // Weighted pick on the main path; entries in `skip` are passed over while others remain. Null when empty.
        internal GameObject Pick(System.Random random, ICollection<GameObject> skip = null)
        {
            var pool = new List<GameObjectChance>();
            foreach (var w in Weights)
                if (w != null && w.Value != null && w.MainPathWeight > 0f) pool.Add(w);
            if (skip != null && pool.Exists(w => !skip.Contains(w.Value))) pool.RemoveAll(w => skip.Contains(w.Value));
            if (pool.Count == 0) return null;
            float total = 0f;
            foreach (var w in pool) total += w.MainPathWeight;
            float roll = (float)random.NextDouble() * total;
            foreach (var w in pool)
            {
                roll -= w.MainPathWeight;
                if (roll <= 0f) return w.Value;
            }
            return pool[pool.Count - 1].Value;
        }
    }
}
