// Stand-in for DunGen's UnityNavMeshAdapter (DunGen.Adapters). Plain: its settings only; there is no nav mesh to bake.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen.Adapters
{
    public class UnityNavMeshAdapter : MonoBehaviour
    {
        public enum RuntimeNavMeshBakeMode
        {
            AddIfNoSurfaceExists,
            FullDungeonBake,
        }

        [Serializable]
        public class NavMeshAgentLinkInfo { }

        public RuntimeNavMeshBakeMode BakeMode = RuntimeNavMeshBakeMode.AddIfNoSurfaceExists;
        public LayerMask LayerMask;
        public bool AddNavMeshLinksBetweenRooms = true;
        public float NavMeshLinkDistanceFromDoorway = 2.5f;
        public bool AutoGenerateFullRebakeSurfaces = true;
        public List<NavMeshAgentLinkInfo> NavMeshAgentTypes = new List<NavMeshAgentLinkInfo>();
    }
}
