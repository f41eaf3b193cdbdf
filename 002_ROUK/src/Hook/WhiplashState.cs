/*
 * Runs a whip hook as a skill state whose logic advances only on the authority. The tip starts at
 * the hand and moves along the aim ray through Throwing, Caught, Pulling and Returning, then hands
 * back to the main state. Releasing the key recalls a throw or starts a pull. A light enemy is
 * dragged to the player by a server message, while anything else flies the player to the tip.
 * While flying, the tip also bounces owned coins and picks up owned rockets and cannonballs, which
 * ride on hookPoint until the return ends. hookPoint is the shared state that every phase moves,
 * and Update draws the line to it each frame.
 */
using System.Collections.Generic;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Debugging;
using ROUK.Enemies;
using ROUK.Movement;
using System;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Visuals;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Hook
{
	public class WhiplashState : BaseSkillState
	{
		/// <summary>
		/// Every distance and speed here is multiplied by K before use. For example, at K = 1 and a
		/// 0.02 s step, the tip moves 250 × 0.02 = 5 units per tick.
		/// </summary>
		private const float ThrowSpeed = 250f;
		private const float MaxLength = 300f;
		private const float PullSpeed = 60f;
		/// <summary>
		/// Letting go before this age does not recall the tip unless it is already carrying a
		/// rocket or cannonball.
		/// </summary>
		private const float MinThrowTime = 0.4f;
		/// <summary>
		/// Any body with this flag is never treated as light by IsLight.
		/// </summary>
		private const CharacterBody.BodyFlags HeavyBodyFlag = (CharacterBody.BodyFlags)16384;

		private enum Phase { Throwing, Caught, Pulling, Returning }

		private Phase phase;
		private Vector3 hookPoint;
		private Vector3 throwDir;
		private HurtBox caught;
		private Vector3 caughtOffset;
		private bool lightTarget;
		private bool terrainGrab;
		private float returnTimer;
		private float returnDistance;
		private GameObject caughtRocketVisual;
		private Quaternion caughtRocketRotation;
		/// <summary>
		/// Starts true so the first Pulling tick cannot read a fresh press; only a release followed
		/// by a new press counts.
		/// </summary>
		private bool heldLastTick = true;
		/// <summary>
		/// Each coin can be bounced only once per throw, even though it stays in the sweep for
		/// several ticks.
		/// </summary>
		private readonly HashSet<V1Coin> bouncedCoins = new HashSet<V1Coin>();
		/// <summary>
		/// Invalid means no cannonball is held. CarryCaught, ReleaseBall and OnExit all test
		/// against it.
		/// </summary>
		private NetworkInstanceId caughtBall = NetworkInstanceId.Invalid;
		private NetworkInstanceId pulledEnemy = NetworkInstanceId.Invalid;
		private float pullTimer;

		private WhiplashVisual visual;
		private AudioSource throwLoop;
		private AudioSource pullLoop;
		private AudioSource woosh;
		private V1Motor v1;
		private CapsuleCollider playerCollider;
		/// <summary>
		/// Stalled compares against this position and resets it every third of a second.
		/// </summary>
		private Vector3 stallFrom;
		private float stallTimer;

		private static float K => V1Motor.Scale;

		public override void OnEnter()
		{
			base.OnEnter();
			v1 = GetComponent<V1Motor>();
			visual = GetComponent<WhiplashVisual>();
			V1Sound.Play("Play_bandit2_m2_alt_throw#WhipThrow", base.gameObject);
			throwLoop = V1Sound.StartLoop("ROUK_WhipThrowLoop", base.transform, UnityEngine.Random.Range(0.9f, 1.1f));
			Ray aim = base.GetAimRay();
			hookPoint = HandPosition();
			throwDir = aim.direction;
			phase = Phase.Throwing;
			if (base.isAuthority && visual)
			{
				visual.SetLocalState(1, hookPoint);
			}
			if (base.isAuthority)
			{
				GetComponent<V1ArmController>()?.CancelPunch();
			}
			playerCollider = GetComponent<CapsuleCollider>();
		}

        private Vector3 HandPosition()
		{
			return HandPosition(base.GetAimRay());
		}

		public static Vector3 HandPosition(Ray aim)
		{
			// Places the hand 0.3·K below the aim origin and 0.4·K to the left. Cross(up, forward)
			// points right, so subtracting it moves left. When aiming straight up the cross
			// product is zero and there is no sideways offset.
			return aim.origin + Vector3.down * 0.3f * K - Vector3.Cross(Vector3.up, aim.direction).normalized * 0.4f * K;
		}

		public override void Update()
		{
			base.Update();
			if (visual && base.isAuthority)
			{
				// The line is redrawn every frame from the visible hand, while the tip itself
				// moves only in FixedUpdate.
				visual.UpdateLine(VisibleHand(), hookPoint);
			}
		}

		private Vector3 VisibleHand()
		{
			return VisibleHand(gameObject, GetAimRay());
		}

		public static Vector3 VisibleHand(GameObject body, Ray aim)
		{
			// Uses the first-person view model's hook hand when it reports one, and otherwise the
			// computed HandPosition.
			V1FirstPerson fp = body.GetComponent<V1FirstPerson>();
			if (fp && fp.viewModel && fp.viewModel.TryHookHand(out Vector3 p))
			{
				return p;
			}
			return HandPosition(aim);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority)
			{
				return;
			}
			float dt = Time.fixedDeltaTime;
			// The debug flag makes the key count as held, so the hook stays out until something
			// else ends it.
			bool held = IsKeyDownAuthority() || DebugTools.holdHook;
			bool wasHeld = heldLastTick;
			heldLastTick = held;
			switch (phase)
			{
				case Phase.Throwing:
				{
					// A release counts only after the minimum throw time, except that a tip
					// carrying a rocket or ball can be recalled at once.
					if (!held && (base.fixedAge >= MinThrowTime || CarryingSomething))
					{
						BeginReturn();
						return;
					}
					float step = ThrowSpeed * K * dt;
					// The catch radius grows with distance from the player. At 30 units and K = 1
					// it is 30/15 + 0.5 = 2.5; beyond 75 units it stays at 5·K + 0.5.
					float radius = Mathf.Min(Vector3.Distance(base.transform.position, hookPoint) / 15f, 5f) * K + 0.5f;
					RaycastHit[] hits = Physics.SphereCastAll(hookPoint, radius, throwDir, step, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
					HurtBox enemy = null;
					float enemyDist = float.MaxValue;
					foreach (RaycastHit h in hits)
					{
						HurtBox hb = h.collider.GetComponent<HurtBox>();
						if (!hb || !hb.healthComponent || !hb.healthComponent.alive)
						{
							continue;
						}
						// Skips the thrower and everything on the thrower's team, so only hostile
						// hurtboxes can be caught.
						if (hb.healthComponent.body == base.characterBody || hb.teamIndex == base.teamComponent.teamIndex)
						{
							continue;
						}
						if (h.distance < enemyDist)
						{
							enemy = hb;
							enemyDist = h.distance;
						}
					}
					// The world check is a thin ray, not the fat sphere, so the tip passes close
					// to walls without sticking.
					bool hitWorld = Physics.Raycast(hookPoint, throwDir, out RaycastHit worldHit, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
					// These three pickups run on every throwing tick before the hit is decided, so
					// a tip can bounce a coin and grab a ball in the same step it lands.
					BounceCoins(radius, step);
					TryCatchRocket(radius, step);
					TryCatchCannonball(radius, step);
					if (V1Config.WhiplashGrabsInteractables.Value && FindInteractable(step, out RaycastHit grab))
					{
						// An interactable wins when it is no farther than the nearest enemy and at
						// most 0.5 past the world hit. The slack lets objects set into terrain
						// still be grabbed.
						if ((!enemy || grab.distance <= enemyDist) && (!hitWorld || grab.distance <= worldHit.distance + 0.5f))
						{
							hookPoint = grab.point;
							terrainGrab = true;
							phase = Phase.Caught;
							V1Sound.StopLoop(ref throwLoop);
							V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
							visual?.SetLocalState(2, hookPoint);
							return;
						}
					}
					// On an exact tie between enemy and world distance, the enemy is caught.
					if (enemy && (!hitWorld || enemyDist <= worldHit.distance))
					{
						Catch(enemy);
						return;
					}
					if (hitWorld)
					{
						hookPoint = worldHit.point;
						// With terrain grabbing off, striking the world just clinks and recalls
						// the tip.
						if (V1Config.WhiplashGrabsTerrain.Value)
						{
							terrainGrab = true;
							phase = Phase.Caught;
							V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
							visual?.SetLocalState(2, hookPoint);
							return;
						}
						V1Sound.Play("ROUK_WhipClink", base.gameObject);
						BeginReturn();
						return;
					}
					// The tip advances only when nothing was hit this tick.
					hookPoint += throwDir * step;
					CarryCaught();
					if (Vector3.Distance(base.transform.position, hookPoint) > MaxLength * K)
					{
						BeginReturn();
					}
					break;
				}
				case Phase.Caught:
					if (!terrainGrab)
					{
						// A dead or destroyed target ends the grab, and each tick the tip follows
						// the hurtbox through its stored local offset.
						if (!caught || !caught.healthComponent || !caught.healthComponent.alive)
						{
							BeginReturn();
							return;
						}
						hookPoint = caught.transform.TransformPoint(caughtOffset);
					}
					CarryCaught();
					// Releasing the key after a catch is what starts the pull.
					if (!held)
					{
						StartPull();
					}
					break;
				case Phase.Pulling:
					// Only a new press, not a key still held from before, cancels the pull into a
					// return.
					if (held && !wasHeld)
					{
						BeginReturn();
						return;
					}
					Pull(dt);
					CarryCaught();
					break;
				case Phase.Returning:
				{
					returnTimer += dt;
					// Keeps the tip position from before this tick's move; it is handed to the
					// rocket rider as the launch point.
					Vector3 tipAtLaunch = hookPoint;
					// Return speed is (100 + returnDistance / 2)·K per second. returnDistance is
					// at least 25, so the floor is 112.5·K. A tip 200 units out at K = 1 comes
					// back at 200 per second.
					hookPoint = Vector3.MoveTowards(hookPoint, HandPosition(), (100f + returnDistance / 2f) * K * dt);
					CarryCaught();
					// The return ends when the tip is within 0.3 of the hand, or after 4 seconds
					// even if it never arrives.
					if (Vector3.Distance(hookPoint, HandPosition()) < 0.3f || returnTimer > 4f)
					{
						if (caughtBall != NetworkInstanceId.Invalid)
						{
							Vector3 velocity = base.characterMotor ? base.characterMotor.velocity : Vector3.zero;
							// Downward speed is removed so a released ball keeps the player's
							// horizontal and rising motion but is not thrown into the floor.
							if (velocity.y < 0f)
							{
								velocity.y = 0f;
							}
							Ray aimRay = base.GetAimRay();
							// The ball appears one unit beyond the body radius along the aim. If a
							// wall is nearer, it appears 0.5 short of the wall instead.
							float projectileRange = (base.characterBody ? base.characterBody.radius : 0.5f) + 1f;
							Vector3 popPoint = aimRay.GetPoint(projectileRange);
							if (Physics.Raycast(aimRay, out RaycastHit wall, projectileRange, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
							{
								popPoint = wall.point - aimRay.direction * 0.5f;
							}
							ReleaseBall(popPoint, velocity);
						}
						if (caughtRocketVisual)
						{
							Destroy(caughtRocketVisual);
							// Holding jump when the rocket arrives makes the player ride it rather
							// than just catch it.
							bool rideRocket = base.inputBank && base.inputBank.jump.down;
							GetComponent<V1RocketRider>()?.CatchHookedRocket(tipAtLaunch, HandPosition(), caughtRocketRotation, rideRocket);
						}
						V1Sound.StopLoop(ref pullLoop);
						V1Sound.Play("ROUK_WhipCatch", base.gameObject);
						visual?.SetLocalState(5, hookPoint);
						outer.SetNextStateToMain();
					}
					break;
				}
			}
		}

		/// <summary>
		/// Returns the nearest sweep hit whose entity, or a parent of its collider, has an
		/// IInteractable. Unity gives a zero point for colliders already overlapping the sphere
		/// when the sweep starts, so the collider's bounds center is used instead.
		/// </summary>
		private bool FindInteractable(float step, out RaycastHit grab)
		{
			grab = default;
			bool found = false;
			foreach (RaycastHit h in Physics.SphereCastAll(hookPoint, 0.5f * K, throwDir, step, LayerIndex.CommonMasks.interactable, QueryTriggerInteraction.Collide))
			{
				if (!h.collider)
				{
					continue;
				}
				EntityLocator locator = h.collider.GetComponent<EntityLocator>();
				GameObject owner = locator && locator.entity ? locator.entity : h.collider.gameObject;
				if (owner.GetComponent<IInteractable>() == null && h.collider.GetComponentInParent<IInteractable>() == null)
				{
					continue;
				}
				if (!found || h.distance < grab.distance)
				{
					grab = h;
					if (grab.point == Vector3.zero) { grab.point = h.collider.bounds.center; }
					found = true;
				}
			}
			return found;
		}
		internal string DebugPhase { get { return phase.ToString(); } }
		internal Vector3 DebugHook { get { return hookPoint; } }
		internal bool DebugCarrying { get { return CarryingSomething; } }

		private bool CarryingSomething
		{
			get { return caughtRocketVisual || caughtBall != NetworkInstanceId.Invalid; }
		}

		/// <summary>
		/// Called on every tick of every phase. The held ball gets a fresh hold message each time,
		/// so the server keeps it pinned to the moving tip.
		/// </summary>
		private void CarryCaught()
		{
			if (caughtRocketVisual)
			{
				caughtRocketVisual.transform.position = hookPoint;
			}
			if (caughtBall != NetworkInstanceId.Invalid)
			{
				NetMessages.Send(new ServerHookCannonball { ball = caughtBall, hold = true, position = hookPoint }, true);
			}
		}

		/// <summary>
		/// Picks up at most one rocket, and only one this character owns. The test is a capsule
		/// around this tick's path: the rocket must lie between -radius and step + radius along the
		/// throw, and within radius + 0.5·K of the line. For example, with radius 2.5 and step 5,
		/// that is -2.5 to 7.5. The real rocket is destroyed by a server request and replaced with
		/// a local visual copy.
		/// </summary>
		private bool TryCatchRocket(float radius, float step)
		{
			if (caughtRocketVisual)
			{
				return false;
			}
			foreach (V1Rocket rocket in V1Rocket.instances)
			{
				if (!rocket)
				{
					continue;
				}
				ProjectileController controller = rocket.GetComponent<ProjectileController>();
				if (!controller || controller.owner != gameObject)
				{
					continue;
				}
				Vector3 to = rocket.transform.position - hookPoint;
				float along = Vector3.Dot(to, throwDir);
				if (along < -radius || along > step + radius)
				{
					continue;
				}
				if ((to - throwDir * along).magnitude > radius + 0.5f * K)
				{
					continue;
				}
				caughtRocketRotation = rocket.transform.rotation;
				NetworkIdentity identity = rocket.GetComponent<NetworkIdentity>();
				if (identity)
				{
					NetMessages.Send(new ServerDestroyProjectile { requester = base.characterBody.networkIdentity.netId, projectile = identity.netId }, true);
				}
				caughtRocketVisual = UkFx.Spawn("Assets/Prefabs/Attacks and Projectiles/Rocket.prefab", hookPoint, caughtRocketRotation);
				V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
				return true;
			}
			return false;
		}

		private void BounceCoins(float radius, float step)
		{
			// Loops over a copy, so the instance list can change during the loop without breaking
			// it.
			foreach (V1Coin coin in V1Coin.instances.ToArray())
			{
				if (!coin || coin.consumed || bouncedCoins.Contains(coin) || !coin.UsableBy(gameObject))
				{
					continue;
				}
				Vector3 to = coin.transform.position - hookPoint;
				float along = Vector3.Dot(to, throwDir);
				if (along < -radius || along > step + radius)
				{
					continue;
				}
				if ((to - throwDir * along).magnitude > radius + 0.5f * K)
				{
					continue;
				}
				bouncedCoins.Add(coin);
				// The bounce point is the coin projected onto the throw line, never behind the
				// tip's position at the start of the tick.
				Vector3 at = hookPoint + throwDir * Mathf.Max(0f, along);
				coin.Rearm();
				V1Sound.Play("Play_bandit2_m2_alt_throw", coin.gameObject);
				NetworkIdentity identity = coin.GetComponent<NetworkIdentity>();
				if (identity)
				{
					NetMessages.Send(new ServerCoinBounce
					{
						coin = identity.netId,
						position = at,
						velocity = Vector3.up * 25f * K
					}, true);
				}
			}
		}

		/// <summary>
		/// Does nothing when no ball is held, and clears the id once the release is sent so it is
		/// never released twice.
		/// </summary>
		private void ReleaseBall(Vector3 at, Vector3 velocity)
		{
			if (caughtBall == NetworkInstanceId.Invalid)
			{
				return;
			}
			NetMessages.Send(new ServerHookCannonball { ball = caughtBall, hold = false, position = at, velocity = velocity }, true);
			caughtBall = NetworkInstanceId.Invalid;
		}

		/// <summary>
		/// Uses the same capsule test as rockets but only for this character's cannonball
		/// projectiles. A match without a NetworkIdentity still returns true and plays the sound,
		/// but nothing is held.
		/// </summary>
		private bool TryCatchCannonball(float radius, float step)
		{
			if (caughtBall != NetworkInstanceId.Invalid)
			{
				return false;
			}
			foreach (ProjectileController controller in InstanceTracker.GetInstancesList<ProjectileController>())
			{
				if (!controller || controller.owner != gameObject)
				{
					continue;
				}
				if (ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex) != V1Projectiles.cannonball)
				{
					continue;
				}
				Vector3 to = controller.transform.position - hookPoint;
				float along = Vector3.Dot(to, throwDir);
				if (along < -radius || along > step + radius)
				{
					continue;
				}
				if ((to - throwDir * along).magnitude > radius + 0.5f * K)
				{
					continue;
				}
				NetworkIdentity identity = controller.GetComponent<NetworkIdentity>();
				if (identity)
				{
					caughtBall = identity.netId;
					NetMessages.Send(new ServerHookCannonball { ball = caughtBall, hold = true, position = hookPoint }, true);
				}
				V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
				return true;
			}
			return false;
		}

		private void Catch(HurtBox hb)
		{
			caught = hb;
			hookPoint = hb.transform.position;
			// The offset is kept in the hurtbox's local space so TransformPoint can track it as
			// the target moves and turns.
			caughtOffset = hb.transform.InverseTransformPoint(hookPoint);
			CharacterBody body = hb.healthComponent.body;
			lightTarget = IsLight(body);
			phase = Phase.Caught;
			V1Sound.StopLoop(ref throwLoop);
			V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
			visual?.SetLocalState(2, hookPoint);
			// A short 3-unit hit fired from one unit behind the tip. The filter lets it damage
			// only the caught target's health component, for half the damage stat times the
			// configured scale.
			new BulletAttack
			{
				owner = gameObject,
				weapon = gameObject,
				origin = hookPoint - throwDir,
				aimVector = throwDir,
				damage = damageStat * 0.5f * V1Config.DamageScale.Value,
				maxDistance = 3f,
				radius = 0.5f,
				procCoefficient = 0.2f,
				force = 0f,
				hitEffectPrefab = V1Assets.hitsparkSmall,
				isCrit = RollCrit(),
				falloffModel = BulletAttack.FalloffModel.None,
				filterCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) => hit.hitHurtBox && hit.hitHurtBox.healthComponent == hb.healthComponent
			}.Fire();
		}

		/// <summary>
		/// The order of checks matters. A missing body, a champion or boss, or the heavy flag is
		/// always heavy. A FilthModel body is light whatever its hull. Otherwise only human-hull
		/// bodies of mass 200 or less are light. A body with neither motor nor rigidbody counts as
		/// 1000 and so as heavy.
		/// </summary>
		public static bool IsLight(CharacterBody body)
		{
			if (!body)
			{
				return false;
			}
			if (body.isChampion || body.isBoss)
			{
				return false;
			}
			if ((body.bodyFlags & HeavyBodyFlag) != 0)
			{
				return false;
			}
			if (body.GetComponent<FilthModel>())
			{
				return true;
			}
			if (body.hullClassification != HullClassification.Human)
			{
				return false;
			}
			float mass = body.characterMotor ? body.characterMotor.mass : (body.rigidbody ? body.rigidbody.mass : 1000f);
			return mass <= 200f;
		}

		private void StartPull()
		{
			phase = Phase.Pulling;
			pullTimer = 0f;
			stallFrom = base.transform.position;
			stallTimer = 0f;
			V1Sound.StopLoop(ref throwLoop);
			V1Sound.Play("ROUK_WhipPull", base.gameObject);
			pullLoop = V1Sound.StartLoop("ROUK_WhipPullLoop", base.transform, UnityEngine.Random.Range(0.9f, 1.1f));
			woosh = V1Sound.Play("ROUK_WhipWoosh", base.gameObject);
			// Only light targets are dragged by the server, and they get the pulling visual state.
			// For heavy targets and terrain, Pull moves the player instead.
			if (lightTarget && caught)
			{
				NetworkIdentity identity = caught.healthComponent.GetComponent<NetworkIdentity>();
				if (identity)
				{
					pulledEnemy = identity.netId;
					NetMessages.Send(new ServerPullBody { puller = base.characterBody.networkIdentity.netId, target = identity.netId, speed = PullSpeed * K }, true);
				}
				visual?.SetLocalState(3, hookPoint);
			}
			if (v1 && v1.sliding)
			{
				v1.StopSlide();
			}
		}

		/// <summary>
		/// For a light target this tick only watches the enemy's pull. It ends on death, after 20
		/// seconds, or once the target is within 3·K + 1 of the player's core, which is 4 units at
		/// K = 1. Otherwise it flies the player toward the tip.
		/// </summary>
		private void Pull(float dt)
		{
			pullTimer += dt;
			if (lightTarget)
			{
				if (!caught || !caught.healthComponent || !caught.healthComponent.alive || pullTimer > 20f)
				{
					BeginReturn();
					return;
				}
				hookPoint = caught.transform.TransformPoint(caughtOffset);
				if (Vector3.Distance(hookPoint, base.characterBody.corePosition) < 3f * K + 1f)
				{
					BeginReturn();
				}
				return;
			}
			if (!terrainGrab)
			{
				if (!caught || !caught.healthComponent || !caught.healthComponent.alive)
				{
					BeginReturn();
					return;
				}
				hookPoint = caught.transform.TransformPoint(caughtOffset);
			}
			if (!base.characterMotor)
			{
				BeginReturn();
				return;
			}
			Vector3 toTarget = hookPoint - base.characterBody.corePosition;
			// Arrival distance is measured from the core, so the player's own radius is added to
			// 1.5·K for terrain or 2·K for enemies.
			float limit = (terrainGrab ? 1.5f : 2f) * K + base.characterBody.radius;
			if (base.inputBank && base.inputBank.jump.justPressed)
			{
				// Jumping off keeps up to 30·K of current speed plus a 15·K upward kick, then
				// recalls the tip.
				Vector3 keep = Vector3.ClampMagnitude(base.characterMotor.velocity, 30f * K);
				keep.y += 15f * K;
				base.characterMotor.velocity = keep;
				BeginReturn();
				return;
			}
			// Any arrival condition pops the player upward by 15·K, plus the height of the tip
			// above the core, so a tip high on a wall still lifts them over it.
			if (toTarget.magnitude <= limit || pullTimer > 20f || (!terrainGrab && TouchingCaught(dt)) || Stalled(dt))
			{
				float rise = Mathf.Max(0f, hookPoint.y - base.characterBody.corePosition.y);
				base.characterMotor.velocity = Vector3.up * (15f * K + rise);
				base.characterMotor.Motor.ForceUnground(0.1f);
				BeginReturn();
			}
			else
			{
				base.characterMotor.velocity = toTarget.normalized * PullSpeed * K;
				base.characterMotor.Motor.ForceUnground(0.1f);
				if (v1)
				{
					// Normal movement stays locked while flying; each way out of this state
					// unlocks it.
					v1.movementLocked = true;
				}
			}
		}

		private bool TouchingCaught(float dt)
		{
			if (!caught || !caught.healthComponent || !playerCollider)
			{
				return false;
			}
			// Distances are taken from the point on the player's capsule nearest the tip. The
			// limit adds one tick of pull travel so a fast approach cannot step past the target
			// between checks.
			Vector3 playerPoint = playerCollider.ClosestPoint(hookPoint);
			float stepReach = PullSpeed * K * dt;
			float limit = 0.25f * K + stepReach;
			CharacterBody body = caught.healthComponent.body;
			if (body)
			{
				Collider bodyCol = body.GetComponent<Collider>();
				if (bodyCol && Near(bodyCol, playerPoint, limit))
				{
					return true;
				}
				HurtBoxGroup group = body.hurtBoxGroup;
				if (group && group.hurtBoxes != null)
				{
					foreach (HurtBox box in group.hurtBoxes)
					{
						if (box && box.collider && Near(box.collider, playerPoint, limit))
						{
							return true;
						}
					}
				}
			}
			return caught.collider && Near(caught.collider, playerPoint, limit);
		}

		private static bool Near(Collider c, Vector3 point, float limit)
		{
			if (!c.enabled || !c.gameObject.activeInHierarchy)
			{
				return false;
			}
			// Collider.ClosestPoint works only on convex mesh colliders, so concave ones are never
			// counted as touching.
			if (c is MeshCollider mesh && !mesh.convex)
			{
				return false;
			}
			return (c.ClosestPoint(point) - point).sqrMagnitude <= limit * limit;
		}
		private bool Stalled(float dt)
		{
			stallTimer += dt;
			// The stall check runs every third of a second. The player is stuck when they moved
			// less than one unit (squared distance below 1) in that window, once the pull has
			// lasted over half a second.
			if (stallTimer < 1f / 3f)
			{
				return false;
			}
			bool stuck = (base.transform.position - stallFrom).sqrMagnitude < 1f && pullTimer > 0.5f;
			stallFrom = base.transform.position;
			stallTimer = 0f;
			return stuck;
		}

		public void Cancel()
		{
			// Ends the hook at once with no retract, stopping the enemy pull, the sounds and the
			// movement lock, and resetting the visual.
			if (!base.isAuthority)
			{
				return;
			}
			StopEnemyPull();
			V1Sound.StopLoop(ref throwLoop);
			V1Sound.StopLoop(ref pullLoop);
			V1Sound.StopLoop(ref woosh);
			caught = null;
			if (v1)
			{
				v1.movementLocked = false;
			}
			visual?.SetLocalState(0, Vector3.zero);
			outer.SetNextStateToMain();
		}

		private void StopEnemyPull()
		{
			if (pulledEnemy == NetworkInstanceId.Invalid)
			{
				return;
			}
			// Sending a zero speed for the same target stops the server-side pull.
			NetMessages.Send(new ServerPullBody { puller = base.characterBody.networkIdentity.netId, target = pulledEnemy, speed = 0f }, true);
			pulledEnemy = NetworkInstanceId.Invalid;
		}

		private void BeginReturn()
		{
			// Calling this more than once is harmless; only the first call changes the phase.
			if (phase == Phase.Returning)
			{
				return;
			}
			bool completedPull = phase == Phase.Pulling;
			StopEnemyPull();
			phase = Phase.Returning;
			V1Sound.StopLoop(ref throwLoop);
			V1Sound.StopLoop(ref pullLoop);
			V1Sound.StopLoop(ref woosh);
			// A finished pull plays the done sound. Any other recall starts the retract sound
			// loop.
			if (completedPull)
			{
				V1Sound.Play("ROUK_WhipPullDone", base.gameObject);
			}
			else
			{
				V1Sound.Play("ROUK_WhipPull", base.gameObject);
				pullLoop = V1Sound.StartLoop("ROUK_WhipPullLoop", base.transform, UnityEngine.Random.Range(0.9f, 1.1f));
			}
			returnTimer = 0f;
			// Measured in K-free units with a floor of 25, this sets the return speed used in
			// FixedUpdate and OnExit.
			returnDistance = Mathf.Max(Vector3.Distance(HandPosition(), hookPoint) / K, 25f);
			caught = null;
			if (v1)
			{
				v1.movementLocked = false;
			}
			visual?.SetLocalState(4, hookPoint);
		}

		public override void OnExit()
		{
			if (caughtRocketVisual)
			{
				Destroy(caughtRocketVisual);
			}
			// A ball still held when the state ends, for example through Cancel, is let go at the
			// tip, moving toward the player at the return speed.
			if (isAuthority && caughtBall != NetworkInstanceId.Invalid)
			{
				Vector3 pullVelocity = (base.transform.position - hookPoint).normalized * (100f + returnDistance / 2f) * K;
				ReleaseBall(hookPoint, pullVelocity);
			}
			V1Sound.StopLoop(ref throwLoop);
			V1Sound.StopLoop(ref pullLoop);
			V1Sound.StopLoop(ref woosh);
			if (v1)
			{
				v1.movementLocked = false;
			}
			// State 5 means the tip was caught at the hand, so that visual is left alone. Any
			// other exit resets it.
			if (isAuthority && visual && visual.localState != 5)
			{
				visual.SetLocalState(0, Vector3.zero);
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			// Only an interrupt of Death priority can end this state early.
			return InterruptPriority.Death;
		}
	}
}
