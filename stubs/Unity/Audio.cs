// Stand-in for UnityEngine's audio: AudioClip keeps its samples; AudioSource.PlayOneShot records the clip in the world's
// "clips heard" list (StandIn.Unity.EngineWorld.ClipsHeard, with its output group in GroupsHeard) instead of mixing it; AudioListener; Audio.AudioMixerGroup (a name).
using System;
using StandIn.Unity;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int channels { get; private set; }

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, channels = channels, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples starting at the given sample frame.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, _data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, _data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }

        /// <summary>Records the clip as heard (when the source is active and enabled, like the engine plays it).</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            _world.ClipsHeard.Add(clip);
            _world.GroupsHeard.Add(outputAudioMixerGroup);
        }
    }

    public sealed class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
