/*
 * Builds a fixed registry of weapon definitions. Init registers each gun through Add, which stamps
 * it with its position in the flat all list and also files it under one of five slot lists chosen
 * by SlotOf from its weapon type. Get looks a gun up by that index and returns null when the index
 * is out of range, so other code can refer to a gun by a plain integer. Each definition carries
 * display text that is formatted once at registration, factories that build fresh primary and
 * alternate states, and the charge pools those states draw from. Both collections are static and
 * only Add fills them, so Init must run before Get or slots yield anything.
 */
using System.Collections.Generic;
using ROUK.Weapons.States;
using UnityEngine;

namespace ROUK.Weapons
{
    // The guns, and which slot each one owns.
    public static class WeaponCatalog
    {
        /// <summary>
        /// Holds every registered definition in Add order. A definition's index field equals its
        /// position here, which is what Get relies on. The list stays empty until Init runs.
        /// </summary>
        public static readonly List<WeaponDef> all = new List<WeaponDef>();
        /// <summary>
        /// Five lists, one for each value SlotOf can return (0 to 4), each holding that slot's guns
        /// in registration order. The array length must cover SlotOf's whole range: a return value
        /// of 5 would throw inside Add.
        /// </summary>
        public static readonly List<WeaponDef>[] slots = new List<WeaponDef>[] {
            new List<WeaponDef>(), new List<WeaponDef>(), new List<WeaponDef>(),
            new List<WeaponDef>(), new List<WeaponDef>()
        };
        /// <summary>
        /// Looks a gun up with a bounds check. A negative index, one at or past all.Count, or any
        /// index before Init has run returns null instead of throwing, so callers must check for
        /// null. With the 24 entries Init registers, Get(23) is the last rocket launcher and
        /// Get(24) is null.
        /// </summary>
        public static WeaponDef Get(int index) => index >= 0 && index < all.Count ? all[index] : null;

        /// <summary>
        /// Pairs each base weapon with its heavier sibling in one slot. Both revolver types share
        /// slot 0, shotgun and jackhammer share slot 1, nailgun and sawblade launcher share slot 2,
        /// and the railcannon has slot 3 alone.
        /// </summary>
        public static int SlotOf(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver: return 0;
                case WeaponType.Shotgun:
                case WeaponType.Jackhammer: return 1;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher: return 2;
                case WeaponType.Railcannon: return 3;
                // RocketLauncher reaches slot 4 through this default branch. Any type not listed
                // above lands here too unless it gets its own case.
                default: return 4;
            }
        }

        /// <summary>
        /// This is the only method that writes to either collection, so every definition in slots
        /// is also in all.
        /// </summary>
        static void Add(WeaponDef def)
        {
            // The index is read from all.Count before the append, so the first definition gets 0,
            // the second 1, and so on. Swapping this line with the next would make each index one
            // too high and Get would return the wrong gun.
            def.index = all.Count;
            all.Add(def);
            // SlotOf's result indexes the slots array directly, so it must stay within its bounds.
            slots[SlotOf(def.type)].Add(def);
        }

