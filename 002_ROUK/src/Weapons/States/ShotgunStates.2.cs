/*
 * Runs the shotgun family's weapon states on the entity state machine: pellet or pump-scaled fire,
 * a charged core throw (an instant toss on the Jackhammer type), a stacking pump, a revving saw
 * thrown on release, and a hammer smash. The states talk through V1WeaponController. Pump raises
 * pumpCount, and Fire and Hammer.Smash read it and reset it to zero. Each charging state writes
 * altCharge every tick, and the throws consume the ShotgunCore and ShotgunSaw pools. Sounds play
 * on every instance, while consuming charges, firing projectiles and state transitions run only on
 * authority. Hammer.Smash also reflects the player's own cores and rockets and asks the server to
 * boost their saws.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using EntityStates;
using ROUK.Common;
using ROUK.Net;
using ROUK.Visuals;
using ROUK.Movement;
using ROUK.Projectiles;
using R2API.Networking;

namespace ROUK.Weapons.States
{
    /// <summary>
    /// Shotgun weapon states: pellet fire, pump, core throw, saw throw and hammer.
    /// </summary>
    public static class ShotgunStates
    {
        public const int Pellets = 12;
        public const float PelletDamage = 0.5f;
        public const float Spread = 9f;
        public const float PumpSpread = 10f;
        public const float CoreDamage = 4f;
        public const float SawDamage = 0.75f;
        public const float RevvingSawDamage = 0.75f;
        public const float RevvingSawInterval = 0.05f;
        public const float OverpumpDamage = 10f;
        /// <summary>
        /// Indexed by weapons.hammerMeterTier in Smash, so tiers 0, 1 and 2 map to 4, 8 and 25
        /// damage coefficients.
        /// </summary>
        public static readonly float[] HammerDamage = { 4f, 8f, 25f };
        public const float BoostBlastDamage = 4f;

        /// <summary>Whether the alt charge of the active variant is available (core for base, saw for red).</summary>
        static bool AltCharged(V1WeaponController w)
        {
            // With no controller or active weapon this returns true. Only the Base and Red
            // variants check a pool; every other variant counts as charged.
            WeaponDef d = w ? w.active : null;
            if (d == null) return true;
            if (d.variant == WeaponVariant.Base) return w.charges.HasUnit(WeaponCharges.Pool.ShotgunCore);
            if (d.variant == WeaponVariant.Red) return w.charges.HasUnit(WeaponCharges.Pool.ShotgunSaw);
            return true;
        }

        /// <summary>
        /// Also reused as the hit-stop length when the hammer connects at tier 1 or reflects a
        /// projectile.
        /// </summary>
        public const float BoostWindow = 0.25f;

        /// <summary>Normal: 12 pellets, 9° spread. Pump: 0 = 10 pellets, 1 = 16, 2 = 24 with widening spread; 3 or more = blast.</summary>
        public class Fire : V1FireState
        {
            /// <summary>
            /// Pump count captured on entry. OnFireEffects zeroes weapons.pumpCount, so OnFire
            /// relies on this copy rather than the controller.
            /// </summary>
            int pumps;
            bool pumpGun;
            public override void OnEnter()
            {
                weapons = GetComponent<V1WeaponController>();
                WeaponDef d = weapons ? weapons.active : null;
                // Only the Green variant uses pump behaviour; every other variant fires the fixed
                // 12-pellet spread.
                pumpGun = d != null && d.variant == WeaponVariant.Green;
                pumps = weapons ? weapons.pumpCount : 0;
                base.OnEnter();
            }
            /// <summary>
            /// Green fires on the shorter 0.903 base duration, others on 1.212.
            /// </summary>
            protected override float BaseDuration => pumpGun ? 0.903f : 1.212f;
            protected override void OnFireEffects()
            {
                // Pump pitch drops as pumps stack: about 1.2 at 0 pumps, 1.0 at 1, and 0.8 at 2 or
                // more.
                float pitch = !pumpGun ? Random.Range(0.95f, 1.05f) :
                    pumps == 0 ? Random.Range(1.15f, 1.25f) : pumps == 1 ? Random.Range(0.95f, 1.05f) : Random.Range(0.75f, 0.85f);
                V1Sound.Play("Play_bandit2_m1_shotgun", gameObject, 1.0f, pitch, true);
                // Every sound delay is divided by attack speed, e.g. at 2x the heat sound comes
                // 0.386 / 2 = 0.193 s after the shot.
                float s = attackSpeedStat;
                if (pumpGun)
                {
                    V1Sound.PlayDelayed("Play_bandit2_m1_reload_bullet", gameObject, 0.402f / s);
                    V1Sound.PlayDelayed("ROUK_PumpCharge", gameObject, 0.402f / s, 1f, 1f, true);
                    V1Sound.PlayDelayed("ROUK_Pump2", gameObject, 0.677f / s);
                }
                else
                {
                    V1Sound.PlayDelayed("ROUK_ShotgunHeat", gameObject, 0.386f / s);
                    // The later click tells whether the alt charge for this variant is ready, as
                    // checked by AltCharged.
                    V1Sound.PlayDelayed(AltCharged(weapons) ? "ROUK_ShotgunClick" : "ROUK_ShotgunClickCharge", gameObject, 1.057f / s);
                }
                Muzzleflash(V1Assets.muzzleBig);
                // Recoil grows with the captured pump count: 3 with no pumps, 6 when overpumped at
                // 3.
                Recoil(3f + pumps);
                // Clears the shared pump count and records when and with how many pumps the
                // shotgun last fired.
                if (weapons) { weapons.pumpCount = 0; weapons.lastShotgunTime = Time.time; weapons.lastShotgunPumps = pumps; }
            }
            protected override void OnFire()
            {
                Ray ray = GetAimRay();
                // At 3 or more pumps the Green gun fires no pellets. It sets off a single blast
                // 1.5K ahead of the aim origin with a 9K radius.
                if (pumpGun && pumps >= 3)
                { // overpumped: blast
                    Blast(ray.origin + ray.direction * 1.5f * V1WeaponState.K, 9f * V1WeaponState.K, 10f, 1, 3000f);
                    return;
                }
                // Pellets and spread by pumps: 0 gives 10 pellets within about 6.67 degrees, 1
                // gives 16 within 10, 2 gives 24 within 20. Non-pump guns fire 12 within 9.
                int count = pumpGun ? (pumps == 0 ? 10 : pumps == 1 ? 16 : 24) : Pellets;
                float maxSpread = pumpGun ? (pumps == 0 ? 10f * 2f / 3f : pumps == 1 ? 10f : 10f * 2f) : 9f;
                var bullet = MakeBullet(ray, PelletDamage, V1Assets.tracerShotgun, V1Assets.hitsparkShotgun);
                // Count is always 10, 12, 16 or 24 here, so the uint cast never sees a negative
                // value.
                bullet.bulletCount = (uint)count;
                bullet.minSpread = 0f;
                bullet.maxSpread = maxSpread;
                bullet.falloffModel = BulletAttack.FalloffModel.Buckshot;
                bullet.radius = 0.4f;
                bullet.procCoefficient = 0.6f;
                bullet.force = 300f;
                bullet.Fire();
                // Pushes the player along the horizontal part of the aim by K. Aiming straight up
                // or down projects to zero, and normalizing zero leaves velocity unchanged.
                if (v1) v1.motor.velocity += Vector3.ProjectOnPlane(ray.direction, Vector3.up).normalized * V1WeaponState.K;
            }
        }

        /// <summary>Core throw with charge-up.</summary>
        public class ChargeCore : V1WeaponState
        {
            /// <summary>
            /// Charge amount from 0 to 60, read by Throw for volume and speed.
            /// </summary>
            float force;
            AudioSource loop;
            bool hammer;
            public override void OnEnter()
            {
                base.OnEnter();
                // The Jackhammer type skips charging entirely and throws on entry without starting
                // the charge loop.
                hammer = weapons && weapons.active != null && weapons.active.type == WeaponType.Jackhammer;
                if (hammer) { Throw(); return; }
                loop = V1Sound.StartLoop("ROUK_CoreCharge", transform);
            }
            public override void OnExit() { V1Sound.StopLoop(ref loop); base.OnExit(); }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (hammer) return;
                // Force climbs 60 per second scaled by attack speed: full in 1 s at 1x, in 0.5 s
                // at 2x. It drives altCharge and loop pitch as a 0 to 1 fraction.
                force = Mathf.MoveTowards(force, 60f, Time.fixedDeltaTime * 60f * attackSpeedStat);
                if (weapons) weapons.altCharge = force / 60f;
                if (loop) loop.pitch = force / 60f;
                // Throws on the first authority tick after the secondary button is released.
                if (!isAuthority || SecondaryDown) return;
                Throw();
            }

            /// <summary>
            /// Builds an up vector perpendicular to the aim. When the aim is nearly vertical the
            /// cross product vanishes and world up is used instead.
            /// </summary>
            static Vector3 CameraUp(Vector3 forward)
            {
                Vector3 r = Vector3.Cross(Vector3.up, forward);
                if (r.sqrMagnitude <= 0.0001f) return Vector3.up;
                return Vector3.Cross(forward, r.normalized).normalized;
            }

            void Throw()
            {
                weapons?.NotifyAltFired();
                float attack = attackSpeedStat;
                if (hammer)
                {
                    V1Sound.Play("ROUK_GrenadeLaunch", gameObject, 1.0f);
                }
                else
                {
                    // Launch volume is sqrt(1 - (force/60)^2): 1 at no charge, about 0.87 at force
                    // 30, 0 at full charge. The shotgun sound's volume rises with force instead.
                    V1Sound.Play("ROUK_GrenadeLaunch", gameObject, Mathf.Sqrt(Mathf.Max(0f, 1f - force * force / 60f / 60f)));
                    V1Sound.Play("Play_bandit2_m1_shotgun", gameObject, force / 60f, Random.Range(0.75f, 0.85f), true);
                    V1Sound.PlayDelayed("ROUK_ShotgunHeat", gameObject, 0.279f / attack);
                    V1Sound.PlayDelayed("ROUK_ShotgunSmack", gameObject, 1.507f / attack);
                    V1Sound.PlayDelayed("ROUK_ShotgunSmack", gameObject, 1.543f / attack);
                    V1Sound.PlayDelayed("ROUK_ShotgunClickCharge", gameObject, 1.708f / attack);
                }
                // Everything above is audio-only and runs everywhere. Charge consumption, the
                // projectile and the transition are authority-only.
                if (!isAuthority) return;
                weapons.charges.ConsumeUnit(WeaponCharges.Pool.ShotgunCore);
                Ray ray = CrosshairRay();
                Vector3 v;
                if (hammer)
                {
                    // Hammer toss velocity is 3 forward plus 7.5 up, scaled by K, plus the
                    // player's current motor velocity so the core inherits movement.
                    v = (ray.direction * 3f + Vector3.up * 7.5f) * V1WeaponState.K +
                        (characterMotor ? characterMotor.velocity : Vector3.zero);
                    weapons.Delay(0.2f / attack);
                }
                else
                {
                    // Charged throw speed is (force + 10) * K: 10K when released instantly, 70K at
                    // full charge.
                    v = ray.direction * (force + 10f) * V1WeaponState.K;
                    weapons.Delay(2.057f / attack);
                }
                // The rotation and speedOverride both come from v, so the core travels exactly
                // along v. The hammer toss spawns 2K ahead and 0.5K below the aim line.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.core,
                    position = hammer ? ray.origin + (ray.direction * 2f - CameraUp(ray.direction) * 0.5f) * V1WeaponState.K : ray.origin + ray.direction * 0.5f,
                    rotation = Util.QuaternionSafeLookRotation(v),
                    owner = gameObject,
                    damage = Coef(CoreDamage),
                    crit = RollCrit(),
                    force = 2000f,
                    useSpeedOverride = true,
                    speedOverride = v.magnitude
                });
                outer.SetNextStateToMain();
            }
        }

        /// <summary>Pump: raises the pump count up to 3; chains while alt stays held.</summary>
        public class Pump : V1WeaponState
        {
            float duration;
            public override void OnEnter()
            {
                base.OnEnter();
                bool hammer = weapons && weapons.active != null && weapons.active.type == WeaponType.Jackhammer;
                // Pellets / 4 is 12 / 4 = 3, so successive pumps go 1, 2, 3 and then hold at 3.
                // Without a controller the value is just 1.
                int next = weapons ? Mathf.Min(ShotgunStates.Pellets / 4, weapons.pumpCount + 1) : 1;
                if (weapons) weapons.pumpCount = next;
                float attack = attackSpeedStat;
                if (hammer)
                {
                    // Pump charge pitch rises with the count: 1.2, 1.4, then 1.6.
                    V1Sound.Play("ROUK_PumpCharge", gameObject, 1f, 1f + next / 5f, true);
                    V1Sound.Play("Play_bandit2_m1_reload_bullet", gameObject, 1f, 1f);
                    V1Sound.PlayDelayed("ROUK_Pump2", gameObject, 0.127f / attack);
                    duration = 0.5f / attack;
                }
                else
                {
                    V1Sound.PlayDelayed("Play_bandit2_m1_reload_bullet", gameObject, 0.061f / attack);
                    V1Sound.PlayDelayed("ROUK_PumpCharge", gameObject, 0.061f / attack, 1f, 1f + next / 5f, true);
                    V1Sound.PlayDelayed("ROUK_Pump2", gameObject, 0.305f / attack);
                    duration = 0.388f / attack;
                }
                weapons?.NotifyAltFired();
                // The weapon delay matches this state's duration, which FixedUpdate waits out
                // before moving on.
                if (isAuthority) weapons?.Delay(duration);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (!isAuthority || fixedAge < duration) return;
                WeaponDef d = weapons ? weapons.active : null;
                // Chaining is limited to the Green variant of the Shotgun or Jackhammer types. It
                // repeats only while alt is held and fire is not pressed, entering a fresh Pump
                // that raises the count again.
                bool canChain = d != null && d.variant == WeaponVariant.Green && (d.type == WeaponType.Shotgun || d.type == WeaponType.Jackhammer);
                bool firePressed = inputBank && inputBank.skill1.down;
                if (canChain && SecondaryDown && !firePressed)
                    outer.SetNextState(new Pump());
                else
                    outer.SetNextStateToMain();
            }
        }

        /// <summary>Red saw. Hold alt to rev; more than 40 nonlethal hits breaks, more than 60 snaps the saw. Release throws it at 1.5x speed.</summary>
        public class ThrowSaw : V1WeaponState
        {
            float force;
            float sawTimer;
            /// <summary>
            /// Counts bullet hits whose target outlives the hit. Each target struck by one rev adds
            /// one.
            /// </summary>
            int nonlethalHits;
            bool breaking;
            AudioSource loop;
            public override void OnEnter()
            {
                base.OnEnter();
                // The rev loop starts after 0.5 s, and its pitch is driven every tick below.
                loop = V1Sound.StartLoop("ROUK_ChainsawCharge", transform, delay: 0.5f);
                if (weapons) weapons.sawCharging = true;
            }
            public override void OnExit() { V1Sound.StopLoop(ref loop); if (weapons) weapons.sawCharging = false; base.OnExit(); }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                force = Mathf.MoveTowards(force, 60f, Time.fixedDeltaTime * 60f * attackSpeedStat);
                if (weapons) weapons.altCharge = force / 60f;
                // Pitch is (force / 2 + 30) / 60, from 0.5 at no charge to 1.0 at full. Once
                // breaking, it slides up by at most 1 per second toward 1 plus that value.
                if (loop) loop.pitch = breaking ? Mathf.MoveTowards(loop.pitch, 1f + (force / 2f + 30f) / 60f, Time.fixedDeltaTime) : (force / 2f + 30f) / 60f;
                if (!isAuthority) return;
                // Releasing alt throws at once, even with no revs done yet.
                if (!SecondaryDown) { Throw(); return; }

                // The timer starts at 0, so the first rev lands on the first held tick, then one
                // every 0.05 s (20 per second). At most one rev fires per tick, since the interval
                // is added back once.
                sawTimer -= Time.fixedDeltaTime;
                if (sawTimer <= 0f) { sawTimer += RevvingSawInterval; Rev(); }
            }
            void Rev()
            {
                var bullet = MakeBullet(GetAimRay(), RevvingSawDamage);
                // Short melee reach of 3K + 1 with a wide 1.5 radius, no knockback, stopped by
                // world geometry.
                bullet.maxDistance = 3f * V1WeaponState.K + 1f;
                bullet.radius = 1.5f;
                bullet.force = 0f;
                bullet.procCoefficient = 0.2f;
                bullet.stopperMask = LayerIndex.world.mask;
                bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                {
                    HealthComponent hc = h.hitHurtBox ? h.hitHurtBox.healthComponent : null;
                    // A hit counts as nonlethal when combined health exceeds this rev's damage
                    // value before the default handling applies it.
                    if (hc && hc.alive && hc.combinedHealth > b.damage) nonlethalHits++;
                    return BulletAttack.defaultHitCallback(b, ref h);
                };
                bullet.Fire();
                // Past 60 nonlethal hits the saw snaps. Against one target at 20 revs per second
                // that is about 3 s of revving; the break effect plays once past 40.
                if (nonlethalHits > 60) { Snap(); return; }
                if (nonlethalHits > 40 && !breaking) { breaking = true; BreakEffect(); }
            }
            void BreakEffect()
            {
                Ray r = GetAimRay();
                UkFx.Spawn("BreakParticleMetalSaw", r.GetPoint(1.5f * V1WeaponState.K));
                V1Sound.Play("ROUK_ZapperBreak", gameObject);
                Recoil(2f);
            }
            void Snap()
            {
                BreakEffect();
                // Snapping empties the whole saw pool and returns to main without throwing a saw.
                weapons.charges.Empty(WeaponCharges.Pool.ShotgunSaw);
                weapons?.NotifyAltFired();
                outer.SetNextStateToMain();
            }
            static Vector3 CameraUp(Vector3 forward)
            {
                Vector3 r = Vector3.Cross(Vector3.up, forward);
                if (r.sqrMagnitude <= 0.0001f) return Vector3.up;
                return Vector3.Cross(forward, r.normalized).normalized;
            }
            void Throw()
            {
                // Same volume curve as the core throw. The shotgun layer is floored at 0.5 volume.
                V1Sound.Play("ROUK_GrenadeLaunch", gameObject, Mathf.Sqrt(Mathf.Max(0f, 1f - force * force / 60f / 60f)));
                V1Sound.Play("Play_bandit2_m1_shotgun", gameObject, Mathf.Max(0.5f, force / 60f), Random.Range(0.75f, 0.85f), true);
                weapons?.NotifyAltFired();
                weapons.charges.ConsumeUnit(WeaponCharges.Pool.ShotgunSaw);
                Ray ray = GetAimRay();
                // Saw speed is (force + 10) * 1.5 * K: 15K on an instant release, 105K at full
                // charge.
                const float speed = 1.5f;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.chainsaw,
                    position = ray.origin + ray.direction * 0.5f,
                    rotation = Util.QuaternionSafeLookRotation(ray.direction),
                    owner = gameObject,
                    damage = Coef(SawDamage),
                    crit = RollCrit(),
                    force = 200f,
                    useSpeedOverride = true,
                    speedOverride = (force + 10f) * speed * V1WeaponState.K
                });
                outer.SetNextStateToMain();
            }
        }

        /// <summary>Hammer. The swing charges over half a second; releasing at full swing smashes with the meter's tier.</summary>
        public class Hammer : V1WeaponState
        {
            /// <summary>
            /// Set once the smash happens. After that the state only waits out cooldown.
            /// </summary>
            bool released;
            float cooldown;
            public override void OnEnter()
            {
                base.OnEnter();
                if (weapons) { weapons.hammerCharging = true; weapons.hammerSwing = 0f; }
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (!weapons) return;
                if (released)
                {
                    if (isAuthority && fixedAge >= cooldown) outer.SetNextStateToMain();
                    return;
                }
                // Swing fills at 2 per second scaled by attack speed, so 0.5 s at 1x. It is
                // mirrored into altCharge for display.
                weapons.hammerSwing = Mathf.MoveTowards(weapons.hammerSwing, 1f, Time.fixedDeltaTime * 2f * attackSpeedStat);
                weapons.altCharge = weapons.hammerSwing;
                // The smash needs authority, primary released, a full swing and weapons.gunReady.
                // Releasing early just keeps the swing full until those hold.
                if (!isAuthority || PrimaryDown || weapons.hammerSwing < 1f || !weapons.gunReady) return;
                // Release at full swing: smash, then wait out the cooldown before control returns.
                released = true;
                // Resetting fixedAge makes the cooldown, and the interrupt priority check, count
                // from the smash rather than from entry.
                fixedAge = 0f;
                cooldown = 0.5f / attackSpeedStat;
                Smash();
            }
            public override void OnExit()
            {
                if (weapons) { weapons.hammerCharging = false; weapons.hammerSwing = 0f; }
                base.OnExit();
            }
            void Smash()
            {
                weapons.hammerSwing = 0f;
                weapons.hammerCharging = false;
                // Pumps are consumed by the smash whether or not it hits anything.
                int pumps = weapons.pumpCount;
                weapons.pumpCount = 0;
                Ray ray = GetAimRay();
                int tier = weapons.hammerMeterTier;
                float reach = 8f * V1WeaponState.K;
                HurtBox hit = null;
                Vector3 point = ray.GetPoint(2.5f * V1WeaponState.K);
                TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
                float best = float.MaxValue;
                Vector3 center = ray.GetPoint(2.5f * V1WeaponState.K);
                float radius = 2.5f * V1WeaponState.K;
                // Searches a sphere of radius 2.5K centred 2.5K ahead. It keeps the live enemy
                // hurtbox whose closest point is nearest the aim origin with no world geometry in
                // between; the player's own body and same-team boxes are skipped.
                foreach (Collider c in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hb = c.GetComponent<HurtBox>();
                    if (!hb || !hb.healthComponent || hb.healthComponent.gameObject == gameObject) continue;
                    if (!hb.healthComponent.alive || hb.teamIndex == team) continue;
                    Vector3 closest = c.ClosestPoint(ray.origin);
                    if (Physics.Linecast(ray.origin, closest, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    float d = (closest - ray.origin).sqrMagnitude;
                    if (d < best) { best = d; hit = hb; point = closest; }
                }
                // The ground ray reaches 8K. With no enemy, point moves to the ground hit; with
                // neither, it stays 2.5K ahead.
                bool groundHit = Physics.Raycast(ray, out RaycastHit g, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (!hit && groundHit) point = g.point;

                // Own projectiles in the hammer's path: cores and rockets are reflected, saws boosted.
                HitOwnProjectiles(CrosshairRay());

                // A tier-0 hit still deals damage but counts as no strike. It gives no launch or
                // overheat, and hammerTier stays 0 for the recoil below.
                bool strike = hit && tier > 0;
                weapons.hammerTier = strike ? tier : 0;

                if (hit)
                {
                    float dmg = HammerDamage[tier];
                    // Aimed from the origin straight at the chosen point, with range reach + 2.
                    // Knockback is 3000, 6000 or 9000 by tier.
                    var bullet = MakeBullet(new Ray(ray.origin, (point - ray.origin).normalized), dmg, null, V1Assets.punchImpact);
                    bullet.maxDistance = reach + 2f;
                    bullet.radius = 1f;
                    bullet.force = 3000f + 3000f * tier;
                    bullet.procCoefficient = 1f;
                    bullet.Fire();
                    if (strike) // connected hit: launch backwards, keeping at least the current speed
                    {
                        // Speed is captured before the launch. If the launch leaves the player
                        // slower, velocity is reset to that old speed pointing back along the aim.
                        float atk = characterMotor ? characterMotor.velocity.magnitude : 0f;
                        // Backward launch strength is 300 * tier + 100: 400 at tier 1, 700 at tier
                        // 2.
                        v1?.LaunchUltrakill(-ray.direction * (300f * tier + 100f), 8f, 0f);
                        if (v1 && v1.motor.velocity.magnitude < atk) v1.motor.velocity = -ray.direction * atk;
                        // Tier 2 sets overheat at once. At tier 1, the count is checked before the
                        // increment, so the third hit while hammerYellows is 2 or more sets
                        // overheat, and each tier-1 hit restarts the 3 s timer.
                        if (tier == 2) { weapons.hammerOverheat = 7f; }
                        else { if (weapons.hammerYellows >= 2) weapons.hammerOverheat = 7f; weapons.hammerYellowTimer = 3f; weapons.hammerYellows++; }
                    }
                }
                else if (groundHit)
                {
                    int jumps = v1 ? v1.hammerJumps : 0;
                    // Ground launch is (100 * tier + 300) divided by (jumps + 3) / 3. For example,
                    // tier 0 with no prior jumps gives 300, while tier 2 after 3 jumps gives 500 /
                    // 2 = 250.
                    v1?.LaunchUltrakill(-ray.direction * ((100f * tier + 300f) / ((jumps + 3f) / 3f)), 8f, 0f);
                    if (v1) v1.hammerJumps++;
                }

                if (pumps > 0)
                {
                    // Blast origin sits 1K back from the impact point toward the player.
                    Vector3 origin = point - (point - ray.origin).normalized * 1f * V1WeaponState.K;
                    // Three pumps give the overpump blast. Otherwise, for example, tier 1 with 2
                    // pumps gives a radius of 8K and damage 8 * 0.5 * 2 = 8.
                    if (pumps >= 3)
                        Blast(origin, 9f * V1WeaponState.K, 10f, 7, 3000f);
                    else
                        Blast(origin, (pumps == 2 ? 8f : 4f) * V1WeaponState.K, HammerDamage[tier] * 0.5f * pumps, 9, 2000f, DamageType.Generic, false, false);
                }

                if (hit || groundHit) V1Sound.Play("Play_loader_m2_impact", gameObject);
                // Hit-stop by tier: 0.5 s at tier 2, 0.25 s at tier 1, 0.05 s at tier 0.
                if (hit) { V1Sound.Play("ROUK_ParryTink", gameObject); HitStop.TrueStop(tier == 2 ? 0.5f : tier == 1 ? BoostWindow : RevvingSawInterval); }
                V1Sound.Play(strike ? (tier == 2 ? "ROUK_HammerHitHeavy" : "ROUK_HammerHitMedium") : "ROUK_HammerHitLight", gameObject);
                // Recoil is 4, 6 or 8 depending on the recorded strike tier.
                Recoil(4f + 2f * weapons.hammerTier);
                weapons.NotifyPrimaryFired();
            }

            void HitOwnProjectiles(Ray ray)
            {
                float radius = 8f * V1WeaponState.K, reach = 2.5f * V1WeaponState.K;
                // Redirect target is the first world or entity hit along the crosshair within
                // 1000, else the point 1000 out.
                Vector3 aim = Physics.Raycast(ray, out RaycastHit rc, 1000f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)
                    ? rc.point : ray.GetPoint(1000f);
                bool boosted = false;
                V1RocketRider held = GetComponent<V1RocketRider>();
                // A rocket the player is riding is taken and fired as a beam before any loose
                // projectiles are checked.
                if (held && held.TakeRocket(out Vector3 heldPos)) RocketBeam(heldPos, aim);
                // Iterates a copy, so changes to the tracker's list during the loop do not disturb
                // enumeration.
                foreach (ProjectileController pc in new List<ProjectileController>(InstanceTracker.GetInstancesList<ProjectileController>()))
                {
                    if (!pc || pc.owner != gameObject) continue;
                    Vector3 d = pc.transform.position - ray.origin;
                    float along = Vector3.Dot(d, ray.direction);
                    // Keeps projectiles inside a cylinder along the ray, from 2.5K behind to 8K
                    // ahead, with radius 2.5K. Note that the locals named radius and reach hold
                    // the length and the width.
                    if (along < -reach || along > radius) continue;
                    if ((d - ray.direction * along).magnitude > reach) continue;   // skip projectiles off the hammer's axis
                    GameObject prefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
                    if (prefab == V1Projectiles.core || prefab == V1Projectiles.rocket)
                    {
                        // Reflect from the projectile itself, right in front of the player.
                        bool rocket = prefab == V1Projectiles.rocket;
                        Vector3 from = pc.transform.position;
                        Ray beam = new Ray(from, (aim - from).normalized);
                        // Beam runs from the projectile toward the aim point. The callback records
                        // the first hurtbox hit so the blast lands there, or at the aim point if
                        // nothing is hit.
                        var reflect = MakeBullet(beam, rocket ? 4f : 4f, V1Assets.tracerRevolverSuper, V1Assets.hitsparkHeavy);
                        reflect.radius = 1f;
                        Vector3? end = null;
                        reflect.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                        {
                            if (h.hitHurtBox && end == null) end = h.point;
                            return BulletAttack.defaultHitCallback(b, ref h);
                        };
                        reflect.Fire();
                        V1SelfLaunch sl = pc.GetComponent<V1SelfLaunch>();
                        if (sl) sl.disarmed = true;   // disarm the projectile's self-launch
                        if (rocket)
                            Blast(end ?? aim, 6f, 8f, 7, 4000f); // rocket detonates where it lands
                        else
                            Blast(end ?? aim, CoreShots.MediumRadius, 8f, 11, 4000f);
                        NetworkIdentity id = pc.GetComponent<NetworkIdentity>();
                        // Removal goes through a server message keyed by the projectile's network
                        // id. Projectiles without a NetworkIdentity are reflected but not removed
                        // by this call.
                        if (id) NetMessages.Send(new ServerDestroyProjectile
                        {
                            requester = characterBody.networkIdentity.netId,
                            projectile = id.netId
                        }, true);
                        V1Sound.Play("Play_loader_m2_impact", gameObject);
                        V1Sound.Play("ROUK_ParryTink", gameObject);
                        // Hit-stop applies once per reflected core or rocket, so several in range
                        // stack several calls.
                        HitStop.TrueStop(BoostWindow);
                    }
                    else if (prefab == V1Projectiles.chainsaw)
                        boosted = true;
                }
                // All saws found are boosted by one server request covering an 8K radius centred
                // 4K along the ray, limited to the owner's projectiles.
                if (boosted)
                {
                    NetMessages.Send(new ServerReflectProjectiles
                    {
                        owner = characterBody.networkIdentity.netId,
                        origin = ray.GetPoint(radius * 0.5f),
                        direction = (aim - ray.origin).normalized,
                        radius = radius,
                        ownOnly = true,
                        hitter = (int)HitType.Shotgun
                    }, true);
                    V1Sound.Play("Play_loader_m2_impact", gameObject);
                    V1Sound.Play("ROUK_ParryTink", gameObject);
                    HitStop.TrueStop(BoostWindow);
                }
            }

            /// <summary>
            /// Same beam, blast and feedback as a reflected rocket, but starting from the ridden
            /// rocket's position.
            /// </summary>
            void RocketBeam(Vector3 from, Vector3 aimPoint)
            {
                var bullet = MakeBullet(new Ray(from, (aimPoint - from).normalized), 4f, V1Assets.tracerRevolverSuper, V1Assets.hitsparkHeavy);
                bullet.radius = 1f;
                Vector3? end = null;
                bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                {
                    if (h.hitHurtBox && end == null) end = h.point;
                    return BulletAttack.defaultHitCallback(b, ref h);
                };
                bullet.Fire();
                Blast(end ?? aimPoint, 6f, 8f, 7, 4000f);
                V1Sound.Play("Play_loader_m2_impact", gameObject);
                V1Sound.Play("ROUK_ParryTink", gameObject);
                HitStop.TrueStop(BoostWindow);
            }
            public override InterruptPriority GetMinimumInterruptPriority()
            {
                // Stays uninterruptible by lower-priority states until the smash cooldown has
                // elapsed. Before the smash, released is false, so Skill priority holds throughout
                // the charge.
                return released && fixedAge >= cooldown ? InterruptPriority.Any : InterruptPriority.Skill;
            }
        }
    }
}
