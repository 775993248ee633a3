/*
 * Keeps the Chamber skill numbers, three pure decisions and two spec tables that compare each
 * skill's damage throughput with a vanilla reference. Validate checks Specs for positive
 * durations, positive cooldowns outside the primary slot and a ratio between MinRatio and one
 * shared ceiling. ValidateKit checks KitSpecs between MinRatio and each spec's own ceiling. Both
 * return readable problem strings, or an empty list when everything passes.
 */
using System;
using System.Collections.Generic;

namespace ChamberMod.Skills
{
    // Runtime-testable subset of the Chamber skill kit: the numbers, pure decisions
    // and reference specs whose throughput ratios are checked against vanilla skills.
    public static class ChamberSkillMath
    {
        public const float HeadhunterDamageCoefficient = 1.5f;
        public const float HeadhunterProcCoefficient = 1f;
        public const float HeadhunterBaseDuration = 0.52800006f;
        public const float HeadhunterForce = 400f;
        public const float HeadhunterMaxDistance = 300f;
        public const float HeadhunterSpreadBloom = 0.4f;
        public const float HeadhunterRecoil = 1.5f;

        public const float TrademarkDamageCoefficient = 2.5f;
        public const float TrademarkCooldown = 8f;
        public const int TrademarkMaxStock = 1;
        public const float TrademarkBaseDuration = 0.3f;
        public const float TrademarkSlowRadius = 9f;                          // mine field radius
        public const float TrademarkSlowDuration = 4f;
        public const float TrademarkThrowForce = 0f;

        public const float RendezvousCooldown = 7f;
        public const float RendezvousRange = 40f;
        public const float RendezvousBaseDuration = 0.2f;

        public const float TourDeForceDamageCoefficient = 16f;

        public const float TourDeForceProcCoefficient = 1.5f;
        public const float TourDeForceCooldown = 8f;
        public const int TourDeForceMaxStock = 1;
        public const float TourDeForceBaseDuration = 0.8f;
        public const float TourDeForceForce = 3000f;
        public const float TourDeForcePierceFalloff = 0.75f;                  // damage x0.75 per target
        public const float TourDeForceRecoil = 5f;

        // ---- validation ----------------------------------------------------------

        // Kit specs: each ratio must lie between the spec's floor and its own ceiling
        // (or the global one when it has none).
        public static List<string> ValidateKit(float max = 1.25f)
        {
            // Unlike Validate, this skips the duration and cooldown checks and honours MaxRatio.
            // For example, TrademarkKit gives 10.200001 x 2 / 8 = 2.55 against 3 x 4 / 8 = 1.5, a
            // ratio of 1.7, inside 0.1 to 3.5.
            List<string> problems = new List<string>();
            foreach (SkillSpec s in KitSpecs)
            {
                float ratio = s.Throughput / s.ReferenceThroughput;
                float ceiling = s.MaxRatio > 0f ? s.MaxRatio : max;
                if (ratio < s.MinRatio || ratio > ceiling)
                    problems.Add(string.Format("{0}: {1:0.00}x {2} (allowed {3}-{4})",
                        s.Name, ratio, s.ReferenceSkill, s.MinRatio, ceiling));
            }
            return problems;
        }

        public static List<string> Validate(float max = 1.25f)
        {
            List<string> problems = new List<string>();
            foreach (SkillSpec s in Specs)
            {
                // A zero duration would also make a primary's throughput divide by zero.
                if (s.BaseDuration <= 0f)
                    problems.Add(s.Name + ": base duration must be > 0");
                // Primaries have no cooldown; their rate comes from BaseDuration instead.
                if (s.Slot != Slot.Primary && s.Cooldown <= 0f)
                    problems.Add(s.Name + ": cooldown must be > 0");
                // A zero reference coefficient leaves nothing to compare against; for Rendezvous
                // the ratio would be 0/0.
                if (s.ReferenceCoefficient <= 0f) continue;
                float ratio = s.Throughput / s.ReferenceThroughput;
                // MaxRatio is ignored here, so every spec shares the max ceiling.
                if (ratio < s.MinRatio || ratio > max)
                    problems.Add(string.Format("{0}: {1:0.00}x {2} (allowed {3}-{4})",
                        s.Name, ratio, s.ReferenceSkill, s.MinRatio, max));
            }
            return problems;
        }

