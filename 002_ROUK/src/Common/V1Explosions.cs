using ROUK.Movement;
using ROUK.Net;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ROUK.Common
{
	/// <summary>What happens when something detonates near V1.</summary>
	internal static class V1Explosions
	{
		/// <summary>V1 caught in a blast: a rocket blast is a rocket jump that weakens with each use; another explosion
		/// pushes him and, if configured, asks the server for self-damage.</summary>
		public static void HitSelf(V1Motor motor, Vector3 center, float radius, bool rocket)
		{
			// Only the client with authority over V1 moves him, and blasts are ignored while
			// dashing.
			if (!motor || !motor.hasAuthority || !motor.body || motor.dashing)
				return;
			// The body's radius is added, so a blast that only reaches the body's edge still
			// counts.
			if (Vector3.Distance(motor.body.corePosition, center) > radius + motor.body.radius)
				return;
			float pull = radius / V1Motor.Scale;
			if (rocket)
			{
				// Each rocket jump weakens the next: 0 jumps give 100, 3 give 50, 6 give about 33.
				float force = 100f / ((motor.rocketJumps + 3f) / 3f);
				motor.rocketJumps++;
				motor.LaunchFromPoint(center, force, pull, 0.75f);
			}
			else
			{
				motor.LaunchFromPoint(center, 200f, pull, 0f);
				float frac = V1Config.ExplosionSelfDamage.Value;
				// Damage is requested only when configured above zero and the body has a network
				// identity to target.
				if (frac > 0f && motor.body.networkIdentity)
					NetMessages.Send(new ServerSelfDamage { target = motor.body.networkIdentity.netId, fraction = frac, position = center }, true);
			}
		}

		/// <summary>Pushes every living enemy within the radius outward from the blast. Server only, and never the
		/// attacker's own team.</summary>
		public static void KnockbackEnemies(GameObject attacker, Vector3 center, float radius, float force)
		{
			if (!NetworkServer.active)
				return;
			// With no attacker or no TeamComponent, the Player team is spared.
			TeamIndex mine = attacker ? attacker.GetComponent<TeamComponent>()?.teamIndex ?? TeamIndex.Player : TeamIndex.Player;
			var hit = new System.Collections.Generic.HashSet<HealthComponent>();
			foreach (var c in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
			{
				var hb = c.GetComponent<HurtBox>();
				var h = hb ? hb.healthComponent : null;
				// An enemy with several hurtboxes is pushed only once.
				if (!h || !h.alive || hb.teamIndex == mine || !hit.Add(h))
					continue;
				Vector3 away = h.body ? h.body.corePosition - center : c.transform.position - center;
				// An enemy exactly at the center is pushed straight up instead of getting a zero
				// direction.
				away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
				h.TakeDamageForce(away * force, alwaysApply: true, disableAirControlUntilCollision: false);
			}
		}
	}
}
