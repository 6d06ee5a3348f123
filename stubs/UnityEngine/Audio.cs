// Stand-in for Unity's audio (UnityEngine.AudioModule): clips hold their samples, sources hold their settings; nothing
// is heard.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        int frequency = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        // The engine's non-public clip construction, which plugins reach by reflection: an empty clip, then its format,
        // then the interleaved samples.
        static AudioClip Construct_Internal() => new AudioClip();
        void CreateUserSound(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            this.name = name; samples = Math.Max(0, lengthSamples); this.channels = Math.Max(1, channels); this.frequency = frequency;
            data = new float[samples * this.channels];
        }
        static bool SetData(AudioClip clip, float[] data, int numsamples, int samplesOffset)
        {
            if (!clip || data == null || samplesOffset < 0 || numsamples < 0) return false;
            int count = Math.Min(data.Length, numsamples * clip.channels), at = samplesOffset * clip.channels;
            if (at + count > clip.data.Length) return false;
            Array.Copy(data, 0, clip.data, at, count);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public void Play() { }
        public void Stop() { }
    }
}
