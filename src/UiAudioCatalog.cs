/*
 * Holds a clip, a base volume and randomization settings for each UI cue in an asset loaded from a
 * fixed Resources path. GetClip returns only the clip. GetCue combines clip, volume and
 * randomization into an AudioCueData through AudioRandomizationData.CreateCue. UiAudioPlayer calls
 * GetCue and handles a missing clip itself.
 */
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Resource-backed catalog for UI SE.
    /// </summary>
    [CreateAssetMenu(fileName = "UiAudioCatalog", menuName = "Zombie Defense/UI Audio Catalog")]
    public sealed class UiAudioCatalog : ScriptableObject
    {
        /// <summary>
        /// LoadDefault passes this path to Resources.Load, which returns null if no catalog asset
        /// exists there.
        /// </summary>
        public const string DefaultResourcePath = "UiAudio/DefaultUiAudioCatalog";

        [SerializeField]
        private AudioClip open;

        [SerializeField]
        private AudioClip close;

        [SerializeField]
        private AudioClip cursor;

        [SerializeField]
        private AudioClip decide;

        [SerializeField]
        private AudioClip cancel;

        [Header("Base Volume")]
        [SerializeField]
        [Min(0f)]
        private float openVolume = 1f;

        [SerializeField]
        [Min(0f)]
        private float closeVolume = 1f;

        [SerializeField]
        [Min(0f)]
        private float cursorVolume = 1f;

        [SerializeField]
        [Min(0f)]
        private float decideVolume = 1f;

        [SerializeField]
        [Min(0f)]
        private float cancelVolume = 1f;

        [Header("Randomization")]
        [SerializeField]
        private AudioRandomizationData openRandomization = new AudioRandomizationData();

        [SerializeField]
        private AudioRandomizationData closeRandomization = new AudioRandomizationData();

        [SerializeField]
        private AudioRandomizationData cursorRandomization = new AudioRandomizationData();

        [SerializeField]
        private AudioRandomizationData decideRandomization = new AudioRandomizationData();

        [SerializeField]
        private AudioRandomizationData cancelRandomization = new AudioRandomizationData();

        public static UiAudioCatalog LoadDefault()
        {
            return Resources.Load<UiAudioCatalog>(DefaultResourcePath);
        }

        /// <summary>
        /// Unlisted cue values return null.
        /// </summary>
        public AudioClip GetClip(UiAudioCue cue)
        {
            switch (cue)
            {
                case UiAudioCue.Open:
                    return open;
                case UiAudioCue.Close:
                    return close;
                case UiAudioCue.Cursor:
                    return cursor;
                case UiAudioCue.Decide:
                    return decide;
                case UiAudioCue.Cancel:
                    return cancel;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 指定された UI SE に対応する cue 設定を返す。
        /// clip は UiAudioPlayer 側で確認するため、ここでは null にしない。
        /// </summary>
        public AudioCueData GetCue(UiAudioCue cue)
        {
            // Each cue pairs its own randomization, clip and volume. An unlisted cue returns null,
            // which UiAudioPlayer treats the same as a missing clip.
            switch (cue)
            {
                case UiAudioCue.Open:
                    return CreateCue(openRandomization, open, openVolume);
                case UiAudioCue.Close:
                    return CreateCue(closeRandomization, close, closeVolume);
                case UiAudioCue.Cursor:
                    return CreateCue(cursorRandomization, cursor, cursorVolume);
                case UiAudioCue.Decide:
                    return CreateCue(decideRandomization, decide, decideVolume);
                case UiAudioCue.Cancel:
                    return CreateCue(cancelRandomization, cancel, cancelVolume);
                default:
                    return null;
            }
        }

        private static AudioCueData CreateCue(AudioRandomizationData settings, AudioClip clip, float volume)
        {
            // A null settings object is replaced by a new default, so GetCue never fails on
            // missing randomization data. The clip passed through may still be null.
            return (settings ?? new AudioRandomizationData()).CreateCue(clip, volume);
        }
    }

    /// <summary>UI sound cues the catalog maps to clips.</summary>
    public enum UiAudioCue
    {
        /// <summary>
        /// The member order sets the underlying int values, so reordering changes any value stored
        /// as an int.
        /// </summary>
        Open,
        Close,
        Cursor,
        Decide,
        Cancel
    }
}
