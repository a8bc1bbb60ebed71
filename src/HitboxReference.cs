/*
 * Tags a collider with a hitbox kind and an owning controller; both are set only through
 * Initialize and are otherwise read-only.
 */
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>当たり判定Colliderから種別と所有者を参照するための部品。</summary>
    public sealed class HitboxReference : MonoBehaviour
    {
        public HitboxKind Kind { get; private set; }
        public HitboxController Owner { get; private set; }
        public void Initialize(HitboxController owner, HitboxKind kind) { Owner = owner; Kind = kind; }
    }
}
