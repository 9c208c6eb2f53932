/*
 * Synthesises the world's sounds as float sample buffers. Shot builds one-shot effects at ShotRate
 * and Loop builds repeating ambience and music at LoopRate. Noise comes from a seeded Rng, so a
 * given kind renders the same samples on every call. Most one-shots are layered Blast detonations
 * and Whoosh is its own routine. Noise loops are rendered past their length and folded back with
 * Seam, while music sums Voice partials whose frequencies fit whole cycles into the loop. Each
 * buffer is normalized to a chosen peak by Finish.
 */
using System;

namespace Frontline.Game
{
    public static class WorldSynth
    {
        /// <summary>
        /// Buffer lengths are sample counts derived from these rates; for example, 1.9 s at 44100
        /// is 83790 samples.
        /// </summary>
        public const int ShotRate = 44100;
        public const int LoopRate = 22050;
        public const int ShotCount = 7;
        public const int LoopCount = 5;

        private const double Tau = 2 * Math.PI;

        private static float Exp(float x) => (float)System.Math.Exp(x);

        private static float Sin(double x) => (float)System.Math.Sin(x);

        /// <summary>
        /// Deterministic noise: a linear congruential step over a 32-bit state, with the seed mixed
        /// by a multiply-add in the constructor.
        /// </summary>
        private sealed class Rng
        {
            private uint _s;

            public Rng(uint seed) => _s = seed * 2654435761u + 12345u;

            public float Next()
            {
                _s = _s * 1664525u + 1013904223u;
                // Keeps the top 24 bits (0..16777215) and divides by 2^23, giving a value in [-1,
                // 1); Unit maps that onto [0, 1).
                return ((_s >> 8) / 8388608f) - 1f;
            }

            public float Unit() => (Next() * 0.5f) + 0.5f;
        }

        private static float LowPassA(float hz, int rate)
        {
            // Coefficient a for a one-pole low-pass y += a·(x − y) with cutoff hz; 140 Hz at 44100
            // gives a ≈ 0.0197.
            return 1f - (float)System.Math.Exp(-Tau * hz / rate);
        }

        /// <summary>
        /// Gain that restores unit variance after a one-pole low-pass on white noise, whose output
        /// variance is a/(2 − a) of the input; for a ≈ 0.0197 this is about 10.
        /// </summary>
        private static float Level(float a) => (float)System.Math.Sqrt((2f - a) / a);

        // One detonation on the shared clock. A noise crack, a low-passed noise body whose
        // cutoff falls, a pitch-falling thump and a dull tail, so the same routine makes
        // gunfire, blasts and thuds.
        private static void Blast(float[] s, int rate, int start, int length, bool wrap,
            uint seed, float gain,
            float crack, float crackDecay,
            float body, float bodyHi, float bodyLo, float bodyDecay,
            float thump, float thumpHi, float thumpLo, float thumpDecay,
            float tail, float tailDecay)
        {
            // low is the swept body filter state, high a fixed 140 Hz filter feeding the tail, and
            // phase the thump oscillator; decays are time constants in seconds.
            var rng = new Rng(seed);
            float low = 0f, high = 0f;
            double phase = 0;
            float fLow = LowPassA(140f, rate);
            float lvl = Level(fLow);
            for (int i = 0; i < length; i++)
            {
                int at = start + i;
                // Samples past the end are dropped unless wrap is set, in which case they fold
                // back to the start, as Rumble needs for shocks near the loop end.
                if (at >= s.Length)
                {
                    if (!wrap) break;
                    at %= s.Length;
                }

                float t = (float)i / rate;
                float n = rng.Next();

                // Body cutoff starts at bodyHi and falls toward bodyLo with a time constant of 0.6
                // × bodyDecay; it is recomputed every sample, and Level(fb) keeps the noise
                // loudness steady as the cutoff moves.
                float fb = LowPassA(bodyLo + (bodyHi - bodyLo) * Exp(-t / (bodyDecay * 0.6f)), rate);
                low += fb * (n - low);
                high += fLow * (n - high);
                // Frequency is accumulated into phase rather than passed to Sin directly, so the
                // glide from thumpHi down to thumpLo has no phase jumps.
                phase += Tau * (thumpLo + (thumpHi - thumpLo) * Exp(-t / (thumpDecay * 0.5f))) / rate;

                float v = crack * n * Exp(-t / crackDecay)
                        + body * low * Level(fb) * Exp(-t / bodyDecay)
                        + thump * 1.4f * Sin(phase) * Exp(-t / thumpDecay)
                        + tail * high * lvl * Exp(-t / tailDecay);

                // A 1.5 ms ramp in (66 samples at 44100) and a 20 ms ramp out over the final
                // samples of length (882 at 44100) avoid clicks; += lets several blasts overlap in
                // one buffer.
                float edge = Math.Min(1f, t / 0.0015f) * Math.Min(1f, (length - i) / (0.02f * rate));
                s[at] += v * gain * edge;
            }
        }

