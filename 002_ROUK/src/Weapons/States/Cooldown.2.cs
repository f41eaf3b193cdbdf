using EntityStates;
using RoR2;

namespace ROUK.Weapons.States
{
	// Shared end-of-action wait for the V1 weapon family: holds for `duration` (scaled down by
	// attack speed) and then returns to idle.
	public class Cooldown : V1WeaponState
	{
		public float duration = 0.3f;

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Wait shrinks with attack speed: 0.3 s at attack speed 2 is 0.15 s. Only the
			// authority leaves the state.
			if (isAuthority && fixedAge >= duration / attackSpeedStat)
				outer.SetNextStateToMain();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
	}
}
