// Stand-in for DunGen's Doorway component, DoorwaySocket and DoorwayConnection (DunGen). Plain data; the generator fills
// in the tile and the door instance.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Doorway : MonoBehaviour
    {
        // Private in the game (src writes it through reflection); public here.
        public DoorwaySocket socket;
        public DoorwaySocket Socket => socket;

        public List<GameObjectWeight> ConnectorPrefabWeights = new List<GameObjectWeight>();
        public List<GameObjectWeight> BlockerPrefabWeights = new List<GameObjectWeight>();
        public List<GameObject> ConnectorSceneObjects = new List<GameObject>();
        public List<GameObject> BlockerSceneObjects = new List<GameObject>();
        public int DoorPrefabPriority;

        // Set by the generator on placed tiles.
        public Tile tile;
        public Tile Tile { get => tile != null ? tile : GetComponentInParent<Tile>(); set => tile = value; }
        public GameObject UsedDoorPrefabInstance;
    }

    public class DoorwaySocket : ScriptableObject
    {
        // Private in the game (src writes it through reflection); public here.
        public Vector2 size = new Vector2(1f, 2f);
        public Vector2 Size => size;
    }

    // Two doorways the generator joined.
    public class DoorwayConnection
    {
        public Doorway A;
        public Doorway B;

        public DoorwayConnection(Doorway a, Doorway b) { A = a; B = b; }
    }
}
