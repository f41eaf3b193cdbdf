/*
 * Finds the player's own explosives and enemy projectiles along a beam and sets them off. Each
 * finder walks a live list and keeps only entries in front of the ray origin and within a
 * perpendicular hit radius of the ray. It narrows its search distance as it goes, so the nearest
 * match wins. OnBeam calls the finders together in a loop and handles whichever object is nearest.
 * Each handler marks its object as shot down, detonated, disarmed, ride ended or removed, so the
 * next pass finds the next object. Destruction is requested from the server by message, while the
 * blast and feedback run through the weapon state.
 */
using System.Collections.Generic;
using System.Linq;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Visuals;
using ROUK.Weapons.States;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;

namespace ROUK.Weapons
{
    internal static class CoreShots
    {
        public const float MediumDamage = 10f;
        public const float LargeDamage = 30f;

        /// <summary>
        /// Scales with V1Motor.Scale: at scale 1 this is 14, so LargeRadius is 28.
        /// </summary>
        public static float MediumRadius => 12f * V1Motor.Scale + 2f;
        public static float LargeRadius => MediumRadius * 2f;

        public const float RocketRadius = 6f;

        /// <summary>
        /// Perpendicular distance within which a beam touches your own cores, rockets, magnets or
        /// ridden rocket; 1.6 at scale 1.
        /// </summary>
        private static float HitRadius => 1f * V1Motor.Scale + 0.6f;

        /// <summary>The nearest of your armed cores along the ray.</summary>
        public static ProjectileController FindOnRay(GameObject shooter, Ray ray,
                                                     float maxDistance, out float distance)
        {
            // The out distance starts at maxDistance and comes back unchanged when nothing is
            // found.
            ProjectileController best = null;
            distance = maxDistance;
            // Cores are told apart from other projectiles by their catalog index.
            int core = ProjectileCatalog.GetProjectileIndex(V1Projectiles.core);
            foreach (var c in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                if (!c || c.owner != shooter || c.catalogIndex != core)
                    continue;
                var self = c.GetComponent<V1SelfLaunch>();
                // Disarmed cores have already been detonated and are skipped, so they cannot go
                // off twice.
                if (self && self.disarmed)
                    continue;
                var to = c.transform.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                // Requiring along to be below the current distance both caps the search and makes
                // each later match nearer than the last.
                if (along <= 0f || along >= distance)
                    continue;
                // Offset from the ray line, found by removing the along-ray part; to = (3,0,10) on
                // a ray along +z gives along 10 and an offset of 3.
                if ((to - ray.direction * along).magnitude > HitRadius)
                    continue;

                best = c;
                distance = along;
            }

            return best;
        }

        /// <summary>A live rocket of yours down a ray, nearest first.</summary>
        public static V1Rocket FindRocketOnRay(GameObject shooter, Ray ray,
                                               float maxDistance, out float distance)
        {
            V1Rocket best = null;
            distance = maxDistance;
            foreach (var r in V1Rocket.instances)
            {
                // Rockets already detonated or belonging to someone else are skipped.
                if (!r || r.detonated || r.owner != shooter)
                    continue;

                var to = r.transform.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along <= 0f || along >= distance)
                    continue;
                if ((to - ray.direction * along).magnitude > HitRadius)
                    continue;

                best = r;
                distance = along;
            }

            return best;
        }

        /// <summary>
        /// Wider than HitRadius, 2.1 against 1.6 at scale 1, so enemy projectiles are easier to
        /// hit.
        /// </summary>
        private static float EnemyHitRadius => 1.5f * V1Motor.Scale + 0.6f;

        /// <summary>
        /// Blast radius around a shot-down enemy projectile; 6 at scale 1.
        /// </summary>
        public static float EnemyProjectileRadius => 5f * V1Motor.Scale + 1f;

        /// <summary>
        /// Projectiles already shot down, so later searches skip them while they still exist
        /// locally after the destroy request.
        /// </summary>
        private static readonly HashSet<ProjectileController> shotDown = new HashSet<ProjectileController>();

