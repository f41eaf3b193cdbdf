/*
 * Applies explosion effects to the player and to enemies. HitSelf launches the authoritative V1
 * motor away from a blast center: rocket blasts push with less force on each chained rocket jump,
 * and other blasts push with a fixed force and ask the server to deal self damage.
 * KnockbackEnemies runs only on the server and pushes hostile bodies outward. The only state
 * either method changes is the motor's rocketJumps counter.
 */
using RoR2;
using UnityEngine;
using ROUK.Movement;
using Rebindables;
using Object = UnityEngine.Object;
using ROUK.Net;
using UnityEngine.Networking;
using RoR2.Networking;
using System;
using R2API.Networking;
using System.Collections.Generic;
using RoR2.Orbs;
using System.Linq;

namespace ROUK.Common
{
    internal static class V1Explosions
    {
        // Rocket blasts launch you with a force that shrinks with each chained rocket jump; other blasts use a fixed force and may cost health.
        public static void HitSelf(V1Motor motor, Vector3 center, float radius, bool rocket)
        {
            if (!motor || !motor.hasAuthority || !motor.body || motor.dashing) return;
            // The body's radius is added, so a blast whose edge only reaches the body's surface
            // still counts as a hit.
            if (Vector3.Distance(motor.body.corePosition, center) > radius + motor.body.radius) return;

            float scale = radius / V1Motor.Scale;
            if (rocket)
            {
                // The force falls as jumps chain: 0 prior jumps gives 100/(3/3)=100, 1 gives
                // 100/(4/3)=75, and 3 gives 100/2=50.
                float force = 100f / ((motor.rocketJumps + 3f) / 3f);
                motor.rocketJumps++;
                motor.LaunchFromPoint(center, force, scale, 0.75f);
            }
            else
            {
                motor.LaunchFromPoint(center, 200f, scale, 0f);

                // The server applies the self damage.
                float selfDamage = V1Config.ExplosionSelfDamage.Value;
                if (selfDamage > 0f && motor.body.networkIdentity)
                    NetMessages.Send(new ServerSelfDamage { target = motor.body.networkIdentity.netId, fraction = selfDamage, position = center }, true);
            }
        }

        // Pushes every living enemy in the radius away from the center, once each; the attacker's team is skipped.
        public static void KnockbackEnemies(GameObject attacker, Vector3 center, float radius, float force)
        {
            if (!NetworkServer.active) return;

            // An attacker with no TeamComponent is treated as Player team, so player-team
            // hurtboxes are skipped.
            TeamIndex team = attacker && attacker.TryGetComponent<TeamComponent>(out var teamComponent) ? teamComponent.teamIndex : TeamIndex.Player;
            var victims = new HashSet<HealthComponent>();

            foreach (Collider hit in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = hit.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                // HashSet.Add returns false for a health component already handled, so a body with
                // several hurtboxes is pushed only once.
                if (!health || !health.alive || hurtBox.teamIndex == team || !victims.Add(health)) continue;

                Vector3 direction = health.body ? health.body.corePosition - center : hit.transform.position - center;
                // A near-zero offset, where the center sits on the core, falls back to straight up
                // because a zero vector has no direction.
                direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
                health.TakeDamageForce(direction * force, true, false);
            }
        }
    }
}
