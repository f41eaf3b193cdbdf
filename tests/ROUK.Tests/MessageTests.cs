/*
 * Round-trips every registered network message through NetworkWriter and NetworkReader by
 * reflection. It then sends single messages as the game does and checks their effects. Most tests
 * open a ProjectileWorld in a using block, which supplies V1, enemies, fired projectiles and
 * records of blasts, effects and arriving messages. Several assertions follow Send directly, so a
 * message to Server or Clients is expected to be handled in this process before Send returns.
 * Engine.Step or Engine.Run is used only where the effect needs frames to pass.
 */
using System;
using System.Linq;
using System.Reflection;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// The network messages NetMessages.Init registers: each survives the wire, and each does its work when it
    /// arrives, sent as the game sends it (to the server or to the clients of this one process).
    /// </summary>
    [Collection("host")]
    public class MessageTests
    {
        /// <summary>
        /// xUnit runs this before every test, as in the other test classes.
        /// </summary>
        public MessageTests() => PluginHost.Start();

        // A distinct value of each field kind the messages carry; the message's own bytes decide the rest.
        static object Value(Type type, int i)
        {
            // Each value is offset by the field's index, so two fields of one type differ and a
            // swapped pair fails the comparison.
            if (type == typeof(NetworkInstanceId)) return new NetworkInstanceId((uint)(100 + i));
            if (type == typeof(Vector3)) return new Vector3(i + 0.5f, -i - 0.25f, 2f * i + 0.125f);
            if (type == typeof(float)) return 1.5f + i;
            if (type == typeof(int)) return 7 + i;
            // This value is above 32 bits, so a ulong cut down to 32 bits on the wire would not
            // compare equal.
            if (type == typeof(ulong)) return 0x1_0000_0003UL + (ulong)i;
            if (type == typeof(byte)) return (byte)(3 + i);
            // A bool field is always set to true, so only a bool that comes back false is caught.
            if (type == typeof(bool)) return true;
            if (type == typeof(string)) return "text" + i;
            // A field kind with no test value fails the whole test here rather than being sent as
            // its default.
            throw new InvalidOperationException("no test value for a field of type " + type);
        }

        [Fact]
        public void EveryRegisteredMessageSurvivesSerializationUnchanged()
        {
            // The count of registered message types is fixed at 33, so adding or removing a
            // message changes this assertion.
            Assert.Equal(33, NetworkingAPI.RegisteredMessageTypes.Count);
            foreach (var type in NetworkingAPI.RegisteredMessageTypes)
            {
                // Public and private instance fields are all filled and compared, so any field
                // that Serialize does not write comes back as its default and fails.
                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Activator needs each message type to have a parameterless constructor.
                var sent = (INetMessage)Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(sent, Value(fields[i].FieldType, i));
                var writer = new NetworkWriter();
                sent.Serialize(writer);
                var bytes = writer.ToArray();
                var reader = new NetworkReader(bytes);
                var received = (INetMessage)Activator.CreateInstance(type);
                received.Deserialize(reader);
                // If Deserialize reads fewer bytes than Serialize wrote, the two sides disagree on
                // the layout even when the fields match.
                Assert.True(bytes.Length == reader.Position, type.Name + " left bytes unread");
                foreach (var field in fields)
                    Assert.True(Equals(field.GetValue(sent), field.GetValue(received)), type.Name + "." + field.Name + " changed on the wire");
            }
        }

        [Theory]
        [InlineData(BlastEffects.Small, true)]
        [InlineData(BlastEffects.None, false)]
        public void ServerBlastFiresTheBlastAsItsSenderAndSpawnsTheEffectOfItsId(byte effect, bool spawns)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 10f));
            // The blast centre at z = 12 lies 2 m from the enemy at z = 10, inside the 4 m radius.
            // The attacker must resolve from the net id to V1.
            new ServerBlast { attacker = world.V1.networkIdentity.netId, position = new Vector3(0f, 1f, 12f), radius = 4f, damage = 25f, procCoefficient = 1f, effect = effect }
                .Send(NetworkDestination.Server);
            var blast = Assert.Single(world.Blasts);
            Assert.Same(world.V1.gameObject, blast.attacker);
            Assert.Equal(TeamIndex.Player, blast.teamIndex);
            Assert.Equal(4f, blast.radius);
            // The enemy loses exactly the 25 damage carried in the message, to 2 decimals.
            Assert.Equal(25f, ProjectileWorld.Lost(enemy), 2);
            // Small spawns only UkEffects.explosion. None spawns no effect at all.
            Assert.Equal(spawns, world.Effects.Contains(UkEffects.explosion));
            Assert.Equal(spawns ? 1 : 0, world.Effects.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServerDestroyProjectileIsHonouredOnlyFromTheProjectilesOwner(bool fromOwner)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(5f, 1f, 0f));
            // A zero speed keeps the coin in place for the request.
            var coin = world.Fire(V1Projectiles.coin, new Vector3(0f, 5f, 0f), Vector3.forward, speed: 0f);
            new ServerDestroyProjectile
            {
                // The row picks whose net id asks for the destroy: V1, who owns the coin, or the
                // enemy.
                requester = (fromOwner ? world.V1 : enemy).networkIdentity.netId,
                projectile = coin.GetComponent<NetworkIdentity>().netId,
            }.Send(NetworkDestination.Server);
            // Unity's Destroy takes effect at the end of the frame, so one step runs before the
            // destroyed object tests false.
            Engine.Step();
            Assert.Equal(!fromOwner, (bool)coin);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServerShootEnemyProjectileDestroysOnlyAnotherTeamsProjectile(bool enemysOwn)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(5f, 1f, 0f));
            // With a null owner the shot takes world.Fire's default owner. Only the enemy-owned
            // shot is expected to be destroyed.
            var shot = world.Fire(V1Projectiles.coin, new Vector3(0f, 5f, 0f), Vector3.forward, speed: 0f, owner: enemysOwn ? enemy.gameObject : null);
            new ServerShootEnemyProjectile { requester = world.V1.networkIdentity.netId, projectile = shot.GetComponent<NetworkIdentity>().netId }
                .Send(NetworkDestination.Server);
            Engine.Step();
            Assert.Equal(!enemysOwn, (bool)shot);
        }

        [Fact]
        public void ServerTimedBuffGivesTheTargetTheBuffForItsDuration()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 5f));
            new ServerTimedBuff { target = enemy.networkIdentity.netId, buffIndex = (int)V1Gasoline.soaked.buffIndex, duration = 1f }
                .Send(NetworkDestination.Server);
            // The buff is present as soon as Send returns.
            Assert.Equal(1, enemy.GetBuffCount(V1Gasoline.soaked));
            // 1.1 s covers the 1 s duration with a small margin, after which the buff must be
            // gone.
            Engine.Run(1.1f);
            Assert.Equal(0, enemy.GetBuffCount(V1Gasoline.soaked));
        }

        [Theory]
        [InlineData(0.25f, 0.75f)]
        [InlineData(0f, 1f)]
        public void ServerSelfDamageTakesItsShareOfFullHealthThroughArmor(float fraction, float left)
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 5f), health: 200f);
            enemy.baseArmor = 100f;
            // RecalculateStats makes the 100 base armor part of the enemy's live stats before the
            // damage arrives.
            enemy.RecalculateStats();
            new ServerSelfDamage { target = enemy.networkIdentity.netId, fraction = fraction, position = enemy.corePosition }
                .Send(NetworkDestination.Server);
            // Worked value: 0.25 of the 200 full health is 50, leaving 150 even with 100 armor. A
            // fraction of 0 leaves all 200.
            Assert.Equal(200f * left, enemy.healthComponent.health, 2);
        }

        [Fact]
        public void ServerHealHealsAShareOfFullHealth()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var enemy = world.Enemy(new Vector3(0f, 1f, 5f), health: 200f);
            enemy.healthComponent.health = 50f;
            new ServerHeal { target = enemy.networkIdentity.netId, fraction = 0.25f }.Send(NetworkDestination.Server);
            // Worked value: 50 plus 0.25 × 200 gives 100.
            Assert.Equal(100f, enemy.healthComponent.health, 2);
        }

        [Fact]
        public void ServerReflectProjectilesParriesV1sSawAndSendsAnEnemyShotBackAsV1sCrit()
        {
            using var world = new ProjectileWorld();
            var enemy = world.Enemy(new Vector3(0f, 1f, 40f));
            var grenade = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion();
            // An enemy-owned grenade and V1's saw are placed at rest beside the reflect origin at
            // (0, 2, 3), inside the 3 m radius.
            var shot = world.Fire(grenade, new Vector3(0f, 2f, 3f), Vector3.back, speed: 0f, damage: 5f, owner: enemy.gameObject);
            var saw = world.Fire(V1Projectiles.saw, new Vector3(1f, 2f, 3f), Vector3.right, speed: 0f, damage: 4f);
            // V1's health is lowered to 10 so the heal from the parry can be measured.
            world.V1.healthComponent.health = 10f;
            new ServerReflectProjectiles
            {
                owner = world.V1.networkIdentity.netId, origin = new Vector3(0f, 2f, 3f), direction = Vector3.forward,
                radius = 3f, hitter = ServerReflectProjectiles.Feedbacker,
            }.Send(NetworkDestination.Server);
            // The saw's damage doubles from 4 to 8 as soon as the message is handled.
            Assert.Equal(8f, saw.GetComponent<ProjectileDamage>().damage);
            Engine.Run(0.5f);   // the enemy shot is sent back once the hit-stop ends
            Assert.Empty(Engine.Exceptions);
            // The grenade itself is destroyed. A new projectile with the grenade's catalog index
            // takes its place, owned by V1.
            Assert.False(shot);
            var back = Object.FindObjectsOfType<ProjectileController>().Single(p => p.catalogIndex == ProjectileCatalog.GetProjectileIndex(grenade));
            Assert.Same(world.V1.gameObject, back.owner);
            Assert.True(back.GetComponent<ProjectileDamage>().crit);
            // The expected damage is V1's damage × 8 × the configured DamageScale.
            Assert.Equal(world.V1.damage * 8f * V1Config.DamageScale.Value, back.GetComponent<ProjectileDamage>().damage, 2);
            // The parry must heal V1 by at least 30% of max health.
            Assert.True(world.V1.healthComponent.health >= 10f + 0.3f * world.V1.maxHealth);
            Assert.Single(world.Sent<ClientParried>());
        }

        [Fact]
        public void ServerPullBodyPullsTheTargetToThePuller()
        {
            using var world = new ProjectileWorld();
            var enemy = world.Enemy(new Vector3(0f, 2f, 12f));
            // The enemy starts 12 m ahead, pulled at 30 m/s.
            new ServerPullBody { puller = world.V1.networkIdentity.netId, target = enemy.networkIdentity.netId, speed = 30f }
                .Send(NetworkDestination.Server);
            Assert.True(enemy.GetComponent<WhiplashPulled>().enabled);
            Engine.Run(0.2f);
            // At 30 m/s, 0.2 s would move the enemy up to 6 m. The test asks for more than 3 m,
            // ending below z = 9.
            Assert.True(enemy.transform.position.z < 9f, enemy.transform.position.ToString());
        }

        [Fact]
        public void ServerCoinBounceSendsALandedCoinUpAgain()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            // A slow coin from 2 m up is expected to have landed and be dead after 0.6 s.
            var coin = world.Fire(V1Projectiles.coin, new Vector3(0f, 2f, 0f), Vector3.forward, speed: 2f);
            Engine.Run(0.6f);
            Assert.True(coin.GetComponent<V1Coin>().dead);
            // The bounce sets the coin's position and velocity directly, even though it is already
            // dead.
            new ServerCoinBounce { coin = coin.GetComponent<NetworkIdentity>().netId, position = new Vector3(3f, 1f, 3f), velocity = Vector3.up * 10f }
                .Send(NetworkDestination.Server);
            Engine.Run(0.1f);
            // X stays at 3, while 10 m/s upward for 0.1 s must lift the coin above 1.5 m.
            Assert.Equal(3f, coin.transform.position.x, 3);
            Assert.True(coin.transform.position.y > 1.5f, coin.transform.position.ToString());
        }

        [Fact]
        public void ServerHookCannonballHoldsTheBallThenThrowsIt()
        {
            using var world = new ProjectileWorld(new Vector3(0f, 0f, -80f));
            var ball = world.Fire(V1Projectiles.cannonball, new Vector3(0f, 3f, 0f), Vector3.forward, speed: 10f);
            var id = ball.GetComponent<NetworkIdentity>().netId;
            var held = new Vector3(2f, 4f, 2f);
            // With hold set, the ball must sit exactly at the held point after 0.5 s, despite its
            // 10 m/s launch.
            new ServerHookCannonball { ball = id, hold = true, position = held }.Send(NetworkDestination.Server);
            Engine.Run(0.5f);
            Assert.Equal(held, ball.transform.position);
            // Releasing gives 20 m/s along x. From x = 2, the ball must pass x = 3 within 0.1 s.
            new ServerHookCannonball { ball = id, hold = false, position = held, velocity = Vector3.right * 20f }.Send(NetworkDestination.Server);
            Engine.Run(0.1f);
            Assert.True(ball.transform.position.x > 3f, ball.transform.position.ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServerLuminousChargeAddsAStackOnlyWhileTheItemIsHeld(bool held)
        {
            using var world = new ProjectileWorld();
            // The item goes into the master's inventory, one stack.
            if (held) world.V1.master.inventory.GiveItemPermanent(DLC2Content.Items.IncreasePrimaryDamage);
            new ServerLuminousCharge { body = world.V1.networkIdentity.netId }.Send(NetworkDestination.Server);
            Assert.Equal(held ? 1 : 0, world.V1.GetBuffCount(DLC2Content.Buffs.IncreasePrimaryDamageBuff));
        }

        [Theory]
        [InlineData(nameof(SyncWeaponVisual))]
        [InlineData(nameof(SyncHookVisual))]
        [InlineData(nameof(SyncMoveState))]
        public void TheHostRelaysASyncMessageToEveryClient(string which)
        {
            using var world = new ProjectileWorld();
            var body = world.V1.networkIdentity.netId;
            // One message of the row's type is built, each naming V1 as its body.
            INetMessage sent = which switch
            {
                nameof(SyncWeaponVisual) => new SyncWeaponVisual { body = body, weaponIndex = 2 },
                nameof(SyncHookVisual) => new SyncHookVisual { body = body, state = 3, point = Vector3.one },
                _ => new SyncMoveState { body = body, flags = 5 },
            };
            sent.Send(NetworkDestination.Server);
            var arrived = world.Messages.Where(m => m.GetType() == sent.GetType()).ToList();
            Assert.Equal(2, arrived.Count);   // at the host, and relayed from there
            // The relayed flag and body are read by name through GetField, so each of these three
            // types needs public fields with exactly those names.
            var relayed = Assert.Single(arrived, m => (bool)m.GetType().GetField("relayed").GetValue(m));
            Assert.Equal(body, relayed.GetType().GetField("body").GetValue(relayed));
        }

        [Fact]
        public void ClientRocketExplodedNearItsOwnerRocketJumpsHim()
        {
            using var world = new ProjectileWorld();
            var motor = world.V1.GetComponent<V1Motor>();
            // The rocket-jump count before the explosion, so exactly one more can be checked.
            int jumps = motor.rocketJumps;
            // The blast is 2 m in front of V1's core, inside its 6 m radius. Even as a harmless
            // burst it must launch V1 upward faster than 5 m/s.
            new ClientRocketExploded { owner = world.V1.networkIdentity.netId, position = world.V1.corePosition + Vector3.forward * 2f, radius = 6f, harmful = false }
                .Send(NetworkDestination.Clients);
            Assert.Equal(jumps + 1, motor.rocketJumps);
            Assert.True(world.V1.characterMotor.velocity.y > 5f);
        }
    }
}
