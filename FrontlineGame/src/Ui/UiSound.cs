using System;
using System.IO;
using UnityEngine;

namespace Frontline.Game.Ui
{
    /// <summary>UI sounds: deterministic PCM synthesis (no committed audio assets), one shared voice,
    /// volume = Sound setting. Silent under screenshot/soak args. Volume 0 records the event but skips
    /// playback and keeps the per-sound rate limit (no burst at the next non-zero setting).</summary>
    public static class UiSound
    {
        private const int Rate = 44100;
        private static AudioSource _source;
        private static AudioClip[] _clips;
        /// <summary>
        /// Every array of nine is indexed by the UiSfx value; a new sound must extend all of them
        /// and the loops that use 9.
        /// </summary>
        private static readonly float[] LastPlayed = new float[9];
        private static readonly float[] MinGap = { 0.05f, 0.03f, 0.03f, 0.08f, 0.08f, 0.1f, 0.15f, 0.4f, 2f };
        private static readonly float[] Gain = { 0.35f, 0.8f, 0.7f, 0.7f, 0.6f, 0.9f, 0.9f, 0.5f, 1f };
        public static readonly int[] Played = new int[9];

        public static float Volume => Mathf.Clamp01(GameSettings.Get("sound", 60) / 100f);

        /// <summary>Decay envelope with soft attack (1 ms ramp kills clicks).</summary>
        private static float Env(float t, float attack, float decay) =>
            Mathf.Min(1f, t / attack) * Mathf.Exp(-t / decay);

