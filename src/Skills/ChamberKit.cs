using System;

namespace ChamberMod.Skills
{
    // Pure rules of Chamber's skill kit (Trademark trap, Rendezvous anchor, Tour De
    // Force): engine-free numbers and checks; the mod only applies the answers.
    //
    // Most world dimensions are at Chamber's 1.5x scale.
    public static class ChamberKit
    {
        // ---------------------------------------------------------------- scale

        public const float WorldScale = 1.5f;

        // ---------------------------------------------------------------- distance

        /// <summary>Horizontal distance from the x and z offsets.</summary>
        public static float FlatDistance(float dx, float dz)
        { return (float)Math.Sqrt(dx * dx + dz * dz); }

        // ----------------------------------------------------- teleport barrier

        /// <summary>
        /// Barrier to drain beyond what is kept: a third of the granted amount, less
        /// a cap of fullBarrier / 30 scaled from 0.5x to 3x by how full the barrier is.
        /// </summary>
        public static float TeleportBarrierExtraDrain(float granted, float barrier, float fullBarrier)
        {
            // A zero or negative full barrier would divide by zero, so it is treated as no drain.
            if (fullBarrier <= 0) return 0f;
            float fraction = Math.Min(1f, Math.Max(0f, barrier / fullBarrier));
            // For example, full 300 and barrier 150 gives a fraction of 0.5, so the cap is 10 x
            // 1.75 = 17.5; granted 90 then drains 30 - 17.5 = 12.5.
            var cap = fullBarrier / 30 * (0.5f + 2.5f * fraction);
            return Math.Max(0, granted / 3 - cap);
        }

        // ----------------------------------------------------- rendezvous credit

        /// <summary>
        /// Flat cooldown cut for the extra Rendezvous charges: 6 s x (1 - 0.5^n),
        /// so 3 s for one, 4.5 s for two, 5.25 s for three; nothing without extras.
        /// </summary>
        public static float RendezvousExtraChargeCut(int extraCharges)
        {
            // Each extra charge adds half of the previous cut, so the total approaches 6 s but
            // never reaches it.
            return extraCharges > 0 ? 6 * (1 - (float)Math.Pow(0.5, extraCharges)) : 0;
        }

        // ---------------------------------------------------------- tour de force

        public const int TdfAmmo = 5;
        public const float TdfFireRate = 1.26f;          // shots/s
        public const float TdfEquipTime = 0.6f;
        public const float TdfIdleHolster = 10.0f;       // seconds
        public const float TdfHipSpreadMin = 200f / 60f; // degrees
        public const float TdfHipSpreadMax = 700f / 60f; // degrees
        public const float TdfDistanceNear = 10f;        // metres
        /// <summary>
        /// Equal to AnchorRange, 121.5 m.
        /// </summary>
        public const float TdfDistanceFar = 81f * WorldScale;  // 81 m at Chamber's scale
        public const float TdfDistanceFarBonus = 1.0f;   // x base spread, over the distance range
        public const float TdfDistanceBeyondRate = 0.25f; // further growth per extra distance range
        public const float TdfScopeFov = 24f;
        public const float TdfScopeMoveRatio = 0.72f;
        public const float TdfDamageCoefficient = 19f;   // the coefficient cap
        public const float TdfBaseCoefficient = 5f;      // no weak-point hit
        public const float TdfFirstWeakCoefficient = 9f; // the first weak-point hit
        public const float TdfStreakStep = 2.5f;         // per chained weak-point hit, 5 max
        public const int TdfStreakMax = 5;
        public const float TdfCooldown = 20f;            // seconds

        /// <summary>Seconds between two shots.</summary>
        public static float TdfShotInterval => 1f / TdfFireRate;

        /// <summary>
        /// Spread multiplier at `metres`: 1 up to the near distance, 1 + the far
        /// bonus at the far distance, growing more slowly beyond it.
        /// </summary>
        public static float TdfDistanceMultiplier(float metres)
        {
            // Below the near distance t is 0; t is 1 at the far distance. At 65.75 m t is 0.5, so
            // the multiplier is 1.5.
            float t = (Math.Max(TdfDistanceNear, metres) - TdfDistanceNear) / (TdfDistanceFar - TdfDistanceNear);
            // Past the far distance, growth continues at a quarter rate; at t = 2 the multiplier
            // is 2.25.
            return 1f + TdfDistanceFarBonus * (t <= 1f ? t : 1f + (t - 1f) * TdfDistanceBeyondRate);
        }

        /// <summary>
        /// The coefficient of one shot by the weak-point streak on its target:
        /// the base coefficient without a streak, else rising per hit up to the cap.
        /// </summary>
        public static float TdfShotCoefficient(int weakPointHits)
        {
            // Streak 1 gives 9, 2 gives 11.5, and 5 gives 19; the streak is capped at 5, so the 19
            // cap is reached exactly there.
            return weakPointHits > 0
                ? Math.Min(TdfDamageCoefficient, TdfFirstWeakCoefficient + TdfStreakStep * (Math.Min(TdfStreakMax, weakPointHits) - 1))
                : TdfBaseCoefficient;
        }

        // ------------------------------------------------- field height and gait

        public const float FieldHeightAbove = 30f;       // raw world units, not x1.5
        public const float FieldHeightBelow = 3f;
        public const float ArmSwingDegrees = 45f;        // at rest both arms at 0
        public const float ElbowBendDegrees = 80f;
        public const float StrideMetres = 0.6f;

        // ---------------------------------------------------------------- F action

        public const float AnchorRange = 81f * WorldScale;
        public const float AnchorPlacementRange = 61.2f;
        public const float RecallHoldTime = 1.5f;

