/*
 * Builds and registers a custom playable character by cloning the Commando body, AI master and
 * lobby display prefabs, then reshaping them with new stats, components, entity state machines, a
 * first-person camera, skill families and skins. Init fixes the order: the weapon catalog and
 * token, projectile, arsenal and shop setup run first, then states are registered, and the body is
 * built before the master, skills, display and survivor def, because all of those read bodyPrefab.
 * Private fields of game types are written through FieldInfo handles cached in static fields.
 * V1Tokens registers display strings for the fixed tokens and for each weapon in
 * WeaponCatalog.all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using HG.BlendableTypes;
using KinematicCharacterController;
using R2API;
using ROUK.Movement;
using ROUK.Visuals;
using ROUK.States;
using ROUK.Common;
using ROUK.Weapons;
using ROUK.Hook;
using ROUK.Arms;
using ROUK.Projectiles;
using ROUK.UkAssets;
using ROUK.Shop;
using RoR2;
using RoR2.Skills;
using ShotgunStates = ROUK.Weapons.States.ShotgunStates;
using NailgunStates = ROUK.Weapons.States.NailgunStates;
using RailcannonStates = ROUK.Weapons.States.RailcannonStates;
using RocketStates = ROUK.Weapons.States.RocketStates;
using RevolverStates = ROUK.Weapons.States.RevolverStates;
using UnityEngine;

namespace ROUK.Survivor
{
    internal static class V1Content
    {
        public const string BodyName = "V1Body";

        public static GameObject bodyPrefab;
        public static GameObject displayPrefab;

        public static SurvivorDef survivorDef;

        public static SkillFamily primaryFamily;
        public static SkillFamily secondaryFamily;
        public static SkillFamily utilityFamily;
        public static SkillFamily specialFamily;

        /// <summary>
        /// Built once, by the first RemoveVanillaSkins call that finds a controller with skins, and
        /// then shared by the body and display prefabs.
        /// </summary>
        static SkinDef defaultSkin;
        static SkinDef v2Skin;

        /// <summary>
        /// WeaponCatalog.Init must run before V1Tokens.Init and CreateSkills, since both loop over
        /// WeaponCatalog.all. CreateBody must run before CreateMaster, CreateSkills and
        /// CreateSurvivor, which read bodyPrefab, and CreateDisplay must run before CreateSurvivor.
        /// </summary>
        public static void Init()
        {
            V1Assets.Init();
            UkAssetLoader.Init();
            UkEffects.Init();
            V1Assets.UseUltrakillTracers();
            WeaponCatalog.Init();

            V1Tokens.Init();
            V1Projectiles.Init();
            V1Arsenal.Init();
            V1Shop.Init();

            RegisterStates();
            CreateBody();
            CreateMaster();
            CreateSkills();
            CreateDisplay();
            CreateSurvivor();

            Hooks.Init();
        }

        /// <summary>
        /// Builds the state list from a fixed set plus every concrete EntityState nested in the
        /// five weapon state holders. Nested states are found by reflection, so a new public nested
        /// state is registered without editing this list.
        /// </summary>
        static void RegisterStates()
        {
            var states = new List<Type>
            {
                typeof(V1Main),
                typeof(V1Landing),
                typeof(DashState),
                typeof(Weapons.States.Cooldown),
                typeof(WhiplashState),
                typeof(FeedbackerPunch),
                typeof(KnucklePunch),
            };
            // GetNestedTypes() with no binding flags returns only public types nested directly in
            // the holder, so non-public states and states nested one level deeper are not picked
            // up here.
            foreach (var holder in new[] { typeof(RevolverStates), typeof(ShotgunStates), typeof(NailgunStates), typeof(RailcannonStates), typeof(RocketStates) })
                states.AddRange(holder.GetNestedTypes().Where(t => typeof(EntityState).IsAssignableFrom(t) && !t.IsAbstract));
            foreach (var state in states)
                ContentAddition.AddEntityState(state, out _);
        }

        /// <summary>
        /// Clones Commando's AI master and points it at this body. It runs after CreateBody,
        /// because it copies the bodyPrefab reference.
        /// </summary>
        static void CreateMaster()
        {
            var aiMaster = V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab");
            // If the source prefab fails to load, no master is registered and setup carries on.
            if (!aiMaster)
            {
                Plugin.Log.LogWarning("ROUK: Commando's AI master wasn't found; Goobo Jr. won't copy V1.");
                return;
            }
            GameObject master = PrefabAPI.InstantiateClone(aiMaster, "V1MonsterMaster");
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            ContentAddition.AddMaster(master);
        }

        static void CreateBody()
        {
            // The clone uses the library's default network registration, unlike the display clone,
            // which passes false.
            bodyPrefab = PrefabAPI.InstantiateClone(V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab"), BodyName);

            var body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "ROUK_V1_NAME";
            body.subtitleNameToken = "ROUK_V1_SUBTITLE";
            body.bodyColor = new Color(0.25f, 0.55f, 1f);

            // Level fields are growth per level after the first, so at level 10 max health is 110
            // + 9 × 33 = 407 and damage is 12 + 9 × 2.4 = 33.6.
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseArmor = 0f;
            body.baseMoveSpeed = 7f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;
            body.baseAcceleration = 80f;
            // A multiplier of 1 means sprinting adds no speed over baseMoveSpeed.
            body.sprintingSpeedMultiplier = 1f;
            body.baseCrit = 1f;

            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            var false2Son = V1Assets.Load<GameObject>("RoR2/DLC2/FalseSon/FalseSonBody.prefab");
            // The ternary skips the component lookup when the prefab did not load. If there is no
            // pod, the cloned body's pod is kept and a warning is logged.
            var meteorPod = false2Son ? false2Son.GetComponent<CharacterBody>()?.preferredPodPrefab : null;
            if (meteorPod) body.preferredPodPrefab = meteorPod;
            else Plugin.Log.LogWarning("ROUK: False Son's meteor pod wasn't found; V1 keeps the drop pod.");
            var portrait = IconFactory.LoadEmbedded("ROUK.V1Icon.png");
            if (!portrait) Plugin.Log.LogWarning("ROUK: V1's portrait didn't load; using a drawn one");
            // Make returns a sprite, so only its texture is used for the portrait when the
            // embedded image is missing.
            body.portraitIcon = portrait ? portrait : IconFactory.Make(new Color(0.2f, 0.45f, 1f), new Color(1f, 0.95f, 0.9f), 99).texture;
            body.defaultCrosshairPrefab = V1Assets.crosshair;
            body.hideCrosshair = false;
            body.useSprintCrosshair = false;

            var locator = bodyPrefab.GetComponent<SfxLocator>();
            if (locator) { locator.sprintLoopStart = ""; locator.sprintLoopStop = ""; }

            // Resizing happens before the camera pivot is placed, because the pivot height is read
            // from the already scaled capsule.
            ResizeBody(V1Config.Size.Value);
            RemoveVanillaSkins(bodyPrefab);
            HideBaseModel(bodyPrefab);

            bodyPrefab.AddComponent<V1Motor>();
            bodyPrefab.AddComponent<V1RocketRider>();
            bodyPrefab.AddComponent<V1WeaponController>();
            bodyPrefab.AddComponent<V1ArmController>();
            bodyPrefab.AddComponent<WhiplashVisual>();
            bodyPrefab.AddComponent<V1FirstPerson>();
            bodyPrefab.AddComponent<V1ModelSwap>();
            bodyPrefab.AddComponent<V1MovementFx>();

            // The cloned body must have a machine named "Body"; if it does not, the next line
            // throws.
            var bodyMachine = EntityStateMachine.FindByCustomName(bodyPrefab, "Body");
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(V1Main));

            // Every machine V1 uses must be listed on his NetworkStateMachine - miss one and the host
            // can never replicate its state.
            var machines = new List<EntityStateMachine>(bodyPrefab.GetComponents<EntityStateMachine>());
            // These names must match the activationStateMachineName values given to the skill defs
            // below ("Weapon", "WeaponAlt", "Dash", "Hook"). Machines the clone already has keep
            // their own states, and only missing ones are added with Idle as both their initial
            // and main state.
            foreach (var name in new[] { "Weapon", "WeaponAlt", "Hook", "Arm", "Dash" })
            {
                if (!machines.Any(m => m.customName == name))
                {
                    var machine = bodyPrefab.AddComponent<EntityStateMachine>();
                    machine.customName = name;
                    machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
                    machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                    machines.Add(machine);
                }
            }
            var networkMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            // Overwrites the private array with every machine on the root, both the inherited and
            // the added ones. This relies on stateMachinesField having been found; a null handle
            // throws here.
            stateMachinesField.SetValue(networkMachine, machines.ToArray());

            var hurtState = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurtState)
                hurtState.idleStateMachine = machines.Where(m => m != bodyMachine).ToArray();

            var first = ScriptableObject.CreateInstance<CharacterCameraParams>();
            first.name = "ccpV1FirstPerson";
            // A zero ideal camera position puts the camera on the pivot itself. The pitch stops at
            // ±89 degrees rather than 90, and the FOV comes from config with full blend weight.
            first.data = new CharacterCameraParamsData
            {
                minPitch = -89f,
                maxPitch = 89f,
                wallCushion = 0.1f,
                pivotVerticalOffset = 0f,
                idealLocalCameraPos = Vector3.zero,
                fov = new BlendableFloat { value = V1Config.Fov.Value, alpha = 1f },
                isFirstPerson = true,
                overrideFirstPersonFadeDuration = 0.05f
            };
            var cameraTargetParams = bodyPrefab.GetComponent<CameraTargetParams>();
            cameraTargetParams.cameraParams = first;

            var pivot = new GameObject("V1CameraPivot").transform;
            pivot.SetParent(bodyPrefab.transform, false);
            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            // The head height is the capsule centre plus 21% of its height. For example, a centre
            // y of 0.5 and a height of 2 give 0.5 + 0.42 = 0.92. With no capsule, 0.7 is used.
            float headY = capsule ? capsule.center.y + capsule.height * 0.21f : 0.7f;
            pivot.localPosition = new Vector3(0f, headY, 0f);
            cameraTargetParams.cameraPivotTransform = pivot;
            cameraTargetParams.dontRaycastToPivot = true;

            // Aiming is moved to the camera pivot. This replaces the aim origin position that
            // ResizeBody scaled earlier, so shots start where the first-person camera sits.
            if (body.aimOriginTransform) body.aimOriginTransform.localPosition = pivot.localPosition;

            ContentAddition.AddBody(bodyPrefab);
        }

        /// <summary>
        /// Cached once when the class initialises. The three motor fields are used with ?., so if
        /// one is not found its write is skipped; the skill family and state machine fields are
        /// used without a null check.
        /// </summary>
        static readonly FieldInfo kccRadius = typeof(KinematicCharacterMotor).GetField("CapsuleRadius", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo kccHeight = typeof(KinematicCharacterMotor).GetField("CapsuleHeight", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo kccYOffset = typeof(KinematicCharacterMotor).GetField("CapsuleYOffset", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo skillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo stateMachinesField = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Sizes of 1 (within float tolerance), 0 and below leave the body untouched. For other
        /// sizes the collider's height, radius and centre are all multiplied, so a size of 1.5
        /// turns a height of 2 into 3.
        /// </summary>
        static void ResizeBody(float size)
        {
            if (Mathf.Approximately(size, 1f) || size <= 0f) return;

            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            var motor = bodyPrefab.GetComponent<KinematicCharacterMotor>();
            if (capsule)
            {
                capsule.height *= size;
                capsule.radius *= size;
                capsule.center *= size;
            }
            // The motor's private capsule values are set from the scaled collider so the motor and
            // the collider agree. This happens only when both components exist.
            if (motor && capsule)
            {
                kccRadius?.SetValue(motor, capsule.radius);
                kccHeight?.SetValue(motor, capsule.height);
                kccYOffset?.SetValue(motor, capsule.center.y);
            }

            var locator = bodyPrefab.GetComponent<ModelLocator>();
            if (locator && locator.modelBaseTransform)
            {
                // The model offset and scale follow the same factor, but only when a model base
                // transform exists.
                locator.modelBaseTransform.localPosition *= size;
                if (locator.modelTransform) locator.modelTransform.localScale *= size;
            }

            var body = bodyPrefab.GetComponent<CharacterBody>();
            if (body && body.aimOriginTransform)
                body.aimOriginTransform.localPosition *= size;
        }

        /// <summary>
        /// Includes inactive children. Each CharacterModel gets a new, empty item display rule set,
        /// so no item rules apply to it, and footstep handlers are disabled.
        /// </summary>
        static void HideBaseModel(GameObject root)
        {
            foreach (var model in root.GetComponentsInChildren<CharacterModel>(true))
                model.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            foreach (var footsteps in root.GetComponentsInChildren<FootstepHandler>(true))
                footsteps.enabled = false;
        }

        /// <summary>
        /// Every controller that has skins ends up with exactly the default and V2 pair, and
        /// controllers with a null or empty skin array are left alone. Both skins are built from
        /// the first eligible controller's first skin, so a later call, such as the one for the
        /// display prefab, reuses skins made from the body's model.
        /// </summary>
        internal static void RemoveVanillaSkins(GameObject root)
        {
            foreach (var skinController in root.GetComponentsInChildren<ModelSkinController>(true))
            {
                if (skinController.skins == null || skinController.skins.Length == 0) continue;

                if (!defaultSkin)
                {
                    defaultSkin = UnityEngine.Object.Instantiate(skinController.skins[0]);
                    defaultSkin.name = "skinV1Default";
                    defaultSkin.nameToken = "ROUK_V1_SKIN_DEFAULT";
                    defaultSkin.icon = IconFactory.Make(new Color(0.2f, 0.45f, 1f), Color.white, 99);

                    // V2 is cloned from the already renamed default, so it starts identical to the
                    // default and differs only in name, token and icon.
                    v2Skin = UnityEngine.Object.Instantiate(defaultSkin);
                    v2Skin.name = "skinV1V2";
                    v2Skin.nameToken = "ROUK_V1_SKIN_V2";
                    v2Skin.icon = IconFactory.Make(new Color(0.85f, 0.12f, 0.1f), Color.white, 99);
                }

                skinController.skins = new[] { defaultSkin, v2Skin };
            }
        }

        /// <summary>
        /// The family is written into a private field through reflection, so the slot is bound
        /// before the locator is assigned.
        /// </summary>
        static GenericSkill AddSkillSlot(string name, SkillFamily family, string titleToken)
        {
            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = name;
            slot.loadoutTitleToken = titleToken;
            skillFamilyField.SetValue(slot, family);
            return slot;
        }

        /// <summary>
        /// Each def becomes a variant, kept in the given order, with no unlockable and a viewable
        /// node keyed by its name token.
        /// </summary>
        static SkillFamily MakeFamily(string name, IEnumerable<SkillDef> defs)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = defs.Select(d => new SkillFamily.Variant
            {
                skillDef = d,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false, null),
            }).ToArray();
            ContentAddition.AddSkillFamily(family);
            return family;
        }

        /// <summary>
        /// Sets a shared baseline that callers then override: one stock, no recharge, and zero
        /// required or consumed stock, so a def made with the defaults never waits on charges. The
        /// type parameter lets the weapon-specific SkillDef subclasses use the same setup.
        /// </summary>
        static T MakeDef<T>(string name, string nameToken, string descToken, Sprite icon, Type state, string machine) where T : SkillDef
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

        static void CreateSkills()
        {
            // The entries are indexed by weapon variant (0 blue, 1 green, 2 red). An entry is null
            // when its embedded sprite is missing, which the ?? chains below fall through.
            Sprite[] primaryIcons = new[] { "Blue", "Green", "Red" }.Select(v => IconFactory.LoadEmbeddedSprite($"ROUK.Icons.Primary_{v}.png")).ToArray();
            var secondaryIcon = IconFactory.LoadEmbeddedSprite("ROUK.Icons.Alt.png");

            foreach (var weapon in WeaponCatalog.all)
            {
                // Each icon falls back from the weapon's own file, to the variant icon, to a drawn
                // one. The (int) cast means a variant value above 2 would index past this
                // three-entry array.
                weapon.icon = IconFactory.LoadEmbeddedSprite("ROUK.Icons." + weapon.id + ".png")
                              ?? primaryIcons[(int)weapon.variant]
                              ?? IconFactory.Make(weapon.color, Color.white, IconFactory.PatternFor(weapon.type));
                weapon.altIcon = IconFactory.LoadEmbeddedSprite("ROUK.Icons." + weapon.id + "_Alt.png")
                                 ?? secondaryIcon
                                 ?? IconFactory.Make(weapon.color * 0.8f, new Color(1f, 0.9f, 0.4f), 5);
            }

            // The primary starts in the revolver's Fire state on the "Weapon" machine, and the
            // secondary starts in ThrowCoin on "WeaponAlt".
            var fire = MakeDef<V1WeaponSkillDef>("V1Fire", "ROUK_V1_PRIMARY_NAME", "ROUK_V1_PRIMARY_DESC",
                primaryIcons[0] ?? IconFactory.Make(new Color(0.2f, 0.6f, 1f), Color.white, 0),
                typeof(RevolverStates.Fire), "Weapon");
            fire.interruptPriority = InterruptPriority.Any;
            fire.hideStockCount = true;
            primaryFamily = MakeFamily("V1PrimaryFamily", new SkillDef[] { fire });

            var altFire = MakeDef<V1AltFireSkillDef>("V1AltFire", "ROUK_V1_SECONDARY_NAME", "ROUK_V1_SECONDARY_DESC",
                secondaryIcon ?? IconFactory.Make(new Color(0.9f, 0.75f, 0.2f), Color.white, 5),
                typeof(RevolverStates.ThrowCoin), "WeaponAlt");
            altFire.interruptPriority = InterruptPriority.Skill;
            altFire.mustKeyPress = true;
            secondaryFamily = MakeFamily("V1SecondaryFamily", new SkillDef[] { altFire });

            var dash = MakeDef<V1DashSkillDef>("V1Dash", "ROUK_V1_DASH_NAME", "ROUK_V1_DASH_DESC",
                IconFactory.LoadEmbeddedSprite("ROUK.Icons.Utility.png") ?? IconFactory.Make(new Color(0.3f, 0.7f, 1f), Color.white, 8),
                typeof(DashState), "Dash");
            dash.baseMaxStock = 3;
            // This is about 1.43 seconds per charge. A dash needs one stored charge to start, but
            // with stockToConsume at 0 the def itself does not spend it.
            dash.baseRechargeInterval = 60f / 42f; // 42 charges per minute
            dash.requiredStock = 1;
            dash.stockToConsume = 0;
            dash.mustKeyPress = true;
            dash.isCombatSkill = false;
            dash.interruptPriority = InterruptPriority.Any;
            utilityFamily = MakeFamily("V1UtilityFamily", new SkillDef[] { dash });

            var whiplash = MakeDef<SkillDef>("V1Whiplash", "ROUK_V1_WHIPLASH_NAME", "ROUK_V1_WHIPLASH_DESC",
                IconFactory.LoadEmbeddedSprite("ROUK.Icons.Special.png") ?? IconFactory.Make(new Color(0.25f, 0.85f, 0.3f), Color.white, 6),
                typeof(WhiplashState), "Hook");
            // With the baseline single stock, each use spends the one charge and it refills after
            // half a second.
            whiplash.baseRechargeInterval = 0.5f;
            whiplash.requiredStock = 1;
            whiplash.stockToConsume = 1;
            whiplash.beginSkillCooldownOnSkillEnd = false;
            whiplash.mustKeyPress = true;
            whiplash.interruptPriority = InterruptPriority.PrioritySkill;

            // The fist copies the yank hook's state, machine, cooldown, stock size and input
            // rules. The asset must load, because its icon and state are read without a null
            // check.
            var yank = V1Assets.Load<SkillDef>("RoR2/Base/Loader/FireYankHook.asset");
            var fist = MakeDef<SkillDef>("V1SpikedFist", "ROUK_V1_FIST_NAME", "ROUK_V1_FIST_DESC",
                IconFactory.LoadEmbeddedSprite("ROUK.Icons.SpikedFist.png") ?? yank.icon,
                yank.activationState.stateType, yank.activationStateMachineName);
            fist.activationState = yank.activationState;
            fist.baseRechargeInterval = yank.baseRechargeInterval;
            fist.baseMaxStock = yank.baseMaxStock;
            fist.requiredStock = 1;
            fist.stockToConsume = 1;
            fist.beginSkillCooldownOnSkillEnd = yank.beginSkillCooldownOnSkillEnd;
            fist.mustKeyPress = yank.mustKeyPress;
            fist.interruptPriority = yank.interruptPriority;
            fist.isCombatSkill = true;

            // Whiplash comes first and the fist second in the special loadout list.
            specialFamily = MakeFamily("V1SpecialFamily", new SkillDef[] { whiplash, fist });

            // DestroyImmediate is needed because Destroy is deferred, so the inherited slots would
            // still be found when the four new slots are added and assigned to the locator.
            foreach (var slot in bodyPrefab.GetComponents<GenericSkill>())
                UnityEngine.Object.DestroyImmediate(slot);

            var skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            skillLocator.primary = AddSkillSlot("V1Primary", primaryFamily, "LOADOUT_SKILL_PRIMARY");
            skillLocator.secondary = AddSkillSlot("V1Secondary", secondaryFamily, "LOADOUT_SKILL_SECONDARY");
            skillLocator.utility = AddSkillSlot("V1Utility", utilityFamily, "LOADOUT_SKILL_UTILITY");
            skillLocator.special = AddSkillSlot("V1Special", specialFamily, "LOADOUT_SKILL_SPECIAL");

            skillLocator.passiveSkill.enabled = true;
            skillLocator.passiveSkill.skillNameToken = "ROUK_V1_PASSIVE_NAME";
            skillLocator.passiveSkill.skillDescriptionToken = "ROUK_V1_PASSIVE_DESC";
            skillLocator.passiveSkill.icon = IconFactory.Make(new Color(0.2f, 0.45f, 1f), Color.white, 99);
        }

        /// <summary>
        /// The clone passes false for network registration. Its skins are replaced by the same
        /// shared pair the body already received.
        /// </summary>
        static void CreateDisplay()
        {
            displayPrefab = PrefabAPI.InstantiateClone(V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab"), "V1Display", false);
            RemoveVanillaSkins(displayPrefab);
            displayPrefab.AddComponent<V1DisplaySwap>();
        }

        static void CreateSurvivor()
        {
            survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = "V1";
            survivorDef.cachedName = "V1";
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.displayNameToken = "ROUK_V1_NAME";
            survivorDef.descriptionToken = "ROUK_V1_DESCRIPTION";
            survivorDef.outroFlavorToken = "ROUK_V1_OUTRO";
            survivorDef.mainEndingEscapeFailureFlavorToken = "ROUK_V1_FAIL";
            survivorDef.primaryColor = new Color(0.25f, 0.55f, 1f);
            // Survivors are sorted by this value on the selection screen, so 100 places V1 after
            // any entry with a lower value.
            survivorDef.desiredSortPosition = 100f;

            ContentAddition.AddSurvivorDef(survivorDef);
        }
    }

    /// <summary>
    /// The fixed token keys here match those set on the body, skill defs, skins and survivor def
    /// above.
    /// </summary>
    internal static class V1Tokens
    {
        public static void Init()
        {
            LanguageAPI.Add("ROUK_V1_NAME", "V1");
            LanguageAPI.Add("ROUK_V1_SUBTITLE", "Supreme Machine");
            LanguageAPI.Add("ROUK_V1_DESCRIPTION", "V1 is a combat machine built for speed, running on his lust for violence. His greed to kill has no bounds and his enemies will feel his wrath.<color=#CCD3E0>\n\n< ! > Expansive arsenal with up to five weapons to choose from that have variants and alternatives.\n\n< ! > Extremely mobile, able to dash, ground slam, and slide. Be quick: he's bigger, so he is easier to hit.\n\n< ! > Keep your combat fresh and stylish. Create combos and mix up your weapons in combat to build up the ranks in the style meter. Style ranks put V1 in a flow state, making his attacks pack a punch and take less damage.</color>\n");
            LanguageAPI.Add("ROUK_V1_OUTRO", "..and so it left, with its thirst for blood unquenched.");
            LanguageAPI.Add("ROUK_V1_FAIL", "..and so it vanished, its fuel spilled.");
            LanguageAPI.Add("ROUK_V1_SKIN_DEFAULT", "Default");
            LanguageAPI.Add("ROUK_V1_SKIN_V2", "V2");

            LanguageAPI.Add("ROUK_V1_PRIMARY_NAME", "Fire");
            LanguageAPI.Add("ROUK_V1_PRIMARY_DESC", "Fire the weapon you are holding. Switch weapons with <style=cIsUtility>1-5</style>; press again to cycle variants.");
            LanguageAPI.Add("ROUK_V1_DASH_NAME", "Dash");
            LanguageAPI.Add("ROUK_V1_DASH_DESC", "Dash a short distance in the direction you are moving. <style=cIsUtility>Invincible while dashing</style>. Each charge is one stamina bar.");
            LanguageAPI.Add("ROUK_V1_FIST_NAME", "Spiked Whiplash");
            LanguageAPI.Add("ROUK_V1_FIST_DESC", "Hook to pull. Light enemies are pulled to you; you are pulled to heavy enemies. You can hook to the terrain but it is slower to reload.");
            LanguageAPI.Add("ROUK_V1_PASSIVE_NAME", "ULTRAKILL");
            LanguageAPI.Add("ROUK_V1_PASSIVE_DESC", "V1 moves like it does in ULTRAKILL: <style=cIsUtility>slide</style>, <style=cIsUtility>wall jump</style> 3 times and <style=cIsDamage>ground slam</style>. V1 takes no fall damage.");
            LanguageAPI.Add("ROUK_V1_SECONDARY_NAME", "Alternate Fire");
            LanguageAPI.Add("ROUK_V1_SECONDARY_DESC", "Use the alternate fire of the weapon you are holding.");
            LanguageAPI.Add("ROUK_V1_WHIPLASH_NAME", "Whiplash");
            LanguageAPI.Add("ROUK_V1_WHIPLASH_DESC", "Hold to throw the hook, release to pull. <style=cIsUtility>Light enemies are pulled to you</style>; you are <style=cIsUtility>pulled to heavy enemies</style>. Jump to let go.");

            // Each catalog weapon adds four strings: name, description, alt name and alt
            // description.
            foreach (var weapon in WeaponCatalog.all)
            {
                LanguageAPI.Add(weapon.nameToken, weapon.name);
                LanguageAPI.Add(weapon.descToken, weapon.description);
                LanguageAPI.Add(weapon.altNameToken, weapon.altName);
                LanguageAPI.Add(weapon.altDescToken, weapon.altDescription);
            }
        }
    }
}
