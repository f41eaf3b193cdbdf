/*
 * Skill definitions that read their icon, name, readiness, next state and stock from the body's
 * V1WeaponController each time they are asked, so one skill follows whichever gun is current.
 * ShowPool turns a charge pool's fractional value into GenericSkill stock and a recharge
 * stopwatch, so the HUD shows the pool. V1WeaponSkillDef calls it every fixed update for the
 * primary slot, and with no controller every member falls back to the skill's own fields.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ROUK.Weapons
{
    /// <summary>A skill whose content depends on the body's V1WeaponController, not its prefab.</summary>
    public abstract class V1DynamicSkillDef : SkillDef
    {
        protected static V1WeaponController Ctrl(GenericSkill slot)
        {
            // Null when the slot or body is missing, or the body has no V1WeaponController.
            if (!slot || !slot.characterBody) return null;
            return slot.characterBody.GetComponent<V1WeaponController>();
        }

        /// <summary>Shows a charge pool as the slot's stock and recharge; no pool shows a full slot.</summary>
        protected static void ShowPool(GenericSkill slot, V1WeaponController ctrl, WeaponCharges.Pool? pool, float? cost = null)
        {
            if (!pool.HasValue)
            {
                slot.stock = slot.maxStock;
                slot.rechargeStopwatch = 0f;
                return;
            }
            var p = pool.Value;
            var charges = ctrl.charges;
            float unit = cost ?? charges.Unit(p);
            // The small epsilon keeps a value a hair below a whole unit from losing a charge, so
            // 2.99995 with unit 1 shows 3. Stock is capped at maxStock.
            int stock = Mathf.Min(Mathf.FloorToInt((charges.Value(p) + 0.0001f) / unit), slot.maxStock);
            slot.stock = stock;
            // Values are recalculated when the cached recharge interval no longer matches the
            // computed one.
            if (Mathf.Abs(slot.GetFinalRechargeInterval() - slot.CalculateFinalRechargeInterval()) > 0.001f) slot.RecalculateValues();
            if (stock >= slot.maxStock)
            {
                slot.rechargeStopwatch = 0f;
                return;
            }
            // The pool's time per base unit is scaled by cost over base unit. At 1.5 s per unit
            // with cost 2 and base unit 1, one shot takes 3 s. With value 3.5, Repeat gives 1.5,
            // so 0.25 of the shot remains, which is 0.75 s, and the stopwatch is set to interval
            // minus 0.75.
            float secondsPerShot = charges.SecondsPerUnit(p) * unit / charges.Unit(p);
            float remaining = (1f - Mathf.Repeat(charges.Value(p), unit) / unit) * secondsPerShot;
            slot.rechargeStopwatch = slot.GetFinalRechargeInterval() - remaining;
        }
    }

    /// <summary>The primary skill, showing and firing the gun currently equipped.
    /// <para>For a player it asks the body's V1WeaponController, which holds the current gun.</para>
    /// <para>For any other body it answers from the skill's own fields.</para>
    /// </summary>
    public class V1WeaponSkillDef : V1DynamicSkillDef
    {
        WeaponDef Resolve(GenericSkill slot)
        {
            var ctrl = Ctrl(slot);
            return ctrl ? ctrl.active : null; // null off a player body: everything below takes the skill's own fields
        }

        public override Sprite GetCurrentIcon(GenericSkill skillSlot) => Resolve(skillSlot)?.icon ?? icon;
        public override string GetCurrentNameToken(GenericSkill skillSlot) => Resolve(skillSlot)?.nameToken ?? skillNameToken;
        public override string GetCurrentDescriptionToken(GenericSkill skillSlot) => Resolve(skillSlot)?.descToken ?? skillDescriptionToken;

        public override bool IsReady(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = Resolve(skillSlot);
            // The Jackhammer skips the controller's gunReady check.
            bool gunReady = ctrl && (ctrl.gunReady || (w != null && w.type == WeaponType.Jackhammer));
            return !ctrl || (gunReady && ctrl.CanFirePrimary(w)); // Ctrl empty: always ready
        }

        /// <summary>
        /// Execution also needs no pending state and a current state this skill may interrupt.
        /// </summary>
        public override bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
            && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        protected override EntityStates.EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            // Idle when there is no gun or the gun has no state factory. Skill states are told
            // their activating slot.
            var state = Resolve(skillSlot)?.primaryState?.Invoke() ?? new EntityStates.Idle();
            if (state is EntityStates.ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            // Stock is not deducted here; ShowPool sets it from the pool each fixed update.
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public override int GetMaxStock(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = Resolve(skillSlot);
            // Without a pool the slot holds one stock.
            return ctrl && w != null && w.primaryPool.HasValue ? ctrl.charges.MaxStock(w.primaryPool.Value) : 1;
        }

        public override float GetRechargeInterval(GenericSkill skillSlot)
        {
            var ctrl = Ctrl(skillSlot);
            var w = Resolve(skillSlot);
            // No pool means no recharge interval.
            return ctrl && w != null && w.primaryPool.HasValue ? ctrl.charges.BaseSecondsPerUnit(w.primaryPool.Value) : 0f;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            var ctrl = Ctrl(skillSlot);
            // Only the body's own primary slot is driven.
            if (!ctrl || skillSlot != ctrl.skillLocator.primary) return;
            var w = Resolve(skillSlot);
            if (skillSlot.maxStock != GetMaxStock(skillSlot)) skillSlot.RecalculateValues(); // the gun changed: its max stock moved
            ShowPool(skillSlot, ctrl, w != null ? w.primaryPool : (WeaponCharges.Pool?)null);
        }
    }
}
