// Stand-in for the game's model pieces (RoR2.ModelLocator, CharacterModel, ChildLocator, HurtBox, HurtBoxGroup,
// EntityLocator, VisibilityLevel) and CharacterModel's hook class: plain holders; a hurt box knows its health component and
// team, a child locator finds named children, a character model lists its overlays each frame.
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
    }


    public partial class CharacterModel : MonoBehaviour
    {
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public partial struct LightInfo
        {
            public Light light;
        }

        // The game's tar overlay, which it loads at its start.
        public static Material clayGooMaterial = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matClayGooDebuff" };

        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public bool forceUpdate;

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool autoPopulateLightInfos = true;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();

        private Material[] currentOverlays = new Material[6];
        private int activeOverlayCount;
        private bool materialsDirty = true;

        void LateUpdate()
        {
            UpdateOverlays();
            // Only clears the flags. The game's CharacterModel also applies its overlays,
            // materials and visibility to its renderers at this step, and nothing here does that.
            if (materialsDirty || forceUpdate) { materialsDirty = false; forceUpdate = false; }
        }

        // Runs through On.RoR2.CharacterModel.UpdateOverlays's hooks, then lists the overlays the body's buffs show.
        void UpdateOverlays()
            => On.HookChain.Build(On.RoR2.CharacterModel._UpdateOverlays, (On.RoR2.CharacterModel.orig_UpdateOverlays)(s => s.UpdateOverlaysBody()),
                (h, next) => s => h(next, s))(this);

        void UpdateOverlaysBody()
        {
            int before = activeOverlayCount;
            activeOverlayCount = 0;
            // Clay goo is the only overlay added here. The game's model also lists overlays for
            // many other buffs, items and states.
            if (body && clayGooMaterial && body.HasBuff(RoR2Content.Buffs.ClayGoo) && activeOverlayCount < currentOverlays.Length)
                currentOverlays[activeOverlayCount++] = clayGooMaterial;
            for (int i = activeOverlayCount; i < currentOverlays.Length; i++) currentOverlays[i] = null;
            if (before != activeOverlayCount) materialsDirty = true;
        }
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName)
        {
            int i = FindChildIndex(childName);
            return i >= 0 ? transformPairs[i].transform : null;
        }

    }

    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        Collider _collider;
        public Collider collider => _collider ? _collider : (_collider = GetComponent<Collider>());
        public TeamIndex teamIndex
        {
            get
            {
                var tc = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return tc ? tc.teamIndex : TeamIndex.None;
            }
        }
    }

    public partial class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }
}

namespace On.RoR2
{
    public static partial class CharacterModel
    {
        public delegate void orig_UpdateOverlays(global::RoR2.CharacterModel self);
        public delegate void hook_UpdateOverlays(orig_UpdateOverlays orig, global::RoR2.CharacterModel self);
        internal static readonly System.Collections.Generic.List<hook_UpdateOverlays> _UpdateOverlays = new System.Collections.Generic.List<hook_UpdateOverlays>();
        public static event hook_UpdateOverlays UpdateOverlays { add => _UpdateOverlays.Add(value); remove => _UpdateOverlays.Remove(value); }
    }
}
