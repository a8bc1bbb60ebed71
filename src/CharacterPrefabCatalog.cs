/*
 * Keeps the prefab and visual-config references for the players, each enemy type and the
 * registered NPCs in one asset, and looks them up by gender, EnemyType or NPC id. LoadDefault
 * reads the default asset from a Resources path. Every getter returns null when nothing matches,
 * so callers must check the result. NPC data lives in an array of entries searched in order by id.
 * Player and enemy data sit in fixed fields picked by conditionals and switches.
 */
using System;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Resource-backed prefab catalog. Scene search is intentionally absent.
    /// </summary>
    [CreateAssetMenu(fileName = "CharacterPrefabCatalog", menuName = "Zombie Defense/Character Prefab Catalog")]
    public sealed class CharacterPrefabCatalog : ScriptableObject
    {
        [SerializeField] private GameObject playerMalePrefab;
        [SerializeField] private GameObject playerFemalePrefab;
        [SerializeField] private GameObject normalZombiePrefab;
        [SerializeField] private GameObject fastZombiePrefab;
        [SerializeField] private GameObject tankZombiePrefab;
        [SerializeField] private GameObject burstZombiePrefab;
        [SerializeField] private GameObject enhancedZombiePrefab;
        [SerializeField] private GameObject mutantZombiePrefab;

        [Header("Enemy Visual Configs")]
        [SerializeField] private CharacterVisualConfig normalZombieVisualConfig;
        [SerializeField] private CharacterVisualConfig fastZombieVisualConfig;
        [SerializeField] private CharacterVisualConfig tankZombieVisualConfig;
        [SerializeField] private CharacterVisualConfig burstZombieVisualConfig;
        [SerializeField] private CharacterVisualConfig enhancedZombieVisualConfig;
        [SerializeField] private CharacterVisualConfig mutantZombieVisualConfig;

        [Header("NPC Visual Configs")]
        [SerializeField] private NpcPrefabEntry[] npcEntries = null;

        [Header("Player Visual Configs")]
        [SerializeField] private CharacterVisualConfig playerMaleVisualConfig;
        [SerializeField] private CharacterVisualConfig playerFemaleVisualConfig;

        [Header("Weapon Visuals")]
        [SerializeField] private WeaponVisualCatalog weaponVisualCatalog;

        public GameObject PlayerMalePrefab { get { return playerMalePrefab; } }
        public GameObject PlayerFemalePrefab { get { return playerFemalePrefab; } }
        public GameObject NormalZombiePrefab { get { return normalZombiePrefab; } }
        public WeaponVisualCatalog WeaponVisuals { get { return weaponVisualCatalog; } }

        /// <summary>
        /// NPC ID から Prefab を取得する。未登録なら null。
        /// </summary>
        public GameObject GetNpcPrefab(string npcId)
        {
            // Linear scan using ordinal string equality. The first matching entry wins, so a later
            // entry with a duplicate id is never returned. A matching entry with no prefab
            // assigned also yields null.
            if (npcEntries == null) return null;
            foreach (NpcPrefabEntry entry in npcEntries)
            {
                if (entry != null && entry.npcId == npcId)
                    return entry.prefab;
            }
            return null;
        }

        /// <summary>
        /// NPC ID から Visual Config を取得する。未登録なら null。
        /// </summary>
        public CharacterVisualConfig GetNpcVisualConfig(string npcId)
        {
            // Same search as GetNpcPrefab, so both getters resolve a given id to the same entry.
            if (npcEntries == null) return null;
            foreach (NpcPrefabEntry entry in npcEntries)
            {
                if (entry != null && entry.npcId == npcId)
                    return entry.visualConfig;
            }
            return null;
        }

        public CharacterVisualConfig GetPlayerVisualConfig(bool female)
        {
            // A bool variant of the PlayerGender lookup below; false selects the male config.
            return female ? playerFemaleVisualConfig : playerMaleVisualConfig;
        }

        public GameObject GetPlayerPrefab(PlayerGender gender)
        {
            // Any gender other than Female, including values cast from unnamed integers, falls
            // back to the male prefab.
            return gender == PlayerGender.Female ? playerFemalePrefab : playerMalePrefab;
        }

        public CharacterVisualConfig GetPlayerVisualConfig(PlayerGender gender)
        {
            return gender == PlayerGender.Female ? playerFemaleVisualConfig : playerMaleVisualConfig;
        }

        public GameObject GetEnemyPrefab(EnemyType type)
        {
            // Each named type maps to its own field. An unlisted value returns null.
            switch (type)
            {
                case EnemyType.Normal: return normalZombiePrefab;
                case EnemyType.Fast: return fastZombiePrefab;
                case EnemyType.Tank: return tankZombiePrefab;
                case EnemyType.Burster: return burstZombiePrefab;
                case EnemyType.EnhancedNormal: return enhancedZombiePrefab;
                case EnemyType.Mutant: return mutantZombiePrefab;
                default: return null;
            }
        }

        public CharacterVisualConfig GetEnemyVisualConfig(EnemyType type)
        {
            // Matches GetEnemyPrefab case for case, so a new enemy type needs a field and a case
            // in both switches.
            switch (type)
            {
                case EnemyType.Normal: return normalZombieVisualConfig;
                case EnemyType.Fast: return fastZombieVisualConfig;
                case EnemyType.Tank: return tankZombieVisualConfig;
                case EnemyType.Burster: return burstZombieVisualConfig;
                case EnemyType.EnhancedNormal: return enhancedZombieVisualConfig;
                case EnemyType.Mutant: return mutantZombieVisualConfig;
                default: return null;
            }
        }

        public static CharacterPrefabCatalog LoadDefault()
        {
            // Resources.Load returns null when no asset of this type exists at this path, which is
            // relative to a Resources folder.
            return Resources.Load<CharacterPrefabCatalog>("CharacterPrefabs/DefaultCharacterPrefabCatalog");
        }

        /// <summary>
        /// Serializable so the array can be edited in the Inspector. Private because only the
        /// lookups above read it.
        /// </summary>
        [Serializable]
        private sealed class NpcPrefabEntry
        {
            public string npcId = string.Empty;
            public GameObject prefab;
            public CharacterVisualConfig visualConfig;
        }
    }
}
