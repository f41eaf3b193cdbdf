using EntityStates.ClayBruiser;
using RoR2;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Visuals;
using System;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ROUK.Enemies
{
    // Animation and looks for the Cerberus: the orb light in its hand, the dash dust, the cracked
    // statue past half health, the enraged materials and glow, the walk and the ragdoll on death.
    public class CerberusModel : UkHeavyModel
    {
        // The orb's light, grown back to full range after a throw - twice that while it's enraged.
        private Light orbLight;
        private float orbFullRange;
        private bool orbGrowing;
        private ParticleSystem dashDust;

        // The whole and the cracked statue, swapped over once below half health.
        private GameObject whole;
        private GameObject damaged;
        private Transform chest;

        public Transform OrbPoint
        {
            get { return orbLight ? orbLight.transform : model; }
        }

        public Transform StompPoint
        {
            get { return Filth.FindDeep(model, "Foot_R"); }
        }

        // The enrage's glow on its chest, removed when it dies.
        private GameObject rage;
        private bool wounded;
        private bool enraged;

        protected override void Awake()
        {
            base.Awake();
            if (!model) return;
            orbLight = Filth.FindDeep(model, "Hand_R")?.GetComponentInChildren<Light>(true);
            // The range is scaled once here. Regrowth after a throw aims at this scaled value.
            orbFullRange = orbLight ? orbLight.range * UkHeavy.U : 0f;
            if (orbLight) orbLight.range = orbFullRange;
            dashDust = model.Find("DodgeParticle")?.GetComponent<ParticleSystem>();
            chest = Filth.FindDeep(model, "Spine_2");
            Transform whole_ = model.Find("Cerberus");
            // This is the model's Cerberus/Cerberus child. It is null if either level is missing.
            whole = whole_ ? whole_.Find("Cerberus") ? whole_.Find("Cerberus").gameObject : null : null;
            damaged = whole_ ? whole_.Find("Cerberus_Damaged")?.gameObject : null;
        }

        public void Trigger(string name, float speed)
        {
            if (!animator) return;
            // The speed stays set until the attack's OnExit puts it back to 1.
            animator.speed = speed;
            animator.SetTrigger(name);
        }

        /// <summary>
        /// The light goes dark at the throw and grows back only after OrbRespawn.
        /// </summary>
        public void OrbThrown() { orbGrowing = false; if (orbLight) orbLight.range = 0f; dashDust?.Play(); }

        public void OrbRespawn() { orbGrowing = true; }
        public void Dust(bool on) { if (dashDust) { if (on) dashDust.Play(); } }

        private bool Enraged
        {
            get { return body && Cerberus.enragedBuff && body.HasBuff(Cerberus.enragedBuff); }
        }

        protected override void Update()
        {
            base.Update();
            if (limp || !model || !animator) return;

            if (orbGrowing && orbLight)
            {
                float full = Enraged ? orbFullRange * 2f : orbFullRange;
                // It grows at 20U per second. For example, a full range of 10U regrows in 0.5 s,
                // or 1 s enraged at twice the range.
                orbLight.range = Mathf.MoveTowards(orbLight.range, full, Time.deltaTime * 20f * UkHeavy.U);
                if (orbLight.range >= full) orbGrowing = false;
            }

            // Past half health it breaks: a burst of debris and the cracked statue.
            if (!wounded && body && body.healthComponent
                && body.healthComponent.combinedHealthFraction < 0.5f)
            {
                wounded = true;
                UkFx.Spawn("Assets/Particles/Breaks/BreakParticleStatue.prefab",
                    chest ? chest.position : model.position, Quaternion.identity, UkHeavy.U, 3f, null, true);
                // The statues are swapped only if both were found.
                if (damaged && whole)
                {
                    damaged.SetActive(true);
                    whole.SetActive(false);
                }
                // This only changes anything if it is already enraged, and then it covers the
                // newly shown statue.
                ApplyMaterials();
            }

            // Coming over the enrage: the enraged materials, a howl and the glow; the walk picks up.
            if (Enraged != enraged)
            {
                // The flag follows the buff in either direction. ApplyMaterials acts only when it
                // is now true.
                enraged = !enraged;
                ApplyMaterials();
                if (enraged)
                {
                    V1Sound.Play("ROUK_CerberusCharge2", gameObject, 1f, 0.3f, true);
                    if (chest) rage = AddRage(chest, 0.04f, new Vector3(0f, 0.025f, 0f));
                }

            }
            animator.SetFloat("WalkSpeed", enraged ? 1.5f : 1f);
        }

        // While enraged, both statues take the enraged materials.
        private void ApplyMaterials()
        {
            if (!enraged) return;
            SetMaterial("Cerberus", UkHeavy.FindMaterial("CerberusEnraged"));
            SetMaterial("Cerberus_Damaged", UkHeavy.FindMaterial("CerberusEnragedDamaged"));
        }

        // Its flat speed, fed to the animator's walk. Smoothed over the last while of the position
        // rather than read off instant to instant, which juddered. Nothing while laid out.
        private Vector3 lastPosition;
        private bool hasLast;
        private float flatSpeed;   // the motion behind the walk animations, along the ground
        private void LateUpdate()
        {
            if (limp || !animator) return;
            float dt = Time.deltaTime;
            // A zero step, as when paused, would divide by zero below.
            if (dt <= 0f) return;
            Vector3 now = transform.position;
            if (hasLast)
            {
                Vector3 velocity = (now - lastPosition) / dt;
                velocity.y = 0f;
                // Frame-rate independent smoothing. At 60 fps, 1 − e^(−0.25) ≈ 0.22 of the gap
                // closes each frame.
                flatSpeed = Mathf.Lerp(flatSpeed, velocity.magnitude, 1f - Mathf.Exp(-dt * 15f));
            }
            lastPosition = now;
            hasLast = true;

            // The walk runs only above 1 K of smoothed flat speed.
            animator.SetBool("Walking", flatSpeed > 1f * UkHeavy.K);
        }

        // The ragdoll's bones: each bone, the joint it ends at, its parent and the seam thickness.
        private static readonly (string child, string joint, string parent, float seam)[] ragdollBones =
        {
            ("Spine_1", "Spine_2", null, 0.6f),
            ("Spine_2", "Neck", "Spine_1", 0.6f),
            ("Head", "Head_end", "Spine_2", 0.6f),
            ("UpperArm_L", "Forearm_L", "Spine_2", 0.25f),
            ("Forearm_L", "Hand_L", "UpperArm_L", 0.25f),
            ("UpperArm_R", "Forearm_R", "Spine_2", 0.25f),
            ("Forearm_R", "Hand_R", "UpperArm_R", 0.25f),
            ("Thigh_L", "Leg_L", "Spine_1", 0.25f),
            ("Leg_L", "Foot_L", "Thigh_L", 0.25f),
            ("Thigh_R", "Leg_R", "Spine_1", 0.25f),
            ("Leg_R", "Foot_R", "Thigh_R", 0.25f),
        };

        public void Die()
        {
            // The glow is removed before the body goes limp.
            if (rage) Destroy(rage);
            // Drops the glow and goes limp.
            GoLimp(ragdollBones, 10f);
        }
    }
}
