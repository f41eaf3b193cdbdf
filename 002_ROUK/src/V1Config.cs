/*
 * Holds every user setting as a static ConfigEntry handle, all null until Init binds them against
 * the ConfigFile the plugin opens. Other code reads each entry's Value, so Init has to run before
 * any of it. The section a setting lands in comes from the first argument of its Bind call, not
 * from the commented group its field is declared under. The key string is what identifies the
 * setting in the file.
 */
using BepInEx.Configuration;

namespace ROUK
{
    internal static class V1Config
    {
        // General
        public static ConfigEntry<string> UltrakillPath;
        // Movement
        public static ConfigEntry<float> WorldScale, Size, MoveSpeed;
        // Combat
        public static ConfigEntry<float> DamageScale;
        /// <summary>
        /// EnableFilth, EnableCerberus and EnableHideousMass are declared in this group, but Init
        /// binds them under the Enemies section.
        /// </summary>
        public static ConfigEntry<bool> WhiplashGrabsTerrain, WhiplashGrabsInteractables, SpikedFistGrabsRockets, EnableFilth, EnableCerberus,
            EnableHideousMass, HitStop, SeparateCoins;
        public static ConfigEntry<bool> UltrakillSecondaryAmounts;
        public static ConfigEntry<bool> WeaponProgression;
        public static ConfigEntry<string> SavedLoadout;
        // Controls
        public static ConfigEntry<bool> ScrollWheelWeapons, ScrollWheelReverse, AutoImportUltrakillKeys;
        public static ConfigEntry<string> ImportedKeyProfiles;
        /// <summary>
        /// Declared after the Controls fields, but bound under the Combat section.
        /// </summary>
        public static ConfigEntry<float> ExplosionSelfDamage;
        // Visuals
        public static ConfigEntry<float> ViewmodelFov, Fov, ScreenShake;
        public static ConfigEntry<bool> BloodEnabled;
        /// <summary>
        /// MaxBloodstains is held as a float even though it counts stains.
        /// </summary>
        public static ConfigEntry<float> MaxBloodstains, BloodstainChance, BloodstainLifetime;
        /// <summary>The top of the lifetime slider; at it a stain never times out.</summary>
        public const float InfiniteBloodstainLifetime = 360f;
        public static ConfigEntry<bool> CameraTilt;

        // Assets
        public static ConfigEntry<bool> UseUltrakillAssets;
        public static ConfigEntry<bool> EnableUltrakillAudio, LandingIntroCue, ShopMusic;
        public static ConfigEntry<float> UltrakillVolume;
        // Debugging
        public static ConfigEntry<bool> DebugAutoStart, DebugAutoTest;
        public static ConfigEntry<string> DebugScreenshotDir;

