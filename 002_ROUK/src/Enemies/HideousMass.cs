/*
 * Registers the Hideous Mass enemy and defines the parts it runs on. Init checks the config toggle
 * and asset availability, registers the entity states, and builds the body through UkHeavy. It
 * then attaches the animation-event receiver, the cosmetic MassModel and MassBrain, and creates
 * the master, the explosive shot and the tail spear before adding the master to a spawn pool. At
 * runtime each MassAction state freezes movement, starts a clip in Begin, fires its hit, shot or
 * shockwave once fixedAge passes a set time, and then returns to main. MassModel supplies shoot
 * points, tail aim, enrage visuals and the death shake and gib burst.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using ROUK.Common;
using ROUK.Visuals;
using ROUK.UkAssets;

namespace ROUK.Enemies
{
    /// <summary>The Hideous Mass: a champion giant with explosive shots from both hands, a maul
    /// swing, ground slams, an enrage stance and a tail spear projectile.</summary>
    internal static class HideousMass
    {
        public const string PrefabPath = "Assets/Prefabs/Enemies/Rewrite/Statue/Mass.prefab";
        public static GameObject bodyPrefab, masterPrefab, shotPrefab, spearPrefab;

        /// <summary>
        /// Returns early and leaves the prefabs null when the feature is off, assets are
        /// unavailable or the body build fails, so users of these fields must check them first.
        /// </summary>
        public static void Init()
        {
            if (!V1Config.EnableHideousMass.Value || !UkAssetLoader.available) return;
            // Registers each state type this enemy can enter; the spec below names MassSpawn and
            // MassDeath, and any new MassAction subclass must be added to this list too.
            foreach (var t in new[] { typeof(MassSpawn), typeof(MassToBattle), typeof(MassToScout),
                typeof(MassExplosive), typeof(MassSwing), typeof(MassBattleSlam), typeof(MassCrazyStart), typeof(MassSpearWindup),
                typeof(MassSpearParried), typeof(MassDeath) }) ContentAddition.AddEntityState(t, out _);

            GameObject model;
            try
            {
                // Stats come from the Titan body, moveSpeed 0 plus the states zeroing
                // moveDirection keep the Mass in place, and boxSizes gives a box size for each
                // named bone, with the back leg pairs smaller.
                bodyPrefab = UkHeavy.Build(new UkHeavy.Spec
                {
                    name = "Hideous Mass", token = "ROUK_HIDEOUSMASS", subtitle = "Flesh of the Damned",
                    ukPrefab = PrefabPath, statsBody = "RoR2/Base/Titan/TitanBody.prefab",
                    icon = "Assets/Textures/UI/Spawn Menu/Hideous_Mass.png",
                    chestBone = "spine2", weakBone = "Cube",
                    height = 13.5f, radius = 4.0f, moveSpeed = 0f, acceleration = 30f, mass = 5000f,
                    hull = HullClassification.BeetleQueen, champion = true,
                    spawnState = typeof(MassSpawn), deathState = typeof(MassDeath),
                    boxSizes = new Dictionary<string, Vector3>
                    {
                        ["leg_1_3.L"] = new Vector3(0.35f, 0.99f, 0.4f), ["leg_1_3.R"] = new Vector3(0.35f, 0.99f, 0.4f),
                        ["leg_2_3.L"] = new Vector3(0.35f, 0.99f, 0.4f), ["leg_2_3.R"] = new Vector3(0.35f, 0.99f, 0.4f),
                        ["leg_3_3.L"] = new Vector3(0.35f, 0.84f, 0.4f), ["leg_3_3.R"] = new Vector3(0.35f, 0.84f, 0.4f),
                        ["leg_4_3.L"] = new Vector3(0.25f, 0.7f, 0.25f), ["leg_4_3.R"] = new Vector3(0.25f, 0.7f, 0.25f),
                        ["Cube"] = Vector3.one,
                    },
                }, out model);
                // A null result from Build ends Init before anything else is registered.
                if (!bodyPrefab) return;
                // ORs in an extra flag given by raw value, keeping the flags Build already set.
                bodyPrefab.GetComponent<CharacterBody>().bodyFlags |= (CharacterBody.BodyFlags)65536;
                // Goes on the Animator's own GameObject because Unity delivers animation events to
                // components there; the true argument also finds an Animator on an inactive
                // object.
                model.GetComponentInChildren<Animator>(true).gameObject.AddComponent<MassAnimEvents>();
            }
            catch (System.Exception e)
            {
                // Any exception is logged and bodyPrefab cleared, and the return keeps a
                // half-built body from being registered below.
                Plugin.Log.LogError("ROUK: building the Hideous Mass failed: " + e);
                bodyPrefab = null;
                return;
            }
            // Added after the try block; the states find both with GetComponent on the body.
            bodyPrefab.AddComponent<MassModel>();
            bodyPrefab.AddComponent<MassBrain>();
            ContentAddition.AddBody(bodyPrefab);

            masterPrefab = UkHeavy.BuildMaster(bodyPrefab, "Hideous Mass", 0f, false);
            ContentAddition.AddMaster(masterPrefab);

            // The explosive shot that MassExplosive fires through the brain; the first value is
            // scaled by UkHeavy.K and the second by UkHeavy.U.
            shotPrefab = UkEnemyProjectiles.Make("ROUKMassShot", "Assets/Prefabs/Attacks and Projectiles/Projectile Explosive HH.prefab",
                80f * UkHeavy.K, UkHeavy.U * 1f, 1f, 7.5f, 2, true);

            spearPrefab = MakeSpear();

            // Adds the master to the Champions category, referencing the Titan spawn card.
            UkHeavy.AddToPool(masterPrefab, "Hideous Mass", "RoR2/Base/Titan/cscTitanGolem.asset", "Champions", 600, 1f);
        }

        /// <summary>
        /// Clones the Commando grenade and turns it into a motionless trigger projectile: its
        /// impact components are removed, colliders become triggers, the rigidbody is kinematic
        /// without gravity, and ProjectileSimple is disabled with zero speed and a 60 second
        /// lifetime before UkMassSpear is attached.
        /// </summary>
        private static GameObject MakeSpear()
        {
            var spear = PrefabAPI.InstantiateClone(Common.V1Assets.Load<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab"), "ROUKMassSpear");
            // DestroyImmediate removes the components at once, before the clone is registered;
            // Destroy would defer removal to the end of the frame.
            foreach (var ex in spear.GetComponents<ProjectileImpactExplosion>()) Object.DestroyImmediate(ex);
            foreach (var hit in spear.GetComponents<ProjectileSingleTargetImpact>()) Object.DestroyImmediate(hit);
            foreach (var col in spear.GetComponentsInChildren<Collider>()) col.isTrigger = true;
            var rb = spear.GetComponent<Rigidbody>();
            if (rb) { rb.useGravity = false; rb.isKinematic = true; }
            var simple = spear.GetComponent<ProjectileSimple>();
            if (simple) { simple.lifetime = 60f; simple.desiredForwardSpeed = 0f; simple.updateAfterFiring = false; simple.enabled = false; }
            var controller = spear.GetComponent<ProjectileController>();
            controller.allowPrediction = false;
            // The spear model as its ghost.
            var ghost = UkFx.MakeGhost("ROUKMassSpearGhost", "Assets/Prefabs/Attacks and Projectiles/Spear.prefab", null, UkHeavy.U);
            // The grenade's ghost is replaced only when MakeGhost returns one; otherwise the
            // original ghost stays.
            if (ghost) { controller.ghostPrefab = ghost; controller.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>(""); }
            spear.AddComponent<UkMassSpear>();
            ContentAddition.AddProjectile(spear);
            return spear;
        }
    }

    /// <summary>Receives Mass animation events.</summary>
    public class MassAnimEvents : MonoBehaviour
    {
        /// <summary>
        /// Plays a light stone step with pitch randomized between 0.9 and 1.1.
        /// </summary>
        public void Footstep() => V1Sound.Play("ROUK_StoneStepLight", gameObject, 1f, Random.Range(0.9f, 1.1f));
        /// <summary>
        /// The remaining handlers are empty: they give the clips' events a method to call, while
        /// the attacks themselves are timed by fixedAge in the MassAction states.
        /// </summary>
        public void StopAction() { }
        public void ShootSpear() { }
        public void ShootHomingR() { }
        public void ShootHomingL() { }
        public void ShootExplosiveR() { }
        public void ShootExplosiveL() { }
        public void Slam() { }
        public void SwingStart() { }
        public void SwingEnd() { }
        public void Enrage() { }
        public void CrazyReady() { }
    }

    /// <summary>Mass cosmetics: shoot points, tail aim, tail spear, enrage, walk layer and the
    /// death shake and burst.</summary>
    public class MassModel : UkHeavyModel
    {
        /// <summary>
        /// Looked up by name in Awake; each stays null when the model lacks that transform.
        /// </summary>
        public Transform shootR, shootL, shootC, tail;
        private GameObject tailSpear;
        /// <summary>The tail's spear, or the tail itself when there is none.</summary>
        public Transform TailSpear => tailSpear ? tailSpear.transform : tail;

        private Transform chest;
        /// <summary>
        /// walkWeight eases the second Animator layer in and out, and lastYaw is the model yaw from
        /// the previous Update, used to measure the turn rate.
        /// </summary>
        private float walkWeight, lastYaw;
        /// <summary>Battle stance: the tail follows the aim direction.</summary>
        public bool battle;
        private AudioSource loop;
        private GameObject rage;

        protected override void Awake()
        {
            base.Awake();
            // Without a model the lookups are skipped and the fields stay null.
            if (!model) return;
            // The Mass's own aim transforms.
            shootR = Filth.FindDeep(model, "ShootPointR");
            shootL = Filth.FindDeep(model, "ShootPointL");
            shootC = Filth.FindDeep(model, "ShootPointC");
            tail = Filth.FindDeep(model, "spine6");
            chest = Filth.FindDeep(model, "spine2");
            // The spear is the second child of the tail bone.
            if (tail && tail.childCount > 1) tailSpear = tail.GetChild(1).gameObject;
        }

        /// <summary>Hides the tail spear while it is out.</summary>
        public void SpearOut(bool isOut)
        {
            if (tailSpear) tailSpear.SetActive(!isOut);
        }

        /// <summary>Sets the animation speed.</summary>
        public void SetSpeed(float speed) { if (animator) animator.speed = speed; }

        /// <summary>
        /// Adds the rage effect on the chest, swaps the body material to the enraged one and starts
        /// a looping sound; rage and loop are kept so StartDying can remove them.
        /// </summary>
        public void Enrage()
        {
            if (chest) rage = AddRage(chest, 2f, new Vector3(-0.25f, 0f, 0f));
            SetMaterial("Body", UkHeavy.FindMaterial("MassUnlitEnraged"));
            loop = V1Sound.StartLoop("ROUK_MassLoop", transform, 1f, 1f, false);
        }

        /// <summary>
        /// Blends the second Animator layer in while the model turns fast and health is high
        /// enough, and blends it out otherwise.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (limp || !animator) return;
            float dt = Time.deltaTime;
            // A zero delta, as when the game is paused, would divide by zero in the turn-rate
            // test.
            if (dt <= 0f) return;
            float yaw = model.eulerAngles.y;
            // The turn rate is in degrees per second: a 0.2 degree change over a 0.02 s frame
            // gives 10, above the threshold of 5. It only counts while the combined health
            // fraction is at least 0.5833333.
            bool spin = Mathf.Abs(Mathf.DeltaAngle(yaw, lastYaw)) / dt > 5f && body && body.healthComponent
                        && body.healthComponent.combinedHealthFraction >= 0.5833333f;
            lastYaw = yaw;
            // At 4 per second the weight takes 0.25 s to move fully between 0 and 1.
            walkWeight = Mathf.MoveTowards(walkWeight, spin ? 1f : 0f, dt * 4f);
            // Layer 1 is only touched when the Animator has it.
            if (animator.layerCount > 1) animator.SetLayerWeight(1, walkWeight);
        }

        /// <summary>
        /// Runs after the animation update, so in battle stance the tail pointing along the aim
        /// direction overrides the animated pose for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (limp || !battle || !tail || !body || !body.inputBank) return;
            tail.LookAt(tail.position + body.inputBank.aimDirection, Vector3.up);
        }

        /// <summary>
        /// Must run before Dying and Burst, which read origin and bones. It stops the loop and rage
        /// effect, halts the animator, disables every hurtbox and caches all model transforms.
        /// </summary>
        public void StartDying()
        {
            V1Sound.StopLoop(ref loop);
            if (rage) Destroy(rage);
            EndSpawn();
            if (animator) animator.speed = 0f;
            foreach (var hb in model.GetComponentsInChildren<HurtBox>(true)) hb.gameObject.SetActive(false);
            var ml = GetComponent<ModelLocator>();
            // Otherwise ModelLocator keeps placing the model, which would undo the shake applied
            // around origin in Dying.
            if (ml) ml.autoUpdateModelTransform = false;
            origin = model.position;
            bones = model.GetComponentsInChildren<Transform>();
        }

        private Vector3 origin;
        private Transform[] bones;

        /// <summary>
        /// Called with the tick's delta. It jitters the model around origin by up to half a
        /// UkHeavy.U per axis and sprays gore at a random bone with probability dt×5; at dt 0.02
        /// that is 0.1, about once every 0.2 s.
        /// </summary>
        public void Dying(float dt)
        {
            if (!model) return;
            float shake = 0.5f * UkHeavy.U;
            model.position = origin + new Vector3(Random.Range(-shake, shake), Random.Range(-shake, shake), Random.Range(-shake, shake));
            if (Random.value < dt * 5f)
            {
                var b = RandomBone();
                if (b != null) Gore(b.position);
            }
        }

        /// <summary>
        /// Tries up to 8 random entries, skipping destroyed ones, and falls back to the model root.
        /// </summary>
        private Transform RandomBone()
        {
            for (int i = 0; i < 8; i++)
            {
                var b = bones[Random.Range(0, bones.Length)];
                if (b != null) return b;
            }
            return model;
        }

        private static void Gore(Vector3 at, float scale = 1f, bool sound = true)
        {
            // Spawns head gore at twice the given scale.
            UkBlood.SpawnLocal(UkGore.Head, at, scale * 2f, false, 1f, sound);
        }

        /// <summary>
        /// The final explosion: gore on about a third of the bones, 40 gibs thrown from random
        /// bones, then the model goes limp and is dropped and hidden.
        /// </summary>
        public void Burst()
        {
            if (!model) return;
            int n = 0;
            // n counts gore spawns so only the first four play a sound, keeping dozens of bones
            // from stacking the same sound.
            foreach (var b in bones) if (b != null && Random.value < 0.33f) Gore(b.position, sound: n++ < 4);
            var names = new[] { "Gib_Giblet1", "Gib_Giblet2", "Gib_Giblet3", "Gib_Giblet4", "Gib_MeatChunk_1", "Gib_MeatChunk_3", "Gib_MeatChunk_4" };
            for (int i = 0; i < 40; i++)
            {
                // 30 giblets and meat chunks, 5 eyeballs, 5 brain chunks
                string gib = i < 30 ? names[Random.Range(0, names.Length)] : i < 35 ? "Gib_Eyeball" : "Gib_BrainChunk";
                float size = i < 30 ? Random.Range(4f, 7f) : i < 35 ? Random.Range(3f, 6f) : Random.Range(3f, 4f);
                var flying = UkFx.Spawn("Assets/Prefabs/Gibs/" + gib + ".prefab", RandomBone().position, Random.rotation, size * UkHeavy.U, 6f);
                if (flying)
                {
                    // Ragdoll layer; bounce around physically.
                    flying.layer = LayerIndex.ragdoll.intVal;
                    var rb = flying.GetComponent<Rigidbody>() ?? flying.AddComponent<Rigidbody>();
                    rb.isKinematic = false; rb.useGravity = true;
                    // The direction is random but biased upward by the added Vector3.up, with a
                    // speed of 5 to 25 scaled by UkHeavy.K.
                    rb.velocity = (Random.onUnitSphere + Vector3.up) * Random.Range(5f, 25f) * UkHeavy.K;
                    if (!flying.GetComponent<Collider>()) flying.AddComponent<SphereCollider>().radius = 0.25f;
                }
            }
            // limp stops Update and LateUpdate from driving the hidden model.
            limp = true;
            DropCharacterModel();
            model.gameObject.SetActive(false);
        }
    }

    /// <summary>Spawn reveal.</summary>
    public class MassSpawn : BaseState
    {
        /// <summary>
        /// The reveal lasts one second of fixedAge before the authority hands off to the main
        /// state.
        /// </summary>
        public const float Duration = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            GetComponent<MassModel>()?.PlaySpawn(5f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Uses a raw interrupt priority value, higher than the one MassAction returns.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }

    /// <summary>Base for Mass action clips: plays and ends on fixed timing with locomotion frozen.</summary>
    public abstract class MassAction : BaseState
    {
        /// <summary>
        /// Cached in OnEnter and possibly null; subclasses check them before use.
        /// </summary>
        protected MassModel look;
        protected MassBrain brain;

        /// <summary>
        /// The fixedAge in seconds at which the authority returns to the main state.
        /// </summary>
        protected abstract float EndAt { get; }
        protected abstract void Begin(Animator anim);

        public override void OnEnter()
        {
            base.OnEnter();
            look = GetComponent<MassModel>();
            brain = GetComponent<MassBrain>();
            // Keeps the body in aiming mode for 2 seconds.
            if (characterBody) characterBody.SetAimTimer(2f);
            // Begin receives a null Animator when there is no MassModel, so subclasses test anim
            // first.
            Begin(look ? look.animator : null);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= EndAt) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Plays from the center shoot point, or from the body when that point is missing.
        /// </summary>
        protected void Windup(float volume, float pitch)
            => V1Sound.Play("ROUK_MassWindup", look && look.shootC ? look.shootC.gameObject : gameObject, volume, pitch);

        /// <summary>Ground slam: shockwave at foot level below the center shoot point.</summary>
        protected void Slam()
        {
            if (!look || !look.shootC) return;
            var pos = look.shootC.position;
            // Horizontal position from shootC and height from the feet, so the wave starts on the
            // ground.
            pos.y = characterBody.footPosition.y;
            UkShockwave.Spawn(characterBody, pos, Vector3.up, 50f, 100f, 30f, 1f, 0.75f);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)7;
    }

    /// <summary>Scout → battle stance: transform and slam.</summary>
    public class MassToBattle : MassAction
    {
        /// <summary>
        /// The latch makes the slam fire once at 1.313 s, even though FixedUpdate keeps running
        /// until 2.429 s.
        /// </summary>
        private bool slammed;
        protected override float EndAt => 2.429f;
        protected override void Begin(Animator anim)
        {
            // A false Transform selects battle stance; MassToScout sets it back to true.
            if (anim) { anim.SetBool("Transform", false); anim.SetTrigger("Slam"); }
            // Turns on the tail aim in MassModel.LateUpdate.
            if (look) look.battle = true;
            Windup(0.75f, 1f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!slammed && fixedAge >= 1.313f) { slammed = true; Slam(); }
        }
    }

    /// <summary>Battle → scout stance.</summary>
    public class MassToScout : MassAction
    {
        protected override float EndAt => 0.83f;
        protected override void Begin(Animator anim)
        {
            if (anim) anim.SetBool("Transform", true);
            if (look) look.battle = false;
        }
    }

    /// <summary>Exploding shots: right hand then left hand.</summary>
    public class MassExplosive : MassAction
    {
        /// <summary>
        /// Each flag latches so each hand fires once; the shots come 1.164 s and 1.333 s in, about
        /// 0.17 s apart.
        /// </summary>
        private bool right, left;
        protected override float EndAt => 2.594f;
        protected override void Begin(Animator anim)
        {
            if (anim) anim.SetTrigger("ExplosiveAttack");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority fires, and only when the brain and model are present.
            if (!isAuthority || !brain || !look) return;
            // The target is read again each tick, so each hand aims at whatever is current when it
            // fires.
            var target = UkHeavy.Target(characterBody);
            if (!right && fixedAge >= 1.164f) { right = true; brain.FireShot(look.shootR, target); }
            if (!left && fixedAge >= 1.333f) { left = true; brain.FireShot(look.shootL, target); }
        }
    }

    /// <summary>Maul swing with a sideways shockwave.</summary>
    public class MassSwing : MassAction
    {
        private bool ended;
        protected override float EndAt => 1.939f;
        /// <summary>
        /// The OverlapAttack is built once in Begin and reused on every tick of the hit window, so
        /// one attack object covers the whole swing.
        /// </summary>
        private readonly OverlapAttack[] attack = new OverlapAttack[1];
        protected override void Begin(Animator anim)
        {
            if (anim) anim.SetTrigger("Swing");
            Windup(0.25f, 2.5f);
            // The 'Swing' hitbox group on the model.
            var model = GetModelTransform();
            // Null when the model has no group named Swing, which disables the hit in FixedUpdate.
            var group = model ? System.Linq.Enumerable.FirstOrDefault(model.GetComponents<HitBoxGroup>(), g => g.groupName == "Swing") : null;
            attack[0] = new OverlapAttack { attacker = gameObject, inflictor = gameObject,
                teamIndex = GetTeam(), damage = damageStat * UkHeavy.Damage(40f), pushAwayForce = 1000f,
                procCoefficient = 1f, isCrit = RollCrit(), hitBoxGroup = group };
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The attack fires on every authority tick between 1.048 s and 1.152 s.
            if (isAuthority && fixedAge >= 1.048f && fixedAge < 1.152f && attack[0].hitBoxGroup) attack[0].Fire();
            if (!ended && fixedAge >= 1.152f)
            {
                ended = true;
                if (look && look.shootR && look.shootL)
                {
                    // Cross(up, forward) is the body's right side, so the wave travels sideways;
                    // transform.right is the fallback.
                    var dir = characterDirection ? Vector3.Cross(Vector3.up, characterDirection.forward) : transform.right;
                    // Starts midway between the two hands.
                    UkShockwave.Spawn(characterBody, (look.shootR.position + look.shootL.position) / 2f,
                                      dir, 200f, 100f, 20f, 0.5f, 1.5f);
                }
            }
        }
    }

    /// <summary>In-battle ground slam.</summary>
    public class MassBattleSlam : MassAction
    {
        private bool slammed;
        protected override float EndAt => 2.429f;
        protected override void Begin(Animator anim)
        {
            if (anim) anim.SetTrigger("BattleSlam");
            Windup(0.75f, 1f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The same once-only latch as MassToBattle, here at 1.306 s.
            if (!slammed && fixedAge >= 1.306f) { slammed = true; Slam(); }
        }
    }

    /// <summary>Enrage: enters the crazy stance and hands the brain over to it on exit.</summary>
    public class MassCrazyStart : MassAction
    {
        private bool enraged;
        protected override float EndAt => 0.7392f;
        protected override void Begin(Animator anim)
        {
            if (anim) anim.SetBool("Crazy", true);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The enrage visuals fire once, 0.1408 s in, well before the state ends at 0.7392 s.
            if (!enraged && fixedAge >= 0.1408f)
            {
                enraged = true;
                look?.Enrage();
            }
        }

        public override void OnExit()
        {
            // Only the server's brain is switched. It happens on exit, so the crazy behavior
            // begins whether the state ran out or was interrupted.
            if (NetworkServer.active) brain?.GoCrazy();
            base.OnExit();
        }
    }
}
