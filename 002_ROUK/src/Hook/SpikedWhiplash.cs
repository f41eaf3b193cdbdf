using System;
using BepInEx.Logging;
using UnityEngine;
using EntityStates;
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using RoR2.Networking;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Weapons;
using ROUK.Net;
using ROUK.Visuals;

namespace ROUK.Hook {
	// Takes over the Loader's grapple hook when our character fires it:
	// the hook's own rope renderers are hidden, a straight line is drawn
	// from the hand, and the hook plays its own sounds for each phase.
	public class SpikedWhiplash : MonoBehaviour {
		const byte Idle = 0, Flying = 1, Pulling = 3, Returning = 4, Surrendered = 5;
		static GameObject hookPrefab;
		static Ray? firingAim; // aim intercepted from the FireHook state
		ProjectileController controller;
		ProjectileGrappleController grapple;
		ProjectileStickOnImpact stick;
		EntityStateMachine machine;
		CharacterBody owner;
		WhiplashVisual visual;
		V1FirstPerson firstPerson;
		Collider hookCollider;
		bool tracking, checkedOwner;
		// 0 idle, 1 throwing (FlyState), 3 on the target (GripState / stuck),
		// 4 returning (ReturnState), 5 caught back.
		byte soundState;
		AudioSource throwLoop, pullLoop, woosh;

