/*
 * Runs a two-arm punch system for a player body and resolves melee parries against enemies.
 * V1ArmController holds the active arm, a punch cooldown and a two-fist stamina pool that refill
 * every frame; it raises events that other components listen to. ArmStates.For builds a
 * FeedbackerPunch or KnucklePunch to run on the "Arm" state machine, and both states report back
 * through the controller's Notify methods. On the authority, punches fire BulletAttacks and send
 * network messages for projectile reflection, coin bounces and melee parries. MeleeParry runs on
 * the server and uses reflection over enemy entity states to decide whether a melee attack is
 * live, then damages and interrupts it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.ClayGrenadier;
using EntityStates.GolemMonster;
using EntityStates.ImpBossMonster;
using EntityStates.JellyfishMonster;
using EntityStates.ParentMonster;
using EntityStates.VagrantMonster;
using R2API;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Visuals;
using ROUK.Style;
using ROUK.Weapons.States;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Arms
{
    /// <summary>
    /// Switch flips between these two values, and SpendPunch charges Knuckleblaster more than
    /// Feedbacker.
    /// </summary>
    public enum ArmType { Feedbacker, Knuckleblaster }

    /// <summary>
    /// Both punch states implement this, so NextPunchIn and CancelPunch can treat a running punch
    /// without knowing which arm it belongs to.
    /// </summary>
    public interface IPunchState
    {
        float ReadyIn { get; } // seconds until this punch's lockout ends
    }

    /// <summary>The active arm per body, its punch cooldown and its two-fist
    /// stamina; both recharge with attack speed.</summary>
    public class V1ArmController : MonoBehaviour
    {
        /// <summary>
        /// Starts as Feedbacker; Switch is the only method shown that changes it.
        /// </summary>
        public ArmType arm = ArmType.Feedbacker;
        /// <summary>Cooldown before the next punch; drains at twice the attack speed.</summary>
        public float fistCooldown;
        /// <summary>
        /// Found lazily by its custom name "Arm" in NextPunchIn and CancelPunch, and looked up
        /// again on each call until it is found.
        /// </summary>
        private EntityStateMachine armMachine;

        /// <summary>A punch needs the cooldown spent and at least one full fist of stamina.</summary>
        public bool CanPunch => fistCooldown <= 0 && punchStamina >= 1f;
        /// <summary>
        /// Returns the longest of three waits: cooldown drain, stamina refill to one fist, and the
        /// running punch's lockout. For example, at attack speed 1 with cooldown 0.5 and stamina
        /// 0.5, the result is max(0.5/2 = 0.25, 0.5/1.25 = 0.4) = 0.4 seconds.
        /// </summary>
        public float NextPunchIn()
        {
            var body = GetComponent<CharacterBody>();
            // Attack speed is floored at 0.01 so the divisions below stay finite; with no body the
            // speed defaults to 1.
            float speed = body ? Mathf.Max(body.attackSpeed, 0.01f) : 1f;
            float readyIn = Mathf.Max(
                fistCooldown / (2f * speed),
                (1f - punchStamina) / (1.25f * speed));
            if (!armMachine)
                armMachine = EntityStateMachine.FindByCustomName(gameObject, "Arm");
            // A punch in progress can outlast both meters, so its own ReadyIn is folded into the
            // maximum.
            if (armMachine && armMachine.state is IPunchState punching)
                readyIn = Mathf.Max(readyIn, punching.ReadyIn);
            // The stamina term goes negative once stamina is above 1 (at 2 it is -0.8), so the
            // result is clamped to zero.
            return Mathf.Max(readyIn, 0f);
        }
        /// <summary>
        /// Feedbacker costs 2: cooldown 0.5 and 1 stamina, so full stamina of 2 covers two punches.
        /// Knuckleblaster costs 3: cooldown 0.75 and 1.5 stamina, which leaves 0.5 from full, below
        /// CanPunch's threshold of 1. Nothing clamps the result, so spending Knuckleblaster at
        /// stamina 1 leaves -0.5.
        /// </summary>
        public void SpendPunch()
        {
            float cost = arm == ArmType.Knuckleblaster ? 3f : 2f;
            fistCooldown = cost * 0.25f;
            punchStamina -= cost / 2f;
        }
        /// <summary>
        /// Each frame the cooldown drains at 2 × attack speed and stamina refills at 1.25 × attack
        /// speed up to 2. At speed 1, empty stamina takes 0.8 s to regain one fist and 1.6 s to
        /// regain both.
        /// </summary>
        private void Update()
        {
            var body = GetComponent<CharacterBody>();
            float speed = body ? Mathf.Max(body.attackSpeed, 0.01f) : 1f;
            if (fistCooldown > -1)
                fistCooldown = Mathf.MoveTowards(fistCooldown, 0, Time.deltaTime * 2f * speed);
            if (punchStamina < 2f)
                punchStamina = Mathf.MoveTowards(punchStamina, 2f, Time.deltaTime * 1.25f * speed);
        }

        /// <summary>
        /// Switching arms keeps stamina but cuts any remaining cooldown to at most 0.1 s. The event
        /// fires after the arm changes, so listeners receive the new arm.
        /// </summary>
        public void Switch()
        {
            arm = arm == ArmType.Feedbacker ? ArmType.Knuckleblaster : ArmType.Feedbacker;
            if (fistCooldown > 0.1f) fistCooldown = 0.1f;
            onArmChanged?.Invoke(arm);
        }
        /// <summary>Ends a running punch and caps the remaining cooldown.</summary>
        public void CancelPunch()
        {
            if (!armMachine)
                armMachine = EntityStateMachine.FindByCustomName(gameObject, "Arm");
            // Only a punch state is ended; any other state on the Arm machine is left running.
            if (armMachine && armMachine.state is IPunchState)
                armMachine.SetNextStateToMain();
            if (fistCooldown > 0.1f) fistCooldown = 0.1f;
            onPunchCancelled?.Invoke();
        }

        /// <summary>
        /// Raised by Switch with the new arm and by CancelPunch after it caps the cooldown.
        /// </summary>
        public event Action<ArmType> onArmChanged;
        public event Action onPunchCancelled;

        /// <summary>
        /// onPunch carries the arm active when NotifyPunch runs. onPunchBlast comes from
        /// KnucklePunch's blast. onParry is raised by both NotifyParry and NotifyChainsawPunch, and
        /// onEnemyParry only when NotifyParry is called with enemyParry set.
        /// </summary>
        public event Action<ArmType> onPunch;
        public event Action onPunchBlast;
        public event Action onParry;
        public event Action onEnemyParry;
        public void NotifyPunch() => onPunch?.Invoke(arm);
        public void NotifyPunchBlast() => onPunchBlast?.Invoke();

        /// <summary>Shared parry feedback: impact sounds, an optional arm flash with
        /// hit stop, and optionally a full stamina refill on the motor.</summary>
        public void NotifyParry(bool flash = true, bool refill = true, bool enemyParry = false)
        {
            // onParry always fires; onEnemyParry is raised in addition, not instead.
            onParry?.Invoke();
            if (enemyParry) onEnemyParry?.Invoke();
            V1Sound.Play("Play_merc_sword_impact", gameObject);
            V1Sound.Play("ROUK_ParryTink", gameObject);
            // The hit stop is tied to the flash, so unflashed parries such as a plain projectile
            // or coin punch give sound without freezing.
            if (flash)
            {
                GetComponent<V1FirstPerson>()?.ParryFlash();
                HitStop.TrueStop(0.25f);
            }
            // The refill goes to the motor's stamina through FullStamina; punchStamina is left
            // unchanged here.
            if (!refill) return;
            var motor = GetComponent<V1Motor>();
            if (motor) motor.FullStamina();
        }

        /// <summary>
        /// Ranges up to 2, one unit per fist. Update refills it to 2, NotifyChainsawPunch sets it
        /// straight to 2, and CanPunch requires at least 1.
        /// </summary>
        public float punchStamina = 2f;

        /// <summary>
        /// KnucklePunch passes snap = true, which adds the tink, the flash and a 0.25 s hit stop.
        /// FeedbackerPunch passes false and gets only the impact sound. Either way punch stamina is
        /// refilled, but the motor's stamina is not.
        /// </summary>
        public void NotifyChainsawPunch(bool snap)
        {
            onParry?.Invoke();
            punchStamina = 2f;            // full stamina
            if (snap)
            {
                V1Sound.Play("ROUK_ParryTink", gameObject);
                GetComponent<V1FirstPerson>()?.ParryFlash();
                HitStop.TrueStop(0.25f);
            }
            else V1Sound.Play("Play_merc_sword_impact", gameObject);
        }
    }

    /// <summary>
    /// Holds the punch coefficients, the shared reach and the factory that maps an arm to its punch
    /// state.
    /// </summary>
    public static class ArmStates
    {
        /// <summary>Feedbacker punch damage coefficient</summary>
        public const float FeedbackerDamage = 2.5f;

        /// <summary>Knuckleblaster punch damage coefficient</summary>
        public const float KnuckleDamage = 3f;

        /// <summary>the Knuckleblaster's blast damage coefficient</summary>
        public const float KnuckleBlastDamage = 3f;

        public const float ParryDamage = 8f;
        /// <summary>fraction of maximum health a parry heals its attacker</summary>
        public const float ParryHeal = 0.3f;

        /// <summary>Punch reach, scaled with the body.</summary>
        public static float Reach => (4f * V1Motor.Scale + 1.5f) * 1.15f;
        /// <summary>Cancels an active whiplash tether.</summary>
        public static void ReleaseWhiplash(GameObject go)
        {
            // Looks up the "Hook" machine and cancels only when its current state is a
            // WhiplashState; anything else is left alone.
            var machine = EntityStateMachine.FindByCustomName(go, "Hook");
            if (machine && machine.state is WhiplashState whiplash) whiplash.Cancel();
        }

        /// <summary>
        /// The cast gives both branches of the conditional the common type EntityState.
        /// </summary>
        public static EntityState For(ArmType arm) => arm == ArmType.Feedbacker
            ? new FeedbackerPunch()
            : (EntityState)new KnucklePunch();
    }

    /// <summary>The quick punch: reflects projectiles, knocks coins, turns a fresh
    /// shotgun shot into a boosted slug and parries enemy melee.</summary>
    public class FeedbackerPunch : V1WeaponState, IPunchState
    {
        /// <summary>
        /// Divided by attack speed at each use, so at speed 2 the punch lasts 0.165 s.
        /// </summary>
        static float BaseDuration => 0.33f;

        /// <summary>
        /// The sound and the punch notification run on every copy of the state. Everything after
        /// the authority check runs only on the authority.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            V1Sound.Play("Play_loader_m1_swing#Punch", gameObject);
            GetComponent<V1ArmController>()?.NotifyPunch();
            if (!isAuthority) return;
            // every punch releases the whiplash tether
            ArmStates.ReleaseWhiplash(gameObject);
            var ray = GetAimRay();
            float reach = ArmStates.Reach;
            // reflect projectiles around a point ahead of the aim
            NetMessages.Send(new ServerReflectProjectiles
            {
                owner = characterBody.networkIdentity.netId,
                origin = ray.origin + ray.direction * reach * 0.6f,
                direction = ray.direction,
                radius = reach
            }, true);

            var arm = GetComponent<V1ArmController>();
            // The reflect message above and the projectile checks below use the same point, 0.6 ×
            // reach ahead of the aim, with reach as the radius. If reach were 6, the centre would
            // sit 3.6 units out. Only the first matching kind in the chain triggers feedback.
            var center = ray.origin + ray.direction * reach * 0.6f;
            // cannonballs first, then chainsaws, then any other parryable projectile
            if (V1Projectiles.AnyCannonball(gameObject, center, reach))
                arm?.NotifyParry(flash: true, refill: false);
            else if (V1Projectiles.AnyChainsaw(gameObject, center, reach))
                arm?.NotifyChainsawPunch(false);
            else if (V1Projectiles.AnyParryable(gameObject, center, reach))
                arm?.NotifyParry(flash: false, refill: false);
            // a punch right after a shotgun shot fires a boosted slug, stronger per pump
            if (weapons && Time.time - weapons.lastShotgunTime < 0.25f)
            {
                // Resetting the time marks the shot as consumed, so a second punch in the same
                // 0.25 s window cannot boost it again.
                weapons.lastShotgunTime = -10f;
                arm?.NotifyParry(flash: true, refill: false);
                // Each recorded pump adds half: 0 pumps gives 1, 2 pumps gives 2, which makes the
                // value passed to Coef 8.
                float burst = 1f + 0.5f * weapons.lastShotgunPumps;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.boostSlug,
                    position = ray.origin + ray.direction * K,
                    rotation = Util.QuaternionSafeLookRotation(ray.direction),
                    owner = gameObject,
                    damage = Coef(4f * burst),
                    crit = RollCrit(),
                    force = 3000f,
                    useSpeedOverride = true,
                    speedOverride = 150f
                });
                bool sphereHitsEnemy = false;
                // The sphere cast below is cut off at the first world hit, or at 1000 when nothing
                // is hit, so enemies behind walls do not count.
                float length = Physics.Raycast(ray, out var wall, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? wall.distance : 1000f;
                var sphereHits = Physics.SphereCastAll(ray, 1.2f, length, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < sphereHits.Length; i++)
                {
                    var hb = sphereHits[i].collider.GetComponent<HurtBox>();
                    // Only a living hurtbox that is not the puncher's own and is on another team
                    // marks the slug path as aimed at an enemy.
                    if (hb && hb.healthComponent && hb.healthComponent.alive && hb.healthComponent.gameObject != gameObject && hb.teamIndex != teamComponent.teamIndex)
                    {
                        sphereHitsEnemy = true;
                        break;
                    }
                }
                // The style reward requires an enemy on the slug's path; firing the slug does not
                // depend on it.
                if (sphereHitsEnemy) GetComponent<V1Style>()?.ProjectileBoost();
            }

            // a coin on the punch ray is shot toward the nearest target and gains
            // power, up to 5
            float coinDistance;
            // Searches one unit past the punch reach, so a coin slightly beyond the fist can still
            // be punched.
            var target = V1Coin.FindOnRay(ray, reach + 1f, out coinDistance, gameObject);
            if (target)
            {
                arm?.NotifyParry(flash: false, refill: false);
                var from = target.transform.position;
                var onto = RevolverStates.FindTarget(from, characterBody, 150f);
                var outward = onto ? (onto.transform.position - from).normalized : ray.direction;
                // With a target, the point is K short of the target along the shot. Otherwise it
                // is K before the first wall within 1000, or 50 units out if no wall is hit. This
                // point is sent as the coin's bounce position.
                var spawn = onto ? onto.transform.position - outward * K
                                 : Physics.Raycast(new Ray(from, outward), out var wallHit, 1000f,
                                                   LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                                     ? wallHit.point - outward * K
                                     : from + outward * 50f;
                // Damage scales with the coin's power, so a coin at power 3 deals 2.5 × 3 = 7.5.
                RevolverStates.FireStraight(this, new Ray(from, outward), ArmStates.FeedbackerDamage * target.power,
                                            1, V1Assets.tracerRevolver, false, null, false, 1f, true);
                // Power rises by 1 only while it is below 5, so it stops growing once it reaches
                // 5.
                if (target.power < 5f) target.power += 1f;
                target.Rearm();
                // bounce the coin up on every client
                var coinNet = target.GetComponent<NetworkIdentity>();
                if (coinNet) NetMessages.Send(new ServerCoinBounce { coin = coinNet.netId, position = spawn,
                    velocity = Vector3.up * 25f * K }, true);
            }

            // The fist itself is a short fat bullet limited to the punch reach, with a radius of
            // 1.2 and tagged with the modded Punch damage type.
            var bullet = MakeBullet(ray, ArmStates.FeedbackerDamage, null, V1Assets.punchImpact);
            bullet.maxDistance = reach;
            bullet.radius = 1.2f;
            bullet.force = 1500f;
            bullet.procCoefficient = 1f;
            bullet.damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
            DamageAPI.AddModdedDamageType(bullet, ItemCompat.Punch);
            bool hit = false;
            // A set, so a body hit on several hurtboxes gets a single parry message and is passed
            // to V1Drill.Find only once.
            var punched = new HashSet<HealthComponent>();
            // The callback only records hits and then returns the default handler's result, so
            // damage and impact behave as normal.
            bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
            {
                if (h.hitHurtBox)
                {
                    hit = true;
                    if (h.hitHurtBox.healthComponent) punched.Add(h.hitHurtBox.healthComponent);
                }
                return BulletAttack.defaultHitCallback(b, ref h);
            };
            bullet.Fire();
            if (hit) V1Sound.Play("Play_loader_m2_impact#PunchHit", gameObject);
            // Each distinct punched body gets its own ServerMeleeParry message naming the attacker
            // and the victim; a destroyed victim without an identity is skipped.
            foreach (var victim in punched)
            {
                var victimIdentity = victim ? victim.GetComponent<NetworkIdentity>() : null;
                if (victimIdentity) NetMessages.Send(new ServerMeleeParry
                {
                    attacker = characterBody.networkIdentity.netId,
                    victim = victimIdentity.netId
                }, true);
            }
            // The set of punched bodies is passed in, and when a drill is found the screwpunch
            // runs against it.
            var drill = V1Drill.Find(gameObject, punched);
            if (drill) RailcannonStates.Screwpunch(this, drill);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, after BaseDuration scaled by attack speed.
            if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Goes negative once the duration has passed; NextPunchIn clamps the result at zero.
        /// </summary>
        public float ReadyIn => BaseDuration / attackSpeedStat - fixedAge;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The heavy swing: longer reach and a stun. Holding punch at mid-swing
    /// sets off a blast ahead of the aim and extends the swing.</summary>
    public class KnucklePunch : V1WeaponState, IPunchState
    {
        /// <summary>
        /// checkedBlast limits the mid-swing input check to once per swing. endTime is set on entry
        /// and pushed back by Blast.
        /// </summary>
        bool checkedBlast;
        bool blasted;
        float endTime;

        public override void OnEnter()
        {
            base.OnEnter();
            var arm = GetComponent<V1ArmController>();
            arm?.NotifyPunch();
            V1Sound.Play("Play_loader_m1_swing#PunchHeavySwing", gameObject);
            // Set before the authority check so ReadyIn is valid on every copy; at attack speed 1
            // the swing lasts 0.88 s.
            endTime = 0.88f / attackSpeedStat;
            if (!isAuthority) return;
            ArmStates.ReleaseWhiplash(gameObject);
            var ray = GetAimRay();
            float reach = ArmStates.Reach;
            var center = ray.origin + ray.direction * reach * 0.6f;
            // Only a chainsaw triggers the reflect here. The message sets ownOnly and hitter,
            // which FeedbackerPunch's reflect leaves out.
            if (V1Projectiles.AnyChainsaw(gameObject, center, reach))
            {
                arm?.NotifyChainsawPunch(true);
                NetMessages.Send(new ServerReflectProjectiles {
                    owner = characterBody.networkIdentity.netId,
                    origin = center,
                    direction = ray.direction,
                    radius = reach,
                    ownOnly = true,
                    hitter = 1
                }, true);
            }
            var bullet = MakeBullet(ray, ArmStates.KnuckleDamage, null, V1Assets.punchImpact);
            // Follows Reach's shape, but with 4.5 × K in place of 4 × V1Motor.Scale, which makes
            // this swing reach further than the Feedbacker.
            bullet.maxDistance = (4.5f * K + 1.5f) * 1.15f;
            bullet.radius = 1.6f;
            bullet.force = 3000f;
            // Unlike the Feedbacker, this bullet carries a 1 s stun.
            bullet.damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
            DamageAPI.AddModdedDamageType(bullet, ItemCompat.Punch);
            bool hit = false;
            bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
            {
                if (h.hitHurtBox) hit = true;
                return BulletAttack.defaultHitCallback(b, ref h);
            };
            bullet.Fire();
            if (hit) V1Sound.Play("Play_loader_R_variant_slam", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // at mid-swing, a held punch key sets off the blast
            if (!checkedBlast && fixedAge >= 0.489f / attackSpeedStat)
            {
                // The flag is set before the input is read, so a key that is not down at that tick
                // gives up the blast for the rest of the swing. At attack speed 1 the check falls
                // at 0.489 s.
                checkedBlast = true;
                if (inputBank && (V1Keybinds.Get(inputBank, V1Keybinds.Punch).down ||
                V1Keybinds.Get(inputBank, V1Keybinds.PunchKnuckleblaster).down))
                    Blast();
            }
            // Because Blast moves endTime, a blasted swing ends later than the 0.88 s set on
            // entry.
            if (fixedAge >= endTime)
                outer.SetNextStateToMain();
        }

        void Blast()
        {
            blasted = true;
            GetComponent<V1ArmController>()?.NotifyPunchBlast();
            // detonate at the nearest wall within range, else just ahead of the aim
            var ray = GetAimRay();
            // The default point lies 2 × K along the aim. A wall within that same distance pulls
            // the point back 0.1 units from the wall surface.
            var explodeAt = ray.GetPoint(2f * K);
            if (Physics.Raycast(ray, out var wall, 2f * K, LayerIndex.world.mask,
                                QueryTriggerInteraction.Ignore))
                explodeAt = wall.point - ray.direction * 0.1f;

            // The blast uses the base V1WeaponState overload with KnuckleBlastDamage as the
            // coefficient and a radius of 10 × K + 2.
            Blast(explodeAt, 10f * K + 2f, ArmStates.KnuckleBlastDamage, 8, 4000f,
                  DamageType.Generic, false, false, 1f);
            // The reload sound is delayed 0.783 s, scaled by attack speed.
            V1Sound.PlayDelayed("ROUK_FistReload", gameObject, 0.783f / attackSpeedStat);
            // The swing is extended from the blast moment. At speed 1 a blast at 0.489 s ends the
            // swing near 1.88 s instead of 0.88 s.
            endTime = fixedAge + 1.391f / attackSpeedStat;
        }

        /// <summary>
        /// Tracks endTime, so a blast also lengthens the wait NextPunchIn reports.
        /// </summary>
        public float ReadyIn => endTime - fixedAge;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Melee parries, server-side: a punched body whose melee attack is live takes
    /// parry damage, has its attack interrupted, and the attacker heals.
    /// </summary>
    internal static class MeleeParry
    {
        /// <summary>the parry damage, on top of the attacker's stat</summary>
        public const float Damage = 10f;
        /// <summary>seconds before a charged supernova goes off in which it can be parried</summary>
        internal const float SupernovaParryWindow = 0.5f;

        /// <summary>slam states that only count while their strike has not landed yet</summary>
        static readonly HashSet<Type> slams = new HashSet<Type> {
            typeof(ClapState), typeof(GroundSlam), typeof(FaceSlam),
            typeof(GroundPound), typeof(WeaponSlam), typeof(FistSlam) };
        /// <summary>nova charge states</summary>
        static readonly HashSet<Type> novas = new HashSet<Type> {
            typeof(ChargeMegaNova), typeof(JellyNova) };
        /// <summary>fields gating each slam's hit on whether the strike has landed</summary>
        static readonly Dictionary<Type, FieldInfo> landedFields = new Dictionary<Type, FieldInfo>();
        // OverlapAttack fields per state type, gathered by reflection
        static readonly Dictionary<Type, FieldInfo[]> overlapFields =
            new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Reads the private duration and stopwatch of the charging state. With duration 3 and
        /// stopwatch 2.6, 0.4 s remain, which is inside the 0.5 s window.
        /// </summary>
        internal static float SupernovaTimeLeft(EntityState state) =>
            (float)novaDuration.GetValue(state) - (float)novaStopwatch.GetValue(state);

        static bool SupernovaWindowOpen(EntityState state) =>
            SupernovaTimeLeft(state) <= SupernovaParryWindow;

        /// <summary>
        /// Resolved once by name from ChargeMegaNova's non-public instance fields.
        /// </summary>
        static readonly FieldInfo novaDuration    = typeof(ChargeMegaNova).GetField("duration", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo novaStopwatch   = typeof(ChargeMegaNova).GetField("stopwatch", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Returns true while the slam's strike has not landed. The marker field is resolved once
        /// per type: hasAttacked, then hasDoneBlastAttack, then the first BlastAttack field. A bool
        /// marker means "not landed" while it is false; a BlastAttack marker means "not landed"
        /// while it is null.
        /// </summary>
        static bool SlamWindingUp(EntityState state)
        {
            var type = state.GetType();
            if (!landedFields.TryGetValue(type, out var landed))
            {
                landed = type.GetField("hasAttacked", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public) ??
                         type.GetField("hasDoneBlastAttack", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                // without a flag, the first BlastAttack field stands in for it
                if (landed == null)
                    foreach (var f in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public))
                        if (f.FieldType == typeof(BlastAttack))
                        {
                            landed = f;
                            break;
                        }

                // A null result is cached as well, so types without a marker are not searched
                // again.
                landedFields[type] = landed;
            }
            // Without any marker, the slam counts as winding up for its whole duration.
            if (landed == null) return true;
            var value = landed.GetValue(state);
            return landed.FieldType == typeof(bool) ? !(bool)value : value == null;
        }

        static FieldInfo[] OverlapFields(Type t)
        {
            if (overlapFields.TryGetValue(t, out var cached)) return cached;
            var list = new List<FieldInfo>();
            // Walks from the state's type up its base classes, stopping before EntityState.
            // DeclaredOnly keeps each field from being listed twice, and the result is cached per
            // type even when it is empty.
            for (var c = t; c != null && c != typeof(EntityState); c = c.BaseType)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(OverlapAttack)) list.Add(f);
            return overlapFields[t] = list.ToArray();
        }

        /// <summary>true if any of the attacker body's melee hitboxes are out right now</summary>
        public static bool IsMeleeAttacking(CharacterBody body)
        {
            if (!body) return false;
            // Every state machine on the body is checked, so a melee attack on any of them counts.
            foreach (var machine in body.GetComponents<EntityStateMachine>())
            {
                var state = machine ? machine.state : null;
                if (state == null)
                    continue;
                // Idle and plain main states never count as attacking.
                if (state is EntityStates.GenericCharacterMain ||
                    state is EntityStates.Idle)
                    continue;
                // BasicMeleeAttack counts for its whole duration.
                if (state is BasicMeleeAttack) return true;
                // a charged supernova only counts in its final window
                if (state is ChargeMegaNova)
                {
                    // Checked before the nova set, so ChargeMegaNova counts only in its last 0.5 s
                    // even though it is also in the set.
                    if (SupernovaWindowOpen(state)) return true;
                    continue;
                }
                // JellyNova counts for its whole duration.
                if (novas.Contains(state.GetType())) return true;
                // Listed slams use only the landed check and never reach the OverlapAttack check.
                // Every other state counts while any of its OverlapAttack fields is non-null.
                if (slams.Contains(state.GetType()))
                {
                    if (SlamWindingUp(state)) return true;
                }
                else
                    foreach (var field in OverlapFields(state.GetType()))
                        if (field.GetValue(state) != null) return true;
            }
            return false;
        }

        /// <summary>Deal the parry damage and clear the attacker's attack, server-side.</summary>
        public static bool TryParry(CharacterBody attacker, CharacterBody victim)
        {
            // Runs only on the server, and only against a living victim with a health component.
            if (!NetworkServer.active || !attacker || !victim ||
                !victim.healthComponent || !victim.healthComponent.alive)
                return false;
            if (!IsMeleeAttacking(victim)) return false;
            var health = victim.healthComponent;
            // Damage is the attacker's damage × 10 × the configured scale. For example, damage 12
            // at scale 1 deals 120. The force pushes 2000 units away from the attacker, and the
            // hit is shown in the weak-point colour.
            var damageInfo = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = attacker.damage * Damage * V1Config.DamageScale.Value,
                crit = attacker.RollCrit(),
                position = victim.corePosition,
                force = (victim.corePosition - attacker.corePosition).normalized * 2000f,
                procCoefficient = 1f,
                damageType = new DamageTypeCombo(DamageType.Stun1s,
                                                 DamageTypeExtended.Generic,
                                                 DamageSource.NoneSpecified),
                damageColorIndex = DamageColorIndex.WeakPoint
            };
            // The damage is applied before the interruption, so it lands while the attack state is
            // still current.
            health.TakeDamage(damageInfo);
            // interrupt the attack: novas return to their main state, then the
            // victim is stunned, or its weapon machine is reset if it can't be
            foreach (var machine in victim.GetComponents<EntityStateMachine>())
                if (machine && machine.state != null && novas.Contains(machine.state.GetType()))
                    machine.SetNextStateToMain();
            // A stunnable victim is stunned for 1 s. Otherwise only its "Weapon" machine is reset
            // to main.
            var hurt = victim.GetComponent<SetStateOnHurt>();
            if (hurt && hurt.canBeStunned)
                hurt.SetStun(1f);
            else
                foreach (var machine in victim.GetComponents<EntityStateMachine>())
                    if (machine && machine.customName == "Weapon")
                        machine.SetNextStateToMain();
            // heal the attacker a fraction of its maximum health
            if (attacker.healthComponent)
                attacker.healthComponent.HealFraction(ArmStates.ParryHeal, default);
            // True means the parry damage was dealt; every earlier exit returns false without side
            // effects.
            return true;
        }
    }
}
