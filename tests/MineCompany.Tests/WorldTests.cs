using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MineCompany.Items;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineCompany.Tests;

public class WorldTests
{
    static float S => Plugin.BlockSize;

    // A block group with the given cells, its cell (0,0,0) `ahead` metres in front of the local player's eye.
    static BlockGroup Wall(int id, float ahead, params (Vector3Int c, Block b)[] cells)
    {
        var cam = StartOfRound.Instance.localPlayerController.gameplayCamera.transform;
        var rot = Quaternion.LookRotation(cam.forward);
        var g = BlockGroup.Create(id, BlockGroup.Kind.Free, null, cam.position + rot * new Vector3(-S / 2, -S / 2, ahead), rot, Vector3.one * S, false);
        foreach (var (c, b) in cells) g.Set(c, b);
        g.Seal(false);
        return g;
    }

    [Fact] // job 3: the atlas is built from the fallback painting; the grass side is dirt under a green top edge
    public void AtlasGrassSideIsDirtWithAGreenTop()
    {
        Host.Boot();
        Assert.Equal("fallback art", McAssets.Source);
        var uv = Atlas.Uv("grass_block_side");
        var tex = Atlas.Texture;
        int x = Mathf.FloorToInt(uv.x * tex.width) + 8, y = Mathf.FloorToInt(uv.y * tex.height);
        Color top = tex.GetPixel(x, y + Atlas.Tile - 1), bottom = tex.GetPixel(x, y);
        Assert.True(top.g > top.r && bottom.r > bottom.g, $"top {top}, bottom {bottom}");
    }

    [Fact] // job 5: the landing grows the trees on the terrain around the ship, as many as the settings ask
    public void LandingPlantsTreesAroundTheShip()
    {
        var s = Host.Land("Experimentation");
        Vector3 ship = s.elevatorTransform.position;
        // Experimentation is a badlands moon: 18 trees at TreeDensity 1.
        Assert.Equal(Mathf.RoundToInt(Plugin.TreeDensity * 18), WorldGen.Trees.Count);
        foreach (var t in WorldGen.Trees)
        {
            Vector3 d = t.transform.position - ship;
            Assert.InRange(new Vector2(d.x, d.z).magnitude, 18f, Plugin.TreeRadius);
            Assert.Equal(-0.35f * S, t.transform.position.y, 3);
        }
        Assert.Contains("Planted 18 trees on 41 Experimentation", Host.Log.ToString());
    }

    [Fact] // job 6: the facility gets ore rooms, chests and walled doorways, standing on the rooms' floors
    public void FacilityGetsOreChestsAndWalledDoorways()
    {
        var s = Host.Land("Experimentation");
        var chances = new[] { "OreRoomChance", "ChestRoomChance", "DoorBlockChance" }.Select(k => Plugin.Instance.Config.Bind("World", k, 0f)).ToArray();
        var old = chances.Select(c => c.Value).ToArray();
        try
        {
            chances[0].Value = 0.5f; chances[1].Value = 1f; chances[2].Value = 1f;
            // The lever, with the map seed chosen.
            s.ShipLeave();
            s.randomMapSeed = 2;
            RoundManager.Instance.LoadNewLevel(2, s.currentLevel);
            var floors = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles.Select(t => t.transform.position.y).ToList();
            Assert.True(WorldGen.OreChunks.Count > 0 && WorldGen.Chests.Count > 0 && WorldGen.Doors.Count > 0, WorldGen.Summary);
            foreach (var g in WorldGen.OreChunks.Concat(WorldGen.Chests).Concat(WorldGen.Doors))
                Assert.Contains(floors, f => Mathf.Abs(g.transform.position.y - f) < 0.05f);
            Assert.Contains(WorldGen.OreChunks.SelectMany(g => g.Cells), c => Blocks.IsOre(c.Value));
        }
        finally
        {
            for (int i = 0; i < chances.Length; i++) chances[i].Value = old[i];
            s.ShipLeave();
            Host.Land("Experimentation");
        }
    }

