/*
 * Plays background music and sound effects through one persistent AudioManager component, which is
 * found in the scene or created before the first scene loads. AudioCueData describes one clip with
 * optional random pitch and volume ranges. AudioRandomizationData stamps its stored ranges onto a
 * new cue for a given clip. Every source the manager plays on passes through RegisterSource, which
 * resets its playback settings and binds it to a bus through GameAudioSettings, so its final
 * volume is a per-source base volume times the player's bus volume. Music uses one child source
 * whose base volume the fade coroutines drive. Effects either reuse a caller's source or get a
 * temporary object that is destroyed after the clip ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Serializable description of one sound effect: the clip, a base volume, and optional ranges
    /// that GetPitch and GetVolume sample anew on each play.
    /// </summary>
    [System.Serializable]
    public sealed class AudioCueData
    {
        [SerializeField] private AudioClip audioClip;
        [SerializeField, Min(0f)] private float baseVolume = 1f;
        [SerializeField] private bool useRandomPitch;
        [SerializeField] private float pitchMin = 0.95f;
        [SerializeField] private float pitchMax = 1.05f;
        [SerializeField] private bool useRandomVolume;
        [SerializeField, Min(0f)] private float volumeMin = 0.9f;
        [SerializeField, Min(0f)] private float volumeMax = 1.1f;

        public AudioClip Clip => audioClip;
        /// <summary>
        /// Clamped again on read because the constructor stores whatever value it is given, and the
        /// Min attribute only constrains Inspector edits.
        /// </summary>
        public float BaseVolume => Mathf.Max(0f, baseVolume);
        public bool UseRandomPitch => useRandomPitch;
        public float PitchMin => pitchMin;
        public float PitchMax => pitchMax;
        public bool UseRandomVolume => useRandomVolume;
        public float VolumeMin => Mathf.Max(0f, volumeMin);
        public float VolumeMax => Mathf.Max(0f, volumeMax);

        public AudioCueData()
        {
        }

        /// <summary>
        /// The defaults match the field initializers, so a cue built in code with only a clip
        /// behaves like a fresh Inspector entry.
        /// </summary>
        public AudioCueData(AudioClip clip,
            float volume = 1f,
            bool randomPitch = false,
            float minimumPitch = 0.95f,
            float maximumPitch = 1.05f,
            bool randomVolume = false,
            float minimumVolume = 0.9f,
            float maximumVolume = 1.1f)
        {
            audioClip = clip;
            baseVolume = volume;
            useRandomPitch = randomPitch;
            pitchMin = minimumPitch;
            pitchMax = maximumPitch;
            useRandomVolume = randomVolume;
            volumeMin = minimumVolume;
            volumeMax = maximumVolume;
        }

        internal float GetPitch()
        {
            if (!useRandomPitch)
            {
                return 1f;
            }

            // Min and Max let a range entered backwards still work: a minimum of 1.1 and a maximum
            // of 0.9 sample between 0.9 and 1.1.
            return Random.Range(Mathf.Min(pitchMin, pitchMax), Mathf.Max(pitchMin, pitchMax));
        }

        internal float GetVolume()
        {
            if (!useRandomVolume)
            {
                return BaseVolume;
            }

            // The random factor scales the base volume rather than replacing it: base 0.5 with the
            // default 0.9 to 1.1 range gives 0.45 to 0.55.
            float randomized = Random.Range(Mathf.Min(VolumeMin, VolumeMax), Mathf.Max(VolumeMin, VolumeMax));
            return BaseVolume * randomized;
        }
    }

    /// <summary>
    /// Holds only the randomization settings so one Inspector block can serve several clips;
    /// CreateCue builds a separate AudioCueData on each call.
    /// </summary>
    [System.Serializable]
    public sealed class AudioRandomizationData
    {
        [SerializeField] private bool useRandomPitch;
        [SerializeField] private float pitchMin = 0.95f;
        [SerializeField] private float pitchMax = 1.05f;
        [SerializeField] private bool useRandomVolume;
        [SerializeField, Min(0f)] private float volumeMin = 0.9f;
        [SerializeField, Min(0f)] private float volumeMax = 1.1f;

        public AudioCueData CreateCue(AudioClip clip, float baseVolume = 1f)
        {
            return new AudioCueData(clip,
                baseVolume,
                useRandomPitch,
                pitchMin,
                pitchMax,
                useRandomVolume,
                volumeMin,
                volumeMax);
        }
    }

    /// <summary>
    /// The very early execution order runs this Awake ahead of scripts with the default order, so
    /// the single instance and its music source exist before they are used.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    [DisallowMultipleComponent]
    public sealed class AudioManager : MonoBehaviour
    {
        private const string RuntimeObjectName = "AudioManager";

        private static AudioManager instance;
        /// <summary>
        /// Sources registered on the effects bus, kept so StopSE() can silence them all; destroyed
        /// entries stay as Unity null objects until pruned.
        /// </summary>
        private readonly HashSet<AudioSource> seSources = new HashSet<AudioSource>();
        private AudioSource bgmSource;
        private GameAudioSourceBinding bgmBinding;
        private Coroutine bgmFadeRoutine;
        /// <summary>
        /// Music base volume before the bus volume is applied; fades move the binding between zero
        /// and this value.
        /// </summary>
        private float bgmBaseVolume = 1f;

        public static AudioManager Instance => GetOrCreate();
        public float MasterVolume => GameAudioSettings.MasterVolume;
        public float BgmVolume => GameAudioSettings.BgmVolume;
        public float SeVolume => GameAudioSettings.SeVolume;
        public AudioClip CurrentBgm => bgmSource != null ? bgmSource.clip : null;
        public bool IsBgmPlaying => bgmSource != null && bgmSource.isPlaying;

        /// <summary>
        /// Clears the cached instance at the start of each play session, so a manager destroyed in
        /// an earlier session is not returned when statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CreateBeforeScene()
        {
            GetOrCreate();
        }

        /// <summary>
        /// Resolves the manager in three steps: the cached instance, then any AudioManager already
        /// in a loaded scene, then a new object marked DontDestroyOnLoad. A manager found in the
        /// scene is returned without being marked persistent here.
        /// </summary>
        public static AudioManager GetOrCreate()
        {
            if (instance != null)
            {
                return instance;
            }

            instance = FindAnyObjectByType<AudioManager>();
            if (instance != null)
            {
                return instance;
            }

            GameObject owner = new GameObject(RuntimeObjectName);
            // AddComponent runs Awake at once, so the new component assigns instance and creates
            // its music source before this line stores the same object.
            instance = owner.AddComponent<AudioManager>();
            DontDestroyOnLoad(owner);
            return instance;
        }

        private void Awake()
        {
            // Any second manager destroys its whole object, so only one music source and one
            // effects set exist.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            GameAudioSettings.EnsureInitialized();
            EnsureBgmSource();
        }

        public void SetMasterVolume(float volume) => GameAudioSettings.SetMasterVolume(volume);
        public void SetBgmVolume(float volume) => GameAudioSettings.SetBgmVolume(volume);
        public void SetSeVolume(float volume) => GameAudioSettings.SetSeVolume(volume);

        public AudioSource CreateSource(GameObject owner, GameAudioBus bus, float spatialBlend, bool ignoreListenerPause = false)
        {
            if (owner == null)
            {
                return null;
            }

            AudioSource source = owner.AddComponent<AudioSource>();
            RegisterSource(source, bus, spatialBlend, ignoreListenerPause);
            return source;
        }

        public void RegisterSource(AudioSource source, GameAudioBus bus, float spatialBlend, bool ignoreListenerPause = false)
        {
            if (source == null)
            {
                return;
            }

            // These defaults are applied on every registration, so re-registering a source before
            // a play also clears a loop or pitch left from its last use.
            source.playOnAwake = false;
            source.loop = false;
            // 0 is fully 2D and 1 fully 3D; values outside that range are clamped.
            source.spatialBlend = Mathf.Clamp01(spatialBlend);
            source.ignoreListenerPause = ignoreListenerPause;
            source.pitch = 1f;
            // With the default base volume of 1, the source is routed to the bus's mixer group and
            // its volume becomes the bus volume.
            GameAudioSettings.Bind(source, bus);

            if (bus == GameAudioBus.Se)
            {
                // Destroyed one-shot sources are pruned only when a new source joins, so the set
                // stays bounded without a sweep each time a known source plays again.
                if (seSources.Add(source))
                {
                    seSources.RemoveWhere(registered => registered == null);
                }
            }
        }

        /// <summary>
        /// Any running fade is cancelled first so it cannot overwrite the new base volume. The
        /// volume is applied even when the clip is already playing, which lets callers change music
        /// volume without a restart.
        /// </summary>
        public void PlayBGM(AudioClip clip, float baseVolume = 1f, bool loop = true)
        {
            if (clip == null)
            {
                return;
            }

            EnsureBgmSource();
            StopBgmFade();
            bgmBaseVolume = Mathf.Max(0f, baseVolume);
            bgmBinding.SetBaseVolume(bgmBaseVolume);

            // When this clip is already playing, it keeps its position, and its loop setting is
            // left as it was.
            if (bgmSource.clip == clip && bgmSource.isPlaying)
            {
                return;
            }

            bgmSource.Stop();
            bgmSource.clip = clip;
            bgmSource.loop = loop;
            bgmSource.Play();
        }

        /// <summary>
        /// Clearing the clip makes CurrentBgm report null, and the next PlayBGM of the same clip
        /// starts from the beginning.
        /// </summary>
        public void StopBGM()
        {
            StopBgmFade();
            if (bgmSource == null)
            {
                return;
            }

            bgmSource.Stop();
            bgmSource.clip = null;
        }

        /// <summary>
        /// Always restarts the clip at base volume zero, even if it is already playing, then ramps
        /// to the requested base volume over the duration.
        /// </summary>
        public void FadeIn(AudioClip clip, float duration, float baseVolume = 1f, bool loop = true)
        {
            if (clip == null)
            {
                return;
            }

            EnsureBgmSource();
            StopBgmFade();
            bgmBaseVolume = Mathf.Max(0f, baseVolume);
            bgmBinding.SetBaseVolume(0f);
            bgmSource.Stop();
            bgmSource.clip = clip;
            bgmSource.loop = loop;
            bgmSource.Play();
            bgmFadeRoutine = StartCoroutine(FadeBgm(0f, bgmBaseVolume, duration, false));
        }

        /// <summary>
        /// With no music playing, the music is stopped and cleared at once instead of being faded.
        /// </summary>
        public void FadeOut(float duration)
        {
            if (bgmSource == null || !bgmSource.isPlaying)
            {
                StopBGM();
                return;
            }

            StopBgmFade();
            // The start point turns the source's actual volume back into a base volume: source
            // volume 0.4 on a bus at 0.8 starts the fade at 0.5. The 0.0001 floor avoids dividing
            // by zero on a muted bus.
            bgmFadeRoutine = StartCoroutine(FadeBgm(bgmSource.volume / Mathf.Max(GameAudioSettings.BgmVolume, 0.0001f), 0f, duration, true));
        }

        /// <summary>
        /// Re-registers with the source's own spatial blend and pause setting, so only routing and
        /// defaults change. The sampled pitch stays on the source after the shot, and the volume
        /// scales this shot on top of the binding's source volume.
        /// </summary>
        public void PlayOneShot(AudioSource source, AudioCueData cue)
        {
            if (source == null || cue == null || cue.Clip == null)
            {
                return;
            }

            RegisterSource(source, GameAudioBus.Se, source.spatialBlend, source.ignoreListenerPause);
            source.pitch = cue.GetPitch();
            source.PlayOneShot(cue.Clip, cue.GetVolume());
        }

        /// <summary>
        /// Plays on a temporary object at the given position that is destroyed once the clip has
        /// finished.
        /// </summary>
        public void PlayOneShot(AudioCueData cue, string objectName, Vector3 position, float spatialBlend = 0f, bool ignoreListenerPause = false)
        {
            if (cue == null || cue.Clip == null)
            {
                return;
            }

            GameObject owner = new GameObject(string.IsNullOrEmpty(objectName) ? "Runtime SE" : objectName);
            owner.transform.position = position;
            AudioSource source = CreateSource(owner, GameAudioBus.Se, spatialBlend, ignoreListenerPause);
            PlayOneShot(source, cue);
            // The lifetime is the clip length divided by pitch plus 0.1 s: a 2 s clip at pitch 0.8
            // lives 2.6 s. The 0.01 floor keeps a zero pitch from dividing by zero.
            float lifetime = (cue.Clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch))) + 0.1f;
            Destroy(owner, lifetime);
        }

        /// <summary>
        /// Unlike PlayOneShot, this replaces the source's clip and can loop, so one such sound
        /// plays per source. The sampled cue volume becomes the binding's base volume, so bus
        /// volume changes rescale it while it plays.
        /// </summary>
        public void PlaySE(AudioSource source, AudioCueData cue, bool loop = false, float? pitchOverride = null)
        {
            if (source == null || cue == null || cue.Clip == null)
            {
                return;
            }

            RegisterSource(source, GameAudioBus.Se, source.spatialBlend, source.ignoreListenerPause);
            float volume = cue.GetVolume();
            GameAudioSourceBinding binding = GameAudioSettings.Bind(source, GameAudioBus.Se, volume);
            source.Stop();
            source.clip = cue.Clip;
            source.loop = loop;
            // An explicit pitch override skips the cue's random pitch.
            source.pitch = pitchOverride ?? cue.GetPitch();
            if (binding != null)
            {
                binding.SetBaseVolume(volume);
            }

            source.Play();
        }

        /// <summary>
        /// The new object is parented under the manager so it shares the manager's lifetime. A
        /// given position unparents it into world space at that point.
        /// </summary>
        public AudioSource PlaySE(AudioCueData cue, bool loop = false, float spatialBlend = 0f, Vector3? position = null)
        {
            if (cue == null || cue.Clip == null)
            {
                return null;
            }

            GameObject owner = new GameObject("SE " + cue.Clip.name);
            owner.transform.SetParent(transform, false);
            if (position.HasValue)
            {
                owner.transform.SetParent(null, true);
                owner.transform.position = position.Value;
            }

            AudioSource source = CreateSource(owner, GameAudioBus.Se, spatialBlend);
            PlaySE(source, cue, loop);
            // Looping sounds get no timed destroy; the returned source is the handle for stopping
            // them.
            if (!loop)
            {
                float lifetime = (cue.Clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch))) + 0.1f;
                Destroy(owner, lifetime);
            }

            return source;
        }

        /// <summary>
        /// Resets loop and pitch, so the source is left ready for a later PlayOneShot or PlaySE.
        /// </summary>
        public void StopSE(AudioSource source, bool clearClip = false)
        {
            if (source == null)
            {
                return;
            }

            source.Stop();
            source.loop = false;
            source.pitch = 1f;
            if (clearClip)
            {
                source.clip = null;
            }
        }

        /// <summary>
        /// Prunes destroyed sources first. Each remaining source is stopped and its clip cleared,
        /// but it stays registered.
        /// </summary>
        public void StopSE()
        {
            seSources.RemoveWhere(source => source == null);
            foreach (AudioSource source in seSources)
            {
                StopSE(source, true);
            }
        }

        /// <summary>
        /// Creates the music source lazily on a child object. It ignores listener pause, so music
        /// keeps playing when AudioListener.pause is set.
        /// </summary>
        private void EnsureBgmSource()
        {
            if (bgmSource != null)
            {
                return;
            }

            GameObject owner = new GameObject("BGM AudioSource");
            owner.transform.SetParent(transform, false);
            bgmSource = owner.AddComponent<AudioSource>();
            RegisterSource(bgmSource, GameAudioBus.Bgm, 0f, true);
            bgmSource.loop = true;
            // RegisterSource bound the source with base volume 1. This call reinitializes the same
            // binding with the stored base volume and keeps the reference that fades and PlayBGM
            // use.
            bgmBinding = GameAudioSettings.Bind(bgmSource, GameAudioBus.Bgm, bgmBaseVolume);
        }

        /// <summary>
        /// Interpolates the binding's base volume in unscaled time, so fades also run while
        /// Time.timeScale is zero: from 0 to 0.8 over 2 s gives 0.4 after 1 s. A zero or negative
        /// duration applies the end value at once.
        /// </summary>
        private IEnumerator FadeBgm(float from, float to, float duration, bool stopWhenFinished)
        {
            if (duration <= 0f)
            {
                bgmBinding.SetBaseVolume(to);
            }
            else
            {
                float elapsed = 0f;
                while (elapsed < duration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    bgmBinding.SetBaseVolume(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                    yield return null;
                }

                // Sets the exact end value, since the last interpolation step may fall short of
                // it.
                bgmBinding.SetBaseVolume(to);
            }

            // Cleared before StopBGM so that StopBgmFade inside it does not try to stop this
            // running routine.
            bgmFadeRoutine = null;
            if (stopWhenFinished)
            {
                StopBGM();
            }
        }

        private void StopBgmFade()
        {
            if (bgmFadeRoutine == null)
            {
                return;
            }

            StopCoroutine(bgmFadeRoutine);
            bgmFadeRoutine = null;
        }
    }

    /// <summary>Mixer bus an audio source is routed to: background music or sound effects.</summary>
    public enum GameAudioBus
    {
        Bgm,
        Se
    }
}
