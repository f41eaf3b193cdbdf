/*
 * Tests the three enemies: each test spawns an enemy from the stage's card near V1, steps the
 * engine and checks the states, projectiles and damage that follow. The constructor starts the
 * plug-in, lays a floor, starts a run on Hard difficulty, spawns V1 and steps once. Until and
 * Watch drive the engine and record each new state entered by each watched body's "Body" machine,
 * so the tests can assert which states occurred. Anything a test creates goes through Keep, so
 * Dispose can remove it, end the run and fail the test if the engine recorded any exception after
 * the test began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using ROUK.Enemies;
using ROUK.Survivor;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// The three enemies, registered at the plug-in's start from the other game's stand-in install: a run on the
    /// hardest difficulty, V1 spawned on a floor, each enemy spawned from the stage's card as the director spawns
    /// it, fighting through its master's AI (issue 22).
    /// </summary>
    [Collection("host")]
    public class EnemyTests : IDisposable
    {
        /// <summary>
        /// Holds every object passed to Keep, so Dispose destroys all of them, even after a failed
        /// assertion.
        /// </summary>
        readonly Made made = new Made();
        /// <summary>
        /// The count of engine exceptions recorded before this test, so Dispose checks only the
        /// ones this test caused.
        /// </summary>
        readonly int errors = Engine.Exceptions.Count;
        readonly CharacterBody v1;

        public EnemyTests()
        {
            PluginHost.Start();
            Keep(TestWorld.Floor());
            Keep(new GameObject("Run").AddComponent<Run>()).selectedDifficulty = DifficultyIndex.Hard;
            v1 = PluginHost.SpawnV1(new Vector3(0f, 2f, 0f));
            // One step so the floor, the run and V1 have started before a test looks at them.
            Engine.Step();
        }

        T Keep<T>(T o) where T : Object => made.Keep(o);

        public void Dispose()
        {
            // Projectiles are not kept through Keep, so they are found and destroyed here before
            // the kept objects go.
            foreach (var p in Object.FindObjectsOfType<ProjectileController>()) Object.DestroyImmediate(p.gameObject);
            made.DestroyAll();
            TestWorld.EndRun();
            Engine.Step();
            // Fails the test on any exception recorded since construction, including ones from
            // this teardown.
            Assert.Empty(Engine.Exceptions.Skip(errors));
        }

        /// <summary>The stage's card of this name, as the director draws it, spawned with its feet at this point.</summary>
        CharacterBody Spawn(string card, Vector3 at) => Keep(TestWorld.FromCard(card, at)).GetBody();

        /// <summary>Steps the game until the condition holds (or the time runs out), noting each state each body's
        /// "Body" machine enters.</summary>
        static List<Type> Until(float seconds, Func<bool> done, params CharacterBody[] bodies)
        {
            var states = new List<Type>();
            var last = new EntityState[bodies.Length];
            // i counts steps, read as sixtieths of a second: Until(4f, ...) allows up to 240 steps
            // before giving up.
            for (int i = 0; ; i++)
            {
                for (int b = 0; b < bodies.Length; b++)
                {
                    // A destroyed body tests false, so its state is skipped rather than read from
                    // a dead object.
                    var state = bodies[b] ? State(bodies[b]) : null;
                    // Records a state only when the machine holds a different state object than
                    // last seen, so a state held over many frames is listed once.
                    if (state != null && state != last[b]) states.Add((last[b] = state).GetType());
                }
                // The condition is checked after recording, so the state held when it becomes true
                // is included; with 0 seconds no step is taken.
                if (i >= seconds * 60f || done()) return states;
                Engine.Step();
            }
        }

        static EntityState State(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;

        /// <summary>
        /// Never stops early, so it always runs the full time; with no bodies it only steps the
        /// game.
        /// </summary>
        static List<Type> Watch(float seconds, params CharacterBody[] bodies) => Until(seconds, () => false, bodies);

        static IEnumerable<ProjectileController> Fired(CharacterBody by, GameObject prefab) =>
            Object.FindObjectsOfType<ProjectileController>().Where(p => p.owner == by.gameObject && p.catalogIndex == ProjectileCatalog.GetProjectileIndex(prefab));

        void Place(Vector3 feet)
        {
            // Moves the root by the offset between root and feet, so V1's feet land exactly on the
            // given point.
            v1.characterMotor.Motor.SetPosition(feet + (v1.transform.position - v1.footPosition));
            // Clears velocity so motion from before the move does not carry V1 off the spot.
            v1.characterMotor.velocity = Vector3.zero;
        }

        [Fact]
        public void TheFilthWalksAtV1DivesWhenV1StandsAboveAndBitesWhenNear()
        {
            // A raised ledge so that V1 stands above the Filth, which should make it dive.
            Keep(TestWorld.Box("Ledge", new Vector3(0f, 7.5f, 0f), new Vector3(2f, 1f, 2f)));
            Place(new Vector3(0f, 8f, 0f));
            var filth = Spawn("cscROUKFilth", new Vector3(0f, 0f, 30f));
            // Waits until the Filth has come 8 units nearer V1, from z 30 to below 22.
            var states = Until(4f, () => filth.transform.position.z < 22f, filth);
            // Exact order: the spawn state, then the main state, with nothing else in between.
            Assert.Equal(new[] { typeof(FilthSpawn), typeof(GenericCharacterMain) }, states);
            states.AddRange(Watch(2f, filth));
            Assert.Contains(typeof(FilthJump), states);

            // Back on the floor, 8 units behind the origin, close enough for a bite.
            Place(new Vector3(0f, 0f, -8f));
            float full = v1.healthComponent.health;
            states = Until(4f, () => v1.healthComponent.health < full, filth);
            Assert.Contains(typeof(FilthBite), states);
            Assert.True(v1.healthComponent.health < full);
        }

        [Fact]
        public void TheCerberusThrowsItsOrbFromAfarTacklesWhenNearAndEnragesWhenAnotherDies()
        {
            // V1 stands on a step, higher than a stomp reaches yet not so high that a Cerberus would only throw.
            Keep(TestWorld.Box("Step", new Vector3(0f, 5.5f, 0f), new Vector3(3f, 1f, 3f)));
            Place(new Vector3(0f, 6f, 0f));
            var far = Spawn("cscROUKCerberus", new Vector3(0f, 0f, 50f));
            var near = Spawn("cscROUKCerberus", new Vector3(8f, 0f, 0f));
            var farStates = Until(5f, () => Fired(far, Cerberus.orbPrefab).Any(), far);
            Assert.Contains(typeof(CerberusThrow), farStates);
            Assert.Single(Fired(far, Cerberus.orbPrefab));
            Assert.Contains(typeof(CerberusTackle), Until(6f, () => State(near) is CerberusTackle, near));

            // One dies (limp, its body removed); a second later the other enrages.
            var statue = near.modelLocator.modelTransform;
            near.healthComponent.TakeDamage(new DamageInfo { attacker = v1.gameObject, damage = 1e6f, position = near.corePosition });
            // Steps 1.2 seconds (72 steps) so the other Cerberus's delayed rage can begin.
            Watch(1.2f);
            Assert.False(near);
            // The model outlives the removed body and is detached from it, as a ragdoll would be.
            Assert.True(statue && !statue.parent);
            Assert.True(far.HasBuff(Cerberus.enragedBuff));
            Assert.True(far.GetComponent<CerberusBrain>().IsEnraged);
        }

        [Fact]
        public void TheMassSlamsWhenNearShootsAndThrowsItsSpearFromAfarAndAPunchedSpearHurtsItIntoCraziness()
        {
            var mass = Spawn("cscROUKHideousMass", new Vector3(0f, 0f, 30f));
            // Near, it turns to battle with a slam that sends out its shockwave.
            var states = Until(4f, () => Object.FindObjectOfType<UkShockwave>(), mass);
            Assert.Contains(typeof(MassToBattle), states);
            Assert.True(Object.FindObjectOfType<UkShockwave>());

            Place(new Vector3(0f, 0f, -50f));
            UkMassSpear spear = null;
            bool shot = false;
            // The flag stays true once any shot is seen, even if that projectile is later gone.
            Func<bool> shooting = () => shot |= Fired(mass, HideousMass.shotPrefab).Any();
            // Polls for shots at every step and ends once a spear exists, keeping it in spear.
            states = Until(40f, () => { shooting(); return spear = Object.FindObjectOfType<UkMassSpear>(); }, mass);
            Assert.Contains(typeof(MassSpearWindup), states);
            Assert.True(spear);

            // V1 punches as the spear comes within its reach; the spear flies back into the Mass.
            var reach = Arms.ArmStates.Reach;
            // A point 0.6 of the punch reach along V1's aim; the spear is awaited until it is
            // within 0.9 reach of it.
            var center = v1.inputBank.aimOrigin + v1.inputBank.aimDirection * reach * 0.6f;
            Until(1f, () => (spear.transform.position - center).magnitude < reach * 0.9f);
            TestWorld.Key(V1Keybinds.Punch);
            Assert.False(spear.canDeflect);
            Assert.False(spear.stuckInTarget);
            // shooting() goes first so shots are still polled at every step; the Mass must both
            // have shot and reached MassCrazyStart.
            states.AddRange(Until(6f, () => shooting() && State(mass) is MassCrazyStart, mass));
            Assert.True(shot);
            Assert.Contains(typeof(MassSpearParried), states);
            Assert.Contains(typeof(MassCrazyStart), states);
        }

        [Fact]
        public void EachEnemyKilledByV1sGunsDiesThroughItsDeathStateAndIsRemoved()
        {
            using var gunner = new Gunner();
            gunner.Equip("RailElectric");
            // Each card with whether its enemy leaves a ragdoll rather than passing through a
            // death state.
            foreach (var (card, ragdoll) in new[] { ("cscROUKFilth", true), ("cscROUKCerberus", true), ("cscROUKHideousMass", false) })
            {
                var enemy = Spawn(card, new Vector3(0f, 0f, 30f));
                var model = enemy.modelLocator.modelTransform;
                var states = new List<Type>();
                // Up to 120 shots; each one aims at the main hurtbox and refills the charges so
                // the press fires.
                for (int shot = 0; shot < 120 && enemy && enemy.healthComponent.alive; shot++)
                {
                    gunner.Aim(model.GetComponent<HurtBoxGroup>().mainHurtBox.transform.position);
                    gunner.Weapons.charges.RefillAll();
                    gunner.Press(true);
                }
                // After the last shot, waits up to 4 seconds for the body to be removed, recording
                // its death states.
                states.AddRange(Until(4f, () => !enemy, enemy));
                Assert.False(enemy);
                // The Filth and the Cerberus die limp, leaving their ragdolls; the Mass bursts at the end of its death.
                if (ragdoll) Assert.True(model && !model.parent);
                else Assert.Contains(typeof(MassDeath), states);
            }
        }

        [Fact]
        public void TheEnemyCardsJoinTheStagesPoolOnceOutsideFamilyPoolsWhileEveryPlayerIsV1()
        {
            var stage = ClassicStageInfo.instance;
            stage.RebuildCards();
            var categories = stage.monsterCategories.categories;
            // Each of the first three categories holds the stage's own card followed by one enemy
            // card.
            Assert.Equal(new[] { "cscBeetle", "cscROUKFilth" }, categories[0].cards.Select(c => c.spawnCard.name));
            Assert.Equal(new[] { "cscClayBruiser", "cscROUKCerberus" }, categories[1].cards.Select(c => c.spawnCard.name));
            Assert.Equal(new[] { "cscTitanGolem", "cscROUKHideousMass" }, categories[2].cards.Select(c => c.spawnCard.name));

            // A family selection built from the same basic cards; generating it drops the enemy
            // card and keeps only the Beetle.
            var family = ScriptableObject.CreateInstance<FamilyDirectorCardCategorySelection>();
            family.categories = new[] { new DirectorCardCategorySelection.Category { name = "Basic Monsters", selectionWeight = 1f, cards = categories[0].cards } };
            family.GenerateDirectorCardWeightedSelection();
            Assert.Equal(new[] { "cscBeetle" }, family.categories[0].cards.Select(c => c.spawnCard.name));

            // A second player who plays another survivor: the cards leave the pool.
            var other = Keep(new GameObject("OtherPlayer"));
            // A second player whose master uses the Commando body, so not every player is V1.
            other.AddComponent<CharacterMaster>().bodyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            other.AddComponent<PlayerCharacterMasterController>();
            stage.RebuildCards();
            // After this rebuild the enemy cards are gone and the selection holds 3 entries.
            Assert.Equal(3, stage.monsterSelection.Count);
        }
    }
}
