// Stand-in for the modding library's content registry (R2API.ContentAddition): keeps every body,
// master, projectile, effect, entity state, skill, buff and survivor it is given, in lists the host
// (and the game's catalogs) can read. A second add of the same thing is refused (returns false).
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static partial class ContentAddition
    {
        public static readonly List<GameObject> Bodies = new List<GameObject>();
        public static readonly List<GameObject> Masters = new List<GameObject>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<GameObject> Effects = new List<GameObject>();
        public static readonly List<GameObject> NetworkedObjects = new List<GameObject>();
        public static readonly List<Type> EntityStates = new List<Type>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<BuffDef> BuffDefs = new List<BuffDef>();
        public static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();

        static bool Keep<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }

        /// <summary>
        /// Only a null or repeated prefab is refused here, while R2API's AddBody also refuses a
        /// prefab without a CharacterBody component.
        /// </summary>
        public static bool AddBody(GameObject bodyPrefab) => bodyPrefab && Keep(Bodies, bodyPrefab);
        public static bool AddMaster(GameObject masterPrefab) => masterPrefab && Keep(Masters, masterPrefab);
        public static bool AddProjectile(GameObject projectilePrefab) => projectilePrefab && Keep(Projectiles, projectilePrefab);
        public static bool AddEffect(GameObject effectPrefab) => effectPrefab && Keep(Effects, effectPrefab);
        public static bool AddNetworkedObject(GameObject networkedObject) => networkedObject && Keep(NetworkedObjects, networkedObject);
        public static bool AddSkillDef(SkillDef skillDef) => skillDef && Keep(SkillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => skillFamily && Keep(SkillFamilies, skillFamily);
        public static bool AddBuffDef(BuffDef buffDef) => buffDef && Keep(BuffDefs, buffDef);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => survivorDef && Keep(SurvivorDefs, survivorDef);

        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            if (entityStateType == null || !typeof(EntityState).IsAssignableFrom(entityStateType))
            {
                Debug.LogError("ContentAddition.AddEntityState: not an entity state type: " + entityStateType);
                wasAdded = false;
                return default;
            }
            wasAdded = Keep(EntityStates, entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState => AddEntityState(typeof(T), out wasAdded);
    }
}
