// Stand-in for the game's run and local user (RoR2): Run (start event, run clock), LocalUserManager, LocalUser.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        internal void BeginRun()
        {
            onRunStartGlobal?.Invoke(this);
        }
    }

    // A connected player; in a solo run the local player's commands come from it (or from no user at all).
    public class NetworkUser : MonoBehaviour
    {
        public CharacterMaster master;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser()
        {
            return localUsersList.Count > 0 ? localUsersList[0] : null;
        }

        internal static LocalUser AddLocalUser()
        {
            LocalUser user = new LocalUser();
            localUsersList.Add(user);
            return user;
        }
    }
}
