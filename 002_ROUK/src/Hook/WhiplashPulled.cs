/*
 * Each physics step, moves the body this sits on straight toward a transform at a set speed,
 * through its character motor or else its rigidbody. Begin starts the pull, and the component
 * turns itself off when either object is gone, after 20 seconds, or within 2.5 units, where it
 * gives a small upward hop.
 */
using RoR2;
using UnityEngine;

namespace ROUK.Hook
{
	public class WhiplashPulled : MonoBehaviour
	{
		private Transform puller;
		private float speed;
		private float timer;
		private CharacterBody body;

		public void Begin(Transform puller, float speed)
		{
			// A zero or negative speed stops any pull already running instead of starting one,
			// which is how a pull is cancelled.
			if (speed <= 0f)
			{
				enabled = false;
				return;
			}
			this.puller = puller;
			this.speed = speed;
			timer = 20f;
			body = GetComponent<CharacterBody>();
			enabled = true;
		}

		private void FixedUpdate()
		{
			timer -= Time.fixedDeltaTime;
			if (!puller || !body || timer <= 0f)
			{
				enabled = false;
				return;
			}
			Vector3 toward = puller.position - body.corePosition;
			if (toward.magnitude < 2.5f)
			{
				if (body.characterMotor)
				{
					body.characterMotor.velocity = Vector3.up * 5f;
				}
				enabled = false;
				return;
			}
			Vector3 velocity = toward.normalized * speed;
			if (body.characterMotor)
			{
				body.characterMotor.velocity = velocity;
				body.characterMotor.Motor.ForceUnground(0.1f);
			}
			else if (body.rigidbody)
			{
				body.rigidbody.velocity = velocity;
			}
		}
	}
}
