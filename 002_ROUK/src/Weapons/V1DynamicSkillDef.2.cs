/*
 * Skill definitions whose stock and cooldown display follow state outside the skill slot: primary
 * and alternate fire read the active weapon from V1WeaponController and its WeaponCharges pools,
 * and the dash reads V1Motor stamina. On every fixed update each definition recomputes stock and
 * rechargeStopwatch from that state, so the HUD shows the pool's charges rather than the slot's
 * own cooldown. The weapon definitions also take icons, tokens and the next state from the active
 * weapon, falling back to their own fields when there is none.
 */
using EntityStates;
using ROUK.Movement;
using RoR2.Skills;
using RoR2;
using UnityEngine;

namespace ROUK.Weapons
{
    public abstract class V1DynamicSkillDef : SkillDef
    {
        /// <summary>
        /// Null when the slot or its body is missing or the body has no V1WeaponController.
        /// </summary>
        protected static V1WeaponController Ctrl(GenericSkill slot)
        {
            if (!slot || !slot.characterBody) return null;
            return slot.characterBody.GetComponent<V1WeaponController>();
        }

        protected static void ShowPool(GenericSkill slot, V1WeaponController ctrl, WeaponCharges.Pool? pool, float? cost = null)
        {
            // A weapon without a pool shows as fully stocked, with no recharge in progress.
            if (pool == null)
            {
                slot.stock = slot.maxStock;
                slot.rechargeStopwatch = 0f;
                return;
            }
            var kind = pool.Value;
            var charges = ctrl.charges;
            float unit = cost ?? charges.Unit(kind);
            // The small epsilon stops float error from dropping a stock; a pool at 2.99995 with
            // unit 1 still shows 3.
            int stock = Mathf.Min(Mathf.FloorToInt((charges.Value(kind) + 1e-4f) / unit), slot.maxStock);
            slot.stock = stock;
            // Recalculates the slot once its stored interval no longer matches the computed one,
            // so the stopwatch below uses a current interval.
            if (Mathf.Abs(slot.GetFinalRechargeInterval() - slot.CalculateFinalRechargeInterval()) > 1e-3f)
                slot.RecalculateValues();
            if (stock >= slot.maxStock)
            {
                slot.rechargeStopwatch = 0f;
                return;
            }
            // full is the seconds needed to refill one cost-sized unit; remaining is the part of
            // that not yet refilled.
            float full = charges.SecondsPerUnit(kind) * unit / charges.Unit(kind);
            float remaining = (1f - Mathf.Repeat(charges.Value(kind), unit) / unit) * full;
            // For example, unit 1, value 1.25 and 2 seconds per unit give remaining 0.75*2 = 1.5,
            // so with a 2-second interval the stopwatch is set to 0.5.
            slot.rechargeStopwatch = slot.GetFinalRechargeInterval() - remaining;
        }
    }

    public class V1WeaponSkillDef : V1DynamicSkillDef
    {
        private WeaponDef Resolve(GenericSkill slot)
        {
            return Ctrl(slot)?.active;
        }

        public override Sprite GetCurrentIcon(GenericSkill skillSlot)
        {
            return Resolve(skillSlot)?.icon ?? icon;
        }

        public override string GetCurrentNameToken(GenericSkill skillSlot)
        {
            return Resolve(skillSlot)?.nameToken ?? skillNameToken;
        }

        public override string GetCurrentDescriptionToken(GenericSkill skillSlot)
        {
            return Resolve(skillSlot)?.descToken ?? skillDescriptionToken;
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = Resolve(skillSlot);
            // The Jackhammer can fire while gunReady is false.
            bool gunReady = ctrl && (ctrl.gunReady || (w != null && w.type == WeaponType.Jackhammer));
            // Without a controller the primary counts as ready.
            return !ctrl || (gunReady && ctrl.CanFirePrimary(w));
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            var slot = skillSlot;
            return IsReady(slot)
                && slot.stateMachine
                && !slot.stateMachine.HasPendingState()
                && slot.stateMachine.CanInterruptState(interruptPriority);
        }

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            // Falls back to Idle when there is no active weapon or primary state, and sets the
            // activating slot on states that accept it.
            var state = Resolve(skillSlot)?.primaryState?.Invoke() ?? new EntityStates.Idle();
            if (state is ISkillState ss) ss.activatorSkillSlot = skillSlot;
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            // Stock is not changed here; OnFixedUpdate sets it from the pool each tick.
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (skillSlot.characterBody)
                skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public override int GetMaxStock(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = Resolve(skillSlot);
            return ctrl && w != null && w.primaryPool.HasValue
                ? ctrl.charges.MaxStock(w.primaryPool.Value) : 1;
        }

        public override float GetRechargeInterval(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = Resolve(skillSlot);
            return ctrl && w != null && w.primaryPool.HasValue
                ? ctrl.charges.BaseSecondsPerUnit(w.primaryPool.Value) : 0f;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            var ctrl = Ctrl(skillSlot);
            // Only the body's primary slot mirrors the pool.
            if (!ctrl || skillSlot != ctrl.skillLocator.primary) return;
            var w = Resolve(skillSlot);
            // Recalculates when the active weapon's pool size differs from the slot's max stock.
            if (skillSlot.maxStock != GetMaxStock(skillSlot)) skillSlot.RecalculateValues();
            ShowPool(skillSlot, ctrl, w?.primaryPool);
        }
    }

