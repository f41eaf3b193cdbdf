/*
 * Holds the weapon for a delay shortened by attack speed, then returns to the main state;
 * skill-priority interrupts can end it early.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace ROUK.Weapons.States
{
    public class Cooldown : V1WeaponState
    {
        public float duration = 0.3f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority)
            {
                // Only the authority switches state; at attack speed 1.5, the default 0.3 seconds
                // ends after 0.2.
                if (base.fixedAge >= duration / attackSpeedStat)
                {
                    this.outer.SetNextStateToMain();
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
