/*
 * Lets the player ride their own rockets. TryMount scans the player's live V1Rocket instances and
 * calls Mount when an airborne player is close enough to one. Mount asks the server to destroy the
 * flying projectile and spawns a local rocket model. Simulate then steers the ride from movement
 * input, blends its heading from forward toward straight down, places the character beside the
 * rocket, and explodes on impact. Jump or slide dismounts and fires a fresh rocket, and every exit
 * path goes through EndRide, which stops the loop sound and destroys the model.
 */
using System;
using R2API.Networking.Interfaces;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Net;
using ROUK.Weapons;
using ROUK.Projectiles;
using ROUK.Visuals;

namespace ROUK.Movement {
	public class V1RocketRider : MonoBehaviour, ITeleportHandler {
		const float RocketSpeed = 100f;
		/// <summary>
		/// Degrees per second, since it feeds Quaternion.Euler scaled by input and dt: a lateral
		/// input of 1 held for 0.1 s yaws 16.5 degrees.
		/// </summary>
		const float TurnRate = 165f;
		// World scale: distances and speeds scale with the model.
		static float K => V1Motor.Scale;

		V1Motor v1;
		CharacterBody body;
		V1WeaponController weapons;

		public bool riding { get; private set; }
		public Vector3 rocketPosition => position;
		public bool rocketWasFrozen { get; private set; }
		Vector3 position;
		Quaternion rotation;
		Vector3 visualOffset;
		float downpull;
		bool levelled;
		float frozenTime;
		int rides;
		/// <summary>
		/// Starting far in the past keeps the half-second chase window in TryMountInner closed
		/// until a real dismount sets this.
		/// </summary>
		float dismountTime = -10f;
		GameObject visual;
		AudioSource loop;
		/// <summary>
		/// When set, PlaceVisual does nothing and SimulateInner places the model exactly at the
		/// rocket position instead.
		/// </summary>
		internal static bool debugFixedVisual;
		V1FirstPerson firstPerson;
		// Limit on re-mounting a dismounted rocket that lags the player.
		Vector3 dismountedAt;

		void Awake() {
			v1 = GetComponent<V1Motor>();
			body = GetComponent<CharacterBody>();
			weapons = GetComponent<V1WeaponController>();
		}

		// Remounting: nearby rockets get the same board-on test as on first mount.
		public void TryMount() { try { TryMountInner(); } catch (Exception e) { Plugin.Log.LogError("rocket ride mount: " + e); } }
		void TryMountInner() {
			// Only the authoritative owner, not already riding and with a weapon controller, may
			// board.
			if (riding || !v1 || !v1.hasAuthority || !weapons) return;
			// Frozen rockets can always be boarded.
			bool frozen = weapons.rocketsFrozen;
			bool falling = !v1.grounded;
			float veloc = v1.motor.velocity.y;
			foreach (var r in V1Rocket.instances) {
				if (!r) continue;
				var controller = r.GetComponent<ProjectileController>();
				if (!controller || controller.owner != gameObject) continue;
				if (frozen) r.rideable = true;
				// After a dismount in midair, the rocket usually lags behind. Keep it boardable for a bit so the player can chase it.
				if (!r.rideable && !r.justDismounted && Time.time - dismountTime < 0.5f && Vector3.Distance(r.transform.position, dismountedAt) < 3f * K) { r.rideable = true; r.justDismounted = true; }
				// Measured from a point one scale unit ahead of the
				// projectile, matching the riding alignment.
				float boardDistance = Vector3.Distance(body.footPosition, r.transform.position + r.transform.forward * K);
				// The rocket's vertical speed since the last check.
				float rv = r.hasLastPosition && Time.fixedDeltaTime > 0f ? (r.transform.position.y - r.lastPosition.y) / Time.fixedDeltaTime : 0f;
				// Stored after rv is computed, so the next check measures against this check's
				// position.
				r.lastPosition = r.transform.position;
				r.hasLastPosition = true;
				// The chase window ends once the player is more than 3 scale units away or touches
				// the ground, and the rocket then needs its normal rideable flag again.
				if (r.justDismounted && (boardDistance > 3f * K || v1.grounded)) r.justDismounted = false;
				// Because && binds tighter than ||, this needs either a falling player, or a
				// rocket rising faster than the player with the feet at or above it. For example,
				// a player rising at 5 beside a rocket rising at 8, feet above it and within 2.25
				// scale units, still boards.
				if (r.rideable && !r.justDismounted && falling && (veloc <= 0f || rv > veloc && body.footPosition.y >= r.transform.position.y) && boardDistance < 2.25f * K) {
					// Returns at once, so only the first qualifying rocket is mounted.
					Mount(r.transform.position, r.transform.rotation, r.gameObject); return;
				}
			}
		}

