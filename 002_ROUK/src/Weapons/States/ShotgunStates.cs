/*
 * Runs the shotgun weapon family as entity states. Fire shoots buckshot, and for the Green pump
 * variant it scales pellets and spread by stored pumps, turning into a self-damaging blast at
 * three. ChargeCore, ThrowSaw, Pump and Hammer cover the alternate actions: charging and throwing
 * a core or saw, stacking pumps, and a jackhammer swing. The shared V1WeaponController carries
 * state between them. Pump raises pumpCount, which Fire and Hammer.Smash snapshot and reset to
 * zero. The charging states write altCharge, and Hammer.Smash can knock the player back and strike
 * their own cores and rockets one after another in a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Enemies;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Projectile;

namespace ROUK.Weapons.States
{
    public static class ShotgunStates
    {
        /// <summary>
        /// Returns true when no weapon is active or the variant is neither Blue nor Red. Blue
        /// needs a core unit and Red needs a saw unit.
        /// </summary>
        private static bool AltCharged(V1WeaponController w)
        {
            WeaponDef g = w ? w.active : null;
            if (g == null) return true;
            if (g.variant == WeaponVariant.Blue) return w.charges.HasUnit(WeaponCharges.Pool.ShotgunCore);
            return g.variant != WeaponVariant.Red || w.charges.HasUnit(WeaponCharges.Pool.ShotgunSaw);
        }

        /// <summary>
        /// Pellets and Spread apply only to the non-pump shotgun; the Green variant uses its own
        /// per-pump table in Fire.OnFire.
        /// </summary>
        public const int Pellets = 12;
        public const float PelletDamage = 0.45f;
        public const float Spread = 9f;
        public const float PumpSpread = 10f;
        public const float CoreDamage = 4f;
        public const float SawDamage = 0.75f;
        public const float RevvingSawDamage = 0.75f;
        /// <summary>
        /// Besides spacing the saw's revs, this value is also the hit-stop length for a tier 0
        /// hammer hit.
        /// </summary>
        public const float RevvingSawInterval = 0.05f;
        public const float OverpumpDamage = 10f;
        public const float BoostBlastDamage = 4f;
        /// <summary>
        /// Used as the hit-stop length for tier 1 hammer hits and for every strike on one of the
        /// player's own projectiles.
        /// </summary>
        public const float BoostWindow = 0.25f;
        public const float BoostSlugSpeed = 150f;
        public const float HammerReach = 12f;
        /// <summary>
        /// Indexed by weapons.hammerMeterTier, so a tier above 2 would run past the end of this
        /// array.
        /// </summary>
        public static readonly float[] HammerDamage = { 6f, 13f, 20f };
        /// <summary>
        /// Indexed by the pump count clamped to 0..3. Index 3 is also added to the overpump blast,
        /// giving it 10 + 2.5 = 12.5 damage.
        /// </summary>
        public static readonly float[] HammerPumpBonus = { 0f, 1f, 2.5f, 2.5f };

        /// <summary>
        /// pumpGun and pumps are set before base.OnEnter, so BaseDuration and the fire hooks
        /// already see them if the base calls them during entry.
        /// </summary>
        public class Fire : V1FireState
        {
            private int pumps;
            private bool pumpGun;

            public override void OnEnter()
            {
                weapons = GetComponent<V1WeaponController>();
                WeaponDef wd = weapons ? weapons.active : null;
                pumpGun = wd != null && wd.variant == WeaponVariant.Green;
                // A snapshot is needed because OnFireEffects resets weapons.pumpCount to 0, and
                // OnFire must still read the count the shot started with.
                pumps = weapons ? weapons.pumpCount : 0;
                base.OnEnter();
            }

            protected override float BaseDuration =>
                pumpGun ? WeaponTiming.PumpShot : WeaponTiming.ShotgunShot;

            protected override void OnFireEffects()
            {
                // For the pump gun, pitch falls as pumps rise: about 1.2 at zero pumps, 1.0 at one
                // and 0.8 at two or more.
                float pitch = !pumpGun ? UnityEngine.Random.Range(0.95f, 1.05f) :
                    pumps == 0 ? UnityEngine.Random.Range(1.15f, 1.25f) :
                    pumps == 1 ? UnityEngine.Random.Range(0.95f, 1.05f) : UnityEngine.Random.Range(0.75f, 0.85f);
                V1Sound.Play("Play_bandit2_m1_shotgun", gameObject, 1f, pitch, true);
                float sp = attackSpeedStat;
                if (pumpGun)
                {
                    // Each delay is divided by attack speed, so at attack speed 2 the pump sounds
                    // come twice as soon and stay in step with the shorter state.
                    V1Sound.PlayDelayed("Play_bandit2_m1_reload_bullet", gameObject, WeaponTiming.PumpShotPump1 / sp);
                    V1Sound.PlayDelayed("ROUK_PumpCharge", gameObject, WeaponTiming.PumpShotPump1 / sp, absolutePitch: true);
                    V1Sound.PlayDelayed("ROUK_Pump2", gameObject, WeaponTiming.PumpShotPump2 / sp);
                }
                else
                {
                    V1Sound.PlayDelayed("ROUK_ShotgunHeat", gameObject, WeaponTiming.ShotgunHeat / sp);
                    // The plain click plays when the alt needs no charge or already has one; the
                    // charge click plays when a core or saw unit is still missing.
                    V1Sound.PlayDelayed(AltCharged(weapons) ? "ROUK_ShotgunClick" : "ROUK_ShotgunClickCharge",
                        gameObject, WeaponTiming.ShotgunClick / sp);
                }
                Muzzleflash(V1Assets.muzzleBig, "Assets/Particles/Flashes/ShotgunMuzzleFlash.prefab");
                // Recoil grows with the stored pumps, from 3 with none up to 6 with three.
                Recoil(3f + pumps);
                if (weapons)
                {
                    // The counter is cleared so the next shot starts unpumped. The time and pump
                    // count are kept in lastShotgunTime and lastShotgunPumps for other code to
                    // read.
                    weapons.pumpCount = 0;
                    weapons.lastShotgunTime = Time.time;
                    weapons.lastShotgunPumps = pumps;
                }
            }

            protected override void OnFire()
            {
                Ray ray = GetAimRay();
                // At three pumps the Green gun fires no pellets. It sets off a blast of radius 9K,
                // centred 1.5K ahead of the aim origin, that can also hurt the shooter, and
                // returns.
                if (pumpGun && pumps >= 3)
                {
                    Blast(ray.origin + ray.direction * 1.5f * K, 9f * K, OverpumpDamage, BlastEffects.Small, 3000f, hurtsSelf: true);
                    return;
                }
                // Example: one pump gives 16 pellets in a 10 degree cone, two give 24 in 20
                // degrees, and none gives 10 in about 6.7 degrees. The non-pump gun uses 12
                // pellets in 9 degrees.
                int pellets = pumpGun ? (pumps == 0 ? 10 : pumps == 1 ? 16 : 24) : Pellets;
                float spread = pumpGun ? (pumps == 0 ? 20f / 3 : pumps == 1 ? 10f : 20f) : Spread;
                var bullet = MakeBullet(ray, PelletDamage, V1Assets.tracerShotgun, V1Assets.hitsparkShotgun);
                bullet.bulletCount = (uint)pellets;
                // With minSpread at 0, pellets land anywhere from dead centre out to the maximum
                // cone.
                bullet.minSpread = 0f;
                bullet.maxSpread = spread;
                bullet.falloffModel = BulletAttack.FalloffModel.Buckshot;
                bullet.radius = 0.4f;
                bullet.procCoefficient = 0.3f;
                bullet.force = 300f;
                bullet.Fire();
                // Pushes the player K along the flattened aim direction. When aiming straight up
                // or down the projection is zero, normalized returns zero, and there is no push.
                if (v1) v1.motor.velocity += Vector3.ProjectOnPlane(ray.direction, Vector3.up).normalized * K;
            }
        }

        /// <summary>
        /// On the Jackhammer the core is thrown at once on entry. Otherwise force ramps from 0 to
        /// 60 while secondary is held and the core is thrown on release.
        /// </summary>
        public class ChargeCore : V1WeaponState
        {
            private float force;
            private AudioSource loop;
            private bool hammer;

            public override void OnEnter()
            {
                base.OnEnter();
                hammer = weapons && weapons.active != null && weapons.active.type == WeaponType.Jackhammer;
                if (hammer)
                {
                    Throw();
                    return;
                }
                loop = V1Sound.StartLoop("ROUK_CoreCharge", transform);
            }

            public override void OnExit()
            {
                V1Sound.StopLoop(ref loop);
                base.OnExit();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (hammer) return;
                // At 60 units per second times attack speed, a full charge takes 1 second at speed
                // 1. altCharge and the loop pitch both run from 0 to 1 with it.
                force = Mathf.MoveTowards(force, 60f, Time.fixedDeltaTime * 60f * attackSpeedStat);
                if (weapons) weapons.altCharge = force / 60f;
                if (loop) loop.pitch = force / 60f;
                // Only the authority decides when the button is released; other clients just keep
                // the charge display and sound updated.
                if (!isAuthority || SecondaryDown) return;
                Throw();
            }

            /// <summary>
            /// Returns an up vector at right angles to forward, within the vertical plane through
            /// forward. When forward is nearly vertical the cross product vanishes, so it falls
            /// back to world up.
            /// </summary>
            private static Vector3 CameraUp(Vector3 forward)
            {
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                return right.sqrMagnitude > 1e-4f ? Vector3.Cross(forward, right.normalized).normalized : Vector3.up;
            }

            /// <summary>
            /// Sounds play on every client, but only the authority spends the core unit, sets the
            /// weapon delay and spawns the projectile.
            /// </summary>
            private void Throw()
            {
                weapons?.NotifyAltFired();
                float sp = attackSpeedStat;
                if (hammer)
                {
                    V1Sound.Play("ROUK_GrenadeLaunch", gameObject);
                }
                else
                {
                    // The launch sound is quieter the harder the throw
                    V1Sound.Play("ROUK_GrenadeLaunch", gameObject, volume: Mathf.Sqrt(Mathf.Max(0f, 1f - force * force / 3600f)));
                    // The shotgun report's volume follows the charge, force/60, so it is silent
                    // for an instant release and full at full charge.
                    V1Sound.Play("Play_bandit2_m1_shotgun", gameObject, force / 60f, UnityEngine.Random.Range(0.75f, 0.85f), true);
                    V1Sound.PlayDelayed("ROUK_ShotgunHeat", gameObject, WeaponTiming.CoreHeat / sp);
                    V1Sound.PlayDelayed("ROUK_ShotgunSmack", gameObject, WeaponTiming.CoreSmack1 / sp);
                    V1Sound.PlayDelayed("ROUK_ShotgunSmack", gameObject, WeaponTiming.CoreSmack2 / sp);
                    V1Sound.PlayDelayed("ROUK_ShotgunClickCharge", gameObject, WeaponTiming.CoreClick / sp);
                }
                if (!isAuthority) return;
                // Spends one core unit from the shared charge pool before the projectile is
                // spawned.
                weapons.charges.ConsumeUnit(WeaponCharges.Pool.ShotgunCore);
                Ray ray = CrosshairRay();
                Vector3 velocity;
                if (hammer)
                {
                    // The Jackhammer lobs the core 3K forward and 7.5K upward and adds the
                    // player's own velocity, so the core carries their momentum.
                    velocity = (ray.direction * 3f + Vector3.up * 7.5f) * K +
                        (characterMotor ? characterMotor.velocity : Vector3.zero);
                    weapons.Delay(0.2f / sp);
                }
                else
                {
                    // Speed is force + 10 times K, so an instant release gives 10K and a full
                    // charge gives 70K.
                    velocity = ray.direction * (force + 10f) * K;
                    weapons.Delay(WeaponTiming.CoreThrow / sp);
                }
                // The rotation is taken from the velocity and speedOverride from its magnitude, so
                // the launch keeps both direction and speed. The Jackhammer's spawn point sits 2K
                // ahead and 0.5K below the camera-up direction.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.core, position = hammer ?
                        ray.origin + (ray.direction * 2f - CameraUp(ray.direction) * 0.5f) * K :
                        ray.origin + ray.direction * 0.5f, rotation = Util.QuaternionSafeLookRotation(velocity), owner = gameObject,
                    damage = Coef(CoreDamage), crit = RollCrit(), force = 2000f, useSpeedOverride = true,
                    speedOverride = velocity.magnitude
                });
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Adds one pump per entry, capped at 3: 0 becomes 1, 2 becomes 3, and 3 stays 3. The
        /// charge sound rises with the count, at pitch 1.2, 1.4 and 1.6.
        /// </summary>
        public class Pump : V1WeaponState
        {
            private float duration;

            public override void OnEnter()
            {
                base.OnEnter();
                bool hammer = weapons && weapons.active != null && weapons.active.type == WeaponType.Jackhammer;
                int count = weapons ? Mathf.Min(3, weapons.pumpCount + 1) : 1;
                if (weapons) weapons.pumpCount = count;
                float sp = attackSpeedStat;
                if (hammer)
                {
                    V1Sound.Play("ROUK_PumpCharge", gameObject, 1f, 1f + count / 5f, true);
                    V1Sound.Play("Play_bandit2_m1_reload_bullet", gameObject);
                    V1Sound.PlayDelayed("ROUK_Pump2", gameObject, WeaponTiming.HammerPump2 / sp);
                    duration = WeaponTiming.HammerPumpReady / sp;
                }
                else
                {
                    V1Sound.PlayDelayed("Play_bandit2_m1_reload_bullet", gameObject, WeaponTiming.PumpPump1 / sp);
                    V1Sound.PlayDelayed("ROUK_PumpCharge", gameObject, WeaponTiming.PumpPump1 / sp, 1f, 1f + count / 5f, true);
                    V1Sound.PlayDelayed("ROUK_Pump2", gameObject, WeaponTiming.PumpPump2 / sp);
                    duration = WeaponTiming.Pump / sp;
                }
                weapons?.NotifyAltFired();
                // Only the authority sets the weapon delay, so the delay is applied once, by the
                // client that controls the weapon.
                if (isAuthority) weapons?.Delay(duration);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // After the pump time the authority chains another Pump while a Green shotgun or
                // jackhammer is held, secondary is down and primary is not. Holding the button
                // keeps pumping, but the count stays at 3.
                if (!isAuthority || fixedAge < duration) return;
                WeaponDef wd = weapons ? weapons.active : null;
                bool held = wd != null && wd.variant == WeaponVariant.Green &&
                    (wd.type == WeaponType.Shotgun || wd.type == WeaponType.Jackhammer);
                bool swinging = inputBank && inputBank.skill1.down;
                if (held && SecondaryDown && !swinging) outer.SetNextState(new Pump());
                else outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// While secondary is held, force charges as in ChargeCore and the saw revs, hitting at
        /// short range every RevvingSawInterval. Release throws the saw; too many hits on surviving
        /// targets make it snap instead.
        /// </summary>
        public class ThrowSaw : V1WeaponState
        {
            private float force;
            private float sawTimer;
            private int nonlethalHits;
            private bool breaking;
            private AudioSource loop;

            public override void OnEnter()
            {
                base.OnEnter();
                loop = V1Sound.StartLoop("ROUK_ChainsawCharge", transform, 0.5f);
                if (weapons) weapons.sawCharging = true;
            }

            public override void OnExit()
            {
                V1Sound.StopLoop(ref loop);
                if (weapons) weapons.sawCharging = false;
                base.OnExit();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                force = Mathf.MoveTowards(force, 60f, Time.fixedDeltaTime * 60f * attackSpeedStat);
                if (weapons) weapons.altCharge = force / 60f;
                // Normal pitch is (force/2 + 30)/60, which runs from 0.5 to 1.0. While breaking,
                // pitch climbs toward 1 above that value at one unit per second.
                if (loop) loop.pitch = breaking ?
                    Mathf.MoveTowards(loop.pitch, 1f + (force / 2f + 30f) / 60f, Time.fixedDeltaTime) :
                    (force / 2f + 30f) / 60f;
                if (!isAuthority) return;
                if (!SecondaryDown)
                {
                    Throw();
                    return;
                }
                // sawTimer starts at 0, so the first rev fires on the first held tick. Adding the
                // interval back rather than resetting keeps the average rate at 20 revs per
                // second.
                sawTimer -= Time.fixedDeltaTime;
                if (sawTimer <= 0f)
                {
                    sawTimer += RevvingSawInterval;
                    Rev();
                }
            }

            private void Rev()
            {
                var bullet = MakeBullet(GetAimRay(), RevvingSawDamage);
                // Reach is 3K + 1 with a 1.5 radius, the world mask stops it, and it pushes
                // nothing.
                bullet.maxDistance = 3f * K + 1f;
                bullet.radius = 1.5f;
                bullet.force = 0f;
                bullet.procCoefficient = 0.2f;
                bullet.stopperMask = LayerIndex.world.mask;
                bullet.hitCallback = HitCallback;
                bullet.Fire();
                // nonlethalHits builds up over all revs. With one surviving target hit on every
                // rev, breaking starts at the 41st rev (about 2 s) and the saw snaps at the 61st
                // (about 3 s).
                if (nonlethalHits > 60) Snap();
                else if (nonlethalHits > 40 && !breaking)
                {
                    // breaking is latched so the break effect plays only once on entry; Snap plays
                    // it again.
                    breaking = true;
                    BreakEffect();
                }
            }

            private void BreakEffect()
            {
                Ray ray = GetAimRay();
                UkFx.Spawn("BreakParticleMetalSaw", ray.GetPoint(1.5f * K), Quaternion.identity, 1f, 2f);
                V1Sound.Play("ROUK_ZapperBreak", gameObject);
                Recoil(2f);
            }

            private void Snap()
            {
                BreakEffect();
                // Snapping empties the whole saw pool, while a normal throw in Throw spends a
                // single unit.
                weapons.charges.Empty(WeaponCharges.Pool.ShotgunSaw);
                weapons?.NotifyAltFired();
                outer.SetNextStateToMain();
            }

            private static Vector3 CameraUp(Vector3 forward)
            {
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                return right.sqrMagnitude > 1e-4f ? Vector3.Cross(forward, right.normalized).normalized : Vector3.up;
            }

            private void Throw()
            {
                // Volume is sqrt(1 - force²/3600): 1 at zero force, about 0.87 at 30 and 0 at 60.
                V1Sound.Play("ROUK_GrenadeLaunch", gameObject, volume: Mathf.Sqrt(Mathf.Max(0f, 1f - force * force / 3600f)));
                V1Sound.Play("Play_bandit2_m1_shotgun", gameObject, Mathf.Max(0.5f, force / 60f), UnityEngine.Random.Range(0.75f, 0.85f), true);
                weapons?.NotifyAltFired();
                weapons.charges.ConsumeUnit(WeaponCharges.Pool.ShotgunSaw);
                Ray ray = GetAimRay();
                // Speed is (force + 10) × 1.5 × K, so a full charge launches at 105K, against 70K
                // for a fully charged core.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.chainsaw, position = ray.origin + ray.direction * 0.5f,
                    rotation = Util.QuaternionSafeLookRotation(ray.direction), owner = gameObject, damage = Coef(SawDamage),
                    crit = RollCrit(), force = 200f, useSpeedOverride = true, speedOverride = (force + 10f) * 1.5f * K
                });
                outer.SetNextStateToMain();
            }

            /// <summary>
            /// A hit counts as nonlethal when the target is alive and its combined health is above
            /// the bullet's damage. Damage is still applied through the default callback.
            /// </summary>
            private bool HitCallback(BulletAttack bullet, ref BulletAttack.BulletHit hit)
            {
                HealthComponent hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                if (hc && hc.alive && hc.combinedHealth > bullet.damage) nonlethalHits++;
                return BulletAttack.defaultHitCallback(bullet, ref hit);
            }
        }

        /// <summary>
        /// The swing charges hammerSwing from 0 to 1 at 2 per second times attack speed. Once it is
        /// full, primary is released and the gun is ready, the authority smashes, then waits a
        /// cooldown before returning to main.
        /// </summary>
        public class Hammer : V1WeaponState
        {
            /// <summary>
            /// A value of -1 means no launch is pending. Smash stores a tier here, and the
            /// knockback is applied on the next FixedUpdate or in OnExit.
            /// </summary>
            private int launchTier = -1;

            private bool released;
            private float cooldown;
            private float launchStored;

            public override void OnEnter()
            {
                base.OnEnter();
                if (weapons)
                {
                    weapons.hammerCharging = true;
                    weapons.hammerSwing = 0f;
                }
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (!weapons) return;
                LaunchOffEnemy();
                if (released)
                {
                    if (isAuthority && fixedAge >= cooldown) outer.SetNextStateToMain();
                    return;
                }
                weapons.hammerSwing = Mathf.MoveTowards(weapons.hammerSwing, 1f, Time.fixedDeltaTime * 2f * attackSpeedStat);
                weapons.altCharge = weapons.hammerSwing;
                // Only the authority triggers the smash, and only after a full wind-up; other
                // clients just mirror the swing value.
                if (!isAuthority || PrimaryDown || weapons.hammerSwing < 1f || !weapons.gunReady) return;
                released = true;
                // fixedAge is reset so the 0.5/attack-speed cooldown counts from the smash, and
                // GetMinimumInterruptPriority uses the same clock.
                fixedAge = 0f;
                cooldown = 0.5f / attackSpeedStat;
                Smash();
            }

            public override void OnExit()
            {
                LaunchOffEnemy();
                if (weapons)
                {
                    weapons.hammerCharging = false;
                    weapons.hammerSwing = 0f;
                }
                base.OnExit();
            }

            /// <summary>
            /// launchTier is cleared before anything else, so the launch runs at most once even
            /// though both FixedUpdate and OnExit call this.
            /// </summary>
            private void LaunchOffEnemy()
            {
                if (launchTier < 0) return;
                int tier = launchTier;
                launchTier = -1;
                if (!isAuthority || !v1) return;
                Vector3 back = -GetAimRay().direction;
                // Knockback speed is 300 × tier + 100: 400 at tier 1 and 700 at tier 2, directed
                // opposite the aim.
                v1.LaunchUltrakill(back * (300f * tier + 100f), tier == 2 ? 16f : 8f, 0f);
                // If the launch leaves the player slower than they were at the smash, their stored
                // speed is restored, pointed backward.
                if (v1.motor.velocity.magnitude < launchStored) v1.motor.velocity = back * launchStored;
            }

            private void Smash()
            {
                weapons.hammerSwing = 0f;
                weapons.hammerCharging = false;
                // The pump count is taken and cleared up front, so it feeds the damage bonus and
                // the blast below while the next swing starts unpumped.
                int pumps = weapons.pumpCount;
                weapons.pumpCount = 0;
                Ray ray = GetAimRay();
                int tier = weapons.hammerMeterTier;
                float reach = HammerReach * K;
                HurtBox struck = null;
                Vector3 endPoint = ray.GetPoint(2.5f * K);
                TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
                float bestD = float.MaxValue;
                // The capsule runs from 2.5K to 5K along the aim with radius 2.5K. It keeps live
                // enemy hurtboxes on other teams that have a clear line to their closest point,
                // and picks the nearest by squared distance.
                foreach (var col in Physics.OverlapCapsule(ray.GetPoint(2.5f * K), ray.GetPoint(5f * K),
                             2.5f * K, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hb = col.GetComponent<HurtBox>();
                    if (!hb || !hb.healthComponent || hb.healthComponent.gameObject == gameObject ||
                        !hb.healthComponent.alive || hb.teamIndex == team) continue;
                    Vector3 pt = col.ClosestPoint(ray.origin);
                    if (Physics.Linecast(ray.origin, pt, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 line = pt - ray.origin;
                    float d = line.sqrMagnitude;
                    if (d < bestD)
                    {
                        bestD = d;
                        struck = hb;
                        endPoint = pt;
                    }
                }
                // The wall ray reaches HammerReach × K. Its hit point becomes the end point only
                // when no enemy was struck.
                bool wallHit = Physics.Raycast(ray, out RaycastHit aimHit, reach, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore);
                if (!struck && wallHit)
                    endPoint = aimHit.point;
                // Own projectiles are checked on every smash, whether or not anything else was
                // hit.
                HitOwnProjectiles(CrosshairRay());
                // A launch needs both a struck enemy and a meter tier above 0; hammerTier records
                // it, or 0.
                bool launch = struck != null && tier > 0;
                weapons.hammerTier = launch ? tier : 0;
                if (struck)
                {
                    // Example: tier 1 with two pumps does 13 + 2.5 = 15.5.
                    float damage = HammerDamage[tier] + HammerPumpBonus[Mathf.Clamp(pumps, 0, 3)];
                    Collider col = struck.collider;
                    Vector3 aim = col ? col.bounds.center : struck.transform.position;
                    Vector3 toward = aim - ray.origin;
                    Vector3 dir = toward.sqrMagnitude > 1e-4f ? toward.normalized : ray.direction;
                    // Start far enough behind the target for the bullet to cross its whole hitbox
                    float back = 3f * K;
                    // For large targets, back becomes twice the length of the collider's bounds
                    // extents, whenever that beats 3K.
                    if (col) back = Mathf.Max(back, col.bounds.extents.magnitude * 2f);
                    BulletAttack bullet = MakeBullet(new Ray(ray.origin - dir * back, dir), damage,
                        impactVfx: V1Assets.punchImpact);
                    // The bullet runs from back units behind the aim origin, past the target
                    // centre and back units beyond it. stopperMask 0 means no layer cuts it short.
                    bullet.maxDistance = back + toward.magnitude + back;
                    bullet.radius = 1f;
                    // Force scales with tier: 3000, 6000 or 9000.
                    bullet.force = 3000f + 3000f * tier;
                    bullet.procCoefficient = 1f;
                    bullet.stopperMask = 0;
                    bullet.smartCollision = false;
                    bool struckTarget = false;
                    HealthComponent targetHealth = struck.healthComponent;
                    // Hits on anything other than the chosen target are passed over without
                    // damage. Only the first hit on the target's health component gets default
                    // damage handling.
                    bullet.hitCallback = (BulletAttack atk, ref BulletAttack.BulletHit hit) =>
                        {
                            if (struckTarget || !hit.hitHurtBox || hit.hitHurtBox.healthComponent != targetHealth)
                                return true;
                            struckTarget = true;
                            BulletAttack.defaultHitCallback(atk, ref hit);
                            return false;
                        };
                    bullet.Fire();
                    debugHammerHit?.Invoke(
                        $"tier {tier} target {targetHealth.name} struck {struckTarget} back {back:F1} dist {toward.magnitude:F1}");
                    if (launch)
                    {
                        // Tier 2 sets overheat to 7 at once. A tier 1 launch counts a yellow and
                        // resets hammerYellowTimer to 3, and one landing with two yellows already
                        // counted sets overheat.
                        launchTier = tier;
                        launchStored = characterMotor ? characterMotor.velocity.magnitude : 0f;
                        if (tier == 2) weapons.hammerOverheat = 7f;
                        else
                        {
                            if (weapons.hammerYellows >= 2) weapons.hammerOverheat = 7f;
                            weapons.hammerYellowTimer = 3f;
                            weapons.hammerYellows++;
                        }
                    }
                }
                else if (wallHit)
                {
                    int jumps = v1 ? v1.hammerJumps : 0;
                    // Wall-launch speed is (100 × tier + 300) divided by (jumps + 3)/3. At tier 0
                    // the first wall jump gives 300, and after three wall jumps it gives 150.
                    v1?.LaunchUltrakill(-ray.direction * ((100f * tier + 300f) / ((jumps + 3f) / 3f)), 8f);
                    if (v1) v1.hammerJumps++;
                }
                if (pumps > 0)
                {
                    // The blast sits 1K back toward the player from the end point. One pump gives
                    // radius 4K and half the tier's damage; two give radius 8K and full tier
                    // damage.
                    Vector3 blastOrigin = endPoint - (endPoint - ray.origin).normalized * 1f * K;
                    if (pumps >= 3)
                        Blast(blastOrigin, 9f * K, OverpumpDamage + HammerPumpBonus[3], BlastEffects.Super, 3000f, hurtsSelf: true);
                    else
                        Blast(blastOrigin, (pumps == 2 ? 8f : 4f) * K, HammerDamage[tier] * 0.5f * pumps,
                            BlastEffects.Hammer, 2000f, hurtsSelf: false);
                }
                Ray crosshair = CrosshairRay();
                Vector3 impact = crosshair.GetPoint(2.5f * K);
                if (struck || wallHit)
                    impact = endPoint - (endPoint - crosshair.origin).normalized * K;
                var fx = UkEffects.hammerHit[Mathf.Clamp(tier, 0, 2)];
                if (fx) EffectManager.SpawnEffect(fx, new EffectData { origin = impact,
                    rotation = Util.QuaternionSafeLookRotation(crosshair.direction) }, true);
                if (struck || wallHit) V1Sound.Play("Play_loader_m2_impact", gameObject);
                if (struck)
                {
                    V1Sound.Play("ROUK_ParryTink", gameObject);
                    // Hit-stop grows with tier: 0.05 s, 0.25 s and 0.5 s.
                    HitStop.TrueStop(tier == 2 ? 0.5f : tier == 1 ? BoostWindow : RevvingSawInterval);
                }
                V1Sound.Play(launch ? (tier == 2 ? "ROUK_HammerHitHeavy" : "ROUK_HammerHitMedium") :
                    "ROUK_HammerHitLight", gameObject);
                // Recoil is 4, 6 or 8, depending on hammerTier, which stays 0 when there is no
                // launch.
                Recoil(4f + 2f * weapons.hammerTier);
                weapons.NotifyPrimaryFired();
            }

            /// <summary>
            /// Finds the player's own projectiles in a cylinder of radius 2.5K along the crosshair,
            /// from 2.5K behind to HammerReach × K ahead. Cores and rockets are disarmed, marked
            /// detonated and queued for StrikeInTurn; a chainsaw marks the swing as boosted.
            /// </summary>
            private void HitOwnProjectiles(Ray ray)
            {
                float reach = HammerReach * K;
                float swing = 2.5f * K;
                Vector3 endPoint = AimPoint(ray);
                bool boosted = false;
                V1RocketRider rider = GetComponent<V1RocketRider>();
                // A rocket taken from V1RocketRider is struck first, from the position it returns.
                Vector3? ridden = rider && rider.TakeRocket(out Vector3 from) ? (Vector3?)from : null;
                var struck = new List<ProjectileController>();
                foreach (ProjectileController pc in InstanceTracker.GetInstancesList<ProjectileController>())
                {
                    if (!pc || pc.owner != gameObject) continue;
                    Vector3 rel = pc.transform.position - ray.origin;
                    float along = Vector3.Dot(rel, ray.direction);
                    if (along < -swing || along > reach || (rel - ray.direction * along).magnitude > swing) continue;
                    GameObject prefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
                    if (prefab == V1Projectiles.core || prefab == V1Projectiles.rocket)
                    {
                        var self = pc.GetComponent<V1SelfLaunch>();
                        if (self) self.disarmed = true;
                        var rocket = pc.GetComponent<V1Rocket>();
                        if (rocket) rocket.detonated = true;
                        struck.Add(pc);
                    }
                    else if (prefab == V1Projectiles.chainsaw) boosted = true;
                }
                // Nearest to the hand first
                struck.Sort((a, b) => ((a.transform.position - ray.origin).sqrMagnitude)
                    .CompareTo((b.transform.position - ray.origin).sqrMagnitude));
                if (ridden != null || struck.Count > 0)
                    Plugin.Instance.StartCoroutine(StrikeInTurn(ridden, struck));
                if (boosted)
                {
                    // The reflect request covers a sphere of radius reach centred halfway along
                    // the swing and aims it at the aim point; ownOnly limits it to the player's
                    // own projectiles.
                    NetMessages.Send(new ServerReflectProjectiles
                    {
                        owner = characterBody.networkIdentity.netId, origin = ray.GetPoint(reach * 0.5f),
                        direction = (endPoint - ray.origin).normalized, radius = reach, ownOnly = true, hitter = ServerReflectProjectiles.Jackhammer
                    }, true);
                    Tink();
                    HitStop.TrueStop(BoostWindow);
                }
            }

            /// <summary>
            /// Returns the first world or entity hit within 1000 units, or the point 1000 units
            /// along the ray when nothing is hit.
            /// </summary>
            private static Vector3 AimPoint(Ray ray)
            {
                if (Physics.Raycast(ray, out RaycastHit hit, 1000, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                    return hit.point;
                return ray.GetPoint(1000f);
            }

            private void Tink()
            {
                V1Sound.Play("Play_loader_m2_impact", gameObject);
                V1Sound.Play("ROUK_ParryTink", gameObject);
            }

            /// <summary>
            /// Fires a 5-damage beam from the ridden rocket toward the aim point, then sets off a
            /// rocket-sized blast at the first hurtbox hit, or at the aim point if none.
            /// </summary>
            private void RocketBeam(Vector3 from, Vector3 aimPoint)
            {
                Vector3? end = null;
                var bullet = MakeBullet(new Ray(from, (aimPoint - from).normalized), 5f,
                    V1Assets.tracerRevolverSuper, V1Assets.hitsparkHeavy);
                bullet.radius = 1f;
                bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                {
                    if (h.hitHurtBox && !end.HasValue) end = h.point;
                    return BulletAttack.defaultHitCallback(b, ref h);
                };
                bullet.Fire();
                Blast(end ?? aimPoint, CoreShots.RocketRadius, 10f, BlastEffects.Super, 4000f, hurtsSelf: true);
            }

            /// <summary>
            /// Each strike plays a tink, applies hit-stop and waits 0.01 s before reading the
            /// crosshair, so every beam follows the aim at that moment. The projectile and body are
            /// checked again after each wait because either may be gone by then.
            /// </summary>
            private IEnumerator StrikeInTurn(Vector3? ridden, List<ProjectileController> struck)
            {
                if (ridden != null)
                {
                    Tink();
                    HitStop.TrueStop(BoostWindow);
                    yield return new WaitForSeconds(0.01f);
                    if (!characterBody) yield break;
                    Vector3 aimPoint = AimPoint(CrosshairRay());
                    debugStrike?.Invoke(ridden.Value, aimPoint);
                    RocketBeam(ridden.Value, aimPoint);
                }
                foreach (ProjectileController pc in struck)
                {
                    // end is created fresh for each projectile, so each beam records only its own
                    // first hurtbox hit.
                    Vector3? end = null;
                    if (!pc || !characterBody) continue;
                    Tink();
                    HitStop.TrueStop(BoostWindow);
                    yield return new WaitForSeconds(0.01f);
                    if (!pc || !characterBody) continue;
                    Vector3 origin = pc.transform.position;
                    Vector3 aimPoint = AimPoint(CrosshairRay());
                    debugStrike?.Invoke(origin, aimPoint);
                    bool rocketLooking = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex) == V1Projectiles.rocket;
                    var bullet = MakeBullet(new Ray(origin, (aimPoint - origin).normalized),
                        rocketLooking ? 5f : 4f, V1Assets.tracerRevolverSuper, V1Assets.hitsparkHeavy);
                    bullet.radius = 1f;
                    bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                    {
                        if (h.hitHurtBox && !end.HasValue) end = h.point;
                        return BulletAttack.defaultHitCallback(b, ref h);
                    };
                    bullet.Fire();
                    // Rockets get a 5-damage beam and a rocket-radius super blast; cores get 4
                    // damage and a medium blast.
                    if (rocketLooking) Blast(end ?? aimPoint, CoreShots.RocketRadius, 10f, BlastEffects.Super, 4000f, hurtsSelf: true);
                    else Blast(end ?? aimPoint, CoreShots.MediumRadius, 10f, BlastEffects.Medium, 4000f, hurtsSelf: true);
                    var ni = pc.GetComponent<NetworkIdentity>();
                    // After it has exploded, the struck projectile is removed by asking the server
                    // to destroy it through its network id.
                    if (ni) NetMessages.Send(new ServerDestroyProjectile
                    {
                        requester = characterBody.networkIdentity.netId, projectile = ni.netId
                    }, true);
                }
            }

            public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            {
                // The swing can be interrupted only by Skill priority or higher until the
                // post-smash cooldown ends, after which anything may interrupt it.
                return released && fixedAge >= cooldown ? InterruptPriority.Any : InterruptPriority.Skill;
            }

            /// <summary>
            /// Optional debug hooks, called through ?. so nothing runs while they are null.
            /// </summary>
            internal static System.Action<Vector3, Vector3> debugStrike;
            internal static System.Action<string> debugHammerHit;
        }

    }
}
