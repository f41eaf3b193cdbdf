using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using Rebindables;
using RoR2;
using RoR2.CharacterAI;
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
    /// The three enemies. Their models come from the other game's install, which is absent here,
    /// so their Init registers nothing; their brains run on a body that carries what their Init
    /// gives it less the model (the beetle's clone, the "Body" machine in their states, their
    /// model and brain components, the master, and the prefabs that need no model), with a plain
    /// model holding the points the Mass's model is read for.
    /// </summary>
    [Collection("host")]
    public class EnemyTests : IDisposable
    {
        readonly Made made = new Made();
        readonly CharacterBody v1;

        public EnemyTests()
        {
            PluginHost.Start();
            v1 = PluginHost.SpawnV1(new Vector3(0f, 2f, 0f));
            Keep(TestWorld.Floor());
        }

        GameObject Keep(GameObject go) => made.Keep(go);

        public void Dispose()
        {
            foreach (var p in Object.FindObjectsOfType<ProjectileController>())
                if (p.owner && (made.Contains(p.owner) || p.owner == v1.gameObject)) Object.DestroyImmediate(p.gameObject);
            made.DestroyAll();
            if (v1) Object.DestroyImmediate(v1.gameObject);
            HideousMass.shotPrefab = HideousMass.spearPrefab = null;
            Engine.Step();
            Assert.Empty(Engine.Exceptions);
        }

        static GameObject Beetle() => TestWorld.BeetlePrefab;

        /// <summary>The body as UkHeavy.Build leaves it for the machine: spawn state first, then the main state.</summary>
        static GameObject Body(string name, Type spawn, Type death)
        {
            var body = PrefabAPI.InstantiateClone(Beetle(), name, true);
            var machine = body.GetComponents<EntityStateMachine>().Single(m => m.customName == "Body");
            machine.initialStateType = new SerializableEntityStateType(spawn);
            machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(death);
            return body;
        }

        static GameObject massBody, massMaster, cerberusBody, cerberusMaster, filthBody, filthMaster, shot, spear;

        static void MakeMass()
        {
            if (massBody) return;
            massBody = Body("ROUKHideousMassBody", typeof(MassSpawn), typeof(MassDeath));
            var model = massBody.GetComponent<ModelLocator>().modelTransform;
            Point(model, "ShootPointR", new Vector3(3f, 8f, 0f));
            Point(model, "ShootPointL", new Vector3(-3f, 8f, 0f));
            Point(model, "ShootPointC", new Vector3(0f, 8f, 2f));
            var tail = Point(model, "spine6", new Vector3(0f, 10f, -3f));
            Point(tail, "TailBase", Vector3.zero);
            Point(tail, "Spear", Vector3.zero);
            massBody.AddComponent<MassModel>();
            massBody.AddComponent<MassBrain>();
            massMaster = UkHeavy.BuildMaster(massBody, "Hideous Mass", 0f, false);
            shot = UkEnemyProjectiles.Make("ROUKMassShot", "Assets/Prefabs/Attacks and Projectiles/Projectile Explosive HH.prefab",
                80f * UkHeavy.K, UkHeavy.U * 1f, 1f, 7.5f, 2, true);
            spear = (GameObject)typeof(HideousMass).GetMethod("MakeSpear", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        static Transform Point(Transform parent, string name, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        /// <summary>A monster of this master spawned where asked, its AI's enemy set to the target.</summary>
        CharacterBody Spawn(GameObject masterPrefab, Vector3 at, CharacterBody target)
        {
            var master = Keep(Object.Instantiate(masterPrefab)).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.GetComponent<BaseAI>().currentEnemy.gameObject = target.gameObject;
            var body = master.SpawnBody(at, Quaternion.identity);
            Keep(body.gameObject);
            return body;
        }

        CharacterBody Mass(Vector3 at)
        {
            MakeMass();
            HideousMass.shotPrefab = shot;
            HideousMass.spearPrefab = spear;
            return Spawn(massMaster, at, v1);
        }

        /// <summary>Steps the game, noting each state the "Body" machine enters and each projectile of these prefabs fired (where it started).</summary>
        static (List<Type> states, List<(GameObject prefab, Vector3 at)> fired) Watch(CharacterBody body, float seconds, params GameObject[] prefabs)
        {
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            var states = new List<Type>();
            var fired = new List<(GameObject, Vector3)>();
            var seen = new HashSet<ProjectileController>(Object.FindObjectsOfType<ProjectileController>());
            EntityState last = machine.state;
            for (int i = 0; i < Mathf.CeilToInt(seconds * 60f); i++)
            {
                Engine.Step();
                if (machine.state != last && machine.state != null) { last = machine.state; states.Add(last.GetType()); }
                foreach (var p in Object.FindObjectsOfType<ProjectileController>())
                    if (seen.Add(p) && p.owner == body.gameObject)
                        fired.Add((prefabs.FirstOrDefault(f => ProjectileCatalog.GetProjectileIndex(f) == p.catalogIndex), p.transform.position));
            }
            return (states, fired);
        }

        [Fact]
        public void WithoutTheOtherGamesModelsNoEnemyIsRegistered()
        {
            Assert.Null(Filth.bodyPrefab);
            Assert.Null(Cerberus.bodyPrefab);
            Assert.Null(HideousMass.bodyPrefab);
            Assert.Null(Filth.masterPrefab ?? Cerberus.masterPrefab ?? HideousMass.masterPrefab);
            Assert.Equal(new[] { V1Content.BodyName }, ContentAddition.Bodies.Select(b => b.name));
        }

        [Fact]
        public void TheMassBrainShootsAndThrowsItsSpearFromAfar()
        {
            // Far off (past its battle range), the Mass stays in its scout stance and alternates
            // its two ranged attacks: the explosive shots from both hands, and the tail spear.
            var mass = Mass(new Vector3(0f, 2f, 80f));
            var (states, fired) = Watch(mass, 8f, shot, spear);

            Assert.Equal(typeof(MassSpawn), states[0]);
            var attacks = states.Where(s => s != typeof(GenericCharacterMain)).Skip(1).Take(2).ToHashSet();
            Assert.Equal(new HashSet<Type> { typeof(MassExplosive), typeof(MassSpearWindup) }, attacks);
            Assert.Contains(fired, f => f.prefab == spear);
            var shots = fired.Where(f => f.prefab == shot).Select(f => f.at).ToList();
            Assert.True(shots.Count >= 2);
            Assert.Contains(shots, at => at.x > 0f);
            Assert.Contains(shots, at => at.x < 0f);
        }

        [Fact]
        public void NoSpearIsThrownWhileOneIsOut()
        {
            var mass = Mass(new Vector3(0f, 2f, 80f));
            mass.GetComponent<MassBrain>().spearOut = true;
            var (states, fired) = Watch(mass, 9f, shot, spear);

            Assert.DoesNotContain(typeof(MassSpearWindup), states);
            Assert.True(states.Count(s => s == typeof(MassExplosive)) >= 2);
            Assert.DoesNotContain(fired, f => f.prefab == spear);
        }

        [Fact]
        public void BelowSevenTwelfthsOfItsHealthTheMassGoesCrazyShootingHandByHand()
        {
            var mass = Mass(new Vector3(0f, 2f, 80f));
            Engine.Step();
            mass.healthComponent.health = mass.healthComponent.fullHealth * 0.3f;
            var (states, fired) = Watch(mass, 7f, shot, spear);

            // Once crazy it only shoots, one hand after the other, and throws its spear.
            var attacks = states.Where(s => s != typeof(GenericCharacterMain) && s != typeof(MassSpawn)).ToList();
            Assert.Equal(typeof(MassCrazyStart), attacks[0]);
            Assert.All(attacks.Skip(1), s => Assert.Equal(typeof(MassSpearWindup), s));
            var hands = fired.Where(f => f.prefab == shot).Select(f => Math.Sign(f.at.x)).ToList();
            Assert.True(hands.Count >= 4);
            Assert.All(hands.Zip(hands.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        }

        [Fact]
        public void APunchedSpearFliesBackIntoTheMassAndHurtsIt()
        {
            var mass = Mass(new Vector3(0f, 2f, 40f));
            var machine = EntityStateMachine.FindByCustomName(mass.gameObject, "Body");
            var brain = mass.GetComponent<MassBrain>();
            Engine.Run(1.1f);
            machine.SetNextState(new MassSpearWindup());
            UkMassSpear thrown = null;
            for (int i = 0; i < 120 && !thrown; i++) { Engine.Step(); thrown = Object.FindObjectOfType<UkMassSpear>(); }
            Assert.True(brain.spearOut);
            Assert.Same(thrown, brain.spear);

            // V1 punches as the spear comes within its reach.
            var reach = Arms.ArmStates.Reach;
            var center = v1.inputBank.aimOrigin + v1.inputBank.aimDirection * reach * 0.6f;
            for (int i = 0; i < 60 && (thrown.transform.position - center).magnitude > reach * 0.8f; i++) Engine.Step();
            RebindAPI.SetHeld(V1Keybinds.Punch, true);
            Engine.Step();
            RebindAPI.SetHeld(V1Keybinds.Punch, false);
            Assert.False(thrown.canDeflect);
            Assert.True(v1.GetComponent<Visuals.V1FirstPerson>().parryFlashShowing);
            var full = mass.healthComponent.fullHealth;
            Engine.Run(1.5f);

            Assert.False(thrown);
            Assert.False(brain.spearOut);
            Assert.InRange(mass.healthComponent.health, full * 0.5f, full * 0.6f);
            Assert.IsType<MassSpearParried>(machine.state);
        }

        [Theory]
        [InlineData(40f, typeof(CerberusThrow))]
        [InlineData(6f, typeof(CerberusStomp), typeof(CerberusTackle))]
        public void TheCerberusThrowsFromAfarAndStompsOrTacklesUpClose(float distance, params Type[] first)
        {
            if (!cerberusBody)
            {
                cerberusBody = Body("ROUKCerberusBody", typeof(CerberusSpawn), typeof(CerberusDeath));
                cerberusBody.AddComponent<CerberusModel>();
                cerberusBody.AddComponent<CerberusBrain>();
                cerberusMaster = UkHeavy.BuildMaster(cerberusBody, "Cerberus", 4.2f * UkHeavy.U, true);
            }
            var cerberus = Spawn(cerberusMaster, new Vector3(0f, 2f, distance), v1);
            var (states, _) = Watch(cerberus, 2.5f);

            Assert.Equal(new[] { typeof(CerberusSpawn), typeof(GenericCharacterMain) }, states.Take(2));
            Assert.Contains(states[2], first);
        }

        [Theory]
        [InlineData(12f, 8f, true)]     // well above and within 20: it dives
        [InlineData(3f, 0f, false)]     // within its bite's reach: no dive
        public void AFilthOnTheHighestDifficultyDivesAtATargetWellAbove(float distance, float height, bool dives)
        {
            if (!filthBody)
            {
                filthBody = Body("ROUKFilthBody", typeof(FilthSpawn), typeof(FilthDeath));
                filthBody.AddComponent<FilthModel>();
                filthBody.AddComponent<FilthBrain>();
                filthMaster = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab").WaitForCompletion(), "ROUKFilthMaster", true);
                filthMaster.GetComponent<CharacterMaster>().bodyPrefab = filthBody;
            }
            Keep(TestWorld.Box("Ledge", new Vector3(0f, height - 0.5f, 0f), new Vector3(2f, 1f, 2f)));
            v1.transform.position = new Vector3(0f, height + 2f, 0f);
            var filth = Spawn(filthMaster, new Vector3(0f, 2f, distance), v1);
            Engine.Step();
            filth.GetComponent<FilthBrain>().difficulty = 4;
            var (states, _) = Watch(filth, 2f);

            Assert.Equal(dives, states.Contains(typeof(FilthJump)));
        }

        [Fact]
        public void AnEnemyCardJoinsTheSpawnPoolOnlyWhileEveryPlayerIsV1()
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "cscROUKTest";
            UkSpawnPool.Add(card, "Basic Monsters");
            var other = Keep(new GameObject("OtherPlayer"));
            try
            {
                var pool = Pool<DirectorCardCategorySelection>();
                pool.GenerateDirectorCardWeightedSelection();
                pool.GenerateDirectorCardWeightedSelection();
                Assert.Single(pool.categories[0].cards, c => c.spawnCard == card);
                Assert.DoesNotContain(pool.categories[1].cards, c => c.spawnCard == card);

                var family = Pool<FamilyDirectorCardCategorySelection>();
                family.GenerateDirectorCardWeightedSelection();
                Assert.DoesNotContain(family.categories[0].cards, c => c.spawnCard == card);

                // A second player who plays another survivor: the card leaves the pool.
                var master = other.AddComponent<CharacterMaster>();
                master.bodyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
                other.AddComponent<PlayerCharacterMasterController>();
                var selection = pool.GenerateDirectorCardWeightedSelection();
                Assert.DoesNotContain(pool.categories[0].cards, c => c.spawnCard == card);
                Assert.Equal(1, selection.Count);
            }
            finally
            {
                // The pool's entries last the whole process; the test's card leaves them.
                var entries = (System.Collections.IList)typeof(UkSpawnPool).GetField("entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                for (int i = entries.Count - 1; i >= 0; i--)
                    if ((CharacterSpawnCard)entries[i].GetType().GetField("card").GetValue(entries[i]) == card) entries.RemoveAt(i);
            }
        }

        static T Pool<T>() where T : DirectorCardCategorySelection
        {
            var pool = ScriptableObject.CreateInstance<T>();
            var beetle = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            pool.categories = new[]
            {
                new DirectorCardCategorySelection.Category { name = "Basic Monsters", selectionWeight = 1f, cards = new[] { new DirectorCard { spawnCard = beetle, selectionWeight = 1 } } },
                new DirectorCardCategorySelection.Category { name = "Champions", selectionWeight = 1f, cards = new DirectorCard[0] },
            };
            return pool;
        }
    }
}