    public class V1AltFireSkillDef : V1DynamicSkillDef
    {
        /// <summary>
        /// Decides whether the alternate fire also needs gunReady; a missing weapon always waits.
        /// </summary>
        public static bool AltWaitsForGun(WeaponDef w)
        {
            if (w == null) return true;
            switch (w.type)
            {
                case WeaponType.Shotgun: return w.variant != WeaponVariant.Blue;
                case WeaponType.Jackhammer: return true;
                case WeaponType.Revolver: case WeaponType.SlabRevolver: return w.variant == WeaponVariant.Blue;
                default: return false;
            }
        }

        private static WeaponDef Active(GenericSkill slot) { return Ctrl(slot)?.active; }

        public override Sprite GetCurrentIcon(GenericSkill skillSlot)
        {
            return Active(skillSlot)?.altIcon ?? icon;
        }

        public override string GetCurrentNameToken(GenericSkill skillSlot)
        {
            return Active(skillSlot)?.altNameToken ?? skillNameToken;
        }

        public override string GetCurrentDescriptionToken(GenericSkill skillSlot)
        {
            return Active(skillSlot)?.altDescToken ?? skillDescriptionToken;
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            // Unlike the primary, the alternate fire is never ready without a controller.
            return ctrl && (ctrl.gunReady || !AltWaitsForGun(ctrl.active)) && ctrl.CanFireAlt(ctrl.active);
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            var slot = skillSlot;
            return IsReady(slot)
                && slot.stateMachine
                && !slot.stateMachine.HasPendingState()
                && slot.stateMachine.CanInterruptState(interruptPriority);
        }

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = Active(skillSlot)?.altState?.Invoke() ?? new EntityStates.Idle();
            if (state is ISkillState ss) ss.activatorSkillSlot = skillSlot;
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (skillSlot.characterBody)
                skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public override int GetMaxStock(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = ctrl ? ctrl.active : null;
            if (w == null || w.altPool == null) return 1;
            // With a cost, stock is how many costs fit in the pool's maximum, less bonusAltStock,
            // and at least 1; for example, max 3, cost 1.5 and bonus 1 give max(1, 2-1) = 1.
            if (w.altCost != null)
                return Mathf.Max(1, Mathf.FloorToInt(ctrl.charges.Max(w.altPool.Value) / w.altCost.Value + 1e-4f)
                    - ctrl.charges.bonusAltStock);
            return ctrl.charges.MaxStock(w.altPool.Value) - ctrl.charges.bonusAltStock;
        }

        public override float GetRechargeInterval(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = ctrl ? ctrl.active : null;
            // A cost scales the per-unit time; for example, 2 seconds per unit, unit 1 and cost
            // 1.5 give 3 seconds.
            return w != null && w.altPool != null
                ? ctrl.charges.BaseSecondsPerUnit(w.altPool.Value) * (w.altCost != null ? w.altCost.Value / ctrl.charges.Unit(w.altPool.Value) : 1f) : 0f;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            var ctrl = Ctrl(skillSlot);
            if (!ctrl) return;
            // The slot's body bonus is added back before comparing, because GetMaxStock subtracted
            // bonusAltStock.
            if (skillSlot.maxStock != GetMaxStock(skillSlot) + skillSlot.bonusStockFromBody)
                skillSlot.RecalculateValues();
            ShowPool(skillSlot, ctrl, ctrl.active?.altPool, ctrl.active?.altCost);
        }
    }

    /// <summary>
    /// Dash stock mirrors V1Motor stamina at 100 stamina per charge, and the skill slot's cooldown
    /// scale drives the motor's regeneration.
    /// </summary>
    public class V1DashSkillDef : SkillDef
    {
        private static V1Motor Motor(GenericSkill slot)
        {
            if (!slot || !slot.characterBody) return null;
            return slot.characterBody.GetComponent<V1Motor>();
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            var m = Motor(skillSlot);
            return m && m.CanDash;
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            var slot = skillSlot;
            return IsReady(slot)
                && slot.stateMachine
                && !slot.stateMachine.HasPendingState();
        }

        public override float GetRechargeInterval(GenericSkill skillSlot)
        {
            return 1.4285715f;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            var motor = Motor(skillSlot);
            if (!motor) return;
            motor.staminaMax = 100f * skillSlot.maxStock;
            // Lower cooldown scale means faster regeneration, limited to 20 times at a scale of
            // 0.05.
            motor.staminaRegenMultiplier = 1f / Mathf.Max(skillSlot.cooldownScale, 0.05f);
            int stock = Mathf.Min(Mathf.FloorToInt(motor.stamina / 100f + 0.001f), skillSlot.maxStock);
            skillSlot.stock = stock;
            float remaining = Mathf.Repeat(motor.stamina, 100f) / 100f;
            // For example, 150 stamina with max stock 2 gives stock 1 and a stopwatch at half the
            // recharge interval.
            skillSlot.rechargeStopwatch = stock >= skillSlot.maxStock ? 0f : remaining * skillSlot.CalculateFinalRechargeInterval();
        }
    }
}
