/*
 * Builds the mod's item catalogue, turns each entry into a game Item asset and a networked prefab,
 * registers each with LethalLib as a shop item, plain item or scrap, and spawns copies on the
 * server. Init must run first: it fills All, then creates every Item and Prefab in list order. A
 * Harmony prefix on StartOfRound.Awake then copies the remaining Item fields, audio routing, swing
 * sounds and materials from the game's shovel or a small scrap item. Spawn, SpawnOreDrop and
 * SpawnChestLoot look definitions up by id and roll scrap values. IntoShipOnClient handles ship
 * parenting on clients, because prefabs turn off automatic parent sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using MineCompany.Mobs;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items;

/// <summary>
/// One catalogue entry. Min and Max are the value range before the round multiplier, Rarity is the
/// scrap spawn weight, and a Price of -1 means no store price. Item and Prefab stay null until
/// Init's build loop fills them.
/// </summary>
public class Def
{
    public string Id;
    public string Name;

    public Item Item;
    public GameObject Prefab;
    public string Tex;
    public Kind Kind;
    public int Tier;
    public int Min, Max;
    public bool Tool => Kind != Kind.Material;
    public bool Shovelish => Kind is Kind.Pickaxe or Kind.Sword;
    /// <summary>
    /// Marks tool-kind entries that still count as scrap: the worn pickaxes and the skull. Tool
    /// alone is true for every kind except Material.
    /// </summary>
    public bool Scrap;
    public int Rarity;
    public bool Shop => Kind is Kind.Pearl or Kind.Totem or Kind.Tnt or Kind.Bow or Kind.Shield;
    public int Price;
    public string Info;
    public float Weight;
}

[HarmonyPatch]
public static class Content
{
    /// <summary>
    /// Filled in declaration order by Init, and that order sets each item's itemId.
    /// </summary>
    public static readonly List<Def> All = new();

    /// <summary>
    /// Item fields that FillFromVanilla leaves alone. Every other public instance field of Item is
    /// overwritten from the donor item, so any field Init sets must be named here or its value is
    /// lost.
    /// </summary>
    private static readonly HashSet<string> Keep = new()
    {
        "itemId", "itemName", "spawnPrefab", "itemIcon", "isScrap", "creditsWorth", "minValue", "maxValue", "weight",
        "spawnPositionTypes", "toolTips", "meshVariants", "materialVariants", "isConductiveMetal", "isDefensiveWeapon",
        "holdButtonUse", "requiresBattery", "itemSpawnsOnGround", "twoHanded", "highestSalePercentage", "lockedInDemo",
        "saveItemVariable", "automaticallySetUsingPower", "itemIsTrigger", "syncUseFunction"
    };

    /// <summary>
    /// Linear search that returns null for an unknown id, so Init's chained setters and
    /// SpawnChestLoot need the id to exist.
    /// </summary>
    public static Def Get(string id) => All.FirstOrDefault(d => d.Id == id);
    public static Def Of(Item item) => All.FirstOrDefault(d => d.Item == item);

    /// <summary>
    /// Tex defaults to "item/" plus the id. Entries with other art override it after the call.
    /// </summary>
    private static void Add(string id, string name, Kind kind, int tier = 0, int min = 0, int max = 0, int rarity = 0,
        int price = -1, float weight = 1.05f) =>
        All.Add(new Def { Id = id, Name = name, Tex = "item/" + id, Kind = kind, Tier = tier, Min = min, Max = max, Rarity = rarity, Price = price, Weight = weight });

    internal static void Init()
    {
        // Tools carry a tier from 1 to 4. Only the wooden pickaxe and the wooden sword have a
        // positive price, so only they reach the store. The rest register as plain items.
        Add("wooden_pickaxe", "Wooden pickaxe", Kind.Pickaxe, 1, 00, 00, 0, 20, 1.06f);
        Add("stone_pickaxe", "Stone pickaxe", Kind.Pickaxe, 2, 00, 00, 0, -1, 1.10f);
        Add("iron_pickaxe", "Iron pickaxe", Kind.Pickaxe, 3, 00, 00, 0, -1, 1.12f);
        Add("diamond_pickaxe", "Diamond pickaxe", Kind.Pickaxe, 4, 00, 00, 0, -1, 1.12f);
        Add("wooden_sword", "Wooden sword", Kind.Sword, 1, 00, 00, 0, 25, 1.05f);
        Add("stone_sword", "Stone sword", Kind.Sword, 2, 00, 00, 0, -1, 1.08f);
        Add("iron_sword", "Iron sword", Kind.Sword, 3, 00, 00, 0, -1, 1.10f);
        Add("diamond_sword", "Diamond sword", Kind.Sword, 4, 00, 00, 0, -1, 1.10f);

        // Materials whose rarity is 0 still go through RegisterScrap at the end of the branch
        // chain, with weight 0.
        Add("stick", "Stick", Kind.Material, 0, 08, 20, 30, -1, 1f);
        Add("coal", "Coal", Kind.Material, 0, 20, 40, 25, -1, 1.02f);
        Add("raw_iron", "Raw iron", Kind.Material, 0, 38, 75, 18, -1, 1.06f);
        Add("raw_gold", "Raw gold", Kind.Material, 0, 63, 113, 10, -1, 1.08f);
        Add("diamond", "Diamond", Kind.Material, 0, 150, 250, 4, -1, 1.02f);
        Add("iron_ingot", "Iron ingot", Kind.Material, 0, 75, 125, 8, -1, 1.08f);
        Add("gold_ingot", "Gold ingot", Kind.Material, 0, 113, 175, 5, -1, 1.10f);
        Add("quartz", "Nether quartz", Kind.Material, 0, 30, 60, 0, -1, 1.02f);
        Add("gold_nugget", "Gold nuggets", Kind.Material, 0, 40, 75, 0, -1, 1.02f);
        Add("glowstone_dust", "Glowstone dust", Kind.Material, 0, 20, 40, 0, -1, 1.01f);
        // The stone copy's rarity is two thirds of the configured one, using integer division, and
        // never below 1. For example, a setting of 10 gives 10*2/3 = 6, and a setting of 0 gives
        // 1.
        Add("worn_wooden_pickaxe", "Worn wooden pickaxe", Kind.Pickaxe, 1, 20, 50, Plugin.PickaxeScrapRarity, -1, 1.06f);
        Add("worn_stone_pickaxe", "Worn stone pickaxe", Kind.Pickaxe, 2, 38, 88, Mathf.Max(1, Plugin.PickaxeScrapRarity * 2 / 3), -1, 1.10f);
        // Only entries added so far are affected. Dropping the 5-character "worn_" prefix lets the
        // texture path reuse the normal tool's art: "worn_stone_pickaxe" becomes
        // "item/stone_pickaxe".
        foreach (var d in All.Where(d => d.Id.StartsWith("worn_")))
        {
            d.Scrap = true;
            d.Tex = "item/" + d.Id[5..];
        }
        Add("wither_skeleton_skull", "Wither skeleton skull", Kind.Skull, 0, 150, 275, 0, -1, 1.06f);
        Get("wither_skeleton_skull").Scrap = true;
        Get("wither_skeleton_skull").Tex = "entity/skeleton/wither_skeleton";
        Add("nether_star", "Nether star", Kind.Material, 0, 1000, 1500, 0, -1, 1.02f);

        // Store prices come from Plugin settings, and each Info string becomes the text of that
        // item's terminal info node.
        Add("ender_pearl", "Ender pearl", Kind.Pearl, 0, 0, 0, 0, Plugin.PearlPrice, 1.01f);
        Add("totem_of_undying", "Totem of Undying", Kind.Totem, 0, 0, 0, 0, Plugin.TotemPrice, 1.02f);
        Add("tnt", "TNT", Kind.Tnt, 0, 0, 0, 0, Plugin.TntPrice, 1.06f);
        Add("bow", "Bow", Kind.Bow, 0, 0, 0, 0, Plugin.BowPrice, 1.04f);
        Add("shield", "Shield", Kind.Shield, 0, 0, 0, 0, Plugin.ShieldPrice, 1.08f);
        Get("tnt").Tex = "block/tnt_side";
        Get("shield").Tex = "entity/shield_base_nopattern";
        Get("ender_pearl").Info = "Throw it, and you're wherever it lands. Watch your step: it stings a little.";
        Get("totem_of_undying").Info = "Keep it anywhere in your inventory. The next time you would die, it dies instead, and you carry on with a little health. Used up.";
        Get("tnt").Info = "Place it and run. Four seconds later it blows a hole in whatever is near, including you.";
        Get("bow").Info = "Hold to draw, release to shoot. Comes strung with 20 arrows; charge it at the ship to restring it.";
        Get("shield").Info = "Hold to raise. Stops arrows, fireballs and blows from the front, and takes the edge off a blast. You walk slower behind it.";

        // Three fresh ItemGroup assets that every item shares. Each item gets its own list holding
        // the same three objects.
        var spawnGroups = new[] {"GeneralItemClass", "SmallItems", "TabletopItems"}
            .Select(n => { var g = ScriptableObject.CreateInstance<ItemGroup>(); g.name = n; return g; }).ToList();

        // Ids are handed out sequentially from 7310 in All's order, so inserting or reordering Add
        // calls shifts every later id.
        int nextId = 7310;
        foreach (var d in All)
        {
            var tex = McAssets.Texture(d.Tex, false);
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "MineCompany_" + d.Id;
            item.itemName = d.Name;
            item.itemId = nextId++;
            item.weight = d.Weight;
            // Scrap means a material, or a tool flagged Scrap, and never a shop item.
            // wooden_pickaxe gives false, worn_wooden_pickaxe gives true, and bow gives false.
            // BuildPrefab repeats this formula.
            item.isScrap = (!d.Tool || d.Scrap) && !d.Shop;
            item.minValue = d.Min;
            item.maxValue = d.Max;
            // A Price of -1 becomes a credits worth of 0.
            item.creditsWorth = d.Price > 0 ? d.Price : 0;
            item.requiresBattery = d.Kind == Kind.Bow;
            item.automaticallySetUsingPower = d.Kind != Kind.Bow;
            item.itemIsTrigger = false;
            item.syncUseFunction = true;
            item.itemSpawnsOnGround = true;
            // Matches iron_pickaxe, iron_sword and iron_ingot by prefix, plus raw_iron by name.
            item.isConductiveMetal = d.Id.StartsWith("iron") || d.Id == "raw_iron";
            item.isDefensiveWeapon = d.Shovelish;
            item.holdButtonUse = d.Shovelish;
            item.toolTips = d.Kind switch
            {
                Kind.Pickaxe => new[] { "Mine : [LMB]" },
                Kind.Sword => new[] { "Swing : [LMB]" },
                Kind.Pearl => new[] { "Throw : [LMB]" },
                Kind.Tnt => new[] { "Place and light : [LMB]" },
                Kind.Bow => new[] { "Draw, release to shoot : [LMB]" },
                Kind.Shield => new[] { "Raise : [LMB]" },
                Kind.Skull => new[] { "Place on soul sand : [LMB]" },
                _ => Array.Empty<string>()
            };
            item.spawnPositionTypes = new List<ItemGroup>(spawnGroups);
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            var icon = d.Kind == Kind.Skull ? Face(tex) : tex; // the inventory shows the face, not the whole skin
            // Setting pixels-per-unit to the texture width makes every icon one unit wide,
            // whatever its resolution.
            item.itemIcon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width);
            // d.Item has to be assigned before BuildPrefab, because the prefab's GrabbableObject
            // copies it into itemProperties.
            d.Item = item;
            d.Prefab = BuildPrefab(d, tex);
            item.spawnPrefab = d.Prefab;

            // The order of these branches matters. The skull is both Tool and Scrap, and shop
            // kinds are Tools too, so shop and skull are tested first. Worn tools then go to the
            // Scrap branch, and priced tools go to the store.
            if (d.Shop)
                LethalLib.Modules.Items.RegisterShopItem(item, null, null, InfoNode(d), d.Price);
            else if (d.Kind == Kind.Skull)
                LethalLib.Modules.Items.RegisterItem(item);
            else if (d.Scrap)
            {
                // At rarity 0 a worn tool is not registered at all, so Spawn is the only way to
                // make one.
                if (d.Rarity > 0)
                    LethalLib.Modules.Items.RegisterScrap(item, d.Rarity, LethalLib.Modules.Levels.LevelTypes.All);
            }
            else if (d.Tool)
            {
                if (d.Price > 0) LethalLib.Modules.Items.RegisterShopItem(item, d.Price);
                else LethalLib.Modules.Items.RegisterItem(item);
            }
            else
                LethalLib.Modules.Items.RegisterScrap(item, d.Rarity, LethalLib.Modules.Levels.LevelTypes.All);
        }
        Plugin.Log.LogInfo($"Registered {All.Count} items");
    }

    /// <summary>
    /// Builds the terminal page shown for a store item. It clears earlier text and adds two blank
    /// lines after the Info string.
    /// </summary>
    private static TerminalNode InfoNode(Def d)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "MineCompany_" + d.Id + "Info";
        node.displayText = d.Info + "\n\n";
        node.clearPreviousText = true;
        node.maxCharactersToType = 25;
        return node;
    }

    /// <summary>
    /// Builds the networked prefab. A child "Model" holds the mesh, and the root gets a box
    /// collider sized for the item's kind, an AudioSource, a scan node and the right
    /// GrabbableObject subclass.
    /// </summary>
    private static GameObject BuildPrefab(Def d, Texture2D tex)
    {
        var go = NetworkPrefabs.CreateNetworkPrefab("MineCompany_" + d.Id);
        var net = go.GetComponent<NetworkObject>();
        net.AutoObjectParentSync = false; // client-side reparent for the elevator parent
        go.layer = 6;
        go.tag = "PhysicsProp";

        bool handTool = d.Kind is Kind.Pickaxe or Kind.Sword;
        // World size of one texel. For example, a 16-pixel-wide sword texture gives a model 0.8
        // units across.
        float pixel = handTool ? 0.05f
            : d.Kind == Kind.Bow ? 0.028f
            : d.Kind == Kind.Pearl ? 0.020f
            : 0.028f;
        var model = new GameObject("Model") { layer = 6 };
        model.transform.SetParent(go.transform, false);
        var mf = model.AddComponent<MeshFilter>();
        mf.sharedMesh = d.Kind switch
        {
            Kind.Tnt => TntMesh(TntItemSize),
            Kind.Shield => ShieldMesh(),
            Kind.Skull => WitherSkeletonAI.SkullMesh(0.03f, true),
            _ => ItemMesh.Build(tex, pixel)
        };
        var mr = model.AddComponent<MeshRenderer>();

        var col = go.AddComponent<BoxCollider>();
        if (d.Kind == Kind.Bow)
        {
            // A static list: index 0 is the idle bow mesh, followed by three drawing stages. It is
            // built again for each bow prefab.
            BowItem.Stages = new[] { mf.sharedMesh }.Concat(Enumerable.Range(0, 3)
                .Select(i => ItemMesh.Build(McAssets.Texture("item/bow_pulling_" + i, false), pixel))).ToArray();
        }
        if (d.Kind == Kind.Tnt)
        {
            col.size = Vector3.one * TntItemSize;
        }
        else if (d.Kind == Kind.Shield)
        {
            col.size = new Vector3(0.32f, 0.58f, 0.2f);
        }
        else if (d.Kind == Kind.Skull)
        {
            col.size = Vector3.one * 0.24f;
        }
        else if (d.Kind is Kind.Pickaxe or Kind.Sword)
        {
            // The inverse look rotation turns the sprite's diagonal (1,1,0) onto the prefab's
            // local +Z axis, so the tool points forward from its handle.
            var toward = new Vector3(1, 1, 0).normalized;
            var up = new Vector3(-1, 1, 0).normalized;
            model.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(toward, up));
            // Half of the sprite's diagonal. A 16-pixel tool at 0.05 gives 0.8 × 0.7071 ≈ 0.566.
            // The model then sits 0.316 forward, and the collider, 1.13 deep, spans the whole
            // diagonal.
            float len = tex.width * pixel * 0.7071f;
            model.transform.localPosition = new Vector3(0, 0, len - 0.25f);
            col.center = model.transform.localPosition;
            col.size = new Vector3(0.15f, tex.width * pixel * 0.6f, len * 2);
        }
        else
        {
            // Flat sprites get a collider at least 0.12 deep. For a pearl, three texels would be
            // only 0.06, so 0.12 is used.
            col.size = new Vector3(tex.width * pixel, tex.height * pixel, Mathf.Max(pixel * 3, 0.12f));
        }

        go.AddComponent<AudioSource>().playOnAwake = false;

        var scanNode = new GameObject("ScanNode") { layer = 22 };
        scanNode.transform.SetParent(go.transform, false);
        var scanCol = scanNode.AddComponent<BoxCollider>();
        scanCol.isTrigger = true;
        scanCol.size = Vector3.one * 0.5f;
        var props = scanNode.AddComponent<ScanNodeProperties>();
        // Same scrap formula as in Init. The two must agree, or the scan value and the
        // registration will disagree.
        bool isScrap = (!d.Tool || d.Scrap) && !d.Shop;
        props.headerText = d.Name;
        props.subText = isScrap ? "Value: " : "";
        props.maxRange = 13;
        props.minRange = 1;
        props.requiresLineOfSight = true;
        props.nodeType = isScrap ? 2 : 0;
        // Tools and store items have their scan node switched off, so they never show a value.
        if (!isScrap) scanNode.SetActive(false);

        GrabbableObject c;
        if (d.Shop)
        {
            // The default arm covers the shield. A new shop kind that isn't listed here would also
            // get a ShieldItem.
            McShopItem mi = d.Kind switch
            {
                Kind.Pearl => go.AddComponent<EnderPearlItem>(),
                Kind.Totem => go.AddComponent<TotemItem>(),
                Kind.Tnt => go.AddComponent<TntItem>(),
                Kind.Bow => go.AddComponent<BowItem>(),
                _ => go.AddComponent<ShieldItem>(),
            };
            mi.Def = d;
            if (d.Kind == Kind.Bow) mi.insertedBattery = new Battery(false, 1f); // strung from the crate, no ship needed
            c = mi;
        }
        else if (d.Kind == Kind.Skull)
            c = go.AddComponent<SkullItem>();
        else if (d.Tool)
        {
            var tool = go.AddComponent<McTool>();
            tool.Def = d;
            // Sword hit force is the tier minus 1, clamped to 1–3: wooden and stone give 1, iron
            // gives 2, diamond gives 3. Pickaxes always use 1.
            tool.shovelHitForce = d.Kind == Kind.Sword ? Mathf.Clamp(d.Tier - 1, 1, 3) : 1;
            tool.shovelAudio = go.GetComponent<AudioSource>();
            c = tool;
        }
        else c = go.AddComponent<McScrap>();

        c.itemProperties = d.Item;
        c.grabbable = true;
        c.grabbableToEnemies = true;
        c.mainObjectRenderer = mr;
        return go;
    }

    /// <summary>
    /// Edge length of the TNT cube, used for both its mesh and its collider.
    /// </summary>
    public const float TntItemSize = 0.35f;

    private static Mesh ShieldMesh()
    {
        var b = new CreeperMesh(0.026f, 64);
        b.Box(new Vector3(-6, -11, 0), new Vector3(12, 22, 1), 0, 0);
        b.Box(new Vector3(-1, -3, -6), new Vector3(2, 6, 6), 26, 0); // handle
        return b.Mesh("MineCompanyShield");
    }

    /// <summary>
    /// Crops the face square from a skin that is 64 texels wide or a multiple of that. GetPixels
    /// counts from the bottom-left, hence height - 16*s. For a 64×32 skin, s = 1 and the 8×8 block
    /// is read from x 8 and y 16.
    /// </summary>
    private static Texture2D Face(Texture2D skin)
    {
        int s = skin.width / 64;
        var tex = new Texture2D(8 * s, 8 * s, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(skin.GetPixels(8 * s, skin.height - 16 * s, 8 * s, 8 * s));
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// A cube with three submeshes: the four sides as 0, the top as 1 and the bottom as 2. This
    /// order must match the side, top and bottom materials set in FillFromVanilla.
    /// </summary>
    private static Mesh TntMesh(float size)
    {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
        var tris = new[] { new List<int>(), new List<int>(), new List<int>() };
        float h = size / 2;
        void Face(Vector3 normal, Vector3 up, int sub)
        {
            var right = Vector3.Cross(up, normal);
            int start = v.Count;
            foreach (var (s, t) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
            {
                // Each corner lies at h·(normal ± right ± up), so every face sits h from the
                // centre and the cube's edge equals size.
                v.Add((normal + right * s + up * t) * h);
                n.Add(normal);
                // Integer division maps -1 to 0 and 1 to 1, so every face stretches over its whole
                // texture.
                uv.Add(new Vector2((s + 1) / 2, (t + 1) / 2));
            }
            tris[sub].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }
        foreach (var normal in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            Face(normal, Vector3.up, 0);
        Face(Vector3.up, Vector3.forward, 1);
        Face(Vector3.down, Vector3.forward, 2);

        var mesh = new Mesh { name = "MineCompanyTnt", subMeshCount = 3 };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetUVs(0, uv);
        for (int i = 0; i < 3; i++) mesh.SetTriangles(tris[i], i);
        // Tangents for the HDRP normal-map shader, if a material has one
        var tangents = new Vector4[v.Count];
        for (int i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1, 0, 0, 1);
        mesh.tangents = tangents;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Static and set only once both donors are found, so a failed attempt tries again on the next
    /// Awake. A success is never repeated.
    /// </summary>
    private static bool filled;

    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "Awake")]
    private static void FillFromVanilla(StartOfRound __instance)
    {
        if (filled) return;
        var list = __instance.allItemsList?.itemsList;
        if (list == null) return;
        var shovel = list.FirstOrDefault(i => i != null && i.itemName == "Shovel");
        // Falls back to the first one-handed scrap item when no "Toy cube" is listed.
        var small = list.FirstOrDefault(i => i != null && i.itemName == "Toy cube") ?? list.FirstOrDefault(i => i != null && i.isScrap && !i.twoHanded);
        if (shovel == null || small == null) { Plugin.Log.LogError("Vanilla Shovel / small scrap not found"); return; }
        filled = true;

        var hitSrc = shovel.spawnPrefab.GetComponent<Shovel>();
        var audioGroup = shovel.spawnPrefab.GetComponentInChildren<AudioSource>()?.outputAudioMixerGroup;
        var likeMat = shovel.spawnPrefab.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;

        foreach (var d in All)
        {
            var like = d.Shovelish ? shovel : small;
            // Reflection copies every public instance field not in Keep. Pickaxes and swords take
            // the shovel's values, and all other items take the small item's.
            foreach (var f in typeof(Item).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!Keep.Contains(f.Name)) f.SetValue(d.Item, f.GetValue(like));

            // Includes inactive children. Every source gets the shovel's mixer group and full 3D
            // sound that fades out linearly by 30 units.
            foreach (var a in d.Prefab.GetComponentsInChildren<AudioSource>(true))
            {
                a.outputAudioMixerGroup = audioGroup;
                a.spatialBlend = 1;
                a.rolloffMode = AudioRolloffMode.Linear;
                a.maxDistance = 30;
            }

            // Only McTool prefabs borrow the shovel's swing and hit clips.
            if (d.Prefab.TryGetComponent<McTool>(out var td))
            {
                td.reelUp = hitSrc.reelUp;
                td.swing = hitSrc.swing;
                td.hitSFX = hitSrc.hitSFX;
            }

            var mr = d.Prefab.GetComponentInChildren<MeshRenderer>();
            // Three materials, in the same order as TntMesh's submeshes.
            if (d.Kind == Kind.Tnt)
                mr.sharedMaterials = new[] { "block/tnt_side", "block/tnt_top", "block/tnt_bottom" }
                    .Select(t => ItemMaterial(likeMat, McAssets.Texture(t, false))).ToArray();
            else
                mr.sharedMaterial = ItemMaterial(likeMat, McAssets.Texture(d.Tex, false));
            if (d.Id == "nether_star") McAssets.Glow(mr.sharedMaterial, McAssets.Texture(d.Tex, false), Color.white, 0.8f);
        }
        Plugin.Log.LogInfo($"Items filled from {shovel.itemName} / {small.itemName}; material {likeMat?.name} shader {likeMat?.shader?.name}");
    }

    /// <summary>
    /// Clones the donor material, or makes a new HDRP/Lit one when there is no donor. It clears the
    /// normal, mask, detail and emissive maps so the donor's textures don't blend in, then sets the
    /// item texture, a white tint, smoothness 0.1 and zero metallic.
    /// </summary>
    private static Material ItemMaterial(Material like, Texture2D tex)
    {
        var m = like != null ? new Material(like) : new Material(Shader.Find("HDRP/Lit"));
        m.name = "MineCompany_" + tex.name;
        foreach (var kw in new[] { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP" })
            m.DisableKeyword(kw);
        foreach (var p in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap" })
            if (m.HasProperty(p)) m.SetTexture(p, null);
        m.SetTexture("_BaseColorMap", tex);
        m.SetTexture("_MainTex", tex);
        m.SetColor("_BaseColor", Color.white);
        m.SetTextureScale("_BaseColorMap", Vector2.one);
        m.SetTextureOffset("_BaseColorMap", Vector2.zero);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0);
        return m;
    }

    /// <summary>
    /// Runs on clients only. Held objects and objects that already have a parent are skipped. A
    /// loose object inside the ship bounds is reparented to the elevator, keeping its world
    /// position, since parenting is not synced.
    /// </summary>
    internal static void IntoShipOnClient(GrabbableObject g)
    {
        var s = StartOfRound.Instance;
        if (g.IsServer || s == null || g.transform.parent != null || g.isHeld) return;
        if (s.shipBounds.bounds.Contains(g.transform.position))
            g.transform.SetParent(s.elevatorTransform, true);
    }

    /// <summary>
    /// Returns null for blocks that drop nothing, and SpawnOreDrop then spawns nothing.
    /// </summary>
    public static Def OreDrop(Block ore) => ore switch
    {
        Block.CoalOre => Get("coal"),
        Block.IronOre => Get("raw_iron"),
        Block.GoldOre => Get("raw_gold"),
        Block.DiamondOre => Get("diamond"),
        Block.NetherQuartzOre => Get("quartz"),
        Block.NetherGoldOre => Get("gold_nugget"),
        Block.Glowstone => Get("glowstone_dust"),
        _ => null,
    };

    public static void SpawnOreDrop(Block ore, Vector3 at, bool inside)
    {
        var d = OreDrop(ore);
        if (d != null) Spawn(d, at, -1, inside);
    }

    public static void SpawnChestLoot(Vector3 at, bool inside)
    {
        var picked = new List<string>();
        // The upper bound of the integer Range is exclusive, so a chest drops 2 to 4 items, and
        // duplicates are allowed.
        int n = UnityEngine.Random.Range(2, 5);
        int total = ChestLoot.Sum(l => l.Weight);
        for (int i = 0; i < n; i++)
        {
            // Weighted pick over a total of 100. For example, w = 60 gives 60-30 = 30, then 30-28
            // = 2, then 2-18 < 0, so the pick is raw_iron.
            int w = UnityEngine.Random.Range(0, total);
            foreach (var (id, weight) in ChestLoot)
                if ((w -= weight) < 0)
                {
                    Spawn(Get(id), at + UnityEngine.Random.insideUnitSphere * 0.3f, -1, inside);
                    picked.Add(id);
                    break;
                }
        }
        Plugin.Log.LogInfo("Chest loot: " + string.Join(", ", picked));
    }

    private static readonly (string Id, int Weight)[] ChestLoot =
        { ("stick", 30), ("coal", 28), ("raw_iron", 18), ("raw_gold", 7), ("iron_ingot", 8), ("gold_ingot", 5), ("diamond", 4) };

    /// <summary>
    /// Only the server spawns items, and clients get null. A value of -1 means a value is rolled.
    /// </summary>
    public static GrabbableObject Spawn(Def d, Vector3 pos, int value = -1, bool inside = false)
    {
        if (!NetworkManager.Singleton.IsServer) return null;
        var rm = RoundManager.Instance;
        var s = StartOfRound.Instance;
        // An item placed inside the ship's inner room is parented to the elevator and flagged as
        // ship loot that lasts through rounds. Anywhere else it goes under the round's scrap
        // container, when one exists.
        bool inShip = s != null && s.shipInnerRoomBounds.bounds.Contains(pos);
        var parent = inShip ? s.elevatorTransform
            : rm != null && rm.spawnedScrapContainer != null ? rm.spawnedScrapContainer : null;
        var go = UnityEngine.Object.Instantiate(d.Prefab, pos, Quaternion.identity, parent);
        var scrap = go.GetComponent<GrabbableObject>();
        scrap.isInFactory = inside;
        if (inShip)
        {
            scrap.isInShipRoom = true;
            scrap.isInElevator = true;
            scrap.scrapPersistedThroughRounds = true;
        }
        go.GetComponent<NetworkObject>().Spawn();

        if (!d.Tool || d.Scrap) // scrap copies sell for their rolled value; shop tools keep the flat store price
        {
            // Without a RoundManager the multiplier falls back to 0.4, and no value sync is sent.
            // Coal rolling 30 gives (int)(30 × 0.4) = 12. The result is never below 1.
            float mult = rm != null ? rm.scrapValueMultiplier : 0.4f;
            if (value < 0) value = Mathf.Max(1, (int)(UnityEngine.Random.Range(d.Min, d.Max) * mult));
            rm?.SyncScrapValuesClientRpc(new[] { (NetworkObjectReference)go.GetComponent<NetworkObject>() }, new[] { value });
        }
        return scrap;
    }
}
