// Replacement for Unity Netcode's NetworkManager, NetworkConfig, NetworkPrefabs, NetworkPrefab and
// NetworkSpawnManager (Unity.Netcode). Netcode's NetworkPrefabs class is called NetworkPrefabsList
// here: the plug-in imports both Unity.Netcode and LethalLib.Modules and names LethalLib's
// NetworkPrefabs unqualified, and it only reaches Netcode's through NetworkConfig.Prefabs.
// Working, in one process with no sockets: StartHost makes this process the host (client 0, the
// only connected id); ConnectClient/DisconnectClient (the replacement's own) add and remove other
// peers' ids; the view members (LocalClientId, IsServer, IsHost, IsClient, IsListening) are
// settable so a test can act as a client, and ActAs(id) switches the whole view at once. Custom
// messages are delivered as CustomMessagingManager.cs describes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    /// <summary>The server's (host's) client id.</summary>
    public const ulong ServerClientId = 0;

    private static NetworkManager singleton;
    private readonly List<ulong> connected = new();

    /// <summary>The live NetworkManager: set when one is created or wakes, cleared when it is destroyed.</summary>
    public static NetworkManager Singleton => singleton;

    public NetworkManager()
    {
        CustomMessagingManager = new CustomMessagingManager(this);
        if (singleton is null) singleton = this;
    }

    public bool IsServer { get; set; }
    public bool IsHost { get; set; }
    public bool IsClient { get; set; }
    public bool IsListening { get; set; }

    /// <summary>The id this process currently acts as.</summary>
    public ulong LocalClientId { get; set; }

    /// <summary>Every connected client's id; the host is 0.</summary>
    public IReadOnlyList<ulong> ConnectedClientsIds => connected;

    public CustomMessagingManager CustomMessagingManager { get; }
    public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
    public NetworkConfig NetworkConfig { get; } = new NetworkConfig();

    private void Awake() => singleton = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(singleton, this)) singleton = null;
    }

    /// <summary>Registers a network prefab (once).</summary>
    public void AddNetworkPrefab(GameObject prefab)
    {
        if (prefab is null) throw new ArgumentNullException(nameof(prefab));
        if (!NetworkConfig.Prefabs.Contains(prefab)) NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
    }

    /// <summary>Becomes the host: server and client 0, listening, with only itself connected.</summary>
    public bool StartHost()
    {
        IsServer = IsHost = IsClient = IsListening = true;
        LocalClientId = ServerClientId;
        connected.Clear();
        ConnectClient(ServerClientId);
        return true;
    }

    /// <summary>Becomes a plain client with the next free id (connected alongside the ids already there).</summary>
    public bool StartClient()
    {
        ulong id = 1;
        while (connected.Contains(id)) id++;
        IsServer = IsHost = false;
        IsClient = IsListening = true;
        LocalClientId = id;
        ConnectClient(id);
        return true;
    }

    /// <summary>Stops: despawns (and destroys) every spawned object, forgets peers and message handlers.</summary>
    public void Shutdown(bool discardMessageQueue = false)
    {
        foreach (var no in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            if (no != null && no.IsSpawned) no.DespawnLocally(true);
        SpawnManager.SpawnedObjects.Clear();
        connected.Clear();
        CustomMessagingManager.Clear();
        IsServer = IsHost = IsClient = IsListening = false;
        LocalClientId = ServerClientId;
    }

    /// <summary>The replacement's own: another peer's id joins ConnectedClientsIds.</summary>
    public void ConnectClient(ulong clientId)
    {
        if (!connected.Contains(clientId)) connected.Add(clientId);
    }

    /// <summary>The peer's id leaves ConnectedClientsIds (Netcode's server-side kick).</summary>
    public void DisconnectClient(ulong clientId) => connected.Remove(clientId);

    /// <summary>The replacement's own: act as the given peer (the server for ServerClientId, else a client).</summary>
    public void ActAs(ulong clientId)
    {
        LocalClientId = clientId;
        IsServer = IsHost = clientId == ServerClientId;
        IsClient = true;
    }

    internal (ulong id, bool server, bool host, bool client) SaveView() => (LocalClientId, IsServer, IsHost, IsClient);

    internal void RestoreView((ulong id, bool server, bool host, bool client) v)
    {
        LocalClientId = v.id; IsServer = v.server; IsHost = v.host; IsClient = v.client;
    }
}

/// <summary>Netcode's settings; only the prefab list is kept.</summary>
public class NetworkConfig
{
    public NetworkPrefabsList Prefabs = new NetworkPrefabsList();
}

/// <summary>The registered network prefabs (Netcode's NetworkPrefabs).</summary>
public class NetworkPrefabsList
{
    private readonly List<NetworkPrefab> prefabs = new();

    public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;

    public void Add(NetworkPrefab networkPrefab)
    {
        if (networkPrefab == null) throw new ArgumentNullException(nameof(networkPrefab));
        prefabs.Add(networkPrefab);
    }

    public bool Contains(GameObject prefab) => prefabs.Exists(p => ReferenceEquals(p.Prefab, prefab));
}

/// <summary>One registered prefab.</summary>
public class NetworkPrefab
{
    public GameObject Prefab;
}

/// <summary>Tracks spawned objects by id.</summary>
public class NetworkSpawnManager
{
    private ulong nextId = 1;

    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();

    internal ulong NextId() => nextId++;
}
