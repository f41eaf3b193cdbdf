// Stand-in for the game's own content (its prefabs and assets behind Addressables keys and legacy
// resource paths): each key the plug-in loads gives a plain object of that kind carrying just the
// components and fields the plug-in reads from it. A key not listed here (or in the other HostContent
// files) gives nothing, as in the game.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Stubs
{
    public static partial class HostContent
    {
        /// <summary>
        /// FalseSonBody is the one body here left without Hurtable, so it has no hurt box, whereas
        /// the game's False Son body can be hit.
        /// </summary>
        static readonly Dictionary<string, Func<UnityEngine.Object>> builders = new Dictionary<string, Func<UnityEngine.Object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["RoR2/Base/Commando/CommandoBody.prefab"] = () => Hurtable(Body("CommandoBody", pod: Pod("SurvivorPod"))),
            ["RoR2/DLC2/FalseSon/FalseSonBody.prefab"] = () => Body("FalseSonBody", pod: Pod("FalseSonMeteorPod")),
            ["RoR2/Base/Beetle/BeetleBody.prefab"] = () => Hurtable(Body("BeetleBody", pod: null)),
            ["RoR2/Base/Commando/CommandoMonsterMaster.prefab"] = () => Master("CommandoMonsterMaster"),
            ["RoR2/Base/Beetle/BeetleMaster.prefab"] = () => Master("BeetleMaster", "RoR2/Base/Beetle/BeetleBody.prefab"),
            ["RoR2/Base/Lemurian/LemurianBody.prefab"] = () => Hurtable(Body("LemurianBody", pod: null)),
            ["RoR2/Base/Titan/TitanBody.prefab"] = () => Stats(Hurtable(Body("TitanBody", pod: null)), 2100f, 630f, 15f),
            ["RoR2/Base/ClayBruiser/ClayBruiserBody.prefab"] = () => Stats(Hurtable(Body("ClayBruiserBody", pod: null)), 800f, 240f, 15f),
            ["RoR2/Base/Beetle/cscBeetle.asset"] = () => Card("cscBeetle", HullClassification.Human, 10, "RoR2/Base/Beetle/BeetleMaster.prefab"),
            ["RoR2/Base/Titan/cscTitanGolem.asset"] = () => Card("cscTitanGolem", HullClassification.BeetleQueen, 600, "RoR2/Base/Titan/TitanMaster.prefab"),
            ["RoR2/Base/ClayBruiser/cscClayBruiser.asset"] = () => Card("cscClayBruiser", HullClassification.Golem, 150, "RoR2/Base/ClayBruiser/ClayBruiserMaster.prefab"),
            ["RoR2/Base/Lemurian/LemurianMaster.prefab"] = () => Master("LemurianMaster", "RoR2/Base/Lemurian/LemurianBody.prefab"),
            ["RoR2/Base/Titan/TitanMaster.prefab"] = () => Master("TitanMaster", "RoR2/Base/Titan/TitanBody.prefab"),
            ["RoR2/Base/ClayBruiser/ClayBruiserMaster.prefab"] = () => Master("ClayBruiserMaster", "RoR2/Base/ClayBruiser/ClayBruiserBody.prefab"),
            ["RoR2/Base/Commando/CommandoDisplay.prefab"] = () => Display("CommandoDisplay"),
            ["RoR2/Base/Lemurian/Fireball.prefab"] = () => Projectile("Fireball", explodes: true),
            ["RoR2/Base/Commando/CommandoGrenadeProjectile.prefab"] = () => Projectile("CommandoGrenadeProjectile", explodes: true),
            ["RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab"] = () => Projectile("ToolbotGrenadeLauncherProjectile", explodes: true),
            ["RoR2/Base/Common/MissileProjectile.prefab"] = () => Projectile("MissileProjectile", explodes: true),
            ["RoR2/Base/Treebot/SyringeProjectile.prefab"] = () => Projectile("SyringeProjectile", explodes: false),
            ["RoR2/DLC2/Chef/ChefImpactOil.prefab"] = () => OilPuddle(),
            ["RoR2/Base/Saw/Sawmerang.prefab"] = () => Boomerang(),
            ["RoR2/Base/Loader/LoaderYankHook.prefab"] = () => Grapple(),
            ["Prefabs/Projectiles/VendingMachineProjectile"] = () => Projectile("VendingMachineProjectile", explodes: false),
            ["RoR2/Base/Loader/FireYankHook.asset"] = () => YankSkill(),
            ["RoR2/Base/UI/SettingsPanel.prefab"] = () => SettingsPanel("SettingsPanel"),
            ["RoR2/Base/UI/SettingsPanelTitle.prefab"] = () => SettingsPanel("SettingsPanelTitle"),
        };

        static readonly Dictionary<string, UnityEngine.Object> built = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The game's object for this key, built once; null where the game has none.</summary>
        public static UnityEngine.Object Build(string key)
        {
            if (key == null) return null;
            lock (built)
            {
                if (!built.TryGetValue(key, out var made) || !made)
                {
                    var build = builders.TryGetValue(key, out var b) ? b : GameAsset(key);
                    if (build == null) return null;
                    built[key] = made = build();
                }
                return made;
            }
        }

        internal static GameObject Asset(string name) => new GameObject(name) { isAsset = true };

        // A survivor's pod: a seat for its passenger, opened by the pod's controller.
        static GameObject Pod(string name)
        {
            var go = Asset(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<VehicleSeat>();
            go.AddComponent<SurvivorPodController>();
            return go;
        }

        static GameObject Body(string name, GameObject pod)
        {
            var go = Asset(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Rigidbody>().isKinematic = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<Interactor>();
            go.AddComponent<TeamComponent>();
            var body = go.AddComponent<CharacterBody>();
            // Every body starts from these values, which are Commando's in the game. The game's
            // Beetle and Lemurian bodies have lower health of their own, and this stub doesn't set
            // it; Stats changes only Titan and Clay Bruiser.
            body.baseMaxHealth = 110f;
            body.baseDamage = 12f;
            body.baseMoveSpeed = 7f;
            body.preferredPodPrefab = pod;
            go.AddComponent<HealthComponent>();
            go.AddComponent<CameraTargetParams>();
            go.AddComponent<SfxLocator>();
            go.AddComponent<SetStateOnHurt>();
            go.AddComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            var main = Machine(go, "Body", typeof(GenericCharacterMain));
            main.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterSpawnState));
            var weapon = Machine(go, "Weapon", typeof(Idle));
            var network = go.AddComponent<NetworkStateMachine>();
            typeof(NetworkStateMachine).GetField("stateMachines", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                ?.SetValue(network, new[] { main, weapon });
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = Skill(go, "Primary");
            skills.secondary = Skill(go, "Secondary");
            skills.utility = Skill(go, "Utility");
            skills.special = Skill(go, "Special");

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(go.transform, false);
            var model = new GameObject("mdl" + name);
            model.transform.SetParent(modelBase.transform, false);
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<ChildLocator>();
            model.AddComponent<HurtBoxGroup>();
            model.AddComponent<Animator>();
            var locator = go.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            return go;
        }

        // The body's model gets its hurt box on the precise layer, the group's main box and bullseye: a capsule over the
        // trunk and head (the legs, below the lower third of the body's height, are left out).
        static GameObject Hurtable(GameObject go)
        {
            var body = go.GetComponent<CharacterBody>();
            var group = body.modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
            var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            box.transform.SetParent(group.transform, false);
            var capsule = box.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 1.3f;
            capsule.center = new Vector3(0f, 0.25f, 0f);
            var hurt = box.AddComponent<HurtBox>();
            hurt.healthComponent = body.healthComponent;
            hurt.hurtBoxGroup = group;
            hurt.isBullseye = true;
            group.hurtBoxes = new[] { hurt };
            group.mainHurtBox = hurt;
            return go;
        }

        static GameObject Stats(GameObject go, float health, float perLevel, float armor)
        {
            var body = go.GetComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.levelMaxHealth = perLevel;
            body.baseArmor = armor;
            return go;
        }

        // A monster's spawn card: the hull it needs, what the director pays for it and the master it spawns.
        static CharacterSpawnCard Card(string name, HullClassification hull, int cost, string master)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name;
            card.prefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(master).WaitForCompletion();
            card.hullSize = hull;
            card.directorCreditCost = cost;
            return card;
        }

        /// <summary>A stage's monster pool: its beetles, and its minibosses and champions, each category with its cards.</summary>
        public static DirectorCardCategorySelection StageMonsters()
        {
            var pool = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            DirectorCardCategorySelection.Category Category(string name, string card) => new DirectorCardCategorySelection.Category
            {
                name = name, selectionWeight = 1f,
                cards = new[] { new DirectorCard { spawnCard = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<CharacterSpawnCard>(card).WaitForCompletion(), selectionWeight = 1 } },
            };
            pool.categories = new[]
            {
                Category("Basic Monsters", "RoR2/Base/Beetle/cscBeetle.asset"),
                Category("Minibosses", "RoR2/Base/ClayBruiser/cscClayBruiser.asset"),
                Category("Champions", "RoR2/Base/Titan/cscTitanGolem.asset"),
            };
            return pool;
        }

        static EntityStateMachine Machine(GameObject go, string name, Type state)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(state);
            m.mainStateType = new SerializableEntityStateType(state);
            return m;
        }

        static GenericSkill Skill(GameObject go, string name)
        {
            var s = go.AddComponent<GenericSkill>();
            s.skillName = name;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            def.activationStateMachineName = "Weapon";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(s, family);
            return s;
        }

        // A monster master; with a body key, the body it spawns.
        static GameObject Master(string name, string body = null)
        {
            var go = Asset(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            if (body != null) master.bodyPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(body).WaitForCompletion();
            go.AddComponent<RoR2.CharacterAI.BaseAI>();
            Machine(go, "AI", typeof(Idle));
            return go;
        }

        static GameObject Display(string name)
        {
            var go = Asset(name);
            var model = new GameObject("mdlCommandoDisplay");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<CharacterModel>();
            model.AddComponent<ChildLocator>();
            model.AddComponent<Animator>();
            return go;
        }

        static GameObject Projectile(string name, bool explodes)
        {
            var go = Asset(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>();
            go.AddComponent<TeamFilter>();
            go.AddComponent<ProjectileController>();
            go.AddComponent<ProjectileDamage>();
            var simple = go.AddComponent<ProjectileSimple>();
            // Every projectile built here gets the same speed of 60 and lifetime of 5, and every
            // explosive one a radius of 6, whereas the game's prefabs each carry their own values.
            simple.desiredForwardSpeed = 60f;
            simple.lifetime = 5f;
            if (explodes)
            {
                var blast = go.AddComponent<ProjectileImpactExplosion>();
                blast.blastRadius = 6f;
                blast.blastDamageCoefficient = 1f;
                blast.lifetime = 5f;
            }
            return go;
        }

        // CHEF's oil puddle: a still projectile that can be lit, with its damage zone, and its ghost with the oil's look
        // (a material that remaps its colours through a ramp texture).
        static GameObject OilPuddle()
        {
            var go = Projectile("ChefImpactOil", explodes: false);
            go.GetComponent<Rigidbody>().isKinematic = true;
            go.GetComponent<ProjectileSimple>().desiredForwardSpeed = 0f;
            go.AddComponent<OilController>();
            go.AddComponent<ProjectileDotZone>();
            var ghost = Asset("ChefImpactOilGhost");
            ghost.AddComponent<ProjectileGhostController>();
            var oil = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matChefOil" };
            oil.SetTexture("_RemapTex", new Texture2D(256, 16, TextureFormat.RGBA32, false) { name = "texChefOilRamp" });
            ghost.AddComponent<OilGhostController>().oilMat = oil;
            go.GetComponent<ProjectileController>().ghostPrefab = ghost;
            return go;
        }

        static GameObject Boomerang()
        {
            var go = Projectile("Sawmerang", explodes: false);
            go.AddComponent<BoomerangProjectile>();
            go.AddComponent<ProjectileOverlapAttack>();
            // It passes through what it cuts: its collider is a trigger, its blade a hit box 2 across.
            go.GetComponent<SphereCollider>().isTrigger = true;
            var blade = new GameObject("HitBox");
            blade.transform.SetParent(go.transform, false);
            blade.transform.localScale = new Vector3(2f, 0.5f, 2f);
            go.AddComponent<HitBoxGroup>().hitBoxes = new[] { blade.AddComponent<HitBox>() };
            return go;
        }

        static GameObject Grapple()
        {
            var go = Projectile("LoaderYankHook", explodes: false);
            go.AddComponent<ProjectileStickOnImpact>();
            go.AddComponent<ProjectileGrappleController>();
            Machine(go, "Hook", typeof(ProjectileGrappleController.FlyState));
            return go;
        }

        static SkillDef YankSkill()
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "FireYankHook";
            def.activationState = new SerializableEntityStateType(typeof(EntityStates.Loader.FireYankHook));
            def.activationStateMachineName = "Hook";
            def.baseRechargeInterval = 5f;
            def.baseMaxStock = 1;
            return def;
        }
    }
}
