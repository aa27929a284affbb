// Stand-in for DunGen's Tile component and TileRepeatMode (DunGen). Plain: its settings, and world bounds worked out from
// its transform and its local bounds (the override, else what the generator measured, else a default room).
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public enum TileRepeatMode
    {
        Allow,
        DisallowImmediate,
        Disallow,
    }

    public class Tile : MonoBehaviour
    {
        public bool AllowRotation = true;
        public TileRepeatMode RepeatMode = TileRepeatMode.Allow;
        public bool OverrideAutomaticTileBounds;
        public Bounds TileBoundsOverride = new Bounds(Vector3.zero, Vector3.one);

        // The doorways the tile's author listed (the proxy reads these), and those filed as entrances and exits.
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> Entrances = new List<Doorway>();
        public List<Doorway> Exits = new List<Doorway>();

        // Filled by the generator on a placed tile.
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public List<Doorway> UnusedDoorways = new List<Doorway>();

        // Local bounds the generator measured from the renderers when there is no override.
        public Bounds? MeasuredLocalBounds;

        public Bounds LocalBounds => OverrideAutomaticTileBounds ? TileBoundsOverride
            : MeasuredLocalBounds ?? new Bounds(new Vector3(0f, 4f, 0f), new Vector3(20f, 8f, 20f));

        // World-space bounds: the local box's eight corners through the transform.
        public Bounds Bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 min = local.min, max = local.max;
                var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return world;
            }
        }
    }
}
