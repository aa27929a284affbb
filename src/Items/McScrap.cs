/*
 * Scrap items clear their hide flags on wake and call Content.IntoShipOnClient before the base
 * start. SkullItem adds a one-use action: on the owner's button press it places a wither skull
 * block on the soul sand the holder is looking at, then consumes the copy through
 * McShopItem.UseUp.
 */
using UnityEngine;

namespace MineCompany.Items
{
    public class McScrap : GrabbableObject
    {
        private void Awake()
        {
            gameObject.hideFlags = HideFlags.None;
        }

        public override void Start()
        {
            Content.IntoShipOnClient(this);
            base.Start();
        }
    }

    /// <summary>One-shot wither summoning: place on soul sand.</summary>
    public class SkullItem : McScrap
    {
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            var holder = playerHeldBy;
            Plugin.Log.LogInfo($"[skull] used: owner {IsOwner}, down {buttonDown}, held by {(holder != null ? holder.playerUsername : "nobody")}");
            if (!IsOwner || !buttonDown || holder == null)
                return;
            // The look ray reaches 4.5 units. The out value for above is replaced below by the
            // cell directly over the hit block.
            var hit = Mining.Look(holder, 4.5f, out var g, out var b, out var above, out var ray);
            Plugin.Log.LogInfo($"[skull] looking at {(hit ? ray.collider.name : "nothing")}: group {(g != null ? g.name : "none")}, block {(g != null ? g.Get(b) : Voxel.Block.Air)}, above {(g != null ? g.Get(above) : Voxel.Block.Air)}, inside {holder.isInsideFactory}");
            if (!hit || g == null || g.Get(b) != Voxel.Block.SoulSand)
            {
                Mining.Tip("Place it on soul sand");
                return;
            }
            above = b + Vector3Int.up;
            if (g.Get(above) != Voxel.Block.Air)
            {
                Mining.Tip("There's no room on top");
                return;
            }
            // skull on sand in the open surface is just decoration; summoning happens underground, where there is cavern to put the fight in
            if (holder.isInsideFactory && !Mobs.WitherAltar.RoomFor(g.Center(above)))
            {
                Mining.Tip("Not enough room for what comes: only in the caverns", 4f);
                return;
            }
            Plugin.Log.LogInfo($"[skull] placed at {above} in {g.name}");
            // The skull block is set before the copy is used up, and both happen only after every
            // check above has passed.
            Net.Edit(g, above, Voxel.Block.WitherSkull);
            McShopItem.UseUp(holder, this);
        }
    }
}
