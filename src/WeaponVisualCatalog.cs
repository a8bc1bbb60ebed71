/*
 * Holds a list of weapon visual settings, looked up by weapon id. Each entry gives the sprite, its
 * local transform, the muzzle offset, and a weapon-root transform listed under "Runtime Fallback
 * Only". The catalog is a Unity asset, and TryGet finds an entry with a linear search.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class WeaponVisualDefinition
    {
        public string weaponId;
        public Sprite sprite;
        public Vector3 spriteLocalPosition;
        public Vector3 spriteLocalEulerAngles;
        /// <summary>
        /// Scales default to one, so a new entry does not shrink the sprite or root to nothing.
        /// </summary>
        public Vector3 spriteLocalScale = Vector3.one;
        public Vector3 muzzleLocalPosition;
        public Vector3 muzzleLocalEulerAngles;
        [Header("Runtime Fallback Only")]
        public Vector3 fallbackWeaponRootPosition;
        public Vector3 fallbackWeaponRootEulerAngles;
        public Vector3 fallbackWeaponRootScale = Vector3.one;
    }

    [CreateAssetMenu(fileName = "WeaponVisualCatalog", menuName = "Zombie Defense/Weapon Visual Catalog")]
    public sealed class WeaponVisualCatalog : ScriptableObject
    {
        [SerializeField] WeaponVisualDefinition[] weapons = Array.Empty<WeaponVisualDefinition>();
        public IReadOnlyList<WeaponVisualDefinition> Weapons => weapons;

        /// <summary>
        /// Null or empty ids, and null entries, never match. The id comparison is exact and
        /// case-sensitive. If ids repeat, the first match in array order wins.
        /// </summary>
        public bool TryGet(string weaponId, out WeaponVisualDefinition definition)
        {
            if (!string.IsNullOrEmpty(weaponId))
            {
                foreach (var item in weapons)
                {
                    if (item != null && item.weaponId == weaponId)
                    {
                        definition = item;
                        return true;
                    }
                }
            }
            definition = null;
            return false;
        }
    }
}