        public static void Init(ConfigFile config)
        {
            // Bind returns the entry for a section plus key; renaming a key string makes BepInEx
            // treat it as a new setting at its default, leaving the old value unused in the file.
            UltrakillPath = config.Bind("General", "UltrakillPath", "",
                "Path to your ULTRAKILL install (the folder containing ULTRAKILL_Data). Leave empty to auto-detect from Steam.");
            UseUltrakillAssets = config.Bind("General", "UseUltrakillAssets", true,
                "Load V1's model, arms and weapon models from your local ULTRAKILL install.");
            // Its description says a change needs a restart, and Plugin.Awake reads this value
            // once at startup through AudioEnabler.Apply.
            EnableUltrakillAudio = config.Bind("General", "EnableUltrakillAudio", true,
                "Play ULTRAKILL's own sounds. Risk of Rain 2 ships with Unity's audio engine switched off, so this flips that one "
                + "setting in Risk of Rain 2_Data/globalgamemanagers (a backup is kept in BepInEx/config/ROUK). Needs a game restart. "
                + "Turning it off restores the original.");
            // No acceptable-value range is passed to this or any other Bind here, so out-of-range
            // numbers typed into the file reach the code unclamped.
            UltrakillVolume = config.Bind("General", "UltrakillVolume", 0.5f,
                "Volume of ULTRAKILL's sounds, on top of the game's master and sound-effect volume.");
            LandingIntroCue = config.Bind("General", "LandingIntroCue", true,
                "V1's arrival at the start of a stage: on, it crashes down in a meteor, plays V2's intro and V2's music cue from 1-4 "
                + "(the music needs EnableUltrakillAudio); off, it rides the drop pod like the other survivors.");
            ShopMusic = config.Bind("General", "ShopMusic", true,
                "At the shop terminal, play ULTRAKILL's shop jingle and music (following the game's music volume) and fade out the "
                + "level's music, as ULTRAKILL does. Needs EnableUltrakillAudio.");

            // Default 0.6: by the description, a distance of 10 ULTRAKILL units becomes 6 here,
            // and 1 leaves values raw.
            WorldScale = config.Bind("Movement", "WorldScale", 0.6f,
                "ULTRAKILL distances/speeds are multiplied by this to fit Risk of Rain 2's scale (V1 is 3.5 units tall in ULTRAKILL). 1 = raw ULTRAKILL values.");
            MoveSpeed = config.Bind("Movement", "MoveSpeed", 1f,
                "Multiplier on V1's walking, air-strafing, dash and slide speed (1 = ULTRAKILL's). Jumps and slams are unaffected.");
            // The default 2 means twice Commando's size, per the description, and a change only
            // applies on restart.
            Size = config.Bind("Movement", "Size", 2f,
                "V1's size relative to Commando (affects hitbox and model, not movement speed). Requires a restart.");

            // By its description, at the default 1 damage is unchanged, and 0.5 would halve a 3.0
            // coefficient to 1.5.
            DamageScale = config.Bind("Combat", "DamageScale", 1f, "Multiplier applied to every V1 damage coefficient.");
            WhiplashGrabsTerrain = config.Bind("Combat", "WhiplashGrabsTerrain", false,
                "If true the ULTRAKILL whiplash also latches onto terrain (ULTRAKILL itself only grabs enemies and hook points).");
            WhiplashGrabsInteractables = config.Bind("Combat", "WhiplashGrabsInteractables", false,
                "If true the whiplash also latches onto interactables (chests, shrines, terminals, the teleporter...) and pulls V1 to them.");
            SpikedFistGrabsRockets = config.Bind("Combat", "SpikedFistGrabsRockets", true,
                "If true, V1's Spiked Whiplash (Loader's Spiked Fist) also grabs onto V1's own rockets in flight and drags V1 after them.");
            // The three enemy toggles share the Enemies section, and their descriptions say a game
            // restart is needed for a change to apply.
            EnableFilth = config.Bind("Enemies", "EnableFilth", true,
                "Add ULTRAKILL's Filth as a monster: fodder that spawns wherever beetles do, with a beetle's health, faster, biting. Needs ULTRAKILL installed and a game restart.");
            EnableCerberus = config.Bind("Enemies", "EnableCerberus", true,
                "Add ULTRAKILL's Cerberus as a miniboss on every stage, at twice a Clay Templar's cost and with its toughness, behaving as on ULTRAKILL's Standard. Needs ULTRAKILL installed and a game restart.");
            EnableHideousMass = config.Bind("Enemies", "EnableHideousMass", true,
                "Add ULTRAKILL's Hideous Mass as a champion on every stage, at a Stone Titan's cost and toughness, behaving as on ULTRAKILL's Standard. Needs ULTRAKILL installed and a game restart.");
            UltrakillSecondaryAmounts = config.Bind("Combat", "UltrakillSecondaryAmounts", false,
                "Give V1 ULTRAKILL's default amount of alt-fire charges: 4 coins, 3 attractor magnets and 2 heatsinks. Off: 1 of each (Backup Magazines add more either way).");
            // Per its description, the shooter's own setting decides, so two players in one run
            // may follow different coin rules.
            SeparateCoins = config.Bind("Combat", "SeparateCoins", true,
                "In multiplayer, each V1's shots, punches and whiplash only use the coins that V1 threw. Off: any player's coins can be used. Follows the setting of the player doing the shooting.");
            HitStop = config.Bind("Combat", "HitStop", true,
                "ULTRAKILL's hit-stop: the game freezes for a split second on parries and jackhammer hits. Singleplayer only: it never happens in multiplayer.");

            ScrollWheelWeapons = config.Bind("Controls", "ScrollWheelWeapons", true,
                "Scroll the mouse wheel to switch to the next / previous weapon (every variant of every slot, in order), like ULTRAKILL.");
            ScrollWheelReverse = config.Bind("Controls", "ScrollWheelReverse", false,
                "Reverse the mouse wheel's weapon direction (by default scrolling up goes to the next weapon).");
            // Works together with ImportedKeyProfiles below: that entry records which profiles
            // were already imported, which keeps the automatic import to each profile's first
            // sign-in.
            AutoImportUltrakillKeys = config.Bind("Controls", "AutoImportUltrakillKeys", true,
                "The first time each Risk of Rain 2 profile signs in, copy your ULTRAKILL binds onto V1's keys, except keys you've already changed. "
                + "The button in Settings > V1 Settings imports them again at any time.");
            ImportedKeyProfiles = config.Bind("Controls", "ImportedKeyProfiles", "",
                "Profiles that have had their ULTRAKILL keys imported automatically. Remove a profile (or clear this) to import again.");
            WeaponProgression = config.Bind("Combat", "WeaponProgression", true,
                "If true, V1 starts each run with only the Piercer revolver, gets one more standard weapon for every boss beaten, and buys the other colours "
                + "($25 each, scaled each stage like a chest) at the shop terminal that goes up near V1 each stage; a colour's standard and alternate weapon are switched between for free. "
                + "If false, every weapon's three colours are available from the start, and the shop terminal is used to switch colours to their alternate weapons and to reorder them.");
            SavedLoadout = config.Bind("Combat", "SavedLoadout", "",
                "Your slot setup from the shop terminal (each colour's standard or alternate weapon, the order of the colours, the unequipped ones), kept from run to run. "
                + "Saved automatically; clear it to start from the default setup.");
            // The default 0.25 is a quarter of max health: by the description, a V1 with 400 max
            // health loses 100 per self-caught explosion, and 0 removes the damage but keeps the
            // launch.
            ExplosionSelfDamage = config.Bind("Combat", "ExplosionSelfDamage", 0.25f,
                "Fraction of V1's max health that its own self-damaging explosions (core eject, over-pump, jackhammer pump, projectile boost, "
                + "malicious railcannon, cannonball) take when V1 is caught in them, like ULTRAKILL. 0 turns it off; the launch still happens.");

            // Stored under the key FirstPersonFov although the field is named Fov; the file shows
            // the key.
            Fov = config.Bind("Visuals", "FirstPersonFov", 90f,
                "Vertical field of view of V1's first-person camera (Risk of Rain 2's default camera uses 60).");
            // Percent rather than a fraction: 100 is full shake, 50 is half, 0 is none.
            ScreenShake = config.Bind("Visuals", "ScreenShake", 100f,
                "ULTRAKILL's screen shake (explosions), in percent: 0 turns it off.");
            // The key in the file is Blood, not BloodEnabled.
            BloodEnabled = config.Bind("Visuals", "Blood", true,
                "ULTRAKILL's blood: V1's hits spray its blood splatters, which stain the world. Off, only their sound plays (as in ULTRAKILL).");
            // The default 100000 sits inside the 10000 to 500000 span the description gives; per
            // the description, a change applies from the next stage.
            MaxBloodstains = config.Bind("Visuals", "MaxBloodstains", 100000f,
                "Most bloodstains kept on a stage (10000 to 500000, as ULTRAKILL's slider); past it the oldest go. Takes effect on the next stage.");
            // Percent: the default 50 means roughly one drop in two leaves a stain.
            BloodstainChance = config.Bind("Visuals", "BloodstainChance", 50f,
                "Chance, in percent, that a drop of blood hitting the world leaves a stain (ULTRAKILL's Bloodstain Chance).");
            // The default is InfiniteBloodstainLifetime, the slider's top, so stains are kept for
            // good unless a user lowers the value into the 1 to 359 range.
            BloodstainLifetime = config.Bind("Visuals", "BloodstainLifetime", InfiniteBloodstainLifetime,
                "Seconds a bloodstain lasts before it disappears (1 to 360); 360 keeps them for good.");

            // The Debug section's keys differ from their field names: AutoStartRun, AutoTest and
            // ScreenshotDir.
            DebugAutoStart = config.Bind("Debug", "AutoStartRun", false,
                "Development: skip the menus and start a singleplayer run as V1.");
            DebugAutoTest = config.Bind("Debug", "AutoTest", false,
                "Development: drive V1 through its moves and weapons after spawning and log the results.");
            DebugScreenshotDir = config.Bind("Debug", "ScreenshotDir", "",
                "Development: if set, the auto-test saves in-game screenshots (game frame only) here.");

            // Bound after the Debug entries but still in the Visuals section; the order of Bind
            // calls does not move a setting between sections.
            CameraTilt = config.Bind("Visuals", "CameraTilt", true, "ULTRAKILL's camera tilt when strafing (stronger while dashing).");
            // Separate from Fov: this value is for the arms and weapons, the other for the
            // first-person camera.
            ViewmodelFov = config.Bind("Visuals", "ViewmodelFov", 90f,
                "Field of view used to render V1's arms and weapons in first person.");
        }
    }
}
