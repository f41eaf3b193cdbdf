/*
 * Controls how the locally controlled player's camera looks. It switches between first- and
 * third-person camera overrides and rolls the scene and view-model cameras sideways around each
 * render. It also flashes the screen white after a parry, lowers the camera pivot while sliding,
 * narrows the field of view when scoped, and times an intro music cue so it lines up with the drop
 * pod's touchdown. Update ties these together every frame: it detects the pod arrival, schedules
 * the cue, updates the tilt, finds the camera rig, creates the view model and adds or removes the
 * zoom override. Each override is removed through the handle returned when it was added.
 */
using System;
using System.Collections;
using HG.BlendableTypes;
using RoR2;
using RoR2.Audio;
using RoR2.CameraModes;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Style;
using ROUK.Weapons;
using UnityEngine;

namespace ROUK.Visuals
{
    public class V1FirstPerson : MonoBehaviour
    {
        private CharacterBody body;
        private V1Motor motor;
        private V1WeaponController weapons;
        private CameraTargetParams cameraTargetParams;

        private Transform pivot;
        private Vector3 pivotDefault;
        private float standingHeight;
        private CameraTargetParams.CameraParamsOverrideHandle zoomHandle;
        private bool zoomed;

        public V1ViewModel viewModel { get; private set; }
        private bool viewModelFailed;
        private CameraTargetParams.CameraParamsOverrideHandle thirdPersonHandle;
        public bool thirdPerson { get; private set; }
        [NonSerialized] public bool arriving;
        bool arrivalCamera;

        /// <summary>
        /// CueAtTouchdown uses this to pick the clip position at touchdown, so that the last
        /// IntroLength seconds play after landing. For a 10 s clip that position is 4.18 s; a clip
        /// shorter than this gives 0.
        /// </summary>
        public const float IntroLength = 5.8202896f;
        private const float CueFadeOut = 0.5f;
        private const float CueVolume = 0.8f;
        private AudioSource introCue;
        public static AudioSource activeIntroCue;
        private bool introCueStarted;

        static float CueAtTouchdown(AudioClip clip)
        {
            return Mathf.Max(0f, clip.length - IntroLength);
        }

        /// <summary>
        /// Starts the cue only once the remaining descent is no longer than the touchdown position,
        /// so that touchdown meets that position. For example, with at = 4.18 and left = 3,
        /// playback starts at 1.18 s. If left = 6 it returns without setting introCueStarted, and
        /// Update retries next frame.
        /// </summary>
        void ScheduleIntroCue(GameObject pod)
        {
            if (!V1Config.LandingIntroCue.Value) return;
            AudioClip clip = V1Sound.V2IntroCue();
            if (!clip) return;
            float left = DescentLeft(pod);
            if (left < 0f) return;
            float at = CueAtTouchdown(clip);
            if (left > at) return;
            StartIntroCue(clip, at - left);
            introCueStarted = true;
        }

        /// <summary>
        /// Returns the seconds left in the pod's current Base-layer state: 0 when it is in Idle,
        /// and -1 when there is no active animator or Base layer. A 4 s state at normalizedTime
        /// 0.75 leaves 1 s; the clamp keeps a state past its end from going negative.
        /// </summary>
        static float DescentLeft(GameObject pod)
        {
            ModelLocator loc = pod.GetComponent<ModelLocator>();
            Animator anim = loc && loc.modelTransform ? loc.modelTransform.GetComponent<Animator>() : null;
            if (!anim || !anim.isActiveAndEnabled) return -1f;
            int base0 = anim.GetLayerIndex("Base");
            if (base0 < 0) return -1f;
            AnimatorStateInfo rest = anim.GetCurrentAnimatorStateInfo(base0);
            if (rest.IsName("Idle")) return 0f;
            return rest.length * (1f - Mathf.Clamp01(rest.normalizedTime));
        }

        /// <summary>
        /// activeIntroCue is set even when playback returned nothing. The start time is clamped to
        /// just below the clip's end so the assignment stays inside the clip.
        /// </summary>
        void StartIntroCue(AudioClip clip, float at)
        {
            introCue = V1Sound.PlayMusicOnce(clip, CueVolume);
            activeIntroCue = introCue;
            if (!introCue) return;
            introCue.time = Mathf.Clamp(at, 0f, clip.length - 0.05f);
            StartCoroutine(FadeIntroCue(introCue));
        }

