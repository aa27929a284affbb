/*
 * Shovel subclass that clears its hide flags on wake, calls Content.IntoShipOnClient before the
 * base start, and resolves Def from itemProperties when unset.
 */
using UnityEngine;

namespace MineCompany.Items
{
    /// <summary>Vanilla shovel used as a mining tool.</summary>
    public class McTool : Shovel
    {
        public Def Def;

        private void Awake()
        {
            gameObject.hideFlags = HideFlags.None;
        }

        public override void Start()
        {
            Content.IntoShipOnClient(this);
            base.Start();
            if (Def == null)
                Def = Content.Of(itemProperties);
        }
    }
}
