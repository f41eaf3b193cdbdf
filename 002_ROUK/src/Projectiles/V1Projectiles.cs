/*
 * Builds the V1 projectile prefabs by cloning the game's grenade, missile, syringe and sawmerang
 * prefabs, and answers owner-and-radius queries over live projectiles. Init clones a template and
 * strips or retunes its impact components. It then hands many of the clones to V1Ballistic through
 * UseBallistics, or to V1Bullet through MakeBullet. Finally it assigns a ghost with SetGhost and
 * registers each prefab with ContentAddition. Ghost post-processing (tinting, tip alignment, the
 * cannonball look, sound components) works on whatever ghostPrefab the controller holds at that
 * moment, so it must run after SetGhost.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Movement;
using ROUK.UkAssets;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;
using ROUK.Hook;

namespace ROUK.Projectiles {
	/// <summary>
	/// Projectile prefabs for the thrown and fired weapons: coin, core, boost slug, chainsaw,
	/// gasoline, magnet, zapper, rocket, cannonball and the nail/saw rounds. Most are clones of
	/// the game's own projectiles, driven by <c>V1Ballistic</c> and wearing ghosts built by
	/// <see cref="UkFx"/>.
	/// </summary>
	static class V1Projectiles {
		/// <summary>
		/// Prefab references filled in by Init; they stay null until Init has run.
		/// </summary>
		public static GameObject coin;
		public static GameObject core;
		public static GameObject boostSlug;
		public static GameObject chainsaw, gasoline, chainsawFree, magnet, zapper, rocket, cannonball, nail, nailHeated, saw, sawHeated;

		/// <summary>
		/// Common folder prefix for the UK ghost prefab paths passed to SetGhost and MakeBullet.
		/// </summary>
		private const string P = "Assets/Prefabs/Attacks and Projectiles/";

		/// <summary>
		/// Cached by Gold() so the material is loaded at most once while it stays alive.
		/// </summary>
		private static Material goldMaterial;

		// Chainsaw catch distance: scales with the rig, never below 0.75 m.
		internal static float ChainsawCatchDistance => Mathf.Max(1f * V1Motor.Scale, 0.75f);

		// Parryable: saw rounds, the chainsaw and the cannonball.
		// Shared by parries and the chainsaw snapshot so the two rules cannot drift apart.
		public static bool IsParryable(RoR2.Projectile.ProjectileController pc) {
			// A destroyed or missing controller counts as not parryable.
			if (!pc) return false;
			var bullet = pc.GetComponent<V1Bullet>();
			// A V1Bullet decides on its own flag, so a nail round never reaches the prefab
			// comparison below.
			if (bullet) return bullet.sawblade;                           // saw yes, nail no
			// The controller only carries its catalog index, so the prefab is looked up from it
			// and compared by reference with the chainsaw and cannonball fields.
			var prefab = RoR2.ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
			return prefab && (prefab == chainsaw || prefab == cannonball);
		}

		/// <summary>
		/// Returns true as soon as one of the owner's cannonballs lies within radius of origin; it
		/// returns false on an empty list.
		/// </summary>
		public static bool AnyCannonball(GameObject owner, Vector3 origin, float radius) {
			foreach (var pc in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>()) {
				if (!pc || pc.owner != owner) continue;
				// Squared lengths avoid a square root: with radius 3, a projectile 2.5 m away
				// gives 6.25 against 9 and is kept, while one 3.5 m away gives 12.25 and is
				// skipped.
				if ((pc.transform.position - origin).sqrMagnitude > radius * radius) continue;
				if (RoR2.ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex) == cannonball) return true;
			}
			return false;
		}

		/// <summary>
		/// Same owner and radius filter as AnyCannonball, but any projectile that IsParryable
		/// accepts counts.
		/// </summary>
		public static bool AnyParryable(GameObject owner, Vector3 origin, float radius) {
			foreach (var pc in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>()) {
				if (!pc || pc.owner != owner) continue;
				if ((pc.transform.position - origin).sqrMagnitude > radius * radius) continue;
				if (IsParryable(pc)) return true;
			}
			return false;
		}

		/// <summary>
		/// Matches by the V1ChainsawState component rather than by prefab, so only instances
		/// carrying that component count.
		/// </summary>
		public static bool AnyChainsaw(GameObject owner, Vector3 origin, float radius) {
			foreach (var pc in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>()) {
				if (!pc || pc.owner != owner) continue;
				if ((pc.transform.position - origin).sqrMagnitude > radius * radius) continue;
				if (pc.GetComponent<V1ChainsawState>()) return true;
			}
			return false;
		}

		// Replaces the ProjectileController's ghost with one built from a UK prefab; keeps the old one if the build fails.
		private static void SetGhost(GameObject projectile, string ukPrefab, float scale = 1f, Vector3? euler = null) {
			// The projectile must already carry a ProjectileController; GetComponent is not
			// null-checked here.
			var pc = projectile.GetComponent<RoR2.Projectile.ProjectileController>();
			var ghost = UkFx.MakeGhost(projectile.name + "Ghost", ukPrefab, null, scale, euler);
			// When the UK build fails, the ghost assigned earlier stays in place, which is why
			// Init can set a fallback ghost before calling this.
			if (!ghost) return;
			pc.ghostPrefab = ghost;
			// The address is emptied together with the prefab, so the controller is left with only
			// the newly assigned ghost to refer to.
			pc.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
		}

		// Cannonball ghost: solidified, trails swapped to their UK look materials, and the
		// sprites under a LookAtCamera parent turned back on, facing the camera and spinning.
		private static void CannonballLook(GameObject ghost) {
			// A null ghost, such as one whose build failed, is ignored.
			if (!ghost) return;
			UkFx.Solidify(ghost);
			foreach (var tr in ghost.GetComponentsInChildren<TrailRenderer>(true)) {
				var mats = tr.sharedMaterials;
				for (int i = 0; i < mats.Length; i++) {
					// A slot without a UK look counterpart keeps its original material.
					var um = UkFx.UkLookMaterial(mats[i]);
					if (um) mats[i] = um;
				}
				// The array is written back because sharedMaterials returns a copy; editing mats
				// alone changes nothing on the renderer.
				tr.sharedMaterials = mats;
			}
			foreach (var sr in ghost.GetComponentsInChildren<SpriteRenderer>(true)) {
				var ll = sr.transform.parent;
				// Only sprites whose direct parent is named LookAtCamera are touched; other
				// sprites keep their enabled state.
				if (!ll || ll.name != "LookAtCamera") continue;
				sr.enabled = true;
				// The facing component is added once per parent, even when several sprites share
				// that parent.
				if (!ll.GetComponent<UkFaceCamera>()) ll.gameObject.AddComponent<UkFaceCamera>();
				// At 3600 degrees per second each sprite turns ten full times per second.
				sr.gameObject.AddComponent<UkSpin>().degreesPerSecond = 3600f;
			}
		}

		// ----------------------------------------------------------------------------------
		//   Colouring a ghost: every non-particle renderer gets per-clone material copies
		//   tinted on their colour properties (emission doubled), trails and lines get their
		//   vertex colours, lights take the colour, and particle systems their start colour.
		// ----------------------------------------------------------------------------------
		private static void TintGhost(GameObject projectile, Color color) {
			// Reads the ghost that SetGhost left on the controller, so this must run after
			// SetGhost; it does nothing when no ghost is set.
			var ghost = projectile.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab;
			if (!ghost) return;
			// ---- renderers: directly visible, so color must read as named
			foreach (var renderer in ghost.GetComponentsInChildren<Renderer>(true)) {
				// Particle renderers are skipped here and coloured through their systems' start
				// colour further down.
				if (renderer is ParticleSystemRenderer) continue;
				var mats = renderer.sharedMaterials;
				for (int i = 0; i < mats.Length; i++) {
					if (!mats[i]) continue;
					// A fresh material per slot keeps the tint off the shared asset that other
					// prefabs may also use; empty slots stay empty.
					mats[i] = new Material(mats[i]);           // per clone; sharedMaterials, may be several
					foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" }) {
						if (!mats[i].HasProperty(prop)) continue;
						// Emission gets twice the colour: the boost slug's (1, .1, .05) becomes
						// (2, .2, .1), so it glows brighter than its base colour.
						mats[i].SetColor(prop, prop == "_EmissionColor" ? color * 2f : color);
					}
				}
				renderer.sharedMaterials = mats;
				if (renderer is TrailRenderer trail) {
					trail.startColor = color;
					// The trail fades from the full colour to the same hue at zero alpha along its
					// length.
					trail.endColor = new Color(color.r, color.g, color.b, 0f);
				}
				if (renderer is LineRenderer line) { line.startColor = color; line.endColor = color; }
			}
			// ---- lights flash made of color
			foreach (var light in ghost.GetComponentsInChildren<Light>(true)) light.color = color;
			// ---- particles are baked at birth: startColor is how a burst is colored
			foreach (var ps in ghost.GetComponentsInChildren<ParticleSystem>(true)) {
				var main = ps.main;
				main.startColor = color;
			}
		}

		// ----------------------------------------------------------------------------------
		//   Shifts the ghost's first child (the drawn rig) back along Z so that its foremost
		//   mesh point sits `embed` ahead of the ghost's origin.
		// ----------------------------------------------------------------------------------
		private static void AlignTipToOrigin(GameObject ghost, float embed) {
			// A ghost with no children has no rig to shift and is left as it is.
			if (!ghost || ghost.transform.childCount == 0) return;
			var rig = ghost.transform.GetChild(0);             // the drawn parts only
			var max = float.MinValue;                          // highest point of it, ghost-local
			// Only enabled MeshRenderers count, so hidden meshes cannot push the tip forward.
			foreach (var mf in rig.GetComponentsInChildren<MeshFilter>(true)) {
				var r = mf.GetComponent<MeshRenderer>();
				if (!mf.sharedMesh || !r || !r.enabled) continue;
				var b = mf.sharedMesh.bounds;
				// The three bits of i pick min or max on x, y and z, covering all eight box
				// corners; each corner is carried through the mesh's transform into the ghost's
				// space, so rotated or scaled parts are measured correctly.
				for (int i = 0; i < 8; i++) {                  // all eight corners
					var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
					                         (i & 2) == 0 ? b.min.y : b.max.y,
					                         (i & 4) == 0 ? b.min.z : b.max.z);
					var local = ghost.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
					max = Mathf.Max(max, local.z);
				}
			}
			// With the foremost point at z = 1.2 and embed 0.25, the rig moves back by 0.95 and
			// its tip ends at z = 0.25. If no mesh counted, max stays at MinValue and nothing
			// moves.
			if (max > float.MinValue) rig.localPosition -= Vector3.forward * (max - embed);
		}

		// ----------------------------------------------------------------------------------
		//   Hands a projectile over to V1Ballistic: colliders become triggers, the rigidbody
		//   goes kinematic with no gravity, drag or interpolation, ProjectileSimple stops
		//   steering, and any ProjectileStickOnImpact is removed.
		// ----------------------------------------------------------------------------------
		private static V1Ballistic UseBallistics(GameObject p, V1Ballistic.Impact impact, bool gravity, bool hitCharacters, float radius) {
			// Colliders become triggers and the body goes kinematic, so physics no longer pushes
			// the projectile and its motion comes from the added V1Ballistic.
			foreach (var col in p.GetComponentsInChildren<Collider>()) col.isTrigger = true;
			var body = p.GetComponent<Rigidbody>();
			if (body) {
				body.useGravity = false;
				body.drag = body.angularDrag = 0f; body.isKinematic = true; body.interpolation = RigidbodyInterpolation.None;
			}
			var simple = p.GetComponent<ProjectileSimple>();
			// With updateAfterFiring off, ProjectileSimple gives only the launch velocity and does
			// not keep steering afterwards.
			if (simple) simple.updateAfterFiring = false;
			// DestroyImmediate removes the components at once, so they are already gone when
			// V1Ballistic is added on the next line.
			foreach (var sticky in p.GetComponents<ProjectileStickOnImpact>()) Object.DestroyImmediate(sticky);
			var v = p.AddComponent<V1Ballistic>();
			v.impact = impact; v.gravity = gravity; v.hitCharacters = hitCharacters; v.radius = radius;
			// The component is returned so callers can set extra fields such as the explosion
			// radius and effect.
			return v;
		}

		// ----------------------------------------------------------------------------------
		//   A single nail or saw round: the template's impact and explosion behaviours are
		//   stripped and V1Bullet does the flying, bouncing and hitting.
		// ----------------------------------------------------------------------------------
		private static GameObject MakeBullet(GameObject template, string name, string ukGhost, bool sawblade) {
			var p = PrefabAPI.InstantiateClone(template, name);
			// Both impact behaviours are removed from the clone, so V1Bullet alone decides when a
			// round hits or ends.
			foreach (var single in p.GetComponents<ProjectileSingleTargetImpact>()) Object.DestroyImmediate(single);
			foreach (var boom in p.GetComponents<ProjectileImpactExplosion>()) Object.DestroyImmediate(boom);
			foreach (var col in p.GetComponentsInChildren<Collider>()) col.isTrigger = true;
			var body = p.GetComponent<Rigidbody>();
			// Discrete collision detection suits a body whose colliders are triggers and that no
			// longer relies on physics contacts.
			if (body) { body.useGravity = false; body.collisionDetectionMode = CollisionDetectionMode.Discrete; }
			var simple = p.GetComponent<ProjectileSimple>();
			if (simple) { simple.lifetime = 61f; simple.updateAfterFiring = false; }  // lifetime outlives the per-shot timers, which decide
			// Prediction is turned off, so clients do not spawn their own predicted copy of the
			// round.
			p.GetComponent<RoR2.Projectile.ProjectileController>().allowPrediction = false;
			var bullet = p.AddComponent<V1Bullet>();
			bullet.sawblade = sawblade;
			// Saw rounds are wider, bounce three times, last 15 s and proc at 0.6; nails are 0.2
			// wide, never bounce, last 3 s and proc at 0.3.
			bullet.radius = sawblade ? 0.6f : 0.2f;
			bullet.bounces = sawblade ? 3 : 0;
			bullet.lifetime = sawblade ? 15f : 3f;
			bullet.procCoefficient = sawblade ? 0.6f : 0.3f;
			// The ghost is set before registration, so the registered prefab already carries its
			// UK ghost.
			SetGhost(p, ukGhost);
			ContentAddition.AddProjectile(p);
			return p;
		}

		public static void Init() {
			var commando = V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab");
			var toolbot = V1Assets.Load<GameObject>("RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab");
			var missileTemplate = V1Assets.Load<GameObject>("RoR2/Base/Common/MissileProjectile.prefab");
			var sawmerang = V1Assets.Load<GameObject>("RoR2/Base/Saw/Sawmerang.prefab");

			// ---- Coin ----
			coin = PrefabAPI.InstantiateClone(commando, "V1CoinProjectile");
			// With the explosion removed and every ProjectileDamage set to zero below, the coin
			// deals no damage itself.
			Object.DestroyImmediate(coin.GetComponent<ProjectileImpactExplosion>());
			foreach (var pd in coin.GetComponents<ProjectileDamage>()) pd.damage = 0f;
			var cs = coin.GetComponent<ProjectileSimple>();
			cs.lifetime = 5f;                       // it always lands; airborne timeout just in case
			cs.updateAfterFiring = false;
			var cc = coin.GetComponent<RoR2.Projectile.ProjectileController>();
			cc.allowPrediction = false;             // no client ghost: identical both sides
			// This built gold-card ghost is the fallback; the SetGhost call below replaces it only
			// if the UK coin ghost builds.
			cc.ghostPrefab = MakeCoinGhost();
			cc.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
			coin.AddComponent<V1Coin>();
			UseBallistics(coin, V1Ballistic.Impact.Land, gravity: true, hitCharacters: false, radius: 0.3f);
			SetGhost(coin, P + "Coin.prefab");
			var coinGhost = coin.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab;
			// The sound component goes on whichever ghost ended up assigned, either the fallback
			// or the UK one.
			if (coinGhost) coinGhost.AddComponent<CoinGhostSounds>();
			ContentAddition.AddProjectile(coin);

			// ---- Core ----
			core = PrefabAPI.InstantiateClone(commando, "V1CoreProjectile");
			Object.DestroyImmediate(core.GetComponent<ProjectileImpactExplosion>());
			core.GetComponent<ProjectileSimple>().lifetime = 6f;
			var cb = UseBallistics(core, V1Ballistic.Impact.Explode, gravity: true, hitCharacters: true, radius: 0.4f);
			// The blast grows with the rig: Scale 1 gives 8 + 2 = 10 m, and Scale 0.5 gives 4 + 2
			// = 6 m.
			cb.explosionRadius = 8f * V1Motor.Scale + 2f; cb.explosionEffect = Net.BlastEffects.Small;
			core.AddComponent<V1SelfLaunch>();
			SetGhost(core, P + "Grenade.prefab");
			ContentAddition.AddProjectile(core);

			// ---- Boost Shotgun: one slug, big blast ----
			boostSlug = PrefabAPI.InstantiateClone(commando, "V1BoostSlugProjectile");
			Object.DestroyImmediate(boostSlug.GetComponent<ProjectileImpactExplosion>());
			boostSlug.GetComponent<ProjectileSimple>().lifetime = 5f;
			// Same as the core except it flies straight, without gravity.
			var bb = UseBallistics(boostSlug, V1Ballistic.Impact.Explode, gravity: false, hitCharacters: true, radius: 0.4f);
			bb.explosionRadius = 8f * V1Motor.Scale + 2f; bb.explosionEffect = Net.BlastEffects.Small;
			boostSlug.AddComponent<V1SelfLaunch>();
			SetGhost(boostSlug, P + "Shotgun Projectile.prefab", 2.5f);
			// TintGhost reads the ghost just set above, so it has to follow SetGhost.
			TintGhost(boostSlug, new Color(1f, .1f, .05f));
			ContentAddition.AddProjectile(boostSlug);

			// ---- Chainsaw: the game's own boomerang prefab ----
			chainsaw = PrefabAPI.InstantiateClone(sawmerang, "V1ChainsawProjectile");
			var altBoomerang = chainsaw.GetComponent<BoomerangProjectile>();
			if (altBoomerang) {
				// Travel speed and forward speed are both scaled with the rig: Scale 1 gives 70
				// m/s.
				altBoomerang.travelSpeed = 70f * V1Motor.Scale;
				altBoomerang.canHitWorld = true;
			}
			// If the sawmerang clone has no ProjectileSimple, one is added so the lifetime and
			// speed below still apply.
			var altSimple = chainsaw.GetComponent<ProjectileSimple>() ?? chainsaw.AddComponent<ProjectileSimple>();
			altSimple.lifetime = 60f;
			altSimple.desiredForwardSpeed = 70f * V1Motor.Scale;
			altSimple.updateAfterFiring = false;
			var overlapAtk = chainsaw.GetComponent<ProjectileOverlapAttack>();
			if (overlapAtk) { overlapAtk.damageCoefficient = 1f; overlapAtk.resetInterval = .2f; }
			// The prefab's own scale is divided out: a localScale.x of 2 gives a ghost scale of
			// 0.5, and the Max with .01 keeps a zero scale from dividing by zero.
			SetGhost(chainsaw, P + "ChainsawProjectile.prefab", 1f / Mathf.Max(.01f, chainsaw.transform.localScale.x));  // undo the prefab's own scale
			var altGhost = chainsaw.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab;
			if (altGhost) {
				// Trails on the chainsaw ghost are removed at once.
				foreach (var tr in altGhost.GetComponentsInChildren<TrailRenderer>(true)) Object.DestroyImmediate(tr);
				altGhost.AddComponent<ChainsawGhost>();
			}
			// V1ChainsawState owns the whole path, so BoomerangProjectile.Reel is switched off for it.
			chainsaw.AddComponent<V1ChainsawState>();
			chainsaw.AddComponent<V1SawRicochet>();
			// The && short-circuits: a projectile with V1ChainsawState returns false without
			// calling the original Reel, and any other projectile gets the original result.
			On.RoR2.Projectile.BoomerangProjectile.Reel += (orig, self) =>
				!self.GetComponent<V1ChainsawState>() && orig(self);
			ContentAddition.AddProjectile(chainsaw);

			// ---- Gasoline ----
			V1Gasoline.Init();
			V1Oil.Init();
			V1FistRocketLatch.Init();
			SpikedWhiplash.Init();
			gasoline = PrefabAPI.InstantiateClone(commando, "V1GasolineProjectile");
			Object.DestroyImmediate(gasoline.GetComponent<ProjectileImpactExplosion>());
			gasoline.GetComponent<ProjectileSimple>().lifetime = 4f;
			gasoline.GetComponent<RoR2.Projectile.ProjectileController>().allowPrediction = false;   // no client ghost: identical both sides
			UseBallistics(gasoline, V1Ballistic.Impact.Douse, gravity: true, hitCharacters: true, radius: 0.3f);
			// Loaded before SetGhost, which on the next line names its ghost by a bare name
			// instead of a path under P.
			UkAssetLoader.Load<GameObject>("Assets/Prefabs/Weapons/Rocket Launcher Napalm.prefab");
			SetGhost(gasoline, "GasolineProjectile");
			ContentAddition.AddProjectile(gasoline);

			// ---- Magnet ----
			magnet = PrefabAPI.InstantiateClone(commando, "V1MagnetProjectile");
			Object.DestroyImmediate(magnet.GetComponent<ProjectileImpactExplosion>());
			magnet.GetComponent<ProjectileSimple>().lifetime = 60f;
			magnet.GetComponent<RoR2.Projectile.ProjectileController>().allowPrediction = false;
			var mgc = magnet.GetComponent<RoR2.Projectile.ProjectileController>();
			mgc.ghostPrefab = MakeMagnetGhost();
			mgc.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
			UseBallistics(magnet, V1Ballistic.Impact.Stick, gravity: false, hitCharacters: true, radius: 0.3f);
			magnet.AddComponent<V1Magnet>();
			SetGhost(magnet, P + "Harpoon.prefab");
			var mgClient = magnet.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab;
			if (mgClient) mgClient.AddComponent<MagnetGhostFx>();
			// Aligns the final ghost, whichever one SetGhost left, so the harpoon's front ends
			// 0.25 × Scale ahead of the projectile's origin.
			AlignTipToOrigin(magnet.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab, 0.25f * V1Motor.Scale);
			ContentAddition.AddProjectile(magnet);

			// ---- Zapper ----
			zapper = PrefabAPI.InstantiateClone(commando, "V1ZapperProjectile");
			Object.DestroyImmediate(zapper.GetComponent<ProjectileImpactExplosion>());
			// The zapper is set up by hand instead of through UseBallistics: it has zero forward
			// speed and a kinematic body, and it gets V1Zapper instead of V1Ballistic.
			foreach (var col in zapper.GetComponentsInChildren<Collider>()) col.isTrigger = true;
			var zsimple = zapper.GetComponent<ProjectileSimple>();
			zsimple.lifetime = 60f;
			zsimple.desiredForwardSpeed = 0f;
			zsimple.updateAfterFiring = false;
			var zrb = zapper.GetComponent<Rigidbody>();
			if (zrb) { zrb.isKinematic = true; zrb.useGravity = false; }
			foreach (var sticky in zapper.GetComponents<ProjectileStickOnImpact>()) Object.DestroyImmediate(sticky);
			zapper.GetComponent<RoR2.Projectile.ProjectileController>().allowPrediction = false;
			zapper.AddComponent<V1Zapper>();
			SetGhost(zapper, P + "Zapper.prefab");
			var zapGhost = zapper.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab;
			if (zapGhost) zapGhost.AddComponent<ZapperGhostFx>();
			ContentAddition.AddProjectile(zapper);

			// ---- Rocket ----
			rocket = PrefabAPI.InstantiateClone(toolbot, "V1RocketProjectile");
			var rrb = rocket.GetComponent<Rigidbody>();
			if (rrb) { rrb.useGravity = false; }
			var rproj = rocket.GetComponent<ProjectileSimple>();
			rproj.lifetime = 10f;
			// The rocket keeps ProjectileSimple steering (updateAfterFiring true) and flies at 100
			// m/s at Scale 1, with no gravity.
			rproj.desiredForwardSpeed = 100f * V1Motor.Scale;
			rproj.updateAfterFiring = true;
			var rexpl = rocket.GetComponent<ProjectileImpactExplosion>();
			rexpl.blastRadius = 6f; rexpl.blastDamageCoefficient = 1f;
			rexpl.destroyOnWorld = true; rexpl.destroyOnEnemy = true;
			rexpl.lifetime = 10f;
			// FalloffModel.None gives every target inside the 6 m blast the full damage.
			rexpl.falloffModel = BlastAttack.FalloffModel.None;
			// The UK explosion is used when it exists; otherwise the game's big explosion is used.
			rexpl.explosionEffect = UkEffects.explosion ? UkEffects.explosion : V1Assets.explosionBig;
			rexpl.impactEffect = rexpl.explosionEffect;
			var rtmpl = missileTemplate.GetComponent<RoR2.Projectile.ProjectileController>();
			var rpc = rocket.GetComponent<RoR2.Projectile.ProjectileController>();
			// The missile's ghost is copied in as the fallback in case the UK rocket ghost fails
			// to build in SetGhost.
			rpc.ghostPrefabAddress = rtmpl.ghostPrefabAddress; rpc.ghostPrefab = rtmpl.ghostPrefab;
			rocket.AddComponent<V1Rocket>();
			rocket.AddComponent<V1RocketImpact>();
			SetGhost(rocket, P + "Rocket.prefab");
			var rgClient = rocket.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab;
			if (rgClient) rgClient.AddComponent<RocketGhostFx>();
			UkFx.Solidify(rgClient);
			// The loop sound is attached to whichever ghost the controller holds after SetGhost.
			V1Sound.AttachLoop(rocket.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab, "ROUK_RocketLoop");
			ContentAddition.AddProjectile(rocket);

			// ---- Cannonball ----
			cannonball = PrefabAPI.InstantiateClone(toolbot, "V1CannonballProjectile");
			Object.DestroyImmediate(cannonball.GetComponent<ProjectileImpactExplosion>());
			cannonball.GetComponent<ProjectileSimple>().lifetime = 8f;
			var cbb = UseBallistics(cannonball, V1Ballistic.Impact.Explode, gravity: true, hitCharacters: true, radius: 0.5f);
			cbb.cannonball = true;
			// Unlike the core and the slug, the cannonball's blast radius is a fixed 5 m that does
			// not scale with the rig.
			cbb.explosionRadius = 5f; cbb.explosionEffect = Net.BlastEffects.Big;
			cannonball.AddComponent<V1SelfLaunch>();
			SetGhost(cannonball, P + "Cannonball.prefab");
			// The cannonball look is applied to the ghost left on the controller after SetGhost.
			CannonballLook(cannonball.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab);
			ContentAddition.AddProjectile(cannonball);

			// ---- Log the proc and damage settings of the damaging projectiles ----
			foreach (var proj in new[] { core, chainsaw, rocket, cannonball, nail, saw }) {
				// Entries that are still null are skipped, and any missing component is logged as
				// -1.
				if (!proj) continue;
				var proc = proj.GetComponent<RoR2.Projectile.ProjectileController>();
				var overlap = proj.GetComponent<ProjectileOverlapAttack>();
				var boom = proj.GetComponent<ProjectileImpactExplosion>();
				Plugin.Log.LogInfo($"[procs] {proj.name}: controllerProc={(proc ? proc.procCoefficient : -1f)} " +
				                   $"overlapProc={(overlap ? overlap.overlapProcCoefficient : -1f)} overlapCoef={(overlap ? overlap.damageCoefficient : -1f)} overlapReset={(overlap ? overlap.resetInterval : -1f)} " +
				                   $"blastProc={(boom ? boom.blastProcCoefficient : -1f)} blastCoef={(boom ? boom.blastDamageCoefficient : -1f)} blastRadius={(boom ? boom.blastRadius : -1f)}");
			}

			// ---- Nail and saw rounds ----
			var syringe = V1Assets.Load<GameObject>("RoR2/Base/Treebot/SyringeProjectile.prefab");
			nail = MakeBullet(syringe, "V1NailProjectile", P + "Nails/Nail.prefab", false);
			nailHeated = MakeBullet(syringe, "V1NailHeatedProjectile", P + "Nails/NailHeated.prefab", false);
			saw = MakeBullet(syringe, "V1SawbladeProjectile", P + "NailAlt.prefab", true);
			// chainsawFree is a freely flying saw round that shares the chainsaw's UK ghost but is
			// driven by V1Bullet.
			chainsawFree = MakeBullet(syringe, "V1ChainsawFreeProjectile", P + "ChainsawProjectile.prefab", true);
			V1Sound.AttachLoop(chainsawFree.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab, "ROUK_ChainsawLoop");
			V1Sound.AttachOneShot(chainsawFree.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab, "ROUK_ChainsawSnap");
			sawHeated = MakeBullet(syringe, "V1SawbladeHeatedProjectile", P + "NailAltHeated.prefab", true);
			foreach (var p in new[] { nailHeated, sawHeated }) {
				var dmg = p.GetComponent<ProjectileDamage>();
				// Heated rounds cap their damage-over-time at 3 stacks per attacker.
				dmg.useDotMaxStacksFromAttacker = true; dmg.dotMaxStacksFromAttacker = 3;
			}
			// Weights range from 0.2 for nails up to 3 for the heated saw, with the free chainsaw
			// at 1.
			nail.GetComponent<V1Bullet>().weight = .2f;
			nailHeated.GetComponent<V1Bullet>().weight = .2f;
			saw.GetComponent<V1Bullet>().weight = .5f;
			sawHeated.GetComponent<V1Bullet>().weight = 3f;
			chainsawFree.GetComponent<V1Bullet>().weight = 1f;
		}

		// ----------------------------------------------------------------------------------
		//   Coin ghost: a gold-textured card, spinning edge-on so a thrown coin looks like
		//   a coin rather than a box.
		// ----------------------------------------------------------------------------------
		private static Material Gold() {
			// Loaded the first time it is needed, then reused until the cached material is
			// destroyed.
			if (!goldMaterial) goldMaterial = V1Assets.Load<Material>("RoR2/Base/GoldGat/matGoldGat.mat");
			return goldMaterial;
		}

		private static GameObject MakeCoinGhost() {
			// The bare GameObject is cloned into a prefab and the clone is used as the ghost root;
			// the final false argument is passed to PrefabAPI's registration flag.
			var root = PrefabAPI.InstantiateClone(new GameObject("V1CoinGhost"), "V1CoinGhost", false);
			root.AddComponent<RoR2.Projectile.ProjectileGhostController>();

			var card = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
			// The primitive's collider is removed, since a ghost only needs to be drawn.
			Object.DestroyImmediate(card.GetComponent<Collider>());
			card.transform.SetParent(root.transform, false);
			// The card scales with the rig: Scale 1 gives a factor of 1.8, so it becomes 0.9 ×
			// 0.09 × 0.9, a thin disc.
			card.transform.localScale = new Vector3(.5f, .05f, .5f) * (V1Motor.Scale * 1.6f + .2f);
			card.GetComponent<MeshRenderer>().sharedMaterial = Gold();

			// Spinning 900 degrees per second about local x turns the disc edge-on over and over.
			root.AddComponent<V1Spin>().speed = new Vector3(900f, 0f, 0f);   // edge-on flutter
			var light = root.AddComponent<Light>();
			light.color = new Color(1f, .85f, .3f); light.range = 3f; light.intensity = 2f;
			return root;
		}

		// ----------------------------------------------------------------------------------
		//   Magnet ghost: a small lit block, since in flight nobody needs to know the
		//   projectile's shape.
		// ----------------------------------------------------------------------------------
		private static GameObject MakeMagnetGhost() {
			var root = PrefabAPI.InstantiateClone(new GameObject("V1MagnetGhost"), "V1MagnetGhost", false);
			root.AddComponent<RoR2.Projectile.ProjectileGhostController>();

			var core = GameObject.CreatePrimitive(PrimitiveType.Cube);
			Object.DestroyImmediate(core.GetComponent<Collider>());
			core.transform.SetParent(root.transform, false);
			core.transform.localScale = Vector3.one * .5f;
			// Falls back to the gold material when the coin material does not load.
			core.GetComponent<MeshRenderer>().sharedMaterial = V1Assets.Load<Material>("RoR2/Base/Common/VFX/matCoin5.mat") ?? Gold();

			var light = root.AddComponent<Light>();
			light.color = new Color(.3f, .6f, 1f); light.range = 6f; light.intensity = 3f;
			// Unlike the coin's flip about x, the magnet ghost turns one full revolution per
			// second about its vertical axis.
			root.AddComponent<V1Spin>().speed = new Vector3(0f, 360f, 0f);
			return root;
		}
	}
}