        // ---- pure decisions ------------------------------------------------------

        // Rendezvous: with no anchor the press places one; within range of the anchor it
        // teleports; out of range it re-anchors.
        public enum RendezvousAction { PlaceAnchor, Teleport, ReplaceAnchor }

        public static RendezvousAction DecideRendezvous(bool hasAnchor, float distanceToAnchor,
                                                        float range = RendezvousRange)
        {
            // A NaN distance is handled as no anchor, so a bad measurement places a fresh anchor
            // and does not teleport.
            if (!hasAnchor || float.IsNaN(distanceToAnchor))
                return RendezvousAction.PlaceAnchor;
            // The bound is inclusive: at the default range, exactly 40 teleports and 40.1
            // re-anchors.
            return distanceToAnchor <= range ? RendezvousAction.Teleport : RendezvousAction.ReplaceAnchor;
        }

        // Whether a squared distance lies inside the Trademark field.
        public static bool InTrademarkField(float squaredDistance, float radius = TrademarkSlowRadius)
        {
            // Compares against radius squared so callers need no square root: radius 9 gives 81,
            // so 81 is inside and 81.5 outside. A negative or NaN input is outside.
            return squaredDistance >= 0f && squaredDistance <= radius * radius;
        }

        // Tour De Force pierce falloff: 0.75x per target already damaged by this shot.
        public static float TourDeForceDamageOnTarget(float baseDamage, int targetIndex)
        {
            // Index 0 is the first target hit and takes full damage; index 2 takes 0.75² = 0.5625
            // of it.
            if (targetIndex < 0) throw new ArgumentOutOfRangeException("targetIndex");
            return baseDamage * (float)Math.Pow(TourDeForcePierceFalloff, targetIndex);
        }

        // ---- coverage / acceptance data -------------------------------------------

        public enum Slot { Primary, Secondary, Utility, Special }

        public sealed class SkillSpec
        {
            public string Name;
            public Slot Slot;
            public float DamageCoefficient;   // per activation
            public float ProcCoefficient;
            public float BaseDuration;        // s (primary = interval between shots)
            public float Cooldown;            // s (primary: 0)
            public int MaxStock;
            // The comparable vanilla skill this one is measured against:
            public string ReferenceSkill;
            public float ReferenceCoefficient;
            public float ReferenceDurationOrCooldown;
            public int ReferenceStock;
            /// <summary>
            /// The default floor, used by specs that don't set their own.
            /// </summary>
            public float MinRatio = 0.5f;
            public float MaxRatio;            // 0 = the default global ceiling

            // effective-damage throughput = coef / duration for primaries,
            // coef * stock / cooldown for the other slots
            public float Throughput => Slot == Slot.Primary
                ? DamageCoefficient / BaseDuration
                : DamageCoefficient * Math.Max(1, MaxStock) / Cooldown;
            /// <summary>
            /// Same formula for the reference, with ReferenceDurationOrCooldown serving as both the
            /// primary interval and the cooldown. Math.Max treats a stock of 0 as 1 on both sides.
            /// </summary>
            public float ReferenceThroughput => Slot == Slot.Primary
                ? ReferenceCoefficient / ReferenceDurationOrCooldown
                : ReferenceCoefficient * Math.Max(1, ReferenceStock) / ReferenceDurationOrCooldown;
        }

