/*
 * Scene component describing one floor of a stage. Its getters correct the serialized values: the
 * floor number is raised to at least 1 and the bounds are put in order. Validate reports the
 * settings the getters would quietly correct.
 */
using UnityEngine;

namespace ZombieDefense
{
    public sealed class StageFloorDefinition : MonoBehaviour
    {
        [SerializeField]
        private string floorId = "Floor_1";
        [SerializeField]
        [Min(1f)]
        private int floorNumber = 1;
        [SerializeField]
        private float floorY;
        /// <summary>
        /// The default range matches the player's fallback movement range of -7.8 to 7.6.
        /// </summary>
        [SerializeField]
        private float leftBound = -7.8f;
        [SerializeField]
        private float rightBound = 7.6f;
        [SerializeField]
        private bool playerAllowed = true;
        [SerializeField]
        private bool enemyAllowed = true;
        [SerializeField]
        private bool npcAllowed = true;
        [SerializeField]
        private bool isRoof;
        [SerializeField]
        private Collider2D optionalGroundCollider;

        public string FloorId => floorId;
        public int FloorNumber => Mathf.Max(1, floorNumber);
        public float FloorY => floorY;
        public float LeftBound => Mathf.Min(leftBound, rightBound);
        public float RightBound => Mathf.Max(leftBound, rightBound);
        public bool PlayerAllowed => playerAllowed;
        public bool EnemyAllowed => enemyAllowed;
        public bool NpcAllowed => npcAllowed;
        public bool IsRoof => isRoof;
        public Collider2D OptionalGroundCollider => optionalGroundCollider;

        public bool Validate(out string reason)
        {
            if (string.IsNullOrWhiteSpace(floorId))
            {
                reason = "FloorDefinition on " + name + " has no Floor ID";
                return false;
            }

            // Equal bounds fail too, for example left 2 and right 2, although the getters would
            // accept them as a zero-width range.
            if (rightBound <= leftBound)
            {
                reason = "FloorDefinition " + floorId + " has an invalid horizontal range";
                return false;
            }

            reason = null;
            return true;
        }
    }
}
