using RoR2;
using R2API;
using UnityEngine;

namespace ROUK.Common
{
    /// <summary>
    /// Item interactions: damage tags for coin hits, and the barrier that the barrier-on-cooldown
    /// item grants when one of the survivor's skills recharges.
    /// </summary>
    internal static class ItemCompat
    {
        /// <summary>Damage tag marking coin shots.</summary>
        public static DamageAPI.ModdedDamageType CoinShot;
        /// <summary>Damage tag marking coin punches.</summary>
        public static DamageAPI.ModdedDamageType CoinPunch;

        public static void SkillRecharged(CharacterBody body, float baseSeconds, int restocks)
        {
            // Only the side with authority over the body grants barrier. A zero or negative
            // cooldown grants nothing.
            if (!body || !body.inventory || !body.healthComponent || !body.hasEffectiveAuthority || baseSeconds <= 0f) return;
            int count = body.inventory.GetItemCountEffective(DLC3Content.Items.BarrierOnCooldown);
            if (count <= 0) return;
            if (CharacterBody.CommonAssets.barrierOnCooldownPrefab)
                EffectManager.SimpleEffect(CharacterBody.CommonAssets.barrierOnCooldownPrefab, body.corePosition, Quaternion.identity, true);
            // The barrier is 1% of max health per second of base cooldown for the first stack,
            // plus 0.25% for each further stack. For example, 3 stacks, 200 max health and a 4 s
            // cooldown give 200*0.015*4 = 12 per restock.
            float per = body.maxHealth * (0.01f + 0.0025f * (count - 1)) * baseSeconds;
            body.healthComponent.AddBarrierAuthority(per * restocks);
        }

        public static void Init()
        {
            // Reserve these once during startup, before any damage is dealt with them.
            CoinShot = DamageAPI.ReserveDamageType();
            CoinPunch = DamageAPI.ReserveDamageType();
        }
    }
}
