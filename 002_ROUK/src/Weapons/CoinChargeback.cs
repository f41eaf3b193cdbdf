/*
 * Turns hitscan attacks aimed at an enemy's coin into a chargeback: a shot that meets such a coin
 * ends there, and the coin fires a stunning crit bullet for its own owner. Init patches bullet
 * attacks directly. The golem laser is handled by three hooks that share static state. The laser's
 * entry records the firing state. The blast hook finds a coin along the beam and moves the
 * explosion onto it, and the effect hook moves the laser's visual end to the same point. After the
 * laser's own entry finishes, the recorded coin is reflected and the shared fields are cleared.
 */
using R2API;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Projectiles;
using ROUK.Style;
using ROUK.Weapons.States;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using V1 = ROUK.Common.V1Assets;
using DT = ROUK.Common.DT;

namespace ROUK.Weapons
{
    internal static class CoinChargeback
    {
        /// <summary>
        /// Multiplier on the coin owner's damage for the reflected bullet, not on the damage of the
        /// shot that hit the coin.
        /// </summary>
        public const float ChargebackDamage = 5f;
        /// <summary>
        /// Seconds of stun the reflected bullet applies to each hit target that has SetStateOnHurt.
        /// </summary>
        public const float ChargebackStun = 3f;

        /// <summary>
        /// Set only while a golem laser's OnEnter runs on the server with coins present; the blast
        /// and effect hooks act only while it is non-null.
        /// </summary>
        private static EntityStates.GolemMonster.FireLaser laser;
        private static V1Coin laserCoin;
        /// <summary>
        /// Where the coin sits on the beam, used both as the moved blast position and as the effect
        /// origin.
        /// </summary>
        private static Vector3 laserEnd;

        public static void Init()
        {
            On.RoR2.BulletAttack.Fire += (orig, self) =>
            {
                V1Coin coin = null;
                if (NetworkServer.active && V1Coin.instances.Count > 0 && self.owner)
                {
                    var ray = new Ray(self.origin, self.aimVector.normalized);
                    var length = self.maxDistance;
                    // The coin search is clipped at the first wall, so a coin behind cover cannot
                    // be hit.
                    if (Physics.Raycast(ray, out var wall, length, LayerIndex.world.mask,
                                        QueryTriggerInteraction.Ignore))
                        length = wall.distance;
                    var c = V1Coin.FindOnRay(ray, length, out float d);
                    // Shortening maxDistance to the coin's distance stops the bullet at the coin,
                    // so nothing beyond it is hit.
                    if (c && IsEnemyOf(self.owner, c)) { coin = c; self.maxDistance = d; }
                }

                orig(self);
                // Reflection runs after the original fire, so the incoming bullet resolves first.
                if (coin) Reflect(coin, self.owner, self.damage);
            };

            On.EntityStates.GolemMonster.FireLaser.OnEnter += (orig, self) =>
            {
                laserCoin = null;
                var body = self.outer ? self.outer.commonComponents.characterBody : null;
                if (NetworkServer.active && body && body.inputBank && body.hasEffectiveAuthority &&
                    V1Coin.instances.Count > 0)
                    laser = self;

                // The finally block resets the statics even if the original entry throws, so a
                // later unrelated blast is never treated as part of this laser.
                try { orig(self); }
                finally
                {
                    var c = laserCoin;
                    laser = null;
                    laserCoin = null;
                    if (c) Reflect(c, body.gameObject,
                                   body.damage * EntityStates.GolemMonster.FireLaser.damageCoefficient);
                }
            };
            On.RoR2.BlastAttack.Fire += (orig, self) =>
            {
                // Only the first matching blast per laser is redirected, because laserCoin is
                // checked here before it is set below.
                var body = laser?.outer.commonComponents.characterBody;
                if (body && !laserCoin && self.attacker == body.gameObject)
                {
                    var ray = new Ray(body.inputBank.GetAimRay().origin, laser.laserDirection.normalized);
                    // Projects the blast point onto the aim ray to get how far down the beam it
                    // landed; the extra 0.1 lets a coin right at that point still count. A blast
                    // 20 units down the beam searches 20.1 units.
                    var along = Vector3.Dot(self.position - ray.origin, ray.direction) + 0.1f;
                    float d = 0f;
                    var c = along > 0f ? V1Coin.FindOnRay(ray, along, out d) : null;
                    if (c && IsEnemyOf(body.gameObject, c))
                    {
                        laserCoin = c;
                        laserEnd = ray.GetPoint(d);
                        self.position = laserEnd;
                    }
                }

                return orig(self);
            };
            On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool += (orig, prefab, data, transmit) =>
            {
                // Rewrites the origin only while a coin was found during this laser; every other
                // effect passes through unchanged.
                if (laser != null && laserCoin && data != null) data.origin = laserEnd;
                orig(prefab, data, transmit);
            };
        }

