/*
 * Plays a short sound for each typed dialogue character, with one clip for normal text and one for
 * radio text. Awake resolves the AudioSource and registers it with AudioManager. After that,
 * PlayCharacter builds a cue for the requested type and sends it through AudioManager.PlayOneShot
 * on that source. A minimum interval in unscaled time thins out rapid calls. Each missing-setup
 * warning is logged once per component through its own flag.
 */
using UnityEngine;

namespace ZombieDefense
{
    [DisallowMultipleComponent]
    public sealed class DialogueAudioPlayer : MonoBehaviour
    {
        [SerializeField] private AudioSource audioSource;
        [SerializeField, Min(0f)] private float normalTextVolume = 1f;
        [SerializeField, Min(0f)] private float radioTextVolume = 1f;
        [SerializeField] private AudioClip normalTextClip;
        [SerializeField] private AudioClip radioTextClip;
        [SerializeField] private AudioRandomizationData normalTextRandomization =
            new AudioRandomizationData();
        [SerializeField] private AudioRandomizationData radioTextRandomization =
            new AudioRandomizationData();
        [SerializeField, Min(0f)] private float minimumInterval = 0.03f;

        /// <summary>
        /// Negative infinity makes the first check in PlayCharacter always pass: now minus negative
        /// infinity is positive infinity, which is never below minimumInterval.
        /// </summary>
        private float lastPlayTime = float.NegativeInfinity;
        private bool missingAudioSourceWarningReported;
        private bool missingNormalClipWarningReported;
        private bool missingRadioClipWarningReported;

        private void Awake()
        {
            // An AudioSource assigned in the inspector wins; only when none is assigned does it
            // fall back to one on the same GameObject.
            if (audioSource == null)
                audioSource = GetComponent<AudioSource>();

            if (audioSource == null)
            {
                ReportMissingAudioSource();
                return;
            }

            // Registration happens only when a source was found. Without one the early return
            // skips it, and every later PlayCharacter call stops at its own null check.
            AudioManager.Instance.RegisterSource(
                audioSource,
                GameAudioBus.Se,
                0f,
                true);
        }

        public void PlayCharacter(DialogueSoundType type)
        {
            if (type == DialogueSoundType.Silent)
                return;

            if (audioSource == null)
            {
                ReportMissingAudioSource();
                return;
            }

            // A fresh cue is built on each call, before the throttle test, so even calls that the
            // interval later drops still run GetCue.
            AudioCueData cue = GetCue(type);
            if (cue == null || cue.Clip == null)
            {
                ReportMissingClip(type);
                return;
            }

            // Unscaled time keeps the throttle working while Time.timeScale is zero. With the
            // default interval of 0.03, a sound at 1.00 makes a call at 1.02 return silently (0.02
            // < 0.03), while a call at 1.04 plays.
            float now = Time.unscaledTime;
            if (now - lastPlayTime < minimumInterval)
                return;

            AudioManager.Instance.PlayOneShot(audioSource, cue);
            // The timestamp moves only when a sound actually plays, so dropped calls do not extend
            // the quiet window.
            lastPlayTime = now;
        }

        private AudioCueData GetCue(DialogueSoundType type)
        {
            switch (type)
            {
                case DialogueSoundType.Normal:
                    // A null randomization field falls back to a newly created default instance,
                    // so CreateCue always has an object to run on.
                    AudioRandomizationData normal = normalTextRandomization ??
                        new AudioRandomizationData();
                    return normal.CreateCue(normalTextClip, normalTextVolume);
                case DialogueSoundType.Radio:
                    AudioRandomizationData radio = radioTextRandomization ??
                        new AudioRandomizationData();
                    return radio.CreateCue(radioTextClip, radioTextVolume);
                // Silent is filtered out before GetCue is reached, so only enum values outside the
                // three listed end up here and get no cue.
                default:
                    return null;
            }
        }

        private void ReportMissingAudioSource()
        {
            if (missingAudioSourceWarningReported)
                return;

            missingAudioSourceWarningReported = true;
            Debug.LogWarning(
                "DialogueAudioPlayer AudioSource is missing. Text SE will not play.",
                this);
        }

        private void ReportMissingClip(DialogueSoundType type)
        {
            // Normal and Radio each have their own once-only flag. Any other type has no flag, so
            // its warning is written on every call.
            if (type == DialogueSoundType.Normal)
            {
                if (missingNormalClipWarningReported)
                    return;

                missingNormalClipWarningReported = true;
            }
            else if (type == DialogueSoundType.Radio)
            {
                if (missingRadioClipWarningReported)
                    return;

                missingRadioClipWarningReported = true;
            }

            Debug.LogWarning(
                $"Dialogue text SE clip is missing: SoundType={type}",
                this);
        }
    }

    /// <summary>Voice blip played per typed character; Silent plays nothing.</summary>
    public enum DialogueSoundType
    {
        Normal,
        Radio,
        Silent
    }
}
