// Replacement for Unity Netcode's NetworkObject (Unity.Netcode). Working, in one process: Spawn
// (server only, as in Netcode) gives the next id from the SpawnManager's counter, enters the object
// into SpawnManager.SpawnedObjects and calls OnNetworkSpawn on the NetworkBehaviours it carries
// (its GameObject and children, up to the next nested NetworkObject); Despawn undoes that, calls
// OnNetworkDespawn and destroys the GameObject when asked. Destroying a spawned object despawns it.
// Ownership is just the OwnerClientId; IsOwner compares it with the NetworkManager's current view.
// Spawning an object that is inactive works, but destroying it then does not despawn it (the engine
// stand-in, like Unity, sends no OnDestroy to objects that never woke): Despawn it instead.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkObject : MonoBehaviour
{
    /// <summary>The prefab's identity hash (LethalLib-style code sets it); only kept here.</summary>
    public uint GlobalObjectIdHash;

    public bool AutoObjectParentSync = true;

    public ulong NetworkObjectId { get; internal set; }
    public bool IsSpawned { get; internal set; }
    public ulong OwnerClientId { get; internal set; }

    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsOwner => NetworkManager is { } m && OwnerClientId == m.LocalClientId;

    /// <summary>Spawns (server only), owned by the server.</summary>
    public void Spawn(bool destroyWithScene = false)
    {
        var m = ServerManager("spawn");
        if (IsSpawned) throw new InvalidOperationException($"NetworkObject {name} is already spawned");
        NetworkObjectId = m.SpawnManager.NextId();
        OwnerClientId = NetworkManager.ServerClientId;
        IsSpawned = true;
        m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        foreach (var b in Behaviours()) Call(b, b.OnNetworkSpawn, "OnNetworkSpawn");
    }

    /// <summary>Despawns (server only); destroys the GameObject too when destroy is true.</summary>
    public void Despawn(bool destroy = true)
    {
        ServerManager("despawn");
        if (!IsSpawned) throw new InvalidOperationException($"NetworkObject {name} is not spawned");
        DespawnLocally(destroy);
    }

    /// <summary>Sets the owner. Netcode allows it on the server only; here any peer may, because the
    /// game stand-in's ownership RPCs are plain calls that end here.</summary>
    public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

    internal void DespawnLocally(bool destroy)
    {
        var m = NetworkManager;
        if (m != null && m.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this))
            m.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        IsSpawned = false;
        foreach (var b in Behaviours()) Call(b, b.OnNetworkDespawn, "OnNetworkDespawn");
        if (destroy) Destroy(gameObject);
    }

    private NetworkManager ServerManager(string what)
    {
        var m = NetworkManager;
        if (m == null) throw new InvalidOperationException($"No NetworkManager: cannot {what} {name}");
        if (!m.IsServer) throw new InvalidOperationException($"Only the server can {what} {name}");
        return m;
    }

    /// <summary>The NetworkBehaviours that belong to this object (not to a nested NetworkObject).</summary>
    private List<NetworkBehaviour> Behaviours()
    {
        var list = new List<NetworkBehaviour>();
        foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
            if (b != null && ReferenceEquals(b.NetworkObject, this)) list.Add(b);
        return list;
    }

    private static void Call(NetworkBehaviour b, Action step, string what)
    {
        try { step(); }
        catch (Exception e) { Console.WriteLine($"[Netcode] {what} of {b.GetType().Name} failed: {e}"); }
    }

    private void OnDestroy()
    {
        if (IsSpawned) DespawnLocally(false);
    }
}
