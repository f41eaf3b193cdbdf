/*
 * Checks how V1's charge pools, stamina, Luminous Shot stacks and blast radius respond to game
 * items and to skill cooldown fields. Each test spawns V1 through PluginHost and changes its
 * inventory or skill settings. Where stats must be recomputed, it steps the engine once. It then
 * reads the result from V1WeaponController.charges, V1Motor or the static ItemCompat helpers.
 * Every spawned body is torn down in a finally block through Despawn, so the next test in the
 * shared "host" collection starts without it.
 */
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Weapons;
using UnityEngine;
using Xunit;
using Pool = ROUK.Weapons.WeaponCharges.Pool;

namespace ROUK.Tests
{
    /// <summary>The game's items V1's weapons and movement answer to.</summary>
    [Collection("host")]
    public class ItemCompatTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Start is called before each test, not
        /// once for the class.
        /// </summary>
        public ItemCompatTests() => PluginHost.Start();

        /// <summary>
        /// Both the body and PluginHost.Master are removed. DestroyImmediate removes them at once,
        /// where Object.Destroy would wait for the end of a frame.
        /// </summary>
        static void Despawn(CharacterBody body)
        {
            Object.DestroyImmediate(body.gameObject);
            Object.DestroyImmediate(PluginHost.Master.gameObject);
        }

