/*
 * Deals repeated damage to one hurt box. Begin stores the owner, target, per-tick damage, tick
 * count, crit flag and interval. FixedUpdate then fires a short downward bullet at the target
 * every interval. It stops and removes only this component once the ticks run out, or the owner,
 * target or target's health is gone or dead.
 */
using ROUK.Common;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    public class V1Drill : MonoBehaviour
    {
        CharacterBody owner;
        HurtBox target;
        float damage;
        int ticksLeft;
        bool crit;
        float interval = 0.25f;
        /// <summary>
        /// Starts at zero, so the first tick fires on the first FixedUpdate.
        /// </summary>
        float timer;

        public void Begin (CharacterBody owner, HurtBox target, float damagePerTick, int ticks, bool crit, float interval = 0.25f)
        {
            this.owner = owner;
            this.target = target;
            damage = damagePerTick;
            ticksLeft = ticks;
            this.crit = crit;
            this.interval = interval;
        }

        void FixedUpdate ()
        {
            timer -= Time.fixedDeltaTime;
            if (timer > 0f)
                return;
            timer = interval;

            // The count is compared before it is decremented: Begin with 3 ticks fires three hits,
            // and the fourth pass destroys the component.
            if (!owner || !target || !target.healthComponent || !target.healthComponent.alive || ticksLeft-- <= 0)
            {
                Destroy(this);
                return;
            }

            Vector3 at = target.transform.position;
            // The bullet starts half a unit above the target and travels 2 units down with radius
            // 1. With stopperMask 0 nothing stops it, and the filter accepts only hurt boxes that
            // share the target's health component.
            new BulletAttack
            {
                owner = owner.gameObject,
                weapon = owner.gameObject,
                origin = at + Vector3.up * 0.5f,
                aimVector = Vector3.down,
                damage = damage,
                isCrit = crit,
                procCoefficient = 1f,
                force = 0f,
                maxDistance = 2f,
                radius = 1f,
                hitEffectPrefab = V1Assets.hitsparkSmall,
                falloffModel = BulletAttack.FalloffModel.None,
                smartCollision = false,
                stopperMask = 0,
                filterCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
                    hit.hitHurtBox
                    && hit.hitHurtBox.healthComponent == target.healthComponent,
            }.Fire();
        }
    }
}
