/*
 * On the server, when a saw hits a surface that is not a character, spawns the sawBounce effect at
 * the impact point, facing along the impact normal.
 */
using ROUK.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles;

public class V1SawRicochet : MonoBehaviour, IProjectileImpactBehavior
{
	public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
	{
		if (!NetworkServer.active || !UkEffects.sawBounce)
		{
			return;
		}

		if (impactInfo.collider && (impactInfo.collider.GetComponent<HurtBox>() ||
		                            impactInfo.collider.GetComponentInParent<CharacterBody>()))
		{
			return;
		}

		// Falls back to the reverse of the saw's forward direction when the estimated normal is
		// near zero.
		var n = impactInfo.estimatedImpactNormal.sqrMagnitude > 0.001f
			? impactInfo.estimatedImpactNormal
			: -transform.forward;
		EffectManager.SpawnEffect(UkEffects.sawBounce, new EffectData
		{
			origin = impactInfo.estimatedPointOfImpact,
			rotation = Quaternion.LookRotation(n)
		}, true);
	}
}
