using System.Collections.Generic;
using ROUK.Movement;
using ROUK.Weapons;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles;

/// <summary>
/// Rocket that can be frozen in place, levels up after a second frozen, and turns toward magnets.
/// </summary>
public class V1Rocket : MonoBehaviour
{
	public static readonly List<V1Rocket> instances = new List<V1Rocket>();

	private ProjectileSimple simple;
	private ProjectileController controller;
	private ProjectileImpactExplosion explosion;
	private Rigidbody rb;
	public bool frozen { get; private set; }
	private float speed;
	private float frozenTime;
	public bool levelledUp => frozenTime >= 1f;
	public bool wasFrozen { get; private set; }
	// Riding: a rocket becomes rideable once frozen; the rider keeps its last position to read its
	// vertical speed, and marks one it has just left so it isn't remounted at once.
	public bool rideable;
	public bool justDismounted;
	public Vector3 lastPosition;
	public bool hasLastPosition;
	// Set when a beam or hammer blows the rocket up, so later searches skip it.
	public bool detonated;
	public GameObject owner => controller ? controller.owner : null;
	private static readonly HashSet<GameObject> nextLevelled = new HashSet<GameObject>();

	private void Awake()
	{
		simple = GetComponent<ProjectileSimple>();
		controller = GetComponent<ProjectileController>();
		explosion = GetComponent<ProjectileImpactExplosion>();
		rb = GetComponent<Rigidbody>();
	}

	private void OnEnable() => instances.Add(this);
	private void OnDisable() => instances.Remove(this);

	private void Start()
	{
		if (NetworkServer.active && controller && controller.owner)
		{
			var wc = controller.owner.GetComponent<V1WeaponController>();
			if (wc && wc.rocketsFrozen)
			{
				SetFrozenInternal(true);
			}

			// A marked owner's next rocket starts out levelled up.
			if (nextLevelled.Remove(controller.owner))
			{
				frozenTime = 1f;
			}
		}
	}

	// A rocket turns toward the nearest magnet in range; a frozen one faces it at once.
	private void SeekMagnet()
	{
		V1Magnet nearest = null;
		float best = V1Bullet.MagnetRadius * V1Bullet.MagnetRadius;
		foreach (var m in V1Magnet.instances)
		{
			if (!m)
			{
				continue;
			}

			float d = (m.transform.position - transform.position).sqrMagnitude;
			if (d < best)
			{
				best = d;
				nearest = m;
			}
		}

		if (!nearest)
		{
			return;
		}

		var to = nearest.transform.position - transform.position;
		if (to.sqrMagnitude < 0.0001f)
		{
			return;
		}

		var want = Quaternion.LookRotation(to);
		transform.rotation = frozen
			? want
			: Quaternion.RotateTowards(transform.rotation, want, 180f * Time.fixedDeltaTime);
	}

	// Marks the owner's next rocket to start levelled up.
	public static void MarkNextLevelled(GameObject owner)
	{
		if (owner)
		{
			nextLevelled.Add(owner);
		}
	}

	public static void SetFrozen(GameObject owner, bool frozen)
	{
		// A copy is walked because freezing may change the live list.
		foreach (var r in instances.ToArray())
		{
			if (r && r.controller && r.controller.owner == owner)
			{
				r.SetFrozenInternal(frozen);
			}
		}

		var wc = owner ? owner.GetComponent<V1WeaponController>() : null;
		if (wc)
		{
			wc.rocketsFrozen = frozen;
		}
	}

	private void SetFrozenInternal(bool freeze)
	{
		if (!simple || frozen == freeze)
		{
			return;
		}

		if (freeze)
		{
			// The last real speed is kept so a second freeze doesn't store zero.
			speed = simple.desiredForwardSpeed > 0f ? simple.desiredForwardSpeed : speed;
			simple.desiredForwardSpeed = 0f;
			if (rb)
			{
				rb.velocity = Vector3.zero;
			}

			wasFrozen = true;
		}
		else
		{
			simple.desiredForwardSpeed = speed;
			// A rocket released from a freeze blasts harder.
			if (wasFrozen && explosion)
			{
				explosion.blastDamageCoefficient = 2f;
			}
		}

		frozen = freeze;
	}

	private void FixedUpdate()
	{
		if (NetworkServer.active)
		{
			SeekMagnet();
		}

		if (NetworkServer.active && frozen)
		{
			frozenTime += Time.fixedDeltaTime;
		}

		if (!NetworkServer.active || !frozen)
		{
			return;
		}

		if (simple)
		{
			// Lifetimes grow each tick while frozen so the time spent frozen isn't counted against
			// the rocket.
			simple.lifetime += Time.fixedDeltaTime;
		}

		if (explosion)
		{
			explosion.lifetime += Time.fixedDeltaTime; // a frozen rocket doesn't expire
		}
	}
}
