using RoR2;
using RoR2.Skills;
using ROUK.Common;
using ROUK.Movement;
using UnityEngine;

namespace ROUK.Weapons;

// Utility button dash: each stock is 100 stamina of the motor, and the skill's
// stock and recharge bar mirror the motor's stamina.
public class V1DashSkillDef : SkillDef
{
    /// <summary>
    /// Null when the slot has no body or the body has no V1Motor.
    /// </summary>
    private static V1Motor Motor(GenericSkill slot)
    {
        if (!slot || !slot.characterBody) return null;
        return slot.characterBody.GetComponent<V1Motor>();
    }

    public override bool IsReady(GenericSkill skillSlot)
    {
        V1Motor motor = Motor(skillSlot);
        return motor && motor.CanDash;
    }

    /// <summary>
    /// Unlike alt fire, there is no interrupt-priority check.
    /// </summary>
    public override bool CanExecute(GenericSkill skillSlot)
        => IsReady(skillSlot) && skillSlot.stateMachine
        && !skillSlot.stateMachine.HasPendingState();

    /// <summary>
    /// Fixed base interval; cooldown scaling and flat reduction apply on top of it.
    /// </summary>
    public override float GetRechargeInterval(GenericSkill skillSlot) => 1.4285715f;

    public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
    {
        V1Motor motor = Motor(skillSlot);
        if (!motor) return;
        // The stamina ceiling follows the skill's max stock, and the regen follows its cooldown scaling.
        motor.staminaMax = V1Motor.StaminaPerDash * skillSlot.maxStock;
        motor.staminaRegenMultiplier = ItemCompat.RegenMultiplier(
            GetRechargeInterval(skillSlot), skillSlot.cooldownScale, skillSlot.flatCooldownReduction);
        // Stock is the whole charges of stamina held; the stopwatch shows the
        // fraction of the current charge already filled.
        int whole = Mathf.Min(Mathf.FloorToInt(motor.stamina / V1Motor.StaminaPerDash + 0.001f), skillSlot.maxStock);
        // Example: 250 stamina with max stock 3 gives stock 2 and a stopwatch at half the
        // interval; the 0.001 lets 199.95 count as 2 whole charges.
        skillSlot.stock = whole;
        float fraction = Mathf.Repeat(motor.stamina, V1Motor.StaminaPerDash) / V1Motor.StaminaPerDash;
        // At full stock the stopwatch is held at zero.
        skillSlot.rechargeStopwatch = whole >= skillSlot.maxStock ? 0f : fraction * skillSlot.CalculateFinalRechargeInterval();
    }
}
