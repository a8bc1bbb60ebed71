/*
 * Holds a fixed table of stats for each enemy type and serves entries by type. The array is copied
 * into a dictionary once, when the static class is first used. Get falls back to the Normal entry
 * for any type not in the table. GetMoveSpeed turns an entry's multiplier into an absolute speed
 * using one shared base. Get returns the table's own EnemyData objects, so a change made through a
 * returned entry is seen by every later caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public static class EnemyCatalog
    {
        /// <summary>
        /// Shared by every type; for example, Fast moves at 1.25 × 1.5 = 1.875 and Tank at 1.25 ×
        /// 0.7 = 0.875.
        /// </summary>
        private const float BaseMoveSpeed = 1.25f;

        /// <summary>
        /// Must stay declared above ByType, because static field initializers run in textual order
        /// and BuildLookup would otherwise iterate a null array. Only Burster sets
        /// SelfDestructOnBarrierContact, and only Mutant sets RangedBarrierAttack with a distance;
        /// the other entries leave those at false and 0.
        /// </summary>
        private static readonly EnemyData[] Enemies =
        {
            new EnemyData
            {
                Type = EnemyType.Normal,
                DisplayName = "ノーマルゾンビ",
                Hp = 100,
                PlayerDamage = 5,
                BarrierDamage = 5,
                CommunicationDamage = 5,
                AttackInterval = 1f,
                MoveSpeedMultiplier = 1f,
                TokenReward = 10,
                SizeMultiplier = 1f,
                Color = new Color(0.35f, 0.85f, 0.35f)
            },
            new EnemyData
            {
                Type = EnemyType.Fast,
                DisplayName = "高速ゾンビ",
                Hp = 70,
                PlayerDamage = 5,
                BarrierDamage = 5,
                CommunicationDamage = 5,
                AttackInterval = 0.7f,
                MoveSpeedMultiplier = 1.5f,
                TokenReward = 15,
                SizeMultiplier = 0.85f,
                Color = new Color(0.2f, 0.9f, 0.9f)
            },
            new EnemyData
            {
                Type = EnemyType.Tank,
                DisplayName = "耐久ゾンビ",
                Hp = 300,
                PlayerDamage = 5,
                BarrierDamage = 10,
                CommunicationDamage = 10,
                AttackInterval = 1.5f,
                MoveSpeedMultiplier = 0.7f,
                TokenReward = 25,
                SizeMultiplier = 1.35f,
                Color = new Color(0.5f, 0.65f, 0.25f)
            },
            new EnemyData
            {
                Type = EnemyType.Burster,
                DisplayName = "破裂ゾンビ",
                Hp = 120,
                PlayerDamage = 5,
                BarrierDamage = 50,
                CommunicationDamage = 50,
                AttackInterval = 0.1f,
                MoveSpeedMultiplier = 1f,
                TokenReward = 30,
                SizeMultiplier = 1.05f,
                Color = new Color(1f, 0.45f, 0.15f),
                SelfDestructOnBarrierContact = true
            },
            new EnemyData
            {
                Type = EnemyType.EnhancedNormal,
                DisplayName = "強化ゾンビ",
                Hp = 150,
                PlayerDamage = 5,
                BarrierDamage = 8,
                CommunicationDamage = 8,
                AttackInterval = 1f,
                MoveSpeedMultiplier = 1f,
                TokenReward = 20,
                SizeMultiplier = 1.08f,
                Color = new Color(0.7f, 0.95f, 0.25f)
            },
            new EnemyData
            {
                Type = EnemyType.Mutant,
                DisplayName = "変異ゾンビ",
                Hp = 80,
                PlayerDamage = 5,
                BarrierDamage = 5,
                CommunicationDamage = 5,
                AttackInterval = 2f,
                MoveSpeedMultiplier = 0.9f,
                TokenReward = 50,
                SizeMultiplier = 0.95f,
                Color = new Color(0.8f, 0.35f, 1f),
                RangedBarrierAttack = true,
                RangedAttackDistance = 4.5f
            }
        };

        private static readonly Dictionary<EnemyType, EnemyData> ByType = BuildLookup();

        public static EnemyData Get(EnemyType type)
        {
            // An unknown type yields the Normal entry, so callers cannot tell it apart from a real
            // Normal lookup; if Normal were ever removed from the table, this fallback index would
            // throw KeyNotFoundException.
            return ByType.TryGetValue(type, out EnemyData data)
                ? data
                : ByType[EnemyType.Normal];
        }

        public static float GetMoveSpeed(EnemyData data)
        {
            return BaseMoveSpeed * data.MoveSpeedMultiplier;
        }

        private static Dictionary<EnemyType, EnemyData> BuildLookup()
        {
            var lookup = new Dictionary<EnemyType, EnemyData>();
            // Indexer assignment rather than Add means a repeated Type keeps the later entry
            // instead of throwing.
            foreach (EnemyData enemy in Enemies)
                lookup[enemy.Type] = enemy;

            return lookup;
        }
    }
}
