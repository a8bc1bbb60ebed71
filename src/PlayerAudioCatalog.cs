/*
 * Per-gender player voice settings kept in a ScriptableObject asset and loaded from a fixed
 * Resources path. Each definition holds the damage clips, the death clip, base volumes, and random
 * pitch and volume ranges with flags that switch them on. Callers look up a definition by gender
 * and turn it into AudioCueData through GetDamageCue or GetDeathCue for the audio manager to play.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class PlayerAudioDefinition
    {
        [SerializeField] private PlayerGender gender;
        /// <summary>
        /// Starts as an empty array rather than null, so callers can count the clips without a null
        /// check.
        /// </summary>
        [SerializeField] private AudioClip[] damageClips = Array.Empty<AudioClip>();
        [SerializeField] private AudioClip deathClip;
        [SerializeField, Min(0f)] private float damageVolume = 1f;
        [SerializeField, Min(0f)] private float deathVolume = 1f;
        /// <summary>
        /// These ranges go into AudioCueData together with the matching use flags below.
        /// </summary>
        [SerializeField, Min(0f)] private float damageVolumeMin = 0.9f;
        [SerializeField, Min(0f)] private float damageVolumeMax = 1.1f;
        [SerializeField, Min(0f)] private float deathVolumeMin = 0.9f;
        [SerializeField, Min(0f)] private float deathVolumeMax = 1.1f;
        [SerializeField] private float damagePitchMin = 0.97f;
        [SerializeField] private float damagePitchMax = 1.03f;
        [SerializeField] private float deathPitchMin = 0.98f;
        [SerializeField] private float deathPitchMax = 1.02f;
        [SerializeField] private bool useDamageRandomPitch;
        [SerializeField] private bool useDeathRandomPitch;
        [SerializeField] private bool useDamageRandomVolume;
        [SerializeField] private bool useDeathRandomVolume;

        public PlayerGender Gender => gender;
        public IReadOnlyList<AudioClip> DamageClips => damageClips;
        public AudioClip DeathClip => deathClip;
        public float DamageVolume => damageVolume;
        public float DeathVolume => deathVolume;
        public float DamagePitchMin => damagePitchMin;
        public float DamagePitchMax => damagePitchMax;
        public float DeathPitchMin => deathPitchMin;
        public float DeathPitchMax => deathPitchMax;

        /// <summary>
        /// The caller chooses which damage clip to play; the cue adds this definition's damage
        /// volume and random settings.
        /// </summary>
        public AudioCueData GetDamageCue(AudioClip clip)
        {
            return new AudioCueData(
                clip,
                damageVolume,
                useDamageRandomPitch,
                damagePitchMin,
                damagePitchMax,
                useDamageRandomVolume,
                damageVolumeMin,
                damageVolumeMax);
        }

        /// <summary>
        /// Builds the death cue the same way, but always with the single death clip.
        /// </summary>
        public AudioCueData GetDeathCue()
        {
            return new AudioCueData(
                deathClip,
                deathVolume,
                useDeathRandomPitch,
                deathPitchMin,
                deathPitchMax,
                useDeathRandomVolume,
                deathVolumeMin,
                deathVolumeMax);
        }
    }

    [CreateAssetMenu(fileName = "PlayerAudioCatalog", menuName = "Zombie Defense/Player Audio Catalog")]
    public sealed class PlayerAudioCatalog : ScriptableObject
    {
        public const string DefaultResourcePath = "PlayerAudio/DefaultPlayerAudioCatalog";

        [SerializeField] private PlayerAudioDefinition[] players = Array.Empty<PlayerAudioDefinition>();

        /// <summary>
        /// Resources.Load returns null when no catalog asset exists at the path, so callers must
        /// handle null.
        /// </summary>
        public static PlayerAudioCatalog LoadDefault()
        {
            return Resources.Load<PlayerAudioCatalog>(DefaultResourcePath);
        }

        /// <summary>
        /// Null entries are skipped, and the first entry with a matching gender wins, so later
        /// duplicates are never used.
        /// </summary>
        public bool TryGet(PlayerGender gender, out PlayerAudioDefinition definition)
        {
            foreach (PlayerAudioDefinition candidate in players)
            {
                if (candidate != null && candidate.Gender == gender)
                {
                    definition = candidate;
                    return true;
                }
            }

            definition = null;
            return false;
        }
    }
}