    [Fact] // job 7: each swing of a held stone pickaxe hits the block looked at; stone breaks on the third, into the stock
    public void PickaxeSwingMinesTheBlockLookedAt()
    {
        var p = Host.Boot().localPlayerController;
        var g = Wall(990007, 2f, (Vector3Int.zero, Block.Stone));
        var pick = Object.Instantiate(Content.Get("stone_pickaxe").Prefab).GetComponent<McTool>();
        pick.previousPlayerHeldBy = p;
        EngineLoop.Frame(); // its Start finds its Def
        int before = Mining.Count(Block.Cobblestone);
        try
        {
            pick.HitShovel();
            pick.HitShovel();
            Assert.Equal(Block.Stone, g.Get(Vector3Int.zero));
            pick.HitShovel();
            Assert.Equal(Block.Air, g.Get(Vector3Int.zero));
            Assert.Equal(before + 1, Mining.Count(Block.Cobblestone));
        }
        finally { Object.Destroy(g.gameObject); Object.Destroy(pick.gameObject); Mining.Stock[Block.Cobblestone] = before; }
    }

    [Fact] // job 7's rules: a tool per tier, unbreakable bedrock, ores drop their item and not a block
    public void MiningRulesTiersHardnessAndDrops()
    {
        Host.Boot();
        var g = Wall(990070, 2f, (new(0, 0, 0), Block.Stone), (new(1, 0, 0), Block.GoldOre), (new(2, 0, 0), Block.Bedrock), (new(3, 0, 0), Block.CoalOre));
        int coalOre = Mining.Count(Block.CoalOre);
        var coal = Content.Get("coal").Item;
        int drops = Object.FindObjectsOfType<GrabbableObject>().Count(o => o.itemProperties == coal);
        try
        {
            Assert.False(Mining.MineAt(g, new(0, 0, 0), 0, 99f, false)); // stone needs a pickaxe
            Assert.False(Mining.MineAt(g, new(1, 0, 0), 2, 99f, true));  // gold needs iron
            Assert.False(Mining.MineAt(g, new(2, 0, 0), 4, 99f, true));  // bedrock never breaks
            Assert.False(Mining.MineAt(g, new(3, 0, 0), 1, 1f, true));   // coal ore: hardness 5 at speed 1 ...
            for (int i = 0; i < 3; i++) Mining.MineAt(g, new(3, 0, 0), 1, 1f, true);
            Assert.True(Mining.MineAt(g, new(3, 0, 0), 1, 1f, true));    // ... breaks on the fifth hit
            Assert.Equal(new[] { Block.Stone, Block.GoldOre, Block.Bedrock, Block.Air }, Enumerable.Range(0, 4).Select(x => g.Get(new(x, 0, 0))));
            Assert.Equal(coalOre, Mining.Count(Block.CoalOre));
            Assert.Equal(drops + 1, Object.FindObjectsOfType<GrabbableObject>().Count(o => o.itemProperties == coal));
        }
        finally
        {
            Object.Destroy(g.gameObject);
            foreach (var o in Object.FindObjectsOfType<GrabbableObject>().Where(o => o.itemProperties == coal).Skip(drops)) Object.Destroy(o.gameObject);
        }
    }

