/*
 * MonoBehaviour describing one floor-to-floor transition on a stage prefab: an id, source and
 * target floor numbers, entry and exit transforms, an interaction radius and an enabled flag. The
 * getters clamp serialized values, raising floors to at least 1 and the range to at least 0.01.
 * Validate checks that the id is not blank and that both endpoints are assigned, returning the
 * first problem as its reason.
 */
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// ステージPrefab上の論理的な階層移動点。
    ///
    /// Entry/Exit は床関数で行き先を補正せず、移動点Prefab上の値をそのまま使う。
    /// 見た目と操作対象のColliderはPrefab側の責任。
    /// </summary>
    public sealed class StageTransitionPoint : MonoBehaviour
    {
        [SerializeField] private string transitionId;
        [SerializeField, Min(1)] private int fromFloorId = 1;
        [SerializeField, Min(1)] private int toFloorId = 2;
        [SerializeField] private Transform entryPoint;
        [SerializeField] private Transform exitPoint;
        [SerializeField, Min(0.01f)] private float interactionRange = 0.85f;
        [SerializeField] private bool transitionEnabled = true;
        [SerializeField] private Transform visualReference;

        public string TransitionId => transitionId;
        public int FromFloorId => Mathf.Max(1, fromFloorId);
        public int ToFloorId => Mathf.Max(1, toFloorId);
        public Transform EntryPoint => entryPoint;
        public Transform ExitPoint => exitPoint;
        public float InteractionRange => Mathf.Max(0.01f, interactionRange);
        public bool IsEnabled => transitionEnabled;
        public Transform VisualReference => visualReference;

        /// <summary>
        /// Floor numbers, the range and VisualReference are not checked, so a transition from a
        /// floor to itself passes.
        /// </summary>
        public bool Validate(out string reason)
        {
            if (string.IsNullOrWhiteSpace(transitionId))
            {
                reason = $"Transition on {name} has no Transition ID";
                return false;
            }
            if (entryPoint == null || exitPoint == null)
            {
                reason =
                    $"Transition {transitionId} is missing EntryPoint or ExitPoint";
                return false;
            }
            reason = null;
            return true;
        }
    }
}
