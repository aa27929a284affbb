// Stand-in for LethalLib's own game patches (LethalLib.Modules): the Harmony postfixes that put what was
// registered into the game stand-in when the game starts. Installed once, on the first registration.
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    internal static class ContentPatches
    {
        private static bool installed;

        /// <summary>Patches StartOfRound.Awake (items, scrap, enemies, unlockables), Terminal.Awake (shop) and GameNetworkManager.Start (prefabs).</summary>
        internal static void Install()
        {
            if (installed) return;
            installed = true;
            var harmony = new Harmony("evaisa.lethallib");
            Postfix(harmony, typeof(StartOfRound), "Awake", nameof(StartOfRoundAwake));
            Postfix(harmony, typeof(Terminal), "Awake", nameof(TerminalAwake));
            Postfix(harmony, typeof(GameNetworkManager), "Start", nameof(GameNetworkManagerStart));
        }

        private static void Postfix(Harmony harmony, Type type, string method, string patch)
        {
            MethodInfo target = AccessTools.Method(type, method);
            if (target == null) throw new MissingMethodException(type.Name, method);
            // Runs before LethalLevelLoader's postfixes, so the stock levels are complete when it copies them.
            var hm = new HarmonyMethod(typeof(ContentPatches).GetMethod(patch, BindingFlags.Static | BindingFlags.NonPublic))
                { priority = Priority.High };
            harmony.Patch(target, postfix: hm);
        }

        /// <summary>Adds the registered prefabs to the live network manager (each once).</summary>
        internal static void AddPrefabs()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null) return;
            foreach (GameObject prefab in NetworkPrefabs.Prefabs)
                if (prefab != null && !manager.NetworkConfig.Prefabs.Contains(prefab))
                    manager.AddNetworkPrefab(prefab);
        }

        private static void GameNetworkManagerStart() => AddPrefabs();

        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            AddPrefabs();

            var allItems = __instance.allItemsList?.itemsList;
            if (allItems != null)
                foreach (Item item in Items.All())
                    if (!allItems.Contains(item)) allItems.Add(item);

            foreach (SelectableLevel level in __instance.levels ?? Array.Empty<SelectableLevel>())
            {
                if (level == null) continue;
                foreach (var scrap in Items.scrapItems)
                    if (Levels.Matches(scrap.spawnLevels, level) && !level.spawnableScrap.Any(s => s.spawnableItem == scrap.item))
                        level.spawnableScrap.Add(new SpawnableItemWithRarity(scrap.item, scrap.rarity));
                foreach (var enemy in Enemies.spawnableEnemies)
                {
                    if (!Levels.Matches(enemy.spawnLevels, level)) continue;
                    var list = enemy.spawnType == Enemies.SpawnType.Outside ? level.OutsideEnemies
                        : enemy.spawnType == Enemies.SpawnType.Daytime ? level.DaytimeEnemies
                        : level.Enemies;
                    if (!list.Any(e => e.enemyType == enemy.enemy))
                        list.Add(new SpawnableEnemyWithRarity(enemy.enemy, enemy.rarity));
                }
            }

            var unlockables = __instance.unlockablesList?.unlockables;
            if (unlockables != null)
                foreach (var u in Unlockables.registeredUnlockables)
                    if (!unlockables.Contains(u.unlockable)) unlockables.Add(u.unlockable);
        }

        /// <summary>
        /// This stub only adds shop items to buyableItemsList and sets their price, whereas
        /// LethalLib also creates the terminal's buy keyword and purchase nodes for each shop item,
        /// so these items cannot be bought by typing their name here.
        /// </summary>
        private static void TerminalAwake(Terminal __instance)
        {
            var list = (__instance.buyableItemsList ?? Array.Empty<Item>()).ToList();
            foreach (var shop in Items.shopItems)
            {
                if (shop.price >= 0) shop.item.creditsWorth = shop.price;
                if (!list.Contains(shop.item)) list.Add(shop.item);
            }
            __instance.buyableItemsList = list.ToArray();
        }
    }
}
