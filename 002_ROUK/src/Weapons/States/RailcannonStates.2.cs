/*
 * Fires the three railcannon variants and the scope zoom. Every shot goes through FireRail, which
 * empties the railcannon charge, applies recoil and airborne knockback, then calls the variant's
 * beam. Electric and malicious beams first measure the distance to a wall, let a core or coin on
 * the ray take the shot through CoreShots and RevolverStates.TryCoin, and only otherwise fire a
 * BulletAttack. The screwdriver instead simulates a falling harpoon, fires a short bullet along
 * the final segment of its path, and attaches a V1Drill to the first hurtbox struck.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Enemies.States;
using ROUK.Networking;
using ROUK.Projectiles;
using ROUK.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Weapons.States {
	/// <summary>Railcannon variants: electric beam, screwdriver harpoon and malicious beam.</summary>
	public static class RailcannonStates {
		public const float ElectricDamage = 40f;
		public const float DrillImpactDamage = 3f;
		public const float DrillTickDamage = 1.7f;
		/// <summary>
		/// Drill damage is dealt in DrillTicks ticks spread evenly over DrillDuration, which gives
		/// a 0.58 s interval.
		/// </summary>
		public const int DrillTicks = 10;
		public const float DrillDuration = 5.8f;
		public const float DrillTotalDamage = 20f;
		public const float MaliciousBeamDamage = 11.2f;
		public const float MaliciousBlastDamage = 16.8f;
		public const float ElectricProc = 3f;
		public const float ScrewdriverProc = 1f;
		public const float MaliciousProc = 5f;
		public const float MaliciousRadius = 20.25f;
		public const float MaliciousDamage = 28f;

		private static bool EnemyWithin(Ray ray, float distance, TeamIndex team) {
			// Sweeps a sphere of radius 1 and counts trigger colliders, so hurtboxes set up as
			// triggers are found too. Any live hurtbox on another team returns true.
			foreach(RaycastHit hit in Physics.SphereCastAll(ray, 1f, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
				HurtBox box = hit.collider.GetComponent<HurtBox>();
				if(box && box.healthComponent && box.healthComponent.alive && box.teamIndex != team) return true;
			}
			return false;
		}

		/// <summary>Shared railcannon shot: empties the charge, 0.8 s duration.</summary>
		public abstract class FireRail : V1FireState {
			protected override float BaseDuration { get { return 0.8f; } }
			protected override void OnFire() {
				weapons.charges.Empty(WeaponCharges.Pool.Railcannon);
				// base flash unless a custom beam effect is loaded
				if(!UkEffects.railBeam) Muzzleflash(V1Assets.muzzleRail);
				Recoil(8f);
				FireRailBeam(GetAimRay());
				// in the air the shot pushes back against the aim
				if(v1 && !v1.grounded) {
					// The push is subtracted along the aim direction, so shooting downward in the
					// air lifts the player.
					v1.motor.velocity -= GetAimRay().direction * 10f * K;
				}
			}
			protected abstract void FireRailBeam(Ray ray);
		}

		public class FireElectric : FireRail {
			protected override void FireRailBeam(Ray ray) {
				V1Sound.Play("Play_railgunner_R_fire", gameObject);
				// cores on the beam's path detonate first
				float wallElectric = Physics.Raycast(ray, out RaycastHit wallHit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wallHit.distance : 1000f;
				ProjectileController coreElectric = CoreShots.FindOnRay(gameObject, ray, wallElectric, out float _);
				// Detonating a core does not end the shot: the beam still goes on to coins or a
				// bullet.
				if(coreElectric) CoreShots.Detonate(this, coreElectric, false);
				if(RevolverStates.TryCoin(this, ray, wallElectric, ElectricDamage, 999, V1Assets.tracerRail, RevolverStates.BeamKind.Rail, DamageType.Shock5s, ElectricProc, null))
					return;
				BulletAttack bullet = MakeBullet(ray, ElectricDamage, V1Assets.tracerRail, UkEffects.railHit ? UkEffects.railHit : V1Assets.impactRail);
				// The beam pierces, so every target along it takes the 40x coefficient.
				MakePiercing(bullet);
				bullet.radius = 1.2f;
				bullet.force = 5000f;
				bullet.procCoefficient = ElectricProc;
				bullet.damageType = new DamageTypeCombo(DamageType.Shock5s, default, DamageSource.Primary);
				bullet.Fire();
			}
		}

		/// <summary>The harpoon follows a gravity-dropped arc; the first enemy it strikes gets drilled.</summary>
		public class FireScrewdriver : FireRail {
			const float HarpoonSpeed = 250f;
			const float Gravity = 40f;
			const float MaxFlight = 5f;
			const float Step = 0.02f;

			Ray Trace(Ray ray, out Vector3 end, out float flight) {
				Vector3 position = ray.origin;
				// Speed and gravity scale with K, so the arc keeps its shape at any world scale.
				Vector3 velocity = ray.direction * HarpoonSpeed * K;
				Vector3 gravityAccel = Vector3.down * Gravity * K;
				int team = (int)base.teamComponent.teamIndex;
				flight = 0f;
				// Steps of 0.02 s for at most 5 s give at most 250 segments, each advanced by p +
				// v·dt + ½·a·dt².
				while(flight < MaxFlight) {
					Vector3 next = position + velocity * Step + 0.5f * gravityAccel * Step * Step;
					Vector3 segment = next - position;
					float distance = segment.magnitude;
					// A segment this short cannot be traced, so the loop ends and the last
					// position is used.
					if(distance < 0.0001f) break;
					Vector3 dir = segment / distance;
					// first solid in travel order
					float hitDistance = float.MaxValue;
					if(Physics.Raycast(position, dir, out RaycastHit wallHit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
						hitDistance = wallHit.distance;
					foreach(RaycastHit hit in Physics.SphereCastAll(position, 0.8f, dir, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
						HurtBox box = hit.collider.GetComponent<HurtBox>();
						if(!box || !box.healthComponent || !box.healthComponent.alive) continue;
						if(box.healthComponent.body == base.characterBody) continue;
						// The shooter, dead targets and allies never stop the harpoon; walls and
						// enemies compete for the nearest hit along the segment.
						if((int)box.teamIndex == team) continue;
						if(hit.distance < hitDistance) hitDistance = hit.distance;
					}
					if(hitDistance < float.MaxValue) {
						end = position + dir * hitDistance;
						// Flight time gains only the fraction of the step actually flown, for
						// example half a step for a hit midway.
						flight += Step * (hitDistance / distance);
						// The returned ray starts at the segment's start, not at the muzzle, so
						// the bullet covers only the final stretch of the arc.
						return new Ray(position, dir);
					}
					position = next;
					velocity += gravityAccel * Step;
					flight += Step;
				}
				end = position;
				// With no hit in 5 s, the ray starts at the last simulated point and follows the
				// final velocity.
				return new Ray(position, velocity.normalized);
			}

			protected override void FireRailBeam(Ray aim) {
				V1Sound.Play("Play_railgunner_R_fire", gameObject);
				bool linked = (bool)UkEffects.harpoon;
				Ray ray = Trace(aim, out Vector3 end, out float length);
				// unlinked keeps the plain tracer and hit sparks
				BulletAttack bullet = MakeBullet(ray, DrillImpactDamage, linked ? null : V1Assets.tracerRailMalicious, linked ? null : V1Assets.hitsparkHeavy);
				// One unit past the traced end so the bullet reaches the hit point.
				bullet.maxDistance = Vector3.Distance(ray.origin, end) + 1f;
				bullet.radius = 0.8f;
				bullet.procCoefficient = 1f;
				RoR2.HurtBox hitBox = null;
				Vector3? point = null;
				bullet.hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit hit) {
					// Only the first hurtbox struck is kept, so at most one target is drilled.
					if(hit.hitHurtBox && !hitBox) hitBox = hit.hitHurtBox;
					point ??= hit.point;
					return BulletAttack.defaultHitCallback(b, ref hit);
				};
				bullet.Fire();
				// Each of the 10 ticks deals Coef(1.7), with one crit roll shared by all ticks.
				if(hitBox) gameObject.AddComponent<V1Drill>().Begin(characterBody, hitBox, Coef(DrillTickDamage), DrillTicks, RollCrit(), DrillDuration / DrillTicks);
				if(linked) {
					EffectData data = new EffectData {
						start = GunMuzzle(),
						origin = point ?? end,
						genericFloat = hitBox ? DrillDuration : 0f,
						scale = Mathf.Max(length, 0.01f)
					};
					if(hitBox) data.SetHurtBoxReference(hitBox);
					EffectManager.SpawnEffect(UkEffects.harpoon, data, true);
				}
			}
		}

		/// <summary>Malicious beam: a single-target beam that ends in a blast at the first point it strikes.</summary>
		public class FireMalicious : FireRail {
			protected override void FireRailBeam(Ray ray) {
				if(!V1Sound.unityAudio) V1Sound.Play("Play_railgunner_R_fire", gameObject);
				V1Sound.Play("ROUK_RailMaliciousFire", gameObject);
				V1Sound.Play("ROUK_RailMaliciousBoom", gameObject);
				V1Sound.Play("ROUK_RailMaliciousBoomHigh", gameObject);
				float wallMalicious = Physics.Raycast(ray, out RaycastHit wallHit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wallHit.distance : 1000f;
				ProjectileController coreMalicious = CoreShots.FindOnRay(gameObject, ray, wallMalicious, out float coreDistance);
				// a core with no coin or enemy in front of it is detonated directly
				if(coreMalicious && !V1Coin.FindOnRay(ray, coreDistance, out float _) && !EnemyWithin(ray, coreDistance, base.teamComponent.teamIndex)) {
					if(V1Assets.tracerRailMalicious)
						EffectManager.SpawnEffect(V1Assets.tracerRailMalicious, new EffectData {
							origin = coreMalicious.transform.position,
							start = GunMuzzle()
						}, true);
					CoreShots.Detonate(this, coreMalicious, true);
					return;
				}
				if(RevolverStates.TryCoin(this, ray, wallMalicious, MaliciousBeamDamage, 1, V1Assets.tracerRailMalicious, RevolverStates.BeamKind.Malicious, null, MaliciousProc, delegate (Vector3 p) {
					// A beam redirected by a coin blasts where the coin path reports its point.
					Blast(p, MaliciousRadius * K, MaliciousBlastDamage, 3, 4000f, DamageType.Generic, true, true, MaliciousProc);
				})) return;
				// Not made piercing: the callback keeps only the first point, and the blast lands
				// there.
				BulletAttack bullet = MakeBullet(ray, MaliciousBeamDamage, V1Assets.tracerRailMalicious, UkEffects.railBeamMalicious ? null : V1Assets.impactRail);
				bullet.radius = 1f;
				bullet.procCoefficient = MaliciousProc;
				// the blast fires at the struck point, or at the world when the beam hits nothing
				Vector3? point = null;
				bullet.hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit hit) {
					point ??= hit.point;
					return BulletAttack.defaultHitCallback(b, ref hit);
				};
				bullet.Fire();
				// A beam that hit no entity still blasts at the first world surface within 1000
				// units; if there is none, no blast happens.
				if(point == null && Physics.Raycast(ray, out RaycastHit hitWorld, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) point = hitWorld.point;
				if(point != null) Blast(point.Value, MaliciousRadius * K, MaliciousBlastDamage, 3, 4000f, DamageType.Generic, true, true, MaliciousProc);
			}
		}

		public class Zoom : V1WeaponState {
			public override void FixedUpdate() {
				base.FixedUpdate();
				// Zoom rises at 6 per second, so it reaches full in about 0.17 s, and drops
				// straight back to 0 on exit.
				if(weapons) weapons.zoomAmount = Mathf.MoveTowards(weapons.zoomAmount, 1f, Time.fixedDeltaTime * 6f);
				if(isAuthority && !SecondaryDown) outer.SetNextStateToMain();
			}
			public override void OnExit() {
				if(weapons) weapons.zoomAmount = 0f;
				base.OnExit();
			}
			public override EntityStates.InterruptPriority GetMinimumInterruptPriority() {
				return EntityStates.InterruptPriority.Any;
			}
		}
	}
}
