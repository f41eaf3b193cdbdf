/*
 * Implements the three railcannon shots and the sniper zoom. FireRail is the shared shot: it
 * empties the railcannon charge, recoils, and hands the aim ray to one variant. Electric fires a
 * piercing hitscan bullet. Malicious fires a beam and then a blast where it lands. Screwdriver
 * traces a ballistic harpoon step by step, fires a bullet along the last traced segment, and
 * attaches a V1Drill to the first hurtbox hit. A second press goes through Screwpunch, which stops
 * that drill, hits the same target, and after the hit stop relaunches a flat punched harpoon that
 * passes through it.
 */
using R2API;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Visuals;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ROUK.Weapons.States
{
    /// <summary>V1's own damage flags: the electric railcannon's hit electrocutes, so V1Conductor
    /// takes it as electric.</summary>
    internal static class DamageTypes
    {
        public const DamageType ElectrocuteOnlyAlt = DamageType.Shock5s;
    }

    /// <summary>Railcannon states. Electric fires a piercing hitscan rail. Screwdriver launches a ballistic harpoon that drills the target it hits; a second press punches it off. Malicious fires a beam that explodes where it lands.</summary>
    public static class RailcannonStates
    {
        public const float ElectricDamage = 25f;
        public const float DrillImpactDamage = 3f;
        // 116 ticks at a fixed 50ms interval = 5.8s
        public const int DrillTicks = 116;
        public const float DrillInterval = 0.05f;
        /// <summary>
        /// Over all 116 ticks this adds up to about 17 damage coefficient, before any punch.
        /// </summary>
        public const float DrillTickDamage = 0.14655173f;
        public const float DrillDuration = 5.8f;
        public const float DrillTotalDamage = 20f;
        public const float DrillTickProc = 0.5f;
        /// <summary>
        /// Screwpunch adds the unticked remainder of the drill to this, so an early punch loses
        /// none of the drill's damage.
        /// </summary>
        public const float DrillPunchDamage = 9.379311f;
        public const int DrillHitStyle = 2;
        public const float DrillHealCap = 0.30f;
        public const float MaliciousBeamDamage = 8f;
        public const float MaliciousBlastDamage = 12f;
        public const float ElectricProc = 3f;
        public const float ScrewdriverProc = 5f;
        public const float MaliciousProc = 1f;
        public const float MaliciousRadius = 20.25f;
        public const float MaliciousDamage = 20f;
        const float HarpoonSpeed = 250f;
        const float Gravity = 40f;
        const float PunchedSpeed = 150f;
        const float MaxFlight = 5f;
        /// <summary>
        /// Seconds per integration step; with MaxFlight of 5 a flight is capped at 250 steps.
        /// </summary>
        const float Step = 0.02f;

        /// <summary>Ballistic harpoon flight: sweeps each step for terrain and for living enemy hurtboxes, and returns the last segment.</summary>
        static Ray Trace(V1WeaponState state, Ray ray, float speed, float gravity, out Vector3 end, out float flight)
        {
            // Speed and gravity are scaled by the motor scale, so the arc keeps its shape when the
            // player's scale changes.
            float scale = V1Motor.Scale;
            var pos = ray.origin;
            var vel = ray.direction * speed * scale;
            var accel = Vector3.down * gravity * scale;
            var body = state.Body;
            // Without a team component the shooter counts as the Player team, so enemy hurtboxes
            // are still told apart.
            var team = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            flight = 0f;
            while (flight < MaxFlight)
            {
                // Constant-acceleration step, p + v·t + ½·a·t². At speed 250 and scale 1 this
                // moves about 5 units per 0.02 s step.
                var next = pos + vel * Step + 0.5f * accel * Step * Step;
                var seg = next - pos;
                // A step with no motion must not produce a NaN direction.
                float mag = seg.magnitude;
                if (mag < 0.0001f)
                    break;
                var dir = seg / mag;
                var limit = float.MaxValue;
                // Terrain sets the first limit, so an enemy hurtbox only counts if it is nearer
                // than the wall.
                if (Physics.Raycast(pos, dir, out var hit, mag, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    limit = hit.distance;
                // Uses the same 0.8 radius as the bullet later fired along this segment, so the
                // trace and the hit agree. The shooter's own body and same-team hurtboxes are
                // skipped.
                foreach (var blow in Physics.SphereCastAll(pos, 0.8f, dir, mag, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    var hb = blow.collider.GetComponent<HurtBox>();
                    if (hb && hb.healthComponent && hb.healthComponent.alive && hb.healthComponent.body != body && hb.teamIndex != team && blow.distance < limit)
                        limit = blow.distance;
                }
                if (limit < float.MaxValue)
                {
                    end = pos + dir * limit;
                    // Only the fraction of the step actually flown is added. For example, a hit
                    // halfway along a 5-unit segment adds 0.01 s instead of 0.02 s.
                    flight += Step * (limit / mag);
                    // Returns only the final segment; the caller fires its bullet from this
                    // segment's start.
                    return new Ray(pos, dir);
                }
                pos = next;
                vel += accel * Step;
                flight += Step;
            }
            // If nothing is hit within MaxFlight, the last position becomes the end point and the
            // ray follows the current velocity.
            end = pos;
            return new Ray(pos, vel.normalized);
        }

        /// <summary>Fire a harpoon along a ballistic path. If it hits a hurtbox, a ticking drill starts on that target; when the harpoon effect is loaded it draws the flight instead of the tracer.</summary>
        internal static void LaunchHarpoon(V1WeaponState state, Ray aim, bool punched, Vector3 visualStart, HealthComponent passThrough = null)
        {
            if (!state.Body)
                return;
			bool harpoonFx = UkEffects.harpoon;
            // A punched harpoon flies at 150 with zero gravity, so it travels straight; a normal
            // shot arcs at 250 under gravity 40.
            var ray = Trace(state, aim, punched ? PunchedSpeed : HarpoonSpeed, punched ? 0f : Gravity, out var end, out float flight);
            // With the harpoon effect loaded, the tracer and hitspark are null, because the effect
            // draws the flight instead.
            var bullet = state.MakeBullet(ray, DrillImpactDamage, harpoonFx ? null : V1Assets.tracerRailMalicious, harpoonFx ? null : V1Assets.hitsparkHeavy);
            // The extra unit lets the bullet reach a surface lying exactly at the traced end.
            bullet.maxDistance = Vector3.Distance(ray.origin, end) + 1f;
            bullet.radius = 0.8f;
            bullet.procCoefficient = ScrewdriverProc;
            HurtBox hitBox = null;
            Vector3? point = null;
            // Records only the first hurtbox and the first hit point, then defers to the default
            // damage handling.
            bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
            {
                if (hit.hitHurtBox && !hitBox)
                    hitBox = hit.hitHurtBox;
                point ??= hit.point;
                return BulletAttack.defaultHitCallback.Invoke(b, ref hit);
            };
            // The punched harpoon skips hits on the health component it was just punched through,
            // and filters everything else normally.
            if (passThrough)
                bullet.filterCallback = (BulletAttack b, ref BulletAttack.BulletHit h) => !h.hitHurtBox || h.hitHurtBox.healthComponent != passThrough ? BulletAttack.DefaultFilterCallback.Invoke(b, ref h) : false;
            bullet.sniper = true;
            bullet.Fire();
            // The drill is attached to the shooter's object and ticks 116 times at 0.05 s with
            // crit rolled once now.
            if (hitBox)
                state.Go.AddComponent<ROUK.Projectiles.V1Drill>().Begin(state.Body, hitBox, state.Coef(DrillTickDamage), DrillTicks, state.Crit(), DrillInterval);
            if (harpoonFx)
            {
                // genericFloat carries the drill duration only when something was hit. scale is
                // the flight time, clamped to at least 0.01. genericUInt marks punched flights.
                var fx = new EffectData { start = visualStart, origin = point ?? end, genericFloat = hitBox ? DrillDuration : 0f, scale = Mathf.Max(flight, 0.01f), genericUInt = punched ? 1u : 0u };
                if (hitBox)
                    fx.SetHurtBoxReference(hitBox);
                EffectManager.SpawnEffect(UkEffects.harpoon, fx, true);
            }
        }

        /// <summary>Second screwdriver press: stop the drill, punch the drilled target with the remaining tick damage, then after the hit stop launch a punched harpoon that passes through it.</summary>
        internal static void Screwpunch(V1WeaponState state, V1Drill drill)
        {
			var target = drill ? drill.target : null;
			if (!target || !target.healthComponent || !state.Body)
				return;
			// Read before Stop, so the punch uses the number of ticks still pending at the moment
			// of the press.
			int left = drill.ticksLeft;
			drill.Stop();
			// The punch is reported to the arm controller as a parry.
			state.Go.GetComponent<V1ArmController>()?.NotifyParry(true, false, false);
			var origin = state.CrosshairRay().origin;
			var dir = (target.transform.position - origin).normalized;
            // For example, with 58 ticks left the damage is 9.379311 + 58 × 0.14655173 ≈ 17.88.
            var bullet = state.MakeBullet(new Ray(origin, dir), DrillPunchDamage + left * DrillTickDamage, null, V1Assets.hitsparkHeavy);
			bullet.maxDistance = (target.transform.position - origin).magnitude + 2f;
			bullet.radius = 1f;
			bullet.force = 1500f;
			bullet.smartCollision = false;
			// A zero stopper mask means nothing stops the bullet. The filter below then limits
			// hits to the drilled target's health component, so terrain and other bodies along the
			// line are ignored.
			bullet.stopperMask = 0;
			bullet.procCoefficient = 1f;
			var hc = target.healthComponent;
			bullet.filterCallback = (BulletAttack b, ref BulletAttack.BulletHit h) => h.hitHurtBox && h.hitHurtBox.healthComponent == hc;
			DamageAPI.AddModdedDamageType(bullet, ItemCompat.DrillPunch);
			bullet.Fire();
            // Runs after the hit stop, with a fresh crosshair ray. It passes hc so the new harpoon
            // flies through the target it just punched.
            HitStop.AfterStop(() =>
            {
                if (!state.Body)
                    return;
                var aim = state.CrosshairRay();
                LaunchHarpoon(state, aim, true, aim.origin + aim.direction * 1f, hc);
            });
        }
        /// <summary>
        /// Returns the distance to the nearest living hurtbox of another team within a 1-radius
        /// sweep, or float.MaxValue if there is none.
        /// </summary>
        static float EnemyDistance(Ray ray, float distance, TeamIndex team)
        {
            float d = float.MaxValue;
            foreach (var h in Physics.SphereCastAll(ray, 1f, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hb = h.collider.GetComponent<HurtBox>();
                if (hb && hb.healthComponent && hb.healthComponent.alive && hb.teamIndex != team && h.distance < d)
                    d = h.distance;
            }
            return d;
        }

        /// <summary>Shared railcannon shot: empties the charge, recoils, fires the variant's beam and pushes the player back while airborne.</summary>
        public abstract class FireRail : V1FireState
        {
            protected override float BaseDuration => 0.8f;
            protected abstract void FireRailBeam(Ray ray);

            protected override void OnFire()
            {
                weapons.charges.Empty(WeaponCharges.Pool.Railcannon);
                if (!UkEffects.railBeam)
                    Muzzleflash(V1Assets.muzzleRail);
                Recoil(8f);
                FireRailBeam(GetAimRay());
                // When airborne, the player is pushed back along the aim ray, scaled by K. On the
                // ground nothing is applied.
                if (v1 && !v1.grounded)
                    v1.motor.velocity -= GetAimRay().direction * 10f * V1WeaponState.K;
            }
        }

        public class FireElectric : FireRail
        {
            protected override void FireRailBeam(Ray ray)
            {
                V1Sound.Play("Play_railgunner_R_fire", gameObject);
                // d is the distance to the first terrain hit, or 1000 if the ray meets no terrain.
                float d = Physics.Raycast(ray, out var h, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.distance : 1000f;
                CoreShots.OnBeam(this, ray, d, true, d, null, ray.origin, false, true);
                // When TryCoin returns true the shot is already handled, so no normal bullet is
                // fired.
                if (RevolverStates.TryCoin(this, ray, d, ElectricDamage, 999, V1Assets.tracerRail, RevolverStates.BeamKind.Rail, DamageTypes.ElectrocuteOnlyAlt, ElectricProc))
                    return;
                var b = MakeBullet(ray, ElectricDamage, V1Assets.tracerRail, UkEffects.railHit ? UkEffects.railHit : V1Assets.impactRail);
                MakePiercing(b);
                b.radius = 1.2f;
                b.force = 5000f;
                b.sniper = true;
                b.procCoefficient = ElectricProc;
                // Carries the electrocute flag so the hit reads as electric.
                b.damageType = new DamageTypeCombo(DamageTypes.ElectrocuteOnlyAlt, DamageTypeExtended.Generic, DamageSource.Primary);
                b.Fire();
            }
        }

        public class FireScrewdriver : FireRail
        {
            protected override void FireRailBeam(Ray aim)
            {
                V1Sound.Play("Play_railgunner_R_fire", gameObject);
                LaunchHarpoon(this, aim, false, GunMuzzle());
            }
        }

        public class FireMalicious : FireRail
        {
            protected override void FireRailBeam(Ray ray)
            {
				// The base railcannon sound plays only when Unity audio is off; the three custom
				// sounds always play.
				if (!V1Sound.unityAudio)
					V1Sound.Play("Play_railgunner_R_fire", gameObject);
				V1Sound.Play("ROUK_RailMaliciousFire", gameObject);
				V1Sound.Play("ROUK_RailMaliciousBoom", gameObject);
				V1Sound.Play("ROUK_RailMaliciousBoomHigh", gameObject);
			float d = Physics.Raycast(ray, out var h, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.distance : 1000f;
			// Terrain distance and nearest-enemy distance are passed separately. A true result
			// ends the shot before any bullet or blast.
			if (CoreShots.OnBeam(this, ray, d, false, EnemyDistance(ray, d, teamComponent.teamIndex), V1Assets.tracerRailMalicious, GunMuzzle(), true, true))
				return;
			// The coin path is given a callback that makes the same blast at wherever its beam
			// ends.
			if (RevolverStates.TryCoin(this, ray, d, MaliciousBeamDamage, 1, V1Assets.tracerRailMalicious, RevolverStates.BeamKind.Malicious, null, MaliciousProc, end => Blast(end, MaliciousRadius * V1WeaponState.K, MaliciousBlastDamage, BlastEffects.Huge, 4000f)))
                    return;
                var beam = MakeBullet(ray, MaliciousBeamDamage, V1Assets.tracerRailMalicious, UkEffects.railBeamMalicious ? null : V1Assets.impactRail);
                beam.radius = 1f;
                beam.procCoefficient = MaliciousProc;
                beam.sniper = true;
                Vector3? point = null;
                beam.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
                {
                    point ??= hit.point;
                    return BulletAttack.defaultHitCallback.Invoke(b, ref hit);
                };
                beam.Fire();
                // If the beam hit nothing, the blast falls back to the first terrain point along
                // the ray. With neither, no blast happens.
                if (!point.HasValue && Physics.Raycast(ray, out var anyHit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    point = anyHit.point;
                if (point.HasValue)
                    Blast(point.Value, MaliciousRadius * V1WeaponState.K, MaliciousBlastDamage, BlastEffects.Huge, 4000f);
            }
        }

        /// <summary>Sniper zoom held while RMB is down: eases the zoom in and clears it on exit.</summary>
        public class Zoom : V1WeaponState
        {
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (weapons)
                    weapons.zoomAmount = Mathf.MoveTowards(weapons.zoomAmount, 1f, Time.fixedDeltaTime * 6f);
                // Only the authority releases the state when the secondary button is let go.
                if (isAuthority && !SecondaryDown)
                    outer.SetNextStateToMain();
            }

            public override void OnExit()
            {
                // Zoom resets to zero at once on exit, whatever the reason for leaving the state.
                if (weapons)
                    weapons.zoomAmount = 0f;
                base.OnExit();
            }

            /// <summary>
            /// Any interrupt may replace the zoom, so other actions are never blocked by it.
            /// </summary>
            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Any;
        }
    }
}
