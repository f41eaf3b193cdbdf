// Stand-in for the game's camera rig (RoR2.CameraRigController, RunCameraManager, CameraTargetParams,
// CharacterCameraParams, CharacterCameraParamsData, CameraState, ICameraStateProvider,
// RoR2.CameraModes.CameraModeBase) and the hook classes On.RoR2.CameraRigController and
// On.RoR2.CameraTargetParams, with HG.BlendableTypes' bool and vector kinds. A target's camera parameters are its base parameters with the
// requested overrides laid over them by priority. A run makes the first local user's rig, its scene camera
// tagged "MainCamera" and following that user's body, with the HUD on that body (Host/Screens.cs); the camera looks along the body's aim from its aim origin
// (in the game the player's look turns both: turning the camera mode's pitch and yaw aims the body along it).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using RoR2.CameraModes;
using UnityEngine;

namespace RoR2
{
    public partial struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        public BlendableBool isFirstPerson;
        public float overrideFirstPersonFadeDuration;

        // Lays src over dest: each part src sets (alpha above 0) moves dest toward it by alpha × t.
        public static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float t)
        {
            Blend(src.minPitch, ref dest.minPitch, t);
            Blend(src.maxPitch, ref dest.maxPitch, t);
            Blend(src.wallCushion, ref dest.wallCushion, t);
            Blend(src.pivotVerticalOffset, ref dest.pivotVerticalOffset, t);
            Blend(src.fov, ref dest.fov, t);
            if (src.idealLocalCameraPos.alpha > 0f)
            {
                float k = Mathf.Clamp01(src.idealLocalCameraPos.alpha * t);
                dest.idealLocalCameraPos.value = Vector3.Lerp(dest.idealLocalCameraPos.value, src.idealLocalCameraPos.value, k);
                dest.idealLocalCameraPos.alpha = Mathf.Max(dest.idealLocalCameraPos.alpha, k);
            }
            if (src.isFirstPerson.alpha > 0f && src.isFirstPerson.alpha * t >= 0.5f)
            {
                dest.isFirstPerson.value = src.isFirstPerson.value;
                dest.isFirstPerson.alpha = 1f;
            }
            if (src.overrideFirstPersonFadeDuration > 0f) dest.overrideFirstPersonFadeDuration = src.overrideFirstPersonFadeDuration;
        }

        private static void Blend(BlendableFloat src, ref BlendableFloat dest, float t)
        {
            if (src.alpha <= 0f) return;
            float k = Mathf.Clamp01(src.alpha * t);
            dest.value = Mathf.Lerp(dest.value, src.value, k);
            dest.alpha = Mathf.Max(dest.alpha, k);
        }
    }

    public partial class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    public partial struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public partial class CameraTargetParams : MonoBehaviour
    {
        public enum AimType { Standard, FirstPerson, Aura, Sprinting, OverTheShoulder }

        public partial class AimRequest : IDisposable
        {
            public readonly AimType aimType;
            private Action<AimRequest> disposeCallback;
            public AimRequest(AimType type, Action<AimRequest> onDisposeCallback) { aimType = type; disposeCallback = onDisposeCallback; }
            public void Dispose() { disposeCallback?.Invoke(this); disposeCallback = null; }
        }

        public partial struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public partial struct CameraParamsOverrideHandle
        {
            public object target;
        }

        private sealed class Override
        {
            public CameraParamsOverrideRequest request;
            public float enterDuration, exitDuration, age, exitAge;
            public bool exiting;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;

        private readonly List<Override> overrides = new List<Override>();
        private readonly List<AimRequest> aimRequests = new List<AimRequest>();

        // The base parameters with each live override laid over them, lowest priority first.
        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                var data = cameraParams ? cameraParams.data : default;
                foreach (var o in overrides)
                {
                    float t = o.exiting
                        ? (o.exitDuration > 0f ? 1f - Mathf.Clamp01(o.exitAge / o.exitDuration) : 0f)
                        : (o.enterDuration > 0f ? Mathf.Clamp01(o.age / o.enterDuration) : 1f);
                    if (t > 0f) CharacterCameraParamsData.Blend(o.request.cameraParamsData, ref data, t);
                }
                return data;
            }
        }

        public AimType currentAimType => aimRequests.Count > 0 ? aimRequests[aimRequests.Count - 1].aimType : AimType.Standard;

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var o = new Override { request = request, enterDuration = transitionDuration };
            int i = 0;
            while (i < overrides.Count && overrides[i].request.priority <= request.priority) i++;
            overrides.Insert(i, o);
            return new CameraParamsOverrideHandle { target = o };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            if (handle.target is Override o && overrides.Contains(o) && !o.exiting)
            {
                o.exiting = true;
                o.exitDuration = transitionDuration;
                if (transitionDuration <= 0f) overrides.Remove(o);
            }
            return default;
        }

        public AimRequest RequestAimType(AimType aimType) => global::On.RoR2.CameraTargetParams.Invoke_RequestAimType(this, aimType);

        internal AimRequest RequestAimType_Body(AimType aimType)
        {
            var request = new AimRequest(aimType, r => aimRequests.Remove(r));
            aimRequests.Add(request);
            return request;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = overrides.Count - 1; i >= 0; i--)
            {
                var o = overrides[i];
                o.age += dt;
                if (o.exiting && (o.exitAge += dt) >= o.exitDuration) overrides.RemoveAt(i);
            }
        }
    }

    public partial class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public Camera sceneCam;
        public bool enableFading = true;
        public bool suppressPlayerCameras;
        public ICameraStateProvider overrideCam { get; private set; }
        public CameraTargetParams targetParams { get; private set; }
        public CharacterBody targetBody { get; private set; }
        private GameObject _target;
        private CameraModeBase _cameraMode;
        private CameraModeBase.CameraModeContext cameraModeContext;

        // What the camera follows; its camera parameters and body go with it.
        public GameObject target
        {
            get => _target;
            set
            {
                _target = value;
                targetParams = value ? value.GetComponent<CameraTargetParams>() : null;
                targetBody = value ? value.GetComponent<CharacterBody>() : null;
            }
        }

        public CameraModeBase cameraMode
        {
            get => _cameraMode;
            set
            {
                if (_cameraMode == value) return;
                _cameraMode?.OnUninstall(this);
                _cameraMode = value;
                _cameraMode?.OnInstall(this);
            }
        }

        // A cutscene's camera takes over from the target's while it is set.
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f) { overrideCam = newOverrideCam; }
        /// <summary>
        /// SetOverrideCam above ignores lerpDuration and swaps the camera at once. The game's rig
        /// blends toward the override camera over that time.
        /// </summary>
        public bool isCutscene => overrideCam != null;
        public bool isHudAllowed => target && (overrideCam == null || overrideCam.IsHudAllowed(this));

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        private void Start()
        {
            if (!sceneCam) sceneCam = GetComponent<Camera>();
            if (cameraMode == null) cameraMode = CameraModePlayerBasic.playerBasic;
        }

        private void Update()
        {
            GenerateCameraModeContext(out cameraModeContext);
        }

        private void LateUpdate()
        {
            var bank = targetBody ? targetBody.inputBank : null;
            // The user's look turned the camera: the body aims where it now looks, as the game's player controller aims it.
            if (bank && _cameraMode?.TakeTurn(this) is Vector3 look) bank.aimDirection = look;
            // The camera sits at the aim origin and never reads the target's camera parameters,
            // such as its offset, pitch limits and field of view. The game's rig places the camera
            // away from the pivot by those parameters and its wall cushion.
            if (sceneCam && bank && overrideCam == null)
                sceneCam.transform.SetPositionAndRotation(bank.aimOrigin, Quaternion.LookRotation(bank.aimDirection));
        }

        private void OnDestroy() { cameraMode = null; }

        public void GenerateCameraModeContext(out CameraModeBase.CameraModeContext result) =>
            global::On.RoR2.CameraRigController.Invoke_GenerateCameraModeContext(this, out result);

        internal void GenerateCameraModeContext_Body(out CameraModeBase.CameraModeContext result)
        {
            // Only the target info is filled here. The game's context also carries camera and
            // viewer info, and here those are left at their defaults.
            result = default;
            result.targetInfo.target = target;
            result.targetInfo.body = targetBody;
            result.targetInfo.isSprinting = targetBody && targetBody.isSprinting;
        }
    }
}

