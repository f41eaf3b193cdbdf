/*
 * Builds and runs a first-person viewmodel for one character body. Create adds a controller under
 * the owner, and Build finds the body's motor, weapon, arm and whiplash components and the camera
 * rig aimed at the body. Build then adds a second camera under the scene camera that draws only
 * one reserved layer, and that layer is removed from the scene camera's culling mask. Weapon
 * models are spawned on first use and cached, and events from the weapon and arm controllers
 * trigger animator states. LateUpdate enables the camera, keeps the shown weapon and skin in sync,
 * offsets the models, updates the lighting and mirrors the synced hook state onto the whiplash arm
 * and a world-space hook copy. TryMuzzle and TryHookHand carry viewmodel points into the world
 * through shared viewport coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HG;
using RoR2;
using ROUK.Arms;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.UkAssets;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace ROUK.Visuals
{
    /// <summary>
    /// First-person view: a dedicated camera, drawn over the scene camera, shows the
    /// ULTRAKILL weapon, arm and whiplash models from the mod's asset bundle with their
    /// own animations.
    ///</summary>
    public class V1ViewModel : MonoBehaviour
    {
        /// <summary>
        /// Components looked up on the body in Build. Create sets body before Build runs, and
        /// LateUpdate destroys this object once body or rig is gone.
        /// </summary>
        private CharacterBody body;
        private V1Motor motor;
        private V1WeaponController weapons;
        private V1ArmController arms;
        private WhiplashVisual whiplash;
        /// <summary>
        /// The rig whose target is the body. Its sceneCam parents the viewmodel camera and receives
        /// every point projected out of it.
        /// </summary>
        private CameraRigController rig;
        public Camera vmCamera { get; private set; }
        /// <summary>
        /// root holds everything vmCamera draws, and gunRoot and punchRoot hold the weapons and the
        /// arms. The two Base positions are rest offsets; LateUpdate adds bob, sway, recoil,
        /// lowering and shake to them each frame.
        /// </summary>
        private Transform root, gunRoot, punchRoot;
        private Vector3 gunRootBase, punchRootBase;

        /// <summary>
        /// The three per-weapon caches are filled together by WeaponObject on first show. An entry
        /// can hold null when the prefab failed to load, so the lookup still hits and the spawn is
        /// not retried.
        /// </summary>
        private readonly Dictionary<WeaponDef, GameObject> weaponObjects = new Dictionary<WeaponDef, GameObject>();
        private readonly Dictionary<WeaponDef, SafeAnimator> weaponAnims = new Dictionary<WeaponDef, SafeAnimator>();
        private readonly Dictionary<WeaponDef, V1WeaponRig> weaponRigs = new Dictionary<WeaponDef, V1WeaponRig>();
        /// <summary>
        /// Arm slots are indexed by casting ArmType: 0 holds the blue arm prefab and 1 the red one.
        /// OnPunchBlast addresses slot 1 directly.
        /// </summary>
        private readonly GameObject[] armObjects = new GameObject[2];
        private readonly SafeAnimator[] armAnims = new SafeAnimator[2];
        /// <summary>
        /// Whiplash arm instance under punchRoot. TryHookHand reads its hand bone, and
        /// UpdateWorldHook hides its skinned hook mesh while the world copy is shown.
        /// </summary>
        private GameObject hookArm;
        private Transform hookHand;
        private SkinnedMeshRenderer hookModel;
        private GameObject worldHook;   // World copy of the hook mesh, driven by the synced state.
        /// <summary>
        /// Root of the copied bone chain inside worldHook; UpdateWorldHook places, turns and scales
        /// it each frame.
        /// </summary>
        private Transform worldHookBone;
        /// <summary>
        /// Source hook bone in the viewmodel, read for its lossy scale when the world copy is
        /// sized.
        /// </summary>
        private Transform hookBone;
        /// <summary>
        /// ShootPoint found per weapon. A null result is stored too, so a weapon without one is not
        /// searched again.
        /// </summary>
        private readonly Dictionary<WeaponDef, Transform> muzzles = new Dictionary<WeaponDef, Transform>();
        private SafeAnimator hookAnim;
        /// <summary>
        /// Last whiplash state handled by LateUpdate. It starts at 0, so the first non-zero state
        /// counts as a change.
        /// </summary>
        private byte lastHookState;
        /// <summary>
        /// WeaponDef on screen, compared by reference with weapons.active. Null forces the next
        /// Refresh to switch.
        /// </summary>
        private WeaponDef shown;
        /// <summary>
        /// recoil is set to 1 or 1.5 by shots and decays at 6 per second. bobTime is the bob phase
        /// in radians and advances only while grounded and moving.
        /// </summary>
        private float recoil, bobTime;
        private V1FirstPerson owner;
        private readonly V1WeaponScreens screens = new V1WeaponScreens();
        /// <summary>
        /// twirlRotation is the accumulated spin angle in degrees, wrapped so it stays at or below
        /// 180. twirlLevel is 1 to 4 while charging and decays toward 0.1 afterwards.
        /// </summary>
        private float twirlRotation;
        private float twirlLevel;
        private Vector3 sway;
        /// <summary>
        /// shownV2 and skinnedWeapons hold the skin and cache size last applied, so V1Skins.Apply
        /// reruns only when either changes.
        /// </summary>
        private bool shownV2;
        /// <summary>
        /// Lowering amount from 0 to 1, eased at 4 per second toward 1 in the shop. At 1 it drops
        /// the guns by 0.8 units.
        /// </summary>
        private float shopLower;
        private int skinnedWeapons;
        /// <summary>
        /// Copy of weapons.drawCount taken at the last refresh. A mismatch means the same weapon
        /// was drawn again.
        /// </summary>
        private int shownDraw;

        /// <summary>
        /// vmLight is the viewmodel's own directional light, and sun is the scene light it follows.
        /// The search for sun reruns at most once a second, timed by sunSearch. SunStrength
        /// multiplies the copied intensity, and MinLight is the floor in dark scenes.
        /// </summary>
        private Light vmLight;
        private Light sun;
        private float sunSearch;
        private const float SunStrength = 2f;
        private const float MinLight = 0.45f;

        /// <summary>
        /// World position of the hook's hand bone, projected from the viewmodel camera
        /// into the scene camera. False when the viewmodel is not showing.
        /// </summary>
        public bool TryHookHand(out Vector3 world)
        {
            world = default;
            // Fails when the camera is off, the whiplash arm is hidden, or any reference is gone.
            if (!vmCamera || !vmCamera.enabled || !hookArm || !hookArm.activeInHierarchy
                || !hookHand || !rig || !rig.sceneCam) return false;
            // Both cameras share viewport space. A viewport point, with z as its distance in front
            // of vmCamera, maps to the world point on the same pixel at that distance from the
            // scene camera.
            var vp = vmCamera.WorldToViewportPoint(hookHand.position);
            // A z at or below zero lies behind the camera and has no matching world point.
            if (vp.z <= 0f) return false;
            world = rig.sceneCam.ViewportToWorldPoint(vp);
            return true;
        }

        public bool vmCameraEnabled => vmCamera && vmCamera.enabled;

        /// <summary>
        /// The shot's origin: the shown weapon's ShootPoint, projected from the viewmodel
        /// camera into the world.
        /// </summary>
        public bool TryMuzzle(out Vector3 world)
        {
            world = default;
            // The muzzle search runs once per weapon; later calls use the muzzles cache.
            if (!vmCamera || !vmCamera.enabled || shown == null || !rig || !rig.sceneCam) return false;
            // Find the first barrel name the weapon has.
            if (!muzzles.TryGetValue(shown, out var muzzle) && weaponObjects.TryGetValue(shown, out var wgo) && wgo)
            {
                // The slab revolver tries ShootPoint (1) before ShootPoint. Other weapons try four
                // spellings in order, and the first name found anywhere in the hierarchy wins.
                var names = shown.type == WeaponType.SlabRevolver ? new[] { "ShootPoint (1)", "ShootPoint" }
                    : new[] { "ShootPoint", "Shootpoint", "ShootPoint L", "ShootPoint R" };
                foreach (var n in names)
                {
                    if (muzzle = FindChild(wgo.transform, n)) break;
                }
                // Stored even when null, which ends the search for this weapon for good.
                muzzles[shown] = muzzle;
            }
            // A muzzle on an inactive child gives no origin.
            if (!muzzle || !muzzle.gameObject.activeInHierarchy) return false;
            var vp = vmCamera.WorldToViewportPoint(muzzle.position);
            if (vp.z <= 0f) return false;
            // The depth is scaled to the body's scale.
            vp.z *= V1Motor.Scale;
            // For example, with V1Motor.Scale at 2, a muzzle 0.5 units in front of vmCamera
            // becomes a world point 1 unit in front of the scene camera.
            world = rig.sceneCam.ViewportToWorldPoint(vp);
            return true;
        }

        internal WeaponDef DebugShown => shown;

        /// <summary>
        /// Null when that arm's prefab failed to load.
        /// </summary>
        internal Animator DebugArmAnimator(ArmType arm) => armAnims[(int)arm]?.animator;

        /// <summary>Only the local, locally-controlled FPS body gets a viewmodel.</summary>
        public static bool IsFirstPerson(CameraRigController rig, GameObject target)
        {
            if (!rig || rig.target != target || !rig.targetParams) return false;
            // Reads the rig's current camera parameters on each call, so it follows camera-mode
            // changes.
            return rig.targetParams.currentCameraParamsData.isFirstPerson.value;
        }

        /// <summary>
        /// Needs the asset bundle loaded and a rig with a scene camera already targeting the body,
        /// because Build depends on finding that rig.
        /// </summary>
        public static bool CanCreate(CharacterBody body)
        {
            if (!UkV1Prefabs.available) return false;
            return FindRig(body) != null;
        }

        /// <summary>
        /// Returns the first live rig that targets this body's object and has a scene camera, or
        /// null.
        /// </summary>
        private static CameraRigController FindRig(CharacterBody body)
        {
            foreach (var r in CameraRigController.readOnlyInstancesList)
            {
                if (r && r.target == body.gameObject && r.sceneCam) return r;
            }
            return null;
        }

        /// <summary>
        /// Build runs inside a try. Any exception while finding components or spawning assets is
        /// logged, the controller object is destroyed, and the caller gets null.
        /// </summary>
        public static V1ViewModel Create(V1FirstPerson owner, CharacterBody body)
        {
            var go = new GameObject("V1ViewModelController");
            go.transform.SetParent(owner.transform, false);
            var vm = go.AddComponent<V1ViewModel>();
            vm.body = body;
            vm.owner = owner;
            try
            {
                vm.Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to build V1's viewmodel: " + e);
                UnityEngine.Object.Destroy(go);
                return null;
            }
            return vm;
        }

        /// <summary>
        /// -2 means the search has not run. During the search, -1 means no free layer was found
        /// yet.
        /// </summary>
        private static int vmLayer = -2;

        /// <summary>
        /// Picks the highest unnamed layer from 31 down to 9 and caches it for all instances. If
        /// all of those are named, it uses the layer named SplitscreenPlayer4; NameToLayer gives -1
        /// when no layer has that name.
        /// </summary>
        private static int Layer()
        {
            if (vmLayer != -2) return vmLayer;
            vmLayer = -1;
            for (int l = 31; l > 8; l--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l)))
                {
                    vmLayer = l;
                    break;
                }
            }
            if (vmLayer < 0) vmLayer = LayerMask.NameToLayer("SplitscreenPlayer4");
            Plugin.Log.LogInfo("V1 viewmodel layer: " + vmLayer);
            return vmLayer;
        }

        /// <summary>
        /// Order matters here. Components and the rig come first, then the camera, light, roots,
        /// arms and hook. Controller events are subscribed only after every object exists, and then
        /// the current arm and weapon are applied.
        /// </summary>
        private void Build()
        {
            motor = body.GetComponent<V1Motor>();
            weapons = body.GetComponent<V1WeaponController>();
            arms = body.GetComponent<V1ArmController>();
            whiplash = body.GetComponent<WhiplashVisual>();
            // If no rig is found, rig.sceneCam below throws and Create discards the controller.
            rig = FindRig(body);
            int layer = Layer();

            var gameCam = rig.sceneCam;
            // The viewmodel renders on its own camera only.
            gameCam.cullingMask &= ~(1 << layer);

            var cam = new GameObject("V1ViewModelCamera");
            cam.transform.SetParent(gameCam.transform, false);
            vmCamera = cam.AddComponent<Camera>();
            // The depth-only clear keeps the scene image. Because this camera's depth is half a
            // step above the scene camera, the viewmodel draws on top of it.
            vmCamera.clearFlags = CameraClearFlags.Depth;
            vmCamera.cullingMask = 1 << layer;
            vmCamera.depth = gameCam.depth + 0.5f;
            vmCamera.nearClipPlane = 0.01f;
            vmCamera.farClipPlane = 50f;
            vmCamera.fieldOfView = V1Config.ViewmodelFov.Value;
            // Deferred shading with HDR and a depth texture is used; MSAA is turned off because
            // deferred rendering does not use it.
            vmCamera.renderingPath = RenderingPath.DeferredShading;
            vmCamera.allowHDR = true;
            vmCamera.allowMSAA = false;
            vmCamera.depthTextureMode |= DepthTextureMode.Depth;

            {
                // This light reaches only the reserved layer. UpdateLighting turns, tints and
                // scales it each frame.
                var sunGo = new GameObject("V1ViewModelSun");
                sunGo.transform.SetParent(cam.transform, false);
                vmLight = sunGo.AddComponent<Light>();
                vmLight.type = LightType.Directional;
                vmLight.cullingMask = 1 << layer;
                vmLight.intensity = 0.8f;
                // Keeps the viewmodel camera aligned with the scene camera it is parented to.
                cam.transform.localRotation = Quaternion.identity;
            }

            root = new GameObject("V1ViewModel").transform;
            root.SetParent(cam.transform, false);
            // root has no renderer. Spawned models get the layer from UkV1Prefabs.Sanitize.
            root.gameObject.layer = layer;

            // Camera-local positions come from the bundle's camera children.
            var guns = UkV1Prefabs.Find("Main Camera/Guns");
            var punch = UkV1Prefabs.Find("Main Camera/Punch");
            gunRoot = new GameObject("Guns").transform;
            gunRoot.SetParent(root, false);
            // A missing bundle child leaves that root at the camera's origin with no rotation.
            gunRootBase = guns ? guns.localPosition : Vector3.zero;
            gunRoot.localPosition = gunRootBase;
            gunRoot.localRotation = guns ? guns.localRotation : Quaternion.identity;
            punchRoot = new GameObject("Punch").transform;
            punchRoot.SetParent(root, false);
            punchRootBase = punch ? punch.localPosition : Vector3.zero;
            punchRoot.localPosition = punchRootBase;
            punchRoot.localRotation = punch ? punch.localRotation : Quaternion.identity;

            armObjects[0] = SpawnUk("Assets/Prefabs/Weapons/Arm Blue.prefab", punchRoot);
            armObjects[1] = SpawnUk("Assets/Prefabs/Weapons/Arm Red.prefab", punchRoot);
            // Each arm animator is wrapped in a SafeAnimator. A failed prefab leaves a null slot,
            // which the event handlers check with ?..
            for (int i = 0; i < 2; i++)
                armAnims[i] = armObjects[i] ? new SafeAnimator(armObjects[i].GetComponentInChildren<Animator>(true)) : null;
            // Arm trails are turned off.
            foreach (var o in armObjects)
                if (o) foreach (var tr in o.GetComponentsInChildren<TrailRenderer>(true)) tr.enabled = false;

            var punchTf = UkV1Prefabs.Find("Main Camera/Punch/Hook Arm");
            if (punchTf)
            {
                // The hook arm is cloned from the bundle's camera child instead of going through
                // SpawnUk. It gets Sanitize, but not SpawnUk's animator settings.
                hookArm = UnityEngine.Object.Instantiate(punchTf.gameObject, punchRoot, false);
                UkV1Prefabs.Sanitize(hookArm, layer, false, false, false, false);
                hookAnim = new SafeAnimator(hookArm.GetComponentInChildren<Animator>(true));
                // The hand bone is where TryHookHand and the world hook's rope direction start.
                hookHand = FindChild(hookArm.transform, "hand");
                // The world hook is built while the arm's hierarchy is complete, before the arm is
                // deactivated.
                BuildWorldHook();
                // The arm's own rope is not drawn.
                var rope = hookArm.GetComponent<LineRenderer>();
                if (rope) rope.enabled = false;
                // Starts hidden; LateUpdate shows it while the synced hook state is non-zero.
                hookArm.SetActive(false);
            }

            // OnDestroy removes every handler added here.
            weapons.onWeaponChanged += OnWeaponChanged;
            weapons.onPrimaryFired += OnPrimary;
            weapons.onAltFired += OnAlt;
            weapons.onInstaClick += OnInstaClick;
            weapons.onShopTap += OnShopTap;
            arms.onPunch += OnPunch;
            arms.onPunchCancelled += OnPunchCancelled;
            arms.onArmChanged += OnArmChanged;
            arms.onPunchBlast += OnPunchBlast;
            arms.onParry += OnParry;
            // Applies the current arm and weapon now instead of waiting for a change event.
            OnArmChanged(arms.arm);
            Refresh();
        }

        // --- lighting -------------------------------------------------------------------

        /// <summary>
        /// Keeps the viewmodel's sunlight matched to the world - the map's sun when the
        /// scene has one, a white default when it hasn't.
        /// </summary>
        private void UpdateLighting()
        {
            if (!vmLight) return;
            // The countdown uses unscaled time, so the one-second search rhythm holds while the
            // game is slowed or paused.
            sunSearch -= Time.unscaledDeltaTime;
            if (!sun || !sun.isActiveAndEnabled)
            {
                if (sunSearch <= 0f)
                {
                    sunSearch = 1f;
                    // RenderSettings.sun is preferred; the brightest-light scan below runs only
                    // when it is missing or inactive.
                    sun = RenderSettings.sun;
                    if (!sun || !sun.isActiveAndEnabled)
                    {
                        // No active RenderSettings.sun: take the brightest active directional
                        // light that is not our own.
                        sun = null;
                        foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                            if (l != vmLight && l.type == LightType.Directional && l.isActiveAndEnabled
                                && (!sun || l.intensity > sun.intensity))
                                sun = l;
                    }
                }
            }
            // Only direction and color are copied here. TintToWorld sets the intensity from the
            // shadow tests.
            if (sun)
            {
                vmLight.transform.rotation = sun.transform.rotation;
                vmLight.color = sun.color;
            }
            else
            {
                // With no sun, the light points along the viewmodel camera, white at 0.8, as it
                // was at build time.
                vmLight.transform.localRotation = Quaternion.identity;
                vmLight.color = Color.white;
                vmLight.intensity = 0.8f;
            }
            TintToWorld();
        }

        /// <summary>
        /// Scales the sun by how much of the weapons it reaches, lifts very dark scenes,
        /// keeps foreign lights off the viewmodel layer and copies the nearest point
        /// lights onto it.
        /// </summary>
        private void TintToWorld()
        {
            // Every step needs both cameras: the scene camera for raycasts and lamp distances, and
            // vmCamera for sampling.
            var cam = rig ? rig.sceneCam : null;
            if (!cam || !vmCamera) return;
            var at = cam.transform.position;
            int layer = Layer();
            bool hasSun = sun && sun.isActiveAndEnabled;
            var toSun = hasSun ? -sun.transform.forward : Vector3.up;
            // Renderers are collected again whenever the weapon cache has grown. New weapons then
            // join the lit set and have their materials converted.
            if (litWeaponCount != weaponObjects.Count) CollectLitRenderers();

            // Smoothing that does not depend on frame rate. At 60 fps, blend = 1 - e^(-8/60) ≈
            // 0.125, so each renderer's visibility closes about an eighth of its gap per frame.
            float blend = 1f - Mathf.Exp(-8f * Time.deltaTime);
            float total = 0f;
            int count = 0;
            foreach (var r in litRenderers)
            {
                if (!r || !r.gameObject.activeInHierarchy) continue;
                // Without a sun every target is 0, so visibilities fade toward dark.
                float target = hasSun ? SunVisibility(r, cam, toSun) : 0f;
                sunVisibility.TryGetValue(r, out var visibility);
                visibility = Mathf.Lerp(visibility, target, blend);
                sunVisibility[r] = visibility;
                total += visibility;
                count++;
            }
            // When no renderer is active, sunShown keeps its last value; it starts at 1.
            if (count > 0) sunShown = total / count;
            // For example, a sun of intensity 1.2 with sunShown at 0.5 gives 1.2 × 2 × 0.5 = 1.2.
            if (vmLight && hasSun) vmLight.intensity = sun.intensity * SunStrength * sunShown;

            // Only a dark scene gets a floor.
            if (vmLight && vmLight.intensity < MinLight)
            {
                var ambient = RenderSettings.ambientLight;
                // Ambient brightness under 0.15 triggers the floor; for example, grayscale 0.2 at
                // intensity 0.5 gives 0.1. When the sun is absent or mostly blocked, the color is
                // also moved halfway to white.
                if (ambient.grayscale * RenderSettings.ambientIntensity < 0.15f)
                {
                    vmLight.intensity = MinLight;
                    if (!hasSun || sunShown < 0.5f) vmLight.color = Color.Lerp(vmLight.color, Color.white, 0.5f);
                }
            }

            // Foreign lights are kept off the viewmodel layer.
            var others = ~(1 << layer);
            // GetLights returns lights of a type that affect a layer. Directional lights other
            // than vmLight, point lights other than the lamp copies, and every spot light lose the
            // viewmodel layer from their masks.
            foreach (var l in Light.GetLights(LightType.Directional, layer))
                if (l && l != vmLight) l.cullingMask &= others;
            foreach (var l in Light.GetLights(LightType.Point, layer))
                if (l && Array.IndexOf(lamps, l) < 0) l.cullingMask &= others;
            foreach (var l in Light.GetLights(LightType.Spot, layer))
                if (l) l.cullingMask &= others;

            // Point lights affecting layer 0 are walked nearest first. Each active one whose range
            // reaches the scene camera is copied onto the next free lamp, up to three.
            int n = 0;
            foreach (var l in Light.GetLights(LightType.Point, 0)
                         .OrderBy(l => l ? (l.transform.position - at).sqrMagnitude : float.MaxValue))
            {
                if (n >= lamps.Length) break;
                var culled = !l || !l.isActiveAndEnabled || l.cullingMask == (1 << layer);   // Ours are skipped
                if (culled || (l.transform.position - at).sqrMagnitude >= l.range * l.range) continue;
                // A lamp is created on first need and then reused.
                var go = lamps[n] ? lamps[n] : (lamps[n] = Lamp("V1ViewModelLamp" + n, layer));
                go.enabled = true;
                go.transform.position = l.transform.position;
                go.color = l.color;
                go.intensity = l.intensity;
                go.range = l.range;
                n++;
            }
            // Lamps left over this frame are disabled, not destroyed.
            for (; n < lamps.Length; n++)
                if (lamps[n]) lamps[n].enabled = false;
        }

        // The sun is tested out to the shadow distance, within 30 to 150.
        private static float ShadowReach => Mathf.Clamp(QualitySettings.shadowDistance, 30f, 150f);

        /// <summary>What the tint pass last applied - diagnostic only.</summary>
        internal string DebugLighting()
        {
            // Lamp positions are shown relative to the scene camera. Only the first three active
            // renderers' shader names are listed.
            return $"shadowDistance={QualitySettings.shadowDistance:F0} sun={(sun ? sun.name + " i" + sun.intensity.ToString("F2") + " mask=" + sun.cullingMask : "none")} shown={sunShown:F2} vmLight={(vmLight ? vmLight.type + " i" + vmLight.intensity.ToString("F2") + " en=" + vmLight.enabled + " mask=" + vmLight.cullingMask + " fwd=" + vmLight.transform.forward.ToString("F2") : "none")} "
                + $"lamps={string.Join(",", lamps.Where(l => l && l.enabled).Select(l => (l.transform.position - (rig && rig.sceneCam ? rig.sceneCam.transform.position : Vector3.zero)).ToString("F1")))} renderers={litRenderers.Count} "
                + "mats=" + string.Join(",", litRenderers.Where(r => r && r.gameObject.activeInHierarchy).Take(3)
                    .Select(r => r.sharedMaterial ? r.sharedMaterial.shader.name : "-"));
        }

        /// <summary>
        /// Average smoothed sun visibility of the active lit renderers, from 0 to 1. It scales
        /// vmLight's intensity.
        /// </summary>
        private float sunShown = 1f;

        // Copies of the nearest point lights, on the viewmodel layer.
        private readonly Light[] lamps = new Light[3];

        /// <summary>
        /// Point light parented to this controller that lights only the given layer, in pixel mode
        /// and without shadows. TintToWorld moves it onto a copied scene light.
        /// </summary>
        private Light Lamp(string name, int layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(base.transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.renderMode = LightRenderMode.ForcePixel;
            l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>Share of sample points around the renderer that the sun reaches.</summary>
        private float SunVisibility(Renderer r, Camera cam, Vector3 toSun)
        {
            var b = r.bounds;
            var right = vmCamera.transform.right;
            var up = vmCamera.transform.up;
            int lit = 0;
            for (int i = 0; i < sampleOffsets.Length; i++)
            {
                // Five samples: the bounds center, plus four diagonals in vmCamera's screen plane,
                // each 0.6 × half the bounds' extent length along right and up.
                var worldPoint = b.center + right * (sampleOffsets[i].x * b.extents.magnitude * 0.5f)
                               + up * (sampleOffsets[i].y * b.extents.magnitude * 0.5f);
                var vp = vmCamera.WorldToViewportPoint(worldPoint);
                // A sample behind the camera counts as lit.
                if (vp.z <= 0f) { lit++; continue; }
                // The sample is carried into the scene through the shared viewport. A ray toward
                // the sun against the world layer, out to ShadowReach, decides whether it is
                // shadowed.
                var gamePoint = cam.ViewportToWorldPoint(vp);
                if (!Physics.Raycast(gamePoint, toSun, ShadowReach, RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) lit++;
            }
            // For example, two blocked rays out of five give 3 / 5 = 0.6.
            return (float)lit / sampleOffsets.Length;
        }

        private void CollectLitRenderers()
        {
            // Recorded first, so TintToWorld calls this again only after another weapon spawns.
            litWeaponCount = weaponObjects.Count;
            // Opaque Hopoo and ULTRAKILL materials are lit; ULTRAKILL ones are converted to
            // the game's shaders, and unlit ones keep their texture as emission.
            litRenderers.Clear(); litMaterials.Clear();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particles, sprites, lines, trails and renderers named with an Emission suffix
                // are skipped.
                if (r is ParticleSystemRenderer || r is SpriteRenderer || r is LineRenderer || r is TrailRenderer
                    || r.name.EndsWith(" Emission")) continue;       // visually inert
                var mats = r.sharedMaterials;
                var gameMats = new System.Collections.Generic.List<int>();
                // A material qualifies if it already uses a game shader, or if it is an opaque
                // bundle material that is not transparent, not a screen, and not a heat material
                // unless it is also a sink.
                for (int m = 0; m < mats.Length; m++)
                {
                    var sh = mats[m];
                    if (sh && sh.shader && sh.shader.name.StartsWith("Hopoo")) gameMats.Add(m);
                    else if (sh && sh.shader && sh.shader.name.StartsWith("ULTRAKILL/")
                        && sh.renderQueue <= (int)UnityEngine.Rendering.RenderQueue.GeometryLast
                        && !sh.IsKeywordEnabled("TRANSPARENCY")
                        && sh.name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) < 0
                        && (sh.name.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) < 0
                            || sh.name.IndexOf("Sink", StringComparison.OrdinalIgnoreCase) >= 0)) gameMats.Add(m);
                }
                if (gameMats.Count == 0) continue;
                var converted = false;
                foreach (var m in gameMats)
                {
                    var orig = mats[m];
                    // Materials already on a game shader are kept. The rest are replaced by
                    // UkV1Prefabs.ToHG copies.
                    if (!orig || !orig.shader || orig.shader.name.StartsWith("Hopoo")) continue;
                    var sh = UkV1Prefabs.ToHG(orig);
                    // Unlit surfaces carry their glow in their own texture.
                    if (orig.name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0 && orig.mainTexture)
                    {
                        sh.SetTexture("_EmTex", orig.mainTexture);
                        sh.SetColor("_EmColor", Color.white);
                        sh.SetFloat("_EmPower", 1f);
                        sh.EnableKeyword("_EMISSION");
                    }
                    mats[m] = sh;
                    converted = true;
                }
                // The array is written back only when something changed, so renderers with only
                // game materials keep their shared array.
                if (converted) r.sharedMaterials = mats;
                litRenderers.Add(r);
                // litMaterials records the qualifying indices only for renderers where some
                // materials did not qualify.
                if (gameMats.Count < mats.Length) litMaterials[r] = gameMats;
            }
        }

        /// <summary>
        /// Loads a prefab by bundle path, instantiates it active under parent with its local
        /// transform kept, and moves it to the viewmodel layer. Returns null when the load fails.
        /// </summary>
        private GameObject SpawnUk(string path, Transform parent)
        {
            var prefab = UkAssetLoader.Load<GameObject>(path);
            if (!prefab) return null;
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.SetActive(true);
            UkV1Prefabs.Sanitize(go, Layer(), false, false, false, false);
            // Animators always animate and never move the object themselves.
            foreach (var anim in go.GetComponentsInChildren<Animator>(true))
            {
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.applyRootMotion = false;
            }
            return go;
        }

        /// <summary>
        /// Spawns on first request. The prefab is created hidden under gunRoot and all three caches
        /// are filled; later requests return the cached object, which can be null.
        /// </summary>
        private GameObject WeaponObject(WeaponDef w)
        {
            if (w == null) return null;
            if (weaponObjects.TryGetValue(w, out var go)) return go;
            go = SpawnUk(UkV1Prefabs.WeaponPrefabPath(w), gunRoot);
            if (go) go.SetActive(false);
            // The weapon's arm materials are converted to the game's shaders.
            MatchArmToBody(go);
            weaponObjects[w] = go;
            weaponAnims[w] = go ? new SafeAnimator(go.GetComponentInChildren<Animator>(true)) : null;
            weaponRigs[w] = go ? new V1WeaponRig(w, go) : null;
            return go;
        }

        /// <summary>
        /// Converts only materials whose main texture is named T_MainArm. Particle renderers and
        /// all other materials are left alone.
        /// </summary>
        private static void MatchArmToBody(GameObject go)
        {
            if (!go) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    var sh = mats[m];
                    if (sh && sh.HasProperty("_MainTex") && sh.mainTexture
                        && sh.mainTexture.name == "T_MainArm") { mats[m] = UkV1Prefabs.ToHG(sh); changed = true; }
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Re-applies whatever weapon the controller has active. LateUpdate clears shown first on a
        /// redraw of the same weapon, so this switches even then.
        /// </summary>
        private void Refresh()
        {
            OnWeaponChanged(weapons.active);
        }

        private void OnWeaponChanged(WeaponDef w)
        {
            if (ReferenceEquals(shown, w)) return;    // Ammo changes do not switch the gun on screen
            // A weapon still showing while nothing is recorded as shown is hidden first.
            if (shown == null && w != null && weaponObjects.TryGetValue(w, out var building) && building && building.activeSelf)
            {
                building.SetActive(false);
                if (weaponRigs.TryGetValue(w, out var rig)) rig?.OnShown(false);
            }
            // The previous weapon is hidden and its rig told before the new one is recorded.
            if (shown != null && weaponObjects.TryGetValue(shown, out var old)) if (old) old.SetActive(false);
            if (shown != null && weaponRigs.TryGetValue(shown, out var oldRig)) oldRig?.OnShown(false);
            shown = w;
            // The weapon may be spawned here on first show. A null w leaves no weapon visible.
            var go = WeaponObject(w);
            if (go) go.SetActive(true);
            if (w != null && weaponRigs.TryGetValue(w, out var newRig)) newRig?.OnShown(true);
        }

        /// <summary>
        /// Null for a null WeaponDef or for one that was never spawned.
        /// </summary>
        private SafeAnimator Anim(WeaponDef w)
        {
            return w != null && weaponAnims.TryGetValue(w, out var a) ? a : null;
        }

        /// <summary>
        /// At most one cylinder turn is pending; a new request stops the previous coroutine.
        /// </summary>
        private Coroutine slabClick;
        internal static int debugInstaClicks;
        internal static string debugParryPose;   // What each parry did - hook turn or punch kept.
        /// <summary>
        /// Radius of the random gun offset. UpdateHeldAnimations resets and recomputes it every
        /// frame.
        /// </summary>
        private float chargeShake;

        /// <summary>
        /// Turns the weapon's cylinder after the given delay, shortened by attack speed.
        /// </summary>
        private void StartSlabClick(WeaponDef w, float at)
        {
            if (slabClick != null) StopCoroutine(slabClick);
            slabClick = StartCoroutine(SlabClick(w, at));
        }

        private void OnInstaClick(WeaponDef w)
        {
            // Only slab revolvers react to an instant click.
            if (w == null || w.type != WeaponType.SlabRevolver) return;
            StartSlabClick(w, 0.123f);
            // The twirl restarts from its first frame.
            var anim = Anim(w);
            if (anim == null || !anim.animator) return;
            // Rebind resets the animator's state before the twirl plays from time 0.
            anim.animator.Rebind();
            anim.Play("ShootTwirl", 0, 0f);
            debugInstaClicks++;
        }

        private System.Collections.IEnumerator SlabClick(WeaponDef w, float at)
        {
            // The delay is divided by attack speed, with the speed floored at 0.01, and a missing
            // body counts as speed 1. For example, 0.89 s at attack speed 2 waits 0.445 s.
            yield return new WaitForSeconds(at / Mathf.Max(body ? body.attackSpeed : 1f, .01f));
            if (weaponRigs.TryGetValue(w, out var rig)) rig?.TurnCylinder();
        }

        private void OnPrimary(WeaponDef w)
        {
            // Every primary shot sets recoil to 1, which LateUpdate turns into a backward offset
            // of up to 0.15 units.
            recoil = 1f;
            if (weaponRigs.TryGetValue(w, out var rig)) rig?.OnShot();
            if (w.type == WeaponType.SlabRevolver) StartSlabClick(w, 0.89f);
            var anim = Anim(w);
            if (anim == null) return;
            switch (w.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    // A fresh 0..1 RandomChance is given to the animator with each shot.
                    anim.Float("RandomChance", UnityEngine.Random.value);
                    anim.Trigger("Shoot");
                    break;
                case WeaponType.Shotgun:
                    // The green shotgun plays PumpFire; other variants play Fire.
                    anim.Trigger(w.variant == WeaponVariant.Green ? "PumpFire" : "Fire");
                    break;
                // The clip follows the hammer's charge tier.
                case WeaponType.Jackhammer:
                    anim.Play(weapons.hammerTier == 2 ? "FireStrongest" : weapons.hammerTier == 1 ? "FireStrong" : "Fire", 0, 0f);
                    break;
                case WeaponType.RocketLauncher:
                    anim.Trigger("Fire");
                    break;
                default:
                    anim.Trigger("Shoot");
                    break;
            }
        }

        /// <summary>
        /// Picks an animator state by weapon type and variant. Types and variants not listed here
        /// play nothing.
        /// </summary>
        private void OnAlt(WeaponDef w)
        {
            var anim = Anim(w);
            if (anim == null) return;
            switch (w.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    if (w.variant == WeaponVariant.Green)
                    {
                        // The coin is flipped by the active arm.
                        armAnims[(int)arms.arm]?.Trigger("CoinFlip");
                    }
                    else
                    {
                        anim.Trigger("ChargeShoot");
                        // The charged shot recoils harder, 1.5 instead of 1, and the red slab's
                        // cylinder turns after 0.123 s instead of 0.89 s.
                        recoil = 1.5f;
                        if (weaponRigs.TryGetValue(w, out var rig)) rig?.OnShot();
                        if (w.type == WeaponType.SlabRevolver)
                            StartSlabClick(w, w.variant == WeaponVariant.Red ? 0.123f : 0.89f);
                    }
                    break;
                case WeaponType.Shotgun:
                    // The red shotgun plays FireNoReload from its start; the green one triggers
                    // Pump, and the others trigger Secondary Fire.
                    if (w.variant == WeaponVariant.Red) anim.Play("FireNoReload", 0, 0f);
                    else anim.Trigger(w.variant == WeaponVariant.Green ? "Pump" : "Secondary Fire");
                    break;
                case WeaponType.Jackhammer:
                    // The green jackhammer plays Pump, the red one SawingShot, and the others
                    // NadeSpawn.
                    anim.Play(w.variant == WeaponVariant.Green ? "Pump" : (w.variant == WeaponVariant.Red ? "SawingShot" : "NadeSpawn"), 0, 0f);
                    break;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    anim.Trigger("SuperShoot");
                    break;
                case WeaponType.RocketLauncher:
                    // Only the green and red rocket launchers animate an alt fire.
                    if (w.variant == WeaponVariant.Green) anim.Trigger("Fire"); else if (w.variant == WeaponVariant.Red) anim.Trigger("Spray");
                    break;
            }
        }

        // A cancelled punch snaps the arm back to its rest pose.
        private void OnPunchCancelled()
        {
            var anim = armAnims[(int)arms.arm]?.animator;
            if (!anim || !anim.isActiveAndEnabled) return;
            // Rebind followed by a zero-length Update applies the rest pose in this frame instead
            // of the next.
            anim.Rebind();
            anim.Update(0f);
        }

        private void OnPunch(ArmType arm)
        {
            var anim = armAnims[(int)arm];
            if (anim == null) return;
            // A fresh 0..1 PunchRandomizer goes with each punch trigger.
            anim.Float("PunchRandomizer", UnityEngine.Random.value);
            anim.Trigger("Punch");
        }

        private void OnShopTap()
        {
            var anim = armAnims[(int)arms.arm];
            anim?.Trigger("ShopTap");
        }

        /// <summary>
        /// Moves animator layer 1 of both arms toward 1 in the shop and 0 outside it. Each step is
        /// dt/10 plus 5·dt times the remaining distance. For example, entering the shop at 60 fps
        /// from 0, the first step is about 0.0017 + 0.083 ≈ 0.085.
        /// </summary>
        private void UpdateShopHand()
        {
            bool inShop = weapons.inShop;
            float dt = Time.deltaTime;
            foreach (var s in armAnims)
            {
                var anim = s?.animator;
                // Inactive arms and arms without a second layer are skipped.
                if (!anim || !anim.isActiveAndEnabled || anim.layerCount < 2) continue;
                float w = anim.GetLayerWeight(1);
                if (inShop && w < 1f) anim.SetLayerWeight(1, Mathf.MoveTowards(w, 1f, dt / 10f + 5f * dt * (1f - w)));
                else if (!inShop && w > 0f) anim.SetLayerWeight(1, Mathf.MoveTowards(w, 0f, dt / 10f + 5f * dt * w));
            }
        }

        private void OnPunchBlast()
        {
            // Always the Knuckleblaster's arm.
            armAnims[1]?.Trigger("PunchBlast");
        }

        /// <summary>
        /// A successful parry plays the arm's Hook state, unless the arm is the
        /// Knuckleblaster or has no such state.
        /// </summary>
        private void OnParry()
        {
            // A missing animator for the active arm leaves the parry without a pose.
            var anim = armAnims[(int)arms.arm];
            if (anim == null) return;
            if (arms.arm == ArmType.Knuckleblaster || !anim.HasState("Hook", 0))
            {
                debugParryPose = "punch kept";   // The fist, whatever state it was in, keeps on swinging.
                return;
            }
            // Clearing the pending Punch trigger keeps a queued punch from starting over the Hook
            // pose.
            anim.ResetTrigger("Punch");
            // Hook starts at 6.5% of its length.
            anim.Play("Hook", 0, 0.065f);
            anim.animator.Update(0f);    // To the turned state now - a frame posed in the punch would flash it
            debugParryPose = "Hook";
        }

        private void OnArmChanged(ArmType arm)
        {
            // Only the selected arm's object stays active.
            for (int i = 0; i < 2; i++)
                if (armObjects[i]) armObjects[i].SetActive(i == (int)arm);
            // The Knuckleblaster starts at its idle; other arms play their equip.
            if (arm == ArmType.Knuckleblaster) armAnims[(int)arm]?.Play("Idle", 0, 0f);
            else armAnims[(int)arm]?.Trigger("Equip");
        }

        // --- diagnostics for visual verification --------------------------------------

        public string DebugRig()
        {
            // Reports the shown rig's rail text and the active arm's shop-layer weight, or -1 when
            // that arm has no second layer.
            var rail = shown != null && weaponRigs.TryGetValue(shown, out var r) && r != null ? r.DebugRail() : "no rig";
            var anim = armAnims[(int)arms.arm]?.animator;
            return $"{rail} armShopLayer={(anim && anim.layerCount > 1 ? anim.GetLayerWeight(1) : -1f):F2}";
        }

        public string Describe(bool activeOnly = false)
        {
            var sb = new System.Text.StringBuilder();
            // Lists camera settings, then each renderer, canvas and UI graphic under root with its
            // state. Renderer positions are given in vmCamera space, and activeOnly skips inactive
            // entries.
            sb.Append($"cam enabled={vmCamera.enabled} depth={vmCamera.depth} sceneDepth={rig.sceneCam.depth} mask={vmCamera.cullingMask} target={(vmCamera.targetTexture ? vmCamera.targetTexture.name : "screen")} sceneTarget={(rig.sceneCam.targetTexture ? rig.sceneCam.targetTexture.name : "screen")}\n");
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (activeOnly && !(r.gameObject.activeInHierarchy && r.enabled)) continue;
                var local = vmCamera.transform.InverseTransformPoint(r.bounds.center);
                sb.Append($"  {r.name} active={r.gameObject.activeInHierarchy} enabled={r.enabled} layer={r.gameObject.layer} local={local:F2} size={r.bounds.size:F2} shader={(r.sharedMaterial && r.sharedMaterial.shader ? r.sharedMaterial.shader.name + "/" + r.sharedMaterial.shader.isSupported : "none")}\n");
            }
            foreach (var c in root.GetComponentsInChildren<Canvas>(true))
            {
                if (activeOnly && !c.gameObject.activeInHierarchy) continue;
                sb.Append($"  canvas {c.name} enabled={c.enabled} mode={c.renderMode} layer={c.gameObject.layer} cam={(c.worldCamera ? c.worldCamera.name : "none")} scale={c.transform.lossyScale.x:F4}\n");
            }
            foreach (var g in root.GetComponentsInChildren<Graphic>(true))
            {
                if (activeOnly && !g.gameObject.activeInHierarchy) continue;
                var m = g.materialForRendering;
                sb.Append($"  ui {g.GetType().Name} {g.name} enabled={g.enabled} color={g.color} mat={(m ? m.name + ":" + (m.shader ? m.shader.name + "/" + m.shader.isSupported : "noshader") : "null")}\n");
            }
            return sb.ToString();
        }

        private void UpdateHeldAnimations()
        {
            var anim = Anim(shown);
            // Charge shake and spin follow the alt charge.
            chargeShake = 0f;
            if (shown == null) return;
            float charge = weapons.altCharge;
            switch (shown.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    // Red revolvers spin with the charge. Blue ones shake by up to 0.4 × 0.05 =
                    // 0.02 units at full charge.
                    if (shown.variant == WeaponVariant.Red) { anim?.Bool("Spinning", charge > 0f); Twirl(charge); }
                    else if (shown.variant == WeaponVariant.Blue) chargeShake = charge * .4f * .05f;
                    break;
                case WeaponType.Shotgun:
                    // The blue shotgun shakes by up to 0.05 units at full charge.
                    if (shown.variant == WeaponVariant.Blue) chargeShake = charge * .05f;
                    break;
                // The jackhammer shakes by up to 0.04 units, but only while it is charging.
                case WeaponType.Jackhammer: if (weapons.hammerCharging) chargeShake = charge * .04f; break;
            }
        }

        private void Twirl(float charge)
        {
            if (!weaponObjects.TryGetValue(shown, out var go) || !go) return;
            var anim = Anim(shown);
            bool darkSlab = shown.type == WeaponType.SlabRevolver;

            // Charge sets the level 1..4; without charge the spin winds down.
            if (charge > 0f) twirlLevel = Mathf.Min(3f, Mathf.Floor(charge * 4f)) + 1f;
            else if (twirlRotation != 0f) twirlLevel = Mathf.MoveTowards(twirlLevel, 0.1f, Time.deltaTime * 100f * twirlLevel);
            else { twirlLevel = 0f; return; }

            // Records whether the angle was negative before this step, so the spin can end where
            // it crosses back to zero.
            bool isCW = twirlRotation < 0;
            // Speed in degrees per second is 1200 × (level / 3 + 0.5); level 3 gives 1800.
            twirlRotation += (1200f * (twirlLevel / 3f + .5f)) * Time.deltaTime;
            anim?.Float("TwirlSpeed", twirlLevel / 3f);

            // Glow on the Cylinder sprite
            var bone = FindChild(go.transform, "Revolver_Bone");
            var glow = bone ? bone.GetComponentInChildren<SpriteRenderer>(true) : null;
            // Sprite alpha is floor(charge × 4), capped at 2, divided by 3: 0, 1/3 or 2/3.
            if (glow) glow.color = new Color(1f, 1f, 1f, Mathf.Min(2f, Mathf.Floor(charge * 4f)) / 3f);

            // With no charge, once the angle moves from negative to zero or above, it is set to 0
            // and the spin ends.
            if (charge <= 0f && isCW && twirlRotation >= 0f) { twirlRotation = 0f; return; }
            while (twirlRotation > 180f) twirlRotation -= 360f;
            // The slab spins about its hinge pin; the classics spin about their cylinders.
            if (bone) bone.localRotation = Quaternion.Euler(bone.localRotation.eulerAngles + (darkSlab ? Vector3.left : Vector3.forward) * twirlRotation);
        }

        /// <summary>
        /// Depth-first search that includes t itself. Returns the first match in child order, or
        /// null.
        /// </summary>
        private static Transform FindChild(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindChild(t.GetChild(i), name);
                if (r) return r;
            }
            return null;
        }

        /// <summary>
        /// Each controller is checked before unsubscribing, since the body may already be gone. The
        /// camera lives under the scene camera and worldHook has no parent, so both are destroyed
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            if (weapons)
            {
                weapons.onWeaponChanged -= OnWeaponChanged;
                weapons.onPrimaryFired -= OnPrimary;
                weapons.onAltFired -= OnAlt;
                weapons.onInstaClick -= OnInstaClick;
                weapons.onShopTap -= OnShopTap;
            }
            if (arms)
            {
                arms.onPunch -= OnPunch;
                arms.onPunchCancelled -= OnPunchCancelled;
                arms.onArmChanged -= OnArmChanged;
                arms.onPunchBlast -= OnPunchBlast;
                arms.onParry -= OnParry;
            }
            // Every weapon rig is told it is no longer shown.
            foreach (var rig in weaponRigs.Values) rig?.OnShown(false);
            if (vmCamera) UnityEngine.Object.Destroy(vmCamera.gameObject);
            if (worldHook) UnityEngine.Object.Destroy(worldHook);
        }

        /// <summary>
        /// World-space hook for the game camera: a copy of the viewmodel hook's bones and
        /// mesh, with its ULTRAKILL materials converted to the game's shaders, posed from
        /// the hook state every frame.
        /// </summary>
        private void BuildWorldHook()
        {
            // Needs the Hook 1 bone and a skinned renderer named Hook that has a mesh. Without
            // them no world hook is made, and UpdateWorldHook returns at once.
            hookBone = FindChild(hookArm.transform, "Hook 1");
            foreach (var r in hookArm.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "Hook") { hookModel = r; break; }
            if (!hookBone || !hookModel || !hookModel.sharedMesh) return;

            worldHook = new GameObject("V1WhiplashHook");
            var copies = new Dictionary<string, Transform>();
            // The copied chain also fills a name-to-transform map, which is used to rebind the
            // mesh's bones.
            worldHookBone = CopyBones(hookBone, worldHook.transform, copies);
            var mine = new GameObject("Hook");
            mine.transform.SetParent(worldHook.transform, false);
            var smr = mine.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = hookModel.sharedMesh;
            var mats = hookModel.sharedMaterials;
            // Only materials on the bundle's master shader are converted; the others are kept as
            // they are.
            for (int m = 0; m < mats.Length; m++)
                if (mats[m] && mats[m].shader && mats[m].shader.name.StartsWith("ULTRAKILL/Master"))
                    mats[m] = UkV1Prefabs.ToHG(mats[m]);
            smr.sharedMaterials = mats;
            var src = hookModel.bones;
            var bones = new Transform[src.Length];
            // Source bones are matched by name among the copies. A null bone, or one with no
            // match, is bound to the copied root.
            for (int i = 0; i < src.Length; i++)
                bones[i] = src[i] && copies.TryGetValue(src[i].name, out var t) ? t : worldHookBone;
            smr.bones = bones;
            smr.rootBone = worldHookBone;
            // The skinned mesh keeps updating even when its bounds fall outside the view.
            smr.updateWhenOffscreen = true;
            // Hidden until the hook state calls for it.
            worldHook.SetActive(false);
        }

        /// <summary>
        /// Copies local position, rotation and scale recursively, without components. If names
        /// repeat, the later copy wins in the map.
        /// </summary>
        private static Transform CopyBones(Transform src, Transform parent, Dictionary<string, Transform> copies)
        {
            var t = new GameObject(src.name).transform;
            t.SetParent(parent, false);
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            copies[src.name] = t;
            for (int i = 0; i < src.childCount; i++) CopyBones(src.GetChild(i), t, copies);
            return t;
        }

        /// <summary>
        /// Drives the world hook and hides the viewmodel's copy while its own hook is away.
        /// The bone is placed at the hook point with its up axis pointing away from the
        /// hand, scaled by the two rigs' ratio of absolute scale.
        /// </summary>
        private void UpdateWorldHook(byte state)
        {
            if (!hookModel || !worldHook) return;
            // States 1 to 4 show the world copy, but only while the whiplash arm is shown. The
            // viewmodel's hook mesh is hidden exactly while the copy is visible.
            bool visible = state >= 1 && state <= 4 && hookArm.activeInHierarchy;
            hookModel.enabled = !visible;
            worldHook.SetActive(visible);
            if (!visible) return;
            var target = whiplash.hookPoint;
            // The bone's direction runs from the hand projected into the world, or from the scene
            // camera when that projection fails.
            var eye = TryHookHand(out var handPoint) ? handPoint : rig.sceneCam.transform.position;
            var along = target - eye;
            worldHookBone.position = target;
            // A span shorter than 0.01 units falls back to the camera's forward direction.
            worldHookBone.rotation = Quaternion.FromToRotation(Vector3.up,
                along.sqrMagnitude > 0.0001f ? along.normalized : rig.sceneCam.transform.forward);
            // For example, a bone lossy scale of 0.3 under a root of 1.5 gives a width of 0.2,
            // which is then multiplied by V1Motor.Scale.
            float width = hookBone.lossyScale.x / Mathf.Max(root.lossyScale.x, 0.0001f);
            worldHookBone.localScale = Vector3.one * width * V1Motor.Scale;
        }

        /// <summary>Hud hidden, scene camera off, or another rig in a cutscene.</summary>
        private bool InCutscene()
        {
            // Any of these on our own rig counts as a cutscene. After that, only other active rigs
            // marked as cutscenes or suppressing player cameras count.
            if (!rig.isHudAllowed || !rig.isActiveAndEnabled || !rig.sceneCam.enabled || !rig.sceneCam.gameObject.activeInHierarchy) return true;
            foreach (var r in CameraRigController.readOnlyInstancesList)
            {
                if (!r || r == rig || !r.isActiveAndEnabled) continue;
                if (r.isCutscene || r.suppressPlayerCameras) return true;
            }
            return false;
        }

        private void LateUpdate()
        {
            // Without body, rig or scene camera, the controller destroys itself.
            if (!body || !rig || !rig.sceneCam) { UnityEngine.Object.Destroy(gameObject); return; }
            bool alive = body.healthComponent && body.healthComponent.alive;
            var fp = IsFirstPerson(rig, body.gameObject);
            // The camera draws only for a living first-person body that is not in a vehicle or a
            // cutscene. The rest of the frame still runs, so state stays current while it is
            // hidden.
            vmCamera.enabled = alive && fp
                && !body.currentVehicle
                && !InCutscene();
            // The FOV is read from config every frame, so changes apply immediately.
            vmCamera.fieldOfView = V1Config.ViewmodelFov.Value;

            // Refresh is called only when the active weapon differs by reference, or when the draw
            // count moved.
            if (!ReferenceEquals(weapons.active, shown) || weapons.drawCount != shownDraw)
            {
                // Re-arm of the same weapon: forget what's on screen so it is rebuilt.
                if (ReferenceEquals(weapons.active, shown) && weapons.drawCount != shownDraw)
                {
                    shown = null;
                }
                shownDraw = weapons.drawCount;
                Refresh();
            }
            var v2 = body.skinIndex == V1Skins.V2;
            // Skins are reapplied to every cached weapon when a new one spawns or the V2 skin
            // toggles.
            if (weaponObjects.Count != skinnedWeapons || v2 != shownV2)
            {
                shownV2 = v2;
                skinnedWeapons = weaponObjects.Count;
                foreach (var go in weaponObjects.Values) V1Skins.Apply(go, v2);
            }

            if (shown != null && weaponObjects.TryGetValue(shown, out var sgo) && sgo)
                screens.Update(sgo, shown, weapons);

            UpdateHeldAnimations();
            UpdateShopHand();
            UpdateLighting();

            var velWorld = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            // Velocity in camera space, divided by 16.5 × Scale. For example, 16.5 units/s forward
            // at Scale 1 gives vel.z = 1.
            var vel = vmCamera.transform.InverseTransformDirection(velWorld)
                / (16.5f * V1Motor.Scale);
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            float speed = new Vector2(vel.x, vel.z).magnitude;
            if (grounded && speed > .1f && (!motor || !motor.sliding))
                bobTime += UnityEngine.Time.deltaTime * 10f * UnityEngine.Mathf.Min(speed, 1.5f);
            // A side swing of ±0.04 units and a dip of up to 0.03 units; the dip repeats twice per
            // side-to-side cycle.
            var bob = new Vector3(Mathf.Sin(bobTime) * .04f, -Mathf.Abs(Mathf.Cos(bobTime)) * .03f, 0f);
            // Sway eases toward an offset against the camera-space velocity, closing about 8·dt of
            // the gap per frame.
            sway = Vector3.Lerp(sway, new Vector3(-vel.x * .05f, -vel.y * .03f, -vel.z * .04f), UnityEngine.Time.deltaTime * 8f);
            recoil = Mathf.MoveTowards(recoil, 0f, UnityEngine.Time.deltaTime * 6f);
            shopLower = Mathf.MoveTowards(shopLower, weapons.inShop ? 1f : 0f, UnityEngine.Time.deltaTime * 4f);

            // The guns get bob, sway, the shop drop, recoil pulled back up to 0.15 units, and a
            // random shake within chargeShake.
            gunRoot.localPosition = gunRootBase + bob + sway
                + new Vector3(0f, -.8f * shopLower, -.15f * recoil) + UnityEngine.Random.insideUnitSphere * chargeShake;
            // The arms get half the bob and the full sway, but none of the recoil, lowering or
            // shake.
            punchRoot.localPosition = punchRootBase + bob * .5f + sway;

            if (shown != null && weaponRigs.TryGetValue(shown, out var weaponRig)) weaponRig?.Update(weapons, Anim(shown));

            // The red shotgun and red jackhammer follow the saw charge with their Sawing flag.
            if (shown != null && (shown.type == WeaponType.Shotgun || shown.type == WeaponType.Jackhammer)
                && shown.variant == WeaponVariant.Red)
                Anim(shown)?.Bool("Sawing", weapons.sawCharging);

            // The whiplash arm shows while the hook is out and plays Throw, Pull and Catch
            // as the synced state changes.
            if (hookArm && whiplash)
            {
                byte hs = whiplash.localState;
                if (hs != lastHookState)
                {
                    hookArm.SetActive(hs != 0);
                    // State 1 plays Throw only when it comes from 0 or 5. States 3 and 4 play Pull
                    // and 5 plays Catch; other changes only update visibility.
                    if (hs == 1 && (lastHookState == 0 || lastHookState == 5))
                        hookAnim?.Play("Throw", 0, 0f);
                    else if (hs == 3 || hs == 4) hookAnim?.Play("Pull", 0, 0f);
                    else if (hs == 5) hookAnim?.Play("Catch", 0, 0f);
                    lastHookState = hs;
                }
                // Runs every frame, not only on state changes, so the world hook follows the
                // moving hand and hook point.
                UpdateWorldHook(hs);
            }
        }
        private readonly List<Renderer> litRenderers = new List<Renderer>();
        /// <summary>
        /// -1 makes the first TintToWorld collect renderers.
        /// </summary>
        private int litWeaponCount = -1;
        private readonly Dictionary<Renderer, List<int>> litMaterials = new Dictionary<Renderer, List<int>>();
        /// <summary>
        /// Smoothed sun visibility per renderer, carried from frame to frame.
        /// </summary>
        private readonly Dictionary<Renderer, float> sunVisibility = new Dictionary<Renderer, float>();

        /// <summary>
        /// The center plus four diagonal sample offsets, in units of half the bounds' extent
        /// length.
        /// </summary>
        private static readonly Vector2[] sampleOffsets = { Vector2.zero, new Vector2(0.6f, 0.6f), new Vector2(-0.6f, 0.6f), new Vector2(0.6f, -0.6f), new Vector2(-0.6f, -0.6f) };
    }
}
