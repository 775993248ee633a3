// Stand-in for the game's teams and physics layers (RoR2): TeamIndex, TeamMask, TeamComponent, LayerIndex.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        /// <summary>
        /// The game also has Lunar and Void teams, so its Count and TeamMask.all are larger.
        /// </summary>
        Count = 3
    }

    public struct TeamMask
    {
        public byte a;

        public static TeamMask none => default(TeamMask);
        public static TeamMask all => new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };
        public static TeamMask allButNeutral
        {
            get
            {
                TeamMask mask = all;
                mask.RemoveTeam(TeamIndex.Neutral);
                return mask;
            }
        }

        public bool HasTeam(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex);
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = allButNeutral;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField]
        private TeamIndex _teamIndex = TeamIndex.None;
        private TeamIndex registeredTeam = TeamIndex.None;

        private static readonly List<TeamComponent>[] teamsList = CreateLists();
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnlyTeamsList = CreateReadOnly();
        private static readonly ReadOnlyCollection<TeamComponent> emptyTeam = new ReadOnlyCollection<TeamComponent>(new List<TeamComponent>());

        private static List<TeamComponent>[] CreateLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        private static ReadOnlyCollection<TeamComponent>[] CreateReadOnly()
        {
            var lists = new ReadOnlyCollection<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new ReadOnlyCollection<TeamComponent>(teamsList[i]);
            return lists;
        }

        public TeamIndex teamIndex
        {
            get { return _teamIndex; }
            set
            {
                if (_teamIndex == value) return;
                _teamIndex = value;
                if (registeredTeam != TeamIndex.None || isActiveAndEnabled)
                {
                    Unregister();
                    Register();
                }
            }
        }

        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnlyTeamsList[(int)teamIndex] : emptyTeam;
        }

        private void Register()
        {
            if (_teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            teamsList[(int)_teamIndex].Add(this);
            registeredTeam = _teamIndex;
        }

        private void Unregister()
        {
            if (registeredTeam == TeamIndex.None) return;
            teamsList[(int)registeredTeam].Remove(this);
            registeredTeam = TeamIndex.None;
        }

        private void OnEnable()
        {
            Register();
        }

        private void OnDisable()
        {
            Unregister();
        }

        private void OnDestroy()
        {
            Unregister();
        }
    }

    public struct LayerIndex
    {
        public int intVal;

        public LayerMask mask => (LayerMask)(1 << intVal);

        /// <summary>
        /// This stub uses fixed numbers; the game looks each layer up by name at startup.
        /// </summary>
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 10 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex ragdoll = new LayerIndex { intVal = 13 };
    }
}
