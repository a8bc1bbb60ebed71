/*
 * Builds player, NPC and zombie GameObjects from prefabs in the default CharacterPrefabCatalog,
 * and returns false instead of throwing when something is absent. Each public creator loads the
 * catalog and looks up a prefab and a visual config by gender, NPC id or enemy type. It checks the
 * config's five-part sprites, instantiates under the given parent, then validates the
 * CharacterPrefabBindings on the new object. A failed binding check destroys the instance and
 * clears the out values. Every failure goes through a fallback helper that logs a warning once per
 * distinct reason, using a static set shared by all calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public static class CharacterPrefabFactory
    {
        /// <summary>
        /// Keys are prefixed with "Player:", "NPC:" or the enemy type, so the same reason for
        /// different kinds still warns separately. The set is never cleared, so each distinct
        /// message logs at most once for as long as this static state lives.
        /// </summary>
        private static readonly HashSet<string> WarnedReasons = new HashSet<string>();

        public static bool TryCreatePlayer(Transform parent, Vector2 position, out GameObject instance, out CharacterPrefabBindings bindings)
        {
            // This shorter overload always uses the Male prefab and discards the visual config.
            return TryCreatePlayer(parent, position, PlayerGender.Male, out instance, out bindings, out _);
        }

        public static bool TryCreatePlayer(Transform parent, Vector2 position, PlayerGender gender, out GameObject instance, out CharacterPrefabBindings bindings, out CharacterVisualConfig visualConfig)
        {
            // The out values are cleared first so every early false return leaves them null.
            instance = null;
            bindings = null;
            visualConfig = null;

            var catalog = CharacterPrefabCatalog.LoadDefault();
            if (catalog == null)
                return PlayerFallback("CharacterPrefabCatalog was not found");

            var prefab = catalog.GetPlayerPrefab(gender);
            if (prefab == null)
                return PlayerFallback($"{gender} player prefab is not assigned");
            visualConfig = catalog.GetPlayerVisualConfig(gender);
            if (visualConfig == null)
                return PlayerFallback($"{gender} player visual config is not assigned");
            // Sprite validation runs before Instantiate, so an invalid config never leaves an
            // object in the scene.
            if (!visualConfig.ValidateFivePartSprites(out var visualReason))
                return PlayerFallback(visualReason);

            // The prefab's own rotation is kept rather than identity, and the Vector2 position is
            // placed at z = 0.
            instance = Object.Instantiate(prefab, position, prefab.transform.rotation, parent);
            instance.name = "Player";
            bindings = instance.GetComponent<CharacterPrefabBindings>();

            // The reason is preset because && short-circuits when bindings is null, so
            // ValidatePlayer never runs to set it; this default then becomes the logged reason.
            string reason = "CharacterPrefabBindings is missing";
            if (bindings != null && bindings.ValidatePlayer(out reason))
                return true;

            // Unity defers Destroy to the end of the frame, but the reference is nulled at once so
            // callers never receive the rejected object.
            Object.Destroy(instance);
            instance = null;
            bindings = null;
            visualConfig = null;
            // The visual config is cleared as well, so a false result carries no half-valid data.
            return PlayerFallback(reason);
        }

        public static bool TryCreateNormalZombie(Transform parent, Vector2 position, out GameObject instance, out CharacterPrefabBindings bindings)
        {
            // Shortcut for the Normal enemy type.
            return TryCreateZombie(parent, position, EnemyType.Normal, out instance, out bindings);
        }

        public static bool TryCreateNpc(Transform parent, Vector2 position, NpcData npcData, out GameObject instance, out CharacterPrefabBindings bindings, out CharacterVisualConfig visualConfig)
        {
            instance = null;
            bindings = null;
            visualConfig = null;
            // Null data fails before the catalog is loaded, because every later lookup is keyed by
            // npcData.Id.
            if (npcData == null)
                return NpcFallback("NPC data is missing");

            var catalog = CharacterPrefabCatalog.LoadDefault();
            if (catalog == null)
                return NpcFallback("CharacterPrefabCatalog was not found");

            var prefab = catalog.GetNpcPrefab(npcData.Id);
            if (prefab == null)
                return NpcFallback($"{npcData.Id} prefab is not assigned");
            visualConfig = catalog.GetNpcVisualConfig(npcData.Id);
            if (visualConfig == null)
                return NpcFallback($"{npcData.Id} visual config is not assigned");
            if (!visualConfig.ValidateFivePartSprites(out var visualReason))
                return NpcFallback(visualReason);

            instance = Object.Instantiate(prefab, position, prefab.transform.rotation, parent);
            // For example, a DisplayName of "Guard" gives the object name "NPC Guard".
            instance.name = "NPC " + npcData.DisplayName;
            bindings = instance.GetComponent<CharacterPrefabBindings>();
            string reason = "CharacterPrefabBindings is missing";
            if (bindings != null && bindings.ValidateNpc(out reason))
                return true;

            Object.Destroy(instance);
            instance = null;
            bindings = null;
            visualConfig = null;
            return NpcFallback(reason);
        }

        public static bool TryCreateZombie(Transform parent, Vector2 position, EnemyType type, out GameObject instance, out CharacterPrefabBindings bindings)
        {
            instance = null;
            bindings = null;

            var catalog = CharacterPrefabCatalog.LoadDefault();
            if (catalog == null)
                return EnemyFallback(type, "CharacterPrefabCatalog was not found");

            var prefab = catalog.GetEnemyPrefab(type);
            if (prefab == null)
                return EnemyFallback(type, $"{type} prefab is not assigned");
            // The zombie path uses this config only for validation and does not return it to the
            // caller.
            var enemyVisualConfig = catalog.GetEnemyVisualConfig(type);
            if (enemyVisualConfig == null)
                return EnemyFallback(type, $"{type} visual config is not assigned");
            if (!enemyVisualConfig.ValidateFivePartSprites(out var enemyVisualReason))
                return EnemyFallback(type, enemyVisualReason);

            instance = Object.Instantiate(prefab, position, prefab.transform.rotation, parent);
            instance.name = GetEnemyObjectName(type);
            bindings = instance.GetComponent<CharacterPrefabBindings>();

            string reason = "CharacterPrefabBindings is missing";
            if (bindings != null && ValidateEnemyBindings(bindings, type, out reason))
                return true;

            Object.Destroy(instance);
            instance = null;
            bindings = null;
            return EnemyFallback(type, reason);
        }

        /// <summary>
        /// Burster and Mutant have their own binding checks; every other type, including Fast, Tank
        /// and EnhancedNormal, uses the generic enemy check.
        /// </summary>
        private static bool ValidateEnemyBindings(CharacterPrefabBindings bindings, EnemyType type, out string reason)
        {
            if (type == EnemyType.Burster)
                return bindings.ValidateBurst(out reason);
            if (type == EnemyType.Mutant)
                return bindings.ValidateMutant(out reason);
            return bindings.ValidateEnemy(out reason);
        }

        private static bool PlayerFallback(string reason)
        {
            // HashSet.Add returns false for a key already seen, so repeated failures return false
            // without logging again.
            if (WarnedReasons.Add("Player:" + reason))
                Debug.LogWarning($"Player prefab fallback: {reason}");
            return false;
        }

        private static bool EnemyFallback(EnemyType type, string reason)
        {
            if (WarnedReasons.Add($"{type}:{reason}"))
                Debug.LogWarning($"{type} zombie prefab fallback: {reason}");
            return false;
        }

        private static bool NpcFallback(string reason)
        {
            if (WarnedReasons.Add("NPC:" + reason))
                Debug.LogWarning($"NPC prefab fallback: {reason}");
            return false;
        }

        /// <summary>
        /// Burster maps to "BurstZombie" and EnhancedNormal to "EnhancedZombie", while any unlisted
        /// type falls back to its enum name plus "Zombie".
        /// </summary>
        private static string GetEnemyObjectName(EnemyType type)
        {
            switch (type)
            {
                case EnemyType.Normal:
                    return "NormalZombie";
                case EnemyType.Fast:
                    return "FastZombie";
                case EnemyType.Tank:
                    return "TankZombie";
                case EnemyType.Burster:
                    return "BurstZombie";
                case EnemyType.EnhancedNormal:
                    return "EnhancedZombie";
                case EnemyType.Mutant:
                    return "MutantZombie";
                default:
                    return $"{type}Zombie";
            }
        }
    }
}
