// Stand-in for Unity's audio: clips hold their samples and sources keep time against Time.unscaledTime as if
// an output device played them; nothing is audible.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs a positive length, channel count and frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        internal int samples { get; private set; }
        internal int channels { get; private set; }
        internal int frequency { get; private set; }

        /// <summary>The length in seconds.</summary>
        public float length => (float)samples / frequency;

        /// <summary>Copies interleaved samples in from offsetSamples, wrapping round to the start as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float _startedAt = float.NaN;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>True from Play until the clip has run its length at the current pitch; a looping clip runs until Stop.</summary>
        public bool isPlaying
        {
            get
            {
                if (float.IsNaN(_startedAt) || clip == null) return false;
                if (loop || pitch == 0f) return true;
                return Time.unscaledTime - _startedAt < clip.length / Math.Abs(pitch);
            }
        }

        public void Play() => _startedAt = Time.unscaledTime;

        public void Stop() => _startedAt = float.NaN;

        /// <summary>Plays a clip once over whatever is playing, at volume times volumeScale; it does not change clip or isPlaying.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The master volume of all sound.</summary>
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
