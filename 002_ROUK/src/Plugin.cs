/*
 * BepInEx entry point for the mod. Awake records the plugin instance and logger, opens the
 * settings file (renaming an older-named file first), binds every setting, then calls each
 * subsystem's Init in a fixed sequence and attaches the debug component. Update forwards every
 * frame to V1Sound.UpdateVolume. The static Instance and Log are shared with the rest of the mod,
 * so any setup that reads settings must come after V1Config.Init.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ROUK.Common;
using ROUK.Compat;
using ROUK.Debugging;
using ROUK.Enemies;
using ROUK.Music;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.States;
using ROUK.Survivor;
using ROUK.UkAssets;
using ROUK.Visuals;

namespace ROUK
{
    /// <summary>
    /// BepInEx refuses to load the plugin unless every hard dependency is present; the soft one
    /// only makes this load after ProperSave when ProperSave is installed.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pseudopulse.Rebindables", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.oblalor.rouk";
        public const string Name = "ROUK";
        public const string Version = "0.8.9";

        /// <summary>
        /// Set at the start of Awake; ConfigFileFor passes it to MetadataHelper, so it must be
        /// assigned before the config is opened.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // The config file users edit, named like the mod ("ultrakill.rouk.cfg" in BepInEx/config).
        public const string ConfigFileName = "ultrakill.rouk.cfg";
        // The name V1's settings carried before that.
        private const string OldConfigFileName = "com.oblalor.rouk.cfg";

        void Update()
        {
            V1Sound.UpdateVolume();
        }
        /// <summary>Opens our config file, moving V1's settings there from the pre-rename name so nothing's lost.</summary>
        private static ConfigFile ConfigFileFor()
        {
            string oldPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, OldConfigFileName);
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, ConfigFileName);
            try
            {
                // Moves only when the new file is absent, so an existing file under the new name
                // is never overwritten; if both exist, the old one is left in place.
                if (!System.IO.File.Exists(path) && System.IO.File.Exists(oldPath))
                {
                    System.IO.File.Move(oldPath, path);
                    Log.LogInfo("ROUK: moved its settings from " + OldConfigFileName + " to " + ConfigFileName);
                }
            }
            catch (System.Exception e) { Log.LogWarning("ROUK: couldn't move " + OldConfigFileName + " to " + ConfigFileName + ": " + e.Message); }
            // Reached whether or not the move worked: on failure the warning is logged and the
            // file at the new name is opened anyway.
            return new ConfigFile(path, true, MetadataHelper.GetMetadata(Instance));
        }

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // V1Config.Init binds all entries from this file, and the next line reads one of them,
            // so this must run first.
            V1Config.Init(ConfigFileFor());
            AudioEnabler.Apply(V1Config.EnableUltrakillAudio.Value);
            V1Keybinds.Init();
            V1ControlsTab.Init();
            UltrakillKeyImport.Init();
            NetMessages.Init();
            ItemCompat.Init();
            HitStop.Init();
            // Soft dependency: only hooked when ProperSave is installed.
            if (Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ProperSave"))
                ProperSaveCompat.Init();
            V1Conductor.Init();
            V1Landing.Init();
            V1Jukebox.Init();
            V1CharacterSelectMusic.Init();
            V1WeaponProgressionToggle.Init();
            UltrakillMissingNotice.Init();
            PrefabDump.Init();

            V1Content.Init();
            Filth.Init();
            Cerberus.Init();
            HideousMass.Init();
            FirstPersonSobel.Init();
            UkBurnFx.Init();
            OilDarkening.Init();
            V1HealthDecimals.Init();
            // Added as a component on the plugin's own GameObject, so it lives as long as that
            // object does.
            gameObject.AddComponent<DebugTools>();

            Log.LogInfo("ROUK loaded");
        }
    }
}