        public const float CardDrawTime = 0.4f;
        public const float CardThrowTime = 0.5f;
        public const float RecallAnimTime = 0.7f;
        public const float AnchorPlaceTime = 0.9f;
        public const float TrapCardEnd = 0.42f;
        public const float TrapCardRelease = 0.15f;
        public const float AnchorCardRelease = 0.07f;

        public const float TeleportLockout = 1.2f;
        public const float TeleportBarrierFraction = 0.1f;
        public const float TeleportBarrierTime = 3.0f;                // seconds

        public const float RendezvousCooldown = 12f;     // seconds

        // ------------------------------------------------------------ the kill field
        // Tour De Force's finisher leaves a field that slows whatever enters.

        /// <summary>Within the field's radius, from the squared horizontal distance.</summary>
        public static bool InField(float squaredDistance) => squaredDistance >= 0f && squaredDistance <= 136.89f; // 11.70^2

        // -------------------------------------------------- active-gait arm movement

        /// <summary>Arm swing about the shoulder (degrees) from how far (m) the
        /// right foot is ahead, relative to one stride; 0 for NaN.</summary>
        public static float ArmSwing(float rightFootAhead)
        {
            // The ratio is clamped to plus or minus one stride, so the swing never goes past 45
            // degrees either way.
            return float.IsNaN(rightFootAhead) ? 0f : ArmSwingDegrees * Math.Max(-1, Math.Min(1, rightFootAhead / StrideMetres));
        }

        /// <summary>The kill field's cylinder: 23.4 m across, 33 m tall.</summary>
        public static bool InFieldColumn(float dx, float dy, float dz)
        {
            // The height is measured with dy relative to the field centre: 30 above and 3 below,
            // which makes the 33 m column.
            return dy <= FieldHeightAbove && dy >= -FieldHeightBelow
                && dx * dx + dz * dz <= 136.89f; // 11.70^2
        }

        // --------------------------------------------------------------- the trap

        public const float TrapDetectionRadius = 13f * WorldScale;
        public const float TrapHeightAbove = 4f * WorldScale;
        public const float TrapHeightBelow = 10f * WorldScale;
        public const float TrapArmTime = 2f / 3f;
        public const float TrapAcquireTime = 0.9f;
        public const float TrapRearmTime = 1.0f;
        public const float TrapPostActivationLife = 2f;
        public const float TrapPlacementRange = 36f;            // how far she can flick one out
        public const float FieldDuration = 6f;                  // seconds
        public const float FieldFadeOut = 1f;
        public const float FieldRadius = 7.8f * WorldScale;     // horizontal radius
        public const float FieldTick = 0.5f;
        public const float FieldDamagePerSecond = 1.7f;         // x owner's damage stat
        public const float FieldProcCoefficient = 0.5f;
        public const int MaxTraps = 30;
        public const int TrapCharges = 2;                       // "works 2 times", then it shuts down

        /// <summary>Seconds the field's slow lingers.</summary>
        public const float FieldSlowLinger = 0.25f;

        /// <summary>Damage ticks that fell due between two field ages (none past its duration).</summary>
        public static int FieldTicksDue(float lastAge, float age)
        {
            if (age <= lastAge) return 0;
            // The small epsilon counts a tick that lands exactly on a boundary despite float
            // error, for example age 1.0 / 0.5 gives 2.
            int now = (int)Math.Floor(Math.Min(age, FieldDuration) / FieldTick + 0.0001f);
            int before = (int)Math.Floor(Math.Min(lastAge, FieldDuration) / FieldTick + 0.0001f);
            // For example, going from age 0.4 to 1.1 gives 2 - 0 = 2 ticks; after the 6 s duration
            // no more are counted.
            return Math.Max(0, now - before);
        }

        public static bool FieldExpired(float age) => age >= FieldDuration;

        /// <summary>Damage of one field tick from the owner's damage stat.</summary>
        public static float FieldTickDamage(float ownerDamageStat)
        {
            // A negative damage stat is clamped to zero; a stat of 10 gives 10 x 1.7 x 0.5 = 8.5
            // per tick.
            return Math.Max(0f, ownerDamageStat) * FieldDamagePerSecond * FieldTick;
        }

        /// <summary>Whether an offset from the trap lies in its detection cylinder.</summary>
        public static bool TrapSees(float dx, float dy, float dz)
        {
            if (dy > TrapHeightAbove || dy < -TrapHeightBelow) return false;
            return dx * dx + dz * dz <= TrapDetectionRadius * TrapDetectionRadius;
        }

        // ------------------------------------------------------------ starter item

        public static bool ShouldGrantStarterItem(bool enabled, bool isServer, bool isChamber, bool alreadyGranted)
        {
            return enabled && isServer && isChamber && !alreadyGranted;
        }

        // ------------------------------------------------------------------ icons

        /// <summary>A copy of an RGBA image whose opaque dark pixels take the given colour.</summary>
        public static byte[] TintBackground(byte[] rgba, int width, int height, byte r, byte g, byte b, int darkBelow = 90)
        {
            // An exact size match is required, so every index up to i + 3 stays inside the array.
            if (rgba == null || rgba.Length != width * height * 4)
                throw new ArgumentException("rgba must be width*height*4 bytes");
            // The input array is cloned and never changed.
            var result = (byte[])rgba.Clone();
            for (int i = 0; i < result.Length; i += 4)
            {
                // opaque, and darker than the threshold by luma
                if (result[i + 3] >= 200 && (result[i] * 299 + result[i + 1] * 587 + result[i + 2] * 114) / 1000 < darkBelow)
                {
                    result[i] = r;
                    result[i + 1] = g;
                    result[i + 2] = b;
                }
            }
            return result;
        }
    }
}