		public void Mount(Vector3 at, Quaternion facing, GameObject projectile) {
			if (riding) return;
			riding = true;
			position = at; rotation = facing;
			// Max(0, downpull) is the Lerp factor, so the ride flies straight until this climbs
			// past zero, about 2.25 s of level flight at the base rate.
			downpull = -0.5f;
			// Re-riding ramps the rocket down faster.
			rides++;
			// From the fourth ride on, each ride starts 0.25 higher: on the fifth ride downpull
			// starts at 0, so the descent begins at once. OnGrounded resets the count.
			if (rides > 3) { downpull += 0.25f * (rides - 3); }
			// Tell the server to remove the flying rocket.
			if (projectile) {
				var flyingRocket = projectile.GetComponent<NetworkIdentity>();
				// Sent only when both the rocket and the rider have network identities.
				if (flyingRocket && body.networkIdentity) NetMessages.Send(new ServerDestroyProjectile { requester = body.networkIdentity.netId, projectile = flyingRocket.netId }, true);
			}
			var ghost = projectile ? projectile.GetComponent<ProjectileController>()?.ghost?.GetComponent<RocketGhostFx>() : null;
			levelled = ghost && ghost.levelledUp;
			var ride = projectile ? projectile.GetComponent<V1Rocket>() : null;
			// A rocket counts as frozen if its ghost was already levelled up or the rocket itself
			// was frozen.
			rocketWasFrozen = levelled || ride && ride.wasFrozen;
			frozenTime = 0f;
			visual = UkFx.Spawn("Assets/Prefabs/Attacks and Projectiles/Rocket.prefab", position, rotation);
			UkFx.Solidify(visual);
			if (visual && levelled) RocketGhostFx.ShowLevelledUp(visual, false);
			V1Sound.Play("ROUK_RocketRide", gameObject);
			loop = V1Sound.StartLoop("ROUK_RocketLoop", transform, 1f, 1f);
			v1.StopSlideIfSliding();
		}

		public void Simulate(float dt) { try { SimulateInner(dt); } catch (Exception e) { Plugin.Log.LogError("rocket ride: " + e); EndRide(); } }

		/// <summary>
		/// Hooks every camera's pre-cull, so the model is repositioned right before each render.
		/// </summary>
		void OnEnable() { Camera.onPreCull += PlaceVisual; }
		void OnDisable() { Camera.onPreCull -= PlaceVisual; }

		void PlaceVisual(Camera cam) {
			if (!riding || !visual || !v1 || !v1.hasAuthority || debugFixedVisual || cam != Camera.main) return;
			var aim = transform.position;
			if (!firstPerson) firstPerson = GetComponent<V1FirstPerson>();
			// In first person the visual follows the camera's offset from the pivot.
			var pivot = body.GetComponent<CameraTargetParams>()?.cameraPivotTransform;
			// In first person, the model keeps the camera's offset from the pivot, so it follows
			// camera motion rather than the body alone.
			if (firstPerson && !firstPerson.thirdPerson && pivot) aim = cam.transform.position - (pivot.position - transform.position);
			visual.transform.SetPositionAndRotation(aim + visualOffset, rotation);
		}

		void SimulateInner(float dt) {
			bool frozen = weapons && weapons.rocketsFrozen;
			var move = v1.inputMove;
			var aim = body.inputBank ? body.inputBank.aimDirection : transform.forward;
			var right = Vector3.Cross(Vector3.up, aim).normalized;
			// Forward movement input is measured against the aim flattened onto the ground plane,
			// so pushing forward pitches the rocket.
			var up = Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
			float lateral = Vector3.Dot(move, right), vertical = Vector3.Dot(move, up);
			// Multiplying on the right turns about the rocket's own axes: pitch about its local x
			// and yaw about its local y.
			rotation *= Quaternion.Euler(vertical * TurnRate * dt, lateral * TurnRate * dt, 0f);
			var forward = rotation * Vector3.forward;
			if (frozen) {
				frozenTime += dt;
				// Frozen time builds up across the ride, and after one second the rocket levels up
				// once.
				if (!levelled && frozenTime >= 1f) {
					levelled = true;
					if (visual) RocketGhostFx.ShowLevelledUp(visual, true);
				}
			}
			// Lerp clamps its factor to 0..1: at downpull 0.5 and scale 1, velocity is halfway
			// between 65 forward and 100 straight down.
			var velocity = frozen ? Vector3.zero : Vector3.Lerp(forward * RocketSpeed * 0.65f * V1Motor.Scale, Vector3.down * RocketSpeed * V1Motor.Scale, Mathf.Max(0f, downpull));
			// The Max only speeds growth when heading upward: flying straight up doubles the rate,
			// while level or downward flight uses the base dt/4.5.
			if (!frozen) downpull += dt / 4.5f * Mathf.Max(1f, 1f + velocity.normalized.y);
			float step = velocity.magnitude * dt;
			if (step > 0f) {
				if (Physics.SphereCast(position, 0.4f * V1Motor.Scale, velocity / velocity.magnitude, out RaycastHit rocketHit, step, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)
					&& !(rocketHit.collider.GetComponent<HurtBox>() is { healthComponent: { } rider } && rider.body == body)) {
					var enemy = rocketHit.collider.GetComponent<HurtBox>();
					Explode(rocketHit.point, enemy && enemy.healthComponent);
					// Returns before moving, because Explode has already ended the ride.
					return;
				}
			}
			position += velocity * dt;
			var anchor = rotation * Vector3.up;
			var pivot = position + forward * V1Motor.Scale;
			// If world geometry lies within 4 scale units along the rocket's up axis, the rider
			// sits at the pivot; otherwise they are lifted 2 units above it.
			var desired = Physics.Raycast(pivot, anchor, 4f * V1Motor.Scale, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? position + forward * V1Motor.Scale : position + anchor * 2f * V1Motor.Scale + forward * V1Motor.Scale;
			v1.motor.Motor.SetPosition(desired);
			v1.motor.velocity = velocity;
			// Remembers where the rocket sits relative to the rider, so PlaceVisual can draw it at
			// the same offset from the camera-adjusted position.
			visualOffset = position - desired;
			if (visual && debugFixedVisual) visual.transform.SetPositionAndRotation(position, rotation);
			// Jump is checked first, so pressing both only jumps off.
			if (v1.inputJump) { Dismount(); v1.RocketJumpOff(); } else if (v1.inputSlidePressed) { Dismount(); v1.SlamOffRocket(); }
		}

		// Leaving the ride fires the rocket on from where it was.
		void Dismount() { EndRide(); dismountedAt = position; dismountTime = Time.time; if (levelled) V1Rocket.MarkNextLevelled(gameObject); ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
			projectilePrefab = V1Projectiles.rocket, position = position, rotation = rotation,
			owner = gameObject, damage = body.damage * 5f * V1Config.DamageScale.Value, crit = body.RollCrit(),
			force = 2500f, useSpeedOverride = true, speedOverride = RocketSpeed * K
		}); }

