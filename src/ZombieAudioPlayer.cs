/*
 * Plays damage, death and periodic voice sounds for one zombie through its own AudioSource.
 * Initialize looks the enemy type up in the catalog; when found, clips, volumes, randomization and
 * voice timing come from it, and otherwise from the hidden serialized fields, with one warning per
 * type. Update plays a voice once nextVoiceTime passes, and each voice schedules the next. After
 * death every sound is suppressed until the component is enabled again, and each category's random
 * pick avoids repeating its previous clip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class ZombieAudioPlayer : MonoBehaviour
    {
        /// <summary>
        /// The static set would otherwise survive between play sessions when domain reload is off;
        /// clearing it at subsystem registration lets each session warn again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ReportedMissingDefinitions.Clear();
        }

        [Header("Audio Source")]
        [SerializeField] private AudioSource audioSource;
        /// <summary>
        /// Fallback settings, read only when Initialize finds no catalog definition.
        /// </summary>
        [SerializeField, HideInInspector] private AudioClip[] damageClips = System.Array.Empty<AudioClip>();
        [SerializeField, HideInInspector] private AudioClip[] deathClips = System.Array.Empty<AudioClip>();
        [SerializeField, HideInInspector] private AudioClip[] voiceClips = System.Array.Empty<AudioClip>();

        [SerializeField, HideInInspector] private float damageVolume = 1f;
        [SerializeField, HideInInspector] private float deathVolume = 1f;
        [SerializeField, HideInInspector] private float voiceVolume = 1f;
        [SerializeField, HideInInspector] private float damagePitchMin = 0.97f;
        [SerializeField, HideInInspector] private float damagePitchMax = 1.03f;
        [SerializeField, HideInInspector] private float deathPitchMin = 0.98f;
        [SerializeField, HideInInspector] private float deathPitchMax = 1.02f;
        [SerializeField, HideInInspector] private float voicePitchMin = 0.95f;
        [SerializeField, HideInInspector] private float voicePitchMax = 1.05f;

        [SerializeField, HideInInspector] private bool useDamageRandomPitch;
        [SerializeField, HideInInspector] private bool useDeathRandomPitch;
        [SerializeField, HideInInspector] private bool useVoiceRandomPitch;
        [SerializeField, HideInInspector] private bool useDamageRandomVolume;
        [SerializeField, HideInInspector] private bool useDeathRandomVolume;
        [SerializeField, HideInInspector] private bool useVoiceRandomVolume;
        [SerializeField, HideInInspector] private float randomVolumeMin = 0.9f;
        [SerializeField, HideInInspector] private float randomVolumeMax = 1.1f;
        [SerializeField, HideInInspector] private float voiceIntervalMin = 4f;
        [SerializeField, HideInInspector] private float voiceIntervalMax = 8f;

        private ZombieAudioDefinition definition;
        private float nextVoiceTime;
        private bool isDead;
        private int lastDamageClipIndex = -1;
        private int lastDeathClipIndex = -1;
        private int lastVoiceClipIndex = -1;
        /// <summary>
        /// Enemy types already warned about, shared by all instances so the warning appears once
        /// per type.
        /// </summary>
        private static readonly HashSet<EnemyType> ReportedMissingDefinitions = new HashSet<EnemyType>();

        private void Awake()
        {
            // Uses the serialized reference, then the attached component, then a source created
            // through AudioManager; whichever is used is registered on GameAudioBus.Se.
            if (audioSource == null)
                audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
                audioSource = AudioManager.Instance.CreateSource(gameObject, GameAudioBus.Se, 1f, false);
            ConfigureAudioSource();
        }

        public void Initialize(EnemyType enemyType)
        {
            ZombieAudioCatalog catalog = ZombieAudioCatalog.LoadDefault();
            // TryGet writes the definition field directly, also on failure. Rescheduling replaces
            // the time OnEnable picked, which used the fallback interval if no definition was set
            // yet.
            if (catalog != null && catalog.TryGet(enemyType, out definition))
            {
                ScheduleNextVoice();
                return;
            }

            definition = null;
            // HashSet.Add returns false for a type already reported, so the warning logs once per
            // type.
            if (ReportedMissingDefinitions.Add(enemyType))
                Debug.LogWarning($"Zombie audio catalog binding is missing. Prefab fallback will be used: EnemyType={enemyType}", this);
            ScheduleNextVoice();
        }

        private void OnEnable()
        {
            // Re-enabling clears the death flag, so the same object can play sounds again.
            isDead = false;
            ScheduleNextVoice();
        }

        private void Update()
        {
            if (isDead || Time.time < nextVoiceTime)
                return;

            PlayVoice();
        }

        public void PlayDamage()
        {
            if (isDead)
                return;

            if (definition != null)
                PlayRandom(definition.DamageClips, ref lastDamageClipIndex, definition.GetDamageCue);
            else
                PlayRandom(damageClips, ref lastDamageClipIndex, CreateLegacyDamageCue);
        }

        public void PlayDeath()
        {
            if (isDead)
                return;

            // Set before playing, so only the first call makes a sound and later damage and voice
            // calls are ignored, even when no death clip could be played.
            isDead = true;
            if (definition != null)
                PlayRandom(definition.DeathClips, ref lastDeathClipIndex, definition.GetDeathCue);
            else
                PlayRandom(deathClips, ref lastDeathClipIndex, CreateLegacyDeathCue);
        }

        public void PlayVoice()
        {
            if (isDead || !isActiveAndEnabled || !gameObject.activeInHierarchy)
                return;

            if (definition != null)
                PlayRandom(definition.VoiceClips, ref lastVoiceClipIndex, definition.GetVoiceCue);
            else
                PlayRandom(voiceClips, ref lastVoiceClipIndex, CreateLegacyVoiceCue);
            // Reschedules after each voice, so a direct call also pushes back the next automatic
            // one.
            ScheduleNextVoice();
        }

        private bool PlayRandom(IReadOnlyList<AudioClip> clips, ref int lastClipIndex, System.Func<AudioClip, AudioCueData> createCue)
        {
            if (audioSource == null || clips == null || clips.Count == 0)
                return false;

            // Picks uniformly, then shifts off a repeat of the last index: with 3 clips and last
            // index 1, a draw of 1 becomes (1+1) or (1+2) mod 3, that is 2 or 0. A single clip may
            // repeat. A null clip plays nothing and leaves the last index unchanged.
            int index = Random.Range(0, clips.Count);
            if (clips.Count > 1 && index == lastClipIndex)
                index = (index + Random.Range(1, clips.Count)) % clips.Count;
            AudioClip clip = clips[index];
            if (clip == null)
                return false;

            lastClipIndex = index;
            AudioManager.Instance.PlayOneShot(audioSource, createCue(clip));
            return true;
        }

        private void ScheduleNextVoice()
        {
            float minInterval = definition != null ? definition.VoiceIntervalMin : voiceIntervalMin;
            float maxInterval = definition != null ? definition.VoiceIntervalMax : voiceIntervalMax;
            // Ordering the bounds makes swapped values work: min 8 and max 4 still give a delay
            // between 4 and 8 seconds.
            float min = Mathf.Min(minInterval, maxInterval);
            float max = Mathf.Max(minInterval, maxInterval);
            nextVoiceTime = Time.time + Random.Range(min, max);
        }

        private AudioCueData CreateLegacyDamageCue(AudioClip clip)
        {
            return CreateLegacyCue(clip, damageVolume, useDamageRandomPitch, damagePitchMin, damagePitchMax, useDamageRandomVolume);
        }

        private AudioCueData CreateLegacyDeathCue(AudioClip clip)
        {
            return CreateLegacyCue(clip, deathVolume, useDeathRandomPitch, deathPitchMin, deathPitchMax, useDeathRandomVolume);
        }

        private AudioCueData CreateLegacyVoiceCue(AudioClip clip)
        {
            return CreateLegacyCue(clip, voiceVolume, useVoiceRandomPitch, voicePitchMin, voicePitchMax, useVoiceRandomVolume);
        }

        private AudioCueData CreateLegacyCue(
            AudioClip clip,
            float volume,
            bool randomPitch,
            float pitchMin,
            float pitchMax,
            bool randomVolume)
        {
            // All three categories share one random volume range.
            return new AudioCueData(clip, volume, randomPitch, pitchMin, pitchMax, randomVolume, randomVolumeMin, randomVolumeMax);
        }

        private void ConfigureAudioSource()
        {
            AudioManager.Instance.RegisterSource(audioSource, GameAudioBus.Se, 1f, false);
        }
    }
}
