// Create block or delete block

using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Voxel;
using Unity.Collections; 
using Unity.Netcode; 
using UnityEngine;

namespace MineCompany
{
    /// <summary>
    /// Block edits, the full edit list for late joiners, and client-to-server commands with their
    /// replies all travel as named custom messages; every peer must use the same names and the same
    /// field order for reads and writes.
    /// </summary>
    [HarmonyPatch]
    public static class Net
    {
        const string EditMsg = "MineCompany.Edit"; // Single edit
        const string EditsMsg = "MineCompany.Edits"; // All edits
        const string AskMsg = "MineCompany.AskEdits"; // Ask for all edits
        const string ActionMsg = "MineCompany.Action";
        const string ReplyMsg = "MineCompany.Reply";
        /// <summary>
        /// Null when there is no NetworkManager singleton; Register, Unregister and RequestEdits
        /// return early in that case.
        /// </summary>
        static CustomMessagingManager Messaging
        { get { return NetworkManager.Singleton?.CustomMessagingManager; } }
        static bool IsServer
        { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }

        /// <summary>
        /// Handlers are registered after each StartOfRound.Start and removed before its OnDestroy,
        /// so each round scene gets one registration.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        static void Register()
        {
            var messaging = Messaging;
            if (messaging == null) return;
                messaging.RegisterNamedMessageHandler(EditMsg, OnEdit);
                messaging.RegisterNamedMessageHandler(EditsMsg, OnEdits);
                messaging.RegisterNamedMessageHandler(AskMsg, OnAsk);
                messaging.RegisterNamedMessageHandler(ActionMsg, OnAction);
                messaging.RegisterNamedMessageHandler(ReplyMsg, OnReply);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnDestroy))]
        [HarmonyPrefix]
        static void Unregister()
        {
            var messaging = Messaging;
            if (messaging == null) return;
            foreach (var name in new[] { EditMsg, EditsMsg, AskMsg, ActionMsg, ReplyMsg })
                messaging.UnregisterNamedMessageHandler(name);
        }

        /// <summary>
        /// Applies the change locally first, capturing the previous block before Set overwrites it.
        /// The server then relays it and runs the side effects itself; a client sends it to the
        /// server instead.
        /// </summary>
        public static void Edit(BlockGroup g, Vector3Int p, Block b, bool mined = false)
        {
            if (g == null) return;
            var old = g.Get(p);
            g.Set(p, b);
            if (IsServer)
            {
                ServerApply(g, p, b, old, mined, 0);
                return;
            }
            // The payload is four ints plus three one-byte values, 19 bytes in all, so 32 bytes of
            // capacity is enough.
            using var buf = new FastBufferWriter(32, Allocator.Temp);
            Write(buf, g.Id, p, b, old, mined);
            Messaging.SendNamedMessage(EditMsg, NetworkManager.ServerClientId, buf, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// OnEdit reads these fields back in exactly this order.
        /// </summary>
        static void Write(FastBufferWriter buf, int id, Vector3Int p, Block b, Block old, bool mined)
        {
            buf.WriteValueSafe(id); buf.WriteValueSafe(p.x); buf.WriteValueSafe(p.y); buf.WriteValueSafe(p.z);
            buf.WriteValueSafe((byte)b); buf.WriteValueSafe((byte)old); buf.WriteValueSafe(mined);
        }

        /// <summary>
        /// The server ignores the sender's old value and reads its own, then rebroadcasts. Other
        /// peers just apply the relayed block.
        /// </summary>
        static void OnEdit(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int id); r.ReadValueSafe(out int x); r.ReadValueSafe(out int y); r.ReadValueSafe(out int z);
            r.ReadValueSafe(out byte b); r.ReadValueSafe(out byte oldB); r.ReadValueSafe(out bool mined);
            Vector3Int p = new(x, y, z);
            if (IsServer)
            {
                // Server validates the change before relaying it
                var g = BlockGroup.Resolve(id);
                if (g == null) return;
                var old = g.Get(p);
                // Mining a cell that is already air is discarded without relaying, so if two
                // clients mine the same block, only the first produces a drop.
                if (mined && old == Block.Air) return;
                g.Set(p, (Block)b);
                ServerApply(g, p, (Block)b, old, mined, sender);
            }
            else BlockGroup.Apply(id, p, (Block)b); // Setting on all clients
        }

        /// <summary>
        /// The sender has already applied the edit itself, so it is skipped along with the server.
        /// Drops and altar checks only run here, on the server.
        /// </summary>
        static void ServerApply(BlockGroup g, Vector3Int p, Block b, Block old, bool mined, ulong sender)
        {
            using (var buf = new FastBufferWriter(32, Allocator.Temp))
            {
                Write(buf, g.Id, p, b, old, mined);
                foreach (var id in NetworkManager.Singleton.ConnectedClientsIds)
                    if (id != NetworkManager.ServerClientId && id != sender)
                        Messaging.SendNamedMessage(EditMsg, id, buf, NetworkDelivery.ReliableSequenced);
            }
            // A placed wither skull may complete an altar
            if (b == Block.WitherSkull && !mined) { WitherAltar.Check(g, p); return; }
            // Placements other than skulls end here. For a mined cell, the old block decides the
            // drop; for example, mining an ore spawns its ore drop at the cell center.
            if (!mined) return;
            if (Blocks.IsOre(old)) Content.SpawnOreDrop(old, g.Center(p), g.Inside);
            else if (old == Block.Chest) Content.SpawnChestLoot(g.Center(p), g.Inside);
            else if (old == Block.WitherSkull) Content.Spawn(Content.Get("wither_skeleton_skull"), g.Center(p), -1, g.Inside || g.transform.position.y < -80f);
            // A skull resting on the mined block breaks as well
            if (g.Get(p + Vector3Int.up) == Block.WitherSkull) Edit(g, p + Vector3Int.up, Block.Air, true);
        }

        /// <summary>
        /// A client asks the server for every stored edit; the message body is empty.
        /// </summary>
        public static void RequestEdits()
        {
            if (IsServer || Messaging == null) return;
            using var buf = new FastBufferWriter(4, Allocator.Temp);
            Messaging.SendNamedMessage(AskMsg, NetworkManager.ServerClientId, buf, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Only the server answers, and only to the asking client.
        /// </summary>
        static void OnAsk(ulong sender, FastBufferReader r)
        {
            if (!IsServer) return;
            var all = BlockGroup.All.Values.Where(g => g != null)
                .SelectMany(g => g.Edits().Select(e => (g.Id, e.Key, e.Value))).ToList();
            // Each entry is one group id plus three position ints (16 bytes) and a block byte,
            // making 17 bytes. For example, 1000 edits reserve 8 + 17000 bytes, and the buffer may
            // grow to 16 MB. Fragmented delivery lets the message exceed a single packet.
            using var buf = new FastBufferWriter(8 + all.Count * 17, Allocator.Temp, 1 << 24);
            buf.WriteValueSafe(all.Count);
            foreach (var (id, p, b) in all)
            { buf.WriteValueSafe(id); buf.WriteValueSafe(p.x); buf.WriteValueSafe(p.y); buf.WriteValueSafe(p.z); buf.WriteValueSafe((byte)b); }
            Messaging.SendNamedMessage(EditsMsg, sender, buf, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Reads the count, then that many entries, in the order OnAsk wrote them.
        /// </summary>
        static void OnEdits(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out int id); r.ReadValueSafe(out int x); r.ReadValueSafe(out int y); r.ReadValueSafe(out int z); r.ReadValueSafe(out byte b);
                BlockGroup.Apply(id, new Vector3Int(x, y, z), (Block)b);
            }
        }

        // Commands from clients to the server
        public static readonly System.Collections.Generic.Dictionary<string, System.Action<ulong, FastBufferReader>> Actions = new();

        /// <summary>
        /// The action name leads the buffer, and the caller's write callback appends the arguments.
        /// Unknown names are silently ignored.
        /// </summary>
        public static void Action(string name, System.Action<FastBufferWriter> write)
        {
            using var buf = new FastBufferWriter(256, Allocator.Temp, 4096);
            buf.WriteValueSafe(name, false);
            write?.Invoke(buf);
            if (IsServer) // The server can call it directly by itself
            {
                // The host reads its own buffer back from the start. It skips the name and calls
                // the handler with sender 0, just as OnAction would.
                using var r = new FastBufferReader(buf, Allocator.Temp);
                r.ReadValueSafe(out string _, false);
                if (Actions.TryGetValue(name, out var act)) act(0, r);
                return;
            }
            Messaging.SendNamedMessage(ActionMsg, NetworkManager.ServerClientId, buf, NetworkDelivery.ReliableSequenced);
        }

        // Reply from the server to the client
        public static void Reply(ulong client, string kind, string text, int index)
        {
            // A reply addressed to the local client goes straight to Crafting without using the
            // network.
            if (client == NetworkManager.Singleton.LocalClientId) { Crafting.OnReply(kind, text, index); return; }
            using var buf = new FastBufferWriter(256, Allocator.Temp, 4096);
            buf.WriteValueSafe(kind, false);
            buf.WriteValueSafe(text, false);
            buf.WriteValueSafe(index);
            Messaging.SendNamedMessage(ReplyMsg, client, buf, NetworkDelivery.ReliableSequenced);
        }
        /// <summary>
        /// Reads kind, text and index in the order Reply wrote them.
        /// </summary>
        static void OnReply(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out string kind, false);
            r.ReadValueSafe(out string text, false);
            r.ReadValueSafe(out int index);
            Crafting.OnReply(kind, text, index);
        }

        /// <summary>
        /// Only the server dispatches actions. The handler receives a reader positioned just after
        /// the name, along with the sending client's id.
        /// </summary>
        static void OnAction(ulong sender, FastBufferReader r)
        {
            if (!IsServer) return;
            r.ReadValueSafe(out string name, false);
            if (Actions.TryGetValue(name, out var act)) act(sender, r);
        }
    }
}
