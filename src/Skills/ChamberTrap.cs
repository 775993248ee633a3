/*
 * Runs ground traps on the host. Place creates one trap object per call and tracks it in a static
 * per-owner list, detonating the oldest trap first when the owner is already at the cap. Each
 * fixed tick, a live trap finds the nearest visible living enemy and feeds the result to
 * TrapLogic.Step, turning the returned event into log lines and ChamberKitEvents broadcasts. A
 * detonation spawns a slow field, and the object then lingers briefly before it is destroyed. A
 * trap whose owner is gone is announced as removed and destroyed at once.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChamberMod.Skills
{
    /// <summary>A Trademark on the ground: arms, keens in, strikes, and is gone. Host-simulated
    /// with a display-only echo object.</summary>
    public sealed class ChamberTrap : MonoBehaviour
    {
        /// <summary>
        /// Live traps per owner body, oldest first; detonation and destruction take entries out.
        /// </summary>
        private static readonly Dictionary<CharacterBody, List<ChamberTrap>> ByOwner = new Dictionary<CharacterBody, List<ChamberTrap>>();
        private static int _nextId;
        private readonly TrapLogic _logic = new TrapLogic();
        private CharacterBody _owner;
        private TeamIndex _team;
        private Vector3? _target;
        private int _id;
        /// <summary>
        /// Stays at -1 while the trap is live; Detonate sets it to 0, and it then counts up to
        /// TrapPostActivationLife.
        /// </summary>
        private float _doneAge = -1f;

        public static ChamberTrap Place(CharacterBody owner, Vector3 position)
        {
            if (!NetworkServer.active || !owner) return null;
            List<ChamberTrap> mine;
            if (!ByOwner.TryGetValue(owner, out mine)) ByOwner[owner] = mine = new List<ChamberTrap>();
            // Drops entries whose trap object is already destroyed, so the count below is of live
            // traps.
            mine.RemoveAll(t => !t);
            // At the cap the oldest trap goes off early, and Detonate removes it from this list
            // before the new trap is added.
            if (mine.Count >= ChamberKit.MaxTraps) mine[0].Detonate();

            GameObject go = new GameObject("ChamberTrap");
            go.transform.position = position;
            ChamberTrap trap = go.AddComponent<ChamberTrap>();
            trap._owner = owner;
            trap._team = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player;
            // The counter is shared by all owners and starts ids at 1, so every placement gets a
            // new id for the display events.
            trap._id = ++_nextId;
            Vector3 facing = owner.characterDirection ? owner.characterDirection.forward : owner.transform.forward;
            mine.Add(trap);
            ChamberSkills.Log?.LogInfo($"[Chamber skills] Trademark placed at {position} ({mine.Count}/{ChamberKit.MaxTraps})");
            ChamberKitEvents.RaiseTrapPlaced(owner, trap._id, position, facing);
            return trap;
        }

        private void FixedUpdate()
        {
            // Detonated/cancelled: linger for the display-only echo, then go.
            if (_doneAge >= 0f)
            {
                _doneAge += Time.fixedDeltaTime;
                if (_doneAge >= ChamberKit.TrapPostActivationLife) Destroy(gameObject);
                return;
            }
            if (!_owner)
            {
                ChamberKitEvents.RaiseTrapRemoved(_id);
                Destroy(gameObject);
                return;
            }
            TrapEvent ev = _logic.Step(Time.fixedDeltaTime, EnemyInRange());
            if (ev != TrapEvent.None) ChamberSkills.Log?.LogInfo("[Chamber skills] Trademark " + ev);
            // The acquiring event carries the aimed target, or the trap's own position when no
            // target was found.
            if (ev == TrapEvent.Acquiring) ChamberKitEvents.RaiseTrapAcquiring(_owner, _id, transform.position, _target ?? transform.position);
            else if (ev == TrapEvent.Cancelled) ChamberKitEvents.RaiseTrapCancelled(_owner, _id, transform.position);
            if (ev == TrapEvent.Detonate) Detonate();
        }

        private void Detonate()
        {
            ChamberSlowField.Spawn(_owner, transform.position);
            ChamberKitEvents.RaiseTrapDetonated(_owner, _id, transform.position);
            _doneAge = 0f;
            List<ChamberTrap> mine;
            if (_owner && ByOwner.TryGetValue(_owner, out mine)) mine.Remove(this);
        }

        /// <summary>Closest living enemy the trap sees; it becomes the one it aims at.</summary>
        private bool EnemyInRange()
        {
            // Cleared on every call, so with no enemy in sight there is no target and Step
            // receives false.
            _target = null;
            float best = float.MaxValue;
            Vector3 here = transform.position;
            TeamMask enemies = TeamMask.GetEnemyTeams(_team);
            for (TeamIndex ti = TeamIndex.Neutral; ti < TeamIndex.Count; ti++)
            {
                if (!enemies.HasTeam(ti)) continue;
                foreach (var member in TeamComponent.GetTeamMembers(ti))
                {
                    CharacterBody body = member ? member.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    Vector3 d = body.corePosition - here;
                    // Comparing squared distances picks the nearest enemy that TrapSees accepts.
                    if (ChamberKit.TrapSees(d.x, d.y, d.z) && d.sqrMagnitude < best)
                    {
                        best = d.sqrMagnitude;
                        _target = body.corePosition;
                    }
                }
            }
            return _target.HasValue;
        }

        private void OnDestroy()
        {
            List<ChamberTrap> mine;
            if (_owner && ByOwner.TryGetValue(_owner, out mine)) mine.Remove(this);
        }
    }
}
