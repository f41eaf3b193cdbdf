using System.Collections.Generic;
using System.Linq;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Weapons;
using ROUK.Arms;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// First-person weapon and arm viewmodel for V1 (the Ultrakill prefabs).
    /// A camera of its own draws the viewmodel layer over the scene camera,
    /// clearing depth only.
    /// </summary>
    public class V1ViewModel : MonoBehaviour
    {
        /// <summary>The viewmodel camera, so the whiplash can draw into it: a line drawn
        /// in the scene camera is hidden behind the opaque arm rendered over it.</summary>
        public Camera vmCamera { get; private set; }
        public bool vmCameraEnabled => vmCamera && vmCamera.enabled;

        /// <summary>The Whiplash anchor — the hand's actual position, in world space.</summary>
        /// <summary>Lives in the viewmodel camera's layer, which the scene camera does not
        /// render, so the anchor is found in viewmodel space and mapped across.</summary>
        /// <param name="world">The anchor, converted to world space.</param>
        public bool TryHookHand(out Vector3 world)
        {
            world = default;
            if (!vmCamera || !vmCamera.enabled || !hookArm || !hookArm.activeInHierarchy
                || !hookHand || !rig || !rig.sceneCam) return false;
            Vector3 vp = vmCamera.WorldToViewportPoint(hookHand.position);
            // A point at or behind the viewmodel camera's plane has no place on screen, so no
            // world point is reported.
            if (vp.z <= 0f) return false;
            // TryHookHand keeps the viewport depth unscaled, unlike TryMuzzle, so the two world
            // points need not lie at the same depth for a given viewport position.
            world = rig.sceneCam.ViewportToWorldPoint(vp);
            return true;
        }

        /// <summary>Where the active weapon's shots leave the barrel, in world space,
        /// read through the viewmodel camera and mapped onto the scene camera.</summary>
        public bool TryMuzzle(out Vector3 world)
        {
            world = default;
            if (!vmCamera || !vmCamera.enabled || shown == null || !rig || !rig.sceneCam) return false;

            // The muzzle is looked up once per weapon and cached, including a null result, so a
            // weapon without a shoot point is not searched again each call.
            if (!muzzles.TryGetValue(shown, out Transform mz)
                && weaponObjects.TryGetValue(shown, out GameObject go) && go)
            {
                // The SlabRevolver's anchor is "ShootPoint (1)"; the others use
                // "ShootPoint" or "Shootpoint".
                string[] names = shown.type == WeaponType.SlabRevolver
                    ? new[] { "ShootPoint (1)", "ShootPoint" }
                    : new[] { "ShootPoint", "Shootpoint" };
                foreach (string n in names)
                    if (mz = FindChild(go.transform, n)) break;
                muzzles[shown] = mz;
            }
            // A cached muzzle can belong to a weapon object that was destroyed or hidden since, so
            // it is checked again on every call.
            if (!mz || !mz.gameObject.activeInHierarchy) return false;

            Vector3 vp = vmCamera.WorldToViewportPoint(mz.position);
            // A muzzle at or behind the viewmodel camera has no on-screen position to map, so the
            // call reports no muzzle.
            if (vp.z <= 0f) return false;
            // The viewmodel camera's depth is rescaled by V1Motor.Scale before mapping, so the
            // muzzle lands at the body's scale in the scene rather than at the viewmodel camera's
            // near distance.
            vp.z *= V1Motor.Scale;
            world = rig.sceneCam.ViewportToWorldPoint(vp);
            return true;
        }

        /// <summary>Whether the scene camera renders FirstPerson or ThirdPerson. The
        /// camera's own params are read, rather than inferred from its distance: the
        /// scene camera drifts between the two positions on its own.</summary>
        public static bool IsFirstPerson(CameraRigController rig, GameObject target)
        {
            if (!rig || rig.target != target || !rig.targetParams) return false;
            return rig.targetParams.currentCameraParamsData.isFirstPerson.value;
        }

        /// <summary>Whether a viewmodel can be built for this body at all.</summary>
        public static bool CanCreate(CharacterBody body)
        {
            if (!UkV1Prefabs.available) return false;
            return FindRig(body) != null;
        }

        /// <summary>The rig that belongs to this body. There is one per viewer, so this
        /// is each player's own camera — never another player's, which would have the
        /// viewmodel floating wherever that player happens to be looking.</summary>
        static CameraRigController FindRig(CharacterBody body)
        {
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.target == body.gameObject && rig.sceneCam) return rig;
            return null;
        }

        public static V1ViewModel Create(V1FirstPerson owner, CharacterBody body)
        {
            var host = new GameObject("V1ViewModelController");
            host.transform.SetParent(owner.transform, false);
            var vm = host.AddComponent<V1ViewModel>();
            vm.body = body;
            vm.owner = owner;
            // A build that fails takes the half-built viewmodel down with it.
            try { vm.Build(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Failed to build V1's viewmodel: " + e);
                Destroy(host);
                return null;
            }
            return vm;
        }

        CharacterBody body;
        V1Motor motor;
        V1WeaponController weapons;
        V1ArmController arms;
        WhiplashVisual whiplash;
        CameraRigController rig;
        Transform root, gunRoot, punchRoot;
        Vector3 gunRootBase, punchRootBase;

        GameObject[] armObjects = new GameObject[2];
        SafeAnimator[] armAnims = new SafeAnimator[2];
        GameObject hookArm;
        Transform hookHand;
        SkinnedMeshRenderer hookModel;
        GameObject worldHook;
        Transform worldHookBone, hookBone;
        SafeAnimator hookAnim;
        byte lastHookState;

        Dictionary<WeaponDef, GameObject> weaponObjects = new Dictionary<WeaponDef, GameObject>();
        Dictionary<WeaponDef, SafeAnimator> weaponAnims = new Dictionary<WeaponDef, SafeAnimator>();
        Dictionary<WeaponDef, V1WeaponRig> weaponRigs = new Dictionary<WeaponDef, V1WeaponRig>();
        Dictionary<WeaponDef, Transform> muzzles = new Dictionary<WeaponDef, Transform>();
        readonly V1WeaponScreens screens = new V1WeaponScreens();
        WeaponDef shown;
        float recoil, bobTime;
        V1FirstPerson owner;
        float twirlRotation = 0, twirlLevel = 0;
        Vector3 sway;
        bool shownV2;
        Light vmLight, sun;
        float sunSearch;
        /// <summary>How strongly the viewmodel's own light follows the world's sun.</summary>
        const float SunStrength = 2f;
        /// <summary>How far the gun is lowered while in the shop, 0 to 1.</summary>
        float shopLower;
        int skinnedWeapons;
        float chargeShake;
        static int vmLayer = -2;

        static int Layer()
        {
            // -2 marks the layer as not yet chosen; -1 is used during the search to mean no free
            // layer was found.
            if (vmLayer != -2) return vmLayer;
            vmLayer = -1;
            // Searches from layer 31 down to 9 for a layer with no name, so the viewmodel takes an
            // unused layer rather than one the game renders.
            for (int i = 31; i > 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                {
                    vmLayer = i;
                    break;
                }
            // With every high layer named, a split-screen player layer is borrowed instead.
            if (vmLayer < 0) vmLayer = LayerMask.NameToLayer("SplitscreenPlayer4");
            Plugin.Log.LogInfo("V1 viewmodel layer: " + vmLayer);
            return vmLayer;
        }

        void Build()
        {
            motor = body.GetComponent<V1Motor>();
            weapons = body.GetComponent<V1WeaponController>();
            arms = body.GetComponent<V1ArmController>();
            whiplash = body.GetComponent<WhiplashVisual>();
            rig = FindRig(body);

            int layer = Layer();

            // The scene camera no longer draws the viewmodel layer; the viewmodel
            // camera draws only that layer, over it.
            Camera scene = rig.sceneCam;
            // Clears only the viewmodel layer's bit; every other layer the scene camera drew stays
            // in its mask.
            scene.cullingMask &= ~(1 << layer);

            var camGo = new GameObject("V1ViewModelCamera");
            camGo.transform.SetParent(scene.transform, false);
            vmCamera = camGo.AddComponent<Camera>();
            // Clearing depth only keeps the scene image underneath, so the arms draw over the
            // world without being cut by walls they reach into.
            vmCamera.clearFlags = CameraClearFlags.Depth;
            vmCamera.cullingMask = 1 << layer;
            // A higher depth makes this camera render after the scene camera, which is what puts
            // the viewmodel on top.
            vmCamera.depth = scene.depth + 0.5f;
            // The near plane sits close in so the arms, parented just in front of the camera, are
            // not clipped away.
            vmCamera.nearClipPlane = 0.01f;
            vmCamera.farClipPlane = 50f;
            vmCamera.fieldOfView = V1Config.ViewmodelFov.Value;
            vmCamera.renderingPath = RenderingPath.Forward;
            vmCamera.allowHDR = false;
            vmCamera.allowMSAA = false;
            vmCamera.depthTextureMode |= DepthTextureMode.Depth;
            // The hands get a directional light of their own, which follows the world's sun.
            var litGo = new GameObject("V1ViewModelSun");
            litGo.transform.SetParent(camGo.transform, false);
            vmLight = litGo.AddComponent<Light>();
            vmLight.type = LightType.Directional;
            vmLight.cullingMask = 1 << layer;
            vmLight.intensity = 0.8f;
            // The camera's rotation is fixed to its parent's, so the viewmodel turns exactly with
            // the scene camera.
            camGo.transform.localRotation = Quaternion.identity;

            root = new GameObject("V1ViewModel").transform;
            root.SetParent(camGo.transform, false);
            // Only the root is put on the layer here; the spawned prefabs are placed on it by
            // Sanitize.
            root.gameObject.layer = layer;

            Transform gunsRef = UkV1Prefabs.Find("Main Camera/Guns");
            Transform punchRef = UkV1Prefabs.Find("Main Camera/Punch");

            gunRoot = new GameObject("Guns").transform;
            gunRoot.SetParent(root, false);
            // Without the reference prefab the gun root sits at the camera's origin; the base is
            // kept for the bob and sway offsets added each frame.
            gunRootBase = gunsRef ? gunsRef.localPosition : Vector3.zero;
            gunRoot.localPosition = gunRootBase;
            gunRoot.localRotation = gunsRef ? gunsRef.localRotation : Quaternion.identity;

            punchRoot = new GameObject("Punch").transform;
            punchRoot.SetParent(root, false);
            punchRootBase = punchRef ? punchRef.localPosition : Vector3.zero;
            punchRoot.localPosition = punchRootBase;
            punchRoot.localRotation = punchRef ? punchRef.localRotation : Quaternion.identity;

            armObjects[0] = SpawnUk("Assets/Prefabs/Weapons/Arm Blue.prefab", punchRoot);
            armObjects[1] = SpawnUk("Assets/Prefabs/Weapons/Arm Red.prefab", punchRoot);
            for (int i = 0; i < 2; i++)
                armAnims[i] = armObjects[i] ? new SafeAnimator(armObjects[i].GetComponentInChildren<Animator>(true)) : null;

            // The arms' punch trails stay off.
            foreach (GameObject ao in armObjects)
            {
                if (!ao) continue;
                foreach (var tr in ao.GetComponentsInChildren<TrailRenderer>(true)) tr.enabled = false;
            }

            Transform hookRef = UkV1Prefabs.Find("Main Camera/Punch/Hook Arm");
            if (hookRef)
            {
                hookArm = Object.Instantiate(hookRef.gameObject, punchRoot, false);
                UkV1Prefabs.Sanitize(hookArm, layer);
                hookAnim = new SafeAnimator(hookArm.GetComponentInChildren<Animator>(true));
                hookHand = FindChild(hookArm.transform, "hand");
                BuildWorldHook();
                // The prefab's own beam is dropped; WhiplashVisual draws the line.
                if (hookArm.TryGetComponent(out LineRenderer beam))
                    beam.enabled = false;
                // The hook arm stays hidden until the whiplash state becomes non-zero.
                hookArm.SetActive(false);
            }

            weapons.onWeaponChanged += OnWeaponChanged;
            weapons.onPrimaryFired += OnPrimary;
            weapons.onAltFired += OnAlt;
            weapons.onShopTap += OnShopTap;
            arms.onPunch += OnPunch;
            arms.onArmChanged += OnArmChanged;
            arms.onPunchBlast += OnPunchBlast;
            arms.onParry += OnParry;
            // Called once by hand so that only the held arm is active from the start, before any
            // arm-change event arrives.
            OnArmChanged(arms.arm);

            // Shows the weapon already held; later changes arrive through onWeaponChanged.
            Refresh();
        }

        /// <summary>Keeps the hands lit by what lights the world — the sun, and the
        /// point lights nearest the camera.</summary>
        void UpdateLighting()
        {
            if (!vmLight) return;

            // The world's sun, searched for at most once a second.
            sunSearch -= Time.unscaledDeltaTime;
            if (!sun || !sun.isActiveAndEnabled)
            {
                if (sunSearch <= 0f)
                {
                    sunSearch = 1f;
                    sun = RenderSettings.sun;
                    if (!sun || !sun.isActiveAndEnabled)
                    {
                        sun = null;
                        foreach (var l in Object.FindObjectsOfType<Light>())
                            if (l != vmLight && l.type == LightType.Directional && l.isActiveAndEnabled && (!sun || l.intensity > sun.intensity))
                                sun = l;
                    }
                }
            }
            if (sun)
            {
                var sunTf = sun.transform;
                vmLight.transform.rotation = sunTf.rotation;
                vmLight.color = sun.color;
            }
            else
            {
                vmLight.transform.localRotation = Quaternion.identity;
                vmLight.color = Color.white;
                // With no sun, a fixed intensity replaces the sun-scaled value set in TintToWorld.
                vmLight.intensity = 0.8f;
            }

            TintToWorld();
        }

        /// <summary>Dims the viewmodel's sun by how much of the gun the world's sun
        /// actually reaches, keeps the world's own lights off the viewmodel layer, and
        /// copies the nearest point lights that reach the camera onto it.</summary>
        void TintToWorld()
        {
            Camera cam = rig ? rig.sceneCam : null;
            if (!cam || !vmCamera) return;

            Vector3 at = cam.transform.position;
            int layer = Layer();
            bool hasSun = sun && sun.isActiveAndEnabled;
            Vector3 toSun = hasSun ? -sun.transform.forward : Vector3.up;
            // The renderer list is rebuilt whenever the number of built weapons changes, since
            // each new weapon brings renderers of its own.
            if (litWeaponCount != weaponObjects.Count) CollectLitRenderers();

            // Eased per renderer, so a verdict that flips between frames does not flicker.
            float blend = 1f - Mathf.Exp(-8f * Time.deltaTime);
            float total = 0f;
            int count = 0;
            foreach (Renderer r in litRenderers)
            {
                if (!r || !r.gameObject.activeInHierarchy) continue;
                float target = hasSun ? SunVisibility(r, cam, toSun) : 0f;
                sunVisibility.TryGetValue(r, out float v);
                v = Mathf.Lerp(v, target, blend);
                sunVisibility[r] = v;
                total += v;
                count++;
            }
            // With no visible lit renderer the previous sunShown is kept rather than dropping to
            // zero.
            if (count > 0) sunShown = total / count;
            if (vmLight && hasSun)
                vmLight.intensity = sun.intensity * SunStrength * sunShown;

            // Only the viewmodel's own lights may light its layer.
            int notVm = ~(1 << layer);
            foreach (Light l in Light.GetLights(LightType.Directional, layer))
                if (l && l != vmLight) l.cullingMask &= notVm;
            foreach (Light l in Light.GetLights(LightType.Point, layer))
                if (l && System.Array.IndexOf(lamps, l) < 0) l.cullingMask &= notVm;
            foreach (Light l in Light.GetLights(LightType.Spot, layer))
                if (l) l.cullingMask &= notVm;

            int used = 0;
            var nearest = Light.GetLights(LightType.Point, 0)
                .OrderBy(x => x ? (x.transform.position - at).sqrMagnitude : float.MaxValue);
            foreach (Light l in nearest)
            {
                if (used >= lamps.Length) break;
                // A light whose mask is exactly the viewmodel layer is one of this viewmodel's own
                // lamps, and is not copied again.
                if (!l || !l.isActiveAndEnabled || l.cullingMask == 1 << layer) continue;
                // Only lights whose range reaches the camera are copied, since a light out of
                // range would not light anything at the camera's position.
                if ((l.transform.position - at).sqrMagnitude >= l.range * l.range) continue;
                // Lamps are created on first need and reused after, up to three.
                if (!lamps[used]) lamps[used] = Lamp("V1ViewModelLamp" + used, layer);
                Light lamp = lamps[used];
                lamp.enabled = true;
                lamp.transform.position = l.transform.position;
                lamp.color = l.color;
                lamp.intensity = l.intensity;
                lamp.range = l.range;
                used++;
            }
            // Lamps left over this frame are switched off rather than destroyed, ready for reuse.
            for (; used < lamps.Length; used++)
                if (lamps[used]) lamps[used].enabled = false;
        }

        /// <summary>How far the sun test looks for cover: the game's shadow distance,
        /// clamped to 30..150 world units.</summary>
        static float ShadowReach => Mathf.Clamp(QualitySettings.shadowDistance, 30f, 150f);

        // The viewmodel's lighting state, for the console.
        internal string DebugLighting()
        {
            return $"shadowDistance={QualitySettings.shadowDistance:F0} sun={(sun ? sun.name + " i" + sun.intensity.ToString("F2") + " mask=" + sun.cullingMask : "none")} shown={sunShown:F2} " +
                   $"vmLight={(vmLight ? vmLight.type + " i" + vmLight.intensity.ToString("F2") + " en=" + vmLight.enabled + " mask=" + vmLight.cullingMask + " fwd=" + vmLight.transform.forward.ToString("F2") : "none")} " +
                   $"lamps={string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(lamps, l => l && l.enabled), l => (l.transform.position - (rig && rig.sceneCam ? rig.sceneCam.transform.position : Vector3.zero)).ToString("F1")))} " +
                   $"renderers={litRenderers.Count} mats=" +
                   string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(
                       System.Linq.Enumerable.Where(litRenderers, r => r && r.gameObject.activeInHierarchy), 3),
                       r => r.sharedMaterial ? r.sharedMaterial.shader.name : "-"));
        }


        // A non-shadow-casting light on the viewmodel layer, standing in for a world light
        Light Lamp(string name, int layer)
        {
            // Parented to this controller, so the lamps are destroyed with it.
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.renderMode = LightRenderMode.ForcePixel; l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>Fraction (1 centre + 4 corners, padded) of r still lit by the world sun from cam.</summary>
        float SunVisibility(Renderer r, Camera cam, Vector3 toSun)
        {
            Bounds b = r.bounds;
            Vector3 right = vmCamera.transform.right, up = vmCamera.transform.up;
            int lit = 0;
            foreach (Vector2 o in sampleOffsets)
            {
                // Samples are spread across half the bounds' diagonal along the camera's right and
                // up axes, so they follow the view rather than the world axes.
                Vector3 w = b.center + right * (o.x * b.extents.magnitude * 0.5f) + up * (o.y * b.extents.magnitude * 0.5f);
                Vector3 vp = vmCamera.WorldToViewportPoint(w);
                if (vp.z <= 0f) { lit++; continue; }                      // behind the camera: counted as lit
                // The sample is found in viewmodel space and carried to the same screen spot in
                // the scene, so the ray starts where the gun appears to be in the world.
                Vector3 p = cam.ViewportToWorldPoint(vp);
                // Example: three of five samples with a clear line to the sun gives 0.6.
                if (!Physics.Raycast(p, toSun, ShadowReach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) lit++;
            }
            return lit / (float)sampleOffsets.Length;
        }

        /// <summary>Gathers the viewmodel's renderers that take world light, converting their
        /// opaque Ultrakill materials to the game's shader.</summary>
        void CollectLitRenderers()
        {
            // The count is recorded first, so this rebuild is not triggered again on the next
            // frame.
            litWeaponCount = weaponObjects.Count;
            litRenderers.Clear();
            litMaterials.Clear();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is SpriteRenderer || r is LineRenderer || r is TrailRenderer
                    || r.name.EndsWith(" Emission")) continue;
                var mats = r.sharedMaterials;
                var lit = new List<int>();
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (!m || !m.shader) continue;
                    if (m.shader.name.StartsWith("Hopoo"))
                        lit.Add(i);
                    else if (m.shader.name.StartsWith("ULTRAKILL/") && m.renderQueue <= 2500 && !m.IsKeywordEnabled("TRANSPARENCY")
                        && m.name.IndexOf("Screen", System.StringComparison.OrdinalIgnoreCase) < 0
                        && (m.name.IndexOf("Heat", System.StringComparison.OrdinalIgnoreCase) < 0
                            || m.name.IndexOf("Sink", System.StringComparison.OrdinalIgnoreCase) >= 0))
                        lit.Add(i);
                }
                if (lit.Count == 0) continue;

                bool dirty = false;
                foreach (int i in lit)
                {
                    var m = mats[i];
                    // Materials already on the game's shader are counted as lit but left as they
                    // are.
                    if (!m || !m.shader || m.shader.name.StartsWith("Hopoo")) continue;
                    var hg = UkV1Prefabs.ToHG(m);
                    // Unlit materials keep their look as emission.
                    if (m.name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) >= 0 && m.mainTexture)
                    {
                        hg.SetTexture("_EmTex", m.mainTexture);
                        hg.SetColor("_EmColor", Color.white);
                        hg.SetFloat("_EmPower", 1f);
                    }
                    mats[i] = hg;
                    dirty = true;
                }
                // sharedMaterials returns a copy, so the changed array must be written back for
                // the swap to take effect.
                if (dirty) r.sharedMaterials = mats;
                litRenderers.Add(r);
                // Indices are kept only for renderers that mix lit and unlit materials.
                if (lit.Count < mats.Length) litMaterials[r] = lit;
            }
        }

        readonly List<Renderer> litRenderers = new List<Renderer>();
        int litWeaponCount = -1;
        /// <summary>The viewmodel's copies of the nearest world point lights.</summary>
        readonly Light[] lamps = new Light[3];
        /// <summary>How much of the viewmodel the world's sun reaches, 0 to 1.</summary>
        float sunShown = 1f;
        // Material indices that take world light, per renderer, where not all of them do.
        readonly Dictionary<Renderer, List<int>> litMaterials = new Dictionary<Renderer, List<int>>();
        /// <summary>Per-renderer sun verdicts, eased across frames — so a decision that
        /// flips between two rays a frame apart does not flip the light with it.</summary>
        readonly Dictionary<Renderer, float> sunVisibility = new Dictionary<Renderer, float>();
        static readonly Vector2[] sampleOffsets =
        {
            Vector2.zero, new Vector2( 0.6f,  0.6f), new Vector2(-0.6f,  0.6f),
            new Vector2( 0.6f, -0.6f), new Vector2(-0.6f, -0.6f),
        };

        GameObject SpawnUk(string path, Transform parent)
        {
            GameObject go = UkAssets.UkAssetLoader.Load<GameObject>(path);
            if (!go) return null;
            GameObject inst = Object.Instantiate(go, parent, false);
            // Spawned active so the prefab's components initialise; the caller may hide it again
            // afterwards.
            inst.SetActive(true);
            UkV1Prefabs.Sanitize(inst, Layer());
            // The viewmodel is always on screen, so its animators always animate.
            foreach (var a in inst.GetComponentsInChildren<Animator>(true))
            {
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.applyRootMotion = false;
            }
            return inst;
        }

        GameObject WeaponObject(WeaponDef w)
        {
            if (w == null) return null;
            if (weaponObjects.TryGetValue(w, out var go)) return go;

            // Built on first request and cached, including a null when the prefab fails to load,
            // so a missing weapon is not reloaded every frame.
            go = SpawnUk(UkV1Prefabs.WeaponPrefabPath(w), gunRoot);
            if (go) go.SetActive(false);
            MatchArmToBody(go);   // the weapon's arm drawn with the game's shader
            weaponObjects[w] = go;
            weaponAnims[w] = go ? new SafeAnimator(go.GetComponentInChildren<Animator>(true)) : null;
            weaponRigs[w] = go ? new V1WeaponRig(w, go) : null;
            return go;
        }

        /// <summary>Converts the weapon's arm materials (those textured T_MainArm) to the
        /// game's shader.</summary>
        static void MatchArmToBody(GameObject go)
        {
            if (!go) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;   // no mesh to conform
                var arr = r.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < arr.Length; i++)
                {
                    var m = arr[i];
                    if (m && m.HasProperty("_MainTex") && m.mainTexture
                        && m.mainTexture.name == "T_MainArm")
                    {
                        arr[i] = UkV1Prefabs.ToHG(m);
                        dirty = true;
                    }
                }
                if (dirty) r.sharedMaterials = arr;
            }
        }

        void Refresh() => OnWeaponChanged(weapons.active);

        void OnWeaponChanged(WeaponDef w)
        {
            // Reference equality is used because a WeaponDef identifies a weapon by instance.
            if (ReferenceEquals(shown, w)) return;

            if (shown != null && weaponObjects.TryGetValue(shown, out var old) && old)
                old.SetActive(false);
            if (shown != null && weaponRigs.TryGetValue(shown, out var oldRig))
                oldRig?.OnShown(false);
            shown = w;

            var go = WeaponObject(w);
            if (go)
                go.SetActive(true);
            if (w != null && weaponRigs.TryGetValue(w, out var newRig))
                newRig?.OnShown(true);
        }

        SafeAnimator Anim(WeaponDef w) => w != null && weaponAnims.TryGetValue(w, out var a) ? a : null;

        void OnPrimary(WeaponDef w)
        {
            // Every primary shot resets the kick to full before the weapon's own animation runs.
            recoil = 1f;
            if (weaponRigs.TryGetValue(w, out var rig)) rig?.OnShot();
            var anim = Anim(w);
            if (anim == null) return;
            switch (w.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    // RandomChance picks which shot clip the animator plays.
                    anim.Float("RandomChance", Random.value);
                    anim.Trigger("Shoot");
                    break;
                case WeaponType.Shotgun:
                    anim.Trigger(w.variant == WeaponVariant.Green ? "PumpFire" : "Fire");
                    break;
                case WeaponType.Jackhammer:
                    // One clip per charge tier.
                    anim.Play(weapons.hammerTier == 2 ? "FireStrongest"
                            : weapons.hammerTier == 1 ? "FireStrong" : "Fire", 0, 0f);
                    break;
                case WeaponType.RocketLauncher:
                    anim.Trigger("Fire");
                    break;
                default:
                    anim.Trigger("Shoot");
                    break;
            }
        }

        void OnAlt(WeaponDef w)
        {
            var anim = Anim(w);
            if (anim == null) return;
            switch (w.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    // The Green revolver's alternate fire is a coin flip played by the held arm,
                    // not a shot, so no recoil is added.
                    if (w.variant == WeaponVariant.Green) { armAnims[(int)arms.arm]?.Trigger("CoinFlip"); break; }
                    anim.Trigger("ChargeShoot");
                    recoil = 1.5f;
                    if (weaponRigs.TryGetValue(w, out var rev)) rev?.OnShot();
                    break;
                case WeaponType.Shotgun: anim.Trigger(w.variant == WeaponVariant.Green ? "Pump" : w.variant == WeaponVariant.Red ? "Secondary Fire" : "Pump"); break;
                case WeaponType.Jackhammer:
                    anim.Play(w.variant == WeaponVariant.Green ? "Pump"
                        : w.variant == WeaponVariant.Red ? "SawingShot" : "NadeSpawn", 0, 0f);
                    break;
                case WeaponType.Nailgun: anim.Trigger("SuperShoot"); break;
                case WeaponType.SawbladeLauncher: anim.Trigger("SuperShoot"); break;
                case WeaponType.RocketLauncher:
                    if (w.variant == WeaponVariant.Green) anim.Trigger("Fire");
                    else if (w.variant == WeaponVariant.Red) { anim.Trigger("Spray"); }
                    break;
                case WeaponType.Railcannon:
                    if (w.variant == WeaponVariant.Green) anim.Trigger("FireTrigger");
                    else if (w.variant == WeaponVariant.Red) anim.Trigger("BossTrigger");
                    break;
            }
        }

        void OnPunch(Arms.ArmType arm)
        {
            var anim = armAnims[(int)arm];
            if (anim == null) return;
            anim.Float("PunchRandomizer", Random.value);
            anim.Trigger("Punch");
        }

        /// <summary>The held arm taps the shop button.</summary>
        void OnShopTap()
        {
            armAnims[(int)arms.arm]?.Trigger("ShopTap");
        }

        /// <summary>Eases the arms' second animation layer in while in the shop, and back
        /// out afterwards.</summary>
        void UpdateShopHand()
        {
            bool want = weapons.inShop;
            float dt = Time.deltaTime;
            foreach (var sa in armAnims)
            {
                var a = sa?.animator;
                // Animators with a single layer have no shop layer to ease.
                if (!a || !a.isActiveAndEnabled || a.layerCount < 2) continue;
                float w = a.GetLayerWeight(1);
                if (want && w < 1f)
                    a.SetLayerWeight(1, Mathf.MoveTowards(w, 1f, dt / 10f + 5f * dt * (1f - w)));
                else if (!want && w > 0f)
                    a.SetLayerWeight(1, Mathf.MoveTowards(w, 0f, dt / 10f + 5f * dt * w));
            }
        }

        void OnPunchBlast()
        {
            // Only the second arm has a punch blast animation.
            armAnims[1]?.Trigger("PunchBlast");
        }

        void OnParry()
        {
            // Snap the held arm into the hook pose so the next Punch restarts cleanly.
            var anim = armAnims[(int)arms.arm];
            if (anim == null) return;
            anim.ResetTrigger("Punch");
            // The clip is started 0.065 of the way in, then the animator is stepped by zero time
            // so the pose applies this frame rather than next.
            anim.Play("Hook", 0, 0.065f);
            anim.animator.Update(0f);
        }

        void OnArmChanged(Arms.ArmType arm)
        {
            for (int i = 0; i < 2; i++)
                if (armObjects[i]) armObjects[i].SetActive(i == (int)arm);
            // The Knuckleblaster starts from Idle; the other arm plays its Equip clip.
            if (arm == Arms.ArmType.Knuckleblaster)
                armAnims[(int)arm]?.Play("Idle", 0, 0f);
            else
            {
                armAnims[(int)arm]?.Trigger("Equip");
            }
        }

        /// <summary>The active weapon's rig and the arm that shows with it, for the console.</summary>
        public string DebugRig()
        {
            string weapon = shown != null && weaponRigs.TryGetValue(shown, out var r) && r != null
                ? r.DebugRail() : "no rig";
            var a = armAnims[(int)arms.arm]?.animator;
            return $"{weapon} armShopLayer={(a && a.layerCount > 1 ? a.GetLayerWeight(1) : -1f):F2}";
        }

        /// <summary>What the console's viewmodel command reports: the camera and every mesh.</summary>
        public string Describe(bool activeOnly = false)
        {
            var sb = new System.Text.StringBuilder();
            // The viewmodel camera and scene camera are assumed to exist; this is only called
            // while the viewmodel is built.
            sb.Append($"cam enabled={vmCamera.enabled} depth={vmCamera.depth} sceneDepth={rig.sceneCam.depth} " +
                      $"mask={vmCamera.cullingMask} target={(vmCamera.targetTexture ? vmCamera.targetTexture.name : "screen")} " +
                      $"sceneTarget={(rig.sceneCam.targetTexture ? rig.sceneCam.targetTexture.name : "screen")}\n");

            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (activeOnly && (!r.gameObject.activeInHierarchy || !r.enabled)) continue;
                Vector3 p = vmCamera.transform.InverseTransformPoint(r.bounds.center);
                sb.Append($"  {r.name} active={r.gameObject.activeInHierarchy} enabled={r.enabled} " +
                          $"layer={r.gameObject.layer} local={p:F2} size={r.bounds.size:F2} " +
                          $"shader={(r.sharedMaterial && r.sharedMaterial.shader ? r.sharedMaterial.shader.name + "/" + r.sharedMaterial.shader.isSupported : "none")}\n");
            }

            foreach (var c in root.GetComponentsInChildren<Canvas>(true))
            {
                if (activeOnly && !c.gameObject.activeInHierarchy) continue;
                sb.Append($"  canvas {c.name} enabled={c.enabled} mode={c.renderMode} layer={c.gameObject.layer} " +
                          $"cam={(c.worldCamera ? c.worldCamera.name : "none")} scale={c.transform.lossyScale.x:F4}\n");
            }
            foreach (var g in root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
            {
                if (activeOnly && !g.gameObject.activeInHierarchy) continue;
                var m = g.materialForRendering;
                sb.Append($"  ui {g.GetType().Name} {g.name} enabled={g.enabled} color={g.color} " +
                          $"mat={(m ? m.name + ":" + (m.shader ? m.shader.name + "/" + m.shader.isSupported : "noshader") : "null")}\n");
            }
            return sb.ToString();
        }

        // ---- hand animation ------------------------------------------------

        /// <summary>What the held weapon's charge adds this frame: the Red revolvers'
        /// twirl, and a shake that grows with the charge.</summary>
        void UpdateHeldAnimations()
        {
            var anim = Anim(shown);
            chargeShake = 0f;
            if (shown == null) return;
            float charge = weapons.altCharge;
            switch (shown.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    if (shown.variant == WeaponVariant.Red)
                    {
                        anim?.Bool("Spinning", charge > 0f);
                        Twirl(charge);
                    }
                    else if (shown.variant == WeaponVariant.Blue)
                    {
                        // Example: a full charge of 1 shakes the gun by up to 0.02 units.
                        chargeShake = charge * 0.4f * 0.05f;
                    }
                    break;
                case WeaponType.Shotgun:
                    if (shown.variant == WeaponVariant.Blue)
                    {
                        chargeShake = charge * 0.05f;
                    }
                    break;
                case WeaponType.Jackhammer:
                    if (weapons.hammerCharging) chargeShake = charge * 0.04f;
                    break;
            }
        }

        void Twirl(float charge)
        {
            // The spin is drawn onto the revolver's bone, faster with each charge level,
            // and winds down once the charge is released.
            if (!weaponObjects.TryGetValue(shown, out var go) || !go) return; var anim = Anim(shown);
            bool sabra = shown.type == WeaponType.SlabRevolver;
            if (charge > 0f)
                twirlLevel = Mathf.Min(3f, Mathf.Floor(charge * 4f)) + 1f;
            else if (twirlRotation != 0f)
                twirlLevel = Mathf.MoveTowards(twirlLevel, 0.1f, Time.deltaTime * 100f * twirlLevel);
            else { twirlLevel = 0f; return; }

            bool neg = twirlRotation < 0f;
            // At level 3 the spin runs at 1200 × 1.5 = 1800 degrees a second.
            twirlRotation += 1200f * (twirlLevel / 3f + 0.5f) * Time.deltaTime;
            anim?.Float("TwirlSpeed", twirlLevel / 3f);
            Transform bone = FindChild(go.transform, "Revolver_Bone");
            var ring = bone ? bone.GetComponentInChildren<SpriteRenderer>(true) : null;
            // The ring's alpha steps with the charge: 0, 1/3 or 2/3, never fully opaque.
            if (ring) ring.color = new Color(1f, 1f, 1f, Mathf.Min(2f, Mathf.Floor(charge * 4f)) / 3f);
            // Once released, the twirl stops when the rotation passes zero from below, so the
            // revolver ends in its rest pose.
            if (charge <= 0f && neg && twirlRotation >= 0f) { twirlRotation = 0f; return; }
            while (twirlRotation > 180f) twirlRotation -= 360f;
            if (bone) bone.localRotation = Quaternion.Euler(bone.localRotation.eulerAngles
                + (sabra ? Vector3.left : Vector3.forward) * twirlRotation);
        }

        static Transform FindChild(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
                if (FindChild(t.GetChild(i), name) is Transform f) return f;
            return null;
        }

        void OnDestroy()
        {
            if (weapons) { weapons.onWeaponChanged -= OnWeaponChanged; weapons.onPrimaryFired -= OnPrimary; weapons.onAltFired -= OnAlt; weapons.onShopTap -= OnShopTap; }
            if (arms) { arms.onPunch -= OnPunch; arms.onArmChanged -= OnArmChanged; arms.onPunchBlast -= OnPunchBlast; arms.onParry -= OnParry; }
            // Every rig is told it is hidden, so any effect it shows outside the viewmodel is put
            // away.
            foreach (var r in weaponRigs.Values) r?.OnShown(false);
            // The camera lives under the scene camera, not under this object, so it has to be
            // destroyed by hand; the viewmodel root and its light go with it.
            if (vmCamera) Destroy(vmCamera.gameObject);
            // The world hook has no parent, so it is destroyed explicitly.
            if (worldHook) Destroy(worldHook);
        }

        // ---- hook systems --------------------------------------------------

        /// <summary>Builds a copy of the hook arm's "Hook 1" bone chain and its "Hook" mesh,
        /// drawn in the world while the hook is out.</summary>
        void BuildWorldHook()
        {
            hookBone = FindChild(hookArm.transform, "Hook 1");
            SkinnedMeshRenderer model = null;
            foreach (var r in hookArm.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "Hook") { model = r; break; }
            hookModel = model;
            // Without the bone, the mesh or its data, no world copy is built and the arm's own
            // hook mesh always stays visible.
            if (!hookBone || !hookModel || !hookModel.sharedMesh)
                return;

            worldHook = new GameObject("V1WhiplashHook");
            var copies = new Dictionary<string, Transform>();
            worldHookBone = CopyBones(hookBone, worldHook.transform, copies);
            var go = new GameObject("Hook");
            go.transform.SetParent(worldHook.transform, false);
            // ULTRAKILL/Master materials are converted to the game's shader; the rest stay.
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = hookModel.sharedMesh;
            var mats = hookModel.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] && mats[i].shader && mats[i].shader.name.StartsWith("ULTRAKILL/Master"))
                    mats[i] = UkV1Prefabs.ToHG(mats[i]);
            smr.sharedMaterials = mats;
            Transform[] bind = hookModel.bones;
            var newBind = new Transform[bind.Length];
            for (int i = 0; i < bind.Length; i++)
                newBind[i] = bind[i] && copies.TryGetValue(bind[i].name, out var t) ? t : worldHookBone;
            smr.bones = newBind;
            smr.rootBone = worldHookBone;
            // The world copy is far from its bind-pose bounds, so it is updated even when those
            // bounds are off screen.
            smr.updateWhenOffscreen = true;
            worldHook.SetActive(false);
        }

        static Transform CopyBones(Transform src, Transform parent, Dictionary<string, Transform> copies)
        {
            var t = new GameObject(src.name).transform;
            t.SetParent(parent, false);
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            // Copies are keyed by name, so a repeated bone name maps to the last copy made.
            copies[src.name] = t;
            for (int i = 0; i < src.childCount; i++) CopyBones(src.GetChild(i), t, copies);
            return t;
        }

        /// <summary>Draws the world copy of the hook at the hook point, turned along the line
        /// from the hand, while the hook is out (states 1 to 4).</summary>
        void UpdateWorldHook(byte state)
        {
            if (!hookModel || !worldHook) return;
            // The world copy is shown only while the hook is out and the hook arm itself is
            // visible.
            bool show = state >= 1 && state <= 4 && hookArm.activeInHierarchy;
            // The arm's own hook mesh hides while the world copy shows.
            hookModel.enabled = !show;
            worldHook.SetActive(show);
            if (!show) return;
            Vector3 tip = whiplash.hookPoint;
            // Without a visible hand, the hook is turned along the line from the scene camera
            // instead.
            Vector3 from = TryHookHand(out var hand) ? hand : rig.sceneCam.transform.position;
            Vector3 dir = tip - from;
            worldHookBone.position = tip;
            worldHookBone.rotation = Quaternion.FromToRotation(Vector3.up,
                dir.sqrMagnitude > 1e-4f ? dir.normalized : rig.sceneCam.transform.forward);
            // The copy is scaled by the hook bone's size relative to the viewmodel root, then by
            // the body's scale.
            worldHookBone.localScale = Vector3.one * (hookBone.lossyScale.x / Mathf.Max(root.lossyScale.x, 1e-4f))
                * V1Motor.Scale;
        }

        bool InCutscene()
        {
            // A hidden HUD or a disabled scene camera is taken as a cutscene.
            if (!rig.isHudAllowed || !rig.isActiveAndEnabled || !rig.sceneCam.enabled || !rig.sceneCam.gameObject.activeInHierarchy)
                return true;
            foreach (var other in CameraRigController.readOnlyInstancesList)
                if (other && other != rig && other.isActiveAndEnabled && (other.isCutscene || other.suppressPlayerCameras))
                    return true;
            return false;
        }

        void LateUpdate()
        {
            if (!body || !rig || !rig.sceneCam)
            {
                // The viewmodel destroys itself once its body, rig or scene camera is gone.
                Destroy(gameObject);
                return;
            }

            // The viewmodel is drawn only while alive, in the FirstPerson camera
            // state, outside vehicles and cutscenes.
            bool alive = body.healthComponent && body.healthComponent.alive;
            bool firstPerson = IsFirstPerson(rig, body.gameObject);
            // The camera is switched off rather than the objects, so the rest of the update still
            // runs each frame.
            vmCamera.enabled = alive && firstPerson && !body.currentVehicle && !InCutscene();
            vmCamera.fieldOfView = V1Config.ViewmodelFov.Value;

            // Picks up a change of weapon that did not arrive through the event.
            if (!ReferenceEquals(weapons.active, shown)) Refresh();

            // A skin change while the weapons are built switches their materials in
            // place; new weapons pick the skin up where they are built.
            bool v2 = body.skinIndex == 1;
            // A skin is also reapplied whenever a new weapon has been built since the last pass.
            if (weaponObjects.Count != skinnedWeapons || v2 != shownV2)
            {
                shownV2 = v2;
                skinnedWeapons = weaponObjects.Count;
                foreach (var go in weaponObjects.Values) V1Skins.Apply(go, v2);
            }

            // The active weapon's screens.
            if (shown != null && weaponObjects.TryGetValue(shown, out var shownGo) && shownGo)
                screens.Update(shownGo, shown, weapons);

            UpdateHeldAnimations();
            UpdateShopHand();
            UpdateLighting();

            // Movement sway and bob.
            Vector3 vel = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            // Velocity is turned into camera space and normalised by 16.5 units a second at the
            // body's scale, so 1 means that speed.
            Vector3 localVel = vmCamera.transform.InverseTransformDirection(vel) / (16.5f * V1Motor.Scale);
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            float planar = new Vector2(localVel.x, localVel.z).magnitude;
            if (grounded && planar > 0.1f && !(motor && motor.sliding))
                bobTime += Time.deltaTime * 10f * Mathf.Min(planar, 1.5f);

            Vector3 bob = new Vector3(Mathf.Sin(bobTime) * 0.04f, -Mathf.Abs(Mathf.Cos(bobTime)) * 0.03f, 0f);
            sway = Vector3.Lerp(sway, new Vector3(-localVel.x * 0.05f, -localVel.y * 0.03f, -localVel.z * 0.04f), Time.deltaTime * 8f);
            recoil = Mathf.MoveTowards(recoil, 0f, Time.deltaTime * 6f);
            // Lowering into and out of the shop takes a quarter of a second.
            shopLower = Mathf.MoveTowards(shopLower, weapons.inShop ? 1f : 0f, Time.deltaTime * 4f);

            gunRoot.localPosition = gunRootBase + bob + sway
                + new Vector3(0f, -0.8f * shopLower, -0.15f * recoil) + Random.insideUnitSphere * chargeShake;
            punchRoot.localPosition = punchRootBase + bob * 0.5f + sway;

            if (shown != null && weaponRigs.TryGetValue(shown, out var weaponRig)) weaponRig?.Update(weapons, Anim(shown));
            if (shown != null) switch (shown.type) { case WeaponType.Shotgun: case WeaponType.Jackhammer:
                if (shown.variant == WeaponVariant.Red) Anim(shown)?.Bool("Sawing", weapons.sawCharging); break; }

            // The whiplash arm follows the hook's state: thrown, pulling, caught.
            if (hookArm && whiplash)
            {
                byte state = whiplash.localState;
                if (state != lastHookState)
                {
                    bool active = state != 0;
                    hookArm.SetActive(active);
                    // Throw plays only when the hook comes out fresh, from state 0 or after a
                    // catch in state 5.
                    if (state == 1 && (lastHookState == 0 || lastHookState == 5)) hookAnim?.Play("Throw");
                    else if (state == 3 || state == 4) hookAnim?.Play("Pull");
                    else if (state == 5) hookAnim?.Play("Catch");
                    lastHookState = state;
                }
                UpdateWorldHook(state);
            }
        }
    }
}