        /// <summary>PCM for one sound (deterministic: the only noise source is a fixed-seed LCG).</summary>
        public static float[] Synthesize(UiSfx kind)
        {
            float dur = kind switch
            {
                UiSfx.Hover => 0.03f, UiSfx.Click => 0.07f, UiSfx.Toggle => 0.06f, UiSfx.Open => 0.16f,
                UiSfx.Close => 0.12f, UiSfx.Confirm => 0.2f, UiSfx.Error => 0.2f, UiSfx.Notify => 0.12f,
                _ => 0.7f
            };
            var n = (int)(dur * Rate);
            var data = new float[n];
            double phase = 0;
            // Fixed seed makes the Click noise identical on every synthesis.
            uint seed = 2654435769u;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, u = i / (float)n;
                // frequency [Hz] and amplitude per sound
                float f, amp;
                float extra = 0f;   // additive layer (click transient)
                switch (kind)
                {
                    case UiSfx.Hover: f = 2100; amp = 0.22f * Env(t, 0.002f, 0.008f); break;
                    case UiSfx.Click:
                        f = Mathf.Lerp(1500, 850, u); amp = 0.5f * Env(t, 0.001f, 0.018f);
                        seed = seed * 1664525 + 1013904223;
                        // Takes the top 23 bits as a value in [-1, 1), decaying linearly to
                        // silence over the first 4 ms.
                        extra = t < 0.004f ? ((seed >> 9) / 4194304f - 1f) * 0.25f * (1f - t / 0.004f) : 0f;
                        break;
                    // Two blips: the second half uses a restarted envelope and a higher pitch.
                    // Confirm uses the same scheme with a 45% split.
                    case UiSfx.Toggle: f = u < 0.5f ? 1050 : 1400; amp = 0.4f * Env(u < 0.5f ? t : t - dur * 0.5f, 0.002f, 0.014f); break;
                    case UiSfx.Open: f = Mathf.Lerp(480, 1150, u * u); amp = 0.38f * Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.6f)); break;
                    case UiSfx.Close: f = Mathf.Lerp(950, 430, u); amp = 0.34f * Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.5f)); break;
                    case UiSfx.Confirm: f = u < 0.45f ? 880 : 1320; amp = 0.42f * Env(u < 0.45f ? t : t - dur * 0.45f, 0.003f, 0.05f); break;
                    // Amplitude is gated off between 40% and 55% of the sound, giving two pulses.
                    case UiSfx.Error: f = 196; amp = 0.5f * (u < 0.4f || u > 0.55f ? 1f : 0f) * Mathf.Sin(Mathf.PI * u); break;
                    case UiSfx.Notify: f = 1568; amp = 0.3f * Env(t, 0.004f, 0.035f); break;            // G6 bell
                    // The fallback alternates 698/932 Hz every 175 ms; the 0.7 s duration above
                    // also applies to it.
                    default: f = ((int)(t / 0.175f)) % 2 == 0 ? 698 : 932; amp = 0.45f * Mathf.Min(1f, Mathf.Min(u / 0.03f, (1f - u) / 0.15f)); break; // alert oscillation
                }
                // Phase is accumulated rather than computed as f*t, so frequency sweeps stay
                // continuous without jumps.
                phase += 2 * Math.PI * f / Rate;
                float tone = (float)Math.Sin(phase);
                if (kind == UiSfx.Error || kind == UiSfx.Alert) tone = 0.6f * tone + 0.25f * (float)Math.Sin(2 * phase) + 0.15f * (float)Math.Sin(3 * phase); // add 2nd and 3rd harmonics
                // Fades the last 176 samples (4 ms at 44.1 kHz) to zero.
                float fadeOut = Mathf.Min(1f, (n - i) / (Rate * 0.004f));                                // 4 ms tail (anti-click)
                data[i] = Mathf.Clamp((tone * amp + extra) * fadeOut, -1f, 1f);
            }
            return data;
        }

        private static void Ensure()
        {
            if (_source != null) return;
            var go = new GameObject("UiSound");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            bool shooting = Array.IndexOf(Environment.GetCommandLineArgs(), "-frontline-shots") >= 0 ||
                            Array.IndexOf(Environment.GetCommandLineArgs(), "-frontline-soak") >= 0;
            if (UnityEngine.Object.FindAnyObjectByType<AudioListener>() == null)
                go.AddComponent<AudioListener>();
            // Mutes all audio globally, not only UI sounds.
            if (shooting) AudioListener.volume = 0f;    // belt-and-suspenders: tools never make sound
            _clips = new AudioClip[9];
            for (int i = 0; i < 9; i++)
            {
                var data = Synthesize((UiSfx)i);
                _clips[i] = AudioClip.Create("ui-" + ((UiSfx)i).ToString().ToLowerInvariant(), data.Length, 1, Rate, false);
                _clips[i].SetData(data, 0);
                // Starting at -10 means the first play of each sound is never rate-limited.
                LastPlayed[i] = -10f;
            }
        }

        public static void Init() => Ensure();     // build the voice + listener early (noop after first call)

        /// <summary>Fire a sound if the kind's rate limit passed; records the event, swallows the AudioSource call at vol 0.</summary>
        public static void Play(UiSfx kind)
        {
            Ensure();
            int idx = (int)kind;
            float now = Time.unscaledTime;
            // Calls within the minimum gap are dropped entirely and not counted.
            if (now - LastPlayed[idx] < MinGap[idx]) return;
            LastPlayed[idx] = now;
            Played[idx]++;
            float v = Volume * Gain[idx];
            // Below 0.001 the sound is counted and its timestamp recorded, but nothing plays.
            if (v > 0.001f) _source.PlayOneShot(_clips[idx], v);
        }

        /// <summary>Soak/debug: write the nine WAVs to a directory (PCM16 mono).</summary>
        public static void DumpWavs(string dir)
        {
            Directory.CreateDirectory(dir);
            for (int i = 0; i < 9; i++)
                WriteWav(Path.Combine(dir, "ui-" + ((UiSfx)i).ToString().ToLowerInvariant() + ".wav"),
                    Synthesize((UiSfx)i), Rate);
        }

        public static void WriteWav(string path, float[] data, int rate)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(new[] { 'R', 'I', 'F', 'F' });
            // RIFF size is 36 header bytes plus 2 bytes per 16-bit sample.
            w.Write(36 + data.Length * 2);
            w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate);
            // Byte rate is rate * 2 and block align is 2 for mono 16-bit; mono is hard-coded.
            w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(data.Length * 2);
            foreach (float s in data) w.Write((short)Mathf.RoundToInt(Mathf.Clamp(s, -1f, 1f) * 32767f));
        }
    }
}
