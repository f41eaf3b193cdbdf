/*
 * A single-shot base state: duration is BaseDuration / attack speed, OnFireEffects runs on every
 * instance, and only the authority delays the weapons and calls OnFire, then returns to main once
 * the duration has passed.
 */
using EntityStates;

namespace ROUK.Weapons.States;

public abstract class V1FireState : V1WeaponState
{
    protected float duration;

    protected abstract float BaseDuration { get; }

    protected abstract void OnFire();

    public override void OnEnter()
    {
        base.OnEnter();
        duration = BaseDuration / attackSpeedStat;
        OnFireEffects();
        if (isAuthority)
        {
            weapons?.Delay(duration);
            OnFire();
        }
        // This runs on every instance, not only the authority.
        weapons?.NotifyPrimaryFired();
    }

    protected virtual void OnFireEffects()
    {
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= duration)
            outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority()
    {
        // Anything can interrupt during the last 10 %: with a duration of 0.5 s, that is from 0.45
        // s on.
        return fixedAge >= duration * 0.9f ? InterruptPriority.Any : InterruptPriority.Skill;
    }
}
