using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Projectiles;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Weapons.States
{
	public static class RevolverStates
	{
		public const float Damage = 3f;
		public const float PierceDamage = 6f;
		public const float SharpDamage = 4.5f;
		public const float SlabDamage = 4.5f;
		public const float SlabPierceDamage = 10f;
		public const float CoinBonusPerChain = 0.5f;

		// Core beam: raycast to the first world surface, detonate a projectile lying on the line, else
		// try a coin on the line, else fire straight. With ricochets left, a shot that stops on a wall
		// bounces off it toward the best target.
		internal static void FireBeam(V1WeaponState state, Ray ray, float coefficient, int pierce, GameObject tracer,
			int wallRicochets = 0, BeamKind kind = BeamKind.Normal)
		{
			CharacterBody self = state.Body;
			float dist = Physics.Raycast(ray, out RaycastHit wall, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wall.distance : 1000f;
			ProjectileController proj = CoreShots.FindOnRay(state.Go, ray, dist, out float projAt);
			// A projectile only takes the round when no coin lies before it, and either the shot
			// pierces or the projectile is nearer than the first enemy.
			if (proj && !V1Coin.FindOnRay(ray, projAt, out _) && (pierce > 1 || projAt < FirstStop(ray, self)))
			{
				// A piercing shot pops whatever it crosses; otherwise the nearest projectile takes the round.
				CoreShots.Detonate(state, proj, false);
				if (pierce <= 1)
				{
					SpawnTracer(tracer, state.Go, ray.origin, proj.transform.position);
					return;
				}
			}
			if (TryCoin(state, ray, dist, coefficient, pierce, tracer, kind)) return;
			FireStraight(state, ray, coefficient, pierce, tracer, false, null);
			// Bounces happen only when the shot reached a wall within 1000 and no enemy stopped it
			// first. A coin hit returns before this, so coin shots never bounce off walls.
			if (wallRicochets > 0 && dist < 1000f && FirstStop(ray, self) >= dist)
			{
				// Lifting the origin 0.1 off the surface keeps the next raycast from hitting the
				// same wall at distance zero.
				Vector3 bounceOrigin = wall.point + wall.normal * 0.1f;
				Vector3 dir = RicochetAim(bounceOrigin, Vector3.Reflect(ray.direction, wall.normal), self);
				// Each hop spends one ricochet, so a beam with three ricochets fires at most four
				// times. The coroutine lives on the plugin, so it outlives this state.
				Plugin.Instance.StartCoroutine(Ricochet(state, new Ray(bounceOrigin, dir), coefficient, pierce, tracer, wallRicochets - 1, kind));
			}
		}

		private static IEnumerator Ricochet(V1WeaponState state, Ray ray, float coefficient, int pierce, GameObject tracer,
			int wallRicochets, BeamKind kind)
		{
			// The delay staggers bounces visibly. The body or object may be gone by then, so both
			// are checked before firing again.
			yield return new WaitForSeconds(0.1f);
			if (!state.Body || !state.Go) yield break;
			V1Sound.PlayAt("ROUK_BeamRicochet", ray.origin);
			FireBeam(state, ray, coefficient, pierce, tracer, wallRicochets, kind);
		}

		// Distance to the first living enemy along the ray.
		private static float FirstStop(Ray ray, CharacterBody self)
		{
			// Returns float.MaxValue when nothing qualifies, so "no enemy" compares as farther
			// than any wall.
			float wall = float.MaxValue;
			foreach (RaycastHit hit in Physics.SphereCastAll(ray, 0.35f, 1000f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
			{
				HurtBox box = hit.collider.GetComponent<HurtBox>();
				if (!box || !box.healthComponent || !box.healthComponent.alive || box.healthComponent.body == self) continue;
				if (box.teamIndex == self.teamComponent.teamIndex || hit.distance >= wall) continue;
				wall = hit.distance;
			}
			return wall;
		}

		// What a revolver ricochet turns the barrel toward: the nearest visible coin close to the
		// line of fire; else the first visible enemy along the direction of travel, preferring one of
		// its weak points; else the direction itself.
		private static Vector3 RicochetAim(Vector3 from, Vector3 dir, CharacterBody self)
		{
			bool Visible(Vector3 to) => !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
			// The cone is both the coin's allowed distance off the line and the sphere-cast radius
			// for enemies, scaled with the character.
			float cone = 5f * V1Motor.Scale;
			V1Coin best = null;
			float bestAt = float.MaxValue;
			foreach (V1Coin coin in V1Coin.instances)
			{
				if (!coin || coin.consumed) continue;
				Vector3 off = coin.transform.position - from;
				float along = Vector3.Dot(off, dir);
				// Coins behind the origin or wider than the cone are skipped. Among the rest, the
				// one nearest along the line wins, not the one nearest the line.
				if (along <= 0f || (off - dir * along).magnitude > cone || along >= bestAt) continue;
				if (!Visible(coin.transform.position)) continue;
				best = coin;
				bestAt = along;
			}
			if (best) return (best.transform.position - from).normalized;
			HurtBox first = null;
			Vector3 firstPoint = default;
			float firstAt = float.MaxValue;
			foreach (RaycastHit hit in Physics.SphereCastAll(from, cone, dir, 1000f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
			{
				HurtBox box = hit.collider.GetComponent<HurtBox>();
				if (!box || !box.healthComponent || !box.healthComponent.alive || box.healthComponent.body == self) continue;
				if (box.teamIndex == self.teamComponent.teamIndex || hit.distance >= firstAt) continue;
				// A sphere cast that starts overlapping reports distance 0 and a zero point, so
				// the box position stands in for it.
				Vector3 p = hit.distance > 0f ? hit.point : box.transform.position;
				if (!Visible(p)) continue;
				first = box;
				firstPoint = p;
				firstAt = hit.distance;
			}
			if (!first) return dir;
			HurtBoxGroup group = first.hurtBoxGroup;
			// Any visible weak point of the first enemy is preferred over the point that was hit.
			// The first one found wins, not the nearest.
			if (group) foreach (HurtBox box in group.hurtBoxes)
				if (box && box.isSniperTarget && Visible(box.transform.position))
					return (box.transform.position - from).normalized;
			return (firstPoint - from).normalized;
		}

		// Try to shoot a coin on the line. Returns false when there is no coin, or when an enemy stands
		// before it and the shot is not a rail.
		internal static bool TryCoin(V1WeaponState state, Ray ray, float maxDistance, float coefficient, int pierce, GameObject tracer, BeamKind kind,
			DamageType? damageType = null, float proc = 1f, System.Action<Vector3> onShotEnd = null)
		{
			V1Coin coin = V1Coin.FindOnRay(ray, maxDistance, out float at);
			if (!coin) return false;
			bool rail = kind == BeamKind.Rail;
			// Unlike FirstStop, dead enemies still block here, since aliveness is not checked.
			if (EnemyBefore(ray, at, state.Body))
			{
				// An enemy standing in line blocks the coin shot; only a rail pierces that
				if (!rail) return false;
				// The rail damages everything on the way to the coin
				BulletAttack through = MakeBullet(state, ray, coefficient, null, V1Assets.hitsparkHeavy, proc);
				// The rail's side damage ends at the coin and cannot pass walls. The wider 1.2
				// radius catches enemies beside the line.
				through.maxDistance = at;
				through.stopperMask = LayerIndex.world.mask;
				through.radius = 1.2f;
				if (damageType.HasValue) through.damageType = new DamageTypeCombo(damageType.Value, DamageTypeExtended.Generic, DamageSource.Primary);
				through.Fire();
			}
			SpawnTracer(tracer, state.Go, ray.origin, coin.transform.position);
			RicochetFromCoin(state, coin, coefficient, pierce, tracer, kind, damageType, proc, onShotEnd);
			return true;
		}

		// One straight hitscan. With <pierce> above one it passes through up to that many enemies and
		// stops at the first world hit. Returns where the shot ended.
		internal static Vector3 FireStraight(V1WeaponState state, Ray ray, float coefficient, int pierce, GameObject tracer,
			bool crit, DamageType? damageType, bool coinShot = false, float proc = 1f, bool coinPunch = false)
		{
			BulletAttack b = MakeBullet(state, ray, coefficient, tracer, pierce > 1 ? V1Assets.hitsparkHeavy : V1Assets.hitsparkSmall, proc);
			Vector3? stopped = null;
			if (crit) b.isCrit = true;
			if (coinShot) DamageAPI.AddModdedDamageType(b, ItemCompat.CoinShot);
			if (coinPunch) DamageAPI.AddModdedDamageType(b, ItemCompat.CoinPunch);
			if (damageType.HasValue) b.damageType = new DamageTypeCombo(damageType.Value, DamageTypeExtended.Generic, DamageSource.Primary);
			if (pierce > 1)
			{
				// The bullet stops at the first world hit and counts enemies as it goes; past <pierce> it stops there
				b.stopperMask = LayerIndex.world.mask;
				b.radius = 0.6f;
				int hits = 0;
				b.hitCallback = (BulletAttack bullet, ref BulletAttack.BulletHit hit) =>
				{
					// Once more than pierce hurtboxes are hit, returning false ends the bullet at
					// that hit.
					if (hit.hitHurtBox && ++hits > pierce) return false;
					return BulletAttack.defaultHitCallback(bullet, ref hit);
				};
			}
			else
			{
				// The first recorded hit doubles as the end of the shot
				b.hitCallback = (BulletAttack bullet, ref BulletAttack.BulletHit hit) =>
				{
					// Only the first hit point is kept. Hits after it are still damaged by the
					// default callback.
					stopped ??= hit.point;
					return BulletAttack.defaultHitCallback(bullet, ref hit);
				};
			}
			b.Fire();
			// With no recorded hit, which is always the case for piercing shots, the end is the
			// first wall or 1000 ahead.
			return stopped ?? (Physics.Raycast(ray, out RaycastHit wall, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wall.point : ray.GetPoint(1000f));
		}

		// Everything a revolver bullet has in common, so the variants (pierce, crit, coin check) can be
		// added without restating it.
		private static BulletAttack MakeBullet(V1WeaponState state, Ray ray, float coefficient, GameObject tracer,
			GameObject hit, float proc = 1f) => new BulletAttack
			{
				owner = state.Go,
				weapon = state.Go,
				origin = ray.origin,
				aimVector = ray.direction,
				damage = state.Coef(coefficient),
				isCrit = state.Crit(),
				force = 400f,
				procCoefficient = proc,
				damageType = DT.Primary,
				falloffModel = BulletAttack.FalloffModel.None,
				tracerEffectPrefab = tracer,
				hitEffectPrefab = hit,
				muzzleName = "MuzzleRight",
				maxDistance = 1000f,
				radius = 0.35f,
				smartCollision = true
			};

		// Whether any enemy stands on the ray before the given distance.
		private static bool EnemyBefore(Ray ray, float distance, CharacterBody self)
		{
			foreach (RaycastHit hit in Physics.SphereCastAll(ray, 0.3f, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
			{
				HurtBox box = hit.collider.GetComponent<HurtBox>();
				if (!box || !box.healthComponent || box.healthComponent.body == self || box.teamIndex == self.teamComponent.teamIndex) continue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Targets come nearest first with line of sight, one hurtbox per entity. The list may be
		/// shorter than count, or empty.
		/// </summary>
		internal static List<HurtBox> FindTargets(Vector3 from, CharacterBody self, float range, int count)
		{
			BullseyeSearch search = new BullseyeSearch
			{
				searchOrigin = from,
				maxDistanceFilter = range,
				teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex),
				filterByLoS = true,
				sortMode = BullseyeSearch.SortMode.Distance,
				filterByDistinctEntity = true,
				viewer = self
			};
			search.RefreshCandidates();
			// Don't aim at yourself
			search.FilterOutGameObject(self.gameObject);
			return search.GetResults().Take(count).ToList();
		}

		internal static HurtBox FindTarget(Vector3 from, CharacterBody self, float range)
		{
			BullseyeSearch search = new BullseyeSearch
			{
				searchOrigin = from,
				maxDistanceFilter = range,
				teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex),
				filterByLoS = true,
				sortMode = BullseyeSearch.SortMode.Distance,
				filterByDistinctEntity = true,
				viewer = self
			};
			search.RefreshCandidates();
			search.FilterOutGameObject(self.gameObject);
			return search.GetResults().FirstOrDefault();
		}

		// Ricochet off a hit coin: consume it, hop to the nearest free coin within 80 m and repeat while
		// coins keep turning up, then fire from the last coin at the nearest enemies with a bonus per coin
		// in the chain.
		private static void RicochetFromCoin(V1WeaponState state, V1Coin first, float coefficient, int pierce, GameObject tracer, BeamKind kind, DamageType? damageType,
			float proc = 1f, System.Action<Vector3> onShotEnd = null)
		{
			HashSet<V1Coin> used = new HashSet<V1Coin>();
			V1Coin current = first;
			int count = 0;
			bool split = false;
			while (true)
			{
				used.Add(current);
				split |= current.splits;
				// Marking the coin used and consumed before searching keeps the chain from
				// returning to it.
				current.Consume(state.Body);
				count++;
				// The sound size is the chain length plus one. The first coin gives 2 and the
				// normal pitch; the third coin gives size 4 and pitch 1.4.
				float size = 1f + count;
				bool pitched = size > 2f;  // the pitch only rises past the first coin
				V1Sound.Play("Play_railgunner_m2_headshot", current.gameObject, 1f, pitched ? 1f + (size - 2f) / 5f : 1f, pitched);
				V1Sound.Play("ROUK_CoinHitRing", current.gameObject, 1f, pitched ? 1f + (size - 2f) / 5f : 1f, pitched);
				V1Coin next = V1Coin.instances
					.Where(c => c && !used.Contains(c) && !c.consumed)
					.OrderBy(c => (c.transform.position - current.transform.position).sqrMagnitude)
					.FirstOrDefault(c => (c.transform.position - current.transform.position).sqrMagnitude < 6400f);
				if (!next) break;
				SpawnTracer(tracer, state.Go, current.transform.position, next.transform.position);
				current = next;
			}
			// A split coin doubles the shot of a normal or piercing round and adds one pierce to a slab round
			bool hitscan = split && (kind == BeamKind.Piercer || kind == BeamKind.Normal);
			// Coin kinds Sharp, Rail and Malicious get no split bonus at all.
			if (split && (kind == BeamKind.Slab || kind == BeamKind.SlabPiercer)) pierce += 1;
			Vector3 from = current.transform.position;
			List<HurtBox> targets = FindTargets(from, state.Body, 150f, hitscan ? 2 : 1);
			int shots = hitscan ? 2 : 1;
			for (int i = 0; i < shots; i++)
			{
				// With two shots but one target, both shots go at it. With no target, each shot
				// flies in a random direction.
				HurtBox target = targets.Count > 0 ? targets[i % targets.Count] : null;
				Vector3 dir = target ? (target.transform.position - from).normalized : UnityEngine.Random.onUnitSphere;
				// The multiplier is 1 + 0.5 per coin + 0.5. One coin gives 2x, and three coins
				// give 3x the base coefficient.
				Vector3 stopped = FireStraight(state, new Ray(from, dir), coefficient * (1f + CoinBonusPerChain * count + CoinBonusPerChain), pierce, tracer, false, damageType, true, proc);
				onShotEnd?.Invoke(stopped);
			}
		}

		internal static void SpawnTracer(GameObject tracer, GameObject owner, Vector3 start, Vector3 end)
		{
			if (!tracer) return;
			EffectManager.SpawnEffect(tracer, new EffectData
			{
				origin = end,
				start = start
			}, true);
		}

		public enum BeamKind { Normal, Piercer, Sharp, Slab, SlabPiercer, Rail, Malicious }

		// Revolver primary: straight beam, no pierce.
		public class Fire : V1FireState
		{
			public bool slab;
			protected override float BaseDuration => slab ? 1.189f : 0.514f;

			protected override void OnFireEffects()
			{
				WeaponDef def = weapons ? weapons.active : null;
				V1Sound.Play(slab ? "Play_bandit2_m1_rifle#SlabShot" : def is { variant: WeaponVariant.Green } ? "ROUK_RevolverMarksman" : "Play_bandit2_m1_rifle");
				Muzzleflash(V1Assets.muzzleSmall);
				Recoil(slab ? 2f : 1f);
			}

			protected override void OnFire() => FireBeam(this, GetAimRay(), slab ? SlabDamage : Damage, slab ? 2 : 1, slab ? V1Assets.tracerSlab : V1Assets.tracerRevolver,
				kind: slab ? BeamKind.Slab : BeamKind.Normal);
		}

		// Revolver alt (hold): charge up with a rising pitch/volume ramp and fire the piercing beam
		// once fully charged; letting go early cancels.
		public class ChargePierce : V1WeaponState
		{
			public bool slab;
			private float charge;
			private bool fired;
			private AudioSource loop;

			public override void OnEnter()
			{
				base.OnEnter();
				loop = V1Sound.StartLoop("Play_captain_m1_chargeStart", transform, 0f, 1f);
			}
			public override void OnExit()
			{
				V1Sound.StopLoop(ref loop);
				base.OnExit();
			}

			public override void FixedUpdate()
			{
				base.FixedUpdate();
				// Fills at 1.75 per second times attack speed, so it takes about 0.57 s at speed
				// 1.
				charge = Mathf.Min(1f, charge + Time.fixedDeltaTime * 1.75f * attackSpeedStat);
				if (loop)
				{
					loop.volume = 0.25f + charge * 0.5f;
					loop.pitch = charge * 0.5f;
				}
				if (weapons) weapons.altCharge = charge;
				if (!isAuthority) return;
				// Fires at full charge once secondary is released or primary is held
				if (charge >= 1f && (!SecondaryDown || PrimaryDown))
				{
					if (!fired)
					{
						fired = true;
						weapons.charges.ConsumeUnit(WeaponCharges.Pool.Piercer);
						V1Sound.Play(slab ? "ROUK_SlabSuper" : "Play_railgunner_m2_fire");
						Muzzleflash(V1Assets.muzzleBig);
						Recoil(3f);
						FireBeam(this, GetAimRay(), slab ? SlabPierceDamage : PierceDamage, slab ? 6 : 3,
							slab ? V1Assets.tracerSlabSuper : V1Assets.tracerRevolverSuper,
							kind: slab ? BeamKind.SlabPiercer : BeamKind.Piercer);
						weapons.NotifyAltFired();
						// The weapon delay matches the primary's base duration for this variant,
						// scaled by attack speed.
						weapons.Delay((slab ? 1.189f : 0.514f) / attackSpeedStat);
						outer.SetNextStateToMain();
					}
				}
				else if (charge < 1f && !SecondaryDown)
				{
					// Letting go before full charge: nothing consumed, nothing fired
					outer.SetNextStateToMain();
				}
			}
		}

		// Revolver alt tap: throw a coin.
		public class ThrowCoin : V1WeaponState
		{
			public bool slab;
			public override void OnEnter()
			{
				base.OnEnter();
				V1Sound.Play("Play_bandit2_m2_alt_throw");
				weapons?.NotifyAltFired();
				// Sound and notification run on every client. Spending the charge and spawning the
				// coin happen only on the authority.
				if (!isAuthority) return;
				weapons.charges.Consume(WeaponCharges.Pool.Coins, 100f);
				Ray ray = GetAimRay();
				float k = K;
				// The launch inherits the thrower's velocity, so a moving throw carries the coin
				// along. Slab throws go 1.5x faster forward but not upward.
				Vector3 launch = ray.direction * 20f * k * (slab ? 1.5f : 1f) + Vector3.up * 15f * k + (characterMotor ? characterMotor.velocity : Vector3.zero);
				ProjectileManager.instance.FireProjectile(new FireProjectileInfo
				{
					projectilePrefab = V1Projectiles.coin,
					position = ray.origin + ray.direction * (characterBody.radius + 0.5f) + Vector3.down * 0.5f * k,
					rotation = RoR2.Util.QuaternionSafeLookRotation(launch),
					owner = gameObject,
					damage = 0f,
					crit = false,
					useSpeedOverride = true,
					speedOverride = launch.magnitude
				});
				outer.SetNextState(new Cooldown { duration = 0.21f });
			}
		}

		// Charged ricochet shot: charge over 4 levels; the level sets how many times the beam bounces
		// off walls.
		public class ChargeSharp : V1WeaponState
		{
			public bool slab;
			private float charge;
			private AudioSource loop;

			public override void OnEnter()
			{
				base.OnEnter();
				loop = V1Sound.StartLoop("ROUK_TwirlLoop", transform, 1f, 1f, true);
			}
			public override void OnExit()
			{
				V1Sound.StopLoop(ref loop);
				base.OnExit();
			}

			public override void FixedUpdate()
			{
				base.FixedUpdate();
				// The slab fills ten times faster: about 0.13 s against 1.33 s at attack speed 1.
				charge = Mathf.Min(1f, charge + Time.fixedDeltaTime * (slab ? 7.5f : 0.75f) * attackSpeedStat);
				// The pitch steps up with each charge level
				float tap = Mathf.Min(3f, Mathf.Floor(charge * 4f)) + 1f;
				if (loop)
				{
					loop.pitch = 0.5f + tap / 2f;
					loop.volume = 0.25f + charge * 0.5f;
				}
				if (weapons) weapons.altCharge = charge;
				if (!isAuthority) return;
				// Keeps charging while secondary is held, unless primary is also held past a quarter charge
				if (SecondaryDown && (!PrimaryDown || charge < 0.25f)) return;
				// Released under a quarter charge: cancel without firing
				if (charge < 0.25f)
				{
					outer.SetNextStateToMain();
					return;
				}
				// A charge of 0.25 to 0.5 gives one ricochet, and 0.75 up to full gives three.
				int chargeLevel = Mathf.Min(3, Mathf.FloorToInt(charge * 4f));
				weapons.charges.ConsumeUnit(slab ? WeaponCharges.Pool.SharpSlab : WeaponCharges.Pool.Sharp);
				V1Sound.Play("Play_railgunner_m2_alt_fire");
				Muzzleflash(V1Assets.muzzleBig);
				Recoil(2f);
				FireBeam(this, GetAimRay(), SharpDamage * (slab ? 1.5f : 1f), 1, V1Assets.tracerSharp, chargeLevel,
					slab ? BeamKind.Slab : BeamKind.Sharp);
				weapons.NotifyAltFired();
				weapons.Delay(0.467f / attackSpeedStat);
				outer.SetNextStateToMain();
			}
		}
	}
}
