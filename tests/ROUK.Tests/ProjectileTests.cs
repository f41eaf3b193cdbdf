/*
 * Fires V1's projectiles through the real projectile manager in a stepped engine and checks what
 * follows. ProjectileWorld spawns V1 on a floor, places enemies and walls, and records every
 * BlastAttack fired, every effect prefab spawned and every net message received, through hooks
 * that it removes on Dispose. Each test fires or triggers something, advances time with Engine.Run
 * or Engine.Step, and then checks enemy health loss through Lost, component state, the recorded
 * blasts and messages, and that Engine.Exceptions stayed empty. Lengths and speeds taken from the
 * plug-in's unscaled units are multiplied by K. Most tests place V1 at z -80 so that blasts and
 * arcs near the origin cannot reach him.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using ROUK.Arms;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Weapons;
using ROUK.Weapons.States;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// What a projectile test stands in: V1 spawned as the local player standing (grounded, no crits),
    /// a floor, the enemies and walls it asks for, and the blasts, effects and messages that follow.
    /// Everything made is destroyed and every hook removed on Dispose.
    /// </summary>
    internal sealed class ProjectileWorld : IDisposable
    {
        /// <summary>
        /// Every object passed through Keep is tracked here, so Dispose can destroy it.
        /// </summary>
        readonly Made made = new Made();
        public readonly CharacterBody V1;
        /// <summary>
        /// The hook records each BlastAttack before running it, so a blast is listed even if firing
        /// it then fails.
        /// </summary>
        public readonly List<BlastAttack> Blasts = new List<BlastAttack>();
        public readonly List<GameObject> Effects = new List<GameObject>();
        /// <summary>
        /// Every message NetworkingAPI delivers, in arrival order; Sent&lt;T&gt; filters it by
        /// type.
        /// </summary>
        public readonly List<INetMessage> Messages = new List<INetMessage>();
        /// <summary>
        /// The hook delegates are kept in fields so Dispose can unsubscribe exactly the instances
        /// it added.
        /// </summary>
        readonly On.RoR2.BlastAttack.hook_Fire onBlast;
        readonly On.RoR2.EffectManager.hook_SpawnEffect_GameObject_EffectData_bool onEffect;
        readonly Action<INetMessage, NetworkDestination> onMessage;

        /// <summary>V1 stands with his feet at <paramref name="v1At"/>, on a floor whose top is at height 0.</summary>
        public ProjectileWorld(Vector3 v1At = default)
        {
            // The floor is created before V1 spawns so that he has ground under him.
            Keep(TestWorld.Floor(400f));
            V1 = PluginHost.SpawnV1(v1At);
            // Crit chance is zeroed, then stats are recomputed so the change takes effect; without
            // this a random crit could break the exact damage comparisons.
            V1.baseCrit = 0f;
            V1.RecalculateStats();
            onBlast = (orig, self) => { Blasts.Add(self); return orig(self); };
            // Only the effect prefab is recorded, not the instance that gets spawned.
            onEffect = (orig, prefab, data, transmit) => { Effects.Add(prefab); orig(prefab, data, transmit); };
            onMessage = (message, _) => Messages.Add(message);
            On.RoR2.BlastAttack.Fire += onBlast;
            On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool += onEffect;
            NetworkingAPI.Received += onMessage;
        }

        public GameObject Keep(GameObject go) => made.Keep(go);

        public GameObject Wall(Vector3 center, Vector3 size) => Keep(TestWorld.Box("Wall", center, size));

        /// <summary>A beetle standing still where asked, with one hurt box (a capsule on the precise layer) around its position.</summary>
        public CharacterBody Enemy(Vector3 at, float health = 10000f)
        {
            // No regeneration and no gravity: the enemy stays where it is placed, and Lost counts
            // only damage taken.
            var body = TestWorld.Beetle(at, health, regen: false, gravity: false);
            Keep(body.gameObject);
            return body;
        }

        /// <summary>Fires a projectile through the projectile manager (V1's unless another owner is given) and gives the clone.</summary>
        public GameObject Fire(GameObject prefab, Vector3 at, Vector3 direction, float speed = -1f, float damage = 10f, GameObject owner = null, float force = 100f)
        {
            var info = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = at,
                rotation = Quaternion.LookRotation(direction),
                owner = owner ?? V1.gameObject,
                damage = damage,
                force = force,
            };
            // The default of -1 keeps the prefab's own speed; any value of zero or more, including
            // 0, overrides it.
            if (speed >= 0f) info.speedOverride = speed;
            // The predicate picks out the clone of this prefab by catalog index. Keep makes sure
            // it is destroyed on Dispose.
            return Keep(TestWorld.Launch(info, p => p.catalogIndex == ProjectileCatalog.GetProjectileIndex(prefab)));
        }

        public IEnumerable<T> Sent<T>() => Messages.OfType<T>();

        /// <summary>
        /// Zero for an unhurt body. This is reliable for enemies, which do not regenerate, but not
        /// for V1.
        /// </summary>
        public static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;

        public void Dispose()
        {
            On.RoR2.BlastAttack.Fire -= onBlast;
            On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool -= onEffect;
            NetworkingAPI.Received -= onMessage;
            made.DestroyAll();
            // Projectiles spawned by other projectiles, such as a freed chainsaw, never pass
            // through Keep, so they are found and destroyed at once here so that none carries over
            // into the next test.
            foreach (var pc in Object.FindObjectsOfType<ProjectileController>()) Object.DestroyImmediate(pc.gameObject);
            Engine.Step();
        }
    }

    /// <summary>V1's projectiles, fired through the projectile manager after the plug-in's start.</summary>
    [Collection("host")]
    public class ProjectileTests
    {
        /// <summary>
        /// Runs again for every test, because xUnit builds a new instance for each one.
        /// </summary>
        public ProjectileTests() => PluginHost.Start();

        /// <summary>
        /// The plug-in's length scale; expected radii and speeds are written as unscaled value
        /// times K.
        /// </summary>
        static float K => V1Motor.Scale;

        // ---- Thrown charges ----

        [Theory]
        [InlineData("core", true)]
        [InlineData("boostSlug", false)]
        public void AThrownChargeFliesAndBlowsUpWithItsRadiusAndDamage(string which, bool falls)
        {
            // The enemy stands on the line of flight at y 5, 30 ahead. At speed 20 a level shot
            // reaches it after 1.5 s, well within the 2.3 s that the test runs.
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var prefab = which == "core" ? V1Projectiles.core : V1Projectiles.boostSlug;
            var enemy = world.Enemy(new Vector3(0f, 5f, 30f));
            var charge = world.Fire(prefab, new Vector3(0f, 5f, 0f), Vector3.forward, speed: 20f, damage: 30f);
            Engine.Run(0.3f);
            // After 0.3 s only the core has dropped below 4.9, so it falls short of the enemy; the
            // boost slug flies level and hits it.
            Assert.Equal(falls, charge.transform.position.y < 4.9f);
            Engine.Run(2f);
            Assert.Empty(Engine.Exceptions);
            // Either charge is gone by now and has fired exactly one blast, owned by V1, with the
            // charge's damage and radius 8K + 2.
            Assert.False(charge);
            var blast = Assert.Single(world.Blasts);
            Assert.Same(world.V1.gameObject, blast.attacker);
            Assert.Equal(8f * K + 2f, blast.radius, 3);
            Assert.Equal(30f, blast.baseDamage);
            Assert.Equal(!falls, ProjectileWorld.Lost(enemy) > 0f);
        }

        [Fact]
        public void V1sOwnBlastNearbyLaunchesHimAndCostsHimAQuarterOfHisHealth()
        {
            // V1 stands at the origin. The core is fired downward 3 ahead of him at speed 10, so
            // it hits the floor and blows up within 0.2 s, within reach of V1.
            using var world = new ProjectileWorld();
            var full = world.V1.healthComponent.health;
            world.Fire(V1Projectiles.core, new Vector3(0f, 1f, 3f), Vector3.down, speed: 10f);
            Engine.Run(0.2f);
            Assert.Empty(Engine.Exceptions);
            Assert.Single(world.Blasts);
            // The blast pushes V1 upward at more than 5.
            Assert.True(world.V1.characterMotor.velocity.y > 5f, world.V1.characterMotor.velocity.ToString());
            // V1's health drops by the configured self-damage fraction of his full health;
            // checking to 0 decimal places allows for the regeneration in those 0.2 s.
            Assert.Equal(full * (1f - V1Config.ExplosionSelfDamage.Value), world.V1.healthComponent.health, 0);   // and a little regeneration
        }

        [Theory]
        [InlineData(100f, true)]
        [InlineData(12f, false)]
        public void ACannonballBouncesOffAnEnemyWhenFastAndBreaksWhenSlow(float unscaledSpeed, bool bounces)
        {
            // The enemy is 1.6 ahead, so the ball reaches it in the first steps at either speed.
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 3f, 1.6f));
            // Speeds are unscaled units times K, so at 100 the ball is fast enough to bounce and
            // at 12 it is not.
            var ball = world.Fire(V1Projectiles.cannonball, new Vector3(0f, 3f, 0f), Vector3.forward, speed: unscaledSpeed * K, damage: 50f);
            Engine.Run(0.25f);
            Assert.Empty(Engine.Exceptions);
            Assert.True(ProjectileWorld.Lost(enemy) > 0f);
            // A bounce keeps the ball alive and marks it as bounced; a slow hit destroys it.
            // Damage is dealt either way.
            Assert.Equal(bounces, (bool)ball);
            // The hit sound is sent to clients only when the ball bounces, and neither case fires
            // a blast.
            Assert.Equal(bounces, world.Sent<ClientPlaySound>().Any(s => s.sound == "ROUK_CannonballHit"));
            if (bounces) Assert.True(ball.GetComponent<V1Ballistic>().hasBounced);
            Assert.Empty(world.Blasts);
        }

        [Fact]
        public void ACoinLandsDiesAndTellsTheClients()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var coin = world.Fire(V1Projectiles.coin, new Vector3(0f, 3f, 0f), Vector3.forward, speed: 5f);
            // Fired at speed 5 from height 3, the coin lands within 1 s.
            Engine.Run(1f);
            Assert.Empty(Engine.Exceptions);
            Assert.True(coin.GetComponent<V1Coin>().dead);
            // Exactly one death message is sent, naming the coin by its network id.
            var dead = Assert.Single(world.Sent<ClientCoinDead>());
            Assert.Equal(coin.GetComponent<NetworkIdentity>().netId, dead.coin);
            var landed = coin.transform.position;
            Engine.Run(0.5f);
            // A dead coin stays exactly where it landed.
            Assert.Equal(landed, coin.transform.position);
        }

        // ---- Nails, saws and magnets ----

        [Fact]
        public void ANailSticksInAnEnemyAndMakesItAConductor()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 5f));
            // At speed 60 the nail covers the 5 to the enemy in under 0.1 s.
            var nail = world.Fire(V1Projectiles.nail, new Vector3(0f, 1f, 0f), Vector3.forward, speed: 60f, damage: 7f);
            Engine.Run(0.3f);
            Assert.Empty(Engine.Exceptions);
            // The enemy loses exactly the nail's damage, and the nail is counted on its health
            // component for the conductor.
            Assert.Equal(7f, ProjectileWorld.Lost(enemy), 3);
            Assert.Equal(1, V1Conductor.NailCount(enemy.healthComponent));
            // The nail's offset from its host is recorded, to be compared after its flight time
            // has passed.
            var stuckAt = nail.transform.position - enemy.transform.position;
            Engine.Run(3.5f);   // past a nail's 3 s of flight: stuck, it stays with its host
            Assert.True(nail);
            Assert.True((stuckAt - (nail.transform.position - enemy.transform.position)).magnitude < 1e-3f);
        }

        [Fact]
        public void ANailIsSpentOnAWallWhileASawBouncesBetweenWallsUntilItWearsOut()
        {
            // The first wall stands at z 3 across the nail's path at x 0. The other two, at z 3
            // and z -3, enclose the saw's path at x 20, so the saw keeps bouncing between them.
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            world.Wall(new Vector3(0f, 5f, 3f), new Vector3(20f, 10f, 1f));
            world.Wall(new Vector3(20f, 5f, 3f), new Vector3(20f, 10f, 1f));
            world.Wall(new Vector3(20f, 5f, -3f), new Vector3(20f, 10f, 1f));
            var nail = world.Fire(V1Projectiles.nail, new Vector3(0f, 5f, 0f), Vector3.forward, speed: 60f);
            var saw = world.Fire(V1Projectiles.saw, new Vector3(20f, 5f, 0f), Vector3.forward, speed: 60f);
            Engine.Run(0.2f);
            // After 0.2 s the nail has bounced off the wall back toward z below 2.
            Assert.True(nail.transform.position.z < 2f, "a nail comes back off the wall");
            Assert.True(saw);
            Engine.Run(1.2f);
            // At 1.4 s in, the nail is gone, while the saw is still alive and still between the
            // two walls.
            Assert.False(nail);   // spent: a second more to live
            Assert.True(saw, "a saw loses only a quarter of its wear to a wall");
            Assert.InRange(saw.transform.position.z, -3f, 3f);
            Engine.Run(5f);
            // After 6.4 s of bouncing the saw has worn out.
            Assert.False(saw);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AMagnetSticksDrawsNailsAndBreaksAfterTwelveSeconds()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // Fired straight down from height 2, the magnet sticks to the floor within 0.2 s.
            var magnet = world.Fire(V1Projectiles.magnet, new Vector3(0f, 2f, 10f), Vector3.down, speed: 30f);
            Engine.Run(0.2f);
            Assert.True(magnet.GetComponent<V1Ballistic>().isStuck);
            // The nail is fired along +x, away from the magnet at x 0; only the magnet's pull can
            // bring it back within 5 of it.
            var nail = world.Fire(V1Projectiles.nail, new Vector3(5f, 2f, 10f), Vector3.right, speed: 60f);
            Engine.Run(0.5f);
            // The nail records the magnet that holds it in its heldBy field.
            Assert.Same(magnet.GetComponent<V1Magnet>(), nail.GetComponent<V1Bullet>().heldBy);
            Assert.True((nail.transform.position - magnet.transform.position).magnitude < 5f);
            Engine.Run(1f);
            // While it holds the nail, the magnet reports a running timer and a positive load to
            // clients.
            Assert.Contains(world.Sent<ClientMagnetState>(), m => m.timer > 0f && m.load > 0f);
            Engine.Run(10f);
            Assert.True(magnet);
            Engine.Run(0.6f);
            // The magnet is still there at 11.7 s after it was fired and gone at 12.3 s. Its last
            // state message carries a timer of -1, which marks it as broken.
            Assert.False(magnet);
            Assert.Equal(-1f, world.Sent<ClientMagnetState>().Last().timer);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(5, true)]
        [InlineData(6, false)]
        public void AMagnetBreaksWhenTheWeightItHoldsPassesFifteen(int heatedSaws, bool holds)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // Same stuck magnet as above, then the heated saws are fired along +x from x 3, 4, 5
            // and onward, each one further out.
            var magnet = world.Fire(V1Projectiles.magnet, new Vector3(0f, 2f, 10f), Vector3.down, speed: 30f);
            Engine.Run(0.2f);
            for (int i = 0; i < heatedSaws; i++)
                world.Fire(V1Projectiles.sawHeated, new Vector3(3f + i, 3f, 10f), Vector3.right, speed: 30f);
            Engine.Run(1f);
            // Five heated saws leave the magnet standing with a positive timer; six break it, and
            // its last message carries timer -1.
            Assert.Equal(holds, (bool)magnet);
            Assert.Equal(holds ? 1f : -1f, Math.Sign(world.Sent<ClientMagnetState>().Last().timer));
            Assert.Empty(Engine.Exceptions);
        }

        // ---- Zapper and conductor ----

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AZapperSticksToAnEnemyAndZapsItAfterFiveSecondsUnlessItsCableIsStretched(bool stretched)
        {
            using var world = new ProjectileWorld();
            var from = world.V1.aimOrigin;
            var enemy = world.Enemy(from + Vector3.forward * 4f);
            // The zapper starts 0.5 ahead of V1's aim origin, and the enemy stands 4 ahead.
            var zapper = world.Fire(V1Projectiles.zapper, from + Vector3.forward * 0.5f, Vector3.forward);
            var weapons = world.V1.GetComponent<V1WeaponController>();
            Engine.Run(0.2f);
            // The first zapper message tells clients that it is attached, and the weapon
            // controller marks the zapper as attached.
            Assert.Equal(ClientZapperState.Attached, world.Sent<ClientZapperState>().First().state);
            Assert.True(weapons.zapperAttached);
            // Moving V1 20 back stretches the cable, and within 1.2 s the zapper breaks.
            if (stretched) world.V1.transform.position += Vector3.back * 20f;
            // An unstretched cable fires after 5 s, which is the whole run here.
            Engine.Run(stretched ? 1.2f : 5f);
            Assert.Empty(Engine.Exceptions);
            Assert.False(zapper);
            Assert.False(weapons.zapperAttached);
            Assert.Equal(stretched ? ClientZapperState.Broke : ClientZapperState.Zapped, world.Sent<ClientZapperState>().Last().state);
            // Either way the zapper is gone and detached. A break deals nothing; a zap deals V1's
            // damage times ZapDamage times the configured damage scale.
            Assert.Equal(stretched ? 0f : world.V1.damage * V1Zapper.ZapDamage * V1Config.DamageScale.Value, ProjectileWorld.Lost(enemy), 2);
        }

        [Fact]
        public void AnElectricHitOnANailedEnemySetsOffAnAftershockHalfASecondLaterThatChains()
        {
            // Enemies stand at z 10, 25 and 40; c is 15 from b but 30 from a.
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var a = world.Enemy(new Vector3(0f, 1f, 10f));
            var b = world.Enemy(new Vector3(0f, 1f, 25f));
            var c = world.Enemy(new Vector3(0f, 1f, 40f));   // beyond the 18 m an arc reaches from a
            // These two nails stick in a and in b, just ahead of where they were fired.
            world.Fire(V1Projectiles.nail, new Vector3(0f, 1f, 8f), Vector3.forward, speed: 60f, damage: 1f);
            world.Fire(V1Projectiles.nail, new Vector3(0f, 1f, 23f), Vector3.forward, speed: 60f, damage: 1f);
            Engine.Run(0.2f);
            Assert.Equal(1, V1Conductor.NailCount(a.healthComponent));
            // The arc damage the test expects, computed from V1's damage and the configured scale.
            float before = ProjectileWorld.Lost(b), arc = world.V1.damage * 2f * 3f * V1Config.DamageScale.Value;
            var shock = new DamageInfo
            {
                attacker = world.V1.gameObject, position = a.corePosition, damage = 1f, procCoefficient = 1f,
                damageType = new DamageTypeCombo(DamageType.Shock5s, DamageTypeExtended.Generic, DamageSource.Secondary),
            };
            // The shock hit is applied directly. OnHitEnemy is then called by hand so the global
            // on-hit handling, which sets off the aftershock, runs for it.
            a.healthComponent.TakeDamage(shock);
            GlobalEventManager.instance.OnHitEnemy(shock, a.gameObject);
            Engine.Run(0.4f);
            // After 0.4 s b has taken nothing more, so the aftershock has not yet gone off.
            Assert.Equal(before, ProjectileWorld.Lost(b));
            Engine.Run(0.2f);
            Assert.Equal(0, V1Conductor.NailCount(a.healthComponent));
            // By 0.6 s, a's nail has been used up and the arc has hit b, but not c.
            Assert.Equal(before + arc, ProjectileWorld.Lost(b), 2);
            Assert.Equal(0f, ProjectileWorld.Lost(c));
            Engine.Run(0.5f);   // b's own nail goes off in turn
            // The aftershock on b uses b's own nail and passes the same arc damage on to c half a
            // second later.
            Assert.Equal(arc, ProjectileWorld.Lost(c), 2);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AnArcPassedOnByAFrozenRocketIsHalved()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // far is 22 from the zap's start but only 12 from the rocket at z 10.
            var near = world.Enemy(new Vector3(0f, 1f, 5f));
            var far = world.Enemy(new Vector3(0f, 1f, 22f));   // out of reach of the arc's start, in reach of the rocket
            world.Fire(V1Projectiles.rocket, new Vector3(0f, 1f, 10f), Vector3.forward);
            // One step gives the fired rocket time to exist before it is frozen.
            Engine.Step();
            V1Rocket.SetFrozen(world.V1.gameObject, true);
            // The zap is dealt at once: near takes the full arc, and far takes nothing until the
            // frozen rocket passes the arc on.
            V1Conductor.Zap(new Vector3(0f, 1f, 0f), 8f, new List<Object>(), world.V1.gameObject);
            float arc = world.V1.damage * 8f * 3f * V1Config.DamageScale.Value;
            Assert.Equal(arc, ProjectileWorld.Lost(near), 2);
            Assert.Equal(0f, ProjectileWorld.Lost(far));
            Engine.Run(0.4f);
            Assert.Empty(Engine.Exceptions);
            // Within 0.4 s the rocket passes the arc on to far at half its damage.
            Assert.Equal(arc / 2f, ProjectileWorld.Lost(far), 2);
        }

        // ---- Drill ----

        [Fact]
        public void ADrillTicksItsDamageOnItsTargetUntilItsTicksRunOut()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 10f));
            // The drill is added straight to V1 rather than fired, so its target and ticks are set
            // by Begin.
            var drill = world.V1.gameObject.AddComponent<V1Drill>();
            // The drill is set for 4 ticks of 5 damage, 0.1 s apart.
            drill.Begin(world.V1, enemy.mainHurtBox, 5f, 4, false, 0.1f);
            // At 0.05 s no tick has landed yet.
            Engine.Run(0.05f);
            Assert.Equal(0f, ProjectileWorld.Lost(enemy));
            Engine.Run(0.7f);
            Assert.Empty(Engine.Exceptions);
            // By 0.75 s all 4 ticks have landed, 5 × 4 = 20, and the drill component has removed
            // itself.
            Assert.Equal(20f, ProjectileWorld.Lost(enemy), 2);
            Assert.False(drill);
        }

        [Fact]
        public void AFeedbackerPunchOnADrilledEnemyScrewpunchesIt()
        {
            using var world = new ProjectileWorld();
            var enemy = world.Enemy(world.V1.aimOrigin + Vector3.forward * 2f);
            var drill = world.V1.gameObject.AddComponent<V1Drill>();
            // 100 ticks 1 s apart, so after a single step almost all of the drill's damage is
            // still unspent.
            drill.Begin(world.V1, enemy.mainHurtBox, 1f, 100, false, 1f);
            Engine.Step();
            // The punch is started by setting the state of V1's "Arm" state machine directly.
            EntityStateMachine.FindByCustomName(world.V1.gameObject, "Arm").SetNextState(new FeedbackerPunch());
            Engine.Run(0.6f);
            Assert.Empty(Engine.Exceptions);
            Assert.False(drill);
            // The screwpunch deals at least the punch damage plus all 100 of the drill's tick
            // damage at once, both scaled by V1's damage and the configured scale. The check is a
            // lower bound, since the test does not pin down any other damage.
            var screwpunch = world.V1.damage * (RailcannonStates.DrillPunchDamage + 100 * RailcannonStates.DrillTickDamage) * V1Config.DamageScale.Value;
            Assert.True(ProjectileWorld.Lost(enemy) >= screwpunch, $"{ProjectileWorld.Lost(enemy)} < {screwpunch}");
        }

        // ---- Rockets ----

        [Fact]
        public void ARocketBlastsWhereItStrikesAnEnemyAndTellsItsOwner()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // Straight ahead of the rocket at its default speed.
            var enemy = world.Enemy(new Vector3(0f, 1f, 10f));
            world.Fire(V1Projectiles.rocket, new Vector3(0f, 1f, 0f), Vector3.forward, damage: 20f);
            Engine.Run(0.5f);
            Assert.Empty(Engine.Exceptions);
            var blast = Assert.Single(world.Blasts);
            // A rocket that strikes an enemy fires one blast of radius 6, and the enemy loses
            // exactly the rocket's damage.
            Assert.Equal(6f, blast.radius);
            Assert.Equal(20f, ProjectileWorld.Lost(enemy), 2);
            // The owner's clients are told about the explosion, marked harmful, with V1's network
            // id.
            var told = Assert.Single(world.Sent<ClientRocketExploded>());
            Assert.True(told.harmful);
            Assert.Equal(world.V1.networkIdentity.netId, told.owner);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARocketAwayFromEnemiesLightsOilOrElseBurstsHarmlessly(bool oil)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // The enemy stands 2 to the side of where the rocket lands, so the rocket strikes the
            // floor and not the enemy.
            var enemy = world.Enemy(new Vector3(2f, 1f, 10f));
            // Gasoline fired down onto the floor leaves exactly one oil stain.
            if (oil) world.Fire(V1Projectiles.gasoline, new Vector3(0f, 2f, 10f), Vector3.down, speed: 20f);
            Engine.Run(0.2f);
            Assert.Equal(oil, V1OilStain.instances.Count == 1);
            // The force of 2500 is large enough for the push test below, which needs the enemy to
            // move past x 2.1.
            world.Fire(V1Projectiles.rocket, new Vector3(0f, 4f, 10f), Vector3.down, damage: 20f, force: 2500f);
            Engine.Run(0.3f);
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(oil, world.Sent<ClientRocketExploded>().Single().harmful);
            // Over oil the blast is harmful, with radius 6, hurts the enemy and lights the oil.
            // Without oil it is a harmless burst of radius 0.01 that only pushes the enemy away.
            Assert.Equal(oil ? 6f : 0.01f, world.Blasts.First().radius, 3);
            Assert.Equal(oil, ProjectileWorld.Lost(enemy) > 0f);
            if (oil) Assert.True(V1OilStain.instances.Single().oil.isIgnited);
            else Assert.True(enemy.transform.position.x > 2.1f, "the burst knocks the enemy back");
        }

        [Theory]
        [InlineData(0.8f, false)]
        [InlineData(1.2f, true)]
        public void ARocketFrozenForASecondLevelsUpAndBlastsHalfAsWideAgain(float frozenFor, bool levelled)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            world.Enemy(new Vector3(0f, 1f, 15f));
            // There is an enemy far down the line for the rocket to strike once it is released.
            var rocket = world.Fire(V1Projectiles.rocket, new Vector3(0f, 1f, 0f), Vector3.forward, damage: 20f);
            // One step so that the rocket exists before the freeze message goes out.
            Engine.Step();
            // The freeze is requested through a server message naming V1 as owner, as it would be
            // during play.
            new ServerFreezeRockets { owner = world.V1.networkIdentity.netId, frozen = true }.Send(NetworkDestination.Server);
            var at = rocket.transform.position;
            // While frozen the rocket does not move at all. 0.8 s is not long enough to level it
            // up; 1.2 s is.
            Engine.Run(frozenFor);
            Assert.Equal(at, rocket.transform.position);
            Assert.Equal(levelled, rocket.GetComponent<V1Rocket>().levelledUp);
            new ServerFreezeRockets { owner = world.V1.networkIdentity.netId, frozen = false }.Send(NetworkDestination.Server);
            Engine.Run(0.5f);
            Assert.Empty(Engine.Exceptions);
            // A levelled-up rocket's blast is half as wide again: 6 × 1.5 = 9.
            Assert.Equal(levelled ? 9f : 6f, Assert.Single(world.Blasts).radius);
        }

        [Fact]
        public void ARocketTurnsTowardAMagnetInReach()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // The magnet sticks to the floor at x 8, z 8, off to the right of the rocket's path
            // along z.
            world.Fire(V1Projectiles.magnet, new Vector3(8f, 2f, 8f), Vector3.down, speed: 30f);
            Engine.Run(0.2f);
            var rocket = world.Fire(V1Projectiles.rocket, new Vector3(0f, 1f, 0f), Vector3.forward);
            Engine.Run(0.1f);
            // After 0.1 s the rocket's heading has gained a +x part of more than 0.2, toward the
            // magnet.
            Assert.True(rocket.transform.forward.x > 0.2f, rocket.transform.forward.ToString());
        }

        // ---- Gasoline and oil ----

        [Fact]
        public void GasolineSoaksAnEnemyAndV1sBlastSetsItBurning()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 10f));
            // Two shots from just in front of the enemy hit it, one 0.2 higher than the other.
            world.Fire(V1Projectiles.gasoline, new Vector3(0f, 1f, 7f), Vector3.forward, speed: 30f);
            world.Fire(V1Projectiles.gasoline, new Vector3(0f, 1.2f, 7f), Vector3.forward, speed: 30f);
            Engine.Run(0.3f);
            // Each hit adds one stack of the soaked buff, and soaking alone does not set the enemy
            // burning.
            Assert.Equal(2, enemy.GetBuffCount(V1Gasoline.soaked));
            Assert.False(enemy.GetComponent<V1OilBurn>());
            // A server blast from V1 at the soaked enemy adds the burn component and a Burn damage
            // over time within one step.
            new ServerBlast { attacker = world.V1.networkIdentity.netId, position = enemy.corePosition, radius = 3f, damage = 1f }.Send(NetworkDestination.Server);
            Engine.Step();
            Assert.Empty(Engine.Exceptions);
            Assert.True(enemy.GetComponent<V1OilBurn>());
            Assert.True(DotController.FindDotController(enemy.gameObject).HasDotActive(DotController.DotIndex.Burn));
        }

        [Fact]
        public void GasolineOnTheFloorSpillsAPuddleThatOnceLitBurnsTheSoakedEnemiesInIt()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // The enemy stands at x 1, in the path of the first shot and next to where the second
            // lands.
            var enemy = world.Enemy(new Vector3(1f, 0.9f, 10f));
            world.Fire(V1Projectiles.gasoline, new Vector3(-2f, 0.9f, 10f), Vector3.right, speed: 30f);
            // The first shot soaks the enemy, and the second, fired down at x 0, z 10, spills the
            // one puddle.
            world.Fire(V1Projectiles.gasoline, new Vector3(0f, 2f, 10f), Vector3.down, speed: 20f);
            Engine.Run(0.3f);
            var puddle = Assert.Single(V1OilStain.instances);
            Assert.Equal(1, enemy.GetBuffCount(V1Gasoline.soaked));
            // The blast is centred 3.5 further along z than the enemy and has radius 2.5. It
            // reaches the puddle but not the enemy, so the enemy can only catch fire from the
            // puddle.
            new ServerBlast { attacker = world.V1.networkIdentity.netId, position = new Vector3(0f, 0.5f, 13.5f), radius = 2.5f, damage = 1f }.Send(NetworkDestination.Server);
            // The oil is lit by the time Send returns; the enemy only starts burning once the
            // puddle burns, after a further step.
            Assert.True(puddle.oil.isIgnited);
            Assert.False(enemy.GetComponent<V1OilBurn>());
            Engine.Run(0.1f);
            Assert.Empty(Engine.Exceptions);
            Assert.True(puddle.burning);
            Assert.True(enemy.GetComponent<V1OilBurn>());
        }

        // ---- Chainsaw ----

        [Fact]
        public void AThrownChainsawFliesHomeAndIsCaughtNearTheHand()
        {
            using var world = new ProjectileWorld();
            // Fired forward from one unit ahead of V1's aim origin.
            var saw = world.Fire(V1Projectiles.chainsaw, world.V1.aimOrigin + Vector3.forward, Vector3.forward);
            Engine.Run(0.5f);
            // After 0.5 s the chainsaw is more than 5 from the hand, so it really flew out.
            Assert.True((saw.transform.position - world.V1.aimOrigin).magnitude > 5f);
            Engine.Run(2.5f);
            Assert.Empty(Engine.Exceptions);
            // Exactly one catch message is sent, with caught set, and the thrown chainsaw is gone.
            Assert.True(Assert.Single(world.Sent<ClientChainsawCaught>()).caught);
            Assert.False(saw);
        }

        [Fact]
        public void AThrownChainsawCutsTheEnemyItPassesOutAndBack()
        {
            using var world = new ProjectileWorld();
            // The enemy stands 6 ahead, in the path both out and back.
            var enemy = world.Enemy(world.V1.aimOrigin + Vector3.forward * 6f);
            var saw = world.Fire(V1Projectiles.chainsaw, world.V1.aimOrigin + Vector3.forward, Vector3.forward, damage: 10f);
            // Going out, the blade overlaps the enemy for some steps, within one reset interval: one cut.
            Engine.Run(0.5f);
            Assert.Equal(10f, ProjectileWorld.Lost(enemy), 3);
            // On the way back it cuts again, so over the whole flight the enemy loses at least
            // twice the damage.
            Engine.Run(2.5f);
            Assert.False(saw);
            Assert.True(ProjectileWorld.Lost(enemy) >= 20f);
        }

        [Fact]
        public void APunchedChainsawIsRelaunchedFromTheHand()
        {
            using var world = new ProjectileWorld();
            // The chainsaw is fired forward; after 0.3 s the reflect message is sent at its
            // current position.
            var saw = world.Fire(V1Projectiles.chainsaw, world.V1.aimOrigin + Vector3.forward, Vector3.forward);
            Engine.Run(0.3f);
            // A Feedbacker reflect of radius 3 around the chainsaw, aimed along +x.
            new ServerReflectProjectiles
            {
                owner = world.V1.networkIdentity.netId, origin = saw.transform.position, direction = Vector3.right,
                radius = 3f, hitter = ServerReflectProjectiles.Feedbacker,
            }.Send(NetworkDestination.Server);
            // The punch is counted at once, and the chainsaw jumps to V1's aim origin plus K along
            // the new direction.
            Assert.Equal(1, saw.GetComponent<V1ChainsawState>().punches);
            Assert.Equal(world.V1.aimOrigin + Vector3.right * K, saw.transform.position);
            Engine.Run(0.1f);
            // A tenth of a second later it has flown past x 3 along +x.
            Assert.True(saw.transform.position.x > 3f, saw.transform.position.ToString());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AChainsawCutOffFromV1ByAWallBreaksFree()
        {
            using var world = new ProjectileWorld();
            // After 0.4 s the chainsaw is already beyond z 3, where the wall then goes up between
            // it and V1.
            var saw = world.Fire(V1Projectiles.chainsaw, world.V1.aimOrigin + Vector3.forward, Vector3.forward);
            Engine.Run(0.4f);
            world.Wall(new Vector3(0f, 5f, 3f), new Vector3(20f, 10f, 0.5f));
            Engine.Run(0.5f);
            Assert.Empty(Engine.Exceptions);
            // The thrown chainsaw is destroyed, and a freed chainsaw owned by V1 takes its place.
            // It never passed through Keep, so it is found by catalog index here and cleared on
            // Dispose.
            Assert.False(saw);
            var free = ProjectileCatalog.GetProjectileIndex(V1Projectiles.chainsawFree);
            Assert.Contains(Object.FindObjectsOfType<ProjectileController>(), p => p.catalogIndex == free && p.owner == world.V1.gameObject);
        }
    }
}
