// Stand-in for the game's effects (RoR2.EffectManager, EffectData, EffectComponent, VFXAttributes) and EffectManager's
// hook class: spawning an effect clones its prefab where the data says and hands the effect a copy of the data.
using UnityEngine;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public Color32 color = new Color32(255, 255, 255, 255);
        public float genericFloat;
        public uint genericUInt;
        public GameObject rootObject;

        GameObject hurtBoxReference;

        public EffectData Clone() => (EffectData)MemberwiseClone();
        public void SetHurtBoxReference(HurtBox hurtBox) => hurtBoxReference = hurtBox ? hurtBox.gameObject : null;
        public void SetHurtBoxReference(GameObject gameObject) => hurtBoxReference = gameObject;
        public GameObject ResolveHurtBoxReference() => hurtBoxReference ? hurtBoxReference : null;
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public static partial class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
            => On.HookChain.Build(On.RoR2.EffectManager._SpawnEffect_GameObject_EffectData_bool,
                (On.RoR2.EffectManager.orig_SpawnEffect_GameObject_EffectData_bool)SpawnEffectBody,
                (h, next) => (p, d, t) => h(next, p, d, t))(effectPrefab, effectData, transmit);

        /// <summary>
        /// transmit is ignored in this stub, so the effect appears only where it is called, while
        /// the game's EffectManager sends a transmitted effect to the other players as well.
        /// </summary>
        static void SpawnEffectBody(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec)
            {
                ec.effectData = effectData.Clone();
                if (ec.applyScale) go.transform.localScale = new Vector3(effectData.scale, effectData.scale, effectData.scale);
            }
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);

        internal static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal) }, transmit);

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj) return;
            var locator = obj.GetComponent<ModelLocator>();
            var model = locator && locator.modelTransform ? locator.modelTransform : null;
            var children = model ? model.GetComponent<ChildLocator>() : null;
            var muzzle = children ? children.FindChild(muzzleName) : null;
            var at = muzzle ? muzzle.position : obj.transform.position;
            SpawnEffect(effectPrefab, new EffectData { origin = at, rootObject = obj }, transmit);
        }
    }
}

namespace On.RoR2
{
    public static partial class EffectManager
    {
        public delegate void orig_SpawnEffect_GameObject_EffectData_bool(global::UnityEngine.GameObject effectPrefab, global::RoR2.EffectData effectData, bool transmit);
        public delegate void hook_SpawnEffect_GameObject_EffectData_bool(orig_SpawnEffect_GameObject_EffectData_bool orig, global::UnityEngine.GameObject effectPrefab, global::RoR2.EffectData effectData, bool transmit);
        internal static readonly System.Collections.Generic.List<hook_SpawnEffect_GameObject_EffectData_bool> _SpawnEffect_GameObject_EffectData_bool = new System.Collections.Generic.List<hook_SpawnEffect_GameObject_EffectData_bool>();
        public static event hook_SpawnEffect_GameObject_EffectData_bool SpawnEffect_GameObject_EffectData_bool { add => _SpawnEffect_GameObject_EffectData_bool.Add(value); remove => _SpawnEffect_GameObject_EffectData_bool.Remove(value); }
    }
}
