/*
 * Holds the Cerberus throw and death states and the factory for enemy projectiles that can be hit
 * back. CerberusThrow moves through four timed marks in FixedUpdate, each guarded by a flag so it
 * runs once: it snapshots an aim point, releases the orb, regrows the orb visual, then returns to
 * the main state. CerberusDeath plays the death sound, tells the model and, on the server, the
 * other Cerberi, then destroys the body itself. UkEnemyProjectiles.Make clones the Commando
 * grenade, removes its impact logic, hands hits to V1Ballistic, and attaches
 * UkEnemyProjectileSounds.
 */
using EntityStates;
using R2API;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Projectiles;
using ROUK.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Enemies
{
    /// <summary>Throws the orb at where the target was seen, led a touch by its velocity; straight ahead if there is none.</summary>
    public class CerberusThrow : CerberusAttack
    {
        /// <summary>
        /// Each flag makes its step fire once, because FixedUpdate keeps running after the mark has
        /// passed.
        /// </summary>
        private bool tracked, thrown, regrown;
        private Vector3 aimAt;

        protected override string Trigger => "Throw";
        protected override string ChargeSound => "ROUK_CerberusCharge2";

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!tracked && fixedAge >= At(0.711f))
            {
                tracked = true;
                FaceTarget(0.35f);
                var target = UkHeavy.Target(characterBody);
                // Only the authority records the aim point, and only it fires. The lead is
                // velocity × 0.35, so a target moving at 10 units per second is aimed 3.5 units
                // ahead. With no target, aimAt stays zero.
                if (isAuthority && target)
                    aimAt = target.corePosition + (target.characterMotor ? target.characterMotor.velocity * 0.35f : Vector3.zero);
            }
            if (!thrown && fixedAge >= At(0.942f))
            {
                thrown = true;
                // The visual release runs on every peer, but the projectile is spawned once, by
                // the authority.
                look?.OrbThrown();
                if (isAuthority) Throw();
            }
            if (!regrown && fixedAge >= At(1.443f))
            {
                regrown = true;
                look?.OrbRespawn();
            }
            // Only the authority ends the state, at the last mark.
            if (isAuthority && fixedAge >= At(2.085f)) outer.SetNextStateToMain();
        }

        private void Throw()
        {
            // The orb fires from the model's orb point when there is one, otherwise from the
            // body's center.
            var muzzle = look && look.OrbPoint ? look.OrbPoint.position : characterBody.corePosition;
            muzzle.y += 0f;

            // A zero aimAt means no target was found at the tracking mark, so the orb flies along
            // the body's facing instead.
            var aim = aimAt != Vector3.zero
                ? (aimAt - muzzle)
                : (characterDirection ? characterDirection.forward : transform.forward);
            aim = aim.normalized;

            // The speed override replaces the prefab's forward speed for this shot only.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = Cerberus.orbPrefab,
                position = muzzle,
                rotation = Util.QuaternionSafeLookRotation(aim),
                owner = gameObject,
                damage = damageStat * UkHeavy.Damage(20f),
                force = 2000f,
                crit = RollCrit(),
                useSpeedOverride = true,
                speedOverride = 300f * UkHeavy.K,
            });
        }
    }

    /// <summary>
    /// Death: plays the death sound, lets the model die, and tells the pack —
    /// every other Cerberus turns angry when this one goes.
    /// </summary>
    public class CerberusDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            V1Sound.Play("ROUK_CerberusDeath", gameObject, 1f, 1f, false);

            var model = GetComponent<CerberusModel>();
            model?.Die();

            // Only the server tells the rest of the pack to enrage, so it happens once per death
            // and not once per client.
            if (NetworkServer.active) CerberusBrain.OthersEnrage(characterBody);

            // Because shouldAutoDestroy is false, the body is removed here through
            // DestroyBodyAsapServer and not by the base state.
            if (isAuthority) DestroyBodyAsapServer();
        }

        protected override bool shouldAutoDestroy => false;
    }

    /// <summary>Fire sound on launch, then a loop while it flies.</summary>
    public class UkEnemyProjectileSounds : MonoBehaviour
    {
        private void Start()
        {
            // Both sounds start once, on the projectile's first update. The loop is given the
            // transform so it can stay with the projectile in flight.
            V1Sound.Play("ROUK_EnemyProjectileFire", gameObject, 1f, UnityEngine.Random.Range(1.8f, 2f), true);
            V1Sound.StartLoop("ROUK_EnemyProjectileLoop", transform, 3f, 1f, true);
        }
    }

    /// <summary>
    /// Builds enemy projectile prefabs. Each call clones and registers a new prefab, so it belongs
    /// at load time, not at each shot.
    /// </summary>
    internal static class UkEnemyProjectiles
    {
        /// <summary>A simple forward-flying projectile you can smack back; <paramref name="homing"/> lets it track its owner's target a little.</summary>
        public static GameObject Make(string name, string ukPrefab, float reflectSpeed, float radius,
                                      float ghostScale, float explosionRadius, byte effect, bool homing = false)
        {
            var loaded = V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab");
            var go = PrefabAPI.InstantiateClone(loaded, name, true);

            // The grenade's explosion and single-target impact are destroyed so that only
            // V1Ballistic decides what a hit does.
            foreach (var bomb in go.GetComponents<RoR2.Projectile.ProjectileImpactExplosion>()) UnityEngine.Object.DestroyImmediate(bomb);
            foreach (var hit in go.GetComponents<RoR2.Projectile.ProjectileSingleTargetImpact>()) UnityEngine.Object.DestroyImmediate(hit);
            foreach (var c in go.GetComponentsInChildren<Collider>()) c.isTrigger = true;   // ours handles hits and reflection

            var body = go.GetComponent<Rigidbody>();
            // Rigidbody gravity is off because V1Ballistic is set to apply its own arc below.
            if (body) { body.useGravity = false; body.collisionDetectionMode = CollisionDetectionMode.Discrete; }

            var flight = go.GetComponent<RoR2.Projectile.ProjectileSimple>();
            // The reflectSpeed argument becomes the forward speed, and the 15-second lifetime
            // limits how long a missed shot stays in the world.
            if (flight) { flight.lifetime = 15f; flight.desiredForwardSpeed = reflectSpeed; flight.updateAfterFiring = false; }

            var net = go.GetComponent<RoR2.Projectile.ProjectileController>();
            // With prediction off, clients show the server's projectile instead of a locally
            // predicted one.
            net.allowPrediction = false;

            var ghost = UkFx.MakeGhost(name + "Ghost", ukPrefab, null, ghostScale);
            // If no ghost could be made, the grenade's own ghost stays.
            if (ghost)
            {
                net.ghostPrefab = ghost;
                net.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");
            }

            // V1Ballistic handles flight, hits and the explosion. The effect byte and homing flag
            // are passed through unchanged.
            var ours = go.AddComponent<V1Ballistic>();
            ours.impact = V1Ballistic.Impact.Explode;
            ours.gravity = true;                // it arcs
            ours.hitCharacters = true;
            ours.radius = radius;
            ours.explosionRadius = explosionRadius;
            ours.explosionEffect = effect;
            ours.homesHorizontally = homing;

            go.AddComponent<UkEnemyProjectileSounds>();

            ContentAddition.AddProjectile(go);
            return go;
        }
    }
}
