using UnityEngine;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Projectiles;

namespace ROUK.Weapons.States
{
    public static class NailgunStates
    {
        /// <summary>
        /// Damage coefficients, scaled through Coef when fired. SuperSawDamage is used for the
        /// Overheat saw.
        /// </summary>
        public const float NailDamage = 0.25f;
        public const float SawbladeDamage = 0.4f, SuperSawDamage = 8f;

        /// <summary>Fire interval in clips per second (higher = faster; default reset = 100).</summary>
        public static float FireRate(V1WeaponController w, WeaponDef d)
        {
            // The result feeds the cooldown as value / 100 / attack speed, so at attack speed 1 a
            // return of 4 adds 0.04 s per shot.
            bool saw = d.type == WeaponType.SawbladeLauncher;
            float baseCps = saw ? 24f : 4f, h = w.nailHeat;
            // Non-Green guns ignore burnout and Heatsinks, e.g. the nailgun returns 7.5 cold and 4
            // at full heat.
            if (d.variant != WeaponVariant.Green) return baseCps + 3.5f - h * 3.5f;
            // Green in burnout returns 3 for the saw and 1.5 for the nailgun.
            if (w.nailBurnout) return saw ? 3f : baseCps - 2.5f;
            // With a Heatsink the base holds up to half heat, then rises. At full heat the saw
            // returns 24 + 32.5 = 56.5 and the nailgun 7.5.
            if (w.charges.HasUnit(WeaponCharges.Pool.Heatsinks))
                return h < 0.5f ? baseCps : baseCps + (h - 0.5f) * (saw ? 65f : 7f);
            // Green without a Heatsink returns 74 for the saw and 14 for the nailgun.
            return baseCps + (saw ? 50f : 10f);
        }

