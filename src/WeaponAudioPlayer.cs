/*
 * Plays each weapon's fire, reload, purchase and upgrade sounds from settings kept in a Resources
 * asset. A definition stores one weapon's clips, base volumes and randomization and turns them
 * into cues, and the catalog asset finds a definition by weapon id. Create gives a weapon a child
 * object with separate fire and reload sources and looks its definition up once. If the catalog or
 * the entry is missing, Create logs a warning and the player stays silent. Purchase and upgrade
 * sounds need no player instance and load the catalog on each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class WeaponAudioDefinition
    {
        [SerializeField] private string weaponId;
        /// <summary>
        /// Several clips let PlayFire vary the shot sound; an empty array leaves firing silent.
        /// </summary>
        [SerializeField] private AudioClip[] fireClips = Array.Empty<AudioClip>();
        [Header("Base Volume")]
        [SerializeField, Min(0f)] private float fireVolume = 1f;
        [SerializeField, Min(0f)] private float reloadVolume = 1f;
        [SerializeField, Min(0f)] private float purchaseVolume = 1f;
        [SerializeField, Min(0f)] private float upgradeVolume = 1f;
        [SerializeField] private AudioClip reloadClip;
        [SerializeField] private AudioClip purchaseClip;
        [SerializeField] private AudioClip upgradeClip;
        [Header("Randomization")]
        [SerializeField] private AudioRandomizationData fireRandomization = new AudioRandomizationData();
        [SerializeField] private AudioRandomizationData reloadRandomization = new AudioRandomizationData();
        [SerializeField] private AudioRandomizationData purchaseRandomization = new AudioRandomizationData();
        [SerializeField] private AudioRandomizationData upgradeRandomization = new AudioRandomizationData();

        public string WeaponId => weaponId;
        public IReadOnlyList<AudioClip> FireClips => fireClips;
        public AudioClip ReloadClip => reloadClip;
        public AudioClip PurchaseClip => purchaseClip;
        public AudioClip UpgradeClip => upgradeClip;
        public AudioCueData GetFireCue(AudioClip clip)
        {
            // A null randomization block falls back to a default one, so every cue getter still
            // builds a cue.
            return (fireRandomization ?? new AudioRandomizationData()).CreateCue(clip, fireVolume);
        }
        public AudioCueData GetReloadCue()
        {
            return (reloadRandomization ?? new AudioRandomizationData()).CreateCue(reloadClip, reloadVolume);
        }
        public AudioCueData GetPurchaseCue()
        {
            return (purchaseRandomization ?? new AudioRandomizationData()).CreateCue(purchaseClip, purchaseVolume);
        }
        public AudioCueData GetUpgradeCue()
        {
            return (upgradeRandomization ?? new AudioRandomizationData()).CreateCue(upgradeClip, upgradeVolume);
        }
    }

    [CreateAssetMenu(fileName = "WeaponAudioCatalog", menuName = "Zombie Defense/Weapon Audio Catalog")]
    public sealed class WeaponAudioCatalog : ScriptableObject
    {
        public const string DefaultResourcePath = "WeaponAudio/DefaultWeaponAudioCatalog";

        [SerializeField] private WeaponAudioDefinition[] weapons = Array.Empty<WeaponAudioDefinition>();

        public static WeaponAudioCatalog LoadDefault()
        {
            // Returns null when the asset is absent, and every caller here checks for that.
            return Resources.Load<WeaponAudioCatalog>(DefaultResourcePath);
        }

        public bool TryGet(string weaponId, out WeaponAudioDefinition definition)
        {
            // Null or empty ids never match. Otherwise the first definition with that id wins, and
            // null slots are skipped.
            if (!string.IsNullOrEmpty(weaponId))
            {
                foreach (WeaponAudioDefinition candidate in weapons)
                {
                    if (candidate != null && candidate.WeaponId == weaponId)
                    {
                        definition = candidate;
                        return true;
                    }
                }
            }
            definition = null;
            return false;
        }
    }

    public sealed class WeaponAudioPlayer : MonoBehaviour
    {
        private AudioSource fireSource;
        private AudioSource reloadSource;
        private WeaponAudioDefinition definition;
        /// <summary>
        /// Index of the last clip played. It is -1 before the first shot, so the first pick is
        /// never rerolled.
        /// </summary>
        private int lastFireClipIndex = -1;

        public static WeaponAudioPlayer Create(Transform owner, string weaponId)
        {
            var go = new GameObject("WeaponAudio");
            go.transform.SetParent(owner, false);
            var player = go.AddComponent<WeaponAudioPlayer>();
            // Fire and reload use separate sources, so StopReload can silence a reload without
            // cutting off a shot.
            player.fireSource = AudioManager.Instance.CreateSource(go, GameAudioBus.Se, 0f, false);
            player.reloadSource = AudioManager.Instance.CreateSource(go, GameAudioBus.Se, 0f, false);
            WeaponAudioCatalog catalog = WeaponAudioCatalog.LoadDefault();
            if (catalog == null)
            {
                Debug.LogWarning("Weapon audio is unavailable: default catalog is missing");
                return player;
            }
            // The out argument writes straight into the field and leaves it null on failure, which
            // makes PlayFire and PlayReload return early.
            if (!catalog.TryGet(weaponId, out player.definition))
            {
                Debug.LogWarning($"Weapon audio is unavailable: WeaponId={weaponId}");
            }
            return player;
        }

        public static void PlayPurchaseSuccess(string weaponId)
        {
            PlaySystemClip(weaponId, definition => definition.GetPurchaseCue(), "Weapon Purchase Audio");
        }

        public static void PlayUpgradeSuccess(string weaponId)
        {
            PlaySystemClip(weaponId, definition => definition.GetUpgradeCue(), "Weapon Upgrade Audio");
        }

        public void PlayFire()
        {
            if (definition == null || fireSource == null) return;
            IReadOnlyList<AudioClip> clips = definition.FireClips;
            if (clips == null || clips.Count == 0) return;
            int index = UnityEngine.Random.Range(0, clips.Count);
            // 直前と同じClipを除外して再選択する
            if (clips.Count > 1 && index == lastFireClipIndex)
            {
                // Example: with 4 clips and a last pick of 2, a repeated 2 gets 1 to 3 added
                // modulo 4, giving 3, 0 or 1 but never 2 again.
                index = (index + UnityEngine.Random.Range(1, clips.Count)) % clips.Count;
            }
            AudioClip clip = clips[index];
            // An empty slot plays nothing and leaves the last index unchanged.
            if (clip == null) return;
            lastFireClipIndex = index;
            AudioManager.Instance.PlayOneShot(fireSource, definition.GetFireCue(clip));
        }

        public void PlayReload(float reloadSeconds)
        {
            if (definition == null || reloadSource == null || definition.ReloadClip == null) return;
            AudioClip reload = definition.ReloadClip;
            // 短いリロードSEはリロード時間に合わせて伸ばす
            float pitch = reload.length < reloadSeconds && reloadSeconds > 0f ? reload.length / reloadSeconds : 1f;
            AudioManager.Instance.PlaySE(reloadSource, definition.GetReloadCue(), false, pitch);
        }

        public void StopReload()
        {
            if (reloadSource != null) AudioManager.Instance.StopSE(reloadSource, true);
        }

        private static void PlaySystemClip(string weaponId, Func<WeaponAudioDefinition, AudioCueData> selectCue, string audioObjectName)
        {
            WeaponAudioCatalog catalog = WeaponAudioCatalog.LoadDefault();
            // A missing catalog or weapon entry means no sound, and no warning is logged.
            if (catalog == null || !catalog.TryGet(weaponId, out WeaponAudioDefinition definition)) return;
            AudioCueData cue = selectCue(definition);
            // Played as a one-shot at the origin under the given object name, not on a weapon's
            // own source.
            AudioManager.Instance.PlayOneShot(cue, audioObjectName, Vector3.zero, 0f, false);
        }
    }
}
