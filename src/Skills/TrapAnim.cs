using UnityEngine;

namespace ChamberMod.Skills
{
    // A trap's own animation: the deploy-in scale, the arming spin, the scan sweep
    // and the eye pulse while acquiring.
    public static class TrapAnim
    {
        public const float DeployTime = 0.35f;      // spawn-in
        public const float ScanDegrees = 55f;       // the acquisition sweep amplitude
        public const float ScanPeriod = 3f;         // one full sweep
        public const float ArmingSpin = 900f;       // deg/s at the grounding moment, easing to rest

        /// <summary>Scale multiplier over the rest size: a back-out ease
        /// from 0.1x that overshoots before settling at 1.</summary>
        public static float DeployScale(float age)
        {
            if (age >= DeployTime) return 1f;
            // u runs from -1 to 0. At age 0 the value is 0.1; at the end it is 1, having overshot
            // above 1 on the way.
            float u = Mathf.Max(0f, age) / DeployTime - 1f;
            const float overshoot = 1.7f;
            return 0.1f + 0.9f * (1f + u * u * ((overshoot + 1f) * u + overshoot));
        }

        /// <summary>The in-spin rate: fast at the grounding, easing to rest
        /// over the arming window.</summary>
        public static float ArmingSpinSpeed(float arming, float armTime)
        {
            // A zero arm time would divide by zero, so it returns no spin.
            return armTime <= 0f ? 0f : ArmingSpin * Mathf.Max(0f, 1f - arming / armTime);
        }

        /// <summary>Yaw offset of the scan sweep.</summary>
        public static float ScanYaw(float time)
        {
            return ScanDegrees * Mathf.Sin(time * 2f * Mathf.PI / ScanPeriod);
        }

        /// <summary>Eye brightness: a 3.3 Hz pulse while acquiring, else 1.</summary>
        public static float EyePulse(bool acquiring, float time)
        {
            return acquiring ? 1f + 0.18f * (0.5f + 0.5f * Mathf.Sin(time * 2f * Mathf.PI * 3.3f)) : 1f;
        }

        public static float TurnTowards(float current, float target, float maxStep)
        {
            // Wraps the difference into the range -180 to 180 so the turn takes the shorter way,
            // for example from 350 to 10 is +20.
            float delta = (((target - current) % 360f) + 540f) % 360f - 180f;
            return current + Mathf.Clamp(delta, -maxStep, maxStep);
        }
    }
}
