// Stand-in for the modding library's prefab maker (R2API.PrefabAPI): InstantiateClone copies a game
// object into a new prefab that lives under an inactive holder outside the scene (so it gets no
// Awake/Update), keeps it, and, when asked, registers it as a networked prefab.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        static GameObject holder;
        static readonly List<GameObject> clones = new List<GameObject>();
        static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        /// <summary>Every prefab made by InstantiateClone, in order.</summary>
        public static IReadOnlyList<GameObject> Clones => clones;
        /// <summary>The clones registered as networked prefabs.</summary>
        public static IReadOnlyList<GameObject> NetworkPrefabs => networkPrefabs;

        static Transform Holder
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("PrefabAPI prefabs") { isAsset = true };
                    holder.SetActive(false);
                }
                return holder.transform;
            }
        }

        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var clone = Object.Instantiate(g, Holder, false);
            clone.name = nameToSet;
            clones.Add(clone);
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefab || networkPrefabs.Contains(prefab)) return;
            var identity = prefab.GetComponent<NetworkIdentity>();
            if (identity) identity.assetId = NetworkHash128.Parse(Hash(prefab.name));
            networkPrefabs.Add(prefab);
        }

        public static bool IsPrefabHashed(GameObject prefabToCheck) => networkPrefabs.Contains(prefabToCheck);

        static string Hash(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new System.Text.StringBuilder();
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