namespace RoR2
{
    public partial class RunCameraManager : MonoBehaviour
    {
        private CameraRigController rig;
        private RoR2.UI.HUD hud;

        private void Update()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            if (user == null) return;
            if (!rig)
            {
                var go = new GameObject("Main Camera") { tag = "MainCamera" };
                go.AddComponent<Camera>();
                rig = go.AddComponent<CameraRigController>();
            }
            if (!hud) hud = Stubs.HostContent.Hud();
            var body = user.cachedBody;
            rig.target = body ? body.gameObject : null;
            hud.targetBodyObject = rig.target;
        }

        private void OnDestroy()
        {
            if (rig) Destroy(rig.gameObject);
            if (hud) Destroy(hud.gameObject);
        }
    }
}

namespace HG.BlendableTypes
{
    // The camera's blendable values (the helper library's BlendableFloat is declared with the
    // combat stand-ins; the float conversion and the bool and vector kinds are the camera's).
    public partial struct BlendableFloat
    {
        public static implicit operator BlendableFloat(float value) => new BlendableFloat { value = value, alpha = 1f };
    }

    public partial struct BlendableBool
    {
        public bool value;
        public float alpha;
        public static implicit operator BlendableBool(bool value) => new BlendableBool { value = value, alpha = 1f };
    }

