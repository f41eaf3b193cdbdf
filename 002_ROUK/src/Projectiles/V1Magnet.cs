/*
 * A magnet projectile that registers every enabled instance in a static list for lookups such as
 * Nearest. On the server it waits until its V1Ballistic sticks and records the health component
 * behind the struck collider, if any. Then each physics step counts down its 12 s life, pulls
 * nailed light enemies, and computes load from the weight of bullets whose heldBy is this magnet.
 * It is destroyed when time runs out or load exceeds 1, sending a final state with time -1;
 * otherwise state goes out every second or when load shifts by more than 0.05.
 */
using System.Collections.Generic;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Common;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles;

public class V1Magnet : MonoBehaviour
{
	public const float Lifetime = 12f, MaxWeight = 15f;

	private ProjectileController controller;
	private V1Ballistic ballistic;
	private float timer = Lifetime;
	private float sentLoad = -1f;
	private bool started;
	private float syncTimer;
	private float health = 3f;

	public void Damage(float amount)
	{
		health -= amount;
		if (health <= 0f)
		{
			Destroy(gameObject);
		}
	}
	public HealthComponent onEnemy { get; private set; }
	public static readonly List<V1Magnet> instances = new List<V1Magnet>();

	private void Awake()
	{
		controller = GetComponent<ProjectileController>();
		ballistic = GetComponent<V1Ballistic>();
	}

	private void OnEnable() => instances.Add(this);
	private void OnDisable() => instances.Remove(this);

	public GameObject owner => controller ? controller.owner : null;

	public Vector3 SurfaceNormal
	{
		get
		{
			// Before the magnet sticks, the normal is taken as straight up.
			if (!ballistic || !ballistic.isStuck)
			{
				return Vector3.up;
			}

			return ballistic.stuckNormal.normalized;
		}
	}

	public static V1Magnet Nearest(GameObject owner, Vector3 from, float range)
	{
		V1Magnet nearest = null;
		// Squared distances are compared, and only magnets of the same owner that are strictly
		// inside range count.
		float best = range * range;
		foreach (var m in instances)
		{
			if (!m || m.owner != owner)
			{
				continue;
			}

			float d = (m.transform.position - from).sqrMagnitude;
			if (d < best)
			{
				best = d;
				nearest = m;
			}
		}

		return nearest;
	}

	private void FixedUpdate()
	{
		if (!NetworkServer.active)
		{
			return; // the client copies, the server pulls
		}

		if (!started)
		{
			if (!ballistic || !ballistic.isStuck)
			{
				return;
			}

			started = true;
			var hurt = ballistic.stuckCollider ? ballistic.stuckCollider.GetComponent<HurtBox>() : null;
			onEnemy = hurt ? hurt.healthComponent : null;
		}

		// An enemy that died is dropped, so it is no longer skipped by PullNailed.
		if (onEnemy && !onEnemy.alive)
		{
			onEnemy = null;
		}

		timer -= Time.fixedDeltaTime;

		PullNailed(Time.fixedDeltaTime);

		float held = 0f;
		foreach (var b in V1Bullet.instances)
		{
			if (b && b.heldBy == this)
			{
				held += b.weight;
			}
		}

		int others = 0;
		float r = V1Bullet.MagnetRadius;
		foreach (var m in instances)
		{
			if (m && m != this && (m.transform.position - transform.position).sqrMagnitude < r * r)
			{
				others++;
			}
		}

		// Capacity is 15 per magnet in the cluster: with two other magnets within MagnetRadius it
		// is 45, so held weight 30 gives load 0.67.
		float load = held / (MaxWeight * (others + 1));
		if (timer <= 0f || load > 1f)
		{
			SendState(-1f, Mathf.Min(load, 1f));
			Destroy(gameObject);
			return;
		}

		syncTimer -= Time.fixedDeltaTime;
		// syncTimer starts at 0, so the first step after sticking sends a state.
		if (syncTimer <= 0f || Mathf.Abs(load - sentLoad) > 0.05f)
		{
			syncTimer = 1f;
			sentLoad = load;
			SendState(timer, load);
		}
	}

	// Every nailed light enemy in range is drawn toward the magnet, harder for more nails
	// and harder the closer it is.
	private void PullNailed(float dt)
	{
		float r = V1Bullet.MagnetRadius;
		foreach (var nailed in V1Conductor.Nailed())
		{
			if (!nailed || !nailed.alive || nailed == onEnemy || !nailed.body ||
			    !WhiplashState.IsLight(nailed.body))
			{
				continue;
			}

			var body = nailed.body;
			var to = transform.position - body.corePosition;
			float d = to.magnitude;
			// Bodies closer than 0.5 are skipped, which also keeps the division by d away from
			// tiny values.
			if (d >= r || d < 0.5f)
			{
				continue;
			}

			int nails = Mathf.Min(V1Conductor.NailCount(nailed), 30);
			if (nails <= 0)
			{
				continue;
			}

			// Pull grows with nails and nearness: with Scale 1, 10 nails at half the radius give
			// 25, while a single nail only passes the 4 threshold within a fifth of the radius.
			float acc = (1f - d / r) * nails * 5f * V1Motor.Scale;
			if (acc < 4f * V1Motor.Scale)
			{
				continue;
			}

			var delta = to / d * acc * dt;
			if (body.characterMotor)
			{
				var motor = body.characterMotor;
				motor.Motor.ForceUnground();
				// The resulting speed is capped at 40 times Scale.
				motor.velocity = Vector3.ClampMagnitude(motor.velocity + delta, 40f * V1Motor.Scale);
			}
			else if (body.rigidbody && !body.rigidbody.isKinematic)
			{
				body.rigidbody.velocity =
					Vector3.ClampMagnitude(body.rigidbody.velocity + delta, 40f * V1Motor.Scale);
			}
		}
	}

	private void SendState(float time, float load)
	{
		var ni = GetComponent<NetworkIdentity>();
		if (ni)
		{
			NetMessages.Send(new ClientMagnetState
			{
				magnet = ni.netId,
				timer = time,
				load = load
			}, false);
		}
	}
}
