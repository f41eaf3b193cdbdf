/*
 * Drives V1's arm and hook state machines through real key presses and skill inputs, then checks
 * the damage, projectiles, bullets, blasts, healing, stamina and phases that result. The
 * constructor starts the host and saves the gun settings. It then builds a floor and spawns V1
 * with chance crits removed, and runs one second before any test acts. Shots records what is fired
 * after that point, so tests clear it before the action they measure and read it afterwards.
 * Dispose releases held binds and lets any hit stop run out. It then destroys the projectiles and
 * objects the test made and restores the settings. Last, it asserts that the engine logged no new
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using Rebindables;
using RoR2;
using RoR2.Projectile;
using ROUK.Arms;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// V1's arms and whip (issue 11), started from the keys and skills the player presses: V1 spawned
    /// as the local player standing on a floor, facing +z, owning every gun; a beetle with one hurt
    /// box stands in for an enemy where a test needs one.
    /// </summary>
    [Collection("host")]
    public class ArmTests : IDisposable
    {
        /// <summary>
        /// Every object a test creates and keeps; Dispose destroys them all, along with the
        /// projectiles they own.
        /// </summary>
        readonly Made made = new Made();
        readonly GunSettings settings;
        readonly CharacterBody v1;
        /// <summary>
        /// The engine's exception count before the test; Dispose asserts it unchanged, so an
        /// exception thrown during a test fails it even when every assertion passed.
        /// </summary>
        readonly int exceptions = Engine.Exceptions.Count;
        readonly V1ArmController arms;
        /// <summary>
        /// Made only after the one-second settle run, so nothing fired while V1 spawned is in its
        /// record.
        /// </summary>
        readonly Shots shots;

        public ArmTests()
        {
            PluginHost.Start();
            settings = new GunSettings();
            // Progression is off so every gun is owned from the start, and the saved loadout is
            // fixed so each test begins with the same weapons.
            V1Config.WeaponProgression.Value = false;
            V1Config.SavedLoadout.Value = "0,0,0";
            Keep(TestWorld.Floor());
            v1 = PluginHost.SpawnV1(new Vector3(0f, 2f, 0f));
            // No chance crits, so each hit's damage is exact whatever the random numbers drawn before.
            v1.baseCrit = v1.levelCrit = 0f;
            v1.MarkAllStatsDirty();
            arms = v1.GetComponent<V1ArmController>();
            // One second lets V1, spawned 2 above the floor, settle and its machines reach their
            // main states before a test acts.
            Engine.Run(1f);
            shots = new Shots();
        }

        public void Dispose()
        {
            shots.Dispose();
            // The held state is set through the static RebindAPI, so a bind left held would carry
            // into the next test.
            foreach (var bind in new[] { V1Keybinds.Punch, V1Keybinds.PunchFeedbacker, V1Keybinds.PunchKnuckleblaster, V1Keybinds.SwitchArm })
                RebindAPI.SetHeld(bind, false);
            Engine.Run(0.3f); // a hit stop still running lets go
            // Projectiles are removed while their owners still exist, since a destroyed owner
            // would no longer match v1 or a kept object here.
            foreach (var p in Object.FindObjectsOfType<ProjectileController>())
                if (p && (p.owner == v1.gameObject || made.Contains(p.owner))) Object.DestroyImmediate(p.gameObject);
            made.DestroyAll();
            if (v1) Object.DestroyImmediate(v1.gameObject);
            settings.Restore();
            // One more step runs the teardown of the destroyed objects, so an exception thrown
            // there is counted too.
            Engine.Step();
            Assert.Equal(exceptions, Engine.Exceptions.Count);
        }

        GameObject Keep(GameObject go) => made.Keep(go);

        /// <summary>
        /// V1Motor's scale factor; the distances and radii checked below are lengths in scaled
        /// units times K.
        /// </summary>
        static float K => V1Motor.Scale;
        Vector3 Eye => v1.inputBank.aimOrigin;
        EntityStateMachine Machine(GameObject go, string name) => EntityStateMachine.FindByCustomName(go, name);
        /// <summary>
        /// The damage of a hit with this coefficient: for example, with V1's damage at 12 and a
        /// scale of 1, a 2.5 punch gives 12 × 2.5 × 1 = 30.
        /// </summary>
        float Coef(float coefficient) => v1.damage * coefficient * V1Config.DamageScale.Value;

        /// <summary>A beetle of the monster team standing on the floor under the given point, with no regeneration.</summary>
        CharacterBody Enemy(Vector3 over, float health = 10000f)
        {
            // The y of 0.95 stands the beetle on the floor whatever the height of the given point;
            // only its x and z are kept.
            var body = TestWorld.Beetle(new Vector3(over.x, 0.95f, over.z), health, regen: false);
            Keep(body.gameObject);
            return body;
        }

        /// <summary>A projectile of this prefab fired standing still through the projectile manager; gives the clone.</summary>
        GameObject Fire(GameObject prefab, Vector3 at, Vector3 direction, GameObject owner, float damage = 10f)
        {
            var shot = TestWorld.Launch(new FireProjectileInfo
            {
                projectilePrefab = prefab, position = at, rotation = Quaternion.LookRotation(direction),
                owner = owner, damage = damage, useSpeedOverride = true, speedOverride = 0f,
            });
            // The launch itself is cleared from the record, so a test sees only what its own
            // action fires.
            shots.Projectiles.Clear();
            return shot;
        }

        /// <summary>Steps until the condition holds (at most the given seconds); gives the seconds it took.</summary>
        static float Until(Func<bool> done, float seconds = 5f)
        {
            float t = 0f;
            // Steps a 60th of a second at a time and counts only the steps taken: a condition
            // already true gives 0, and one that never holds gives about the limit.
            for (; t < seconds && !done(); t += 1f / 60f) Engine.Step();
            return t;
        }

        V1Motor Motor => v1.GetComponent<V1Motor>();

        /// <summary>
        /// V1's health right after Hurt; Healed measures from this.
        /// </summary>
        float hurtTo;

        /// <summary>V1 shot by the enemy for about half its health, with its dash stamina spent.</summary>
        void Hurt(CharacterBody enemy)
        {
            // The beetle's base damage is set to half of V1's full health with no level growth, so
            // one shot takes about half; the assert then requires health between 1 and 60% of
            // full.
            enemy.baseDamage = v1.healthComponent.fullHealth * 0.5f;
            enemy.levelDamage = 0f;
            enemy.RecalculateStats();
            Machine(enemy.gameObject, "Body").SetNextState(new ShootAt { at = v1.corePosition });
            Engine.Step();
            hurtTo = v1.healthComponent.health;
            Assert.InRange(hurtTo, 1f, v1.healthComponent.fullHealth * 0.6f);
            // Stamina is emptied so a test can see whether a parry refills it.
            Motor.AddStamina(-Motor.staminaMax);
        }

        /// <summary>V1's health is back up from the hurt by this fraction of the full health, give or take its regeneration.</summary>
        void Healed(float fraction)
        {
            float expected = hurtTo + v1.healthComponent.fullHealth * fraction;
            // Up to 2 points over the expected value is allowed for regeneration in the steps
            // between.
            Assert.InRange(v1.healthComponent.health, expected, expected + 2f);
        }

        // ---- 1. Feedbacker ----

        [Fact]
        public void TheFeedbackerPunchHitsAheadReflectsV1sSawAndCannonballAndSendsAnEnemyShotBackAsV1sCrit()
        {
            // The beetle 3 ahead takes the punch; the grenade, cannonball and saw sit 2 above,
            // left and right of a point at 60% of the punch's reach.
            var enemy = Enemy(Eye + Vector3.forward * 3f);
            var center = Eye + Vector3.forward * ArmStates.Reach * 0.6f;
            var grenade = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion();
            // The enemy's grenade, with 5 damage, is heading back toward V1, who faces +z.
            var shot = Fire(grenade, center + Vector3.up * 2f, Vector3.back, enemy.gameObject, 5f);
            var ball = Fire(V1Projectiles.cannonball, center + Vector3.left * 2f, Vector3.forward, v1.gameObject).GetComponent<V1Ballistic>();
            var saw = Fire(V1Projectiles.saw, center + Vector3.right * 2f, Vector3.right, v1.gameObject, 10f).GetComponent<ProjectileDamage>();
            // V1 is left near half health with no stamina, so the healing and refill from the
            // parry can be measured.
            Hurt(enemy);
            float full = enemy.healthComponent.fullHealth;

            TestWorld.Key(V1Keybinds.Punch);
            Assert.IsType<FeedbackerPunch>(Machine(v1.gameObject, "Arm").state);
            // The punch does coefficient 2.5. The punched cannonball's damage is set to twice a
            // coefficient-10 hit rather than twice the 10 it was fired with. The saw's own 10 is
            // simply doubled to 20.
            Assert.Equal(full - Coef(2.5f), enemy.healthComponent.health, 0.01f);
            Assert.Equal(Coef(10f) * 2f, ball.GetComponent<ProjectileDamage>().damage, 0.01f);
            Assert.Equal(20f, saw.damage, 0.01f);
            Assert.True(Common.HitStop.active);
            // The checks after this need the hit stop over; it is given at most one second.
            Until(() => !Common.HitStop.active, 1f);

            // The enemy's grenade is gone, and a new grenade is fired in its place, owned by V1, a
            // crit at coefficient 8.
            Assert.False(shot);
            var back = Assert.Single(shots.Projectiles, f => f.projectilePrefab == grenade);
            Assert.Same(v1.gameObject, back.owner);
            Assert.True(back.crit);
            Assert.Equal(Coef(8f), back.damage, 0.01f);
            Assert.True(ball.punched);
            Engine.Run(0.2f);
            // The parry heals 30% of V1's full health and refills the dash stamina that Hurt
            // emptied.
            Healed(0.3f);
            Assert.Equal(Motor.staminaMax, Motor.stamina);
        }

        [Fact]
        public void APunchedCoinShootsTheNearestEnemyAndBouncesUpBesideIt()
        {
            // The enemy stands 8 to the right and 2 ahead, off the punch's line, so only the
            // coin's shot can reach it.
            var enemy = Enemy(Eye + new Vector3(8f, 0f, 2f));
            var coin = Fire(V1Projectiles.coin, Eye + Vector3.forward * 2f, Vector3.up, v1.gameObject, 0f).GetComponent<V1Coin>();
            Engine.Run(0.15f); // past the coin's dead time
            var from = coin.transform.position;
            float full = enemy.healthComponent.fullHealth;

            TestWorld.Key(V1Keybinds.Punch);

            // The coin's shot starts where the coin was before the punch and aims within a degree
            // of the enemy's hurt box.
            var shot = Assert.Single(shots.Bullets, b => b.origin == from);
            Assert.True(Vector3.Angle(enemy.mainHurtBox.transform.position - from, shot.aimVector) < 1f);
            // A punched coin's shot does twice the punch: Coef(2.5 × 2), that is Coef(5).
            Assert.Equal(full - Coef(2.5f * 2f), enemy.healthComponent.health, 0.01f);
            Assert.Equal(3f, coin.power);
            // The coin ends K short of the hurt box along the line from where it started; only x
            // is checked, because y changes with the bounce checked next.
            var landing = enemy.mainHurtBox.transform.position - (enemy.mainHurtBox.transform.position - from).normalized * K;
            Assert.Equal(landing.x, coin.transform.position.x, 0.1f);
            Engine.Run(0.1f);
            Assert.True(coin.transform.position.y > landing.y + 1f);
        }

        [Theory]
        [InlineData(0.1f, true)]
        [InlineData(0.4f, false)]
        public void APunchWithinAQuarterSecondOfAShotgunShotFiresTheBoostSlug(float after, bool slug)
        {
            TestWorld.Key(V1Keybinds.Weapons[1]);
            var weapons = v1.GetComponent<V1WeaponController>();
            Assert.Equal(WeaponType.Shotgun, weapons.active.type);
            // The extra 0.1 s past the equip time makes sure the gun can fire when the primary
            // goes down.
            Engine.Run(WeaponTiming.Equip(weapons.active) + 0.1f);
            v1.inputBank.skill1.PushState(true);
            Until(() => weapons.lastShotgunTime > 0f, 0.5f);
            v1.inputBank.skill1.PushState(false);
            Engine.Run(after);
            // The shotgun's own pellets are cleared, so only what the punch fires is counted.
            shots.Projectiles.Clear();

            TestWorld.Key(V1Keybinds.Punch);

            // The prefab must exist, or the expected count of zero would pass only because nothing
            // could match it.
            Assert.True(V1Projectiles.boostSlug);
            var boost = shots.Projectiles.Where(f => f.projectilePrefab == V1Projectiles.boostSlug).ToList();
            Assert.Equal(slug ? 1 : 0, boost.Count);
            if (slug) Assert.Equal(Coef(4f), boost[0].damage, 0.01f);
        }

        // ---- 2. Knuckleblaster ----

        [Theory]
        [InlineData(false, 0.88f)]
        [InlineData(true, 0.489f + 1.391f)]
        public void TheKnuckleblasterStunsAndAHeldKeySetsOffTheBlastWithALongerLockout(bool held, float lockout)
        {
            // The switch key turns the default Feedbacker into the Knuckleblaster before the
            // punch.
            TestWorld.Key(V1Keybinds.SwitchArm);
            Assert.Equal(ArmType.Knuckleblaster, arms.arm);
            var enemy = Enemy(Eye + Vector3.forward * 3f);
            var arm = Machine(v1.gameObject, "Arm");

            // Held for one step the punch starts; letting go at once gives the plain punch,
            // keeping it held until the arm is back in its main state sets off the blast.
            RebindAPI.SetHeld(V1Keybinds.Punch, true);
            Engine.Step();
            Assert.IsType<KnucklePunch>(arm.state);
            if (!held) RebindAPI.SetHeld(V1Keybinds.Punch, false);
            // Timed from the first held step, hence the added frame, until the arm machine is back
            // in its main state, and compared with the lockout of each case.
            float took = Until(() => arm.IsInMainState()) + 1f / 60f;
            RebindAPI.SetHeld(V1Keybinds.Punch, false);

            var hit = Assert.Single(shots.Bullets);
            Assert.Equal(Coef(3f), hit.damage, 0.01f);
            // The punch's bullet carries a one-second stun.
            Assert.True((hit.damageType.damageType & DamageType.Stun1s) != 0);
            Assert.Equal(held ? 1 : 0, shots.Blasts.Count);
            // The blast's radius is 10 scaled units plus 2.
            if (held) Assert.Equal(10f * K + 2f, shots.Blasts[0].radius, 0.01f);
            Assert.Equal(lockout, took, 0.05f);
            // With the blast the enemy loses more than 1.5 times the punch's damage; without it,
            // more than half of it.
            Assert.True(enemy.healthComponent.health < enemy.healthComponent.fullHealth - Coef(3f) * (held ? 1.5f : 0.5f));
        }

        // ---- 3. Arm switch, punch stamina and cooldown ----

        [Fact]
        public void TheSwitchKeyTogglesTheArmTellsItsListenersAndCapsTheCooldown()
        {
            var changes = new List<ArmType>();
            // The listener is handed each new arm, so two switches log Knuckleblaster and then
            // Feedbacker.
            arms.onArmChanged += changes.Add;
            TestWorld.Key(V1Keybinds.Punch);
            // A Feedbacker punch leaves a cooldown over 0.4 s; switching arms cuts it to at most
            // 0.1.
            Assert.True(arms.fistCooldown > 0.4f);

            TestWorld.Key(V1Keybinds.SwitchArm);
            Assert.Equal(ArmType.Knuckleblaster, arms.arm);
            Assert.True(arms.fistCooldown <= 0.1f);
            TestWorld.Key(V1Keybinds.SwitchArm);
            Assert.Equal(new[] { ArmType.Knuckleblaster, ArmType.Feedbacker }, changes);

            // the Knuckleblaster's own key switches to it before punching
            Engine.Run(1f);
            // The second's wait lets the cooldown and stamina recover, so the Knuckleblaster's key
            // can punch at once.
            TestWorld.Key(V1Keybinds.PunchKnuckleblaster);
            Assert.Equal(ArmType.Knuckleblaster, arms.arm);
            Assert.IsType<KnucklePunch>(Machine(v1.gameObject, "Arm").state);
            // Taken off so the listener does not outlive this test.
            arms.onArmChanged -= changes.Add;
        }

        [Fact]
        public void PunchesSpendStaminaAndCooldownAndWaitUntilNextPunchIn()
        {
            var arm = Machine(v1.gameObject, "Arm");
            // Held for one step and let go: a single press, which starts the first punch.
            RebindAPI.SetHeld(V1Keybinds.Punch, true);
            Engine.Step();
            RebindAPI.SetHeld(V1Keybinds.Punch, false);
            float pressed = Time.time;
            var first = arm.state;
            Assert.Equal(1f, arms.punchStamina, 0.05f);
            Assert.Equal(0.5f, arms.fistCooldown, 0.05f);
            // the punch itself locks out longest: 0.33 s
            Assert.Equal(0.33f, arms.NextPunchIn(), 0.05f);
            Engine.Step();
            // A second press while the first punch runs is ignored: the arm machine keeps the same
            // state object.
            TestWorld.Key(V1Keybinds.Punch);
            Assert.Same(first, arm.state);

            // NextPunchIn reaches 0 about 0.33 s after the press, although the cooldown read 0.5
            // s.
            Until(() => arms.NextPunchIn() <= 0f);
            Assert.Equal(0.33f, Time.time - pressed, 0.05f);
            Engine.Step(); // the ended punch leaves the arm's machine
            TestWorld.Key(V1Keybinds.Punch);
            Assert.IsType<FeedbackerPunch>(arm.state);
            Assert.NotSame(first, arm.state);
            // now the stamina is short of a fist: it refills at 1.25 a second
            float stamina = arms.punchStamina;
            Assert.InRange(stamina, 0.3f, 0.5f);
            // The wait is what is missing from one whole unit at the refill rate: with 0.4
            // stamina, 0.6 is missing, so 0.6 / 1.25 = 0.48 s.
            float wait = (1f - stamina) / 1.25f;
            Assert.Equal(wait, arms.NextPunchIn(), 0.05f);
            Until(() => arm.IsInMainState());
            // A press after the punch has ended but before the stamina is back does nothing.
            TestWorld.Key(V1Keybinds.Punch);
            Assert.True(arm.IsInMainState());
            Until(() => arms.NextPunchIn() <= 0f);
            TestWorld.Key(V1Keybinds.Punch);
            Assert.IsType<FeedbackerPunch>(arm.state);
        }

        // ---- 4. Melee parry ----

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APunchParriesAnEnemyOnlyMidMelee(bool midMelee)
        {
            float scale = V1Config.DamageScale.Value;
            // Set to 1.5 so the scale is seen to apply to both the punch and the coefficient-10
            // parry; restored in finally, since it is global config.
            V1Config.DamageScale.Value = 1.5f;
            try
            {
                var enemy = Enemy(Eye + Vector3.forward * 3f);
                var weapon = Machine(enemy.gameObject, "Weapon");
                // the game's bodies idle their weapon machine when stunned
                enemy.GetComponent<SetStateOnHurt>().idleStateMachine = new[] { weapon };
                // Only in the mid-melee case is the enemy's weapon machine put into a melee attack
                // before V1 punches.
                if (midMelee) weapon.SetNextState(new BasicMeleeAttack());
                Engine.Step();
                Hurt(enemy);
                float full = enemy.healthComponent.fullHealth;

                TestWorld.Key(V1Keybinds.Punch);
                // 0.4 s lets the punch land and any stun take hold before the checks.
                Engine.Run(0.4f);

                float parry = midMelee ? v1.damage * 10f * 1.5f : 0f;
                Assert.Equal(full - Coef(2.5f) - parry, enemy.healthComponent.health, 0.01f);
                Assert.IsType<Idle>(weapon.state); // a parried swing is stunned out
                Healed(midMelee ? 0.3f : 0f);
                // Only a parry refills the stamina that Hurt emptied.
                Assert.Equal(midMelee, Motor.stamina == Motor.staminaMax);
            }
            finally { V1Config.DamageScale.Value = scale; }
        }

        // ---- 5. Whiplash ----

        /// <summary>The special held for some frames, then let go.</summary>
        void Whip(int frames)
        {
            // The special is pushed down again on each step, then released for one more step so
            // that the let-go is seen.
            for (int i = 0; i < frames; i++) { v1.inputBank.skill4.PushState(true); Engine.Step(); }
            v1.inputBank.skill4.PushState(false);
            Engine.Step();
        }

        [Fact]
        public void TheWhiplashCatchesALightEnemyAndPullsItToV1WhileTheRopeStateIsSynced()
        {
            var enemy = Enemy(Eye + Vector3.forward * 15f);
            var hook = Machine(v1.gameObject, "Hook");
            var states = new List<byte>();
            // Logs each change of the rope state carried by SyncHookVisual messages, skipping
            // repeats, so the whole sequence can be compared at the end.
            Action<R2API.Networking.Interfaces.INetMessage, R2API.Networking.NetworkDestination> seen = (m, d) =>
            {
                if (m is SyncHookVisual s && (states.Count == 0 || states[states.Count - 1] != s.state)) states.Add(s.state);
            };
            // Received is a static event, so the handler is taken off in finally whatever fails.
            R2API.Networking.NetworkingAPI.Received += seen;
            try
            {
                var standing = v1.transform.position;
                Whip(15);
                // The whip's hit does coefficient 0.5.
                Assert.Equal(enemy.healthComponent.fullHealth - Coef(0.5f), enemy.healthComponent.health, 0.01f);
                Assert.True(enemy.GetComponent<WhiplashPulled>().enabled);
                Until(() => hook.IsInMainState());
                // The enemy ends within 3 scaled units plus 2 of V1, while V1 itself moves less
                // than 0.1.
                Assert.True((enemy.corePosition - v1.corePosition).magnitude < 3f * K + 2f);
                Assert.True((v1.transform.position - standing).magnitude < 0.1f);
                // the caught-back state clears itself after 0.8 s
                Assert.Equal(0.8f, Until(() => states[states.Count - 1] == 0), 0.05f);
                // The rope passes through states 1 to 5 in order, then back to 0.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0 }, states);
            }
            finally { R2API.Networking.NetworkingAPI.Received -= seen; }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheWhiplashPullsV1ToAHeavyEnemyAndJumpLetsGo(bool jump)
        {
            var enemy = Enemy(Eye + Vector3.forward * 20f);
            // A champion counts as heavy, so the whip pulls V1 to it instead of pulling it in.
            enemy.isChampion = true;
            var hook = Machine(v1.gameObject, "Hook");
            Whip(15);
            Engine.Run(0.1f);
            Assert.Equal("Pulling", ((WhiplashState)hook.state).DebugPhase);
            Assert.False(enemy.GetComponent<WhiplashPulled>());
            // V1 has left its spawn at z 0 toward the enemy at 20.
            Assert.True(v1.transform.position.z > 2f);
            if (jump)
            {
                // A jump during the pull switches the whip to Returning and throws V1 up faster
                // than 10 scaled units a second, still well short of the enemy.
                v1.inputBank.jump.PushState(true);
                Engine.Step();
                v1.inputBank.jump.PushState(false);
                Assert.Equal("Returning", ((WhiplashState)hook.state).DebugPhase);
                Assert.True(v1.characterMotor.velocity.y > 10f * K);
                Assert.True(v1.transform.position.z < 15f);
            }
            else
            {
                Until(() => ((WhiplashState)hook.state).DebugPhase != "Pulling");
                // Without a jump the pull ends with V1 within 2 scaled units, plus its radius,
                // plus 2, of the enemy.
                Assert.True((enemy.corePosition - v1.corePosition).magnitude < 2f * K + v1.radius + 2f);
            }
        }

        [Theory]
        [InlineData(0f, 0f, 0f, false, true)]      // a beetle
        [InlineData(0f, 0f, 0f, true, false)]      // a champion
        [InlineData(16384f, 0f, 0f, false, false)] // flagged heavy
        [InlineData(0f, 1f, 0f, false, false)]     // a golem's hull
        [InlineData(0f, 0f, 300f, false, false)]   // too much mass
        public void OnlyALightEnemyIsPulledToV1(float flags, float hull, float mass, bool champion, bool light)
        {
            var enemy = Enemy(Eye + Vector3.forward * 12f);
            // The row's numbers arrive as floats and are cast to the flag and hull enums; apart
            // from the first row, each changes one property of a light beetle.
            enemy.bodyFlags |= (CharacterBody.BodyFlags)(int)flags;
            enemy.hullClassification = (HullClassification)(int)hull;
            // A mass of 0 keeps the beetle's own mass.
            if (mass > 0f) enemy.characterMotor.mass = mass;
            enemy.isChampion = champion;
            Assert.Equal(light, WhiplashState.IsLight(enemy));
            Whip(12);
            // The static check and the whip must agree: only a light enemy is given a
            // WhiplashPulled component.
            Assert.Equal(light, (bool)enemy.GetComponent<WhiplashPulled>());
        }

        [Fact]
        public void TheWhiplashCarriesV1sCannonballBackAndPopsItOutAhead()
        {
            // Fired at zero speed, the cannonball stays 8 ahead; after a two-frame whip the hook
            // already carries it, exactly at its tip.
            var ball = Fire(V1Projectiles.cannonball, Eye + Vector3.forward * 8f, Vector3.forward, v1.gameObject);
            var hook = Machine(v1.gameObject, "Hook");
            Whip(2);
            var tip = ((WhiplashState)hook.state).DebugHook;
            Assert.True(((WhiplashState)hook.state).DebugCarrying);
            Assert.Equal(tip, ball.transform.position);
            Until(() => hook.IsInMainState());
            // When the hook is back, the ball sits within 1 of the point V1's radius plus 1 along
            // the aim ray.
            var pop = v1.inputBank.GetAimRay().GetPoint(v1.radius + 1f);
            Assert.True((ball.transform.position - pop).magnitude < 1f);
        }

        [Fact]
        public void TheWhipCarriesBackV1sFrozenRocketAsTheOtherGamesRocketAndHeCatchesIt()
        {
            var rocket = Fire(V1Projectiles.rocket, Eye + Vector3.forward * 8f, Vector3.forward, v1.gameObject);
            NetMessages.Send(new ServerFreezeRockets { owner = v1.networkIdentity.netId, frozen = true }, true);
            // One step lets the freeze message be handled before the whip is thrown.
            Engine.Step();
            var hook = Machine(v1.gameObject, "Hook");
            Whip(2);
            Until(() => !rocket);
            // The rocket is taken off the world, and the other game's rocket rides the tip back.
            var carried = Object.FindObjectsOfType<Transform>().Single(t => t.name == "Rocket(Clone)").gameObject;
            Until(() => hook.IsInMainState());
            // The carried copy is gone once the hook is back, and one blast of radius 6 is
            // recorded with V1 as the attacker.
            Assert.False(carried);
            // Caught ahead of him: it blows up on him and throws him up.
            var blast = Assert.Single(shots.Blasts);
            Assert.Same(v1.gameObject, blast.attacker);
            Assert.Equal(6f, blast.radius);
            Assert.True(v1.characterMotor.velocity.y > 0f);
        }

        // ---- 6. Spiked Fist ----

        /// <summary>The Spiked Fist picked for the special, as at character select.</summary>
        void SpikedFist()
        {
            var special = v1.skillLocator.special;
            // The skill is found by its skillName among the special family's variants; Single
            // fails if it is missing or listed twice.
            special.SetBaseSkill(special.skillFamily.variants.Select(v => v.skillDef).Single(d => d.skillName == "V1SpikedFist"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheSpikedFistYanksALightEnemyInAndPullsV1ToAHeavyOne(bool heavy)
        {
            var enemy = Enemy(Eye + Vector3.forward * 15f);
            enemy.isChampion = heavy;
            SpikedFist();
            Vector3 standing = v1.corePosition, enemyAt = enemy.corePosition;
            var hook = Machine(v1.gameObject, "Hook");
            var phases = new List<byte>();
            Whip(1);
            // Logs each change of the local whip phase until the hook machine is back in its main
            // state; state 2 never appears for the Spiked Fist.
            Until(() =>
            {
                byte phase = v1.GetComponent<WhiplashVisual>().localState;
                if (phases.Count == 0 || phases[phases.Count - 1] != phase) phases.Add(phase);
                return hook.IsInMainState();
            });
            Assert.Equal(new byte[] { 1, 3, 4, 5 }, phases);   // flying, pulling, returning, caught back
            Assert.True((enemy.corePosition - v1.corePosition).magnitude < 6f);
            // Whichever side moved more than 5 shows who was pulled: V1 to a heavy enemy, or a
            // light enemy to V1; either way they end within 6.
            Assert.Equal(heavy, (v1.corePosition - standing).magnitude > 5f);
            Assert.Equal(!heavy, (enemy.corePosition - enemyAt).magnitude > 5f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheSpikedFistFliesFromTheHandQuietlyAndLatchesOntoV1sRocket(bool grabsRockets)
        {
            // Global config, so it is saved and restored in finally.
            bool setting = V1Config.SpikedFistGrabsRockets.Value;
            V1Config.SpikedFistGrabsRockets.Value = grabsRockets;
            try
            {
                SpikedFist();
                // The rocket is fired upward at zero speed, so it stays 10 ahead where the fist
                // flies.
                var rocket = Fire(V1Projectiles.rocket, Eye + Vector3.forward * 10f, Vector3.up, v1.gameObject);
                // The Loader's own yank-hook sound is read before the whip, so the test can check
                // that making V1's fist left it unchanged.
                string loaderSound = EntityStates.Loader.FireYankHook.fireSoundString;

                Whip(1);
                var throwInfo = Assert.Single(shots.Projectiles);
                // The throw starts at the hand position worked out from the aim ray, not at the
                // aim origin.
                Assert.Equal(WhiplashState.HandPosition(v1.inputBank.GetAimRay()), throwInfo.position);
                var fist = Object.FindObjectsOfType<SpikedWhiplash>().Single().gameObject;
                Assert.Same(v1.gameObject, fist.GetComponent<ProjectileController>().owner);
                // The fist's grapple exit sound and stick sound are blank strings, so it flies and
                // sticks without sound.
                Assert.Equal("", fist.GetComponent<ProjectileGrappleController>().exitSoundString);
                Assert.Equal("", fist.GetComponent<ProjectileStickOnImpact>().stickSoundString);
                Assert.Equal(loaderSound, EntityStates.Loader.FireYankHook.fireSoundString);
                Assert.Equal(1, v1.GetComponent<WhiplashVisual>().localState);

                // In 0.3 s the fist reaches the rocket. It sticks and becomes the rocket's child
                // only when grabbing rockets is on, and the phase then moves from 1 to 3.
                Engine.Run(0.3f);
                Assert.Equal(grabsRockets, fist.GetComponent<ProjectileStickOnImpact>().stuck);
                Assert.Equal(grabsRockets, fist.transform.parent == rocket.transform);
                Assert.Equal(grabsRockets ? 3 : 1, v1.GetComponent<WhiplashVisual>().localState);
            }
            finally { V1Config.SpikedFistGrabsRockets.Value = setting; }
        }
    }
}
