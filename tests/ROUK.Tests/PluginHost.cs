using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using ROUK.Patcher;
using ROUK.Survivor;
using UnityEngine;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>Tests that touch the host's static state run one at a time.</summary>
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }

    /// <summary>
    /// Starts the plug-in once for the whole test run, as the example does: a game folder in a
    /// temporary directory (its globalgamemanagers with audio off, and V1's settings under the old
    /// file name, with UltrakillPath set to the other game's stand-in install copied beside the
    /// tests), the loader's folders pointed at it, the patcher run, the engine's audio started, the
    /// plug-in listed, its object created with Plugin added, and a second of frames stepped.
    /// </summary>
    internal static class PluginHost
    {
        public static readonly string Game = Path.Combine(Path.GetTempPath(), "rouk-game-" + Guid.NewGuid().ToString("N"));
        public static string Data => Path.Combine(Game, "Game_Data");
        public static string Config => Path.Combine(Game, "BepInEx", "config");
        public static GameObject Host { get; private set; }
        public static readonly string Install = Path.Combine(AppContext.BaseDirectory, "OtherGame");

        public static void Start()
        {
            if (Host == null)
            {
                Directory.CreateDirectory(Path.Combine(Data, "Managed"));
                Directory.CreateDirectory(Config);
                File.WriteAllBytes(Path.Combine(Data, "globalgamemanagers"), PatcherTests.GameManagers(1));
                File.WriteAllText(Path.Combine(Config, "com.oblalor.rouk.cfg"), "[General]\nUltrakillVolume = 0.25\nUltrakillPath = " + Install + "\n");
            }
            Paths.ManagedPath = Path.Combine(Data, "Managed");
            Paths.ConfigPath = Config;
            Application.dataPath = Data;
            if (Host != null)
            {
                return;
            }
            AudioPatcher.Initialize();
            Engine.StartAudio();
            var meta = MetadataHelper.GetMetadata(typeof(Plugin));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            Host = new GameObject("BepInEx_Manager");
            Host.AddComponent<Plugin>();
            Engine.Run(1f);
        }

        public static LocalUser User { get; private set; }
        public static CharacterMaster Master { get; private set; }

        /// <summary>
        /// V1 as the local player's body, its feet at the point, as the game spawns a survivor: the local user with its
        /// network user, a player master whose body prefab is V1's, and the body it spawns. A
        /// body spawned before is destroyed first.
        /// </summary>
        public static CharacterBody SpawnV1(Vector3 at = default)
        {
            Start();
            if (User == null)
            {
                User = LocalUserManager.AddUser(new UserProfile { name = "Tester" });
                User.currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            }
            if (Master)
            {
                if (Master.GetBody()) UnityEngine.Object.DestroyImmediate(Master.GetBody().gameObject);
                UnityEngine.Object.DestroyImmediate(Master.gameObject);
            }
            var body = SpawnPlayer(User.currentNetworkUser, at);
            Master = body.master;
            return body;
        }

        /// <summary>V1 as the body of this network user's player, as the game spawns a survivor: a player
        /// master whose body prefab is V1's, linked to the user, and the body it spawns, stepped a frame.</summary>
        public static CharacterBody SpawnPlayer(NetworkUser user, Vector3 at = default)
        {
            var go = new GameObject("PlayerMaster");
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = V1Content.bodyPrefab;
            go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            var body = master.SpawnBody(at, Quaternion.identity);
            Engine.Step();
            return body;
        }
    }
}
