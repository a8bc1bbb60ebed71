/*
 * Holds per-stage camera settings set in the Inspector. ApplyTo switches a camera to orthographic
 * mode and sets its size and position, while the clamp and follow values are only exposed as
 * properties for other code to read.
 */
using UnityEngine;

namespace ZombieDefense
{
    public sealed class StageCameraSettings : MonoBehaviour
    {
        [SerializeField]
        [Min(0.01f)]
        private float orthographicSize = 10f;
        [SerializeField]
        private Vector3 cameraPosition = new Vector3(0f, 3f, -10f);
        [SerializeField]
        private Vector2 clampMin = new Vector2(-18f, -6f);
        [SerializeField]
        private Vector2 clampMax = new Vector2(18f, 12f);
        [SerializeField]
        private bool followPlayer;
        [SerializeField]
        private Vector2 followOffset;

        public float OrthographicSize => Mathf.Max(0.01f, orthographicSize);
        public Vector3 CameraPosition => cameraPosition;
        /// <summary>
        /// The getters order the two corners per axis; for example, min (5,-6) and max (-5,12) read
        /// back as (-5,-6) and (5,12).
        /// </summary>
        public Vector2 ClampMin => Vector2.Min(clampMin, clampMax);
        public Vector2 ClampMax => Vector2.Max(clampMin, clampMax);
        public bool FollowPlayer => followPlayer;
        public Vector2 FollowOffset => followOffset;

        public void ApplyTo(Camera target)
        {
            if (target == null)
            {
                return;
            }

            target.orthographic = true;
            target.orthographicSize = OrthographicSize;
            target.transform.position = cameraPosition;
        }

        /// <summary>
        /// Checks the raw field, so a size of 0 or below fails here even though the getter would
        /// report 0.01.
        /// </summary>
        public bool Validate(out string reason)
        {
            if (orthographicSize <= 0f)
            {
                reason = "CameraSettings Orthographic Size must be greater than zero";
                return false;
            }

            reason = null;
            return true;
        }
    }
}
