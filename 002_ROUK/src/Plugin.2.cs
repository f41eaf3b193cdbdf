/*
 * Loads the mod under BepInEx and runs every subsystem's setup once, in a fixed order, from Awake.
 * Shared statics are filled first and the config is bound before anything that reads it. Each
 * frame it keeps the ULTRAKILL sound volume current. It also attaches the debug tools to the
 * plugin's own object.
 */
using BepInEx;
using ROUK.Projectiles;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Debugging;
using ROUK.Music;
using ROUK.Net;
using ROUK.States;
using ROUK.UkAssets;
using UnityEngine;

namespace ROUK
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pseudopulse.Rebindables", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.oblalor.rouk";
        public const string Name = "ROUK";
        public const string Version = "0.7.6";

        /// <summary>
        /// Set in Awake. Other code reaches the plugin and its logger through these statics, so
        /// both are null until Awake has run.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Update()
        {
            // Runs every frame, so a volume change takes effect without a restart.
            V1Sound.UpdateVolume();
        }

        private void Awake()
        {
            // Assigned before any Init call, so every later step can already log through Log.
            Instance = this;
            Log = Logger;

            // Must come first: AudioEnabler.Apply on the next line reads
            // EnableUltrakillAudio.Value, and every V1Config field is null until Init has bound
            // it.
            V1Config.Init(Config);
            AudioEnabler.Apply(V1Config.EnableUltrakillAudio.Value); // before any sound loads
            V1Keybinds.Init();
            V1ControlsTab.Init();
            NetMessages.Init();
            ItemCompat.Init();
            V1Conductor.Init();
            V1Landing.Init();
            V1Jukebox.Init();
            UltrakillMissingNotice.Init();
            // Dev tooling.
            PrefabDump.Init();
            ROUK.Survivor.V1Content.Init();

            // The component lives on the plugin's own GameObject, so it exists for as long as the
            // plugin does.
            gameObject.AddComponent<DebugTools>();
            Log.LogInfo($"ROUK loaded");
        }
    }
}
