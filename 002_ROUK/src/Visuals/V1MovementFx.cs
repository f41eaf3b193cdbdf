using ROUK.Common;
using ROUK.Movement;
using ROUK.UkAssets;
using RoR2;
using System.Linq;
using UnityEngine;

namespace ROUK.Visuals
{
	// Movement particles from UK: dodge, slide, ground slam, the slide and wall scrapes and the
	// hard-landing dust, plus wind while airborne.
	public class V1MovementFx : MonoBehaviour
	{
		/// <summary>
		/// Normal slide trails go white to white. This one fades from opaque white at birth to
		/// fully transparent cyan.
		/// </summary>
		private static readonly ParticleSystem.MinMaxGradient InvincibleSlideGradient = new ParticleSystem.MinMaxGradient(
			Gradient2(Color.white, 1f, Color.white, 1f),
			Gradient2(new Color(0f, 0.6f, 1f), 1f, new Color(0f, 0.6f, 1f), 0f));
		private static readonly MaterialPropertyBlock faintBlock = new MaterialPropertyBlock();

		private const string Particles = "Assets/Particles/";
		private const float HardLandingSpeed = 50f;

		// Fades the particle materials' _TintColor through a property block, leaving the
		// shared materials untouched
		private static void Fainter(GameObject go, float factor)
		{
			if (!go) return;
			foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
			{
				Material[] mats = r.sharedMaterials;
				for (int i = 0; i < mats.Length; i++)
				{
					Material m = mats[i];
					if (!m || !m.HasProperty("_TintColor")) continue;
					// Reads the slot's current block first, so other properties already set on it
					// survive. The factor scales alpha too: 0.5 halves both brightness and
					// opacity.
					r.GetPropertyBlock(faintBlock, i);
					faintBlock.SetColor("_TintColor", m.GetColor("_TintColor") * factor);
					r.SetPropertyBlock(faintBlock, i);
				}
			}
		}

		private static void ThinStreaks(GameObject go)
		{
			if (!go) return;
			foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
			{
				ParticleSystem.TrailModule trails = p.trails;
				// Only systems that already have trails; a width multiplier of 1 becomes 0.25.
				if (trails.enabled) trails.widthOverTrailMultiplier *= 0.25f;
			}
		}

		private bool wasGrounded = true;
		private float scale = 1f;
		/// <summary>
		/// Used when there is no capsule collider; scale then stays 1.
		/// </summary>
		private float standingHeight = 1.82f;

		private RoR2.CharacterBody body;
		private V1Motor motor;
		private bool wasDashing, wasSliding, wasSlamming, wasWall;
		private float lastFallSpeed;
		private GameObject slideParticle, slideScrape, fallParticle, wallScrape, wind;
		private ParticleSystem.MinMaxGradient normalSlideGradient;
		private ParticleSystem[] windSystems;
		private GameObject rideVisual;
		private void Start()
		{
			body = GetComponent<RoR2.CharacterBody>();
			motor = GetComponent<V1Motor>();
			// The collider scale is the character scale, so the effects can ride it
			var col = GetComponent<CapsuleCollider>();
			// A 3.5 high capsule is scale 1. For example, a 1.82 high capsule gives scale 0.52.
			if (col) { scale = col.height / 3.5f; standingHeight = col.height; }

			if (!UkFx.Template(Particles + "DodgeParticle.prefab", true))
			{
				enabled = false; // no particles at all means the UK assets did not load
				return;
			}

			Transform windTemplate = UkV1Prefabs.Find("WindStateParticle");
			// Only the owning player gets wind, since it is placed in front of Camera.main.
			if (windTemplate && body.hasEffectiveAuthority && body.isPlayerControlled)
			{
				wind = Instantiate(windTemplate.gameObject);
				UkV1Prefabs.Sanitize(wind, 0, true, true, false, true);
				wind.transform.localScale = windTemplate.localScale * scale;
				windSystems = wind.GetComponentsInChildren<ParticleSystem>();
				foreach (ParticleSystem w in windSystems)
				{
					ParticleSystem.MainModule wm = w.main;
					// Hierarchy scaling lets the transform's scale also size the particles.
					wm.scalingMode = ParticleSystemScalingMode.Hierarchy;
				}
			}
		}

		private void OnDestroy()
		{
			foreach (GameObject go in new[] { slideParticle, slideScrape, fallParticle, wallScrape, wind, rideVisual })
				if (go) Destroy(go);
		}

		/// <summary>
		/// The owner reads its own motor; everyone else sees the synced remote velocity.
		/// </summary>
		private Vector3 Velocity => motor.hasAuthority ? motor.motor.velocity : motor.remoteVelocity;

		private Vector3 DodgeDir()
		{
			// A squared magnitude of 0.01 is a speed of 0.1; anything slower counts as no
			// direction.
			if (motor.hasAuthority && motor.dodgeDirection.sqrMagnitude > 0.01f)
			{
				return Vector3.ProjectOnPlane(motor.dodgeDirection, Vector3.up).normalized;
			}
			Vector3 v = Vector3.ProjectOnPlane(Velocity, Vector3.up);
			return v.sqrMagnitude > 0.01f ? v.normalized : transform.forward;
		}

