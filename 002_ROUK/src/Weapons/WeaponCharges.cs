using UnityEngine;
using System;
using System.Linq;

namespace ROUK.Weapons
{
    /// <summary>
    /// All V1 weapon resources (each mod = a pool). Regen rates are per second.
    /// </summary>
    public class WeaponCharges
    {
        /// <summary>
        /// Every per-pool array and the infos table are indexed by (int)Pool. A new pool goes
        /// before Count, and its PoolInfo goes at the same position in infos.
        /// </summary>
        public enum Pool
        {
            Piercer, Coins, Sharpshooter, ShotgunCore, ShotgunSaw,
            NailAmmo, Saws, Magnets, Heatsinks, Zapper, Railcannon, Freeze, Cannonball,
            Napalm, SlabSharpshooter,
            Count
        }

        /// <summary>
        /// max and regen are in the same raw units as the stored value. unit is the size of one
        /// stock, e.g. Napalm holds 1.0 as 100 stocks of 0.01.
        /// </summary>
        struct PoolInfo { public float max, unit, regen; public PoolInfo(float max, float unit, float regen) { this.max = max; this.unit = unit; this.regen = regen; } }

        // Maximum, unit size and regen per second, indexed by Pool.
        static readonly PoolInfo[] infos = new PoolInfo[]
        {
            new PoolInfo(100, 100, 40),      // Piercer – one ammo clip
            new PoolInfo(100, 100, 25),      // Coins
            new PoolInfo(100, 100, 15),      // Sharpshooter
            new PoolInfo(1, 1, 0.5f),        // Shotgun core
            new PoolInfo(1, 1, 0.25f),       // Shotgun saw
            new PoolInfo(100, 1, 5),         // Nails
            new PoolInfo(10, 1, 1),          // Saws
            new PoolInfo(1, 1, 0.2f),        // Magnets
            new PoolInfo(1, 1, 0.125f),      // Heatsinks
            new PoolInfo(1, 1, 0.2f),        // Zapper
            new PoolInfo(1, 1, 0.0625f),     // Railcannon
            new PoolInfo(5, 1, 0.5f),        // Freeze blast
            new PoolInfo(1, 1, 0.125f),      // Slab cannonball
            new PoolInfo(1, 0.01f, 0.125f),  // Napalm
            new PoolInfo(300, 300, 35),      // Slab sharpshooter
        };

        // === Capacity modifiers ===
        public int bonusAltStock; // extra units for every ALT pool (and extra Napalm stock)

        /// <summary>Napalm stock added per bonusAltStock.</summary>
        const float NapalmPerStock = 0.25f;
        /// <summary>
        /// A pool's current maximum: the base maximum, plus bonusAltStock whole units for ALT pools,
        /// or bonusAltStock x NapalmPerStock for Napalm.
        /// </summary>
        public float Max(Pool p) => BaseMax(p) + (IsAltPool(p) ? bonusAltStock * infos[(int)p].unit : p == Pool.Napalm ? bonusAltStock * NapalmPerStock : 0f);
        /// <summary>
        /// Base pool maximums, overridden by V1Config's "use UK secondary amounts" option.
        /// </summary>
        static float BaseMax(Pool p)
        {
            // Mirror Ultrakill's starting amounts when "use UK secondary amounts" is on.
            if (V1Config.UltrakillSecondaryAmounts != null && V1Config.UltrakillSecondaryAmounts.Value)
            {
                // Only the base maximum changes here; Max still adds bonusAltStock on top.
                switch (p)
                {
                    case Pool.Coins: return 400f;
                    case Pool.Magnets: return 3f;
                    case Pool.Heatsinks: return 2f;
                }
            }
            return infos[(int)p].max;
        }
        public float Unit(Pool p) => infos[(int)p].unit;

        readonly float[] values = new float[(int)Pool.Count];
        readonly float[] blockedRegen = new float[(int)Pool.Count];

        /// <summary>Per-pool regeneration multiplier, driven by the "Focus" talent (weapon pools only).</summary>
        public readonly float[] regenMultipliers = Enumerable.Repeat(1f, (int)Pool.Count).ToArray();

        public WeaponCharges()
        {
            // Each pool starts full at its base maximum, since bonusAltStock is still zero here.
            for (int i = 0; i < values.Length; i++) values[i] = BaseMax((Pool)i);
        }

        public float Value(Pool p) => values[(int)p];
        public float Fraction(Pool p) => Value(p) / Max(p);
        /// <summary>
        /// The 0.0001 tolerance lets a value that regen left just short still count, e.g. 0.99999
        /// against a unit of 1.
        /// </summary>
        public bool Has(Pool p, float amount) => values[(int)p] >= amount - 0.0001f;
        public bool HasUnit(Pool p) => Has(p, Unit(p));
        /// <summary>Whole units currently available (e.g. 2 Magnets).</summary>
        public int Stock(Pool p) => Mathf.FloorToInt((values[(int)p] + 0.0001f) / Unit(p));
        public int MaxStock(Pool p) => Mathf.FloorToInt(Max(p) / Unit(p) + 0.0001f);

