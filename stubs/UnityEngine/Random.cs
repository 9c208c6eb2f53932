// Stand-in for Unity's UnityEngine.Random: a xorshift128 generator with a fixed seed, so each run draws the same numbers.
namespace UnityEngine
{
    public static class Random
    {
        static uint _x = 123456789, _y = 362436069, _z = 521288629, _w = 88675123;

        static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
            return _w;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [min, max): max is excluded; min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
        }
    }
}
