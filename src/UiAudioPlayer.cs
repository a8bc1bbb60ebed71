/*
 * Plays UI cues through an AudioSource that Awake creates on a child object. Each cue is looked up
 * in the default UiAudioCatalog and passed to AudioManager. Awake must run before Play, and
 * AudioManager.Instance must exist by then.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Plays UI SE through the AudioManager UI AudioSource.
    /// Missing clips are non-fatal and reported once per cue.
    /// </summary>
    public sealed class UiAudioPlayer : MonoBehaviour
    {
        /// <summary>
        /// HashSet.Add returns false for a cue that is already present, so each missing cue logs
        /// its warning only once for the life of this component.
        /// </summary>
        private readonly HashSet<UiAudioCue> reportedMissingCues = new HashSet<UiAudioCue>();

        private AudioSource audioSource;
        private UiAudioCatalog catalog;

        private void Awake()
        {
            GameObject sourceObject = new GameObject("UI AudioSource");
            // Passing false keeps the new child at its local origin under this object.
            sourceObject.transform.SetParent(transform, false);
            audioSource = AudioManager.Instance.CreateSource(sourceObject, GameAudioBus.Se, 0f, true);
            catalog = UiAudioCatalog.LoadDefault();
        }

        public void Play(UiAudioCue cue)
        {
            // A null catalog and a cue without a clip both take the warning path.
            AudioCueData sound = catalog != null ? catalog.GetCue(cue) : null;
            if (sound == null || sound.Clip == null)
            {
                if (reportedMissingCues.Add(cue))
                {
                    Debug.LogWarning($"UI audio is unavailable: Cue={cue}");
                }

                return;
            }

            AudioManager.Instance.PlayOneShot(audioSource, sound);
        }
    }
}