        private static CharacterBody CoinOwner(V1Coin coin)
        {
            var controller = coin ? coin.GetComponent<ProjectileController>() : null;
            if (!controller || !controller.owner) return null;
            return controller.owner.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// A coin counts as an enemy's when its owner has a V1Motor and a team that differs from
        /// the shooter's; a shooter without a TeamComponent never counts.
        /// </summary>
        private static bool IsEnemyOf(GameObject shooter, V1Coin coin)
        {
            var owner = CoinOwner(coin);
            if (!owner || !owner.GetComponent<V1Motor>() || !owner.teamComponent)
                return false;
            var team = shooter.GetComponent<TeamComponent>();
            return team && team.teamIndex != owner.teamComponent.teamIndex;
        }

        /// <summary>
        /// Returns early for a coin without an owner body or one already consumed, so a coin hit
        /// twice reflects only once.
        /// </summary>
        private static void Reflect(V1Coin coin, GameObject shooterObject, float shotDamage)
        {
            var owner = CoinOwner(coin);
            if (!owner || coin.consumed) return;

            var from = coin.transform.position;
            coin.Consume(owner);
            V1Sound.Play("Play_railgunner_m2_headshot", coin.gameObject);
            V1Sound.Play("ROUK_CoinHitRing", coin.gameObject);

            var shooter = shooterObject ? shooterObject.GetComponent<CharacterBody>() : null;
            // Aims back at the shooter if it is alive and in clear sight, otherwise at a target
            // found within 150 units, and if neither exists, in a random direction.
            Vector3? aim = null;
            if (shooter && shooter.healthComponent && shooter.healthComponent.alive
                && !Physics.Linecast(from, shooter.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                aim = shooter.corePosition;
            else
            {
                var target = RevolverStates.FindTarget(from, owner, 150f);
                if (target) aim = target.transform.position;
            }

            var dir = aim.HasValue ? (aim.Value - from).normalized : Random.onUnitSphere;
            // Damage comes from the coin owner: an owner with 12 damage and DamageScale 1 gets 12
            // × 5 × 1 = 60, always as a crit.
            var attack = new BulletAttack
            {
                owner = owner.gameObject,
                weapon = coin.gameObject,
                origin = from,
                aimVector = dir,
                damage = owner.damage * ChargebackDamage * V1Config.DamageScale.Value,
                isCrit = true,
                force = 400f,
                procCoefficient = 1f,
                damageType = DT.Primary,
                falloffModel = BulletAttack.FalloffModel.None,
                tracerEffectPrefab = V1.tracerRevolver,
                hitEffectPrefab = V1.hitsparkHeavy,
                maxDistance = 1000f,
                radius = 0.35f,
                smartCollision = true
            };
            attack.AddModdedDamageType(ItemCompat.CoinShot);
            // Runs the default hit handling first and returns its result, then stuns the hit
            // target only if it is still alive.
            attack.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
            {
                var consume = BulletAttack.defaultHitCallback(b, ref hit);
                var health = hit.hitHurtBox && hit.hitHurtBox.healthComponent
                    && hit.hitHurtBox.healthComponent.alive ? hit.hitHurtBox.healthComponent : null;
                var setter = health ? health.GetComponent<SetStateOnHurt>() : null;
                if (setter) setter.SetStun(ChargebackStun);
                return consume;
            };
            // Tags this bullet's damage as "chargeback" for the style system; the finally block
            // clears the tag even if firing throws.
            V1StyleServer.hitterOverride = "chargeback";
            try { attack.Fire(); }
            finally { V1StyleServer.hitterOverride = null; }
        }
    }
}
