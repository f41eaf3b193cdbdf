/*
 * Drives a small melee enemy: its model effects, its server-side AI and the entity states it moves
 * through. FilthModel sits on the body and handles the spawn flash, the mouth material swap, the
 * trails, the running and falling animator parameters, the falling scream and a ragdoll on death.
 * FilthBrain sets move speed and skill cooldown from the difficulty, and on difficulty 4 or higher
 * it starts FilthJump when the target is above or far away. FilthSpawn, FilthBite, FilthJump,
 * FilthJumpLand and FilthDeath each look up FilthModel and FilthBrain on the same object and still
 * run when either is missing. FilthBrain.Attacked, called by the bite and by the brain's own
 * dives, pushes readyAt forward, and that time gates when the next dive may start.
 */
using System.Linq;
using EntityStates;
using ROUK.Common;
using ROUK.Movement;
using ROUK.UkAssets;
using ROUK.Visuals;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Enemies
{
	/// <summary>
	/// Empty handlers named after the clips' animation events, so those events have a method to
	/// call; the gameplay timing they mark is kept by time constants in the states instead
	/// (FilthBite's StopTracking, DamageStart, DamageEnd, SwingEnd).
	/// </summary>
	public class FilthAnimEvents : MonoBehaviour
	{
		public void Footstep() {}
		public void StopTracking() {}

		public void DamageStart() {}
		public void MouthClose() {}
		public void DamageEnd() {}
		public void SwingEnd() {}

		public void JumpStart() {}
		public void PullOut() {}
		public void JumpEndEnd() {}

		public void ChestExplodeEnd() {}
	}
	/// <summary>
	/// Every field is found in Awake through the ModelLocator; with no model they all stay null and
	/// each method checks before use.
	/// </summary>
	public class FilthModel : MonoBehaviour
	{
		CharacterBody body;
		public Transform model;
		public Animator animator;
		CharacterModel characterModel;
		GameObject spawnEffect;
		Transform spawnBubble;
		Light spawnLight;
		TrailRenderer biteTrail, diveTrail;
		Transform pose;
		/// <summary>
		/// -1 means no renderer with an open-mouth material was found, so MouthClose and Update
		/// never swap materials.
		/// </summary>
		int mouthIndex = -1;
		Material mouthOpen, mouthClosed;
		/// <summary>
		/// Time at which the open material comes back; 0 means no restore is pending.
		/// </summary>
		float mouthOpenAt;
		public bool diving;
		bool ragdolled, spawning;

		void Awake()
		{
			body = GetComponent<CharacterBody>();
			model = GetComponent<ModelLocator>()?.modelTransform;
			if (!model) return;
			animator = model.GetComponent<Animator>();
			characterModel = model.GetComponent<CharacterModel>();
			spawnEffect = model.Find("SpawnEffect Melee")?.gameObject;
			spawnBubble = spawnEffect ? spawnEffect.transform.Find("Sphere") : null;
			spawnLight = spawnEffect ? spawnEffect.GetComponentInChildren<Light>(true) : null;
			biteTrail = Filth.FindDeep(model, "BiteTrail")?.GetComponent<TrailRenderer>();
			diveTrail = Filth.FindDeep(model, "DiveTrail")?.GetComponent<TrailRenderer>();
			pose = model.Find("ZombieFilth");

			// Scans the default materials for one whose name starts with "Filth Mouth Open"; if
			// several match, the last one wins. If the closed material fails to load, mouthClosed
			// stays null and the mouth never changes.
			if (characterModel)
				for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
				{
					Material m = characterModel.baseRendererInfos[i].defaultMaterial;
					if (m && m.name.StartsWith("Filth Mouth Open"))
					{
						mouthIndex = i;
						mouthOpen = m;
						Material c = UkAssetLoader.Load<Material>("Assets/Models/Enemies/Zombies/Filth Mouth Closed.mat");
						mouthClosed = c ? UkV1Prefabs.ToHG(c) : null;
					}
				}
		}
		/// <summary>
		/// Resets the bubble to scale 1 and the light to full range and restarts the particles from
		/// empty, then UpdateSpawn shrinks both each frame. CancelInvoke before Invoke means a
		/// second call restarts the full 2 s window rather than ending early.
		/// </summary>
		public void PlaySpawn()
		{
			V1Sound.Play("ROUK_FilthSpawn", gameObject);
			if (!spawnEffect) return;
			spawnEffect.SetActive(true);
			if (spawnBubble) spawnBubble.localScale = Vector3.one;
			if (spawnLight) { spawnLight.enabled = true; spawnLight.range = SpawnLightRange; }
			foreach (ParticleSystem p in spawnEffect.GetComponentsInChildren<ParticleSystem>(true))
			{
				p.Clear(true);
				p.Play(true);
			}
			spawning = true;
			CancelInvoke("EndSpawn");
			Invoke("EndSpawn", 2f);
		}
		/// <summary>
		/// Both shrink to zero in 0.5 s at any size: the light loses 50×SizeScale per second from
		/// 25×SizeScale, and the bubble loses 2 per second from scale 1.
		/// </summary>
		static float SpawnLightRange => 25f * Filth.SizeScale;
		void EndSpawn()
		{
			spawning = false;
			if (spawnEffect) spawnEffect.SetActive(false);
		}
		void UpdateSpawn()
		{
			if (!spawning) return;
			if (spawnBubble) spawnBubble.localScale = Vector3.one * Mathf.Max(0f, spawnBubble.localScale.x - 2f * Time.deltaTime);
			if (spawnLight && spawnLight.range > 0f)
			{
				spawnLight.range = Mathf.Max(0f, spawnLight.range - 50f * Filth.SizeScale * Time.deltaTime);
				if (spawnLight.range <= 0f) spawnLight.enabled = false;
			}
		}

		/// <summary>
		/// Layer 0 at normalized time 0, so asking for the state already playing restarts it from
		/// the start.
		/// </summary>
		public void Play(string state)
		{
			if (animator) animator.Play(state, 0, 0f);
		}
		public void Bite()
		{
			if (animator) animator.SetTrigger("Swing");
		}
		public void SetBiting(bool on)
		{
			if (biteTrail) { biteTrail.enabled = on; biteTrail.emitting = on; }
			if (on) MouthClose();
		}
		/// <summary>
		/// The trail stays enabled and only emitting changes, so the segments already drawn can
		/// fade out after the dive. The diving flag also freezes the fall timer and tilts the pose
		/// in LateUpdate.
		/// </summary>
		public void SetDiving(bool on)
		{
			diving = on;
			if (diveTrail) { diveTrail.enabled = true; diveTrail.emitting = on; }
		}
		/// <summary>
		/// Each call pushes the reopen time to 0.75 s from now, so repeated hits keep the mouth
		/// shut; Update puts the open material back.
		/// </summary>
		public void MouthClose()
		{
			if (mouthIndex < 0 || !mouthClosed) return;
			characterModel.baseRendererInfos[mouthIndex].defaultMaterial = mouthClosed;
			mouthOpenAt = Time.time + 0.75f;
		}

		void Update()
		{
			UpdateSpawn();
			// Setting mouthOpenAt back to 0 makes the restore happen once per close.
			if (mouthIndex >= 0 && characterModel && mouthOpenAt > 0f && Time.time >= mouthOpenAt)
			{
				mouthOpenAt = 0f;
				characterModel.baseRendererInfos[mouthIndex].defaultMaterial = mouthOpen;
			}
		}

		bool falling;
		float airTime;
		AudioSource scream;

		internal bool isFalling => falling;
		internal bool isScreaming => scream && scream.isPlaying;

		void LateUpdate()
		{
			if (!model || ragdolled || !animator) return;
			EstimateVelocity();
			Vector3 velocity = Velocity;
			float groundSpeed = new Vector2(velocity.x, velocity.z).magnitude;
			bool grounded = body && body.characterMotor && body.characterMotor.isGrounded;

			// Runs after the frame's animation update, so the pose rotation written below is what
			// shows this frame.
			animator.SetBool("Running", groundSpeed > 1f);
			float moveSpeed = body ? body.moveSpeed : 0f;
			// Playback rate is ground speed over move speed, capped at 1.5: 3 over 6 gives 0.5, 9
			// over 6 gives 1.5; airborne or standing still gives 1.
			animator.SetFloat("RunSpeed", grounded && groundSpeed > 1f && moveSpeed > 0f ? Mathf.Min(groundSpeed / moveSpeed, 1.5f) : 1f);

			UpdateFalling(grounded, velocity);

			// While diving, the pose faces the model's forward plus five times the velocity
			// direction and is pitched 90° about its own x axis; at any other time it returns to
			// rest.
			if (pose)
				if (diving && velocity.sqrMagnitude > 1f)
				{
					pose.LookAt(pose.position + model.forward + velocity.normalized * 5f);
					pose.Rotate(Vector3.right * 90f, Space.Self);
				}
				else pose.localRotation = Quaternion.identity;
		}
		void UpdateFalling(bool grounded, Vector3 velocity)
		{
			// Falling starts only after more than 0.1 s off the ground, so short drops do not
			// trigger it. A dive resets the timer, so a dive never counts as falling.
			airTime = grounded || diving ? 0f : airTime + Time.deltaTime;
			bool isFalling = airTime > 0.1f;

			// Animator parameters change only on a transition, and landing stops the scream.
			if (isFalling != falling)
			{
				falling = isFalling;
				animator.SetBool("Falling", falling);
				if (falling) animator.SetTrigger("StartFalling");
				else V1Sound.StopLoop(ref scream);
			}

			// The scream starts only while moving down, when none is playing and time is not
			// paused, with a random pitch between 0.8 and 1.2.
			if (falling && velocity.y < 0f && !scream && Time.timeScale > 0f)
				scream = V1Sound.Play("ROUK_FilthScream", gameObject, 1f, Random.Range(0.8f, 1.2f), true);
		}
		/// Authoritative motor velocity, or a locally-derived estimate where this instance has no authority.
		Vector3 Velocity
		{
			get
			{
				// Zero when there is no motor; the estimate is used on instances without
				// authority, whose motor velocity is not driven locally.
				CharacterMotor motor = body ? body.characterMotor : null;
				if (!motor) return Vector3.zero;
				if (!motor.hasEffectiveAuthority) return estimatedVelocity;
				return motor.velocity;
			}
		}
		internal Vector3 estimatedVelocity;
		Vector3 lastPosition;
		bool hasLastPosition;
		/// <summary>
		/// Smooths frame displacement over dt at a rate of 15 per second. At dt 1/60 the blend
		/// factor is 1−e^−0.25 ≈ 0.22, so each frame moves about 22% toward the raw value. The
		/// first call only stores the position, and a zero dt is skipped to avoid dividing by zero.
		/// </summary>
		void EstimateVelocity()
		{
			float dt = Time.deltaTime;
			if (dt <= 0f) return;
			if (hasLastPosition)
				estimatedVelocity = Vector3.Lerp(estimatedVelocity, (transform.position - lastPosition) / dt, 1f - Mathf.Exp(-dt * 15f));
			lastPosition = transform.position;
			hasLastPosition = true;
		}

		/// <summary>
		/// Each tuple is (bone, end bone that sets the capsule length, parent bone for the joint,
		/// radius as a fraction of length). Parents come before their children so the parent's
		/// Rigidbody already exists when the joint is made.
		/// </summary>
		static readonly (string, string, string, float)[] ragdollBones = new[]
		{
			("Spine_01", "Spine_02", null, 0.6f),
			("Spine_02", "Neck", "Spine_01", 0.5f),
			("Head", "Head_End", "Spine_02", 0.6f),
			("Thigh_Left", "Leg_Left", "Spine_01", 0.25f),
			("Leg_Left", "Foot_Left", "Thigh_Left", 0.2f),
			("Thigh_Right", "Leg_Right", "Spine_01", 0.25f),
			("Leg_Right", "Foot_Right", "Thigh_Right", 0.2f),
		};
		/// Ragdoll: rigidbodies + character joints across the bone chain, carrying the last known velocity.
		public void GoLimp()
		{
			if (ragdolled || !model) return;
			ragdolled = true;
			V1Sound.StopLoop(ref scream);
			// Velocity is read before the model is detached and the animator is stopped.
			Vector3 velocity = Velocity;
			EndSpawn();
			// Each renderer's default material is written in directly and its property block is
			// cleared, so the look stays fixed once CharacterModel is destroyed.
			if (characterModel)
			{
				characterModel.enabled = false;
				foreach (CharacterModel.RendererInfo info in characterModel.baseRendererInfos)
					if (info.renderer)
					{
						info.renderer.sharedMaterials = new[] { info.defaultMaterial };
						info.renderer.SetPropertyBlock(null);
					}
				Destroy(characterModel);
			}
			// Hurtboxes and colliders are removed at once, before the ragdoll capsules are added,
			// so the only colliders left on the model are the ragdoll's.
			foreach (HurtBox hb in model.GetComponentsInChildren<HurtBox>(true)) DestroyImmediate(hb.gameObject);
			foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);

			// Detached with its world pose kept, so it outlives the body object that FilthDeath
			// destroys; it removes itself after 10 s.
			model.SetParent(null, true);
			if (animator) animator.enabled = false;
			if (pose) pose.localRotation = Quaternion.identity;

			int ragdollLayer = LayerIndex.ragdoll.intVal;
			var bodies = new System.Collections.Generic.Dictionary<string, Rigidbody>();
			foreach (var (name, child, parent, radiusRatio) in ragdollBones)
			{
				Transform bone = Filth.FindDeep(model, name), end = Filth.FindDeep(model, child);
				if (!bone || !end) continue;
				bone.gameObject.layer = ragdollLayer;

				Rigidbody existing = bone.GetComponent<Rigidbody>();
				Rigidbody rb = existing ? existing : bone.gameObject.AddComponent<Rigidbody>();
				rb.isKinematic = false;
				// The root bone, Spine_01, is heavier (15 against 5) so the limbs hang from it.
				rb.mass = parent == null ? 15f : 5f;
				rb.interpolation = RigidbodyInterpolation.Interpolate;

				CapsuleCollider capsule = bone.gameObject.AddComponent<CapsuleCollider>();
				// The capsule runs along local Y, from the bone to halfway toward the end bone.
				// Example: an end 0.4 away with ratio 0.25 gives height 0.4 and radius 0.1.
				Vector3 local = bone.InverseTransformPoint(end.position);
				capsule.direction = 1;
				capsule.height = Mathf.Max(0.01f, local.magnitude);
				capsule.center = local * 0.5f;
				capsule.radius = capsule.height * radiusRatio;

				// When the parent bone was missing, this bone stays a free body with no joint.
				if (parent != null && bodies.TryGetValue(parent, out Rigidbody parentBody))
				{
					CharacterJoint joint = bone.gameObject.AddComponent<CharacterJoint>();
					joint.connectedBody = parentBody;
					joint.enableProjection = true;
					joint.lowTwistLimit = new SoftJointLimit { limit = -40f };
					joint.highTwistLimit = new SoftJointLimit { limit = 40f };
					joint.swing1Limit = new SoftJointLimit { limit = 50f };
					joint.swing2Limit = new SoftJointLimit { limit = 30f };
				}
				// Each body starts with the pre-death velocity, so the ragdoll keeps the body's
				// momentum.
				rb.velocity = velocity;
				bodies[name] = rb;
			}
			Destroy(model.gameObject, 10f);
		}
	}
	/// <summary>
	/// Server-side AI: difficulty scaling of speed and cooldown, and on higher difficulties
	/// jump-dives at targets that are above or far away.
	/// </summary>
	public class FilthBrain : MonoBehaviour
	{
		CharacterBody body;
		EntityStateMachine machine;
		/// <summary>
		/// 2 until Start replaces it with the current difficulty; FilthBite also reads it to choose
		/// its aim behaviour.
		/// </summary>
		public int difficulty = 2;
		/// <summary>
		/// The brain does not start a dive before this time.
		/// </summary>
		public float readyAt;
		/// <summary>
		/// Scheduled dive time; -1 means none is scheduled.
		/// </summary>
		float diveAt = -1f;
		float randomJumpAt;

		void Start()
		{
			body = GetComponent<CharacterBody>();
			machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
			difficulty = Filth.UkDifficulty();
			// The new base speed only takes effect once the stats are marked dirty and recomputed.
			body.baseMoveSpeed = Filth.Speed(difficulty) * V1Motor.Scale;
			body.MarkAllStatsDirty();
			GenericSkill primary = body.skillLocator ? body.skillLocator.primary : null;
			if (primary)
			{
				primary.cooldownOverride = Filth.CooldownSeconds(difficulty);
				primary.RecalculateValues();
			}
		}
		public void Attacked() => readyAt = Time.time + Filth.CooldownSeconds(difficulty);
		public CharacterBody Target()
		{
			// Null when the body has no master, the master has no BaseAI, or the AI has no current
			// enemy.
			BaseAI ai = body && body.master ? body.master.GetComponent<BaseAI>() : null;
			return ai && ai.currentEnemy != null ? ai.currentEnemy.characterBody : null;
		}

		void FixedUpdate()
		{
			if (!NetworkServer.active || difficulty < 4 || !body || !machine) return;
			// If any condition fails (not in the main state, airborne or still on cooldown), a
			// pending dive is dropped so it cannot fire later.
			if (!(machine.state is GenericCharacterMain) || !body.characterMotor || !body.characterMotor.isGrounded || Time.time < readyAt)
			{
				diveAt = -1f;
				return;
			}
			CharacterBody target = Target();
			if (!target) return;

			float s = V1Motor.Scale, size = Filth.SizeScale;
			float distance = Vector3.Distance(target.corePosition, body.corePosition);
			// Dives only at range: beyond melee reach (3×Scale + radius + 1.5) and within
			// 20×SizeScale, and only with a clear world line to the target.
			if (distance <= 3f * s + body.radius + 1.5f || distance > 20f * size) return;
			if (Physics.Linecast(body.corePosition, target.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				return;

			// A target more than 5×SizeScale higher gets one dive after a random 0–0.5 s delay. A
			// level target over 10×SizeScale away is checked once per second with a 20% chance to
			// dive at once.
			if (target.footPosition.y > body.footPosition.y + 5f * size)
			{
				if (diveAt < 0f) diveAt = Time.time + Random.Range(0f, 0.5f);
			}
			else if (distance > 10f * size && Time.time >= randomJumpAt)
			{
				randomJumpAt = Time.time + 1f;
				if (Random.value > 0.8f) diveAt = Time.time;
			}

			// Attacked starts the cooldown, so readyAt blocks another dive until it ends.
			if (diveAt >= 0f && Time.time >= diveAt)
			{
				diveAt = -1f;
				Attacked();
				machine.SetNextState(new FilthJump());
			}
		}
	}
	public class FilthSpawn : BaseState
	{
		/// <summary>
		/// The state goes back to main after 0.6 s, while the visual effect from PlaySpawn keeps
		/// running for its own 2 s.
		/// </summary>
		public const float Duration = 0.6f;
		public override void OnEnter()
		{
			base.OnEnter();
			FilthModel model = GetComponent<FilthModel>();
			// With no FilthModel, only the sound plays.
			if (model) model.PlaySpawn();
			else V1Sound.Play("ROUK_FilthSpawn", gameObject);
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
		}
		/// <summary>
		/// Only an interrupt of Vehicle priority or higher can end the spawn state early.
		/// </summary>
		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
	}
	public class FilthBite : BaseState
	{
		/// <summary>
		/// Seconds at attack speed 1; Scaled divides them by attack speed, so at 1.25 the damage
		/// window opens at 0.391/1.25 ≈ 0.313 s.
		/// </summary>
		const float StopTracking = 0.256f, DamageStart = 0.391f, DamageEnd = 0.592f, SwingEnd = 1.115f;

		OverlapAttack attack;
		Vector3 lungeDirection;
		bool tracking = true, hitSomething, biting;
		FilthModel look;
		FilthBrain brain;

		public override void OnEnter()
		{
			base.OnEnter();
			look = GetComponent<FilthModel>();
			brain = GetComponent<FilthBrain>();
			brain?.Attacked();
			V1Sound.Play("ROUK_FilthSwing", gameObject);
			look?.Bite();
			if (characterBody) characterBody.SetAimTimer(2f);
			Transform model = GetModelTransform();
			attack = new OverlapAttack
			{
				attacker = gameObject,
				inflictor = gameObject,
				teamIndex = GetTeam(),
				damage = damageStat * 2f,
				pushAwayForce = 500f,
				procCoefficient = 1f,
				isCrit = RollCrit(),
				hitBoxGroup = model ? model.GetComponents<HitBoxGroup>().FirstOrDefault(g => g.groupName == "Bite") : null
			};
			// Starts as the current facing and is turned by tracking until StopTracking.
			lungeDirection = characterDirection ? characterDirection.forward : transform.forward;
		}
		float Scaled(float t) => t / attackSpeedStat;
		/// <summary>
		/// Without a brain, difficulty 2 is used.
		/// </summary>
		int Difficulty => brain ? brain.difficulty : 2;

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			// SetBiting must reach every client so their mouths/trails match (renderer only).
			bool biteActive = fixedAge >= Scaled(DamageStart) && fixedAge < Scaled(DamageEnd);
			if (biteActive != biting)
			{
				biting = biteActive;
				look?.SetBiting(biteActive);
			}

			if (!isAuthority) return;
			// Movement input is cleared on every tick so the AI cannot walk the body during the
			// swing.
			if (characterMotor) characterMotor.moveDirection = Vector3.zero;

			CharacterBody target = brain ? brain.Target() : null;
			// Aims at the target, else at the input aim, else keeps the current direction. At the
			// cutoff, difficulty 4 or higher leads the target by 0.2 s of its velocity. The
			// direction is flattened to the horizontal plane.
			if (tracking)
			{
				Vector3 desired = target ? target.corePosition - transform.position
					: inputBank ? inputBank.aimDirection : lungeDirection;
				if (fixedAge >= Scaled(StopTracking))
				{
					tracking = false;
					if (Difficulty >= 4 && target && target.characterMotor)
						desired = target.corePosition + target.characterMotor.velocity * 0.2f - transform.position;
				}
				desired.y = 0f;
				if (desired.sqrMagnitude > 0.001f)
				{
					Quaternion towards = Quaternion.LookRotation(desired);
					Quaternion current = Quaternion.LookRotation(lungeDirection);
					// Above difficulty 1 the turn is instant; otherwise it is capped at 720° per
					// second, which is 14.4° per tick at a 0.02 s step.
					lungeDirection = ((Difficulty > 1 ? towards : Quaternion.RotateTowards(current, towards, 720f * Time.fixedDeltaTime)) * Vector3.forward);
					if (characterDirection) characterDirection.forward = lungeDirection;
				}
			}

			if (biteActive)
			{
				if (characterMotor)
				{
					// Only the horizontal velocity is replaced, so gravity still acts during the
					// lunge.
					Vector3 lunge = lungeDirection * Filth.LungeSpeed(Difficulty) * V1Motor.Scale;
					lunge.y = characterMotor.velocity.y;
					characterMotor.velocity = lunge;
				}
				// The hit sound and mouth close happen only on the first successful Fire of this
				// bite.
				if (attack.hitBoxGroup && attack.Fire() && !hitSomething)
				{
					hitSomething = true;
					V1Sound.Play("ROUK_FilthHit", gameObject);
					look?.MouthClose();
				}
			}
			if (fixedAge >= Scaled(SwingEnd)) outer.SetNextStateToMain();
		}
		public override void OnExit()
		{
			// Stops the trail and bite state even when the state is left during the active window.
			look?.SetBiting(false);
			base.OnExit();
		}
		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
	}
	public class FilthJump : BaseState
	{
		const float LaunchAt = 0.339f;

		OverlapAttack attack;
		FilthModel look;
		FilthBrain brain;
		bool launched, damaging, hitSomething;
		float launchAge, gravityScale = 1f;
		Run.FixedTimeStamp lastHitTime;

		public override void OnEnter()
		{
			base.OnEnter();
			look = GetComponent<FilthModel>();
			brain = GetComponent<FilthBrain>();
			look?.Play("JumpStart");
			if (characterMotor) characterMotor.velocity = Vector3.zero;
			Transform model = GetModelTransform();
			attack = new OverlapAttack
			{
				attacker = gameObject,
				inflictor = gameObject,
				teamIndex = GetTeam(),
				damage = damageStat * 2f,
				pushAwayForce = 500f,
				procCoefficient = 1f,
				isCrit = RollCrit(),
				hitBoxGroup = model ? model.GetComponents<HitBoxGroup>().FirstOrDefault(g => g.groupName == "Dive") : null
			};
			// Snapshot used to detect the body being hit after the jump starts.
			lastHitTime = healthComponent ? healthComponent.lastHitTime : Run.FixedTimeStamp.negativeInfinity;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			// Launch timing scales with attack speed; the sound and trail run on every instance,
			// but the motor is changed only under authority.
			if (!launched && fixedAge >= LaunchAt / attackSpeedStat)
			{
				launched = true;
				launchAge = fixedAge;
				damaging = true;
				V1Sound.Play("ROUK_FilthSwing", gameObject);
				look?.SetDiving(true);
				if (isAuthority && characterMotor)
				{
					float size = Filth.SizeScale;
					CharacterBody target = brain ? brain.Target() : null;
					Vector3 toTarget = target ? target.footPosition - characterBody.footPosition
						: characterDirection.forward * 10f * size;
					// Horizontal push is twice the flat offset to the target, capped at
					// 25×SizeScale. At size 1, a target 8 away gives 16 and one 20 away gives 25;
					// with no target it is 10 forward, so 20.
					Vector3 towards = Vector3.ClampMagnitude(new Vector3(toTarget.x, 0f, toTarget.z) * 2f, 25f * size);
					if (towards.sqrMagnitude > 0.001f && characterDirection) characterDirection.forward = towards.normalized;
					gravityScale = characterMotor.gravityScale;
					// Sets gravityScale×|gravity.y| to 40×SizeScale, with the divisor kept at 1 or
					// more. With the 25×SizeScale upward speed, the apex comes after 0.625 s at
					// any size. The old scale is saved so OnExit can restore it.
					characterMotor.gravityScale = 40f * size / Mathf.Max(1f, -Physics.gravity.y);
					// Without forcing unground, the motor could still count as grounded and hold
					// the body down.
					characterMotor.Motor.ForceUnground();
					characterMotor.velocity = Vector3.up * 25f * size + towards;
				}
			}

			if (!isAuthority || !launched) return;
			if (characterMotor) characterMotor.moveDirection = Vector3.zero;
			// Once the body takes a hit after the jump starts, the dive deals no more damage for
			// the rest of the jump.
			if (healthComponent && healthComponent.lastHitTime.t > lastHitTime.t) damaging = false;

			if (damaging && attack.hitBoxGroup && attack.Fire() && !hitSomething)
			{
				hitSomething = true;
				V1Sound.Play("ROUK_FilthHit", gameObject);
			}

			float jumped = fixedAge - launchAge;
			// The 0.15 s margin stops the launch tick's grounded flag from ending the jump at
			// once; 6 s caps a jump that never lands.
			if ((characterMotor && characterMotor.isGrounded && jumped > 0.15f) || jumped > 6f)
				outer.SetNextState(new FilthJumpLand());
		}
		public override void OnExit()
		{
			look?.SetDiving(false);
			// The gravity scale is restored only when this instance changed it, meaning it has
			// authority and the launch happened.
			if (isAuthority && characterMotor && launched) characterMotor.gravityScale = gravityScale;
			base.OnExit();
		}
		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
	}
	public class FilthJumpLand : BaseState
	{
		/// <summary>
		/// Seconds, not scaled by attack speed.
		/// </summary>
		const float PullOut = 0.818f, EndAt = 1.285f;

		bool pulled;

		public override void OnEnter()
		{
			base.OnEnter();
			GetComponent<FilthModel>()?.Play("JumpEnd");
			// With transmit set to false, the effects are spawned only on the instance that runs
			// this code.
			if (UkEffects.filthImpact)
				EffectManager.SpawnEffect(UkEffects.filthImpact, new EffectData { origin = characterBody.footPosition }, false);
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (characterMotor) characterMotor.moveDirection = Vector3.zero;
			if (!pulled && fixedAge >= PullOut)
			{
				pulled = true;
				if (UkEffects.filthRubble)
					EffectManager.SpawnEffect(UkEffects.filthRubble, new EffectData { origin = characterBody.footPosition }, false);
			}
			if (isAuthority && fixedAge >= EndAt) outer.SetNextStateToMain();
		}
		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
	}
	public class FilthDeath : GenericCharacterDeath
	{
		public override void OnEnter()
		{
			base.OnEnter();
			V1Sound.Play("ROUK_FilthDeath", gameObject);
			GetComponent<FilthModel>()?.GoLimp();
			// The base class does not destroy the body by itself; the ragdoll, detached in GoLimp,
			// stays behind for its own 10 s.
			if (isAuthority) DestroyBodyAsapServer();
		}
		protected override bool shouldAutoDestroy => false;
	}
}
