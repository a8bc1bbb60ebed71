/*
 * Defines per-object sound settings and plays them. A serializable definition holds, for one
 * object kind, the damage clip set, the destroyed, repair and upgrade clips, base volumes, and
 * flags for random pitch and volume. A ScriptableObject catalog loaded from Resources holds these
 * definitions. DefenseObjectAudioPlayer looks one up by kind when it is created. Each Play method
 * turns the definition into an AudioCueData and hands it, with the object's AudioSource, to
 * AudioManager. If the catalog or the kind is missing, only a warning is logged and every Play
 * method returns without sound.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class DefenseObjectAudioDefinition
    {
        [SerializeField]
        DefenseObjectAudioKind kind;
        [SerializeField]
        AudioClip[] damageClips = Array.Empty<AudioClip>();
        [SerializeField]
        AudioClip destroyedClip;
        [SerializeField]
        AudioClip repairClip;
        [SerializeField]
        AudioClip upgradeClip;
        [Header("Volume")]
        [SerializeField, Min(0f)]
        float damageVolume = 1f;
        [SerializeField, Min(0f)]
        float destroyedVolume = 1f;
        [SerializeField, Min(0f)]
        float repairVolume = 1f;
        [SerializeField, Min(0f)]
        float upgradeVolume = 1f;
        [Header("Randomization")]
        [SerializeField]
        bool useDamageRandomPitch;
        [SerializeField]
        bool useDestroyedRandomPitch;
        [SerializeField]
        bool useRepairRandomPitch;
        [SerializeField]
        bool useUpgradeRandomPitch;
        [SerializeField]
        bool useDamageRandomVolume;
        [SerializeField]
        bool useDestroyedRandomVolume;
        [SerializeField]
        bool useRepairRandomVolume;
        [SerializeField]
        bool useUpgradeRandomVolume;
        [Header("Pitch")]
        [SerializeField]
        float pitchMin = 0.97f;
        [SerializeField]
        float pitchMax = 1.03f;
        [SerializeField, Min(0f)]
        float randomVolumeMin = 0.9f;
        [SerializeField, Min(0f)]
        float randomVolumeMax = 1.1f;

        public DefenseObjectAudioKind Kind => kind;
        public IReadOnlyList<AudioClip> DamageClips => damageClips;
        public AudioClip DestroyedClip => destroyedClip;
        public AudioClip RepairClip => repairClip;
        public AudioClip UpgradeClip => upgradeClip;
        public float DamageVolume => damageVolume;
        public float DestroyedVolume => destroyedVolume;
        public float RepairVolume => repairVolume;
        public float UpgradeVolume => upgradeVolume;
        public float PitchMin => pitchMin;
        public float PitchMax => pitchMax;
        public AudioCueData GetDamageCue(AudioClip clip) => CreateCue(clip, damageVolume, useDamageRandomPitch, useDamageRandomVolume);
        public AudioCueData GetDestroyedCue() => CreateCue(destroyedClip, destroyedVolume, useDestroyedRandomPitch, useDestroyedRandomVolume);
        public AudioCueData GetRepairCue() => CreateCue(repairClip, repairVolume, useRepairRandomPitch, useRepairRandomVolume);
        public AudioCueData GetUpgradeCue() => CreateCue(upgradeClip, upgradeVolume, useUpgradeRandomPitch, useUpgradeRandomVolume);

        AudioCueData CreateCue(AudioClip clip, float volume, bool randomPitch, bool randomVolume)
        {
            // All four cues are built the same way. Only the clip, the base volume and the two
            // flags differ per sound.
            return new AudioCueData(clip, volume, randomPitch, pitchMin, pitchMax, randomVolume, randomVolumeMin, randomVolumeMax);
        }
    }

    [CreateAssetMenu(fileName = "DefenseObjectAudioCatalog", menuName = "Zombie Defense/Defense Object Audio Catalog")]
    public sealed class DefenseObjectAudioCatalog : ScriptableObject
    {
        public const string DefaultResourcePath = "ObjectAudio/DefaultDefenseObjectAudioCatalog";

        [SerializeField]
        DefenseObjectAudioDefinition[] definitions = Array.Empty<DefenseObjectAudioDefinition>();

        public static DefenseObjectAudioCatalog LoadDefault()
        {
            // Resources.Load gives null when no asset exists at this path, which Create reports as
            // a warning.
            return Resources.Load<DefenseObjectAudioCatalog>(DefaultResourcePath);
        }

        public bool TryGet(DefenseObjectAudioKind kind, out DefenseObjectAudioDefinition definition)
        {
            // The first matching entry wins. Null entries are skipped, and later duplicates of a
            // kind are never reached.
            foreach (var item in definitions)
            {
                if (item == null || item.Kind != kind) continue;
                definition = item;
                return true;
            }
            definition = null;
            return false;
        }
    }

    public sealed class DefenseObjectAudioPlayer : MonoBehaviour
    {
        AudioSource audioSource;
        DefenseObjectAudioDefinition definition;
        /// <summary>
        /// Minus one means no damage clip has played yet, so the first roll is never rerolled.
        /// </summary>
        int lastDamageClipIndex = -1;

        public static DefenseObjectAudioPlayer Create(GameObject owner, DefenseObjectAudioKind kind)
        {
            var player = owner.AddComponent<DefenseObjectAudioPlayer>();
            // Reuses an AudioSource already on the owner. Only when none exists is one created
            // through AudioManager.
            player.audioSource = owner.GetComponent<AudioSource>();
            if (player.audioSource == null)
            {
                player.audioSource = AudioManager.Instance.CreateSource(owner, GameAudioBus.Se, 1f, false);
            }
            // Registers the source on the SE bus whether it was found or newly created.
            ConfigureSource(player.audioSource);

            var catalog = DefenseObjectAudioCatalog.LoadDefault();
            if (catalog == null)
            {
                Debug.LogWarning("Defense object audio is unavailable: default catalog is missing");
            }
            else if (!catalog.TryGet(kind, out player.definition))
            {
                Debug.LogWarning($"Defense object audio is unavailable: Kind={kind}");
            }
            return player;
        }

        public void PlayDamage()
        {
            if (definition == null || audioSource == null) return;
            var clips = definition.DamageClips;
            if (clips == null || clips.Count == 0) return;
            var index = UnityEngine.Random.Range(0, clips.Count);
            // Avoids playing the same clip twice in a row. A shift of 1 to count-1 can never land
            // back on the same index. Example: 3 clips, last index 1, roll 1, shift 2 gives
            // (1+2)%3 = 0.
            if (clips.Count > 1 && index == lastDamageClipIndex)
            {
                index = (index + UnityEngine.Random.Range(1, clips.Count)) % clips.Count;
            }
            var clip = clips[index];
            // A null slot returns before the last index is updated, so the repeat check still
            // compares against the last clip actually played.
            if (clip == null) return;
            lastDamageClipIndex = index;
            PlayOneShot(definition.GetDamageCue(clip), false);
        }

        public void PlayDestroyed()
        {
            // The destroyed sound first stops whatever SE the source is playing. The other sounds
            // layer over it.
            if (definition != null) PlayOneShot(definition.GetDestroyedCue(), true);
        }

        public void PlayRepair()
        {
            if (definition != null) PlayOneShot(definition.GetRepairCue(), false);
        }

        public void PlayUpgrade()
        {
            if (definition != null) PlayOneShot(definition.GetUpgradeCue(), false);
        }

        void PlayOneShot(AudioCueData cue, bool stopCurrent)
        {
            // Guards against missing clips, so an empty definition slot plays nothing.
            if (audioSource == null || cue == null || cue.Clip == null) return;
            if (stopCurrent) AudioManager.Instance.StopSE(audioSource, true);
            AudioManager.Instance.PlayOneShot(audioSource, cue);
        }

        static void ConfigureSource(AudioSource source)
        {
            AudioManager.Instance.RegisterSource(source, GameAudioBus.Se, 1f, false);
        }
    }

    /// <summary>Kind of defended object a sound definition belongs to.</summary>
    public enum DefenseObjectAudioKind
    {
        Barrier,
        Communication
    }
}
