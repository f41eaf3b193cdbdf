// Stand-in for the game's health (RoR2.HealthComponent), its events (RoR2.GlobalEventManager), dying
// (CharacterDeathBehavior), stuns (SetStateOnHurt) and their hook classes: TakeDamage lowers barrier, then health after
// armor and crits, reports the damage and raises the death.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health = 100f;
        public float barrier;
        public bool godMode;
        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public Run.FixedTimeStamp lastHitTime { get; private set; } = Run.FixedTimeStamp.negativeInfinity;
        public bool alive => health > 0f;

        /// <summary>
        /// The game adds shield to these totals (full shield to fullCombinedHealth, shield to
        /// combinedHealth), while this stub has no shield, so fullCombinedHealth always equals
        /// fullHealth.
        /// </summary>
        public float fullHealth => body ? body.maxHealth : Mathf.Max(health, 1f);
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health + barrier;
        /// <summary>
        /// This stub divides health alone, without barrier, while the game's combinedHealthFraction
        /// is combinedHealth over fullCombinedHealth.
        /// </summary>
        public float combinedHealthFraction => fullCombinedHealth > 0f ? Mathf.Clamp01(health / fullCombinedHealth) : 0f;

        void FixedUpdate()
        {
            if (!alive || !body) return;
            float dt = Time.fixedDeltaTime;
            if (body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * dt);
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullCombinedHealth / 30f * dt);
        }

        // Runs through On.RoR2.HealthComponent.TakeDamage's hooks, then TakeDamageProcess.
        public void TakeDamage(DamageInfo damageInfo)
            => On.HookChain.Build(On.RoR2.HealthComponent._TakeDamage, (On.RoR2.HealthComponent.orig_TakeDamage)((s, i) => s.TakeDamageProcess(i)),
                (h, next) => (s, i) => h(next, s, i))(this, damageInfo);

        // Runs through On.RoR2.HealthComponent.TakeDamageProcess's hooks, then does the damage.
        public void TakeDamageProcess(DamageInfo damageInfo)
            => On.HookChain.Build(On.RoR2.HealthComponent._TakeDamageProcess, (On.RoR2.HealthComponent.orig_TakeDamageProcess)((s, i) => s.TakeDamageBody(i)),
                (h, next) => (s, i) => h(next, s, i))(this, damageInfo);

        void TakeDamageBody(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            if (godMode || (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) { damageInfo.rejected = true; return; }
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            amount = Mathf.Max(amount, 0f);
            float before = combinedHealth;
            float left = amount;
            // Damage goes from barrier straight to health, because this stub has no shield layer
            // between them as the game does.
            if (barrier > 0f) { float d = Mathf.Min(barrier, left); barrier -= d; left -= d; }
            health -= left;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = 1f;
            lastHitTime = Run.FixedTimeStamp.now;
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo.force);
            var report = new DamageReport(damageInfo, this, amount, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f)
            {
                health = 0f;
                Die(report);
            }
        }

        void Die(DamageReport report)
        {
            GlobalEventManager.ServerCharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }

        // Pushes the body: a character motor's velocity changes by force / mass, a rigidbody's by the same.
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var motor = body ? body.characterMotor : GetComponent<CharacterMotor>();
            if (motor) { motor.velocity += force / Mathf.Max(motor.mass, 1f); return; }
            var rb = GetComponent<Rigidbody>();
            if (rb) rb.velocity += force / Mathf.Max(rb.mass, 0.0001f);
        }
        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
            => TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);

        /// <summary>
        /// procChainMask and nonRegen are ignored in this stub, so no healing bonus changes amount,
        /// while the game's Heal uses them for its item effects.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        public void AddBarrierAuthority(float value) { if (alive) barrier = Mathf.Clamp(barrier + value, 0f, fullCombinedHealth); }

        // Runs through On.RoR2.HealthComponent.Suicide's hooks, then kills the body outright.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
            => On.HookChain.Build(On.RoR2.HealthComponent._Suicide, (On.RoR2.HealthComponent.orig_Suicide)((s, k, i, t) => s.SuicideBody(k, i, t)),
                (h, next) => (s, k, i, t) => h(next, s, k, i, t))(this, killerOverride, inflictorOverride, damageType);

        void SuicideBody(GameObject killer, GameObject inflictor, DamageTypeCombo damageType)
        {
            if (!alive) return;
            var info = new DamageInfo { attacker = killer, inflictor = inflictor, damage = combinedHealth, damageType = damageType, position = transform.position, procCoefficient = 0f };
            float before = combinedHealth;
            health = 0f; barrier = 0f;
            var report = new DamageReport(info, this, before, before);
            GlobalEventManager.ServerDamageDealt(report);
            Die(report);
        }
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager _instance;
        /// <summary>
        /// This stub makes a new manager object on the first read when none exists, while the
        /// game's instance is only the manager already present in the scene.
        /// </summary>
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance) _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                return _instance;
            }
        }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        void Awake() { if (!_instance) _instance = this; }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // Runs through On.RoR2.GlobalEventManager.OnHitEnemy's hooks; the game's item procs are not modelled.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
            => On.HookChain.Build(On.RoR2.GlobalEventManager._OnHitEnemy, (On.RoR2.GlobalEventManager.orig_OnHitEnemy)((s, i, v) => { }),
                (h, next) => (s, i, v) => h(next, s, i, v))(this, damageInfo, victim);

        // Runs through On.RoR2.GlobalEventManager.OnHitAll's hooks; the game's item procs are not modelled.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
            => On.HookChain.Build(On.RoR2.GlobalEventManager._OnHitAll, (On.RoR2.GlobalEventManager.orig_OnHitAll)((s, i, v) => { }),
                (h, next) => (s, i, v) => h(next, s, i, v))(this, damageInfo, hitObject);
    }

    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        internal void OnDeath()
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            var state = deathState.Instantiate();
            if (machine && state != null) machine.SetNextState(state);
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
        }
    }

    public partial class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeHitStunned = true;
        public bool canBeStunned = true;
        public bool canBeFrozen = true;

        // Stuns idle the listed machines (the stun state itself is not modelled).
        public void SetStun(float duration)
        {
            if (!canBeStunned || duration <= 0f) return;
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
        }
    }
}

