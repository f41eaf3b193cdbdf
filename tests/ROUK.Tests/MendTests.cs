/*
 * Checks that V1's pieces take effect in the game: a burn on an enemy, the oil overlay on a soaked
 * body, the pod chosen by the LandingIntroCue setting, and the client messages sent when a magnet
 * sticks, a coin lands, a cannonball hits or a rocket explodes. Most tests spawn V1 with a target,
 * wall or floor through TestWorld and fire a projectile with Fire. They run the engine inside
 * TestWorld.ToClients, which collects the messages of one type sent during that action. Each test
 * then checks both the server-side object and the collected message.
 */
using System.Reflection;
using RoR2;
using RoR2.Projectile;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Survivor;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>Parts that were written and never started, read or sent the right way (issue 8).</summary>
    [Collection("host")]
    public class MendTests
    {
        /// <summary>
        /// xUnit runs this constructor before every test in the class.
        /// </summary>
        public MendTests() => PluginHost.Start();

        /// <summary>
        /// A monster spawns 10 m along z, then one step runs before the test uses it.
        /// </summary>
        static CharacterBody Beetle()
        {
            var body = TestWorld.Monster(new Vector3(0f, 0f, 10f));
            Engine.Step();
            return body;
        }

        // A projectile fired by V1 through the projectile manager, as its guns do: from a metre up, forward.
        static GameObject Fire(GameObject prefab, CharacterBody v1)
        {
            // Damage comes from V1's own damage stat, so hits scale the way V1's shots do.
            return TestWorld.Launch(new FireProjectileInfo
            {
                projectilePrefab = prefab, owner = v1.gameObject, damage = v1.damage,
                position = Vector3.up, rotation = Quaternion.LookRotation(Vector3.forward),
            });
        }

        [Fact]
        public void V1sBurnOnAnEnemyIsSentToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            var beetle = Beetle();
            // The beetle is soaked first. Igniting it must then send exactly one ClientBurnFx
            // naming it.
            V1Gasoline.Soak(beetle);

            var sent = TestWorld.ToClients<ClientBurnFx>(() => V1Gasoline.IgniteBody(v1.gameObject, beetle));

            Assert.Equal(beetle.networkIdentity.netId, Assert.Single(sent).victim);
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void ASoakedBodyGetsTheOilOverlay()
        {
            var beetle = Beetle();
            var model = beetle.modelLocator.modelTransform.GetComponent<CharacterModel>();
            // The private overlay array is fetched by reflection once, before soaking. The
            // assertion sees the oil material only if CharacterModel fills this same array in
            // place.
            var overlays = (Material[])typeof(CharacterModel).GetField("currentOverlays", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(model);

            V1Gasoline.Soak(beetle);
            // One step gives the model a frame to rebuild its overlays after the buff lands.
            Engine.Step();

            Assert.Contains(overlays, m => m && m.name == "matV1GasolineOverlay");
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void V1sPodFollowsLandingIntroCue()
        {
            // Exactly one registered body carries V1's body name.
            var body = Assert.Single(R2API.ContentAddition.Bodies, b => b.name == V1Content.BodyName).GetComponent<CharacterBody>();
            // Commando's pod and False Son's pod serve as the two references.
            var dropPod = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion().GetComponent<CharacterBody>().preferredPodPrefab;
            var meteor = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/FalseSon/FalseSonBody.prefab").WaitForCompletion().GetComponent<CharacterBody>().preferredPodPrefab;
            // The setting is saved and restored in finally, so later tests see the value they
            // started with.
            bool was = V1Config.LandingIntroCue.Value;
            try
            {
                V1Config.LandingIntroCue.Value = false;
                // preferredPodPrefab is read after each change, so the body is expected to follow
                // the setting live rather than fix it at load.
                Assert.Same(dropPod, body.preferredPodPrefab);
                V1Config.LandingIntroCue.Value = true;
                Assert.Same(meteor, body.preferredPodPrefab);
            }
            finally { V1Config.LandingIntroCue.Value = was; }
        }

        [Fact]
        public void AMagnetStuckInAWallSendsItsStateToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            // A 4 × 4 × 0.5 m box 5 m ahead stands in the path of a shot fired forward from 1 m
            // up.
            var wall = TestWorld.Box("Block", new Vector3(0f, 1f, 5f), new Vector3(4f, 4f, 0.5f));
            var magnet = Fire(V1Projectiles.magnet, v1);

            // Several state messages may go out, so the test requires at least one from this
            // magnet with a running timer.
            var sent = TestWorld.ToClients<ClientMagnetState>(() => Engine.Run(0.3f));

            Assert.True(magnet.GetComponent<V1Ballistic>().isStuck);
            Assert.Contains(sent, m => m.magnet == magnet.GetComponent<NetworkIdentity>().netId && m.timer > 0f);
            Object.DestroyImmediate(magnet);
            Object.DestroyImmediate(wall);
        }

        [Fact]
        public void ALandingCoinSendsItsDeathToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            // The floor is where the coin lands within the half second.
            var ground = TestWorld.Floor(100f);
            var coin = Fire(V1Projectiles.coin, v1);

            // Exactly one ClientCoinDead is expected, carrying the coin's own net id.
            var sent = TestWorld.ToClients<ClientCoinDead>(() => Engine.Run(0.5f));

            Assert.True(coin.GetComponent<V1Coin>().dead);
            Assert.Equal(coin.GetComponent<NetworkIdentity>().netId, Assert.Single(sent).coin);
            Object.DestroyImmediate(coin);
            Object.DestroyImmediate(ground);
        }

        [Fact]
        public void ACannonballBouncingOffAnEnemySendsItsSoundToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            // This test spawns through TestWorld.Beetle, not the Beetle helper, so no extra step
            // runs before firing.
            var beetle = TestWorld.Beetle(new Vector3(0f, 0f, 10f));
            var ball = Fire(V1Projectiles.cannonball, v1);

            var sent = TestWorld.ToClients<ClientPlaySound>(() => Engine.Run(0.3f));

            // Lost health proves the ball struck the beetle. Exactly one sound message is
            // expected.
            Assert.True(beetle.healthComponent.health < beetle.maxHealth);
            Assert.Equal("ROUK_CannonballHit", Assert.Single(sent).sound);
            Object.DestroyImmediate(ball);
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void ARocketsImpactIsSentToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            var wall = TestWorld.Box("Block", new Vector3(0f, 1f, 5f), new Vector3(4f, 4f, 0.5f));
            var rocket = Fire(V1Projectiles.rocket, v1);

            var sent = TestWorld.ToClients<ClientRocketExploded>(() => Engine.Run(0.5f));

            // The rocket flies at the wall 5 m away, and exactly one explosion message is expected
            // within 0.5 s.
            var blast = Assert.Single(sent);
            Assert.Equal(v1.networkIdentity.netId, blast.owner);
            Assert.False(blast.harmful);   // no enemy and no oil: the harmless burst
            Object.DestroyImmediate(rocket);
            Object.DestroyImmediate(wall);
        }
    }
}
