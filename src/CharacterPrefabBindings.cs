/*
 * Checks that a character prefab has every reference its role needs, all assigned through
 * serialized fields, and exposes those references as read-only properties. Each public Validate
 * method adds its own requirements on top of the shared ValidateCharacter check. Each stops at the
 * first gap and returns false, with a reason built by Missing. Player and NPC validation add the
 * four weapon references. Burst and mutant validation add an explosion collider or a projectile
 * origin on top of the enemy check. GetPart maps a CharacterPartType to the matching body part or
 * to the weapon root.
 */
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Validates the fixed prefab hierarchy contract.
    /// It never searches the scene; every value must be assigned in the Prefab.
    /// </summary>
    public sealed class CharacterPrefabBindings : MonoBehaviour
    {
        [Header("Roots")]
        [SerializeField] private Transform characterRoot;
        [SerializeField] private Transform visualRoot;
        /// <summary>
        /// Only returned through VisualGroundOffset. No validation reads it, so any value,
        /// including zero, passes.
        /// </summary>
        [SerializeField] private float visualGroundOffset;
        [SerializeField] private bool visualFacesRightByDefault;

        [Header("Parts")]
        [SerializeField] private Transform p1HeadBody;
        [SerializeField] private Transform p2RightArm;
        [SerializeField] private Transform p3LeftArm;
        [SerializeField] private Transform p4RightLeg;
        [SerializeField] private Transform p5LeftLeg;

        [Header("Weapon")]
        [SerializeField] private Transform weaponRoot;
        [SerializeField] private Transform weaponPivot;
        [SerializeField] private SpriteRenderer weaponSpriteRenderer;
        [SerializeField] private Transform muzzlePoint;

        [Header("Projectile")]
        [SerializeField] private Transform projectileOrigin;

        [Header("Colliders")]
        [SerializeField] private Transform collidersRoot;
        [SerializeField] private BoxCollider2D body;
        [SerializeField] private BoxCollider2D hurt;
        /// <summary>
        /// Required for players and enemies but not for NPCs, because ValidateNpc calls
        /// ValidateCharacter with requireAttack false.
        /// </summary>
        [SerializeField] private BoxCollider2D attack;
        [SerializeField] private BoxCollider2D groundCheck;
        [SerializeField] private BoxCollider2D interaction;
        /// <summary>
        /// Only ValidateBurst requires the explosion collider. The shared base check ignores it.
        /// </summary>
        [SerializeField] private CircleCollider2D explosion;
        [SerializeField] private Transform footOrigin;

        /// <summary>
        /// The properties return the serialized references unchecked, so any of them can be null
        /// until a matching Validate call has passed.
        /// </summary>
        public Transform CharacterRoot { get { return characterRoot; } }
        public Transform VisualRoot { get { return visualRoot; } }
        public float VisualGroundOffset { get { return visualGroundOffset; } }
        public bool VisualFacesRightByDefault { get { return visualFacesRightByDefault; } }
        public Transform HeadBody { get { return p1HeadBody; } }
        public Transform RightArm { get { return p2RightArm; } }
        public Transform LeftArm { get { return p3LeftArm; } }
        public Transform RightLeg { get { return p4RightLeg; } }
        public Transform LeftLeg { get { return p5LeftLeg; } }
        public Transform WeaponRoot { get { return weaponRoot; } }
        public Transform WeaponPivot { get { return weaponPivot; } }
        public SpriteRenderer WeaponSpriteRenderer { get { return weaponSpriteRenderer; } }
        public Transform MuzzlePoint { get { return muzzlePoint; } }
        public Transform ProjectileOrigin { get { return projectileOrigin; } }
        public Transform CollidersRoot { get { return collidersRoot; } }
        public BoxCollider2D Body { get { return body; } }
        public BoxCollider2D Hurt { get { return hurt; } }
        public BoxCollider2D Attack { get { return attack; } }
        public BoxCollider2D GroundCheck { get { return groundCheck; } }
        public BoxCollider2D Interaction { get { return interaction; } }
        public CircleCollider2D Explosion { get { return explosion; } }
        public Transform FootOrigin { get { return footOrigin; } }

        /// <summary>
        /// Runs the base check with the attack collider required, then checks Weapon, WeaponPivot,
        /// WeaponSpriteRenderer and MuzzlePoint in that order. The reason names only the first
        /// missing binding: with both weaponPivot and muzzlePoint unset, it reads "WeaponPivot
        /// binding is missing".
        /// </summary>
        public bool ValidatePlayer(out string reason)
        {
            if (!ValidateCharacter(true, out reason))
            {
                return false;
            }

            if (weaponRoot == null)
            {
                return Missing("Weapon", out reason);
            }

            if (weaponPivot == null)
            {
                return Missing("WeaponPivot", out reason);
            }

            if (weaponSpriteRenderer == null)
            {
                return Missing("WeaponSpriteRenderer", out reason);
            }

            if (muzzlePoint == null)
            {
                return Missing("MuzzlePoint", out reason);
            }

            // On success the reason is set to an empty string, not null.
            reason = string.Empty;
            return true;
        }

        public bool ValidateEnemy(out string reason)
        {
            // Enemies need the base parts and colliders, including the attack collider, but no
            // weapon references.
            return ValidateCharacter(true, out reason);
        }

        public bool ValidateNpc(out string reason)
        {
            // The weapon checks match ValidatePlayer, but the base check runs with requireAttack
            // false, so an NPC without an attack collider still passes.
            if (!ValidateCharacter(false, out reason))
            {
                return false;
            }

            if (weaponRoot == null)
            {
                return Missing("Weapon", out reason);
            }

            if (weaponPivot == null)
            {
                return Missing("WeaponPivot", out reason);
            }

            if (weaponSpriteRenderer == null)
            {
                return Missing("WeaponSpriteRenderer", out reason);
            }

            if (muzzlePoint == null)
            {
                return Missing("MuzzlePoint", out reason);
            }

            reason = string.Empty;
            return true;
        }

        public bool ValidateNormalEnemy(out string reason)
        {
            // Normal enemies have no requirements beyond ValidateEnemy.
            return ValidateEnemy(out reason);
        }

        /// <summary>
        /// Burst Zombie uses the normal enemy parts plus an explosion collider.
        /// </summary>
        public bool ValidateBurst(out string reason)
        {
            if (!ValidateEnemy(out reason))
            {
                return false;
            }

            // This runs after the enemy checks, so a prefab missing both a part and the explosion
            // collider reports the part.
            if (explosion == null)
            {
                return Missing("Explosion collider", out reason);
            }

            reason = string.Empty;
            return true;
        }

        public bool ValidateMutant(out string reason)
        {
            if (!ValidateEnemy(out reason))
            {
                return false;
            }

            // Only the projectile origin is added here; the explosion collider is not needed for
            // this role.
            if (projectileOrigin == null)
            {
                return Missing("ProjectileOrigin", out reason);
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Shared base check. The order decides which reason is reported: roots first, then parts
        /// P1 to P5, then their sprite renderers, then the colliders and the foot origin.
        /// </summary>
        private bool ValidateCharacter(bool requireAttack, out string reason)
        {
            if (characterRoot == null)
            {
                return Missing("CharacterRoot", out reason);
            }

            if (visualRoot == null)
            {
                return Missing("VisualRoot", out reason);
            }

            if (p1HeadBody == null)
            {
                return Missing("P1 HeadBody", out reason);
            }

            if (p2RightArm == null)
            {
                return Missing("P2 RightArm", out reason);
            }

            if (p3LeftArm == null)
            {
                return Missing("P3 LeftArm", out reason);
            }

            if (p4RightLeg == null)
            {
                return Missing("P4 RightLeg", out reason);
            }

            if (p5LeftLeg == null)
            {
                return Missing("P5 LeftLeg", out reason);
            }

            // All five parts are known to be non-null here. This rejects any part with no
            // SpriteRenderer on itself or its children, and it gives one combined reason without
            // naming which part failed.
            if (!HasSpriteRenderer(p1HeadBody)
                || !HasSpriteRenderer(p2RightArm)
                || !HasSpriteRenderer(p3LeftArm)
                || !HasSpriteRenderer(p4RightLeg)
                || !HasSpriteRenderer(p5LeftLeg))
            {
                return Missing("P1-P5 SpriteRenderer", out reason);
            }

            if (collidersRoot == null)
            {
                return Missing("CollidersRoot", out reason);
            }

            if (body == null)
            {
                return Missing("Body collider", out reason);
            }

            if (hurt == null)
            {
                return Missing("Hurt collider", out reason);
            }

            // requireAttack is true for players and enemies and false for NPCs.
            if (requireAttack && attack == null)
            {
                return Missing("Attack collider", out reason);
            }

            if (groundCheck == null)
            {
                return Missing("GroundCheck collider", out reason);
            }

            if (interaction == null)
            {
                return Missing("Interaction collider", out reason);
            }

            if (footOrigin == null)
            {
                return Missing("FootOrigin", out reason);
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Weapon resolves to weaponRoot, not weaponPivot. Any other enum value returns null, so
        /// callers must handle a null result.
        /// </summary>
        public Transform GetPart(CharacterPartType type)
        {
            switch (type)
            {
                case CharacterPartType.HeadBody:
                    return p1HeadBody;
                case CharacterPartType.RightArm:
                    return p2RightArm;
                case CharacterPartType.LeftArm:
                    return p3LeftArm;
                case CharacterPartType.RightLeg:
                    return p4RightLeg;
                case CharacterPartType.LeftLeg:
                    return p5LeftLeg;
                case CharacterPartType.Weapon:
                    return weaponRoot;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Always returns false, so a check can end with return Missing(...). A resulting reason
        /// reads, for example, "FootOrigin binding is missing".
        /// </summary>
        private static bool Missing(string field, out string reason)
        {
            reason = field + " binding is missing";
            return false;
        }

        private static bool HasSpriteRenderer(Transform part)
        {
            // GetComponentInChildren also checks the part itself, and the true argument includes
            // inactive children in the search.
            return part != null && part.GetComponentInChildren<SpriteRenderer>(true) != null;
        }
    }
}
