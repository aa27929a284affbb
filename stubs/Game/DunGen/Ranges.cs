// Stand-in for DunGen's IntRange and FloatRange (DunGen, ships with the game). Plain: a min and a max.
using System;

namespace DunGen
{
    [Serializable]
    public class IntRange
    {
        public int Min;
        public int Max;

        public IntRange(int min, int max) { Min = min; Max = max; }

        // Inclusive of both ends.
        public int GetRandom(Random random) => random.Next(Math.Min(Min, Max), Math.Max(Min, Max) + 1);

        public override string ToString() => $"{Min} - {Max}";
    }

    [Serializable]
    public class FloatRange
    {
        public float Min;
        public float Max;

        public FloatRange(float min, float max) { Min = min; Max = max; }

        public override string ToString() => $"{Min} - {Max}";
    }
}