		public static void Init() {
			try { hookPrefab = V1Assets.Load<GameObject>("RoR2/Base/Loader/LoaderYankHook.prefab"); }
			catch (Exception e) { Plugin.Log.LogWarning("ROUK: Spiked Fist hook didn't load: " + e.Message); }

			// Every hook instance gets this component, including other Loaders' hooks. Begin tells
			// them apart.
			if (hookPrefab && !hookPrefab.GetComponent<SpikedWhiplash>()) hookPrefab.AddComponent<SpikedWhiplash>();

			// Our character fires the hook silently and remembers its aim;
			// other Loaders keep the default fire sound.
			On.EntityStates.Loader.FireHook.OnEnter += (orig, self) => {
				var body = self.outer ? self.outer.commonComponents.characterBody : null;
				bool rouk = body && body.GetComponent<V1Motor>();
				// The aim is stored only for the duration of orig, so the fire hook below only
				// reacts to hooks fired from inside this state.
				if (rouk && body.inputBank && body.hasEffectiveAuthority) firingAim = body.inputBank.GetAimRay();
				string sound = FireHook.fireSoundString;
				// The sound string is static and shared by all Loaders. It is restored in finally,
				// even if orig throws.
				if (rouk) FireHook.fireSoundString = "";
				try { orig(self); }
				finally { firingAim = null; FireHook.fireSoundString = sound; }
			};
			On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += (orig, self, info) => {
				// Spawn the hook at the hand, aimed at whatever the
				// camera's ray hits, when the hand is in the clear.
				if (firingAim.HasValue && hookPrefab && info.projectilePrefab == hookPrefab) {
					var camera = new Ray(info.position, info.rotation * Vector3.forward);
					float max = hookPrefab.GetComponent<ProjectileGrappleController>()?.maxTravelDistance ?? 100f;
					// When nothing is hit, the hook aims at the point at maximum travel distance.
					var target = Physics.Raycast(camera, out var camHit, max, RoR2.LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore) ? camHit.point : camera.GetPoint(max);
					var hand = WhiplashState.HandPosition(firingAim.Value);
					// The hand spawn is used only when no world geometry lies between the camera
					// and the hand. The target must also be more than 0.1 units from the hand,
					// since LookRotation needs a non-zero direction.
					if (!Physics.Linecast(camera.origin, hand, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && (target - hand).sqrMagnitude > 0.01f) {
						info.position = hand;
						info.rotation = Quaternion.LookRotation(target - hand);
					}
				}
				orig(self, info);
			};
		}

		void Awake() {
			controller = GetComponent<ProjectileController>();
			grapple = GetComponent<ProjectileGrappleController>();
			stick = GetComponent<ProjectileStickOnImpact>();
			machine = GetComponent<EntityStateMachine>();
			hookCollider = GetComponent<Collider>();
		}

		// true when this is one of our wires that can be tracked.
		bool Begin() {
			if (checkedOwner) return tracking;
			// Nothing is cached until the owner is known, so the check repeats each frame until
			// then.
			if (!controller || !controller.owner) return false;
			checkedOwner = true;
			owner = controller.owner.GetComponent<CharacterBody>();
			// Only our hook: Loaders' other hooks must keep their own yank zip and exit cues.
			bool ours = owner && owner.GetComponent<V1Motor>();
			// Instance strings are reset from the prefab on every check, so other hooks always get
			// the default cues.
			LoaderSounds(!ours);
			if (!ours) return false;
			visual = owner.GetComponent<WhiplashVisual>();
			firstPerson = owner.GetComponent<V1FirstPerson>();
			tracking = true;

			if (Local) visual.SetLocalState(Flying, base.transform.position);
			soundState = Flying;
			V1Sound.Play("Play_bandit2_m2_alt_throw#WhipThrow", owner.gameObject);
			throwLoop = V1Sound.StartLoop("ROUK_WhipThrowLoop", owner.transform, UnityEngine.Random.Range(0.9f, 1.1f), 1f);
			return true;
		}

		// Mutes the Loader's exit and stick sounds on our hook, restores them on others.
		void LoaderSounds(bool on) {
			var g = hookPrefab ? hookPrefab.GetComponent<ProjectileGrappleController>() : null;
			var s = hookPrefab ? hookPrefab.GetComponent<ProjectileStickOnImpact>() : null;
			if (grapple && g) grapple.exitSoundString = on ? g.exitSoundString : "";
			if (stick && s) stick.stickSoundString = on ? s.stickSoundString : "";
			// Also stops cues already started on the rope end.
			if (!on && grapple && grapple.ropeEndTransform) AkSoundEngine.StopAll(grapple.ropeEndTransform.gameObject);
		}

		void PlaySounds(byte state) {
			// Sounds play only on a state change. Flying has no case because Begin already plays
			// the throw.
			if (state == soundState) return;
			byte from = soundState;
			soundState = state;
			switch (state) {
				case Pulling:
					V1Sound.StopLoop(ref throwLoop);
					V1Sound.Play("Play_captain_m2_tazer_impact", owner.gameObject);
					V1Sound.Play("ROUK_WhipPull", owner.gameObject);
					V1Sound.StopLoop(ref pullLoop);
					pullLoop = V1Sound.StartLoop("ROUK_WhipPullLoop", owner.transform, UnityEngine.Random.Range(0.9f, 1.1f), 1f);
					woosh = V1Sound.Play("ROUK_WhipWoosh", owner.gameObject);
					break;
				case Returning:
					StopSounds();
					// Pull-done only follows a pull; a hook returning straight from flight plays
					// the pull sounds instead.
					if (from == Pulling) V1Sound.Play("ROUK_WhipPullDone", owner.gameObject);
					else {
						V1Sound.Play("ROUK_WhipPull", owner.gameObject);
						pullLoop = V1Sound.StartLoop("ROUK_WhipPullLoop", owner.transform, UnityEngine.Random.Range(0.9f, 1.1f), 1f);
					}
					break;
			}
		}

		void StopSounds() {
			V1Sound.StopLoop(ref throwLoop);
			V1Sound.StopLoop(ref pullLoop);
			V1Sound.StopLoop(ref woosh);
		}

		bool Local => visual && visual.isLocalAuthority;

		byte State() {
			// States are matched by type name.
			var state = machine && machine.state != null ? machine.state.GetType().Name : "";
			if (state == "ReturnState") return Returning;
			if (state == "GripState" || state == "YankState") return Pulling;
			if (state == "FlyState") return Flying;
			// Without a known state, a stuck hook is pulling and a hook
			// whose collider is off is returning.
			if (stick && stick.stuck) return Pulling;
			return hookCollider && !hookCollider.enabled ? Returning : Flying;
		}

		void LateUpdate() {
			if (!Begin()) return;
			HideRopes(gameObject);
			if (grapple && grapple.ropeEndTransform) HideRopes(grapple.ropeEndTransform.gameObject);
			var ghost = controller ? controller.ghost : null;
			if (ghost) HideRopes(ghost.gameObject);

			byte state = State();
			PlaySounds(state);
			// Sounds play on every client, but only the local authority drives the line and the
			// hand.
			if (!Local) return;
			if (state != visual.localState) visual.SetLocalState(state, transform.position);
			// Without an inputBank the aim ray falls back to the rider's forward.
			var ray = owner.inputBank ? owner.inputBank.GetAimRay() : new Ray(owner.corePosition, owner.transform.forward);
			visual.UpdateLine(WhiplashState.VisibleHand(owner.gameObject, ray), transform.position);
			// The hook's ghost hides while the first-person hand holds the line.
			bool validHand = firstPerson && firstPerson.viewModel && firstPerson.viewModel.TryHookHand(out _);
			if (ghost) foreach (var r in ghost.GetComponentsInChildren<Renderer>()) r.enabled = !validHand;
		}

		static void HideRopes(GameObject go) {
			foreach (var rope in go.GetComponentsInChildren<LineRenderer>()) rope.enabled = false;
		}

		void OnDisable() { CatchBack(); }
		void OnDestroy() { CatchBack(); }
		void CatchBack() {
			// Cleared so a re-enabled instance checks its owner again.
			checkedOwner = false;
			if (!tracking) return;
			tracking = false;
			StopSounds();
			if (owner) V1Sound.Play("ROUK_WhipCatch", owner.gameObject);
			// Idle and surrendered hooks need no catch state.
			if (Local && visual.localState != Idle && visual.localState != Surrendered) visual.SetLocalState(Surrendered, transform.position);
		}
	}
}