		// Horizontal movement direction, or the fallback when standing still
		private Vector3 MoveDir(Vector3 fallback)
		{
			Vector3 v = Vector3.ProjectOnPlane(Velocity, Vector3.up);
			return v.sqrMagnitude > 0.01f ? v.normalized : fallback;
		}

		private void Update()
		{
			if (!body || !motor) return;
			// Assumes the transform sits at the capsule's centre, so the feet are half the
			// standing height below it.
			Vector3 feet = transform.position + Vector3.down * standingHeight * 0.5f;
			Vector3 waist = feet + Vector3.up * 1.75f * scale;
			Vector3 groundPos = feet + Vector3.up * 0.15f * scale;

			bool dashing = motor.syncedDashing;
			bool sliding = motor.syncedSliding;
			bool slamming = motor.syncedSlamming;
			bool wallSliding = motor.syncedWallSliding;
			bool grounded = body.characterMotor && body.characterMotor.isGrounded;
			Vector3 dir = DodgeDir();

			// Dodge: on activation
			if (dashing && !wasDashing)
				ThinStreaks(UkFx.Spawn(Particles + "DodgeParticle.prefab", waist + dir * 10f * scale, Quaternion.LookRotation(-dir), scale, 2f));

			// Slide: looping from activation until the slide ends
			if (sliding && !wasSliding)
			{
				slideParticle = UkFx.Spawn(Particles + "SlideParticle.prefab", groundPos + dir * 10f * scale, Quaternion.LookRotation(-dir), scale);
				ParticleSystem ps = slideParticle ? slideParticle.GetComponent<ParticleSystem>() : null;
				// Captured at each slide start so the trail can return to it after a dash boost
				// ends.
				if (ps) normalSlideGradient = ps.trails.colorOverLifetime;
				ThinStreaks(slideParticle);
				Fainter(slideParticle, 0.5f);
				slideScrape = UkFx.Spawn(Particles + "EnviroGibs/SlideScrape.prefab", groundPos + dir * 2f * scale, Quaternion.LookRotation(-dir), scale);
				CapSparks(slideScrape);
				Fainter(slideScrape, 0.5f);
				ScrapeSound(slideScrape);
			}
			if (sliding)
			{
				Vector3 d = MoveDir(dir);
				if (slideParticle)
				{
					slideParticle.transform.position = groundPos + d * 10f * scale;
					slideParticle.transform.forward = -dir;
					// The cyan invincibility slide swaps the trail's colour over lifetime
					ParticleSystem ps = slideParticle.GetComponent<ParticleSystem>();
					if (ps)
					{
						ParticleSystem.TrailModule trails = ps.trails;
						trails.colorOverLifetime = motor.hasAuthority && motor.dashBoosting ? InvincibleSlideGradient : normalSlideGradient;
					}
				}
				if (slideScrape)
				{
					if (grounded || wallSliding) // scrape the floor, or the wall keeping your height
					{
						slideScrape.transform.position = groundPos + d * 1f * scale;
						slideScrape.transform.forward = -d;
					}
					else slideScrape.transform.position = Vector3.one * 5000f;

					AudioSource rs = slideScrape.GetComponent<AudioSource>();
					// Only touches a source that ScrapeSound enabled.
					if (rs && rs.enabled) rs.mute = !(grounded || wallSliding);
				}
			}
			if (!sliding && wasSliding)
			{
				if (slideParticle) Destroy(slideParticle);
				slideParticle = null;
				DetachScrape(ref slideScrape);
			}

			// Ground slam: streaks while slamming, keeping the template's own rotation
			if (slamming && !wasSlamming)
			{
				// Clears any leftover streak before a new slam spawns another.
				if (fallParticle) Destroy(fallParticle);
				GameObject fallTemplate = UkFx.Template(Particles + "FallParticle.prefab", true);
				fallParticle = UkFx.Spawn(Particles + "FallParticle.prefab", waist, transform.rotation * (fallTemplate ? fallTemplate.transform.localRotation : Quaternion.identity), scale, parent: transform);
				ThinStreaks(fallParticle);
			}
			if (!slamming && wasSlamming && fallParticle)
			{
				Destroy(fallParticle);
				fallParticle = null;
			}

			// Wide dust burst on a hard landing. lastFallSpeed is the downward speed from
			// the previous frame
			if (grounded && !wasGrounded && lastFallSpeed >= HardLandingSpeed * V1Motor.Scale)
				UkFx.Spawn(Particles + "DustBig.prefab", feet, Quaternion.LookRotation(Vector3.up), scale, lifetime: 3f);
			// Rising counts as zero fall speed.
			if (!grounded) lastFallSpeed = Mathf.Max(0f, -Velocity.y);
			else lastFallSpeed = 0f;
			wasGrounded = grounded;

			// Scrape faces away from the wall you are holding; only the owner knows which
			// side that is
			if (motor.hasAuthority)
			{
				if (wallSliding && !wallScrape)
				{
					wallScrape = UkFx.Spawn(Particles + "EnviroGibs/WallScrape.prefab", waist, Quaternion.identity, scale);
					CapSparks(wallScrape);
					ScrapeSound(wallScrape);
				}
				if (wallSliding && wallScrape)
				{
					Vector3 inward = motor.wallContactNormal.sqrMagnitude > 0.01f ? motor.wallContactNormal : -transform.forward;
					wallScrape.transform.position = waist - inward * body.radius + Vector3.up * 1f * scale;
					wallScrape.transform.forward = inward;
				}
				if (!wallSliding && wasWall) DetachScrape(ref wallScrape);
			}

			// Updated only after every edge check above has compared against last frame.
			wasDashing = dashing;
			wasSliding = sliding;
			wasSlamming = slamming;
			wasWall = wallSliding;

			// Other players see V1 riding a rocket while her motor reports it
			bool rideRocket = !motor.hasAuthority && motor.syncedRidingRocket;
			if (rideRocket && !rideVisual)
			{
				rideVisual = UkFx.Spawn(RocketPrefab, transform.position, transform.rotation, 1f, 0f, null, false);
				UkFx.Solidify(rideVisual);
			}
			else if (!rideRocket && rideVisual) Destroy(rideVisual);
			if (rideVisual)
			{
				Vector3 heading = motor.remoteVelocity;
				Quaternion look = heading.sqrMagnitude > 0.01f ? Quaternion.LookRotation(heading) : transform.rotation;
				// Sits 2 × Scale below the rocket along its up axis and 1 × Scale behind it.
				rideVisual.transform.SetPositionAndRotation(transform.position - look * Vector3.up * 2f * V1Motor.Scale - look * Vector3.forward * V1Motor.Scale, look);
			}

			// Wind streaks ride airspeed and aim
			if (wind && windSystems != null)
			{
				// Read straight from the motor because wind only exists on the owning client.
				Vector3 vel = motor.motor.velocity;
				Transform cam = Camera.main ? Camera.main.transform : null;
				if (cam && vel.sqrMagnitude > 0.01f)
				{
					// Placed one scale unit from the camera along the travel direction, turned to
					// face the camera, so streaks come toward the view.
					wind.transform.position = cam.position + vel.normalized * scale;
					wind.transform.LookAt(cam.position);
				}
				// WindState is clamped to 0..0.5, times 10, divided by Scale (at least 0.05). For
				// example, WindState 0.3 at Scale 0.5 gives 6.
				float rate = Mathf.Min(Mathf.Max(0f, motor.WindState), 0.5f) * 10f / Mathf.Max(0.05f, V1Motor.Scale);
				foreach (ParticleSystem ps in windSystems)
				{
					ParticleSystem.EmissionModule em = ps.emission;
					em.rateOverDistanceMultiplier = rate;
					if (!ps.isPlaying) ps.Play();
				}
			}
		}

