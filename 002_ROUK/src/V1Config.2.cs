/*
 * Declares every user setting of the mod as a static BepInEx config entry and binds them all in
 * one Init call, which the plugin makes before any other setup. Other code reads the current value
 * through each field's Value. Each entry is identified by its section and key strings, not by the
 * field name. Bind returns the value already saved in the config file when one exists, and the
 * default shown here only applies when the key is new. Until Init runs, every field is null.
 */
using BepInEx.Configuration;

namespace ROUK
{
    internal static class V1Config
    {
        /// <summary>
        /// An empty string is the default, and its description ties an empty value to
        /// auto-detection. The path is only stored here.
        /// </summary>
        public static ConfigEntry<string> UltrakillPath;
        /// <summary>
        /// A distance multiplier, for example an ULTRAKILL distance of 10 units becomes 6 at the
        /// default 0.6, and 1 keeps raw values.
        /// </summary>
        public static ConfigEntry<float> WorldScale;
        public static ConfigEntry<float> Size;
        public static ConfigEntry<float> MoveSpeed;
        /// <summary>
        /// Multiplies every V1 damage coefficient. CoinChargeback, for one, multiplies its
        /// reflected beam's base damage by it.
        /// </summary>
        public static ConfigEntry<float> DamageScale;
        public static ConfigEntry<bool> WhiplashGrabsTerrain;
        public static ConfigEntry<bool> WhiplashGrabsInteractables;
        public static ConfigEntry<bool> SpikedFistGrabsRockets;
        public static ConfigEntry<bool> HitStop;
        public static ConfigEntry<bool> WeaponProgression;
        public static ConfigEntry<bool> ScrollWheelWeapons;
        public static ConfigEntry<bool> ScrollWheelReverse;
        /// <summary>
        /// A fraction of max health, for example at 0.25 a V1 with 400 max health takes 100 from
        /// each of its own self-damaging explosions. Per its description, 0 removes the damage but
        /// keeps the launch.
        /// </summary>
        public static ConfigEntry<float> ExplosionSelfDamage;
        public static ConfigEntry<float> ViewmodelFov;
        /// <summary>
        /// Bound under the key "FirstPersonFov", so renaming the field keeps saved values, but
        /// changing the key string would drop them.
        /// </summary>
        public static ConfigEntry<float> Fov;
        public static ConfigEntry<bool> CameraTilt;
        public static ConfigEntry<bool> UseUltrakillAssets;
        /// <summary>
        /// Per its description, this setting edits a game data file and needs a restart. Plugin
        /// applies it through AudioEnabler before any other system loads sound.
        /// </summary>
        public static ConfigEntry<bool> EnableUltrakillAudio;
        public static ConfigEntry<float> UltrakillVolume;
        public static ConfigEntry<bool> ShopMusic;
        public static ConfigEntry<bool> LandingIntroCue;

        // Development switches.
        public static ConfigEntry<bool> DebugAutoStart;
        public static ConfigEntry<bool> DebugAutoTest;
        public static ConfigEntry<string> DebugScreenshotDir;

