/*
 * Maps named music tracks to clips and plays them through the shared AudioManager. BgmCatalog is
 * an asset loaded from Resources; it returns the clip for a track and picks a stage track from the
 * day number in blocks of five days. BgmPlayer loads that asset in Awake and remembers which track
 * it started. It forwards play, stop, fade and volume requests to AudioManager, and a missing clip
 * is logged once per track and otherwise ignored.
 */
using UnityEngine;

namespace ZombieDefense
{
    [CreateAssetMenu(fileName = "BgmCatalog", menuName = "Zombie Defense/BGM Catalog")]
    public sealed class BgmCatalog : ScriptableObject
    {
        /// <summary>
        /// Path inside a Resources folder, given without a file extension.
        /// </summary>
        public const string DefaultResourcePath = "Bgm/DefaultBgmCatalog";

        [SerializeField] private AudioClip title;
        [SerializeField] private AudioClip stage01;
        [SerializeField] private AudioClip stage02;
        [SerializeField] private AudioClip stage03;
        [SerializeField] private AudioClip stage04;
        [SerializeField] private AudioClip stage05;
        [SerializeField] private AudioClip shop;
        [SerializeField] private AudioClip gameOver;
        [SerializeField] private AudioClip ending;

        /// <summary>
        /// Returns null when no asset exists at that path; the player then treats every track as
        /// missing.
        /// </summary>
        public static BgmCatalog LoadDefault() => Resources.Load<BgmCatalog>(DefaultResourcePath);

        /// <summary>
        /// None and any unlisted value give null, which callers treat as a missing clip.
        /// </summary>
        public AudioClip GetClip(BgmTrack track)
        {
            switch (track)
            {
                case BgmTrack.Title: return title;
                case BgmTrack.Stage01: return stage01;
                case BgmTrack.Stage02: return stage02;
                case BgmTrack.Stage03: return stage03;
                case BgmTrack.Stage04: return stage04;
                case BgmTrack.Stage05: return stage05;
                case BgmTrack.Shop: return shop;
                case BgmTrack.GameOver: return gameOver;
                case BgmTrack.Ending: return ending;
                default: return null;
            }
        }

        /// <summary>
        /// Days outside the playable range give None, which BgmPlayer.Play treats as stop. Inside
        /// it, each five days share a track: day 7 gives Stage02 and day 25 gives Stage05, and any
        /// later day gives None.
        /// </summary>
        public static BgmTrack GetStageTrack(int day)
        {
            if (day < GameManager.FirstPlayableDay || day > GameManager.LastPlayableDay)
            {
                return BgmTrack.None;
            }

            if (day <= 5) return BgmTrack.Stage01;
            if (day <= 10) return BgmTrack.Stage02;
            if (day <= 15) return BgmTrack.Stage03;
            if (day <= 20) return BgmTrack.Stage04;
            if (day <= 25) return BgmTrack.Stage05;
            return BgmTrack.None;
        }
    }

    public sealed class BgmPlayer : MonoBehaviour
    {
        /// <summary>
        /// Base volume handed to AudioManager; the player's BGM bus volume is multiplied on top of
        /// it.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float bgmVolume = 1f;

        private AudioManager audioManager;
        private BgmCatalog catalog;
        private BgmTrack currentTrack;
        /// <summary>
        /// HashSet.Add returns false for a repeated track, so each missing track is warned about
        /// once per player.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<BgmTrack> reportedMissingTracks =
            new System.Collections.Generic.HashSet<BgmTrack>();

        public BgmTrack CurrentTrack => currentTrack;
        public float Volume => bgmVolume;

        /// <summary>
        /// Reports the length of whatever clip the manager holds, which another caller may have
        /// set.
        /// </summary>
        public float CurrentClipLength
        {
            get
            {
                if (audioManager == null || audioManager.CurrentBgm == null)
                {
                    return 0f;
                }

                return audioManager.CurrentBgm.length;
            }
        }

        private void Awake()
        {
            // Instance creates the manager if none exists yet, so a reference is available from
            // Awake on.
            audioManager = AudioManager.Instance;
            catalog = BgmCatalog.LoadDefault();
        }

        public void Play(BgmTrack track)
        {
            if (track == BgmTrack.None)
            {
                Stop();
                return;
            }

            AudioClip clip = catalog != null ? catalog.GetClip(track) : null;
            if (clip == null)
            {
                if (reportedMissingTracks.Add(track))
                {
                    Debug.LogWarning("BGM is unavailable: Track=" + track);
                }
                return;
            }

            // Leaves the track at its current position when it is already playing. The clip check
            // notices when another caller has replaced the music.
            if (currentTrack == track && audioManager.CurrentBgm == clip && audioManager.IsBgmPlaying)
            {
                return;
            }

            audioManager.PlayBGM(clip, bgmVolume, true);
            currentTrack = track;
        }

        public void PlayStage(int day) => Play(BgmCatalog.GetStageTrack(day));

        public void PlayEndingOnce()
        {
            AudioClip clip = catalog != null ? catalog.GetClip(BgmTrack.Ending) : null;
            if (clip == null)
            {
                if (reportedMissingTracks.Add(BgmTrack.Ending))
                {
                    Debug.LogWarning("BGM is unavailable: Track=Ending");
                }
                return;
            }

            // Played without looping so the ending stops at its end; if this clip is already
            // playing, PlayBGM leaves it and its loop setting unchanged.
            audioManager.PlayBGM(clip, bgmVolume, false);
            currentTrack = BgmTrack.Ending;
        }

        public void SetVolume(float volume)
        {
            bgmVolume = Mathf.Clamp01(volume);
            if (audioManager != null && currentTrack != BgmTrack.None)
            {
                // Reapplies the volume through PlayBGM, which keeps the same clip playing without
                // a restart. The one-shot ending is reapplied only while it plays, so a finished
                // ending is not started again with looping on.
                AudioClip clip = catalog != null ? catalog.GetClip(currentTrack) : null;
                if (clip != null && (currentTrack != BgmTrack.Ending || audioManager.IsBgmPlaying))
                {
                    audioManager.PlayBGM(clip, bgmVolume, true);
                }
            }
        }

        /// <summary>
        /// Clearing the track means the next Play of any track goes to AudioManager again and
        /// starts the music.
        /// </summary>
        public void Stop()
        {
            audioManager?.StopBGM();
            currentTrack = BgmTrack.None;
        }

        /// <summary>
        /// Restarts the track from zero volume even when it is already playing. A missing clip is
        /// ignored here without a warning.
        /// </summary>
        public void FadeIn(BgmTrack track, float duration)
        {
            AudioClip clip = catalog != null ? catalog.GetClip(track) : null;
            if (clip == null)
            {
                return;
            }

            audioManager.FadeIn(clip, duration, bgmVolume, true);
            currentTrack = track;
        }

        /// <summary>
        /// The track is cleared while the music is still fading. A Play during the fade therefore
        /// reaches PlayBGM, which cancels the fade and restores the volume, and the same clip
        /// continues from its position.
        /// </summary>
        public void FadeOut(float duration)
        {
            audioManager?.FadeOut(duration);
            currentTrack = BgmTrack.None;
        }
    }

    /// <summary>Background music tracks; None means no track is playing.</summary>
    public enum BgmTrack
    {
        None,
        Title,
        Stage01,
        Stage02,
        Stage03,
        Stage04,
        Stage05,
        Shop,
        GameOver,
        Ending
    }
}
