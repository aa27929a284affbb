/*
 * Runs a scripted in-game check of the crafting features as a coroutine, one stage after another,
 * each logging before-and-after values and taking a labelled screenshot through AutoTest.Shot. It
 * logs the ship layout, moves the crafting table with BuildMode.Move, and crafts a stone pickaxe
 * from spawned sticks plus cobblestone stock. It then crafts torches from a stick and coal, places
 * a planks block inside the ship by hand, and buys the furnace through the server RPC. Raw iron
 * and gold are smelted with coal, and the furnace is moved like the table. The run stops early if
 * there is no table or no furnace. Face is the shared helper that stands the player in front of a
 * point and tilts the camera toward it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MineCompany.Mobs;
using MineCompany.Items;
using MineCompany.Voxel;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace MineCompany.Dev
{
    internal static class CraftTest
    {
        internal static IEnumerator Run(StartOfRound s)
        {
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            Transform ship = s.elevatorTransform;
            Bounds inner = s.shipInnerRoomBounds.bounds;
            // Positions are logged in the ship's local space so they can be compared regardless of
            // where the ship sits in the world.
            Plugin.Log.LogInfo($"[crafttest] ship inner bounds local min {ship.InverseTransformPoint(inner.min)} max {ship.InverseTransformPoint(inner.max)}; ship rot {ship.eulerAngles}");
            foreach (PlaceableShipObject furniture in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
            {
                Plugin.Log.LogInfo($"[crafttest] furniture {(furniture.parentObject != null ? furniture.parentObject.name : furniture.name)} local {ship.InverseTransformPoint(furniture.transform.position)}");
            }
            Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (term != null) Plugin.Log.LogInfo($"[crafttest] terminal local {ship.InverseTransformPoint(term.transform.position)}");
            Plugin.Log.LogInfo($"[crafttest] ship spawn (inside) local {ship.InverseTransformPoint(s.playerSpawnPositions[0].position)}");

            // ---- the table -----------------------------------------------------------------------------------
            Transform table = Crafting.Table;
            // Every later stage uses the table's position, so without it the whole test ends here.
            if (table == null) { Plugin.Log.LogWarning("[crafttest] no table"); yield break; }
            Plugin.Log.LogInfo($"[crafttest] table (furniture) at local {ship.InverseTransformPoint(table.position)}");
            yield return Face(p, table.position, 2.2f);
            AutoTest.Shot("8-table-default");

            // The ray build mode uses to pick the furniture in front of the camera.
            ShipBuildModeManager sbm = ShipBuildModeManager.Instance;
            Transform cam = p.gameplayCamera.transform;
            // Casts 4 m along the camera on layer 26 only, ignoring triggers, and counts as a hit
            // only if the collider is tagged PlaceableObject; if either fails, pso stays null and
            // the move below is skipped.
            bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit h, 4f, 1 << 26, QueryTriggerInteraction.Ignore) && h.collider.CompareTag("PlaceableObject");
            PlaceableShipObject pso = hit ? h.collider.GetComponent<PlaceableShipObject>() : null;
            Plugin.Log.LogInfo($"[crafttest] build-mode ray: hit={hit} target={pso?.parentObject?.name} canBuild={sbm.PlayerMeetsConditionsToBuild(true)}");
            if (pso != null)
            {
                // Ship-local point (1.5, 0, -6.2) is snapped to the floor by Crafting.Floor and
                // turned back into world space for the move.
                Vector3 onFloor = ship.TransformPoint(Crafting.Floor(ship, new Vector3(1.5f, 0f, -6.2f)));
                yield return BuildMode.Move(pso, onFloor, "table");
                // How the game records it, and where the table now is, so a version with a saved layout can put it there.
                UnlockableItem mine = s.unlockablesList.unlockables[pso.unlockableID];
                Plugin.Log.LogInfo($"[crafttest] moved table: now local {ship.InverseTransformPoint(Crafting.Table.position)}; saved placedPosition {mine.placedPosition} hasBeenMoved {mine.hasBeenMoved}");
            }
            // Read again because the move may have changed where the table is, so the camera faces
            // its current spot.
            table = Crafting.Table;
            yield return Face(p, table.position, 2.2f);
            AutoTest.Shot("8-table");
            Transform focus;
            Plugin.Log.LogInfo($"[crafttest] looking at {Crafting.LookingAt(p, out focus)}");

            // ---- crafting: sticks + cobblestone -> stone pickaxe ---------------------------------------------
            Mining.AddStock(Block.Cobblestone, 3);
            for (int i = 0; i < 2; i++)
            {
                GrabbableObject stick = Content.Spawn(Content.Get("stick"), Crafting.Front(table.position), 5, false);
                Plugin.Log.LogInfo($"[crafttest] spawned stick: {(stick == null ? "null" : $"{stick.transform.position} active {stick.gameObject.activeInHierarchy} flags {stick.gameObject.hideFlags}")}");
            }
            // Gives the spawned sticks 1.5 s to fall and settle before their positions and states
            // are logged.
            yield return new WaitForSeconds(1.5f);
            // Where do they land?
            foreach (McScrap g in UnityEngine.Object.FindObjectsOfType<McScrap>().Where(g => Content.Of(g.itemProperties).Id == "stick"))
            {
                Plugin.Log.LogInfo($"[crafttest] stick at {g.transform.position} dist {Vector3.Distance(g.transform.position, table.position):F1} held {g.isHeld} pocketed {g.isPocketed} deactivated {g.deactivated}");
            }
            CraftMenu.Show(p);
            yield return new WaitForSeconds(0.5f);
            AutoTest.Shot("8b-menu");
            CraftMenu.Close();
            // The recipe is picked by its result id, so the index follows the order of
            // Crafting.Recipes.
            int idx = Crafting.Recipes.FindIndex(r => r.Result == "stone_pickaxe");
            // Pickaxes in the scene are counted before and 2 s after crafting, so a successful
            // craft shows as, say, 0 -> 1.
            int before = UnityEngine.Object.FindObjectsOfType<McTool>().Count(t => t.Def?.Id == "stone_pickaxe");
            Crafting.Craft(idx);
            yield return new WaitForSeconds(2f);
            int after = UnityEngine.Object.FindObjectsOfType<McTool>().Count(t => t.Def?.Id == "stone_pickaxe");
            // Sticks left near the table and the remaining cobblestone show what the craft
            // consumed.
            Plugin.Log.LogInfo($"[crafttest] stone pickaxes {before} -> {after}; sticks left near table {Crafting.Nearby(table.position, "stick").Count}; cobblestone {Mining.Count(Block.Cobblestone)}");
            AutoTest.Shot("8c-crafted");

            // ---- torches -------------------------------------------------------------------------------------
            Content.Spawn(Content.Get("stick"), Crafting.Front(table.position), 5, false);
            Content.Spawn(Content.Get("coal"), Crafting.Front(table.position), 10, false);
            yield return new WaitForSeconds(1.5f);
            // Torches are counted in the block stock rather than as scene objects, and their
            // recipe is found by result block, not by id.
            int torches = Mining.Count(Block.Torch);
            Crafting.Craft(Crafting.Recipes.FindIndex(r => r.ResultBlock == Block.Torch));
            yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo($"[crafttest] torches {torches} -> {Mining.Count(Block.Torch)}; coal left near table {Crafting.Nearby(table.position, "coal").Count}");

            // ---- a block of planks placed by hand inside the ship ---------------------------------------------
            Mining.AddStock(Block.Planks, 1);
            // Selecting planks makes them the block that Mining.Place puts down.
            Mining.Selected = Block.Planks;
            // Ship-local point (1.5, 0.2, -5.5), with the yaw turned 180 degrees from the ship's
            // facing.
            p.TeleportPlayer(s.elevatorTransform.TransformPoint(new Vector3(1.5f, 0.2f, -5.5f)), true, s.elevatorTransform.eulerAngles.y + 180f, false, true);
            yield return new WaitForSeconds(0.5f);
            // Both cameraUp and the camera's own rotation are set to 35 degrees so they agree; a
            // positive x angle tilts the view downward.
            p.cameraUp = 35f;
            p.gameplayCamera.transform.localEulerAngles = new Vector3(35f, 0f, 0f);
            yield return null;
            bool placed = Mining.Place(p);
            // One frame after placing before the ship's block group is resolved and logged, with
            // null-safe access in case it does not exist.
            yield return null;
            BlockGroup shipBlocks = BlockGroup.Resolve(1);
            Plugin.Log.LogInfo($"[crafttest] placed planks in the ship: {placed}; ship grid {shipBlocks?.Count} blocks, parent {shipBlocks?.transform.parent?.name}");
            AutoTest.Shot("8d-ship-block");

            // ---- the furnace: a real store item that stays in the ship ---------------------------------------
            int entry = s.unlockablesList.unlockables.FindIndex(u => u.unlockableName == "Furnace");
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            Plugin.Log.LogInfo($"[crafttest] furnace unlockable id {entry}, credits {terminal.groupCredits}");
            // The second argument is the new credit total; with 500 credits and a price of 100 the
            // group is left with 400.
            s.BuyShipUnlockableServerRpc(entry, terminal.groupCredits - Plugin.FurnacePrice);
            // Waits 3 s for the purchased furnace to spawn before looking for its marker.
            yield return new WaitForSeconds(3f);
            Crafting.FurnaceMarker furnace = UnityEngine.Object.FindObjectsOfType<Crafting.FurnaceMarker>().FirstOrDefault();
            if (furnace == null) { Plugin.Log.LogWarning("[crafttest] no furnace spawned"); yield break; }
            Plugin.Log.LogInfo($"[crafttest] furnace at local {ship.InverseTransformPoint(furnace.transform.position)}");

            Vector3 fp = furnace.transform.position;
            // Two raw iron, one raw gold and one coal are spread within 0.2 m of the spot in front
            // of the furnace so they do not spawn at exactly the same point.
            foreach ((string id, int val) in new[] { ("raw_iron", 20), ("raw_iron", 20), ("raw_gold", 30), ("coal", 10) })
            {
                Content.Spawn(Content.Get(id), Crafting.Front(fp) + UnityEngine.Random.insideUnitSphere * 0.2f, val, false);
            }
            yield return new WaitForSeconds(1.5f);
            Crafting.Smelt(furnace.transform);
            yield return new WaitForSeconds(2f);
            // Ingots are found by an id ending in "ingot" and listed with their item name and
            // scrap value.
            IEnumerable<string> ingots = UnityEngine.Object.FindObjectsOfType<McScrap>()
                .Where(g => Content.Of(g.itemProperties).Id.EndsWith("ingot")).Select(g => $"{g.itemProperties.itemName} ${g.scrapValue}");
            Plugin.Log.LogInfo($"[crafttest] after smelting: {string.Join(", ", ingots)}; raw left {Crafting.Nearby(fp, "raw_iron").Count + Crafting.Nearby(fp, "raw_gold").Count}, coal left {Crafting.Nearby(fp, "coal").Count}");

            // The new items and the furnace in the default layout, moved like the table.
            yield return Face(p, fp, 2.4f);
            AutoTest.Shot("9-furnace");
            // Take the furnace's own PlaceableShipObject.
            PlaceableShipObject fpso = furnace.GetComponentInChildren<PlaceableShipObject>();
            // Ship-local x of -1.5 puts the furnace on the other side from the table's 1.5, at the
            // same depth.
            yield return BuildMode.Move(fpso, ship.TransformPoint(Crafting.Floor(ship, new Vector3(-1.5f, 0f, -6.2f))), "furnace");
        }

        /// <summary>
        /// Stands dist metres from the target on the side toward the room centre, 0.1 m above the
        /// target's height and facing it, then pitches the camera at a point 0.5 m above the
        /// target.
        /// </summary>
        private static IEnumerator Face(PlayerControllerB p, Vector3 target, float dist)
        {
            Vector3 away = StartOfRound.Instance.shipInnerRoomBounds.bounds.center - target;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            Vector3 pos = target + away * dist;
            pos.y = target.y + 0.1f;
            float yaw = Quaternion.LookRotation(-away).eulerAngles.y;
            p.TeleportPlayer(pos, true, yaw, false, true);
            yield return new WaitForSeconds(0.5f);
            Transform cam = p.gameplayCamera.transform;
            Vector3 dir = (target + Vector3.up * 0.5f) - cam.position;
            // Pitch is the angle below horizontal: a point 1 m lower than the camera and 2.2 m
            // away horizontally gives atan2(1, 2.2), about 24 degrees down.
            float pitch = Mathf.Atan2(-dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
            p.cameraUp = pitch;
            cam.localEulerAngles = new Vector3(pitch, 0f, 0f);
            // The 1.5 s pause lets the view settle before the caller takes a screenshot.
            yield return new WaitForSeconds(1.5f);
        }
    }
}
