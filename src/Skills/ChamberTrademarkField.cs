using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    /// <summary>The base-mode Trademark projectile's slow field: when the mine goes off, the
    /// server slows every living enemy of its owner within 9 m for 4 s.</summary>
    public sealed class ChamberTrademarkField : MonoBehaviour
    {
        // The mine's detonation is the end of the projectile object.
        private void OnDestroy()
        {
            var controller = GetComponent<ProjectileController>();
            var owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            var slow = RoR2Content.Buffs.Slow80;
            if (!NetworkServer.active || !owner || !owner.teamComponent || !slow) return;
            var here = transform.position;
            var enemies = TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex);
            for (var team = TeamIndex.Neutral; team < TeamIndex.Count; team++)
            {
                if (!enemies.HasTeam(team)) continue;
                foreach (var member in new List<TeamComponent>(TeamComponent.GetTeamMembers(team)))
                {
                    var body = member ? member.body : null;
                    if (body && body.healthComponent && body.healthComponent.alive
                        && ChamberSkillMath.InTrademarkField((body.corePosition - here).sqrMagnitude, ChamberSkillMath.TrademarkSlowRadius))
                        body.AddTimedBuff(slow, ChamberSkillMath.TrademarkSlowDuration);
                }
            }
        }
    }
}
