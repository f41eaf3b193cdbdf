// Stand-in for the game's skill slots (RoR2.GenericSkill, SkillLocator) and GenericSkill's hook class: a slot takes its
// skill def from its (private) skill family, counts stock and recharge, and executes the def on its state machine.
using System;
using UnityEngine;
using RoR2.Skills;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public partial class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public string loadoutTitleToken;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        CharacterBody _characterBody;
        public CharacterBody characterBody => _characterBody ? _characterBody : (_characterBody = GetComponent<CharacterBody>());
        public EntityStateMachine stateMachine { get; private set; }

        public int stock;
        public float rechargeStopwatch;
        public int maxStock { get; private set; } = 1;
        public int bonusStockFromBody;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public float cooldownOverride;
        float finalRechargeInterval;

        void Awake()
        {
            EnsureSkill();
        }

        void Start() => EnsureSkill();

        void FixedUpdate()
        {
            EnsureSkill();
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        void EnsureSkill()
        {
            if (skillDef || !_skillFamily) return;
            // The slot always takes the family's default def. The game's slot can instead be given
            // another variant of the family, such as the loadout's choice, and nothing in this
            // stub assigns one.
            var def = _skillFamily.defaultSkillDef;
            if (def) AssignSkill(def);
        }

        void AssignSkill(SkillDef def)
        {
            skillDef = def;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            RecalculateValues();
            if (def.fullRestockOnAssign) stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public void RecalculateValues()
        {
            maxStock = (skillDef ? skillDef.GetMaxStock(this) : 1) + bonusStockFromBody;
            finalRechargeInterval = CalculateFinalRechargeInterval();
            if (stock > maxStock) stock = maxStock;
        }

        public float CalculateFinalRechargeInterval()
        {
            float interval = cooldownOverride > 0f ? cooldownOverride : skillDef ? skillDef.GetRechargeInterval(this) : 0f;
            return Mathf.Min(interval, Mathf.Max(0.5f, interval * cooldownScale - flatCooldownReduction));
        }

        public float GetFinalRechargeInterval() => finalRechargeInterval;

        // Runs the skill def's activation on its machine when the def says it can (SkillDef.CanExecute / OnExecute).
        public bool ExecuteIfReady()
        {
            EnsureSkill();
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            return true;
        }

        // Runs through On.RoR2.GenericSkill.Reset's hooks, then refills the stock.
        public void Reset()
            => On.HookChain.Build(On.RoR2.GenericSkill._Reset, (On.RoR2.GenericSkill.orig_Reset)(s => { s.rechargeStopwatch = 0f; s.stock = s.maxStock; }),
                (h, next) => s => h(next, s))(this);

        // Runs through On.RoR2.GenericSkill.ApplyAmmoPack's hooks, then adds a stock.
        public void ApplyAmmoPack()
            => On.HookChain.Build(On.RoR2.GenericSkill._ApplyAmmoPack, (On.RoR2.GenericSkill.orig_ApplyAmmoPack)(s =>
                {
                    if (s.stock >= s.maxStock) return;
                    s.stock = Mathf.Min(s.maxStock, s.stock + (s.skillDef ? Mathf.Max(1, s.skillDef.GetRechargeStock(s)) : 1));
                    if (s.stock >= s.maxStock) s.rechargeStopwatch = 0f;
                }), (h, next) => s => h(next, s))(this);
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public GenericSkill FindSkill(string skillName)
        {
            foreach (var s in GetComponents<GenericSkill>()) if (s.skillName == skillName) return s;
            return null;
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}

namespace On.RoR2
{
    public static partial class GenericSkill
    {
        public delegate void orig_Reset(global::RoR2.GenericSkill self);
        public delegate void hook_Reset(orig_Reset orig, global::RoR2.GenericSkill self);
        internal static readonly System.Collections.Generic.List<hook_Reset> _Reset = new System.Collections.Generic.List<hook_Reset>();
        public static event hook_Reset Reset { add => _Reset.Add(value); remove => _Reset.Remove(value); }

        public delegate void orig_ApplyAmmoPack(global::RoR2.GenericSkill self);
        public delegate void hook_ApplyAmmoPack(orig_ApplyAmmoPack orig, global::RoR2.GenericSkill self);
        internal static readonly System.Collections.Generic.List<hook_ApplyAmmoPack> _ApplyAmmoPack = new System.Collections.Generic.List<hook_ApplyAmmoPack>();
        public static event hook_ApplyAmmoPack ApplyAmmoPack { add => _ApplyAmmoPack.Add(value); remove => _ApplyAmmoPack.Remove(value); }
    }
}
