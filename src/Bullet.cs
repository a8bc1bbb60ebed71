/*
 * Builds a player shot in code and flies it in a straight line for two seconds. Each frame Update
 * sweeps a circle along the step before moving, and trigger contacts go to the same TryHit, so a
 * fast shot cannot skip past thin colliders. TryHit ends the shot on walls or ground and damages
 * each enemy at most once. It lowers the damage after every hit and destroys the shot when its hit
 * budget runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class Bullet : MonoBehaviour
    {
        private int damage;
        /// <summary>
        /// Number of enemies the shot may still damage. It is set to 1 + penetration, so
        /// penetration 2 lets the shot damage three enemies.
        /// </summary>
        private int remainingHits;
        private float damageDecayMultiplier = 1f;
        private bool appliesBurn;
        private Vector3 direction;
        private float speed;
        private float lifeEndTime;
        private float radius = 0.14f;
        /// <summary>
        /// Hash codes of enemies already damaged. This stops the sweep and the trigger callback, or
        /// two colliders of one enemy, from both damaging it.
        /// </summary>
        private readonly HashSet<int> hitTargets = new HashSet<int>();

        public static Bullet Create(Vector3 position, Vector3 direction, int damage, float speed, int penetration, float damageDecayMultiplier = 1f, bool appliesBurn = false)
        {
            GameObject bulletObject = PlaceholderArt.CreateBox("Bullet", position, new Vector2(0.22f, 0.08f), new Color(1f, 0.92f, 0.25f));
            RenderLayerUtility.Apply(bulletObject.GetComponent<SpriteRenderer>(), "Effect", 100);
            Bullet bullet = bulletObject.AddComponent<Bullet>();
            bullet.damage = damage;
            // Negative penetration is clamped, so the shot always starts with at least one hit
            // allowed.
            bullet.remainingHits = 1 + Mathf.Max(0, penetration);
            bullet.damageDecayMultiplier = damageDecayMultiplier;
            bullet.appliesBurn = appliesBurn;
            bullet.direction = direction.normalized;
            bullet.speed = speed;
            bullet.lifeEndTime = Time.time + 2f;
            bulletObject.transform.right = bullet.direction;
            HitboxLayerUtility.ApplyLayer(bulletObject, HitboxLayerUtility.PlayerProjectile);
            CircleCollider2D collider = bulletObject.AddComponent<CircleCollider2D>();
            collider.isTrigger = true;
            collider.radius = bullet.radius;
            var reference = bulletObject.AddComponent<HitboxReference>();
            reference.Initialize(null, HitboxKind.Projectile);
            Rigidbody2D body = bulletObject.AddComponent<Rigidbody2D>();
            // The body is kinematic and has no gravity, so only Update moves it, while it still
            // lets trigger callbacks fire.
            body.bodyType = RigidbodyType2D.Kinematic; body.gravityScale = 0f; body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            return bullet;
        }

        private void Update()
        {
            Vector3 from = transform.position;
            Vector3 to = from + direction * speed * Time.deltaTime;
            // Hits along the path are resolved before the position jumps to the end of the step.
            CheckSegmentHits(from, to);
            transform.position = to;
            // Lifetime is checked after the move, so the last step still gets its sweep.
            if (Time.time >= lifeEndTime) Destroy(gameObject);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryHit(other);
        }

        private void CheckSegmentHits(Vector3 from, Vector3 to)
        {
            if (remainingHits <= 0) return;
            float distance = Vector2.Distance(from, to);
            // A zero-length step, such as when deltaTime is 0, skips the cast.
            if (distance <= 0.001f) return;
            RaycastHit2D[] hits = Physics2D.CircleCastAll(from, radius, direction, distance);
            foreach (RaycastHit2D hit in hits)
            {
                if (hit.collider == null || hit.collider.gameObject == gameObject) continue;
                TryHit(hit.collider);
                // The sweep stops once the hit budget is spent, so enemies further along the same
                // step take no damage.
                if (remainingHits <= 0) return;
            }
        }

        private void TryHit(Collider2D other)
        {
            if (other == null) return;
            int layer = other.gameObject.layer;
            // Walls and ground end the shot whatever hits remain.
            if (layer == LayerMask.NameToLayer(HitboxLayerUtility.Wall) || layer == LayerMask.NameToLayer(HitboxLayerUtility.Ground))
            {
                remainingHits = 0;
                Destroy(gameObject);
                return;
            }
            var reference = other.GetComponent<HitboxReference>();
            // Colliders tagged with any other kind, such as another projectile, are ignored.
            // Untagged colliders still go on to the Enemy lookup.
            if (reference != null && reference.Kind != HitboxKind.Hurt) return;
            // The Enemy may sit on a parent of the collider.
            Enemy enemy = other.GetComponentInParent<Enemy>();
            if (enemy == null) return;
            int targetId = enemy.GetHashCode();
            if (!hitTargets.Add(targetId)) return;
            enemy.TakeDamage(damage);
            if (appliesBurn) enemy.ApplyBurn(5f, 3f);
            // Example: damage 100 with multiplier 0.8 becomes 80, then 64. The floor of 1 keeps it
            // positive, and a multiplier of 1 leaves it unchanged.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * damageDecayMultiplier));
            remainingHits--;
            if (remainingHits <= 0) Destroy(gameObject);
        }
    }
}