        private static float[] Finish(float[] s, float drive, float peak)
        {
            // The 1e-6 floor keeps an all-silent buffer from dividing by zero.
            float m = 1e-6f;
            foreach (var v in s) m = Math.Max(m, Math.Abs(v));
            // Dividing by tanh(drive) keeps full scale at full scale after saturation: with drive
            // 1.6, 1.0 stays 1.0 while 0.5 becomes tanh(0.8)/tanh(1.6) ≈ 0.72, before the peak
            // multiply; drive 0 skips shaping.
            float norm = drive > 0f ? (float)Math.Tanh(drive) : 1f;
            for (int i = 0; i < s.Length; i++)
            {
                float v = s[i] / m;
                v = drive > 0f ? (float)Math.Tanh(v * drive) / norm : v;
                s[i] = v * peak;
            }
            return s;
        }

        public static float[] Shot(WorldSfx kind)
        {
            int rate = ShotRate;
            // Seeds are fixed per kind, and the numeric Blast arguments follow its order: gain,
            // then crack, body, thump and tail settings.
            switch (kind)
            {
                case WorldSfx.TankShot:
                {
                    var s = new float[rate];
                    Blast(s, rate, 0, s.Length, false, 11, 1.0f,
                        0.9f, 0.010f, 1.0f, 2600f, 180f, 0.14f, 0.9f, 110f, 42f, 0.20f, 0.25f, 0.35f);
                    return Finish(s, 1.6f, 0.9f);
                }
                case WorldSfx.Autocannon:
                {
                    var s = new float[(int)(0.6f * rate)];
                    // Four rounds 85 ms apart with the third pushed 6 ms late, starting at samples
                    // 0, 3748, 7761 and 11245, with gains 1.0, 0.94, 0.88 and 0.82.
                    for (int i = 0; i < 4; i++)
                    {
                        float gap = i * 0.085f + (i == 2 ? 0.006f : 0f);
                        Blast(s, rate, (int)(gap * rate), s.Length, false, (uint)(21 + i), 1.0f - i * 0.06f,
                            0.8f, 0.006f, 0.7f, 3500f, 500f, 0.035f, 0.5f, 190f, 90f, 0.04f, 0.06f, 0.12f);
                    }
                    return Finish(s, 1.2f, 0.8f);
                }
                case WorldSfx.Howitzer:
                {
                    var s = new float[(int)(1.7f * rate)];
                    Blast(s, rate, 0, s.Length, false, 31, 1.0f,
                        0.6f, 0.014f, 1.0f, 1800f, 120f, 0.26f, 1.0f, 80f, 30f, 0.34f, 0.4f, 0.6f);
                    return Finish(s, 1.8f, 0.92f);
                }
                case WorldSfx.Impact:
                {
                    var s = new float[(int)(0.9f * rate)];
                    Blast(s, rate, 0, s.Length, false, 41, 1.0f,
                        0.35f, 0.008f, 0.9f, 1200f, 140f, 0.13f, 0.7f, 90f, 38f, 0.14f, 0.20f, 0.25f);
                    return Finish(s, 1.2f, 0.8f);
                }
                case WorldSfx.Explosion:
                {
                    var s = new float[(int)(2.6f * rate)];
                    Blast(s, rate, 0, s.Length, false, 51, 1.0f,
                        0.7f, 0.020f, 1.0f, 3000f, 100f, 0.45f, 1.0f, 65f, 24f, 0.50f, 0.6f, 1.0f);
                    // shrapnel raining back over the next second: bright quick ticks
                    var rng = new Rng(52);
                    for (int i = 0; i < 45; i++)
                    {
                        // The product of two uniforms clusters ticks early in 0.12..1.42 s, and
                        // gain falls linearly with t, so a tick at 1.42 s is about 5% as loud as
                        // at t = 0.
                        float t = 0.12f + 1.3f * rng.Unit() * rng.Unit();
                        float g = 0.10f * (1f - t / 1.5f) * (0.4f + rng.Unit());
                        // Each tick is 60 ms long, with no thump or tail.
                        Blast(s, rate, (int)(t * rate), (int)(0.06f * rate), false, (uint)(60 + i), g,
                            1.0f, 0.003f, 0.6f, 5000f, 1500f, 0.010f, 0f, 100f, 100f, 0.010f, 0f, 0.01f);
                    }
                    return Finish(s, 2.0f, 0.95f);
                }
                case WorldSfx.AirBurst:
                {
                    var s = new float[(int)(1.3f * rate)];
                    Blast(s, rate, 0, s.Length, false, 71, 1.0f,
                        1.0f, 0.012f, 0.8f, 4000f, 400f, 0.12f, 0.3f, 140f, 70f, 0.08f, 0.2f, 0.4f);
                    // A second, duller burst starts 8379 samples in at 0.22 gain.
                    Blast(s, rate, (int)(0.19f * rate), s.Length, false, 72, 0.22f,
                        0.2f, 0.020f, 0.9f, 1500f, 250f, 0.20f, 0.2f, 100f, 60f, 0.10f, 0.3f, 0.4f);
                    return Finish(s, 1.2f, 0.8f);
                }
                default:
                    // Any kind without its own case, including undefined enum values, renders the
                    // launch whoosh.
                    return Whoosh();
            }
        }

