using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MineCompany.Tests;

public class ItemsTests
{
    static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
    static int Recipe(string name) => Crafting.Recipes.FindIndex(r => r.Name == name);

    // Spawns an item at the player and puts it in a free slot, in hand.
    static T Held<T>(string id) where T : GrabbableObject
    {
        var p = Player;
        var g = (T)Content.Spawn(Content.Get(id), p.transform.position + Vector3.up);
        g.playerHeldBy = p;
        g.isHeld = true;
        p.SwitchToItemSlot(System.Array.IndexOf(p.ItemSlots, null), g);
        EngineLoop.Frame();
        return g;
    }

    static void Drop(GrabbableObject g)
    {
        Player.DiscardHeldObject();
        g.NetworkObject.Despawn(true);
    }

    static void Gone(IEnumerable<GrabbableObject> items)
    {
        foreach (var g in items) g.NetworkObject.Despawn(true);
        EngineLoop.Frame();
    }

    [Fact] // job 4: shop items and priced tools at their set prices, worn pickaxes as scrap, the furnace an upgrade, the table unlocked and placed
    public void ShopScrapAndShipFurnitureRegistered()
    {
        var s = Host.Boot();
        var sold = Object.FindObjectOfType<Terminal>().buyableItemsList.Where(i => Content.Of(i) != null);
        Assert.Equal("Wooden pickaxe 20, Wooden sword 25, Ender pearl 10, Totem of Undying 250, TNT 50, Bow 120, Shield 77",
            string.Join(", ", sold.Select(i => $"{i.itemName} {i.creditsWorth}")));
        var scrap = s.levels[0].spawnableScrap;
        Assert.Contains(scrap, r => r.spawnableItem == Content.Get("worn_wooden_pickaxe").Item && r.rarity == Plugin.PickaxeScrapRarity);
        Assert.Contains(scrap, r => r.spawnableItem == Content.Get("worn_stone_pickaxe").Item && r.rarity == 4);
        var furnace = LethalLib.Modules.Unlockables.registeredUnlockables.Single(u => u.unlockable == Crafting.FurnaceUnlockable);
        Assert.Equal((LethalLib.Modules.StoreType.ShipUpgrade, Plugin.FurnacePrice), (furnace.StoreType, furnace.price));
        Assert.Contains(Crafting.FurnaceUnlockable, s.unlockablesList.unlockables);
        Assert.True(Crafting.TableUnlockable.hasBeenUnlockedByPlayer);
        var local = s.elevatorTransform.InverseTransformPoint(Crafting.Table.position);
        Assert.Equal((Plugin.TablePosition.x, Plugin.TablePosition.z), (Mathf.Round(local.x * 100) / 100, Mathf.Round(local.z * 100) / 100));
    }

    [Fact] // job 4: the table's block model has each face's tangent along its texture's u and the bitangent along its v,
           // as a normal map needs
    public void TableModelTangentsFollowEachFacesTexture()
    {
        Host.Boot();
        var m = Crafting.Table.GetComponentInChildren<MeshFilter>().sharedMesh;
        var (v, n, uv, t) = (m.vertices, m.normals, m.uv, m.tangents);
        Assert.Equal(v.Length, t.Length);
        for (int i = 0; i < v.Length; i += 4)
        {
            Vector3 along = new(t[i].x, t[i].y, t[i].z), across = Vector3.Cross(n[i], along) * t[i].w;
            Assert.Equal(0f, Vector3.Dot(along, n[i]), 3);
            Assert.True(Vector3.Dot(along, v[i + 3] - v[i]) * (uv[i + 3].x - uv[i].x) > 0, $"face {i / 4}: tangent against u");
            Assert.True(Vector3.Dot(across, v[i + 1] - v[i]) * (uv[i + 1].y - uv[i].y) > 0, $"face {i / 4}: bitangent against v");
        }
    }

