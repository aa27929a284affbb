// Replacement for Unity Netcode's NetworkObjectReference (Unity.Netcode). Working: holds a spawned
// object's id; TryGet looks it up in SpawnManager.SpawnedObjects. As in Netcode, making one from
// null or from an object that is not spawned throws.
using System;

namespace Unity.Netcode;

public struct NetworkObjectReference
{
    public ulong NetworkObjectId { get; set; }

    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException($"NetworkObject {networkObject.name} is not spawned");
        NetworkObjectId = networkObject.NetworkObjectId;
    }

    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
    {
        networkObject = null;
        var m = networkManager ?? NetworkManager.Singleton;
        if (m == null || !m.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) || o == null) return false;
        networkObject = o;
        return true;
    }

    public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
}
