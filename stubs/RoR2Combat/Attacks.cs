// Stand-in for the game's attacks (RoR2.BlastAttack, BulletAttack, OverlapAttack, HitBox, HitBoxGroup, AttackerFiltering)
// and the BlastAttack/BulletAttack hook classes: each Fire asks the engine's physics for what it touches (the empty world
// gives nothing), then damages the hurt boxes found, raising the hit events, with the callbacks the code sets.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    internal static partial class R1Attack
    {
        // Whether a hit on `victim` by `attacker` (on `team`) does damage: never friendly fire, self only when asked.
        public static bool Hits(GameObject attacker, TeamIndex team, HealthComponent victim, AttackerFiltering filtering)
        {
            if (!victim || !victim.alive) return false;
            bool self = attacker && victim.gameObject == attacker;
            if (self) return filtering == AttackerFiltering.AlwaysHit || filtering == AttackerFiltering.AlwaysHitSelf;
            return filtering == AttackerFiltering.AlwaysHit || FriendlyFireManager.ShouldDirectHitProceed(victim, team);
        }

        public static TeamIndex TeamOf(GameObject go)
        {
            var tc = go ? go.GetComponent<TeamComponent>() : null;
            return tc ? tc.teamIndex : TeamIndex.None;
        }

        public static void Deal(DamageInfo info, HealthComponent victim)
        {
            victim.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }
    }

    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public partial struct Result
        {
            internal int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;

        // Runs through On.RoR2.BlastAttack.Fire's hooks, then damages what the engine's overlap finds.
        public Result Fire()
            => On.HookChain.Build(On.RoR2.BlastAttack._Fire, (On.RoR2.BlastAttack.orig_Fire)(s => s.FireBody()),
                (h, next) => s => h(next, s))(this);

        Result FireBody()
        {
            var closest = new Dictionary<HealthComponent, Vector3>();
            // This stub's sphere query takes colliders on every layer and filters them only by
            // whether they carry a HurtBox, whereas the game's blast queries only the layer that
            // holds hurt boxes.
            foreach (var col in Physics.OverlapSphere(position, radius))
            {
                var hb = col ? col.GetComponent<HurtBox>() : null;
                if (!hb || !hb.healthComponent) continue;
                var point = col.ClosestPoint(position);
                if (!closest.TryGetValue(hb.healthComponent, out var old) || (point - position).sqrMagnitude < (old - position).sqrMagnitude) closest[hb.healthComponent] = point;
            }
            int hits = 0;
            foreach (var pair in closest)
            {
                var victim = pair.Key;
                if (!R1Attack.Hits(attacker, teamIndex, victim, attackerFiltering)) continue;
                var point = pair.Value;
                float d = (point - position).magnitude;
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(d / radius) * 0.75f
                    : falloffModel == FalloffModel.SweetSpot ? 1f - (d > radius / 2f ? 0.75f : 0f) : 1f;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, position = point, crit = crit,
                    damage = baseDamage * falloff, damageType = damageType, damageColorIndex = damageColorIndex,
                    force = (point - position).normalized * baseForce * falloff, procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, info);
                R1Attack.Deal(info, victim);
                hits++;
            }
            return new Result { hitCount = hits };
        }
    }

    public partial class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public partial struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public HurtBox.DamageModifier damageModifier;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHit;
        public static readonly FilterCallback DefaultFilterCallback = DefaultFilter;

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float damage = 1f;
        public bool isCrit;
        public float force;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public float maxDistance = 200f;
        public float radius;
        public bool smartCollision;
        public LayerMask stopperMask = ~0;
        public uint bulletCount = 1;
        public float minSpread, maxSpread;
        public bool sniper;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public HitCallback hitCallback = defaultHitCallback;
        public FilterCallback filterCallback = DefaultFilterCallback;

        // Runs through On.RoR2.BulletAttack.Fire's hooks, then fires each bullet.
        public void Fire()
            => On.HookChain.Build(On.RoR2.BulletAttack._Fire, (On.RoR2.BulletAttack.orig_Fire)(s => s.FireBody()),
                (h, next) => s => h(next, s))(this);

        void FireBody()
        {
            var aim = aimVector.sqrMagnitude > 0f ? aimVector.normalized : Vector3.forward;
            for (uint i = 0; i < Math.Max(1u, bulletCount); i++)
            {
                var dir = aim;
                if (maxSpread > 0f)
                {
                    float spread = UnityEngine.Random.Range(minSpread, maxSpread);
                    float roll = UnityEngine.Random.Range(0f, 360f);
                    dir = Quaternion.AngleAxis(roll, aim) * (Quaternion.AngleAxis(spread, Vector3.Cross(aim, Vector3.up).sqrMagnitude > 1e-6f ? Vector3.Cross(aim, Vector3.up) : Vector3.right) * aim);
                }
                FireSingle(dir);
            }
        }

        void FireSingle(Vector3 dir)
        {
            var hits = new List<BulletHit>();
            var ray = new Ray(origin, dir);
            bool split = smartCollision && radius > 0f;
            var casts = new List<RaycastHit>();
            if (radius > 0f) casts.AddRange(Physics.SphereCastAll(ray, radius, maxDistance, LayerIndex.CommonMasks.bullet, queryTriggerInteraction));
            int thick = casts.Count;
            if (radius <= 0f || split) casts.AddRange(Physics.RaycastAll(ray, maxDistance, LayerIndex.CommonMasks.bullet, queryTriggerInteraction));
            for (int i = 0; i < casts.Count; i++)
            {
                var rh = casts[i];
                var hb = rh.collider ? rh.collider.GetComponent<HurtBox>() : null;
                // With smartCollision the radius is used only for hurt boxes, and the world is tested with the thin ray.
                if (!rh.collider || (split && (bool)hb != i < thick)) continue;
                hits.Add(new BulletHit
                {
                    direction = dir, point = rh.distance > 0f ? rh.point : origin, distance = rh.distance,
                    collider = rh.collider, hitHurtBox = hb, damageModifier = hb ? hb.damageModifier : HurtBox.DamageModifier.Normal,
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            var end = origin + dir * maxDistance;
            var seen = new HashSet<HealthComponent>();
            for (int i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (smartCollision && hit.hitHurtBox && hit.hitHurtBox.healthComponent && !seen.Add(hit.hitHurtBox.healthComponent)) continue;
                if (filterCallback != null && !filterCallback(this, ref hit)) continue;
                if (hitCallback != null && hitCallback(this, ref hit)) { end = hit.point; break; }
            }
            // This stub starts the tracer at origin and never reads muzzleName, whereas the game
            // ties the tracer's start to the muzzle child named by muzzleName on the weapon.
            if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
        }

        float Falloff(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * 0.5f;
                case FalloffModel.Buckshot: return 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * 0.75f;
                default: return 1f;
            }
        }

        static bool DefaultFilter(BulletAttack b, ref BulletHit hit)
            => !hit.hitHurtBox || !hit.hitHurtBox.healthComponent || hit.hitHurtBox.healthComponent.gameObject != b.owner;

        static bool DefaultHit(BulletAttack b, ref BulletHit hit)
        {
            if (b.hitEffectPrefab) EffectManager.SimpleImpactEffect(b.hitEffectPrefab, hit.point, -hit.direction, true);
            var victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (victim && R1Attack.Hits(b.owner, R1Attack.TeamOf(b.owner), victim, AttackerFiltering.Default))
            {
                var info = new DamageInfo
                {
                    attacker = b.owner, inflictor = b.weapon, position = hit.point, crit = b.isCrit,
                    damage = b.damage * b.Falloff(hit.distance), damageType = b.damageType, damageColorIndex = b.damageColorIndex,
                    force = hit.direction * b.force, procCoefficient = b.procCoefficient, procChainMask = b.procChainMask,
                };
                if (hit.damageModifier == HurtBox.DamageModifier.Barrier) info.damage *= 0.5f;
                if (b.sniper && hit.hitHurtBox && hit.hitHurtBox.isSniperTarget) { info.crit = true; info.damageColorIndex = DamageColorIndex.WeakPoint; info.damageType |= DamageType.WeakPointHit; }
                R2API.DamageAPI.CopyModdedDamageTypes(b, info);
                R1Attack.Deal(info, victim);
            }
            // A world hit (no hurt box) or a layer in stopperMask stops the bullet.
            return !hit.hitHurtBox || (hit.collider && (b.stopperMask.value & (1 << hit.collider.gameObject.layer)) != 0);
        }
    }

    public partial class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public Vector3 forceVector;
        public float pushAwayForce;
        public float damage = 1f;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        readonly List<HealthComponent> ignored = new List<HealthComponent>();

        // Damages, once per attack, each health component whose hurt boxes the engine finds inside the group's boxes.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup || hitBoxGroup.hitBoxes == null) return false;
            bool any = false;
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box) continue;
                var t = box.transform;
                foreach (var col in Physics.OverlapBox(t.position, t.lossyScale * 0.5f, t.rotation))
                {
                    var hb = col ? col.GetComponent<HurtBox>() : null;
                    var victim = hb ? hb.healthComponent : null;
                    if (!victim || ignored.Contains(victim) || !R1Attack.Hits(attacker, teamIndex, victim, attackerFiltering)) continue;
                    ignored.Add(victim);
                    var away = victim.transform.position - (attacker ? attacker.transform.position : t.position);
                    var info = new DamageInfo
                    {
                        attacker = attacker, inflictor = inflictor, position = col.transform.position, crit = isCrit, damage = damage,
                        damageType = damageType, damageColorIndex = damageColorIndex, procCoefficient = procCoefficient, procChainMask = procChainMask,
                        force = forceVector + away.normalized * pushAwayForce,
                    };
                    R2API.DamageAPI.CopyModdedDamageTypes(this, info);
                    R1Attack.Deal(info, victim);
                    if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, info.position, -away, true);
                    hitResults?.Add(hb);
                    any = true;
                }
            }
            return any;
        }
    }

    public partial class HitBox : MonoBehaviour { }

    public partial class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }
}

namespace On.RoR2
{
    public static partial class BlastAttack
    {
        public delegate global::RoR2.BlastAttack.Result orig_Fire(global::RoR2.BlastAttack self);
        public delegate global::RoR2.BlastAttack.Result hook_Fire(orig_Fire orig, global::RoR2.BlastAttack self);
        internal static readonly System.Collections.Generic.List<hook_Fire> _Fire = new System.Collections.Generic.List<hook_Fire>();
        public static event hook_Fire Fire { add => _Fire.Add(value); remove => _Fire.Remove(value); }
    }

    public static partial class BulletAttack
    {
        public delegate void orig_Fire(global::RoR2.BulletAttack self);
        public delegate void hook_Fire(orig_Fire orig, global::RoR2.BulletAttack self);
        internal static readonly System.Collections.Generic.List<hook_Fire> _Fire = new System.Collections.Generic.List<hook_Fire>();
        public static event hook_Fire Fire { add => _Fire.Add(value); remove => _Fire.Remove(value); }
    }
}
