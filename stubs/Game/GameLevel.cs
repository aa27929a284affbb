// Stand-in for the game's level data (SelectableLevel, weather, spawnable objects, indexed flows).
// Plain data classes with the fields the plug-in and the mod libraries read.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plain data holders for a moon's settings, weather, spawnable objects and indexed dungeon flows,
/// with field defaults and no behaviour of their own; LevelWeatherType declares only None and
/// Eclipsed, while the game's enum also has the weathers numbered between them.
/// </summary>
public enum LevelWeatherType { None = -1, Eclipsed = 5 }

public class RandomWeatherWithVariables { }

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class SpawnableOutsideObjectWithRarity { }

public class IntWithRarity
{
    public int id;
    public int rarity;
    public IntWithRarity(int id, int rarity) { this.id = id; this.rarity = rarity; }
}

/// A dungeon flow as RoundManager indexes it (SelectableLevel.dungeonFlowTypes refer to the index).
public class IndexedDungeonFlow
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
    public float MapTileSize = 1f;
    public bool restrictBounds;
    public int cullingTileDepth = -1;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public string LevelDescription = "";
    public string riskLevel = "";
    public GameObject planetPrefab;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public int minScrap = 8;
    public int maxScrap = 12;
    public int minTotalScrapValue = 100;
    public int maxTotalScrapValue = 400;
    public float factorySizeMultiplier = 1f;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
    public bool levelIncludesSnowFootprints;
    public List<SpawnableEnemyWithRarity> Enemies = new();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public int maxEnemyPowerCount = 4;
    public int maxOutsideEnemyPowerCount = 4;
    public int maxDaytimeEnemyPowerCount = 4;
    public bool lockedForDemo;
    public bool isConfirmationNode;
    public float DaySpeedMultiplier = 1f;
}
