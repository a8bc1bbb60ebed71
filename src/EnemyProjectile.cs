/*
 * Moves an enemy shot built from a prefab in Resources and damages the player, barrier or
 * equipment hitbox it meets. CreateAndLaunch instantiates the prefab and calls Launch, which
 * copies damage values from the enemy data and enables movement; until then the shot does nothing.
 * Each frame Update first checks the expiry conditions, then sweeps a circle over the step. Both
 * the sweep and trigger contacts go through TryHit, which filters targets and lets TryApplyDamage
 * pick damage by hitbox kind. Expire destroys the shot once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// 遠距離攻撃用かつシーン配置可能な弾の部品。
    /// 見かけと固有値はprefabへ配置し、コードは移動と接触処理だけを持つ。
    /// </summary>
    public sealed class EnemyProjectile : MonoBehaviour
    {
        private const string PrefabResourcePath = "Projectiles/EnemyProjectile";

        /// <summary>
        /// Per-prefab tuning values. Speed is in world units per second, since Update scales it by
        /// deltaTime.
        /// </summary>
        [SerializeField] private float speed = 6f;
        [SerializeField] private float lifetime = 3f;
        /// <summary>
        /// When set, a hit that deals damage does not end the shot, but walls and ground still do.
        /// </summary>
        [SerializeField] private bool pierce;
        [SerializeField] private bool explosion;
        [SerializeField] private bool tracking;

        /// <summary>
        /// Keyed by hitbox owner, so a target with several hitboxes is damaged once per shot.
        /// </summary>
        private readonly HashSet<HitboxController> hitTargets = new HashSet<HitboxController>();
        private Vector2 direction;
        private int playerDamage, barrierDamage, communicationDamage;
        private Enemy owner;
        private float expiresAt;
        /// <summary>
        /// expired is set before Destroy takes effect at the end of the frame. It blocks further
        /// hits and movement in the meantime.
        /// </summary>
        private bool launched, expired;
        /// <summary>
        /// Used as-is when the prefab has no CircleCollider2D; otherwise Awake replaces it with the
        /// world-space radius.
        /// </summary>
        private float collisionRadius = 0.16f;

        public bool Pierce => pierce;
        public bool Explosion => explosion;
        public bool Tracking => tracking;

        /// <summary>prefabから弾を生成して発射する。</summary>
        public static EnemyProjectile CreateAndLaunch(Vector2 position, Vector2 direction, EnemyData data, Enemy owner)
        {
            EnemyProjectile prefab = Resources.Load<EnemyProjectile>(PrefabResourcePath);
            if (prefab == null)
            {
                Debug.LogError("EnemyProjectile prefab was not found at Resources/Projectiles/EnemyProjectile");
                return null;
            }

            // Without an active stage the shot is placed at the scene root.
            Transform parent = StageRuntime.Active != null ? StageRuntime.Active.Effects : null;
            EnemyProjectile projectile = Instantiate(prefab, position, Quaternion.identity, parent);
            projectile.Launch(direction, data, owner);
            return projectile;
        }

        private void Awake()
        {
            HitboxLayerUtility.ApplyLayer(gameObject, HitboxLayerUtility.EnemyProjectile);
            RenderLayerUtility.Apply(GetComponent<SpriteRenderer>(), "Effect", 100);

            var collider2d = GetComponent<CircleCollider2D>();
            if (collider2d != null)
            {
                collider2d.isTrigger = true;
                // Example: radius 0.2 with lossy scale (2, -3) gives 0.2 × 3 = 0.6, so the cast
                // covers the largest scaled extent.
                float scale = Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y));
                collisionRadius = collider2d.radius * scale;
            }

            Rigidbody2D body = GetComponent<Rigidbody2D>();
            // A prefab without a body gets one here. Being kinematic and gravity-free, it is moved
            // only by Update.
            if (body == null) body = gameObject.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.gravityScale = 0f;
            body.freezeRotation = true;
        }

        public void Launch(Vector2 launchDirection, EnemyData data, Enemy projectileOwner)
        {
            // A near-zero direction falls back to +x, so (0, 0) fires right.
            direction = launchDirection.sqrMagnitude > 0.0001f ? launchDirection.normalized : Vector2.right;
            // With no data every damage value is 0, but a hit still counts and ends a non-piercing
            // shot.
            playerDamage = data != null ? data.PlayerDamage : 0;
            barrierDamage = data != null ? data.BarrierDamage : 0;
            communicationDamage = data != null ? data.CommunicationDamage : 0;
            owner = projectileOwner;
            // Lifetime is clamped to at least 0.01 s. expiresAt is an absolute time, so frames
            // skipped during a scenario still count against it.
            expiresAt = Time.time + Mathf.Max(0.01f, lifetime);
            launched = true;
            // Points the local x axis, and so the sprite, along the direction of travel.
            transform.right = direction;
        }

        private void Update()
        {
            // Shots that were never launched stay inert.
            if (!launched || expired)
                return;

            // 演出中は移動のみ一時停止する
            if (ScenarioManager.IsAnyScenarioPlaying)
                return;

            GameManager manager = GameManager.Instance;
            // && binds tighter than ||, so this reads as four cases: no manager, a state other
            // than Battle or Paused, lifetime over, or off-stage.
            bool shouldExpire = manager == null
                || manager.State != GameState.Battle && manager.State != GameState.Paused
                || Time.time >= expiresAt
                || IsOutsideStage();
            if (shouldExpire)
            {
                Expire();
                return;
            }

            Vector3 from = transform.position;
            Vector3 to = from + (Vector3)(direction * (speed * Time.deltaTime));
            CheckSegmentHits(from, to);
            // If a hit during the sweep expired the shot, it stays where it was.
            if (!expired)
                transform.position = to;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryHit(other);
        }

        private void CheckSegmentHits(Vector3 from, Vector3 to)
        {
            float distance = Vector2.Distance(from, to);
            // A zero-length step skips the cast.
            if (distance <= 0.001f)
                return;

            RaycastHit2D[] hits = Physics2D.CircleCastAll((Vector2)from, collisionRadius, direction, distance);
            foreach (RaycastHit2D hit in hits)
            {
                if (hit.collider == null || hit.collider.gameObject == gameObject)
                    continue;

                TryHit(hit.collider);
                // The sweep stops once the shot has ended, so no later target in the same step is
                // damaged.
                if (expired)
                    return;
            }
        }

        private void TryHit(Collider2D other)
        {
            if (!launched || expired || other == null)
                return;

            int otherLayer = other.gameObject.layer;
            // Walls and ground end the shot even when it pierces.
            bool isWallOrGround = otherLayer == LayerMask.NameToLayer(HitboxLayerUtility.Wall)
                || otherLayer == LayerMask.NameToLayer(HitboxLayerUtility.Ground);
            if (isWallOrGround)
            {
                Expire();
                return;
            }

            var reference = other.GetComponent<HitboxReference>();
            // Only tagged hitboxes with an owner count, and the enemy that fired never hits
            // itself; a shot whose enemy is gone or was never given still hits everything else.
            if (reference == null || reference.Owner == null || (owner != null && reference.Owner.GetComponent<Enemy>() == owner))
                return;
            // Targets this shot already damaged are skipped before any damage is applied.
            if (hitTargets.Contains(reference.Owner))
                return;
            // Only a hit that dealt damage is recorded. A missing component, a destroyed barrier
            // or equipment, or an unhandled kind lets the shot fly on and try that target again
            // later.
            if (!TryApplyDamage(reference))
                return;

            hitTargets.Add(reference.Owner);
            if (!pierce) Expire();
        }

        private bool TryApplyDamage(HitboxReference reference)
        {
            // Each kind maps to one component on the owner and one damage value taken at launch.
            // Every other kind, including Projectile, returns false.
            switch (reference.Kind)
            {
                case HitboxKind.Hurt:
                {
                    var player = reference.Owner.GetComponent<PlayerController>();
                    if (player == null) return false;
                    player.TakeDamage(playerDamage);
                    return true;
                }
                case HitboxKind.Barrier:
                {
                    var barrier = reference.Owner.GetComponent<Barrier>();
                    if (barrier == null || barrier.IsDestroyed) return false;
                    barrier.TakeDamage(barrierDamage);
                    return true;
                }
                case HitboxKind.Equipment:
                {
                    var equipment = reference.Owner.GetComponent<CommunicationEquipment>();
                    if (equipment == null || equipment.IsDestroyed) return false;
                    equipment.TakeDamage(communicationDamage);
                    return true;
                }
                default:
                    return false;
            }
        }

        private bool IsOutsideStage()
        {
            StageRuntime stage = StageRuntime.Active;
            // With no active stage, a fixed box of ±100 units around the origin is used; for
            // example, x = 101 is outside.
            if (stage == null)
                return Mathf.Abs(transform.position.x) > 100f || Mathf.Abs(transform.position.y) > 100f;

            int floorNumber = stage.FindNearestFloor(transform.position.y);
            // A floor without bounds never counts as outside, which leaves lifetime to end the
            // shot.
            if (!stage.TryGetFloorBounds(floorNumber, out float left, out float right))
                return false;

            // The check allows 2 units beyond the floor's sides and 8 above or below its height;
            // for example, with left -10, x = -12.5 is outside.
            return transform.position.x < left - 2f
                || transform.position.x > right + 2f
                || Mathf.Abs(transform.position.y - stage.GetFloorY(floorNumber)) > 8f;
        }

        private void Expire()
        {
            // Repeated calls are ignored, so the wall, hit and expiry paths can all call this.
            if (expired)
                return;

            expired = true;
            Destroy(gameObject);
        }
    }
}
