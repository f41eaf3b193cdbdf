/*
 * Rocket launcher states: a primary that fires one rocket per shot, and three alternate modes that
 * freeze or unfreeze the player's rockets, charge and throw a cannonball, or spray gasoline
 * pellets. The states share state through `weapons`: rocketsFrozen, altCharge, napalmSpraying and
 * the charge pools. Spawning, server messages and state changes happen only on the authority,
 * while sounds play on every client. Freeze and ChargeCannonball hand off to a short Cooldown
 * state, and Napalm returns to the main state. RocketDamage and CannonballDamage are coefficients
 * passed through Coef.
 */
using EntityStates;
using ROUK.Common;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Style;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Weapons.States
{
    public static class RocketStates
    {
        public const float RocketDamage = 4f;
        public const float CannonballDamage = 10f;
        public const float NapalmDamage = 0.5f;

        // ---- primary: rockets ------------------------------------------------------------------
        public class Fire : V1FireState
        {
            protected override float BaseDuration => WeaponTiming.Rocket;

            protected override void OnFireEffects()
            {
                V1Sound.Play("Play_MULT_m1_grenade_launcher_shoot", gameObject);
                // Both clunk delays are divided by attack speed, so at attack speed 2 they play
                // twice as soon. The second clunk plays with different playback arguments.
                V1Sound.PlayDelayed("ROUK_RocketClunk", gameObject, WeaponTiming.RocketClunk1 / attackSpeedStat);
                V1Sound.PlayDelayed("ROUK_RocketClunk", gameObject, WeaponTiming.RocketClunk2 / attackSpeedStat, 1f, 1.15f);
                Muzzleflash(Common.V1Assets.muzzleBig);
                Recoil(2f);
            }

            protected override void OnFire()
            {
                var ray = GetAimRay();
                // rocket spawned 1 unit forward along the aim
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = Projectiles.V1Projectiles.rocket,
                    position = ray.origin + ray.direction * 1f,
                    rotation = Util.QuaternionSafeLookRotation(ray.direction),
                    owner = gameObject,
                    damage = Coef(RocketDamage),
                    crit = RollCrit(),
                    force = 2500f,
                    useSpeedOverride = true,
                    speedOverride = 100f * V1WeaponState.K
                });
            }
        }

        // ---- freeze / unfreeze the rockets ----
        public class Freeze : V1WeaponState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                // Toggle: the new value is the inverse of the current flag. The sound is chosen
                // from it before the flag is written.
                bool freeze = weapons && !weapons.rocketsFrozen;
                V1Sound.Play(freeze ? "Play_UI_cooldownRefresh" : "ROUK_Unfreeze", gameObject);
                weapons?.NotifyAltFired();
                if (!isAuthority) return;
                weapons.rocketsFrozen = freeze;
                // The server gets the new flag together with the owner's network id.
                NetMessages.Send(new ServerFreezeRockets
                {
                    owner = characterBody.networkIdentity.netId,
                    frozen = weapons.rocketsFrozen
                });
                outer.SetNextState(new Cooldown { duration = 0.25f });
            }
        }

        // ---- hold to charge the cannonball, release to throw --------------------------------------
        public class ChargeCannonball : V1WeaponState
        {
            float charge;
            AudioSource loop;

            public override void OnEnter() { base.OnEnter(); loop = V1Sound.StartLoop("ROUK_CannonCharge", transform, 0.5f, 1f, true); }

            public override void OnExit()
            {
                V1Sound.StopLoop(ref loop);
                base.OnExit();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // Charge goes from 0 to 1 over 1/attackSpeed seconds, so it is full after one
                // second at attack speed 1. The loop pitch follows it from 0.5 to 1.5.
                charge = Mathf.Min(1f, charge + Time.fixedDeltaTime * attackSpeedStat);
                if (loop) loop.pitch = charge + 0.5f;
                if (weapons) weapons.altCharge = charge;
                // While the secondary is held, the authority just keeps charging; releasing it
                // throws the cannonball on this tick.
                if (!isAuthority || SecondaryDown) return;
                weapons.charges.ConsumeUnit(WeaponCharges.Pool.Cannonball);
                V1Sound.Play("Play_MULT_m2_throw", gameObject);
                Recoil(5f);
                var ray = GetAimRay();
                // The throw keeps (1 - charge) of the body's velocity and adds max(15,
                // 150·charge)·K along the aim. At charge 0.05 that is 95% of the body's velocity
                // plus the 15 floor; at full charge it is 150·K straight along the aim with no
                // inherited velocity.
                Vector3 v = (1f - charge) * (characterMotor ? characterMotor.velocity : Vector3.zero)
                            + ray.direction * Mathf.Max(15f, charge * 150f) * V1WeaponState.K;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = Projectiles.V1Projectiles.cannonball,
                    position = ray.origin + ray.direction * 1f,
                    rotation = Util.QuaternionSafeLookRotation(v),
                    owner = gameObject,
                    damage = Coef(CannonballDamage * Mathf.Lerp(0.5f, 1f, charge)),
                    crit = RollCrit(),
                    force = 5000f,
                    useSpeedOverride = true,
                    speedOverride = v.magnitude
                });
                weapons.NotifyAltFired();
                outer.SetNextState(new Cooldown { duration = 0.5f });
            }
        }

        // ---- hold to spray gasoline pellets while napalm charge lasts ----
        public class Napalm : V1WeaponState
        {
            float shotTimer;
            AudioSource loop;
            bool spraying;
            public override void OnEnter()
            {
                base.OnEnter();
                weapons?.NotifyAltFired();
                // Not enough napalm to start: cue + bail
                if (weapons && !weapons.charges.Has(WeaponCharges.Pool.Napalm, 0.25f))
                {
                    V1Sound.Play("ROUK_NapalmNoAmmo", gameObject);
                    if (isAuthority) outer.SetNextStateToMain();
                    return;
                }
                spraying = true;
                if (weapons) weapons.napalmSpraying = true;
                V1Sound.Play("ROUK_NapalmStart", gameObject);
                loop = V1Sound.StartLoop("ROUK_NapalmLoop", transform, 1f, 1f, false);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (!isAuthority || !spraying) return;
                shotTimer -= Time.fixedDeltaTime;
                // The timer lets pellets catch up. Each pellet adds 0.02/attackSpeed seconds, so
                // at attack speed 1 a 0.02 s tick fires one pellet and a longer tick fires
                // several. Each pellet drains 0.015 napalm and holds off regen.
                while (shotTimer <= 0f && weapons.charges.Has(WeaponCharges.Pool.Napalm, 0.001f))
                {
                    shotTimer += 0.02f / attackSpeedStat;
                    weapons.charges.Drain(WeaponCharges.Pool.Napalm, 0.015f);
                    weapons.charges.BlockRegen(WeaponCharges.Pool.Napalm, 0.1f);
                    var ray = GetAimRay();
                    // Each pellet gets up to ±1 degree of random tilt on each axis around the aim.
                    var rot = Util.QuaternionSafeLookRotation(ray.direction)
                              * Quaternion.Euler(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = Projectiles.V1Projectiles.gasoline,
                        position = ray.origin + ray.direction * 1f,
                        rotation = rot,
                        owner = gameObject,
                        damage = 0f,
                        crit = false,
                        force = 0f,
                        useSpeedOverride = true,
                        speedOverride = 150f * V1WeaponState.K
                    });
                }
                // Spraying ends when the button is released or the pool runs dry.
                if (!SecondaryDown || !weapons.charges.Has(WeaponCharges.Pool.Napalm, 0.001f)) outer.SetNextStateToMain();
            }

            public override void OnExit()
            {
                V1Sound.StopLoop(ref loop);
                if (spraying) V1Sound.Play("ROUK_NapalmStop", gameObject);
                // Clears the shared spraying flag on every exit, including interrupts.
                if (weapons) weapons.napalmSpraying = false;
                base.OnExit();
            }

            /// <summary>
            /// Any priority lets any other state cut the spray off; OnExit still runs its cleanup.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        }
    }
}