        [Fact]
        public void TheFiveDamageTypesAreReservedApart()
        {
            // The five damage types are compared by value. If any two shared a value, Distinct
            // would drop the count below 5.
            var types = new[] { ItemCompat.CoinShot, ItemCompat.CoinPunch, ItemCompat.Punch, ItemCompat.Drill, ItemCompat.DrillPunch };
            Assert.Equal(5, types.Distinct().Count());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnAmmoPackOrAResetRefillsV1sAltPoolsAndStamina(bool reset)
        {
            var body = PluginHost.SpawnV1();
            try
            {
                var charges = body.GetComponent<V1WeaponController>().charges;
                var motor = body.GetComponent<V1Motor>();
                // Every alternate pool and all stamina start at zero, so each assertion shows
                // exactly what the restock added.
                foreach (var p in new[] { Pool.Coins, Pool.Magnets, Pool.Railcannon, Pool.Saws }) charges.Empty(p);
                motor.AddStamina(-motor.staminaMax);

                // The same pair of skills is restocked either by Reset or by ApplyAmmoPack, as
                // chosen by the data row.
                void Restock(GenericSkill s) { if (reset) s.Reset(); else s.ApplyAmmoPack(); }
                Restock(body.skillLocator.secondary);
                Restock(body.skillLocator.utility);

                // With an ammo pack, coins gain exactly one charge. A reset fills them to
                // MaxStock.
                Assert.Equal(reset ? charges.MaxStock(Pool.Coins) : 1, charges.Stock(Pool.Coins));
                Assert.Equal(1, charges.Stock(Pool.Magnets));
                // Only the alt pools that run on a cooldown.
                Assert.Equal(0, charges.Stock(Pool.Railcannon));
                Assert.Equal(0, charges.Stock(Pool.Saws));
                // An ammo pack restores 100 stamina. A reset restores the full staminaMax.
                Assert.Equal(reset ? motor.staminaMax : 100f, motor.stamina);
            }
            finally { Despawn(body); }
        }

        [Fact]
        public void TheBarrierItemGivesBarrierWhenAPoolRecharges()
        {
            var body = PluginHost.SpawnV1();
            try
            {
                // Two stacks of the barrier item, matching the figure in the assertion below.
                body.inventory.GiveItemPermanent(DLC3Content.Items.BarrierOnCooldown, 2);
                var charges = body.GetComponent<V1WeaponController>().charges;
                // The Piercer is drained so that it must recharge during the stepped frames.
                charges.Drain(Pool.Piercer, 1f);
                float most = 0f;
                // The peak across five steps is kept, since the barrier can drop again between the
                // grant and a later sample.
                for (int i = 0; i < 5; i++) { Engine.Step(); most = Mathf.Max(most, body.healthComponent.barrier); }
                // Two stacks: 1.25% of max health per second of the Piercer's 2.5 s recharge.
                Assert.InRange(most, body.maxHealth * 0.0125f * 2.5f * 0.9f, body.maxHealth * 0.0125f * 2.5f);
            }
            finally { Despawn(body); }
        }

        [Theory]
        [InlineData("RevolverPiercer", 1)]
        [InlineData("ShotgunPump", 1)]
        [InlineData("RocketCannonball", 1)]
        [InlineData("RocketFreezeframe", 0)]
        [InlineData("RailElectric", 0)]
        public void AnAltFireStacksLuminousShotForWeaponsWithALuminousVariant(string weapon, int stacks)
        {
            var body = PluginHost.SpawnV1();
            try
            {
                // Luminous Shot's buff, counted after each alt fire.
                var luminous = DLC2Content.Buffs.IncreasePrimaryDamageBuff;
                var w = body.GetComponent<V1WeaponController>();
                // debugWeapon forces the weapon named by the row, looked up by id in
                // WeaponCatalog.all.
                w.debugWeapon = WeaponCatalog.all.First(d => d.id == weapon);
                w.NotifyAltFired();
                // Without the item, an alt fire adds no stack.
                Assert.Equal(0, body.GetBuffCount(luminous));
                body.inventory.GiveItemPermanent(DLC2Content.Items.IncreasePrimaryDamage, 1);
                w.NotifyAltFired();
                // With one item, the Piercer, Pump and Cannonball rows expect one stack.
                // Freezeframe and Electric expect none.
                Assert.Equal(stacks, body.GetBuffCount(luminous));
            }
            finally { Despawn(body); }
        }

        [Fact]
        public void AClientsLuminousChargeMessageStacksOnTheServer()
        {
            var body = PluginHost.SpawnV1();
            try
            {
                body.inventory.GiveItemPermanent(DLC2Content.Items.IncreasePrimaryDamage, 1);
                // The assertion follows Send directly, so the server is expected to apply the
                // stack before Send returns.
                new ServerLuminousCharge { body = body.networkIdentity.netId }.Send(NetworkDestination.Server);
                Assert.Equal(1, body.GetBuffCount(DLC2Content.Buffs.IncreasePrimaryDamageBuff));
            }
            finally { Despawn(body); }
        }

        [Theory]
        [InlineData(0, 0f)]
        [InlineData(1, 4f)]
        [InlineData(2, 6.5f)]
        public void BehemothWidensV1sBlasts(int stacks, float metres)
        {
            var body = PluginHost.SpawnV1();
            try
            {
                body.inventory.GiveItemPermanent(RoR2Content.Items.Behemoth, stacks);
                // The rows give 0 m, then 4 m for one stack, then 6.5 m for two, so the second
                // stack adds 2.5 m. The values are compared to 4 decimals.
                Assert.Equal(metres, ItemCompat.ExplosionBonus(body), 4);
            }
            finally { Despawn(body); }
        }

        [Theory]
        [InlineData("AlienHead", 16f * 0.75f)]
        [InlineData("LunarBadLuck", 16f - 2f)]
        [InlineData("HalfAttackSpeedHalfCooldowns", 16f * 0.5f)]
        public void CooldownItemsSpeedUpTheRailcannonsRecharge(string item, float seconds)
        {
            var body = PluginHost.SpawnV1();
            try
            {
                var charges = body.GetComponent<V1WeaponController>().charges;
                // The Railcannon's base recharge of 16 s per unit, checked before any item is
                // given.
                Assert.Equal(16f, charges.SecondsPerUnit(Pool.Railcannon), 3);
                // The ItemDef whose name matches the row is picked from the three candidates.
                var def = new[] { RoR2Content.Items.AlienHead, RoR2Content.Items.LunarBadLuck, DLC1Content.Items.HalfAttackSpeedHalfCooldowns }.Single(d => d.name == item);
                body.inventory.GiveItemPermanent(def, 1);
                // One step lets the item's cooldown change reach the pool.
                Engine.Step();
                // Worked values: 16 × 0.75 = 12 s, 16 − 2 = 14 s, and 16 × 0.5 = 8 s.
                Assert.Equal(seconds, charges.SecondsPerUnit(Pool.Railcannon), 3);
            }
            finally { Despawn(body); }
        }

        [Fact]
        public void TheSecondarysCooldownScaleSpeedsUpTheAltPools()
        {
            var body = PluginHost.SpawnV1();
            try
            {
                var charges = body.GetComponent<V1WeaponController>().charges;
                // Worked value: 4 s × 0.5 = 2 s, less the 1 s flat reduction, gives the 1 s
                // expected for Coins.
                body.skillLocator.secondary.cooldownScale = 0.5f;
                body.skillLocator.secondary.flatCooldownReduction = 1f;
                // The primary gets the same 0.5 scale but no flat reduction.
                body.skillLocator.primary.cooldownScale = 0.5f;
                Engine.Step();
                // A cooldown pool: 4 s scaled and reduced to 1 s. An ammo pool scales alone.
                Assert.Equal(1f, charges.SecondsPerUnit(Pool.Coins), 3);
                // NailAmmo is expected at exactly half its own base.
                Assert.Equal(charges.BaseSecondsPerUnit(Pool.NailAmmo) * 0.5f, charges.SecondsPerUnit(Pool.NailAmmo), 3);
            }
            finally { Despawn(body); }
        }

        /// <summary>
        /// Worked rows: 6 × 0.75 − 2 = 2.5, and 6 / 2.5 = 2.4. Then 2 × 0.5 − 2 = −1, floored to
        /// 0.5, and 2 / 0.5 = 4. A 4 s base scaled to 6 s expects 1, not 4/6. A zero base also
        /// expects 1.
        /// </summary>
        [Theory]
        [InlineData(6f, 0.75f, 2f, 2.4f)]
        [InlineData(2f, 0.5f, 2f, 4f)]
        [InlineData(4f, 1.5f, 0f, 1f)]
        [InlineData(0f, 0.5f, 0f, 1f)]
        public void TheRegenSpeedupIsTheBaseOverTheReducedCooldownFlooredAtHalfASecond(float baseSeconds, float scale, float flat, float multiplier)
            => Assert.Equal(multiplier, ItemCompat.RegenMultiplier(baseSeconds, scale, flat), 4);
    }
}
