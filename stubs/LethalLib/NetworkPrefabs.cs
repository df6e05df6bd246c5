// Stand-in for LethalLib's network prefabs (LethalLib.Modules.NetworkPrefabs): templates that copies are spawned from.
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject holder;

        // The template lives under one inactive holder, so its components only run in spawned copies.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("LethalLib network prefabs");
                holder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }
}
