/*
 * Server-side logic for a tethered zapper projectile. On each server FixedUpdate it does one of
 * three things: flies under gravity on a cable clamped to 15 scaled units from the owner's aim
 * origin, rides an attached hurt box while charging for 5 seconds, or discharges. Zap deals shock
 * damage scaled by the owner's damage plus any saw bonus, and Finish destroys the projectile
 * exactly once. Send reports to clients with ClientZapperState: 1 while attached, 2 on a saw
 * boost, 3 when zapped, 4 when broken off. The static instances list lets a new shot dismiss the
 * same owner's older zappers and lets SawHit find zappers on a struck target.
 */
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using RoR2;
using UnityEngine;
using RoR2.Projectile;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    public class V1Zapper : MonoBehaviour
    {
        /// <summary>
        /// While attached, the cable may stretch to MaxDistance × K before the break timer runs; in
        /// flight the tip is clamped at 15 × K instead.
        /// </summary>
        public const float MaxDistance = 20f;
        public const float Speed = 100f;
        public const float ChargeTime = 5f;
        public const float ZapDamage = 30f;
        public const float SawBoost = 1.5f;

        ProjectileController controller;
        ProjectileDamage damage;
        Vector3 velocity;
        bool started;
        bool done;

        HealthComponent attachedHealth;
        bool wasAttached;
        public HurtBox attachedTo { get; private set; }
        Vector3 attachOffset;
        float charge;
        float breakTimer;
        float bonusDamage;
        float syncTimer;

        /// <summary>
        /// Kept current by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<V1Zapper> instances = new List<V1Zapper>();

        /// <summary>
        /// Every distance and speed here is multiplied by V1Motor.Scale.
        /// </summary>
        static float K => V1Motor.Scale;
        CharacterBody owner => controller && controller.owner
            ? controller.owner.GetComponent<CharacterBody>() : null;

        void Awake ()
        {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
        }

        void OnEnable ()
        {
            instances.Add(this);
        }

        void OnDisable ()
        {
            instances.Remove(this);
        }

        Vector3 CableStart (CharacterBody body)
        {
            return body.inputBank ? body.inputBank.aimOrigin : body.corePosition;
        }

        void FixedUpdate ()
        {
            // Runs only on the server, and stops for good once done is set.
            if (!NetworkServer.active || done)
                return;

            CharacterBody body = owner;
            // Losing the owner ends the shot as a break (state 4).
            if (!body)
            {
                Finish(false);
                return;
            }
            float dt = Time.fixedDeltaTime;

            if (!started)
            {
                started = true;
                // On the first server tick the tip is launched along its forward direction at
                // Speed × K.
                velocity = transform.forward * (Speed * K);

                // Starting a new shot dismisses your old living zappers.
                foreach (V1Zapper other in instances.ToArray())
                    if (other && other != this && other.controller
                        && other.controller.owner == controller.owner)
                        other.Finish(false);
            }

            // wasAttached and attachedHealth catch a tip whose hurt box reference vanished after
            // attaching; it discharges instead of flying again.
            if (attachedTo)
                Attached(body, dt);
            else if (attachedHealth || wasAttached)
                Zap();
            else
                Fly(body, dt);
        }

        void Fly (CharacterBody body, float dt)
        {
            // Gravity of 40 × K units per second squared.
            velocity += Vector3.down * (40f * K) * dt;

            float distance = velocity.magnitude * dt;
            if (distance > 0f)
            {
                // With no team filter, the tip acts as Player team.
                TeamIndex team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Player;
                RaycastHit hit = default(RaycastHit);
                bool found = false;
                // Sphere-casts (radius 0.3) along this tick's step against world and precise hurt
                // box layers. Hurt boxes that are dead, on the same team, or belong to the owner
                // are skipped, as are other trigger colliders. The nearest remaining hit wins.
                foreach (RaycastHit candidate in Physics.SphereCastAll(transform.position, 0.3f, velocity.normalized, distance,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    if (!candidate.collider)
                        continue;
                    HurtBox h = candidate.collider.GetComponent<HurtBox>();
                    if (h)
                    {
                        if (!h.healthComponent || !h.healthComponent.alive || h.teamIndex == team
                            || h.healthComponent.gameObject == controller.owner)
                            continue;
                    }
                    else if (candidate.collider.isTrigger)
                        continue;

                    if (!found || candidate.distance < hit.distance)
                    {
                        hit = candidate;
                        found = true;
                    }
                }

                if (found)
                {
                    HurtBox attached = hit.collider.GetComponent<HurtBox>();
                    // Striking anything that is not a hurt box, such as a wall, breaks the shot.
                    if (!attached)
                    {
                        Finish(false);
                        return;
                    }

                    attachedTo = attached;
                    attachedHealth = attached.healthComponent;
                    wasAttached = true;
                    // The tip snaps to the collider's bounds center, and the offset is stored in
                    // the hurt box's local space so Attached follows it as it moves and turns.
                    transform.position = hit.collider.bounds.center;
                    attachOffset = attached.transform.InverseTransformPoint(transform.position);
                    Send(1);
                    return;
                }
            }

            transform.position += velocity * dt;

            // It cannot get too far from the glove body.
            Vector3 start = CableStart(body);
            Vector3 toTip = transform.position - start;
            // Beyond 15 × K from the hand, the tip is pulled back onto that sphere and loses only
            // the outward part of its velocity, so it swings on the cable. For example, velocity
            // (0, 0, 10) with n = (0, 0, 1) leaves (0, 0, 0).
            float max = 15f * K;
            if (toTip.magnitude > max)
            {
                Vector3 n = toTip.normalized;
                transform.position = start + n * max;

                float outward = Vector3.Dot(velocity, n);
                if (outward > 0f)
                    velocity -= n * outward;
            }

            // The tip faces along its velocity only above a speed of 0.1, which avoids
            // LookRotation of a near-zero vector.
            if (velocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(velocity);
        }

        void Attached (CharacterBody body, float dt)
        {
            // If the target is gone or dead, the tip zaps at once; Zap then skips damage but may
            // conduct.
            HealthComponent health = attachedTo ? attachedTo.healthComponent : null;
            if (!health || !health.alive)
            {
                Zap();
                return;
            }

            transform.position = attachedTo.transform.TransformPoint(attachOffset);

            // Charge rises by dt up to 5 seconds. A saw boost can push it past 5; MoveTowards then
            // lowers it slightly, but it stays at or above 5, so the zap fires on the next tick.
            charge = Mathf.MoveTowards(charge, ChargeTime, dt);
            if (charge >= ChargeTime)
            {
                Zap();
                return;
            }

            // Only a wall between the hand and the tip — never the enemy it is on.
            Vector3 start = CableStart(body);
            float length = Vector3.Distance(start, transform.position);
            // Only the world layer can obstruct, so the enemy the tip sits on never counts as a
            // wall.
            bool obstructed = Physics.Linecast(transform.position, start,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (length > MaxDistance * K || obstructed)
            {
                // The break timer fills to 1 in 1 second when overstretched, or 0.5 seconds when
                // obstructed (25 ticks at dt 0.02). It resets to 0 as soon as the cable is clear
                // and in range.
                breakTimer = Mathf.MoveTowards(breakTimer, 1f, dt * (obstructed ? 2f : 1f));
                if (breakTimer >= 1f)
                {
                    Finish(false);
                    return;
                }
            }
            else
                breakTimer = 0f;

            // Resends state every 0.2 seconds so clients can follow charge and break timer.
            syncTimer -= dt;
            if (syncTimer <= 0f)
            {
                syncTimer = 0.2f;
                Send(1);
            }
        }

        /// <summary>
        /// Every live zapper attached to hc gains 1.5 to its damage multiplier and 0.5 seconds of
        /// charge, then tells clients with state 2.
        /// </summary>
        public static void SawHit (HealthComponent hc)
        {
            if (!NetworkServer.active || !hc)
                return;
            foreach (V1Zapper zap in instances)
            {
                if (!zap || zap.done || !zap.attachedTo
                    || zap.attachedTo.healthComponent != hc)
                    continue;

                zap.bonusDamage += SawBoost;
                zap.charge += 0.5f;
                zap.Send(2);
            }
        }

        void Zap ()
        {
            CharacterBody body = owner;
            HealthComponent victim = attachedTo ? attachedTo.healthComponent : null;
            if (body && victim && victim.alive)
            {
                DamageInfo info = new DamageInfo
                {
                    attacker = body.gameObject,
                    inflictor = gameObject,
                    damage = body.damage * (ZapDamage + bonusDamage) * V1Config.DamageScale.Value,
                    crit = damage && damage.crit,
                    position = transform.position,
                    force = Vector3.up * 1000f,
                    procCoefficient = 1f,
                    damageType = new DamageTypeCombo(DamageType.Shock5s, DamageTypeExtended.Generic, DamageSource.Secondary),
                    damageColorIndex = DamageColorIndex.Default,
                };
                victim.TakeDamage(info);
                // Reported through GlobalEventManager so on-hit and on-hit-all effects apply to
                // the zap.
                GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
            }

            if (V1Assets.lightningImpact)
                EffectManager.SpawnEffect(V1Assets.lightningImpact,
                    new EffectData { origin = transform.position, scale = 2f }, true);

            // If the victim is missing or now dead, V1Conductor.Conduct starts from the stored
            // health component at the tip.
            if (body && (!victim || !victim.alive))
                V1Conductor.Conduct(attachedHealth, transform.position, body.gameObject);

            Finish(true);
        }

        void Finish (bool zapped)
        {
            // The done guard makes Finish run only once; it sends state 3 after a zap and 4
            // otherwise.
            if (done)
                return;
            done = true;

            Send(zapped ? (byte)3 : (byte)4);
            Destroy(gameObject);
        }

        void Send (byte state)
        {
            // Nothing is sent unless both the zapper and its owner have a NetworkIdentity.
            NetworkIdentity zapper = GetComponent<NetworkIdentity>();
            NetworkIdentity owner = controller && controller.owner
                ? controller.owner.GetComponent<NetworkIdentity>() : null;
            if (!zapper || !owner)
                return;

            NetMessages.Send(new ClientZapperState
            {
                zapper = zapper.netId,
                owner = owner.netId,
                state = state,
                charge = charge,
                breakTimer = breakTimer,
                position = transform.position,
            }, false);
        }
    }
}