		// Loops the emitter's scrape sound: flat for the local player, 3D with a linear
		// rolloff for everyone else
		private void ScrapeSound(GameObject go)
		{
			AudioSource source = go ? go.GetComponent<AudioSource>() : null;
			if (!source || !source.clip || !V1Sound.unityAudio) return;
			// A clip whose data is unloaded is loaded before it is played.
			if (source.clip.loadState == AudioDataLoadState.Unloaded) source.clip.LoadAudioData();
			source.enabled = true;
			source.loop = true;
			source.spatialBlend = V1Sound.IsLocal(gameObject) ? 0f : 1f;
			source.rolloffMode = AudioRolloffMode.Linear;
			source.minDistance = 8f;
			source.maxDistance = 150f;
			source.dopplerLevel = 0f;
			source.Play();
		}

		// Stops a looping emitter and leaves it in place to finish out before it is destroyed
		private static void DetachScrape(ref GameObject go)
		{
			if (!go) return;
			AudioSource audio = go.GetComponent<AudioSource>();
			if (audio) audio.Stop();
			foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>()) p.Stop();
			go.transform.SetParent(null, true); // keep the sparks where they are
			// Detached emitters are cleaned up 10 seconds later.
			Destroy(go, 10f);
			go = null;
		}

		// Caps how large the sparks may draw on screen
		private static void CapSparks(GameObject go)
		{
			if (!go) return;
			// The size is a fraction of the viewport, so sparks never draw bigger than 2% of the
			// screen.
			foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.maxParticleSize = 0.02f;
		}

		private const string RocketPrefab = "Assets/Prefabs/Attacks and Projectiles/Rocket.prefab";

		private static Gradient Gradient2(Color c0, float a0, Color c1, float a1)
		{
			var g = new Gradient();
			g.SetKeys(new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) },
				new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, 1f) });
			return g;
		}
	}
}