        public class Fire : V1WeaponState
        {
            /// <summary>
            /// shotSuccessfully is true after a fired shot and false after a dry one, so the
            /// last-shot sound plays only once per run dry.
            /// </summary>
            WeaponDef def; bool saw, shotSuccessfully;           // "last bullet" tracking for the 2x nail pool
            public override void OnEnter()
            {
                base.OnEnter();
                // Capture the firing mode once (M2 / heat states must not flip it live and
                // leave stranded VFX); rapid-fire only keeps going while fire is HELD.
                def = weapons ? weapons.active : null;
                saw = def != null && def.type == WeaponType.SawbladeLauncher;
                if (weapons) weapons.nailFiring = true;
            }
            public override void OnExit() { if (weapons) weapons.nailFiring = false; base.OnExit(); }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // Leaves as soon as the active weapon is no longer the one captured at entry; only
                // the authority changes state.
                if (!weapons || def == null || weapons.active != def)
                {
                    if (isAuthority) outer.SetNextStateToMain();
                    return;
                }
                // Ammo use, shots and their sounds below happen only on the authority.
                if (!isAuthority) return;
                // M2 Burnout locks rapid fire on until it wears off, even after the
                // trigger comes off, so the revved-up gun keeps shooting; the sawblade does not hold.
                bool burnoutHold = weapons.nailBurnout && !saw;
                if (!PrimaryDown && !burnoutHold) { outer.SetNextStateToMain(); return; }
                // At most three shots per step. Adding to the cooldown rather than setting it
                // carries any overshoot into the next interval.
                for (int shot = 0; shot < 3 && weapons.nailFireCooldown <= 0f; shot++)
                {
                    float rate = FireRate(weapons, def) / 100f / attackSpeedStat;
                    // The 0.005 s floor makes each pass raise the cooldown, so the loop always
                    // ends.
                    weapons.nailFireCooldown += Mathf.Max(rate, 0.005f);
                    Shoot();
                }
            }
            void Shoot()
            {
                var w = weapons; bool green = def.variant == WeaponVariant.Green, burnout = w.nailBurnout, hot = w.charges.HasUnit(WeaponCharges.Pool.Heatsinks);
                // Only the Blue variant draws ammo; other variants fire without a pool.
                if (def.variant == WeaponVariant.Blue)
                {
                    var pool = saw ? WeaponCharges.Pool.Saws : WeaponCharges.Pool.NailAmmo;
                    if (!w.charges.HasUnit(pool)) {
                        // A dry trigger still pays a full interval, so the empty sound repeats at
                        // the fire rate rather than every step.
                        w.nailFireCooldown += FireRate(w, def) / 100f / attackSpeedStat;
                        // Last shot plays once, then "NoAmmo" until the magazine has a unit again.
                        V1Sound.Play(shotSuccessfully ? "ROUK_NailLastShot" : "ROUK_NailNoAmmo", gameObject);
                        shotSuccessfully = false;
                        return;
                    }
                    w.charges.ConsumeUnit(pool);
                    // Each shot holds regen for 0.5 s. Because BlockRegen keeps the longer block,
                    // steady fire keeps the pool from refilling until 0.5 s after the last shot.
                    w.charges.BlockRegen(pool, 0.5f);
                }
                shotSuccessfully = true;
                w.NotifyPrimaryFired();
                if (saw)
                {
                    // Sawblade shot at full volume.
                    V1Sound.Play("Play_MULT_m1_sawblade_start#SawShot", gameObject);
                    // Green with a Heatsink spreads more as it heats: 0 degrees up to heat 0.25
                    // and 33.75 degrees at full heat. Green without one always uses 45.
                    float spread = green ? (hot ? Mathf.Lerp(0f, 45f, Mathf.Max(0f, w.nailHeat - 0.25f)) : 45f) : 0f;
                    // Halfway heat gives 2x. Green without a Heatsink and the other variants stay
                    // at 1x.
                    float dmg = green && hot ? Mathf.Lerp(3f, 1f, w.nailHeat) : 1f; // up to 3x damage when cold
                    FireBullet(this, V1Projectiles.saw, SawbladeDamage * dmg, spread, false);
                    // Docus: running the M1 at full speed heats the core up (1/8 per shot).
                    if (green && hot) w.nailHeat = Mathf.MoveTowards(w.nailHeat, 1f, 1f / 8f);
                    Recoil(0.6f);
                }
                else
                {
                    // Shot SFX: burnout plays at double pitch; Docus with a cold core plays quieter and lower; otherwise the default.
                    if (burnout) V1Sound.Play("Play_MULT_m1_smg_shoot", gameObject, 1f, 2f, true);
                    else if (green && !hot) V1Sound.Play("Play_MULT_m1_smg_shoot", gameObject, 1f / 2.6f, 0.75f, true);
                    else V1Sound.Play("Play_MULT_m1_smg_shoot", gameObject);
                    // For example, Green in burnout gets 40.
                    float spread = (green ? 20f : 10f) * (burnout ? 2f : 1f);
                    FireBullet(this, burnout ? V1Projectiles.nailHeated : V1Projectiles.nail, NailDamage * (burnout ? 1.5f : 1f), spread, burnout);
                    // Reuses the damage constants as recoil amounts: 0.4 in burnout, 0.25
                    // otherwise.
                    Recoil(burnout ? SawbladeDamage : NailDamage);
                }
                Muzzleflash(V1Assets.muzzleSmall, saw ? "Assets/Particles/Flashes/NailgunMuzzleFlash 3.prefab" : burnout ? "Assets/Particles/Flashes/NailgunMuzzleFlash 2.prefab" : "Assets/Particles/Flashes/NailgunMuzzleFlash.prefab");
            }
            /// <summary>
            /// Any lets any other state interrupt the rapid fire at once.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        }
        /// <summary>
        /// Whether saws are fired is taken from the active weapon at entry, not from this subclass.
        /// </summary>
        public class FireSawblade : Fire { }

