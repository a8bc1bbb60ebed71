/*
 * Holds serializable float tuning values for one character's motion, with each default given by
 * its field initializer. The public fields can be changed in the Inspector or at runtime. Clone
 * gives a caller its own copy to change.
 */
using System;

namespace ZombieDefense
{
    /// <summary>
    /// Serializable movement adjustments for a character.
    /// </summary>
    [Serializable]
    public sealed class MotionAdjustment
    {
        public float legSwingOffset = 0f;

        public float walkSpeed = 1f;
        public float legSwingAngle = 24f;
        public float bodyBobHeight = 0.04f;
        public float bodyBobSpeed = 8f;
        public float headBobAmount = 0.7f;
        public float idleBobAmount = 0.012f;
        public float runSpeedMultiplier = 1.65f;
        public float runSwingMultiplier = 1.45f;
        public float damageTiltAngle = 12f;
        public float damageDuration = 0.18f;
        public float deathTiltAngle = 90f;
        public float armSwingAngle = 5f;
        public float armSwingAmount = 0.015f;
        public float attackWindupAngle = -35f;
        public float attackSwingAngle = 18f;
        public float attackSpeed = 0.32f;
        public float attackReturnSpeed = 0.65f;
        public float attackWindupDuration = 0.12f;
        public float attackHitDuration = 0.08f;
        public float attackRecoveryDuration = 0.2f;
        public float deathDuration = 0.9f;
        public float deathArmDetachDistance = 0.38f;
        public float deathLegDetachDistance = 0.22f;

        public float recoilDistance = 0.08f;
        public float recoilAngle = 8f;
        public float recoilReturnSpeed = 0.08f;

        /// <summary>
        /// Returns a default adjustment instance.
        /// </summary>
        public static MotionAdjustment CreateDefault()
        {
            // Same as calling new; the result carries the initializer values.
            return new MotionAdjustment();
        }

        /// <summary>
        /// Returns a shallow copy.
        /// </summary>
        public MotionAdjustment Clone()
        {
            // MemberwiseClone copies every field. All fields are floats, so the copy shares no
            // mutable state with the original, and changing one leaves the other as it was.
            return (MotionAdjustment)MemberwiseClone();
        }
    }
}
