using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Nether;

/// <summary>Makes the carved surfaces actually lava: the local player standing in it takes burning damage every quarter second.</summary>
internal class FortressLava : MonoBehaviour
{
    private float next;

    private void OnTriggerStay(Collider other)
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        // Only the local player is hurt. Each client damages its own player, so one player's burn
        // is never counted twice.
        if (player == null || player.isPlayerDead || Time.time < next || other.gameObject != player.gameObject) return;
        // The quarter-second gap is shared by one lava object, and it only advances once a hit has
        // gone through.
        next = Time.time + 0.25f;
        player.DamagePlayer(Plugin.LavaDamage, true, true, CauseOfDeath.Burning);
    }
}