namespace On.RoR2
{
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly System.Collections.Generic.List<hook_TakeDamage> _TakeDamage = new System.Collections.Generic.List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => _TakeDamage.Add(value); remove => _TakeDamage.Remove(value); }

        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly System.Collections.Generic.List<hook_TakeDamageProcess> _TakeDamageProcess = new System.Collections.Generic.List<hook_TakeDamageProcess>();
        public static event hook_TakeDamageProcess TakeDamageProcess { add => _TakeDamageProcess.Add(value); remove => _TakeDamageProcess.Remove(value); }

        public delegate void orig_Suicide(global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType);
        public delegate void hook_Suicide(orig_Suicide orig, global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType);
        internal static readonly System.Collections.Generic.List<hook_Suicide> _Suicide = new System.Collections.Generic.List<hook_Suicide>();
        public static event hook_Suicide Suicide { add => _Suicide.Add(value); remove => _Suicide.Remove(value); }
    }

    public static partial class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        internal static readonly System.Collections.Generic.List<hook_OnHitEnemy> _OnHitEnemy = new System.Collections.Generic.List<hook_OnHitEnemy>();
        public static event hook_OnHitEnemy OnHitEnemy { add => _OnHitEnemy.Add(value); remove => _OnHitEnemy.Remove(value); }

        public delegate void orig_OnHitAll(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject hitObject);
        public delegate void hook_OnHitAll(orig_OnHitAll orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject hitObject);
        internal static readonly System.Collections.Generic.List<hook_OnHitAll> _OnHitAll = new System.Collections.Generic.List<hook_OnHitAll>();
        public static event hook_OnHitAll OnHitAll { add => _OnHitAll.Add(value); remove => _OnHitAll.Remove(value); }
    }
}
