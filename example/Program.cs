// The start: plays the mod loader (BepInEx) and the game around the plug-in, as the game would.
//   dotnet run --project example -- [moon] [seconds]
// The BepInEx root is ./BepInEx. With minecompany-autotest.txt there, the plug-in's self-test takes
// over and the run lasts until it quits.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MineCompany;
using UnityEngine;

string moon = args.Length > 0 ? args[0] : null;
float seconds = args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
    System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 10f;

// The loader's part: the root, the plug-in's info, its GameObject (Awake runs).
string root = Path.Combine(Environment.CurrentDirectory, "BepInEx");
Directory.CreateDirectory(root);
Paths.SetRoot(root);
ES3.SaveFolder = root;
Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Location = typeof(Plugin).Assembly.Location };
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

// The game's part: boot to the menu.
new GameObject("PreInitScene").AddComponent<PreInitSceneScript>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
new GameObject("MenuManager").AddComponent<MenuManager>();
EngineLoop.Frame();

if (File.Exists(Path.Combine(root, "minecompany-autotest.txt")))
{
    // Self-test mode: the plug-in hosts, lands and checks by itself, then quits.
    for (float t = 0; !Application.quitRequested && t < 1800; t += 1f / 30) EngineLoop.Frame(1f / 30);
    return Application.quitRequested ? 0 : 1;
}

GameNetworkManager.Instance.StartHost();
EngineLoop.Frame();
var round = StartOfRound.Instance;
var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
Console.WriteLine("Shop: " + string.Join(", ", terminal.buyableItemsList.Select(i => $"{i.itemName} {i.creditsWorth}")));
Console.WriteLine("Moons: " + string.Join(", ", round.levels.Select(l => l.PlanetName +
    (LethalLevelLoader.PatchedContent.ExtendedLevels.FirstOrDefault(e => e.SelectableLevel == l) is { } x ? $" ({x.RoutePrice} credits)" : ""))));
if (moon != null)
{
    if (!round.RouteTo(moon)) { Console.WriteLine($"No moon named {moon}"); return 1; }
    round.StartGame();
    var level = round.currentLevel;
    Console.WriteLine($"Landed: {round.shipHasLanded} on {level.PlanetName}; inside: " + string.Join(", ", level.Enemies.Select(e => $"{e.enemyType.enemyName} {e.rarity}"))
        + "; outside: " + string.Join(", ", level.OutsideEnemies.Select(e => $"{e.enemyType.enemyName} {e.rarity}")));
}
EngineLoop.Run(seconds, 1f / 30);
GameNetworkManager.Instance.SaveGame();
GameNetworkManager.Instance.Disconnect();
Console.WriteLine("Saved and quit");
return 0;
