// Stand-in for DunGen's TileProxy and DoorwayProxy (DunGen): the generator's view of a tile prefab before it is placed.
// The constructor is a Harmony target (src/Nether/FortressFlow.cs), so it stays NoInlining with the game's signature.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen
{
    public class TileProxy
    {
        public Tile PrefabTile;
        // Private in the game (src reads it through reflection); public here.
        public List<DoorwayProxy> doorways = new List<DoorwayProxy>();
        public List<DoorwayProxy> Doorways => doorways;
        public List<DoorwayProxy> Entrances = new List<DoorwayProxy>();
        public List<DoorwayProxy> Exits = new List<DoorwayProxy>();

        // One proxy per doorway the tile lists in AllDoorways (tiles built at run time list none), disabled where the
        // predicate refuses it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TileProxy(GameObject prefab, Func<Doorway, int, bool> allowedDoorwayPredicate = null)
        {
            PrefabTile = prefab != null ? prefab.GetComponent<Tile>() : null;
            if (PrefabTile == null) return;
            for (int i = 0; i < PrefabTile.AllDoorways.Count; i++)
            {
                Doorway d = PrefabTile.AllDoorways[i];
                if (d == null) continue;
                var proxy = new DoorwayProxy(this, i, d, d.transform.localPosition, d.transform.localRotation);
                if (allowedDoorwayPredicate != null && !allowedDoorwayPredicate(d, i)) proxy.IsDisabled = true;
                doorways.Add(proxy);
                if (PrefabTile.Entrances.Contains(d)) Entrances.Add(proxy);
                if (PrefabTile.Exits.Contains(d)) Exits.Add(proxy);
            }
        }
    }

    public class DoorwayProxy
    {
        public bool IsDisabled { get; internal set; }

        public DoorwayProxy(TileProxy tileProxy, int index, Doorway doorwayComponent, Vector3 localPosition, Quaternion localRotation) { }
    }
}
