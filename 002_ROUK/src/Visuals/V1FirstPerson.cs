using System.Collections.Generic;
using System.Collections;
using HG.BlendableTypes;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Style;
using ROUK.Weapons;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace ROUK.Visuals
{
    /// <summary>
    /// Per-body camera driver for the third-person toggles, strafe roll, zoom, slide pivot, parry
    /// flash and landing music cue. Most of it runs only for the player-controlled body with local
    /// authority.
    /// </summary>
    public class V1FirstPerson : MonoBehaviour
    {
        CharacterBody body;
        V1Motor motor;
        V1WeaponController weapons;
        CameraTargetParams cameraTargetParams;
        Transform pivot;
        Vector3 pivotDefault;
        float standingHeight;
        CameraTargetParams.CameraParamsOverrideHandle zoomHandle;
        bool zoomed;
        bool viewModelFailed;

        CameraTargetParams.CameraParamsOverrideHandle thirdPersonHandle;

        public V1ViewModel viewModel { get; private set; }
        public bool thirdPerson { get; private set; }

        /// <summary>
        /// Set the first frame the body is seen riding a survivor pod.
        /// </summary>
        [System.NonSerialized]
        public bool arriving;

        /// <summary>Whether the third-person view was switched on for the pod arrival.</summary>
        bool arrivalCamera;

        public const float IntroLength = 5.8202896f;
        const float CueFadeOut = 0.5f;
        const float CueVolume = 0.8f;
        AudioSource introCue;
        bool introCueStarted;

        /// <summary>The most recently started intro cue.</summary>
        public static AudioSource activeIntroCue;

        /// <summary>Where in the clip playback should be at touchdown: the clip's last
        /// <see cref="IntroLength"/> seconds play out after landing.</summary>
        static float CueAtTouchdown(AudioClip clip)
        {
            // Example: a 10 s clip gives about 4.18 s, and clips shorter than IntroLength start
            // from 0.
            return Mathf.Max(0f, clip.length - IntroLength);
        }

        void ScheduleIntroCue(GameObject pod)
        {
            if (!V1Config.LandingIntroCue.Value) return;
            AudioClip clip = V1Sound.V2IntroCue();
            if (!clip) return;
            float descentLeft = DescentLeft(pod);
            // An unreadable pod state schedules nothing, and Update calls again next frame.
            if (descentLeft < 0f) return;
            // Start early enough that the cue's touchdown point lines up with the pod's
            // landing; wait while the descent is still longer than the lead-in.
            float at = CueAtTouchdown(clip);
            // Example: at 4.18 with 3 s of descent left, the clip starts 1.18 s in.
            if (descentLeft > at) return;
            StartIntroCue(clip, at - descentLeft);
            introCueStarted = true;
        }

        /// <summary>Seconds until the pod's descent ends, or -1 when the pod's animation
        /// controller isn't readable.</summary>
        static float DescentLeft(GameObject pod)
        {
            ModelLocator ml = pod.GetComponent<ModelLocator>();
            Animator anim = ml && ml.modelTransform ? ml.modelTransform.GetComponent<Animator>() : null;
            if (!anim || !anim.isActiveAndEnabled) return -1f;
            int baseLayer = anim.GetLayerIndex("Base");
            if (baseLayer < 0) return -1f;
            AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(baseLayer);
            // Idle counts as already landed.
            if (info.IsName("Idle")) return 0f;
            // This is the time left in the current state; a normalizedTime past 1 clamps to zero
            // left.
            return info.length * (1f - Mathf.Clamp01(info.normalizedTime));
        }

        void StartIntroCue(AudioClip clip, float at)
        {
            introCue = V1Sound.PlayMusicOnce(clip, CueVolume);
            // This is assigned before the null check, so a failed play leaves activeIntroCue null.
            activeIntroCue = introCue;
            if (!introCue) return;
            // The start is kept 0.05 s short of the end so the cue never begins at or past its
            // end.
            introCue.time = Mathf.Clamp(at, 0f, clip.length - 0.05f);
            StartCoroutine(FadeIntroCue(introCue));
        }

        /// <summary>Start the cue at its touchdown point, or pull a running cue back onto
        /// it when it has drifted more than 0.1 s away.</summary>
        public void SyncIntroCue()
        {
            if (!V1Config.LandingIntroCue.Value) return;
            AudioClip clip = V1Sound.V2IntroCue();
            if (!clip) return;
            float at = CueAtTouchdown(clip);
            if (!introCue)
            {
                StartIntroCue(clip, at);
                return;
            }
            // The 0.1 s tolerance stops repeated calls from seeking every frame.
            if (Mathf.Abs(introCue.time - at) > 0.1f) introCue.time = at;
        }

        /// <summary>Fades the cue out over its last half second, then cleans it up.</summary>
        IEnumerator FadeIntroCue(AudioSource src)
        {
            float full = src.volume;
            while (src && src.isPlaying)
            {
                // The fade is linear, so with 0.25 s left the volume is half of its starting
                // value.
                float left = src.clip.length - src.time;
                src.volume = full * Mathf.Clamp01(left / CueFadeOut);
                yield return null;
            }
            if (src) Destroy(src.gameObject);
            // The field is cleared only when it still names this source, so a newer cue started
            // meanwhile is kept.
            if (introCue == src) introCue = null;
        }

        /// <summary>Hands the view back after the pod arrival, if the arrival switched it.</summary>
        public void EndArrivalCamera()
        {
            // This reverts only when the arrival made the switch and the view is still third
            // person; a view the player already switched back is left alone.
            if (arrivalCamera && thirdPerson) ToggleThirdPerson(0.5f);
            arrivalCamera = false;
        }

        public void ToggleThirdPerson()
        {
            ToggleThirdPerson(0.2f);
        }

        public void ToggleThirdPerson(float blend)
        {
            if (!cameraTargetParams) return;
            thirdPerson = !thirdPerson;
            if (thirdPerson)
            {
                CapsuleCollider collider = GetComponent<CapsuleCollider>();
                float height = collider ? collider.height : 1.82f;
                CharacterCameraParamsData data = cameraTargetParams.cameraParams.data;
                data.isFirstPerson = false;
                // With a 1.82 capsule the camera sits about 0.27 up and 4.37 behind the pivot.
                data.idealLocalCameraPos = new Vector3(0f, 0.15f * height, -2.4f * height);
                data.fov = new BlendableFloat { value = 60f, alpha = 1f };
                // The handle is kept so the same override can be removed when toggling back. The
                // zoom override uses priority 0.5.
                thirdPersonHandle = cameraTargetParams.AddParamsOverride(
                    new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 0.3f }, blend);
                return;
            }
            cameraTargetParams.RemoveParamsOverride(thirdPersonHandle, blend);
        }

        void OnGUI()
        {
            // Drawing only on Repaint puts the wash on screen once per frame rather than once per
            // GUI event.
            if (Event.current.type != EventType.Repaint) return;
            if (parryFlash <= 0f) return;
            var prev = GUI.color;
            // Light wash over the whole screen while the flash lasts.
            GUI.color = new Color(1f, 1f, 1f, 0.5f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        static readonly Texture2D[] solids = new Texture2D[2];

        static Texture2D Solid(int layer, Color c)
        {
            Texture2D tex = solids[layer];
            if (!tex) solids[layer] = tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            if (tex.GetPixel(0, 0) != c)
            {
                tex.SetPixel(0, 0, c);
                tex.Apply();
            }
            return tex;
        }

        public float tilt { get; private set; }
        float parryFlash;

        /// <summary>Brief white flash over the screen.</summary>
        public void ParryFlash() => parryFlash = 0.1f; // seconds

        internal bool parryFlashShowing => parryFlash > 0f;

        Camera tiltCamera;

        void OnEnable()
        {
            // These camera events are static, so the handlers must be removed in OnDisable or they
            // keep firing after this component is gone.
            Camera.onPreCull += ApplyTilt;
            Camera.onPostRender += RemoveTilt;
        }

        void OnDisable()
        {
            Camera.onPreCull -= ApplyTilt;
            Camera.onPostRender -= RemoveTilt;
            // This restores the matrix in case the component was disabled between pre-cull and
            // post-render.
            if (tiltCamera) tiltCamera.ResetWorldToCameraMatrix();
        }

        void UpdateTilt()
        {
            float target = 0f;
            if (V1Config.CameraTilt.Value && body.inputBank && !thirdPerson)
            {
                Vector3 right = Vector3.Cross(Vector3.up, body.inputBank.aimDirection).normalized;
                // 5x during dash
                float dashScale = (motor && motor.dashing) ? 5f : 1f;
                // The roll in degrees follows the sideways share of the move vector. A sideways
                // vector of length 1 gives 1, or 5 while dashing.
                target = -Vector3.Dot(body.inputBank.moveVector, right) * dashScale;
            }
            // Speed grows with the gap, so the roll eases in, and the 0.01 keeps it moving when
            // close. Example: a 1 degree gap closes at 25.25 degrees per second.
            float speed = (motor && motor.dashing ? 100f : 25f) * (Mathf.Abs(tilt - target) + 0.01f);
            tilt = Mathf.MoveTowards(tilt, target, Time.deltaTime * speed);
        }

        void ApplyTilt(Camera cam)
        {
            // Shift the view by the shake offset, then roll it by `tilt` while strafing
            if (!IsTiltCamera(cam)) return;
            // Resetting first stops the shake and roll from stacking on the previous matrix.
            cam.ResetWorldToCameraMatrix();
            // Only the scene camera shakes, and only in first person; the view-model camera gets
            // the roll alone.
            Vector3 shakeOffset = cam == tiltCamera && !thirdPerson ? V1CameraShake.Offset() : Vector3.zero;
            if (shakeOffset != Vector3.zero) cam.worldToCameraMatrix = Matrix4x4.Translate(-shakeOffset) * cam.worldToCameraMatrix;
            if (Mathf.Abs(tilt) < 0.001f) return;
            cam.worldToCameraMatrix = Matrix4x4.Rotate(Quaternion.AngleAxis(-tilt, Vector3.forward)) * cam.worldToCameraMatrix;
        }

        void RemoveTilt(Camera cam)
        {
            // Resetting after render means anything reading the matrix outside rendering sees the
            // unmodified one.
            if (IsTiltCamera(cam)) cam.ResetWorldToCameraMatrix();
        }

        bool IsTiltCamera(Camera cam)
        {
            return cam && (cam == tiltCamera || (viewModel && cam == viewModel.vmCamera));
        }

        readonly HashSet<PostProcessVolume> dofHandled = new HashSet<PostProcessVolume>();
        float nextDofCheck;

        /// <summary>Switches depth of field off in every post-process volume, looking at
        /// each volume once.</summary>
        void NoDepthOfField()
        {
            if (Time.unscaledTime < nextDofCheck) return; // volumes pop in with stages; a 2 s beat is plenty
            nextDofCheck = Time.unscaledTime + 2f;
            foreach (PostProcessVolume volume in FindObjectsOfType<PostProcessVolume>())
            {
                // A volume is marked seen before its profile is checked, so one without depth of
                // field is never looked at again. One with no shared profile is not marked and
                // gets rechecked.
                if (!volume || dofHandled.Contains(volume) || !volume.sharedProfile) continue;
                dofHandled.Add(volume);
                // Look in the shared profile, then turn it off in the runtime instance.
                if (!volume.sharedProfile.TryGetSettings(out DepthOfField dof) || !dof.active) continue;
                // Reading profile gives the volume its own instance, so the shared asset is left
                // unchanged.
                if (volume.profile.TryGetSettings(out DepthOfField runtimeDof)) runtimeDof.active = false;
                Plugin.Log.LogInfo($"ROUK: depth of field off in {volume.name}");
            }
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<V1Motor>();
            weapons = GetComponent<V1WeaponController>();
            cameraTargetParams = GetComponent<CameraTargetParams>();
        }

        void Start()
        {
            pivot = cameraTargetParams ? cameraTargetParams.cameraPivotTransform : null;
            if (pivot) pivotDefault = pivot.localPosition;
            CapsuleCollider cap = GetComponent<CapsuleCollider>();
            // 1.82 is the height used when the body has no capsule collider.
            standingHeight = cap ? cap.height : 1.82f;
        }

        bool spectatorView;
        void Update()
        {
            // On a body we don't control, frame it from behind once.
            if (body && !body.hasEffectiveAuthority && !spectatorView && cameraTargetParams)
            {
                // spectatorView limits this to once per component. The handle isn't kept, so this
                // override is never removed.
                spectatorView = true;
                CapsuleCollider collider = GetComponent<CapsuleCollider>();
                float height = collider ? collider.height : 1.82f;
                var data = cameraTargetParams.cameraParams.data;
                data.isFirstPerson = false;
                data.idealLocalCameraPos = new Vector3(0f, 0.15f * height, -2.4f * height);
                data.fov = new BlendableFloat { value = 60f, alpha = 1f };
                cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 0.3f }, 0f);
            }
            // Everything below runs only for the local player's own body.
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            V1ArmHud.Ensure(body);
            V1Style.Ensure(body);
            NoDepthOfField();
            // First frame in the deployment pod: switch to the third-person view right
            // away; EndArrivalCamera hands it back.
            if (!arriving && body.currentVehicle
                && body.currentVehicle.GetComponent<SurvivorPodController>())
            {
                arriving = true;
                if (!thirdPerson)
                {
                    ToggleThirdPerson(0f);
                    arrivalCamera = true;
                }
            }
            // While riding in, start the intro cue once the descent is short enough; it plays once.
            if (arriving && body.currentVehicle && !introCue && !introCueStarted) ScheduleIntroCue(body.currentVehicle.gameObject);
            UpdateTilt();
            if (parryFlash > 0f) parryFlash -= Time.deltaTime;
            // The scene camera is cached once found, so later frames skip the search.
            if (!tiltCamera)
            {
                foreach (CameraRigController cam in CameraRigController.readOnlyInstancesList)
                    if (cam && cam.target == gameObject && cam.sceneCam) tiltCamera = cam.sceneCam;
            }
            CameraRigController rigController = null;
            foreach (CameraRigController cam in CameraRigController.readOnlyInstancesList)
                if (cam && cam.target == gameObject) { rigController = cam; break; }
            bool firstPerson = rigController && V1ViewModel.IsFirstPerson(rigController, gameObject);
            // In first person, hide the body's extra effects.
            body.hideExtraEffects = firstPerson;
            // Camera fading only in third person.
            if (rigController) rigController.enableFading = !firstPerson;
            if (!viewModel && !viewModelFailed && V1ViewModel.CanCreate(body))
            {
                viewModel = V1ViewModel.Create(this, body);
                // don't retry after a failed create
                viewModelFailed = !viewModel;
            }
            // Lower the camera pivot by the motor's slide offset.
            if (pivot && motor)
            {
                // Example: a slide offset of 1 on a 1.82 body drops the pivot by 0.91.
                float offset = motor.cameraSlideOffset * standingHeight * 0.5f;
                pivot.localPosition = pivotDefault + Vector3.down * offset;
            }
            // Zoom: an FOV param override at a third of the configured FOV.
            bool shouldZoom = weapons && weapons.zoomAmount > 0.5f;
            // The override is added or removed only when the zoom state flips, and its handle is
            // kept for the removal. Example: a configured FOV of 90 zooms to 30.
            if (shouldZoom != zoomed && cameraTargetParams)
            {
                zoomed = shouldZoom;
                if (zoomed)
                {
                    CharacterCameraParamsData data = cameraTargetParams.cameraParams.data;
                    data.fov = new BlendableFloat { value = V1Config.Fov.Value / 3f, alpha = 1f };
                    zoomHandle = cameraTargetParams.AddParamsOverride(
                        new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 0.5f }, 0.15f);
                }
                else cameraTargetParams.RemoveParamsOverride(zoomHandle, 0.15f);
            }
        }
    }
}
