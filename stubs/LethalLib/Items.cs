// Stand-in for LethalLib's Items module (LethalLib.Modules): scrap, shop items and plain items.
// A small working replacement: what is registered goes into the game's lists when the game starts
// (ContentPatches): all items into StartOfRound.allItemsList, scrap into the levels, shop items into the terminal.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1;
            public TerminalNode buyNode2;
            public TerminalNode itemInfo;
            /// <summary>-1 keeps the item's own creditsWorth.</summary>
            public int price;
        }

        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();
        /// <summary>Items registered with RegisterItem (neither scrap nor sold).</summary>
        public static readonly List<Item> plainItems = new List<Item>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
            ContentPatches.Install();
        }

        public static void RegisterShopItem(Item shopItem, int price = -1) =>
            RegisterShopItem(shopItem, null, null, null, price);

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null,
            TerminalNode itemInfo = null, int price = -1)
        {
            shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
            ContentPatches.Install();
        }

        public static void RegisterItem(Item plainItem)
        {
            plainItems.Add(plainItem);
            ContentPatches.Install();
        }

        /// <summary>Every registered item, each once.</summary>
        internal static IEnumerable<Item> All()
        {
            var seen = new HashSet<Item>();
            foreach (var s in scrapItems) if (seen.Add(s.item)) yield return s.item;
            foreach (var s in shopItems) if (seen.Add(s.item)) yield return s.item;
            foreach (var i in plainItems) if (seen.Add(i)) yield return i;
        }
    }
}
