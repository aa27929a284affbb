// Replacement for Unity Netcode's CustomMessagingManager and NetworkDelivery (Unity.Netcode).
// Working, in one process with no sockets: one process plays every peer.
// - A named message is delivered synchronously, during the Send call, to the handler registered
//   under that name in this process (registering again under a name replaces the handler), with a
//   fresh FastBufferReader over a copy of the writer's bytes and, as sender, the NetworkManager's
//   LocalClientId at send time.
// - While the handler runs, NetworkManager.Singleton's view is switched to the RECEIVER:
//   LocalClientId = target id, IsServer = IsHost = (target == ServerClientId), IsClient = true;
//   the view is restored afterwards (also when the handler throws). So a test can act as a client
//   (NetworkManager.ActAs(1), or set LocalClientId = 1 and IsServer/IsHost = false), call the
//   plug-in's send code, and the host's handler runs as the server and its relay back to client 1
//   runs as that client.
// - SendNamedMessageToAll sends to every id in ConnectedClientsIds (the server included).
// - A message to an id that is not in ConnectedClientsIds, or under a name with no handler, is
//   dropped. An exception thrown by a handler is printed, not passed to the sender, as a remote
//   peer's failure would not reach it either.
using System;
using System.Collections.Generic;

namespace Unity.Netcode;

/// <summary>How a message would travel; only a label here, every message arrives at once.</summary>
public enum NetworkDelivery
{
    ReliableSequenced,
    ReliableFragmentedSequenced,
}

public sealed class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    /// <summary>Forgets every handler (on shutdown, as Netcode drops its messaging then).</summary>
    internal void Clear() => handlers.Clear();

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        Deliver(messageName, new[] { clientId }, messageStream);
    }

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
        Deliver(messageName, new List<ulong>(clientIds), messageStream);
    }

    public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        Deliver(messageName, new List<ulong>(manager.ConnectedClientsIds), messageStream);
    }

    private void Deliver(string name, IEnumerable<ulong> targets, FastBufferWriter stream)
    {
        byte[] bytes = stream.ToArray();
        ulong sender = manager.LocalClientId;
        foreach (ulong target in targets)
        {
            if (!IsConnected(target) || !handlers.TryGetValue(name, out var handler)) continue;
            var view = manager.SaveView();
            manager.ActAs(target);
            try
            {
                using var reader = new FastBufferReader(bytes, Unity.Collections.Allocator.Temp);
                handler(sender, reader);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Netcode] handler for message \"{name}\" on client {target} failed: {e}");
            }
            finally
            {
                manager.RestoreView(view);
            }
        }
    }

    private bool IsConnected(ulong id)
    {
        foreach (ulong c in manager.ConnectedClientsIds)
            if (c == id) return true;
        return false;
    }
}
