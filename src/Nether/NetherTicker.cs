/*
 * Each frame advances the Nether world, then burns the local player standing in lava or below a
 * lava fall, at most once every quarter second.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Nether;

internal class NetherTicker : MonoBehaviour
{
    private float nextBurn;
    private void Update()
    {
        NetherWorld.Tick();
        PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null || p.isPlayerDead || p.isInsideFactory || Time.time < nextBurn) return;
        // lava lake or any pool high enough to touch the player's height
        Vector2Int o = NetherWorld.Col(p.transform.position);
        // A negative column is off the height grid, where only being below LavaY counts; on the
        // grid the column must lie below Lava and the player under LavaY plus 0.2.
        bool burn = o.x < 0
            ? p.transform.position.y < NetherWorld.LavaY
            : NetherWorld.H[o.x, o.y] < NetherWorld.Lava && p.transform.position.y < NetherWorld.LavaY + 0.2f;
        if (!burn && o.x >= 0 && NetherWorld.Falls.TryGetValue(o, out int r))
            burn = p.transform.position.y < NetherWorld.World(0, r, 0).y;
        if (!burn) return;
        nextBurn = Time.time + 0.25f;
        p.DamagePlayer(Plugin.LavaDamage, true, true, CauseOfDeath.Burning, 0);
    }
}
