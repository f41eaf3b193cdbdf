// Stand-in for the engine's contacts as the game's projectiles take them (RoR2.Projectile.ProjectileController's
// collision, ProjectileImpactExplosion's detonation): a projectile whose solid, non-kinematic rigidbody would run
// into a world or hurt-box collider during a fixed step (its owner's and its own colliders aside) stops at the
// contact and tells its impact behaviours; an impact explosion that was hit, or whose lifetime ran out, detonates
// at the next fixed step: its effect, a blast of its radius with its damage times the coefficient, then it goes.
using UnityEngine;

namespace RoR2.Projectile
{
    public partial class ProjectileController
    {
        void FixedUpdate()
        {
            var body = GetComponent<Rigidbody>();
            var own = GetComponent<Collider>();
            if (!body || body.isKinematic || !own || own.isTrigger) return;
            var velocity = body.velocity;
            float step = velocity.magnitude * Time.fixedDeltaTime;
            if (step <= 0f) return;
            var s = transform.lossyScale;
            float radius = own is SphereCollider sphere ? sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))) : 0f;
            var contact = default(RaycastHit);
            bool found = false;
            foreach (var hit in Physics.SphereCastAll(transform.position, radius, velocity, step, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                var t = hit.collider.transform;
                if (t.IsChildOf(transform) || (owner && t.IsChildOf(owner.transform))) continue;
                if (!found || hit.distance < contact.distance) { contact = hit; found = true; }
            }
            if (!found) return;
            transform.position += velocity.normalized * contact.distance;
            body.velocity = Vector3.zero;
            Impact(new ProjectileImpactInfo
            {
                collider = contact.collider,
                estimatedPointOfImpact = contact.distance > 0f ? contact.point : transform.position,
                estimatedImpactNormal = contact.normal,
            });
        }
    }

    public partial class ProjectileImpactExplosion
    {
        bool alive = true, detonated;
        float stopwatch;

        void Impacted(ProjectileImpactInfo impactInfo)
        {
            bool enemy = impactInfo.collider && impactInfo.collider.GetComponent<HurtBox>();
            if (enemy ? destroyOnEnemy : destroyOnWorld) alive = false;
        }

        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (detonated || (alive && (lifetime <= 0f || stopwatch < lifetime))) return;
            detonated = true;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            if (blastRadius > 0f)
                new BlastAttack
                {
                    attacker = controller ? controller.owner : null,
                    inflictor = gameObject,
                    teamIndex = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                    position = transform.position,
                    radius = blastRadius,
                    baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient,
                    crit = damage && damage.crit,
                    baseForce = damage ? damage.force : 0f,
                    procCoefficient = blastProcCoefficient,
                    falloffModel = falloffModel,
                    damageType = damage ? damage.damageType : default,
                }.Fire();
            Object.Destroy(gameObject);
        }
    }
}
