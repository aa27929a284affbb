// Stand-in for LethalLib's Enemies module (LethalLib.Modules).
// A small working replacement: registered enemies join the matching levels' spawn lists when the game starts.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public static class Enemies
    {
        public enum SpawnType
        {
            /// <summary>Inside the facility (SelectableLevel.Enemies).</summary>
            Default,
            /// <summary>SelectableLevel.DaytimeEnemies.</summary>
            Daytime,
            /// <summary>SelectableLevel.OutsideEnemies.</summary>
            Outside,
        }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, spawnLevels = levelFlags, spawnType = spawnType,
                terminalNode = infoNode, infoKeyword = infoKeyword,
            });
            ContentPatches.Install();
        }
    }
}
