/*
 * Registers the Nether as a moon with LethalLevelLoader and fills in its settings at runtime. Init
 * loads the asset bundle and registers a bare level. Once vanilla content is collected, Fill
 * copies a stock moon's settings onto that level and overrides the Nether-specific ones. Harmony
 * patches then give its planet preview a textured sphere body on ChangePlanet. They also rebuild
 * its enemy tables on each load, mixing the Nether's own spawns from AddSpawn with enemies taken
 * from every other moon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using Patches = LethalLevelLoader.Patches;   // HarmonyLib has a Patches too

namespace MineCompany.Nether;

[HarmonyPatch]
internal static class NetherLevel
{
    public const string SceneName = "MineCompanyNether";
    public const string Planet = "66 Nether";

    internal static SelectableLevel Level;
    internal static ExtendedLevel Extended;
    private static GameObject planet;
    private static GameObject like;
    /// <summary>
    /// False when there is no round or current level.
    /// </summary>
    internal static bool IsNether =>
        StartOfRound.Instance?.currentLevel != null
        && StartOfRound.Instance.currentLevel.sceneName == SceneName;

    internal static void Init()
    {
        // The bundle must sit in the plugin DLL's folder. A failed load throws before anything is
        // registered.
        AssetBundle bundle = AssetBundle.LoadFromFile(
            Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "minecompany_assets"));
        if (bundle == null)
            throw new FileNotFoundException("minecompany_assets is missing next to MineCompany.dll");
        planet = bundle.LoadAsset<GameObject>("NetherPlanet");

        Level = ScriptableObject.CreateInstance<SelectableLevel>();
        Level.planetPrefab = planet;
        Level.name = "NetherLevel";
        Level.sceneName = SceneName;
        Level.PlanetName = Planet;

        Extended = ScriptableObject.CreateInstance<ExtendedLevel>();
        Extended.name = "NetherExtendedLevel";
        Extended.SelectableLevel = Level;
        Extended.RoutePrice = Plugin.NetherPrice;
        Extended.OverrideDynamicRiskLevelAssignment = true;
        PatchedContent.RegisterExtendedMod(ExtendedMod.Create("MineCompany", "fenleto",
            new ExtendedContent[] { Extended, FortressFlow.Create() }));
        // Fill waits for this event because it reads the vanilla levels on StartOfRound.
        Patches.OnAfterVanillaContentCollected.AddListener(Fill);
        Plugin.Log.LogInfo($"Registered the Nether moon ({Planet}, {Plugin.NetherPrice} credits)");
    }

    private static void Fill()
    {
        StartOfRound start = Patches.StartOfRound;
        SelectableLevel stock = start.levels
            .FirstOrDefault(l => l.sceneName == "Level1Experimentation") ?? start.levels[0];
        // Every public instance field is copied. Generic lists are copied into new lists, so
        // adding to Level's lists, as the skull does below, leaves the stock moon untouched.
        // Arrays and other references stay shared.
        foreach (FieldInfo f in typeof(SelectableLevel).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            object v = f.GetValue(stock);
            if (v is System.Collections.IList list && f.FieldType.IsGenericType)
                v = Activator.CreateInstance(f.FieldType, list);
            f.SetValue(Level, v);
        }

        // The copy overwrote these identity fields, so they are set again here.
        Level.name = "NetherLevel";
        Level.sceneName = SceneName;
        Level.PlanetName = Planet;
        Level.planetPrefab = planet;
        like = stock.planetPrefab;
        Level.riskLevel = "B";
        Level.LevelDescription =
            "POPULATION: Undead piglins, ghasts and worse.\n" +
            "CONDITIONS: Seas of lava under a sky of smoke. No daylight ever reaches it.\n" +
            "FAUNA: Hostile, and on fire.";
        Level.planetHasTime = true;
        Level.spawnEnemiesAndScrap = true;
        Level.minScrap = 14;
        Level.maxScrap = 20;
        Level.factorySizeMultiplier = 1.2f;
        Level.randomWeathers = Array.Empty<RandomWeatherWithVariables>();
        Level.overrideWeather = false;
        Level.currentWeather = LevelWeatherType.None;

        Items.Def skull = Items.Content.Get("wither_skeleton_skull");
        // The skull is added only when its item loaded and its configured rarity is positive.
        if (skull?.Item != null && Plugin.WitherSkullScrapRarity > 0)
            Level.spawnableScrap.Add(new SpawnableItemWithRarity(skull.Item, Plugin.WitherSkullScrapRarity));
        Level.spawnableMapObjects = stock.spawnableMapObjects;
        Level.spawnableOutsideObjects = Array.Empty<SpawnableOutsideObjectWithRarity>();
        Level.levelIncludesSnowFootprints = false;
        // These start empty, and Weigh fills them on each Nether load.
        Level.Enemies = new List<SpawnableEnemyWithRarity>();
        Level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
        Level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();

        Plugin.Log.LogInfo($"Nether: filled from {stock.PlanetName}");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(LethalBundleManager), "WriteKnownSceneBundles")]
    private static void Uncache()
    {
        // Dropping the Nether bundle's name before the list is written keeps it out of the saved
        // known scene bundles.
        LethalLevelLoader.AssetBundles.AssetBundleLoader.knownSceneBundles.Remove("minecompany_nether.lethalbundle");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "ChangePlanet")]
    private static void Dress(StartOfRound __instance)
    {
        // The planet prefab is a shared asset, so Body keeps its MeshFilter once added, and later
        // calls stop here.
        if (__instance.currentLevel != Level || like == null) return;
        Transform body = planet.transform.Find("Body");
        if (body.GetComponent<MeshFilter>() != null) return;

        // The stock planet's widest mesh, measured by world x size, sets the body's size and
        // center. size is that width in the stock prefab's local units. For example, a 2-wide mesh
        // with a world x scale of 0.5 under a prefab at scale 1 gives 1.
        MeshFilter model = like.GetComponentsInChildren<MeshFilter>(true)
            .Where(f => f.sharedMesh != null)
            .OrderByDescending(f => f.sharedMesh.bounds.size.x * f.transform.lossyScale.x)
            .FirstOrDefault();
        float size = model != null
            ? model.sharedMesh.bounds.size.x * model.transform.lossyScale.x / like.transform.lossyScale.x
            : 1f;
        if (model != null)
            body.localPosition = like.transform.InverseTransformPoint(
                model.transform.TransformPoint(model.sharedMesh.bounds.center));
        body.localScale = Vector3.one * size;

        // Unity's sphere primitive mesh is one unit across, so a scale of size makes the body size
        // wide. The temporary primitive is destroyed once its mesh is taken.
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        body.gameObject.AddComponent<MeshFilter>().sharedMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(sphere);

        // Copying the material keeps the shared netherrack material unchanged. The texture repeats
        // 12 by 6 times around the sphere.
        var mat = new Material(NetherWorld.Mat("netherrack", false)) { name = "MC_nether_planet" };
        mat.SetTexture("_BaseColorMap", McAssets.Tiled("netherrack"));
        mat.SetTextureScale("_BaseColorMap", new Vector2(12f, 6f));
        body.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        body.gameObject.layer = model != null ? model.gameObject.layer : 0;
        Plugin.Log.LogInfo($"Nether: planet body {size:F2} across (like {like.name}'s {model?.name})");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
    private static void Weigh(SelectableLevel newLevel)
    {
        // Each Nether load rebuilds the lists from the other moons' current tables.
        if (newLevel != Level) return;
        List<SelectableLevel> elsewhere = StartOfRound.Instance.levels
            .Where(l => l != null && l != Level).ToList();
        Level.Enemies = Mix(elsewhere.SelectMany(l => l.Enemies), ownInside);
        Level.OutsideEnemies = Mix(elsewhere.SelectMany(l => l.OutsideEnemies), ownOutside);
        // With no own daytime enemies, Mix keeps the other moons' daytime enemies at their full
        // rarities.
        Level.DaytimeEnemies = Mix(elsewhere.SelectMany(l => l.DaytimeEnemies), new());

        string Show(List<SpawnableEnemyWithRarity> list) =>
            string.Join(", ", list.OrderByDescending(e => e.rarity)
                .Select(e => $"{e.enemyType.enemyName} {e.rarity}"));
        Plugin.Log.LogInfo($"Nether spawns: inside {Show(Level.Enemies)}; " +
            $"outside {Show(Level.OutsideEnemies)}; daytime {Level.DaytimeEnemies.Count} kinds");
    }

    private static List<SpawnableEnemyWithRarity> Mix(
        IEnumerable<SpawnableEnemyWithRarity> elsewhere, Dictionary<EnemyType, int> own)
    {
        var other = new Dictionary<EnemyType, int>();
        // Other moons' enemies are merged by type at their highest rarity, skipping nulls, zero
        // rarities and types the Nether already has.
        foreach (var e in elsewhere)
            if (e?.enemyType != null && e.rarity > 0 && !own.ContainsKey(e.enemyType))
                other[e.enemyType] = Mathf.Max(e.rarity, other.TryGetValue(e.enemyType, out int r) ? r : 0);

        var list = own.Where(kv => kv.Value > 0)
            .Select(kv => new SpawnableEnemyWithRarity(kv.Key, kv.Value)).ToList();
        int mine = own.Values.Sum(), theirs = other.Values.Sum();
        // OtherEnemyShare is the fraction of the mix left to other moons' enemies,
        // whatever either side sums to; 0 switches them off.
        float share = Plugin.OtherEnemyShare;
        // f scales other moons' rarities so that they make up share of the total. With own
        // rarities summing to 100, share 0.25 and others summing to 600, f is 100 * 0.25 / 0.75 /
        // 600, about 0.056. The others then sum to about 33, a quarter of 133. With no own enemies
        // f is 1.
        float f = mine == 0 ? 1f : share >= 1f ? 1f
                : theirs == 0 ? 0f : mine * share / (1f - share) / theirs;
        if (share <= 0f && mine > 0) f = 0f;
        if (f > 0f)
            foreach (var kv in other)
                list.Add(new SpawnableEnemyWithRarity(kv.Key, Mathf.Max(1, Mathf.RoundToInt(kv.Value * f))));
        return list;
    }

    private static readonly Dictionary<EnemyType, int> ownInside = new();
    private static readonly Dictionary<EnemyType, int> ownOutside = new();

    /// <summary>
    /// Non-positive rarities are ignored. A later call for the same type replaces its rarity, and
    /// one call can add to both tables.
    /// </summary>
    internal static void AddSpawn(EnemyType type, int rarity, bool inside, bool outside)
    {
        if (rarity <= 0) return;
        if (inside) ownInside[type] = rarity;
        if (outside) ownOutside[type] = rarity;
    }
}