        /// <summary>
        /// Every entry must be bound here before its field is read. Changing a section or key
        /// string makes BepInEx treat the entry as new, so users lose their saved value and get the
        /// default again.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Empty by default. Its description says an empty path means auto-detect.
            UltrakillPath = config.Bind("General", "UltrakillPath", "",
                "Path to your ULTRAKILL install (the folder containing ULTRAKILL_Data). Leave empty to auto-detect from Steam.");
            UseUltrakillAssets = config.Bind("General", "UseUltrakillAssets", true,
                "Load V1's model, arms and weapon models from your local ULTRAKILL install.");
            EnableUltrakillAudio = config.Bind("General", "EnableUltrakillAudio", true,
                "Play ULTRAKILL's own sounds. Risk of Rain 2 ships with Unity's audio engine switched off, so this " +
                "flips that one setting in Risk of Rain 2_Data/globalgamemanagers (a backup is kept in " +
                "BepInEx/config/ROUK). Needs a game restart. Turning it off restores the original.");
            UltrakillVolume = config.Bind("General", "UltrakillVolume", 0.5f,
                "Volume of ULTRAKILL's sounds, on top of the game's master and sound-effect volume.");
            LandingIntroCue = config.Bind("General", "LandingIntroCue", true,
                "Play V2's intro music cue from 1-4 when V1 lands at the start of a stage. Needs EnableUltrakillAudio.");
            ShopMusic = config.Bind("General", "ShopMusic", true,
                "At the shop terminal, play ULTRAKILL's shop jingle and music (following the game's music volume) " +
                "and fade out the level's music, as ULTRAKILL does. Needs EnableUltrakillAudio.");
            // The description's V1 height gives a worked check: 3.5 ULTRAKILL units times 0.6 is
            // 2.1.
            WorldScale = config.Bind("Movement", "WorldScale", 0.6f,
                "ULTRAKILL distances/speeds are multiplied by this to fit Risk of Rain 2's scale (V1 is 3.5 units tall in ULTRAKILL). 1 = raw ULTRAKILL values.");
            // Per its description, this scales walking, strafing, dash and slide speed only. Jumps
            // and slams are left as they are.
            MoveSpeed = config.Bind("Movement", "MoveSpeed", 0.8f,
                "Multiplier on V1's walking, air-strafing, dash and slide speed (1 = ULTRAKILL's). Jumps and slams are unaffected.");
            // Its description states this is read once and needs a restart, so changing it mid-run
            // does nothing.
            Size = config.Bind("Movement", "Size", 2f,
                "V1's size relative to Commando (affects hitbox and model, not movement speed). Requires a restart.");
            DamageScale = config.Bind("Combat", "DamageScale", 1f,
                "Multiplier applied to every V1 damage coefficient.");
            WhiplashGrabsTerrain = config.Bind("Combat", "WhiplashGrabsTerrain", false,
                "If true the ULTRAKILL whiplash also latches onto terrain (ULTRAKILL itself only grabs enemies and hook points).");
            WhiplashGrabsInteractables = config.Bind("Combat", "WhiplashGrabsInteractables", false,
                "If true the whiplash also latches onto interactables (chests, shrines, terminals, the teleporter...) and pulls V1 to them.");
            SpikedFistGrabsRockets = config.Bind("Combat", "SpikedFistGrabsRockets", true,
                "If true, V1's Spiked Whiplash (Loader's Spiked Fist) also grabs onto V1's own rockets in flight and drags V1 after them.");
            // Per its description, the hit-stop never happens in multiplayer.
            HitStop = config.Bind("Combat", "HitStop", false,
                "ULTRAKILL's hit-stop: the game freezes for a split second on parries and jackhammer hits. Singleplayer only: it never happens in multiplayer.");
            ScrollWheelWeapons = config.Bind("Controls", "ScrollWheelWeapons", true,
                "Scroll the mouse wheel to switch to the next / previous weapon (every variant of every slot, in order), like ULTRAKILL.");
            ScrollWheelReverse = config.Bind("Controls", "ScrollWheelReverse", false,
                "Reverse the mouse wheel's weapon direction (by default scrolling up goes to the next weapon).");
            // This Combat entry sits among the Controls bindings here. Its section string, not
            // where it is bound, decides where it is stored.
            WeaponProgression = config.Bind("Combat", "WeaponProgression", true,
                "If true, V1 starts each run with only the Piercer revolver, gets one more standard weapon for every boss beaten, and buys the variants and alternate weapons at the shop terminal that goes up near V1 each stage. If false, every weapon's three colours are available from the start, and the shop terminal is used to switch colours to their alternate weapons and to reorder them.");
            ExplosionSelfDamage = config.Bind("Combat", "ExplosionSelfDamage", 0.25f,
                "Fraction of V1's max health that its own self-damaging explosions (core eject, over-pump, jackhammer pump, projectile boost, malicious railcannon, cannonball) take when V1 is caught in them, like ULTRAKILL. 0 turns it off; the launch still happens.");
            Fov = config.Bind("Visuals", "FirstPersonFov", 90f,
                "Vertical field of view of V1's first-person camera (Risk of Rain 2's default camera uses 60).");
            DebugAutoStart = config.Bind("Debug", "AutoStartRun", false,
                "Development: skip the menus and start a singleplayer run as V1.");
            DebugAutoTest = config.Bind("Debug", "AutoTest", false,
                "Development: drive V1 through its moves and weapons after spawning and log the results.");
            // Left empty, no path is stored. Its description says screenshots are saved only when
            // this is set.
            DebugScreenshotDir = config.Bind("Debug", "ScreenshotDir", "",
                "Development: if set, the auto-test saves in-game screenshots (game frame only) here.");

            // These two Visuals entries are bound after the Debug ones. The section string, not
            // the call order, groups them.
            CameraTilt = config.Bind("Visuals", "CameraTilt", true,
                "ULTRAKILL's camera tilt when strafing (stronger while dashing).");
            ViewmodelFov = config.Bind("Visuals", "ViewmodelFov", 90f,
                "Field of view used to render V1's arms and weapons in first person.");

        }
    }
}
