/*
 * Builds and holds the active stage for a game day, from one of two sources: a prefab listed in
 * StagePrefabCatalog, or a generated hierarchy of empty containers driven by StageLayoutDatabase
 * data. Create replaces the static Active instance and tries the prefab path first. If that fails,
 * it either stops (days 6–10) or falls back to layout data. Spawn, floor, bound, transition, NPC,
 * barrier and camera queries branch on UsesStagePrefab: they ask PrefabBindings when a prefab was
 * built, and Data or fixed constants otherwise. Stage-object editing methods act only on the
 * data-driven layout and return early on the prefab path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class StageRuntime
    {
        /// <summary>
        /// Static and never cleared, so each distinct failure or fallback message is logged only
        /// once for the process, even when Create runs repeatedly for the same day.
        /// </summary>
        private static readonly HashSet<string> ReportedFallbackReasons = new HashSet<string>();
        /// <summary>
        /// Replaced by every Create call, including one that fails to build a stage.
        /// </summary>
        public static StageRuntime Active { get; private set; }

        public StageLayoutData Data { get; private set; }
        public Transform Root { get; private set; }
        public Transform StageInstance { get; private set; }
        public Transform Barriers { get; private set; }
        public Transform Communication { get; private set; }
        public Transform Player { get; private set; }
        public Transform Npcs { get; private set; }
        public Transform Enemies { get; private set; }
        public Transform Effects { get; private set; }
        public Transform StageObjects { get; private set; }
        public StagePrefabBindings PrefabBindings { get; private set; }
        public bool IsReady { get; private set; }
        /// <summary>ステージPrefab生成に失敗した場合だけ設定される。</summary>
        public string FailureReason { get; private set; }
        public string StageId { get; private set; }
        public bool UsesStagePrefab => PrefabBindings != null;
        /// <summary>
        /// Prefab stages report the bindings' count. Data stages clamp to at least 1, and with no
        /// Data at all the result is 1.
        /// </summary>
        public int FloorCount =>
            UsesStagePrefab ? PrefabBindings.FloorCount : Mathf.Max(1, Data != null ? Data.floorCount : 1);
        public Transform LeftEntranceDoor => UsesStagePrefab ? PrefabBindings.LeftEntranceDoor : null;
        public Transform RightEntranceDoor => UsesStagePrefab ? PrefabBindings.RightEntranceDoor : null;
        /// <summary>
        /// True only when the active source has at least one transition; a null list counts as
        /// none.
        /// </summary>
        public bool HasTransitions => UsesStagePrefab
            ? PrefabBindings.TransitionPoints != null && PrefabBindings.TransitionPoints.Count > 0
            : Data != null && Data.transitions != null && Data.transitions.Count > 0;

        /// <summary>
        /// Active is assigned before building, so even a failed stage is reachable through Active
        /// with FailureReason set. For day 7 with a broken prefab, the error is logged once and
        /// Active is returned with Root null, so IsReady is false. For day 3, the warning is logged
        /// once, Data is loaded and BuildHierarchy creates Root, so IsReady becomes true.
        /// </summary>
        public static StageRuntime Create(int day)
        {
            Active = new StageRuntime();
            if (!Active.TryBuildFromPrefab(day, out string failureReason))
            {
                Active.FailureReason = failureReason;
                if (IsStage2Day(day))
                {
                    string fail =
                        $"Stage 2 generation aborted for Day {day}: {failureReason}";
                    if (ReportedFallbackReasons.Add(fail))
                    {
                        Debug.LogError(fail);
                    }
                    // Stage2 ではフォールバックせず、資産破損を即座に露出させる。
                    return Active;
                }
                string warning =
                    $"Stage prefab fallback for Day {day}: {failureReason}";
                if (ReportedFallbackReasons.Add(warning))
                {
                    Debug.LogWarning(warning);
                }
                // Data is loaded only after a prefab failure, so on the prefab path Data stays
                // null and every query goes through PrefabBindings.
                Active.Data = StageLayoutDatabase.GetOrCreateForDay(day);
                Active.BuildHierarchy();
            }
            // IsReady tracks only whether a root exists, which both a successful prefab build and
            // the fallback hierarchy provide.
            Active.IsReady = Active.Root != null;
            return Active;
        }

        /// <summary>
        /// Each failure after the root GameObject exists deactivates and destroys that root before
        /// returning, so no partial stage remains. Root, StageInstance, PrefabBindings and StageId
        /// are assigned only on success. A missing catalog or entry returns a reason without
        /// logging. The null-prefab, exception, null-instance and missing-bindings failures also
        /// log here.
        /// </summary>
        private bool TryBuildFromPrefab(int day, out string reason)
        {
            StagePrefabCatalog catalog = StagePrefabCatalog.LoadDefault();
            if (catalog == null)
            {
                reason = "StagePrefabCatalog was not found";
                return false;
            }
            if (!catalog.TryGetEntry(day, out StagePrefabCatalog.Entry entry))
            {
                reason = "no catalog entry is assigned for this day";
                return false;
            }
            GameObject prefab = entry.prefab;
            if (prefab == null)
            {
                reason = BuildPrefabDiagnostics(day, entry, null, false, false)
                    + "\nStage prefab reference is null; instantiation was not attempted.";
                Debug.LogError(reason);
                return false;
            }

            // Instantiating with worldPositionStays false keeps the prefab's layout relative to
            // the new StageRoot.
            GameObject runtimeRoot = new GameObject("StageRoot");
            GameObject stageInstance = null;
            try
            {
                stageInstance = UnityEngine.Object.Instantiate(prefab, runtimeRoot.transform, false);
            }
            catch (Exception exception)
            {
                // Deactivating first hides the root immediately, since Destroy takes effect only
                // at the end of the frame.
                runtimeRoot.SetActive(false);
                UnityEngine.Object.Destroy(runtimeRoot);
                Debug.LogError(
                    "Stage prefab instantiation failed.\n"
                    + BuildPrefabDiagnostics(day, entry, prefab, false, false)
                    + $"\n{exception}");
                reason =
                    $"prefab instantiation failed ({exception.GetType().Name}: "
                    + $"{exception.Message})";
                return false;
            }
            if (stageInstance == null)
            {
                runtimeRoot.SetActive(false);
                UnityEngine.Object.Destroy(runtimeRoot);
                reason = BuildPrefabDiagnostics(day, entry, prefab, false, false)
                    + "\nPrefab instantiation returned null.";
                Debug.LogError(reason);
                return false;
            }
            stageInstance.name = "StageInstance";

            // The bindings may sit on the instance root or on any child, including inactive ones.
            StagePrefabBindings bindings =
                stageInstance.GetComponent<StagePrefabBindings>()
                ?? stageInstance.GetComponentInChildren<StagePrefabBindings>(true);
            if (bindings == null)
            {
                runtimeRoot.SetActive(false);
                UnityEngine.Object.Destroy(runtimeRoot);
                reason = BuildPrefabDiagnostics(day, entry, prefab, true, false)
                    + "\nStagePrefabBindings component is missing.";
                Debug.LogError(reason);
                return false;
            }
            // バインディングと必須参照を検証する。失敗時は半生成の
            // ステージを残さず破棄する。
            if (!bindings.Validate(entry.ValidationProfile, out reason))
            {
                runtimeRoot.SetActive(false);
                UnityEngine.Object.Destroy(runtimeRoot);
                return false;
            }
            Root = runtimeRoot.transform;
            StageInstance = stageInstance.transform;
            PrefabBindings = bindings;
            StageId = entry.StageId;
            BuildRuntimeContainers();
            return true;
        }

        /// <summary>
        /// Formats one line of context for error logs. A null entry or null prefab prints
        /// placeholders, and a prefab with an empty name prints &lt;empty&gt;.
        /// </summary>
        private static string BuildPrefabDiagnostics(
            int day,
            StagePrefabCatalog.Entry entry,
            GameObject prefab,
            bool instanceCreated,
            bool bindingsAcquired)
        {
            bool prefabIsNull = prefab == null;
            string prefabName = prefabIsNull || string.IsNullOrEmpty(prefab.name)
                ? "<empty>" : prefab.name;
            string prefabType = prefabIsNull ? "<null>" : prefab.GetType().FullName;
            return
                $"Day={day}, CatalogEntryId={entry?.StageId ?? "<null>"}, "
                + $"PrefabIsNull={prefabIsNull}, PrefabName={prefabName}, PrefabType={prefabType}, "
                + $"InstantiateType={typeof(GameObject).FullName}, InstanceCreated={instanceCreated}, "
                + $"StagePrefabBindingsAcquired={bindingsAcquired}";
        }

        /// <summary>
        /// Adds Runtime/GameplayObjects, Runtime/Characters and Runtime/Effects under Root, beside
        /// the StageInstance, and exposes them through the container properties.
        /// </summary>
        private void BuildRuntimeContainers()
        {
            Transform runtime = CreateChild(Root, "Runtime");
            Transform gameplay = CreateChild(runtime, "GameplayObjects");
            Barriers = CreateChild(gameplay, "Barriers");
            Communication = CreateChild(gameplay, "Communication");
            Transform characters = CreateChild(runtime, "Characters");
            Player = CreateChild(characters, "Player");
            Npcs = CreateChild(characters, "NPCs");
            Enemies = CreateChild(characters, "Enemies");
            Effects = CreateChild(runtime, "Effects");
            // Prefab はPrefab自身のBindingsと値オブジェクトを唯一の配置データとして使う。
            // StageObjectルートは旧JSONレイアウト用の互換領域であり、Prefabには作らない。
            StageObjects = null;
        }

        /// <summary>
        /// Only data stages reload; a prefab stage keeps its current bindings unchanged.
        /// </summary>
        public void ReloadData(int day)
        {
            if (UsesStagePrefab)
            {
                // Prefab再選択が必要な場所はCreate(day)から生成し直す。
                return;
            }
            Data = StageLayoutDatabase.GetOrCreateForDay(day);
        }

        public Vector2 PlayerSpawnPosition
        {
            get
            {
                // Without layout data or a player spawn entry, the spawn falls back to x 2.5, 0.3
                // below floor 1 as reported by BarrierManager.
                if (!UsesStagePrefab)
                {
                    return Data != null && Data.playerSpawn != null
                        ? Data.playerSpawn.position
                        : new Vector2(2.5f, BarrierManager.GetFloorY(1) - 0.3f);
                }
                // The prefab path reads the bindings' PlayerSpawn transform directly, with no
                // fallback.
                return PrefabBindings.PlayerSpawn.position;
            }
        }

        public Vector2 CommunicationPosition
        {
            get
            {
                if (!UsesStagePrefab)
                {
                    // Missing data places the communication point at the origin.
                    return Data != null && Data.communicationEquipment != null
                        ? Data.communicationEquipment.position : Vector2.zero;
                }
                return PrefabBindings.CommunicationPoint.position;
            }
        }

        /// <summary>
        /// Shorthand for spawn point index 0 on the given side.
        /// </summary>
        public Vector2 GetEnemySpawnPosition(int side)
        {
            return GetEnemySpawnPosition(side, 0);
        }

        /// <summary>
        /// A prefab stage first asks the bindings for the indexed point on the given side. If that
        /// returns null, or on a data stage, the floor-1 data spawn for the side's sign is used,
        /// ignoring pointIndex. The last fallback is a fixed point at x ±9.5, 0.32 below floor 1. A
        /// negative side means left; zero or positive means right.
        /// </summary>
        public Vector2 GetEnemySpawnPosition(int side, int pointIndex)
        {
            if (UsesStagePrefab)
            {
                Transform spawn = PrefabBindings.GetEnemySpawnPoint(side, pointIndex);
                if (spawn != null)
                {
                    return spawn.position;
                }
            }
            StagePointData data = Data?.GetEnemySpawn(side < 0 ? -1 : 1, 1);
            if (data != null)
            {
                return data.position;
            }
            return new Vector2(side < 0 ? -9.5f : 9.5f,
                BarrierManager.GetFloorY(1) - 0.32f);
        }

        public int GetActiveEnemySpawnPointCount()
        {
            if (!UsesStagePrefab)
            {
                // 旧互換: 単一スポーンとして 1 を返す
                return 1;
            }
            return PrefabBindings.GetUsableEnemySpawnPointCount();
        }

        /// <summary>
        /// Doors take precedence: a point left of the left door, or right of the right door, is
        /// outside. A barrier is consulted only for a side whose door is missing. With both doors
        /// bound, the barriers argument does not matter. Example: with the left door at x -8,
        /// worldX -9 returns true before any barrier check. With a null barriers argument,
        /// door-less sides report inside.
        /// </summary>
        public bool IsOutsideBuilding(float worldX, BarrierManager barriers)
        {
            Transform leftDoor = LeftEntranceDoor;
            Transform rightDoor = RightEntranceDoor;
            if (leftDoor != null && worldX < leftDoor.position.x)
            {
                return true;
            }
            if (rightDoor != null && worldX > rightDoor.position.x)
            {
                return true;
            }
            if (barriers == null)
            {
                return false;
            }
            Barrier leftBarrier = leftDoor == null
                ? barriers.EntranceBarrier : null;
            if (leftBarrier != null && worldX < leftBarrier.transform.position.x)
            {
                return true;
            }
            Barrier rightBarrier = rightDoor == null
                ? barriers.RightEntranceBarrier : null;
            return rightBarrier != null && worldX > rightBarrier.transform.position.x;
        }

        public bool TryGetNpcSlotPosition(string npcId, out Vector2 position)
        {
            return TryGetNpcSlotPosition(npcId, out position, out _);
        }

        /// <summary>
        /// Only prefab stages have NPC slots. Data stages always report none, with position zero
        /// and floor 0.
        /// </summary>
        public bool TryGetNpcSlotPosition(
            string npcId, out Vector2 position, out int floorId)
        {
            if (UsesStagePrefab)
            {
                return PrefabBindings.TryGetNpcSlot(npcId, out position, out floorId);
            }
            position = default;
            floorId = 0;
            return false;
        }

        /// <summary>
        /// Prefab bindings are tried first, then the first data barrier point whose id is exactly
        /// equal, then the caller's fallback.
        /// </summary>
        public Vector2 GetBarrierPosition(string id, Vector2 fallback)
        {
            if (UsesStagePrefab
                && PrefabBindings.TryGetBarrierPoint(id, out Vector2 position))
            {
                return position;
            }
            if (Data != null)
            {
                foreach (StagePointData barrier in Data.barrierPoints)
                {
                    if (barrier.id == id)
                    {
                        return barrier.position;
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Checks prefab points only. Ids present only in layout data return false, even though
        /// GetBarrierPosition resolves them.
        /// </summary>
        public bool HasBarrierPoint(string id)
        {
            return UsesStagePrefab && PrefabBindings.HasBarrierPoint(id);
        }

        public bool TryGetNpcMovement(
            string npcId,
            out Transform leftAnchor,
            out Transform rightAnchor,
            out float moveSpeed)
        {
            // Data stages have no NPC movement and return null anchors and zero speed.
            if (UsesStagePrefab)
            {
                return PrefabBindings.TryGetNpcMovement(
                    npcId, out leftAnchor, out rightAnchor, out moveSpeed);
            }
            leftAnchor = null;
            rightAnchor = null;
            moveSpeed = 0;
            return false;
        }

        public bool TryGetTransition(int fromFloor, int toFloor, out StageTransitionPoint transition)
        {
            if (UsesStagePrefab)
            {
                return PrefabBindings.TryGetTransition(fromFloor, toFloor, out transition);
            }
            transition = null;
            return false;
        }

        /// <summary>
        /// Resolution order is prefab floor definition, then layout data floor, then
        /// GameScaleSettingsDatabase, so a floor missing from both sources still yields a height.
        /// </summary>
        public float GetFloorY(int floorNumber)
        {
            if (UsesStagePrefab)
            {
                StageFloorDefinition floor = PrefabBindings.GetFloor(floorNumber);
                if (floor != null)
                {
                    return floor.FloorY;
                }
            }
            StageFloorData data = Data?.GetFloor(floorNumber);
            return data != null
                ? data.y : GameScaleSettingsDatabase.GetFloorY(floorNumber);
        }

        /// <summary>
        /// Returns false only in the final case. The fixed default range of -7.8 to 7.6 is still
        /// written to the outputs, so callers can use it.
        /// </summary>
        public bool TryGetFloorBounds(int floorNumber, out float left, out float right)
        {
            if (UsesStagePrefab)
            {
                StageFloorDefinition floor = PrefabBindings.GetFloor(floorNumber);
                if (floor != null)
                {
                    left = floor.LeftBound;
                    right = floor.RightBound;
                    return true;
                }
            }
            StageFloorData data = Data?.GetFloor(floorNumber);
            if (data != null)
            {
                left = data.minX;
                right = data.maxX;
                return true;
            }
            left = -7.8f;
            right = 7.6f;
            return false;
        }

        /// <summary>
        /// 床の左右境界をプレイヤーの重心が動ける範囲へ変換する。
        /// 2階以上で有効な床コライダーが付いている場合はその範囲でも制限して、
        /// 空中への進入を防ぐ。1階は従来どおりステージ境界を使う。
        /// </summary>
        public bool TryGetPlayerMovementBounds(
            int floorNumber,
            float horizontalPadding,
            out float left,
            out float right)
        {
            bool hasBounds = TryGetFloorBounds(floorNumber, out left, out right);
            // Floor 1 and data stages skip the collider clamp and return the plain floor bounds.
            if (!UsesStagePrefab || floorNumber <= 1)
            {
                return hasBounds;
            }

            StageFloorDefinition floor = PrefabBindings.GetFloor(floorNumber);
            Collider2D groundCollider = floor != null
                ? floor.OptionalGroundCollider : null;
            // null または無効な Collider2D は未設定扱いとして、
            // 既存のステージ境界へ戻す。
            if (groundCollider == null || !groundCollider.enabled)
            {
                return hasBounds;
            }

            // Example: stage bounds -7.8 to 7.6, a collider spanning -3 to 3 and padding 0.4 give
            // a collider range of -2.6 to 2.6, and that intersection is returned. Negative padding
            // is treated as 0.
            float padding = Mathf.Max(0f, horizontalPadding);
            Bounds colliderBounds = groundCollider.bounds;
            float colliderMovableLeft = colliderBounds.min.x + padding;
            float colliderMovableRight = colliderBounds.max.x - padding;
            // When padding exceeds half the collider width, the range collapses to the collider
            // centre instead of inverting.
            if (colliderMovableRight < colliderMovableLeft)
            {
                colliderMovableRight = colliderMovableLeft = colliderBounds.center.x;
            }

            // The intersection also uses the -7.8 to 7.6 default when the floor has no bounds, so
            // the result depends only on whether the ranges overlap.
            left = Mathf.Max(left, colliderMovableLeft);
            right = Mathf.Min(right, colliderMovableRight);

            // 範囲が重ならない場合は false を返す。
            return left <= right;
        }

        /// <summary>
        /// On data stages this is a linear scan for the floor whose y is closest. A tie keeps the
        /// earlier floor, and an empty or missing list yields floor 1.
        /// </summary>
        public int FindNearestFloor(float y)
        {
            if (UsesStagePrefab)
            {
                return PrefabBindings.FindNearestFloor(y);
            }
            if (Data?.floors == null || Data.floors.Count == 0)
            {
                return 1;
            }
            int bestFloor = 1;
            float best = float.MaxValue;
            foreach (StageFloorData floor in Data.floors)
            {
                float distance = Mathf.Abs(y - floor.y);
                if (distance < best)
                {
                    best = distance;
                    bestFloor = floor.floorNumber;
                }
            }
            return bestFloor;
        }

        /// <summary>
        /// Matches in either direction. Standing within range of a from→to point's entry exits at
        /// its exit; standing near the exit of the reverse to→from point exits at its entry. The
        /// first enabled match in list order wins. Data stages use a fixed 0.85 radius and skip
        /// transitions whose playerAllowed is false.
        /// </summary>
        public bool TryGetTransitionExit(
            int fromFloor,
            int toFloor,
            Vector2 actorPosition,
            out Vector2 exitPosition)
        {
            if (UsesStagePrefab)
            {
                foreach (StageTransitionPoint point in PrefabBindings.TransitionPoints)
                {
                    if (point == null || !point.IsEnabled)
                    {
                        continue;
                    }
                    if (point.FromFloorId == fromFloor
                        && point.ToFloorId == toFloor
                        && Vector2.Distance(actorPosition, point.EntryPoint.position)
                        <= point.InteractionRange)
                    {
                        exitPosition = point.ExitPoint.position;
                        return true;
                    }
                    if (point.FromFloorId == toFloor
                        && point.ToFloorId == fromFloor
                        && Vector2.Distance(actorPosition, point.ExitPoint.position)
                        <= point.InteractionRange)
                    {
                        exitPosition = point.EntryPoint.position;
                        return true;
                    }
                }
                exitPosition = default;
                return false;
            }
            if (Data?.transitions != null)
            {
                foreach (StageTransitionData transition in Data.transitions)
                {
                    if (!transition.playerAllowed)
                    {
                        continue;
                    }
                    if (transition.fromFloor == fromFloor
                        && transition.toFloor == toFloor
                        && Vector2.Distance(actorPosition, transition.fromPosition) <= 0.85f)
                    {
                        exitPosition = transition.toPosition;
                        return true;
                    }
                    if (transition.fromFloor == toFloor
                        && transition.toFloor == fromFloor
                        && Vector2.Distance(actorPosition, transition.toPosition) <= 0.85f)
                    {
                        exitPosition = transition.fromPosition;
                        return true;
                    }
                }
            }
            exitPosition = default;
            return false;
        }

        /// <summary>
        /// Returns false without touching the camera on data stages, when no camera settings are
        /// bound, or when camera is null.
        /// </summary>
        public bool ApplyCamera(Camera camera)
        {
            if (!UsesStagePrefab || PrefabBindings.CameraSettings == null || camera == null)
            {
                return false;
            }
            PrefabBindings.CameraSettings.ApplyTo(camera);
            return true;
        }

        /// <summary>
        /// Builds the data-path root with background, building, navigation, spawn, gameplay,
        /// character, StageObjects and Debug containers, then fills StageObjects from the layout
        /// data. Data must already be set, as Create does just before the call. Floor_1 to Floor_4
        /// always exist but are active only up to Data.floorCount.
        /// </summary>
        private void BuildHierarchy()
        {
            Root = new GameObject("StageRoot").transform;
            Transform background = CreateChild(Root, "Background");
            CreateChild(background, "FarBackground");
            CreateChild(background, "MidBackground");
            CreateChild(background, "BuildingExterior");

            Transform building = CreateChild(Root, "Building");
            for (int floor = 1; floor <= 4; floor++)
            {
                // 将来のステージ編集で4階ビルを作る場合に備えて枠だけ常設する。
                CreateChild(building, $"Floor_{floor}").gameObject.SetActive(floor <= Data.floorCount);
            }
            // Rooftop is active only when there are 4 or more floors.
            CreateChild(building, "Rooftop").gameObject.SetActive(Data.floorCount >= 4);

            Transform navigation = CreateChild(Root, "Navigation");
            CreateChild(navigation, "PlayerRoutes");
            CreateChild(navigation, "EnemyRoutes");
            CreateChild(navigation, "Stairs");
            CreateChild(navigation, "Transitions");

            Transform spawns = CreateChild(Root, "SpawnPoints");
            CreateChild(spawns, "PlayerSpawn");
            CreateChild(spawns, "EnemySpawns");
            CreateChild(spawns, "NPCSlots");

            Transform gameplay = CreateChild(Root, "GameplayObjects");
            Barriers = CreateChild(gameplay, "Barriers");
            Communication = CreateChild(gameplay, "CommunicationEquipment");
            CreateChild(gameplay, "Furniture");
            CreateChild(gameplay, "InteractiveObjects");

            Transform characters = CreateChild(Root, "Characters");
            Player = CreateChild(characters, "Player");
            Npcs = CreateChild(characters, "NPCs");
            Enemies = CreateChild(characters, "Enemies");
            StageObjects = CreateChild(Root, "StageObjects");
            CreateChild(Root, "Debug");
            RefreshStageObjects();
        }

        /// <summary>
        /// worldPositionStays false places each child at its parent's origin.
        /// </summary>
        private static Transform CreateChild(Transform parent, string name)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        /// <summary>
        /// Removes every existing StageObjectRuntime object under Root, inactive ones included,
        /// then recreates one object per Data.objects entry. Because Destroy is deferred, old and
        /// new objects coexist until the frame ends.
        /// </summary>
        public void RefreshStageObjects()
        {
            if (UsesStagePrefab || Root == null || Data == null)
            {
                return;
            }
            foreach (StageObjectRuntime existing in Root.GetComponentsInChildren<StageObjectRuntime>(true))
            {
                UnityEngine.Object.Destroy(existing.gameObject);
            }
            foreach (StageObjectData data in Data.objects)
            {
                CreateStageObject(data);
            }
        }

        /// <summary>
        /// Loads the prefab from Resources when a path is given. If the path is empty or the load
        /// returns null, a placeholder box coloured by category is created instead.
        /// </summary>
        public GameObject CreateStageObject(StageObjectData data)
        {
            if (UsesStagePrefab || data == null || Root == null)
            {
                return null;
            }
            GameObject prefab = string.IsNullOrEmpty(data.prefabResourcePath)
                ? null : Resources.Load<GameObject>(data.prefabResourcePath);
            GameObject obj = prefab != null
                ? UnityEngine.Object.Instantiate(prefab)
                : PlaceholderArt.CreateBox(string.IsNullOrEmpty(data.displayName)
                    ? data.id : data.displayName, Vector2.zero, Vector2.one,
                    GetCategoryColor(data.category));
            // The object is named by displayName, or by id when that is empty. It is then
            // reparented while keeping its world position, data is applied, and a
            // StageObjectRuntime is reused or added and initialised.
            obj.name = string.IsNullOrEmpty(data.displayName) ? data.id : data.displayName;
            Transform parent = FindStageParent(data);
            obj.transform.SetParent(parent != null ? parent : Root, true);
            ApplyStageObjectData(obj, data);
            StageObjectRuntime runtime = obj.GetComponent<StageObjectRuntime>();
            if (runtime == null)
            {
                runtime = obj.AddComponent<StageObjectRuntime>();
            }
            runtime.Initialize(data);
            return obj;
        }

        /// <summary>
        /// flipX is expressed as a negative x scale. The layer and sorting layer fall back to
        /// category defaults when unset or named Default. The sorting layer and order are applied
        /// to every child SpriteRenderer.
        /// </summary>
        public void ApplyStageObjectData(GameObject obj, StageObjectData data)
        {
            if (UsesStagePrefab || obj == null || data == null)
            {
                return;
            }
            obj.SetActive(data.visible);
            obj.transform.position = data.position;
            obj.transform.rotation = Quaternion.Euler(0, 0, data.rotationZ);
            obj.transform.localScale = new Vector3(
                (data.flipX ? -1 : 1) * data.scale.x, data.scale.y, 1);
            HitboxLayerUtility.ApplyLayerRecursive(obj, ResolveStageLayer(data));
            foreach (SpriteRenderer renderer in obj.GetComponentsInChildren<SpriteRenderer>(true))
            {
                RenderLayerUtility.Apply(
                    renderer, ResolveStageSortingLayer(data), data.sortingOrder);
            }
        }

        /// <summary>
        /// parentPath overrides the category default, and FindByPath stops at the deepest segment
        /// that exists.
        /// </summary>
        public Transform FindStageParent(StageObjectData data)
        {
            if (UsesStagePrefab)
            {
                return null;
            }
            string path = !string.IsNullOrEmpty(data.parentPath)
                ? data.parentPath : GetDefaultParentPath(data.category);
            return FindByPath(Root, path);
        }

        /// <summary>
        /// Example: category Barrier gives Barrier_ followed by 32 hex digits, cut to 28
        /// characters, so 20 hex digits remain. A category of 27 or more characters leaves no
        /// random part at all.
        /// </summary>
        public static string CreateObjectId(string category)
        {
            string prefix = string.IsNullOrEmpty(category) ? "Object" : category;
            string id = $"{prefix}_{Guid.NewGuid():N}";
            return id.Substring(0, Mathf.Min(28, id.Length));
        }

        public static string GetDefaultParentPath(string category)
        {
            return category switch
            {
                "Background" => "Background/FarBackground",
                "Building" or "Floor" or "Wall" => "Building/Floor_1",
                "Barrier" => "GameplayObjects/Barriers",
                "Equipment" => "GameplayObjects/CommunicationEquipment",
                "Spawn" or "EnemySpawn" or "NPCSpawn" or "PlayerSpawn" => "SpawnPoints",
                "Stair" or "Route" => "Navigation/Stairs",
                _ => "GameplayObjects/Furniture"
            };
        }

        public static string GetDefaultLayer(string category)
        {
            return HitboxLayerUtility.GetDefaultStageLayer(category);
        }

        public static string GetDefaultSortingLayer(string category)
        {
            return RenderLayerUtility.GetDefaultStageSortingLayer(category);
        }

        public static int GetDefaultSortingOrder(string category)
        {
            return RenderLayerUtility.GetDefaultStageOrder(category);
        }

        private static string ResolveStageLayer(StageObjectData data)
        {
            if (data == null || string.IsNullOrEmpty(data.layerName)
                || data.layerName == "Default")
            {
                // Null data resolves to the default for an empty category.
                return GetDefaultLayer(data != null ? data.category : string.Empty);
            }
            return data.layerName;
        }

        private static string ResolveStageSortingLayer(StageObjectData data)
        {
            if (data == null || string.IsNullOrEmpty(data.sortingLayerName)
                || data.sortingLayerName == "Default")
            {
                return GetDefaultSortingLayer(data != null ? data.category : string.Empty);
            }
            return data.sortingLayerName;
        }

        /// <summary>
        /// Walks the path one name at a time and returns the deepest match at the first missing
        /// segment, never null. For example, Building/Floor_9 returns Building. An empty path
        /// returns root itself.
        /// </summary>
        private static Transform FindByPath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
            {
                return root;
            }
            Transform current = root;
            foreach (string name in path.Split('/'))
            {
                Transform child = current.Find(name);
                if (child == null)
                {
                    return current;
                }
                current = child;
            }
            return current;
        }

        private static Color GetCategoryColor(string category)
        {
            return category switch
            {
                "Background" => new Color(0.12f, 0.14f, 0.18f),
                "Building" or "Wall" or "Floor" => new Color(0.28f, 0.29f, 0.31f),
                "Barrier" => new Color(0.75f, 0.65f, 0.45f),
                "Equipment" => new Color(0.20f, 0.75f, 0.95f),
                "Spawn" or "EnemySpawn" => new Color(1.0f, 0.25f, 0.20f),
                "NPCSpawn" => new Color(0.20f, 0.90f, 0.45f),
                "PlayerSpawn" => new Color(0.20f, 0.55f, 1.0f),
                "Stair" or "Route" => new Color(0.70f, 0.35f, 1.0f),
                _ => new Color(0.55f, 0.55f, 0.55f)
            };
        }

        /// <summary>
        /// Days 6 to 10 inclusive count as Stage 2, where Create returns without the data fallback.
        /// </summary>
        private static bool IsStage2Day(int day) => day >= 6 && day <= 10;

    }
}
