// Stand-in for the game's skill definitions (RoR2.Skills.SkillDef, SkillFamily, and the RoR2.UnlockableDef a
// family variant may need): what a skill slot runs
// when it executes (the activation state on the named state machine), its stock, recharge and the
// tokens and icon it shows. SkillDef's virtuals are what a GenericSkill calls.
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace RoR2
{
    public partial class UnlockableDef : ScriptableObject
    {
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool fullRestockOnAssign = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool resetCooldownTimerOnUse;
        public bool hideStockCount;
        public bool autoHandleLuminousShot = true;

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => skillNameToken;
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;

        // Enough stock to start.
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot && skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
            => IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
               && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        // A new activation state, told which slot started it.
        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = activationState.Instantiate() ?? new Idle();
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        // Starts the activation state and spends the stock.
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (body) body.OnSkillActivated(skillSlot);
        }

        // Recharge: while below max stock the stopwatch runs (held at zero while a skill that
        // recharges after it ends is still running); each full interval gives rechargeStock back.
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            if (!skillSlot) return;
            if (skillSlot.stock >= skillSlot.maxStock) { skillSlot.rechargeStopwatch = 0f; return; }
            if (beginSkillCooldownOnSkillEnd && skillSlot.stateMachine && skillSlot.stateMachine.state != null
                && skillSlot.stateMachine.state.GetType() == activationState.stateType) return;
            skillSlot.rechargeStopwatch += deltaTime;
            float interval = skillSlot.CalculateFinalRechargeInterval();
            while (skillSlot.stock < skillSlot.maxStock && skillSlot.rechargeStopwatch >= interval)
            {
                skillSlot.stock = Math.Min(skillSlot.stock + GetRechargeStock(skillSlot), skillSlot.maxStock);
                skillSlot.rechargeStopwatch -= interval;
                if (interval <= 0f) { skillSlot.rechargeStopwatch = 0f; break; }
            }
            if (skillSlot.stock >= skillSlot.maxStock) skillSlot.rechargeStopwatch = 0f;
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];

        // The first variant is the default.
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;
    }
}
