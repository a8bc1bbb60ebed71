/*
 * Holds the inspector references a stage prefab needs: scene roots, colliders, the player spawn,
 * enemy spawns, NPC slots, barrier points, floors, floor transitions and camera settings. Validate
 * walks all of them and collects every problem into a list instead of stopping at the first, then
 * joins the list into one reason string. The profile argument turns on stricter multi-floor, roof
 * and right-route checks. The lookup methods scan the serialized arrays one entry at a time, skip
 * null entries and return the first match. Enemy spawns prefer the per-side arrays and fall back
 * to the single left and right transforms.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class StagePrefabBindings : MonoBehaviour
    {
        [Header("Root")]
        [SerializeField] private Transform stageRoot;
        [SerializeField] private Transform visuals;
        [SerializeField] private Transform logic;
        /// <summary>
        /// The Min attribute only clamps values entered in the inspector, so
        /// ActiveEnemySpawnPointCount clamps to at least 1 again when it is read.
        /// </summary>
        [SerializeField, Min(1)] private int activeEnemySpawnPointCount = 1;
        /// <summary>
        /// When this array is non-empty it replaces leftEnemySpawn for the count and lookup
        /// methods. Validate requires its first element to be the same Transform as leftEnemySpawn.
        /// </summary>
        [SerializeField] private Transform[] leftEnemySpawns = Array.Empty<Transform>();
        [SerializeField] private Transform[] rightEnemySpawns = Array.Empty<Transform>();

        [Header("Collision")]
        [SerializeField] private Collider2D groundCollider;
        [SerializeField] private Transform wallColliders;
        [SerializeField] private Collider2D leftWall;
        [SerializeField] private Collider2D rightWall;
        [SerializeField] private Transform leftEntranceDoor;
        [SerializeField] private Transform rightEntranceDoor;

        [Header("Spawn")]
        [SerializeField] private Transform playerSpawn;
        /// <summary>
        /// Single-point spawn used when leftEnemySpawns is empty. Validate requires it whether or
        /// not the array is filled.
        /// </summary>
        [SerializeField] private Transform leftEnemySpawn;
        [SerializeField] private Transform rightEnemySpawn;
        [SerializeField] private Transform emilyRoofAnchor;
        [SerializeField] private Transform communicationPoint;
        [SerializeField] private SpriteRenderer communicationNormalVisual;
        [SerializeField] private SpriteRenderer communicationBrokenVisual;
        /// <summary>
        /// Validate requires at least one entry only under the Stage1 profile. Each entry must have
        /// an NPC ID and a Transform under every profile.
        /// </summary>
        [SerializeField] private NpcSlotBinding[] npcSlotBindings = Array.Empty<NpcSlotBinding>();
        /// <summary>
        /// Under Stage2 and MultiFloor, Validate requires an entry with the ID "emily" whose two
        /// anchors are both set.
        /// </summary>
        [SerializeField] private NpcMovementBinding[] npcMovementBindings = Array.Empty<NpcMovementBinding>();

        [Header("Gameplay Points")]
        [SerializeField] private BarrierPointBinding[] barrierPointBindings = Array.Empty<BarrierPointBinding>();
        [SerializeField] private StageTransitionPoint[] transitionPoints = Array.Empty<StageTransitionPoint>();
        /// <summary>
        /// FloorNumber values must be unique, because GetFloor and every floor check look floors up
        /// by number.
        /// </summary>
        [SerializeField] private StageFloorDefinition[] floorDefinitions = Array.Empty<StageFloorDefinition>();
        [SerializeField] private Collider2D stageBounds;

        [Header("Floor")]
        [SerializeField] private Transform floorsRoot;

        [Header("Camera")]
        [SerializeField] private StageCameraSettings cameraSettings;

        public Transform StageRoot => stageRoot;
        public Transform Visuals => visuals;
        public Transform Logic => logic;
        public Collider2D GroundCollider => groundCollider;
        public Transform WallColliders => wallColliders;
        public Collider2D LeftWall => leftWall;
        public Collider2D RightWall => rightWall;
        public Transform LeftEntranceDoor => leftEntranceDoor;
        public Transform RightEntranceDoor => rightEntranceDoor;
        public Transform PlayerSpawn => playerSpawn;
        public Transform LeftEnemySpawn => leftEnemySpawn;
        public Transform RightEnemySpawn => rightEnemySpawn;
        /// <summary>
        /// This is clamped only from below, not against the number of spawn points that exist.
        /// Callers that index spawn points should use GetUsableEnemySpawnPointCount.
        /// </summary>
        public int ActiveEnemySpawnPointCount =>
            Mathf.Max(1, activeEnemySpawnPointCount);
        public Transform EmilyRoofAnchor => emilyRoofAnchor;
        public Transform CommunicationPoint => communicationPoint;
        public SpriteRenderer CommunicationNormalVisual => communicationNormalVisual;
        public SpriteRenderer CommunicationBrokenVisual => communicationBrokenVisual;
        public IReadOnlyList<StageFloorDefinition> FloorDefinitions => floorDefinitions;
        public IReadOnlyList<StageTransitionPoint> TransitionPoints => transitionPoints;
        public IReadOnlyList<BarrierPointBinding> BarrierPointBindings => barrierPointBindings;
        public Collider2D StageBounds => stageBounds;
        public StageCameraSettings CameraSettings => cameraSettings;
        /// <summary>
        /// Null entries are counted here, while GetFloor and FindNearestFloor skip them.
        /// </summary>
        public int FloorCount => floorDefinitions == null ? 0 : floorDefinitions.Length;

        /// <summary>
        /// Runs Validate with the Stage1 profile and nothing else; it does not resolve or assign
        /// any reference.
        /// </summary>
        public bool ResolveAndValidate(out string reason)
        {
            return Validate(StagePrefabValidationProfile.Stage1, out reason);
        }

        /// <summary>
        /// Returns true only when no issue was collected. The checks run in a fixed order because
        /// definedFloors is filled by the floor loop and then read by the barrier, roof and
        /// transition checks further down.
        /// </summary>
        public bool Validate(StagePrefabValidationProfile profile, out string reason)
        {
            var issues = new List<string>();
            Require(stageRoot, "StageRoot", issues);
            Require(visuals, "Visuals", issues);
            Require(logic, "Logic", issues);
            Require(groundCollider, "GroundCollider", issues);
            Require(wallColliders, "WallColliders", issues);
            Require(leftWall, "LeftWall", issues);
            Require(rightWall, "RightWall", issues);
            Require(playerSpawn, "PlayerSpawn", issues);
            Require(leftEnemySpawn, "LeftEnemySpawn", issues);
            Require(rightEnemySpawn, "RightEnemySpawn", issues);
            // The array checks run only when an array is non-empty. An empty array passes here and
            // the legacy single point is used instead.
            ValidateEnemySpawnPoints(leftEnemySpawns, leftEnemySpawn, "Left", issues);
            ValidateEnemySpawnPoints(rightEnemySpawns, rightEnemySpawn, "Right", issues);
            // The side with fewer points limits the count. For example, left 3 and right 2 gives
            // 2, so an active count of 3 is reported as exceeding it.
            int availableEnemySpawnPointCount = Mathf.Min(
                GetEnemySpawnPointCount(-1),
                GetEnemySpawnPointCount(1));
            if (ActiveEnemySpawnPointCount > availableEnemySpawnPointCount)
            {
                issues.Add(
                    $"Active enemy spawn point count {ActiveEnemySpawnPointCount} exceeds the available count {availableEnemySpawnPointCount}");
            }
            Require(communicationPoint, "CommunicationPoint", issues);
            Require(communicationNormalVisual, "Communication normal visual", issues);
            Require(communicationBrokenVisual, "Communication broken visual", issues);
            Require(floorsRoot, "Floors root", issues);
            if (floorDefinitions == null || floorDefinitions.Length == 0)
            {
                issues.Add("FloorDefinition binding is missing");
            }
            // NPC slots are required only for Stage1. The other profiles still check any entries
            // that are present, in the loop below.
            if (profile == StagePrefabValidationProfile.Stage1 &&
                (npcSlotBindings == null || npcSlotBindings.Length == 0))
            {
                issues.Add("NpcSlots binding is missing");
            }
            if (barrierPointBindings == null || barrierPointBindings.Length == 0)
            {
                issues.Add("BarrierPoints binding is missing");
            }
            Require(cameraSettings, "CameraSettings", issues);
            // Both the roof anchor and the emily movement binding are required only by the
            // multi-floor profiles.
            if (profile == StagePrefabValidationProfile.Stage2 ||
                profile == StagePrefabValidationProfile.MultiFloor)
            {
                Require(emilyRoofAnchor, "Emily roof anchor", issues);
                ValidateNpcMovementBinding("emily", issues);
            }

            // A floor is added here even when its own Validate fails. Only null entries are left
            // out, so later checks still treat a bad floor's number as defined.
            var definedFloors = new HashSet<int>();
            if (floorDefinitions != null)
            {
                foreach (var floor in floorDefinitions)
                {
                    if (floor == null)
                    {
                        issues.Add("FloorDefinition entry is missing");
                        continue;
                    }
                    if (!floor.Validate(out var floorReason))
                    {
                        issues.Add(floorReason);
                    }
                    // HashSet.Add returns false for a number already seen, so each extra copy of a
                    // floor number adds one issue.
                    if (!definedFloors.Add(floor.FloorNumber))
                    {
                        issues.Add($"FloorDefinition {floor.FloorNumber} is duplicated");
                    }
                }
            }

            if (npcSlotBindings != null)
            {
                foreach (var binding in npcSlotBindings)
                {
                    if (binding == null || binding.Point == null ||
                        string.IsNullOrWhiteSpace(binding.NpcId))
                    {
                        issues.Add("NpcSlot entry is missing an NPC ID or Transform");
                    }
                }
            }

            var barrierIds = new HashSet<string>(StringComparer.Ordinal);
            var persistentIds = new HashSet<string>(StringComparer.Ordinal);
            var leftRouteOrders = new Dictionary<int, string>();
            var rightRouteOrders = new Dictionary<int, string>();
            if (barrierPointBindings != null)
            {
                foreach (var binding in barrierPointBindings)
                {
                    // An incomplete entry is skipped and never reaches barrierIds. A required
                    // entrance barrier with no Point is therefore also reported as missing further
                    // down.
                    if (binding == null || binding.Point == null ||
                        string.IsNullOrWhiteSpace(binding.BarrierId) ||
                        string.IsNullOrWhiteSpace(binding.PersistentId))
                    {
                        issues.Add("BarrierPoint entry is missing an ID, persistent ID, or Transform");
                        continue;
                    }
                    if (!barrierIds.Add(binding.BarrierId))
                    {
                        issues.Add($"BarrierPoint {binding.BarrierId} is duplicated");
                    }
                    if (!persistentIds.Add(binding.PersistentId))
                    {
                        issues.Add($"Persistent BarrierId {binding.PersistentId} is duplicated");
                    }
                    // The normal-visual check runs only when a visual root exists, so a missing
                    // root yields one issue, not two.
                    if (binding.VisualRoot == null)
                    {
                        issues.Add($"BarrierPoint {binding.BarrierId} is missing its visual root");
                    }
                    else if (!HasNormalBarrierVisual(binding))
                    {
                        issues.Add($"BarrierPoint {binding.BarrierId} is missing its normal visual");
                    }
                    if (!definedFloors.Contains(binding.FloorId))
                    {
                        issues.Add($"BarrierPoint {binding.BarrierId} references undefined Floor {binding.FloorId}");
                    }
                    // The route order is tied to the floor: floor 1 needs order 0 and floor 3
                    // needs order 2. RouteOrder and FloorId are both read through their clamped
                    // properties.
                    if (binding.RouteOrder != binding.FloorId - 1)
                    {
                        issues.Add($"BarrierPoint {binding.BarrierId} route order must match Floor {binding.FloorId}");
                    }
                    if (string.Equals(
                            binding.BarrierId,
                            "LeftEntranceBarrier",
                            StringComparison.Ordinal) &&
                        binding.RouteSide != StageBarrierRouteSide.Left)
                    {
                        issues.Add("LeftEntranceBarrier must use the Left route");
                    }
                    if (string.Equals(
                            binding.BarrierId,
                            "RightEntranceBarrier",
                            StringComparison.Ordinal) &&
                        binding.RouteSide != StageBarrierRouteSide.Right)
                    {
                        issues.Add("RightEntranceBarrier must use the Right route");
                    }
                    // IsOnRoute(-1) is true for Left and Both. A Both barrier goes into both maps,
                    // while a Shared barrier goes into neither.
                    if (binding.IsOnRoute(-1))
                    {
                        AddBarrierRouteOrder(leftRouteOrders, binding, "Left", issues);
                    }
                    if (binding.IsOnRoute(1))
                    {
                        AddBarrierRouteOrder(rightRouteOrders, binding, "Right", issues);
                    }
                }
            }
            // The left entrance barrier is required under every profile. The right one is required
            // only under the multi-floor profiles.
            RequireBarrier(barrierIds, "LeftEntranceBarrier", issues);
            // Stage1 expects one barrier per route. The other profiles expect the highest floor
            // minus one, with at least 1: floors 1..3 expect 2, and an empty set gives 1 - 1 = 0,
            // raised to 1.
            int expectedRouteCount = profile == StagePrefabValidationProfile.Stage1
                ? 1
                : Mathf.Max(1, HighestFloorNumber(definedFloors) - 1);
            ValidateBarrierRoute(leftRouteOrders, "Left", expectedRouteCount, issues);
            if (profile == StagePrefabValidationProfile.Stage2 ||
                profile == StagePrefabValidationProfile.MultiFloor)
            {
                RequireBarrier(barrierIds, "RightEntranceBarrier", issues);
                ValidateBarrierRoute(rightRouteOrders, "Right", expectedRouteCount, issues);
                // GetFloor scans floorDefinitions directly, so floor 1 counts here even if its
                // definition failed its own Validate.
                if (GetFloor(1) == null)
                {
                    issues.Add("Floor 1 definition is missing");
                }
                if (profile == StagePrefabValidationProfile.Stage2)
                {
                    var roof = GetFloor(2);
                    if (roof == null)
                    {
                        issues.Add("Floor 2 roof definition is missing");
                    }
                    else if (!roof.IsRoof)
                    {
                        issues.Add("Floor 2 must be marked as Roof");
                    }
                }
                else if (definedFloors.Count > 0)
                {
                    // Starts at 0, unlike HighestFloorNumber which starts at 1. The block runs
                    // only when definedFloors has at least one number.
                    int highestFloorNumber = 0;
                    foreach (var floorNumber in definedFloors)
                    {
                        highestFloorNumber = Mathf.Max(highestFloorNumber, floorNumber);
                    }
                    var highestFloor = GetFloor(highestFloorNumber);
                    if (highestFloor == null || !highestFloor.IsRoof)
                    {
                        issues.Add($"Highest Floor {highestFloorNumber} must be marked as Roof");
                    }
                    // Every number from 1 up to the highest must be defined. For example, floors 1
                    // and 3 report that Floor 2 is missing.
                    for (int floorNumber = 1; floorNumber <= highestFloorNumber; floorNumber++)
                    {
                        if (!definedFloors.Contains(floorNumber))
                        {
                            issues.Add($"Floor {floorNumber} definition is missing");
                        }
                    }
                }
            }

            // Pairs are stored in an order-independent form, so a transition from 2 to 1 also
            // covers the pair 1 and 2. Disabled transitions still count here, unlike in the roof
            // check and TryGetTransition.
            var configuredPairs = new HashSet<string>(StringComparer.Ordinal);
            if (transitionPoints != null)
            {
                foreach (var transition in transitionPoints)
                {
                    if (transition == null)
                    {
                        issues.Add("Transition entry is missing");
                        continue;
                    }
                    if (!transition.Validate(out var transitionReason))
                    {
                        issues.Add(transitionReason);
                    }
                    if (!definedFloors.Contains(transition.FromFloorId) ||
                        !definedFloors.Contains(transition.ToFloorId))
                    {
                        // Entries with an undefined floor are reported but still added to
                        // configuredPairs below.
                        issues.Add($"Transition {transition.TransitionId} references an undefined floor");
                    }
                    configuredPairs.Add(BuildFloorPair(transition.FromFloorId, transition.ToFloorId));
                }
            }
            if (profile == StagePrefabValidationProfile.Stage2 ||
                profile == StagePrefabValidationProfile.MultiFloor)
            {
                if (definedFloors.Count > 1)
                {
                    // Neighbours are taken from the sorted defined floors, not from consecutive
                    // numbers. With floors 1 and 3 the required pair is 1:3.
                    var orderedFloors = new List<int>(definedFloors);
                    orderedFloors.Sort();
                    for (int i = 1; i < orderedFloors.Count; i++)
                    {
                        int lower = orderedFloors[i - 1];
                        int upper = orderedFloors[i];
                        if (!configuredPairs.Contains(BuildFloorPair(lower, upper)))
                        {
                            issues.Add(
                                $"Transition pair between Floor {lower} and Floor {upper} is missing");
                        }
                    }
                    // Stage2 needs one particular enabled transition: the ID "floor1_roof" going
                    // from floor 1 up to floor 2. The reverse direction does not count.
                    if (profile == StagePrefabValidationProfile.Stage2)
                    {
                        bool hasRoofTransition = false;
                        if (transitionPoints != null)
                        {
                            foreach (var transition in transitionPoints)
                            {
                                if (transition != null && transition.IsEnabled &&
                                    string.Equals(
                                        transition.TransitionId,
                                        "floor1_roof",
                                        StringComparison.Ordinal) &&
                                    transition.FromFloorId == 1 &&
                                    transition.ToFloorId == 2)
                                {
                                    hasRoofTransition = true;
                                    break;
                                }
                            }
                        }
                        if (!hasRoofTransition)
                        {
                            issues.Add("floor1_roof transition binding is missing");
                        }
                    }
                }
            }

            // A missing camera settings reference was already reported by Require, so only an
            // assigned one is asked to validate itself.
            if (cameraSettings != null &&
                !cameraSettings.Validate(out var cameraReason))
            {
                issues.Add(cameraReason);
            }

            // Issues are joined with "; " in the order they were found. reason is null when there
            // are none.
            reason = issues.Count == 0 ? null : string.Join("; ", issues);
            return issues.Count == 0;
        }

        /// <summary>
        /// Returns the first non-null definition with a matching number, or null when none matches
        /// or the array is null.
        /// </summary>
        public StageFloorDefinition GetFloor(int floorNumber)
        {
            if (floorDefinitions == null) return null;
            foreach (var floor in floorDefinitions)
            {
                if (floor != null && floor.FloorNumber == floorNumber)
                {
                    return floor;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns floor 1 when there are no definitions or all of them are null. The &gt;= skip
        /// keeps the earlier entry on a tie. For example, y = 5 with floors at 0 and 10 returns
        /// whichever of the two is listed first.
        /// </summary>
        public int FindNearestFloor(float y)
        {
            int bestFloor = 1;
            float bestDistance = float.MaxValue;
            if (floorDefinitions == null) return bestFloor;
            foreach (var floor in floorDefinitions)
            {
                if (floor == null) continue;
                float distance = Mathf.Abs(y - floor.FloorY);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                bestFloor = floor.FloorNumber;
            }
            return bestFloor;
        }

        /// <summary>
        /// A negative side means left, and any other value, including 0, means right. The array
        /// length counts null entries too. Without an array, the result is 1 or 0 depending on
        /// whether the single point is set.
        /// </summary>
        public int GetEnemySpawnPointCount(int side)
        {
            var points = side < 0 ? leftEnemySpawns : rightEnemySpawns;
            if (points != null && points.Length > 0) return points.Length;
            var legacy = side < 0 ? leftEnemySpawn : rightEnemySpawn;
            return legacy == null ? 0 : 1;
        }

        /// <summary>
        /// The index is clamped into range rather than failing: index 5 with three points returns
        /// the third. The fallback ignores the index and may return null.
        /// </summary>
        public Transform GetEnemySpawnPoint(int side, int index)
        {
            var points = side < 0 ? leftEnemySpawns : rightEnemySpawns;
            if (points != null && points.Length > 0)
            {
                return points[Mathf.Clamp(index, 0, points.Length - 1)];
            }
            return side < 0 ? leftEnemySpawn : rightEnemySpawn;
        }

        /// <summary>
        /// Clamps the active count between 1 and the smaller side's count. For example, active 3
        /// with left 4 and right 2 gives 2. When a side has no points, available is 0 and the
        /// result is 1.
        /// </summary>
        public int GetUsableEnemySpawnPointCount()
        {
            int available = Mathf.Min(
                GetEnemySpawnPointCount(-1),
                GetEnemySpawnPointCount(1));
            return Mathf.Clamp(
                ActiveEnemySpawnPointCount,
                1,
                Mathf.Max(1, available));
        }

        public bool TryGetNpcSlot(string npcId, out Vector2 position)
        {
            return TryGetNpcSlot(npcId, out position, out _);
        }

        /// <summary>
        /// Returns the first entry whose ID matches and whose Point is set. The world position is
        /// converted to Vector2, which drops z. On failure floorId is 0, a value a found binding
        /// never has, because FloorId is at least 1.
        /// </summary>
        public bool TryGetNpcSlot(string npcId, out Vector2 position, out int floorId)
        {
            if (npcSlotBindings != null)
            {
                foreach (var binding in npcSlotBindings)
                {
                    if (binding == null || binding.Point == null) continue;
                    if (!string.Equals(binding.NpcId, npcId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    position = binding.Point.position;
                    floorId = binding.FloorId;
                    return true;
                }
            }

            position = default;
            floorId = 0;
            return false;
        }

        /// <summary>
        /// Entries without a Point are skipped, so a barrier with no Point is not found here or by
        /// HasBarrierPoint, although TryGetBarrierBinding still returns it.
        /// </summary>
        public bool TryGetBarrierPoint(string id, out Vector2 position)
        {
            if (barrierPointBindings != null)
            {
                foreach (var binding in barrierPointBindings)
                {
                    if (binding == null || binding.Point == null) continue;
                    if (!string.Equals(binding.BarrierId, id, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    position = binding.Point.position;
                    return true;
                }
            }

            position = default;
            return false;
        }

        /// <summary>
        /// Unlike TryGetBarrierPoint, this matches entries whose Point is null, so callers must
        /// check result.Point themselves.
        /// </summary>
        public bool TryGetBarrierBinding(string id, out BarrierPointBinding result)
        {
            if (barrierPointBindings != null)
            {
                foreach (var binding in barrierPointBindings)
                {
                    if (binding == null) continue;
                    if (!string.Equals(binding.BarrierId, id, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    result = binding;
                    return true;
                }
            }

            result = null;
            return false;
        }

        public bool HasBarrierPoint(string id)
        {
            return TryGetBarrierPoint(id, out _);
        }

        /// <summary>
        /// An entry with a missing anchor is skipped and the scan goes on to later entries with the
        /// same ID. ValidateNpcMovementBinding instead stops at the first matching entry.
        /// </summary>
        public bool TryGetNpcMovement(
            string npcId,
            out Transform leftAnchor,
            out Transform rightAnchor,
            out float moveSpeed)
        {
            if (npcMovementBindings != null)
            {
                foreach (var binding in npcMovementBindings)
                {
                    if (binding == null) continue;
                    if (!string.Equals(binding.NpcId, npcId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (binding.LeftAnchor == null || binding.RightAnchor == null)
                    {
                        continue;
                    }
                    leftAnchor = binding.LeftAnchor;
                    rightAnchor = binding.RightAnchor;
                    moveSpeed = binding.MoveSpeed;
                    return true;
                }
            }

            leftAnchor = null;
            rightAnchor = null;
            moveSpeed = 0f;
            return false;
        }

        /// <summary>
        /// Direction matters: asking for a transition from 2 to 1 does not match one configured
        /// from 1 to 2. Disabled transitions are ignored.
        /// </summary>
        public bool TryGetTransition(int fromFloor, int toFloor, out StageTransitionPoint result)
        {
            if (transitionPoints != null)
            {
                foreach (var transition in transitionPoints)
                {
                    if (transition == null || !transition.IsEnabled) continue;
                    if (transition.FromFloorId == fromFloor &&
                        transition.ToFloorId == toFloor)
                    {
                        result = transition;
                        return true;
                    }
                }
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Only the first entry with a matching ID is checked. It adds an issue if either anchor is
        /// unset, and the method returns so that the "missing" issue is not also added.
        /// </summary>
        private void ValidateNpcMovementBinding(
            string npcId,
            ICollection<string> issues)
        {
            if (npcMovementBindings != null)
            {
                foreach (var binding in npcMovementBindings)
                {
                    if (binding == null) continue;
                    if (!string.Equals(binding.NpcId, npcId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (binding.LeftAnchor == null || binding.RightAnchor == null)
                    {
                        issues.Add($"NPC movement binding for {npcId} is missing an anchor");
                    }
                    return;
                }
            }
            issues.Add($"NPC movement binding for {npcId} is missing");
        }

        /// <summary>
        /// The parameter is UnityEngine.Object, so Unity's overloaded == treats destroyed objects
        /// as null as well as unassigned ones.
        /// </summary>
        private static void Require(UnityEngine.Object value, string name, ICollection<string> issues)
        {
            if (value == null)
            {
                issues.Add($"{name} binding is missing");
            }
        }

        private static void ValidateEnemySpawnPoints(
            IReadOnlyList<Transform> points,
            Transform legacyPoint,
            string side,
            ICollection<string> issues)
        {
            // Entry numbers in the messages are 1-based. The same Transform listed twice is
            // reported both as duplicated and as overlapping, since its distance to itself is 0.
            if (points == null || points.Count == 0) return;
            var seenPoints = new HashSet<Transform>();
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                if (point == null)
                {
                    issues.Add($"{side} enemy spawn point {i + 1} is missing");
                    continue;
                }
                if (!seenPoints.Add(point))
                {
                    issues.Add($"{side} enemy spawn point {i + 1} is duplicated");
                }
                // When the first entry is null it is reported as missing and this legacy-match
                // check is skipped for it.
                if (i == 0 && legacyPoint != point)
                {
                    issues.Add($"{side} enemy spawn point 1 must match the legacy binding");
                }
                for (int previous = 0; previous < i; previous++)
                {
                    var otherPoint = points[previous];
                    if (otherPoint == null) continue;
                    // A squared distance under 0.0001 means the points are closer than 0.01 units.
                    // Every earlier entry is compared, so n points take n(n-1)/2 comparisons.
                    if ((point.position - otherPoint.position).sqrMagnitude < 0.0001f)
                    {
                        issues.Add(
                            $"{side} enemy spawn points {previous + 1} and {i + 1} overlap");
                    }
                }
            }
        }

        private static void RequireBarrier(
            ISet<string> barrierIds,
            string id,
            ICollection<string> issues)
        {
            if (!barrierIds.Contains(id))
            {
                issues.Add($"{id} binding is missing");
            }
        }

        /// <summary>
        /// Inactive children are included. A SpriteRenderer on VisualRoot itself also counts,
        /// because GetComponentsInChildren includes the root object. Any renderer other than
        /// DestroyedVisual is taken as the normal visual.
        /// </summary>
        private static bool HasNormalBarrierVisual(BarrierPointBinding binding)
        {
            var renderers = binding.VisualRoot.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer != null && renderer != binding.DestroyedVisual)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first binding to claim an order keeps it. Each later claim adds an issue naming both
        /// barrier IDs and is not stored.
        /// </summary>
        private static void AddBarrierRouteOrder(
            IDictionary<int, string> routeOrders,
            BarrierPointBinding binding,
            string routeName,
            ICollection<string> issues)
        {
            if (routeOrders.TryGetValue(binding.RouteOrder, out var existingId))
            {
                issues.Add(
                    $"{routeName} barrier route order {binding.RouteOrder} is duplicated by {existingId} and {binding.BarrierId}");
                return;
            }
            routeOrders.Add(binding.RouteOrder, binding.BarrierId);
        }

        /// <summary>
        /// An empty route adds only the "missing" issue. Otherwise the count is compared with
        /// expectedCount, and then orders 0 to count-1 are checked using the actual count. For
        /// example, orders {0, 2} report order 1 as missing.
        /// </summary>
        private static void ValidateBarrierRoute(
            IDictionary<int, string> routeOrders,
            string routeName,
            int expectedCount,
            ICollection<string> issues)
        {
            if (routeOrders.Count == 0)
            {
                issues.Add($"{routeName} barrier route is missing");
                return;
            }
            if (routeOrders.Count != expectedCount)
            {
                issues.Add(
                    $"{routeName} barrier route requires {expectedCount} entries but has {routeOrders.Count}");
            }
            for (int routeOrder = 0; routeOrder < routeOrders.Count; routeOrder++)
            {
                if (!routeOrders.ContainsKey(routeOrder))
                {
                    issues.Add(
                        $"{routeName} barrier route order {routeOrder} is missing");
                }
            }
        }

        /// <summary>
        /// Starts at 1, so an empty set, or one with only numbers at or below 1, returns 1.
        /// </summary>
        private static int HighestFloorNumber(IEnumerable<int> floorNumbers)
        {
            int highest = 1;
            foreach (var floorNumber in floorNumbers)
            {
                highest = Mathf.Max(highest, floorNumber);
            }
            return highest;
        }

        /// <summary>
        /// Puts the smaller number first, so (2, 1) and (1, 2) both give "1:2".
        /// </summary>
        private static string BuildFloorPair(int first, int second)
        {
            return first < second
                ? $"{first}:{second}"
                : $"{second}:{first}";
        }

        [Serializable]
        public sealed class NpcSlotBinding
        {
            [SerializeField] private string npcId;
            [SerializeField, Min(1)] private int floorId = 1;
            [SerializeField] private Transform point;

            public string NpcId => npcId;
            /// <summary>
            /// Reads as at least 1 even if the serialized value is lower.
            /// </summary>
            public int FloorId => Mathf.Max(1, floorId);
            public Transform Point => point;
        }

        [Serializable]
        public sealed class BarrierPointBinding
        {
            [SerializeField] private string barrierId;
            [SerializeField] private string persistentId;
            [SerializeField, Min(1)] private int floorId = 1;
            [SerializeField] private Transform point;
            [SerializeField] private Transform visualRoot;
            [SerializeField] private SpriteRenderer destroyedVisual;
            [SerializeField] private StageBarrierRouteSide routeSide;
            [SerializeField, Min(0)] private int routeOrder;

            public string BarrierId => barrierId;
            public string PersistentId => persistentId;
            public Transform Point => point;
            public Transform VisualRoot => visualRoot;
            public SpriteRenderer DestroyedVisual => destroyedVisual;
            public int FloorId => Mathf.Max(1, floorId);
            public StageBarrierRouteSide RouteSide => routeSide;
            /// <summary>
            /// A negative serialized value reads as 0, which the route checks treat as the first
            /// order.
            /// </summary>
            public int RouteOrder => Mathf.Max(0, routeOrder);

            /// <summary>
            /// A side of 0 matches only Both. Shared never matches either side.
            /// </summary>
            public bool IsOnRoute(int side)
            {
                return routeSide == StageBarrierRouteSide.Both ||
                    side < 0 && routeSide == StageBarrierRouteSide.Left ||
                    side > 0 && routeSide == StageBarrierRouteSide.Right;
            }
        }

        [Serializable]
        public sealed class NpcMovementBinding
        {
            [SerializeField] private string npcId;
            [SerializeField] private Transform leftAnchor;
            [SerializeField] private Transform rightAnchor;
            [SerializeField, Min(0.01f)] private float moveSpeed = 2f;

            public string NpcId => npcId;
            public Transform LeftAnchor => leftAnchor;
            public Transform RightAnchor => rightAnchor;
            /// <summary>
            /// Clamped so a speed set below 0.01 outside the inspector still reads as 0.01.
            /// </summary>
            public float MoveSpeed => Mathf.Max(0.01f, moveSpeed);
        }
    }

    /// <summary>Entrance route side a stage barrier belongs to.</summary>
    public enum StageBarrierRouteSide
    {
        Left,
        Right,
        /// <summary>
        /// IsOnRoute returns false for Shared on both sides, so Shared barriers are left out of the
        /// route-order checks.
        /// </summary>
        Shared,
        Both
    }

    /// <summary>Set of checks a stage prefab must pass in Validate.</summary>
    public enum StagePrefabValidationProfile
    {
        /// <summary>
        /// The profile ResolveAndValidate always uses. It is the only one that requires NPC slots,
        /// and it does not require a right route.
        /// </summary>
        Stage1,
        Stage2,
        MultiFloor
    }
}
