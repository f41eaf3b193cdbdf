/*
 * On the authority only, this sets the V1Motor's dash input flag and returns straight to the main
 * state. Remote copies do nothing, and any interrupt can preempt it.
 */
using EntityStates;
using ROUK.Movement;
using ROUK.Visuals;
using UnityEngine;

namespace ROUK.States {
  /// <summary>Dash skill state: flags a dash on the motor and returns to the main
  /// state.</summary>
  public class DashState : BaseSkillState {
    public override void OnEnter() {
      base.OnEnter();
      if (!isAuthority) return;

      var motor = GetComponent<V1Motor>();
      if (motor) motor.inputDash = true;

      outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
  }
}
