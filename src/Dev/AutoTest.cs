using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Task = System.Threading.Tasks.Task;
namespace MineCompany.Dev;

/// Drives an automated test run: hosts or joins a LAN game, lands on a level and runs the registered checks.
[HarmonyPatch]
internal static class AutoTest
{
    internal const string LabSave = "MineCompanyLabSave";
    internal static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "autotest");

    [HarmonyPostfix, HarmonyPatch(typeof(PreInitSceneScript), "Start")]
    private static void PreInit(PreInitSceneScript __instance)
    {
        if (!Plugin.AutoTest) return;
        // Picks the launch option with false instead of waiting for input, so the run goes
        // straight on to the menu.
        __instance.ChooseLaunchOption(false);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), "Start")]
    private static void Menu(MenuManager __instance)
    {
        // The menu's Start also runs in the init scene, so the run only starts from the real menu.
        if (!Plugin.AutoTest || __instance.isInitScene) return;
        __instance.StartCoroutine(IsClient ? Join(__instance) : Host());
    }

    internal static bool IsClient => Environment.GetCommandLineArgs().Contains("-mc-client");

    private static IEnumerator Join(MenuManager menu)
    {
        yield return new WaitForSeconds(1f);
        Plugin.Log.LogInfo("[autotest] joining LAN host as client");
        menu.StartAClient();
    }

    private static IEnumerator Host()
    {
        yield return new WaitForSeconds(0.5f);
        // The "continue" pass (autotest line 2 = "shipsave2") reuses the save so it starts with the
        // state the earlier pass reached. A fresh pass still starts clean.
        var cfg = File.Exists(Plugin.AutoTestFile) ? File.ReadAllLines(Plugin.AutoTestFile) : new string[0];
        // The second line is also the list of checks, so any substring match of "shipsave2" there
        // keeps the save; otherwise it is deleted for a clean start.
        if (!(cfg.Length > 1 && cfg[1].Contains("shipsave2")) && ES3.FileExists(LabSave)) ES3.DeleteFile(LabSave);
        GameNetworkManager.Instance.currentSaveFileName = LabSave;
        Plugin.Log.LogInfo("[autotest] hosting LAN");
        GameNetworkManager.Instance.StartHost();
    }

    /// Reads the autotest file: the first line is a level id, part of a planet name, or "orbit"; an
    /// optional second line is a comma-separated list of the checks to run (none means all). Lands,
    /// dumps the terrain and takes screenshots, then runs the registered hooks and quits.
    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void Round(StartOfRound __instance)
    {
        if (!Plugin.AutoTest) return;
        __instance.StartCoroutine(IsClient ? MpTest.Client(__instance) : Run(__instance));
    }

    private static IEnumerator Run(StartOfRound s)
    {
        Directory.CreateDirectory(OutDir);
        var cfg = File.ReadAllLines(Plugin.AutoTestFile);
        // An empty autotest file falls back to level id 0.
        string first = cfg.Length > 0 ? cfg[0].Trim() : "0";
        // A blank or missing second line gives null, which makes Want accept every check.
        var only = cfg.Length > 1 && cfg[1].Trim().Length > 0
            ? new HashSet<string>(cfg[1].Split(',').Select(x => x.Trim())) : null;
        bool Want(string name) => only == null || only.Contains(name);
        yield return new WaitForSeconds(3);
        if (Want("mp")) // wait up to two minutes for a second player to join
        {
            float t = 0;
            // Polls once a second, so t counts seconds and stops at 120 even if nobody joined.
            for (; Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds.Count < 2 && t < 120; t += 1)
                yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo($"[mp] host sees {Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds.Count} players after {t}s");
            yield return new WaitForSeconds(5); // the client runs its own test meanwhile
        }
        if (first != "orbit")
        {
            // A number is used as the id as given; otherwise the first level whose name contains
            // the text, in any case, wins; no match falls back to 0.
            int level = int.TryParse(first, out int id) ? id
                : s.levels.FirstOrDefault(x => x.PlanetName.ToLowerInvariant().Contains(first.ToLowerInvariant()))?.levelID ?? 0;
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Only route the ship when it is not already on that level.
            if (s.currentLevel.levelID != level) s.ChangeLevelServerRpc(level, term.groupCredits);
            yield return new WaitForSeconds(1f);
            while (s.travellingToNewLevel) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo($"[autotest] pulling the lever for level {level}");
            s.StartGame();
            float landed = 0;
            // Gives up after 90 s and carries on unlanded; the next log line records whether it
            // landed.
            while (!s.shipHasLanded && landed < 90) { landed += 0.5f; yield return new WaitForSeconds(0.5f); }
            Plugin.Log.LogInfo($"[autotest] landed={s.shipHasLanded} on {s.currentLevel.PlanetName} ({s.currentLevel.sceneName})");
            if (Want("terrain"))
            {
                TerrainProbe.Dump(Path.Combine(OutDir, "terrain-" + s.currentLevel.sceneName + ".txt"));
                var player = GameNetworkManager.Instance.localPlayerController;
                yield return new WaitForSeconds(1f);
                Shot("1-ship");
                player.TeleportPlayer(s.outsideShipSpawnPosition.position + new Vector3(-10, 6, -10), true, 120f);
                yield return new WaitForSeconds(2f);
                Shot("3-view");
            }
        }
        else Plugin.Log.LogInfo("[autotest] staying in orbit");
        // Hooks run in registration order, each finishing before the next starts.
        foreach (var (name, run) in Hooks)
        {
            if (!Want(name)) continue;
            Plugin.Log.LogInfo($"[autotest] test {name}");
            yield return run(s);
        }
        yield return new WaitForSeconds(1f); Plugin.Log.LogInfo("[autotest] done"); Application.Quit();
    }

    /// Teleports the player to a clear spot about `dist` m from the target, with a clear line of
    /// sight to it, and faces the target.
    internal static IEnumerator Stand(PlayerControllerB p, Vector3 target, float dist, Vector3? prefer = null)
    {
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var dir = prefer ?? Vector3.forward; dir.y = 0; dir.Normalize();
        Vector3 feet = default; bool found = false;
        // Try directions alternating either side of the preferred one, as far as half a turn each way.
        for (int i = 0; i < 16 && !found; i++)
        {
            // Angle sequence is 0, -22.5, +22.5, -45, +45 … up to -180 at i = 15, so the 16 tries
            // cover the whole circle.
            var d = Quaternion.Euler(0, (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 22.5f, 0) * dir;
            // Ground must lie between 1.5 m above and 4.5 m below the target's height at that
            // offset.
            if (!Physics.Raycast(target + d * dist + Vector3.up * 1.5f, Vector3.down, out var g, 6f, mask, QueryTriggerInteraction.Ignore)) continue;
            feet = g.point;
            if (!NavMesh.SamplePosition(feet, out var _, 0.6f, NavMesh.AllAreas)) continue;
            // Starts 0.9 m out from the target so the target's own collider does not count as a
            // blocker.
            if (Physics.Linecast(target + (feet - target).normalized * 0.9f, feet + Vector3.up * 1.5f, mask, QueryTriggerInteraction.Ignore)) continue;
            // The capsule starts 0.6 m up so the floor under the feet is not counted as an
            // obstruction.
            if (Physics.CheckCapsule(feet + Vector3.up * 0.6f, feet + Vector3.up * 2.1f, 0.35f, mask, QueryTriggerInteraction.Ignore)) continue;   // body width
            // From eye height; a hit within 1 m of the target counts as reaching it.
            found = !Physics.Linecast(feet + Vector3.up * 2.1f, target, out var hit, mask, QueryTriggerInteraction.Ignore)
                || (hit.point - target).magnitude < 1f;
        }
        // With no spot found the player is left where they were.
        if (!found) { Plugin.Log.LogWarning($"[autotest] no clear spot {dist} m from {target}"); yield break; }
        var to = target - feet; to.y = 0;
        p.TeleportPlayer(feet, true, Quaternion.LookRotation(to).eulerAngles.y);
        yield return new WaitForSeconds(0.5f);
        var cam = p.gameplayCamera.transform;            // the vertical look is the camera's, not the body's
        var lk = target - cam.position;
        // Positive pitch looks down, so a target 1 m below eye level at 1 m across gives 45.
        float up = Mathf.Atan2(-lk.y, new Vector2(lk.x, lk.z).magnitude) * Mathf.Rad2Deg;
        // Stored as well as applied, so the controller's own pitch matches the camera.
        p.cameraUp = up;
        cam.localEulerAngles = new Vector3(up, 0, 0);
        yield return new WaitForSeconds(1f);
        if (p.isPlayerDead) Plugin.Log.LogWarning($"[autotest] player died ({p.causeOfDeath}) after standing at {feet}");
    }

    internal static void Shot(string name)
    {
        string file = Path.Combine(OutDir, name + ".png");
        // Unity writes the file at the end of the frame, not during this call.
        ScreenCapture.CaptureScreenshot(file);
        Plugin.Log.LogInfo("[autotest] screenshot " + file);
    }

    // Feature-specific checks hang off this instead of nesting inside StartOfRound.Start, so several
    // can be written without fighting over one coroutine. Each takes the round, returns a coroutine.
    internal static readonly List<(string Name, Func<StartOfRound, IEnumerator> Run)> Hooks = new();
}
