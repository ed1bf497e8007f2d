// Stand-in for Unity.Mathematics.Random (Unity is not available here): a seeded random-number state;
// the code only names the type.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            state = seed;
        }
    }
}
