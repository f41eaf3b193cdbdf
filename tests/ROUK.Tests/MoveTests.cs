/*
 * Drives V1's movement through the real engine loop. Each test spawns V1 on the floor laid in the
 * constructor, feeds input through the input bank's buttons and move vector or the Slide key,
 * steps frames with Engine, and then checks the motor's velocity, flags and counters. Expected
 * speeds are multiples of K. A jump or slide just tapped is checked one frame later, so one frame
 * of 40 K gravity (40 K times Dt) is taken off the launch speed. Everything a test makes goes
 * through Keep, so Dispose can destroy it, release the Slide key and remove leftover rockets
 * before the next test in the shared host collection.
 */
using System;
using System.Collections.Generic;
using Rebindables;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.States;
using ROUK.Survivor;
using ROUK.Visuals;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// V1's moves, from the plug-in's start, on a flat floor (the top of a world-layer box at height 0) that the
    /// tests lay and take away; V1 is the local player's body and gets its input through its input bank and keys.
    /// </summary>
    [Collection("host")]
    public class MoveTests : IDisposable
    {
        /// <summary>
        /// One engine frame; frame counts turn into time through it, so 9 frames is
        /// Engine.Run(0.15f).
        /// </summary>
        const float Dt = 1f / 60f;
        /// <summary>
        /// Every expected speed is multiplied by this, so the assertions hold for whatever
        /// V1Motor.Scale is.
        /// </summary>
        static float K => V1Motor.Scale;
        /// <summary>
        /// Owns everything passed to Keep; Dispose destroys it all so nothing carries over into the
        /// next test.
        /// </summary>
        readonly Made made = new Made();
        /// <summary>
        /// Kept as a field so a test can move it, as the coyote-time test does to put the floor's
        /// edge at z = 0.
        /// </summary>
        readonly GameObject floor;

        public MoveTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one.
            PluginHost.Start();
            for (int i = 0; i < 120 && HitStop.active; i++) Engine.Step();     // a stop left by an earlier hit runs out
            // A fresh floor of size 200 for each test, registered through Keep so Dispose removes
            // it.
            floor = Keep(TestWorld.Floor(200f));
        }

        public void Dispose()
        {
            // Released first, so a test that held the key cannot leave it held for the next one.
            RebindAPI.SetHeld(V1Keybinds.Slide, false);
            // Loops over a copy so the list may change as rockets go, and the truth test skips
            // rockets Unity has already destroyed.
            foreach (var r in V1Rocket.instances.ToArray()) if (r) Object.DestroyImmediate(r.gameObject);
            made.DestroyAll();
        }

        T Keep<T>(T o) where T : Object => made.Keep(o);

        GameObject Box(string name, Vector3 at, Vector3 size) => Keep(TestWorld.Box(name, at, size));

        /// <summary>V1 with its feet at the height given, settled for a few frames (so also past the coyote time
        /// when in the air), and its motor.</summary>
        static V1Motor V1(float x = 0f, float feet = 0.05f, float z = 0f)
        {
            // The default feet height of 0.05 puts V1 just above the floor's top at 0.
            var motor = PluginHost.SpawnV1(new Vector3(x, feet, z)).GetComponent<V1Motor>();
            // 0.2 s is 12 frames at Dt.
            Engine.Run(0.2f);
            return motor;
        }

        /// <summary>Presses a button of the input bank for a frame; the motor acts on it the frame after.</summary>
        static void Tap(ref InputBankTest.ButtonState button)
        {
            button.PushState(true);
            Engine.Step();
            // Released on the next step, so the following Tap is seen as a fresh press.
            button.PushState(false);
            Engine.Step();
        }

        /// <summary>Holds V1's Slide key down (or lets it go) and steps two frames, so the motor has acted on it.</summary>
        static void Slide(bool held)
        {
            RebindAPI.SetHeld(V1Keybinds.Slide, held);
            Engine.Run(2 * Dt);
        }

        static void Place(V1Motor v1, Vector3 at)
        {
            // Moves V1 through the kinematic motor and zeroes its velocity, so each move starts
            // from rest at a known point.
            v1.motor.Motor.SetPosition(at);
            v1.motor.velocity = Vector3.zero;
        }

        /// <summary>A light enemy (a beetle) standing where asked, with one hurt box on the precise layer.</summary>
        CharacterBody Beetle(Vector3 feet)
        {
            // TestWorld.Beetle takes a point 0.95 above the feet asked for.
            var body = TestWorld.Beetle(feet + Vector3.up * 0.95f);
            Keep(body.gameObject);
            return body;
        }

        // ---- 1. main state and motor ---------------------------------------------------------------

        [Fact]
        public void V1WalksAndJumpsThroughItsMotorInItsMainState()
        {
            // Counts the engine's exceptions before the test, so any raised while walking or
            // jumping fails it at the end.
            int errors = Engine.Exceptions.Count;
            var v1 = V1();
            var bank = v1.inputBank;
            Assert.IsType<V1Main>(EntityStateMachine.FindByCustomName(v1.gameObject, "Body").state);
            Assert.True(v1.grounded);

            bank.moveVector = Vector3.forward;
            Engine.Run(0.5f);
            Assert.True(v1.grounded);
            // After half a second of holding forward, the speed along z is the run speed of 16.5
            // K.
            Assert.Equal(16.5f * K, v1.motor.velocity.z, 2);

            Tap(ref bank.jump);
            Assert.False(v1.grounded);
            // One frame after the jump: 28.08 K up less 40 K times 1/60, which is 28.08 K − 0.667
            // K ≈ 27.41 K.
            Assert.Equal(28.08f * K - 40f * K * Dt, v1.motor.velocity.y, 2);
            // Two seconds is long enough to come back down onto the floor.
            Engine.Run(2f);
            Assert.True(v1.grounded);
            Assert.Equal(errors, Engine.Exceptions.Count);
        }

        [Fact]
        public void WallJumpsAreCountedToThreeThenTheAirJumpIsLeft()
        {
            var v1 = V1(feet: 5f);
            // The box is centred at radius + 0.7 and is 0.5 thick on each side, so its near face
            // is 0.2 beyond V1's radius. V1's feet are at 5, above the floor.
            Box("Wall", new Vector3(v1.body.radius + 0.7f, 5f, 0f), new Vector3(1f, 20f, 40f));
            var bank = v1.inputBank;

            // Four jumps: the first three are wall jumps that count wallJumpsLeft down to 2, 1 and
            // 0, and the fourth has no wall jump left.
            for (int jump = 1; jump <= 4; jump++)
            {
                // Every round starts from rest at the same spot, so only the counters differ
                // between rounds.
                Place(v1, new Vector3(0f, 6f, 0f));
                Tap(ref bank.jump);
                Assert.True(v1.motor.velocity.y > 0f);
                if (jump <= 3)
                {
                    Assert.Equal(3 - jump, v1.wallJumpsLeft);
                    Assert.Equal(-24f * K, v1.motor.velocity.x, 2);     // away from the wall
                }
                else
                {
                    Assert.Equal(0f, v1.motor.velocity.x, 2);           // the air jump, straight up
                    Assert.Equal(1, v1.motor.jumpCount);
                }
                // Nine frames pass before the next round, so its Tap is a separate press.
                Engine.Run(0.15f);
            }
        }

        [Fact]
        public void FallingWhilePushingIntoAWallClingsToIt()
        {
            var v1 = V1(feet: 5f);
            Box("Wall", new Vector3(v1.body.radius + 0.7f, 5f, 0f), new Vector3(1f, 20f, 40f));
            Place(v1, new Vector3(0f, 6f, 0f));
            // Pushes toward +x, into the wall.
            v1.inputBank.moveVector = Vector3.right;
            Engine.Run(0.5f);

            Assert.True(v1.onWall);
            Assert.True(v1.wallSliding);
            Assert.InRange(v1.motor.velocity.y, -4f * K, -K);         // slides down at most 4 UK/s, not falling
            // The horizontal speed stays between 0 and K.
            Assert.InRange(v1.motor.velocity.x, 0f, K + 0.001f);
        }

        [Theory]
        [InlineData(2, true)]
        [InlineData(9, false)]
        public void AJumpJustAfterLeavingTheGroundIsStillAGroundJump(int framesAfter, bool groundJump)
        {
            floor.transform.position = new Vector3(0f, -0.5f, -100f);   // the floor ends at z = 0
            var v1 = V1(z: -1.5f);
            var bank = v1.inputBank;
            bank.moveVector = Vector3.forward;
            // Walks forward until V1 leaves the floor's edge, for at most a second.
            for (int i = 0; i < 60 && v1.grounded; i++) Engine.Step();
            Assert.False(v1.grounded);
            // In the two cases, the jump comes 2 frames or 9 frames after leaving the ground.
            Engine.Run(framesAfter * Dt);

            // The input turns to +x, so the kind of jump shows in the z speed.
            bank.moveVector = Vector3.right;
            Tap(ref bank.jump);
            Assert.True(v1.motor.velocity.y > 0f);
            if (groundJump) Assert.True(v1.motor.velocity.z > 15f * K);     // a ground jump keeps the run
            else Assert.Equal(0f, v1.motor.velocity.z, 2);                 // an air jump turns to the input
        }

        // ---- 2. dash ---------------------------------------------------------------------------------

        [Fact]
        public void TheUtilitySkillDashesForAHundredStaminaWithInvincibility()
        {
            var v1 = V1();
            var bank = v1.inputBank;
            var utility = v1.body.skillLocator.utility;
            Assert.Equal("V1Dash", utility.skillDef.skillName);
            Assert.Equal(3, utility.stock);

            bank.aimDirection = new Vector3(0f, 3f, 1f).normalized;        // looking steeply up, it still dashes level at full speed
            // Held for one frame so the Dash state machine takes DashState, then released.
            bank.skill3.PushState(true);
            Engine.Step();
            Assert.IsType<DashState>(EntityStateMachine.FindByCustomName(v1.gameObject, "Dash").state);
            bank.skill3.PushState(false);
            Engine.Step();

            Assert.True(v1.dashing);
            // 49.5 K along z, three times the 16.5 K run speed, even though the aim points steeply
            // up.
            Assert.Equal(49.5f * K, v1.motor.velocity.z, 2);
            // One dash takes 100 from a stamina of three dashes, which leaves 200.
            Assert.Equal(200f, v1.stamina, 0);
            Assert.True(v1.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Engine.Step();
            // The stock follows the stamina: two dashes are left.
            Assert.Equal(2, utility.stock);
            Engine.Run(0.5f);
            // Half a second later, both the dash and its invincibility have ended.
            Assert.False(v1.dashing);
            Assert.False(v1.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        }

        [Fact]
        public void StaminaHoldsThreeDashesAndRefillsAtSeventyASecond()
        {
            var v1 = V1();
            var bank = v1.inputBank;
            // Each Tap takes two frames, so a little stamina comes back between dashes, but less
            // than one dash's worth.
            for (int dash = 0; dash < 3; dash++) Tap(ref bank.skill3);
            Assert.InRange(v1.stamina, 0f, 100f - 1f);
            Assert.False(v1.CanDash);
            Assert.Equal(0, v1.body.skillLocator.utility.stock);
            bank.skill3.PushState(true);                        // a fourth finds no stamina
            Engine.Step();
            bank.skill3.PushState(false);
            Assert.IsNotType<DashState>(EntityStateMachine.FindByCustomName(v1.gameObject, "Dash").state);

            float before = v1.stamina;
            Engine.Run(1f);
            // At 70 a second, one second adds 70, checked to the nearest whole number.
            Assert.Equal(before + 70f, v1.stamina, 0);
            Engine.Run(0.5f);
            // After 1.5 s, the stamina is before + 105, and the stock shows one dash.
            Assert.Equal(1, v1.body.skillLocator.utility.stock);
        }

        // ---- 3. slide and slam -------------------------------------------------------------------------

        [Fact]
        public void TheSlideKeySlidesAndAJumpFromTheSlideIsASlideJump()
        {
            var v1 = V1();
            // On the ground, the Slide key starts a slide.
            Slide(true);
            Assert.True(v1.sliding);
            Engine.Run(0.3f);
            Assert.True(v1.grounded);
            // 24 K along z is the slide speed.
            Assert.Equal(24f * K, v1.motor.velocity.z, 1);

            Tap(ref v1.inputBank.jump);
            Assert.False(v1.sliding);
            // A slide jump rises at 21.6 K, less one frame of gravity.
            Assert.Equal(21.6f * K - 40f * K * Dt, v1.motor.velocity.y, 2);
        }

        [Fact]
        public void ASlamLandsWithABlastThatLaunchesLightEnemies()
        {
            // Placed 2 along x from where V1 comes down.
            var beetle = Beetle(new Vector3(2f, 0f, 0f));
            var v1 = V1(feet: 6f);
            // In the air, the same key starts a slam instead of a slide.
            Slide(true);
            Assert.True(v1.slamming);
            // The slam drives down at 100 K, plus one frame of gravity.
            Assert.Equal(-100f * K - 40f * K * Dt, v1.motor.velocity.y, 2);

            // Steps until the slam ends, for at most a second.
            for (int i = 0; i < 60 && v1.slamming; i++) Engine.Step();
            Assert.True(v1.grounded);
            Assert.True(v1.lastSlamForce > 1f);
            Assert.True(beetle.healthComponent.health < beetle.healthComponent.fullHealth);
            // Launch speed is (20 + 4 × slam force clamped to 1–5) × √(K / 0.6). For example, a
            // force of 2 gives 28 × √(K / 0.6), and any force above 5 gives 40 × √(K / 0.6).
            Assert.Equal((20f + 4f * Mathf.Clamp(v1.lastSlamForce, 1f, 5f)) * Mathf.Sqrt(K / 0.6f), beetle.characterMotor.velocity.y, 2);
        }

        [Theory]
        [InlineData(0f, true)]
        [InlineData(0.5f, false)]
        public void AJumpRightAfterASlamLandsIsASuperJump(float wait, bool super)
        {
            var v1 = V1(feet: 6f);
            Slide(true);
            // The key is let go before landing, so the jump afterwards is taken with nothing held.
            Slide(false);
            for (int i = 0; i < 60 && v1.slamming; i++) Engine.Step();
            Engine.Run(wait);

            Tap(ref v1.inputBank.jump);
            // Right after landing, the rise is 10.8 K × (2 + slam force); a force of 3 gives 54 K.
            // Half a second later, it is the plain 28.08 K jump.
            float rise = super ? 10.8f * K * (2f + v1.lastSlamForce) : 28.08f * K;
            Assert.Equal(rise - 40f * K * Dt, v1.motor.velocity.y, 2);
        }

        // ---- 4. jump pads and launches -------------------------------------------------------------------

        /// <summary>A jump pad ahead of V1, which V1 walks into; stepped until it launches him.</summary>
        JumpVolume WalkIntoPad(V1Motor v1)
        {
            // A 2 × 1 × 2 trigger box, 4 ahead of V1, resting on the floor.
            var pad = Box("JumpPad", new Vector3(0f, 0.5f, 4f), new Vector3(2f, 1f, 2f));
            pad.GetComponent<BoxCollider>().isTrigger = true;
            var volume = pad.AddComponent<JumpVolume>();
            // The tests compare V1's launch velocity with exactly this vector.
            volume.jumpVelocity = new Vector3(0f, 30f, 5f);
            v1.inputBank.moveVector = Vector3.forward;
            // Walks forward until V1 has upward speed, which only the pad gives here, for at most
            // a second.
            for (int i = 0; i < 60 && v1.motor.velocity.y <= 0f; i++) Engine.Step();
            return volume;
        }

        [Fact]
        public void AJumpPadSendsV1IntoPadFlightUnderTheScenesGravity()
        {
            var v1 = V1();
            // At launch, the motor's velocity is the pad's velocity, unchanged.
            Assert.Equal(WalkIntoPad(v1).jumpVelocity, v1.motor.velocity);

            // Out of the pad: no steering in pad flight.
            v1.inputBank.moveVector = Vector3.right;
            // Steps until the first frame of gravity has brought y below 30.
            for (int i = 0; i < 60 && v1.motor.velocity.y >= 30f; i++) Engine.Step();
            Assert.False(v1.grounded);
            // The fall uses the scene's Physics.gravity, not V1's 40 K: y is 30 + gravity.y / 60.
            Assert.Equal(30f + Physics.gravity.y * Dt, v1.motor.velocity.y, 3);
            // Despite the +x input, x stays 0, and z keeps the pad's 5.
            Assert.Equal(new Vector2(0f, 5f), new Vector2(v1.motor.velocity.x, v1.motor.velocity.z));
        }

        [Fact]
        public void ARocketBlastOnV1IsARocketJumpThatWeakensEachTime()
        {
            var v1 = V1();
            var speeds = new List<float>();
            void Blast()
            {
                // As V1's rocket tells its owner when it explodes.
                NetMessages.Send(new ClientRocketExploded { owner = v1.body.networkIdentity.netId, position = v1.body.corePosition, radius = 6f, harmful = false }, false);
                // Read straight after the message, so this is the speed the blast set.
                speeds.Add(v1.motor.velocity.y);
            }
            Blast();
            Engine.Step();
            Blast();                    // V1 already rises faster than this jump would send it: the rise is kept
            Engine.Run(0.5f);           // the rise slows to about 20, under the third jump's speed
            Blast();
            Assert.Equal(3, v1.rocketJumps);
            // The first blast from rest sends V1 up at 40 K.
            Assert.Equal(40f * K, speeds[0], 2);
            Assert.True(speeds[1] > 39f * K, speeds[1].ToString());
            // The third jump gives 24 K.
            Assert.Equal(24f * K, speeds[2], 2);
            Engine.Run(3f);
            Assert.True(v1.grounded);
            // Landing resets the rocket-jump count to 0.
            Assert.Equal(0, v1.rocketJumps);
        }

        // ---- 5. landing intro ----------------------------------------------------------------------------

        [Fact]
        public void ARunStartedFromTheLobbyLandsV1ByPodIntoItsLandingIntroInvincibleUntilV2sIntroEnds()
        {
            Object.DestroyImmediate(PluginHost.SpawnV1().gameObject);          // the player signed in, with no body yet
            // The master goes too, leaving the user with neither a body nor a master before the
            // run starts.
            Object.DestroyImmediate(PluginHost.Master.gameObject);
            var user = PluginHost.User;
            var console = UkInstall.Console();
            console.SubmitCmd(null, "host 0");
            user.currentNetworkUser.SetSurvivorPreferenceClient(V1Content.survivorDef);
            // Starting from pregame spawns V1 the way a run normally does, with V1's survivor
            // preferred.
            console.SubmitCmd(null, "pregame_start_run");
            try
            {
                var body = user.cachedBody;
                var seat = body.currentVehicle;
                var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                // Instances get a suffix after the prefab's name, so only the start of the name is
                // compared.
                Assert.StartsWith(V1Content.meteorPod.name, seat.name);
                Engine.Run(1f);
                Assert.True(body.GetComponent<V1FirstPerson>().thirdPerson);    // seen from behind in the pod
                seat.OnInteractionBegin(body.GetComponent<Interactor>());     // the pod is still shut
                Assert.Same(seat, body.currentVehicle);
                // By 3.5 s in, the pod lets V1 out at the next interaction.
                Engine.Run(2.5f);
                seat.OnInteractionBegin(body.GetComponent<Interactor>());
                Engine.Run(2 * Dt);

                Assert.Null(body.currentVehicle);
                Assert.IsType<V1Landing>(machine.state);
                Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
                // V2's intro clip (2 s at 0.69 speed) plays on the model; its end ends the landing.
                Assert.True(body.GetComponent<V1ModelSwap>().introPlaying);
                Engine.Run(2.5f);
                Assert.IsType<V1Landing>(machine.state);
                // The clip lasts 2 / 0.69 ≈ 2.9 s, so 2.5 s is short of its end and 3.1 s is past
                // it.
                Engine.Run(0.6f);
                Assert.IsType<V1Main>(machine.state);
                Assert.False(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            }
            finally { TestWorld.EndRun(); }
        }

        [Fact]
        public void TheFalseSonArrivalHandsV1ToItsLandingIntro()
        {
            var v1 = V1();
            var machine = EntityStateMachine.FindByCustomName(v1.gameObject, "Body");
            // The Body machine is put straight into PostSpawn; two frames later it is in V1Landing
            // instead.
            machine.SetNextState(new EntityStates.FalseSon.PostSpawn());
            Engine.Run(2 * Dt);
            Assert.IsType<V1Landing>(machine.state);
        }

        // ---- 6. rocket riding ----------------------------------------------------------------------------

        /// <summary>V1's own rocket, fired and frozen as the rocket launcher does, with V1 dropped onto it.</summary>
        static V1RocketRider Mount(V1Motor v1, Vector3 rocketAt)
        {
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = V1Projectiles.rocket, position = rocketAt, rotation = Quaternion.identity,
                owner = v1.gameObject, damage = 10f, useSpeedOverride = true, speedOverride = 100f * K,
            });
            // Freezes the owner's rockets, so V1 is placed onto a rocket that is standing still.
            NetMessages.Send(new ServerFreezeRockets { owner = v1.body.networkIdentity.netId, frozen = true }, true);
            // Puts V1's feet 0.3 above the rocket and K ahead of it. Adding the gap between the
            // transform and the feet turns the feet height into a transform position.
            Place(v1, rocketAt + Vector3.forward * K + Vector3.up * (0.3f + v1.transform.position.y - v1.body.footPosition.y));
            Engine.Step();
            var rider = v1.GetComponent<V1RocketRider>();
            Assert.True(rider.riding);
            Assert.Empty(V1Rocket.instances);                     // the flying rocket is taken away
            // Thaws the rockets again before returning. The riding tests go on to show that the
            // ride continues.
            NetMessages.Send(new ServerFreezeRockets { owner = v1.body.networkIdentity.netId, frozen = false }, true);
            return rider;
        }

        [Fact]
        public void V1MountsItsFrozenRocketSteersItAndJumpsOffReFiringIt()
        {
            var v1 = V1();
            var rider = Mount(v1, new Vector3(0f, 3f, 0f));
            v1.inputBank.moveVector = Vector3.right;
            var from = v1.transform.position;
            Engine.Run(0.25f);
            Assert.True(rider.riding);
            Assert.True(v1.transform.position.x - from.x > 0.5f);    // turned to the right
            Assert.True(v1.transform.position.z - from.z > 2f);      // while flying on

            Tap(ref v1.inputBank.jump);
            Assert.False(rider.riding);
            // The full 28.08 K, with no frame of gravity taken off, unlike the ground jump.
            Assert.Equal(28.08f * K, v1.motor.velocity.y, 2);
            // Jumping off fires the rocket again, so one is flying.
            Assert.Single(V1Rocket.instances);
        }

        [Fact]
        public void AJumpOffTheRocketInPadFlightFallsUnderV1sGravityAndSteers()
        {
            var v1 = V1();
            WalkIntoPad(v1);
            v1.inputBank.moveVector = Vector3.zero;
            // The rocket is 2 above V1's feet, during the pad flight.
            var rider = Mount(v1, v1.body.footPosition + Vector3.up * 2f);
            Tap(ref v1.inputBank.jump);
            Assert.False(rider.riding);

            v1.inputBank.moveVector = Vector3.right;
            float y = v1.motor.velocity.y;
            Engine.Run(6 * Dt);
            // Six frames of V1's own 40 K gravity: y drops by 6 × 40 K / 60 = 4 K.
            Assert.Equal(y - 6 * 40f * K * Dt, v1.motor.velocity.y, 2);
            // Steering toward +x works again.
            Assert.True(v1.motor.velocity.x > 1f);
        }

        [Fact]
        public void SlideSlamsOffTheRocket()
        {
            var v1 = V1();
            var rider = Mount(v1, new Vector3(0f, 6f, 0f));
            Slide(true);
            Assert.False(rider.riding);
            Assert.True(v1.slamming);
            // Exactly −100 K, before any frame of gravity.
            Assert.Equal(-100f * K, v1.motor.velocity.y, 2);
        }

        [Fact]
        public void ARocketCrashingIntoAnEnemyBlastsIt()
        {
            // Six ahead, on the rocket's path.
            var beetle = Beetle(new Vector3(0f, 0f, 6f));
            int errors = Engine.Exceptions.Count;
            var v1 = V1();
            var rider = Mount(v1, new Vector3(0f, 1f, 0f));
            // Rides until the crash ends the ride, for at most a second.
            for (int i = 0; i < 60 && rider.riding; i++) Engine.Step();
            Assert.False(rider.riding);
            Assert.True(beetle.healthComponent.health < beetle.healthComponent.fullHealth);
            Assert.Equal(errors, Engine.Exceptions.Count);
        }

        // ---- 7. hit-stop -----------------------------------------------------------------------------------

        [Fact]
        public void AHitStopHoldsTimeForRealSecondsThenRunsWhatWaitedForIt()
        {
            int ran = 0;
            // A stop of 0.25 s pushes the time scale almost to 0.
            HitStop.TrueStop(0.25f);
            Assert.True(HitStop.active);
            Assert.True(Time.timeScale < 1e-5f);
            HitStop.AfterStop(() => ran++);
            // At 0.2 s, short of 0.25, the stop still holds and the queued callback has not run.
            Engine.Run(0.2f);
            Assert.Equal(0, ran);
            Assert.True(Time.timeScale < 1e-5f);
            // At 0.3 s in total, past 0.25, the time scale is back to 1 and the callback has run
            // once.
            Engine.Run(0.1f);
            Assert.False(HitStop.active);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(1, ran);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void NoHitStopWithASecondPlayerOrWithTheSettingOff(bool secondPlayer, bool settingOff)
        {
            // A second NetworkUser exists only in that case; Keep removes it afterwards.
            var other = secondPlayer ? Keep(new GameObject("OtherUser")).AddComponent<NetworkUser>() : null;
            bool setting = V1Config.HitStop.Value;
            // The old value is saved above and restored in finally, so later tests see it
            // unchanged.
            if (settingOff) V1Config.HitStop.Value = false;
            try
            {
                HitStop.TrueStop(0.25f);
                Assert.False(HitStop.active);
                Assert.Equal(1f, Time.timeScale);
            }
            finally { V1Config.HitStop.Value = setting; }
        }

        [Fact]
        public void TheRunEndingCancelsTheHitStop()
        {
            int ran = 0;
            HitStop.TrueStop(1f);
            HitStop.AfterStop(() => ran++);
            // Destroying a Run during the stop puts the time scale back to 1 at once, and the
            // queued callback never runs.
            Object.DestroyImmediate(new GameObject("Run").AddComponent<Run>().gameObject);
            Assert.Equal(1f, Time.timeScale);
            Engine.Run(0.1f);
            Assert.False(HitStop.active);
            Assert.Equal(0, ran);
        }
    }
}
