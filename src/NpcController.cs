/*
 * Builds an NPC gunner and, during battle, has it either walk between two stage anchors on a
 * number-key command or aim at and shoot enemies. Create makes the object from a prefab, or a
 * placeholder box if that fails. It then fills in the weapon, full ammo, floor, hitbox, visual and
 * any movement anchors from the active stage. Each Update first checks the game state, then the
 * key command. While walking it does nothing else; otherwise it picks a target, aims, and reloads
 * or fires on a timer. Damage, fire rate, magazine size and reload time are scaled by facility
 * levels read from GameManager on every call.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZombieDefense
{
    public sealed class NpcController : MonoBehaviour
    {
        /// <summary>
        /// Speed handed to every Bullet.Create, the same for all weapons.
        /// </summary>
        private const float BulletSpeed = 18f;

        private NpcData npcData;
        private WeaponData weaponData;
        /// <summary>
        /// Rounds left in the magazine; set to the scaled magazine size on creation and after each
        /// finished reload.
        /// </summary>
        private int ammo;
        /// <summary>
        /// Absolute Time.time at or after which the next shot may fire.
        /// </summary>
        private float nextFireTime;
        /// <summary>
        /// Also reset to zero when a movement command starts, which cancels a running reload.
        /// </summary>
        private float reloadEndTime;
        private SpriteRenderer spriteRenderer;
        private CharacterVisual visual;
        private WeaponAudioPlayer audioPlayer;
        private Transform leftMovementAnchor;
        private Transform rightMovementAnchor;
        /// <summary>
        /// Anchor currently being walked toward; null when the stage gives no anchors.
        /// </summary>
        private Transform movementTarget;
        private float movementSpeed;
        /// <summary>
        /// While true, Update only moves the NPC and skips targeting and firing.
        /// </summary>
        private bool isMovingBetweenAnchors;

        /// <summary>
        /// Used by FindTarget to match interior enemies; Create keeps it at 1 or more.
        /// </summary>
        public int CurrentFloor { get; private set; } = 1;

        /// <summary>
        /// Takes the floor from the stage floor nearest the y position, or floor 1 when no stage is
        /// active.
        /// </summary>
        public static NpcController Create(Transform parent, NpcData npcData, Vector2 position)
        {
            return Create(parent, npcData, position, FindNearestFloor(position.y));
        }

        public static NpcController Create(Transform parent, NpcData npcData, Vector2 position, int floorId)
        {
            CharacterPrefabBindings bindings = null;
            CharacterVisualConfig visualConfig = null;
            GameObject root;
            // When prefab creation fails, a 0.5 by 1 green box stands in, kept at its world
            // position under the parent; the bindings and config from the failed call are still
            // passed on below.
            if (!CharacterPrefabFactory.TryCreateNpc(parent, position, npcData, out root, out bindings, out visualConfig))
            {
                root = PlaceholderArt.CreateBox("NPC " + npcData.DisplayName, position, new Vector2(0.5f, 1f), new Color(0.3f, 0.9f, 0.55f));
                root.transform.SetParent(parent, true);
            }

            NpcController controller = root.AddComponent<NpcController>();
            controller.npcData = npcData;
            controller.weaponData = WeaponCatalog.Get(npcData.WeaponId);
            controller.audioPlayer = WeaponAudioPlayer.Create(root.transform, controller.weaponData.Id);
            // Must follow the weaponData assignment, since GetMagazineSize reads it, and it also
            // needs GameManager.Instance to exist.
            controller.ammo = controller.GetMagazineSize();
            // A floor id of 0 or less becomes floor 1.
            controller.CurrentFloor = Mathf.Max(1, floorId);
            HitboxController.AttachCharacter(root, CharacterVisualKind.Npc, EnemyType.Normal, bindings);
            controller.visual = CharacterVisual.CreateNpc(root, npcData.WeaponId, bindings, visualConfig);
            StageRuntime runtime = StageRuntime.Active;
            // Without an active stage or a movement entry for this NPC, the anchors stay null and
            // movement commands are ignored.
            if (runtime != null && runtime.TryGetNpcMovement(
                npcData.Id, out controller.leftMovementAnchor, out controller.rightMovementAnchor, out controller.movementSpeed))
            {
                // Only a starting value; a first command still picks the farther anchor itself.
                controller.movementTarget = controller.leftMovementAnchor;
            }
            return controller;
        }

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            // Puts the renderer on the "Character" layer with order 200.
            RenderLayerUtility.Apply(spriteRenderer, "Character", 200);
        }

        private void Update()
        {
            GameManager game = GameManager.Instance;
            // Reload and fire times are absolute Time.time values, so a reload still runs out
            // while these checks keep Update idle.
            if (game == null || game.State != GameState.Battle || game.Enemies == null || ScenarioManager.IsAnyScenarioPlaying)
            {
                return;
            }

            // The key is read before the movement step, so a press during a walk reverses it in
            // the same frame.
            if (ReadMovementCommand())
            {
                BeginMovementCommand();
            }
            if (isMovingBetweenAnchors)
            {
                UpdateMovementCommand();
                // Returning here keeps the NPC from shooting while it walks.
                return;
            }

            Enemy target = FindTarget(game);
            if (target == null)
            {
                // With nothing to shoot, the visual is put in its idle, non-moving state.
                if (visual != null) visual.SetMoving(false);
                return;
            }

            if (visual != null)
            {
                visual.SetMoving(false);
                visual.AimAt(new Vector3(target.HurtCenterWorldPosition.x, target.HurtCenterWorldPosition.y, 0f));
            }

            // A reload end time of zero means no reload is running; the first empty frame
            // schedules one and plays its sound once.
            if (ammo <= 0)
            {
                if (reloadEndTime <= 0f)
                {
                    float reloadSeconds = GetReloadSeconds();
                    reloadEndTime = Time.time + reloadSeconds;
                    audioPlayer.PlayReload(reloadSeconds);
                }
                if (Time.time < reloadEndTime)
                {
                    return;
                }
                // After the refill the code falls through, so the first shot can fire in the same
                // frame the reload ends.
                ammo = GetMagazineSize();
                reloadEndTime = 0f;
            }

            // The next shot is timed from the current frame, not the planned one, so there is at
            // most one shot per frame and no catch-up; e.g. interval 0.5 and a shot at t=10.02
            // allows the next at 10.52.
            if (Time.time >= nextFireTime)
            {
                nextFireTime = Time.time + GetFireInterval();
                ammo--;
                FireAt(target);
            }
        }

        /// <summary>
        /// A key press either reverses a walk in progress or starts one toward the farther anchor.
        /// Both paths cancel any reload and stop its sound without refilling ammo, so an empty NPC
        /// starts a new reload once it stops walking.
        /// </summary>
        private void BeginMovementCommand()
        {
            if (leftMovementAnchor == null || rightMovementAnchor == null)
            {
                return;
            }

            // Mid-walk, a second press flips the target to the other anchor.
            if (isMovingBetweenAnchors && movementTarget != null)
            {
                movementTarget = movementTarget == leftMovementAnchor ? rightMovementAnchor : leftMovementAnchor;
                reloadEndTime = 0f;
                audioPlayer.StopReload();
                return;
            }

            float leftDistance = Mathf.Abs(transform.position.x - leftMovementAnchor.position.x);
            float rightDistance = Mathf.Abs(transform.position.x - rightMovementAnchor.position.x);
            // Example: x=2, left anchor at 0, right at 10 gives distances 2 and 8, so it heads
            // right; on a tie it also heads right.
            movementTarget = leftDistance <= rightDistance ? rightMovementAnchor : leftMovementAnchor;
            isMovingBetweenAnchors = true;
            reloadEndTime = 0f;
            audioPlayer.StopReload();
        }

        /// <summary>
        /// Moves the NPC horizontally toward the target anchor at movementSpeed units per second
        /// and stops it once it is close enough.
        /// </summary>
        private void UpdateMovementCommand()
        {
            if (movementTarget == null)
            {
                isMovingBetweenAnchors = false;
                visual?.SetMoving(false);
                return;
            }

            Vector3 current = transform.position;
            Vector3 target = movementTarget.position;
            // Example: speed 2 and deltaTime 0.02 move it at most 0.04 units this frame, never
            // past the anchor.
            float nextX = Mathf.MoveTowards(current.x, target.x, movementSpeed * Time.deltaTime);
            visual?.SetMoving(true);
            visual?.AimInDirection(new Vector2(nextX - current.x, 0f));
            // Height jumps straight to the anchor's y on the first frame; only x is animated.
            transform.position = new Vector3(nextX, target.y, current.z);

            // Within 0.05 units it snaps exactly onto the anchor and ends the walk.
            if (Mathf.Abs(nextX - target.x) <= 0.05f)
            {
                transform.position = new Vector3(target.x, target.y, current.z);
                isMovingBetweenAnchors = false;
                visual?.SetMoving(false);
            }
        }

        /// <summary>
        /// The NPC at catalog position n listens for digit n on the top row or the numpad.
        /// </summary>
        private bool ReadMovementCommand()
        {
            int commandNumber = GetCommandNumber();
            if (commandNumber <= 0)
            {
                return false;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return false;
            }

            // Only numbers 1 to 4 have keys, so NPCs past the fourth catalog entry never get a
            // command.
            switch (commandNumber)
            {
                case 1:
                    return keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame;
                case 2:
                    return keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame;
                case 3:
                    return keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame;
                case 4:
                    return keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns a 1-based position in NpcCatalog.All by matching Id, or 0 when npcData is null
        /// or no entry matches; with duplicate ids the first one wins.
        /// </summary>
        private int GetCommandNumber()
        {
            if (npcData == null)
            {
                return 0;
            }

            for (int i = 0; i < NpcCatalog.All.Count; i++)
            {
                if (NpcCatalog.All[i].Id == npcData.Id)
                {
                    return i + 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Chooses among living enemies: interior enemies on this NPC's floor come before any
        /// outside enemy. Within the same group the nearest wins by transform distance. Interior
        /// enemies on other floors are ignored. Example: a same-floor interior enemy 10 units away
        /// beats an outside one 2 units away.
        /// </summary>
        private Enemy FindTarget(GameManager game)
        {
            Enemy best = null;
            int bestLocationPriority = int.MaxValue;
            float bestDistance = float.MaxValue;
            foreach (Enemy enemy in game.Enemies.AliveEnemies)
            {
                if (enemy == null)
                {
                    continue;
                }
                bool sameInteriorFloor = enemy.LocationKind == EnemyLocationKind.Interior && enemy.CurrentFloor == CurrentFloor;
                bool outsideThreat = enemy.LocationKind == EnemyLocationKind.Outside;
                if (!sameInteriorFloor && !outsideThreat)
                {
                    continue;
                }
                // Lower number means higher priority: 0 for same-floor interior, 1 for outside.
                int locationPriority = outsideThreat ? 1 : 0;
                float distance = Vector2.Distance(transform.position, enemy.transform.position);
                if (locationPriority < bestLocationPriority || locationPriority == bestLocationPriority && distance < bestDistance)
                {
                    best = enemy;
                    bestLocationPriority = locationPriority;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Plays the shot sound and recoil, then spawns the weapon's pellets from the muzzle toward
        /// the target's hurt center.
        /// </summary>
        private void FireAt(Enemy target)
        {
            audioPlayer.PlayFire();
            Vector2 targetPoint = target.HurtCenterWorldPosition;
            Vector2 directToTarget = (targetPoint - (Vector2)transform.position).normalized;
            // Without a visual, bullets start 0.45 units from the NPC toward the target.
            Vector2 origin = visual != null
                ? (Vector2)visual.MuzzleWorldPosition
                : (Vector2)transform.position + directToTarget * 0.45f;
            Vector2 toTarget = targetPoint - origin;
            // If the muzzle sits almost on the target point, it aims along the NPC-to-target
            // direction, or right when that is zero too.
            if (toTarget.sqrMagnitude > 0.000001f)
            {
                toTarget.Normalize();
            }
            else
            {
                toTarget = directToTarget.sqrMagnitude > 0f ? directToTarget : Vector2.right;
            }
            if (visual != null)
            {
                visual.PlayShootRecoil();
            }

            int pelletCount = Mathf.Max(1, weaponData.PelletCount);
            float spreadAngle = weaponData.SpreadAngle;
            float start = -spreadAngle * 0.5f;
            // With more than one pellet they are spaced evenly across the spread; e.g. 5 pellets
            // and 20 degrees give -10, -5, 0, 5 and 10 degrees around the aim.
            float step = pelletCount <= 1 ? 0f : spreadAngle / (pelletCount - 1);
            for (int i = 0; i < pelletCount; i++)
            {
                float pelletAngle = start + step * i;
                Vector3 direction = Quaternion.Euler(0f, 0f, pelletAngle) * toTarget;
                // Each pellet carries the full scaled damage and the weapon's penetration.
                Bullet.Create(
                    origin,
                    direction,
                    GetDamage(),
                    BulletSpeed,
                    weaponData.Penetration);
            }
        }

        /// <summary>
        /// Base damage plus 10% per Shooting Range level, rounded and at least 1; e.g. 10 at level
        /// 3 gives 13.
        /// </summary>
        private int GetDamage()
        {
            int level = GameManager.Instance.GetNpcFacilityLevel(NpcFacilityType.ShootingRange);
            return Mathf.Max(1, Mathf.RoundToInt(weaponData.Damage * (1f + level * 0.1f)));
        }

        /// <summary>
        /// Cuts the fire interval 5% per Maintenance Bench level, with a floor of 0.03 s; e.g. 0.5
        /// at level 4 gives 0.4.
        /// </summary>
        private float GetFireInterval()
        {
            int level = GameManager.Instance.GetNpcFacilityLevel(NpcFacilityType.MaintenanceBench);
            return Mathf.Max(0.03f, weaponData.FireInterval * (1f - level * 0.05f));
        }

        /// <summary>
        /// Magazine size plus 10% per Custom Workshop level, rounded and at least 1; e.g. 30 at
        /// level 2 gives 36.
        /// </summary>
        private int GetMagazineSize()
        {
            int level = GameManager.Instance.GetNpcFacilityLevel(NpcFacilityType.CustomWorkshop);
            return Mathf.Max(1, Mathf.RoundToInt(weaponData.MagazineSize * (1f + level * 0.1f)));
        }

        /// <summary>
        /// Cuts the reload time 10% per Training Room level, with a floor of 0.1 s; e.g. 2 s at
        /// level 5 gives 1 s.
        /// </summary>
        private float GetReloadSeconds()
        {
            int level = GameManager.Instance.GetNpcFacilityLevel(NpcFacilityType.TrainingRoom);
            return Mathf.Max(0.1f, weaponData.ReloadSeconds * (1f - level * 0.1f));
        }

        private static int FindNearestFloor(float y)
        {
            StageRuntime runtime = StageRuntime.Active;
            return runtime == null ? 1 : runtime.FindNearestFloor(y);
        }
    }
}
