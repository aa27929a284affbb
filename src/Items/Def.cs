/*
 * Holds one item's settings as plain fields and derives three yes/no groupings from its Kind, so
 * callers test membership without repeating kind lists.
 */
using UnityEngine;

namespace MineCompany.Items
{
    public enum Kind { Material, Pickaxe, Axe, Shovel, Sword, Armor, Food, Ranged }

    // One Minecraft item and everything needed to build it.
    public class Def
    {
        public string Id, Name, Tex;
        public Kind Kind;
        public int Tier;                       // 0 wood..5 netherite
        public int Min, Max, Rarity;
        public int Price = -1;
        public float Weight = 1.05f;
        public bool Scrap;

        // Filled in by Registry
        public Item Item;
        public GameObject Prefab;
        public string Info;

        /// <summary>
        /// Every kind except Material counts, so Food, Armor and Ranged are tools here too.
        /// </summary>
        public bool Tool => Kind != Kind.Material;
        public bool Shop => Kind is Kind.Shovel or Kind.Sword or Kind.Armor or Kind.Food or Kind.Ranged;
        /// <summary>
        /// Shovel itself is not in this set; go by the listed kinds.
        /// </summary>
        public bool Shovelish => Kind is Kind.Material or Kind.Pickaxe or Kind.Food or Kind.Ranged;
    }
}