        /// <summary>
        /// The order of the Add calls fixes each gun's index: revolvers 0-2, slab revolvers 3-5,
        /// shotguns 6-8, jackhammers 9-11, nailguns 12-14, sawblade launchers 15-17, railcannons
        /// 18-20 and rocket launchers 21-23. Within each type the order is Blue, Green, Red.
        /// Reordering, inserting or removing a call shifts every later index, so a stored index
        /// would then name a different gun.
        /// </summary>
        public static void Init()
        {
            // The guard tests only whether all has entries. Because Add is its only writer, the
            // first completed call fixes the catalog, and later calls change nothing.
            if (all.Count > 0) return; // safe against a repeat

            // -- Revolver line --
            Add(new WeaponDef
            {
                id = "RevolverPiercer", type = WeaponType.Revolver, variant = WeaponVariant.Blue,
                name = "Piercer Revolver",
                description = string.Format("Fire a precise hitscan shot for <style=cIsDamage>{0}% damage</style>.", 250f),
                altName = "Piercing Shot",
                altDescription = string.Format("Hold to charge, release to fire a beam that <style=cIsDamage>pierces</style> up to 3 enemies for <style=cIsDamage>{0}% damage</style>.", 800f),
                primaryState = () => new RevolverStates.Fire(),
                altState = () => new RevolverStates.ChargePierce(),
                altPool = WeaponCharges.Pool.Piercer,
            });

            // Uses the same primary state and the same formatted primary text as the Piercer
            // entry; only the alternate state and its pool differ. The format inserts 250f as
            // "250", giving "250% damage".
            Add(new WeaponDef
            {
                id = "RevolverMarksman", type = WeaponType.Revolver, variant = WeaponVariant.Green,
                name = "Marksman Revolver",
                description = string.Format("Fire a precise hitscan shot for <style=cIsDamage>{0}% damage</style>.", 250f),
                altName = "Coin Toss",
                altDescription = "Toss a coin. <style=cIsUtility>Shoot it</style> to ricochet the shot into the nearest enemy for <style=cIsDamage>+50% damage per coin</style>.",
                primaryState = () => new RevolverStates.Fire(),
                altState = () => new RevolverStates.ThrowCoin(),
                altPool = WeaponCharges.Pool.Coins,
            });

            // The recharge figure is 15f / 2.25f, about 6.667, which the "0.#" format prints with
            // at most one decimal as 6.7. No format provider is passed, so the decimal separator
            // follows the current culture.
            Add(new WeaponDef
            {
                id = "RevolverSharpshooter", type = WeaponType.Revolver, variant = WeaponVariant.Red,
                name = "Sharpshooter Revolver",
                description = string.Format("Fire a precise hitscan shot for <style=cIsDamage>{0}% damage</style>.", 250f),
                altName = "Spin Shot",
                altDescription = string.Format("Hold to spin, release to fire a <style=cIsDamage>piercing</style> beam that <style=cIsDamage>ricochets</style> up to 3 times, homing on enemies, for <style=cIsDamage>{0}% damage</style>. Holds 3 shots; each recharges in {1:0.#}s.", 250f, 15f / 2.25f),
                primaryState = () => new RevolverStates.Fire(),
                altState = () => new RevolverStates.ChargeSharp(),
                altPool = WeaponCharges.Pool.Sharpshooter,
            });

            // Slab entries reuse the revolver state classes and set slab to true through an object
            // initializer inside each factory. Every factory call therefore returns a new state
            // with the flag already set.
            Add(new WeaponDef
            {
                id = "SlabPiercer", type = WeaponType.SlabRevolver, variant = WeaponVariant.Blue,
                name = "Piercer Slab Revolver",
                description = string.Format("Fire a slow, heavy shot for <style=cIsDamage>{0}% damage</style> that <style=cIsDamage>pierces</style> one enemy.", 350f),
                altName = "Piercing Shot",
                altDescription = string.Format("Hold to charge, release to fire a huge beam that <style=cIsDamage>pierces</style> up to 6 enemies for <style=cIsDamage>{0}% damage</style>.", 800f),
                primaryState = () => new RevolverStates.Fire { slab = true },
                altState = () => new RevolverStates.ChargePierce { slab = true },
                altPool = WeaponCharges.Pool.Piercer,
            });

            // Shares the Coins pool with the Marksman Revolver, just as the two Piercer entries
            // share the Piercer pool.
            Add(new WeaponDef
            {
                id = "SlabMarksman", type = WeaponType.SlabRevolver, variant = WeaponVariant.Green,
                name = "Marksman Slab Revolver",
                description = string.Format("Fire a slow, heavy shot for <style=cIsDamage>{0}% damage</style> that <style=cIsDamage>pierces</style> one enemy.", 350f),
                altName = "Coin Toss",
                altDescription = "Toss a coin. <style=cIsUtility>Shoot it</style> to ricochet the shot into the nearest enemy for <style=cIsDamage>+50% damage per coin</style>. Thrown farther than the revolver's.",
                primaryState = () => new RevolverStates.Fire { slab = true },
                altState = () => new RevolverStates.ThrowCoin { slab = true },
                altPool = WeaponCharges.Pool.Coins,
            });

            // Unlike the other two slab entries, this one uses its own SlabSharpshooter pool
            // instead of sharing its revolver counterpart's. Its recharge text is 15f / 1.75f,
            // about 8.571, printed as 8.6.
            Add(new WeaponDef
            {
                id = "SlabSharpshooter", type = WeaponType.SlabRevolver, variant = WeaponVariant.Red,
                name = "Sharpshooter Slab Revolver",
                description = string.Format("Fire a slow, heavy shot for <style=cIsDamage>{0}% damage</style> that <style=cIsDamage>pierces</style> one enemy.", 350f),
                altName = "Spin Shot",
                altDescription = string.Format("Hold to spin, release to fire a <style=cIsDamage>piercing</style> beam that <style=cIsDamage>ricochets</style> up to 3 times, homing on enemies, for <style=cIsDamage>{0}% damage</style>. Recharges in {1:0.#}s.", 600f, 15f / 1.75f),
                primaryState = () => new RevolverStates.Fire { slab = true },
                altState = () => new RevolverStates.ChargeSharp { slab = true },
                altPool = WeaponCharges.Pool.SlabSharpshooter,
            });

            // -- Shotgun line --
            string eject = string.Format("Hold to charge, release to launch the core. It <style=cIsDamage>explodes</style> on impact for <style=cIsDamage>{0}% damage</style>. Shoot it with a revolver or the electric railcannon for a <style=cIsDamage>{1}%</style> explosion, or the malicious railcannon for <style=cIsDamage>{2}%</style>.", 400f, 1000f, 3000f);
            // Each shared string is formatted once per Init and assigned to several definitions,
            // so editing one changes every gun that uses it. The eject string above goes to both
            // Core Eject entries, and saw goes to both Chainsaw entries.
            string saw = string.Format("Throw the chainsaw. It <style=cIsDamage>shreds</style> everything in its path for <style=cIsDamage>{0}% damage</style> per hit, then comes back.", 75f);
            // Produces "Fire 12 pellets for 45% damage each.", which is the primary description of
            // all three shotguns.
            string pellets = string.Format("Fire {0} pellets for <style=cIsDamage>{1}% damage</style> each.", 12, 45f);

            // The shotgun and jackhammer Core Eject entries both use ChargeCore as the alternate
            // state and draw on the ShotgunCore pool.
            Add(new WeaponDef
            {
                id = "ShotgunCoreEject", type = WeaponType.Shotgun, variant = WeaponVariant.Blue,
                name = "Core Eject Shotgun", description = pellets,
                altName = "Core Eject", altDescription = eject,
                primaryState = () => new ShotgunStates.Fire(),
                altState = () => new ShotgunStates.ChargeCore(),
                altPool = WeaponCharges.Pool.ShotgunCore,
            });

            // The two Pump entries set no altPool, so they keep whatever default WeaponDef gives
            // that field.
            Add(new WeaponDef
            {
                id = "ShotgunPump", type = WeaponType.Shotgun, variant = WeaponVariant.Green,
                name = "Pump Charge Shotgun", description = pellets,
                altName = "Pump Charge",
                altDescription = "Pump up to twice to add <style=cIsDamage>pellets and damage</style> to the next shot. A third pump <style=cDeath>overloads</style> into an explosion.",
                primaryState = () => new ShotgunStates.Fire(),
                altState = () => new ShotgunStates.Pump(),
            });

            // Shares ThrowSaw and the ShotgunSaw pool with the Sawed-On Jackhammer.
            Add(new WeaponDef
            {
                id = "ShotgunSawedOn", type = WeaponType.Shotgun, variant = WeaponVariant.Red,
                name = "Sawed-On Shotgun", description = pellets,
                altName = "Chainsaw", altDescription = saw,
                primaryState = () => new ShotgunStates.Fire(),
                altState = () => new ShotgunStates.ThrowSaw(),
                altPool = WeaponCharges.Pool.ShotgunSaw,
            });

            // -- Jackhammer line --
            string hammer = string.Format("Hold to pull back, release to smash for <style=cIsDamage>{0}%-{1}% damage</style>. The faster you move, the harder it hits; a red hit overheats it.",
                ShotgunStates.HammerDamage[0] * 100f, ShotgunStates.HammerDamage[2] * 100f);

            // The hammer text above reads ShotgunStates.HammerDamage at indices 0 and 2 and
            // multiplies each by 100, so a stored fraction such as 0.5 prints as 50. That array
            // needs at least three entries by the time Init runs. Its values are read only here,
            // so later changes to them do not reach the text.
            Add(new WeaponDef
            {
                id = "HammerCoreEject", type = WeaponType.Jackhammer, variant = WeaponVariant.Blue,
                name = "Core Eject Jackhammer", description = hammer,
                altName = "Core Eject", altDescription = eject,
                primaryState = () => new ShotgunStates.Hammer(),
                altState = () => new ShotgunStates.ChargeCore(),
                altPool = WeaponCharges.Pool.ShotgunCore,
            });

            // Reads HammerPumpBonus at indices 1, 2 and 3, so that array needs at least four
            // entries; index 0 does not appear in the text. Jackhammers use ShotgunStates.Hammer
            // as the primary state in place of the shotgun's Fire but keep the same alternate
            // states.
            Add(new WeaponDef
            {
                id = "HammerPump", type = WeaponType.Jackhammer, variant = WeaponVariant.Green,
                name = "Pump Charge Jackhammer", description = hammer,
                altName = "Pump Charge",
                altDescription = string.Format("Pump up to twice to <style=cIsDamage>strengthen</style> the next smash (+{0}% / +{1}% damage). A third pump <style=cDeath>overloads</style> into an explosion, adding {2}% to the smash and the blast.",
                    ShotgunStates.HammerPumpBonus[1] * 100f, ShotgunStates.HammerPumpBonus[2] * 100f, ShotgunStates.HammerPumpBonus[3] * 100f),
                primaryState = () => new ShotgunStates.Hammer(),
                altState = () => new ShotgunStates.Pump(),
            });

            // Matches ShotgunSawedOn except for the Hammer primary state and the hammer
            // description.
            Add(new WeaponDef
            {
                id = "HammerSawedOn", type = WeaponType.Jackhammer, variant = WeaponVariant.Red,
                name = "Sawed-On Jackhammer", description = hammer,
                altName = "Chainsaw", altDescription = saw,
                primaryState = () => new ShotgunStates.Hammer(),
                altState = () => new ShotgunStates.ThrowSaw(),
                altPool = WeaponCharges.Pool.ShotgunSaw,
            });

            // -- Nailgun line --
            string zapper = string.Format("Throw a <style=cIsUtility>zapper</style> on a cable. It latches onto an enemy and <style=cIsDamage>zaps it for {0}% damage</style> after 5 seconds, unless the cable snaps from range or lost sight.", 1500f);
            // Each Jumpstart entry appends its own sentence to the zapper string above. That
            // sentence begins with a space so the two read as separate sentences.
            string nails = string.Format("Rapidly fire nails for <style=cIsDamage>{0}% damage</style> each. Ammo refills when you stop firing.", 25f);

            // Among the nailguns, only this entry sets primaryPool, to NailAmmo; its Magnets
            // alternate pool is also used by the Attractor Sawblade Launcher.
            Add(new WeaponDef
            {
                id = "NailgunAttractor", type = WeaponType.Nailgun, variant = WeaponVariant.Blue,
                name = "Attractor Nailgun", description = nails,
                altName = "Magnet", altDescription = "Throw a magnet that sticks to surfaces and enemies. Nails <style=cIsUtility>curve toward it</style>.",
                primaryState = () => new NailgunStates.Fire(),
                altState = () => new NailgunStates.ThrowMagnet(),
                altPool = WeaponCharges.Pool.Magnets,
                primaryPool = WeaponCharges.Pool.NailAmmo,
            });

            // The Overheat entries on the nailgun and the sawblade launcher share the Overheat
            // state and the Heatsinks pool.
            Add(new WeaponDef
            {
                id = "NailgunOverheat", type = WeaponType.Nailgun, variant = WeaponVariant.Green,
                name = "Overheat Nailgun", description = nails,
                altName = "Heatsink", altDescription = "Vent a heatsink: for 2 seconds, nails fire <style=cIsDamage>twice as fast</style> and <style=cIsDamage>ignite</style>.",
                primaryState = () => new NailgunStates.Fire(),
                altState = () => new NailgunStates.Overheat(),
                altPool = WeaponCharges.Pool.Heatsinks,
            });

            // The two Jumpstart entries share the ShootZapper state and the Zapper pool, and
            // differ only in the sentence added to the zapper text.
            Add(new WeaponDef
            {
                id = "NailgunJumpStart", type = WeaponType.Nailgun, variant = WeaponVariant.Red,
                name = "Jumpstart Nailgun", description = nails,
                altName = "Zapper", altDescription = zapper + " While it's attached, nails fire at full speed.",
                primaryState = () => new NailgunStates.Fire(),
                altState = () => new NailgunStates.ShootZapper(),
                altPool = WeaponCharges.Pool.Zapper,
            });

            // bigSaw is the primary description of all three sawblade launchers. Their primary
            // state is FireSawblade, not the nailgun's Fire.
            string bigSaw = string.Format("Fire bouncing sawblades that <style=cIsDamage>pierce</style> for <style=cIsDamage>{0}% damage</style>.", 40f);

            // Sets primaryPool to Saws and shares ThrowMagnet and the Magnets pool with the
            // Attractor Nailgun.
            Add(new WeaponDef
            {
                id = "SawAttractor", type = WeaponType.SawbladeLauncher, variant = WeaponVariant.Blue,
                name = "Attractor Sawblade Launcher", description = bigSaw,
                altName = "Magnet", altDescription = "Throw a magnet that sticks to surfaces and enemies. Sawblades <style=cIsUtility>orbit it</style>.",
                primaryState = () => new NailgunStates.FireSawblade(),
                altState = () => new NailgunStates.ThrowMagnet(),
                altPool = WeaponCharges.Pool.Magnets,
                primaryPool = WeaponCharges.Pool.Saws,
            });

            // The same Overheat state as the nailgun, paired with the FireSawblade primary.
            Add(new WeaponDef
            {
                id = "SawOverheat", type = WeaponType.SawbladeLauncher, variant = WeaponVariant.Green,
                name = "Overheat Sawblade Launcher", description = bigSaw,
                altName = "Heatsink", altDescription = "Vent a heatsink: for 2 seconds, sawblades fire <style=cIsDamage>faster</style> and <style=cIsDamage>ignite</style>.",
                primaryState = () => new NailgunStates.FireSawblade(),
                altState = () => new NailgunStates.Overheat(),
                altPool = WeaponCharges.Pool.Heatsinks,
            });

            // Shares ShootZapper and the Zapper pool with the Jumpstart Nailgun.
            Add(new WeaponDef
            {
                id = "SawJumpStart", type = WeaponType.SawbladeLauncher, variant = WeaponVariant.Red,
                name = "Jumpstart Sawblade Launcher", description = bigSaw,
                altName = "Zapper", altDescription = zapper + " Sawblades that hit the enemy charge it <style=cIsDamage>faster and harder</style>.",
                primaryState = () => new NailgunStates.FireSawblade(),
                altState = () => new NailgunStates.ShootZapper(),
                altPool = WeaponCharges.Pool.Zapper,
            });

            // -- Railcannon line --
            string pierce = string.Format("Fire a beam that <style=cIsDamage>pierces everything</style> for <style=cIsDamage>{0}% damage</style>. Recharges in 16s, shared by all railcannons.", 2500f);
            // All three railcannons set primaryPool to the same Railcannon pool, which matches the
            // shared recharge their text describes. None of them sets altPool, and all use the
            // same Zoom alternate state.
            Add(new WeaponDef
            {
                id = "RailElectric", type = WeaponType.Railcannon, variant = WeaponVariant.Blue,
                name = "Electric Railcannon",
                description = pierce,
                altName = "Zoom", altDescription = "Hold to zoom in.",
                primaryState = () => new RailcannonStates.FireElectric(),
                altState = () => new RailcannonStates.Zoom(),
                primaryPool = WeaponCharges.Pool.Railcannon,
            });

            // Mathf.RoundToInt returns an int, so the first value prints with no decimal part.
            Add(new WeaponDef
            {
                id = "RailScrewdriver", type = WeaponType.Railcannon, variant = WeaponVariant.Green,
                name = "Screwdriver Railcannon",
                description = string.Format("Fire a drill that embeds in an enemy and <style=cIsDamage>drills for {0}% damage</style> over time, spraying blood that heals from farther away (up to <style=cIsHealing>{1}% health</style> with Blood Healing). <style=cIsUtility>Punch</style> the drilled enemy to screwpunch it, sending the drill on. Recharges in 16s, shared by all railcannons.",
                    Mathf.RoundToInt(2000f), 30.000002f),
                altName = "Zoom", altDescription = "Hold to zoom in.",
                primaryState = () => new RailcannonStates.FireScrewdriver(),
                altState = () => new RailcannonStates.Zoom(),
                primaryPool = WeaponCharges.Pool.Railcannon,
            });

            // Formats its damage number inline instead of reusing the pierce string above, but
            // keeps the same shared-recharge wording.
            Add(new WeaponDef
            {
                id = "RailMalicious", type = WeaponType.Railcannon, variant = WeaponVariant.Red,
                name = "Malicious Railcannon",
                description = string.Format("Fire a beam that <style=cIsDamage>explodes</style> on impact for <style=cIsDamage>{0}% damage</style>. Recharges in 16s, shared by all railcannons.", 2000f),
                altName = "Zoom", altDescription = "Hold to zoom in.",
                primaryState = () => new RailcannonStates.FireMalicious(),
                altState = () => new RailcannonStates.Zoom(),
                primaryPool = WeaponCharges.Pool.Railcannon,
            });

            // -- Rocket line --
            string rocket = string.Format("Fire a rocket that <style=cIsDamage>explodes</style> for <style=cIsDamage>{0}% damage</style>. The blast can launch V1.", 500f);
            // The rocket string is the primary description of all three launchers, and all three
            // use RocketStates.Fire. SlotOf places them in slot 4 through its default branch.
            Add(new WeaponDef
            {
                id = "RocketFreezeframe", type = WeaponType.RocketLauncher, variant = WeaponVariant.Blue,
                name = "Freezeframe Rocket Launcher", description = rocket,
                altName = "Freezeframe",
                altDescription = "Toggle to <style=cIsUtility>freeze</style> your rockets in mid-air for up to 5 seconds. Frozen rockets deal <style=cIsDamage>double damage</style>.",
                primaryState = () => new RocketStates.Fire(),
                altState = () => new RocketStates.Freeze(),
                altPool = WeaponCharges.Pool.Freeze,
            });

            // The cannonball text shows a range formatted from two values, 500 and 1000, and the
            // alternate draws on the Cannonball pool.
            Add(new WeaponDef
            {
                id = "RocketCannonball", type = WeaponType.RocketLauncher, variant = WeaponVariant.Green,
                name = "S.R.S. Cannon Rocket Launcher", description = rocket,
                altName = "Cannonball",
                altDescription = string.Format("Hold to charge, release to fire a heavy cannonball that bounces once, for <style=cIsDamage>{0}-{1}% damage</style>.", 500f, 1000f),
                primaryState = () => new RocketStates.Fire(),
                altState = () => new RocketStates.ChargeCannonball(),
                altPool = WeaponCharges.Pool.Cannonball,
            });

            // Registers the last definition, which gets index 23 and ends slot 4. It draws its
            // alternate from the Napalm pool.
            Add(new WeaponDef
            {
                id = "RocketFirestarter", type = WeaponType.RocketLauncher, variant = WeaponVariant.Red,
                name = "Firestarter Rocket Launcher", description = rocket,
                altName = "Napalm",
                altDescription = string.Format("Hold to spray gasoline, using fuel. It soaks enemies; your explosions <style=cIsDamage>ignite</style> them, burning for <style=cIsDamage>{0}% damage</style> per tick, a tick for every glob that soaked them.", 100f),
                primaryState = () => new RocketStates.Fire(),
                altState = () => new RocketStates.Napalm(),
                altPool = WeaponCharges.Pool.Napalm,
            });
        }
    }
}
