// Stand-in for R2API's PrefabAPI: deep clones kept under an inactive holder so they stay templates, optionally made networked.
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        private static GameObject holder;

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("R2API_PrefabHolder");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            GameObject clone = Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>())
                clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }
}