        static void FireBullet(V1WeaponState state, GameObject prefab, float coefficient, float spread, bool hot)
        {
            var ray = state.AimRayPublic();
            var rot = Util.QuaternionSafeLookRotation(ray.direction);
            // Each axis gets a uniform offset of up to a third of the spread, e.g. spread 20 gives
            // up to ±6.67 degrees.
            if (spread > 0) rot *= Quaternion.Euler(Random.Range(-spread, spread) / 3f, Random.Range(-spread, spread) / 3f, 0);
            // The projectile spawns half a unit along the aim ray, with speed scaled by WorldScale
            // (200 at a scale of 1).
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = ray.origin + ray.direction * 0.5f, rotation = rot, owner = state.Go,
                damage = state.Coef(coefficient), crit = state.Crit(), force = 40f, useSpeedOverride = true, speedOverride = 200f * V1Config.WorldScale.Value,
                // Heated rounds ignite on hit.
                damageTypeOverride = hot ? new RoR2.DamageTypeCombo(RoR2.DamageType.IgniteOnHit, RoR2.DamageTypeExtended.Generic, RoR2.DamageSource.Primary) : (RoR2.DamageTypeCombo?)null,
            });
        }

        /// <summary>
        /// Alt fire: throw a magnet. Consumes one magnet per throw.
        /// </summary>
        public class ThrowMagnet : V1WeaponState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                V1Sound.Play("Play_engi_M2_throw", gameObject);
                weapons?.NotifyAltFired();
                // The sound and notification run on every client; only the authority spends the
                // magnet and spawns the projectile.
                if (!isAuthority) return;
                weapons.charges.ConsumeUnit(WeaponCharges.Pool.Magnets);
                var ray = GetAimRay();
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.magnet, position = ray.origin,
                    rotation = Util.QuaternionSafeLookRotation(ray.direction), owner = gameObject,
                    damage = 0f, useSpeedOverride = true, speedOverride = 100f * K
                });
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Docus alt fire: spend a whole Heatsink. On the nailgun the core goes over to Burnout (fast fire)
        /// that lasts until it wears off; on the sawblade a heated saw is fired. Does nothing on a cold gun.
        /// </summary>
        public class Overheat : V1WeaponState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                var w = weapons;
                var mode = w ? w.active : null;
                bool saw = mode != null && mode.type == WeaponType.SawbladeLauncher;
                // Nothing is spent when already in burnout, when below 0.1 heat or when no
                // Heatsink is available.
                if (!w || w.nailBurnout || w.nailHeat < 0.1f || !w.charges.HasUnit(WeaponCharges.Pool.Heatsinks))
                { if (isAuthority) outer.SetNextStateToMain(); return; }
                w.NotifyAltFired();
                if (saw)
                {
                    // Sawblade: a heated saw is fired.
                    V1Sound.Play("Play_MULT_m1_sawblade_start#SawShot", gameObject, 1f, 0.8f);
                    V1Sound.Play("ROUK_SawShotHeated", gameObject);
                    if (isAuthority)
                    {
                        w.charges.ConsumeUnit(WeaponCharges.Pool.Heatsinks);
                        // Set rather than added, so the heated saw replaces any pending M1
                        // interval.
                        w.nailFireCooldown = NailgunStates.FireRate(w, mode) / 100f / attackSpeedStat; // M1 must recharge before the next shot
                        NailgunStates.FireBullet(this, V1Projectiles.sawHeated, NailgunStates.SuperSawDamage, 0, true);
                        Recoil(2f);
                    }
                    Muzzleflash(V1Assets.muzzleSmall, "Assets/Particles/Flashes/NailgunMuzzleFlash 4.prefab");
                }
                else
                {
                    V1Sound.Play("Play_MULT_R_variant_activate", gameObject);
                    if (isAuthority)
                    {
                        w.charges.ConsumeUnit(WeaponCharges.Pool.Heatsinks);
                        w.nailBurnout = true;
                        // A zero cooldown lets Fire shoot on its first step, and burnout keeps
                        // Fire running without the trigger held.
                        w.nailFireCooldown = 0f;
                        outer.SetNextState(new NailgunStates.Fire());
                        // Returns early so the main state below does not replace the switch to
                        // Fire.
                        return;
                    }
                }
                if (isAuthority) outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Alt with a zapper in hand: toss one zapper ahead of you, then wait out a 0.3s cooldown.
        /// </summary>
        public class ShootZapper : V1WeaponState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                V1Sound.Play("Play_engi_M2_throw", gameObject);
                weapons?.NotifyAltFired();
                if (!isAuthority) return;
                var ray = GetAimRay();
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.zapper, position = ray.origin,
                    rotation = Util.QuaternionSafeLookRotation(ray.direction), owner = gameObject,
                    damage = damageStat, crit = RollCrit(), force = 0f
                });
                // No pool is spent here; the 0.3 s Cooldown state is what paces repeated throws.
                outer.SetNextState(new Cooldown { duration = 0.3f });
            }
        }
    }
}
