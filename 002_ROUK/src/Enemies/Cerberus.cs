/*
 * Registers the Cerberus enemy and defines its spawn and melee attack states. Init checks the
 * config and asset availability, then registers the states and a hidden, non-stacking enrage buff.
 * It then builds the body from the ClayBruiser's stats through UkHeavy, attaches the model and
 * brain components, registers the master, makes the orb projectile and adds the master to the
 * spawn pool. At runtime CerberusBrain chooses CerberusStomp or CerberusTackle. Both derive from
 * CerberusAttack, which halts the body, faces the target and triggers the animation at rate 1.2
 * when the enrage buff is present. Each attack's timings are clip times passed through At, so hits
 * and exits keep pace with a faster animation.
 */
using EntityStates;
using EntityStates.ClayBruiser;
using R2API;
using RoR2;
using ROUK.Common;
using ROUK.Movement;
using ROUK.UkAssets;
using ROUK.Visuals;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ROUK.Enemies
{
    // The Cerberus: a guardian statue that stomps, tackles and throws its orb, built on the
    // ClayBruiser's stats.
    internal static class Cerberus
    {
        public const string PrefabPath = "Assets/Prefabs/Enemies/Rewrite/Statue/Cerberus.prefab";

        public static GameObject bodyPrefab;
        public static GameObject masterPrefab;
        public static GameObject orbPrefab;        // the orb it throws
        public static BuffDef enragedBuff;         // given to the others when one dies

        public static void Init()
        {
            // Returning here leaves bodyPrefab, masterPrefab, orbPrefab and enragedBuff null,
            // which is why the states and model check enragedBuff before using it.
            if (!V1Config.EnableCerberus.Value || !UkAssetLoader.available) return;

            // Every attack needs its state registered with the game before the prefab points at it.
            foreach (Type state in new[] { typeof(CerberusSpawn), typeof(CerberusStomp),
                typeof(CerberusTackle), typeof(CerberusThrow), typeof(CerberusDeath) })
                ContentAddition.AddEntityState(state, out _);

            // Because the buff cannot stack, adding it to an already enraged body still leaves one
            // stack.
            enragedBuff = ScriptableObject.CreateInstance<BuffDef>();
            enragedBuff.name = "ROUKCerberusEnraged";
            enragedBuff.isHidden = true;
            enragedBuff.canStack = false;
            ContentAddition.AddBuffDef(enragedBuff);

            try
            {
                bodyPrefab = UkHeavy.Build(new UkHeavy.Spec
                {
                    name = "Cerberus",
                    token = "ROUK_CERBERUS",
                    subtitle = "Guardian of the Gate",
                    ukPrefab = PrefabPath,
                    statsBody = "RoR2/Base/ClayBruiser/ClayBruiserBody.prefab",
                    icon = "Assets/Textures/UI/Spawn Menu/Cerberus.png",
                    chestBone = "Spine_2",
                    weakBone = "Head",
                    height = 9.6f, radius = 1.2f,
                    moveSpeed = 5f * UkHeavy.K, acceleration = 24f * UkHeavy.K, mass = 900f,
                    hull = HullClassification.Golem,
                    spawnState = typeof(CerberusSpawn), deathState = typeof(CerberusDeath),
                    boxSizes = new Dictionary<string, Vector3>
                    {
                        { "Spine_1", new Vector3(0.04f, 0.04f, 0.03f) },
                        { "Spine_2", new Vector3(0.04f, 0.05f, 0.03f) },
                        { "Hand_L", new Vector3(0.015f, 0.025f, 0.015f) },
                        { "Hand_R", new Vector3(0.015f, 0.025f, 0.015f) },
                        { "Foot_L", new Vector3(0.02f, 0.035f, 0.02f) },
                        { "Foot_R", new Vector3(0.02f, 0.035f, 0.02f) },
                        { "SwingCheck", Vector3.one },
                    },
                }, out GameObject model);
                // A failed build ends Init before anything else is registered; the catch below
                // also nulls bodyPrefab, so a half-built prefab never reaches AddBody.
                if (!bodyPrefab) return;
                bodyPrefab.GetComponent<CharacterBody>().bodyFlags |= CharacterBody.BodyFlags.UsesAmbientLevel;
                // Gives the clips' animation events a receiver on the model object.
                model.AddComponent<CerberusAnimEvents>();
                ParticleSystemRenderer dodgeParticle = model.transform
                    .Find("DodgeParticle")?.GetComponent<ParticleSystemRenderer>();
                // The null-conditional lookup skips this step when the model has no DodgeParticle
                // child.
                if (dodgeParticle) dodgeParticle.enabled = false;
            }
            catch (Exception e) { Plugin.Log.LogError("ROUK: building the Cerberus failed: " + e); bodyPrefab = null; return; }

            // The attack states fetch CerberusModel and CerberusBrain from the body object, so
            // both must live on the body prefab, not the model.
            bodyPrefab.AddComponent<CerberusModel>();
            bodyPrefab.AddComponent<CerberusBrain>();
            ContentAddition.AddBody(bodyPrefab);

            masterPrefab = UkHeavy.BuildMaster(bodyPrefab, "Cerberus", 3f * UkHeavy.U + 1.2f * UkHeavy.U, true);
            ContentAddition.AddMaster(masterPrefab);

            // The orb it throws, made from the mod's explosive projectile.
            orbPrefab = UkEnemyProjectiles.Make("ROUKCerberusOrb", "Assets/Prefabs/Attacks and Projectiles/Projectile Explosive.prefab",
                300f * UkHeavy.K, 0.5f * UkHeavy.U, 1f, 5.25f, 1, false);

            // Spawns through the ClayBruiser's spawn card in the Minibosses category.
            UkHeavy.AddToPool(masterPrefab, "Cerberus", "RoR2/Base/ClayBruiser/cscClayBruiser.asset", "Minibosses", 150, 2f);
        }
    }

    // Animation events the clips fire. Only the footsteps make a sound; the states keep their own timing.
    public class CerberusAnimEvents : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recent footstep's source; nothing else here reads it.
        /// </summary>
        private AudioSource last;

        public void Step()
        {
            last = V1Sound.Play("ROUK_StoneStep", gameObject, 1f, UnityEngine.Random.Range(0.9f, 1.1f), true);
        }

        /// <summary>
        /// These handlers are empty, so the clips' events have a target but do nothing; stomp and
        /// tackle timing comes from At in the states.
        /// </summary>
        public void StompHit() { }
        public void StopAction() { }
        public void StopTracking() { }
        public void Dash() { }
        public void StopDash() { }
        public void OrbSpawn() { }
        public void OrbRespawn() { }
    }

    // Its spawn animation, standing still until it's done.
    public class CerberusSpawn : BaseState
    {
        public const float Duration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            outer.GetComponent<CerberusModel>()?.PlaySpawn(5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            // Only the authority advances the machine, so the spawn lasts Duration seconds of
            // fixedAge before the main state.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        // Above even death, so nothing cuts the spawn short.
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death + 2; }
    }

    // Shared by its attacks: it stops, faces its target and plays the attack's animation - faster
    // while enraged - and can't be broken off.
    public abstract class CerberusAttack : BaseState
    {
        protected CerberusModel look;
        protected CerberusBrain brain;
        protected float speed = 1f;            // the animation's rate, twenty percent up when enraged
        protected abstract string Trigger { get; }
        protected abstract string ChargeSound { get; }   // the voice it opens with

        // A time in the animation's own clock, moved along at the rate it's being played.
        protected float At(float clipTime) { return clipTime / speed; }

        public override void OnEnter()
        {
            base.OnEnter();
            look = GetComponent<CerberusModel>();
            brain = GetComponent<CerberusBrain>();
            // The rate is fixed on entry, so a buff gained mid-attack doesn't speed up the current
            // attack.
            speed = characterBody && Cerberus.enragedBuff
                && characterBody.HasBuff(Cerberus.enragedBuff) ? 1.2f : 1f;
            look?.Trigger(Trigger, speed);
            V1Sound.Play(ChargeSound, gameObject, 1f, 1f, false);
            if (characterMotor)
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            FaceTarget(0f);
        }

        // Turns to face the target, leading it by its velocity.
        protected void FaceTarget(float lead)
        {
            // Only the authority sets the facing; on other instances this returns at once.
            if (!isAuthority || !characterDirection) return;
            CharacterBody target = UkHeavy.Target(characterBody);
            if (!target) return;
            Vector3 aim = target.corePosition;
            if (lead > 0f && target.characterMotor)
                aim += target.characterMotor.velocity * lead;
            // Flattening to the horizontal plane makes it only turn about the vertical axis. The
            // 0.01 threshold, 0.1 m, avoids normalising a near-zero vector when the target is
            // straight above or below.
            Vector3 flat = aim - transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override void OnExit()
        {
            // Trigger set the animator to the attack's rate; without this reset, later animations
            // would keep playing at 1.2.
            if (look && look.animator) look.animator.speed = 1f;
            base.OnExit();
        }

        /// <summary>
        /// Only an interrupt at Death priority or higher can end an attack early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }

    // Up close: it stomps and sends a shockwave out from its foot.
    public class CerberusStomp : CerberusAttack
    {
        public const float ShockwaveLife = 0.5f;

        private bool stomped;

        protected override string Trigger { get { return "Stomp"; } }
        protected override string ChargeSound { get { return "ROUK_CerberusCharge"; } }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The stomped latch makes the shockwave spawn once. This branch has no authority
            // check.
            if (!stomped && fixedAge >= At(1.025f))
            {
                stomped = true;
                Vector3 foot = look && look.StompPoint
                    ? look.StompPoint.position : transform.position;
                // Uses the foot bone's horizontal position with the body's foot height, so the
                // wave starts on the ground even when the bone is raised.
                foot.y = characterBody.footPosition.y;
                // The shockwave, from the stomping foot at ground level.
                UkShockwave.Spawn(characterBody, foot, Vector3.up, 35f, 50f, 25f, 1f, 0.75f, 0.5f);
            }
            // Exits at 1.718 clip seconds, or about 1.43 s when enraged.
            if (isAuthority && fixedAge >= At(1.718f)) outer.SetNextStateToMain();
        }
    }

    // Mid range: after a wind-up it turns on its target and dashes at it, hitting whatever it runs
    // through.
    public class CerberusTackle : CerberusAttack
    {
        private readonly OverlapAttack[] attack = new OverlapAttack[1];
        private bool tracked, dashing, dashed;
        private float dashPower;
        private AudioSource dashSound;

        protected override string Trigger { get { return "Tackle"; } }
        protected override string ChargeSound { get { return "ROUK_CerberusCharge3"; } }

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            // Built once on entry so the same OverlapAttack fires on every dash step; it keeps its
            // own list of those already hit, so each target is struck once per tackle.
            attack[0] = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageStat * UkHeavy.Damage(25f),
                pushAwayForce = 1500f,
                forceVector = Vector3.up * 1500f,
                procCoefficient = 1f,
                isCrit = RollCrit(),
                hitBoxGroup = model
                    ? System.Linq.Enumerable.FirstOrDefault(model.GetComponents<HitBoxGroup>(), g => g.groupName == "Swing")
                    : null,
            };
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The clip timeline: aim with lead at 0.672, dash at 1.011, stop the dash at 1.339,
            // and leave the state at 1.757.
            if (!tracked && fixedAge >= At(0.672f))
            {
                tracked = true;
                FaceTarget(0.35f);     // leading the target a little
            }

            if (!dashed && fixedAge >= At(1.011f))
            {
                dashed = true; dashing = true;
                dashPower = 200f;
                look?.Dust(true);
                dashSound = V1Sound.Play("ROUK_CerberusDash", gameObject, 1f, 1f, false);
            }
            if (dashing && fixedAge >= At(1.339f)) StopDash();

            // Only the authority drives the dash motion and hits; the flags, dust and sound run on
            // every instance.
            if (dashing && isAuthority) Dash();

            if (isAuthority && fixedAge >= At(1.757f)) outer.SetNextStateToMain();
        }

        private void Dash()
        {
            float dt = Time.fixedDeltaTime;
            float k = UkHeavy.K;
            // Dividing by 1.065625 for every 0.02 s keeps the decay the same at any fixed
            // timestep. At rate 1 the dash lasts 1.339 − 1.011 = 0.328 s, about 16.4 steps. Power
            // falls from 200 to roughly 200 / 2.84 ≈ 70, so the timer ends it long before the
            // power drops below 1, which would take about 84 steps.
            dashPower /= Mathf.Pow(1.065625f, dt / 0.02f);   // the old decay at the old rate
            if (dashPower < 1f) { dashPower = 0f; StopDash(); return; }

            if (attack[0].hitBoxGroup) attack[0].Fire();
            if (!characterMotor) return;
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;

            // Only while there's ground ahead of it, unless it's enraged.
            float speed = brain && brain.IsEnraged || LedgeSafe(forward)
                ? 0.8f * dashPower * k * this.speed : 0f;
            // Clamping vertical speed to zero or below keeps the dash from lifting the body while
            // still letting it fall.
            float vy = Mathf.Min(characterMotor.velocity.y, 0f);
            characterMotor.velocity = new Vector3(forward.x * speed, vy, forward.z * speed);
        }

        // True while there's still ground a little way out ahead - the tackle is free to barrel on.
        private bool LedgeSafe(Vector3 forward)
        {
            float s = UkHeavy.U;
            // The ray starts 4U ahead and 2U above the feet and reaches 8U down, so ground up to
            // 6U below foot level counts as safe.
            Vector3 ahead = characterBody.footPosition + forward * 4f * s + Vector3.up * 2f * s;
            return Physics.Raycast(ahead, Vector3.down, 8f * s, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        private void StopDash()
        {
            dashing = false;
            V1Sound.StopLoop(ref dashSound);
            // Only the authority clears the horizontal velocity, matching Dash, which only moves
            // it there.
            if (isAuthority && characterMotor)
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
        }

        public override void OnExit()
        {
            // Stops the dash sound if the state ends mid-dash, for example when interrupted by
            // death.
            V1Sound.StopLoop(ref dashSound);
            base.OnExit();
        }
    }

}