        // Launch roar that falls past as the round climbs away — its own voice,
        // not a blast.
        private static float[] Whoosh()
        {
            int rate = ShotRate;
            int n = (int)(1.9f * rate);
            var s = new float[n];
            var rng = new Rng(81);
            float low = 0f, high = 0f, high2 = 0f;
            float fA = LowPassA(220f, rate);
            float lvl = Level(fA);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                float x = rng.Next();

                // a band-pass whose centre rises, then glides down, over a low-passed bed
                float fc = 700f + 2300f * Math.Min(1f, t / 0.2f) * Exp(-t / 0.9f);
                // This is a state-variable filter: a sets the centre, 0.7 is the damping, low
                // holds its low-pass state and high its band-pass output.
                float a = 2f * Sin(Math.PI * fc / rate);
                low += a * high;
                float h = x - low - 0.7f * high;
                high += a * h;
                high2 += fA * (x - high2);

                // a low tone sagging in pitch as it fades
                phase += Tau * (55f + 45f * Exp(-t / 0.05f)) / rate;

                // Both noise layers share a 30 ms fade-in and a 0.55 s decay; the low-passed layer
                // is Level-compensated so its loudness does not depend on the 220 Hz cutoff.
                float v = high * 0.8f * Math.Min(1f, t / 0.03f) * Exp(-t / 0.55f)
                        + high2 * lvl * 0.5f * Math.Min(1f, t / 0.03f) * Exp(-t / 0.55f)
                        + 0.7f * Sin(phase) * Exp(-t / 0.09f)
                        + 0.5f * x * Exp(-t / 0.008f);   // tiny report at the muzzle

                // 30 ms fade-out at the buffer end (1323 samples).
                s[i] = v * Math.Min(1f, (n - i) / (0.03f * rate));
            }
            return Finish(s, 1.2f, 0.8f);
        }

