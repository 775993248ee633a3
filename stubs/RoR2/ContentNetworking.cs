// Stand-in for the game's networking namespace (RoR2.Networking): the plugin imports it; a solo host run is server and client at once.
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public static class NetworkSession
    {
        public static bool isSoloHost => NetworkServer.active && NetworkClient.active;
    }
}