        /// <summary>
        /// Trademark gives 2.5 x 1 / 8 = 0.3125 against 3 x 4 / 8 = 1.5, a ratio of about 0.21,
        /// over its 0.15 floor. TourDeForce gives 16 / 8 = 2 against 27 / 12 = 2.25, about 0.89.
        /// </summary>
        public static IReadOnlyList<SkillSpec> Specs { get; } = new[]
        {
            new SkillSpec
            {
                // 1.5 / 0.52800006 ≈ 2.84 against Commando's 1 / 0.15 ≈ 6.67 gives about 0.43,
                // just above the 0.4 floor.
                Name = "Headhunter", Slot = Slot.Primary,
                DamageCoefficient = HeadhunterDamageCoefficient, ProcCoefficient = HeadhunterProcCoefficient,
                BaseDuration = HeadhunterBaseDuration, Cooldown = 0f, MaxStock = 1,
                ReferenceSkill = "Commando FirePistol2",
                ReferenceCoefficient = 1f, ReferenceDurationOrCooldown = 0.15f, ReferenceStock = 1,
                MinRatio = 0.4f
            },
            new SkillSpec
            {
                Name = "Trademark", Slot = Slot.Secondary,
                DamageCoefficient = TrademarkDamageCoefficient, ProcCoefficient = 1f,
                BaseDuration = TrademarkBaseDuration, Cooldown = TrademarkCooldown, MaxStock = TrademarkMaxStock,
                ReferenceSkill = "Engi FireMines",
                ReferenceCoefficient = 3f, ReferenceDurationOrCooldown = 8f, ReferenceStock = 4,
                MinRatio = 0.15f
            },
            new SkillSpec
            {
                Name = "Rendezvous", Slot = Slot.Utility,
                DamageCoefficient = 0f, ProcCoefficient = 0f,
                BaseDuration = RendezvousBaseDuration, Cooldown = RendezvousCooldown,
                MaxStock = 1,
                ReferenceSkill = "Huntress Blink",
                ReferenceCoefficient = 0f, ReferenceDurationOrCooldown = 7f, ReferenceStock = 1
            },
            new SkillSpec
            {
                Name = "TourDeForce", Slot = Slot.Special,
                DamageCoefficient = TourDeForceDamageCoefficient, ProcCoefficient = TourDeForceProcCoefficient,
                BaseDuration = TourDeForceBaseDuration, Cooldown = TourDeForceCooldown,
                MaxStock = TourDeForceMaxStock,
                ReferenceSkill = "Huntress FireArrowSnipe x3",
                ReferenceCoefficient = 27f, ReferenceDurationOrCooldown = 12f, ReferenceStock = 1
            },
        };

        // Shared-kit specs, each validated with its own floor and ceiling.
        public static IReadOnlyList<SkillSpec> KitSpecs { get; } = new[]
        {
            new SkillSpec
            {
                // Its numbers come from ChamberKit, with MaxStock set to TdfAmmo and BaseDuration
                // to the shot interval. As a non-primary, only the coefficient, ammo and cooldown
                // enter its throughput.
                Name = "TourDeForceKit", Slot = Slot.Special,
                DamageCoefficient = ChamberKit.TdfDamageCoefficient, ProcCoefficient = 1f,
                BaseDuration = ChamberKit.TdfShotInterval,
                Cooldown = ChamberKit.TdfCooldown, MaxStock = ChamberKit.TdfAmmo,
                ReferenceSkill = "Huntress FireArrowSnipe x3",
                ReferenceCoefficient = 27f, ReferenceDurationOrCooldown = 12f, ReferenceStock = 1,
                MaxRatio = 2.25f
            },
            new SkillSpec
            {
                Name = "TrademarkKit", Slot = Slot.Secondary,
                DamageCoefficient = 10.200001f, ProcCoefficient = ChamberKit.FieldProcCoefficient,
                BaseDuration = 0.9f, Cooldown = 8f, MaxStock = 2,
                ReferenceSkill = "Engi FireMines", ReferenceCoefficient = 3f,
                ReferenceDurationOrCooldown = 8f, ReferenceStock = 4,
                MinRatio = 0.1f, MaxRatio = 3.5f
            },
        };
    }
}
