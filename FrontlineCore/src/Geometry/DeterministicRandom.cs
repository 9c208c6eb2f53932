using System;

namespace Frontline.Core.Geometry
{
    /// <summary>
    /// xoshiro256** PRNG seeded through splitmix64. Used by line displacement, which
    /// must be reproducible between peers and between runs.
    ///
    /// Why not System.Random: its algorithm and seeding have changed across .NET
    /// versions.
    /// </summary>
    public sealed class DeterministicRandom
    {
        private ulong _s0;
        private ulong _s1;
        private ulong _s2;
        private ulong _s3;

        public DeterministicRandom(ulong seed)
        {
            // SplitMix64 spreads the seed over all four state words so that no two are equal by
            // chance.
            ulong state = seed;
            _s0 = SplitMix64(ref state);
            _s1 = SplitMix64(ref state);
            _s2 = SplitMix64(ref state);
            _s3 = SplitMix64(ref state);
        }

        /// <summary>Combines several values into one well-mixed 64-bit seed.</summary>
        public static ulong Combine(ulong a, ulong b, ulong c)
        {
            ulong x = a;
            ulong h = SplitMix64(ref x);
            x ^= b * 0x9E3779B97F4A7C15UL;
            ulong r = h ^ SplitMix64(ref x);
            x ^= c * 15111065706836454659UL;
            return r ^ SplitMix64(ref x);
        }

        private static ulong SplitMix64(ref ulong state)
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong h = state;
            h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
            h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
            return h ^ (h >> 31);
        }

        /// <summary>
        /// Callers pass only 7, 17 and 45, so k is never 0, where the right shift by 64 would not
        /// be defined.
        /// </summary>
        private static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong NextULong()
        {
            ulong result = Rotl(_s1 * 5, 7) * 9;
            ulong t = _s1 << 17;
            _s2 ^= _s0;
            _s3 ^= _s1;
            _s1 ^= _s2;
            _s0 ^= _s3;
            _s2 ^= t;
            _s3 = Rotl(_s3, 45);
            return result;
        }

        /// <summary>A double in [0, 1) built from the top 53 bits.</summary>
        public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

        /// <summary>An integer in [min, max), using rejection to avoid modulo bias.</summary>
        public long Range(long min, long max)
        {
            if (max <= min)
            {
                return min;
            }
            ulong span = (ulong)(max - min);
            // Computes 2^64 mod span; values below it are rejected so that every residue is
            // equally likely.
            ulong limit = (0 - span) % span;
            ulong r;
            do
            {
                r = NextULong();
            } while (r < limit);
            return min + (long)(r % span);
        }

        /// <summary>
        /// Not rejection-sampled; when min equals max this returns min.
        /// </summary>
        public double Range(double min, double max) => min + ((max - min) * NextDouble());
    }
}
