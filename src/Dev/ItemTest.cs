/*
 * Runs a scripted item test around the local player. It spawns every material and four named tools
 * in a grid, takes screenshots, and logs the worn stone pickaxe's scrap data. It then grabs the
 * wooden pickaxe, places three cobblestone blocks, and mines one of them back. Grab and Swing are
 * the helpers that hold the tool and use it, and Look keeps the player's pitch and camera angle
 * matching.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineCompany.Dev
{
    internal static class ItemTest
    {
        internal static IEnumerator Run(StartOfRound s)
        {
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            Vector3 start = s.outsideShipSpawnPosition.position + new Vector3(0f, 0f, -6f);
            p.TeleportPlayer(start + Vector3.up, true, 180f);
            yield return new WaitForSeconds(1.5f);
            Look(p, 30f);

            Vector3 fwd = p.transform.forward;
            Vector3 right = p.transform.right;
            int i = 0;
            // Selects every Material-kind definition plus exactly four tools by id; the wooden
            // pickaxe among them is the one grabbed later.
            foreach (Def d in Content.All.Where(d => d.Kind == Kind.Material || d.Id is "wooden_pickaxe" or "diamond_pickaxe" or "iron_sword" or "worn_stone_pickaxe"))
            {
                // Lays items out six per row, centred on the player. For example, i=7 gives row 1
                // at 2.2+0.8=3.0 ahead and column 1 at (1-2.5)*0.55=-0.825 to the right, all 1.2
                // above the feet.
                Vector3 at = p.transform.position + (fwd * (2.2f + (i / 6) * 0.8f)) + (right * ((i % 6) - 2.5f) * 0.55f) + Vector3.up * 1.2f;
                Content.Spawn(d, at);
                i++;
            }
            yield return new WaitForSeconds(3f);
            AutoTest.Shot("4-items");

            // Finds the worn pickaxe among the spawned tools; pick may be null, so the log uses
            // null-conditional access throughout.
            McTool pick = Object.FindObjectsOfType<McTool>().FirstOrDefault(t => t.Def?.Id == "worn_stone_pickaxe");
            bool listed = s.levels[0].spawnableScrap.Any(r => r.spawnableItem?.itemName == "Worn stone pickaxe");
            Plugin.Log.LogInfo($"[itemtest] worn stone pickaxe: value {pick?.scrapValue} isScrap {pick?.itemProperties.isScrap} tier {pick?.Def?.Tier}; in Experimentation's scrap list {listed}");

            McTool wood = Object.FindObjectsOfType<McTool>().FirstOrDefault(t => t.Def?.Id == "wooden_pickaxe");
            // Grabbing only happens if the wooden pickaxe exists; otherwise later swings find
            // nothing held and return at once.
            if (wood != null)
                yield return Grab(p, wood);
            Look(p, 10f);
            yield return new WaitForSeconds(1.5f);
            AutoTest.Shot("5-held");
            Plugin.Log.LogInfo($"[itemtest] holding {(p.currentlyHeldObjectServer != null ? p.currentlyHeldObjectServer.itemProperties.itemName : "nothing")}");

            // Six cobblestones are stocked but only three placements are tried, so a full run
            // should leave three.
            Mining.AddStock(Block.Cobblestone, 6);
            Mining.Selected = Block.Cobblestone;
            int placed = 0;
            for (int k = 0; k < 3; k++)
            {
                // k=0,1,2 shifts the player -1, 0 and +1 block sizes sideways, keeping heading
                // 180, so each placement targets a different cell.
                p.TeleportPlayer(start + Vector3.up + right * ((k - 1) * Plugin.BlockSize), true, 180f);
                yield return new WaitForSeconds(0.4f);
                Look(p, 35f);
                // Waits one frame between setting the pitch and calling Place.
                yield return null;
                if (Mining.Place(p)) placed++;
            }
            BlockGroup moon = BlockGroup.Resolve(2);
            Plugin.Log.LogInfo($"[itemtest] placed {placed}/3 cobblestone on the moon grid ({moon?.Count} blocks); left {Mining.Count(Block.Cobblestone)}");

            p.TeleportPlayer(start + Vector3.up - fwd * 3f, true, 180f);
            yield return new WaitForSeconds(0.5f);
            Look(p, 25f);
            yield return new WaitForSeconds(1.5f);
            AutoTest.Shot("7-placed");

            // Mining is skipped when the group is missing or empty; otherwise the first cell in
            // its enumeration is the target.
            if (moon != null && moon.Count > 0)
            {
                Vector3Int cell = moon.Cells.First().Key;
                yield return AutoTest.Stand(p, moon.Center(cell), 2.2f);
                // Five swings with whatever tool is held, then the cell's block and the
                // cobblestone count are logged.
                yield return Swing(p, 5);
                Plugin.Log.LogInfo($"[itemtest] mined placed block {cell}: now {moon.Get(cell)}; cobblestone {Mining.Count(Block.Cobblestone)}");
            }

            // Drops the held tool so the player ends the test empty-handed.
            p.DiscardHeldObject();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Each swing presses use, holds it for 0.45 s, releases it and waits 0.7 s. Five swings
        /// therefore take about 5.75 s. Nothing happens if no item is held.
        /// </summary>
        internal static IEnumerator Swing(PlayerControllerB p, int times)
        {
            GrabbableObject held = p.currentlyHeldObjectServer;
            if (held == null) yield break;
            for (int k = 0; k < times; k++)
            {
                held.UseItemOnClient(true);
                yield return new WaitForSeconds(0.45f);
                held.UseItemOnClient(false);
                yield return new WaitForSeconds(0.7f);
            }
        }

        /// <summary>
        /// Makes up to four pickup attempts and stops as soon as the item reports isHeld. The
        /// result is logged whether or not the grab worked.
        /// </summary>
        internal static IEnumerator Grab(PlayerControllerB p, GrabbableObject g)
        {
            Transform cam = p.gameplayCamera.transform;
            for (int tries = 0; tries < 4 && !g.isHeld; tries++)
            {
                if (tries > 0)
                {
                    // After a failed attempt, turns the player 90 degrees in place so the next try
                    // faces a new direction.
                    p.TeleportPlayer(p.transform.position, true, p.transform.eulerAngles.y + 90f);
                    yield return new WaitForSeconds(0.3f);
                }
                // Levels the camera so cam.forward is horizontal before the item is positioned.
                p.cameraUp = 0f;
                cam.localEulerAngles = Vector3.zero;
                // For three frames, places the item 0.9 in front of the camera and marks it as
                // already landed, with its floor target at its current local position, so
                // BeginGrabObject has it in view.
                for (int k = 0; k < 3; k++)
                {
                    g.fallTime = 1f;
                    g.hasHitGround = true;
                    g.reachedFloorTarget = true;
                    g.transform.position = cam.position + cam.forward * 0.9f;
                    g.targetFloorPosition = g.transform.localPosition;
                    yield return null;
                }
                p.BeginGrabObject();
                yield return new WaitForSeconds(1f);
            }
            Plugin.Log.LogInfo($"[itemtest] grabbed {g.itemProperties.itemName}: held={g.isHeld} current={p.currentlyHeldObjectServer?.itemProperties.itemName}");
        }

        /// <summary>
        /// Sets cameraUp and the camera's local pitch together so both carry the same angle.
        /// </summary>
        private static void Look(PlayerControllerB p, float pitch)
        {
            p.cameraUp = pitch;
            p.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0f, 0f);
        }
    }
}
