/*
 * Loads and adapts the player-rig presentation assets. The player prefab is fetched once and
 * cached, and weapon types and variants map to prefab paths and third-person object names. Spawned
 * copies are stripped of physics, audio and broken renderers, and their materials are rebuilt on
 * the HGStandard shader. ConvertToHG skips disabled renderers, so running Sanitize first keeps
 * converted materials off the renderers it turned off. SafeAnimator wraps one Animator, reads its
 * parameter table through Params, and drops any trigger, bool, float or state call the controller
 * cannot take.
 */
using System.Collections.Generic;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace ROUK.Visuals
{
    /// <summary>The v1 presentation assets: the player rig loads from
    /// Player.prefab and materials are swapped to HGStandard.</summary>
    internal static class UkV1Prefabs
    {
        /// <summary>
        /// Asset key passed to the asset loader; Find resolves its paths under the root of this
        /// prefab.
        /// </summary>
        public const string PlayerPrefab = "Assets/Prefabs/Player/Player.prefab";

        public static readonly string[] ThirdPersonWeaponNames =
        {
            "StandardRevolver_NewArm", "AltRevolver_NewArm", "ShotgunNewAnims", "ImpactHammer",
            "Nailgun New New", "Sawblade Launcher", "Railcannon", "RocketLauncher"
        };

        private static GameObject player;
        private static bool triedPlayer;
        /// <summary>
        /// Both fields are built lazily, and Unity's overloaded bool test on them also catches a
        /// destroyed object, which is then reloaded or recreated.
        /// </summary>
        private static Shader hgStandard;
        private static Material transparent;
        /// <summary>
        /// Keyed by source material, so every renderer sharing a source gets the same HG copy and
        /// each source is converted only once.
        /// </summary>
        private static readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();
        /// <summary>
        /// Returned by Params for animators without a controller; it is one instance shared by all
        /// callers, so adding to it would leak entries to every other caller.
        /// </summary>
        private static readonly Dictionary<string, AnimatorControllerParameterType> empty = new Dictionary<string, AnimatorControllerParameterType>();

        /// <summary>
        /// Reading this forces the one-time player prefab load.
        /// </summary>
        public static bool available => ROUK.UkAssets.UkAssetLoader.available && Player() != null;

        public static GameObject Player()
        {
            if (!triedPlayer)
            {
                // The flag is set whatever the load returns, so a failed load is not repeated and
                // Player keeps returning null from then on.
                triedPlayer = true;
                player = ROUK.UkAssets.UkAssetLoader.Load<GameObject>(PlayerPrefab);
            }
            return player;
        }

        public static Transform Find(string path)
        {
            GameObject source = Player();
            // Transform.Find takes a slash-separated child path relative to the prefab root; the
            // result is null when the prefab failed to load or the path is absent.
            return source ? source.transform.Find(path) : null;
        }

        public static string WeaponPrefabPath(WeaponDef w)
        {
            string[] paths;
            // Each type has three variant prefabs and w.variant is cast to an index into that
            // array, so it must be 0, 1 or 2 or the lookup throws IndexOutOfRangeException; a
            // shotgun with variant 1 yields Assets/Prefabs/Weapons/Shotgun Pump.prefab.
            switch (w.type)
            {
                case WeaponType.Revolver: paths = new[] { "Revolver Pierce", "Revolver Ricochet", "Revolver Twirl" }; break;
                case WeaponType.SlabRevolver: paths = new[] { "Alternative Revolver Pierce", "Alternative Revolver Ricochet", "Alternative Revolver Twirl" }; break;
                case WeaponType.Shotgun: paths = new[] { "Shotgun Grenade", "Shotgun Pump", "Shotgun Saw" }; break;
                case WeaponType.Jackhammer: paths = new[] { "Hammer Grenade", "Hammer Pump", "Hammer Saw" }; break;
                case WeaponType.Nailgun: paths = new[] { "Nailgun Magnet", "Nailgun Overheat", "Nailgun Zapper" }; break;
                case WeaponType.SawbladeLauncher: paths = new[] { "Sawblade Launcher Magnet", "Sawblade Launcher Overheat", "Sawblade Launcher Zapper" }; break;
                case WeaponType.Railcannon: paths = new[] { "Railcannon Electric", "Railcannon Harpoon", "Railcannon Malicious" }; break;
                // Every type not listed above, including RocketLauncher, falls through to the
                // rocket launcher prefabs.
                default: paths = new[] { "Rocket Launcher Freeze", "Rocket Launcher Cannonball", "Rocket Launcher Napalm" }; break;
            }
            return "Assets/Prefabs/Weapons/" + paths[(int)w.variant] + ".prefab";
        }

        public static string ThirdPersonWeaponName(WeaponType t)
        {
            // Any type not listed falls through to RocketLauncher, as in WeaponPrefabPath.
            switch (t)
            {
                case WeaponType.Revolver: return "StandardRevolver_NewArm";
                case WeaponType.SlabRevolver: return "AltRevolver_NewArm";
                case WeaponType.Shotgun: return "ShotgunNewAnims";
                case WeaponType.Jackhammer: return "ImpactHammer";
                case WeaponType.Nailgun: return "Nailgun New New";
                case WeaponType.SawbladeLauncher: return "Sawblade Launcher";
                case WeaponType.Railcannon: return "Railcannon";
                default: return "RocketLauncher";
            }
        }

        // ---------------- Materials ----------------

        /// <summary>Returns a cached HGStandard copy of the material with its
        /// main texture, tint and emission carried over.</summary>
        public static Material ToHG(Material src)
        {
            // Null or destroyed input is returned unchanged, so ConvertToHG leaves empty slots
            // empty.
            if (!src) return src;
            if (converted.TryGetValue(src, out Material m)) return m;

            if (!hgStandard)
                hgStandard = ROUK.Common.V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");

            m = new Material(hgStandard) { name = src.name + " (HG)" };
            if (src.HasProperty("_MainTex") && src.mainTexture)
            {
                m.mainTexture = src.mainTexture;
                // filterMode is set on the texture object itself, which the source material
                // shares, so the source also samples it unfiltered from here on.
                m.mainTexture.filterMode = FilterMode.Point;
            }
            // Falls back to white when the source has no tint property, so the texture shows
            // untinted.
            m.color = src.HasProperty("_Color") ? src.color : Color.white;
            m.SetFloat("_Fade", 1f);
            m.SetFloat("_Smoothness", 0.10f);
            m.SetFloat("_SpecularStrength", 0.15f);
            // Emission is copied only when the source has an emissive texture; an intensity of 0.4
            // becomes 1, while 3 stays 3.
            if (src.HasProperty("_EmissiveTex") && src.GetTexture("_EmissiveTex"))
            {
                m.SetTexture("_EmTex", src.GetTexture("_EmissiveTex"));
                m.SetColor("_EmColor", src.HasProperty("_EmissiveColor") ? src.GetColor("_EmissiveColor") : Color.white);
                // Emission power is kept at least 1.
                m.SetFloat("_EmPower", src.HasProperty("_EmissiveIntensity") ? Mathf.Max(1f, src.GetFloat("_EmissiveIntensity")) : 1f);
            }
            converted[src] = m;
            return m;
        }

        /// <summary>Converts the materials of every enabled renderer.</summary>
        public static void ConvertToHG(GameObject root)
        {
            // Inactive children are included, but renderers that are themselves disabled are left
            // alone.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the change to take effect.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = ToHG(mats[i]);
                r.sharedMaterials = mats;
            }
        }

        /// <summary>Strips physics/audio/lights from a spawned copy and parks it
        /// on <paramref name="layer"/>. Null or unsupported shaders become
        /// invisible materials; particle renderers are disabled unless kept.</summary>
        public static void Sanitize(GameObject root, int layer = -1, bool keepParticles = false,
            bool keepLights = false, bool keepSolidColliders = false, bool ukParticleLook = false)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are handled only here and skip the material checks below:
                // they are turned off unless kept, and otherwise restyled by one of two UkFx paths
                // that take the root name.
                if (r is ParticleSystemRenderer pr)
                {
                    if (!keepParticles) r.enabled = false;
                    else if (ukParticleLook) UkFx.UkLook(pr, root.name);
                    else UkFx.FixParticleMaterial(pr, root.name);
                    continue;
                }

                Material[] mats = r.sharedMaterials;
                bool stripRenderer = mats.Length == 0;
                for (int i = 0; i < mats.Length; i++)
                {
                    // A slot counts as broken when the material or its shader is missing, the
                    // shader is the error shader, or the platform cannot run it.
                    if (!mats[i] || !mats[i].shader || mats[i].shader.name == "Hidden/InternalErrorShader" || !mats[i].shader.isSupported)
                    {
                        // A renderer with a single broken slot is turned off outright; with
                        // several slots, the broken one becomes the invisible material so the
                        // other submeshes still draw with their own materials at the same indices.
                        if (mats.Length == 1) stripRenderer = true;
                        else mats[i] = Transparent();
                    }
                }
                var mf = r.GetComponent<MeshFilter>();
                // A MeshRenderer with no mesh to draw is turned off as well.
                if (r is MeshRenderer && (!mf || !mf.sharedMesh)) stripRenderer = true;
                if (stripRenderer || (r is ParticleSystemRenderer && !keepParticles)) r.enabled = false;
                else r.sharedMaterials = mats;
            }

            // UI graphics with broken or particle materials fall back to the default material.
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                Material m = g.material;
                bool drop = false;
                if (m && (!m.shader || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader")) { drop = true; }
                // Shaders whose name contains Particles, in any letter case, are also dropped;
                // assigning null makes the Graphic use its default material.
                if (!drop && m && m.shader && m.shader.name.IndexOf("Particles", System.StringComparison.OrdinalIgnoreCase) >= 0) { drop = true; }
                if (drop) g.material = null;
            }

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                if (!keepParticles) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (AudioSource a in root.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            if (!keepLights) foreach (Light l in root.GetComponentsInChildren<Light>(true)) l.enabled = false;
            // Joints go first because a Joint requires a Rigidbody, and Unity refuses to destroy a
            // Rigidbody while a component that requires it remains.
            foreach (Joint j in root.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                if (!keepSolidColliders || c.isTrigger) Object.DestroyImmediate(c);
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
            foreach (Camera c in root.GetComponentsInChildren<Camera>(true)) Object.DestroyImmediate(c);
            // The default of -1 leaves layers untouched; any other value is applied to the whole
            // subtree.
            if (layer >= 0) SetLayer(root.transform, layer);
        }

        private static Material Transparent()
        {
            // One invisible material is created on first use and reused for every broken slot.
            if (!transparent)
            {
                // HGStandard with _Fade=0 draws nothing while the renderer stays enabled.
                transparent = new Material(ROUK.Common.V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"));
                transparent.SetFloat("_Fade", 0f);
                transparent.color = new Color(0f, 0f, 0f, 0f);
            }
            return transparent;
        }

        public static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            // Recurses through every descendant, so the recursion depth equals the hierarchy
            // depth.
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        // ---------------- Animator safety ----------------

        /// <summary>Parameter list, or empty when the object has no controller.</summary>
        public static Dictionary<string, AnimatorControllerParameterType> Params(Animator a)
        {
            // Null, destroyed or controller-less animators get the shared empty table.
            if (!a || !a.runtimeAnimatorController) return empty;
            var d = new Dictionary<string, AnimatorControllerParameterType>();
            // When names are duplicated, the type of the last parameter listed wins.
            foreach (AnimatorControllerParameter p in a.parameters) d[p.name] = p.type;
            return d;
        }
    }

    /// <summary>Every animator call the layer makes goes through here: inert
    /// animators (no controller) and missing parameters/states are ignored.</summary>
    internal class SafeAnimator
    {
        public readonly Animator animator;
        /// <summary>
        /// Parameter table cached by Ready on first use.
        /// </summary>
        private Dictionary<string, AnimatorControllerParameterType> parameters;

        public SafeAnimator(Animator a) => animator = a;

        private bool Ready()
        {
            // Inactive or disabled animators count as not ready, so calls made while they are
            // hidden are dropped rather than queued.
            if (!animator || !animator.runtimeAnimatorController || !animator.isActiveAndEnabled) return false;
            // The table is refetched while it is empty, so a controller that reports no parameters
            // is re-read on every call instead of being cached as empty.
            if (parameters == null || parameters.Count == 0) parameters = UkV1Prefabs.Params(animator);
            return true;
        }

        public bool Has(string name) => Ready() && parameters.ContainsKey(name);

        public void Trigger(string name) { if (Has(name)) animator.SetTrigger(name); }
        public void ResetTrigger(string name) { if (Has(name)) animator.ResetTrigger(name); }
        public void Bool(string name, bool v) { if (Has(name)) animator.SetBool(name, v); }
        public void Float(string name, float v) { if (Has(name)) animator.SetFloat(name, v); }

        public void Play(string state, int layer = 0, float normalizedTime = 0f)
        {
            if (!Ready()) return;
            int hash = Animator.StringToHash(state);
            // Layers past the controller's count and states the layer does not have are skipped
            // rather than passed to Play.
            if (layer < animator.layerCount && animator.HasState(layer, hash)) animator.Play(hash, layer, normalizedTime);
        }
    }
}
