/*
 * Builds the Filth enemy at load time from clones of the Beetle body and master, and registers it
 * with the game. Init stops early when the config disables it, the assets are unavailable or any
 * prefab fails to load, and it drops the body if BuildBody throws. BuildBody swaps in the husk
 * model and resizes the capsule by SizeScale. It also turns the model's solid colliders into
 * hurtboxes, adds the bite and dive hitbox groups, and sets the states and the single bite skill.
 * BuildMaster points the master at that body and gives it a bite driver and a chase driver, and a
 * spawn card adds it to the basic monster pool.
 */
using EntityStates;
using KinematicCharacterController;
using R2API;
using ROUK.Movement;
using ROUK.Survivor;
using ROUK.UkAssets;
using ROUK.Visuals;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ROUK.Enemies
{
    /// <summary>
    /// The Filth — a Lesser Husk.
    ///
    /// Built on a Beetle clone with its own model swapped in; it spawns and bites.
    /// </summary>
    internal static class Filth
    {
        public const string PrefabPath = "Assets/Prefabs/Enemies/Rewrite/Zombie/Filth.prefab";

        // The bite's damage
        public const float BiteDamage = 2f;

        // The hitbox capsule in model units, before SizeScale
        public const float UkHeight = 3.85f;
        public const float UkRadius = 0.66f;

        /// <summary>The run's difficulty scaling mapped onto 1, 2 or 4.</summary>
        public static int UkDifficulty()
        {
            // With no run or no difficulty def, the scaling defaults to 2. Below 1.5 gives 1,
            // below 2.5 gives 2, and anything else gives 4, so a scaling of 3 gives 4 and 3 is
            // never returned.
            var run = Run.instance;
            var def = run ? DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty) : null;
            var s = def != null ? def.scalingValue : 2f;
            return s < 1.5f ? 1 : s < 2.5f ? 2 : 4;
        }

        /// <summary>Bite cooldown per difficulty.</summary>
        public static float CooldownSeconds(int d) => (d >= 3 ? 0.25f : d == 2 ? 0.5f : d == 1 ? 0.75f : 1f) / 0.4f;

        /// <summary>
        /// Any level above 1 gives 20, and level 1 or below gives 15. BuildBody uses level 2, so
        /// the base move speed is 20 × V1Motor.Scale.
        /// </summary>
        public static float Speed(int d) => d > 1 ? 20f : 15f;

        /// <summary>Lunge speed: 40, or 50 at the highest difficulty.</summary>
        public static float LungeSpeed(int d) => 40f * (d >= 4 ? 1.25f : 1f);

        /// <summary>
        /// Both stay null until Init gets that far. bodyPrefab is set back to null if building the
        /// body throws.
        /// </summary>
        public static GameObject bodyPrefab, masterPrefab;
        private static CharacterSpawnCard spawnCard;

        /// <summary>
        /// These are private fields reached by reflection. A lookup that fails leaves its field
        /// null, and the capsule writes below skip a null field through the null-conditional call.
        /// </summary>
        private static readonly FieldInfo skillFamilyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo kccRadius =
            typeof(KinematicCharacterMotor).GetField("CapsuleRadius", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo kccHeight =
            typeof(KinematicCharacterMotor).GetField("CapsuleHeight", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo kccYOffset =
            typeof(KinematicCharacterMotor).GetField("CapsuleYOffset", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// This is the player capsule's height divided by 3.5. Init sets it before BuildBody and
        /// BuildMaster read it, and it is 1 until then.
        /// </summary>
        public static float SizeScale = 1f;

        public static void Init()
        {
            // Returning here, before any prefab is touched, means nothing is registered when the
            // Filth is off.
            if (!V1Config.EnableFilth.Value || !UkAssetLoader.available) return;

            var husk = UkAssetLoader.Load<GameObject>(PrefabPath);
            // The Beetle prefabs are loaded synchronously; WaitForCompletion blocks until each
            // load finishes.
            var beetle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab").WaitForCompletion();
            var beetleMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab").WaitForCompletion();
            if (!husk || !beetle || !beetleMaster)
            {
                Plugin.Log.LogWarning("ROUK: the Filth couldn't be built (its model or the body it's built on didn't load).");
                return;
            }

            // Size off the player body's capsule, if it's loaded
            var body = V1Content.bodyPrefab;
            var bodyCollider = body ? body.GetComponent<CapsuleCollider>() : null;
            // Without the player's collider, the height falls back to 3.64, which gives a
            // SizeScale of 3.64 / 3.5 = 1.04.
            SizeScale = (bodyCollider ? bodyCollider.height : 3.64f) / 3.5f;

            LanguageAPI.Add("ROUK_FILTH_BODY_NAME", "Filth");
            LanguageAPI.Add("ROUK_FILTH_BODY_SUBTITLE", "Lesser Husk");
            LanguageAPI.Add("ROUK_FILTH_BITE_NAME", "Bite");

            // The entity states are registered before any prefab or skill refers to them.
            foreach (var state in new[]
            {
                typeof(FilthSpawn), typeof(FilthBite), typeof(FilthJump), typeof(FilthJumpLand), typeof(FilthDeath),
            }) ContentAddition.AddEntityState(state, out _);

            // The clone is made first because BuildBody edits bodyPrefab in place. If BuildBody
            // throws, the body is dropped and the master and spawn card are never made.
            bodyPrefab = PrefabAPI.InstantiateClone(beetle, "ROUKFilthBody", true);
            try { BuildBody(husk, beetle.GetComponent<CharacterBody>()); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"ROUK: building the Filth failed: {e}");
                bodyPrefab = null;
                return;
            }
            ContentAddition.AddBody(bodyPrefab);

            BuildMaster(beetleMaster);
            ContentAddition.AddMaster(masterPrefab);

            // The card costs the director 4 credits and uses the Golem hull on the ground graph,
            // the same hull the body declares.
            spawnCard = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            spawnCard.name = "cscROUKFilth";
            spawnCard.prefab = masterPrefab;
            spawnCard.sendOverNetwork = true;
            spawnCard.hullSize = HullClassification.Golem;
            spawnCard.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            spawnCard.requiredFlags = RoR2.Navigation.NodeFlags.None;
            spawnCard.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
            spawnCard.directorCreditCost = 4;
            spawnCard.occupyPosition = false;
            UkSpawnPool.Add(spawnCard, "Basic Monsters");
        }

        /// <summary>The body: the Beetle clone with its stats, hitbox, model, hurtboxes, states and bite replaced.
        /// State machines: "Body" starts in the spawn state and runs the bite.</summary>
        private static void BuildBody(GameObject husk, CharacterBody beetle)
        {
            // Health is 35 plus 10.5 per level. Move speed does not grow with level.
            var b = bodyPrefab.GetComponent<CharacterBody>();
            b.baseNameToken = "ROUK_FILTH_BODY_NAME";
            b.subtitleNameToken = "ROUK_FILTH_BODY_SUBTITLE";
            b.baseMaxHealth = 35f;
            b.levelMaxHealth = 10.5f;
            b.baseMoveSpeed = Speed(/* Nominal */ 2) * V1Motor.Scale;
            b.levelMoveSpeed = 0f;
            b.baseAcceleration = 30f;
            b.rootMotionInMainState = false;
            b.hullClassification = HullClassification.Golem;
            var portrait = UkAssetLoader.Load<Texture2D>("Assets/Textures/UI/Spawn Menu/Filth.png");
            if (portrait) b.portraitIcon = portrait;

            // Quiet: the Beetle's sounds aren't hers
            var sfx = bodyPrefab.GetComponent<SfxLocator>();
            if (sfx)
            {
                sfx.deathSound = sfx.barkSound = sfx.openSound = sfx.landingSound = sfx.fallDamageSound = "";
                sfx.aliveLoopStart = sfx.aliveLoopStop = sfx.sprintLoopStart = sfx.sprintLoopStop = "";
            }

            var stun = bodyPrefab.GetComponent<SetStateOnHurt>();
            // Hits no longer put her into the hit-stun state.
            if (stun) stun.canBeHitStunned = false;

            // Hitbox: the capsule the model is built for, centered at its origin
            float H = UkHeight * SizeScale, R = UkRadius * SizeScale;
            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            capsule.height = H;
            capsule.radius = R;
            capsule.center = Vector3.zero;
            // The motor's private capsule fields get the same height and radius with no Y offset,
            // matching the collider centered at the origin.
            var kcc = bodyPrefab.GetComponent<KinematicCharacterMotor>();
            if (kcc)
            {
                kccRadius?.SetValue(kcc, R);
                kccHeight?.SetValue(kcc, H);
                kccYOffset?.SetValue(kcc, 0f);
            }

            // The clone's own mesh goes; the model base sits at the capsule's bottom
            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            var oldModel = modelLocator.modelTransform;
            // The new model is put on the old model's layer; if there was no old model, it uses
            // the default layer.
            var oldLayer = oldModel ? oldModel.gameObject.layer : LayerIndex.defaultLayer.intVal;
            if (oldModel) UnityEngine.Object.DestroyImmediate(oldModel.gameObject);

            var mdlBase = modelLocator.modelBaseTransform;
            // Moving down half the capsule height puts the model's origin at the capsule's bottom:
            // about -2.002 at a SizeScale of 1.04.
            mdlBase.localPosition = new Vector3(0f, -(H * 0.5f), 0f);
            mdlBase.localRotation = Quaternion.identity;
            mdlBase.localScale = Vector3.one;

            var mdl = UnityEngine.Object.Instantiate(husk, mdlBase);
            mdl.name = "mdlFilth";
            mdl.transform.localPosition = Vector3.zero;
            mdl.transform.localRotation = Quaternion.identity;
            // The husk keeps its own scale, multiplied by SizeScale, so the mesh grows with the
            // capsule.
            mdl.transform.localScale = husk.transform.localScale * SizeScale;
            UkV1Prefabs.Sanitize(mdl, oldLayer, true, true, true, true);

            // The root's own colliders go
            foreach (var box in mdl.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(box);
            UkV1Prefabs.ConvertToHG(mdl);

            // The hats are hidden here and left out of the renderer list later. A model without a
            // Seasonal Hats object skips both steps.
            var hats = FindDeep(mdl.transform, "Seasonal Hats");
            if (hats) hats.gameObject.SetActive(false);

            // Trails off
            foreach (var tail in mdl.GetComponentsInChildren<TrailRenderer>(true))
            {
                tail.emitting = false;
                tail.enabled = false;
            }

            // The spawn effect is looked up only as a direct child. It is switched off in the
            // prefab, and its materials are swapped for darkened copies.
            var melee = mdl.transform.Find("SpawnEffect Melee");
            if (melee)
            {
                melee.gameObject.SetActive(false);

                // Bubble: the Sphere child's material, tinted black
                var sphere = melee.Find("Sphere");
                var sharedBubble = sphere ? sphere.GetComponent<Renderer>() : null;
                var shared = sharedBubble ? sharedBubble.sharedMaterial : null;
                if (shared && shared.HasProperty("_EmTex"))
                {
                    // The material is copied so the shared asset keeps its look elsewhere. Its
                    // main texture becomes the emission texture, or white if it has none.
                    var bubble = new Material(shared) { name = "matFilthSpawnBubble" };
                    bubble.color = Color.black;
                    bubble.SetTexture("_EmTex", shared.mainTexture ? shared.mainTexture : Texture2D.whiteTexture);
                    bubble.SetColor("_EmColor", Color.white);
                    bubble.SetFloat("_EmPower", 1f);
                    bubble.SetFloat("_SpecularStrength", 0f);
                    bubble.EnableKeyword("_EMISSION");
                    sharedBubble.sharedMaterial = bubble;
                }

                // Debris: the BloodDrop and Additive materials swapped for darkened particle shaders
                var sparks = melee.GetComponent<ParticleSystemRenderer>();
                var additive = UkFx.BuiltinShader("Legacy Shaders/Particles/Additive");
                // If the alpha-blended shader is missing, the additive one stands in for both.
                // With neither shader found, the debris keeps its materials.
                var alpha = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended") ?? additive;
                if (sparks && alpha && additive)
                {
                    var mats = sparks.sharedMaterials;
                    for (var i = 0; i < mats.Length; i++)
                    {
                        if (!mats[i]) continue;
                        // Materials whose names start with BloodDrop keep their texture under a
                        // half-transparent gray tint. Those starting with Additive get a white
                        // texture and a dark opaque tint. Any other material is left as it is.
                        var soot = mats[i].name.StartsWith("BloodDrop");
                        if (!soot && !mats[i].name.StartsWith("Additive")) continue;
                        var m = new Material(soot ? alpha : additive);
                        m.name = soot ? "matFilthSpawnDrop" : "matFilthSpawnTrail";
                        m.mainTexture = soot && mats[i].mainTexture ? mats[i].mainTexture : Texture2D.whiteTexture;
                        m.SetColor("_TintColor", soot ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(0.25f, 0.25f, 0.25f, 1f));
                        mats[i] = m;
                    }
                    // The array is assigned back because sharedMaterials returns a copy, and
                    // editing that copy alone changes nothing.
                    sparks.sharedMaterials = mats;
                }
            }

            var anim = mdl.GetComponent<Animator>();
            // AlwaysAnimate keeps the bones moving while off screen. Root motion is off so only
            // the motor moves the body, in line with rootMotionInMainState.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.applyRootMotion = false;

            mdl.AddComponent<FilthAnimEvents>();

            // Hurtboxes from the model's solid colliders
            var healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            var hurtBoxGroup = mdl.AddComponent<HurtBoxGroup>();
            var hurtBoxes = new List<HurtBox>();
            // The colliders are snapshotted with ToArray because each pass adds one collider and
            // destroys another. Inactive children are included, and trigger colliders are skipped.
            foreach (var box in mdl.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray())
            {
                var marker = new GameObject(box.name);
                // The marker is parented under the original collider's object, so the hurtbox
                // follows that bone. It goes on the entityPrecise layer.
                marker.transform.SetParent(box.transform, false);
                marker.layer = LayerIndex.entityPrecise.intVal;
                var clone = CopyCollider(box, marker);
                UnityEngine.Object.DestroyImmediate(box);
                var hurtBox = marker.AddComponent<HurtBox>();
                hurtBox.healthComponent = healthComponent;
                hurtBox.hurtBoxGroup = hurtBoxGroup;
                // The copy carries the marker's name, which is the original collider's name. So
                // the Spine_02 box becomes the bullseye and the Head box the sniper target.
                hurtBox.isBullseye = clone.name == "Spine_02";
                hurtBox.isSniperTarget = clone.name == "Head";
                hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
                // indexInGroup matches the hurtbox's position in the array assigned below.
                hurtBox.indexInGroup = (short)hurtBoxes.Count;
                hurtBoxes.Add(hurtBox);
            }

            hurtBoxGroup.hurtBoxes = hurtBoxes.ToArray();
            // The main hurtbox is the first bullseye, or else the first hurtbox, or null when the
            // model had no solid colliders.
            hurtBoxGroup.mainHurtBox = hurtBoxes.FirstOrDefault(h => h.isBullseye) ?? hurtBoxes.FirstOrDefault();
            hurtBoxGroup.bullseyeCount = hurtBoxes.Count(h => h.isBullseye);

            // The bite box sits 4 units in front of SwingCheck and its local scale makes it 7 × 14
            // × 7. The dive box is a 6-unit cube on DiveSwingCheck. A missing anchor means no
            // group of that name.
            AddHitBoxGroup(mdl, "Bite", mdl.transform.Find("SwingCheck"), new Vector3(0f, 0f, 4f), new Vector3(7f, 14f, 7f));
            AddHitBoxGroup(mdl, "Dive", FindDeep(mdl.transform, "DiveSwingCheck"), Vector3.zero , Vector3.one * 6f);

            var characterModel = mdl.AddComponent<CharacterModel>();
            characterModel.body = b;
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            characterModel.autoPopulateLightInfos = false;
            characterModel.baseLightInfos = new CharacterModel.LightInfo[0];

            // Every enabled mesh renderer, bar the spawn effect's and the hats'
            var allRenderers = mdl.GetComponentsInChildren<Renderer>(true).Where(r =>
                r.enabled &&
                !(r is ParticleSystemRenderer) &&
                !(r is TrailRenderer) &&
                (!melee || !r.transform.IsChildOf(melee)) &&
                (!hats || !r.transform.IsChildOf(hats))).ToArray();
            // Each renderer draws with its shared material and casts shadows. Renderers disabled
            // in the prefab were already filtered out.
            characterModel.baseRendererInfos = allRenderers.Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = r.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false
            }).ToArray();

            // The locator is pointed at the husk so it no longer refers to the destroyed Beetle
            // mesh.
            modelLocator.modelTransform = mdl.transform;

            var characterDirection = bodyPrefab.GetComponent<CharacterDirection>();
            if (characterDirection)
            {
                // CharacterDirection turns the model base, which carries the husk.
                characterDirection.modelAnimator = anim;
                characterDirection.targetTransform = mdlBase;
            }

            bodyPrefab.AddComponent<FilthModel>();
            bodyPrefab.AddComponent<FilthBrain>();

            // Only the machine named Body changes: it starts in FilthSpawn and uses
            // GenericCharacterMain as its main state.
            foreach (var esm in bodyPrefab.GetComponents<EntityStateMachine>())
            {
                if (esm.customName == "Body")
                {
                    esm.initialStateType = new SerializableEntityStateType(typeof(FilthSpawn));
                    esm.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
                }
            }

            var deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.deathState = new SerializableEntityStateType(typeof(FilthDeath));

            // The only move: one bite
            var bite = ScriptableObject.CreateInstance<SkillDef>();
            bite.name = "ROUKFilthBite";
            bite.skillName = "ROUKFilthBite";
            bite.skillNameToken = "ROUK_FILTH_BITE_NAME";
            bite.activationState = new SerializableEntityStateType(typeof(FilthBite));
            bite.activationStateMachineName = "Body";
            bite.baseMaxStock = 1;
            bite.rechargeStock = 1;
            bite.requiredStock = 1;
            bite.stockToConsume = 1;
            // The recharge uses level 2: 0.5 / 0.4 = 1.25 seconds. Level 1 would give 1.875 and
            // level 3 or more 0.625. The cooldown starts when the bite state ends.
            bite.baseRechargeInterval = CooldownSeconds(2);
            bite.beginSkillCooldownOnSkillEnd = true;
            bite.interruptPriority = EntityStates.InterruptPriority.Skill;
            bite.isCombatSkill = true;
            ContentAddition.AddSkillDef(bite);

            var biteFamily = ScriptableObject.CreateInstance<SkillFamily>();
            biteFamily.name = "ROUKFilthPrimaryFamily";
            biteFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = bite, viewableNode = new ViewablesCatalog.Node("ROUK_FILTH_BITE_NAME", false) }
            };
            ContentAddition.AddSkillFamily(biteFamily);

            var skills = bodyPrefab.GetComponent<SkillLocator>();
            // The family is written into the primary slot's private field. A body with no primary
            // slot gets no bite.
            if (skills && skills.primary) skillFamilyField.SetValue(skills.primary, biteFamily);
        }

        /// <summary>Copies a collider onto another object; the spine and foot boxes get fixed sizes.</summary>
        private static Collider CopyCollider(Collider src, GameObject to)
        {
            // Spine_01, Spine_02 and any box whose name starts with Foot_ get fixed sizes. Every
            // other box keeps its source size, and the center is always copied.
            void Shape(BoxCollider dst, BoxCollider from)
            {
                dst.center = from.center;
                dst.size = from.name == "Spine_01" ? new Vector3(0.35f, 0.5f, 0.5f)   // hips
                         : from.name == "Spine_02" ? new Vector3(0.5f, 0.65f, 0.65f)  // ribs
                         : from.name.StartsWith("Foot_") ? new Vector3(0.2f, 0.5f, 0.2f)
                         : from.size;
            }

            // Box, sphere and capsule colliders are copied. Any other kind adds nothing and
            // returns null.
            switch (src)
            {
                case BoxCollider box: { var c = to.AddComponent<BoxCollider>(); Shape(c, box); return c; }
                case SphereCollider sph: { var c = to.AddComponent<SphereCollider>(); c.center = sph.center; c.radius = sph.radius; return c; }
                case CapsuleCollider cap: { var c = to.AddComponent<CapsuleCollider>(); c.center = cap.center; c.radius = cap.radius; c.height = cap.height; c.direction = cap.direction; return c; }
            }
            return null;
        }

        /// <summary>Adds a hitbox under <paramref name="at"/> and a hitbox group of that name on the model.</summary>
        private static void AddHitBoxGroup(GameObject mdl, string name, Transform at, Vector3 center, Vector3 size)
        {
            // Without an anchor, neither the hitbox nor the group is made.
            if (!at) return;
            var box = new GameObject(name + "HitBox").transform;
            box.SetParent(at, false);
            box.localPosition = center;
            box.localRotation = Quaternion.identity;
            box.localScale = size;

            var hitBox = box.gameObject.AddComponent<HitBox>();
            // Each call adds its own HitBoxGroup to the model, holding one hitbox and found by
            // groupName.
            var group = mdl.AddComponent<HitBoxGroup>();
            group.groupName = name;
            group.hitBoxes = new[] { hitBox };
        }

        /// <summary>First transform with this name under (or at) <paramref name="root"/> — depth-first, inactive ones included.</summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            // The node is checked before its children, and children are walked in order, so a deep
            // match under an earlier child wins over a shallow one under a later child.
            if (!root) return null;
            if (root.name == name) return root;
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }

        /// <summary>The master: the Beetle's clone with its AI drivers replaced by a bite in reach and a chase otherwise.</summary>
        private static void BuildMaster(GameObject beetleMaster)
        {
            masterPrefab = PrefabAPI.InstantiateClone(beetleMaster, "ROUKFilthMaster", true);
            // The cloned master now spawns the Filth body instead of a Beetle.
            masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            // The Beetle's drivers are removed so that only the two added below remain.
            foreach (var old in masterPrefab.GetComponents<AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(old);

            // Bite is added before Chase, so it comes first in the driver order. It fires only
            // when the skill is ready and the enemy is within reach, and it chases without the
            // node graph.
            var bite = masterPrefab.AddComponent<AISkillDriver>();
            bite.customName = "Bite";
            bite.skillSlot = SkillSlot.Primary;
            bite.requireSkillReady = true;
            bite.minDistance = 0f;
            // The reach is 3 × V1Motor.Scale, plus the scaled radius, plus 1.5. With a Scale of 1
            // and a SizeScale of 1.04 that is about 5.19.
            bite.maxDistance = 3f * V1Motor.Scale + UkRadius * SizeScale + 1.5f;
            bite.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            bite.aimType = AISkillDriver.AimType.AtMoveTarget;
            bite.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            bite.ignoreNodeGraph = true;

            // Chase has no skill and no distance limit, so it takes over whenever the bite driver
            // does not apply. It steers at the enemy and faces along its path.
            var chase = masterPrefab.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.skillSlot = SkillSlot.None;
            chase.minDistance = 0f;
            chase.maxDistance = float.PositiveInfinity;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chase.aimType = AISkillDriver.AimType.MoveDirection;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
        }
    }
}
