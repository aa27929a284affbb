using System;
using System.Linq;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
/// Three wither skeleton skulls in a row on a T of soul sand summon a wither.
/// </summary>
internal static class WitherAltar
{
    /// <summary>The bounds of the dungeon cavern tile holding a point, if there is one.</summary>
    internal static Bounds? CavernAt(Vector3 at)
    {
        // Every link may be missing before a dungeon is generated; the null-conditional chain then
        // yields no cavern.
        var dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        var tile = dungeon?.AllTiles.FirstOrDefault(t => t != null && t.name.Contains("Cavern") && t.Bounds.Contains(at));
        return tile != null ? tile.Bounds : null;
    }

    /// <summary>Whether a point lies inside a dungeon cavern.</summary>
    internal static bool RoomFor(Vector3 at) => CavernAt(at) != null;

    /// <summary>Recognise the shape around a just-placed skull, the server's deed.</summary>
    internal static void Check(Voxel.BlockGroup g, Vector3Int s)
    {
        // Only the two horizontal axes are tried, so the T always stands upright; the offsets
        // -2..0 let the new skull be any of the three in the row.
        foreach (var axis in new[] { Vector3Int.right, new Vector3Int(0, 0, 1) })
        for (int off = -2; off <= 0; off++)
        {
            var z = s + axis * off;
            var row = new[] { z, z + axis, z + axis * 2 };
            var arms = row.Select(c => c + Vector3Int.down).ToArray();
            // The trunk hangs under the middle arm, two below the skull row.
            var trunk = z + axis + Vector3Int.down * 2;
            var shape = arms.Append(trunk).ToArray();
            var cells = row.Concat(shape).ToArray();
            if (!row.All(c => g.Get(c) == Voxel.Block.WitherSkull)) continue;
            var soul = shape.Select(c => g.Get(c) == Voxel.Block.SoulSand).ToList();
            if (!soul.All(x => x)) continue;
            var at = g.transform.TransformPoint(trunk + new Vector3(.5f, 0, .5f));
            // Below -80 a wither may only appear inside a cavern tile; above that height it is
            // summoned anywhere.
            if (at.y < -80f && !RoomFor(at))
            {
                Plugin.Log.LogInfo("Wither: a T outside a cavern, refused");
                return;
            }
            // The skulls and sand are cleared before the spawn, so the same T cannot summon twice.
            foreach (var c in cells) Net.Edit(g, c, Voxel.Block.Air, false);
            // A T built along Z turns the wither a quarter turn so it faces across the arms.
            var wither = Groups.SpawnFree(WitherAI.Type, at, g.transform.eulerAngles.y + (axis.x != 0 ? 0f : 90f));
            Plugin.Log.LogInfo($"Wither: the T is complete at {at}; summoned {(wither != null ? wither.NetworkObjectId.ToString() : "nothing")}");
            return;
        }
    }
}
