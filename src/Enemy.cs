/*
 * Runs one enemy in battle. A static factory builds it from catalog data on a prefab or
 * placeholder box, and each frame Update picks a target from the player, the barrier on its route
 * side or the communication equipment. Update then dispatches by type: Bursters wind up and
 * explode, Mutants aim and launch a projectile, and melee types swing an attack hitbox, all
 * through coroutines. The coroutines share isAttacking, which stops movement while they run, and
 * nextAttackTime, which gates every attack. Damage arrives through TakeDamage and burn ticks, and
 * Die picks a type-specific exit that reports to the enemy manager before the object is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class Enemy : MonoBehaviour
    {
        /// <summary>
        /// Passed to CharacterVisual.SetFacingFromHorizontal as the threshold for every facing
        /// update, whatever the enemy type.
        /// </summary>
        private const float FacingThreshold = 0.001f;
        /// <summary>
        /// Seconds the Burster spends in its warning windup before the explosion hitbox turns on.
        /// </summary>
        private const float BurstWindupDuration = 0.6f;
        /// <summary>
        /// Seconds the explosion hitbox stays live and is checked each fixed step. With a 0.02 s
        /// fixed step that is five overlap checks.
        /// </summary>
        private const float BurstActiveDuration = 0.1f;
        /// <summary>
        /// Seconds the self-destruct death plays after the explosion window before the object is
        /// removed.
        /// </summary>
        private const float BurstDeathDuration = 0.45f;
        /// <summary>
        /// Mutant aim time before it fires; during it the aim progress goes from 0 to 1.
        /// </summary>
        private const float MutantWindupDuration = 0.3f;
        /// <summary>
        /// Pause after a Mutant shot before it enters Cooldown; the cooldown clock already started
        /// when it fired.
        /// </summary>
        private const float MutantRecoveryDuration = 0.15f;

        private EnemyData data;
        private int hp;
        private int maxHp;
        /// <summary>
        /// Shared cooldown clock in Time.time seconds for melee swings, barrier hits and Mutant
        /// shots. Each attack sets it to now plus AttackInterval.
        /// </summary>
        private float nextAttackTime;
        /// <summary>
        /// The strongest burn applied so far. It is reset to 0 once the burn ends.
        /// </summary>
        private float burnDamagePerSecond;
        private float burnEndTime;
        /// <summary>
        /// Fractional burn damage carried between frames so that low damage per second still adds
        /// up to whole points.
        /// </summary>
        private float burnTickAccumulator;
        /// <summary>
        /// Once true, Update, TakeDamage and Die all return early. An exploding Burster sets it
        /// too, before its explosion plays.
        /// </summary>
        private bool isDead;
        /// <summary>
        /// True while an attack coroutine runs; Update then skips movement and target choice but
        /// still ticks burn.
        /// </summary>
        private bool isAttacking;
        private SpriteRenderer spriteRenderer;
        private CharacterVisual visual;
        private ZombieAudioPlayer audioPlayer;
        private HitboxController hitboxes;
        private Coroutine attackRoutine;
        private Coroutine burstRoutine;
        private BurstState burstState;
        /// <summary>
        /// Set when the Burster's own explosion goes off, so Die no longer takes the
        /// killed-by-player path.
        /// </summary>
        private bool hasExploded;
        /// <summary>
        /// Together with enemyCountReported, makes ReportBurstRemoved report the removal and grant
        /// the reward at most once.
        /// </summary>
        private bool rewardGranted;
        private bool enemyCountReported;
        private Coroutine mutantRoutine;
        private MutantState mutantState;
        private Transform projectileOrigin;
        /// <summary>
        /// Either -1 or 1, as normalised in Create. It selects which barrier the barrier manager
        /// returns and the default facing.
        /// </summary>
        private int routeSide = -1;
        /// <summary>
        /// Owners already damaged by the current melee swing. It is cleared at each swing so a
        /// target takes one hit per swing even across several fixed steps.
        /// </summary>
        private readonly HashSet<HitboxController> attackHitTargets = new HashSet<HitboxController>();
        /// <summary>
        /// Owners already damaged by this explosion, so the repeated overlap checks during the
        /// active window hit each target once.
        /// </summary>
        private readonly HashSet<HitboxController> explosionHitTargets = new HashSet<HitboxController>();

        public int TokenReward { get; private set; }
        public EnemyType Type => data == null ? EnemyType.Normal : data.Type;
        public EnemyLocationKind LocationKind { get; private set; }
        public int CurrentFloor { get; private set; }

        /// <summary>
        /// Centre of the Hurt hitbox's bounds if one exists, otherwise the transform position.
        /// </summary>
        public Vector2 HurtCenterWorldPosition
        {
            get
            {
                Collider2D hurtCollider = hitboxes != null ? hitboxes.GetCollider(HitboxKind.Hurt) : null;
                return hurtCollider != null ? (Vector2)hurtCollider.bounds.center : (Vector2)transform.position;
            }
        }

        /// <summary>
        /// Shortcut for a Normal enemy on the default route side -1.
        /// </summary>
        public static Enemy CreateNormal(Transform parent, Vector2 position)
        {
            return Create(parent, EnemyType.Normal, position);
        }

        /// <summary>
        /// Uses route side -1, which Create keeps as -1.
        /// </summary>
        public static Enemy Create(Transform parent, EnemyType type, Vector2 position)
        {
            return Create(parent, type, position, -1);
        }

        /// <summary>
        /// Looks up stats in EnemyCatalog and tries the character prefab first. If that fails it
        /// builds a placeholder box sized 0.65 by 1 scaled by SizeMultiplier; a multiplier of 1.5
        /// gives 0.975 by 1.5. It then attaches a disabled trigger collider, the Enemy component,
        /// audio, hitboxes and visuals, and sets hp and reward from the data.
        /// </summary>
        public static Enemy Create(Transform parent, EnemyType type, Vector2 position, int side)
        {
            EnemyData data = EnemyCatalog.Get(type);
            CharacterPrefabBindings prefabBindings = null;
            GameObject zombieObject;
            if (!CharacterPrefabFactory.TryCreateZombie(parent, position, type, out zombieObject, out prefabBindings))
            {
                Vector2 spriteSize = new Vector2(0.65f, 1f) * data.SizeMultiplier;
                zombieObject = PlaceholderArt.CreateBox(data.DisplayName, position, spriteSize, data.Color);
                zombieObject.transform.SetParent(parent, true);
            }

            // Added as a trigger and left disabled; hits in this class are found through the
            // HitboxController colliders and physics overlap queries.
            BoxCollider2D collider = zombieObject.AddComponent<BoxCollider2D>();
            collider.isTrigger = true;
            collider.enabled = false;
            // AddComponent runs Awake at once, before data and the fields below are assigned.
            Enemy enemy = zombieObject.AddComponent<Enemy>();
            enemy.audioPlayer = zombieObject.GetComponent<ZombieAudioPlayer>();
            enemy.audioPlayer?.Initialize(type);
            enemy.data = data;
            enemy.hp = data.Hp;
            enemy.maxHp = data.Hp;
            enemy.TokenReward = data.TokenReward;
            // Any negative side becomes -1 and zero or positive becomes 1, so a side of 0 routes
            // as side 1.
            enemy.routeSide = side < 0 ? -1 : 1;
            enemy.hitboxes = HitboxController.AttachCharacter(zombieObject, CharacterVisualKind.Zombie, type, prefabBindings);
            enemy.visual = CharacterVisual.CreateZombie(zombieObject, type, prefabBindings);
            enemy.projectileOrigin = prefabBindings != null ? prefabBindings.ProjectileOrigin : null;
            // Sets the starting LocationKind and CurrentFloor, which
            // TryAdvanceThroughStageTransition reads on the first frame.
            enemy.RefreshLocationFromPosition();
            if (IsMeleeEnemy(type) || type == EnemyType.Burster || type == EnemyType.Mutant)
            {
                // Enemies on side -1 start facing right and those on side 1 start facing left.
                enemy.visual.SetFacingRight(enemy.routeSide < 0);
            }
            return enemy;
        }

        /// <summary>
        /// Runs during AddComponent, before Create fills in the other fields, so it only finds the
        /// renderer and sets its sorting layer.
        /// </summary>
        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            RenderLayerUtility.Apply(spriteRenderer, "Character", 200);
        }

        /// <summary>
        /// Nothing runs unless the game is in Battle with no scenario playing, so a pause freezes
        /// movement, attacks and burn ticks. Types are checked Burster, Mutant, melee, and then a
        /// fallback that walks to the barrier with contact damage for any type not matched above.
        /// </summary>
        private void Update()
        {
            if (isDead)
            {
                return;
            }

            GameManager game = GameManager.Instance;
            if (game == null || game.State != GameState.Battle || ScenarioManager.IsAnyScenarioPlaying)
            {
                return;
            }

            // Burn ticks before the isAttacking check, so it keeps hurting the enemy during an
            // attack windup.
            UpdateBurn();

            if (isAttacking)
            {
                return;
            }

            if (data.Type == EnemyType.Burster)
            {
                UpdateBurstBehavior(game);
                return;
            }

            if (data.Type == EnemyType.Mutant)
            {
                UpdateMutantBehavior(game);
                return;
            }

            if (IsMeleeEnemy(data.Type))
            {
                UpdateMeleeBehavior(game);
                return;
            }

            ApplyPlayerContactDamage(game.Player);
            AdvanceTowardBarrier(game.Barriers.GetCurrentTargetForSide(routeSide));
        }

        /// <summary>
        /// Mutant state machine. While Aiming, Firing, Dead or Destroyed the coroutine or death
        /// path owns it. Cooldown holds it still until nextAttackTime. In Moving it picks a target,
        /// climbs floors if needed, and fires when the target's hitbox centre is within
        /// RangedAttackDistance of the projectile origin; otherwise it walks to the melee stand-off
        /// point.
        /// </summary>
        private void UpdateMutantBehavior(GameManager game)
        {
            if (mutantState == MutantState.Aiming ||
                mutantState == MutantState.Firing ||
                mutantState == MutantState.Dead ||
                mutantState == MutantState.Destroyed)
            {
                return;
            }

            if (mutantState == MutantState.Cooldown)
            {
                visual?.SetMoving(false);
                if (Time.time < nextAttackTime)
                {
                    return;
                }

                // The cooldown is over; it falls through and acts on this same frame.
                mutantState = MutantState.Moving;
            }

            Transform target = SelectMutantTarget(game);
            if (target == null)
            {
                visual?.SetMoving(false);
                return;
            }

            if (TryAdvanceThroughStageTransition(target))
            {
                return;
            }

            // Faces the target before the range check, so an attack that starts this frame already
            // points the right way.
            UpdateMutantFacing(target.position.x - transform.position.x);
            Vector2 origin = projectileOrigin != null ? (Vector2)projectileOrigin.position : (Vector2)transform.position;
            Vector2 targetPosition = GetMutantTargetPosition(target);
            // Range is measured from the projectile origin, not the body, so a target just beyond
            // range can still be fired at once the muzzle is close enough.
            if (Vector2.Distance(origin, targetPosition) <= data.RangedAttackDistance)
            {
                BeginMutantAttack(target);
                return;
            }

            // With no target in range, it closes in on the same point 0.65 units beside the target
            // that melee enemies use.
            Vector2 attackPosition = GetMeleeAttackPosition(target.position);
            Vector2 current = transform.position;
            Vector2 next = Vector2.MoveTowards(current, attackPosition, EnemyCatalog.GetMoveSpeed(data) * Time.deltaTime);
            visual?.SetMoving(true);
            UpdateMutantFacing(next.x - current.x);
            transform.position = next;
            RefreshLocationFromPosition();
        }

        /// <summary>
        /// Target priority is the player within 0.65 units, then the route's undestroyed barrier,
        /// then the undestroyed communication equipment. It returns null when none applies, and the
        /// Mutant then stands still.
        /// </summary>
        private Transform SelectMutantTarget(GameManager game)
        {
            PlayerController player = game.Player;
            if (player != null && Vector2.Distance(transform.position, player.transform.position) <= 0.65f)
            {
                return player.transform;
            }

            Barrier barrier = game.Barriers?.GetCurrentTargetForSide(routeSide);
            if (barrier != null && !barrier.IsDestroyed)
            {
                return barrier.transform;
            }

            CommunicationEquipment equipment = game.CommunicationTarget;
            return equipment == null || equipment.IsDestroyed ? null : equipment.transform;
        }

        /// <summary>
        /// Only a Moving Mutant whose cooldown has passed and that has no running aim coroutine may
        /// start an attack. Setting isAttacking makes Update skip movement until the coroutine
        /// clears it.
        /// </summary>
        private void BeginMutantAttack(Transform target)
        {
            if (target == null || mutantRoutine != null || mutantState != MutantState.Moving || Time.time < nextAttackTime)
            {
                return;
            }

            visual?.SetMoving(false);
            UpdateMutantFacing(target.position.x - transform.position.x);
            mutantState = MutantState.Aiming;
            isAttacking = true;
            mutantRoutine = StartCoroutine(PerformMutantAttack(target));
        }

        /// <summary>
        /// Aims for MutantWindupDuration seconds, tracking the target's side, then fires one
        /// projectile and waits MutantRecoveryDuration before Cooldown. Leaving Battle or Paused
        /// mid-aim cancels it back to Moving; a pause alone does not cancel the aim.
        /// </summary>
        private IEnumerator PerformMutantAttack(Transform target)
        {
            float elapsed = 0f;
            while (!isDead && elapsed < MutantWindupDuration)
            {
                if (GameManager.Instance == null ||
                    (GameManager.Instance.State != GameState.Battle && GameManager.Instance.State != GameState.Paused))
                {
                    visual?.CancelMutantAim();
                    mutantState = MutantState.Moving;
                    isAttacking = false;
                    mutantRoutine = null;
                    yield break;
                }

                // Progress advances by frame time; at 60 fps the 0.3 s windup takes about 18
                // frames.
                elapsed += Time.deltaTime;
                if (target != null)
                {
                    UpdateMutantFacing(target.position.x - transform.position.x);
                }

                visual?.SetMutantAimProgress(elapsed / MutantWindupDuration);
                yield return null;
            }

            // Die sets mutantState to Dead, so this check also catches a death during the windup.
            // In that case the state is left as it is; only an aim cut short returns to Moving.
            if (isDead ||
                mutantState != MutantState.Aiming ||
                GameManager.Instance == null ||
                (GameManager.Instance.State != GameState.Battle && GameManager.Instance.State != GameState.Paused))
            {
                visual?.CancelMutantAim();
                if (mutantState == MutantState.Aiming)
                {
                    mutantState = MutantState.Moving;
                }
                isAttacking = false;
                mutantRoutine = null;
                yield break;
            }

            mutantState = MutantState.Firing;
            Vector2 origin = projectileOrigin != null ? (Vector2)projectileOrigin.position : (Vector2)transform.position;
            // If the target was destroyed during the aim, it fires along the fallback direction
            // instead.
            Vector2 fireDirection = (target != null ? GetMutantTargetPosition(target) : origin + MutantFallbackDirection()) - origin;
            // Guards against normalising a near-zero vector when the target point sits within 0.01
            // units of the muzzle.
            if (fireDirection.sqrMagnitude <= 0.0001f)
            {
                fireDirection = MutantFallbackDirection();
            }

            EnemyProjectile.CreateAndLaunch(origin, fireDirection.normalized, data, this);
            visual?.PlayMutantFire();
            // The cooldown starts at the shot, so the recovery wait is part of it. With
            // AttackInterval 2, the Mutant leaves Cooldown 2 s after firing, 1.85 s after recovery
            // ends.
            nextAttackTime = Time.time + data.AttackInterval;
            yield return new WaitForSeconds(MutantRecoveryDuration);
            // A death during recovery has already set Dead, so Cooldown must not overwrite it.
            if (!isDead)
            {
                mutantState = MutantState.Cooldown;
            }

            isAttacking = false;
            mutantRoutine = null;
        }

        /// <summary>
        /// Aims at the hitbox that matches the target's role: the Hurt box for the player, Barrier
        /// for a barrier and Equipment for the equipment. It falls back to the transform position
        /// when no matching hitbox exists, and to the origin for a null target.
        /// </summary>
        private static Vector2 GetMutantTargetPosition(Transform target)
        {
            if (target == null)
            {
                return Vector2.zero;
            }

            HitboxController targetHitboxes = target.GetComponent<HitboxController>();
            if (targetHitboxes == null)
            {
                return target.position;
            }

            Collider2D hitbox = null;
            if (target.GetComponent<PlayerController>() != null)
            {
                hitbox = targetHitboxes.GetCollider(HitboxKind.Hurt);
            }
            else if (target.GetComponent<Barrier>() != null)
            {
                hitbox = targetHitboxes.GetCollider(HitboxKind.Barrier);
            }
            else if (target.GetComponent<CommunicationEquipment>() != null)
            {
                hitbox = targetHitboxes.GetCollider(HitboxKind.Equipment);
            }

            return hitbox != null ? (Vector2)hitbox.bounds.center : (Vector2)target.position;
        }

        /// <summary>
        /// Uses the projectile origin's local right axis when it is usable. Otherwise it uses the
        /// route side: side 1 fires left and side -1 fires right, matching the facing set in
        /// Create.
        /// </summary>
        private Vector2 MutantFallbackDirection()
        {
            if (projectileOrigin != null)
            {
                Vector3 aim = projectileOrigin.right;
                if (aim.sqrMagnitude > 0.0001f)
                {
                    return aim.normalized;
                }
            }

            return routeSide >= 0 ? Vector2.left : Vector2.right;
        }

        /// <summary>
        /// Ignored once dead. The value is subtracted with no floor or sign check, and a kill here
        /// grants the reward through Die(true).
        /// </summary>
        public void TakeDamage(int damage)
        {
            if (isDead)
            {
                return;
            }

            hp -= damage;
            audioPlayer?.PlayDamage();
            // Tint shifts from red toward the type colour by remaining health. With maxHp 10 and
            // hp 4 it is 40% of the way from red; at or below 0 it is pure red.
            Color damageColor = Color.Lerp(Color.red, data.Color, Mathf.Clamp01(hp / (float)maxHp));
            if (spriteRenderer != null)
            {
                spriteRenderer.color = damageColor;
            }

            if (visual != null)
            {
                visual.PlayDamage();
                visual.SetTint(damageColor);
            }

            if (hp <= 0)
            {
                Die(true);
            }
        }

        /// <summary>
        /// Overlapping burns keep the highest rate and the latest end time. A 3 dps burn ending at
        /// t=5 hit by a 2 dps burn lasting 4 s at t=3 becomes 3 dps until t=7.
        /// </summary>
        public void ApplyBurn(float damagePerSecond, float duration)
        {
            burnDamagePerSecond = Mathf.Max(burnDamagePerSecond, damagePerSecond);
            burnEndTime = Mathf.Max(burnEndTime, Time.time + duration);

            // The burn tint replaces any damage tint, and the next TakeDamage replaces it again.
            Color burnColor = new Color(1f, 0.45f, 0.1f);
            if (spriteRenderer != null)
            {
                spriteRenderer.color = burnColor;
            }

            if (visual != null)
            {
                visual.SetTint(burnColor);
            }
        }

        /// <summary>
        /// Adds rate times frame time to the accumulator and deals only whole points. At 2.5 dps
        /// and 60 fps that is about 0.042 per frame, so the first point lands after about 24 frames
        /// and the remainder carries over. Any fraction left when the burn expires is dropped.
        /// </summary>
        private void UpdateBurn()
        {
            if (Time.time >= burnEndTime || burnDamagePerSecond <= 0f)
            {
                burnDamagePerSecond = 0f;
                burnTickAccumulator = 0f;
                return;
            }

            burnTickAccumulator += burnDamagePerSecond * Time.deltaTime;
            if (burnTickAccumulator >= 1f)
            {
                // FloorToInt keeps the sub-point remainder; an accumulator of 1.7 deals 1 and
                // keeps 0.7.
                int damage = Mathf.FloorToInt(burnTickAccumulator);
                burnTickAccumulator -= damage;
                TakeDamage(damage);
            }
        }

        /// <summary>
        /// Moves toward the barrier's stand-off point at catalog speed, or attacks from where it
        /// stands when RangedBarrierAttack is set and the barrier is within RangedAttackDistance.
        /// On arrival within 0.08 units it either self-destructs into the barrier without a reward
        /// or hits it on the cooldown timer.
        /// </summary>
        private void AdvanceTowardBarrier(Barrier target)
        {
            if (target == null)
            {
                if (visual != null)
                {
                    visual.SetMoving(false);
                }
                return;
            }

            if (data.RangedBarrierAttack &&
                Vector2.Distance(transform.position, target.transform.position) <= data.RangedAttackDistance)
            {
                AttackBarrier(target);
                return;
            }

            Vector2 attackPosition = GetAttackPosition(target);
            if (Vector2.Distance(transform.position, attackPosition) > 0.08f)
            {
                if (visual != null)
                {
                    visual.SetMoving(true);
                    if (data.Type != EnemyType.Normal)
                    {
                        visual.AimInDirection(attackPosition - (Vector2)transform.position);
                    }
                }

                Vector2 current = transform.position;
                Vector2 next = Vector2.MoveTowards(current, attackPosition, EnemyCatalog.GetMoveSpeed(data) * Time.deltaTime);
                UpdateMeleeFacing(next.x - current.x);
                transform.position = next;
                RefreshLocationFromPosition();
            }
            else
            {
                if (visual != null)
                {
                    visual.SetMoving(false);
                    if (IsMeleeEnemy(data.Type))
                    {
                        UpdateMeleeFacing(target.transform.position.x - transform.position.x);
                    }
                    else
                    {
                        visual.AimInDirection(target.transform.position - transform.position);
                    }
                }

                if (data.SelfDestructOnBarrierContact)
                {
                    target.TakeDamage(data.BarrierDamage);
                    // The false argument means this death grants no reward.
                    Die(false);
                }
                else
                {
                    AttackBarrier(target);
                }
            }
        }

        /// <summary>
        /// Picks a spot 0.65 units on the enemy's own side of the barrier. It keeps its current
        /// height when within 1.25 units of the barrier's y, otherwise 0.32 below it. Enemy at
        /// (4,0.5) and barrier at (10,2) gives (9.35,1.68).
        /// </summary>
        private Vector2 GetAttackPosition(Barrier target)
        {
            float side = transform.position.x <= target.transform.position.x ? -1f : 1f;
            float targetY = target.transform.position.y;
            float y = Mathf.Abs(targetY - transform.position.y) < 1.25f
                ? transform.position.y
                : targetY - 0.32f;

            return new Vector2(target.transform.position.x + side * 0.65f, y);
        }

        /// <summary>
        /// Damage is applied straight to the barrier once per AttackInterval; the attack hitbox
        /// pulse only turns that collider on for 0.08 s and is not used for this damage.
        /// </summary>
        private void AttackBarrier(Barrier target)
        {
            UpdateMeleeFacing(target.transform.position.x - transform.position.x);

            if (Time.time >= nextAttackTime)
            {
                nextAttackTime = Time.time + data.AttackInterval;
                if (visual != null)
                {
                    visual.PlayAttack();
                }
                if (hitboxes != null)
                {
                    StartCoroutine(PulseAttackCollider());
                }
                target.TakeDamage(data.BarrierDamage);
            }
        }

        /// <summary>
        /// Melee priority is the player within 0.65 units, attacked in place, then the route's
        /// barrier and then the equipment, each reached through floor transitions first. With no
        /// valid target the enemy idles.
        /// </summary>
        private void UpdateMeleeBehavior(GameManager game)
        {
            PlayerController player = game.Player;
            if (player != null && Vector2.Distance(transform.position, player.transform.position) <= 0.65f)
            {
                TryBeginMeleeAttack(player.transform);
                return;
            }

            Barrier barrier = game.Barriers?.GetCurrentTargetForSide(routeSide);
            if (barrier != null && !barrier.IsDestroyed)
            {
                if (TryAdvanceThroughStageTransition(barrier.transform))
                {
                    return;
                }

                AdvanceMeleeTowardTarget(barrier.transform);
                return;
            }

            CommunicationEquipment equipment = game.CommunicationTarget;
            if (equipment != null && !equipment.IsDestroyed)
            {
                if (TryAdvanceThroughStageTransition(equipment.transform))
                {
                    return;
                }

                AdvanceMeleeTowardTarget(equipment.transform);
                return;
            }

            visual?.SetMoving(false);
        }

        /// <summary>
        /// Bursters ignore the player and head for the barrier and then the equipment. Once the
        /// explosion range test passes they stop and start the windup; any state other than Moving
        /// means the explosion sequence owns the enemy.
        /// </summary>
        private void UpdateBurstBehavior(GameManager game)
        {
            if (burstState != BurstState.Moving)
            {
                return;
            }

            Transform target = null;
            Barrier barrier = game.Barriers?.GetCurrentTargetForSide(routeSide);
            if (barrier != null && !barrier.IsDestroyed)
            {
                target = barrier.transform;
            }
            else
            {
                CommunicationEquipment equipment = game.CommunicationTarget;
                if (equipment != null && !equipment.IsDestroyed)
                {
                    target = equipment.transform;
                }
            }

            if (target == null)
            {
                visual?.SetMoving(false);
                return;
            }

            if (TryAdvanceThroughStageTransition(target))
            {
                return;
            }

            UpdateBurstFacing(target.position.x - transform.position.x);
            if (IsBurstTargetInRange(target))
            {
                BeginBurstExplosion(target);
                return;
            }

            Vector2 attackPosition = GetMeleeAttackPosition(target.position);
            Vector2 current = transform.position;
            Vector2 next = Vector2.MoveTowards(current, attackPosition, EnemyCatalog.GetMoveSpeed(data) * Time.deltaTime);
            visual?.SetMoving(true);
            UpdateBurstFacing(next.x - current.x);
            transform.position = next;
            RefreshLocationFromPosition();
        }

        /// <summary>
        /// Tests whether the target's matching hitbox reaches the explosion circle, using the
        /// closest point on that collider rather than its centre, so a wide barrier counts as soon
        /// as its edge is in range. It returns false without an explosion collider or target.
        /// </summary>
        private bool IsBurstTargetInRange(Transform target)
        {
            CircleCollider2D explosionCollider = hitboxes?.GetCollider(HitboxKind.Explosion) as CircleCollider2D;
            if (explosionCollider == null || target == null)
            {
                return false;
            }

            Vector2 center = explosionCollider.transform.TransformPoint(explosionCollider.offset);
            Vector3 scale = explosionCollider.transform.lossyScale;
            // The world radius uses the larger absolute scale axis. A radius of 1 with lossyScale
            // (2,-1.5) gives 2.
            float scaledRadius = explosionCollider.radius *
                                 Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));

            HitboxController targetHitboxes = target.GetComponent<HitboxController>();
            Collider2D targetCollider = null;
            if (targetHitboxes != null)
            {
                if (target.GetComponent<Barrier>() != null)
                {
                    targetCollider = targetHitboxes.GetCollider(HitboxKind.Barrier);
                }
                else if (target.GetComponent<CommunicationEquipment>() != null)
                {
                    targetCollider = targetHitboxes.GetCollider(HitboxKind.Equipment);
                }
            }

            Vector2 targetPoint = targetCollider != null
                ? targetCollider.ClosestPoint(center)
                : (Vector2)target.position;
            return Vector2.SqrMagnitude(targetPoint - center) <= scaledRadius * scaledRadius;
        }

        /// <summary>
        /// Guards against a second start or a start after death. isAttacking then holds Update off
        /// while the warning plays.
        /// </summary>
        private void BeginBurstExplosion(Transform target)
        {
            if (burstState != BurstState.Moving || burstRoutine != null || isDead)
            {
                return;
            }

            UpdateBurstFacing(target.position.x - transform.position.x);
            visual?.SetMoving(false);
            burstState = BurstState.PreparingExplosion;
            isAttacking = true;
            burstRoutine = StartCoroutine(PerformBurstExplosion());
        }

        /// <summary>
        /// Runs the warning windup, then marks the Burster dead and exploded and checks the
        /// explosion each fixed step for BurstActiveDuration. It then plays the death for
        /// BurstDeathDuration, reports the removal without a reward and destroys the object. Only
        /// death, not the game state, cancels the windup.
        /// </summary>
        private IEnumerator PerformBurstExplosion()
        {
            float elapsed = 0f;
            while (!isDead && elapsed < BurstWindupDuration)
            {
                elapsed += Time.deltaTime;
                visual?.SetBurstWarningProgress(elapsed / BurstWindupDuration);
                yield return null;
            }

            // A kill during the windup has already stopped this coroutine through
            // DieBurstKilledByPlayer, so this branch only clears the handle.
            if (isDead || burstState != BurstState.PreparingExplosion)
            {
                burstRoutine = null;
                yield break;
            }

            hasExploded = true;
            // Set before the blast so incoming damage and Die are ignored from here on;
            // hasExploded blocks the killed-by-player path.
            isDead = true;
            audioPlayer?.PlayDeath();
            isAttacking = false;
            burstState = BurstState.ExplosionActive;
            explosionHitTargets.Clear();
            // Turns off every hitbox, including the Hurt box, then turns on only the explosion, so
            // the dying Burster cannot be hit.
            hitboxes?.DisableAll();
            hitboxes?.SetExplosionActive(true);
            // Pushes transform changes to physics so the newly enabled explosion collider overlaps
            // from the correct place in the first check.
            Physics2D.SyncTransforms();
            visual?.PlayBurstExplosionDeath(BurstDeathDuration);

            float hitElapsed = 0f;
            while (hitElapsed < BurstActiveDuration)
            {
                ApplyExplosionHits();
                // Counts fixed steps, not real time, so the number of checks is
                // BurstActiveDuration divided by the fixed step, rounded up.
                hitElapsed += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            hitboxes?.SetExplosionActive(false);
            burstState = BurstState.SelfDestructDeath;
            yield return new WaitForSeconds(BurstDeathDuration);
            ReportBurstRemoved(false);
            burstState = BurstState.Destroyed;
            burstRoutine = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Finds every collider inside the explosion circle and damages each owning
        /// HitboxController once, skipping its own hitboxes. An owner is recorded only when damage
        /// was applied, so a rejected target, such as a destroyed barrier, is tried again on the
        /// next step.
        /// </summary>
        private void ApplyExplosionHits()
        {
            CircleCollider2D explosionCollider = hitboxes?.GetCollider(HitboxKind.Explosion) as CircleCollider2D;
            if (explosionCollider == null || !explosionCollider.enabled)
            {
                return;
            }

            Physics2D.SyncTransforms();
            Vector2 center = explosionCollider.transform.TransformPoint(explosionCollider.offset);
            Vector3 scale = explosionCollider.transform.lossyScale;
            float radius = explosionCollider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            Collider2D[] colliders = Physics2D.OverlapCircleAll(center, radius);
            foreach (Collider2D collider in colliders)
            {
                HitboxReference reference = collider != null ? collider.GetComponent<HitboxReference>() : null;
                if (reference == null ||
                    reference.Owner == null ||
                    reference.Owner == hitboxes ||
                    explosionHitTargets.Contains(reference.Owner))
                {
                    continue;
                }

                if (TryApplyExplosionDamage(reference))
                {
                    explosionHitTargets.Add(reference.Owner);
                }
            }
        }

        /// <summary>
        /// Damage depends on which hitbox was touched: Hurt only counts when it belongs to a
        /// player, so other enemies take no blast damage. Barrier and Equipment count only while
        /// not destroyed, each using its own damage value from the data.
        /// </summary>
        private bool TryApplyExplosionDamage(HitboxReference reference)
        {
            switch (reference.Kind)
            {
                case HitboxKind.Hurt:
                    PlayerController player = reference.Owner.GetComponent<PlayerController>();
                    if (player == null)
                    {
                        return false;
                    }

                    player.TakeDamage(data.PlayerDamage);
                    return true;
                case HitboxKind.Barrier:
                    Barrier barrier = reference.Owner.GetComponent<Barrier>();
                    if (barrier == null || barrier.IsDestroyed)
                    {
                        return false;
                    }

                    barrier.TakeDamage(data.BarrierDamage);
                    return true;
                case HitboxKind.Equipment:
                    CommunicationEquipment equipment = reference.Owner.GetComponent<CommunicationEquipment>();
                    if (equipment == null || equipment.IsDestroyed)
                    {
                        return false;
                    }

                    equipment.TakeDamage(data.CommunicationDamage);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks to the melee stand-off point at catalog speed and starts a swing once within 0.08
        /// units; a null target leaves it idle.
        /// </summary>
        private void AdvanceMeleeTowardTarget(Transform target)
        {
            if (target == null)
            {
                visual?.SetMoving(false);
                return;
            }

            Vector2 attackPosition = GetMeleeAttackPosition(target.position);
            if (Vector2.Distance(transform.position, attackPosition) > 0.08f)
            {
                visual?.SetMoving(true);
                Vector2 current = transform.position;
                Vector2 next = Vector2.MoveTowards(current, attackPosition, EnemyCatalog.GetMoveSpeed(data) * Time.deltaTime);
                UpdateMeleeFacing(next.x - current.x);
                transform.position = next;
                RefreshLocationFromPosition();
            }
            else
            {
                visual?.SetMoving(false);
                TryBeginMeleeAttack(target);
            }
        }

        /// <summary>
        /// Same stand-off rule as GetAttackPosition but for any point: 0.65 units on the enemy's
        /// side and the current height unless more than 1.25 units off, then 0.32 below the target.
        /// </summary>
        private Vector2 GetMeleeAttackPosition(Vector2 targetPosition)
        {
            float side = transform.position.x <= targetPosition.x ? -1f : 1f;
            float y = Mathf.Abs(targetPosition.y - transform.position.y) < 1.25f
                ? transform.position.y
                : targetPosition.y - 0.32f;
            return new Vector2(targetPosition.x + side * 0.65f, y);
        }

        /// <summary>
        /// Returns true when it has handled this frame's movement. It only climbs, one floor at a
        /// time: from floor 1 to a barrier on floor 3 it walks to the 1→2 entry, jumps to its exit,
        /// repeats for 2→3, then returns false. A missing transition leaves the enemy standing and
        /// still returns true, so it waits there.
        /// </summary>
        private bool TryAdvanceThroughStageTransition(Transform finalTarget)
        {
            StageRuntime stage = StageRuntime.Active;
            if (stage == null || !stage.UsesStagePrefab || finalTarget == null)
            {
                return false;
            }

            Barrier barrier = finalTarget.GetComponent<Barrier>();
            // Barriers carry their floor; any other target gets the floor nearest its height.
            int targetFloor = barrier != null ? barrier.FloorId : stage.FindNearestFloor(finalTarget.position.y);
            // An outside enemy has CurrentFloor 0 and is treated as floor 1 here.
            int currentFloor = Mathf.Max(1, CurrentFloor);
            if (currentFloor >= targetFloor)
            {
                return false;
            }

            StageTransitionPoint transition;
            if (!stage.TryGetTransition(currentFloor, currentFloor + 1, out transition) ||
                transition == null ||
                transition.EntryPoint == null ||
                transition.ExitPoint == null)
            {
                visual?.SetMoving(false);
                return true;
            }

            Vector2 current = transform.position;
            Vector2 entry = transition.EntryPoint.position;
            if (Vector2.Distance(current, entry) > 0.05f)
            {
                Vector2 next = Vector2.MoveTowards(current, entry, EnemyCatalog.GetMoveSpeed(data) * Time.deltaTime);
                visual?.SetMoving(true);
                UpdateFacingForType(next.x - current.x);
                transform.position = next;
                RefreshLocationFromPosition();
            }
            else
            {
                // Jumps straight to the exit and takes the floor from the transition rather than
                // from height; the next normal move recomputes both.
                transform.position = transition.ExitPoint.position;
                LocationKind = EnemyLocationKind.Interior;
                CurrentFloor = transition.ToFloorId;
                UpdateFacingForType(finalTarget.position.x - transform.position.x);
                visual?.SetMoving(false);
            }
            return true;
        }

        /// <summary>
        /// Without an active stage, or when the stage reports the x position as outside the
        /// building, the enemy is Outside on floor 0. Otherwise it is Interior on the floor nearest
        /// its y.
        /// </summary>
        private void RefreshLocationFromPosition()
        {
            StageRuntime stage = StageRuntime.Active;
            if (stage == null)
            {
                LocationKind = EnemyLocationKind.Outside;
                CurrentFloor = 0;
                return;
            }

            BarrierManager barriers = GameManager.Instance != null ? GameManager.Instance.Barriers : null;
            if (stage.IsOutsideBuilding(transform.position.x, barriers))
            {
                LocationKind = EnemyLocationKind.Outside;
                CurrentFloor = 0;
                return;
            }

            LocationKind = EnemyLocationKind.Interior;
            CurrentFloor = stage.FindNearestFloor(transform.position.y);
        }

        /// <summary>
        /// Needed where the caller does not know the type, because each facing method below acts
        /// only for its own type.
        /// </summary>
        private void UpdateFacingForType(float horizontal)
        {
            if (data == null)
            {
                return;
            }

            if (data.Type == EnemyType.Burster)
            {
                UpdateBurstFacing(horizontal);
            }
            else if (data.Type == EnemyType.Mutant)
            {
                UpdateMutantFacing(horizontal);
            }
            else
            {
                UpdateMeleeFacing(horizontal);
            }
        }

        /// <summary>
        /// The cooldown is set when the swing starts, so the interval covers windup, hit and
        /// recovery. With AttackInterval 1 and the 0.12, 0.08 and 0.2 s fallback timings, the next
        /// swing may start 0.6 s after this one ends.
        /// </summary>
        private void TryBeginMeleeAttack(Transform target)
        {
            if (target == null || isAttacking || Time.time < nextAttackTime)
            {
                return;
            }

            UpdateMeleeFacing(target.position.x - transform.position.x);
            visual?.SetMoving(false);
            nextAttackTime = Time.time + data.AttackInterval;
            attackRoutine = StartCoroutine(PerformMeleeAttack());
        }

        /// <summary>
        /// Waits the visual's windup, keeps the attack hitbox live for the hit duration while
        /// damaging overlaps each fixed step, then waits the recovery. The fallback timings are
        /// used when no visual exists. Death cuts the hit window short and skips recovery.
        /// </summary>
        private IEnumerator PerformMeleeAttack()
        {
            isAttacking = true;
            visual?.PlayAttack();
            float windup = visual != null ? visual.AttackWindupDuration : 0.12f;
            float hitDuration = visual != null ? visual.AttackHitDuration : 0.08f;
            float recovery = visual != null ? visual.AttackRecoveryDuration : 0.2f;
            yield return new WaitForSeconds(windup);

            attackHitTargets.Clear();
            if (hitboxes != null)
            {
                hitboxes.SetAttackActive(true);
                // Syncs so the newly enabled attack box is at its current place for the first
                // overlap check.
                Physics2D.SyncTransforms();
            }

            float hitEndTime = Time.time + hitDuration;
            while (!isDead && Time.time < hitEndTime)
            {
                ApplyMeleeAttackHits();
                yield return new WaitForFixedUpdate();
            }

            hitboxes?.SetAttackActive(false);
            if (!isDead)
            {
                yield return new WaitForSeconds(recovery);
            }

            isAttacking = false;
            attackRoutine = null;
        }

        /// <summary>
        /// Queries the attack box's area with its z rotation and damages each owner once per swing,
        /// skipping its own hitboxes. As with the explosion, only owners that actually took damage
        /// are recorded.
        /// </summary>
        private void ApplyMeleeAttackHits()
        {
            BoxCollider2D attackCollider = hitboxes?.GetCollider(HitboxKind.Attack) as BoxCollider2D;
            if (attackCollider == null || !attackCollider.enabled)
            {
                return;
            }

            Physics2D.SyncTransforms();
            Bounds bounds = attackCollider.bounds;
            Collider2D[] colliders = Physics2D.OverlapBoxAll(
                bounds.center,
                bounds.size,
                attackCollider.transform.eulerAngles.z);
            foreach (Collider2D collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                HitboxReference reference = collider.GetComponent<HitboxReference>();
                if (reference == null ||
                    reference.Owner == null ||
                    reference.Owner == hitboxes ||
                    attackHitTargets.Contains(reference.Owner))
                {
                    continue;
                }

                if (TryApplyMeleeAttackDamage(reference))
                {
                    attackHitTargets.Add(reference.Owner);
                }
            }
        }

        /// <summary>
        /// Same rules as the explosion: only a player's Hurt box, an undestroyed barrier or
        /// undestroyed equipment take damage, each with its own damage value from the data.
        /// </summary>
        private bool TryApplyMeleeAttackDamage(HitboxReference reference)
        {
            switch (reference.Kind)
            {
                case HitboxKind.Hurt:
                    PlayerController player = reference.Owner.GetComponent<PlayerController>();
                    if (player == null)
                    {
                        return false;
                    }

                    player.TakeDamage(data.PlayerDamage);
                    return true;
                case HitboxKind.Barrier:
                    Barrier barrier = reference.Owner.GetComponent<Barrier>();
                    if (barrier == null || barrier.IsDestroyed)
                    {
                        return false;
                    }

                    barrier.TakeDamage(data.BarrierDamage);
                    return true;
                case HitboxKind.Equipment:
                    CommunicationEquipment equipment = reference.Owner.GetComponent<CommunicationEquipment>();
                    if (equipment == null || equipment.IsDestroyed)
                    {
                        return false;
                    }

                    equipment.TakeDamage(data.CommunicationDamage);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Acts only for the four melee types, so callers shared with other types cannot turn a
        /// Burster or Mutant.
        /// </summary>
        private void UpdateMeleeFacing(float horizontal)
        {
            if (data == null || !IsMeleeEnemy(data.Type) || visual == null)
            {
                return;
            }

            visual.SetFacingFromHorizontal(horizontal, FacingThreshold);
        }

        private void UpdateBurstFacing(float horizontal)
        {
            if (data == null || data.Type != EnemyType.Burster || visual == null)
            {
                return;
            }

            visual.SetFacingFromHorizontal(horizontal, FacingThreshold);
        }

        private void UpdateMutantFacing(float horizontal)
        {
            if (data == null || data.Type != EnemyType.Mutant || visual == null)
            {
                return;
            }

            visual.SetFacingFromHorizontal(horizontal, FacingThreshold);
        }

        /// <summary>
        /// Assumes hitboxes was not null when started; only the switch-off is guarded.
        /// </summary>
        private IEnumerator PulseAttackCollider()
        {
            hitboxes.SetAttackActive(true);
            yield return new WaitForSeconds(0.08f);
            if (hitboxes != null)
            {
                hitboxes.SetAttackActive(false);
            }
        }

        /// <summary>
        /// Single entry for every death. An unexploded Burster goes to its killed-by-player
        /// sequence. A Mutant stops its aim and hides its muzzle. Melee and Mutant enemies report
        /// the kill at once and are removed after the death animation, and any other type is
        /// reported and destroyed immediately.
        /// </summary>
        private void Die(bool grantReward)
        {
            if (isDead)
            {
                return;
            }

            // The sound plays before the type split, so every path, including the Burster's, gets
            // it once.
            audioPlayer?.PlayDeath();
            if (data.Type == EnemyType.Burster && !hasExploded)
            {
                DieBurstKilledByPlayer(grantReward);
                return;
            }

            if (data.Type == EnemyType.Mutant)
            {
                mutantState = MutantState.Dead;
                if (mutantRoutine != null)
                {
                    StopCoroutine(mutantRoutine);
                    mutantRoutine = null;
                }
                visual?.CancelMutantAim();
                if (projectileOrigin != null)
                {
                    projectileOrigin.gameObject.SetActive(false);
                }
            }

            isDead = true;
            isAttacking = false;
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }
            if (hitboxes != null)
            {
                hitboxes.DisableAll();
            }

            // For these types the reward goes through NotifyEnemyDefeated now, and the later
            // removal report passes false, so the reward is not counted twice.
            if (IsMeleeEnemy(data.Type) || data.Type == EnemyType.Mutant)
            {
                visual?.SetMoving(false);
                visual?.PlayDeath();
                if (grantReward)
                {
                    GameManager.Instance.Enemies.NotifyEnemyDefeated(this);
                }
                StartCoroutine(CompleteMeleeDeath());
            }
            else
            {
                GameManager.Instance.Enemies.NotifyEnemyRemoved(this, grantReward);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The reward is not given here; it is passed through the death animation and reported with
        /// the removal. Stopping burstRoutine cancels an explosion still in its windup.
        /// </summary>
        private void DieBurstKilledByPlayer(bool grantReward)
        {
            if (isDead || hasExploded)
            {
                return;
            }

            isDead = true;
            isAttacking = false;
            burstState = BurstState.KilledByPlayer;
            if (burstRoutine != null)
            {
                StopCoroutine(burstRoutine);
                burstRoutine = null;
            }

            hitboxes?.SetExplosionActive(false);
            hitboxes?.DisableAll();
            visual?.CancelBurstWarning();
            visual?.SetMoving(false);
            visual?.PlayDeath();
            StartCoroutine(CompleteBurstKilledDeath(grantReward));
        }

        private IEnumerator CompleteBurstKilledDeath(bool grantReward)
        {
            // Waits the visual's death length, or 0.9 s without a visual, before reporting and
            // destroying.
            float duration = visual != null ? visual.DeathDuration : 0.9f;
            yield return new WaitForSeconds(duration);
            ReportBurstRemoved(grantReward);
            burstState = BurstState.Destroyed;
            Destroy(gameObject);
        }

        /// <summary>
        /// Reports a Burster's removal at most once, and grants the reward only if asked and not
        /// yet granted. When no enemy manager exists nothing is recorded, so a later call could
        /// still report.
        /// </summary>
        private void ReportBurstRemoved(bool grantReward)
        {
            if (enemyCountReported)
            {
                return;
            }

            EnemyManager enemies = GameManager.Instance != null ? GameManager.Instance.Enemies : null;
            if (enemies == null)
            {
                return;
            }

            bool shouldGrantReward = grantReward && !rewardGranted;
            if (shouldGrantReward)
            {
                rewardGranted = true;
            }

            enemyCountReported = true;
            enemies.NotifyEnemyRemoved(this, shouldGrantReward);
        }

        /// <summary>
        /// Removal is reported with no reward because Die already reported the defeat when a reward
        /// was due.
        /// </summary>
        private IEnumerator CompleteMeleeDeath()
        {
            float duration = visual != null ? visual.DeathDuration : 0.9f;
            yield return new WaitForSeconds(duration);
            if (GameManager.Instance != null && GameManager.Instance.Enemies != null)
            {
                GameManager.Instance.Enemies.NotifyEnemyRemoved(this, false);
            }
            if (data != null && data.Type == EnemyType.Mutant)
            {
                mutantState = MutantState.Destroyed;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Applies contact damage when within 0.65 units of the player and passes the attack
        /// interval along with the damage.
        /// </summary>
        private void ApplyPlayerContactDamage(PlayerController player)
        {
            if (player == null)
            {
                return;
            }

            if (Vector2.Distance(transform.position, player.transform.position) <= 0.65f)
            {
                player.ApplyContactDamage(data.PlayerDamage, data.AttackInterval);
            }
        }

        /// <summary>
        /// These four types use the melee path; Burster and Mutant have their own behaviour and
        /// facing methods.
        /// </summary>
        private static bool IsMeleeEnemy(EnemyType type)
        {
            return type == EnemyType.Normal ||
                   type == EnemyType.Fast ||
                   type == EnemyType.Tank ||
                   type == EnemyType.EnhancedNormal;
        }

        /// <summary>
        /// Normal order is Moving, PreparingExplosion, ExplosionActive, SelfDestructDeath,
        /// Destroyed; a kill before the blast goes Moving or PreparingExplosion, KilledByPlayer,
        /// Destroyed.
        /// </summary>
        private enum BurstState
        {
            Moving,
            PreparingExplosion,
            ExplosionActive,
            SelfDestructDeath,
            KilledByPlayer,
            Destroyed
        }

        /// <summary>
        /// Cycles Moving, Aiming, Firing, Cooldown and back to Moving; death sets Dead and the end
        /// of the death animation sets Destroyed.
        /// </summary>
        private enum MutantState
        {
            Moving,
            Aiming,
            Firing,
            Cooldown,
            Dead,
            Destroyed
        }
    }

    /// <summary>Enemy variants; each has its own stats, prefab and behaviour.</summary>
    public enum EnemyType
    {
        /// <summary>
        /// Normal, Fast, Tank and EnhancedNormal all run the melee path chosen by IsMeleeEnemy.
        /// </summary>
        Normal,
        Fast,
        Tank,
        Burster,
        EnhancedNormal,
        Mutant
    }

    /// <summary>Whether an enemy is still outside or has entered the interior.</summary>
    public enum EnemyLocationKind
    {
        /// <summary>
        /// RefreshLocationFromPosition always pairs Outside with CurrentFloor 0.
        /// </summary>
        Outside,
        Interior
    }
}
