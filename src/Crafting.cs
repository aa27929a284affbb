/*
 * Defines crafting recipes and two ship stations, a crafting table and a furnace, and runs
 * crafting and smelting between a client and the host. Init builds the recipe list, registers the
 * "craft" and "smelt" network handlers, and builds both stations as placeable ship unlockables.
 * Harmony patches on StartOfRound.Start and AutoParentToShip.Awake place the stations on the ship
 * floor, and the host unlocks the table for free. Craft runs on the client: it checks ingredients,
 * takes block costs from the local stock, and either finishes a pure block recipe locally or sends
 * the recipe index and table position; OnCraft consumes nearby dropped items, and OnReply adds
 * result blocks or refunds blocks. Smelt sends the furnace's network id, and OnSmelt turns nearby
 * raw ore and coal into ingots.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany;

/// <summary>
/// A recipe charges blocks from the player's stock plus items, by id, that lie near the table. It
/// yields Count copies of the item Result, or of ResultBlock when Result is null.
/// </summary>
public class Recipe
{
    public string Name;
    public string Result; // item id, or null for a block result
    public Voxel.Block ResultBlock;
    public int Count = 1;
    public (Voxel.Block Block, int Count)[] Blocks = [];
    public (string Id, int Count)[] Items = [];

    /// <summary>
    /// Blocks are listed first, then items. A wooden pickaxe reads as "3 " plus the planks name,
    /// then ", 2 " plus the stick item's name.
    /// </summary>
    public string Cost => string.Join(", ",
        Blocks.Select(b => $"{b.Count} {Mining.Name(b.Block)}")
            .Concat(Items.Select(i => $"{i.Count} {MineCompany.Items.Content.Get(i.Id).Name}")));
}

[HarmonyPatch]
public static class Crafting
{
    public const float Reach = 3.0f;
    public const float IngredientRadius = 3.0f;

    public static readonly List<Recipe> Recipes = [];
    public static UnlockableItem FurnaceUnlockable, TableUnlockable;
    static GameObject furnacePrefab, tablePrefab;
    /// <summary>
    /// Table searches the scene again whenever this cache is null, which also holds once a cached
    /// table is destroyed, because Unity's null comparison treats destroyed objects as null.
    /// </summary>
    static TableMarker table;

    /// The crafting table on the ship, if there is one.
    public static Transform Table
    {
        get
        {
            if (table == null) table = Object.FindObjectOfType<TableMarker>();
            return table != null ? table.transform : null;
        }
    }

    internal static void Init()
    {
        Recipes.Add(new Recipe { Name = "4 Planks", ResultBlock = Voxel.Block.Planks, Count = 4, Blocks = [(Voxel.Block.Log, 1)] });
        Recipes.Add(new Recipe { Name = "2 Sticks", Result = "stick", Count = 2, Blocks = [(Voxel.Block.Planks, 2)] });
        Recipes.Add(new Recipe { Name = "4 Torches", ResultBlock = Voxel.Block.Torch, Count = 4,
            Items = [("stick", 1), ("coal", 1)] });
        // Swords take one stick and pickaxes two. With no material, the tool costs n blocks from
        // stock; otherwise it costs n of the material item and the block argument is unused. For
        // example, stone_pickaxe costs 3 Cobblestone and 2 sticks, and diamond_sword costs 2
        // diamonds and 1 stick.
        void Tool(string id, string mat, Voxel.Block block, int n)
        {
            var r = new Recipe { Name = Items.Content.Get(id).Name, Result = id };
            if (mat != null) r.Items = [(mat, n), ("stick", id.EndsWith("sword") ? 1 : 2)];
            else { r.Blocks = [(block, n)]; r.Items = [("stick", id.EndsWith("sword") ? 1 : 2)]; }
            Recipes.Add(r);
        }
        Tool("wooden_pickaxe", null, Voxel.Block.Planks, 3);
        Tool("wooden_sword", null, Voxel.Block.Planks, 2);
        Tool("stone_pickaxe", null, Voxel.Block.Cobblestone, 3);
        Tool("stone_sword", null, Voxel.Block.Cobblestone, 2);
        Tool("iron_pickaxe", "iron_ingot", Voxel.Block.Air, 3);
        Tool("iron_sword", "iron_ingot", Voxel.Block.Air, 2);
        Tool("diamond_pickaxe", "diamond", Voxel.Block.Air, 3);
        Tool("diamond_sword", "diamond", Voxel.Block.Air, 2);

        // Handlers keyed by name. Craft and Smelt send these same names through Net.Action, and
        // the handler registered here reads the message.
        Net.Actions["craft"] = OnCraft;
        Net.Actions["smelt"] = OnSmelt;

        furnacePrefab = BuildFurniture<FurnaceMarker>("MineCompany_Furnace",
            Voxel.BlockModel.Cube(1, "furnace_top", "furnace_top", "furnace_front", "furnace_side", "furnace_side", "furnace_side"));
        // The furnace is sold as a ship upgrade. The table is registered with no store and price 0
        // and is unlocked in ShipStart instead.
        FurnaceUnlockable = Unlockable("Furnace", furnacePrefab);
        LethalLib.Modules.Unlockables.RegisterUnlockable(FurnaceUnlockable, StoreType.ShipUpgrade, null, null, null, Plugin.FurnacePrice);

        tablePrefab = BuildFurniture<TableMarker>("MineCompany_CraftingTable",
            Voxel.BlockModel.Cube(1, "crafting_table_top", "oak_planks", "crafting_table_front", "crafting_table_side", "crafting_table_side", "crafting_table_front"));
        TableUnlockable = Unlockable("Crafting table", tablePrefab);
        LethalLib.Modules.Unlockables.RegisterUnlockable(TableUnlockable, StoreType.None, null, null, null, 0);
    }

    // ── Ship furniture: placeable, stays with the ship through moons ──
    static GameObject BuildFurniture<T>(string name, Mesh mesh) where T : StationMarker
    {
        // Builds a network prefab with marker T and AutoParentToShip. A "Model" child carries the
        // block mesh and a unit collider. A "PlacementCollider" child carries the
        // PlaceableShipObject that the ship's furniture placement works with.
        var go = NetworkPrefabs.CreateNetworkPrefab(name);
        go.AddComponent<T>();
        var auto = go.AddComponent<AutoParentToShip>();

        // Sit the block mesh on the floor and give it a unit collider.
        var m = Object.Instantiate(mesh);
        m.name = mesh.name;
        // The vertices move down half a unit while the Model child moves up half a unit. The mesh
        // therefore keeps its place relative to the root, and the Model's unit collider spans from
        // the root up to one unit above it.
        m.vertices = mesh.vertices.Select(v => v - Vector3.up * 0.5f).ToArray();
        m.RecalculateBounds();
        var body = new GameObject("Model");
        body.transform.SetParent(go.transform, false);
        body.transform.localPosition = Vector3.up * 0.5f;
        var filter = body.AddComponent<MeshFilter>();
        filter.sharedMesh = m;
        body.AddComponent<MeshRenderer>();
        var col = body.AddComponent<BoxCollider>(); col.center = Vector3.zero; col.size = Vector3.one;

        // The collider PlaceableShipObject drives: on the placeableObjects layer and
        // tagged PlaceableObject, so the ghost's placement ray terminates on it.
        var pc = new GameObject("PlacementCollider") { layer = 26, tag = "PlaceableObject" };
        pc.transform.SetParent(go.transform, false);
        pc.transform.localPosition = Vector3.up * 0.5f;
        var pcol = pc.AddComponent<BoxCollider>();
        pcol.center = Vector3.zero;
        // Slightly larger than the Model's collider, at 1.02 against 1, so it encloses it.
        pcol.size = Vector3.one * 1.02f;
        pc.AddComponent<AudioSource>().playOnAwake = false; // configured from a vanilla placeable in ShipStart

        var placeable = pc.AddComponent<PlaceableShipObject>();
        placeable.parentObject = auto;
        placeable.mainMesh = filter;
        placeable.mainTransform = go.transform;
        placeable.placeObjectCollider = pcol;
        placeable.yOffset = 0.5f;
        placeable.AllowPlacementOnCounters = false;
        return go;
    }

    /// <summary>
    /// Both stations share these settings; only the name and prefab differ.
    /// </summary>
    static UnlockableItem Unlockable(string name, GameObject prefab) => new()
    {
        unlockableName = name, prefabObject = prefab, unlockableType = 1,
        IsPlaceable = true, spawnPrefab = true, alwaysInStock = true, canBeStored = true, maxNumber = 1
    };

    /// Same atlas material as the block world, so the stations match the blocks.
    internal static Material BlockMaterial() =>
        Voxel.Atlas.Material(StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i => i?.itemName == "Shovel")?.spawnPrefab.GetComponentInChildren<MeshRenderer>()?.sharedMaterial);

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    static void ShipStart(StartOfRound __instance)
    {
        // Floor-snapped position and yaw are written into both prefabs here, where the ship's
        // elevator transform is available.
        Defaults(__instance, furnacePrefab, Plugin.FurnacePosition, Plugin.FurnaceYaw);
        Defaults(__instance, tablePrefab, Plugin.TablePosition, Plugin.TableYaw);

        // Borrow the placement sound and its audio settings from a vanilla placeable.
        var any = Object.FindObjectsOfType<PlaceableShipObject>()
            .FirstOrDefault(o => o.placeObjectSFX != null && o.GetComponentInParent<StationMarker>() == null);
        // The StationMarker check makes the sound source a vanilla placeable. The sound goes both
        // to the prefabs and to station instances already in the scene.
        if (any != null)
            foreach (var o in new[] { furnacePrefab, tablePrefab }.Select(g => g.GetComponentInChildren<PlaceableShipObject>(true))
                                                                  .Concat(Object.FindObjectsOfType<StationMarker>().Select(m => m.GetComponentInChildren<PlaceableShipObject>())))
            {
                o.placeObjectSFX = any.placeObjectSFX;
                var src = o.GetComponent<AudioSource>();
                var from = any.GetComponent<AudioSource>();
                if (src != null && from != null)
                { src.outputAudioMixerGroup = from.outputAudioMixerGroup; src.spatialBlend = from.spatialBlend; src.maxDistance = from.maxDistance; src.rolloffMode = from.rolloffMode; }
            }

        // Only the server unlocks; clients stop after the audio setup.
        if (!__instance.IsServer) return;
        // The crafting table comes free: unlock it once on the host.
        int i = __instance.unlockablesList.unlockables.IndexOf(TableUnlockable);
        // If the registered instance is not in the list by reference, an entry with the same name
        // is used. The hasBeenUnlockedByPlayer check keeps each later Start from unlocking it
        // again.
        if (i < 0) i = __instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName == TableUnlockable.unlockableName);
        if (i >= 0 && !__instance.unlockablesList.unlockables[i].hasBeenUnlockedByPlayer)
        {
            __instance.UnlockShipObject(i);
            Plugin.Log.LogInfo($"Crafting table unlocked (unlockable #{i})");
        }
    }

    /// Puts a station at its configured spot on the ship floor when it wakes.
    [HarmonyPrefix, HarmonyPatch(typeof(AutoParentToShip), "Awake")]
    static void FurnitureAwake(AutoParentToShip __instance)
    {
        // Objects without a station marker, and the case where StartOfRound does not exist yet,
        // are left untouched. As a prefix, this runs before AutoParentToShip's own Awake.
        var m = __instance.GetComponent<StationMarker>();
        if (m == null || StartOfRound.Instance == null) return;
        bool furnace = m is FurnaceMarker;
        __instance.overrideOffset = true;
        __instance.positionOffset = Floor(StartOfRound.Instance.elevatorTransform, furnace ? Plugin.FurnacePosition : Plugin.TablePosition);
        __instance.rotationOffset = new Vector3(0, furnace ? Plugin.FurnaceYaw : Plugin.TableYaw, 0);
    }

    static void Defaults(StartOfRound s, GameObject prefab, Vector3 pos, float yaw)
    {
        var auto = prefab.GetComponent<AutoParentToShip>();
        // Copies the id from the PlaceableShipObject child, so both components refer to the same
        // unlockable.
        auto.unlockableID = prefab.GetComponentInChildren<PlaceableShipObject>(true).unlockableID;
        auto.overrideOffset = true;
        auto.positionOffset = Floor(s.elevatorTransform, pos);
        auto.rotationOffset = new Vector3(0, yaw, 0);
    }

    /// Where ingredients and the result appear: just in front of the table, toward the room.
    internal static Vector3 Front(Vector3 tablePos)
    {
        // Points from the table toward the centre of the inner room, flattened to the floor. With
        // the table at (0,0,0) and the centre at (3,5,4), dir becomes (0.6,0,0.8) and the result
        // is (0.66,0.6,0.88). With the centre straight above the table, dir is zero and the point
        // is 0.6 above the table.
        var dir = StartOfRound.Instance.shipInnerRoomBounds.bounds.center - tablePos;
        dir.y = 0;
        return tablePos + dir.normalized * 1.1f + Vector3.up * 0.6f;
    }

    // Drop config positions onto the floor below them.
    internal static Vector3 Floor(Transform ship, Vector3 local)
    {
        // Casts down from 2.5 units up in ship space for at most 6 units, ignoring triggers. It
        // keeps the config x and z and takes the hit's ship-local height. With no hit, the config
        // position is returned unchanged.
        if (Physics.Raycast(ship.TransformPoint(new Vector3(local.x, 2.5f, local.z)), Vector3.down,
                out var hit, 6, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return new Vector3(local.x, ship.InverseTransformPoint(hit.point).y, local.z);
        return local;
    }

    /// What the player is looking at, if near enough: hits anything solid or one of our colliders.
    public static Station LookingAt(PlayerControllerB p, out Transform station)
    {
        station = null;
        var cam = p.gameplayCamera.transform;
        // Layer 26 holds the placement colliders. Only the first hit counts, so a wall in front of
        // a station blocks it, and a hit outside any station gives None.
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, Reach,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << 26), QueryTriggerInteraction.Ignore))
            return Station.None;
        var marker = hit.collider.GetComponentInParent<StationMarker>();
        if (marker is TableMarker) { station = marker.transform; return Station.Table; }
        if (marker is FurnaceMarker) { station = marker.transform; return Station.Furnace; }
        return Station.None;
    }

    // ── Crafting ──

    /// Loose spawned items within reach of a position.
    public static List<GrabbableObject> Nearby(Vector3 pos, string id) =>
        Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => !g.isHeld && !g.isPocketed && !g.deactivated
                        && Items.Content.Of(g.itemProperties)?.Id == id
                        && Vector3.Distance(g.transform.position, pos) < IngredientRadius).ToList();

    /// <summary>
    /// Collects every shortfall instead of stopping at the first. Blocks are compared with the
    /// stock, and items are counted within IngredientRadius of at. For example, needing 3 planks
    /// with 1 in stock adds "2 " plus the planks name. missing is empty when the recipe can be
    /// crafted.
    /// </summary>
    public static bool CanCraft(Recipe r, Vector3 at, out string missing)
    {
        var miss = new List<string>();
        foreach (var (b, n) in r.Blocks)
            if (Mining.Count(b) < n) miss.Add($"{n - Mining.Count(b)} {Mining.Name(b)}");
        foreach (var (id, n) in r.Items)
        {
            int have = Nearby(at, id).Count;
            if (have < n) miss.Add($"{n - have} {Items.Content.Get(id).Name}");
        }
        missing = string.Join(", ", miss);
        return miss.Count == 0;
    }

    public static void Craft(int index)
    {
        var r = Recipes[index];
        if (Table == null) return;
        // Checks again at click time, since stock and floor items may have changed since the panel
        // was drawn.
        if (!CanCraft(r, Table.position, out var miss)) { Mining.Tip("Missing " + miss, 3f); return; }

        // Block ingredients come out of the player's block stock, so the client pays upfront
        // (refunded by the reply if the server disagrees).
        if (r.Result == null && r.Items.Length == 0)
        {
            foreach (var (b, n) in r.Blocks) Mining.Stock[b] -= n;
            Mining.AddStock(r.ResultBlock, r.Count);
            Mining.Tip($"+{r.Count} {Mining.Name(r.ResultBlock)}", 2f);
            return;
        }
        // Other recipes go to the network. A craft-block reply, such as for torches, adds the
        // result blocks in OnReply.
        foreach (var (b, n) in r.Blocks) Mining.Stock[b] -= n;
        var pos = Table.position;
        Net.Action("craft", w => { w.WriteValueSafe(ref index); w.WriteValueSafe(ref pos); });
    }

    /// <summary>
    /// Out-of-range indices are ignored. Every item ingredient is found before any is consumed, so
    /// a shortfall leaves all items on the floor. Items are searched around the position the client
    /// sent.
    /// </summary>
    static void OnCraft(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int index);
        r.ReadValueSafe(out Vector3 pos);
        if (index < 0 || index >= Recipes.Count) return;
        var recipe = Recipes[index];
        var used = new List<GrabbableObject>();
        foreach (var (id, n) in recipe.Items)
        {
            var found = Nearby(pos, id);
            if (found.Count < n) { Net.Reply(sender, "craft-fail", $"Missing {n - found.Count} {Items.Content.Get(id).Name}", index); return; }
            used.AddRange(found.Take(n));
        }
        foreach (var g in used) Consume(g);

        // Block results are not spawned; the sender adds them to its own stock when it handles the
        // reply.
        if (recipe.Result == null)
        {
            Net.Reply(sender, "craft-block", $"+{recipe.Count} {Mining.Name(recipe.ResultBlock)}", index);
            return;
        }
        var def = Items.Content.Get(recipe.Result);
        // Each copy spawns at its own point within 0.15 units of the table's front.
        for (int i = 0; i < recipe.Count; i++)
            Items.Content.Spawn(def, Front(pos) + Random.insideUnitSphere * 0.15f, def.Tool ? 0 : 2, false);
        Net.Reply(sender, "craft-ok", "Crafted " + recipe.Name, index);
        Plugin.Log.LogInfo($"Crafted {recipe.Name} for client {sender}");
    }

    /// <summary>
    /// Smelt replies pass index -1, which fails both range checks, so they only show their text.
    /// </summary>
    internal static void OnReply(string kind, string text, int index)
    {
        Mining.Tip(text, 3f);
        if (kind == "craft-block" && index >= 0 && index < Recipes.Count)
            Mining.AddStock(Recipes[index].ResultBlock, Recipes[index].Count);
        // A crafting miss says what's missing; blocks already paid upfront get refunded.
        if (kind == "craft-fail" && index >= 0 && index < Recipes.Count)
            foreach (var (b, n) in Recipes[index].Blocks) Mining.AddStock(b, n);
    }

    /// <summary>
    /// Network-spawned items are despawned with destroy set; anything else is destroyed locally.
    /// </summary>
    static void Consume(GrabbableObject g)
    {
        var net = g.NetworkObject;
        if (net != null && net.IsSpawned) net.Despawn(true);
        else Object.Destroy(g.gameObject);
    }

    // ── Furnace ──

    public abstract class StationMarker : MonoBehaviour
    {
        void Awake() => gameObject.hideFlags = HideFlags.None;
        /// <summary>
        /// BuildFurniture adds one MeshRenderer, on Model, and that renderer gets the block atlas
        /// material.
        /// </summary>
        void Start() => GetComponentInChildren<MeshRenderer>().sharedMaterial = BlockMaterial();
    }
    /// <summary>
    /// The empty subclasses only tell the stations apart, for Table, LookingAt and FurnitureAwake.
    /// </summary>
    public class FurnaceMarker : StationMarker { }
    public class TableMarker : StationMarker { }

    /// Coal + raw ore next to the furnace become bars worth 1.5x the ore plus a share of the coal.
    public static void Smelt(Transform furnace)
    {
        var net = furnace.GetComponent<NetworkObject>();
        // A furnace without a NetworkObject sends nothing.
        if (net == null) return;
        ulong id = net.NetworkObjectId;
        Net.Action("smelt", w => w.WriteValueSafe(ref id));
    }

    /// <summary>
    /// Each coal allows SmeltsPerCoal ingots. A fresh coal is consumed each time done reaches a
    /// multiple of that number, and coal[used] stays in range because done is below coal.Count
    /// times SmeltsPerCoal. With 2 per coal, one coal worth 10 and three raw iron worth 20:
    /// burnValue is 5, two ingots worth 35 each spawn, and the third ore stays. Iron is smelted
    /// before gold. An unknown id returns with no reply.
    /// </summary>
    static void OnSmelt(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return;
        var pos = obj.transform.position;
        var coal = Nearby(pos, "coal");
        var ore = Nearby(pos, "raw_iron").Concat(Nearby(pos, "raw_gold")).ToList();
        if (ore.Count == 0) { Net.Reply(sender, "smelt", "Drop raw iron or raw gold next to the furnace", -1); return; }
        if (coal.Count == 0) { Net.Reply(sender, "smelt", "The furnace needs coal", -1); return; }

        int ingots = coal.Count * Plugin.SmeltsPerCoal, done = 0, used = 0, burnValue = 0;
        foreach (var g in ore)
        {
            if (done >= ingots) break;
            if (done % Plugin.SmeltsPerCoal == 0) { burnValue = coal[used].scrapValue / Plugin.SmeltsPerCoal; Consume(coal[used++]); }
            bool iron = Items.Content.Of(g.itemProperties).Id == "raw_iron";
            int value = Mathf.RoundToInt(g.scrapValue * 1.5f) + burnValue;
            Consume(g);
            Items.Content.Spawn(Items.Content.Get(iron ? "iron_ingot" : "gold_ingot"),
                Front(pos), Mathf.Max(1, value), false);
            done++;
        }
        Net.Reply(sender, "smelt", $"Smelted {done} ingot{(done == 1 ? "" : "s")}", -1);
        Plugin.Log.LogInfo($"Smelted {done} for client {sender} using {used} coal");
    }

    /// <summary>
    /// Result of LookingAt; None when no station is hit.
    /// </summary>
    public enum Station { None, Table, Furnace }
}
