/*
 * Base skill states for V1's weapons. They scale damage from the body's damage stat and the
 * config, build bullets, find muzzles, aim from the first-person camera and send blasts to the
 * server. V1WeaponState caches the weapon controller and motor on entry, so the helpers that read
 * them rely on OnEnter having run first. V1FireState adds a timed shot: its duration shrinks with
 * attack speed, and the authority delays the weapons, fires and returns to the main state once
 * that duration has passed. Leaving any weapon state clears the controller's alt charge.
 */
using EntityStates;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Debugging;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Visuals;
using UnityEngine;

namespace ROUK.Weapons.States
{
    public abstract class V1WeaponState : BaseSkillState
    {
        public const string Muzzle = "MuzzleRight";
        public const string MuzzleLeft = "MuzzleLeft";
        protected V1WeaponController weapons;
        protected V1Motor v1;

        public override void OnEnter()
        {
            base.OnEnter();
            // Either of these can be null if the body lacks that component, which is why later
            // uses check them or use `?.`.
            weapons = GetComponent<V1WeaponController>();
            v1 = GetComponent<V1Motor>();
        }

        public CharacterBody Body => characterBody;
        public float Age => fixedAge;
        public GameObject Go => gameObject;
        public float DamageStat => damageStat;
        public bool Crit() => RollCrit();
        public Ray AimRayPublic() => GetAimRay();
        /// <summary>
        /// Example: a damage stat of 12, a coefficient of 2.5 and a DamageScale of 1 give 12 × 2.5
        /// × 1 = 30 damage.
        /// </summary>
        public float Coef(float coefficient) { return damageStat * coefficient * V1Config.DamageScale.Value; }
        protected static float K => V1Motor.Scale;

        protected internal BulletAttack MakeBullet(Ray ray, float coefficient, GameObject tracer = null, GameObject impactVfx = null)
        {
            // Every call rolls its own crit. The bullet has no falloff and no spread, reaches 1000
            // units and is one ray of radius 0.3, and callers may change fields before firing it.
            return new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                damage = Coef(coefficient),
                isCrit = RollCrit(),
                force = 200f,
                procCoefficient = 1f,
                damageType = DT.Primary,
                falloffModel = BulletAttack.FalloffModel.None,
                tracerEffectPrefab = tracer,
                hitEffectPrefab = impactVfx,
                muzzleName = Muzzle,
                maxDistance = 1000f,
                radius = 0.3f,
                smartCollision = true,
                bulletCount = 1,
                minSpread = 0f,
                maxSpread = 0f
            };
        }

        /// <summary>V1 weapons pass through everything but the world.</summary>
        protected static void MakePiercing(BulletAttack b)
        {
            // With only the world layer as stopper, hurtboxes do not end the bullet, so it damages
            // everything along its line until it meets terrain.
            b.stopperMask = LayerIndex.world.mask;
        }

        protected Vector3 MuzzlePosition()
        {
            var cl = GetModelChildLocator();
            Transform t = cl ? cl.FindChild(Muzzle) : null;
            // Without a child locator or muzzle child, the shot starts at the aim ray's origin.
            if (!t) return GetAimRay().origin;     // no childLocator on this skin
            return t.position;
        }

        /// <summary>
        /// The gun's own muzzle, read from the first-person weapon - so the tracer
        /// comes from the barrel the player sees rather than from the body.
        /// </summary>
        protected internal Vector3 GunMuzzle()
        {
            var fp = GetComponent<V1FirstPerson>();
            // Only the authority's own view model is used; other clients and third-person views
            // fall back to the body model's muzzle.
            if (isAuthority && fp && fp.viewModel && fp.viewModel.TryMuzzle(out var gun)) return gun;
            return MuzzlePosition();
        }

        /// <summary>
        /// ULTRAKILL's muzzle flash when one is named and plays; otherwise the
        /// plain prefab flash at the muzzle.
        /// </summary>
        protected void Muzzleflash(GameObject prefab, string ukFlash = null)
        {
            // If the named ULTRAKILL flash plays, the prefab flash is skipped, so at most one
            // flash shows.
            if (ukFlash != null && V1MuzzleFlash.Play(gameObject, ukFlash)) return;
            if (prefab) EffectManager.SimpleMuzzleFlash(prefab, gameObject, Muzzle, false);
        }

