using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Voxel;
using UnityEngine;

namespace MineCompany.Dev
{
    /// <summary>
    /// Ship-block persistence test. Save places a few blocks from the player's spot at
    /// different facings, saves the game, and logs the block groups and whether the
    /// ship-block key is in the save file. Check logs what came back after loading,
    /// resets the ship, logs again and saves once more.
    /// </summary>
    internal static class ShipSaveTest
    {
        private static string Describe()
        {
            // Only groups 1 and 4 are reported; cells are sorted by x, then y, then z so runs log
            // in the same order and can be diffed.
            return string.Join("; ",
                new[] { 1, 4 }.Select(id =>
                    BlockGroup.All.TryGetValue(id, out BlockGroup g) && g != null
                        ? $"group {id}: {g.Count} [{string.Join(" ", g.Cells.OrderBy(kv => kv.Key.x).ThenBy(kv => kv.Key.y).ThenBy(kv => kv.Key.z).Select(kv => $"{kv.Key}={kv.Value}"))}]"
                        : $"group {id}: none"));
        }

        internal static IEnumerator Save(StartOfRound s)
        {
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            // The two-second wait lets the local player finish spawning before stock and placement
            // begin.
            yield return new WaitForSeconds(2.0f);

            // Stock matches the spots below: three cobblestone, two planks and one torch, so each
            // placement has exactly one block to use.
            Mining.AddStock(Block.Cobblestone, 3);
            Mining.AddStock(Block.Planks, 2);
            Mining.AddStock(Block.Torch, 1);

            Vector3 at = p.transform.position;
            (Block block, float angle)[] spots =
            {
                (Block.Cobblestone, 0f),
                (Block.Cobblestone, 40f),
                (Block.Planks, 80f),
                (Block.Cobblestone, 120f),
                (Block.Planks, 160f),
                (Block.Torch, 200f),
            };
            int placed = 0;
            foreach ((Block block, float angle) in spots)
            {
                Mining.Selected = block;
                // Every spot starts from the same position and turns 40 degrees more, so the six
                // placements face different ways from one point.
                p.TeleportPlayer(at, withRotation: true, angle, false, true);
                yield return new WaitForSeconds(0.3f);
                // cameraUp and the camera's local pitch are both set to 55 so the look direction
                // points down at the floor in front of the player.
                p.cameraUp = 55f;
                p.gameplayCamera.transform.localEulerAngles = new Vector3(55f, 0f, 0f);
                yield return null;
                if (Mining.Place(p)) placed++;
                yield return new WaitForSeconds(0.2f);
            }
            yield return new WaitForSeconds(1.0f);
            // The count is out of 6, one for each spot.
            Plugin.Log.LogInfo($"[shipsave] placed {placed}/6: {Describe()}");
            AutoTest.Shot("ss1-built");

            // Save directly, then check the key landed in the current save file.
            GameNetworkManager.Instance.SaveGame();
            yield return new WaitForSeconds(1.0f);
            Plugin.Log.LogInfo($"[shipsave] saved; key in file {ES3.KeyExists("MineCompany.ShipBlocks", GameNetworkManager.Instance.currentSaveFileName)}");
        }

        internal static IEnumerator Check(StartOfRound s)
        {
            yield return new WaitForSeconds(3.0f);
            Plugin.Log.LogInfo("[shipsave2] loaded: " + Describe());
            AutoTest.Shot("ss2-loaded");
            // The group log after ResetShip shows what remains once the ship is reset, and the
            // second save shows whether the key is still written.
            s.ResetShip();
            yield return new WaitForSeconds(1.0f);
            Plugin.Log.LogInfo("[shipsave2] after being fired: " + Describe());
            GameNetworkManager.Instance.SaveGame();
            yield return new WaitForSeconds(1.0f);
            Plugin.Log.LogInfo($"[shipsave2] saved again; key in file {ES3.KeyExists("MineCompany.ShipBlocks", GameNetworkManager.Instance.currentSaveFileName)}");
        }
    }
}
