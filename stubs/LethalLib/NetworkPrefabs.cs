// Stand-in for LethalLib's NetworkPrefabs module (LethalLib.Modules).
// A small working replacement: prefabs are made as prefab assets (so they never run) and added to
// NetworkManager.Singleton.NetworkConfig.Prefabs when the game's network manager starts.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>Every prefab registered so far, in order.</summary>
        public static readonly List<GameObject> Prefabs = new List<GameObject>();

        /// <summary>A new prefab with a NetworkObject, registered as a network prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = EngineLoop.CreatePrefab(name);
            // A stable id from the name, so every peer agrees on it.
            prefab.AddComponent<NetworkObject>().GlobalObjectIdHash = Hash(name);
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        private static uint Hash(string text)
        {
            uint h = 2166136261;
            foreach (char c in text) { h ^= c; h *= 16777619; }
            return h;
        }

        /// <summary>Keeps the prefab for the network manager; registering the same one twice does nothing.</summary>
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || Prefabs.Contains(prefab)) return;
            Prefabs.Add(prefab);
            ContentPatches.Install();
            // The game may already be running: then it goes in straight away.
            ContentPatches.AddPrefabs();
        }
    }
}
