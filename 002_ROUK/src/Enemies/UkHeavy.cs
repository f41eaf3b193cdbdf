/*
 * Turns a Spec into a playable enemy in three steps that callers chain: Build clones the beetle
 * body and puts the imported model on it, BuildMaster wraps that body in a beetle-derived AI
 * master, and AddToPool registers a spawn card for the master. Build pulls health and armor from
 * another character's body and takes size, speed, mass and states from the Spec. It also converts
 * the model's own colliders into hurtboxes and swing hitboxes. The reflection fields at the end of
 * the class let Build reach private capsule and skill-family fields. Target and FindMaterial are
 * standalone lookups for use elsewhere.
 */
using EntityStates;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Skills;
using ROUK.Movement;
using ROUK.Survivor;
using ROUK.UkAssets;
using ROUK.Visuals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace ROUK.Enemies
{
    /// <summary>
    /// Makes one heavy type into a working enemy: its imported model, on a body
    /// cloned from the beetle with the stats of another character, with a
    /// master and a place in the stage's spawn pool.
    /// </summary>
    internal static class UkHeavy
    {
        /// <summary>
        /// What makes one heavy type differ from another: what it's called,
        /// where the prefabs it's made from live, how it's sized, and what
        /// states it spawns and dies in.
        /// </summary>
        public class Spec
        {
            public string name;               // as in the Logbook
            public string token;              // the language token prefix (_BODY_NAME, _BODY_SUBTITLE)
            public string subtitle;           // the Logbook's tagline

            public string ukPrefab;           // the ROUK prefab with the model
            public string statsBody;          // the character whose health and armor it takes
            public string icon;               // the Logbook/portrait art

            public string chestBone;          // the collider whose hurtbox is the bullseye
            public string weakBone;           // the collider whose hurtbox is the sniper target, when there is one

            public float height;              // how tall, before scaling
            public float radius;
            public float moveSpeed;
            public float acceleration;
            public float mass;
            /// <summary>
            /// Copied straight onto the body's hullClassification; the spawn card takes its hull
            /// from the priced card instead.
            /// </summary>
            public HullClassification hull;
            public bool champion;

            public Type spawnState;           // what it does on arriving
            public Type deathState;           // what it plays out on dying

            /// <summary>
            /// Looked up by collider name for both the swing hitboxes and the box hurtboxes; a box
            /// missing here keeps its own size and logs a warning.
            /// </summary>
            public Dictionary<string, Vector3> boxSizes;  // the size of each box collider, by name
        }

        /// <summary>
        /// Also the body's level-one damage; each level adds 3, so a level 2 body deals 18.
        /// </summary>
        public const float BaseDamage = 15f;

        /// <summary>
        /// Turns a raw damage number into a coefficient of the body's damage: 30 gives 2, which at
        /// level one is 2 × 15 = 30 again.
        /// </summary>
        public static float Damage(float uk) => uk / BaseDamage;

        // The scale from the model's units to the game's.
        public static float U
        {
            get
            {
                var body = V1Content.bodyPrefab ? V1Content.bodyPrefab.GetComponent<CapsuleCollider>() : null;
                // The survivor body's capsule height over 3.5, or 3.64 when that body or its
                // capsule isn't there, giving 3.64 / 3.5 = 1.04.
                return (body ? body.height : 3.64f) / 3.5f;
            }
        }

        public static float K => V1Motor.Scale;

        public static GameObject Build(Spec spec, out GameObject mdl)
        {
            // Set first so every early return leaves the out value null; callers must check both
            // the result and mdl.
            mdl = null;
            var ukPrefab = UkAssetLoader.Load<GameObject>(spec.ukPrefab);
            var beetle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab").WaitForCompletion();
            var stats = Addressables.LoadAssetAsync<GameObject>(spec.statsBody).WaitForCompletion();
            // All three assets are needed before anything is registered, so a failed load adds no
            // language tokens and no prefab.
            if (!ukPrefab || !beetle || !stats)
            {
                Plugin.Log.LogWarning($"ROUK: the {spec.name} couldn't be built (its model or the body it's built on didn't load).");
                return null;
            }

            // Read once, since U fetches the survivor's capsule on every access.
            var u = U;

            LanguageAPI.Add($"{spec.token}_BODY_NAME", spec.name);
            LanguageAPI.Add($"{spec.token}_BODY_SUBTITLE", spec.subtitle);

            // The clone's name drops spaces, so a Spec named "Stone Heavy" gives
            // "ROUKStoneHeavyBody".
            var body = PrefabAPI.InstantiateClone(beetle, "ROUK" + spec.name.Replace(" ", "") + "Body", true);
            var cb = body.GetComponent<CharacterBody>();
            var statsCb = stats.GetComponent<CharacterBody>();
            cb.baseNameToken = $"{spec.token}_BODY_NAME";
            cb.subtitleNameToken = $"{spec.token}_BODY_SUBTITLE";
            // Only health, its per-level growth and armor come from the stats body; damage, speed
            // and acceleration are set here.
            cb.baseMaxHealth = statsCb.baseMaxHealth;
            cb.levelMaxHealth = statsCb.levelMaxHealth;
            cb.baseArmor = statsCb.baseArmor;
            cb.baseDamage = BaseDamage;
            cb.levelDamage = 3f;
            cb.baseMoveSpeed = spec.moveSpeed;
            // Speed stays at the Spec's value at every level.
            cb.levelMoveSpeed = 0f;
            cb.baseAcceleration = spec.acceleration;
            cb.rootMotionInMainState = false;             // motion is ours
            cb.hullClassification = spec.hull;
            cb.isChampion = spec.champion;
            cb.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            var icon = UkAssetLoader.Load<Texture2D>(spec.icon);
            if (icon) cb.portraitIcon = icon;

            var mover = cb.characterMotor;
            // Mass goes on both the motor and the rigidbody, each only when present.
            if (mover) mover.mass = spec.mass;
            var rb = body.GetComponent<Rigidbody>();
            if (rb) rb.mass = spec.mass;

            var sfx = body.GetComponent<SfxLocator>();
            if (sfx)
            {
                // Blanking the beetle's event names leaves the clone without the beetle's sounds.
                sfx.deathSound = sfx.barkSound = sfx.openSound = sfx.landingSound = sfx.fallDamageSound = "";
                sfx.aliveLoopStart = sfx.aliveLoopStop = sfx.sprintLoopStart = sfx.sprintLoopStop = "";
            }

            var soh = body.GetComponent<SetStateOnHurt>();
            // Hits never interrupt it with hit stun or stun, but freezing still can.
            if (soh) { soh.canBeHitStunned = false; soh.canBeStunned = false; soh.canBeFrozen = true; }

            // The capsule the mover walks on, at the model's size.
            var height = spec.height * u;
            var radius = spec.radius * u;
            var capsule = body.GetComponent<CapsuleCollider>();
            // A zero center keeps the capsule centered on the body's origin, which the model base
            // offset below depends on.
            capsule.height = height; capsule.radius = radius; capsule.center = Vector3.zero;
            var kcc = body.GetComponent<KinematicCharacterMotor>();
            if (kcc)
            {
                // Set through reflection because these motor fields are private; the
                // null-conditional call skips a field that wasn't found.
                kccRadius?.SetValue(kcc, radius);
                kccHeight?.SetValue(kcc, height);
                kccYOffset?.SetValue(kcc, 0f);
            }

            // The beetle's own model goes; ours goes under the base.
            var locator = body.GetComponent<ModelLocator>();
            var oldModel = locator.modelTransform;
            // The layer is read before the old model is destroyed and handed to Sanitize for the
            // new one; with no old model the default layer is used.
            var layer = oldModel ? oldModel.gameObject.layer : LayerIndex.defaultLayer.intVal;
            if (oldModel) UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            var modelBase = locator.modelBaseTransform;
            // With a Spec height of 3 and U at 1.04 the capsule is 3.12 tall, so the base sits
            // 1.56 below the origin, at the capsule's bottom.
            modelBase.localPosition = new Vector3(0f, -height * 0.5f, 0f);   // keep the feet at the bottom of the capsule
            modelBase.localRotation = Quaternion.identity;
            modelBase.localScale = Vector3.one;
            mdl = UnityEngine.Object.Instantiate(ukPrefab, modelBase);
            mdl.name = "mdl" + spec.name.Replace(" ", "");
            mdl.transform.localPosition = Vector3.zero;
            mdl.transform.localRotation = Quaternion.identity;
            // The prefab's own scale times U, so the model matches the capsule scaled by the same
            // factor.
            mdl.transform.localScale = ukPrefab.transform.localScale * u;

            // Where the trigger boxes are, before they're stripped; they become the swing's hitboxes.
            var boxTransforms = new List<(Transform t, Vector3 center, Vector3 size)>();
            foreach (var col in mdl.GetComponentsInChildren<Collider>(true))
                if (col.isTrigger && col.transform != mdl.transform)
                    if (col is BoxCollider b) boxTransforms.Add((col.transform, b.center, BoxSize(spec, b)));
                    else if (col is CapsuleCollider c) boxTransforms.Add((col.transform, c.center, new Vector3(c.radius * 2f, c.height, c.radius * 2f)));

            // The root's colliders, the triggers and the helper checks go.
            string[] helpers = { "GroundCheck", "SwingCheck", "OutdoorsChecker" };
            UkV1Prefabs.Sanitize(mdl, layer, true, true, true, true);
            // The root's colliders go first, so none of them turns into a hurtbox later.
            foreach (var c in mdl.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in mdl.GetComponentsInChildren<Collider>(true)
                .Where(c => c.isTrigger || helpers.Contains(c.name)).ToArray())
                UnityEngine.Object.DestroyImmediate(c);
            UkV1Prefabs.ConvertToHG(mdl);
            // Deactivated here, and its renderers are later kept out of the model's renderer list.
            var hats = Filth.FindDeep(mdl.transform, "Seasonal Hats");
            if (hats) hats.gameObject.SetActive(false);
            foreach (var trail in mdl.GetComponentsInChildren<TrailRenderer>(true))
            {
                // Both the emitting flag and the component are turned off, so no trail shows.
                trail.emitting = false;
                trail.enabled = false;
            }

            // Its entrance effect, with materials on shaders that draw in the game.
            var spawnFx = mdl.transform.Find("SpawnEffect 2");
            if (spawnFx) FixSpawnEffect(spawnFx);

            // Assumed to exist; culling is off so it animates even off screen, and root motion is
            // off because the body's motor does the moving.
            var anim = mdl.GetComponentInChildren<Animator>(true);
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.applyRootMotion = false;

            // Its hurt boxes, where its solid colliders were.
            var health = body.GetComponent<HealthComponent>();
            var hurtGroup = mdl.AddComponent<HurtBoxGroup>();
            var hurtBoxes = new List<HurtBox>();
            // Only solid colliders are left by now, and the list is taken up front because each
            // original is destroyed inside the loop.
            foreach (var col in mdl.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray())
            {
                var child = new GameObject(col.name);
                child.transform.SetParent(col.transform, false);
                // The copy lives on a new child on the precise-entity layer so that hits land on
                // the hurtbox rather than on the bone itself.
                child.layer = LayerIndex.entityPrecise.intVal;
                var copy = CopyCollider(col, child);
                if (col is BoxCollider box && copy is BoxCollider copyBox)
                    copyBox.size = BoxSize(spec, box);
                var name = col.name;
                // The original goes whether or not it could be copied; for a collider type other
                // than box, sphere or capsule the empty child is removed too and no hurtbox is
                // made.
                UnityEngine.Object.DestroyImmediate(col);
                if (!copy) { UnityEngine.Object.DestroyImmediate(child); continue; }
                var hb = child.AddComponent<HurtBox>();
                hb.healthComponent = health;
                hb.hurtBoxGroup = hurtGroup;
                hb.isBullseye = name == spec.chestBone;
                hb.isSniperTarget = name == spec.weakBone;
                hb.damageModifier = HurtBox.DamageModifier.Normal;
                // Indices follow the list count, so they run 0, 1, 2 with no gaps even when some
                // colliders are skipped.
                hb.indexInGroup = (short)hurtBoxes.Count;
                hurtBoxes.Add(hb);
            }
            hurtGroup.hurtBoxes = hurtBoxes.ToArray();
            // The chest hurtbox is preferred; without one the first hurtbox is used, and with none
            // at all the main hurtbox stays null.
            hurtGroup.mainHurtBox = hurtBoxes.FirstOrDefault(h => h.isBullseye) ?? hurtBoxes.FirstOrDefault();
            // Counts every hurtbox named like the chest bone, so duplicate names give a count
            // above one.
            hurtGroup.bullseyeCount = hurtBoxes.Count(h => h.isBullseye);

            // Its swing hitboxes, where the trigger boxes were.
            var hits = new List<HitBox>();
            foreach (var (t, center, size) in boxTransforms)
            {
                var hitBox = new GameObject("SwingHitBox").transform;
                hitBox.SetParent(t, false);
                hitBox.localPosition = center;
                hitBox.localRotation = Quaternion.identity;
                // The box's extent is carried by the transform's local scale, positioned at the
                // old collider's center within the same bone.
                hitBox.localScale = size;
                hits.Add(hitBox.gameObject.AddComponent<HitBox>());
            }
            // A model with no trigger boxes gets no Swing group at all.
            if (hits.Count > 0)
            {
                var group = mdl.AddComponent<HitBoxGroup>();
                group.groupName = "Swing";
                group.hitBoxes = hits.ToArray();
            }

            // The model's own.
            var charModel = mdl.AddComponent<CharacterModel>();
            charModel.body = cb;
            // An empty rule set, so no items are displayed on it.
            charModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            charModel.autoPopulateLightInfos = false;
            charModel.baseLightInfos = new CharacterModel.LightInfo[0];
            // Every visible renderer on the model, except effects, the hats,
            // the entrance effect and the named props.
            var skip = new[] { "Pedestal", "Cerberus_Fused" };
            var rendererArray = mdl.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.enabled && r is not ParticleSystemRenderer && r is not TrailRenderer
                    && r is not LineRenderer
                    && !(spawnFx && r.transform.IsChildOf(spawnFx)) && !(hats && r.transform.IsChildOf(hats))
                    && !skip.Contains(r.name))
                .ToArray();
            // Each renderer's current shared material becomes its default, so this runs after the
            // spawn effect's materials were replaced, though that effect is excluded anyway.
            charModel.baseRendererInfos = rendererArray.Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = r.sharedMaterial,
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false,
            }).ToArray();
            // The locator now points at the new model, replacing the destroyed beetle model.
            locator.modelTransform = mdl.transform;
            var direction = body.GetComponent<CharacterDirection>();
            // Facing turns the model base, which carries the model, and reads the new animator.
            if (direction) { direction.modelAnimator = anim; direction.targetTransform = modelBase; }

            // How it acts: what it spawns as, and how it dies.
            foreach (var state in body.GetComponents<EntityStateMachine>())
                if (state.customName == "Body")
                {
                    // Only the machine named "Body" is changed: it opens in the Spec's spawn state
                    // and returns to the generic main state afterwards.
                    state.initialStateType = new SerializableEntityStateType(spec.spawnState);
                    state.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
                }
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
                death.deathState = new SerializableEntityStateType(spec.deathState);

            // A primary skill that does nothing, in a family of its own.
            var lockout = ScriptableObject.CreateInstance<SkillDef>();
            lockout.name = "ROUK" + spec.name.Replace(" ", "") + "Nothing";
            lockout.skillName = lockout.name;
            lockout.skillNameToken = $"{spec.token}_BODY_NAME";
            // Activating it only enters Idle on the Body machine, so using the primary does
            // nothing.
            lockout.activationState = new SerializableEntityStateType(typeof(Idle));
            lockout.activationStateMachineName = "Body";
            lockout.baseMaxStock = 1;
            lockout.baseRechargeInterval = 1f;
            ContentAddition.AddSkillDef(lockout);
            var lockFamily = ScriptableObject.CreateInstance<SkillFamily>();
            lockFamily.name = "ROUK" + spec.name.Replace(" ", "") + "Family";
            lockFamily.variants = new[] { new SkillFamily.Variant { skillDef = lockout,
                viewableNode = new ViewablesCatalog.Node($"{spec.token}_BODY_NAME", false) } };
            ContentAddition.AddSkillFamily(lockFamily);
            var skills = body.GetComponent<SkillLocator>();
            // The family goes into the primary slot's private field through reflection, replacing
            // the beetle's primary; with no primary slot the body keeps no change here.
            if (skills && skills.primary) skillFamilyField.SetValue(skills.primary, lockFamily);

            return body;
        }

        // The AI master for a body: it stops near its target and chases it otherwise, or only watches.
        public static GameObject BuildMaster(GameObject bodyPrefab, string name, float stopWithin, bool moves)
        {
            var master = PrefabAPI.InstantiateClone(
                Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab").WaitForCompletion(),
                "ROUK" + name.Replace(" ", "") + "Master", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            foreach (var driver in master.GetComponents<AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(driver);
            if (moves)
            {
                // Added before the catch-all, so while the target is within stopWithin this driver
                // is checked first and the AI stands still facing it.
                var near = master.AddComponent<AISkillDriver>();
                near.customName = "Near";
                near.skillSlot = SkillSlot.None;
                near.minDistance = 0f;
                near.maxDistance = stopWithin;
                near.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
                near.aimType = AISkillDriver.AimType.AtMoveTarget;
                near.movementType = AISkillDriver.MovementType.Stop;
            }
            var chase = master.AddComponent<AISkillDriver>();
            chase.customName = moves ? "Chase" : "Watch";
            chase.skillSlot = SkillSlot.None;
            chase.minDistance = 0f;
            // Covers every distance, so when Near doesn't match this one always does; for a body
            // that doesn't move it is the only driver and only turns to aim.
            chase.maxDistance = float.PositiveInfinity;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            chase.movementType = moves ? AISkillDriver.MovementType.ChaseMoveTarget : AISkillDriver.MovementType.Stop;
            return master;
        }

        // A spawn card for the master, priced like another card, added to the spawn pool.
        public static void AddToPool(GameObject master, string name, string costLike, string category, int fallbackCost, float costMultiplier = 1f)
        {
            var spawn = Addressables.LoadAssetAsync<CharacterSpawnCard>(costLike).WaitForCompletion();
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "cscROUK" + name.Replace(" ", "");
            card.prefab = master;
            card.sendOverNetwork = true;
            // The priced card gives its hull when it loads; otherwise the Golem hull is used.
            card.hullSize = spawn ? spawn.hullSize : HullClassification.Golem;
            card.nodeGraphType = MapNodeGroup.GraphType.Ground;
            card.requiredFlags = NodeFlags.None;
            card.forbiddenFlags = NodeFlags.NoCharacterSpawn;
            // The priced card's cost, or the fallback when it didn't load, times the multiplier
            // and rounded: 40 × 1.5 gives 60.
            card.directorCreditCost = Mathf.RoundToInt((spawn ? spawn.directorCreditCost : fallbackCost) * costMultiplier);
            Plugin.Log.LogInfo($"ROUK: {name} spawn cost {card.directorCreditCost}");
            card.occupyPosition = false;
            UkSpawnPool.Add(card, category);
        }

        // The entrance effect: hidden, its shell given an emissive copy of its
        // material, its blood drops and trails given builtin particle shaders,
        // and its particles scaled with the hierarchy.
        private static void FixSpawnEffect(Transform spawnFx)
        {
            // Deactivated first, so it stays hidden until something turns it on.
            spawnFx.gameObject.SetActive(false);
            var sphere = spawnFx.Find("Sphere")?.GetComponent<Renderer>();
            var mat0 = sphere ? sphere.sharedMaterial : null;
            if (mat0 && mat0.HasProperty("_EmTex"))
            {
                // A copy, so the shared original material is left as it was; its base goes black
                // and the old main texture, or white, is drawn as full-strength emission.
                var shell = new Material(mat0) { name = "matUkHeavySpawnBubble" };
                shell.color = Color.black;
                shell.SetTexture("_EmTex", mat0.mainTexture ? mat0.mainTexture : Texture2D.whiteTexture);
                shell.SetColor("_EmColor", Color.white);
                shell.SetFloat("_EmPower", 1f);
                shell.SetFloat("_SpecularStrength", 0f);
                shell.EnableKeyword("_EMISSION");
                sphere.sharedMaterial = shell;
            }
            var psr = spawnFx.GetComponent<ParticleSystemRenderer>();
            var additive = UkFx.BuiltinShader("Legacy Shaders/Particles/Additive");
            // Falls back to the additive shader when the alpha-blended one isn't found, so only a
            // missing additive shader skips the swap.
            var alpha = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended") ?? additive;
            if (psr && alpha && additive)
            {
                // Works on a copy of the array and assigns it back below, since changing the
                // returned array alone wouldn't reach the renderer.
                var mats = psr.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                    if (mats[i])
                    {
                        var drop = mats[i].name.StartsWith("BloodDrop");   // blended, not added on
                        // Only blood drops and materials named from "Additive" are replaced; any
                        // other slot keeps its material.
                        if (!drop && !mats[i].name.StartsWith("Additive")) continue;
                        var m = new Material(drop ? alpha : additive)
                        {
                            name = drop ? "matUkHeavySpawnDrop" : "matUkHeavySpawnTrail",
                            mainTexture = drop && mats[i].mainTexture ? mats[i].mainTexture : Texture2D.whiteTexture,
                        };
                        // Drops get a half-gray tint at half alpha; trails get a darker gray tint
                        // at full alpha.
                        m.SetColor("_TintColor", drop ? new Color(0.5f, 0.5f, 0.5f, 0.5f)
                                                      : new Color(0.25f, 0.25f, 0.25f, 1f));
                        mats[i] = m;
                    }
                psr.sharedMaterials = mats;
            }
            foreach (var ps in spawnFx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy scaling makes the particles follow the model's scale by U instead of
                // staying at their authored size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        /// <summary>
        /// Private field the primary slot's family is stored in, written by Build to swap the
        /// family.
        /// </summary>
        private static readonly FieldInfo skillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Private capsule fields of the motor, found once; a field that isn't found stays null and
        /// Build then skips it.
        /// </summary>
        private static readonly FieldInfo kccRadius = typeof(KinematicCharacterMotor).GetField("CapsuleRadius", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo kccHeight = typeof(KinematicCharacterMotor).GetField("CapsuleHeight", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo kccYOffset = typeof(KinematicCharacterMotor).GetField("CapsuleYOffset", BindingFlags.NonPublic | BindingFlags.Instance);

        private static Vector3 BoxSize(Spec spec, BoxCollider box)
        {
            // Keyed by the collider's name; a null dictionary behaves like one without that name.
            if (spec.boxSizes != null && spec.boxSizes.TryGetValue(box.name, out var size)) return size;
            Plugin.Log.LogWarning($"ROUK: no size known for the {spec.name}'s {box.name} box.");
            return box.size;
        }

        /// <summary>
        /// Copies only the shape (center, size, radius, height, direction) of box, sphere and
        /// capsule colliders, and returns null for any other kind so the caller can drop it.
        /// </summary>
        private static Collider CopyCollider(Collider src, GameObject to)
        {
            switch (src)
            {
                case BoxCollider b: { var c = to.AddComponent<BoxCollider>(); c.center = b.center; c.size = b.size; return c; }
                case SphereCollider s: { var c = to.AddComponent<SphereCollider>(); c.center = s.center; c.radius = s.radius; return c; }
                case CapsuleCollider k: { var c = to.AddComponent<CapsuleCollider>(); c.center = k.center; c.radius = k.radius; c.height = k.height; c.direction = k.direction; return c; }
            }
            return null;
        }

        // The body its AI is currently targeting, if any.
        public static CharacterBody Target(CharacterBody body)
        {
            // Null when the body, its master or that master's BaseAI is missing.
            var ai = body && body.master ? body.master.GetComponent<BaseAI>() : null;
            return ai && ai.currentEnemy != null ? ai.currentEnemy.characterBody : null;
        }

        // A loaded material by name, converted for the game.
        public static Material FindMaterial(string name)
        {
            // Scans every loaded material, not only those in the scene, and converts the first one
            // with that exact name; null when none matches.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m && m.name == name) return UkV1Prefabs.ToHG(m);
            return null;
        }
    }
}
