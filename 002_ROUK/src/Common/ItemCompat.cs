using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Weapons;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Common
{
    /// <summary>The vanilla items the mod's weapons and movement respond to: barrier on recharge, luminous
    /// stacks from alt fire, Behemoth's blast radius, cooldown items on the charge pools, and restocks.</summary>
    internal static class ItemCompat
    {
        // Reserved in Init.
        public static DamageAPI.ModdedDamageType CoinShot;
        public static DamageAPI.ModdedDamageType CoinPunch;
        public static DamageAPI.ModdedDamageType Punch;
        public static DamageAPI.ModdedDamageType Drill;
        public static DamageAPI.ModdedDamageType DrillPunch;

        /// <summary>Barrier on recharge: 1% of max health (+0.25% per extra stack) for each second of the
        /// charge's base recharge time, for every restock.</summary>
        public static void SkillRecharged(CharacterBody body, float baseSeconds, int restocks)
        {
            // Only the body with effective authority adds the barrier. Nothing is added when the
            // charge has no base recharge time.
            if (!body || !body.inventory || !body.healthComponent || !body.hasEffectiveAuthority || baseSeconds <= 0f) return;
            int count = body.inventory.GetItemCountEffective(DLC3Content.Items.BarrierOnCooldown);
            if (count <= 0) return;
            if (CharacterBody.CommonAssets.barrierOnCooldownPrefab)
                EffectManager.SimpleEffect(CharacterBody.CommonAssets.barrierOnCooldownPrefab, body.corePosition, Quaternion.identity, true);
            // Each stack gives 1% of max health, plus 0.25% for every stack past the first, per
            // second of base recharge. With three stacks, 200 max health and a 4 s base, that is
            // 0.015 × 200 × 4 = 12 barrier, multiplied by restocks below.
            float barrier = body.maxHealth * (0.01f + 0.0025f * (count - 1)) * baseSeconds;
            body.healthComponent.AddBarrierAuthority(barrier * restocks);
        }

        /// <summary>Gives a body carrying the item one more luminous stack when a weapon with a luminous
        /// variant fires its alt. A client asks the server for it.</summary>
        public static void AltFired(CharacterBody body, WeaponDef w)
        {
            if (!body || w == null || !ChargesLuminous(w)) return;
            if (!body.inventory || body.inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage) <= 0) return;
            // On the server the stack is added directly. A client with no network identity gets
            // nothing.
            if (NetworkServer.active) body.AddIncreasePrimaryDamageStack();
            else if (body.networkIdentity) NetMessages.Send(new ServerLuminousCharge { body = body.networkIdentity.netId }, true);
        }

        /// <summary>The weapons with a luminous variant: not the railcannon, nor the standard or red
        /// rocket launcher.</summary>
        public static bool ChargesLuminous(WeaponDef w)
            => w.type != WeaponType.Railcannon
            && !(w.type == WeaponType.RocketLauncher && (w.variant == WeaponVariant.Blue || w.variant == WeaponVariant.Red));

        /// <summary>The extra blast radius from Behemoth, in metres on top of the authored size.</summary>
        public static float ExplosionBonus(CharacterBody body)
        {
            int count = body && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.Behemoth) : 0;
            // One stack adds 4 m and two stacks add 6.5 m.
            return count > 0 ? 1.5f + 2.5f * count : 0f;
        }

        public static void Init()
        {
            CoinShot = DamageAPI.ReserveDamageType();
            CoinPunch = DamageAPI.ReserveDamageType();
            Punch = DamageAPI.ReserveDamageType();
            Drill = DamageAPI.ReserveDamageType();
            DrillPunch = DamageAPI.ReserveDamageType();

            // The two restock paths: an ammo pack gives one charge back, a reset refills everything.
            On.RoR2.GenericSkill.ApplyAmmoPack += (orig, self) => { orig(self); Restocked(self, false); };
            // orig runs first, so the skill's own restock happens before the mod's pools are
            // topped up.
            On.RoR2.GenericSkill.Reset += (orig, self) => { orig(self); Restocked(self, true); };
        }

        /// <summary>The regen speedup from a cooldown scale and flat reduction: the base time against the
        /// reduced cooldown, which is floored at 0.5 seconds and never longer than the base. 1 where there
        /// is no base time.</summary>
        public static float RegenMultiplier(float baseSeconds, float scale, float flat)
        {
            if (baseSeconds <= 0f) return 1f;
            // The reduced cooldown is floored at 0.5 s and capped at the base, so the multiplier
            // never drops below 1. For a 6 s base, scale 0.75 and flat 2: 4.5 − 2 = 2.5 s, giving
            // 2.4. For a 2 s base, scale 0.5 and flat 2: −1 is floored to 0.5 s, giving 4.
            float cooldown = Mathf.Min(baseSeconds, Mathf.Max(0.5f, baseSeconds * scale - flat));
            return cooldown > 0f ? baseSeconds / cooldown : 1f;
        }

        /// <summary>Sets each pool's regen multiplier: the railcannon from its own items, nails and saws
        /// from the primary skill, the rest from the secondary. Cooldown pools go through RegenMultiplier,
        /// ammo pools scale with the cooldown scale; 1 where the skill is missing.</summary>
        public static void ApplyCooldownItems(CharacterBody body, Weapons.WeaponCharges charges)
        {
            var loadout = body ? body.skillLocator : null;
            var primary = loadout ? loadout.primary : null;
            var secondary = loadout ? loadout.secondary : null;

            // Pool.Count is the number of Pool values, so every index of regenMultipliers is
            // written on each call.
            for (int p = 0; p < (int)Weapons.WeaponCharges.Pool.Count; p++)
            {
                var pool = (Weapons.WeaponCharges.Pool)p;
                if (pool == Weapons.WeaponCharges.Pool.Railcannon)
                {
                    charges.regenMultipliers[p] = RailcannonMultiplier(body, charges.BaseSecondsPerUnit(pool));
                    continue;
                }
                var skill = pool == Weapons.WeaponCharges.Pool.NailAmmo || pool == Weapons.WeaponCharges.Pool.Saws ? primary : secondary;
                if (!skill) { charges.regenMultipliers[p] = 1f; continue; }
                // Ammo pools ignore the flat reduction. The 0.05 floor caps their speedup at 20×,
                // and a scale of 0.5 doubles regen.
                charges.regenMultipliers[p] = Weapons.WeaponCharges.IsCooldown(pool)
                    ? RegenMultiplier(charges.BaseSecondsPerUnit(pool), skill.cooldownScale, skill.flatCooldownReduction)
                    : 1f / Mathf.Max(skill.cooldownScale, 0.05f);
            }
        }

        /// <summary>The railcannon's regen multiplier: Alien Head scales its cooldown by 0.75 per stack, the
        /// half-attack-speed item by 0.5 per stack, and Old Lunar Coin takes a flat 2 seconds off plus one
        /// more per extra stack.</summary>
        private static float RailcannonMultiplier(CharacterBody body, float baseSeconds)
        {
            var inv = body ? body.inventory : null;
            if (!inv) return 1f;
            int alien = inv.GetItemCountEffective(RoR2Content.Items.AlienHead);
            int half = inv.GetItemCountEffective(DLC1Content.Items.HalfAttackSpeedHalfCooldowns);
            int coin = inv.GetItemCountEffective(RoR2Content.Items.LunarBadLuck);
            // Two Alien Heads and one half-cooldown item give 0.5625 × 0.5 ≈ 0.28. Three coins
            // give a flat 4 seconds.
            float scale = Mathf.Pow(0.75f, alien) * Mathf.Pow(0.5f, half);
            float flat = coin > 0 ? 2f + (coin - 1) : 0f;
            return RegenMultiplier(baseSeconds, scale, flat);
        }

        private static void Restocked(GenericSkill skill, bool full)
        {
            var body = skill ? skill.characterBody : null;
            // Only the authority changes pools and stamina.
            if (!body || !body.hasEffectiveAuthority || !body.skillLocator) return;
            // A secondary restock refills the alt pools that run on a cooldown; a utility one gives stamina back.
            if (skill == body.skillLocator.secondary)
            {
                var ctl = body.GetComponent<Weapons.V1WeaponController>();
                if (ctl != null)
                {
                    for (int p = 0; p < (int)Weapons.WeaponCharges.Pool.Count; p++)
                    {
                        var pool = (Weapons.WeaponCharges.Pool)p;
                        if (!Weapons.WeaponCharges.IsAltPool(pool) || !Weapons.WeaponCharges.IsCooldown(pool)) continue;
                        // A reset fills the pool, an ammo pack gives one charge.
                        ctl.charges.Restock(pool, full ? ctl.charges.MaxStock(pool) : 1);
                    }
                    // Returning here keeps a skill that is both secondary and utility from also
                    // getting stamina. Without the controller, control falls through to the
                    // utility check.
                    return;
                }
            }
            if (skill == body.skillLocator.utility)
            {
                var motor = body.GetComponent<Movement.V1Motor>();
                if (motor != null)
                {
                    if (full) motor.FullStamina();
                    else motor.AddStamina(100f);
                }
            }
        }
    }
}