    [Fact] // job 10 (issue 7): logs become planks, planks sticks, and planks with sticks a wooden pickaxe at the table
    public void LogsCraftIntoAWoodenPickaxe()
    {
        Host.Boot();
        var saved = new Dictionary<Block, int>(Mining.Stock);
        Mining.AddStock(Block.Log, 2);
        int planks = Mining.Count(Block.Planks), logs = Mining.Count(Block.Log);
        Crafting.Craft(Recipe("4 Planks"));
        Crafting.Craft(Recipe("4 Planks"));
        Crafting.Craft(Recipe("2 Sticks"));
        var table = Crafting.Table.position;
        Assert.Equal(2, Crafting.Nearby(table, "stick").Count);
        Crafting.Craft(Recipe("Wooden pickaxe"));
        EngineLoop.Frame();
        var pick = Assert.Single(Crafting.Nearby(table, "wooden_pickaxe"));
        Assert.IsType<McTool>(pick);
        Assert.Empty(Crafting.Nearby(table, "stick"));
        Assert.Equal((logs - 2, planks + 8 - 2 - 3), (Mining.Count(Block.Log), Mining.Count(Block.Planks)));
        Gone([pick]);
        Mining.Stock.Clear();
        foreach (var kv in saved) Mining.Stock[kv.Key] = kv.Value;
    }

    [Fact] // job 10: a miss pays nothing locally; on the host it uses nothing up and answers "craft-fail", which refunds the blocks
    public void CraftMissUsesNothingAndRefunds()
    {
        Host.Boot();
        var table = Crafting.Table.position;
        var stick = Content.Spawn(Content.Get("stick"), Crafting.Front(table), 2);
        Mining.AddStock(Block.Planks, 3);
        int index = Recipe("Wooden pickaxe"), planks = Mining.Count(Block.Planks);
        Crafting.Craft(index);
        Assert.Equal(planks, Mining.Count(Block.Planks));
        // As a client whose view said yes: paid, then asked the host, which sees one stick of two.
        Mining.Stock[Block.Planks] -= 3;
        Net.Action("craft", w => { w.WriteValueSafe(index); w.WriteValueSafe(table); });
        Assert.Equal(planks, Mining.Count(Block.Planks));
        Assert.Single(Crafting.Nearby(table, "stick"));
        Assert.Empty(Crafting.Nearby(table, "wooden_pickaxe"));
        Mining.Stock[Block.Planks] -= 3;
        Gone([stick]);
    }

    [Fact] // job 11: raw ore and coal by the furnace become ingots, SmeltsPerCoal ores a coal, worth 1.5x the ore plus a coal share
    public void FurnaceSmeltsOresPerCoal()
    {
        var s = Host.Boot();
        s.BuyShipUnlockableServerRpc(s.unlockablesList.unlockables.IndexOf(Crafting.FurnaceUnlockable), 0);
        EngineLoop.Frame();
        var furnace = Object.FindObjectOfType<Crafting.FurnaceMarker>().transform;
        var fp = furnace.position;
        foreach (var id in new[] { "raw_iron", "raw_iron", "raw_gold", "coal" })
            Content.Spawn(Content.Get(id), Crafting.Front(fp), 20);
        Crafting.Smelt(furnace);
        EngineLoop.Frame();
        var ingots = Crafting.Nearby(fp, "iron_ingot").Concat(Crafting.Nearby(fp, "gold_ingot")).ToList();
        Assert.Equal(Plugin.SmeltsPerCoal, ingots.Count);
        Assert.All(ingots, g => Assert.Equal(20 * 3 / 2 + 20 / Plugin.SmeltsPerCoal, g.scrapValue));
        Assert.Empty(Crafting.Nearby(fp, "coal"));
        var left = Crafting.Nearby(fp, "raw_iron").Concat(Crafting.Nearby(fp, "raw_gold")).ToList();
        Assert.Equal(3 - Plugin.SmeltsPerCoal, left.Count);
        Gone(ingots.Concat(left));
    }

    [Fact] // job 14: the pearl is thrown from the eye and used up; where it lands it brings the thrower, for 5 damage
    public void EnderPearlTeleportsTheThrower()
    {
        Host.Boot();
        var p = Player;
        var (back, health) = (p.transform.position, p.health);
        var eye = p.gameplayCamera.transform;
        Held<EnderPearlItem>("ender_pearl").UseItemOnClient();
        Assert.DoesNotContain(p.ItemSlots, g => g is EnderPearlItem);
        var pearl = Object.FindObjectOfType<Thrown>();
        Assert.Equal(eye.position + eye.forward * 0.6f, pearl.transform.position);
        var hit = new RaycastHit { point = back + new Vector3(6, 0, 0), normal = Vector3.up };
        typeof(Thrown).GetMethod("Land", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pearl, [hit]);
        Assert.Equal(hit.point + Vector3.up * 0.4f, p.transform.position);
        Assert.Equal(health - 5, p.health);
        foreach (var t in Object.FindObjectsOfType<Thrown>()) Object.Destroy(t.gameObject);
        p.TeleportPlayer(back);
        p.health = health;
    }