        /// <summary>The nearest projectile of another team along the ray that
        /// has not been shot down yet.</summary>
        public static ProjectileController FindEnemyProjectileOnRay(CharacterBody shooter, Ray ray,
                                                                     float maxDistance, out float distance)
        {
            ProjectileController best = null;
            distance = maxDistance;
            // A missing shooter or team falls back to the player team.
            var team = shooter && shooter.teamComponent ? shooter.teamComponent.teamIndex : TeamIndex.Player;

            foreach (var c in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                // Projectiles of the shooter's own team, of team None, or without a team filter
                // are ignored.
                if (!c || !c.teamFilter || c.teamFilter.teamIndex == team || c.teamFilter.teamIndex == TeamIndex.None)
                    continue;
                if (shotDown.Contains(c))
                    continue;

                var to = c.transform.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along <= 0f || along >= distance)
                    continue;
                if ((to - ray.direction * along).magnitude > EnemyHitRadius)
                    continue;

                best = c;
                distance = along;
            }

            return best;
        }

        /// <summary>Destroys an enemy projectile and blasts enemies around
        /// where it was.</summary>
        public static void ShootDown(V1WeaponState state, ProjectileController pc)
        {
            if (!pc)
                return;

            // Destroyed entries are pruned on each shoot-down, so the set does not keep growing
            // with dead references.
            shotDown.RemoveWhere(p => !p);
            shotDown.Add(pc);

            var at = pc.transform.position;
            // The projectile is destroyed by the server; without a NetworkIdentity no request is
            // sent, but the local blast still happens.
            var identity = pc.GetComponent<NetworkIdentity>();
            if (identity)
                NetMessages.Send(new ServerShootEnemyProjectile
                {
                    requester = state.Body.networkIdentity.netId,
                    projectile = identity.netId,
                }, toServer: true);

            // Damage 2.5 within EnemyProjectileRadius of where the projectile was.
            state.BlastEnemiesAt(at, EnemyProjectileRadius, EnemyProjectileDamage, BlastEffects.Small);
            V1Sound.Play("Play_merc_sword_impact", state.Go);
        }

        public const float EnemyProjectileDamage = 2.5f;

        public static V1Magnet FindMagnetOnRay(GameObject shooter, Ray ray,
                                               float maxDistance, out float distance)
        {
            V1Magnet best = null;
            distance = maxDistance;
            // Magnets are matched by owner only; unlike cores and rockets, there is no armed or
            // detonated check.
            foreach (var m in V1Magnet.instances)
            {
                if (!m || m.owner != shooter)
                    continue;
                var to = m.transform.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along <= 0f || along >= distance)
                    continue;
                if ((to - ray.direction * along).magnitude > HitRadius)
                    continue;

                best = m;
                distance = along;
            }

            return best;
        }

        /// <summary>
        ///     Detonates a loose rocket of yours, once.
        /// </summary>
        public static void DetonateRocket(V1WeaponState state, V1Rocket rocket, bool malicious)
        {
            if (!rocket || rocket.detonated)
                return;

            // Set before anything else, so any repeat call returns at the guard above.
            rocket.detonated = true;
            var at = rocket.transform.position;
            var identity = rocket.GetComponent<NetworkIdentity>();
            if (identity)
                NetMessages.Send(new ServerDestroyProjectile
                {
                    requester = state.Body.networkIdentity.netId,
                    projectile = identity.netId,
                }, toServer: true);

            // A malicious beam doubles the radius from 9 to 18, and a frozen rocket doubles the
            // damage value from 5 to 10.
            float radius = 9f * (malicious ? 2f : 1f);
            state.BlastAt(at, radius, 5f * (rocket.wasFrozen ? 2f : 1f), BlastEffects.Small, 2500f);
            state.Go.GetComponent<V1FirstPerson>()?.ParryFlash();
            V1Sound.Play("Play_merc_sword_impact", state.Go);
            HitStop.TrueStop();
        }

        /// <summary>Ends the ride on a ridden rocket and blasts where the
        /// rocket was.</summary>
        public static void DetonateRidden(V1WeaponState state, V1RocketRider rider, bool malicious)
        {
            if (!rider || !rider.riding)
                return;

            // Position and frozen state are read before EndRide, which ends the ride these values
            // come from.
            var at = rider.rocketPosition;
            bool frozen = rider.rocketWasFrozen;
            rider.EndRide();

            float radius = 9f * (malicious ? 2f : 1f);
            state.BlastAt(at, radius, 5f * (frozen ? 2f : 1f), BlastEffects.Small, 2500f);
            state.Go.GetComponent<V1FirstPerson>()?.ParryFlash();
            V1Sound.Play("Play_merc_sword_impact", state.Go);
            HitStop.TrueStop();
        }

        private static float RiddenOnRay(V1RocketRider rider, Ray ray, float maxDistance)
        {
            // float.MaxValue means no hit, the same sentinel OnBeam gives every absent kind.
            if (!rider || !rider.riding)
                return float.MaxValue;

            var to = rider.rocketPosition - ray.origin;
            float along = Vector3.Dot(to, ray.direction);
            if (along <= 0f || along >= maxDistance)
                return float.MaxValue;
            if ((to - ray.direction * along).magnitude > HitRadius)
                return float.MaxValue;
            return along;
        }

        //  ---------------------------------------------------------------------
        //  OnBeam — the beam meets things along its path, nearest first: an
        //  enemy projectile is shot down, a ridden or loose rocket and a core
        //  detonate, a magnet is destroyed; the beam carries on only when it
        //  passes through.
        //  ---------------------------------------------------------------------
        public static bool OnBeam(V1WeaponState state, Ray ray, float worldDistance,
                                  bool through, float enemyAt, GameObject tracer,
                                  Vector3 tracerStart, bool malicious, bool hitsEnemyShots = true)
        {
            // Starts at the world hit distance; a coin and, unless the beam passes through, the
            // first enemy can only shorten it.
            float distance = worldDistance;

            //  A coin in the beam stops it.
            if (V1Coin.FindOnRay(ray, distance, out float coinAt, state.Go))
                distance = coinAt;

            //  An enemy stops the beam when it doesn't pass through.
            if (!through)
                distance = Mathf.Min(distance, enemyAt);

            // May be null, in which case RiddenOnRay reports no hit.
            var rider = state.Go.GetComponent<V1RocketRider>();
            // Each pass handles one object and reruns every search over the same range, since
            // handled objects drop out of the searches; the loop stops after 32 passes.
            for (int guard = 0; guard < 32; guard++)
            {
                float riddenAt = RiddenOnRay(rider, ray, distance);
                var core = FindOnRay(state.Go, ray, distance, out float coreAt);
                var rocket = FindRocketOnRay(state.Go, ray, distance, out float rocketAt);
                var magnet = FindMagnetOnRay(state.Go, ray, distance, out float magnetAt);
                float shotAt = 0f;
                var shot = hitsEnemyShots
                    ? FindEnemyProjectileOnRay(state.Body, ray, distance, out shotAt)
                    : null;
                // Absent kinds get float.MaxValue so they never win the minimum.
                if (!shot) shotAt = float.MaxValue;

                if (!core) coreAt = float.MaxValue;
                if (!rocket) rocketAt = float.MaxValue;
                if (!magnet) magnetAt = float.MaxValue;
                // On equal distances, the checks below prefer, in order, an enemy shot, the ridden
                // rocket, a magnet, a loose rocket and then a core.
                float bangAt = Mathf.Min(Mathf.Min(coreAt, riddenAt), Mathf.Min(rocketAt, magnetAt));
                bangAt = Mathf.Min(bangAt, shotAt);
                if (bangAt == float.MaxValue)
                    return false;

                var meeting = ray.GetPoint(bangAt);
                // A through-beam carries on after every hit; otherwise only a magnet sitting on an
                // enemy lets the beam continue.
                bool carriesOn = through;
                if (bangAt == shotAt)
                    ShootDown(state, shot);
                else if (bangAt == riddenAt)
                    DetonateRidden(state, rider, malicious);
                else if (bangAt == magnetAt)
                {
                    carriesOn |= magnet.onEnemy;
                    var identity = magnet.GetComponent<NetworkIdentity>();
                    if (identity)
                        NetMessages.Send(new ServerDestroyProjectile
                        {
                            requester = state.Body.networkIdentity.netId,
                            projectile = identity.netId,
                        }, toServer: true);
                    // Removing the magnet from instances keeps the next pass from finding it
                    // again.
                    V1Magnet.instances.Remove(magnet);
                }
                else if (bangAt == rocketAt)
                    DetonateRocket(state, rocket, malicious);
                else
                    Detonate(state, core, malicious);

                // When stopped, the tracer is drawn from tracerStart to the meeting point and true
                // is returned; false means nothing stopped the beam within range, and no tracer is
                // spawned here.
                if (!carriesOn)
                {
                    if (tracer)
                        EffectManager.SpawnEffect(tracer, new EffectData { origin = meeting, start = tracerStart }, true);
                    return true;
                }
            }

            return false;
        }

        /// <summary>The nearest of your rockets and armed cores that is in
        /// range of you and in sight of this point.</summary>
        public static Component ExplosiveFor(V1WeaponState state, Vector3 from)
        {
            Component best = null;
            float bestSq = float.MaxValue;
            // At scale 1, candidates must be within 100 units of your core position.
            float range = 100f * V1Motor.Scale;
            Vector3 player = state.Body.corePosition;

            void Consider(Component i)
            {
                var at = i.transform.position;
                float sq = (at - from).sqrMagnitude;
                // The cheap distance checks come first, so the world linecast runs only for a
                // candidate that would beat the current best.
                if (sq >= bestSq || (at - player).sqrMagnitude > range * range)
                    return;
                if (Physics.Linecast(from, at, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    return;
                best = i;
                bestSq = sq;
            }

            foreach (var r in V1Rocket.instances)
                if (r && !r.detonated && r.owner == state.Go)
                    Consider(r);

            int core = ProjectileCatalog.GetProjectileIndex(V1Projectiles.core);
            foreach (var c in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                if (!c || c.owner != state.Go || c.catalogIndex != core)
                    continue;
                var self = c.GetComponent<V1SelfLaunch>();
                if (self && self.disarmed)
                    continue;
                Consider(c);
            }

            return best;
        }

        /// <summary>
        /// Disarms a core so searches skip it, asks the server to destroy it, and blasts at its
        /// position with medium or large values.
        /// </summary>
        public static void Detonate(V1WeaponState state, ProjectileController core, bool large)
        {
            if (!core)
                return;

            var at = core.transform.position;

            var self = core.GetComponent<V1SelfLaunch>();
            if (self)
                self.disarmed = true;

            var identity = core.GetComponent<NetworkIdentity>();
            if (identity)
                NetMessages.Send(new ServerDestroyProjectile
                {
                    requester = state.Body.networkIdentity.netId,
                    projectile = identity.netId,
                }, toServer: true);

            // At scale 1, medium is radius 14 and damage 10 and large is radius 28 and damage 30;
            // the last argument is 4000 or 6000.
            state.BlastAt(at, large ? LargeRadius : MediumRadius, large ? LargeDamage : MediumDamage,
                          large ? BlastEffects.Large : BlastEffects.Medium,
                          large ? 6000f : 4000f);
            state.Go.GetComponent<V1FirstPerson>()?.ParryFlash();
            V1Sound.Play("Play_merc_sword_impact", state.Go);
            HitStop.TrueStop();
        }
    }
}