		// Returns false when nothing was being ridden.
		public bool TakeRocket(out Vector3 at) {
			// Assigned before the riding check, so the out value is always the last ride position.
			at = position;
			if (!riding) return false;
			EndRide();
			return true;
		}

		void Explode(Vector3 at, bool enemy) {
			EndRide();
			// Without an enemy hit, the blast has a tiny radius and no damage or force.
			NetMessages.Send(new ServerBlast { attacker = body.networkIdentity.netId, position = at, radius = enemy ? 6f : 0.01f, damage = enemy ? body.damage * 5f * V1Config.DamageScale.Value : 0f, crit = body.RollCrit(), force = enemy ? 2500f : 0f, procCoefficient = 1f, damageType = (ulong)DamageType.Generic, effect = enemy ? (byte)7 : (byte)10, effectScale = 6f, falloff = false }, true);
			V1Explosions.HitSelf(v1, at, 6f, !enemy);
		}

		// A hooked rocket is boarded when it hangs below the rider or the hand,
		// or when jump is held; otherwise it blasts at the rider's position.
		public void CatchHookedRocket(Vector3 rocketPoint, Vector3 hand, Quaternion rocketRotation, bool jumpHeld) {
			if (!v1 || !v1.hasAuthority) return;
			var feet = body.footPosition;
			// Either the rider or the hand counts, as long as the rocket lies within 45 degrees of
			// straight below it.
			var down = Vector3.Angle(Vector3.down, rocketPoint - transform.position) < 45f || Vector3.Angle(Vector3.down, rocketPoint - hand) < 45f;
			// A null projectile means no destroy message is sent and the ride starts neither
			// levelled nor frozen.
			if (!riding && (down || jumpHeld)) { Mount(feet, rocketRotation, null); return; }
			// This also runs while already riding, since only mounting is skipped then.
			new ServerBlast { attacker = body.networkIdentity.netId, position = transform.position, radius = 6f, damage = body.damage * 5f * V1Config.DamageScale.Value, crit = body.RollCrit(), force = 2500f, procCoefficient = 1f, damageType = (ulong)DamageType.Generic, effect = v1.grounded ? (byte)1 : (byte)7, effectScale = 6f, falloff = false }.SendBlast();
			// The launch vector is 60 × 100 / 8 = 750 straight up.
			v1.LaunchUltrakill(Vector3.up * 60f * RocketSpeed / 8f, 8f, 0f);
			float self = V1Config.ExplosionSelfDamage.Value;
			// Self damage is requested only when the configured fraction is positive.
			if (self > 0f && body.networkIdentity) NetMessages.Send(new ServerSelfDamage { target = body.networkIdentity.netId, fraction = self, position = transform.position }, true);
		}

		public void OnGrounded() {
			rides = 0;
		}
		public void EndRide() {
			// Safe to call repeatedly, since explode, dismount, teleport, destroy and TakeRocket
			// all route through here.
			if (!riding) return;
			riding = false;
			V1Sound.StopLoop(ref loop);
			if (visual) UnityEngine.Object.Destroy(visual);
		}
		public void OnTeleport(Vector3 oldPosition, Vector3 newPosition) { EndRide(); }
		void OnDestroy() { EndRide(); }
	}

	static class ServerBlastSend {
		/// <summary>
		/// Lets a ServerBlast send itself with the same flag the other Send calls in this file use.
		/// </summary>
		public static void SendBlast(this ServerBlast blast) => NetMessages.Send(blast, true);
	}
}
