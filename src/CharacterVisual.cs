/*
 * Assembles a 2D character from five sprite parts, head/body plus two arms and two legs, and gives
 * players and NPCs a held weapon. The parts come either from explicit prefab references or from
 * GameObjects created at runtime. The static factories add the component, choose a config, take
 * its motion values, and then call BindPrefab when the bindings validate for that kind, or
 * BuildRuntimeFallback when they do not. On each unpaused frame, UpdateMotion builds a walk or
 * idle pose, layers burst-warning, mutant, attack and damage effects on top through Pose, and then
 * ApplyAimAndWeapon writes the right arm and weapon. The public setters only change flags and
 * timers that the next frame reads. Every transform is rebuilt from base values recorded at bind
 * or creation time, plus the per-part adjustments, plus the motion, so nothing accumulates between
 * frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// プログラムまたはプレハブで P1〜P5 のアニメーション部品を組み立てます。
    /// プレイヤーとNPCは武器を持ち、ゾンビは武器を持ちません。
    /// </summary>
    public sealed class CharacterVisual : MonoBehaviour
    {
        /// <summary>
        /// Holds one runtime record per body part, keyed by part type. Both build paths fill
        /// exactly the five body parts, so the Weapon key is never present here. Pose,
        /// SetPartMotionScale and ApplyPartTransform all read the recorded base values from these
        /// records instead of the live transforms.
        /// </summary>
        private readonly Dictionary<CharacterPartType, PartRuntime> parts = new Dictionary<CharacterPartType, PartRuntime>();
        private CharacterVisualKind kind;
        private EnemyType zombieType;
        private CharacterVisualConfig visualConfig;
        private WeaponVisualCatalog weaponVisualCatalog;
        private CharacterPrefabBindings prefabBindings;
        /// <summary>
        /// Switches several behaviours: the sign of the aim angle, the weapon display-scale
        /// multiplier, which root gets mirrored for facing, sprite alignment, and sorting-layer
        /// handling.
        /// </summary>
        private bool usesPrefabBindings;
        /// <summary>
        /// ApplyAimAndWeapon adds this to the weapon transforms. It starts with zero offsets, zero
        /// rotation and unit scale.
        /// </summary>
        private WeaponPartAdjustment weaponAdjustment = WeaponPartAdjustment.Create(0);
        /// <summary>
        /// ApplyConfigMotion replaces this with the config's motion values, or with the defaults
        /// when no config is set. Every swing, bob, recoil and duration value is read from here.
        /// </summary>
        private MotionAdjustment motionAdjustment = MotionAdjustment.CreateDefault();
        private Transform visualRoot;
        private Transform weaponRoot;
        private Transform weaponPivot;
        private Transform weaponSpriteTransform;
        private Transform muzzlePoint;
        private SpriteRenderer weaponRenderer;
        /// <summary>
        /// Remembered so that ApplyVisualSprites can re-resolve the same weapon after a config
        /// change. It defaults to the handgun id.
        /// </summary>
        private string currentWeaponId = "handgun";
        private bool facingRight = true;
        private bool moving;
        private bool running;
        private float aimAngle;
        /// <summary>
        /// Counts down from attackMotionDuration after PlayAttack. The elapsed attack time is the
        /// total minus what remains.
        /// </summary>
        private float attackTimer;
        private float attackMotionDuration;
        /// <summary>
        /// Counts down from the recoil duration set by PlayShootRecoil, and RecoilFactor converts
        /// it into a 0..1 weight.
        /// </summary>
        private float recoilTimer;
        private float damageTimer;
        private bool dead;
        /// <summary>
        /// Counts up from zero after either death call and is clamped to that animation's duration,
        /// so the final pose holds.
        /// </summary>
        private float deathElapsed;
        private bool burstWarningActive;
        private float burstWarningProgress;
        private bool burstExplosionDeath;
        /// <summary>
        /// Replaced by PlayBurstExplosionDeath with a value of at least 0.01, which keeps the
        /// progress division finite.
        /// </summary>
        private float burstExplosionDuration = 0.45f;
        private bool mutantAimActive;
        private float mutantAimProgress;
        private float mutantFireTimer;
        /// <summary>
        /// Base weapon values are captured from the prefab in BindPrefab, or from the catalog in
        /// SetWeapon. ApplyAimAndWeapon rebuilds the weapon transforms as these bases plus the
        /// adjustment plus the motion.
        /// </summary>
        private Vector3 weaponBasePosition;
        private Vector3 weaponBaseScale = Vector3.one;
        private Vector3 muzzleBasePosition;
        private float weaponBaseRotation;
        private Vector3 weaponPivotBasePosition;
        private Quaternion weaponPivotBaseRotation = Quaternion.identity;
        private Quaternion weaponSpriteBaseRotation = Quaternion.identity;
        private Vector3 weaponSpriteBasePosition;
        private Vector3 weaponSpriteBaseScale = Vector3.one;
        /// <summary>
        /// Set only in BindPrefab. On the runtime path the visual root keeps its unit defaults.
        /// </summary>
        private Vector3 visualRootBasePosition;
        private Vector3 visualRootBaseScale = Vector3.one;
        private Vector3 characterRootBaseScale = Vector3.one;
        private Quaternion muzzleBaseRotation = Quaternion.identity;
        /// <summary>
        /// When the weapon sits under the right arm, the arm's aim rotation already turns it, so
        /// ApplyAimAndWeapon leaves aimAngle out of the weapon's own rotation.
        /// </summary>
        private bool weaponInheritsRightArm;

        public Vector3 MuzzleWorldPosition
        {
            // Without a muzzle point, for example on a zombie, this falls back to 0.45 units to
            // the right of the character, whichever way it faces.
            get { return muzzlePoint != null ? muzzlePoint.position : transform.position + Vector3.right * 0.45f; }
        }

        /// <summary>
        /// 銃口が向いているワールド方向を返します。
        /// </summary>
        public Vector3 MuzzleWorldDirection
        {
            get
            {
                // TransformVector includes scale, so a mirrored root with negative x scale flips
                // the muzzle's local right axis to point left. The z component is dropped to keep
                // the direction in the 2D plane, and a near-zero vector falls back to the facing
                // direction.
                if (muzzlePoint == null) return facingRight ? Vector3.right : Vector3.left;
                var direction = muzzlePoint.TransformVector(Vector3.right);
                direction.z = 0f;
                return direction.sqrMagnitude > 0.0001f ? direction.normalized : (facingRight ? Vector3.right : Vector3.left);
            }
        }

        /// <summary>
        /// 見た目周りの補助処理を提供するプロパティです。
        /// 状態情報を返して、呼び出し元が直接private値へ依存しないようにします。
        /// </summary>
        public CharacterVisualConfig VisualConfig { get { return visualConfig; } }
        /// <summary>
        /// PositiveOrDefault treats zero or negative config values as unset. For example, an
        /// attackWindupDuration of 0 yields 0.12 seconds.
        /// </summary>
        public float AttackWindupDuration { get { return PositiveOrDefault(motionAdjustment.attackWindupDuration, 0.12f); } }
        public float AttackHitDuration { get { return PositiveOrDefault(motionAdjustment.attackHitDuration, 0.08f); } }
        public float AttackRecoveryDuration { get { return PositiveOrDefault(motionAdjustment.attackRecoveryDuration, 0.20f); } }
        public float DeathDuration { get { return PositiveOrDefault(motionAdjustment.deathDuration, 0.9f); } }

        /// <summary>
        /// 見た目周りの補助処理を提供するプロパティです。
        /// 状態情報を返して、呼び出し元が直接private値へ依存しないようにします。
        /// </summary>
        public CharacterPrefabBindings PrefabBindings { get { return prefabBindings; } }

        /// <summary>
        /// 武器の銃口位置を示すTransformです。
        /// </summary>
        public Transform MuzzlePoint { get { return muzzlePoint; } }
        /// <summary>
        /// プレイヤー用の見た目を作成し、指定した武器を持たせます。
        /// </summary>
        public static CharacterVisual CreatePlayer(GameObject root, string weaponId, CharacterPrefabBindings bindings = null, CharacterVisualConfig config = null)
        {
            // Runs after Create so that the weapon renderer already exists. On the runtime path
            // this replaces the handgun chosen during the build with the requested weapon.
            var visual = Create(root, CharacterVisualKind.Player, EnemyType.Normal, bindings, config);
            visual.SetWeapon(weaponId);
            return visual;
        }

        /// <summary>
        /// 上位クラスの情報でNpcCharacterを作成します。
        /// 関連するGameObjectやプレハブ値を受け取ることで、処理ごとの独自検索を避けます。
        /// </summary>
        public static CharacterVisual CreateNpc(GameObject root, string weaponId, CharacterPrefabBindings bindings = null, CharacterVisualConfig config = null)
        {
            var visual = Create(root, CharacterVisualKind.Npc, EnemyType.Normal, bindings, config);
            visual.SetWeapon(weaponId);
            return visual;
        }

        /// <summary>
        /// ゾンビ用の見た目を作成します。ゾンビは武器を持ちません。
        /// </summary>
        public static CharacterVisual CreateZombie(GameObject root, EnemyType type, CharacterPrefabBindings bindings = null)
        {
            // Zombies get no weapon and no config override. Their config comes from the catalog
            // entry for the enemy type.
            return Create(root, CharacterVisualKind.Zombie, type, bindings);
        }

        /// <summary>
        /// このクラスのインスタンスを構築します。
        /// プレハブの参照が有効ならそれを使い、無ければ実行時に部品を生成します。
        /// </summary>
        private static CharacterVisual Create(GameObject root, CharacterVisualKind kind, EnemyType type, CharacterPrefabBindings bindings, CharacterVisualConfig configOverride = null)
        {
            // The component is added before its fields are filled. The remaining steps finish
            // within this call.
            var visual = root.AddComponent<CharacterVisual>();
            visual.kind = kind;
            visual.zombieType = type;
            // The catalog may be null, in which case the weapon catalog and the zombie config are
            // both left null.
            var catalog = CharacterPrefabCatalog.LoadDefault();
            visual.weaponVisualCatalog = catalog != null ? catalog.WeaponVisuals : null;
            // Zombies built from a prefab start facing left. This is set before BindPrefab, whose
            // ApplyVisualRootScale reads it.
            if (kind == CharacterVisualKind.Zombie && bindings != null) visual.facingRight = false;
            // Precedence for the config: an explicit override first, then the catalog entry for
            // the enemy type for zombies, then CharacterVisualConfig.LoadDefault for players and
            // NPCs.
            visual.visualConfig = configOverride != null
                ? configOverride
                : kind == CharacterVisualKind.Zombie
                    ? catalog != null ? catalog.GetEnemyVisualConfig(type) : null
                    : CharacterVisualConfig.LoadDefault(kind, type);
            // The motion values must be in place before either build path runs, because both end
            // in ApplyAimAndWeapon, which reads the recoil settings.
            visual.ApplyConfigMotion();
            // The bindings are validated with the check that matches the kind, and any kind other
            // than Zombie or Npc uses the player check. Null bindings or a failed check send the
            // character to the runtime build, and the validation message is discarded.
            if (bindings != null && ((kind == CharacterVisualKind.Zombie && bindings.ValidateEnemy(out _)) || (kind == CharacterVisualKind.Npc && bindings.ValidateNpc(out _)) || (kind != CharacterVisualKind.Zombie && kind != CharacterVisualKind.Npc && bindings.ValidatePlayer(out _))))
                visual.BindPrefab(bindings);
            else
                visual.BuildRuntimeFallback();
            return visual;
        }

        /// <summary>
        /// プレハブが使えないときに、部品と武器を実行時に生成します。
        /// </summary>
        private void BuildRuntimeFallback()
        {
            // Hides any sprite on the root itself so that it does not draw over the generated
            // parts.
            var sprite = GetComponent<SpriteRenderer>();
            if (sprite != null) sprite.enabled = false;

            // 生成順がそのまま背面→前面の順序です。
            visualRoot = new GameObject("CharacterRoot").transform;
            visualRoot.SetParent(transform, false);
            // Part pivots sit in visualRoot local space: the legs at x ±0.13 on the ground line
            // and the arms at x ±0.18, 0.62 units up. Each part's sorting order comes from
            // RenderLayerUtility.
            CreatePart(CharacterPartType.LeftLeg, "P5_LeftLeg", new Vector2(-0.13f, 0f), RenderLayerUtility.LeftLegOrder);
            CreatePart(CharacterPartType.RightLeg, "P4_RightLeg", new Vector2(0.13f, 0f), RenderLayerUtility.RightLegOrder);
            CreatePart(CharacterPartType.HeadBody, "P1_HeadBody", Vector2.zero, RenderLayerUtility.BodyOrder);
            CreatePart(CharacterPartType.LeftArm, "P3_LeftArm", new Vector2(-0.18f, 0.62f), RenderLayerUtility.LeftArmOrder);
            CreatePart(CharacterPartType.RightArm, "P2_RightArm", new Vector2(0.18f, 0.62f), RenderLayerUtility.RightArmOrder);
            if (kind != CharacterVisualKind.Zombie)
            {
                // Builds the Weapon → WeaponPivot → WeaponSprite chain, with MuzzlePoint beside
                // the sprite, so the muzzle follows the same pivot as the sprite.
                weaponRoot = new GameObject("Weapon").transform; weaponRoot.SetParent(visualRoot, false);
                weaponPivot = new GameObject("WeaponPivot").transform; weaponPivot.SetParent(weaponRoot, false);
                weaponSpriteTransform = new GameObject("WeaponSprite").transform; weaponSpriteTransform.SetParent(weaponPivot, false);
                weaponRenderer = weaponSpriteTransform.gameObject.AddComponent<SpriteRenderer>();
                RenderLayerUtility.Apply(weaponRenderer, "Weapon", RenderLayerUtility.WeaponOrder);
                muzzlePoint = new GameObject("MuzzlePoint").transform; muzzlePoint.SetParent(weaponPivot, false);
                // The sprite's starting rotation is recorded before SetWeapon, which may replace
                // it with a catalog value.
                weaponSpriteBaseRotation = weaponSpriteTransform.localRotation;
                // SetWeapon returns early while weaponRenderer is null, so it can only run after
                // the renderer has been created above.
                SetWeapon("handgun");
            }
            // The root scale is applied first, and then every part and the weapon are written from
            // their bases and adjustments.
            ApplyVisualRootScale();
            ApplyPartAdjustments();
        }

        /// <summary>
        /// キャラクター本体プレハブから、部位と武器のTransform・Renderer参照を集めます。
        /// 名前検索は行わず、明示参照だけを使います。
        /// </summary>
        private void BindPrefab(CharacterPrefabBindings bindings)
        {
            // Set first, because ApplyVisualRootScale, ApplyPartSprite and ApplyPartTransform all
            // branch on this flag.
            usesPrefabBindings = true;
            prefabBindings = bindings;
            visualRoot = bindings.VisualRoot;
            // The base is recorded before the zombie ground offset is added, so the offset is
            // applied once over the authored value. For example, y 0 with an offset of 0.1 gives
            // 0.1.
            visualRootBasePosition = visualRoot.localPosition;
            if (kind == CharacterVisualKind.Zombie) visualRoot.localPosition = visualRootBasePosition + Vector3.up * bindings.VisualGroundOffset;
            visualRootBaseScale = visualRoot.localScale;
            // For prefabs, facing mirrors CharacterRoot rather than visualRoot, so its authored
            // scale is kept as the base.
            characterRootBaseScale = bindings.CharacterRoot.localScale;
            BindPart(CharacterPartType.LeftLeg, bindings.LeftLeg, RenderLayerUtility.LeftLegOrder);
            BindPart(CharacterPartType.RightLeg, bindings.RightLeg, RenderLayerUtility.RightLegOrder);
            BindPart(CharacterPartType.HeadBody, bindings.HeadBody, RenderLayerUtility.BodyOrder);
            BindPart(CharacterPartType.LeftArm, bindings.LeftArm, RenderLayerUtility.LeftArmOrder);
            BindPart(CharacterPartType.RightArm, bindings.RightArm, RenderLayerUtility.RightArmOrder);
            if (kind != CharacterVisualKind.Zombie)
            {
                // These references are dereferenced without null checks. They depend on the
                // bindings having passed validation in Create.
                weaponRoot = bindings.WeaponRoot; weaponPivot = bindings.WeaponPivot; weaponRenderer = bindings.WeaponSpriteRenderer; weaponSpriteTransform = weaponRenderer.transform; muzzlePoint = bindings.MuzzlePoint;
                // Every authored weapon transform is captured, so ApplyAimAndWeapon can write
                // absolute values each frame. Only the z Euler angle of the root rotation is kept.
                weaponBasePosition = weaponRoot.localPosition; weaponBaseScale = weaponRoot.localScale; weaponBaseRotation = weaponRoot.localEulerAngles.z;
                weaponPivotBasePosition = weaponPivot.localPosition; weaponPivotBaseRotation = weaponPivot.localRotation;
                weaponSpriteBasePosition = weaponSpriteTransform.localPosition; weaponSpriteBaseScale = weaponSpriteTransform.localScale; weaponSpriteBaseRotation = weaponSpriteTransform.localRotation;
                muzzleBasePosition = muzzlePoint.localPosition; muzzleBaseRotation = muzzlePoint.localRotation;
                // Decides whether the weapon rotates with the arm or needs aimAngle added to its
                // own rotation.
                weaponInheritsRightArm = weaponRoot.IsChildOf(bindings.RightArm);
            }
            // Order matters: the facing scale first, then the config sprites and weapon, then the
            // adjusted part transforms.
            ApplyVisualRootScale(); ApplyVisualSprites(); ApplyPartAdjustments();
        }

        /// <summary>
        /// 部位のピボットとSpriteRendererを登録し、元の位置・回転・描画順を記録します。
        /// </summary>
        private void BindPart(CharacterPartType type, Transform pivot, int order)
        {
            // The search includes inactive objects and the pivot itself. A pivot with no
            // SpriteRenderer anywhere beneath it fails on the next line.
            var renderer = pivot.GetComponentInChildren<SpriteRenderer>(true);
            var spriteTransform = renderer.transform;
            // The adjustment takes its sorting order from the renderer's authored order, so later
            // ApplyPartTransform calls reassert the prefab's own ordering.
            parts[type] = new PartRuntime { pivot = pivot, spriteTransform = spriteTransform, renderer = renderer, basePosition = pivot.localPosition, baseRotation = pivot.localRotation, spriteBasePosition = spriteTransform.localPosition, baseScale = spriteTransform.localScale, baseSortingLayer = renderer.sortingLayerName, baseSortingOrder = renderer.sortingOrder, adjustment = VisualPartAdjustment.Create(renderer.sortingOrder) };
        }

        /// <summary>
        /// 上位クラスの情報でPartを作成します。
        /// 関連するGameObjectやプレハブ値を受け取ることで、処理ごとの独自検索を避けます。
        /// </summary>
        private void CreatePart(CharacterPartType type, string name, Vector2 basePosition, int order)
        {
            // Each generated part is a pivot at the given base position with a child Sprite.
            // ApplyPartSprite offsets that child so the sprite's bottom-centre sits on the pivot.
            var pivot = new GameObject(name).transform;
            pivot.SetParent(visualRoot, false);
            pivot.localPosition = basePosition;
            var spriteTransform = new GameObject("Sprite").transform;
            spriteTransform.SetParent(pivot, false);
            var renderer = spriteTransform.gameObject.AddComponent<SpriteRenderer>();
            RenderLayerUtility.Apply(renderer, "Character", order);
            // Runtime parts leave baseRotation at identity and baseSortingLayer unset.
            // ApplyPartTransform uses the Character layer for them.
            var part = new PartRuntime { pivot = pivot, spriteTransform = spriteTransform, renderer = renderer, basePosition = basePosition, adjustment = VisualPartAdjustment.Create(order) };
            parts[type] = part;
            ApplyPartSprite(type, part);
        }

        /// <summary>
        /// 一時停止中やシナリオ再生中でなければ、毎フレームのモーションを進めます。
        /// </summary>
        private void Update()
        {
            // While the game is paused or a scenario is playing, neither the poses nor the
            // countdown timers advance, so effects resume where they stopped.
            if ((GameManager.Instance != null && GameManager.Instance.State == GameState.Paused) || ScenarioManager.IsAnyScenarioPlaying) return;
            UpdateMotion(Time.deltaTime);
        }

        /// <summary>
        /// 歩行・待機・攻撃・反動・被弾のモーションとタイマーを進めます。
        /// </summary>
        private void UpdateMotion(float deltaTime)
        {
            // Once dead, only the chosen death animation runs. Walking, attack and aim are no
            // longer updated, and the weapon keeps its last transform.
            if (dead)
            {
                if (burstExplosionDeath) UpdateBurstExplosionMotion(deltaTime);
                else UpdateDeathMotion(deltaTime);
                return;
            }
            // unscaledTimeを使い、Time.timeScaleが下がっても待機・歩行の周期を保ちます。
            float time = Time.unscaledTime;
            // The walk frequency is in cycles per second. For example, walkSpeed 1.5 with a run
            // multiplier of 2 gives 3 cycles per second. At time 1/12 s the phase is a quarter
            // cycle, π/2, so the sine is 1 and the leg angle reaches legSwingAngle times
            // runFactor.
            float walkSpeed = motionAdjustment.walkSpeed * (running ? motionAdjustment.runSpeedMultiplier : 1f);
            float cycle = time * Mathf.Max(0.01f, walkSpeed) * Mathf.PI * 2f;
            float runFactor = running ? motionAdjustment.runSwingMultiplier : 1f;
            float legAngle = moving ? Mathf.Sin(cycle) * motionAdjustment.legSwingAngle * runFactor : 0f;
            // When moving, the arms swing opposite to the legs. When idle, the arms sway only 1.2
            // degrees at 0.35 times the walk frequency.
            float armAngle = moving ? -Mathf.Sin(cycle) * motionAdjustment.armSwingAngle * runFactor : Mathf.Sin(cycle * 0.35f) * 1.2f;
            // Abs(sin) bobs the body twice per step cycle. When idle, the bob uses the slower idle
            // sine and idleBobAmount.
            float bodyBob = moving ? Mathf.Abs(Mathf.Sin(cycle)) * motionAdjustment.bodyBobHeight * runFactor : Mathf.Sin(cycle * 0.35f) * motionAdjustment.idleBobAmount;
            // P4/P5は左右の脚として逆位相で振ります。
            Pose(CharacterPartType.RightLeg, legAngle, Vector2.zero);
            Pose(CharacterPartType.LeftLeg, -legAngle, Vector2.zero);
            Pose(CharacterPartType.RightArm, armAngle, Vector2.zero);
            Pose(CharacterPartType.LeftArm, -armAngle, Vector2.zero);
            Pose(CharacterPartType.HeadBody, running ? -6f : 0f, Vector2.up * bodyBob);
            // Pose writes absolute values, so each later Pose for the same part replaces an
            // earlier one in this frame. The warning, mutant and attack poses therefore override
            // the walk pose rather than adding to it.
            if (burstWarningActive) ApplyBurstWarningPose(time);
            if (mutantAimActive)
            {
                // SmoothStep eases the raise. At full progress the body tilts -5 degrees and the
                // right arm rotates -28 degrees.
                float raise = Mathf.SmoothStep(0f, 1f, mutantAimProgress);
                Pose(CharacterPartType.HeadBody, -5f * raise, new Vector2(0.025f, 0f) * raise);
                Pose(CharacterPartType.RightArm, -28f * raise, new Vector2(0.03f, 0.015f) * raise);
            }
            if (mutantFireTimer > 0f)
            {
                // kick falls linearly from 1 to 0 over 0.16 seconds. With 0.08 seconds left it is
                // 0.5, giving the arm 6 degrees and an x offset of -0.03.
                mutantFireTimer = Mathf.Max(0f, mutantFireTimer - deltaTime);
                float kick = mutantFireTimer / 0.16f;
                Pose(CharacterPartType.HeadBody, -3f * kick, new Vector2(-0.035f, 0f) * kick);
                Pose(CharacterPartType.RightArm, 12f * kick, new Vector2(-0.06f, 0f) * kick);
            }

            if (attackTimer > 0f)
            {
                attackTimer = Mathf.Max(0f, attackTimer - deltaTime);
                // Phases, using the default durations 0.12, 0.08 and 0.20 (0.4 in total): at 0.15
                // seconds elapsed the arm is in the hit phase, 0.375 of the way from the windup
                // angle to the swing angle. The phase lengths are re-read each frame.
                float elapsed = attackMotionDuration - attackTimer;
                float windupDuration = AttackWindupDuration;
                float swingDuration = AttackHitDuration;
                float recoveryDuration = AttackRecoveryDuration;
                float attackAngle;
                if (elapsed < windupDuration)
                    attackAngle = Mathf.Lerp(0f, motionAdjustment.attackWindupAngle, Mathf.Clamp01(elapsed / windupDuration));
                else if (elapsed < windupDuration + swingDuration)
                    attackAngle = Mathf.Lerp(motionAdjustment.attackWindupAngle, motionAdjustment.attackSwingAngle, Mathf.Clamp01((elapsed - windupDuration) / swingDuration));
                else
                    attackAngle = Mathf.Lerp(motionAdjustment.attackSwingAngle, 0f, Mathf.Clamp01((elapsed - windupDuration - swingDuration) / recoveryDuration));
                Pose(CharacterPartType.RightArm, attackAngle, Vector2.zero);
            }

            // These timers count down on scaled deltaTime, while the walk cycle uses unscaled
            // time.
            if (recoilTimer > 0f) recoilTimer = Mathf.Max(0f, recoilTimer - deltaTime);
            if (damageTimer > 0f) damageTimer = Mathf.Max(0f, damageTimer - deltaTime);
            // Runs last so that the aimed arm and weapon are written after all the poses above.
            ApplyAimAndWeapon();
        }

        /// <summary>
        /// 見た目周りの補助処理の見た目を直接上書きせず、既存の回転/位置と重ねて反映します。
        /// </summary>
        private void Pose(CharacterPartType type, float motionRotation, Vector2 motionOffset)
        {
            // Parts missing from the dictionary are skipped silently.
            if (!parts.TryGetValue(type, out var part)) return;
            VisualPartAdjustment adjustment = part.adjustment;
            // Position is base plus adjustment plus this frame's motion. Nothing carries over from
            // the previous frame.
            part.pivot.localPosition = part.basePosition + (Vector3)adjustment.offset + (Vector3)motionOffset;
            // The damage tilt is added only to the head/body part, and only while damageTimer is
            // running.
            float damageAngle = damageTimer > 0f && type == CharacterPartType.HeadBody ? motionAdjustment.damageTiltAngle : 0f;
            // The rotation is composed after the authored base rotation, so prefab parts keep
            // their original angle as zero.
            part.pivot.localRotation = part.baseRotation * Quaternion.Euler(0f, 0f, adjustment.rotation + motionRotation + damageAngle);
        }

        /// <summary>
        /// 死亡演出を進めます。
        /// 戦闘・移動のロジックとは分け、アニメーション進行だけをここで扱います。
        /// </summary>
        private void UpdateDeathMotion(float deltaTime)
        {
            // deathElapsed is clamped to the duration, so t reaches 1 and the collapsed pose then
            // holds.
            float duration = DeathDuration;
            deathElapsed = Mathf.Min(duration, deathElapsed + deltaTime);
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deathElapsed / duration));
            // Negative detach distances are clamped to zero, so the right arm only ever flies
            // right and the left leg only ever slides left.
            float armDetach = Mathf.Max(0f, motionAdjustment.deathArmDetachDistance);
            float legDetach = Mathf.Max(0f, motionAdjustment.deathLegDetachDistance);
            Pose(CharacterPartType.HeadBody, motionAdjustment.deathTiltAngle * t, new Vector2(0.08f, -0.10f) * t);
            // 右腕を外して飛ばし、脚を折り曲げて倒れる演出にする。
            Pose(CharacterPartType.RightArm, 115f * t, new Vector2(armDetach, 0.14f) * t);
            Pose(CharacterPartType.LeftArm, -24f * t, new Vector2(-0.08f, -0.06f) * t);
            Pose(CharacterPartType.RightLeg, 28f * t, new Vector2(0.07f, -0.08f) * t);
            Pose(CharacterPartType.LeftLeg, -55f * t, new Vector2(-legDetach, -0.12f) * t);
        }

        private void ApplyBurstWarningPose(float time)
        {
            float progress = Mathf.Clamp01(burstWarningProgress);
            // The pulse speeds up from 28 to 52 radians per second as the progress goes from 0 to
            // 1.
            float pulse = Mathf.Sin(time * Mathf.Lerp(28f, 52f, progress));
            // At full progress the head swells to between 1.16 and 1.185 times its size. At zero
            // progress it ranges from 1.02 to 1.045.
            float scale = 1f + Mathf.Lerp(0.02f, 0.16f, progress) + Mathf.Abs(pulse) * 0.025f;
            Pose(CharacterPartType.HeadBody, pulse * Mathf.Lerp(1.5f, 4f, progress), new Vector2(pulse * 0.018f, 0f));
            SetPartMotionScale(CharacterPartType.HeadBody, scale);
        }

        private void UpdateBurstExplosionMotion(float deltaTime)
        {
            // Same clamping as the normal death, but over the duration passed to
            // PlayBurstExplosionDeath.
            deathElapsed = Mathf.Min(burstExplosionDuration, deathElapsed + deltaTime);
            float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deathElapsed / burstExplosionDuration));
            Pose(CharacterPartType.HeadBody, 170f * progress, new Vector2(0f, 0.32f) * progress);
            Pose(CharacterPartType.RightArm, 260f * progress, new Vector2(0.55f, 0.38f) * progress);
            Pose(CharacterPartType.LeftArm, -235f * progress, new Vector2(-0.52f, 0.28f) * progress);
            Pose(CharacterPartType.RightLeg, 205f * progress, new Vector2(0.42f, -0.34f) * progress);
            Pose(CharacterPartType.LeftLeg, -220f * progress, new Vector2(-0.44f, -0.30f) * progress);
            // The head shrinks from 1.28 to 1.05 as the parts spin outward. CancelBurstWarning has
            // already reset the warning scale, and this call overrides it.
            SetPartMotionScale(CharacterPartType.HeadBody, Mathf.Lerp(1.28f, 1.05f, progress));
        }

        private void SetPartMotionScale(CharacterPartType type, float multiplier)
        {
            if (!parts.TryGetValue(type, out var part)) return;
            Vector3 adjustmentScale = new Vector3(part.adjustment.scale.x, part.adjustment.scale.y, 1f);
            // Scale is base times the adjustment's x/y times the multiplier. The multiplier also
            // scales z.
            part.spriteTransform.localScale = Vector3.Scale(part.baseScale, adjustmentScale) * multiplier;
        }

        private void ResetPartMotionScale(CharacterPartType type)
        {
            SetPartMotionScale(type, 1f);
        }


        /// <summary>
        /// 必要な見た目周りの補助反映処理を行います。
        /// 2D AnimatorControllerを作らず、既存状態に合わせて明示的にTransform/プロパティを更新します。
        /// </summary>
        private void ApplyAimAndWeapon()
        {
            // For players and NPCs, this replaces the right-arm rotation that Pose wrote earlier
            // in the frame with the aim angle minus recoil, keeping only Pose's position. Zombies
            // keep their posed arm.
            if (kind != CharacterVisualKind.Zombie && parts.TryGetValue(CharacterPartType.RightArm, out var armPart))
                armPart.pivot.localRotation = armPart.baseRotation * Quaternion.Euler(0f, 0f, armPart.adjustment.rotation + aimAngle - RecoilFactor() * motionAdjustment.recoilAngle);

            if (weaponRoot == null) return;
            // Recoil pushes the weapon left in its parent's space by recoilDistance times the
            // recoil factor, easing back as the timer runs down.
            weaponRoot.localPosition = weaponBasePosition + (Vector3)weaponAdjustment.offset + Vector3.left * (RecoilFactor() * motionAdjustment.recoilDistance);
            weaponRoot.localRotation = Quaternion.Euler(0f, 0f, weaponBaseRotation + weaponAdjustment.rotation + (weaponInheritsRightArm ? 0f : aimAngle));
            // Only runtime-built weapons get the global weapon display scale. Prefab weapons keep
            // their authored scale.
            weaponRoot.localScale = usesPrefabBindings ? weaponBaseScale : weaponBaseScale * GameScaleSettingsDatabase.Settings.weaponDisplayScale;
            // The pivot adjustment moves WeaponPivot, while the sprite and muzzle below are
            // shifted back by the same amount.
            weaponPivot.localPosition = weaponPivotBasePosition + (Vector3)weaponAdjustment.pivot;
            weaponPivot.localRotation = weaponPivotBaseRotation;
            weaponSpriteTransform.localPosition = weaponSpriteBasePosition - (Vector3)weaponAdjustment.pivot;
            weaponSpriteTransform.localRotation = weaponSpriteBaseRotation;
            weaponSpriteTransform.localScale = Vector3.Scale(weaponSpriteBaseScale, new Vector3(weaponAdjustment.scale.x, weaponAdjustment.scale.y, 1f));
            // The muzzle follows the muzzle offset from the adjustment and the same pivot
            // compensation as the sprite.
            muzzlePoint.localPosition = muzzleBasePosition + (Vector3)weaponAdjustment.muzzleOffset - (Vector3)weaponAdjustment.pivot;
            muzzlePoint.localRotation = muzzleBaseRotation;
        }

        /// <summary>
        /// The recoil duration setting is used as a duration: the factor is 1 straight after a shot
        /// and falls linearly to 0. With 0.1 seconds configured and 0.05 seconds left it is 0.5.
        /// The 0.01 floor avoids dividing by zero.
        /// </summary>
        private float RecoilFactor() { float duration = Mathf.Max(0.01f, motionAdjustment.recoilReturnSpeed); return Mathf.Clamp01(recoilTimer / duration); }

        /// <summary>
        /// 移動中かどうかを設定します。停止すると走行も解除します。
        /// </summary>
        public void SetMoving(bool value) { moving = value; if (!value) running = false; }
        /// <summary>
        /// Starting to run also sets moving. Stopping running leaves moving as it was.
        /// </summary>
        public void SetRunning(bool value) { running = value; moving |= value; }

        public void SetFacingRight(bool value)
        {
            // Skips the rescale when the facing is unchanged.
            if (facingRight == value) return;
            facingRight = value;
            ApplyVisualRootScale();
        }

        /// <summary>
        /// 横入力がある間だけ左右の表示向きを更新し、上下入力では最後の左右向きを維持します。
        /// threshold未満の微小値だけを無視するため、スティックの中途値でも移動方向へ追従します。
        /// </summary>
        public void SetFacingFromHorizontal(float horizontal, float threshold = 0.001f)
        {
            // A negative threshold is treated as 0. Input within ±threshold, including zero, keeps
            // the current facing.
            float resolvedThreshold = Mathf.Max(0f, threshold);
            if (horizontal > resolvedThreshold) SetFacingRight(true);
            else if (horizontal < -resolvedThreshold) SetFacingRight(false);
        }

        public void PlayAttack()
        {
            // The total is captured now, and each call restarts the motion from the windup, even
            // in the middle of an attack.
            attackMotionDuration = AttackWindupDuration + AttackHitDuration + AttackRecoveryDuration;
            attackTimer = attackMotionDuration;
        }

        /// <summary>
        /// Zombies have no weapon recoil. The timer starts at the same floored value that
        /// RecoilFactor divides by, so the factor starts at 1.
        /// </summary>
        public void PlayShootRecoil() { if (kind != CharacterVisualKind.Zombie) recoilTimer = Mathf.Max(0.01f, motionAdjustment.recoilReturnSpeed); }
        /// <summary>
        /// The 0.01 floor keeps the damage tilt visible for at least a moment, even when the
        /// configured duration is zero.
        /// </summary>
        public void PlayDamage() { damageTimer = Mathf.Max(0.01f, motionAdjustment.damageDuration); }

        /// <summary>
        /// 死亡フラグを立て、近接命中の判定を止めます。
        /// 見た目周りの補助処理を削除せず、必要な戦闘・移動フラグだけ整えて状態破損と用済み参照を防ぎます。
        /// </summary>
        public void PlayDeath()
        {
            // Cancelling the burst warning also restores the head's scale before the collapse
            // animation starts.
            CancelBurstWarning();
            CancelMutantAim();
            burstExplosionDeath = false;
            dead = true;
            deathElapsed = 0f;
            moving = false;
            running = false;
            attackTimer = 0f;
            damageTimer = 0f;
            mutantFireTimer = 0f;
            // Only a HitboxController on this same GameObject is found and disabled.
            var hitboxes = GetComponent<HitboxController>();
            if (hitboxes != null) hitboxes.DisableAll();
        }

        /// <summary>
        /// Each call keeps the warning active and stops walking. It stays active until
        /// CancelBurstWarning or one of the death calls.
        /// </summary>
        public void SetBurstWarningProgress(float progress)
        {
            burstWarningActive = true;
            burstWarningProgress = Mathf.Clamp01(progress);
            moving = false;
            running = false;
        }

        /// <summary>
        /// The aim raise stays active until PlayMutantFire, CancelMutantAim or PlayDeath clears it.
        /// </summary>
        public void SetMutantAimProgress(float progress)
        {
            mutantAimActive = true;
            mutantAimProgress = Mathf.Clamp01(progress);
            moving = false;
            running = false;
        }

        public void PlayMutantFire()
        {
            mutantAimActive = false;
            mutantAimProgress = 0f;
            // 0.16 must match the divisor in UpdateMotion for the kick to start at full strength.
            mutantFireTimer = 0.16f;
        }

        public void CancelMutantAim()
        {
            mutantAimActive = false;
            mutantAimProgress = 0f;
            mutantFireTimer = 0f;
        }

        public void CancelBurstWarning()
        {
            burstWarningActive = false;
            burstWarningProgress = 0f;
            // Resets the head to its adjusted base scale, undoing the warning pulse.
            ResetPartMotionScale(CharacterPartType.HeadBody);
        }

        public void PlayBurstExplosionDeath(float duration)
        {
            CancelBurstWarning();
            burstExplosionDeath = true;
            // The 0.01 floor keeps the explosion progress division finite.
            burstExplosionDuration = Mathf.Max(0.01f, duration);
            dead = true;
            deathElapsed = 0f;
            moving = false;
            running = false;
            attackTimer = 0f;
            damageTimer = 0f;
        }

        /// <summary>
        /// マウス位置など任意ワールド座標へ右腕と武器の向きを合わせます。
        /// </summary>
        public void AimAt(Vector3 target) { AimInDirection(target - transform.position); }

        /// <summary>
        /// 照準角度と反動をリセットし、腕と武器を基準姿勢へ戻します。
        /// </summary>
        public void ResetAimPose()
        {
            // Applies the pose immediately, rather than on the next frame, so the reset shows even
            // while updates are paused.
            aimAngle = 0f; recoilTimer = 0f; ApplyAimAndWeapon();
        }

        /// <summary>
        /// 方向ベクトルから左右の向きと照準角度を決めます。
        /// </summary>
        public void AimInDirection(Vector3 direction)
        {
            // A near-zero direction keeps the current facing. A direction pointing straight up or
            // down (x = 0) faces right.
            if (direction.sqrMagnitude < 0.0001f) direction = facingRight ? Vector3.right : Vector3.left;
            facingRight = direction.x >= 0f; ApplyVisualRootScale();
            float horizontal = Mathf.Abs(direction.x);
            // Using |x| keeps the angle within ±90 degrees, because the mirrored root handles
            // left-facing. For example, (-1, 1) faces left with a 45-degree angle.
            float angle = Mathf.Atan2(direction.y, horizontal) * Mathf.Rad2Deg;
            // The angle is negated for prefab-bound characters.
            aimAngle = usesPrefabBindings ? -angle : angle;
        }

        /// <summary>
        /// 武器PNGとproperty由来の射出口をセットに切り替えます。見た目周りの補助処理は別IDを作りません。
        /// </summary>
        public void SetWeapon(string weaponId)
        {
            // 見た目だけを切り替える入口です。射撃・装填・対象探索には一切触れない。
            if (weaponRenderer == null) return;
            // The id is stored even when the catalog has no entry for it, so a later refresh
            // retries the same id.
            currentWeaponId = weaponId;
            WeaponVisualDefinition weaponVisual = null;
            weaponVisualCatalog?.TryGet(weaponId, out weaponVisual);
            // Sprite priority: the catalog sprite, then the config's fallback sprite, then a dark
            // placeholder square.
            Sprite weaponSprite = weaponVisual != null ? weaponVisual.sprite : null;
            if (weaponSprite == null && visualConfig != null)
                weaponSprite = visualConfig.fallbackWeaponSprite;

            // 武器画像が無いプレハブのNPCは、手元に何も表示しません。
            bool npcUsesOnlyPrefabHand = weaponSprite == null && kind == CharacterVisualKind.Npc && usesPrefabBindings;

            // 武器資産が参照できない最終手段として、暗色の四角いプレースホルダーを使う。
            weaponRenderer.sprite = weaponSprite != null
                ? weaponSprite
                : npcUsesOnlyPrefabHand ? null : PlaceholderArt.SquareSprite;
            weaponRenderer.color = weaponSprite != null || npcUsesOnlyPrefabHand
                ? Color.white
                : new Color(0.12f, 0.12f, 0.12f);
            weaponRenderer.flipX = false; // 武器スプライトの先端が常に銃口を向く。
            // Without a catalog entry, the base transforms keep whatever the previous weapon left
            // in them.
            if (weaponVisual != null)
            {
                // 取り付け位置・角度・大きさ・銃口位置は武器ごとの資産から読み込みます。
                weaponSpriteBasePosition = weaponVisual.spriteLocalPosition;
                weaponSpriteBaseRotation = Quaternion.Euler(weaponVisual.spriteLocalEulerAngles);
                // NonZeroScale turns an all-zero scale into one.
                weaponSpriteBaseScale = NonZeroScale(weaponVisual.spriteLocalScale);
                muzzleBasePosition = weaponVisual.muzzleLocalPosition;
                muzzleBaseRotation = Quaternion.Euler(weaponVisual.muzzleLocalEulerAngles);

                // Prefab weapons keep their authored root transform. Runtime weapons take their
                // root placement from the catalog entry.
                if (!usesPrefabBindings)
                {
                    weaponBasePosition = weaponVisual.fallbackWeaponRootPosition;
                    weaponBaseRotation = weaponVisual.fallbackWeaponRootEulerAngles.z;
                    weaponBaseScale = NonZeroScale(weaponVisual.fallbackWeaponRootScale);
                }
            }
            // Applied immediately so that the new sprite and muzzle position show without waiting
            // for Update.
            ApplyAimAndWeapon();
        }

        /// <summary>
        /// Hiding only disables the renderer. ApplyAimAndWeapon keeps moving the weapon and the
        /// muzzle.
        /// </summary>
        public void SetWeaponVisible(bool visible) { if (weaponRenderer != null) weaponRenderer.enabled = visible; }
        /// <summary>
        /// 見た目設定を差し替え、モーションとスプライトを再適用します。
        /// </summary>
        public void SetVisualConfig(CharacterVisualConfig config)
        {
            // The motion is refreshed before the sprites, and SetWeapon inside ApplyVisualSprites
            // then reapplies the weapon with the new motion values.
            visualConfig = config;
            ApplyConfigMotion();
            ApplyVisualSprites();
        }

        /// <summary>
        /// 現在の見た目設定からモーションとスプライトを再適用します。
        /// </summary>
        public void RefreshVisualConfig()
        {
            ApplyConfigMotion();
            ApplyVisualSprites();
        }

        /// <summary>
        /// 指定したアセット参照に一致するシーン内オブジェクトだけを更新し、他オブジェクトへ波及させません。
        /// </summary>
        public static void RefreshAllUsingConfig(CharacterVisualConfig config)
        {
            if (config == null) return;
            // Scans every CharacterVisual, inactive ones included, and compares configs by
            // reference.
            foreach (var visual in FindObjectsByType<CharacterVisual>(FindObjectsInactive.Include))
                if (visual.visualConfig == config) visual.RefreshVisualConfig();
        }

        /// <summary>
        /// 見た目設定のモーション値を複製して使います。設定が無ければ既定値を使います。
        /// </summary>
        private void ApplyConfigMotion()
        {
            motionAdjustment = visualConfig != null ? visualConfig.Motion.Clone() : MotionAdjustment.CreateDefault();
        }

        /// <summary>
        /// 全部位のスプライトと武器の見た目を現在の設定から組み直します。
        /// </summary>
        public void ApplyVisualSprites()
        {
            // CharacterVisualConfigは生成後に差し替えられるため、両者を照合する
            // 状態変数に依存せず、現在の設定から毎回見た目を組み立て直す。
            foreach (var pair in parts) ApplyPartSprite(pair.Key, pair.Value);
            // SetWeapon re-resolves the weapon sprite, which may now come from the new config's
            // fallback sprite.
            if (weaponRenderer != null) SetWeapon(currentWeaponId);
        }

        /// <summary>
        /// 上位クラスの情報でPartを適用します。
        /// 関連するGameObjectやプレハブ値を受け取ることで、処理ごとの独自検索を避けます。
        /// </summary>
        private void ApplyPartSprite(CharacterPartType type, PartRuntime part)
        {
            Sprite sprite = GetConfigSprite(type);
            // A missing sprite shows a tinted placeholder square for the part.
            part.renderer.sprite = sprite != null ? sprite : PlaceholderArt.SquareSprite;
            part.renderer.color = sprite != null ? Color.white : PlaceholderColor(type);
            // Runtime parts with a real sprite use unit scale, and placeholders get a part-sized
            // scale. Prefab parts keep their authored scale.
            if (!usesPrefabBindings) part.baseScale = sprite != null ? Vector3.one : PlaceholderScale(type);
            if (sprite != null && !usesPrefabBindings)
            {
                // Spriteの下端中央を部位のピボットへ合わせる。
                Bounds bounds = sprite.bounds;
                // Aligns the sprite's bottom-centre to the pivot. For example, bounds centred at x
                // 0.1 with a minimum y of -0.5 give an offset of (-0.1, 0.5).
                part.spriteBasePosition = new Vector3(-bounds.center.x, -bounds.min.y, 0f);
            }
            else if (!usesPrefabBindings) part.spriteBasePosition = Vector3.zero;
            // Writes the base pose. Update overwrites the pivot position and rotation on the next
            // frame.
            ApplyPartTransform(part);
        }

        /// <summary>
        /// 文脈に合わせてGetConfigスプライトを取得して返します。
        /// 設定や対応するスプライトが無い場合はnullを返します。
        /// </summary>
        private Sprite GetConfigSprite(CharacterPartType type)
        {
            // Returns null for every part when there is no config, and always returns null for the
            // Weapon part type.
            if (visualConfig == null) return null;
            switch (type)
            {
                case CharacterPartType.HeadBody: return visualConfig.p1HeadBodySprite;
                case CharacterPartType.RightArm: return visualConfig.p2RightArmSprite;
                case CharacterPartType.LeftArm: return visualConfig.p3LeftArmSprite;
                case CharacterPartType.RightLeg: return visualConfig.p4RightLegSprite;
                case CharacterPartType.LeftLeg: return visualConfig.p5LeftLegSprite;
                default: return null;
            }
        }

        public void SetTint(Color color)
        {
            // The tint lasts until ApplyPartSprite or SetWeapon resets the colours to white or the
            // placeholder colours.
            foreach (var part in parts.Values) part.renderer.color = color;
            if (weaponRenderer != null) weaponRenderer.color = color;
        }

        /// <summary>
        /// 見た目周りの補助処理にパーツ調整に更新します。
        /// 全部位と武器へ調整値を反映します。
        /// </summary>
        private void ApplyPartAdjustments()
        {
            // Resets every part to its adjusted rest pose, then writes the aimed arm and weapon.
            foreach (var part in parts.Values) ApplyPartTransform(part);
            ApplyAimAndWeapon();
        }

        /// <summary>
        /// 見た目周りの処理を適用します。
        /// 部位の位置・回転・スケール・描画順を調整値から再計算します。
        /// </summary>
        private void ApplyPartTransform(PartRuntime part)
        {
            VisualPartAdjustment adjustment = part.adjustment;
            part.pivot.localPosition = part.basePosition + (Vector3)adjustment.offset;
            part.pivot.localRotation = part.baseRotation * Quaternion.Euler(0f, 0f, adjustment.rotation);
            // The adjustment pivot shifts the sprite opposite to the pivot.
            part.spriteTransform.localPosition = part.spriteBasePosition - (Vector3)adjustment.pivot;
            part.spriteTransform.localScale = Vector3.Scale(part.baseScale, new Vector3(adjustment.scale.x, adjustment.scale.y, 1f));
            if (usesPrefabBindings)
            {
                // Prefab parts get their recorded sorting layer back together with the
                // adjustment's order. Runtime parts go through RenderLayerUtility on the Character
                // layer.
                part.renderer.sortingLayerName = part.baseSortingLayer;
                part.renderer.sortingOrder = adjustment.sortingOrder;
            }
            else RenderLayerUtility.Apply(part.renderer, "Character", adjustment.sortingOrder);
        }

        /// <summary>
        /// 向きに合わせてルートのスケールを左右反転します。
        /// プレハブではCharacterRootを、実行時生成ではVisualRootを反転し、実行時生成ではキャラクター倍率も掛けます。
        /// </summary>
        private void ApplyVisualRootScale()
        {
            if (visualRoot == null) return;
            if (usesPrefabBindings)
            {
                // プレハブ既定の向きと異なるときだけCharacterRootごと反転する。
                Transform characterRoot = prefabBindings.CharacterRoot;
                // Mirrors only when the facing differs from the prefab's default. Using the
                // absolute x keeps the result correct whatever sign the authored scale had.
                bool mirror = facingRight != prefabBindings.VisualFacesRightByDefault;
                characterRoot.localScale = new Vector3((mirror ? -1f : 1f) * Mathf.Abs(characterRootBaseScale.x), characterRootBaseScale.y, characterRootBaseScale.z);
                visualRoot.localScale = visualRootBaseScale;
                return;
            }
            float characterScale = GameScaleSettingsDatabase.Settings.GetCharacterScale(kind);
            // On the runtime path, the scale is the facing sign times the base times the
            // character-kind scale. For example, a base of (1, 1, 1) with a scale of 1.2 facing
            // left gives (-1.2, 1.2, 1). A zero z becomes 1.
            visualRoot.localScale = new Vector3((facingRight ? 1f : -1f) * Mathf.Abs(visualRootBaseScale.x) * characterScale,
                visualRootBaseScale.y * characterScale, visualRootBaseScale.z == 0f ? 1f : visualRootBaseScale.z);
        }

        /// <summary>
        /// キャラクターの種類に対応する調整IDを返します。
        /// </summary>
        public static string GetAdjustmentId(CharacterVisualKind kind, EnemyType type)
        {
            // The kind is checked first, so the enemy type matters only for zombies. Normal and
            // any unlisted type map to the normal zombie id.
            if (kind == CharacterVisualKind.Player) return "Player";
            if (kind == CharacterVisualKind.Npc) return "NPC";
            switch (type)
            {
                case EnemyType.Fast: return "FastZombie";
                case EnemyType.Tank: return "TankZombie";
                case EnemyType.Burster: return "BurstZombie";
                case EnemyType.EnhancedNormal: return "EnhancedZombie";
                case EnemyType.Mutant: return "MutantZombie";
                default: return "NormalZombie";
            }
        }

        /// <summary>
        /// Head/body placeholders are blue-grey and the limbs are green-grey. The scales make the
        /// body 0.42 by 0.9 and each limb 0.13 by 0.46.
        /// </summary>
        private static Color PlaceholderColor(CharacterPartType type) { return type == CharacterPartType.HeadBody ? new Color(0.35f, 0.55f, 0.75f) : new Color(0.32f, 0.50f, 0.42f); }
        private static Vector3 PlaceholderScale(CharacterPartType type) { return type == CharacterPartType.HeadBody ? new Vector3(0.42f, 0.9f, 1f) : new Vector3(0.13f, 0.46f, 1f); }
        private static float PositiveOrDefault(float value, float fallback) { return value > 0f ? value : fallback; }
        /// <summary>
        /// Only an exact zero vector is replaced. A scale with a single zero axis passes through
        /// unchanged.
        /// </summary>
        private static Vector3 NonZeroScale(Vector3 value) { return value == Vector3.zero ? Vector3.one : value; }

        /// <summary>
        /// A reference type, so edits that ApplyPartSprite makes to baseScale and
        /// spriteBasePosition persist in the dictionary.
        /// </summary>
        private sealed class PartRuntime
        {
            public Transform pivot;
            public Transform spriteTransform;
            public SpriteRenderer renderer;
            public Quaternion baseRotation = Quaternion.identity;
            public Vector3 basePosition;
            public Vector3 baseScale = Vector3.one;
            public Vector3 spriteBasePosition;
            /// <summary>
            /// Filled only for prefab parts, which ApplyPartTransform restores. Runtime parts leave
            /// it unset.
            /// </summary>
            public string baseSortingLayer;
            public int baseSortingOrder;
            public VisualPartAdjustment adjustment;
        }

        /// <summary>
        /// プレハブまたはプログラム生成した部位ごとの見た目・加算位置です。
        /// </summary>
        [System.Serializable]
        public class VisualPartAdjustment
        {
            /// <summary>
            /// offset is added to the pivot position, pivot is subtracted from the sprite position,
            /// scale multiplies the base scale, and rotation is added in degrees.
            /// </summary>
            public Vector2 offset;
            public Vector2 pivot;
            public Vector2 scale = Vector2.one;
            public float rotation;
            public int sortingOrder;

            /// <summary>
            /// 初期化済みのVisualPartAdjustmentを新規作成して返します。
            /// </summary>
            public static VisualPartAdjustment Create(int order) { return new VisualPartAdjustment { scale = Vector2.one, sortingOrder = order }; }
            /// <summary>
            /// Virtual so that the weapon subclass can also clear its muzzle offset.
            /// </summary>
            public virtual void Reset(int order) { offset = pivot = Vector2.zero; scale = Vector2.one; rotation = 0f; sortingOrder = order; }
            public virtual VisualPartAdjustment Clone() { return new VisualPartAdjustment { offset = offset, pivot = pivot, scale = scale, rotation = rotation, sortingOrder = sortingOrder }; }
        }

        /// <summary>
        /// Adds a muzzle offset, which ApplyAimAndWeapon adds to the muzzle point's position.
        /// </summary>
        [System.Serializable]
        public sealed class WeaponPartAdjustment : VisualPartAdjustment
        {
            public Vector2 muzzleOffset;
            /// <summary>
            /// 初期化済みのWeaponPartAdjustmentを新規作成して返します。
            /// </summary>
            public static WeaponPartAdjustment Create(int order) { return new WeaponPartAdjustment { scale = Vector2.one, sortingOrder = order }; }
            public override void Reset(int order) { base.Reset(order); muzzleOffset = Vector2.zero; }
            /// <summary>
            /// Returns a new WeaponPartAdjustment carrying the five base fields and muzzleOffset.
            /// </summary>
            public WeaponPartAdjustment Clone() { return new WeaponPartAdjustment { offset = offset, pivot = pivot, scale = scale, rotation = rotation, sortingOrder = sortingOrder, muzzleOffset = muzzleOffset }; }
        }
    }

    /// <summary>Which kind of character a visual or hitbox set is built for.</summary>
    public enum CharacterVisualKind
    {
        /// <summary>
        /// Create validates bindings with the player check for any kind other than Npc or Zombie.
        /// </summary>
        Player,
        Npc,
        Zombie
    }

    /// <summary>Animated character parts P1 to P5, plus the held weapon.</summary>
    public enum CharacterPartType
    {
        HeadBody,
        RightArm,
        LeftArm,
        RightLeg,
        LeftLeg,
        /// <summary>
        /// Never a key in the parts dictionary, and GetConfigSprite returns null for it. The weapon
        /// is handled through its own fields.
        /// </summary>
        Weapon
    }
}
