/*
 * Holds the kit's server-side gameplay pieces: a marker component, a skill definition that gates
 * firing on the Rendezvous lock and on a valid Trademark spot, and the slow field. Once server
 * code spawns the field, it applies slow and damage to enemy bodies inside its column on each tick
 * until it removes itself. The field announces itself through ChamberKitEvents so that clients
 * build their own view.
 */
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    /// <summary>Marker component.</summary>
    public sealed class ChamberBodyTag : MonoBehaviour
    { }

    /// <summary>
    /// Kit skill definition: refuses to fire while the Rendezvous kit is locked, and refuses the
    /// Trademark when no spot is found along the aim, giving "too far" feedback on the press.
    /// </summary>
    public sealed class ChamberSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot)
        {
            var rendezvousKit = skillSlot
                ? skillSlot.GetComponent<ChamberRendezvousKit>()
                : null;
            // A locked Rendezvous kit blocks any skill on this slot's object, before stock or
            // cooldown are checked.
            if (rendezvousKit && rendezvousKit.Logic.Locked)
                return false;

            var ib = skillSlot && skillSlot.characterBody ? skillSlot.characterBody.inputBank : null;
            // Only the Trademark definition needs a spot, and FindSpot runs every time CanExecute
            // is polled.
            if (this == ChamberKitSkills.Trademark
                && ib
                && !ChamberMod.Skills.States.ThrowTrademarkKit.FindSpot(
                    ib.GetAimRay(),
                    out _))
            {
                // Feedback plays only on the frame the secondary button is pressed and only with
                // enough stock, so holding the key or pressing with no charge stays silent; the
                // method returns false either way.
                if (ib.skill2.justPressed && skillSlot.stock >= requiredStock)
                    ChamberHud.TooFar(skillSlot.characterBody, ib.GetAimRay(), ChamberKit.TrapPlacementRange);
                return false;
            }

            return base.CanExecute(skillSlot);
        }
    }

    /// <summary>The server-side slow field: every tick it slows, and by config damages, the
    /// enemies inside its column, for 7 s.</summary>
    public sealed class ChamberSlowField : MonoBehaviour
    {
        CharacterBody _owner;
        TeamIndex _team;
        float _damageStat;
        float _age;

        public static ChamberSlowField Spawn(CharacterBody owner, Vector3 position)
        {
            // Clients get null, so only the server runs the field logic.
            if (!NetworkServer.active || !owner)
                return null;
            var go = new GameObject("ChamberSlowField");
            go.transform.position = position;
            var f = go.AddComponent<ChamberSlowField>();
            f._owner = owner;
            // A body without a team component is treated as a player.
            f._team = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player;
            // Damage is captured at spawn, so later stat changes do not alter this field's ticks.
            f._damageStat = owner.damage;
            ChamberSkills.Log?.LogInfo($"[Chamber skills] slow field at {position}");
            ChamberKitEvents.RaiseFieldSpawned(position);
            return f;
        }

        void FixedUpdate()
        {
            var before = _age;
            _age += Time.fixedDeltaTime;
            // Runs Tick as many times as FieldTicksDue returns for the step from the old age to
            // the new one.
            for (var n = ChamberKit.FieldTicksDue(before, _age); n > 0; n--)
                Tick();
            // Seven seconds matches the view's lifetime on clients.
            if (_age >= 7f)
                Destroy(gameObject);
        }

        void Tick()
        {
            var slow = RoR2Content.Buffs.Slow80;
            var dmgCfg = ChamberKitConfig.FieldDamage;
            // An unbound config counts as enabled.
            var withDamage = dmgCfg is null || dmgCfg.Value;
            var dmg = ChamberKit.FieldTickDamage(_damageStat);
            var ctr = transform.position;
            var enemies = TeamMask.GetEnemyTeams(_team);
            var n = 0;
            // Walks team indices 0 through 5, skipping any that are not enemies of the owner's
            // team.
            for (var team = TeamIndex.Neutral; (int)team < 6; team++)
            {
                if (!enemies.HasTeam(team))
                    continue;
                // Copies the member list because damage can kill a body and change the team's list
                // during the loop.
                foreach (var comp in new List<TeamComponent>(TeamComponent.GetTeamMembers(team)))
                {
                    var body = comp ? comp.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive)
                        continue;
                    var off = body.corePosition - ctr;
                    if (!ChamberKit.InFieldColumn(off.x, off.y, off.z))
                        continue;
                    ++n;
                    if (slow)
                        body.AddTimedBuff(slow, 0.75f);
                    if (withDamage && dmg > 0f)
                    {
                        var di = new DamageInfo
                        {
                            attacker = _owner ? _owner.gameObject : null,
                            inflictor = gameObject,
                            damage = dmg,
                            crit = false,
                            procCoefficient = ChamberKit.FieldProcCoefficient,
                            position = body.corePosition,
                            force = Vector3.zero,
                            damageColorIndex = DamageColorIndex.Default,
                            damageType = DamageSource.Secondary,
                        };
                        body.healthComponent.TakeDamage(di);
                        // Calling both hit hooks lets on-hit effects run as they would for a
                        // normal hit.
                        GlobalEventManager.instance.OnHitEnemy(di, body.gameObject);
                        GlobalEventManager.instance.OnHitAll(di, body.gameObject);
                    }
                }
            }
        }
    }
}
