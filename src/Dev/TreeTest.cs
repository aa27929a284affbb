/*
 * Moves the player to the tree, spawns and grabs the sword, swings, then checks the tree block and
 * the log count in stock. Screenshots are taken before and after chopping.
 */
using MineCompany.Items;
using MineCompany.Voxel;
using UnityEngine;

namespace MineCompany.Dev;

// Chops at the tree nearest the ship with an iron sword and logs the result.
internal static class TreeTest
{
    internal static System.Collections.IEnumerator Run(StartOfRound s)
    {
        GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        BlockGroup tree = WorldGen.NearestTree(s.outsideShipSpawnPosition.position);
        // Stops the test with a warning if no tree is found.
        if (tree == null) { Plugin.Log.LogWarning("[treetest] no trees"); yield break; }
        // This block in the tree's own coordinates is the one read back after the swings.
        Vector3Int log = new Vector3Int(0, 1, 0);
        Vector3 c = tree.Center(log);
        yield return AutoTest.Stand(p, c, 7);
        AutoTest.Shot("10-tree");
        McTool sword = (McTool)Content.Spawn(Content.Get("iron_sword"), p.transform.position + Vector3.up, 0, inside: false);
        // Lets a frame pass between spawning the sword and grabbing it.
        yield return null;
        yield return ItemTest.Grab(p, sword);
        yield return AutoTest.Stand(p, c, 2);
        // Taking the count before swinging lets the log line show how many logs the chopping
        // added.
        int before = Mining.Count(Block.Log);
        yield return ItemTest.Swing(p, 4);
        Plugin.Log.LogInfo($"[treetest] tree {tree.Id} at {tree.transform.position}, {tree.Count} blocks; log at {log}: now {tree.Get(log)}; logs in stock {before} -> {Mining.Count(Block.Log)}; holding {p.currentlyHeldObjectServer?.itemProperties.itemName}");
        AutoTest.Shot("10b-chopped");
        // Drops the sword so the player's hands are empty when the test ends.
        p.DiscardHeldObject();
        yield return new WaitForSeconds(0.5f);
    }
}
