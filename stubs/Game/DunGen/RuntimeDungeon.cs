// Stand-in for DunGen's RuntimeDungeon component (DunGen): holds a DungeonGenerator and runs it.
using UnityEngine;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public bool GenerateOnStart = true;
        public GameObject Root;

        // Only generates on Start when a flow is set and nothing was generated yet.
        private void Start()
        {
            if (GenerateOnStart && Generator.DungeonFlow != null && Generator.CurrentDungeon == null) Generate();
        }

        public void Generate()
        {
            if (Root != null) Generator.Root = Root;
            Generator.Generate();
        }
    }
}
