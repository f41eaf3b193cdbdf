/*
 * Makes enemy bullets and golem laser beams that cross a live V1 coin stop at the coin and send a
 * stronger beam back, all on the server. A BulletAttack hook handles bullets in one step. The
 * golem laser needs three hooks working together. OnEnter marks the laser as firing. The
 * BlastAttack hook, which runs inside that laser, finds the coin and cuts the blast there. The
 * effect hook moves the spawned effects to the same point. They share the static laser, laserCoin
 * and laserEnd, which OnEnter always clears in a finally block. Reflect then consumes the coin and
 * fires the return beam as V1's own bullet.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using R2API;
using ROUK.Common;
using ROUK.Projectiles;
using ROUK.Movement;
using ROUK.Weapons.States;
using ROUK.Visuals;
using ROUK.Style;
using System;

namespace ROUK.Weapons
{
    // ULTRAKILL's chargeback: a bullet or laser beam from an enemy of a coin's V1 crossing
    // that live coin destroys it and fires a piercing beam back.
    internal static class CoinChargeback
    {
        /// <summary>
        /// Non-null only while a qualifying laser's OnEnter is running. The blast and effect hooks
        /// act only inside that window.
        /// </summary>
        private static EntityStates.GolemMonster.FireLaser laser;
        private static V1Coin laserCoin;
        /// <summary>
        /// Only meaningful while laserCoin is set. Both the cut blast and the moved effects use
        /// this point.
        /// </summary>
        private static Vector3 laserEnd;

        public static void Init()
        {
            On.RoR2.BulletAttack.Fire += (orig, self) =>
            {
                V1Coin coin = null;
                // Clients skip the check entirely, and so does a bullet with no owner, since
                // IsEnemyOf needs a shooter.
                if (NetworkServer.active && V1Coin.instances.Count > 0 && self.owner)
                {
                    Ray ray = new Ray(self.origin, self.aimVector.normalized);
                    float max = self.maxDistance;
                    // the bullet stops at world geometry: only a coin in front of the wall reflects
                    if (Physics.Raycast(ray, out var wall, max, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        max = wall.distance;
                    // at returns the coin's distance along the ray. It is checked against the wall
                    // distance, so a coin behind the wall is never found.
                    V1Coin c = V1Coin.FindOnRay(ray, max, out float at);
                    if (c && IsEnemyOf(self.owner, c))
                    {
                        coin = c;
                        // Shortens the bullet to the coin, so it no longer hits anything past it.
                        // For example, a coin 20 units away stops a 200-unit bullet at 20.
                        self.maxDistance = at;
                    }
                }
                orig(self);
                if (coin)
                    Reflect(coin, self.owner, self.damage);
            };

            On.EntityStates.GolemMonster.FireLaser.OnEnter += (orig, self) =>
            {
                // Cleared on every laser, so a coin left over from an earlier one cannot be
                // reflected twice.
                laserCoin = null;
                CharacterBody owner = self.outer ? self.outer.commonComponents.characterBody : null;
                // The BlastAttack hook reads owner.inputBank and laser.outer, so the laser is only
                // recorded when both exist on the server.
                if (NetworkServer.active && owner && owner.inputBank && owner.hasEffectiveAuthority && V1Coin.instances.Count > 0)
                    laser = self;
                try
                {
                    // The laser's blast and effects are spawned inside this call, which is when
                    // the other two hooks see laser set.
                    orig(self);
                }
                finally
                {
                    V1Coin c = laserCoin;
                    // Cleared before Reflect, so the reflected bullet and any later blasts are not
                    // treated as part of the laser.
                    laser = null;
                    laserCoin = null;
                    if (c)
                        Reflect(c, owner.gameObject, owner.damage * EntityStates.GolemMonster.FireLaser.damageCoefficient);
                }
            };

            On.RoR2.BlastAttack.Fire += (orig, self) =>
            {
                // Outside a laser this is null and the blast passes through untouched. Once a coin
                // is found, later blasts in the same laser are left alone too.
                CharacterBody owner = laser != null ? laser.outer.commonComponents.characterBody : null;
                if (owner && !laserCoin && self.attacker == owner.gameObject)
                {
                    Ray ray = new Ray(owner.inputBank.GetAimRay().origin, laser.laserDirection.normalized);
                    // Projects the blast point onto the aim line and adds 0.1, so a coin at the
                    // very end of the beam still counts. If the result is 0 or less, the blast
                    // lies behind the origin and no coin is searched for.
                    float along = Vector3.Dot(self.position - ray.origin, ray.direction) + 0.1f;
                    float at = 0f;
                    V1Coin coin = along > 0f ? V1Coin.FindOnRay(ray, along, out at) : null;
                    if (coin && IsEnemyOf(owner.gameObject, coin))
                    {
                        laserCoin = coin;
                        laserEnd = ray.GetPoint(at);
                        // the hit sparks live on the beam blast: cut them at the coin
                        self.position = laserEnd;
                    }
                }
                return orig(self);
            };

            On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool += (orig, prefab, data, transmit) =>
            {
                // while the laser is cut at a coin, its effects spawn at the coin too
                if (laser != null && laserCoin && data != null)
                    data.origin = laserEnd;
                orig(prefab, data, transmit);
            };
        }

        private static CharacterBody CoinOwner(V1Coin coin)
        {
            // The coin's owner comes from its projectile controller. With no controller or no
            // owner there is no owning body.
            var controller = coin ? coin.GetComponent<RoR2.Projectile.ProjectileController>() : null;
            if (!controller || !controller.owner)
                return null;
            return controller.owner.GetComponent<CharacterBody>();
        }

        // only a V1's coin, shot by someone on another team, reflects
        private static bool IsEnemyOf(GameObject shooter, V1Coin coin)
        {
            CharacterBody owner = CoinOwner(coin);
            // A coin whose owner has no V1Motor or no team never reflects.
            if (!owner || !owner.GetComponent<V1Motor>() || !owner.teamComponent)
                return false;
            TeamComponent t = shooter.GetComponent<TeamComponent>();
            // A shooter with no TeamComponent cannot reflect either.
            return t && t.teamIndex != owner.teamComponent.teamIndex;
        }

        // the beam goes back at the shooter if the coin can see it, else at a target near the coin
        private static void Reflect(V1Coin coin, GameObject shooterObject, float shotDamage)
        {
            CharacterBody v1 = CoinOwner(coin);
            // The consumed check keeps a coin already used by another shot from reflecting again.
            if (!v1 || coin.consumed)
                return;
            Vector3 at = coin.transform.position;
            coin.Consume(v1);
            V1Sound.Play("Play_railgunner_m2_headshot", coin.gameObject);
            V1Sound.Play("ROUK_CoinHitRing", coin.gameObject);
            CharacterBody attacker = shooterObject ? shooterObject.GetComponent<CharacterBody>() : null;
            Vector3? targetPoint = null;
            // The shooter is targeted only if it is alive and nothing in the world layer blocks
            // the line from the coin to its core. Otherwise the beam goes to a target within 150
            // units. With neither, it flies in a random direction.
            if (attacker && attacker.healthComponent && attacker.healthComponent.alive && !Physics.Linecast(at, attacker.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                targetPoint = attacker.corePosition;
            else
            {
                HurtBox t = RevolverStates.FindTarget(at, v1, 150f);
                if (t) targetPoint = t.transform.position;
            }
            Vector3 dir = targetPoint.HasValue ? (targetPoint.Value - at).normalized : UnityEngine.Random.onUnitSphere;
            BulletAttack bullet = new BulletAttack
            {
                owner = v1.gameObject,
                weapon = coin.gameObject,
                origin = at,
                aimVector = dir,
                damage = v1.damage * 3f * 2f * V1Config.DamageScale.Value + shotDamage,
                isCrit = false,
                force = 400f,
                procCoefficient = 1f,
                damageType = DT.Primary,
                falloffModel = BulletAttack.FalloffModel.None,
                tracerEffectPrefab = V1Assets.tracerRevolver,
                hitEffectPrefab = V1Assets.hitsparkHeavy,
                maxDistance = 1000f,
                radius = 0.35f,
                smartCollision = true
            };
            DamageAPI.AddModdedDamageType(bullet, ItemCompat.CoinShot);
            // The "chargeback" label is in place only for this Fire. The finally block clears it
            // even if Fire throws, so it does not spill onto V1's other hits.
            V1StyleServer.hitterOverride = "chargeback";
            try
            {
                bullet.Fire();
            }
            finally
            {
                V1StyleServer.hitterOverride = null;
            }
        }
    }
}
