/*
 * Stores per-enemy-type sound settings in a ScriptableObject asset: clip sets for damage, death
 * and voice, a base volume and randomization for each, and the range for idle voice timing. The
 * catalog is loaded from a fixed Resources path and searched linearly by type, and the first match
 * wins. Each cue method pairs a clip chosen by the caller with that category's volume and
 * randomization.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [System.Serializable]
    public sealed class ZombieAudioDefinition
    {
        [SerializeField] private EnemyType enemyType;
        [Header("Clips")]
        [SerializeField] private AudioClip[] damageClips = System.Array.Empty<AudioClip>();
        [SerializeField] private AudioClip[] deathClips = System.Array.Empty<AudioClip>();
        [SerializeField] private AudioClip[] voiceClips = System.Array.Empty<AudioClip>();
        [Header("Base Volume")]
        [SerializeField, Min(0f)] private float damageVolume = 1f;
        [SerializeField, Min(0f)] private float deathVolume = 1f;
        [SerializeField, Min(0f)] private float voiceVolume = 1f;
        [Header("Randomization")]
        [SerializeField] private AudioRandomizationData damageRandomization = new AudioRandomizationData();
        [SerializeField] private AudioRandomizationData deathRandomization = new AudioRandomizationData();
        [SerializeField] private AudioRandomizationData voiceRandomization = new AudioRandomizationData();
        [Header("Voice Interval")]
        [SerializeField, Min(0.1f)] private float voiceIntervalMin = 4f;
        [SerializeField, Min(0.1f)] private float voiceIntervalMax = 8f;

        public EnemyType EnemyType => enemyType;
        /// <summary>
        /// These expose the serialized arrays themselves, not copies.
        /// </summary>
        public IReadOnlyList<AudioClip> DamageClips => damageClips;
        public IReadOnlyList<AudioClip> DeathClips => deathClips;
        public IReadOnlyList<AudioClip> VoiceClips => voiceClips;
        public float VoiceIntervalMin => voiceIntervalMin;
        public float VoiceIntervalMax => voiceIntervalMax;

        public AudioCueData GetDamageCue(AudioClip clip)
        {
            // Cleared randomization data falls back to a fresh default instance, built again on
            // each call.
            return (damageRandomization ?? new AudioRandomizationData()).CreateCue(clip, damageVolume);
        }

        public AudioCueData GetDeathCue(AudioClip clip)
        {
            return (deathRandomization ?? new AudioRandomizationData()).CreateCue(clip, deathVolume);
        }

        public AudioCueData GetVoiceCue(AudioClip clip)
        {
            return (voiceRandomization ?? new AudioRandomizationData()).CreateCue(clip, voiceVolume);
        }
    }

    [CreateAssetMenu(fileName = "ZombieAudioCatalog", menuName = "Zombie Defense/Zombie Audio Catalog")]
    public sealed class ZombieAudioCatalog : ScriptableObject
    {
        public const string DefaultResourcePath = "ZombieAudio/DefaultZombieAudioCatalog";

        [SerializeField] private ZombieAudioDefinition[] definitions = System.Array.Empty<ZombieAudioDefinition>();

        public static ZombieAudioCatalog LoadDefault()
        {
            return Resources.Load<ZombieAudioCatalog>(DefaultResourcePath);
        }

        public bool TryGet(EnemyType enemyType, out ZombieAudioDefinition definition)
        {
            // A null entry in the array is skipped; a type with no entry reports false and a null
            // definition.
            foreach (ZombieAudioDefinition candidate in definitions)
            {
                if (candidate == null || candidate.EnemyType != enemyType)
                    continue;

                definition = candidate;
                return true;
            }

            definition = null;
            return false;
        }
    }
}
