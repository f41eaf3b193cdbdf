using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace ROUK.Weapons
{
    // Charge pools for every weapon resource. Pools start full and regenerate over time.
    public class WeaponCharges
    {
        /// <summary>
        /// Each member is used as an index into values, blockedRegen and infos. Count must stay
        /// last, and the infos array must list its entries in this same order.
        /// </summary>
        public enum Pool
        {
            Piercer,
            Coins,
            Sharpshooter,
            ShotgunCore,
            ShotgunSaw,
            NailAmmo,
            Saws,
            Magnets,
            Heatsinks,
            Zapper,
            Railcannon,
            Freeze,
            Cannonball,
            Napalm,
            SlabSharpshooter,
            Count
        }

        /// <summary>
        /// The arrays are sized by Count, so a pool added without a matching infos entry makes the
        /// constructor throw.
        /// </summary>
        private readonly float[] values = new float[(int)Pool.Count];

        // Regen of a pool pauses while this is above zero.
        private readonly float[] blockedRegen = new float[(int)Pool.Count];

        // Multiplies the recharge speed of every pool.
        public float regenMultiplier = 1f;

        // Extra units added to every alt-fire pool.
        public int bonusAltStock;

        /// <summary>
        /// Every pool starts at its base max. bonusAltStock is not part of the start value, so any
        /// bonus units are gained later by regen or by RefillAll.
        /// </summary>
        public WeaponCharges()
        {
            for (int i = 0; i < values.Length; i++) values[i] = infos[i].max;
        }

        /// <summary>
        /// A bonus unit adds one unit of the pool's size per point. With bonusAltStock 1, the
        /// Sharpshooter max becomes 300 + 100 = 400.
        /// </summary>
        public float Max(Pool p) => infos[(int)p].max + (IsAltPool(p) ? bonusAltStock * infos[(int)p].unit : 0f);
        public float Unit(Pool p) => infos[(int)p].unit;
        public float Value(Pool p) => values[(int)p];
        /// <summary>
        /// Every max in infos is positive, so this never divides by zero.
        /// </summary>
        public float Fraction(Pool p) => Value(p) / Max(p);

        // The kit's "magazine" view: ammo in whole units, and seconds until the next unit.
        public bool Has(Pool p, float amount) => values[(int)p] >= amount - 0.0001f;
        /// <summary>
        /// Has allows a 0.0001 tolerance so that float drift left by regen doesn't block a full
        /// unit.
        /// </summary>
        public bool HasUnit(Pool p) => Has(p, Unit(p));
        /// <summary>
        /// The same tolerance here keeps 99.99997 / 100 counting as one stock.
        /// </summary>
        public int Stock(Pool p) => Mathf.FloorToInt((values[(int)p] + 0.0001f) / Unit(p));
        /// <summary>
        /// For example, Sharpshooter gives 300 / 100 = 3 stock, and NailAmmo gives 100 / 1 = 100.
        /// </summary>
        public int MaxStock(Pool p) => Mathf.FloorToInt(Max(p) / Unit(p) + 0.0001f);
        /// <summary>
        /// With the railcannon at multiplier 1, this is 1 / (1/45) = 45s. A regenMultiplier of 0
        /// yields infinity.
        /// </summary>
        public float SecondsPerUnit(Pool p) => Unit(p) / (infos[(int)p].regen * regenMultiplier);
        public float BaseSecondsPerUnit(Pool p) => Unit(p) / infos[(int)p].regen;
        /// <summary>
        /// This is the fraction of the way to the next unit. A value of 250 in a 100-unit pool
        /// gives 0.5.
        /// </summary>
        public float PartialUnit(Pool p) => Mathf.Repeat(values[(int)p], Unit(p)) / Unit(p);


        /// <summary>
        /// These are the resource pools listed in IsAltPool, and bonusAltStock never enlarges them.
        /// </summary>
        private static bool IsAltPool(Pool p) => p != Pool.NailAmmo && p != Pool.Saws && p != Pool.Railcannon && p != Pool.Napalm && p != Pool.Freeze;

        /// <summary>
        /// The clamp at zero covers the tolerance in Has, where the amount can be up to 0.0001 more
        /// than the value. It returns false and leaves the pool untouched when the pool is short.
        /// </summary>
        public bool Consume(Pool p, float amount)
        {
            if (!Has(p, amount)) return false;
            values[(int)p] = Mathf.Max(0f, values[(int)p] - amount);
            return true;
        }

        /// <summary>
        /// Drops the bool, so a failed consume is silent here. Callers needing to know must check
        /// HasUnit first.
        /// </summary>
        public void ConsumeUnit(Pool p) => Consume(p, Unit(p));

        // Drains without checking, for looping states that use fuel.
        public void Drain(Pool p, float amount) => values[(int)p] = Mathf.Max(0f, values[(int)p] - amount);

        public void Empty(Pool p) => values[(int)p] = 0f;
        /// <summary>
        /// A call never shortens an existing pause; the longer of the two times wins.
        /// </summary>
        public void BlockRegen(Pool p, float seconds) => blockedRegen[(int)p] = Mathf.Max(blockedRegen[(int)p], seconds);
        public event Action<Pool, int, float> onRestock; // (pool, units gained, seconds per unit)

        /// <summary>
        /// The railcannon counts as a cooldown even though it is a resource pool, so restocks fire
        /// for it but not for nails, saws, napalm or freeze.
        /// </summary>
        private static bool IsCooldown(Pool p) => p != Pool.NailAmmo && p != Pool.Saws && p != Pool.Napalm && p != Pool.Freeze;
        public void Tick(float dt)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // A blocked pool skips its regen for the whole frame, including the frame where
                // the block expires.
                if (blockedRegen[i] > 0f) { blockedRegen[i] -= dt; continue; }
                var pool = (Pool)i;
                int before = Stock(pool);
                // MoveTowards also pulls a value down to Max if it is above Max, for example after
                // bonusAltStock is lowered.
                values[i] = Mathf.MoveTowards(values[i], Max(pool), infos[i].regen * regenMultiplier * dt);
                int gained = Stock(pool) - before;
                // The reported seconds use the base regen, not regenMultiplier, so listeners get
                // the unscaled time per unit.
                if (gained > 0 && IsCooldown(pool)) onRestock?.Invoke(pool, gained, infos[i].unit / infos[i].regen);
            }
        }

        public void RefillAll()
        {
            // This includes the bonusAltStock units. Any block set by BlockRegen is left in place.
            for (int i = 0; i < values.Length; i++) values[i] = Max((Pool)i);
        }

        private struct PoolInfo
        {
            /// <summary>
            /// max and unit are in pool units, and regen is in units per second before
            /// regenMultiplier is applied.
            /// </summary>
            public float max, unit, regen;
            public PoolInfo(float max, float unit, float regen) { this.max = max; this.unit = unit; this.regen = regen; }
        }

        // max / unit / regen per second, in Pool order.
        private static readonly PoolInfo[] infos =
        {
            new(100f, 100f, 40f),                      //piercer revolver
            new(100f, 100f, 25f),                      //marksman coins
            new(300f, 100f, 15f),                      //sharpshooter revolver
            new(1f, 1f, 0.5f),                         //core eject
            new(1f, 1f, 0.25f),                        //chainsaw shotgun
            new(100f, 1f, 5),                          //nailgun
            new(10f, 1f, 1),                           //sawblades
            new(1f, 1f, 0.2f),                         //magnet
            new(1f, 1f, 0.125f),                       //heat sink
            new(1f, 1f, 0.2f),                         //zapper
            new(1f, 1f, 1f / 45f),                     //railcannons
            new(5f, 1f, 0.5f),                         //freeze
            new(1f, 1f, 0.125f),                       //cannonball
            new(1f, 0.01f, 0.125f),                    //napalm
            new(300f, 300f, 35f),                      //slab sharpshooter
        };
    }
}
