// Stand-in for Unity's audio types (UnityEngine.AudioModule): AudioSource, AudioClip, AudioListener. They keep their values and play nothing.
using System;
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] src, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(src.Length, data.Length - start);
            if (n <= 0) return false;
            Array.Copy(src, 0, data, start, n); return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        float vol = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public float time { get; set; }
        // Without a mixer a clip never ends by itself: a source plays until stopped.
        public bool isPlaying => playing && clip != null;
        public void Play() { playing = true; time = 0f; }
        /// <summary>
        /// Both overloads do nothing here, whereas Unity plays the given clip once through this
        /// source without replacing its clip.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public void Stop() { playing = false; time = 0f; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
