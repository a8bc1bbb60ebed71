/*
 * Wraps a clip in a cue with the given base volume and plays it once through the shared audio
 * manager. A null clip is ignored.
 */
using UnityEngine;

namespace ZombieDefense
{
    internal static class RuntimeAudioOneShot
    {
        public static void Play(AudioClip clip, string objectName, float baseVolume = 1f)
        {
            if (clip == null) return;
            var cue = new AudioCueData(clip, baseVolume, false, 0.95f, 1.05f, false, 0.9f, 1.1f);
            AudioManager.Instance.PlayOneShot(cue, objectName, Vector3.zero, 0f, false);
        }
    }
}
