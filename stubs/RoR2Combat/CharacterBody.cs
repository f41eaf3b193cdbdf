// Stand-in for the game's character body (RoR2.CharacterBody) and its hook class: base and per-level stats that
// RecalculateStats turns into the live stats, buff counts with timed buffs, the body's sibling components, and
// the positions other code aims at; also the seat a body rides in (RoR2.VehicleSeat).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{

    public partial class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1u << 0, Mechanical = 1u << 1, Masterless = 1u << 2, ImmuneToGoo = 1u << 3,
            ImmuneToExecutes = 1u << 4, SprintAnyDirection = 1u << 5, ResistantToAOE = 1u << 6, HasBackstabPassive = 1u << 7,
            HasBackstabImmunity = 1u << 8, OverheatImmune = 1u << 9, Void = 1u << 10, ImmuneToVoidDeath = 1u << 11,
            IgnoreItemUpdates = 1u << 12, Devotion = 1u << 13, IgnoreKnockback = 1u << 14, ImmuneToLava = 1u << 15,
            UsesAmbientLevel = 1u << 16,
        }

        public static partial class CommonAssets
        {
            public static GameObject barrierOnCooldownPrefab;
        }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject defaultCrosshairPrefab;
        public bool hideCrosshair, useSprintCrosshair;
        public GameObject preferredPodPrefab;
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;
        public bool isChampion;
        public Transform aimOriginTransform;
        public HurtBox mainHurtBox;
        public HurtBoxGroup hurtBoxGroup;
        public int skinIndex;
        public bool hideExtraEffects;
        public bool rootMotionInMainState;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float radius { get; private set; } = 1f;

        bool _isSprinting;
        public bool isSprinting { get => _isSprinting; set { if (_isSprinting != value) { _isSprinting = value; MarkAllStatsDirty(); } } }
        public bool isBoss { get; set; }
        public bool isFlying => characterMotor ? characterMotor.isFlying : !characterMotor;
        public VehicleSeat currentVehicle { get; set; }

        public CharacterMaster master { get; set; }
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        // Sibling components, looked up when first asked for (and again if they go).
        NetworkIdentity _networkIdentity; HealthComponent _healthComponent; TeamComponent _teamComponent; CharacterMotor _characterMotor;
        CharacterDirection _characterDirection; InputBankTest _inputBank; ModelLocator _modelLocator; SkillLocator _skillLocator; Rigidbody _rigidbody;
        T Sibling<T>(ref T cache) where T : Component => cache ? cache : (cache = GetComponent<T>());
        public NetworkIdentity networkIdentity => Sibling(ref _networkIdentity);
        public HealthComponent healthComponent => Sibling(ref _healthComponent);
        public TeamComponent teamComponent => Sibling(ref _teamComponent);
        public CharacterMotor characterMotor => Sibling(ref _characterMotor);
        public CharacterDirection characterDirection => Sibling(ref _characterDirection);
        public InputBankTest inputBank => Sibling(ref _inputBank);
        public ModelLocator modelLocator => Sibling(ref _modelLocator);
        public SkillLocator skillLocator => Sibling(ref _skillLocator);
        public Rigidbody rigidbody => Sibling(ref _rigidbody);
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(networkIdentity);

        public Vector3 corePosition => transform.position;
        public Vector3 footPosition
        {
            get
            {
                var p = transform.position;
                var capsule = GetComponent<CapsuleCollider>();
                if (capsule) p.y += capsule.center.y - capsule.height * 0.5f;
                return p;
            }
        }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        bool statsDirty = true;
        float aimTimer;
        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        readonly List<(BuffIndex index, float timer)> timedBuffs = new List<(BuffIndex, float)>();

        void Awake()
        {
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule) radius = capsule.radius;
            else { var sphere = GetComponent<SphereCollider>(); if (sphere) radius = sphere.radius; }
            // The hurt boxes are the model's: its group, and that group's main box.
            var model = modelLocator ? modelLocator.modelTransform : null;
            if (model) hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            if (hurtBoxGroup) mainHurtBox = hurtBoxGroup.mainHurtBox;
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer -= dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.index); }
                else timedBuffs[i] = t;
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // Runs through On.RoR2.CharacterBody.RecalculateStats's hooks, then computes the live stats from level and buffs.
        public void RecalculateStats()
            => On.HookChain.Build(On.RoR2.CharacterBody._RecalculateStats, (On.RoR2.CharacterBody.orig_RecalculateStats)(s => s.RecalculateStatsBody()),
                (h, next) => s => h(next, s))(this);

        void RecalculateStatsBody()
        {
            statsDirty = false;
            float l = level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * l;
            regen = baseRegen + levelRegen * l;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * l) * (isSprinting ? sprintingSpeedMultiplier : 1f);
            if (HasBuff(RoR2Content.Buffs.Slow80)) moveSpeed *= 0.2f;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * l;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * l;
            // Attack speed is always 1 and armor always the base value in this stub, and items
            // change neither; the game's recalculation adds level and item bonuses to both.
            attackSpeed = 1f;
            crit = baseCrit + levelCrit * l;
            armor = baseArmor;
            // The master's luck is worked out anew from its items (Purity lowers it; luck-raising items are not modelled).
            if (master) master.luck = -(inventory ? inventory.GetItemCountEffective(RoR2Content.Items.LunarBadLuck) : 0);
            if (healthComponent && oldMax > 0f && maxHealth > oldMax) healthComponent.health += maxHealth - oldMax;
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);

        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);

        /// <summary>
        /// This stub ignores the skill and does nothing, unlike the game's body, which reacts to a
        /// skill use (for example, by leaving its out-of-combat state and raising its
        /// skill-activated events).
        /// </summary>
        public void OnSkillActivated(GenericSkill skill) { }

        // The game's jump event feeds on-jump items, which are not modelled.
        public void TriggerJumpEventGlobally() { }

        public void AddIncreasePrimaryDamageStack() => AddBuff(DLC2Content.Buffs.IncreasePrimaryDamageBuff);

        // Buffs.
        public int GetBuffCount(BuffIndex index) => buffs.TryGetValue(index, out var n) ? n : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => def && HasBuff(def.buffIndex);

        public void AddBuff(BuffIndex index)
        {
            if (index == BuffIndex.None) return;
            var def = BuffDef.Get(index);
            int n = GetBuffCount(index);
            if (n > 0 && def && !def.canStack) return;
            buffs[index] = n + 1;
            MarkAllStatsDirty();
        }
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }

        public void RemoveBuff(BuffIndex index)
        {
            int n = GetBuffCount(index);
            if (n <= 0) return;
            if (n == 1) buffs.Remove(index); else buffs[index] = n - 1;
            MarkAllStatsDirty();
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }

        public void AddTimedBuff(BuffIndex index, float duration)
        {
            if (index == BuffIndex.None) return;
            var def = BuffDef.Get(index);
            if (def && !def.canStack && HasBuff(index))
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == index) { timedBuffs[i] = (index, Mathf.Max(timedBuffs[i].timer, duration)); return; }
            }
            timedBuffs.Add((index, duration));
            AddBuff(index);
        }
        public void AddTimedBuff(BuffDef def, float duration) { if (def) AddTimedBuff(def.buffIndex, duration); }
        public void AddTimedBuff(BuffDef def, float duration, int maxStacks)
        {
            if (!def) return;
            if (GetBuffCount(def) >= maxStacks) RemoveOldestTimedBuff(def.buffIndex);
            AddTimedBuff(def.buffIndex, duration);
        }

        public void ClearTimedBuffs(BuffIndex index)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].index == index) { timedBuffs.RemoveAt(i); RemoveBuff(index); }
        }
        public void ClearTimedBuffs(BuffDef def) { if (def) ClearTimedBuffs(def.buffIndex); }

        public void RemoveOldestTimedBuff(BuffIndex index)
        {
            int oldest = -1;
            for (int i = 0; i < timedBuffs.Count; i++)
                if (timedBuffs[i].index == index && (oldest < 0 || timedBuffs[i].timer < timedBuffs[oldest].timer)) oldest = i;
            if (oldest < 0) return;
            timedBuffs.RemoveAt(oldest);
            RemoveBuff(index);
        }
        public void RemoveOldestTimedBuff(BuffDef def) { if (def) RemoveOldestTimedBuff(def.buffIndex); }
    }
}

namespace On.RoR2
{
    public static partial class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly System.Collections.Generic.List<hook_RecalculateStats> _RecalculateStats = new System.Collections.Generic.List<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => _RecalculateStats.Add(value); remove => _RecalculateStats.Remove(value); }
    }
}

namespace RoR2
{
    // Stand-in for the game's seats (RoR2.VehicleSeat): a seat holds a passenger body until it is let out.
    public partial class VehicleSeat : NetworkBehaviour
    {
        public CharacterBody currentPassengerBody { get; private set; }

        // Host side: seats a body (as a drop pod does).
        public void AssignPassenger(GameObject bodyObject)
        {
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (!body) return;
            currentPassengerBody = body;
            body.currentVehicle = this;
        }

        // Interacting with the seat lets its passenger out (from a pod, once it has opened), its body machine
        // back in its main state.
        public void OnInteractionBegin(Interactor activator)
        {
            var pod = GetComponent<SurvivorPodController>();
            if (!currentPassengerBody || pod && !pod.exitAllowed) return;
            currentPassengerBody.currentVehicle = null;
            EntityStateMachine.FindByCustomName(currentPassengerBody.gameObject, "Body")?.SetNextStateToMain();
            currentPassengerBody = null;
        }
    }
}
