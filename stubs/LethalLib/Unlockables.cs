// Stand-in for LethalLib's Unlockables module (LethalLib.Modules).
// A small working replacement: registered unlockables are appended to StartOfRound.unlockablesList when the game starts.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    /// <summary>
    /// RegisterUnlockable stores each call's unlockable, store type, terminal nodes and price
    /// unchanged as one entry in registeredUnlockables, in call order, then calls
    /// ContentPatches.Install.
    /// </summary>
    public enum StoreType
    {
        None,
        ShipUpgrade,
    }

    public static class Unlockables
    {
        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public StoreType StoreType;
            public TerminalNode buyNode1;
            public TerminalNode buyNode2;
            public TerminalNode itemInfo;
            public int price;
        }

        public static readonly List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None,
            TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            registeredUnlockables.Add(new RegisteredUnlockable
            {
                unlockable = unlockable, StoreType = storeType, buyNode1 = buyNode1, buyNode2 = buyNode2,
                itemInfo = itemInfo, price = price,
            });
            ContentPatches.Install();
        }
    }
}
