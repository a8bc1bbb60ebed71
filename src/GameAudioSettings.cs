/*
 * Holds the player's master, music and effect volumes, stores them in PlayerPrefs, and applies
 * them to audio. Master volume goes straight to AudioListener.volume. GameAudioSourceBinding
 * applies the music and effect volumes to each source, as its base volume times the bus volume,
 * and reapplies them when VolumeChanged fires. Bind routes a source to the BGM or SE group of a
 * mixer loaded from Resources and reuses the binding already attached for that source. Setup runs
 * once, before the first scene or on first use, whichever comes first.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace ZombieDefense
{
    public static class GameAudioSettings
    {
        public const string MasterVolumeKey = "MasterVolume";
        public const string BgmVolumeKey = "BGMVolume";
        public const string SeVolumeKey = "SEVolume";
        public const float DefaultMasterVolume = 1f;
        public const float DefaultBgmVolume = 0.8f;
        public const float DefaultSeVolume = 1f;

        private const string MixerResourcePath = "Audio/GameAudioMixer";

        private static AudioMixer mixer;
        private static AudioMixerGroup bgmGroup;
        private static AudioMixerGroup seGroup;
        private static bool initialized;
        private static bool missingMixerWarningReported;

        public static event Action VolumeChanged;

        public static float MasterVolume { get; private set; } = DefaultMasterVolume;
        public static float BgmVolume { get; private set; } = DefaultBgmVolume;
        public static float SeVolume { get; private set; } = DefaultSeVolume;

        /// <summary>
        /// Also drops event subscribers left from an earlier play session, so stale bindings are
        /// not called.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            mixer = null;
            bgmGroup = null;
            seGroup = null;
            initialized = false;
            missingMixerWarningReported = false;
            VolumeChanged = null;
            MasterVolume = DefaultMasterVolume;
            BgmVolume = DefaultBgmVolume;
            SeVolume = DefaultSeVolume;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LoadBeforeScene()
        {
            EnsureInitialized();
        }

        public static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            // Marked done before loading, so a missing mixer is looked for only once per session.
            // The groups then stay null, and sources play through the default output.
            initialized = true;
            MasterVolume = LoadVolume(MasterVolumeKey, DefaultMasterVolume);
            BgmVolume = LoadVolume(BgmVolumeKey, DefaultBgmVolume);
            SeVolume = LoadVolume(SeVolumeKey, DefaultSeVolume);
            AudioListener.volume = MasterVolume;

            mixer = Resources.Load<AudioMixer>(MixerResourcePath);
            if (mixer == null)
            {
                ReportMissingMixer();
                return;
            }

            bgmGroup = FindGroup("BGM");
            seGroup = FindGroup("SE");
        }

        /// <summary>
        /// Each setter clamps to 0 to 1, saves at once and raises VolumeChanged so every binding
        /// reapplies its volume.
        /// </summary>
        public static void SetMasterVolume(float volume)
        {
            EnsureInitialized();
            MasterVolume = Mathf.Clamp01(volume);
            // Master volume acts on the listener, not on the bindings, so their results do not
            // depend on it.
            AudioListener.volume = MasterVolume;
            SaveVolume(MasterVolumeKey, MasterVolume);
            VolumeChanged?.Invoke();
        }

        public static void SetBgmVolume(float volume)
        {
            EnsureInitialized();
            BgmVolume = Mathf.Clamp01(volume);
            SaveVolume(BgmVolumeKey, BgmVolume);
            VolumeChanged?.Invoke();
        }

        public static void SetSeVolume(float volume)
        {
            EnsureInitialized();
            SeVolume = Mathf.Clamp01(volume);
            SaveVolume(SeVolumeKey, SeVolume);
            VolumeChanged?.Invoke();
        }

        public static GameAudioSourceBinding Bind(AudioSource source, GameAudioBus bus, float baseVolume = 1f)
        {
            if (source == null)
            {
                return null;
            }

            EnsureInitialized();
            source.outputAudioMixerGroup = bus == GameAudioBus.Bgm ? bgmGroup : seGroup;

            // One GameObject can carry several AudioSources, each with its own binding. IsBoundTo
            // picks the one for this source, so binding it again updates that binding instead of
            // adding another.
            GameAudioSourceBinding[] bindings = source.GetComponents<GameAudioSourceBinding>();
            GameAudioSourceBinding binding = null;
            for (int i = 0; i < bindings.Length; i++)
            {
                if (bindings[i].IsBoundTo(source))
                {
                    binding = bindings[i];
                    break;
                }
            }

            if (binding == null)
            {
                binding = source.gameObject.AddComponent<GameAudioSourceBinding>();
            }

            // Every call overwrites the bus and base volume, so the most recent Bind decides both.
            binding.Initialize(source, bus, baseVolume);
            return binding;
        }

        internal static float GetBusVolume(GameAudioBus bus)
        {
            EnsureInitialized();
            return bus == GameAudioBus.Bgm ? BgmVolume : SeVolume;
        }

        private static float LoadVolume(string key, float defaultValue)
        {
            float value = PlayerPrefs.GetFloat(key, defaultValue);
            // NaN or infinite stored values fall back to the default; others are clamped, so a
            // stored 1.5 loads as 1.
            return float.IsNaN(value) || float.IsInfinity(value) ? defaultValue : Mathf.Clamp01(value);
        }

        private static void SaveVolume(string key, float value)
        {
            PlayerPrefs.SetFloat(key, value);
            // Writes to disk on every change, such as each step of a volume slider.
            PlayerPrefs.Save();
        }

        private static AudioMixerGroup FindGroup(string groupName)
        {
            // The first group matching the name is used.
            AudioMixerGroup[] groups = mixer.FindMatchingGroups(groupName);
            if (groups != null && groups.Length > 0)
            {
                return groups[0];
            }

            Debug.LogWarning("AudioMixer group is missing: Group=" + groupName + ", Mixer=" + mixer.name);
            return null;
        }

        private static void ReportMissingMixer()
        {
            if (missingMixerWarningReported)
            {
                return;
            }

            missingMixerWarningReported = true;
            Debug.LogWarning("Game AudioMixer is missing from Resources/Audio/GameAudioMixer.mixer");
        }
    }

    /// <summary>
    /// Keeps one AudioSource's volume at its base volume times its bus volume, updated when
    /// settings change.
    /// </summary>
    public sealed class GameAudioSourceBinding : MonoBehaviour
    {
        private AudioSource source;
        private GameAudioBus bus;
        private float baseVolume = 1f;
        private bool initialized;

        public void Initialize(AudioSource targetSource, GameAudioBus targetBus, float targetBaseVolume)
        {
            source = targetSource;
            bus = targetBus;
            // Negative values are raised to zero; there is no upper cap here, so a randomized cue
            // volume above 1 is passed on as is.
            baseVolume = Mathf.Max(0f, targetBaseVolume);
            initialized = true;
            ApplyVolume();
        }

        public void SetBaseVolume(float volume)
        {
            baseVolume = Mathf.Max(0f, volume);
            ApplyVolume();
        }

        internal bool IsBoundTo(AudioSource targetSource) => source == targetSource;

        /// <summary>
        /// Subscribes only while enabled and reapplies on enable, because bus volumes may have
        /// changed while it was unsubscribed.
        /// </summary>
        private void OnEnable()
        {
            GameAudioSettings.VolumeChanged += ApplyVolume;
            if (initialized)
            {
                ApplyVolume();
            }
        }

        /// <summary>
        /// Unsubscribing keeps the static event from calling a disabled or destroyed binding.
        /// </summary>
        private void OnDisable()
        {
            GameAudioSettings.VolumeChanged -= ApplyVolume;
        }

        private void ApplyVolume()
        {
            if (source != null)
            {
                // Base 0.5 on a BGM bus at 0.8 gives a source volume of 0.4, and the listener then
                // scales it by the master volume.
                source.volume = baseVolume * GameAudioSettings.GetBusVolume(bus);
            }
        }
    }
}
