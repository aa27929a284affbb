// Plays the mod loader and the game for the tests, once per test run, as example/ does: a BepInEx
// root in a fresh folder (with a settings file the user has edited), the plug-in's Awake, the boot,
// the host and the ship in orbit.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using MineCompany;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MineCompany.Tests;

public static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "minecompany-tests-" + Guid.NewGuid().ToString("N"));
    public static string ConfigFile => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
    public static readonly StringWriter Log = new();
    static bool booted;

    /// <summary>Boots once: the settings file already holds RoutePrice = 300 and ShieldPrice = 77.</summary>
    public static StartOfRound Boot()
    {
        if (!booted)
        {
            booted = true;
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(ConfigFile, "[Nether]\nRoutePrice = 300\n\n[Shop]\nShieldPrice = 77\n");
            Paths.SetRoot(Root);
            ES3.SaveFolder = Root;
            Console.SetOut(TextWriter.Synchronized(new Tee(Console.Out, Log)));
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Location = typeof(Plugin).Assembly.Location };
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            EngineLoop.Frame();
            GameNetworkManager.Instance.StartHost();
            EngineLoop.Frame();
        }
        return StartOfRound.Instance;
    }

    /// <summary>Lands on the named moon (from orbit, leaving first when landed elsewhere).</summary>
    public static StartOfRound Land(string moon)
    {
        var s = Boot();
        if (s.shipHasLanded && s.currentLevel.PlanetName.Contains(moon)) return s;
        if (s.shipHasLanded) s.ShipLeave();
        Assert.True(s.RouteTo(moon));
        s.StartGame();
        EngineLoop.Frame();
        return s;
    }

    sealed class Tee(TextWriter a, TextWriter b) : TextWriter
    {
        public override System.Text.Encoding Encoding => a.Encoding;
        public override void Write(char value) { a.Write(value); b.Write(value); }
        public override void Write(string value) { a.Write(value); b.Write(value); }
        public override void WriteLine(string value) { a.WriteLine(value); b.WriteLine(value); }
    }
}
