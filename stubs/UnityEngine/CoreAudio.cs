// Stand-in for the Unity engine's audio (UnityEngine, UnityEngine.Audio): AudioSource, AudioClip,
// AudioMixerGroup. Plain: nothing is heard; sources keep their settings and isPlaying follows Play/Stop.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioType { OGGVORBIS = 14 }

    public sealed class AudioClip : Object
    {
        float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
            c.m_data = new float[Math.Max(0, lengthSamples * channels)];
            return c;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, Math.Min(offsetSamples * channels, m_data.Length), Math.Min(data.Length, Math.Max(0, m_data.Length - offsetSamples * channels)));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop in this stub, unlike Unity, where it turns false once a
        /// non-looping clip has finished, and time is never advanced.
        /// </summary>
        public void Play() { isPlaying = clip != null; time = 0f; }
        public void Stop() { isPlaying = false; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which plays the clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }


}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