        public static float[] Loop(WorldLoop kind)
        {
            // Any value other than the four named ones falls through to the war music.
            switch (kind)
            {
                case WorldLoop.Wind: return Wind();
                case WorldLoop.Rumble: return Rumble();
                case WorldLoop.Jet: return Jet();
                case WorldLoop.MusicCalm: return Music(false);
                default: return Music(true);
            }
        }

        // Constant-power crossfade between the tail and head of a noise bed, so the
        // loop is seamless where it wraps.
        private static float[] Seam(float[] x, int n)
        {
            // Expects x.Length ≥ n and an overrun len no longer than n. head[0] becomes x[n], the
            // sample that followed head[n−1] in the continuous render, and the weight shifts fully
            // onto x[i] by the end of the overrun; the squared weights sum to 1. For Wind, n =
            // 264600 and the fade spans 22050 samples.
            int len = x.Length - n;
            var head = new float[n];
            Array.Copy(x, head, n);
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / len;
                head[i] = x[i] * (float)System.Math.Sqrt(t) + x[n + i] * (float)System.Math.Sqrt(1f - t);
            }
            return head;
        }

        // Moving air: two wandering resonances, with a whistle threaded through it.
        // Every modulation repeats exactly over the 12 s buffer, so the loop is seamless.
        private static float[] Wind()
        {
            int rate = LoopRate;
            // One extra second is rendered as Seam's overrun, because the noise and filter state
            // do not repeat over n even though the modulations do.
            int n = rate * 12;
            var s = new float[n + rate];
            var rng = new Rng(5);
            float l1 = 0f, b1 = 0f, l2 = 0f, b2 = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                double u = Tau * i / n;
                float x = rng.Next();

                // This centre stays within 150..610 Hz.
                float c1 = 380f + 160f * Sin(u) + 70f * Sin(3 * u + 1.0);
                float a1 = 2f * Sin(Math.PI * c1 / rate);
                l1 += a1 * b1;
                float h1 = x - l1 - 0.6f * b1;
                b1 += a1 * h1;

                // The second resonance swings between 900 and 1900 Hz, with heavier damping (0.9).
                float c2 = 1400f + 500f * Sin(2 * u + 2.1);
                float a2 = 2f * Sin(Math.PI * c2 / rate);
                l2 += a2 * b2;
                float h2 = x - l2 - 0.9f * b2;
                b2 += a2 * h2;

                // swell stays within 0.1..1.0 and gust within 0..1, so the upper band can vanish
                // entirely.
                float swell = 0.55f + 0.30f * Sin(2 * u + 0.7) + 0.15f * Sin(5 * u + 2.0);
                float gust = 0.5f + 0.5f * Sin(3 * u + 4.0);
                s[i] = b1 * swell + b2 * 0.22f * gust;
            }
            return Finish(Seam(s, n), 0f, 0.8f);
        }

        // Held engine drone with a faint high whine.
        private static float[] Jet()
        {
            int rate = LoopRate;
            // A 6 s loop with a half-second overrun (11025 samples) for Seam.
            int n = rate * 6;
            var s = new float[n + rate / 2];
            var rng = new Rng(7);
            float l = 0f, b = 0f, high = 0f;
            float fW = LowPassA(260f, rate);
            float lvl = Level(fW);
            for (int i = 0; i < s.Length; i++)
            {
                double u = Tau * i / n;
                float x = rng.Next();

                float c = 1300f + 200f * Sin(2 * u);
                float a = 2f * Sin(Math.PI * c / rate);
                l += a * b;
                float h = x - l - 0.8f * b;
                b += a * h;
                high += fW * (x - high);

                s[i] = (high * lvl * 0.7f + b * 0.5f) * (0.85f + 0.15f * Sin(3 * u));
            }
            var head = Seam(s, n);
            // Normalizing before the tones are added leaves them at fixed levels of 0.020 and
            // 0.012, so the result may peak up to 0.032 above 0.75.
            var final = Finish(head, 0f, 0.75f);

            // Two tones laid after the seam crossfade, at 2400 Hz and 3150 Hz, which
            // repeat exactly over the 6 s loop.
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / rate;
                final[i] += 0.020f * Sin(15079.644737231007 * t)
                          + 0.012f * Sin(19792.033717615697 * t);
            }
            return final;
        }

        // Deep subsonic wind with heavy distant shocks — the whole battle, dark.
        private static float[] Rumble()
        {
            int rate = LoopRate;
            // A 16 s loop plus a 1 s overrun; the wind bed is seamed first, so the shocks go
            // straight into the final n-sample buffer.
            int n = rate * 16;
            var s = new float[n + rate];
            var rng = new Rng(9);

            // wind under 70 Hz
            float fW = LowPassA(70f, rate);
            float wlvl = Level(fW);
            float lp = 0f;
            for (int i = 0; i < s.Length; i++) { lp += fW * (rng.Next() - lp); s[i] = lp * wlvl * 0.10f; }
            var head = Seam(s, n);

            // 20 shocks about 0.8 s apart at random depths, wrapping around the
            // loop so none is cut off at the seam.
            for (int i = 0; i < 20; i++)
            {
                // near runs from 0.25 to 1.0 with the square of depth, favouring the quiet end,
                // and deeper shocks also open the body cutoff from 450 up to 750 Hz.
                float depth = rng.Unit();
                // Starts fall between 0 and 15.8 s, and each shock lasts 3 s with wrap on, so late
                // ones spill over the seam into the start; crack is 0, so no crack layer is heard.
                float pos = i * 0.8f + 0.6f * rng.Unit();
                float near = 0.25f + 0.75f * depth * depth;
                Blast(head, rate, (int)(pos * rate), 3 * rate, true, 100u + (uint)i, near,
                    0f, 0.01f, 0.8f, 450f + 300f * depth, 70f, 0.30f + 0.4f * rng.Unit(),
                    0.9f, 60f, 26f, 0.45f, 0.5f, 0.8f);
            }

            // one-pole low-pass; the first pass only primes its state so the loop wraps cleanly
            float f2 = LowPassA(700f, rate);
            // The first pass leaves p2 at the filter's value for the loop end, so the second pass
            // starts from that state and there is no step where index n−1 meets 0.
            float p2 = 0f;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++) { p2 += f2 * (head[i] - p2); if (pass == 1) head[i] = p2; }
            return Finish(head, 0f, 0.85f);
        }

        // ---------------------------------------------------------------------- //
        // Music — slowly crossfading chords, no melody.
        // ---------------------------------------------------------------------- //

        // Three sine partials with a slow tremolo. Part 1 fades in and part 2 fades out
        // over the loop; any other part holds throughout.
        private static void Voice(float[] s, double hz, float amp, int part, int lfo, double lfoPhase)
        {
            int n = s.Length;
            // period is the loop length in seconds (32 for Music); rounding hz·period to whole
            // cycles makes f1 repeat exactly, e.g. 87.31 Hz × 32 = 2793.92 → 2794 cycles → 87.3125
            // Hz.
            double period = (double)n / LoopRate;
            double f1 = Math.Round(hz * period) / period;
            // f2 sits (lfo + 1)/period above f1, a whole-cycle detune that beats slowly; h300 and
            // h500 serve only as phase offsets in radians.
            double f2 = f1 + (lfo + 1) / period;
            double h300 = hz * 1.7, h500 = hz * 2.9;

            for (int i = 0; i < n; i++)
            {
                double t = (double)i / LoopRate;
                double p = Tau * i / n;

                // half is 1 at the loop start and end and 0 at the midpoint, so a part 1 voice is
                // silent halfway through and a part 2 voice is silent at the wrap.
                float half = 0.5f + 0.5f * (float)Math.Cos(p);
                float part12 = part == 1 ? half : part == 2 ? 1f - half : 1f;

                // The tremolo makes lfo whole cycles per loop and swings the gain between 0.3 and
                // 1.0.
                float amp2 = part12 * (0.65f + 0.35f * Sin(lfo * p + lfoPhase));

                float harm = 0.6f * Sin(Tau * f1 * t + h300)
                           + 0.4f * Sin(Tau * f2 * t + h500)
                           + 0.12f * Sin(2 * Tau * f1 * t + h500);

                s[i] += amp * amp2 * harm;
            }
        }

        private static float[] Music(bool war)
        {
            // 32 s at LoopRate, shared by both moods.
            var s = new float[LoopRate * 32];
            if (!war)
            {
                // Voices come in part 1 and part 2 pairs, so two chords trade places and trade
                // back within the loop; part 0 voices hold throughout.
                Voice(s, 110.0, 0.55f, 1, 1, 0);
                Voice(s, 87.31, 0.55f, 2, 1, 0);
                Voice(s, 55, 0.22f, 1, 2, 1);
                Voice(s, 43.65, 0.22f, 2, 2, 1);
                Voice(s, 164.81, 0.35f, 1, 3, 2);
                Voice(s, 130.81, 0.35f, 2, 3, 2);
                Voice(s, 220, 0.30f, 0, 2, 0.5);
                Voice(s, 261.63, 0.25f, 0, 3, 3.1);
                Voice(s, 329.63, 0.22f, 0, 1, 4.2);

                Voice(s, 493.88, 0.08f, 1, 5, 1.3);
                Voice(s, 440.00, 0.08f, 2, 5, 1.3);
                Voice(s, 659.26, 0.05f, 0, 7, 2.6);

                return Finish(s, 0f, 0.7f);
            }

            {
                // War: darker chords over a doubled low drum hit every two seconds

                Voice(s, 73.42, 0.6f, 1, 1, 0);
                Voice(s, 58.27, 0.6f, 2, 1, 0);
                Voice(s, 110.0, 0.35f, 1, 2, 1);
                Voice(s, 87.31, 0.35f, 2, 2, 1);
                Voice(s, 146.83, 0.30f, 0, 3, 2);
                Voice(s, 174.61, 0.28f, 0, 2, 3.1);
                Voice(s, 220, 0.20f, 1, 3, 0.5);
                Voice(s, 233.08, 0.20f, 2, 3, 0.5);

                Voice(s, 329.63, 0.07f, 1, 5, 1.3);
                Voice(s, 293.66, 0.07f, 2, 5, 1.3);

                for (int b = 0; b < 16; b++)
                {
                    for (int side = 0; side < 2; side++)
                    {
                        // Each two-second beat has a hit at 0.5 and a softer one at 0.3 arriving
                        // 0.36 s (7938 samples) later; the modulo index keeps any overrun inside
                        // the buffer.
                        int at = (int)((b * 2 + side * 0.36f) * LoopRate);
                        float amp = side == 0 ? 0.5f : 0.3f;
                        double ph = 0;
                        for (int i = 0; i < LoopRate; i++)
                        {
                            float t = (float)i / LoopRate;
                            // Pitch falls from 58 Hz toward 38 Hz with a 60 ms time constant,
                            // under a 4 ms attack and a 0.22 s decay.
                            ph += Tau * (38 + 20 * Exp(-t / 0.06f)) / LoopRate;
                            s[(at + i) % s.Length] += amp * Sin(ph) * Math.Min(1f, t / 0.004f) * Exp(-t / 0.22f);
                        }
                    }
                }
                // The drums and chords are normalized together, so the loudest summed sample lands
                // at 0.7.
                return Finish(s, 0f, 0.7f);
            }
        }
    }
}
