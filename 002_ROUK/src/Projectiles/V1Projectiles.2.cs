/*
 * Builds the mod's projectile prefabs at load time by cloning RoR2 prefabs (commando grenade,
 * grenade launcher shell, missile, sawmerang, syringe dart). Each clone has its stock impact or
 * stick parts stripped, gets custom behaviours and a ghost taken from Ultrakill assets, and is
 * registered with ContentAddition. Init must run before the public prefab fields are read, because
 * the parry and cannonball queries compare live ProjectileController instances against those
 * fields through the projectile catalog. V1Coin keeps a static list of enabled coins so shots can
 * pick them along a ray. V1ChainsawState keeps a per-owner pending punch count that the owner's
 * next chainsaw claims when it starts.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using R2API.Networking;
using RoR2.Projectile;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Treebot;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.UkAssets;
using ROUK.Visuals;
using ROUK.Hook;

namespace ROUK.Projectiles
{
    // Projectiles cloned from vanilla RoR2 prefabs and dressed with Ultrakill ghosts:
    // coins, core eruptions, chainsaws and the rest of V1's arsenal
    internal static class V1Projectiles
    {
        /// <summary>
        /// All of these are null until Init assigns them; nail, nailHeated, saw, sawHeated and
        /// chainsawFree are assigned only at the end of Init.
        /// </summary>
        public static GameObject coin, core, chainsaw, gasoline, chainsawFree;
        public static GameObject magnet, zapper, rocket, cannonball;
        public static GameObject nail, nailHeated, saw, sawHeated;

        private const string P = "Assets/Prefabs/Attacks and Projectiles/";

        /// <summary>
        /// The catch radius grows with V1Motor.Scale but never drops below 0.75: Scale 0.5 gives
        /// max(0.5, 0.75) = 0.75, Scale 2 gives 2.
        /// </summary>
        private static float ChainsawCatchDistance => Mathf.Max(1f * V1Motor.Scale, 0.75f);

        /// <summary>
        /// A V1Bullet decides by its sawblade flag alone, so nails are never parryable while
        /// sawblades and the free-flying chainsaw are; any other projectile counts only if its
        /// catalog prefab is the boomerang chainsaw or the cannonball.
        /// </summary>
        public static bool IsParryable(RoR2.Projectile.ProjectileController pc)
        {
            if (!pc) return false;
            V1Bullet bullet = pc.GetComponent<V1Bullet>();
            if (bullet) return bullet.sawblade;
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
            return prefab && (prefab == chainsaw || prefab == cannonball);
        }

        /// <summary>
        /// Only projectiles owned by owner are checked, and squared distances are compared so no
        /// square root is taken: radius 3 accepts anything with d2 up to 9. The distance test runs
        /// before the catalog lookup, so far projectiles skip the lookup.
        /// </summary>
        public static bool AnyCannonball(GameObject owner, Vector3 origin, float radius)
        {
            foreach (RoR2.Projectile.ProjectileController instance
                     in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>())
            {
                if (instance && instance.owner == owner)
                {
                    float d2 = (instance.transform.position - origin).sqrMagnitude;
                    if (d2 > radius * radius) continue;
                    GameObject prefab = ProjectileCatalog.GetProjectilePrefab(instance.catalogIndex);
                    if (prefab == cannonball) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same owner and squared-radius filter as AnyCannonball, but it accepts anything
        /// IsParryable approves, so an owner's sawblade bullet in range also returns true.
        /// </summary>
        public static bool AnyParryable(GameObject owner, Vector3 origin, float radius)
        {
            foreach (RoR2.Projectile.ProjectileController instance
                     in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>())
            {
                if (instance && instance.owner == owner)
                {
                    float d2 = (instance.transform.position - origin).sqrMagnitude;
                    if (d2 <= radius * radius && IsParryable(instance)) return true;
                }
            }
            return false;
        }

        // give a projectile a UK-model ghost
        private static void SetGhost(GameObject projectile, string ukPrefab, float scale = 1f,
                                     Vector3? euler = null)
        {
            // Some callers assign a ghost before calling this, so that ghost stays in place as a
            // fallback when the Ultrakill model can't be built.
            ProjectileController pc = projectile.GetComponent<ProjectileController>();
            GameObject ghost = UkFx.MakeGhost(projectile.name + "Ghost", ukPrefab, null, scale, euler);
            if (!ghost) return;
            pc.ghostPrefab = ghost;
            // The address is replaced with an empty reference alongside the direct prefab, so the
            // projectile no longer points at its stock addressable ghost.
            pc.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
        }

        // slide the ghost's model back along the ghost's forward until its tip
        // (the furthest point along that axis over its enabled meshes), less
        // embed, sits on the projectile's origin
        private static void AlignTipToOrigin(GameObject ghost, float embed)
        {
            // The model is taken to be the ghost's first child; a ghost with no children is left
            // untouched.
            if (!ghost || ghost.transform.childCount == 0) return;
            Transform model = ghost.transform.GetChild(0);
            float tip = float.MinValue;
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer rend = mf.GetComponent<MeshRenderer>();
                // Meshes that are missing, have no renderer, or have a disabled renderer are
                // ignored, so hidden parts can't push the tip forward.
                if (!mf.sharedMesh || !rend || !rend.enabled) continue;
                Bounds b = mf.sharedMesh.bounds;
                // The three low bits of i pick min or max on each axis, which covers all eight box
                // corners: i = 5 (binary 101) gives (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    // Each corner goes from mesh-local space to world space and then into the
                    // ghost's local space, so z is the corner's distance along the ghost's forward
                    // axis, the same space that model.localPosition is set in.
                    float z = ghost.transform.InverseTransformPoint(
                        mf.transform.TransformPoint(corner)).z;
                    // After the shift the tip sits at z = embed: a tip at 1.2 with embed 0.25
                    // moves the model back by 0.95, leaving the tip 0.25 ahead of the origin.
                    tip = Mathf.Max(tip, z);
                }
            }
            // with no visible mesh found the model stays where it is
            if (tip > float.MinValue)
                model.localPosition -= Vector3.forward * (tip - embed);
        }

        // hand the projectile's movement and impacts over to V1Ballistic
        // instead of Rigidbody physics
        private static V1Ballistic UseBallistics(GameObject p, V1Ballistic.Impact impact, bool gravity,
                                                 bool hitCharacters, float radius)
        {
            // Trigger colliders stop the Rigidbody from bouncing off geometry, so contact can't
            // fight the movement V1Ballistic applies.
            foreach (Collider col in p.GetComponentsInChildren<Collider>()) col.isTrigger = true;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.useGravity = false;
                rb.drag = 0f;
                rb.angularDrag = 0f;
            }
            ProjectileSimple simple = p.GetComponent<ProjectileSimple>();
            // With updateAfterFiring off, ProjectileSimple sets the launch speed once and then
            // stops driving the velocity.
            if (simple) simple.updateAfterFiring = false;
            // Stick components are removed so contact can't pin the projectile in place, which
            // would conflict with the impact mode passed in.
            foreach (ProjectileStickOnImpact stick in p.GetComponents<ProjectileStickOnImpact>())
                UnityEngine.Object.DestroyImmediate(stick);
            V1Ballistic b = p.AddComponent<V1Ballistic>();
            b.impact = impact;
            b.gravity = gravity;
            b.hitCharacters = hitCharacters;
            b.radius = radius;
            // The component is returned so callers such as the core and cannonball can set its
            // explosion fields.
            return b;
        }

        // clone a RoR2 dart prefab into a V1Bullet that handles its own hits
        private static GameObject MakeBullet(GameObject template, string name, string ukGhost, bool sawblade)
        {
            // Both stock hit components are destroyed so V1Bullet is the only component on the
            // clone that deals hits.
            GameObject p = PrefabAPI.InstantiateClone(template, name);
            foreach (ProjectileSingleTargetImpact impact in p.GetComponents<ProjectileSingleTargetImpact>())
                UnityEngine.Object.DestroyImmediate(impact);
            foreach (ProjectileImpactExplosion explosion in p.GetComponents<ProjectileImpactExplosion>())
                UnityEngine.Object.DestroyImmediate(explosion);
            foreach (Collider col in p.GetComponentsInChildren<Collider>()) col.isTrigger = true;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.useGravity = false;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
            ProjectileSimple simple = p.GetComponent<ProjectileSimple>();
            if (simple)
            {
                // This lifetime is set well past V1Bullet's own 3 or 15 second lifetime.
                simple.lifetime = 61f;
                simple.updateAfterFiring = false;
            }
            p.GetComponent<ProjectileController>().allowPrediction = false;

            V1Bullet bullet = p.AddComponent<V1Bullet>();
            bullet.sawblade = sawblade;
            // A sawblade gets radius 0.6, 3 bounces, 15 s and proc 0.6; a nail gets radius 0.2, no
            // bounces, 3 s and proc 0.35.
            bullet.radius = sawblade ? 0.6f : 0.2f;
            bullet.bounces = sawblade ? 3 : 0;
            bullet.lifetime = sawblade ? 15f : 3f;
            bullet.procCoefficient = sawblade ? 0.6f : 0.35f;
            SetGhost(p, ukGhost);
            // Registration comes last so the prefab in the catalog carries every component and the
            // ghost set above.
            ContentAddition.AddProjectile(p);
            return p;
        }

        /// <summary>
        /// Call this once: each call clones every prefab again and subscribes another Reel hook.
        /// Projectiles that depend on others follow the order below, for example the gasoline clone
        /// after V1Gasoline.Init.
        /// </summary>
        public static void Init()
        {
            GameObject nade = V1Assets.Load<GameObject>(
                "RoR2/Base/Commando/CommandoGrenadeProjectile.prefab");
            GameObject gGrenade = V1Assets.Load<GameObject>(
                "RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab");
            GameObject missile = V1Assets.Load<GameObject>(
                "RoR2/Base/Common/MissileProjectile.prefab");
            GameObject chainsawTemplate = V1Assets.Load<GameObject>(
                "RoR2/Base/Saw/Sawmerang.prefab");

            coin = PrefabAPI.InstantiateClone(nade, "V1CoinProjectile");
            // Removing the grenade's explosion means the coin never blows up when it lands or
            // times out.
            UnityEngine.Object.DestroyImmediate(
                coin.GetComponent<ProjectileImpactExplosion>());
            // the coin itself deals no damage
            foreach (ProjectileDamage d in coin.GetComponents<ProjectileDamage>())
                d.damage = 0f;
            ProjectileSimple coinSimple = coin.GetComponent<ProjectileSimple>();
            coinSimple.lifetime = 5f;
            coinSimple.updateAfterFiring = false;
            ProjectileController coinController = coin.GetComponent<ProjectileController>();
            coinController.allowPrediction = false;
            // The procedural gold ghost goes in first; the SetGhost call below replaces it only if
            // the Ultrakill coin model loads.
            coinController.ghostPrefab = MakeCoinGhost();
            coinController.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            coin.AddComponent<V1Coin>();
            // Land impact with gravity, ignoring characters, with a 0.3 collision radius.
            UseBallistics(coin, V1Ballistic.Impact.Land, true, false, 0.3f);
            SetGhost(coin, "Assets/Prefabs/Attacks and Projectiles/Coin.prefab");
            // The ghost is read back after SetGhost so the sounds are attached to whichever ghost
            // ended up on the controller.
            GameObject coinGhost = coin.GetComponent<ProjectileController>().ghostPrefab;
            if (coinGhost) coinGhost.AddComponent<CoinGhostSounds>();
            ContentAddition.AddProjectile(coin);

            core = PrefabAPI.InstantiateClone(nade, "V1CoreProjectile");
            UnityEngine.Object.DestroyImmediate(
                core.GetComponent<ProjectileImpactExplosion>());
            core.GetComponent<ProjectileSimple>().lifetime = 6f;
            V1Ballistic coreBallistic = UseBallistics(core, V1Ballistic.Impact.Explode, true, true, 0.4f);
            // The blast scales with V1Motor.Scale: Scale 1 gives 8 + 2 = 10, Scale 0.5 gives 6.
            coreBallistic.explosionRadius = 8f * V1Motor.Scale + 2f;
            coreBallistic.explosionEffect = 1;
            core.AddComponent<V1SelfLaunch>();
            SetGhost(core, "Assets/Prefabs/Attacks and Projectiles/Grenade.prefab");
            ContentAddition.AddProjectile(core);
            chainsaw = PrefabAPI.InstantiateClone(chainsawTemplate, "V1ChainsawProjectile");
            BoomerangProjectile boom = chainsaw.GetComponent<BoomerangProjectile>();
            if (boom)
            {
                // Boomerang speed scales with V1Motor.Scale, for example 70 at Scale 1.
                // canHitWorld lets the saw collide with world geometry.
                boom.travelSpeed = 70f * V1Motor.Scale;
                boom.canHitWorld = true;
            }
            ProjectileOverlapAttack chainsawOverlap = chainsaw.GetComponent<ProjectileOverlapAttack>();
            if (chainsawOverlap)
            {
                chainsawOverlap.damageCoefficient = 1f;
                // With a 0.2 s reset interval the overlap attack can hit the same target again up
                // to five times a second.
                chainsawOverlap.resetInterval = 0.2f;
            }

            // the ghost is scaled back against the projectile's own scale
            SetGhost(chainsaw, "Assets/Prefabs/Attacks and Projectiles/ChainsawProjectile.prefab",
                1f / Mathf.Max(0.01f, chainsaw.transform.localScale.x));
            GameObject chainsawGhost = chainsaw.GetComponent<ProjectileController>().ghostPrefab;
            if (chainsawGhost)
            {
                // The ghost's trail renderers are destroyed, including those on inactive children.
                foreach (TrailRenderer trail in chainsawGhost.GetComponentsInChildren<TrailRenderer>(true))
                    UnityEngine.Object.DestroyImmediate(trail);
                chainsawGhost.AddComponent<ChainsawGhost>();
            }
            chainsaw.AddComponent<V1ChainsawState>();
            chainsaw.AddComponent<V1SawRicochet>();
            // a returning saw is caught within ChainsawCatchDistance of its owner
            On.RoR2.Projectile.BoomerangProjectile.Reel += (orig, self) =>
            {
                // Boomerangs without V1ChainsawState, such as the stock sawmerang, keep the stock
                // Reel result, as do chainsaws with no owner.
                if (!self.GetComponent<V1ChainsawState>()) return orig(self);
                ProjectileController p = self.GetComponent<ProjectileController>();
                if (!p || !p.owner) return orig(self);
                // The stock result is replaced with a pure distance test: at Scale 1 the catch
                // distance is 1, so the saw is caught once the squared distance to its owner is at
                // most 1.
                return (p.owner.transform.position - self.transform.position).sqrMagnitude
                       <= ChainsawCatchDistance * ChainsawCatchDistance;
            };
            ContentAddition.AddProjectile(chainsaw);

            V1Gasoline.Init();
            V1Oil.Init();
            V1FistRocketLatch.Init();
            SpikedWhiplash.Init();
            gasoline = PrefabAPI.InstantiateClone(nade, "V1GasolineProjectile");
            UnityEngine.Object.DestroyImmediate(
                gasoline.GetComponent<ProjectileImpactExplosion>());
            gasoline.GetComponent<ProjectileSimple>().lifetime = 4f;
            gasoline.GetComponent<ProjectileController>().allowPrediction = false;
            UseBallistics(gasoline, V1Ballistic.Impact.Douse, true, true, 0.3f);
            // The loaded asset isn't used here; the call runs only for its loading side effect
            // before the ghost lookup below.
            UkAssetLoader.Load<GameObject>(
                "Assets/Prefabs/Weapons/Rocket Launcher Napalm.prefab");
            SetGhost(gasoline, "GasolineProjectile");
            ContentAddition.AddProjectile(gasoline);

            magnet = PrefabAPI.InstantiateClone(nade, "V1MagnetProjectile");
            UnityEngine.Object.DestroyImmediate(
                magnet.GetComponent<ProjectileImpactExplosion>());
            // The magnet lasts 60 s and uses Stick impact with no gravity, so it flies straight
            // and stays where it hits.
            magnet.GetComponent<ProjectileSimple>().lifetime = 60f;
            ProjectileController magnetController = magnet.GetComponent<ProjectileController>();
            magnetController.allowPrediction = false;
            // The procedural cube ghost is the fallback if the Ultrakill harpoon model doesn't
            // load.
            magnetController.ghostPrefab = MakeMagnetGhost();
            magnetController.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            UseBallistics(magnet, V1Ballistic.Impact.Stick, false, true, 0.3f);
            magnet.AddComponent<V1Magnet>();
            SetGhost(magnet, "Assets/Prefabs/Attacks and Projectiles/Harpoon.prefab");
            GameObject magnetGhost = magnet.GetComponent<ProjectileController>().ghostPrefab;
            if (magnetGhost) magnetGhost.AddComponent<MagnetGhostFx>();
            // This aligns whichever ghost is finally set, so with the fallback cube the cube's far
            // face is moved instead. The tip ends 0.25 × Scale ahead of the origin, so the harpoon
            // point sits at the spot where the projectile sticks.
            AlignTipToOrigin(magnet.GetComponent<ProjectileController>().ghostPrefab,
                0.25f * V1Motor.Scale);
            ContentAddition.AddProjectile(magnet);

            zapper = PrefabAPI.InstantiateClone(nade, "V1ZapperProjectile");
            UnityEngine.Object.DestroyImmediate(
                zapper.GetComponent<ProjectileImpactExplosion>());
            // The zapper doesn't use V1Ballistic, so its collider trigger, Rigidbody and stick
            // setup are done by hand here.
            foreach (Collider col in zapper.GetComponentsInChildren<Collider>()) col.isTrigger = true;
            ProjectileSimple zapperSimple = zapper.GetComponent<ProjectileSimple>();
            zapperSimple.lifetime = 60f;
            // a deployable that just sits where it is placed
            zapperSimple.desiredForwardSpeed = 0f;
            zapperSimple.updateAfterFiring = false;
            Rigidbody zapperBody = zapper.GetComponent<Rigidbody>();
            if (zapperBody)
            {
                // kinematic, so nothing moves it once it is placed
                zapperBody.isKinematic = true;
                zapperBody.useGravity = false;
            }
            // The stick components are removed because a kinematic, motionless deployable has
            // nothing to attach on impact.
            foreach (ProjectileStickOnImpact stick in zapper.GetComponents<ProjectileStickOnImpact>())
                UnityEngine.Object.DestroyImmediate(stick);
            zapper.GetComponent<ProjectileController>().allowPrediction = false;
            zapper.AddComponent<V1Zapper>();
            SetGhost(zapper, "Assets/Prefabs/Attacks and Projectiles/Zapper.prefab");
            GameObject zapperGhost = zapper.GetComponent<ProjectileController>().ghostPrefab;
            if (zapperGhost) zapperGhost.AddComponent<ZapperGhostFx>();
            ContentAddition.AddProjectile(zapper);

            // The rocket keeps the shell's ProjectileImpactExplosion and tunes it instead of
            // switching to V1Ballistic.
            rocket = PrefabAPI.InstantiateClone(gGrenade, "V1RocketProjectile");
            Rigidbody rocketBody = rocket.GetComponent<Rigidbody>();
            if (rocketBody) rocketBody.useGravity = false;
            ProjectileSimple rocketSimple = rocket.GetComponent<ProjectileSimple>();
            rocketSimple.lifetime = 10f;
            // Unlike the ballistic clones, updateAfterFiring stays on here, so ProjectileSimple
            // keeps driving the rocket at 100 × Scale with no gravity.
            rocketSimple.desiredForwardSpeed = 100f * V1Motor.Scale;
            rocketSimple.updateAfterFiring = true;
            ProjectileImpactExplosion rocketExplosion = rocket.GetComponent<ProjectileImpactExplosion>();
            // With FalloffModel.None every target inside the 6-unit blast takes the full 1.0
            // coefficient, whatever its distance from the centre.
            rocketExplosion.blastRadius = 6f;
            rocketExplosion.blastDamageCoefficient = 1f;
            rocketExplosion.destroyOnWorld = true;
            rocketExplosion.destroyOnEnemy = true;
            rocketExplosion.lifetime = 10f;
            rocketExplosion.falloffModel = BlastAttack.FalloffModel.None;
            // Falls back to the stock big explosion when the Ultrakill effect isn't loaded, and
            // uses the same effect for impact and explosion.
            rocketExplosion.explosionEffect = UkEffects.explosion
                ? UkEffects.explosion : V1Assets.explosionBig;
            rocketExplosion.impactEffect = rocketExplosion.explosionEffect;
            // borrow the missile's ghost
            ProjectileController missileController = missile.GetComponent<ProjectileController>();
            ProjectileController rocketController = rocket.GetComponent<ProjectileController>();
            // Both the missile's address and its direct prefab are copied, so the rocket still has
            // a ghost if the Ultrakill rocket model fails to load.
            rocketController.ghostPrefabAddress = missileController.ghostPrefabAddress;
            rocketController.ghostPrefab = missileController.ghostPrefab;
            rocket.AddComponent<V1Rocket>();
            rocket.AddComponent<V1RocketImpact>();
            SetGhost(rocket, "Assets/Prefabs/Attacks and Projectiles/Rocket.prefab");
            GameObject rocketGhost = rocket.GetComponent<ProjectileController>().ghostPrefab;
            if (rocketGhost) rocketGhost.AddComponent<RocketGhostFx>();
            UkFx.Solidify(rocketGhost);
            // The loop sound is attached to the ghost, so it follows the visual rather than the
            // networked projectile.
            V1Sound.AttachLoop(rocket.GetComponent<ProjectileController>().ghostPrefab,
                "ROUK_RocketLoop");
            ContentAddition.AddProjectile(rocket);

            // the grenade launcher's shell becomes a cannonball that explodes
            // on impact
            cannonball = PrefabAPI.InstantiateClone(gGrenade, "V1CannonballProjectile");
            UnityEngine.Object.DestroyImmediate(
                cannonball.GetComponent<ProjectileImpactExplosion>());
            cannonball.GetComponent<ProjectileSimple>().lifetime = 8f;
            // Unlike the core, the 5-unit blast radius doesn't scale with V1Motor.Scale. The 0.5
            // collision radius is the largest of the ballistic clones.
            V1Ballistic cannonballBallistic = UseBallistics(cannonball, V1Ballistic.Impact.Explode, true, true, 0.5f);
            cannonballBallistic.explosionRadius = 5f;
            cannonballBallistic.explosionEffect = 2;
            cannonball.AddComponent<V1SelfLaunch>();
            SetGhost(cannonball, "Assets/Prefabs/Attacks and Projectiles/Cannonball.prefab");
            ContentAddition.AddProjectile(cannonball);

            // log the proc and damage settings of the damaging clones
            foreach (GameObject clone in new[] {core, chainsaw, rocket, cannonball, nail, saw})
            {
                // Entries that are still null are skipped; a value of -1 in the log means that
                // component is absent on the clone.
                if (!clone) continue;
                ProjectileController controller = clone.GetComponent<ProjectileController>();
                ProjectileOverlapAttack overlap = clone.GetComponent<ProjectileOverlapAttack>();
                ProjectileImpactExplosion explosion = clone.GetComponent<ProjectileImpactExplosion>();
                Plugin.Log.LogInfo($"[procs] {clone.name}: controllerProc={(controller ? controller.procCoefficient : -1)} " +
                                   $"overlapProc={(overlap ? overlap.overlapProcCoefficient : -1)} overlapCoef={(overlap ? overlap.damageCoefficient : -1)} overlapReset={(overlap ? overlap.resetInterval : -1)} " +
                                   $"blastProc={(explosion ? explosion.blastProcCoefficient : -1)} blastCoef={(explosion ? explosion.blastDamageCoefficient : -1)} blastRadius={(explosion ? explosion.blastRadius : -1)}");
            }

            // All five bullet variants are cloned from the same syringe dart, and only their ghost
            // and sawblade flag differ.
            GameObject dart = V1Assets.Load<GameObject>("RoR2/Base/Treebot/SyringeProjectile.prefab");
            nail = MakeBullet(dart, "V1NailProjectile",
                "Assets/Prefabs/Attacks and Projectiles/Nails/Nail.prefab", false);
            nailHeated = MakeBullet(dart, "V1NailHeatedProjectile",
                "Assets/Prefabs/Attacks and Projectiles/Nails/NailHeated.prefab", false);
            saw = MakeBullet(dart, "V1SawbladeProjectile",
                "Assets/Prefabs/Attacks and Projectiles/NailAlt.prefab", true);
            // This is a V1Bullet sawblade, separate from the boomerang chainsaw, so IsParryable
            // reports it through its sawblade flag.
            chainsawFree = MakeBullet(dart, "V1ChainsawFreeProjectile",
                "Assets/Prefabs/Attacks and Projectiles/ChainsawProjectile.prefab", true);
            V1Sound.AttachLoop(chainsawFree.GetComponent<ProjectileController>().ghostPrefab,
                "ROUK_ChainsawLoop");
            sawHeated = MakeBullet(dart, "V1SawbladeHeatedProjectile",
                "Assets/Prefabs/Attacks and Projectiles/NailAltHeated.prefab", true);
            // heated shots cap their DoT stacks at 3 per attacker
            foreach (GameObject burn in new[] {nailHeated, sawHeated})
            {
                // ProjectileDamage is assumed to be present on the dart clones; the stack cap is
                // per attacker, so another attacker's stacks don't count toward the 3.
                ProjectileDamage dmg = burn.GetComponent<ProjectileDamage>();
                dmg.useDotMaxStacksFromAttacker = true;
                dmg.dotMaxStacksFromAttacker = 3;
            }
            // Weights are set after MakeBullet, so they overwrite whatever V1Bullet starts with;
            // the heated sawblade's weight of 3 is the largest of the five.
            nail.GetComponent<V1Bullet>().weight = 0.2f;
            nailHeated.GetComponent<V1Bullet>().weight = 0.2f;
            saw.GetComponent<V1Bullet>().weight = 0.5f;
            sawHeated.GetComponent<V1Bullet>().weight = 3f;
            chainsawFree.GetComponent<V1Bullet>().weight = 1f;
        }

        private static Material goldMaterial;
        /// <summary>
        /// The gold material is loaded on first use and cached in goldMaterial for every later
        /// call.
        /// </summary>
        private static Material Gold()
        {
            if (!goldMaterial)
                goldMaterial = V1Assets.Load<Material>("RoR2/Base/GoldGat/matGoldGat.mat");
            return goldMaterial;
        }

        // the coin's ghost: a flat gold cylinder that flips and glows
        private static GameObject MakeCoinGhost()
        {
            // The clone is made with network registration off, since a ghost is only a visual copy
            // of the projectile.
            GameObject ghost = PrefabAPI.InstantiateClone(new GameObject("V1CoinGhost"), "V1CoinGhost", false);
            ghost.AddComponent<ProjectileGhostController>();
            GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The primitive's collider is removed so the visual model can't collide with anything.
            UnityEngine.Object.DestroyImmediate(model.GetComponent<Collider>());
            model.transform.SetParent(ghost.transform, false);
            // At Scale 1 the factor is 1.6 + 0.2 = 1.8, giving (0.9, 0.09, 0.9); the unit cylinder
            // is 2 tall, so the coin is 0.9 across and 0.18 thick.
            model.transform.localScale = new Vector3(0.5f, 0.05f, 0.5f)
                                         * (V1Motor.Scale * 1.6f + 0.2f);
            model.GetComponent<MeshRenderer>().sharedMaterial = Gold();
            // 900 degrees per second about the local X axis is two and a half flips per second.
            ghost.AddComponent<V1Spin>().speed = new Vector3(900f, 0f, 0f);
            Light glow = ghost.AddComponent<Light>();
            glow.color = new Color(1f, 0.85f, 0.3f);
            glow.range = 3f;
            glow.intensity = 2f;
            return ghost;
        }

        // the magnet's ghost: a small spinning cube with a blue glow
        private static GameObject MakeMagnetGhost()
        {
            GameObject ghost = PrefabAPI.InstantiateClone(new GameObject("V1MagnetGhost"), "V1MagnetGhost", false);
            ghost.AddComponent<ProjectileGhostController>();
            GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(model.GetComponent<Collider>());
            model.transform.SetParent(ghost.transform, false);
            model.transform.localScale = Vector3.one * 0.5f;
            // The gold material is used when the coin material load returns null.
            model.GetComponent<MeshRenderer>().sharedMaterial =
                V1Assets.Load<Material>("RoR2/Base/Common/VFX/matCoin5.mat") ?? Gold();
            Light glow = ghost.AddComponent<Light>();
            glow.color = new Color(0.3f, 0.6f, 1f);
            glow.range = 6f;
            glow.intensity = 3f;
            // 360 degrees per second about the local Y axis is one full turn per second.
            ghost.AddComponent<V1Spin>().speed = new Vector3(0f, 360f, 0f);
            return ghost;
        }
    }

    // constant-rate spinner (coin flip, magnet shard)
    internal class V1Spin : MonoBehaviour
    {
        public Vector3 speed;
        /// <summary>
        /// speed is in degrees per second on each local axis, scaled by the frame time so the spin
        /// rate doesn't depend on frame rate.
        /// </summary>
        private void Update() => transform.Rotate(speed * Time.deltaTime, Space.Self);
    }

    // a thrown coin: tracks its age for splitting and can be found along a ray
    // and consumed by a shot
    public class V1Coin : MonoBehaviour
    {
        /// <summary>
        /// The age clock starts at spawnTime, which is reset both on enable and by Rearm.
        /// </summary>
        private float spawnTime;

        public bool consumed { get; private set; }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means 0.35 to 0.85 s, or any age from 1 s on:
        /// age 0.5 and age 1.2 split, while age 0.2 and age 0.9 don't.
        /// </summary>
        public bool splits => age >= 0.35f && age <= 0.85f || age >= 1f;

        /// <summary>
        /// Restarts the split timing and makes the coin findable by FindOnRay again after it was
        /// consumed.
        /// </summary>
        public void Rearm()
        {
            spawnTime = Time.time;
            consumed = false;
        }

        public float age => Time.time - spawnTime;

        private void OnEnable()
        {
            // Only enabled coins are in the shared list, so disabled or pooled coins never turn up
            // in ray searches.
            instances.Add(this);
            spawnTime = Time.time;
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        // the nearest unconsumed coin close enough to the ray, within maxDistance
        public static V1Coin FindOnRay(Ray ray, float maxDistance, out float distance)
        {
            // distance starts at maxDistance and shrinks to each accepted coin's projection, so
            // later coins must be nearer along the ray and the closest one wins. ray.direction is
            // used as a unit vector. At Scale 1 the radius is 1.8: a coin 10 units along and 1
            // unit to the side is accepted. Coins behind the origin are rejected. With no match it
            // returns null and distance stays maxDistance.
            V1Coin best = null;
            distance = maxDistance;
            float radius = 1.2f * V1Motor.Scale + 0.6f;
            foreach (V1Coin coin in instances)
            {
                if (!coin || coin.consumed) continue;
                Vector3 toCoin = coin.transform.position - ray.origin;
                float along = Vector3.Dot(toCoin, ray.direction);
                if (along <= 0f || along >= distance) continue;
                float off = (toCoin - ray.direction * along).magnitude;
                if (off > radius) continue;
                best = coin;
                distance = along;
            }
            return best;
        }

        public void Consume(CharacterBody shooter)
        {
            // Consume is idempotent: the flag is set before anything else, so a second shot in the
            // same frame does nothing, even if no network message can be sent.
            if (consumed) return;
            consumed = true;
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            if (identity && shooter && shooter.networkIdentity)
            {
                RoR2.Projectile.ProjectileController pc = GetComponent<RoR2.Projectile.ProjectileController>();
                NetworkIdentity ownerIdentity = pc && pc.owner ? pc.owner.GetComponent<NetworkIdentity>() : null;
                // The destroy request names the coin's owner as requester when the owner has a
                // NetworkIdentity, and otherwise names the shooter.
                NetMessages.Send(new ServerDestroyProjectile
                {
                    requester = ownerIdentity ? ownerIdentity.netId : shooter.networkIdentity.netId,
                    projectile = identity.netId
                }, true);
            }
            // The hit spark is spawned whether or not the network branch ran.
            EffectManager.SpawnEffect(V1Assets.hitsparkHeavy,
                new EffectData
                {
                    origin = transform.position,
                    scale = 1f
                }, true);
        } 

        public float power = 2f;
        /// <summary>
        /// The list is static and shared by every coin, and is kept current by OnEnable and
        /// OnDisable.
        /// </summary>
        public static readonly System.Collections.Generic.List<V1Coin> instances =
            new System.Collections.Generic.List<V1Coin>();
    }

    // the chainsaw's punch count, handed over from its owner when it spawns
    public class V1ChainsawState : MonoBehaviour
    {
        /// <summary>
        /// Stores the count under the owner and overwrites any pending count that no chainsaw has
        /// claimed yet. It must be called before the owner's next chainsaw runs Start for that
        /// chainsaw to receive it.
        /// </summary>
        public static void MarkNextPunched(GameObject owner, int count)
        {
            if (owner) pending[owner] = count;
        }

        public int punches;

        /// <summary>
        /// The chainsaw claims its owner's pending count once and removes it so a later chainsaw
        /// can't reuse it; with no entry, punches stays 0.
        /// </summary>
        private void Start()
        {
            ProjectileController pc = GetComponent<ProjectileController>();
            if (!pc || !pc.owner || !pending.TryGetValue(pc.owner, out int count)) return;
            punches = count;
            pending.Remove(pc.owner);
        }

        /// <summary>
        /// Entries are keyed by owner GameObject and are removed only when a chainsaw from that
        /// owner starts.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<GameObject, int> pending =
            new System.Collections.Generic.Dictionary<GameObject, int>();
    }

}
