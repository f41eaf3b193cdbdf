/*
 * Finds V1's own cores in flight and detonates them for the medium and large fist states.
 * FindOnRay scans every tracked projectile for the one nearest the shooter along an aim line.
 * Detonate disarms it, asks the server to destroy it, and puts a blast in its place. The radii
 * grow with V1Motor.Scale, so they are recomputed on every read.
 */
using RoR2;
using RoR2.Projectile;
using RoR2.Networking;
using R2API.Networking;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using ROUK.Common;
using ROUK.Visuals;
using ROUK.Net;
using ROUK.Movement;
using ROUK.Projectiles;
using ROUK.Weapons.States;

namespace ROUK.Weapons
{
    // finding and detonating V1's own cores in flight
    internal static class CoreShots
    {
        public const float MediumDamage = 8f;
        public const float LargeDamage = 16f;

        /// <summary>
        /// At Scale 1, this gives 14 units for the medium blast and 28 for the large one.
        /// </summary>
        public static float MediumRadius => 12f * V1Motor.Scale + 2f;
        public static float LargeRadius => MediumRadius * 2f;

        // how close the core's centre must pass the aim line to count
        private static float HitRadius => 1f * V1Motor.Scale + 0.6f;

        public static ProjectileController FindOnRay(GameObject shooter, Ray ray, float maxDistance, out float distance)
        {
            ProjectileController best = null;
            // distance shrinks to each accepted core's distance, so a later core only wins if it
            // is nearer. The method returns the nearest one, or null with distance still equal to
            // maxDistance.
            distance = maxDistance;
            int index = ProjectileCatalog.GetProjectileIndex(V1Projectiles.core);
            foreach (ProjectileController c in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                // Only cores fired by this shooter count. Other projectiles and other players'
                // cores are skipped.
                if (!c || c.owner != shooter || c.catalogIndex != index)
                    continue;
                V1SelfLaunch launch = c.GetComponent<V1SelfLaunch>();
                // A core that has already been detonated is marked disarmed and is never found
                // again.
                if (launch && launch.disarmed)
                    continue;
                Vector3 rel = c.transform.position - ray.origin;
                float along = Vector3.Dot(rel, ray.direction);
                // along is the distance along the ray. Cores behind the origin, or no nearer than
                // the current best, are skipped.
                if (along <= 0f || along >= distance)
                    continue;
                // The perpendicular distance from the aim line must not exceed HitRadius.
                if ((rel - ray.direction * along).magnitude > HitRadius)
                    continue;
                best = c;
                distance = along;
            }
            return best;
        }

        // shared by the medium and large fists: blows the core up where it is
        public static void Detonate(V1WeaponState state, ProjectileController core, bool large)
        {
            if (!core) return;
            // The position is taken before the destroy request, because the blast goes where the
            // core was.
            Vector3 at = core.transform.position;
            V1SelfLaunch launch = core.GetComponent<V1SelfLaunch>();
            // Disarming first means a second FindOnRay before the core is gone cannot pick it up
            // again.
            if (launch) launch.disarmed = true;
            NetworkIdentity ni = core.GetComponent<NetworkIdentity>();
            if (ni)
                NetMessages.Send(new ServerDestroyProjectile { requester = state.Body.networkIdentity.netId, projectile = ni.netId }, true);
            // Large blasts get double the radius, twice the damage coefficient (16 against 8) and
            // a force of 6000 against 4000.
            state.BlastAt(at, large ? LargeRadius : MediumRadius, large ? LargeDamage : MediumDamage, large ? (byte)12 : (byte)11, large ? 6000f : 4000f);
            state.Go.GetComponent<V1FirstPerson>()?.ParryFlash();
            V1Sound.Play("Play_merc_sword_impact", state.Go);
            HitStop.TrueStop(0.25f);
        }
    }
}
