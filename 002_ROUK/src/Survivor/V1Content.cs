/*
 * Builds and registers a playable survivor by cloning Commando's body, AI master and display
 * prefabs and reshaping them. Init first runs asset, effect, catalog, token, projectile and shop
 * setup, then builds content in a fixed order: states, body, master, skills, display, survivor,
 * and finally hooks. The order matters because CreateMaster and CreateSkills work on bodyPrefab,
 * which CreateBody sets, and CreateSurvivor needs both bodyPrefab and displayPrefab. Results are
 * kept in public static fields for other code to read. Two config settings, LandingIntroCue and
 * Fov, are watched through SettingChanged so later changes reach the pod choice and the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using ROUK.Common;
using ROUK.Movement;
using ROUK.States;
using ROUK.Visuals;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ROUK.Survivor
{
    internal static class V1Content
    {
        /// <summary>
        /// Negative, so the body starts below zero armor; CreateBody assigns it to baseArmor.
        /// </summary>
        public const float BaseArmor = -10f;

        /// <summary>
        /// Both pods are filled in CreateBody, and either stays null when its asset can't be
        /// loaded; UsePod then ignores the null one.
        /// </summary>
        public static GameObject meteorPod;
        public static GameObject dropPod;

        /// <summary>
        /// Name given to the cloned body prefab in CreateBody.
        /// </summary>
        public const string BodyName = "V1Body";

        public static GameObject bodyPrefab;
        public static GameObject displayPrefab;
        public static SurvivorDef survivorDef;
        public static SkillFamily primaryFamily;
        public static SkillFamily secondaryFamily;
        public static SkillFamily utilityFamily;
        public static SkillFamily specialFamily;

        /// <summary>
        /// Looked up once by reflection when the class is first used, because GenericSkill offers
        /// no public setter for its family; AddSkillFamily writes through it.
        /// </summary>
        private static readonly FieldInfo skillFamilyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Private array that CreateBody replaces so that added state machines are included.
        /// </summary>
        private static readonly FieldInfo stateMachinesField =
            typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The three motor capsule fields are written in ResizeBody with ?., so a field that isn't
        /// found is simply skipped.
        /// </summary>
        private static readonly FieldInfo kccRadius =
            typeof(KinematicCharacterController.KinematicCharacterMotor).GetField("CapsuleRadius", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo kccHeight =
            typeof(KinematicCharacterController.KinematicCharacterMotor).GetField("CapsuleHeight", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo kccYOffset =
            typeof(KinematicCharacterController.KinematicCharacterMotor).GetField("CapsuleYOffset", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Support setup runs before the builders because CreateBody reads V1Assets.crosshair and
        /// CreateSkills reads WeaponCatalog.all. The builders then run in dependency order, with
        /// Hooks.Init last.
        /// </summary>
        public static void Init()
        {
            V1Assets.Init();
            UkAssets.UkAssetLoader.Init();
            UkEffects.Init();
            UkBlood.Init();
            V1Assets.UseUltrakillTracers();
            Weapons.WeaponCatalog.Init();
            V1Tokens.Init();
            Projectiles.V1Projectiles.Init();
            Weapons.V1Arsenal.Init();

            Shop.V1Shop.Init();

            RegisterStates();
            CreateBody();
            CreateMaster();
            CreateSkills();
            CreateDisplay();
            CreateSurvivor();
            Hooks.Init();
        }

        private static void RegisterStates()
        {
            // Core states are listed by hand. The loop below adds the weapon states, so a new
            // firing state only has to be a public, non-abstract EntityState nested in one of
            // these holders.
            var states = new List<Type> { typeof(V1Main), typeof(V1Landing), typeof(DashState), typeof(Weapons.States.Cooldown), typeof(Hook.WhiplashState),  typeof(Arms.FeedbackerPunch), typeof(Arms.KnucklePunch) };
            // every concrete state nested in the weapon state holders
            foreach (var owner in new[] { typeof(Weapons.States.RevolverStates), typeof(Weapons.States.ShotgunStates),
                                          typeof(Weapons.States.NailgunStates), typeof(Weapons.States.RailcannonStates), typeof(Weapons.States.RocketStates) })
                states.AddRange(owner.GetNestedTypes().Where(t => typeof(EntityStates.EntityState).IsAssignableFrom(t) && !t.IsAbstract));
            // Each type is registered with the game's entity state catalog; the out value
            // reporting success is discarded.
            foreach (var state in states)
            {
                ContentAddition.AddEntityState(state, out _);
            }
        }

        /// <summary>
        /// Gives AI-controlled copies a V1 body by cloning Commando's monster master and pointing
        /// it at bodyPrefab, so it must run after CreateBody. If the master can't be loaded,
        /// nothing is registered.
        /// </summary>
        private static void CreateMaster()
        {
            var commando = V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab");
            if (!commando)
            {
                Plugin.Log.LogWarning("ROUK: Commando's AI master wasn't found; Goobo Jr. won't copy V1.");
                return;
            }

            // The third argument asks PrefabAPI to register the clone for networking.
            var master = PrefabAPI.InstantiateClone(commando, "V1MonsterMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            ContentAddition.AddMaster(master);
        }

        private static void CreateBody()
        {
            // Every edit below changes this networked clone, never Commando's own prefab.
            bodyPrefab = PrefabAPI.InstantiateClone(V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab"), BodyName, true);

            var body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "ROUK_V1_NAME";
            body.subtitleNameToken = "ROUK_V1_SUBTITLE";
            // Same color as survivorDef.primaryColor in CreateSurvivor.
            body.bodyColor = new Color(0.25f, 0.55f, 1f);

            // Level stats grow by the per-level value for each level past the first, so health at
            // level 5 is 100 + 4 × 33 = 232.
            body.baseMaxHealth = 100f;
            body.levelMaxHealth = 33f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseArmor = BaseArmor;
            body.baseMoveSpeed = 7f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;
            body.baseAcceleration = 80f;
            // A multiplier of 1 makes sprinting no faster than walking; the sprint crosshair and
            // sprint loop sounds are switched off further down to match.
            body.sprintingSpeedMultiplier = 1f;
            body.baseCrit = 1f;
            // OR-ed in so the flags Commando's body already had are kept.
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // False Son's meteor pod, if it can be found
            var falseSon = V1Assets.Load<GameObject>("RoR2/DLC2/FalseSon/FalseSonBody.prefab");
            // Stays null when the prefab or its body is missing, and the warning below is logged.
            var sonPod = falseSon ? falseSon.GetComponent<CharacterBody>()?.preferredPodPrefab : null;
            if (sonPod)
            {
                body.preferredPodPrefab = sonPod;
            }
            else
            {
                Plugin.Log.LogWarning("ROUK: False Son's meteor pod wasn't found; V1 keeps the drop pod.");
            }
            // Stored even when null so that UsePod can fall back.
            meteorPod = sonPod;

            var commandoBody = V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            // Commando's own pod is kept for the setting's off position.
            dropPod = commandoBody ? commandoBody.GetComponent<CharacterBody>()?.preferredPodPrefab : null;
            // The LandingIntroCue setting picks the pod: on, the meteor; off, the drop pod.
            void UsePod()
            {
                // When the chosen pod is null the previous pod stays. For example, with the
                // setting on and no meteor pod found, body.preferredPodPrefab keeps Commando's
                // drop pod.
                var pod = V1Config.LandingIntroCue.Value ? meteorPod : dropPod;
                if (pod) body.preferredPodPrefab = pod;
            }
            UsePod();
            // The handler captures the prefab's CharacterBody, so a later toggle rewrites the
            // prefab's pod field; it is subscribed once, here.
            V1Config.LandingIntroCue.SettingChanged += (_, _) => UsePod();

            var icon = IconFactory.LoadEmbedded("ROUK.V1Icon.png");
            if (!icon)
            {
                Plugin.Log.LogWarning("ROUK: V1's portrait didn't load; using a drawn one");
            }
            // Falls back to a drawn icon; .texture is needed because portraitIcon takes a texture,
            // not a sprite.
            body.portraitIcon = icon ? icon : IconFactory.Make(new Color(0.2f, 0.45f, 1f), new Color(1f, 0.95f, 0.9f), 99).texture;
            body.defaultCrosshairPrefab = V1Assets.crosshair;
            body.hideCrosshair = false;
            body.useSprintCrosshair = false;
            var sfx = bodyPrefab.GetComponent<SfxLocator>();
            if (sfx)
            {
                // Empty event names leave no sound to start or stop while sprinting.
                sfx.sprintLoopStart = "";
                sfx.sprintLoopStop = "";
            }

            // Size is read once here, and this must come before the camera pivot is placed below,
            // because the pivot height is taken from the already resized capsule.
            ResizeBody(V1Config.Size.Value);
            RemoveVanillaSkins(bodyPrefab);
            HideBaseModel(bodyPrefab);

            // Added to the prefab, so every spawned V1 body carries these components.
            bodyPrefab.AddComponent<V1Motor>();
            bodyPrefab.AddComponent<V1RocketRider>();
            bodyPrefab.AddComponent<Weapons.V1WeaponController>();
            bodyPrefab.AddComponent<Style.V1BloodHealing>();
            bodyPrefab.AddComponent<Arms.V1ArmController>();
            bodyPrefab.AddComponent<Hook.WhiplashVisual>();
            bodyPrefab.AddComponent<V1FirstPerson>();
            bodyPrefab.AddComponent<V1ModelSwap>();
            bodyPrefab.AddComponent<V1MovementFx>();

            // The body machine falls back to V1Main instead of Commando's main state.
            var bodyMachine = EntityStateMachine.FindByCustomName(bodyPrefab, "Body");
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(V1Main));

            var machines = new List<EntityStateMachine>(bodyPrefab.GetComponents<EntityStateMachine>());
            // Only names Commando's prefab doesn't already have are added, so no machine name is
            // duplicated. New machines both start and rest in Idle until a skill sets a state.
            foreach (var name in new[] { "Weapon", "WeaponAlt", "Hook", "Arm", "Dash" })
            {
                if (!machines.Any(m => m.customName == name))
                {
                    var machine = bodyPrefab.AddComponent<EntityStateMachine>();
                    machine.customName = name;
                    machine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                    machine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                    machines.Add(machine);
                }
            }

            // NetworkStateMachine has to know about the machines added above
            var network = bodyPrefab.GetComponent<NetworkStateMachine>();
            // The array is rebuilt from the full list, with existing machines first and new ones
            // after them in the order of the names above.
            stateMachinesField.SetValue(network, machines.ToArray());

            // being hurt idles every machine except the body's own
            var setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                // With the five names above, this covers Weapon, WeaponAlt, Hook, Arm and Dash,
                // plus any other non-body machines Commando had.
                setStateOnHurt.idleStateMachine = machines.Where(m => m != bodyMachine).ToArray();
            }

            // First-person camera. Pitch stops at ±89° so the view never reaches straight up or
            // down, and a zero camera offset puts the eye on the pivot.
            var cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            cameraParams.name = "ccpV1FirstPerson";
            cameraParams.data = new CharacterCameraParamsData
            {
                minPitch = -89f,
                maxPitch = 89f,
                wallCushion = 0.1f,
                pivotVerticalOffset = 0f,
                idealLocalCameraPos = Vector3.zero,
                fov = new HG.BlendableTypes.BlendableFloat { value = V1Config.Fov.Value, alpha = 1f },
                isFirstPerson = true,
                overrideFirstPersonFadeDuration = 0.05f
            };
            // Replaces the whole BlendableFloat with full weight when the setting changes. The
            // same CharacterCameraParams object stays assigned to the prefab, so later reads see
            // the new FOV.
            V1Config.Fov.SettingChanged += (_, __) => cameraParams.data.fov = new HG.BlendableTypes.BlendableFloat { value = V1Config.Fov.Value, alpha = 1f };
            var cameraTargetParams = bodyPrefab.GetComponent<CameraTargetParams>();
            cameraTargetParams.cameraParams = cameraParams;

            // Child of the prefab root; passing false keeps the local values as given.
            var pivot = new GameObject("V1CameraPivot").transform;
            pivot.SetParent(bodyPrefab.transform, false);
            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            // Places the eye 21% of the capsule height above its center. For example, a center of
            // 0.5 and a height of 2 give 0.5 + 0.42 = 0.92. Without a capsule the height is 0.7.
            var pivotHeight = capsule ? capsule.center.y + capsule.height * 0.21f : 0.7f;
            pivot.localPosition = new Vector3(0f, pivotHeight, 0f);
            cameraTargetParams.cameraPivotTransform = pivot;
            // The camera uses the pivot directly, without raycasting toward it.
            cameraTargetParams.dontRaycastToPivot = true;

            // shots start from the camera's eye point
            if (body.aimOriginTransform)
            {
                // This sets the aim origin to the pivot. The result still follows the Size setting
                // because the pivot was derived from the resized capsule.
                body.aimOriginTransform.localPosition = pivot.localPosition;
            }

            // Registered last, after every component and machine has been set up.
            ContentAddition.AddBody(bodyPrefab);
        }

        private static void ResizeBody(float size)
        {
            // A size of 1 would change nothing, and zero or negative sizes would collapse or
            // invert the body, so both cases leave the prefab untouched.
            if (Mathf.Approximately(size, 1f) || size <= 0f)
            {
                return;
            }

            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            var motor = bodyPrefab.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (capsule)
            {
                // Scales collider height, radius and center together. For example, size 1.5 turns
                // a height of 2 and a radius of 0.5 into 3 and 0.75.
                capsule.height *= size;
                capsule.radius *= size;
                capsule.center *= size;
            }
            if (motor && capsule)
            {
                // The motor keeps its own capsule copy, so the resized collider values are pushed
                // into its private fields; this runs only when a capsule exists to read from.
                kccRadius?.SetValue(motor, capsule.radius);
                kccHeight?.SetValue(motor, capsule.height);
                kccYOffset?.SetValue(motor, capsule.center.y);
            }

            var locator = bodyPrefab.GetComponent<ModelLocator>();
            if (locator && locator.modelBaseTransform)
            {
                // The model's offset and scale follow the collider so the mesh matches the new
                // capsule.
                locator.modelBaseTransform.localPosition *= size;
                if (locator.modelTransform)
                {
                    locator.modelTransform.localScale *= size;
                }
            }

            var body = bodyPrefab.GetComponent<CharacterBody>();
            if (body && body.aimOriginTransform)
            {
                body.aimOriginTransform.localPosition *= size;
            }
        }

        private static void HideBaseModel(GameObject root)
        {
            // an empty ruleset so no item displays are attached to Commando's model
            foreach (var model in root.GetComponentsInChildren<CharacterModel>(true))
            {
                // A fresh, empty set is created for each CharacterModel found, including inactive
                // ones.
                model.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            }
            foreach (var footsteps in root.GetComponentsInChildren<FootstepHandler>(true))
            {
                // Disabled, not removed, so the component stays on the prefab but no longer runs.
                footsteps.enabled = false;
            }
        }

        /// <summary>
        /// Used for both the body and the display. The first controller that has skins creates
        /// defaultSkin and v2Skin; because they are static, every later controller, including the
        /// display's, gets the same two SkinDef objects. Controllers with null or empty skin arrays
        /// are left alone.
        /// </summary>
        internal static void RemoveVanillaSkins(GameObject root)
        {
            foreach (var skinController in root.GetComponentsInChildren<ModelSkinController>(true))
            {
                if (skinController.skins == null || skinController.skins.Length == 0)
                {
                    continue;
                }
                if (!defaultSkin)
                {
                    // Instantiate copies Commando's first skin, so the edits below don't touch
                    // Commando's SkinDef.
                    defaultSkin = UnityEngine.Object.Instantiate(skinController.skins[0]);
                    defaultSkin.name = "skinV1Default";
                    defaultSkin.nameToken = "ROUK_V1_SKIN_DEFAULT";
                    defaultSkin.icon = IconFactory.Make(new Color(0.2f, 0.45f, 1f), Color.white, 99);

                    // Copied after defaultSkin's fields are set, so it starts with the same
                    // content and then gets its own name, token and red icon.
                    v2Skin = UnityEngine.Object.Instantiate(defaultSkin);
                    v2Skin.name = "skinV1V2";
                    v2Skin.nameToken = "ROUK_V1_SKIN_V2";
                    v2Skin.icon = IconFactory.Make(new Color(0.85f, 0.12f, 0.1f), Color.white, 99);
                }
                // Every controller ends up with exactly these two skins, in this order.
                skinController.skins = new[] { defaultSkin, v2Skin };
            }
        }

        /// <summary>
        /// Null until RemoveVanillaSkins first finds a controller with skins.
        /// </summary>
        private static SkinDef defaultSkin;
        private static SkinDef v2Skin;

        private static GenericSkill AddSkillSlot(string name, SkillFamily family, string titleToken)
        {
            // Slots are added to bodyPrefab in call order, so the calls in CreateSkills decide the
            // component order.
            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = name;
            slot.loadoutTitleToken = titleToken;
            // The family goes into a private field through reflection.
            skillFamilyField.SetValue(slot, family);
            return slot;
        }

        private static SkillFamily MakeFamily(string name, IEnumerable<SkillDef> defs)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            // Variants keep the order of defs and have no unlock requirement. The family's default
            // variant index isn't set here, so the first def passed is the default.
            family.variants = defs.Select(d => new SkillFamily.Variant
            {
                skillDef = d,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false, null)
            }).ToArray();
            ContentAddition.AddSkillFamily(family);
            return family;
        }

        /// <summary>
        /// Sets up a skill that never runs out: one stock, no recharge time, and no stock required
        /// or spent. Callers override fields after it returns. The def is registered before
        /// returning, so those later edits change the registered object.
        /// </summary>
        private static T MakeDef<T>(string name, string nameToken, string descToken,
                                    Sprite icon, Type state, string machine) where T : SkillDef
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            def.skillName = name;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseMaxStock = 1;
            def.baseRechargeInterval = 0f;
            def.rechargeStock = 1;
            def.requiredStock = 0;
            def.stockToConsume = 0;
            def.beginSkillCooldownOnSkillEnd = false;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = false;
            def.forceSprintDuringState = false;
            def.fullRestockOnAssign = true;
            def.interruptPriority = InterruptPriority.Any;
            def.isCombatSkill = true;
            def.mustKeyPress = false;
            def.resetCooldownTimerOnUse = false;
            ContentAddition.AddSkillDef(def);
            return def;
        }

        private static void CreateSkills()
        {
            // Each entry is a sprite or null; the ?? chains below rely on null for a missing file.
            var primaryIcons = new[] { "Blue", "Green", "Red" }
                .Select(v => IconFactory.LoadEmbeddedSprite("ROUK.Icons.Primary_" + v + ".png")).ToArray();
            var altIcon = IconFactory.LoadEmbeddedSprite("ROUK.Icons.Alt.png");
            // each weapon's own icons, falling back to the shared ones, then to drawn ones
            foreach (var weaponDef in Weapons.WeaponCatalog.all)
            {
                // A weapon's own file wins. Otherwise its variant's integer value picks Blue,
                // Green or Red in that order, and if that sprite is missing too, an icon is drawn
                // from the weapon's color and type pattern.
                weaponDef.icon = IconFactory.LoadEmbeddedSprite("ROUK.Icons." + weaponDef.id + ".png")
                    ?? primaryIcons[(int)weaponDef.variant]
                    ?? IconFactory.Make(weaponDef.color, Color.white, IconFactory.PatternFor(weaponDef.type));
                // Alt-fire icons follow the same order: the weapon's own _Alt file, then the
                // shared Alt icon, then a darker drawn one.
                weaponDef.altIcon = IconFactory.LoadEmbeddedSprite("ROUK.Icons." + weaponDef.id + "_Alt.png")
                    ?? altIcon
                    ?? IconFactory.Make(weaponDef.color * 0.8f, new Color(1f, 0.9f, 0.4f), 5);
            }

            // Fire runs on the Weapon machine.
            var primary = MakeDef<Weapons.V1WeaponSkillDef>("V1Fire", "ROUK_V1_PRIMARY_NAME",
                "ROUK_V1_PRIMARY_DESC", primaryIcons[0] ?? IconFactory.Make(new Color(0.2f, 0.6f, 1f), Color.white, 0),
                typeof(Weapons.States.RevolverStates.Fire), "Weapon");
            primary.interruptPriority = InterruptPriority.Any;
            primary.hideStockCount = true;
            primaryFamily = MakeFamily("V1PrimaryFamily", new SkillDef[] { primary });

            // The coin throw runs on WeaponAlt, a separate machine from Fire, and must be pressed
            // for each use. Skill priority means lower-priority states don't block it.
            var secondary = MakeDef<Weapons.V1AltFireSkillDef>("V1AltFire", "ROUK_V1_SECONDARY_NAME",
                "ROUK_V1_SECONDARY_DESC", altIcon ?? IconFactory.Make(new Color(0.9f, 0.75f, 0.2f), Color.white, 5),
                typeof(Weapons.States.RevolverStates.ThrowCoin), "WeaponAlt");
            secondary.interruptPriority = InterruptPriority.Skill;
            secondary.mustKeyPress = true;
            secondary.autoHandleLuminousShot = false;
            secondaryFamily = MakeFamily("V1SecondaryFamily", new SkillDef[] { secondary });

            var utility = MakeDef<Weapons.V1DashSkillDef>("V1Dash", "ROUK_V1_DASH_NAME",
                "ROUK_V1_DASH_DESC", IconFactory.LoadEmbeddedSprite("ROUK.Icons.Utility.png") ?? IconFactory.Make(new Color(0.3f, 0.7f, 1f), Color.white, 8),
                typeof(DashState), "Dash");
            // Three dash stocks, each restored after 1.4285715 s (1/0.7), so an empty dash bar
            // refills in about 4.29 s. A stock is needed to start, but activation itself spends
            // none.
            utility.baseMaxStock = 3;
            utility.baseRechargeInterval = 1.4285715f;
            utility.requiredStock = 1;
            utility.stockToConsume = 0;
            utility.mustKeyPress = true;
            utility.isCombatSkill = false;
            utility.interruptPriority = InterruptPriority.Any;
            utilityFamily = MakeFamily("V1UtilityFamily", new SkillDef[] { utility });

            var whiplash = MakeDef<SkillDef>("V1Whiplash", "ROUK_V1_WHIPLASH_NAME",
                "ROUK_V1_WHIPLASH_DESC", IconFactory.LoadEmbeddedSprite("ROUK.Icons.Special.png") ?? IconFactory.Make(new Color(0.25f, 0.85f, 0.3f), Color.white, 6),
                typeof(Hook.WhiplashState), "Hook");
            // Unlike the defaults, whiplash spends its one stock and waits 0.5 s to recover it.
            // PrioritySkill lets it interrupt lower-priority states.
            whiplash.baseRechargeInterval = 0.5f;
            whiplash.requiredStock = 1;
            whiplash.stockToConsume = 1;
            whiplash.beginSkillCooldownOnSkillEnd = false;
            whiplash.mustKeyPress = true;
            whiplash.interruptPriority = InterruptPriority.PrioritySkill;

            // the fist reuses Loader's yank hook state and timings
            var yankHook = V1Assets.Load<SkillDef>("RoR2/Base/Loader/FireYankHook.asset");
            var punch = MakeDef<SkillDef>("V1SpikedFist", "ROUK_V1_FIST_NAME",
                "ROUK_V1_FIST_DESC", IconFactory.LoadEmbeddedSprite("ROUK.Icons.SpikedFist.png") ?? yankHook.icon,
                yankHook.activationState.stateType, yankHook.activationStateMachineName);
            // The fist copies Loader's activation state, state machine, cooldown, stock count, key
            // rule and priority, but always requires and spends one stock.
            punch.activationState = yankHook.activationState;
            punch.baseRechargeInterval = yankHook.baseRechargeInterval;
            punch.baseMaxStock = yankHook.baseMaxStock;
            punch.requiredStock = 1;
            punch.stockToConsume = 1;
            punch.beginSkillCooldownOnSkillEnd = yankHook.beginSkillCooldownOnSkillEnd;
            punch.mustKeyPress = yankHook.mustKeyPress;
            punch.interruptPriority = yankHook.interruptPriority;
            punch.isCombatSkill = true;
            // Whiplash comes first and is therefore the default special; the fist is the
            // alternative.
            specialFamily = MakeFamily("V1SpecialFamily", new SkillDef[] { whiplash, punch });

            // drop Commando's skill slots before adding V1's own
            foreach (var stray in bodyPrefab.GetComponents<GenericSkill>())
            {
                // DestroyImmediate removes the slots at once. That keeps them out of the
                // GetComponents results and out of the slot order before V1's slots are added. It
                // runs after the families are made, so only Commando's slots are removed.
                UnityEngine.Object.DestroyImmediate(stray);
            }

            var skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            // The four blood passives have no real state: they point at Idle on the Body machine,
            // and V1BloodPassives keeps the defs to check which one is selected.
            var bloodDamage = MakeDef<SkillDef>("V1BloodDamage", "ROUK_V1_BLOOD_DAMAGE_NAME",
                "ROUK_V1_BLOOD_DAMAGE_DESC", IconFactory.MakeBullet(new Color(0.85f, 0.08f, 0.08f)),
                typeof(EntityStates.Idle), "Body");
            var bloodHealing = MakeDef<SkillDef>("V1BloodHealing", "ROUK_V1_BLOOD_HEALING_NAME",
                "ROUK_V1_BLOOD_HEALING_DESC", IconFactory.MakeCross(new Color(0.15f, 0.8f, 0.25f)),
                typeof(EntityStates.Idle), "Body");
            var bloodMoney = MakeDef<SkillDef>("V1BloodMoney", "ROUK_V1_BLOOD_MONEY_NAME",
                "ROUK_V1_BLOOD_MONEY_DESC", IconFactory.MakeCoin(),
                typeof(EntityStates.Idle), "Body");
            var bloodOmen = MakeDef<SkillDef>("V1BloodOmen", "ROUK_V1_BLOOD_OMEN_NAME",
                "ROUK_V1_BLOOD_OMEN_DESC", IconFactory.MakeOmen(),
                typeof(EntityStates.Idle), "Body");
            // passive choices: not combat skills and not restocked on assign
            foreach (var blood in new[] { bloodDamage, bloodHealing, bloodMoney, bloodOmen })
            {
                blood.isCombatSkill = false;
                blood.fullRestockOnAssign = false;
            }
            Style.V1BloodPassives.bloodDamage = bloodDamage;
            Style.V1BloodPassives.bloodHealing = bloodHealing;
            Style.V1BloodPassives.bloodMoney = bloodMoney;
            Style.V1BloodPassives.bloodOmen = bloodOmen;
            // The passive slot is added first and isn't assigned to any locator field, so it
            // exists only as a GenericSkill component. Blood healing leads the family, so it is
            // the default.
            AddSkillSlot("V1Passive", MakeFamily("V1PassiveFamily", new SkillDef[] { bloodHealing, bloodDamage, bloodMoney, bloodOmen }), "LOADOUT_SKILL_MISC");

            // These slots are added after the passive one, in primary, secondary, utility, special
            // order.
            skillLocator.primary = AddSkillSlot("V1Primary", primaryFamily, "LOADOUT_SKILL_PRIMARY");
            skillLocator.secondary = AddSkillSlot("V1Secondary", secondaryFamily, "LOADOUT_SKILL_SECONDARY");
            skillLocator.utility = AddSkillSlot("V1Utility", utilityFamily, "LOADOUT_SKILL_UTILITY");
            skillLocator.special = AddSkillSlot("V1Special", specialFamily, "LOADOUT_SKILL_SPECIAL");

            // The locator's passive entry only supplies a name, description and icon for display;
            // it is separate from the blood passive slot above.
            skillLocator.passiveSkill.enabled = true;
            skillLocator.passiveSkill.skillNameToken = "ROUK_V1_PASSIVE_NAME";
            skillLocator.passiveSkill.skillDescriptionToken = "ROUK_V1_PASSIVE_DESC";
            skillLocator.passiveSkill.icon = IconFactory.Make(new Color(0.2f, 0.45f, 1f), Color.white, 99);
        }

        private static void CreateDisplay()
        {
            // Not networked (false), since it only appears in character select. The skins reuse
            // the pair created for the body, so it runs after CreateBody.
            displayPrefab = PrefabAPI.InstantiateClone(V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab"), "V1Display", false);
            RemoveVanillaSkins(displayPrefab);
            // Commando's animation and on-enable events are destroyed and its animators disabled,
            // so none of Commando's display behavior plays on the clone.
            foreach (var animEvents in displayPrefab.GetComponentsInChildren<AnimationEvents>(true))
            {
                UnityEngine.Object.DestroyImmediate(animEvents);
            }
            foreach (var onEnable in displayPrefab.GetComponentsInChildren<OnEnableEvent>(true))
            {
                UnityEngine.Object.DestroyImmediate(onEnable);
            }
            foreach (var animator in displayPrefab.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }

            displayPrefab.AddComponent<V1DisplaySwap>();
        }

        private static void CreateSurvivor()
        {
            // Needs the prefabs from CreateBody and CreateDisplay, so it runs after them.
            survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = "V1";
            survivorDef.cachedName = "V1";
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.displayNameToken = "ROUK_V1_NAME";
            survivorDef.descriptionToken = "ROUK_V1_DESCRIPTION";
            survivorDef.outroFlavorToken = "ROUK_V1_OUTRO";
            survivorDef.mainEndingEscapeFailureFlavorToken = "ROUK_V1_FAIL";
            // Same blue as the body color set in CreateBody.
            survivorDef.primaryColor = new Color(0.25f, 0.55f, 1f);
            // Sort key for the survivor list; it is fixed at 100 and not read from config.
            survivorDef.desiredSortPosition = 100f;
            ContentAddition.AddSurvivorDef(survivorDef);
        }

    }
}
