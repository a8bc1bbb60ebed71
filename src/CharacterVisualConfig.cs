/*
 * Describes one character's look as a Unity asset: five body-part sprites, a weapon sprite used
 * when no other is given, motion tuning, and hidden older fields kept so earlier saved assets
 * still load. LoadDefault picks a Resources path from the character kind and, for enemies, the
 * enemy type, then returns the first asset found there. ValidateFivePartSprites lets callers check
 * that the required sprites are assigned before building a character. Edits to the asset are
 * pushed through CharacterVisual.RefreshAllUsingConfig, so visuals already using it update.
 */
using UnityEngine;

namespace ZombieDefense
{
    [CreateAssetMenu(fileName = "CharacterVisualConfig", menuName = "Zombie Defense/Character Visual Config")]
    public sealed class CharacterVisualConfig : ScriptableObject
    {
        [Header("Five Part Character")]
        public Sprite p1HeadBodySprite;
        public Sprite p2RightArmSprite;
        public Sprite p3LeftArmSprite;
        public Sprite p4RightLegSprite;
        public Sprite p5LeftLegSprite;
        public Sprite fallbackWeaponSprite;

        [Header("Transform Motion")]
        public MotionAdjustment motion = MotionAdjustment.CreateDefault();

        [Header("Legacy Read Compatibility")]
        [HideInInspector] public Sprite p1HeadSprite;
        [HideInInspector] public Sprite p2BodySprite;
        [HideInInspector] public Sprite p4RightArmSprite;
        [HideInInspector] public Sprite p5LeftLegSpriteLegacy;
        [HideInInspector] public Sprite p6RightLegSprite;
        [HideInInspector] public Sprite p3FrontArmSprite;
        [HideInInspector] public Sprite p3BackArmSprite;
        [HideInInspector] public Sprite p4FrontLegSprite;
        [HideInInspector] public Sprite p4BackLegSprite;
        [HideInInspector] public Sprite weaponSprite;

        /// <summary>
        /// Rebuilds the default motion when the serialized field is null, so callers never get
        /// null.
        /// </summary>
        public MotionAdjustment Motion => motion ??= MotionAdjustment.CreateDefault();

        /// <summary>
        /// Checks parts in order P1 to P5 and reports only the first one missing. For example, with
        /// P2 and P4 both empty, reason is "P2 RightArm sprite is missing". On success, reason is
        /// an empty string.
        /// </summary>
        public bool ValidateFivePartSprites(out string reason)
        {
            if (p1HeadBodySprite == null) return MissingSprite("P1 HeadBody", out reason);
            if (p2RightArmSprite == null) return MissingSprite("P2 RightArm", out reason);
            if (p3LeftArmSprite == null) return MissingSprite("P3 LeftArm", out reason);
            if (p4RightLegSprite == null) return MissingSprite("P4 RightLeg", out reason);
            if (p5LeftLegSprite == null) return MissingSprite("P5 LeftLeg", out reason);
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Unity calls this in the editor when the asset loads or a value changes in the Inspector,
        /// which refreshes every visual built from this config.
        /// </summary>
        void OnValidate()
        {
            CharacterVisual.RefreshAllUsingConfig(this);
        }

        /// <summary>
        /// Returns null when no asset exists at any candidate path, so callers must handle a
        /// missing config.
        /// </summary>
        public static CharacterVisualConfig LoadDefault(CharacterVisualKind kind, EnemyType enemyType)
        {
            foreach (var path in GetResourcePaths(kind, enemyType))
            {
                var config = Resources.Load<CharacterVisualConfig>(path);
                if (config != null) return config;
            }
            return null;
        }

        static string[] GetResourcePaths(CharacterVisualKind kind, EnemyType enemyType)
        {
            // Player and Npc return a fixed path and ignore enemyType.
            if (kind == CharacterVisualKind.Player)
                return new[] { "VisualConfigs/PlayerMaleVisualConfig" };
            if (kind == CharacterVisualKind.Npc)
                return new[] { "VisualConfigs/NpcVisualConfig" };
            switch (enemyType)
            {
                case EnemyType.Fast: return new[] { "VisualConfigs/FastZombieVisualConfig" };
                case EnemyType.Tank: return new[] { "VisualConfigs/TankZombieVisualConfig" };
                case EnemyType.Burster: return new[] { "VisualConfigs/BurstZombieVisualConfig" };
                case EnemyType.EnhancedNormal: return new[] { "VisualConfigs/EnhancedZombieVisualConfig" };
                case EnemyType.Mutant: return new[] { "VisualConfigs/MutantZombieVisualConfig" };
                // Normal and any enemy type not listed here share the normal zombie config.
                default: return new[] { "VisualConfigs/NormalZombieVisualConfig" };
            }
        }

        static bool MissingSprite(string part, out string reason)
        {
            reason = part + " sprite is missing";
            return false;
        }
    }
}
