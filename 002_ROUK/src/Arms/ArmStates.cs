using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using EntityStates;
using ROUK.Common;
using ROUK.Hook;
using ROUK.Projectiles;
using ROUK.Visuals;
using ROUK.Net;
using ROUK.Style;
using ROUK.Weapons;
using ROUK.Weapons.States;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace ROUK.Arms
{
    public static class ArmStates
    {
        public const float FeedbackerDamage = 2.5f;
        public const float KnuckleDamage = 6f;
        public const float KnuckleBlastDamage = 8f;

        // both punches end an in-flight whiplash
        public static void ReleaseWhiplash(GameObject go)
        {
            var hookMachine = EntityStateMachine.FindByCustomName(go, "Hook");
            if (hookMachine && hookMachine.state is WhiplashState wl) wl.Cancel();
        }

        // The punch state for an ArmType.
        public static EntityStates.EntityState For(ArmType arm) =>
            arm == ArmType.Knuckleblaster ? (EntityStates.EntityState)new KnucklePunch() : new FeedbackerPunch();
    }

    public class FeedbackerPunch : V1WeaponState, IPunchState
    {
        static float BaseDuration => 0.33f;
        public override void OnEnter()
        {
            base.OnEnter();
            V1Sound.Play("Play_loader_m1_swing#Punch", gameObject);
            GetComponent<V1ArmController>()?.NotifyPunch();
            // Sound and events run on every client, but hits, parries and network messages only
            // run on the authority, so each punch is resolved once.
            if (!isAuthority) return;
            ArmStates.ReleaseWhiplash(gameObject);
            var ray = GetAimRay();
            // This reach is shared by the projectile deflect, the parry checks and the punch
            // bullet. The coin search uses 1 more.
            float range = 4f * K + 1.5f;

            // Deflect incoming projectiles first
            NetMessages.Send(new ServerReflectProjectiles
            {
                owner = characterBody.networkIdentity.netId,
                origin = ray.origin + ray.direction * range * 0.6f,
                direction = ray.direction,
                radius = range
            });
            // This must match the origin sent in the reflect message above, so the parry feedback
            // agrees with what the server reflects.
            var deflectOrigin = ray.origin + ray.direction * range * 0.6f;
            var armc = GetComponent<V1ArmController>();
            // Near a cannonball the parry gets the full flash and hit-stop; a plain parryable
            // projectile only gets the sounds.
            if (V1Projectiles.AnyCannonball(gameObject, deflectOrigin, range)) armc?.NotifyParry(refill: false);
            else if (V1Projectiles.AnyParryable(gameObject, deflectOrigin, range)) armc?.NotifyParry(flash: false, refill: false);

            // A punch right after a shotgun shot parries the shells into a blast at the first thing
            // they hit ("shotgun boost").
            if (weapons && Time.time - weapons.lastShotgunTime < 0.25f)
            {
                // Resetting the time makes one shotgun shot boost at most one punch.
                weapons.lastShotgunTime = -10f;  // consume
                armc?.NotifyParry(refill: false);
                // More pumps → a harder blast.
                float scale = 1f + 0.5f * weapons.lastShotgunPumps;
                var probe = MakeBullet(ray, 0f, Common.V1Assets.tracerRevolverSuper);
                probe.radius = 1.2f;
                Vector3? impact = null;
                bool boostHitEnemy = false;
                probe.hitCallback = delegate(BulletAttack b, ref BulletAttack.BulletHit h)
                {
                    // the first thing hit is the blast point
                    if (!impact.HasValue)
                    {
                        impact = h.point;
                        if (h.hitHurtBox) boostHitEnemy = true;
                    }
                    // The probe deals no damage (coefficient 0); it only records where the first
                    // hit lands.
                    return false;
                };
                probe.Fire();
                // nothing hit: the world along the aim, else a fixed point 200m out
                var at = impact ?? (Physics.Raycast(ray, out RaycastHit ground, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? ground.point : ray.GetPoint(200f));
                Blast(at, 8f * K + 2f, 4f * scale, 1, 3000f, DamageType.Generic, false, true, 1f);
                if (boostHitEnemy) GetComponent<V1Style>()?.ProjectileBoost();
            }

            // A punch within reach of a coin boosts it: a revolver shot from the coin at the nearest
            // target (or straight on), and the coin bounces back up with more power.
            V1Coin t = V1Coin.FindOnRay(ray, range + 1f, out float _);
            if (t)
            {
                armc?.NotifyParry(flash: false, refill: false);
                var target = t.transform.position;
                HurtBox hb = RevolverStates.FindTarget(target, characterBody);
                var dir = hb ? (hb.transform.position - target).normalized : ray.direction;
                Vector3 aim = hb
                    ? hb.transform.position - dir * K
                    : (Physics.Raycast(new Ray(target, dir), out RaycastHit to, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        ? to.point - dir * K : target + dir * 50f);
                RevolverStates.FireStraight(this, new Ray(target, dir),
                    3f * t.power, 1, Common.V1Assets.tracerRevolver);
                // Each boost raises coin power by 1, up to 5. The shot from a coin with power 1
                // uses 3; after four more boosts it uses 15.
                t.power = Mathf.Min(5f, t.power + 1f);
                t.Rearm();
                var id = t.GetComponent<NetworkIdentity>();
                // The coin is moved to just short of the target, or of the wall, so the bounce
                // starts outside the geometry.
                if (id) NetMessages.Send(new ServerCoinBounce { coin = id.netId, position = aim, velocity = Vector3.up * 25f * K });
            }

            var bullet = MakeBullet(ray, 2.5f, null, Common.V1Assets.punchImpact);
            bullet.maxDistance = range;
            bullet.radius = 1.2f;
            bullet.force = 1500f;
            bullet.procCoefficient = 1f;
            bullet.damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
            bool hit = false;
            // A set holds each HealthComponent once, so a body hit on several hurtboxes gets a
            // single melee-parry message.
            var punched = new HashSet<HealthComponent>();
            bullet.hitCallback = delegate(BulletAttack b, ref BulletAttack.BulletHit h)
            {
                if (h.hitHurtBox)
                {
                    hit = true;
                    if (h.hitHurtBox.healthComponent) punched.Add(h.hitHurtBox.healthComponent);
                }
                return BulletAttack.defaultHitCallback(b, ref h);
            };
            bullet.Fire();
            // everyone the fist touched gets a melee-parry attempt
            if (hit) V1Sound.Play("Play_loader_m2_impact#PunchHit", gameObject);
            foreach (var hc in punched)
            {
                var v = hc ? hc.GetComponent<NetworkIdentity>() : null;
                if (v) NetMessages.Send(new ServerMeleeParry { attacker = characterBody.networkIdentity.netId, victim = v.netId });
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // For example, at attack speed 2 the punch ends after 0.165 s.
            if (isAuthority && fixedAge >= BaseDuration / attackSpeedStat)
                outer.SetNextStateToMain();
        }
        // remaining punch lockout, from the punch's own duration
        public float ReadyIn => BaseDuration / attackSpeedStat - fixedAge;

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class KnucklePunch : V1WeaponState, IPunchState
    {
        bool checkedBlast, blasted;
        float endTime;
        public override void OnEnter()
        {
            base.OnEnter();
            GetComponent<V1ArmController>()?.NotifyPunch();
            V1Sound.Play("Play_loader_m1_swing#PunchHeavySwing", gameObject);
            // At attack speed 1 the punch lasts 0.88 s unless Blast extends it.
            endTime = 0.88f / attackSpeedStat; // all knuckle timing scales with attack speed
            if (!isAuthority) return;
            ArmStates.ReleaseWhiplash(gameObject);
            var ray = GetAimRay();
            float range = 4f * K + 1.5f;

            // The big punch reflects projectiles too.
            var pOrigin = ray.origin + ray.direction * range * 0.6f;
            if (V1Projectiles.AnyParryable(gameObject, pOrigin, range))
            {
                GetComponent<V1ArmController>()?.NotifyParry(refill: false);
                NetMessages.Send(new ServerReflectProjectiles
                {
                    owner = characterBody.networkIdentity.netId,
                    origin = pOrigin,
                    direction = ray.direction,
                    radius = range,
                    ownOnly = true,
                    hitter = 1
                });
            }

            var bullet = MakeBullet(ray, 6f, null, Common.V1Assets.punchImpact);
            bullet.maxDistance = 4.5f * K + 1.5f;
            bullet.radius = 1.6f;
            bullet.force = 6000f;
            bullet.damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
            bool hit = false;
            // hit-confirm for the punch sound
            bullet.hitCallback = delegate(BulletAttack b, ref BulletAttack.BulletHit h)
            {
                if (h.hitHurtBox) hit = true;
                return BulletAttack.defaultHitCallback(b, ref h);
            };
            bullet.Fire();
            if (hit) V1Sound.Play("Play_loader_R_variant_slam", gameObject); // gauntlet punch impact
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Blast if a punch button is still held at the impact frame
            if (!checkedBlast && fixedAge >= 0.489f / attackSpeedStat)
            {
                checkedBlast = true;
                if (inputBank && (V1Keybinds.Get(inputBank, V1Keybinds.Punch).down
                               || V1Keybinds.Get(inputBank, V1Keybinds.PunchKnuckleblaster).down))
                    Blast();
            }
            if (fixedAge >= endTime) outer.SetNextStateToMain();
        }

        void Blast()
        {
            blasted = true;
            GetComponent<V1ArmController>()?.NotifyPunchBlast();
            var ray = GetAimRay();
            // The blast sits 2K ahead, or just in front of a wall closer than that, so it does not
            // go off behind the surface.
            var blastOrigin = ray.GetPoint(2f * K);
            if (Physics.Raycast(ray, out var ground, 2f * K, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                blastOrigin = ground.point - ray.direction * (0.1f);
            Blast(blastOrigin, 10f * K + 2f, 8f, 8, 4000f, DamageType.Generic, false, false, 1f);
            V1Sound.PlayDelayed("ROUK_FistReload", gameObject, 0.783f / attackSpeedStat);
            // the blast extends the punch's recovery
            endTime = fixedAge + 1.391f / attackSpeedStat;
        }

        public float ReadyIn => endTime - fixedAge;

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Melee parry: a punch that lands on an enemy in the middle of a melee attack damages and stuns it,
    /// interrupts the attack and heals the puncher.
    /// </summary>
    internal static class MeleeParry
    {
        // Slam-type attacks are checked through their landed state; other melee states expose an
        // OverlapAttack field that only holds an object while the attack is active.
        static readonly System.Collections.Generic.Dictionary<System.Type, FieldInfo[]> overlapFields =
            new System.Collections.Generic.Dictionary<System.Type, FieldInfo[]>();
        static readonly System.Collections.Generic.HashSet<System.Type> slams = new System.Collections.Generic.HashSet<System.Type>
        {
            typeof(EntityStates.GolemMonster.ClapState), typeof(EntityStates.ParentMonster.GroundSlam),
            typeof(EntityStates.ClayGrenadier.FaceSlam), typeof(EntityStates.ImpBossMonster.GroundPound),
            typeof(EntityStates.BrotherMonster.WeaponSlam), typeof(EntityStates.BrotherMonster.FistSlam)
        };
        public const float Damage = 10f;

        // A melee attack in progress on the body: a BasicMeleeAttack, a slam still winding up, or any
        // state holding a live OverlapAttack. Idle and main states never count.
        static readonly System.Collections.Generic.Dictionary<System.Type, FieldInfo> landedFields =
            new System.Collections.Generic.Dictionary<System.Type, FieldInfo>();
        public static bool IsMeleeAttacking(CharacterBody body)
        {
            if (!body) return false;
            // Every state machine on the body is checked, so a swing on any machine counts, not
            // only on the "Weapon" machine.
            foreach (var s in body.GetComponents<EntityStateMachine>())
            {
                var cur = s ? s.state : null;
                if (cur == null || cur is GenericCharacterMain || cur is Idle) continue;
                if (cur is BasicMeleeAttack) return true;
                if (slams.Contains(cur.GetType()))
                {
                    if (SlamWindingUp(cur)) return true;
                    continue;
                }
                // A non-null OverlapAttack field is taken to mean the attack is active.
                foreach (var f in OverlapFields(cur.GetType()))
                    if (f.GetValue(cur) != null) return true;
            }
            return false;
        }

        // a slam is only parryable before it has landed
        static bool SlamWindingUp(EntityStates.EntityState state)
        {
            var t = state.GetType();
            if (!landedFields.TryGetValue(t, out var f))
            {
                // a landed flag if the state has one, else its first BlastAttack field (null until it fires)
                f = t.GetField("hasAttacked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? t.GetField("hasDoneBlastAttack", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null)
                    foreach (var g in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (g.FieldType == typeof(BlastAttack)) { f = g; break; }
                // A null result is cached too, so reflection runs only once per state type.
                landedFields[t] = f;
            }
            // A slam with no landed field or BlastAttack field counts as winding up for its whole
            // duration.
            if (f == null) return true;
            object v = f.GetValue(state);
            return f.FieldType == typeof(bool) ? !(bool)v : v == null;
        }

        static FieldInfo[] OverlapFields(System.Type t)
        {
            if (overlapFields.TryGetValue(t, out var cached)) return cached;
            var fields = new System.Collections.Generic.List<FieldInfo>();
            // The walk stops at EntityState, so base-class fields count but fields of EntityState
            // itself do not. An empty result is cached as well.
            for (var c = t; c != null && c != typeof(EntityStates.EntityState); c = c.BaseType)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(OverlapAttack)) fields.Add(f);
            return overlapFields[t] = fields.ToArray();
        }

        public static bool TryParry(CharacterBody attacker, CharacterBody victim)
        {
            // Only the server applies damage, stun and heal.
            if (!NetworkServer.active || !attacker || !victim) return false;
            if (!victim.healthComponent || !victim.healthComponent.alive) return false;
            if (!IsMeleeAttacking(victim)) return false; // no swing in progress: a plain punch

            // For example, attacker damage 12 with DamageScale 1 gives 12 × 10 = 120 damage before
            // crit.
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject,
                damage = attacker.damage * Damage * V1Config.DamageScale.Value,
                crit = attacker.RollCrit(), position = victim.corePosition,
                force = (victim.corePosition - attacker.corePosition).normalized * 2000f,
                procCoefficient = 1f,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.NoneSpecified),
                damageColorIndex = DamageColorIndex.Poison,
            });
            // Interrupt the victim's swing: stun it when it can be stunned, else send its weapon
            // machine back to its main state.
            var soh = victim.GetComponent<SetStateOnHurt>();
            // Bodies that cannot be stunned still lose their swing, but only on machines named
            // "Weapon".
            if (soh && soh.canBeStunned) soh.SetStun(1f);
            else foreach (var machine in victim.GetComponents<EntityStateMachine>())
                if (machine && machine.customName == "Weapon") machine.SetNextStateToMain();

            // a landed melee parry heals the puncher
            if (attacker.healthComponent) attacker.healthComponent.HealFraction(0.25f, default);
            return true;
        }
    }
}