        /// <summary>
        /// Realigns a playing cue to the touchdown position, or starts one there if none is
        /// playing. Drift of up to 0.1 s is left alone.
        /// </summary>
        public void SyncIntroCue()
        {
            if (!V1Config.LandingIntroCue.Value) return;
            AudioClip clip = V1Sound.V2IntroCue();
            if (!clip) return;
            float want = CueAtTouchdown(clip);
            if (!introCue)
            {
                StartIntroCue(clip, want);
                return;
            }
            if (Mathf.Abs(introCue.time - want) > 0.1f) introCue.time = want;
        }

        /// <summary>
        /// Fades the volume linearly over the last CueFadeOut seconds; with 0.25 s left it is half
        /// the starting volume. Once playback stops, the source's object is destroyed, and introCue
        /// is cleared only if it still refers to this source.
        /// </summary>
        IEnumerator FadeIntroCue(AudioSource src)
        {
            float full = src.volume;
            while (src && src.isPlaying)
            {
                float left = src.clip.length - src.time;
                src.volume = full * Mathf.Clamp01(left / CueFadeOut);
                yield return null;
            }
            if (src) Destroy(src.gameObject);
            if (introCue == src) introCue = null;
        }

        public void EndArrivalCamera()
        {
            // Third person is undone only when the arrival turned it on, so a player's own choice
            // stays.
            if (arrivalCamera && thirdPerson) ToggleThirdPerson(CueFadeOut);
            arrivalCamera = false;
        }

        public void ToggleThirdPerson()
        {
            ToggleThirdPerson(0.2f);
        }

        /// <summary>
        /// The flag flips before the override is added or removed, so every add pairs with a
        /// remove. The offset scales with collider height: at 1.82 the camera sits about 0.27 up
        /// and 4.37 back. Priority 0.3 is below the zoom override's 0.5.
        /// </summary>
        public void ToggleThirdPerson(float blend)
        {
            if (!cameraTargetParams) return;
            thirdPerson = !thirdPerson;
            if (thirdPerson)
            {
                CapsuleCollider cap = GetComponent<CapsuleCollider>();
                float h = cap ? cap.height : 1.82f;
                CharacterCameraParamsData p = cameraTargetParams.cameraParams.data;
                p.isFirstPerson = false;
                p.idealLocalCameraPos = new Vector3(0f, 0.15f * h, -2.4f * h);
                p.fov = new BlendableFloat { value = 60f, alpha = 1f };
                thirdPersonHandle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = p,
                    priority = 0.3f,
                }, blend);
            }
            else
            {
                cameraTargetParams.RemoveParamsOverride(thirdPersonHandle, blend);
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<V1Motor>();
            weapons = GetComponent<V1WeaponController>();
            cameraTargetParams = GetComponent<CameraTargetParams>();
        }

        private void Start()
        {
            pivot = cameraTargetParams ? cameraTargetParams.cameraPivotTransform : null;
            // The pivot's original position is stored once, and Update offsets from it so slide
            // drops don't build up.
            if (pivot) pivotDefault = pivot.localPosition;
            CapsuleCollider cap = GetComponent<CapsuleCollider>();
            standingHeight = cap ? cap.height : 1.82f;
        }

        public float tilt { get; private set; }
        /// <summary>
        /// Seconds of flash remaining. It counts down in unscaled time, and OnGUI maps it to an
        /// alpha from 0.8 down to 0.
        /// </summary>
        private float parryFlash;
        public void ParryFlash() { parryFlash = 0.12f; }

        void OnGUI()
        {
            // OnGUI also runs for layout and input events; drawing happens only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            if (parryFlash <= 0f) return;
            Color c = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(parryFlash / 0.12f) * 0.8f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = c;
        }

        static readonly Texture2D[] solids = new Texture2D[2];
        /// <summary>
        /// Keeps one 1x1 texture per layer, which must be 0 or 1. The pixel is rewritten and
        /// applied only when the colour changes.
        /// </summary>
        static Texture2D Solid(int layer, Color c)
        {
            Texture2D t = solids[layer];
            if (!t) solids[layer] = t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            if (t.GetPixel(0, 0) != c) { t.SetPixel(0, 0, c); t.Apply(); }
            return t;
        }

        void OnEnable()
        {
            // These events fire for every camera; IsTiltCamera filters them down to this body's
            // cameras.
            Camera.onPreCull += ApplyTilt;
            Camera.onPostRender += RemoveTilt;
        }

        void OnDisable()
        {
            Camera.onPreCull -= ApplyTilt;
            Camera.onPostRender -= RemoveTilt;
            // Resets the matrix so the scene camera isn't left rolled after the component is
            // disabled.
            if (tiltCamera) tiltCamera.ResetWorldToCameraMatrix();
        }

