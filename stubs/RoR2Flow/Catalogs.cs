// Stand-in for the game's body and master catalogs (RoR2.BodyIndex, BodyCatalog, MasterCatalog): bodies
// and masters are the prefabs the host registers and those R2API's ContentAddition keeps; the game's own
// masters are found by name too.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static partial class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        // The catalog holds the host's bodies and those given to R2API's ContentAddition, each keeping
        // the index it first got.
        private static List<GameObject> Bodies()
        {
            foreach (var prefab in R2API.ContentAddition.Bodies)
                if (prefab && !bodyPrefabs.Contains(prefab)) bodyPrefabs.Add(prefab);
            return bodyPrefabs;
        }

        // Adds a body prefab of the host's content.
        public static BodyIndex Register(GameObject bodyPrefab)
        {
            Bodies();
            if (!bodyPrefab) return BodyIndex.None;
            int i = bodyPrefabs.IndexOf(bodyPrefab);
            if (i < 0) { bodyPrefabs.Add(bodyPrefab); i = bodyPrefabs.Count - 1; }
            return (BodyIndex)i;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) =>
            bodyIndex >= 0 && (int)bodyIndex < Bodies().Count ? bodyPrefabs[(int)bodyIndex] : null;

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int i = Bodies().IndexOf(bodyObject);
            if (i >= 0) return (BodyIndex)i;
            return FindBodyIndex(bodyObject.name.Replace("(Clone)", ""));
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            var bodies = Bodies();
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i] && bodies[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }
    }

    public static partial class MasterCatalog
    {
        private static readonly List<GameObject> masterPrefabs = new List<GameObject>();

        // Adds a master prefab of the host's content (R2API's ContentAddition masters are looked up too).
        public static void Register(GameObject masterPrefab)
        {
            if (masterPrefab && !masterPrefabs.Contains(masterPrefab)) masterPrefabs.Add(masterPrefab);
        }

        public static GameObject FindMasterPrefab(string masterName)
        {
            foreach (var prefab in masterPrefabs)
                if (prefab && prefab.name == masterName) return prefab;
            foreach (var prefab in R2API.ContentAddition.Masters)
                if (prefab && prefab.name == masterName) return prefab;
            return Stubs.HostContent.GameMaster(masterName);
        }
    }
}
