/*
 * Builds and drives a third-person V1 model for a ROUK body, in place of the body's stock
 * renderers. Start calls Build, which instantiates the prefab under the model base, finds the hand
 * weapons and aim bones, and subscribes to weapon and arm events. LateUpdate then runs each frame:
 * it syncs the skin, hides the stock renderers, feeds movement values to the animator, and turns
 * the chest, head and right arm toward the aim direction. On death the model is detached and
 * turned into a jointed ragdoll. PlayIntro and StopIntro can also run a separate clip-driven intro
 * that takes over the pose until stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using ROUK.Common;
using ROUK.Arms;
using ROUK.Movement;
using ROUK.Weapons;
using ROUK.UkAssets;

namespace ROUK.Visuals
{
    /// <summary>
    /// V1's third-person model. One GroundCheck/v1_combined per ROUK body, scaled to the
    /// body and parented to its modelBaseTransform; V1's own body model is hidden. Animated
    /// by driving that animator directly, and aims along the body's aim direction.
    /// </summary>
    public class V1ModelSwap : MonoBehaviour
    {
        /// <summary>Hand-child weapon GameObjects, one per weapon type, by name. Only the
        /// held one is active — the others are hidden by default.</summary>
        private readonly Dictionary<string, GameObject> heldWeapons = new Dictionary<string, GameObject>();
        
        /// <summary>
        /// Sibling components fetched in Start; any of them may be missing, so every use below
        /// checks for null.
        /// </summary>
        private CharacterBody body;
        private V1Motor motor;
        private V1WeaponController weapons;
        private V1ArmController arms;

        /// <summary>
        /// Stays null if Build bailed out or threw, and every event handler and LateUpdate return
        /// early on that.
        /// </summary>
        private GameObject model;              // mdlV1
        private SafeAnimator anim;
        /// <summary>
        /// Captured once in Build, including inactive children, so hidden weapon groups are covered
        /// later by the shadow-mode switch and by the ragdoll re-enable.
        /// </summary>
        private Renderer[] renderers;

        private string heldWeapon;             // prefab name of the weapon group now shown
        private bool bigWeapon;                // two-handed gun (Nailgun, Sawblade, Railcannon, Rocket Launcher)
        private float aimerWeight = 1f;        // rises toward the crosshair over ~200 ms after each shot or weapon change
        private float aimerSpeed = 1f;         // that build-up's rate
        private bool wasGrounded = true;
        /// <summary>
        /// Set to 1 by a coin toss and 2 by a punch, then decays at 3 per second and is clamped to
        /// 0..1 as the weight of animator layer 3. A punch therefore holds full weight for about
        /// 0.33 s, then fades out over another 0.33 s.
        /// </summary>
        private float leftArmWeight;
        /// <summary>
        /// Blend from the normal facing to facing along the slide direction; it moves at 10 per
        /// second, so it fully swings in or out in 0.1 s.
        /// </summary>
        private float directionLerp;
        /// <summary>
        /// Body capsule height over 3.5; with the 1.82 fallback height this gives 0.52.
        /// </summary>
        private float scale = 1f;
        private Transform chest, head, rightArm, leftArm;
        /// <summary>
        /// Last applied first-person state, so that renderer shadow modes are only rewritten when
        /// it flips.
        /// </summary>
        private bool hiddenForFirstPerson;
        /// <summary>
        /// Once true, LateUpdate does nothing more; the detached model belongs to the physics
        /// bodies until it is destroyed.
        /// </summary>
        private bool ragdolled;
        /// <summary>
        /// Nullable so that the first LateUpdate always applies a skin, whichever skin is wanted.
        /// </summary>
        private bool? shownV2;

        /// <summary>
        /// Multiplied into every facing rotation and restored as the local rotation when no turn is
        /// applied.
        /// </summary>
        private static readonly Quaternion Facing = Quaternion.identity;

        /// <summary>Debug: which weapon is shown and what's attached to the hand.</summary>
        public string DebugHeld()
        {
            // Returns "held=<name> model=<active or none>:" followed by one group per hand weapon,
            // each with its active state and its enabled-renderer count.
            var sb = new System.Text.StringBuilder(
                "held=" + heldWeapon + " model=" + (model != null ? model.activeInHierarchy.ToString() : "none")
                        + ":");
            foreach (var kv in heldWeapons)
            {
                // A destroyed entry reports zero renderers instead of throwing.
                var rs = kv.Value != null ? kv.Value.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
                sb.Append($" {kv.Key}(active={kv.Value != null && kv.Value.activeInHierarchy}"
                          + $" renderers={rs.Length} enabled={rs.Count(r => r.enabled)})");
            }
            return sb.ToString();
        }

        /// <summary>
        /// References are fetched before the availability check, so the unsubscribe code in
        /// OnDestroy can still run when no model was built.
        /// </summary>
        void Start()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<V1Motor>();
            weapons = GetComponent<V1WeaponController>();
            arms = GetComponent<V1ArmController>();
            if (!UkV1Prefabs.available) return;
            // If Build throws partway, any half-built model is destroyed and nulled, so the rest
            // of the class treats the body as having no V1 model.
            try { Build(); }
            catch (Exception ex) { Plugin.Log.LogError($"Failed to build V1's third-person model: {ex}"); if (model) Destroy(model); model = null; }
        }

        /// <summary>
        /// Returns early without building anything when the prefab, the ModelLocator or its base
        /// transform is missing.
        /// </summary>
        private void Build()
        {
            var combined = UkV1Prefabs.Find("GroundCheck/v1_combined");
            var gcTransform = UkV1Prefabs.Find("GroundCheck");
            var modelLocator = GetComponent<ModelLocator>();
            if (combined == null || modelLocator == null || modelLocator.modelBaseTransform == null) return;

            var capsule = GetComponent<CapsuleCollider>();
            float v1Height = capsule != null ? capsule.height : 1.82f;
            // A 1.82 m capsule gives scale 1.82 / 3.5 = 0.52, which multiplies the prefab's local
            // scale and its height offset.
            scale = v1Height / 3.5f;

            // Parented to the model base so that the model follows the body's position and base
            // rotation.
            model = Instantiate(combined.gameObject, modelLocator.modelBaseTransform);
            model.name = "mdlV1";
            // Uses the model transform's layer when there is one, otherwise the base's layer.
            UkV1Prefabs.Sanitize(model, modelLocator.modelTransform != null ? modelLocator.modelTransform.gameObject.layer : modelLocator.modelBaseTransform.gameObject.layer);
            UkV1Prefabs.ConvertToHG(model);

            var hats = FindDeep(model.transform, "Seasonal Hats (1)");
            if (hats != null) hats.gameObject.SetActive(false);

            // Only the y of this offset is used. With both prefab offsets at zero it is 1.5, which
            // places the model 1.5 × 0.52 = 0.78 above the feet.
            var localPos = (gcTransform != null ? gcTransform.localPosition : Vector3.zero) + combined.localPosition + new Vector3(0, 1.5f, 0);
            var footPos = body.footPosition;
            model.transform.position = footPos + Vector3.up * localPos.y * scale;
            model.transform.localRotation = combined.localRotation;
            model.transform.localScale = combined.localScale * scale;

            var animator = model.GetComponent<Animator>();
            if (animator != null)
            {
                // Keeps posing bones while off screen, and stops the clip from moving the model,
                // whose placement is set here and by LateUpdate.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
            }
            // Wrapped even when the prefab has no Animator, so handlers call it without their own
            // null check.
            anim = new SafeAnimator(animator);

            // Chest, head and right arm are the bones LateUpdate turns toward the aim direction
            // after the animator has posed them.
            chest = FindDeep(model.transform, "spine.003");
            head = FindDeep(model.transform, "spine.006");
            rightArm = FindDeep(model.transform, "upper_arm.R");
            leftArm = FindDeep(model.transform, "upper_arm.L");
            
            // Find out what weapons exist on V1's hand
            var hand = FindDeep(model.transform, "hand.R");
            if (hand != null)
            {
                // Names not found under or beside the hand get no entry, so they are never
                // toggled.
                foreach (var name in UkV1Prefabs.ThirdPersonWeaponNames)
                {
                    // ThirdPerson weapons sit either under hand.R or beside it
                    Transform wt = hand.Find(name) ?? (hand.parent != null ? hand.parent.Find(name) : null);
                    if (wt != null) heldWeapons[name] = wt.gameObject;
                }
            }

            // Includes inactive children, so weapon groups that are hidden now are still in the
            // list.
            renderers = model.GetComponentsInChildren<Renderer>(true);

            var cm = modelLocator.modelTransform != null ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (cm != null)
            {
                // Disables the stock renderers and empties the list, so the CharacterModel has
                // nothing left to show for this body.
                foreach (var ri in cm.baseRendererInfos)
                {
                    if (ri.renderer != null) ri.renderer.enabled = false;
                }
                cm.baseRendererInfos = new CharacterModel.RendererInfo[0];
            }

            var locator = modelLocator.modelTransform != null ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            // Only done when both a ChildLocator and V1's hand exist; otherwise the stock muzzles
            // stay in place.
            if (locator != null && hand != null) RepointMuzzle(locator, hand);

            if (weapons != null) weapons.onWeaponChanged += OnWeaponChanged;
            if (weapons != null) weapons.onPrimaryFired += OnFired;
            if (weapons != null) weapons.onAltFired += OnAltFired;
            if (arms != null) arms.onPunch += OnPunch;
            // Syncs the hand to the weapon already shown; with no weapon controller, null is
            // passed and every weapon group is hidden.
            OnWeaponChanged(weapons != null ? weapons.visibleWeapon : null);
        }

        // ChildLocator's transform pairs are private and cached at creation, so aim both
        // muzzles at a single transform on V1's hand.
        private static readonly FieldInfo pairsField = typeof(ChildLocator).GetField(
            "transformPairs", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Reads the locator's private pairs by reflection, adds a V1Muzzle transform 0.6 along the
        /// hand's local Y, and points every MuzzleRight and MuzzleLeft entry at it. If the field
        /// lookup failed, pairsField is null and the method returns without changes.
        /// </summary>
        private static void RepointMuzzle(ChildLocator locator, Transform hand)
        {
            var pairs = pairsField?.GetValue(locator) as ChildLocator.NameTransformPair[];
            if (pairs == null) return;
            var muzzle = new GameObject("V1Muzzle").transform;
            muzzle.SetParent(hand, false);
            muzzle.localPosition = new Vector3(0f, 0.6f, 0f);
            for (int i = 0; i < pairs.Length; i++)
                if (pairs[i].name == "MuzzleRight" || pairs[i].name == "MuzzleLeft")
                    pairs[i].transform = muzzle;
            // Writes the array back after editing its entries.
            pairsField.SetValue(locator, pairs);
        }

        /// <summary>
        /// Detaches from the controllers' events so they stop calling into a destroyed component,
        /// and frees any intro graph.
        /// </summary>
        void OnDestroy()
        {
            if (weapons != null) weapons.onWeaponChanged -= OnWeaponChanged;
            if (weapons != null) weapons.onPrimaryFired -= OnFired;
            if (weapons != null) weapons.onAltFired -= OnAltFired;
            if (arms != null) arms.onPunch -= OnPunch;
            if (introGraph.IsValid()) introGraph.Destroy();
        }

        /// <summary>
        /// A null weapon, or one without a third-person name, matches no key, so every hand weapon
        /// is hidden.
        /// </summary>
        private void OnWeaponChanged(WeaponDef w)
        {
            if (model == null) return;

            string weaponName = w != null ? UkV1Prefabs.ThirdPersonWeaponName(w.type) : null;
            heldWeapon = weaponName;

            // Hide/Show the weapon via references
            foreach (var kv in heldWeapons) kv.Value.SetActive(kv.Key == weaponName);
            // These four types are flagged as big, and LateUpdate then leaves the upper right arm
            // to the animation and aims only its first child.
            bool big = w != null && (w.type == WeaponType.Nailgun || w.type == WeaponType.SawbladeLauncher
                                  || w.type == WeaponType.Railcannon || w.type == WeaponType.RocketLauncher);
            bigWeapon = big;
            anim.Bool("BigWeapon", big);
            anim.Trigger("ChangeWeapon");
            // Zeroing the weight makes the arm blend from the animated pose back to the aim over
            // the next 0.2 s.
            aimerWeight = 0f;
        }

        private void OnFired(WeaponDef w)
        {
            if (model == null) return;
            // Restarts the same 0.2 s aim blend-in as a weapon change, at the normal rate.
            anim.Trigger("Shoot");
            anim.Float("ShootSpeed", 1f);
            aimerWeight = 0f;
            aimerSpeed = 1f;
        }

        /// <summary>
        /// Only revolver types react. The Green variant plays a coin toss on the left-arm layer,
        /// and other variants animate like a normal shot. All other weapon types are ignored.
        /// </summary>
        private void OnAltFired(WeaponDef w)
        {
            if (model == null || w == null) return;
            if (w.type == WeaponType.Revolver || w.type == WeaponType.SlabRevolver)
            {
                if (w.variant == WeaponVariant.Green)
                {
                    anim.Trigger("CoinToss");
                    leftArmWeight = 1f;
                }
                else
                {
                    OnFired(w);
                }
            }
        }

        /// <summary>
        /// The weight of 2 keeps the left-arm layer at full weight longer than the 1 used by a coin
        /// toss.
        /// </summary>
        private void OnPunch(ArmType arm)
        {
            if (model == null) return;
            anim.Trigger("Punch");
            anim.Float("PunchSpeed", 1f);
            leftArmWeight = 2f;
        }

        /// <summary>
        /// True if any camera rig sees this body in first person, so the model is hidden for that
        /// viewer even in split screen.
        /// </summary>
        private bool IsFirstPersonView()
        {
            foreach (var controller in CameraRigController.readOnlyInstancesList)
                if (V1ViewModel.IsFirstPerson(controller, gameObject)) return true;
            return false;
        }

        /// <summary>
        /// Detaches the model, keeping its world pose, and stops the animator so physics moves the
        /// bones. It re-enables every renderer with shadows, undoing any first-person ShadowsOnly
        /// state, then adds a rigidbody, capsule and joint to each listed bone. The model is
        /// destroyed after 15 s.
        /// </summary>
        void Ragdoll()
        {
            ragdolled = true;
            Common.V1Sound.Play("ROUK_Death", body.gameObject);
            var velocity = body.characterMotor != null ? body.characterMotor.velocity : Vector3.zero;
            model.transform.SetParent(null, true);
            model.SetActive(true);
            var animator = model.GetComponent<Animator>();
            if (animator != null) animator.enabled = false;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                r.enabled = true;
                r.shadowCastingMode = ShadowCastingMode.On;
            }

            int ragdollLayer = LayerIndex.ragdoll.intVal;
            var bodies = new Dictionary<string, Rigidbody>();
            // Entries are processed in table order, so a bone's joint parent must come earlier in
            // the table; otherwise the lookup fails and that bone gets no joint.
            foreach (var (bone, child, jointParent, radius) in ragdollBones)
            {
                var t = FindDeep(model.transform, bone);
                var end = FindDeep(model.transform, child);
                if (t == null || end == null) continue;
                t.gameObject.layer = ragdollLayer;
                var rb = t.gameObject.AddComponent<Rigidbody>();
                // The root spine gets mass 20 and every limb segment gets 6, which makes the torso
                // harder for the limbs to drag around.
                rb.mass = jointParent == null ? 20f : 6f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                var c = t.gameObject.AddComponent<CapsuleCollider>();
                // The capsule runs along local Y from the bone to its child bone, centred halfway.
                // A 0.4 length with radius fraction 0.25 gives a radius of 0.1, and the height
                // never drops below 0.01.
                var d = t.InverseTransformPoint(end.position);
                c.direction = 1;
                c.height = Mathf.Max(0.01f, d.magnitude);
                c.center = d * 0.5f;
                c.radius = c.height * radius;
                if (jointParent != null && bodies.TryGetValue(jointParent, out var connected))
                {
                    var joint = t.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = connected;
                    joint.enableProjection = true;
                    joint.lowTwistLimit = new SoftJointLimit { limit = -40f };
                    joint.highTwistLimit = new SoftJointLimit { limit = 40f };
                    joint.swing1Limit = new SoftJointLimit { limit = 50f };
                    joint.swing2Limit = new SoftJointLimit { limit = 30f };
                }
                // Each part starts with the body's last velocity, so the ragdoll carries the
                // momentum it died with.
                rb.velocity = velocity;
                bodies[bone] = rb;
            }
            Destroy(model, 15f);
        }

        /// <summary>
        /// Ragdoll bones, the bone each one's capsule runs down to, the bone it's jointed
        /// to (null for the root), and its radius as a fraction of its length.
        /// </summary>
        private static readonly (string bone, string child, string jointParent, float radius)[] ragdollBones = {
            ("spine",        "spine.003",     null,            0.45f),
            ("spine.003",    "spine.006",     "spine",         0.50f),
            ("spine.006",    "spine.006_end", "spine.003",     0.60f),
            ("upper_arm.L",  "forearm.L",     "spine.003",     0.25f),
            ("forearm.L",    "hand.L",        "upper_arm.L",   0.25f),
            ("upper_arm.R",  "forearm.R",     "spine.003",     0.25f),
            ("forearm.R",    "hand.R",        "upper_arm.R",   0.25f),
            ("thigh.L",      "shin.L",        "spine",         0.22f),
            ("shin.L",       "foot.L",        "thigh.L",       0.20f),
            ("thigh.R",      "shin.R",        "spine",         0.22f),
            ("shin.R",       "foot.R",        "thigh.R",       0.20f),
        };

        /// <summary>
        /// The order matters: skin first, then death, then visibility and suppressing the stock
        /// renderers, then the intro. Animation parameters and aim bones come last, because bone
        /// rotations must be written after the animator posed them.
        /// </summary>
        void LateUpdate()
        {
            if (ragdolled)
                return;

            // Compared with the last shown state, so the materials are only swapped when the skin
            // changes.
            bool wantSkin2 = body && body.skinIndex == V1Skins.V2;
            if (model && shownV2 != wantSkin2) { shownV2 = wantSkin2; V1Skins.Apply(model, wantSkin2); }

            // Checked before the intro, so dying during the intro still ragdolls.
            if (model && body && body.healthComponent && !body.healthComponent.alive)
            {
                Ragdoll();
                return;
            }

            if (model == null || body == null) return;

            // In first person the renderers stay enabled but cast shadows only, so the owner still
            // sees their own shadow.
            bool hideForFirstPerson = IsFirstPersonView();
            if (hideForFirstPerson != hiddenForFirstPerson)
            {
                hiddenForFirstPerson = hideForFirstPerson;
                foreach (var r in renderers)
                {
                    if (r != null) r.shadowCastingMode = hideForFirstPerson
                        ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                }
            }

            var modelCharacter = body.modelLocator != null && body.modelLocator.modelTransform != null
                ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // Invisibility deactivates the whole model; it is reactivated as soon as the
            // visibility level changes.
            bool hideForInvis = modelCharacter != null && modelCharacter.visibility == VisibilityLevel.Invisible;
            if (model.activeSelf == hideForInvis) model.SetActive(!hideForInvis);
            
            // Runs every frame because the list can be refilled after Build, which would show the
            // stock renderers again.
            if (modelCharacter != null && modelCharacter.baseRendererInfos.Length > 0)
            {
                foreach (var ri in modelCharacter.baseRendererInfos)
                {
                    if (ri.renderer != null) ri.renderer.enabled = false;
                }
                modelCharacter.baseRendererInfos = new CharacterModel.RendererInfo[0];
            }

            // While the intro plays, the clip owns the pose, so movement, weapon and aim updates
            // are skipped.
            if (introPlaying)
            {
                UpdateIntro();
                return;
            }

            // Extra safety net: Ensure all unheld weapons are off every frame.
            foreach (var kv in heldWeapons)
            {
                if (kv.Value != null && kv.Value.activeSelf != (kv.Key == heldWeapon))
                    kv.Value.SetActive(kv.Key == heldWeapon);
            }

            var characterMotor = body.characterMotor;
            // Without a CharacterMotor the body is treated as grounded and still.
            bool grounded = characterMotor != null ? characterMotor.isGrounded : true;
            var velocity = characterMotor != null ? characterMotor.velocity : Vector3.zero;
            // Non-authoritative copies use the synced velocity, because the local motor velocity
            // does not reflect the owner's movement.
            if (motor != null && !motor.hasAuthority)
                velocity = motor.remoteVelocity;
            bool sliding = motor != null && motor.syncedSliding;
            bool dashing = motor != null && motor.syncedDashing;

            // Fires only on the frame the body leaves the ground while rising faster than 1 unit
            // per second, so falling off a ledge does not trigger a jump.
            if (wasGrounded && !grounded && velocity.y > 1f) anim.Trigger("Jump");
            wasGrounded = grounded;
            
            anim.Bool("Dodging", dashing);
            anim.Bool("InAir", !grounded);
            anim.Bool("Sliding", sliding);

            var animator = anim.animator;
            if (animator != null && animator.layerCount > 3 && leftArmWeight > 0f)
            {
                // Example: from 2 the weight reaches 1 after 0.33 s; only then does the clamped
                // layer weight start to drop.
                leftArmWeight = Mathf.MoveTowards(leftArmWeight, 0f, Time.deltaTime * 3f);
                animator.SetLayerWeight(3, Mathf.Clamp01(leftArmWeight));
            }

            // Falls back to the body's forward direction when there is no input bank.
            var aim = body.inputBank != null ? body.inputBank.aimDirection : transform.forward;
            var body2world = model.transform.parent;
            // The slide turn is blended in from the base rotation; below 0.1 horizontal speed, or
            // outside a slide, the local rotation is reset to Facing each frame.
            directionLerp = Mathf.MoveTowards(directionLerp, sliding ? 1f : 0f, Time.deltaTime * 10f);
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            if (directionLerp > 0f && horizontal.sqrMagnitude > 0.01f)
                model.transform.rotation = Quaternion.Lerp(body2world.rotation,
                    Quaternion.LookRotation(horizontal.normalized), directionLerp) * Facing;
            else
                model.transform.localRotation = Facing;

            // Velocity in the model base's local space, divided by 15 × V1Motor.Scale, so running
            // at that speed straight forward gives VelY 1.
            var pawnVelocity = body2world.InverseTransformDirection(velocity / (15f * V1Motor.Scale));
            var dodgeDirection = motor != null ? body2world.InverseTransformDirection(motor.dodgeDirection) : Vector3.zero;
            // While dashing, the normalized dodge direction replaces velocity, so the blend always
            // reads a full-length direction.
            anim.Float("VelX", dashing ? dodgeDirection.normalized.x : pawnVelocity.x);
            anim.Float("VelY", dashing ? dodgeDirection.normalized.z : pawnVelocity.z);

            var aimer = Util.QuaternionSafeLookRotation(aim);
            // Pitch from the aim's vertical part: aim.y 0.5 gives asin 30°, so the chest gets -30°
            // about X. The clamp keeps asin inside its domain.
            float headPitch = -Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;

            // Multiplied onto the pose the animator just wrote, so the chest leans with the aim.
            if (chest != null) chest.localRotation *= Quaternion.Euler(headPitch, 0f, 0f);
            if (head != null) head.rotation = aimer;

            // Climbs 5 × aimerSpeed per second, so a full blend-in from 0 takes 0.2 s at speed 1.
            if (aimerWeight < 1f)
                aimerWeight = Mathf.MoveTowards(aimerWeight, 1f, Time.deltaTime * 5f * aimerSpeed);
            if (rightArm != null)
            {
                // One-handed weapons aim the whole upper arm; for big weapons only the first child
                // of the upper arm is aimed.
                if (!bigWeapon)
                    AimArm(rightArm, aimer);
                if (rightArm.childCount > 0)
                    AimArm(rightArm.GetChild(0), aimer);
            }
        }

        /// <summary>Rotates an arm so +Y points along aim (bones own a -90° X offset).</summary>
        private void AimArm(Transform aimer, Quaternion aim)
        {
            // The animated rotation is kept so that it can be blended back in while aimerWeight is
            // below 1.
            var savedRotation = aimer.rotation;
            aimer.rotation = aim;
            // The two local turns line the bone's own axis up with the aim rotation.
            aimer.Rotate(Vector3.right, 90f, Space.Self);
            aimer.Rotate(Vector3.up, 180f, Space.Self);
            // At weight 0 the animated pose is kept unchanged, and at 0.5 the arm sits halfway
            // between the animation and the aim.
            if (aimerWeight < 1f)
                aimer.rotation = Quaternion.Lerp(savedRotation, aimer.rotation, aimerWeight);
        }

        /// <summary>
        /// Depth-first, checking the transform itself before its children, and returns the first
        /// match in child order, or null when the name occurs nowhere below.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // ---- The intro: V2's clip, played on V1's combat model -------------------
        // The "Stare" and "WingsOpen" events called within the clip drive its beats.

        /// <summary>Play speed of the intro clip.</summary>
        private const float IntroSpeed = 0.69f;

        /// <summary>V2's "Intro" animation clip (from the game's V2.prefab), if we can get it.</summary>
        private static AnimationClip introClip;
        /// <summary>
        /// Set before the first load attempt, so a failed or missing clip is never looked for
        /// again; introClip then stays null.
        /// </summary>
        private static bool triedIntroClip;

        /// <summary>
        /// A default struct until PlayIntro runs; IsValid guards every use of it.
        /// </summary>
        private PlayableGraph introGraph;

        /// <summary>Plays V2's intro clip on V1's model. <see cref="introFinished"/> turns
        /// true when it's over.</summary>
        public bool PlayIntro()
        {
            // Returns false without changing state when there is no animator, no clip, or the body
            // has ragdolled.
            var animator = model != null ? model.GetComponent<Animator>() : null;
            var clip = IntroClip();
            if (animator == null || clip == null || ragdolled) return false;

            // Any earlier graph is destroyed first, so two intro graphs never drive the animator
            // at once.
            StopIntro();
            // Added once per model; the animation events in the clip are sent to this component,
            // which forwards them to its owner.
            if (!model.GetComponent<V2IntroEvents>())
                model.AddComponent<V2IntroEvents>().owner = this;

            var clipPlayable = AnimationPlayableUtilities.PlayClip(animator, clip, out introGraph);
            // At speed 0.69 a clip runs 1 / 0.69 ≈ 1.45 times its length, so a 2 s clip takes
            // about 2.9 s.
            clipPlayable.SetSpeed(IntroSpeed);
            clipPlayable.SetDuration(clip.length);
            introPlaying = true;
            introFinished = false;
            staring = false;
            return true;
        }

        /// <summary>V2's intro clip, lifted from the game's V2.prefab.</summary>
        private static AnimationClip IntroClip()
        {
            // The result is cached in a static field, so every body shares one clip and the asset
            // load happens at most once.
            if (triedIntroClip) return introClip;
            triedIntroClip = true;
            try
            {
                // Any exception in loading is logged as a warning, and the method then returns
                // null.
                var v2 = UkAssetLoader.Load<GameObject>("Assets/Prefabs/Enemies/V2.prefab");
                var animator = v2 != null ? v2.GetComponentInChildren<Animator>(true) : null;
                if (animator != null && animator.runtimeAnimatorController != null)
                {
                    foreach (var clip in animator.runtimeAnimatorController.animationClips)
                    {
                        if (clip != null && clip.name == "Intro") { introClip = clip; break; }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"ROUK: couldn't load V2's intro: {ex.Message}");
            }
            if (introClip == null)
                Plugin.Log.LogWarning("ROUK: V2's intro animation wasn't found.");
            return introClip;
        }

        /// <summary>Drops the intro pose: the combat animator and model rotation take over.</summary>
        public void StopIntro()
        {
            // Destroying the graph hands the animator back to its controller, and the rotation is
            // reset so no stare turn is left behind.
            if (introGraph.IsValid()) introGraph.Destroy();
            introPlaying = false;
            staring = false;
            if (model != null) model.transform.localRotation = Facing;
        }

        public bool introPlaying { get; private set; }

        /// <summary>True once the clip has played through.</summary>
        public bool introFinished { get; private set; }

        /// <summary>
        /// Turned on by the clip's StareAtPlayer event; while set, UpdateIntro turns the model
        /// toward the main camera.
        /// </summary>
        private bool staring;
        /// <summary>
        /// Marks the intro finished but never ends it; introPlaying stays true until StopIntro is
        /// called.
        /// </summary>
        private void UpdateIntro()
        {
            if (introGraph.IsValid() && introGraph.GetRootPlayableCount() > 0)
            {
                var clipPlayable = introGraph.GetRootPlayable(0);
                // Compares playable time, not real time, so at speed 0.69 the finish comes after
                // about 1.45 × the clip length.
                if (clipPlayable.IsValid() && clipPlayable.GetTime() >= introClip.length)
                    introFinished = true;
            }

            var camera = UnityEngine.Camera.main;
            if (staring && camera != null)
            {
                // Only the horizontal direction is used, so the model turns about Y only; within
                // 0.1 units of the camera it does not turn.
                var flat = camera.transform.position - model.transform.position;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f)
                {
                    var wanted = Quaternion.LookRotation(flat, Vector3.up) * Facing;
                    // The step is 10 × deltaTime × the remaining angle, which eases in. At 60 fps
                    // a 60° gap closes by 10° this frame.
                    model.transform.rotation = Quaternion.RotateTowards(
                        model.transform.rotation, wanted,
                        Time.deltaTime * 10f * Quaternion.Angle(model.transform.rotation, wanted));
                }
            }
        }

        /// <summary>Forwards the intro clip's "Stare"/"WingsOpen" animation events.</summary>
        internal class V2IntroEvents : MonoBehaviour
        {
            /// <summary>
            /// The model swap that receives the forwarded events; null checks keep an event from a
            /// detached owner harmless.
            /// </summary>
            public V1ModelSwap owner;
            // AnimationEvent functions must be instance members.
            public void StareAtPlayer() { if (owner) owner.staring = true; }
            /// <summary>
            /// Empty, but it gives the clip's WingsOpen event a receiver method.
            /// </summary>
            public void WingsOpen() { }
            /// <summary>
            /// Lets the clip flag its own end, alongside the time check in UpdateIntro.
            /// </summary>
            public void IntroEnd() { if (owner) owner.introFinished = true; }
        }
        // ---------------------------------------------------------------------------
    }
}