        /// <summary>
        /// The target roll in degrees is the move vector projected onto the aim's right axis: a
        /// full strafe right gives -1, and dashing multiplies it by 5. Speed grows with distance,
        /// so at a gap of 1 it moves at about 25 deg/s and slows as it closes in.
        /// </summary>
        void UpdateTilt()
        {
            float target = 0f;
            if (V1Config.CameraTilt.Value && body.inputBank && !thirdPerson)
            {
                Vector3 right = Vector3.Cross(Vector3.up, body.inputBank.aimDirection).normalized;
                target = -Vector3.Dot(body.inputBank.moveVector, right)
                    * (motor && motor.dashing ? 5f : 1f);
            }
            float speed = (motor && motor.dashing ? 100f : 25f) * (Mathf.Abs(tilt - target) + 0.01f);
            tilt = Mathf.MoveTowards(tilt, target, Time.deltaTime * speed);
        }

        Camera tiltCamera;

        bool IsTiltCamera(Camera cam)
        {
            return cam && (cam == tiltCamera || (viewModel && cam == viewModel.vmCamera));
        }

        void ApplyTilt(Camera cam)
        {
            if (!IsTiltCamera(cam)) return;
            // Resetting first makes each render start from the transform-driven matrix instead of
            // stacking onto the last roll.
            cam.ResetWorldToCameraMatrix();
            if (Mathf.Abs(tilt) < 0.001f) return;
            cam.worldToCameraMatrix = Matrix4x4.Rotate(Quaternion.AngleAxis(-tilt, Vector3.forward))
                * cam.worldToCameraMatrix;
        }

        void RemoveTilt(Camera cam)
        {
            // Restores the automatic matrix once rendering is done, so the next ApplyTilt starts
            // clean.
            if (IsTiltCamera(cam)) cam.ResetWorldToCameraMatrix();
        }

        private void Update()
        {
            // Runs only for a player-controlled body with local authority.
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            V1ArmHud.Ensure(body);
            V1Style.Ensure(body);

            // Arrival is detected once, while the body rides a survivor pod. Third person switches
            // in instantly and is marked so EndArrivalCamera can undo it.
            if (!arriving && body.currentVehicle
                && body.currentVehicle.GetComponent<SurvivorPodController>())
            {
                arriving = true;
                introCueStarted = false;
                if (!thirdPerson)
                {
                    ToggleThirdPerson(0f);
                    arrivalCamera = true;
                }
            }
            // Retried each frame until ScheduleIntroCue actually starts the cue.
            if (arriving && body.currentVehicle && !introCue && !introCueStarted)
                ScheduleIntroCue(body.currentVehicle.gameObject);
            UpdateTilt();
            if (parryFlash > 0f) parryFlash -= Time.unscaledDeltaTime;
            if (!tiltCamera)
            {
                // Searched only until a camera is cached; the last matching rig's camera wins.
                foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                    if (rig && rig.target == gameObject && rig.sceneCam) tiltCamera = rig.sceneCam;
            }

            CameraRigController own = null;
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.target == gameObject)
                {
                    own = rig;
                    break;
                }
            }

            // In first person, extra body effects are hidden and rig fading is turned off.
            bool fp = own && V1ViewModel.IsFirstPerson(own, gameObject);
            body.hideExtraEffects = fp;
            if (own) own.enableFading = !fp;

            // Creation is tried until it succeeds; one failure stops further attempts.
            if (!viewModel && !viewModelFailed && V1ViewModel.CanCreate(body))
            {
                viewModel = V1ViewModel.Create(this, body);
                viewModelFailed = !viewModel;
            }

            if (pivot && motor)
            {
                // For example, a slide offset of 1 at height 1.82 lowers the pivot by 0.91.
                float drop = motor.cameraSlideOffset * standingHeight * 0.5f;
                pivot.localPosition = pivotDefault + Vector3.down * drop;
            }

            // The override changes only on a scope transition, which keeps each add paired with
            // one remove. The field of view becomes a third of the config value, so 90 gives 30.
            bool scoped = weapons && weapons.zoomAmount > 0.5f;
            if (scoped != zoomed && cameraTargetParams)
            {
                zoomed = scoped;
                if (zoomed)
                {
                    CharacterCameraParamsData d = cameraTargetParams.cameraParams.data;
                    d.fov = new BlendableFloat { value = V1Config.Fov.Value / 3f, alpha = 1f };
                    zoomHandle = cameraTargetParams.AddParamsOverride(new CameraTargetParams
                        .CameraParamsOverrideRequest
                    {
                        cameraParamsData = d,
                        priority = 0.5f,
                    }, 0.15f);
                }
                else
                {
                    cameraTargetParams.RemoveParamsOverride(zoomHandle, 0.15f);
                }
            }
        }
    }
}