    [Fact] // job 8: SwitchBlock selects the next stocked block, PlaceBlock puts it against the face looked at, not where the player stands
    public void KeysSwitchAndPlaceFromTheStock()
    {
        Host.Boot();
        var g = Wall(990008, 2f, (Vector3Int.zero, Block.Stone));
        BlockGroup near = null;
        var stock = new Dictionary<Block, int>(Mining.Stock);
        var selected = Mining.Selected;
        try
        {
            Mining.Stock.Clear();
            Mining.AddStock(Block.Dirt, 1);
            Mining.AddStock(Block.Planks, 1);
            Keyboard.current[Plugin.CycleKey].Tap();
            EngineLoop.Frame();
            Assert.Equal(Block.Planks, Mining.Selected);
            Keyboard.current[Plugin.PlaceKey].Tap();
            EngineLoop.Frame();
            Assert.Equal(Block.Planks, g.Get(new Vector3Int(0, 0, -1)));
            Assert.Equal(0, Mining.Count(Block.Planks));
            // Not into the cell where the player stands.
            near = Wall(990018, 1f, (Vector3Int.zero, Block.Stone));
            Mining.AddStock(Block.Planks, 1);
            Keyboard.current[Plugin.PlaceKey].Tap();
            EngineLoop.Frame();
            Assert.Equal(Block.Air, near.Get(new Vector3Int(0, 0, -1)));
            Assert.Equal(1, Mining.Count(Block.Planks));
        }
        finally
        {
            if (near != null) Object.Destroy(near.gameObject);
            Object.Destroy(g.gameObject);
            Mining.Stock.Clear();
            foreach (var kv in stock) Mining.Stock[kv.Key] = kv.Value;
            Mining.Selected = selected;
        }
    }

