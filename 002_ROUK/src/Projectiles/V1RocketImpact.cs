/*
 * Sets a rocket's blast when it hits something, on the server. Awake clears the explosion's own
 * effects so this class chooses the visual. On the first impact, striking an enemy keeps a harmful
 * blast, 1.5 times wider if the rocket levelled up. A miss tries to ignite oil within half the
 * blast radius, and if that returns false the blast becomes a harmless burst that only knocks
 * enemies back. It then spawns the matching effect, sets the radius and tells clients about the
 * explosion through the owner's network id.
 */
using ROUK.Common;
using ROUK.Net;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles;

public class V1RocketImpact : MonoBehaviour, IProjectileImpactBehavior
{
	private ProjectileImpactExplosion explosion;
	private ProjectileController controller;
	private V1Rocket rocketState;
	private bool done;

	private void Awake()
	{
		explosion = GetComponent<ProjectileImpactExplosion>();
		controller = GetComponent<ProjectileController>();
		rocketState = GetComponent<V1Rocket>();
		if (explosion)
		{
			explosion.explosionEffect = null;
			explosion.impactEffect = null;
		}
	}

	public void OnProjectileImpact(ProjectileImpactInfo info)
	{
		if (done || !NetworkServer.active)
		{
			return;
		}

		// Set first, so later impact calls on this projectile do nothing.
		done = true;

		var enemy = info.collider ? info.collider.GetComponent<HurtBox>() : null;
		bool struck = enemy && enemy.healthComponent;
		bool levelled = struck && rocketState && rocketState.levelledUp;
		float r = (explosion ? explosion.blastRadius : 6f);
		// IgniteAt runs only when no enemy was struck, because of the short-circuit.
		bool burst = !struck && !V1Oil.IgniteAt(controller ? controller.owner : null, transform.position, r * 0.5f);
		if (levelled)
		{
			r *= 1.5f;
		}

		var pick = BlastEffects.Get(levelled ? BlastEffects.Super : burst ? BlastEffects.RocketHarmless : BlastEffects.Small);
		if (pick)
		{
			EffectManager.SpawnEffect(pick, new EffectData
			{
				origin = transform.position,
				scale = r
			}, true);
		}

		if (explosion)
		{
			// A burst shrinks the explosion to 0.01 so its own blast reaches almost nothing.
			explosion.blastRadius = burst ? 0.01f : r;
		}

		var pd = GetComponent<ProjectileDamage>();
		if (burst)
		{
			V1Explosions.KnockbackEnemies(controller ? controller.owner : null, transform.position, r,
				pd ? pd.force : 2500f);
		}

		var ni = controller && controller.owner ? controller.owner.GetComponent<NetworkIdentity>() : null;
		if (ni)
		{
			NetMessages.Send(new ClientRocketExploded
			{
				owner = ni.netId,
				position = transform.position,
				radius = r,
				harmful = !burst
			}, false);
		}
	}
}
