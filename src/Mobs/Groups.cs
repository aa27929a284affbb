using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
/// Spawns followers around a leader inside the building. Followers are <see cref="IsFree"/>:
/// they do not count toward the power level.
/// </summary>
internal static class Groups
{
    internal static bool IsFree(EnemyAI e) { return free.Contains(e); }

    /// <summary>Spawns one that is marked free and does not count toward the power level.</summary>
    internal static EnemyAI SpawnFree(EnemyType type, Vector3 pos, float yRot = 0f)
    {
        if (!RoundManager.Instance.SpawnEnemyGameObject(pos, yRot, -1, type).TryGet(out NetworkObject obj)) return null;
        EnemyAI a = obj.GetComponent<EnemyAI>();
        // Destroyed enemies compare equal to null in Unity, so this sweeps them out as new ones
        // are added.
        free.RemoveWhere(x => x == null);
        free.Add(a);
        // Marked as already removed, so its death doesn't take power away that it never added.
        a.removedPowerLevel = true;
        return a;
    }
    internal static void SpawnFollowers(EnemyAI leader, int count)
    {
        // Only an inside leader that is not itself a follower spawns a group, so followers never
        // spawn followers of their own.
        if (count <= 0 || leader.isOutside || Groups.IsFree(leader)) return;

        Vector3 from = leader.transform.position;
        UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath();
        /* Spots away from the players come first */
        List<Vector3> players = StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead).Select(p => p.transform.position).ToList();
        // Spots are 4 to 18 units away in a straight line and under 28 along a full navmesh path,
        // so followers stay reachable from the leader.
        List<Vector3> spots = RoundManager.Instance.insideAINodes.Where(n => n != null).Select(n => n.transform.position).ToList()
            .Where(n => { float d = Vector3.Distance(n, from); return d > 4f && d < 18f; })
            .Where(n => UnityEngine.AI.NavMesh.CalculatePath(from, RoundManager.Instance.GetNavMeshPosition(n, default, 5f), UnityEngine.AI.NavMesh.AllAreas, path)
                        && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete
                        && Length(path) < 28f)
            .OrderBy(n => players.Any(p => Vector3.Distance(p, n) < 10f) ? 1 : 0)
            .ThenBy(n => UnityEngine.Random.value)
            .ToList();
        // With no usable spot, every follower spawns around the leader.
        if (spots.Count == 0) spots.Add(from);

        /* Each follower goes near one of the spots, a little wider once the spots run out */
        for (int i = 0; i < count; i++)
        {
            // With 3 spots and 5 followers, followers 3 and 4 reuse spots 0 and 1 within 3 units
            // instead of 1.
            Vector3 spot = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(spots[i % spots.Count], i < spots.Count ? 1f : 3f);
            SpawnFree(leader.enemyType, spot, UnityEngine.Random.Range(0f, 360f));
        }
        Plugin.Log.LogInfo($"{leader.enemyType.enemyName}: a group of {count + 1} ({spots.Count} spots nearby)");
    }

    private static readonly HashSet<EnemyAI> free = new HashSet<EnemyAI>();

    private static float Length(UnityEngine.AI.NavMeshPath p)
    {
        float total = 0;
        for (int i = 1; i < p.corners.Length; i++) total += Vector3.Distance(p.corners[i - 1], p.corners[i]);
        return total;
    }
}
