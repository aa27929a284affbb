// Replacement for Unity Netcode's NetworkBehaviour (Unity.Netcode). Working: the network state it
// reports comes from the NetworkObject on its GameObject or nearest parent and from
// NetworkManager.Singleton's current view (so IsServer/IsOwner follow the peer being acted as);
// OnNetworkSpawn/OnNetworkDespawn are called by NetworkObject.Spawn/Despawn.
using UnityEngine;

namespace Unity.Netcode;

public abstract class NetworkBehaviour : MonoBehaviour
{
    /// <summary>The NetworkObject on this GameObject or the nearest parent (looked up each time).</summary>
    public NetworkObject NetworkObject
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var no = t.GetComponent<NetworkObject>();
                if (no != null) return no;
            }
            return null;
        }
    }

    public NetworkManager NetworkManager => NetworkManager.Singleton;

    public bool IsServer => NetworkManager is { } m && m.IsServer;
    public bool IsOwner => NetworkObject is { } o && o.IsOwner;
    public ulong NetworkObjectId => NetworkObject is { } o ? o.NetworkObjectId : 0;
    public ulong OwnerClientId => NetworkObject is { } o ? o.OwnerClientId : 0;

    /// <summary>Called when the object is spawned.</summary>
    public virtual void OnNetworkSpawn() { }

    /// <summary>Called when the object is despawned.</summary>
    public virtual void OnNetworkDespawn() { }

    /// <summary>Unity message, virtual as in Netcode; the game's classes override it and call base.</summary>
    public virtual void OnDestroy() { }
}