    [Fact] // job 15: placed TNT burns its fuse, then blasts and breaks the blocks near it (not those farther off)
    public void TntBreaksBlocksNearIt()
    {
        Host.Boot();
        var p = Player;
        var back = p.transform.position;
        p.TeleportPlayer(new Vector3(400, 0, 400));
        Held<TntItem>("tnt").UseItemOnClient();
        p.TeleportPlayer(back);
        var tnt = Object.FindObjectOfType<Thrown>();
        typeof(Thrown).GetField("resting", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tnt, true); // on a floor
        var g = BlockGroup.Create(9150, BlockGroup.Kind.Free, null, tnt.transform.position - Vector3.one * 0.5f, Quaternion.identity, Vector3.one, false);
        g.Set(Vector3Int.zero, Block.Stone);
        g.Set(new Vector3Int(6, 0, 0), Block.Stone);
        EngineLoop.Run(Thrown.Fuse - 0.3f, 1 / 30f);
        Assert.Equal(Block.Stone, g.Get(Vector3Int.zero));
        EngineLoop.Run(0.5f, 1 / 30f);
        Assert.True(tnt == null);
        Assert.Equal((Block.Air, Block.Stone), (g.Get(Vector3Int.zero), g.Get(new Vector3Int(6, 0, 0))));
        BlockGroup.All.Remove(9150);
        Object.Destroy(g.gameObject);
    }

    [Fact] // job 16: a totem in the slots takes a death instead: the player lives on at 30 health, the totem is used up
    public void TotemCancelsADeath()
    {
        Host.Boot();
        var p = Player;
        Held<TotemItem>("totem_of_undying");
        p.DamagePlayer(500, causeOfDeath: CauseOfDeath.Mauling);
        Assert.False(p.isPlayerDead);
        Assert.Equal(TotemItem.SavedHealth, p.health);
        Assert.DoesNotContain(p.ItemSlots, g => g is TotemItem);
        p.health = 100;
    }

    [Fact] // job 17: a tap shoots nothing; a full draw shoots an arrow at force 3 and takes one arrow off the charge
    public void BowDrawsAndShootsFromItsCharge()
    {
        Host.Boot();
        var bow = Held<BowItem>("bow");
        bow.UseItemOnClient(true);
        bow.UseItemOnClient(false);
        Assert.Null(Object.FindObjectOfType<Arrow>());
        bow.UseItemOnClient(true);
        EngineLoop.Run(1.1f, 1 / 30f);
        bow.UseItemOnClient(false);
        Assert.NotNull(Object.FindObjectOfType<Arrow>());
        Assert.Equal(19f / BowItem.Arrows, bow.insertedBattery.charge);
        Assert.Contains("force 3), 19 arrows left", Host.Log.ToString());
        foreach (var a in Object.FindObjectsOfType<Arrow>()) Object.Destroy(a.gameObject);
        Drop(bow);
    }

    [Fact] // job 18: a raised shield stops melee from an enemy in front, not from one behind, and halves a blast
    public void ShieldBlocksFrontMeleeAndHalvesBlasts()
    {
        Host.Boot();
        var p = Player;
        var shield = Held<ShieldItem>("shield");
        shield.UseItemOnClient(true);
        EngineLoop.Run(0.2f, 1 / 30f);
        var foe = new GameObject("Foe").AddComponent<EnemyAI>();
        foe.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        foe.transform.position = p.transform.position + p.transform.forward * 2;
        RoundManager.Instance.SpawnedEnemies.Add(foe);
        p.health = 100;
        p.DamagePlayer(20, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(100, p.health);
        p.DamagePlayer(30, causeOfDeath: CauseOfDeath.Blast);
        Assert.Equal(85, p.health);
        foe.transform.position = p.transform.position - p.transform.forward * 2;
        p.DamagePlayer(20, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(65, p.health);
        RoundManager.Instance.SpawnedEnemies.Remove(foe);
        Object.Destroy(foe.gameObject);
        shield.UseItemOnClient(false);
        Drop(shield);
        p.health = 100;
    }
}
