/*
 * Checks that booting through Host leaves every sampled setting written to the config file,
 * content and patches in place, and that values written into the file before boot (RoutePrice 300,
 * ShieldPrice 77) override the defaults. Both tests share the one boot that Host.Boot performs per
 * run.
 */
using System.IO;
using System.Linq;
using LethalLevelLoader;
using MineCompany.Nether;
using Xunit;

namespace MineCompany.Tests;

public class LoadTests
{
    [Fact] // job 1: every setting is bound into the file, content registered, patches in, "loaded" logged
    public void AwakeBindsRegistersPatchesAndLogs()
    {
        var s = Host.Boot();
        var cfg = File.ReadAllText(Host.ConfigFile);
        // Each key must be followed by " = ", so it has to appear as a bound setting line.
        foreach (var key in new[] { "MinecraftFolder", "TreeDensity", "CreeperRarity", "RoutePrice", "FortressInterior", "PlaceBlock", "SmeltsPerCoal", "TotemPrice", "CarryTime" })
            Assert.Contains(key + " = ", cfg);
        Assert.Contains("MineCompany 0.9.1 loaded", Host.Log.ToString());
        Assert.Contains(s.levels, l => l.PlanetName == NetherLevel.Planet);
        // Harmony counts patched methods across the whole process, not only this plug-in's.
        Assert.True(HarmonyLib.Harmony.GetAllPatchedMethods().Count() > 20);
    }

    [Fact] // job 2: a value edited in the settings file wins over the default
    public void EditedSettingTakesEffect()
    {
        Host.Boot();
        Assert.Equal(300, Plugin.NetherPrice);
        // The edited price must also reach the Nether level's LethalLevelLoader registration.
        Assert.Equal(300, PatchedContent.ExtendedLevels.Single(e => e.SelectableLevel == NetherLevel.Level).RoutePrice);
        Assert.Contains("RoutePrice = 300", File.ReadAllText(Host.ConfigFile));
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        Assert.Contains(terminal.buyableItemsList, i => i.itemName == "Shield" && i.creditsWorth == 77);
    }
}
