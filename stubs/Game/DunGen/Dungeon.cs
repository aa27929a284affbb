// Stand-in for DunGen's Dungeon component (DunGen): the generated dungeon's root, with its tiles and connections.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();
        public List<Tile> MainPathTiles = new List<Tile>();
        public List<DoorwayConnection> Connections = new List<DoorwayConnection>();
        // Connector (door) instances the generator placed.
        public List<GameObject> Doors = new List<GameObject>();
    }
}
