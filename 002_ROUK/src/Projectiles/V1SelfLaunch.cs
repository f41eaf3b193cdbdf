/*
 * When a projectile carrying this component is destroyed, it applies the explosion to the
 * projectile's own owner through V1Explosions.HitSelf. It does nothing if disarmed, if the owner's
 * V1Motor is missing or lacks authority, or if a V1Ballistic on the projectile has a non-exploding
 * impact.
 */
using System;
using ROUK.Common;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    public class V1SelfLaunch : MonoBehaviour
    {
        ProjectileController controller;
        ProjectileImpactExplosion explosion;

        public bool rocket;
        [NonSerialized] public bool disarmed;
        public float strength = 40f;

        void Awake ()
        {
            controller = GetComponent<ProjectileController>();
            explosion = GetComponent<ProjectileImpactExplosion>();
        }

        void OnDestroy ()
        {
            if (disarmed || !controller || !controller.owner)
                return;
            ROUK.Movement.V1Motor motor = controller.owner.GetComponent<ROUK.Movement.V1Motor>();
            if (!motor || !motor.hasAuthority)
                return;
            V1Ballistic ballistic = GetComponent<V1Ballistic>();
            if (ballistic && ballistic.impact != V1Ballistic.Impact.Explode)
                return;

            // The radius comes from ProjectileImpactExplosion's blast radius if present, else from
            // the ballistic's explosion radius, else defaults to 6.
            float radius = explosion ? explosion.blastRadius
                : ballistic ? ballistic.explosionRadius : 6f;
            V1Explosions.HitSelf(motor, transform.position, radius, rocket);
        }
    }
}