    public partial struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3 { value = value, alpha = 1f };
    }
}

namespace RoR2.CameraModes
{
    public abstract partial class CameraModeBase
    {
        public partial struct TargetInfo
        {
            public GameObject target;
            public CharacterBody body;
            public bool isSprinting;
        }

        public partial struct CameraModeContext
        {
            public TargetInfo targetInfo;
        }

        // Per-camera data of this mode, by the camera rig it is installed on.
        private readonly Dictionary<object, object> camToRawInstanceData = new Dictionary<object, object>();

        protected abstract object CreateInstanceData(CameraRigController cameraRigController);

        public void OnInstall(CameraRigController cameraRigController)
        {
            if (!camToRawInstanceData.ContainsKey(cameraRigController))
                camToRawInstanceData[cameraRigController] = CreateInstanceData(cameraRigController);
        }

        public void OnUninstall(CameraRigController cameraRigController) => camToRawInstanceData.Remove(cameraRigController);

        // The look (pitch and yaw) the user turned this rig's camera to since it was last taken; null if not turned.
        internal Vector3? TakeTurn(CameraRigController cameraRigController)
        {
            if (!(camToRawInstanceData.TryGetValue(cameraRigController, out var raw) && raw is CameraModePlayerBasic.InstanceData data && data.turned)) return null;
            data.turned = false;
            return Quaternion.Euler(data.pitch, data.yaw, 0f) * Vector3.forward;
        }
    }

    public partial class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public partial class InstanceData
        {
            public float pitch, yaw;
            internal bool turned;

            public void SetPitchYawFromLookVector(Vector3 lookVector)
            {
                float horizontal = Mathf.Sqrt(lookVector.x * lookVector.x + lookVector.z * lookVector.z);
                pitch = -Mathf.Atan2(lookVector.y, horizontal) * Mathf.Rad2Deg;
                yaw = Mathf.Repeat(Mathf.Atan2(lookVector.x, lookVector.z) * Mathf.Rad2Deg, 360f);
                turned = true;
            }
        }

        protected override object CreateInstanceData(CameraRigController cameraRigController) => new InstanceData();
    }
}

namespace On.RoR2
{
    public static partial class CameraRigController
    {
        public delegate void orig_GenerateCameraModeContext(global::RoR2.CameraRigController self, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext result);
        public delegate void hook_GenerateCameraModeContext(orig_GenerateCameraModeContext orig, global::RoR2.CameraRigController self, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext result);

        private static readonly List<hook_GenerateCameraModeContext> generateHooks = new List<hook_GenerateCameraModeContext>();
        public static event hook_GenerateCameraModeContext GenerateCameraModeContext { add => generateHooks.Add(value); remove => generateHooks.Remove(value); }

        internal static void Invoke_GenerateCameraModeContext(global::RoR2.CameraRigController self, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext result)
        {
            orig_GenerateCameraModeContext chain = HookChain.Build(generateHooks, (orig_GenerateCameraModeContext)((global::RoR2.CameraRigController s, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext r) => s.GenerateCameraModeContext_Body(out r)), (hook, next) => (global::RoR2.CameraRigController s, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext r) => hook(next, s, out r));
            chain(self, out result);
        }
    }

    public static partial class CameraTargetParams
    {
        public delegate global::RoR2.CameraTargetParams.AimRequest orig_RequestAimType(global::RoR2.CameraTargetParams self, global::RoR2.CameraTargetParams.AimType aimType);
        public delegate global::RoR2.CameraTargetParams.AimRequest hook_RequestAimType(orig_RequestAimType orig, global::RoR2.CameraTargetParams self, global::RoR2.CameraTargetParams.AimType aimType);

        private static readonly List<hook_RequestAimType> requestAimTypeHooks = new List<hook_RequestAimType>();
        public static event hook_RequestAimType RequestAimType { add => requestAimTypeHooks.Add(value); remove => requestAimTypeHooks.Remove(value); }

        internal static global::RoR2.CameraTargetParams.AimRequest Invoke_RequestAimType(global::RoR2.CameraTargetParams self, global::RoR2.CameraTargetParams.AimType aimType)
        {
            orig_RequestAimType chain = HookChain.Build(requestAimTypeHooks, (orig_RequestAimType)((s, a) => s.RequestAimType_Body(a)), (hook, next) => (s, a) => hook(next, s, a));
            return chain(self, aimType);
        }
    }
}
