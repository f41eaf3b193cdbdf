/*
 * Builds a fixed table of weapon definitions once and exposes it two ways: a flat list whose
 * positions are the weapons' indexes, and five per-slot lists that group the weapon families. Init
 * fills both through Add, which stamps each definition with its position before appending it, so
 * Get(def.index) returns that same definition. Each definition pairs display text with factories
 * for its primary and alternate fire states and names the WeaponCharges pools those fires draw on.
 * Weapons that name the same pool share one charge. Init must run before Get or the slot lists
 * return anything, and later calls do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using ROUK.Weapons.States;

namespace ROUK.Weapons
{
    public static class WeaponCatalog
    {
        /// <summary>
        /// Filled in Add order, so a weapon's index is its creation order: RevolverPiercer is 0,
        /// RevolverMarksman is 1, and RocketFirestarter, the twenty-fourth Add, is 23. Reordering
        /// or inserting Add calls shifts every later index.
        /// </summary>
        public static readonly List<WeaponDef> all = new();

        // Indexed by slot: 0 revolver, 1 shotgun, 2 nailgun, 3 railcannon, 4 rocket.
        public static readonly List<WeaponDef>[] slots = { new(), new(), new(), new(), new() };

        /// <summary>
        /// The bounds check makes a negative or too-large index, or any index before Init has run,
        /// yield null instead of throwing, so callers must handle null.
        /// </summary>
        public static WeaponDef Get(int index) => index >= 0 && index < all.Count ? all[index] : null;

        /// <summary>
        /// Two families share each of the first three slots, so slot 1 ends up holding six
        /// definitions, three Shotgun and three Jackhammer. The default arm sends RocketLauncher
        /// and any unlisted type to slot 4, so a new type with no arm of its own lands among the
        /// rockets.
        /// </summary>
        public static int SlotOf(WeaponType t) => t switch
        {
            WeaponType.Revolver or WeaponType.SlabRevolver => 0,
            WeaponType.Shotgun or WeaponType.Jackhammer => 1,
            WeaponType.Nailgun or WeaponType.SawbladeLauncher => 2,
            WeaponType.Railcannon => 3,
            _ => 4,
        };

        /// <summary>
        /// The only path that fills all and slots, which keeps the two in step: each definition
        /// appears once in all and once in the list for its slot.
        /// </summary>
        private static void Add(WeaponDef def)
        {
            // Read before the append, so the index equals the position the definition is about to
            // take.
            def.index = all.Count;
            all.Add(def);
            slots[SlotOf(def.type)].Add(def);
        }

        /// <summary>
        /// The order of the Add calls below fixes both the global indexes and the order within each
        /// slot list.
        /// </summary>
        public static void Init()
        {
            // Makes repeat calls no-ops, so the lists never receive duplicate entries.
            if (all.Count > 0) return;

            // --- Revolver: each alt fire has its own charge pool. ---
            Add(new WeaponDef
            {
                id = "RevolverPiercer", type = WeaponType.Revolver, variant = WeaponVariant.Blue,
                name = "Piercer Revolver",
                description = "Fire a precise hitscan shot for <style=cIsDamage>300% damage</style>.",
                altName = "Piercing Shot",
                altDescription = "Hold to charge, release to fire a beam that <style=cIsDamage>pierces</style> up to 3 enemies for <style=cIsDamage>600% damage</style>.",
                primaryState = () => new RevolverStates.Fire(), altState = () => new RevolverStates.ChargePierce(),
                altPool = WeaponCharges.Pool.Piercer
            });
            // Marksman: the alt throws a coin; a bullet ricochets into the nearest enemy per coin.
            Add(new WeaponDef
            {
                id = "RevolverMarksman", type = WeaponType.Revolver, variant = WeaponVariant.Green,
                name = "Marksman Revolver",
                description = "Fire a precise hitscan shot for <style=cIsDamage>300% damage</style>.",
                altName = "Coin Toss",
                altDescription = "Toss a coin. <style=cIsUtility>Shoot it</style> to ricochet the shot into the nearest enemy for <style=cIsDamage>+50% damage per coin</style>.",
                primaryState = () => new RevolverStates.Fire(), altState = () => new RevolverStates.ThrowCoin(),
                altPool = WeaponCharges.Pool.Coins
            });
            // Its alt draws on Pool.Sharpshooter, which holds three shots (max 300, unit 100,
            // regen 15 per second). The interpolated 100f / 15f is the seconds per shot, about
            // 6.67, printed as "6.7" by the "0.#" format.
            Add(new WeaponDef
            {
                id = "RevolverSharpshooter", type = WeaponType.Revolver, variant = WeaponVariant.Red,
                name = "Sharpshooter Revolver",
                description = "Fire a precise hitscan shot for <style=cIsDamage>300% damage</style>.",
                altName = "Spin Shot",
                altDescription = $"Hold to spin, release to fire a beam that <style=cIsDamage>ricochets</style> up to 3 times, homing on enemies, for <style=cIsDamage>450% damage</style>. Holds 3 shots; each recharges in {100f / 15f:0.#}s.",
                primaryState = () => new RevolverStates.Fire(), altState = () => new RevolverStates.ChargeSharp(),
                altPool = WeaponCharges.Pool.Sharpshooter
            });

            // --- Slabbed revolver: same verbs, slower cycle, heavy shot that pierces one enemy. ---
            Add(new WeaponDef
            {
                id = "SlabPiercer", type = WeaponType.SlabRevolver, variant = WeaponVariant.Blue,
                name = "Piercer Slab Revolver",
                description = "Fire a slow, heavy shot for <style=cIsDamage>450% damage</style> that <style=cIsDamage>pierces</style> one enemy.",
                altName = "Piercing Shot",
                altDescription = "Hold to charge, release to fire a huge beam that <style=cIsDamage>pierces</style> up to 6 enemies for <style=cIsDamage>1000% damage</style>.",
                primaryState = () => new RevolverStates.Fire { slab = true },
                altState = () => new RevolverStates.ChargePierce { slab = true },
                altPool = WeaponCharges.Pool.Piercer
            });
            // The slab twins reuse the revolver state classes with slab set in an object
            // initializer. The Piercer and Marksman slabs draw on the same Pool.Piercer and
            // Pool.Coins as the plain revolvers, so a charge spent on one is gone for both.
            Add(new WeaponDef
            {
                id = "SlabMarksman", type = WeaponType.SlabRevolver, variant = WeaponVariant.Green,
                name = "Marksman Slab Revolver",
                description = "Fire a slow, heavy shot for <style=cIsDamage>450% damage</style> that <style=cIsDamage>pierces</style> one enemy.",
                altName = "Coin Toss",
                altDescription = "Toss a coin. <style=cIsUtility>Shoot it</style> to ricochet the shot into the nearest enemy for <style=cIsDamage>+50% damage per coin</style>. Thrown farther than the revolver's.",
                primaryState = () => new RevolverStates.Fire { slab = true },
                altState = () => new RevolverStates.ThrowCoin { slab = true },
                altPool = WeaponCharges.Pool.Coins
            });
            // Unlike the other slab twins, this one has its own pool, Pool.SlabSharpshooter: a
            // single 300-unit shot regenerating at 35 per second. 300f / 35f is about 8.57
            // seconds, printed as "8.6".
            Add(new WeaponDef
            {
                id = "SlabSharpshooter", type = WeaponType.SlabRevolver, variant = WeaponVariant.Red,
                name = "Sharpshooter Slab Revolver",
                description = "Fire a slow, heavy shot for <style=cIsDamage>450% damage</style> that <style=cIsDamage>pierces</style> one enemy.",
                altName = "Spin Shot",
                altDescription = $"Hold to spin, release to fire a beam that <style=cIsDamage>ricochets</style> up to 3 times, homing on enemies, for <style=cIsDamage>675% damage</style>. Recharges in {300f / 35f:0.#}s.",
                primaryState = () => new RevolverStates.Fire { slab = true },
                altState = () => new RevolverStates.ChargeSharp { slab = true },
                altPool = WeaponCharges.Pool.SlabSharpshooter
            });

            // This can be const because it joins only literals. The core-eject shotgun and
            // jackhammer both use it verbatim, and their alts also share Pool.ShotgunCore.
            const string coreDesc = "Hold to charge, release to launch the core. It <style=cIsDamage>explodes</style> on impact for <style=cIsDamage>400% damage</style>. " +
                "Shoot it with a revolver or the electric railcannon for a <style=cIsDamage>800%</style> explosion, or the malicious railcannon for <style=cIsDamage>1600%</style>.";
            // Both chainsaw variants use this text, and their alts share Pool.ShotgunSaw.
            const string sawDesc = "Throw the chainsaw. It <style=cIsDamage>shreds</style> everything in its path for <style=cIsDamage>75% damage</style> per hit, then comes back.";

            // --- Shotgun twins: 12 pellets for 50% (600% total). ---
            const string shotDesc = "Fire 12 pellets for <style=cIsDamage>50% damage</style> each.";
            // Each factory lambda builds a new state object every time it is invoked, so no state
            // instance is reused between fires.
            Add(new WeaponDef
            {
                id = "ShotgunCoreEject", type = WeaponType.Shotgun, variant = WeaponVariant.Blue,
                name = "Core Eject Shotgun", description = shotDesc,
                altName = "Core Eject", altDescription = coreDesc,
                primaryState = () => new ShotgunStates.Fire(), altState = () => new ShotgunStates.ChargeCore(),
                altPool = WeaponCharges.Pool.ShotgunCore
            });
            // No altPool is assigned here or on HammerPump, unlike every other shotgun and
            // jackhammer alt.
            Add(new WeaponDef
            {
                id = "ShotgunPump", type = WeaponType.Shotgun, variant = WeaponVariant.Green,
                name = "Pump Charge Shotgun", description = shotDesc,
                altName = "Pump Charge",
                altDescription = "Pump up to twice to add <style=cIsDamage>pellets and damage</style> to the next shot. A third pump <style=cDeath>overloads</style> into an explosion.",
                primaryState = () => new ShotgunStates.Fire(), altState = () => new ShotgunStates.Pump()
            });
            Add(new WeaponDef
            {
                id = "ShotgunSawedOn", type = WeaponType.Shotgun, variant = WeaponVariant.Red,
                name = "Sawed-On Shotgun", description = shotDesc,
                altName = "Chainsaw", altDescription = sawDesc,
                primaryState = () => new ShotgunStates.Fire(), altState = () => new ShotgunStates.ThrowSaw(),
                altPool = WeaponCharges.Pool.ShotgunSaw
            });

            // --- Jackhammer twins ---
            string hammerDesc = $"Hold to pull back, release to smash for <style=cIsDamage>{ShotgunStates.HammerDamage[0] * 100f}%-{ShotgunStates.HammerDamage[2] * 100f}% damage</style>. The faster you move, the harder it hits; a red hit overheats it.";
            // hammerDesc is a plain string rather than const because it is interpolated from
            // ShotgunStates.HammerDamage when Init runs. Reading element 2 requires that array to
            // hold at least three entries, or Init throws.
            Add(new WeaponDef
            {
                id = "HammerCoreEject", type = WeaponType.Jackhammer, variant = WeaponVariant.Blue,
                name = "Core Eject Jackhammer", description = hammerDesc,
                altName = "Core Eject", altDescription = coreDesc,
                primaryState = () => new ShotgunStates.Hammer(), altState = () => new ShotgunStates.ChargeCore(),
                altPool = WeaponCharges.Pool.ShotgunCore
            });
            Add(new WeaponDef
            {
                id = "HammerPump", type = WeaponType.Jackhammer, variant = WeaponVariant.Green,
                name = "Pump Charge Jackhammer", description = hammerDesc,
                altName = "Pump Charge",
                altDescription = "Pump up to twice to <style=cIsDamage>strengthen</style> the next smash. A third pump <style=cDeath>overloads</style> into an explosion.",
                primaryState = () => new ShotgunStates.Hammer(), altState = () => new ShotgunStates.Pump()
            });
            Add(new WeaponDef
            {
                id = "HammerSawedOn", type = WeaponType.Jackhammer, variant = WeaponVariant.Red,
                name = "Sawed-On Jackhammer", description = hammerDesc,
                altName = "Chainsaw", altDescription = sawDesc,
                primaryState = () => new ShotgunStates.Hammer(), altState = () => new ShotgunStates.ThrowSaw(),
                altPool = WeaponCharges.Pool.ShotgunSaw
            });

            // --- Nailgun twins: 35% per nail, own 100 nail pool. ---
            const string zapDesc = "Throw a <style=cIsUtility>zapper</style> on a cable. It latches onto an enemy and <style=cIsDamage>zaps it for 3000% damage</style> after 5 seconds, unless the cable snaps from range or lost sight.";
            // The nailgun and sawblade variants below share Pool.Magnets, Pool.Heatsinks and
            // Pool.Zapper by colour, so both Blue alts spend one magnet charge, and so on.
            const string nailDesc = "Rapidly fire nails for <style=cIsDamage>35% damage</style> each. Ammo refills when you stop firing.";
            // Pool.NailAmmo holds 100 units of 1 and regenerates 5 per second, so an empty pool
            // takes 20 seconds to refill at the default regenMultiplier of 1.
            Add(new WeaponDef
            {
                id = "NailgunAttractor", type = WeaponType.Nailgun, variant = WeaponVariant.Blue,
                name = "Attractor Nailgun", description = nailDesc,
                altName = "Magnet", altDescription = "Throw a magnet that sticks to surfaces and enemies. Nails <style=cIsUtility>curve toward it</style>.",
                primaryState = () => new NailgunStates.Fire(), altState = () => new NailgunStates.ThrowMagnet(),
                altPool = WeaponCharges.Pool.Magnets, primaryPool = WeaponCharges.Pool.NailAmmo
            });
            Add(new WeaponDef
            {
                id = "NailgunOverheat", type = WeaponType.Nailgun, variant = WeaponVariant.Green,
                name = "Overheat Nailgun", description = nailDesc,
                altName = "Heatsink", altDescription = "Vent a heatsink: for 2 seconds, nails fire <style=cIsDamage>twice as fast</style> and <style=cIsDamage>ignite</style>.",
                primaryState = () => new NailgunStates.Fire(), altState = () => new NailgunStates.Overheat(),
                altPool = WeaponCharges.Pool.Heatsinks
            });
            // The Jumpstart twins append different sentences to the shared zapDesc, so only their
            // endings differ.
            Add(new WeaponDef
            {
                id = "NailgunJumpStart", type = WeaponType.Nailgun, variant = WeaponVariant.Red,
                name = "Jumpstart Nailgun", description = nailDesc,
                altName = "Zapper", altDescription = zapDesc + " While it's attached, nails fire at full speed.",
                primaryState = () => new NailgunStates.Fire(), altState = () => new NailgunStates.ShootZapper(),
                altPool = WeaponCharges.Pool.Zapper
            });

            // --- Sawblade launcher: same 75% pierce per hit ---
            const string sawbladeDesc = "Fire bouncing sawblades that <style=cIsDamage>pierce</style> for <style=cIsDamage>75% damage</style>.";
            // Pool.Saws holds 10 blades of one unit each and regenerates one per second.
            Add(new WeaponDef
            {
                id = "SawAttractor", type = WeaponType.SawbladeLauncher, variant = WeaponVariant.Blue,
                name = "Attractor Sawblade Launcher", description = sawbladeDesc,
                altName = "Magnet", altDescription = "Throw a magnet that sticks to surfaces and enemies. Sawblades <style=cIsUtility>orbit it</style>.",
                primaryState = () => new NailgunStates.FireSawblade(), altState = () => new NailgunStates.ThrowMagnet(),
                altPool = WeaponCharges.Pool.Magnets, primaryPool = WeaponCharges.Pool.Saws
            });
            Add(new WeaponDef
            {
                id = "SawOverheat", type = WeaponType.SawbladeLauncher, variant = WeaponVariant.Green,
                name = "Overheat Sawblade Launcher", description = sawbladeDesc,
                altName = "Heatsink", altDescription = "Vent a heatsink: for 2 seconds, sawblades fire <style=cIsDamage>faster</style> and <style=cIsDamage>ignite</style>.",
                primaryState = () => new NailgunStates.FireSawblade(), altState = () => new NailgunStates.Overheat(),
                altPool = WeaponCharges.Pool.Heatsinks
            });
            // Same zapper text and pool as the Jumpstart Nailgun, with its own trailing sentence.
            Add(new WeaponDef
            {
                id = "SawJumpStart", type = WeaponType.SawbladeLauncher, variant = WeaponVariant.Red,
                name = "Jumpstart Sawblade Launcher", description = sawbladeDesc,
                altName = "Zapper", altDescription = zapDesc + " Sawblades that hit the enemy charge it <style=cIsDamage>faster and harder</style>.",
                primaryState = () => new NailgunStates.FireSawblade(), altState = () => new NailgunStates.ShootZapper(),
                altPool = WeaponCharges.Pool.Zapper
            });

            // --- Railcannon: one shared 45s cooldown ---
            Add(new WeaponDef
            {
                id = "RailElectric", type = WeaponType.Railcannon, variant = WeaponVariant.Blue,
                name = "Electric Railcannon",
                description = "Fire a beam that <style=cIsDamage>pierces everything</style> for <style=cIsDamage>4000% damage</style>. Recharges in 45s, shared by all railcannons.",
                altName = "Zoom", altDescription = "Hold to zoom in.",
                primaryState = () => new RailcannonStates.FireElectric(), altState = () => new RailcannonStates.Zoom(),
                primaryPool = WeaponCharges.Pool.Railcannon
            });
            // All three railcannons set primaryPool to Pool.Railcannon and assign no altPool, so
            // one charge serves them all. That pool has max 1, unit 1 and regen 1/45 per second,
            // which gives the 45 seconds quoted in each description.
            Add(new WeaponDef
            {
                id = "RailScrewdriver", type = WeaponType.Railcannon, variant = WeaponVariant.Green,
                name = "Screwdriver Railcannon",
                description = "Fire a drill that embeds in an enemy and <style=cIsDamage>drills for 2000% damage</style> over time. Recharges in 45s, shared by all railcannons.",
                altName = "Zoom", altDescription = "Hold to zoom in.",
                primaryState = () => new RailcannonStates.FireScrewdriver(), altState = () => new RailcannonStates.Zoom(),
                primaryPool = WeaponCharges.Pool.Railcannon
            });
            // Same shared pool and Zoom alt as the other two railcannons; only the primary state
            // and text differ.
            Add(new WeaponDef
            {
                id = "RailMalicious", type = WeaponType.Railcannon, variant = WeaponVariant.Red,
                name = "Malicious Railcannon",
                description = "Fire a beam that <style=cIsDamage>explodes</style> on impact for <style=cIsDamage>2800% damage</style>. Recharges in 45s, shared by all railcannons.",
                altName = "Zoom", altDescription = "Hold to zoom in.",
                primaryState = () => new RailcannonStates.FireMalicious(), altState = () => new RailcannonStates.Zoom(),
                primaryPool = WeaponCharges.Pool.Railcannon
            });

            // --- Rocket ---
            const string rocketDesc = "Fire a rocket that <style=cIsDamage>explodes</style> for <style=cIsDamage>400% damage</style>. The blast can launch V1.";
            // Pool.Freeze holds 5 units and regenerates 0.5 per second.
            Add(new WeaponDef
            {
                id = "RocketFreezeframe", type = WeaponType.RocketLauncher, variant = WeaponVariant.Blue,
                name = "Freezeframe Rocket Launcher", description = rocketDesc,
                altName = "Freezeframe", altDescription = "Toggle to <style=cIsUtility>freeze</style> your rockets in mid-air for up to 5 seconds. Frozen rockets deal <style=cIsDamage>double damage</style>.",
                primaryState = () => new RocketStates.Fire(), altState = () => new RocketStates.Freeze(),
                altPool = WeaponCharges.Pool.Freeze
            });
            // Pool.Cannonball holds one unit and regenerates 0.125 per second, so each cannonball
            // takes 8 seconds to come back.
            Add(new WeaponDef
            {
                id = "RocketCannonball", type = WeaponType.RocketLauncher, variant = WeaponVariant.Green,
                name = "S.R.S. Cannon Rocket Launcher", description = rocketDesc,
                altName = "Cannonball", altDescription = "Hold to charge, release to fire a heavy cannonball that bounces once, for <style=cIsDamage>1000% damage</style>.",
                primaryState = () => new RocketStates.Fire(), altState = () => new RocketStates.ChargeCannonball(),
                altPool = WeaponCharges.Pool.Cannonball
            });
            // Pool.Napalm has max 1 and unit 0.01, so fuel is metered in hundredths; at 0.125 per
            // second, an empty tank refills in 8 seconds.
            Add(new WeaponDef
            {
                id = "RocketFirestarter", type = WeaponType.RocketLauncher, variant = WeaponVariant.Red,
                name = "Firestarter Rocket Launcher", description = rocketDesc,
                altName = "Napalm", altDescription = "Hold to spray napalm that <style=cIsDamage>ignites</style> enemies for <style=cIsDamage>50% damage</style> per tick, using fuel.",
                primaryState = () => new RocketStates.Fire(), altState = () => new RocketStates.Napalm(),
                altPool = WeaponCharges.Pool.Napalm
            });
        }
    }
}