    [Fact] // job 8: a chunk with a torch beside solid blocks collides on a mesh of the solid part alone, one at a time:
           // each rebuild frees the last one
    public void ATorchChunkKeepsOneColliderMesh()
    {
        Host.Boot();
        var g = Wall(990028, 3f, (Vector3Int.zero, Block.Stone), (Vector3Int.up, Block.Torch));
        try
        {
            EngineLoop.Frame();
            var col = g.GetComponentInChildren<MeshCollider>();
            var first = col.sharedMesh;
            Assert.True(first.vertexCount < col.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            g.Set(Vector3Int.right, Block.Stone);
            EngineLoop.Frame();
            EngineLoop.Frame();
            Assert.NotSame(first, col.sharedMesh);
            Assert.True(first == null);
        }
        finally { Object.Destroy(g.gameObject); }
    }

    [Fact] // job 9: walking into a block raises the step offset and climbs it; the camera trails and eases back
    public void SteppingUpOntoBlocks()
    {
        var p = Host.Boot().localPlayerController;
        var t = p.transform;
        var cam = p.gameplayCamera.transform;
        EngineLoop.Run(0.2f, 1f / 60f);
        Vector3 home = t.position, camHome = cam.localPosition;
        var g = BlockGroup.Create(990009, BlockGroup.Kind.Free, null, t.position + t.forward * 0.7f - t.right * (S / 2), t.rotation, Vector3.one * S, false);
        g.Set(Vector3Int.zero, Block.Dirt);
        g.Seal(false);
        try
        {
            p.moveInputVector = new Vector2(0f, 1f);
            float raised = 0f;
            for (int i = 0; i < 60 && t.position.y < home.y + S * 0.9f; i++) { EngineLoop.Frame(); raised = Mathf.Max(raised, p.thisController.stepOffset); }
            Assert.Equal(S * 1.05f, raised, 3);
            Assert.True(t.position.y > home.y + S * 0.9f, $"feet at {t.position}");
            Assert.True(cam.localPosition.y < camHome.y - 0.5f, $"camera at {cam.localPosition}");
            p.moveInputVector = Vector2.zero;
            EngineLoop.Run(0.5f, 1f / 60f);
            Assert.Equal(camHome, cam.localPosition);
        }
        finally
        {
            Object.Destroy(g.gameObject);
            p.moveInputVector = Vector2.zero;
            p.TeleportPlayer(home);
            EngineLoop.Frame();
        }
    }

    [Fact] // job 12: ship blocks go into the save file, come back on load, and are cleared when the ship is reset
    public void ShipBlocksSavedRestoredAndReset()
    {
        var s = Host.Boot();
        var gnm = GameNetworkManager.Instance;
        const string key = "MineCompany.ShipBlocks";
        var cell = new Vector3Int(1, 0, 2);
        // The game's own reset locks the unlockables again and resets the credits: put them back afterwards.
        var unlocked = s.unlockablesList.unlockables.Select(u => u.hasBeenUnlockedByPlayer).ToList();
        var terminal = Object.FindObjectOfType<Terminal>();
        int credits = terminal.groupCredits;
        try
        {
            BlockGroup.Apply(BlockGroup.Ship, cell, Block.Planks);
            var ship = BlockGroup.Resolve(BlockGroup.Ship);
            gnm.SaveItemsInShip();
            Assert.True(ES3.KeyExists(key, gnm.currentSaveFileName));
            s.ResetShip();
            Assert.Equal(0, ship.Count);
            s.LoadShipGrabbableItems();
            Assert.Equal(Block.Planks, ship.Get(cell));
            s.ResetShip();
            gnm.SaveItemsInShip();
            Assert.False(ES3.KeyExists(key, gnm.currentSaveFileName));
        }
        finally
        {
            for (int i = 0; i < unlocked.Count; i++) s.unlockablesList.unlockables[i].hasBeenUnlockedByPlayer = unlocked[i];
            terminal.groupCredits = credits;
        }
    }

    static CustomMessagingManager.HandleNamedMessageDelegate Handler(string name) =>
        (CustomMessagingManager.HandleNamedMessageDelegate)typeof(Net).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
            .CreateDelegate(typeof(CustomMessagingManager.HandleNamedMessageDelegate));

    [Fact] // job 13: a client's edit reaches the host, which passes it on to the other clients; a late joiner gets every edit
    public void EditsSyncThroughTheHost()
    {
        Host.Boot();
        var nm = NetworkManager.Singleton;
        var msg = nm.CustomMessagingManager;
        var g = BlockGroup.Create(990013, BlockGroup.Kind.Free, null, new Vector3(0f, 500f, 0f), Quaternion.identity, Vector3.one, false);
        g.Seal(false);
        var cell = new Vector3Int(1, 2, 3);
        var seen = new List<string>();
        var late = new List<(int id, Vector3Int c, Block b)>();
        var onEdit = Handler("OnEdit");
        // Watches the messages on their way to the plug-in's own handlers.
        msg.RegisterNamedMessageHandler("MineCompany.Edit", (from, r) => { seen.Add($"{from}>{nm.LocalClientId}"); onEdit(from, r); });
        msg.RegisterNamedMessageHandler("MineCompany.Edits", (from, r) =>
        {
            r.ReadValueSafe(out int n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out int id); r.ReadValueSafe(out int x); r.ReadValueSafe(out int y); r.ReadValueSafe(out int z); r.ReadValueSafe(out byte b);
                late.Add((id, new Vector3Int(x, y, z), (Block)b));
            }
        });
        try
        {
            nm.ConnectClient(1);
            nm.ConnectClient(2);
            nm.ActAs(1);
            Net.Edit(g, cell, Block.Planks);
            nm.ActAs(0);
            Assert.Contains("1>0", seen);
            Assert.Contains("0>2", seen);
            Assert.DoesNotContain("0>1", seen);
            Assert.Equal(Block.Planks, g.Get(cell));

            nm.ConnectClient(3);
            nm.ActAs(3);
            Net.RequestEdits();
            nm.ActAs(0);
            Assert.Contains((990013, cell, Block.Planks), late);
            Assert.Equal(BlockGroup.All.Values.Where(x => x != null).Sum(x => x.Edits().Count()), late.Count);
        }
        finally
        {
            nm.ActAs(0);
            foreach (ulong id in new ulong[] { 1, 2, 3 }) nm.DisconnectClient(id);
            msg.RegisterNamedMessageHandler("MineCompany.Edit", onEdit);
            msg.RegisterNamedMessageHandler("MineCompany.Edits", Handler("OnEdits"));
            Object.Destroy(g.gameObject);
        }
    }
}
