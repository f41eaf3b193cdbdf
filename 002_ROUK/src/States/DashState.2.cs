/*
 * Runs only on the authority: it flags a dash on the body's V1Motor, if one exists, and returns
 * the machine to its main state on the same entry.
 */
using EntityStates;
using RoR2;

namespace ROUK.States
{
    public class DashState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();

            if (!isAuthority)
                return;

            Movement.V1Motor v1 = GetComponent<Movement.V1Motor>();
            if (v1)
                v1.inputDash = true;

            outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
