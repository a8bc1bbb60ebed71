/*
 * Drives the player character. A factory builds it from a character prefab or a placeholder box
 * and attaches hitboxes, visuals and audio. Each frame in the Battle or Tutorial state it reads
 * keyboard and mouse input to walk sideways within floor bounds, change floors by stairs, aim at
 * the cursor and fire the game manager's weapon. Floor changes use the active stage runtime's
 * transitions when it has any, and a fixed stair zone otherwise. HP drops through TakeDamage and
 * ApplyContactDamage, and reaching zero ends the game. Movement, aiming and successful shots are
 * reported through events.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZombieDefense
{
    public sealed class PlayerController : MonoBehaviour
    {
        public const int BaseMaximumHp = 50;
        /// <summary>
        /// Raised from Move with the distance actually travelled this frame, measured after
        /// clamping.
        /// </summary>
        public event System.Action<float> OnMoved;
        /// <summary>
        /// Raised from NotifyAimMovement with the unscaled frame time whenever the pointer moved at
        /// least one pixel.
        /// </summary>
        public event System.Action<float> OnAimed;
        public event System.Action OnShot;
        public int CurrentHp { get; private set; } = BaseMaximumHp;
        public int MaxHp => BaseMaximumHp;
        public int CurrentFloor => currentFloor;
        public bool InputEnabled => inputEnabled;

        private const float MoveSpeed = 5f;
        /// <summary>
        /// Fallback horizontal range, used when no active stage runtime supplies bounds.
        /// </summary>
        private const float MinX = -7.8f;
        private const float MaxX = 7.6f;
        /// <summary>
        /// Stair position used when the stage has no transition data; with StairUseDistance the
        /// usable zone is x 1.65 to 3.35.
        /// </summary>
        private const float StairX = 2.5f;
        private const float StairUseDistance = 0.85f;
        private const float FloorYOffset = -0.3f;
        private SpriteRenderer spriteRenderer;
        private float nextContactDamageTime;
        private float nextFloorMoveTime;
        private CharacterVisual visual;
        private PlayerAudioPlayer audioPlayer;
        private HitboxController hitboxes;
        private Vector2 previousPointerScreenPosition;
        private bool hasPreviousPointerScreenPosition;
        /// <summary>
        /// Latches true after the first real pointer movement, so the weapon keeps following the
        /// cursor afterwards even without the fire button.
        /// </summary>
        private bool hasReceivedAimInput;
        /// <summary>
        /// Floors are numbered from 1, and currentFloor stays within 1..floorCount.
        /// </summary>
        private int currentFloor = 1;
        private int floorCount = 1;
        private bool inputEnabled = true;

        public static PlayerController Create(Transform parent, Vector2 position)
        {
            return Create(parent, position, 1);
        }

        public static PlayerController Create(Transform parent, Vector2 position, int availableFloors)
        {
            return Create(parent, position, availableFloors, PlayerGender.Male);
        }

        public static PlayerController Create(Transform parent, Vector2 position, int availableFloors, PlayerGender gender)
        {
            // The prefab path comes first. If the factory fails, a coloured placeholder box is
            // built instead, and the visual config comes from the default catalog when it loads.
            if (!CharacterPrefabFactory.TryCreatePlayer(
                parent,
                position,
                gender,
                out GameObject root,
                out CharacterPrefabBindings bindings,
                out CharacterVisualConfig visualConfig))
            {
                CharacterPrefabCatalog catalog = CharacterPrefabCatalog.LoadDefault();
                visualConfig = catalog != null ? catalog.GetPlayerVisualConfig(gender) : null;
                root = PlaceholderArt.CreateBox(
                    "Player",
                    position,
                    new Vector2(0.55f, 1.05f),
                    new Color(0.2f, 0.65f, 1f));
                root.transform.SetParent(parent, true);
            }

            // Awake runs inside AddComponent, so it sees floorCount, hitboxes, visual and audio
            // still unset; the following lines assign them.
            PlayerController controller = root.AddComponent<PlayerController>();
            // A value below 1 becomes 1, which turns off stair handling.
            controller.floorCount = Mathf.Max(1, availableFloors);
            // The trigger collider is added disabled, so it takes no part in physics contacts;
            // Move reads its width from the hitbox controller instead.
            BoxCollider2D collider = root.AddComponent<BoxCollider2D>();
            collider.isTrigger = true;
            collider.enabled = false;
            controller.hitboxes = HitboxController.AttachCharacter(
                root,
                CharacterVisualKind.Player,
                EnemyType.Normal,
                bindings);
            controller.visual = CharacterVisual.CreatePlayer(
                root,
                "handgun",
                bindings,
                visualConfig);
            controller.audioPlayer = PlayerAudioPlayer.Create(root, gender);
            return controller;
        }

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            RenderLayerUtility.Apply(spriteRenderer, "Character", 200);
            CurrentHp = MaxHp;
        }

        private void Update()
        {
            // While input is off, the walk animation is forced off every frame, even outside
            // battle.
            if (!inputEnabled)
            {
                visual?.SetMoving(false);
                return;
            }

            // Only the Battle and Tutorial states accept control; any other state, or no
            // GameManager, returns without touching the animation.
            if (GameManager.Instance == null
                || (GameManager.Instance.State != GameState.Battle
                    && GameManager.Instance.State != GameState.Tutorial))
            {
                return;
            }

            // Stairs are checked after this frame's move, so the stair zone test uses the updated
            // x.
            Move();
            HandleStairs();
            AimAndShoot();
        }

        /// <summary>
        /// Clearing the pointer history makes the next frame count as no movement. Clearing
        /// hasReceivedAimInput makes the weapon wait for a real pointer move or held fire before it
        /// aims again.
        /// </summary>
        public void SetInputEnabled(bool enabled)
        {
            inputEnabled = enabled;
            hasPreviousPointerScreenPosition = false;
            hasReceivedAimInput = false;
            visual?.ResetAimPose();
            if (!inputEnabled)
            {
                visual?.SetMoving(false);
            }
        }

        public void SetWeaponVisible(bool visible)
        {
            visual?.SetWeaponVisible(visible);
        }

        /// <summary>
        /// Without a visual, the muzzle is placed 0.45 units to the right of the pivot.
        /// </summary>
        public Vector3 MuzzleWorldPosition => visual != null
            ? visual.MuzzleWorldPosition
            : transform.position + Vector3.right * 0.45f;

        public void TakeDamage(int damage)
        {
            // HP never drops below 0; for example, 50 HP and 60 damage gives 0 and takes the death
            // branch.
            CurrentHp = Mathf.Max(0, CurrentHp - damage);
            if (CurrentHp <= 0)
            {
                audioPlayer?.PlayDeath();
                HitboxController hitboxes = GetComponent<HitboxController>();
                if (hitboxes != null)
                {
                    hitboxes.DisableAll();
                }
                GameManager.Instance.GameOver("プレイヤーが死亡しました");
            }
            else
            {
                audioPlayer?.PlayDamage();
            }
        }

        /// <summary>
        /// Throttles repeated contact hits: with interval 0.5, a hit at Time.time 10 deals damage
        /// and later calls are ignored until 10.5.
        /// </summary>
        public void ApplyContactDamage(int damage, float interval)
        {
            if (Time.time < nextContactDamageTime)
            {
                return;
            }

            nextContactDamageTime = Time.time + interval;
            TakeDamage(damage);
        }

        private void Move()
        {
            float input = ReadHorizontalInput();
            Vector3 position = transform.position;
            float previousX = position.x;
            float minX = MinX;
            float maxX = MaxX;
            // The body hitbox is preferred, then the hurt hitbox; its half width, or 0.3 when none
            // is usable, goes to the stage runtime with the current floor.
            Collider2D bodyCollider = hitboxes != null
                ? hitboxes.GetCollider(HitboxKind.Body) ?? hitboxes.GetCollider(HitboxKind.Hurt)
                : null;
            float halfWidth = bodyCollider != null && bodyCollider.bounds.extents.x > 0.01f
                ? bodyCollider.bounds.extents.x
                : 0.3f;
            // With no active stage runtime, the constant MinX..MaxX range stays in effect.
            StageRuntime.Active?.TryGetPlayerMovementBounds(currentFloor, halfWidth, out minX, out maxX);
            // For example, full right input at deltaTime 0.02 moves 0.1 units before clamping.
            position.x = Mathf.Clamp(position.x + input * MoveSpeed * Time.deltaTime, minX, maxX);
            transform.position = position;
            // Measured after clamping, so pushing against a bound raises no OnMoved, while the
            // walk animation still follows the raw input.
            float movedDistance = Mathf.Abs(position.x - previousX);
            if (movedDistance > 0f)
            {
                OnMoved?.Invoke(movedDistance);
            }
            if (visual != null)
            {
                visual.SetMoving(Mathf.Abs(input) > 0.01f);
            }
        }

        private void HandleStairs()
        {
            // Single-floor stages skip stairs. The 0.25 s cooldown set in MoveToFloor stops a held
            // key from changing floors every frame.
            if (floorCount <= 1 || Time.time < nextFloorMoveTime)
            {
                return;
            }

            float verticalInput = ReadVerticalInput();
            // Opposite keys cancel to 0, so pressing up and down together does nothing, and each
            // call moves one floor at most.
            if (verticalInput > 0.5f && currentFloor < floorCount)
            {
                if (!CanUseTransition(currentFloor, currentFloor + 1))
                {
                    return;
                }

                MoveToFloor(currentFloor + 1);
            }
            else if (verticalInput < -0.5f && currentFloor > 1)
            {
                if (!CanUseTransition(currentFloor, currentFloor - 1))
                {
                    return;
                }

                MoveToFloor(currentFloor - 1);
            }
        }

        private void MoveToFloor(int floor)
        {
            int previousFloor = currentFloor;
            currentFloor = Mathf.Clamp(floor, 1, floorCount);
            nextFloorMoveTime = Time.time + 0.25f;
            Vector3 position = transform.position;
            // A transition exit sets both x and y; otherwise x is kept and only y snaps to the new
            // floor's height.
            if (TryGetTransitionExit(previousFloor, currentFloor, out Vector2 exitPosition))
            {
                position.x = exitPosition.x;
                position.y = exitPosition.y;
            }
            else
            {
                StageRuntime runtime = StageRuntime.Active;
                position.y = runtime != null && runtime.UsesStagePrefab
                    ? runtime.GetFloorY(currentFloor)
                    : BarrierManager.GetFloorY(currentFloor) + FloorYOffset;
            }

            transform.position = position;
        }

        /// <summary>
        /// With no transition data, the stair is the fixed zone around x 2.5. Otherwise a
        /// transition must accept the current position; its exit is thrown away here and fetched
        /// again in MoveToFloor.
        /// </summary>
        private bool CanUseTransition(int fromFloor, int toFloor)
        {
            StageRuntime runtime = StageRuntime.Active;
            if (runtime == null || !runtime.HasTransitions)
            {
                return Mathf.Abs(transform.position.x - StairX) <= StairUseDistance;
            }

            return runtime.TryGetTransitionExit(fromFloor, toFloor, transform.position, out _);
        }

        private bool TryGetTransitionExit(int fromFloor, int toFloor, out Vector2 exitPosition)
        {
            StageRuntime runtime = StageRuntime.Active;
            if (runtime != null && runtime.HasTransitions)
            {
                return runtime.TryGetTransitionExit(fromFloor, toFloor, transform.position, out exitPosition);
            }

            exitPosition = default;
            return false;
        }

        private void AimAndShoot()
        {
            // 照準はクリック押下中に限らず常時マウスへ追従させる。
            // クリック中のみ追従すると、回転後に押し直すまでオブジェクトが
            // 前回方向で停止し、カーソルを追えない違和感が出る。
            Vector3 mouseWorldPosition = GetMouseWorldPosition();
            bool fireHeld = ReadFireHeld();
            // Aiming follows the cursor once the pointer has moved at least once since the last
            // input toggle, or whenever fire is held.
            hasReceivedAimInput |= NotifyAimMovement();
            if (visual != null && (hasReceivedAimInput || fireHeld))
            {
                visual.AimAt(mouseWorldPosition);
            }

            if (!fireHeld)
            {
                return;
            }

            // Update has already checked GameManager.Instance for null before this runs.
            WeaponManager weapon = GameManager.Instance.Weapon;
            if (weapon == null)
            {
                return;
            }

            if (weapon.TryFire(mouseWorldPosition))
            {
                OnShot?.Invoke();
            }
        }

        /// <summary>
        /// True only when an earlier sample exists and the pointer moved at least one pixel
        /// (squared distance of 1 or more). With no mouse the history is dropped, so the next
        /// sample starts fresh.
        /// </summary>
        private bool NotifyAimMovement()
        {
            if (!TryGetPointerScreenPosition(out Vector2 pointerPosition))
            {
                hasPreviousPointerScreenPosition = false;
                return false;
            }

            bool moved = hasPreviousPointerScreenPosition
                && (pointerPosition - previousPointerScreenPosition).sqrMagnitude >= 1f;
            if (moved)
            {
                OnAimed?.Invoke(Time.unscaledDeltaTime);
            }

            previousPointerScreenPosition = pointerPosition;
            hasPreviousPointerScreenPosition = true;
            return moved;
        }

        private bool TryGetPointerScreenPosition(out Vector2 screenPosition)
        {
            screenPosition = Vector2.zero;
            if (Mouse.current != null)
            {
                screenPosition = Mouse.current.position.ReadValue();
                return true;
            }

            return false;
        }

        private float ReadHorizontalInput()
        {
            float value = 0f;
            if (Keyboard.current != null)
            {
                if (Keyboard.current.aKey.isPressed || Keyboard.current.leftArrowKey.isPressed)
                {
                    value -= 1f;
                }

                if (Keyboard.current.dKey.isPressed || Keyboard.current.rightArrowKey.isPressed)
                {
                    value += 1f;
                }
            }

            return Mathf.Clamp(value, -1f, 1f);
        }

        private float ReadVerticalInput()
        {
            float value = 0f;
            if (Keyboard.current != null)
            {
                if (Keyboard.current.wKey.isPressed || Keyboard.current.upArrowKey.isPressed)
                {
                    value += 1f;
                }

                if (Keyboard.current.sKey.isPressed || Keyboard.current.downArrowKey.isPressed)
                {
                    value -= 1f;
                }
            }

            return Mathf.Clamp(value, -1f, 1f);
        }

        private bool ReadFireHeld()
        {
            if (Mouse.current != null && Mouse.current.leftButton.isPressed)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without a main camera, the aim point falls one unit to the right of the player; without
        /// a mouse, the screen origin is used.
        /// </summary>
        private Vector3 GetMouseWorldPosition()
        {
            Camera cameraReference = Camera.main;
            if (cameraReference == null)
            {
                return transform.position + Vector3.right;
            }

            Vector2 screenPosition = Vector2.zero;
            if (Mouse.current != null)
            {
                screenPosition = Mouse.current.position.ReadValue();
            }

            // Depth is the camera's distance to the z = 0 plane, for example 10 for a camera at z
            // = -10, so the point lands on the gameplay plane.
            Vector3 world = cameraReference.ScreenToWorldPoint(new Vector3(
                screenPosition.x,
                screenPosition.y,
                -cameraReference.transform.position.z));
            world.z = 0f;
            return world;
        }
    }
}
