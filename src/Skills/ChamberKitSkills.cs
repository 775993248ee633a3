using System;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ChamberMod.Skills
{
    // The kit's skill defs, set at registration, and its entity states.
    public static class ChamberKitSkills
    {
        public static SkillDef Trademark { get; internal set; }
        public static SkillDef Rendezvous { get; internal set; }
        public static SkillDef RendezvousActive { get; internal set; }
        public static SkillDef TourDeForce { get; internal set; }
        public static SkillDef TdfShot { get; internal set; }

        // Extra charges on a Rendezvous utility slot (either def) cut its
        // cooldown by a flat amount (ChamberKit.RendezvousExtraChargeCut).
        public static void ApplyRendezvousCharges(CharacterBody body)
        {
            var utility = body && body.skillLocator ? body.skillLocator.utility : null;
            // Neither def's slot gets the cut unless it holds one of them; the cut is only ever
            // added, so calling this twice on the same slot stacks it.
            if (utility == null || (utility.skillDef != Rendezvous && utility.skillDef != RendezvousActive)) return;
            utility.flatCooldownReduction += ChamberKit.RendezvousExtraChargeCut(utility.bonusStockFromBody);
        }

        public static readonly Type[] States =
        {
            typeof(ChamberMod.Skills.States.ThrowTrademarkKit),
            typeof(ChamberMod.Skills.States.RendezvousKitState),
            typeof(ChamberMod.Skills.States.TdfPressR),
            typeof(ChamberMod.Skills.States.FireTdfShot),
        };
    }
}
