// Stand-in for the Unity engine (audio): written from what the game calls; not Unity's source.
// No sound is played: sources, clips, the listener and mixers only keep their state.
using System;

namespace UnityEngine
{
    /// <summary>No clip can be loaded here (Resources gives null), so clips only carry a name and length.</summary>
    public sealed class AudioClip : Object
    {
        public float length { get; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public bool ignoreListenerPause { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True from Play with a clip on an active, enabled source until Stop or disabling.</summary>
        public bool isPlaying => playing && clip != null;

        public void Play()
        {
            playing = clip != null && isActiveAndEnabled;
        }

        public void Stop()
        {
            playing = false;
        }

        /// <summary>Plays over the current clip without touching the source's state; silent here.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        private void OnDisable()
        {
            playing = false;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private AudioMixer()
        {
        }

        /// <summary>The groups whose path matches; no mixer asset ships, so a mixer holds none.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return Array.Empty<AudioMixerGroup>();
        }
    }

    public sealed class AudioMixerGroup : Object
    {
        private AudioMixerGroup()
        {
        }
    }
}
