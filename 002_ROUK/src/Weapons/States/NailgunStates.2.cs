/*
 * Runs the nailgun and sawblade launcher primaries, their heatsink-driven alt (Overheat), and the
 * magnet and zapper throws, as entity states over a shared V1WeaponController. Fire reads heat,
 * burnout and charge pools from that controller, adds FireRate's delay to its nailFireCooldown
 * after each shot, and fires through FireBullet. Overheat either spends a heatsink on one heated
 * sawblade or sets nailBurnout and hands control to Fire. Fire sets nailFiring for as long as it
 * runs, and each state gates projectile spawning and charge use on authority.
 */
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Networking;
using ROUK.Projectiles;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Weapons.States {
	/// <summary>Nailgun and sawblade launcher. Heat mechanics are identical; sawblades use slower base RoF.</summary>
	public static class NailgunStates {
		public const float NailDamage = 0.35f;
		public const float SawbladeDamage = 0.75f;
		public const float SuperSawDamage = 8f;

		/// <summary>Delay between shots in hundredths of a second, before attack speed.</summary>
		public static float FireRate(V1WeaponController w, WeaponDef d) {
			bool saw = d.type == WeaponType.SawbladeLauncher;
			float baseRate = saw ? 24f : 4f;
			float heat = w.nailHeat;
			if(d.variant != WeaponVariant.Green) return baseRate + 3.5f - heat * 3.5f;
			if(w.nailBurnout)
				return saw ? 3f : baseRate - 2.5f;
			if(w.charges.HasUnit(WeaponCharges.Pool.Heatsinks)) {
				return heat < 0.5f ? baseRate : baseRate + (heat - 0.5f) * (saw ? 65f : 7f);
			}
			return baseRate + (saw ? 50f : 10f);
		}

		private static void FireBullet(V1WeaponState state, GameObject prefab, float coefficient, float spread, bool hot) {
			Ray ray = state.AimRayPublic();
			Quaternion rotation = Util.QuaternionSafeLookRotation(ray.direction);
			// Pitch and yaw are each drawn in ±spread/3 degrees, so a spread of 20 scatters up to
			// about 6.7 degrees per axis.
			if(spread > 0f) rotation *= Quaternion.Euler(Random.Range(-spread, spread) / 3f, Random.Range(-spread, spread) / 3f, 0f);
			ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
				projectilePrefab = prefab,
				position = ray.origin + ray.direction * 0.5f,
				rotation = rotation,
				owner = state.Go,
				damage = state.Coef(coefficient),
				crit = state.Crit(),
				force = 40f,
				useSpeedOverride = true,
				speedOverride = 200f * V1Config.WorldScale.Value,
				damageTypeOverride = hot ? new DamageTypeCombo(DamageType.IgniteOnHit, default, DamageSource.Primary) : (DamageTypeCombo?)null
			});
		}

		public class Fire : V1WeaponState {
			WeaponDef def;
			bool saw;
			bool shotSuccessfully;
			public override void OnEnter() {
				base.OnEnter();
				def = weapons ? weapons.active : null;
				saw = def != null && def.type == WeaponType.SawbladeLauncher;
				if(weapons) weapons.nailFiring = true;
			}
			public override void OnExit() {
				if(weapons) weapons.nailFiring = false;
				base.OnExit();
			}
			public override void FixedUpdate() {
				base.FixedUpdate();
				// Switching to another weapon mid-stream ends the state, and so does losing the
				// controller.
				if(!weapons || def == null || weapons.active != def) {
					if(isAuthority) outer.SetNextStateToMain();
					return;
				}
				if(!isAuthority) return;
				// A nailgun in burnout keeps firing with the trigger released, while a saw
				// launcher still stops on release.
				bool burnout = weapons.nailBurnout && !saw;
				if(!PrimaryDown && !burnout) {
					outer.SetNextStateToMain();
					return;
				}
				// At most three shots per tick catch up on elapsed cooldown, and each adds its
				// delay in seconds (hundredths / 100 / attack speed, floored at 0.005). For
				// example, a rate of 4 at attack speed 2 adds 0.02 per shot.
				for(int i = 0; i < 3 && weapons.nailFireCooldown <= 0f; i++) {
					float rate = FireRate(weapons, def) / 100f / attackSpeedStat;
					weapons.nailFireCooldown += Mathf.Max(rate, 0.005f);
					Shoot();
				}
			}
			private void Shoot() {
				V1WeaponController w = weapons;
				bool green = def.variant == WeaponVariant.Green;
				bool burn = w.nailBurnout;
				bool heats = w.charges.HasUnit(WeaponCharges.Pool.Heatsinks);
				if(def.variant == WeaponVariant.OG) {
					WeaponCharges.Pool pool = saw ? WeaponCharges.Pool.Sawblades : WeaponCharges.Pool.Nails;
					// When the pool is empty, the miss still pays a full delay. The first dry shot
					// after a hit plays the last-shot sound and later ones the empty click.
					if(!w.charges.HasUnit(pool)) {
						w.nailFireCooldown += FireRate(w, def) / 100f / attackSpeedStat;
						V1Sound.Play(shotSuccessfully ? "ROUK_NailLastShot" : "ROUK_NailNoAmmo", gameObject);
						shotSuccessfully = false;
						return;
					}
					w.charges.ConsumeUnit(pool);
					w.charges.BlockRegen(pool, 0.5f);
				}
				shotSuccessfully = true;
				w.NotifyPrimaryFired();
				if(saw) {
					V1Sound.Play("Play_MULT_m1_sawblade_start#SawShot", gameObject);
					// Green saws with a heatsink get no spread until heat passes 0.25, then spread
					// grows to 45 degrees. Without a heatsink, spread is a fixed 45.
					float spread = green ? (heats ? Mathf.Lerp(0f, 45f, Mathf.Max(0f, w.nailHeat - 0.25f)) : 45f) : 0f;
					// Damage scales from 3x when cold down to 1x at full heat.
					float coef = green && heats ? Mathf.Lerp(3f, 1f, w.nailHeat) : 1f;
					FireBullet(this, V1Projectiles.saw, SawbladeDamage * coef, spread, false);
					// Each such shot adds 0.125 heat, so eight shots take a cold launcher to the
					// cap of 1.
					if(green && heats) w.nailHeat = Mathf.MoveTowards(w.nailHeat, 1f, 0.125f);
					Recoil(0.6f);
				} else {
					if(burn) V1Sound.Play("Play_MULT_m1_smg_shoot", gameObject, 1f, 2f, true);
					else if(green && !heats) V1Sound.Play("Play_MULT_m1_smg_shoot", gameObject, 10f / 26f, SawbladeDamage, true);
					else V1Sound.Play("Play_MULT_m1_smg_shoot", gameObject);
					float spread = (green ? 20f : 10f) * (burn ? 2f : 1f);
					// Burnout nails use the heated prefab, deal 1.5x damage and ignite.
					FireBullet(this, burn ? V1Projectiles.nailHeated : V1Projectiles.nail, NailDamage * (burn ? 1.5f : 1f), spread, burn);
					Recoil(burn ? 0.4f : 0.25f);
				}
				Muzzleflash(V1Assets.muzzleSmall);
			}
			public override EntityStates.InterruptPriority GetMinimumInterruptPriority() {
				return EntityStates.InterruptPriority.Any;
			}
		}

		/// <summary>
		/// Behaves exactly as Fire; saw handling comes from the active weapon's type, not from this
		/// class.
		/// </summary>
		public class FireSawblade : Fire { }

		public class ThrowMagnet : V1WeaponState {
			public override void OnEnter() {
				base.OnEnter();
				V1Sound.Play("Play_engi_M2_throw", gameObject);
				weapons?.NotifyAltFired();
				if(!isAuthority) return;
				// Only the authority spends the magnet charge and spawns the zero-damage magnet.
				weapons.charges.ConsumeUnit(WeaponCharges.Pool.Magnets);
				Ray ray = GetAimRay();
				ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
					projectilePrefab = V1Projectiles.magnet,
					position = ray.origin,
					rotation = Util.QuaternionSafeLookRotation(ray.direction),
					owner = gameObject,
					damage = 0f,
					useSpeedOverride = true,
					speedOverride = 100f * K
				});
				outer.SetNextStateToMain();
			}
		}

		public class Overheat : V1WeaponState {
			public override void OnEnter() {
				base.OnEnter();
				V1WeaponController w = weapons;
				WeaponDef d = w ? w.active : null;
				bool saw = d != null && d.type == WeaponType.SawbladeLauncher;
				// Does nothing unless there is a heatsink, heat is at least 0.1 and no burnout is
				// running.
				if(!w || w.nailBurnout || w.nailHeat < 0.1f || !w.charges.HasUnit(WeaponCharges.Pool.Heatsinks)) {
					if(isAuthority) outer.SetNextStateToMain();
					return;
				}
				w.NotifyAltFired();
				// sawblade alt fires a heated sawblade; the nailgun's alt starts the burnout.
				if(saw) {
					V1Sound.Play("Play_MULT_m1_sawblade_start#SawShot", gameObject, 1f, 0.8f);
					V1Sound.Play("ROUK_SawShotHeated", gameObject);
					if(isAuthority) {
						w.charges.ConsumeUnit(WeaponCharges.Pool.Heatsinks);
						// Overwrites, rather than adds to, the cooldown, so the next regular shot
						// waits one full current delay.
						w.nailFireCooldown = FireRate(w, d) / 100f / attackSpeedStat;
						FireBullet(this, V1Projectiles.sawHeated, SuperSawDamage, 0f, true);
						Recoil(2f);
					}
				} else {
					V1Sound.Play("Play_MULT_R_variant_activate", gameObject);
					if(isAuthority) {
						w.charges.ConsumeUnit(WeaponCharges.Pool.Heatsinks);
						w.nailBurnout = true;
						// Clearing the cooldown lets Fire shoot on its very first tick.
						w.nailFireCooldown = 0f;
						outer.SetNextState(new Fire());
						return;
					}
				}
				if(isAuthority) outer.SetNextStateToMain();
			}
		}

		/// <summary>Zapper alt fire.</summary>
		public class ShootZapper : V1WeaponState {
			public override void OnEnter() {
				base.OnEnter();
				V1Sound.Play("Play_engi_M2_throw", gameObject);
				weapons?.NotifyAltFired();
				if(!isAuthority) return;
				Ray ray = GetAimRay();
				ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
					projectilePrefab = V1Projectiles.zapper,
					position = ray.origin,
					rotation = Util.QuaternionSafeLookRotation(ray.direction),
					owner = gameObject,
					damage = damageStat,
					crit = RollCrit(),
					force = 0f
				});
				// A zapper shot deals the full damage stat, then locks the weapon for 0.3 s in
				// Cooldown.
				outer.SetNextState(new Cooldown {
					duration = 0.3f
				});
			}
		}
	}
}