        /// <summary>
        /// How many seconds it takes to regenerate one full unit of this pool. Used by the HUD to animate how far along the
        /// pool currently is in the in-progress unit. Mirrors Ultrakill's "seconds per magnet / heatsink" HUD feedback.
        /// </summary>
        public float SecondsPerUnit(Pool p) => Unit(p) / (infos[(int)p].regen * regenMultipliers[(int)p]);
        /// <summary>
        /// This ignores regenMultipliers, e.g. Railcannon is 1 / 0.0625 = 16 s.
        /// </summary>
        public float BaseSecondsPerUnit(Pool p) => Unit(p) / infos[(int)p].regen;

        /// <summary>Fractional progress (0..1) into the next unit of this pool.</summary>
        public float PartialUnit(Pool p) => Mathf.Repeat(values[(int)p], Unit(p)) / Unit(p);

        /// <summary>True for the ALT pools: every pool except Nails, Saws, Railcannon, Napalm and Freeze.</summary>
        public static bool IsAltPool(Pool p) => p != Pool.NailAmmo && p != Pool.Saws && p != Pool.Railcannon && p != Pool.Napalm && p != Pool.Freeze;

        /// <summary>
        /// A short pool fails without changing the value. The clamp covers the case where the
        /// tolerance in Has lets the amount slightly exceed the value.
        /// </summary>
        public bool Consume(Pool p, float amount)
        {
            if (!Has(p, amount)) return false;
            values[(int)p] = Mathf.Max(0, values[(int)p] - amount);
            return true;
        }
        /// <summary>
        /// The result is dropped, so a short pool is left unchanged with no signal.
        /// </summary>
        public void ConsumeUnit(Pool p) => Consume(p, Unit(p));

        /// <summary>Drain without requiring a full unit (used while a hook / firing hangs on).</summary>
        public void Drain(Pool p, float amount) => values[(int)p] = Mathf.Max(0, values[(int)p] - amount);
        /// <summary>Empty a pool (M1 weapons while you're away from them).</summary>
        public void Empty(Pool p) => values[(int)p] = 0f;
        /// <summary>
        /// Keeps the longer of the remaining block and the new one, so repeated calls never shorten
        /// it.
        /// </summary>
        public void BlockRegen(Pool p, float seconds) => blockedRegen[(int)p] = Mathf.Max(blockedRegen[(int)p], seconds);

        /// <summary>
        /// Fired (by Tick) when a cooldown pool regenerates across one or more whole-unit boundaries.
        /// Arguments: (pool, gained units, base seconds per unit).
        /// </summary>
        public event Action<Pool, int, float> onRestock;

        /// <summary>True for the pools that back a weapon cooldown (every pool except Nails, Saws, Napalm and Freeze).</summary>
        public static bool IsCooldown(Pool p) => p != Pool.NailAmmo && p != Pool.Saws && p != Pool.Napalm && p != Pool.Freeze;

        /// <summary>
        /// Max is read every tick. A raised cap is regenerated up to, and a value above a lowered
        /// cap is moved down at the regen rate.
        /// </summary>
        public void Tick(float dt)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // A blocked pool gets no regen on any tick where the block was still positive,
                // including the tick that ends it.
                if (blockedRegen[i] > 0) { blockedRegen[i] -= dt; continue; }
                var p = (Pool)i;
                // Comparing whole stocks before and after catches several boundaries crossed in
                // one long tick.
                int before = Stock(p);
                values[i] = Mathf.MoveTowards(values[i], Max(p), infos[i].regen * regenMultipliers[i] * dt);
                int gained = Stock(p) - before;
                // Only cooldown pools raise onRestock. The seconds passed are the base ones
                // whatever the multiplier, e.g. Magnets 1 / 0.2 = 5 s.
                if (gained > 0 && IsCooldown(p))
                    onRestock?.Invoke(p, gained, infos[i].unit / infos[i].regen);
            }
        }

        /// <summary>Instantly restore whole units (kill / counter refunds).</summary>
        public bool Restock(Pool p, int units)
        {
            // Returns false only for a full pool. Units beyond the cap are lost, and onRestock is
            // not raised.
            if (values[(int)p] >= Max(p) - 0.0001f) return false;
            values[(int)p] = Mathf.Min(Max(p), values[(int)p] + units * Unit(p));
            return true;
        }

        public void RefillAll()
        {
            // Uses Max, so bonusAltStock counts here, unlike in the constructor.
            for (int i = 0; i < values.Length; i++) values[i] = Max((Pool)i);
        }
    }
}
