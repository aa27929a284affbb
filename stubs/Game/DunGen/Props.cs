// Stand-in for DunGen's prop components GlobalProp and LocalPropSet (DunGen). Plain data; the generator keeps as many
// of each global prop group as the flow's GlobalProps allow.
using UnityEngine;

namespace DunGen
{
    public class GlobalProp : MonoBehaviour
    {
        public int PropGroupID;
        public float MainPathWeight = 1f;
        public float BranchPathWeight = 1f;
    }

    public class LocalPropSet : MonoBehaviour
    {
        public GameObjectChanceTable Props = new GameObjectChanceTable();
        public IntRange PropCount = new IntRange(1, 1);
    }
}
