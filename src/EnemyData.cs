/*
 * Mutable set of one enemy type's stats and behaviour flags, filled by object initializers in
 * EnemyCatalog; every field is public and nothing checks its range.
 */
using UnityEngine;

namespace ZombieDefense
{
    public sealed class EnemyData
    {
        public EnemyType Type;
        public string DisplayName;
        public int Hp;
        public int PlayerDamage;
        public int BarrierDamage;
        public int CommunicationDamage;
        public float AttackInterval;
        public float MoveSpeedMultiplier;
        public int TokenReward;
        public float SizeMultiplier;
        public Color Color;
        public bool SelfDestructOnBarrierContact;
        public bool RangedBarrierAttack;
        public float RangedAttackDistance;
    }
}
