/*
 * Covers the mass's spear attack, its pain reaction to a returned spear, and its death. The
 * wind-up state roots the body and, after 0.794 s, fires a spear projectile from the tail toward
 * the target's core. The UkMassSpear component then registers itself with the owner's MassBrain.
 * On the host it flies, sticks in a foe or stops in a wall, and then flies home; if punched in
 * flight it flies home fast and hurts the mass, which then enters MassSpearParried.
 * MassBrain.spear and spearOut are shared state: the throw sets spearOut, and the spear's Finish
 * clears both. MassDeath makes a spear still in play let go on the server, then dissolves the
 * model and bursts at 3 s.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Enemies
{
    // The spear wind-up. Plays the throw animation and fires the spear
    // at ShootAt; the projectile is fired only on authority.
    public class MassSpearWindup : EntityStates.BaseState
    {
        /// <summary>
        /// Measured against fixedAge, so the spear leaves 0.794 s after the state starts.
        /// </summary>
        private const float ShootAt = 0.794f;
        private MassModel look;
        private MassBrain brain;
        /// <summary>
        /// Latches so the animator reset and the throw happen once, even though non-authority
        /// copies keep ticking until the state change arrives.
        /// </summary>
        private bool shot;

        public override void OnEnter()
        {
            base.OnEnter();
            look = GetComponent<MassModel>();
            brain = GetComponent<MassBrain>();
            // A flash and a sound at the tail, where the spear comes from.
            if (look && look.TailSpear)
            {
                Visuals.UkFx.Spawn(
                    "Assets/Particles/Flashes/GunFlashBig.prefab",
                    look.TailSpear.position, Quaternion.identity, UkHeavy.U, 1f, look.TailSpear, true);
                Common.V1Sound.Play("ROUK_MassRegurgitate", look.TailSpear.gameObject);
            }
            if (look && look.animator)
                look.animator.SetBool("ShootSpear", true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Rooted while winding up.
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            // Before ShootAt, and on every tick after the shot, only the rooting above runs.
            if (shot || fixedAge < ShootAt) return;
            shot = true;
            if (look && look.animator)
                look.animator.SetBool("ShootSpear", false);
            // Non-authority copies only clear the animator flag; the projectile and the return to
            // the main state come from the authority side.
            if (isAuthority)
            {
                Throw();
                outer.SetNextStateToMain();
            }
        }

        private void Throw()
        {
            // If the target, model, tail or brain is missing, nothing is fired and spearOut stays
            // unchanged, but the state still returns to main.
            CharacterBody target = UkHeavy.Target(characterBody);
            if (!target || !look || !look.TailSpear || !brain) return;
            Vector3 from = look.TailSpear.position;
            // The aim is fixed at firing time: the rotation points from the tail to the target's
            // core, and the spear later keeps that forward vector as its only flight direction.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = HideousMass.spearPrefab,
                position = from,
                rotation = Util.QuaternionSafeLookRotation(target.corePosition - from),
                owner = gameObject,
                damage = damageStat * UkHeavy.Damage(25f),
                force = 0f,
                crit = false
            });
            // Set by the thrower here and cleared by the spear's Finish.
            brain.spearOut = true;
        }

        /// <summary>
        /// Only states of Death priority can cut the wind-up short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() =>
            EntityStates.InterruptPriority.Death;
    }

    // Struck by a deflected spear: the pain animation.
    public class MassSpearParried : MassAction
    {
        protected override float EndAt => 1.836f;

        protected override void Begin(Animator anim)
        {
            // The trigger needs an animator, but the pain sound plays either way.
            if (anim) anim.SetTrigger("SpearParried");
            Common.V1Sound.Play("ROUK_MassBigPain", gameObject);
        }
    }

    // Dissolves and then bursts where it stands; the body is destroyed
    // at the burst.
    public class MassDeath : EntityStates.GenericCharacterDeath
    {
        /// <summary>
        /// In seconds of fixedAge; the dissolve runs until this point.
        /// </summary>
        private const float BurstAt = 3f;
        private MassModel look;
        private bool burst;

        public override void OnEnter()
        {
            base.OnEnter();
            look = GetComponent<MassModel>();
            look?.StartDying();
            Common.V1Sound.Play("ROUK_MassDeath", gameObject);
            // A spear still out at the moment of death goes with the body.
            if (NetworkServer.active)
            {
                MassBrain brain = GetComponent<MassBrain>();
                if (brain && brain.spear) brain.spear.LetGo();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The dissolve advances by one fixed step per tick and stops once the burst has
            // happened.
            if (!burst) look?.Dying(Time.fixedDeltaTime);
            if (!burst && fixedAge >= BurstAt)
            {
                burst = true;
                look?.Burst();
                // Because auto-destroy is off, this is the only place the body is removed, and
                // only on authority.
                if (isAuthority) DestroyBodyAsapServer();
            }
        }

        protected override bool shouldAutoDestroy => false;
    }

    // The thrown spear: flies straight, sticks in the first enemy it hits
    // and slows it, or stops in a wall, and flies back to the mass when
    // the hold ends. Punched in flight, it flies back into the mass. The
    // host moves it; every side draws the rope to the tail.
    public class UkMassSpear : MonoBehaviour
    {
        /// <summary>
        /// controller supplies the owner and team, and damage supplies the hit damage, which falls
        /// back to 25 without it.
        /// </summary>
        private ProjectileController controller;
        private ProjectileDamage damage;
        private MassBrain brain;
        private MassModel look;
        private LineRenderer line;
        private CharacterBody stuckIn;
        private bool returning;
        private bool stopped;
        private bool deflected;
        private bool started;
        private float age;
        /// <summary>
        /// Doubles as the hold timer and the punch pool. While stuck it drains 1 per second plus
        /// any Hurt amounts, so an untouched stuck spear returns after 5 s.
        /// </summary>
        private float health = 5f;
        /// <summary>
        /// A negative value means no wall timer; it is set to two seconds after the spear stops in
        /// a wall.
        /// </summary>
        private float returnAt = -1f;
        /// <summary>
        /// Taken once in Start from the fired rotation; flight never steers.
        /// </summary>
        private Vector3 direction;

        // True while stuck in a target.
        public bool stuckInTarget => stuckIn;

        // True while the camera is within 5 m of the spear.
        private bool stuckInLocal
        {
            get
            {
                // 25 is 5 squared, so this is a squared-distance test against 5 m.
                Camera cam = Camera.main;
                if (cam)
                    return (cam.transform.position - transform.position).sqrMagnitude < 25f;
                return false;
            }
        }

        /// <summary>
        /// Only a spear in its first flight qualifies; once it is stopped, returning or already
        /// deflected, a punch either hurts it (if stuck) or does nothing.
        /// </summary>
        public bool canDeflect => !stopped && !returning && !deflected;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();

            // A child rope with two world-space points, both rewritten every Update.
            GameObject obj = new GameObject("SpearRope");
            obj.transform.SetParent(transform, false);
            line = obj.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            // The rope takes its look from the spear template's rope,
            // with a fallback rope material.
            var platform = Visuals.UkFx.Template(
                "Assets/Prefabs/Attacks and Projectiles/Spear.prefab", false)
                ?.GetComponentInChildren<LineRenderer>(true);
            // The template rope's width multiplier is scaled by UkHeavy.U; if the template or its
            // converted material is missing, a 0.15 width and the loader hook rope material are
            // used instead.
            Material ropeMat = platform
                ? Visuals.UkFx.UkLookMaterial(platform.sharedMaterial) : null;
            if (platform && ropeMat)
            {
                line.sharedMaterial = ropeMat;
                line.widthCurve = platform.widthCurve;
                line.widthMultiplier = platform.widthMultiplier * UkHeavy.U;
                line.colorGradient = platform.colorGradient;
                line.textureMode = platform.textureMode;
            }
            else
            {
                line.startWidth = line.endWidth = 0.15f;
                line.material = Common.V1Assets.Load<Material>(
                    "RoR2/Base/Loader/matLoaderHookRope.mat");
            }
        }

        private void Start()
        {
            GameObject owner = controller ? controller.owner : null;
            // With no owner, brain and look stay null, and the host's first FixedUpdate finishes
            // the spear.
            brain = owner ? owner.GetComponent<MassBrain>() : null;
            look = owner ? owner.GetComponent<MassModel>() : null;
            look?.SpearOut(true);
            direction = transform.forward;
            // Registering here lets MassDeath find and release the spear.
            if (brain) brain.spear = this;
            Common.V1Sound.Play("ROUK_SpearShoot", gameObject);
        }

        private void Update()
        {
            if (!look || !look.TailSpear)
            {
                if (line) line.enabled = false;
                return;
            }
            // Update runs on every side, so each one draws the rope from the tail to the tip
            // locally.
            line.SetPosition(0, look.TailSpear.position);
            Vector3 tip = transform.position;
            if (stuckInLocal)
            {
                // Near the camera the rope is drawn thin and its end is
                // pulled back from the spear toward the tail.
                if (!thin)
                {
                    thin = true;
                    // The full width values are saved before thinning so the same values can be
                    // restored when the camera moves away.
                    fullWidth = line.widthCurve;
                    fullMultiplier = line.widthMultiplier;
                    line.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
                    line.widthMultiplier = 0.1f;
                }
                // Moves the tip at most 3 m toward the tail. A tip 4 m from the tail ends 1 m from
                // it, and one 2 m away lands on the tail.
                tip = Vector3.MoveTowards(tip, look.TailSpear.position, 3f);
            }
            else if (thin)
            {
                thin = false;
                line.widthCurve = fullWidth;
                line.widthMultiplier = fullMultiplier;
            }
            line.SetPosition(1, tip);
        }

        private bool thin;
        private UnityEngine.AnimationCurve fullWidth;
        private float fullMultiplier;

        // Damaged while stuck; once its health is gone it returns.
        public void Hurt(float amount)
        {
            // Only a stuck spear takes damage; punches to a spear in a wall do nothing.
            if (!stuckIn) return;
            health -= amount;
            if (health <= 0f) BeginReturn();
        }

        // Punched: a stuck spear is hurt, a spear in flight is deflected.
        public void Punched(bool knuckleblaster)
        {
            // Either punch empties a fresh 5-point pool: 5 - 5 = 0 meets the <= 0 test, so the
            // spear returns at once.
            if (stuckIn) Hurt(knuckleblaster ? 10f : 5f);
            else if (canDeflect) deflected = true;
        }

        // The mass let it go: drop the victim and be done.
        public void LetGo()
        {
            // The victim's slow is removed before Finish destroys the object on the host.
            ReleaseVictim();
            Finish(false);
        }

        private void ReleaseVictim()
        {
            if (!stuckIn) return;
            // The buff is removed only on the server and only if it is still there; the reference
            // is cleared on every side.
            if (NetworkServer.active && stuckIn.HasBuff(RoR2.RoR2Content.Buffs.Slow80))
                stuckIn.RemoveBuff(RoR2.RoR2Content.Buffs.Slow80);
            stuckIn = null;
        }

        private void BeginReturn()
        {
            ReleaseVictim();
            // The victim is released even if the spear is already returning; the flags and sound
            // are applied once.
            if (returning) return;
            returning = true;
            // Setting stopped as well keeps canDeflect false for the whole trip home.
            stopped = true;
            Common.V1Sound.Play("ROUK_SpearStop", gameObject);
        }

        // Clears the mass's hold on the spear and destroys it on the host.
        private void Finish(bool parried)
        {
            if (brain)
            {
                brain.spearOut = false;
                // Clears the reference only if the brain still points at this spear, so a newer
                // spear is not unlinked.
                if (brain.spear == this) brain.spear = null;
            }
            // On clients, Finish only clears the brain fields; the object goes away when the
            // host's destroy reaches them.
            if (NetworkServer.active) NetworkServer.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Runs on every side, so each copy resets the model's spear-out look.
            look?.SpearOut(false);
            if (NetworkServer.active) ReleaseVictim();
        }

        private void FixedUpdate()
        {
            // Movement, hits and damage run only on the host; clients just draw the rope.
            if (!NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            age += dt;
            // Losing the brain, model or tail ends the spear at once.
            if (!brain || !look || !look.TailSpear) { Finish(false); return; }

            Vector3 home = look.TailSpear.position;
            if (deflected)
            {
                // The branches run in order: deflected, returning, stuck, stopped in a wall, then
                // flying. A deflected spear moves home at 300·K per second, against 100·K when
                // returning and 200·K in flight.
                transform.position = Vector3.MoveTowards(transform.position, home, 300f * UkHeavy.K * dt);
                transform.rotation = Util.QuaternionSafeLookRotation(home - transform.position);
                // Arrival means being within 1 m of the tail, since 1 is 1 squared.
                if ((transform.position - home).sqrMagnitude < 1f)
                {
                    // Deals half the mass's full combined health, credited to lastPuncher.
                    CharacterBody body = brain.GetComponent<CharacterBody>();
                    if (body && body.healthComponent)
                        body.healthComponent.TakeDamage(new DamageInfo
                        {
                            attacker = lastPuncher,
                            inflictor = gameObject,
                            damage = body.healthComponent.fullCombinedHealth * 0.5f,
                            position = home,
                            procCoefficient = 1f,
                            damageType = DamageType.Generic,
                            damageColorIndex = DamageColorIndex.WeakPoint
                        });
                    // Parried: the mass goes into its pain state if it
                    // survived the hit.
                    EntityStateMachine bodyMachine =
                        EntityStateMachine.FindByCustomName(brain.gameObject, "Body");
                    // The pain state is set only if the mass is still alive after the hit.
                    if (bodyMachine && body && body.healthComponent && body.healthComponent.alive)
                        bodyMachine.SetNextState(new MassSpearParried());
                    Finish(true);
                }
                return;
            }
            if (returning)
            {
                transform.position = Vector3.MoveTowards(transform.position, home, 100f * UkHeavy.K * dt);
                if ((transform.position - home).sqrMagnitude < 1f) Finish(false);
                return;
            }
            // Stuck in something: follow it, and return once it dies or
            // the hold runs out.
            if (stuckIn)
            {
                // Follows the victim's core every tick and returns when the victim dies or the
                // pool runs out.
                transform.position = stuckIn.corePosition;
                health -= dt;
                if (!stuckIn.healthComponent || !stuckIn.healthComponent.alive || health <= 0f)
                    BeginReturn();
                return;
            }
            if (stopped)
            {
                // A spear in a wall waits for returnAt before starting home.
                if (returnAt >= 0f && Time.time >= returnAt) BeginReturn();
                return;
            }
            // Flight is capped at 3 s; after that the spear snaps home and finishes without a
            // return flight.
            if (age >= 3f)
            {
                transform.position = home;
                Finish(false);
                return;
            }

            // The sphere cast spans the whole step, so no hit is skipped between ticks.
            float step = 200f * UkHeavy.K * dt;
            // Without a team filter, the spear's own team is taken as Monster.
            TeamIndex team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Monster;
            RaycastHit best = new RaycastHit();
            bool hit = false;
            HurtBox foundHurtBox = null;
            foreach (RaycastHit rh in Physics.SphereCastAll(
                         transform.position, 0.5f * UkHeavy.U, direction, step,
                         LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                         QueryTriggerInteraction.Collide))
            {
                if (!rh.collider) continue;
                HurtBox hb = rh.collider.GetComponent<HurtBox>();
                if (hb)
                {
                    // Hurtboxes that are same-team, dead or have no health component are skipped.
                    // Other triggers are skipped too, so any solid collider without a hurtbox
                    // counts as a wall.
                    if (!hb.healthComponent || hb.teamIndex == team || !hb.healthComponent.alive) continue;
                }
                else if (rh.collider.isTrigger) continue;
                // Keeps the nearest accepted hit.
                if (!hit || rh.distance < best.distance) { best = rh; foundHurtBox = hb; hit = true; }
            }
            if (!hit)
            {
                transform.position += direction * step;
                return;
            }
            // A distance of 0 means the cast started overlapping, and the hit point is not used
            // then; the spear stays where it is.
            transform.position = best.distance > 0f ? best.point : transform.position;
            if (foundHurtBox)
            {
                StickIn(foundHurtBox);
            }
            else
            {
                stopped = true;
                // Pushed 2·K along the flight direction past the hit point.
                transform.position += direction * 2f * UkHeavy.K;  // settle into the surface
                returnAt = Time.time + 2f;
                Common.V1Sound.Play("ROUK_SpearStop", gameObject);
            }
        }

        // The last puncher is credited with the damage of a deflected spear.
        private GameObject lastPuncher;
        /// <summary>
        /// Used as the attacker when a deflected spear reaches the mass.
        /// </summary>
        public void SetPuncher(GameObject puncher) => lastPuncher = puncher;

        private void StickIn(HurtBox hb)
        {
            HealthComponent hc = hb.healthComponent;
            stopped = true;
            // stuckIn is set before the damage, so if the hit kills the victim the next host tick
            // sees it dead and starts the return.
            stuckIn = hc.body;
            hc.TakeDamage(new DamageInfo
            {
                attacker = controller.owner,
                inflictor = gameObject,
                damage = damage ? damage.damage : 25f,
                position = transform.position,
                procCoefficient = 1f,
                damageType = DamageType.Generic,
                damageColorIndex = DamageColorIndex.Default
            });
            // Slows whatever it holds.
            if (stuckIn) stuckIn.AddBuff(RoR2.RoR2Content.Buffs.Slow80);
            Common.V1Sound.Play("ROUK_SpearHit", gameObject);
        }
    }
}
