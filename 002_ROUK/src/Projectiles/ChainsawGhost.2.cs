/*
 * Drives the looping sound and tether line of a chainsaw projectile's ghost. On enable it starts a
 * chainsaw loop; each Update measures how far the ghost moved and treats it as lodged once it has
 * been nearly still for more than 0.05 s. While lodged it uses the grind pitch and volume,
 * otherwise the fly values, and the pitch is also scaled by a Doppler factor built from smoothed
 * source and camera velocities. LateUpdate keeps the first child at a fixed world scale and draws
 * a line from the owner's aim origin to the ghost, finding the owner through the ghost's
 * projectile. On disable the loop stops, and a short low-pitched loop plays on the owner if it is
 * within 3 units.
 */
using ROUK.Common;
using ROUK.Movement;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Projectiles;

public class ChainsawGhost : MonoBehaviour
{
	private Transform visual;
	private Vector3 worldScale;
	private LineRenderer chain;
	private ProjectileGhostController ghost;
	private CharacterBody owner;
	private const float FlyPitch = 0.85f, FlyVolume = 0.5f;
	private const float GrindPitch = 1.1f, GrindVolume = 0.75f;
	private const float CaughtPitch = 0.5f, CaughtTime = 0.25f;
	private AudioSource loop;
	private Vector3 lastPosition;
	private float stillTime;
	private const float DopplerLevel = 0.5f;
	private const float SpeedOfSound = 343f;
	private Vector3 sourceVelocity, listenerVelocity, lastListener;

	private void Awake()
	{
		ghost = GetComponent<ProjectileGhostController>();
		visual = transform.childCount > 0 ? transform.GetChild(0) : null;
		// Target world-space scale for the first child; LateUpdate divides it by the ghost's lossy
		// scale every frame so the visual keeps this size whatever the parent's scale.
		worldScale = Vector3.one * 0.1f;

		chain = GetComponentInChildren<LineRenderer>(true);
		if (chain)
		{
			chain.useWorldSpace = true;
			chain.positionCount = 2;
		}
	}

	private void OnEnable()
	{
		lastPosition = transform.position;
		stillTime = 0.0f;
		// Cleared so a reused ghost looks its owner up again in LateUpdate.
		owner = null;

		loop = V1Sound.StartLoop("ROUK_ChainsawLoop", transform, FlyPitch, FlyVolume / V1Sound.BaseVolume("ROUK_ChainsawLoop"), true);
		sourceVelocity = listenerVelocity = Vector3.zero;
		lastListener = Camera.main ? Camera.main.transform.position : transform.position;
	}

	private float Doppler(float dt, Vector3 moved)
	{
		var camera = Camera.main;
		if (!camera || dt <= 0.0f)
		{
			return 1f;
		}

		var listener = camera.transform.position;
		// Frame-rate independent smoothing: at 60 fps dt is about 0.0167, so k is about 0.18 and
		// each frame moves the stored velocities roughly 18% toward the new reading.
		float k = 1 - Mathf.Exp(-12f * dt);
		sourceVelocity = Vector3.Lerp(sourceVelocity, moved / dt, k);
		listenerVelocity = Vector3.Lerp(listenerVelocity, (listener - lastListener) / dt, k);
		lastListener = listener;

		var to = listener - transform.position;
		if (to.sqrMagnitude < 0.0001f)
		{
			return 1f;
		}

		to.Normalize();
		float c = SpeedOfSound * V1Motor.Scale;
		// Both velocities are halved by DopplerLevel and clamped to 90% of c so that c - vSource
		// stays positive. With Scale 1, a source closing at 68.6 gives vSource 34.3 and a ratio of
		// 343 / 308.7, about 1.11.
		float vSource = Mathf.Clamp(Vector3.Dot(sourceVelocity, to) * DopplerLevel, -0.9f * c, 0.9f * c);
		float vListener = Mathf.Clamp(Vector3.Dot(listenerVelocity, -to) * DopplerLevel, -0.9f * c, 0.9f * c);
		return Mathf.Clamp((c + vListener) / (c - vSource), 0.5f, 2f);
	}

	private void OnDisable()
	{
		V1Sound.StopLoop(ref loop);

		// A squared distance under 9 means the ghost ended within 3 units of the owner's core.
		if (owner && V1Sound.unityAudio &&
		    (owner.corePosition - transform.position).sqrMagnitude < 9f)
		{
			var yourThrow = V1Sound.StartLoop("ROUK_ChainsawLoop", owner.transform, CaughtPitch, GrindVolume / V1Sound.BaseVolume("ROUK_ChainsawLoop"), true);
			if (yourThrow)
			{
				Object.Destroy(yourThrow.gameObject, CaughtTime);
			}
		}
	}

	private void Update()
	{
		if (!loop)
		{
			return;
		}

		float dt = Time.deltaTime;
		var moved = transform.position - lastPosition;
		float speed = dt > 0.0f ? moved.magnitude / dt : 0.0f;
		lastPosition = transform.position;
		// stillTime grows only while speed stays under 2 units per second times Scale; any faster
		// frame resets it to zero.
		stillTime = speed < 2f * V1Motor.Scale ? stillTime + dt : 0.0f;
		bool lodged = stillTime > 0.05f;

		loop.pitch = (lodged ? GrindPitch : FlyPitch) * Doppler(dt, moved);
		loop.volume = lodged ? GrindVolume : FlyVolume;
	}

	private void LateUpdate()
	{
		if (visual)
		{
			var s = transform.lossyScale;
			visual.localScale = new Vector3(worldScale.x / Mathf.Max(s.x, 0.0001f),
				worldScale.y / Mathf.Max(s.y, 0.0001f), worldScale.z / Mathf.Max(s.z, 0.0001f));
		}

		if (!chain)
		{
			return;
		}

		if (!owner)
		{
			// Prefers the authority transform and falls back to the prediction transform.
			var t = ghost ? ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform : null;
			var c = t ? t.GetComponent<ProjectileController>() : null;
			owner = c && c.owner ? c.owner.GetComponent<CharacterBody>() : null;
		}

		if (!owner)
		{
			chain.enabled = false;
			return;
		}

		chain.enabled = true;
		var aim = owner.inputBank ? owner.inputBank.aimDirection : owner.transform.forward;
		// Horizontal side vector; the chain starts 0.35 below and 0.3 to the side of the aim
		// origin, both scaled by V1Motor.Scale.
		var her = Vector3.Cross(Vector3.up, aim).normalized;
		var origin = owner.aimOrigin + Vector3.down * 0.35f * V1Motor.Scale + her * 0.3f * V1Motor.Scale;
		chain.SetPosition(0, origin);
		chain.SetPosition(1, transform.position);
	}
}
