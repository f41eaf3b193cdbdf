using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API.Networking;
using R2API.Networking.Interfaces;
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
        public MendTests() => PluginHost.Start();

        // The messages of one kind that reached the clients' side while the action ran.
        static List<T> ToClients<T>(Action action) where T : INetMessage
        {
            var got = new List<T>();
            Action<INetMessage, NetworkDestination> on = (m, to) => { if (m is T t && to == NetworkDestination.Clients) got.Add(t); };
            NetworkingAPI.Received += on;
            try { action(); } finally { NetworkingAPI.Received -= on; }
            return got;
        }

        static CharacterBody Beetle()
        {
            var go = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab").WaitForCompletion(), new Vector3(0f, 0f, 10f), Quaternion.identity);
            go.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            Engine.Step();
            return go.GetComponent<CharacterBody>();
        }

        // A projectile fired by V1 through the projectile manager, as its guns do: from a metre up, forward.
        static GameObject Fire(GameObject prefab, CharacterBody v1)
        {
            var before = Object.FindObjectsOfType<ProjectileController>();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab, owner = v1.gameObject, damage = v1.damage,
                position = Vector3.up, rotation = Quaternion.LookRotation(Vector3.forward),
            });
            return Object.FindObjectsOfType<ProjectileController>().Except(before).Single().gameObject;
        }

        // A box of the world's layer.
        static GameObject Block(Vector3 at, Vector3 size)
        {
            var go = new GameObject("Block") { layer = LayerIndex.world.intVal };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        [Fact]
        public void V1sBurnOnAnEnemyIsSentToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            var beetle = Beetle();
            V1Gasoline.Soak(beetle);

            var sent = ToClients<ClientBurnFx>(() => V1Gasoline.IgniteBody(v1.gameObject, beetle));

            Assert.Equal(beetle.networkIdentity.netId, Assert.Single(sent).victim);
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void ASoakedBodyGetsTheOilOverlay()
        {
            var beetle = Beetle();
            var model = beetle.modelLocator.modelTransform.GetComponent<CharacterModel>();
            var overlays = (Material[])typeof(CharacterModel).GetField("currentOverlays", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(model);

            V1Gasoline.Soak(beetle);
            Engine.Step();

            Assert.Contains(overlays, m => m && m.name == "matV1GasolineOverlay");
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void V1sPodFollowsLandingIntroCue()
        {
            var body = Assert.Single(R2API.ContentAddition.Bodies, b => b.name == V1Content.BodyName).GetComponent<CharacterBody>();
            var dropPod = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion().GetComponent<CharacterBody>().preferredPodPrefab;
            var meteor = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/FalseSon/FalseSonBody.prefab").WaitForCompletion().GetComponent<CharacterBody>().preferredPodPrefab;
            bool was = V1Config.LandingIntroCue.Value;
            try
            {
                V1Config.LandingIntroCue.Value = false;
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
            var wall = Block(new Vector3(0f, 1f, 5f), new Vector3(4f, 4f, 0.5f));
            var magnet = Fire(V1Projectiles.magnet, v1);

            var sent = ToClients<ClientMagnetState>(() => Engine.Run(0.3f));

            Assert.True(magnet.GetComponent<V1Ballistic>().isStuck);
            Assert.Contains(sent, m => m.magnet == magnet.GetComponent<NetworkIdentity>().netId && m.timer > 0f);
            Object.DestroyImmediate(magnet);
            Object.DestroyImmediate(wall);
        }

        [Fact]
        public void ALandingCoinSendsItsDeathToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            var ground = Block(new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            var coin = Fire(V1Projectiles.coin, v1);

            var sent = ToClients<ClientCoinDead>(() => Engine.Run(0.5f));

            Assert.True(coin.GetComponent<V1Coin>().dead);
            Assert.Equal(coin.GetComponent<NetworkIdentity>().netId, Assert.Single(sent).coin);
            Object.DestroyImmediate(coin);
            Object.DestroyImmediate(ground);
        }

        [Fact]
        public void ACannonballBouncingOffAnEnemySendsItsSoundToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            var beetle = Beetle();
            var hurt = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hurt.transform.SetParent(beetle.transform, false);
            hurt.AddComponent<SphereCollider>().radius = 1.5f;
            hurt.AddComponent<HurtBox>().healthComponent = beetle.healthComponent;
            var ball = Fire(V1Projectiles.cannonball, v1);

            var sent = ToClients<ClientPlaySound>(() => Engine.Run(0.3f));

            Assert.True(beetle.healthComponent.health < beetle.maxHealth);
            Assert.Equal("ROUK_CannonballHit", Assert.Single(sent).sound);
            Object.DestroyImmediate(ball);
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void ARocketsImpactIsSentToTheClients()
        {
            var v1 = PluginHost.SpawnV1();
            var rocket = Fire(V1Projectiles.rocket, v1);
            var ground = Block(new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            Engine.Step();

            var sent = ToClients<ClientRocketExploded>(() => rocket.GetComponent<V1RocketImpact>().OnProjectileImpact(
                new ProjectileImpactInfo { collider = ground.GetComponent<Collider>(), estimatedPointOfImpact = rocket.transform.position, estimatedImpactNormal = Vector3.up }));

            var blast = Assert.Single(sent);
            Assert.Equal(v1.networkIdentity.netId, blast.owner);
            Assert.False(blast.harmful);   // no enemy and no oil: the harmless burst
            Object.DestroyImmediate(rocket);
            Object.DestroyImmediate(ground);
        }
    }
}