        protected void Recoil(float amount)
        {
            // An amount of 1 kicks the view vertically between -0.6 and -0.9 and sideways between
            // -0.2 and 0.2.
            AddRecoil(-0.6f * amount, -0.9f * amount, -0.2f * amount, 0.2f * amount);
        }

        /// <summary>
        /// In first person, the aim ray moved to start at the camera; otherwise
        /// this body's own aim ray.
        /// </summary>
        protected internal Ray CrosshairRay()
        {
            Ray aim = GetAimRay();
            // The camera belongs to the local player, so non-authority copies of the state keep
            // the body's aim ray.
            if (!isAuthority) return aim;

            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                // Only a rig that targets this body and is in V1 first person is used; the ray
                // keeps the aim direction but starts at the camera.
                if (!rig || rig.target != gameObject || !rig.sceneCam || !V1ViewModel.IsFirstPerson(rig, gameObject)) continue;
                return new Ray(rig.sceneCam.transform.position, aim.direction);
            }
            return aim;
        }

        /// <summary>
        /// The debug flags count as held input even when there is no input bank.
        /// </summary>
        protected bool PrimaryDown => (inputBank && inputBank.skill1.down) || DebugTools.holdPrimary;
        protected bool SecondaryDown => (inputBank && inputBank.skill2.down) || DebugTools.holdSecondary;

        internal void BlastAt(Vector3 position, float radius, float coefficient, byte effect, float force) =>
            Blast(position, radius, coefficient, effect, force, hurtsSelf: true);

        /// <summary>
        /// Like <see cref="BlastAt"/>, but the user is never pushed by it.
        /// </summary>
        internal void BlastEnemiesAt(Vector3 position, float radius, float coefficient, byte effect) =>
            Blast(position, radius, coefficient, effect, 1000f);

        /// <summary>
        /// Circular damage around a point, resolved on the server - damage numbers, item
        /// procs and knockback all run through RoR2's normal path. With `hurtsSelf` the
        /// explosion also pushes the user.
        /// </summary>
        protected void Blast(
            Vector3 position, float radius, float coefficient, byte effect,
            float force = 1000f, DamageType type = DamageType.Generic, bool falloff = false,
            bool hurtsSelf = false, float proc = 1f)
        {
            // Self-knockback runs locally on the authority before the server message, with the
            // radius widened by the item explosion bonus.
            if (hurtsSelf && isAuthority)
                V1Explosions.HitSelf(v1, position, radius + ItemCompat.ExplosionBonus(characterBody), false);
            new ServerBlast
            {
                // Damage and crit are fixed here on the client side; the server finds the attacker
                // again from this net id.
                attacker = characterBody.networkIdentity.netId,
                position = position, radius = radius, damage = Coef(coefficient),
                crit = RollCrit(), force = force, procCoefficient = proc,
                damageType = (uint)type, effect = effect, effectScale = radius, falloff = falloff
            }.Send(R2API.Networking.NetworkDestination.Server);
        }

        public override void OnExit()
        {
            // a weapon used mid-charge leaves the charge set between shots otherwise
            if (weapons) weapons.altCharge = 0f;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

    public abstract class V1FireState : V1WeaponState
    {
        protected float duration;
        protected abstract float BaseDuration { get; }
        protected abstract void OnFire();

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: a base duration of 0.5 at attack speed 2 gives 0.25 seconds.
            duration = BaseDuration / attackSpeedStat;
            OnFireEffects();
            if (isAuthority)
            {
                // The weapon delay and the shot itself run only on the authority, while effects
                // and the primary-fired notice run on every copy of the state.
                weapons?.Delay(duration);
                OnFire();
            }
            weapons?.NotifyPrimaryFired();
        }

        protected virtual void OnFireEffects() { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state; other copies follow the networked state machine.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // During the last 10% of the duration, any state may interrupt it; before that, only
            // skills of Skill priority or higher can.
            return fixedAge >= duration * 0.9f ? InterruptPriority.Any : InterruptPriority.Skill;
        }
    }
}
