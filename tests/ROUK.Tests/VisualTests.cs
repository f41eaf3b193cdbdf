/*
 * Visual tests run V1 as the local player inside a run, with a floor, the run's camera rig and the
 * HUD. They drive keys, input and engine steps, then check camera parameters, HUD elements,
 * recorded command buffers and spawned effect objects. The constructor saves the screen-shake
 * setting and Dispose restores it. Dispose also destroys everything registered through Keep, ends
 * the run, and fails the test if the engine logged any exception. Tests that change other settings
 * or debug hooks put them back in finally blocks, so the shared host stays consistent for the next
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rebindables;
using RoR2;
using RoR2.PostProcess;
using RoR2.Projectile;
using RoR2.UI;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Style;
using ROUK.Survivor;
using ROUK.Visuals;
using ROUK.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// The local V1's camera, HUD and effects: V1 spawned as the local player in a run, with the
    /// run's camera rig and the game's HUD on him, and a floor. The view model, the blood and the effect prefabs
    /// come from the other game's stand-in install.
    /// </summary>
    [Collection("host")]
    public class VisualTests : IDisposable
    {
        /// <summary>
        /// Every object passed through Keep is destroyed in Dispose, so scenery and monsters never
        /// leak into the next test.
        /// </summary>
        readonly Made made = new Made();
        readonly CharacterBody v1;
        readonly Camera camera;
        readonly HUD hud;
        /// <summary>
        /// The screen-shake setting as it was at the start, put back in Dispose because one test
        /// changes it.
        /// </summary>
        readonly float shake;

        public VisualTests()
        {
            PluginHost.Start();
            shake = V1Config.ScreenShake.Value;
            Keep(TestWorld.Floor());
            Keep(new GameObject("Run").AddComponent<Run>());
            v1 = PluginHost.SpawnV1();
            // 0.2 seconds gives the camera rig and HUD time to attach to V1 before they are looked
            // up.
            Engine.Run(0.2f);
            camera = Object.FindObjectOfType<CameraRigController>().sceneCam;
            // Single fails if no HUD targets V1, or if more than one does.
            hud = HUD.readOnlyInstanceList.Single(h => h.targetBodyObject == v1.gameObject);
        }

        T Keep<T>(T o) where T : Object => made.Keep(o);

        public void Dispose()
        {
            made.DestroyAll();
            TestWorld.EndRun();
            V1Config.ScreenShake.Value = shake;
            // A last step after cleanup lets destruction callbacks run, so exceptions thrown
            // during teardown are caught by the assert.
            Engine.Step();
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// The property is looked up on every access, and always on the v1 field. It never follows
        /// a body made by Respawn.
        /// </summary>
        CameraTargetParams View => v1.GetComponent<CameraTargetParams>();

        // V1 spawned again, the run's camera rig on him.
        CharacterBody Respawn()
        {
            // He is spawned two units up so he lands on the floor. Half a second lets the view
            // model and the camera rig settle on him.
            var body = PluginHost.SpawnV1(new Vector3(0f, 2f, 0f));
            Engine.Run(0.5f);
            return body;
        }

        [Fact]
        public void TheCameraKeySwitchesV1BetweenFirstAndThirdPerson()
        {
            var fp = v1.GetComponent<V1FirstPerson>();
            // V1 begins in first person.
            Assert.True(View.currentCameraParamsData.isFirstPerson.value);

            TestWorld.Key(V1Keybinds.ToggleCamera);
            Engine.Run(0.3f);
            Assert.True(fp.thirdPerson);
            Assert.False(View.currentCameraParamsData.isFirstPerson.value);
            // In third person the ideal camera position sits behind him, at a negative local z.
            Assert.True(View.currentCameraParamsData.idealLocalCameraPos.value.z < 0f);
            TestWorld.Key(V1Keybinds.ToggleCamera);
            Engine.Run(0.3f);
            Assert.False(fp.thirdPerson);
            Assert.True(View.currentCameraParamsData.isFirstPerson.value);
        }

        [Fact]
        public void StrafingRollsTheViewZoomNarrowsItAndSlidingLowersIt()
        {
            var fp = v1.GetComponent<V1FirstPerson>();
            var pivot = View.cameraPivotTransform.localPosition;
            var standing = v1.GetComponent<CapsuleCollider>().height;
            // Holding a right strafe for 30 frames lets the tilt reach its full -1.
            for (int i = 0; i < 30; i++) { v1.inputBank.moveVector = Vector3.right; Engine.Step(); }
            Assert.Equal(-1f, fp.tilt, 2);

            // The roll goes on the scene camera's view as it renders, and comes off after.
            Matrix4x4 during = default;
            // onPreCull fires for every camera, so only the scene camera's matrix is kept. That
            // matrix is the one it holds while rendering.
            Camera.CameraCallback look = cam => { if (cam == camera) during = cam.worldToCameraMatrix; };
            Camera.onPreCull += look;
            try { camera.Render(); }
            finally { Camera.onPreCull -= look; }
            // Up maps the unit up point and the origin through the inverse view and subtracts
            // them, which gives the camera's world up direction without translation.
            Vector3 Up(Matrix4x4 view) => view.inverse.MultiplyPoint(Vector3.up) - view.inverse.MultiplyPoint(Vector3.zero);
            // Full tilt should give about 1 degree of roll while rendering. Afterwards the
            // matrix's up matches the transform's up again, so the roll never stays on the camera.
            Assert.InRange(Vector3.Angle(Up(during), Up(camera.worldToCameraMatrix)), 0.9f, 1.1f);
            Assert.Equal(0f, Vector3.Angle(Up(camera.worldToCameraMatrix), camera.transform.up), 3);

            // Full zoom should divide the configured field of view by 3; 90 would become 30.
            v1.GetComponent<V1WeaponController>().zoomAmount = 1f;
            Engine.Run(0.3f);
            Assert.Equal(V1Config.Fov.Value / 3f, View.currentCameraParamsData.fov.value, 1);

            // The slide key is held for 20 forward frames and released in finally. The pivot
            // should drop by half the standing capsule height.
            RebindAPI.SetHeld(V1Keybinds.Slide, true);
            try { for (int i = 0; i < 20; i++) { v1.inputBank.moveVector = Vector3.forward; Engine.Step(); } }
            finally { RebindAPI.SetHeld(V1Keybinds.Slide, false); }
            Assert.Equal(pivot.y - standing * 0.5f, View.cameraPivotTransform.localPosition.y, 2);
        }

        [Fact]
        public void TheArmIconBesideTheHealthBarEmptiesOnAPunchAndFillsAgain()
        {
            // The icon is a child of the game's health bar named V1ArmIcon, with a Fill image that
            // tracks the arm's cooldown.
            var icon = hud.healthBar.transform.Find("V1ArmIcon");
            Assert.NotNull(icon);
            var fill = icon.Find("Fill").GetComponent<Image>();
            Assert.Equal(1f, fill.fillAmount);
            // The other game's icon of the arm worn.
            Assert.Equal("ArmFeedbacker", fill.sprite.name);

            TestWorld.Key(V1Keybinds.Punch);
            // Right after a punch the fill is at most half, and three seconds are enough for it to
            // fill back to 1.
            Assert.InRange(fill.fillAmount, 0f, 0.5f);
            Engine.Run(3f);
            Assert.Equal(1f, fill.fillAmount);
        }

        [Theory]
        [InlineData("V1BloodHealing", 12.341f, "12.35", "100.00")]
        [InlineData("V1BloodHealing", 12.5f, "12.50", "100.00")]
        [InlineData("V1BloodDamage", 12.341f, "13", "100")]
        public void WithBloodHealingTheHealthBarReadsToTheHundredth(string passive, float health, string current, string full)
        {
            var bar = hud.healthBar;
            v1.GetComponent<SkillLocator>().FindSkill(V1BloodPassives.SlotName)
                .SetBaseSkill(ContentAddition.SkillDefs.Single(d => d.skillName == passive));
            // Regen is zeroed and stats are dirtied so the set health stays put. Health is set
            // again after the first step because the recalculation can change it. With blood
            // healing, 12.341 reads 12.35, rounded up to the hundredth; with another passive it
            // reads 13, rounded up to a whole number.
            v1.healthComponent.health = health;
            v1.GetComponent<CharacterBody>().baseRegen = v1.GetComponent<CharacterBody>().levelRegen = 0f;
            v1.GetComponent<CharacterBody>().MarkAllStatsDirty();
            Engine.Step();
            v1.healthComponent.health = health;
            Engine.Step();

            Assert.Equal(current, bar.currentHealthText.text);
            Assert.Equal(full, bar.fullHealthText.text);
        }

        /// <summary>
        /// Reflection reads two private fields: the command buffer the Sobel pass fills, and the
        /// command list that buffer keeps. Together they show which commands were recorded.
        /// </summary>
        static readonly FieldInfo sobelBuffer = typeof(SobelCommandBuffer).GetField("sobelCommandBuffer", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo commands = typeof(CommandBuffer).GetField("commands", BindingFlags.Instance | BindingFlags.NonPublic);

        [Theory]
        [InlineData(false, 4f)]
        [InlineData(true, 1f)]
        public void InFirstPersonTheOutlinePassReadsDepthNearer(bool thirdPerson, float scale)
        {
            if (thirdPerson) { TestWorld.Key(V1Keybinds.ToggleCamera); Engine.Run(0.3f); }
            var sobel = camera.gameObject.AddComponent<SobelCommandBuffer>();
            camera.Render();

            // Each recorded command comes back as a (name, args) tuple.
            var list = ((System.Collections.IEnumerable)commands.GetValue(sobelBuffer.GetValue(sobel))).Cast<object>()
                .Select(c => ((string command, object[] args))c).ToList();
            // In first person the blit is wrapped in two SetGlobalVector calls, and the first
            // vector set is the second divided by 4. In third person only the plain blit and its
            // target commands are recorded.
            Assert.Equal(scale == 1f ? new[] { "Blit", "SetGlobalTexture", "SetRenderTarget" }
                : new[] { "SetGlobalVector", "Blit", "SetGlobalVector", "SetGlobalTexture", "SetRenderTarget" }, list.Select(c => c.command));
            if (scale != 1f) Assert.Equal((Vector4)list[2].args[1] / scale, (Vector4)list[0].args[1]);
        }

        [Theory]
        [InlineData(2f, 1f, false, 100f, 1.5f)]     // point blank
        [InlineData(20f, 1f, false, 100f, 0.25f)]
        [InlineData(90f, 1f, false, 100f, 0f)]      // past 85: nothing
        [InlineData(2f, 1f, true, 100f, 0.375f)]    // a harmless blast shakes a quarter
        [InlineData(20f, 1f, false, 50f, 0.125f)]   // the setting halves it
        public void AnExplosionShakesTheCameraByItsDistanceAndTheSetting(float range, float size, bool harmless, float setting, float amount)
        {
            // The rows trace as follows. 2 units away gives 1.5 and 20 units gives 0.25, and past
            // 85 there is no shake. A harmless blast gives a quarter (1.5 × 0.25 = 0.375), and a
            // setting of 50 halves 0.25 to 0.125.
            V1Config.ScreenShake.Value = setting;
            var shakes = new List<float>();
            // debugShake collects each shake amount. It is cleared in finally so other tests are
            // unaffected.
            V1CameraShake.debugShake = shakes.Add;
            try { V1CameraShake.FromExplosion(camera.transform.position + Vector3.forward * range * V1Motor.Scale, size, harmless); }
            finally { V1CameraShake.debugShake = null; }
            // DefaultIfEmpty reads no shake as 0, and Single fails if more than one shake was
            // sent.
            Assert.Equal(amount, shakes.DefaultIfEmpty(0f).Single(), 3);
        }

        [Fact]
        public void AV1HitThrowsBloodToEveryClient()
        {
            var beetle = TestWorld.Monster(new Vector3(0f, 2f, 5f));
            Keep(beetle.gameObject);
            Engine.Step();
            // ToClients collects the ClientBlood messages sent while the two hits run.
            var sent = TestWorld.ToClients<ClientBlood>(() =>
            {
                beetle.healthComponent.TakeDamage(new DamageInfo { attacker = v1.gameObject, inflictor = v1.gameObject, damage = 1f, position = beetle.corePosition });
                beetle.healthComponent.TakeDamage(new DamageInfo { attacker = v1.gameObject, inflictor = v1.gameObject, damage = 1000f, position = beetle.corePosition });
            });
            // The 1-damage hit sends small gore with no death sets. The 1000-damage kill sends
            // body gore and one death set.
            Assert.Equal(new[] { (byte)UkGore.Small, (byte)UkGore.Body }, sent.Select(m => m.hitGore));
            Assert.Equal(new byte[] { 0, 1 }, sent.Select(m => m.deathSets));
        }

        [Fact]
        public void TheViewModelShowsTheDrawnGunSwitchesWithTheWeaponKeysAndShowsItsScreen()
        {
            var settings = new GunSettings();
            // Turning progression off and saving a loadout of 0,0,0 fixes the starting weapons.
            // GunSettings saves these settings so Restore can put them back.
            V1Config.WeaponProgression.Value = false;
            V1Config.SavedLoadout.Value = "0,0,0";
            try
            {
                var body = Respawn();
                var vm = body.GetComponent<V1FirstPerson>().viewModel;
                Assert.NotNull(vm);
                var weapons = body.GetComponent<V1WeaponController>();
                // Shown finds the single transform parented under Guns in the view model camera,
                // so Assert.Single fails if two guns show at once.
                GameObject Shown() => Assert.Single(vm.vmCamera.GetComponentsInChildren<Transform>(), t => t.parent && t.parent.name == "Guns").gameObject;
                Assert.Same(weapons.active, vm.DebugShown);
                Assert.Equal("Revolver Pierce(Clone)", Shown().name);
                // The revolver's battery monitor, full, in the variation's colour.
                var block = new MaterialPropertyBlock();
                Shown().GetComponentInChildren<MeshRenderer>().GetPropertyBlock(block);
                // The screen colour sits in a MaterialPropertyBlock, so it is read from the
                // renderer's block, not its material. Variation 0's colour is expected.
                Assert.Equal(V1WeaponScreens.variantColors[0], block.GetColor("_Color"));

                // Pressing the second weapon key, then half a second for the swap.
                TestWorld.Key(V1Keybinds.Weapons[1]);
                Engine.Run(0.5f);
                Assert.Equal(WeaponType.Shotgun, vm.DebugShown.type);
                Assert.Same(weapons.active, vm.DebugShown);
                Assert.StartsWith("Shotgun", Shown().name);
            }
            finally { settings.Restore(); }
        }

        [Fact]
        public void V1WearsTheOtherGamesModelInTheRunAndTheLobbyWithItsV2SkinAndLeavesParticlesAsHeMoves()
        {
            var model = v1.GetComponent<ModelLocator>().modelBaseTransform.Find("mdlV1");
            // Inactive children are included in the search so that activeSelf is a real check.
            Assert.True(model.GetComponentsInChildren<Transform>(true).Single(t => t.name == "StandardRevolver_NewArm").gameObject.activeSelf);
            Texture Skin() => model.Find("v1").GetComponent<Renderer>().sharedMaterial.mainTexture;
            Assert.Equal("v1colour_tex", Skin().name);
            // Setting skinIndex should swap the texture within one step.
            v1.skinIndex = (int)V1Skins.V2;
            Engine.Step();
            Assert.Equal("v2colour_tex 1", Skin().name);

            RebindAPI.SetHeld(V1Keybinds.Slide, true);
            try { for (int i = 0; i < 5; i++) { v1.inputBank.moveVector = Vector3.forward; Engine.Step(); } }
            finally { RebindAPI.SetHeld(V1Keybinds.Slide, false); }
            // Five sliding frames should leave a playing slide particle.
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "SlideParticle(Clone)" && p.isPlaying);

            // The run ends so the lobby can show the survivor display. There, the other game's
            // model is a clone of v1_combined under V1DisplayHolder.
            TestWorld.EndRun();
            var display = TestWorld.Lobby(V1Content.survivorDef).GetComponentInChildren<V1DisplaySwap>();
            Assert.NotNull(display.transform.Find("V1DisplayHolder/v1_combined(Clone)"));
        }

        [Fact]
        public void V1sShotsHitsBlastsAndBurnsShowTheOtherGamesEffects()
        {
            var shakes = new List<float>();
            V1CameraShake.debugShake = shakes.Add;
            float chance = V1Config.BloodstainChance.Value;
            // A bloodstain chance of 100 makes every splash leave a stain, so the count must grow.
            // The chance and the shake hook are restored in finally.
            V1Config.BloodstainChance.Value = 100f;
            int stains = UkBloodStains.Count;
            try
            {
                // In V1's sights, above the floor.
                var beetle = TestWorld.Beetle(new Vector3(0f, 2f, 8f), gravity: false);
                Keep(beetle.gameObject);
                bool Shown(string name) => Object.FindObjectsOfType<Transform>().Any(t => t.name == name + "(Clone)");

                // The revolver's beam, the blood of its hit and the stain that blood leaves on the floor.
                v1.inputBank.skill1.down = true;
                Engine.Step();
                v1.inputBank.skill1.down = false;
                Engine.Step();
                var beam = Object.FindObjectsOfType<LineRenderer>().First(l => l.name == "Revolver Beam(Clone)");
                Assert.True(beam.enabled);
                // Either small or full body blood counts.
                Assert.Contains(new[] { "BS Body Small", "BS Body" }, Shown);
                Assert.True(UkBloodStains.Count > stains);

                // A blast: the other game's explosion, which shakes the camera.
                new ServerBlast { attacker = v1.networkIdentity.netId, position = beetle.corePosition, radius = 4f, damage = 1f, effect = BlastEffects.Small }
                    .Send(NetworkDestination.Server);
                Engine.Step();
                Assert.True(Shown("Explosion"));
                Assert.NotEmpty(shakes);

                // A burning enemy shows the fire's frames; a coin flies as the other game's coin.
                DotController.InflictDot(beetle.gameObject, v1.gameObject, DotController.DotIndex.Burn, 2f, 1f);
                Engine.Step();
                Assert.Equal("fire1_32", Object.FindObjectsOfType<SpriteRenderer>().Single(r => r.name == "FireSprite").sprite.texture.name);
                // The coin projectile's ghost has the other game's coin as its first child.
                Assert.Equal("Coin(Clone)", V1Projectiles.coin.GetComponent<ProjectileController>().ghostPrefab.transform.GetChild(0).name);
            }
            finally
            {
                V1CameraShake.debugShake = null;
                V1Config.BloodstainChance.Value = chance;
            }
        }

        [Fact]
        public void ARocketsBlastOnAWallGrowsItsSpheresAndRingAndDimsItsLightAndACannonballLeavesARingOnTheFloor()
        {
            Transform Named(string name) => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
            GameObject Fire(GameObject prefab, Vector3 at, Vector3 ahead) => Keep(TestWorld.Launch(new FireProjectileInfo
            {
                projectilePrefab = prefab, owner = v1.gameObject, damage = v1.damage, position = at, rotation = Quaternion.LookRotation(ahead),
            }));

            Keep(TestWorld.Box("Wall", new Vector3(0f, 1f, 5f), new Vector3(4f, 4f, 0.5f)));
            Fire(V1Projectiles.rocket, Vector3.up, Vector3.forward);
            Transform blast = null;
            // The loop allows up to 60 frames for the rocket to reach the wall 5 units ahead and
            // explode. It stops as soon as the harmless rocket explosion appears.
            for (int i = 0; i < 60 && !blast; i++) { Engine.Step(); blast = Named("Explosion Rocket Harmless(Clone)"); }
            Engine.Step();
            var sphere = blast.Find("Sphere_8");
            var ring = blast.Find("Shockwave");
            var light = blast.GetComponentInChildren<Light>();
            // Sizes and light are sampled one frame after the blast, then compared after 0.2 s to
            // show they grow. After a further 1.5 s the light should have faded to 0.
            float sphereSize = sphere.localScale.x, ringSize = ring.localScale.x, glow = light.intensity;
            Engine.Run(0.2f);
            Assert.True(sphere.localScale.x > sphereSize);
            Assert.True(ring.localScale.x > ringSize);
            Assert.Equal("Legacy Shaders/Particles/Additive", sphere.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            Engine.Run(1.5f);
            Assert.True(glow > 0f);
            Assert.Equal(0f, light.intensity);

            // The cannonball is fired straight down from 3 units up at x 10, away from the wall,
            // so it hits the floor.
            Fire(V1Projectiles.cannonball, new Vector3(10f, 3f, 0f), Vector3.down);
            Transform shockwave = null;
            for (int i = 0; i < 60 && !shockwave; i++) { Engine.Step(); shockwave = Named("ShockwaveRing"); }
            float width = shockwave.localScale.x;
            Engine.Step();
            Assert.True(shockwave.localScale.x > width);
            // The ring must widen within one frame and sit on the floor, between y 0 and 0.2.
            Assert.InRange(shockwave.position.y, 0f, 0.2f);
        }

        [Fact]
        public void WithoutTheOtherGamesInstallV1KeepsTheGamesLooksWithNoViewModelNorMovementParticles()
        {
            // Use(null) leaves the body with no install for the duration of the using block.
            using (UkInstall.Use(null))
            {
                var body = Respawn();
                Assert.False(body.GetComponent<V1MovementFx>().enabled);
                Assert.Null(body.GetComponent<V1FirstPerson>().viewModel);
                TestWorld.EndRun();
                var display = TestWorld.Lobby(V1Content.survivorDef).GetComponentInChildren<V1DisplaySwap>();
                // With no install, the lobby keeps the game's own CharacterModel and has no
                // V1DisplayHolder.
                Assert.Null(display.transform.Find("V1DisplayHolder"));
                Assert.NotNull(display.GetComponentInChildren<CharacterModel>());
            }
        }
    }
}
