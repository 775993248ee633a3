// Stand-in for the game's damage model (RoR2): DamageInfo, damage types and sources, DamageReport, buffs.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1,
        SlowOnHit = 1 << 5
    }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Special = 8
    }

    public enum DamageColorIndex : byte
    {
        Default,
        Sniper
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageSource damageSource) => new DamageTypeCombo(DamageType.Generic, damageSource);

        public bool Has(DamageType flag) => (damageType & flag) != 0;

        public override string ToString() => damageType + "/" + damageSource;
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public float procCoefficient = 1f;
        public Vector3 position;
        public Vector3 force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly TeamIndex attackerTeamIndex;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim ? victim.body : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    public enum BuffIndex
    {
        None = -1
    }

    public class BuffDef : ScriptableObject
    {
        private static int provisionalIndex = 10000;
        private BuffIndex _buffIndex = BuffIndex.None;

        public bool canStack;
        public bool isDebuff;
        public Color buffColor = Color.white;
        public Sprite iconSprite;

        // The catalog sets the index; a def used before the catalog has one gets a provisional index of its own.
        public BuffIndex buffIndex
        {
            get
            {
                // In the game a def that no catalog registered reads BuffIndex.None; here each
                // such def takes the next number counting up from 10000, so it never reads None.
                if (_buffIndex == BuffIndex.None) _buffIndex = (BuffIndex)provisionalIndex++;
                return _buffIndex;
            }
            set { _buffIndex = value; }
        }
    }

    public static partial class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow50 = Make("bdSlow50");
            public static readonly BuffDef Slow80 = Make("bdSlow80");

            /// <summary>
            /// These defs are made here with a set colour and no icon, whereas the game loads its
            /// Slow50 and Slow80 defs from its content pack.
            /// </summary>
            private static BuffDef Make(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.isDebuff = true;
                def.buffColor = new Color(0.68f, 0.6f, 0.35f);
                return def;
            }
        }
    }
}
