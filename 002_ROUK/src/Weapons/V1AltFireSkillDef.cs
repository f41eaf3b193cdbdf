using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ROUK.Weapons;

// Secondary skill driven by the active weapon's alt fire: its stock and recharge
// mirror the weapon's alt pool.
public class V1AltFireSkillDef : V1DynamicSkillDef
{
    // Whether alt fire has to wait for the weapon's fire delay to pass.
    public static bool AltWaitsForGun(WeaponDef w)
    {
        // With no weapon, alt fire is treated as waiting for the gun.
        if (w == null) return true;
        switch (w.type)
        {
            // Only the shotgun's first variant (value 0) may alt-fire inside the fire delay.
            case WeaponType.Shotgun: return w.variant != WeaponVariant.Blue;
            case WeaponType.Jackhammer: return true;
            case WeaponType.Revolver:
            case WeaponType.SlabRevolver:
                return w.variant == WeaponVariant.Blue;
            default: return false;
        }
    }
    /// <summary>
    /// Null when the slot has no controller or the controller has no active weapon.
    /// </summary>
    private static WeaponDef Active(GenericSkill slot) => Ctrl(slot)?.active;

    /// <summary>
    /// Each getter falls back to the skill def's own icon or token when no weapon is active.
    /// </summary>
    public override Sprite GetCurrentIcon(GenericSkill skillSlot) => Active(skillSlot)?.altIcon ?? icon;
    public override string GetCurrentNameToken(GenericSkill skillSlot) => Active(skillSlot)?.altNameToken ?? skillNameToken;
    public override string GetCurrentDescriptionToken(GenericSkill skillSlot) => Active(skillSlot)?.altDescToken ?? skillDescriptionToken;

    // alt-gun blocker, ready-for-alt, and enough pool to charge the button.
    public override bool IsReady(GenericSkill skillSlot)
    {
        V1WeaponController ctrl = Ctrl(skillSlot);
        // gunReady only matters for weapons whose alt fire waits for the gun.
        return ctrl && (ctrl.gunReady || !AltWaitsForGun(ctrl.active)) && ctrl.CanFireAlt(ctrl.active);
    }

    public override bool CanExecute(GenericSkill skillSlot)
        => IsReady(skillSlot) && skillSlot.stateMachine
        && !skillSlot.stateMachine.HasPendingState()
        && skillSlot.stateMachine.CanInterruptState(interruptPriority);

    protected override EntityState InstantiateNextState(GenericSkill skillSlot)
    {
        // A weapon without an alt state yields Idle, so the state machine never receives null.
        EntityState state = Active(skillSlot)?.altState?.Invoke() ?? new Idle();
        if (state is ISkillState skill) skill.activatorSkillSlot = skillSlot;
        return state;
    }

    public override void OnExecute(GenericSkill skillSlot)
    {
        // The base method is not called, so this does not deduct stock itself.
        skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
        if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
    }

    public override int GetMaxStock(GenericSkill skillSlot)
    {
        V1WeaponController ctrl = Ctrl(skillSlot);
        WeaponDef weapon = ctrl ? ctrl.active : null;
        // No weapon or no alt pool shows a single stock.
        if (weapon == null || weapon.altPool == null) return 1;
        // bonusAltStock mirrors the slot's bonusStockFromBody, which the slot adds back on top, so
        // the shown max ends up equal to the pool's.
        if (weapon.altCost == null) return ctrl.charges.MaxStock(weapon.altPool.Value) - ctrl.charges.bonusAltStock;
        // Example: pool max 3, cost 1 gives 3 fires; the 0.0001 keeps a quotient of 2.9999 from
        // flooring to 2.
        return Mathf.Max(1, Mathf.FloorToInt(
            ctrl.charges.Max(weapon.altPool.Value) / weapon.altCost.Value + 0.0001f) - ctrl.charges.bonusAltStock);
    }

    // One button, one fire: the full recharge cycle is one fire's worth of the pool.
    public override float GetRechargeInterval(GenericSkill skillSlot)
    {
        V1WeaponController ctrl = Ctrl(skillSlot);
        WeaponDef weapon = ctrl ? ctrl.active : null;
        if (weapon == null || weapon.altPool == null) return 0f;
        // Seconds per unit times units per fire; e.g. 2 s per unit, cost 0.5 and unit 1 gives 1 s.
        // Without a cost, one fire is one unit.
        return ctrl.charges.BaseSecondsPerUnit(weapon.altPool.Value)
               * (weapon.altCost != null ? weapon.altCost.Value / ctrl.charges.Unit(weapon.altPool.Value) : 1f);
    }

    public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
    {
        V1WeaponController ctrl = Ctrl(skillSlot);
        if (!ctrl) return;
        // Re-sync the displayed stock when the weapon's cap or the body's bonus stock changes.
        if (skillSlot.maxStock != GetMaxStock(skillSlot) + skillSlot.bonusStockFromBody) skillSlot.RecalculateValues();
        ShowPool(skillSlot, ctrl, ctrl.active?.altPool, ctrl.active?.altCost);
    }
}
