/*
 * A base for weapon states. It caches the weapon controller and motor on entry and exposes
 * protected state (body, age, damage, crit roll, aim ray) publicly. Helpers build single bullets,
 * find muzzle and crosshair origins, add recoil and request blasts from the server. Damage always
 * goes through Coef. OnExit clears the controller's alt charge whenever any subclass state ends.
 */
using EntityStates;
using ROUK.Common;
using ROUK.Debugging;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Visuals;
using RoR2;
using UnityEngine;

namespace ROUK.Weapons.States;

public abstract class V1WeaponState : BaseSkillState
{
    public const string Muzzle = "MuzzleRight";
    public const string MuzzleLeft = "MuzzleLeft";

    protected V1WeaponController weapons;
    protected V1Motor v1;

    public override void OnEnter()
    {
        base.OnEnter();
        weapons = GetComponent<V1WeaponController>();
        v1 = GetComponent<V1Motor>();
    }

    public CharacterBody Body => characterBody;

    public float Age => fixedAge;

    public GameObject Go => gameObject;

    public float DamageStat => damageStat;

    public bool Crit() => RollCrit();

    public Ray AimRayPublic() => GetAimRay();

    /// <summary>
    /// For example, damageStat 12, coefficient 2.5 and a DamageScale of 1 give 30.
    /// </summary>
    public float Coef(float coefficient) => damageStat * coefficient * V1Config.DamageScale.Value;

    protected static float K => V1Motor.Scale;

    protected BulletAttack MakeBullet(Ray ray, float coefficient, GameObject tracer, GameObject hitEffect)
    {
        // The bullet is a single shot with no spread and no falloff, reaching 1000 units with a
        // 0.3 radius. Its crit is rolled here, separately from any other roll in the state.
        return new BulletAttack
        {
            owner = gameObject,
            weapon = gameObject,
            origin = ray.origin,
            aimVector = ray.direction,
            damage = Coef(coefficient),
            isCrit = RollCrit(),
            force = 200f,
            procCoefficient = 1f,
            damageType = DT.Primary,
            falloffModel = BulletAttack.FalloffModel.None,
            tracerEffectPrefab = tracer,
            hitEffectPrefab = hitEffect,
            muzzleName = Muzzle,
            maxDistance = 1000f,
            radius = 0.3f,
            smartCollision = true,
            bulletCount = 1u,
            minSpread = 0f,
            maxSpread = 0f
        };
    }

    // only world geometry stops the bullet
    protected static void MakePiercing(BulletAttack bullet)
    {
        bullet.stopperMask = LayerIndex.world.mask;
    }

    protected Vector3 MuzzlePosition()
    {
        ChildLocator locator = GetModelChildLocator();
        Transform muzzle = locator ? locator.FindChild(Muzzle) : null;
        // With no model or no muzzle child, the aim ray's origin stands in.
        if (!muzzle)
            return GetAimRay().origin;
        return muzzle.position;
    }

    // the rendered first-person muzzle tip on the owner's client, else the model's muzzle
    protected Vector3 GunMuzzle()
    {
        V1FirstPerson first = GetComponent<V1FirstPerson>();
        Vector3 tip;
        // Non-authority instances, and failed TryMuzzle calls, fall back to the model's muzzle.
        if (isAuthority && first && first.viewModel && first.viewModel.TryMuzzle(out tip))
            return tip;
        return MuzzlePosition();
    }

    protected void Muzzleflash(GameObject prefab)
    {
        if (prefab)
            EffectManager.SimpleMuzzleFlash(prefab, gameObject, Muzzle, false);
    }

    protected void Recoil(float amount)
    {
        // For example, an amount of 1 gives vertical values of -0.6 and -0.9 and horizontal values
        // of ±0.2.
        AddRecoil(-0.6f * amount, -0.9f * amount, -0.2f * amount, 0.2f * amount);
    }

    // in first person, the aim ray starts at the camera
    protected Ray CrosshairRay()
    {
        Ray aim = GetAimRay();
        if (!isAuthority)
            return aim;

        foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
        {
            // Only the origin moves to the scene camera; the aim direction is kept, and any rig
            // that doesn't target this object or isn't in first person is skipped.
            if (rig && rig.target == gameObject && rig.sceneCam && V1ViewModel.IsFirstPerson(rig, gameObject))
                return new Ray(rig.sceneCam.transform.position, aim.direction);
        }
        return aim;
    }

    /// <summary>
    /// The debug flag counts as held even without an input bank, since the &amp;&amp; binds before
    /// the ||.
    /// </summary>
    protected bool PrimaryDown => inputBank && inputBank.skill1.down || DebugTools.holdPrimary;

    protected bool SecondaryDown => inputBank && inputBank.skill2.down || DebugTools.holdSecondary;

    internal void BlastAt(Vector3 position, float radius, float coefficient, byte effect, float force)
    {
        // A fixed form of Blast: generic damage, no falloff, proc 1, and the blast does hurt this
        // character.
        Blast(position, radius, coefficient, effect, force, DamageType.Generic, false, true, 1f);
    }

    protected void Blast(Vector3 position, float radius, float coefficient, byte effect, float force = 1000f,
        DamageType type = DamageType.Generic, bool falloff = false, bool hurtsSelf = false, float proc = 1f)
    {
        // The self-hit is applied locally on the authority, before the blast request is sent.
        if (hurtsSelf && isAuthority)
            V1Explosions.HitSelf(v1, position, radius, false);

        // Damage and crit are decided here and sent with the request; effectScale is set to the
        // radius, so the effect size follows the blast size.
        NetMessages.Send(new ServerBlast
        {
            attacker = characterBody.networkIdentity.netId,
            position = position,
            radius = radius,
            damage = Coef(coefficient),
            crit = RollCrit(),
            force = force,
            procCoefficient = proc,
            damageType = (uint)type,
            effect = effect,
            effectScale = radius,
            falloff = falloff
        }, true);
    }

    public override void OnExit()
    {
        // The alt charge is cleared on every exit, whichever state is leaving.
        if (weapons)
            weapons.altCharge = 0f;
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority()
    {
        return InterruptPriority.Skill;
    }
}
