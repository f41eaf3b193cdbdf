using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using ROUK.Common;
using ROUK.UkAssets;
using UnityEngine;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>
    /// The other game's install, as the user has it: a folder holding its Addressables catalog
    /// (ULTRAKILL_Data/StreamingAssets/aa/catalog.json, in the binary key/bucket/entry form UkCatalog
    /// reads), the one bundle its entries name (bytes holding no asset line of the stand-in bundle form,
    /// so it opens and gives nothing) and, when given, Preferences/Binds.json.
    /// </summary>
    internal static class UkInstall
    {
        public const string V1Guid = "a1b2c3d4e5f60718293a4b5c6d7e8f90";
        public const string SoundGuid = "0f9e8d7c6b5a49382716f5e4d3c2b1a0";
        public const string Bundle = "StandaloneWindows64/v1_assets_all.bundle";

        public static string NewDir(string what) => Path.Combine(Path.GetTempPath(), "rouk-" + what + "-" + Guid.NewGuid().ToString("N"));

        public static string Make(string root, string bindsJson = null)
        {
            string aa = UltrakillLocator.AddressablesDir(root);
            Directory.CreateDirectory(Path.Combine(aa, "StandaloneWindows64"));
            File.WriteAllBytes(Path.Combine(aa, Bundle), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(aa, "catalog.json"), Catalog());
            if (bindsJson != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "Preferences"));
                File.WriteAllText(Path.Combine(root, "Preferences", "Binds.json"), bindsJson);
            }
            return root;
        }

        // Internal ids: the bundle (behind a "{...}" placeholder, with backslashes), an asset path (not a
        // GUID, so passed over), and two GUIDs. Keys: V1's prefab path, the bundle's key, a sound path in
        // UTF-16 and an int key. Each path's bucket lists its entries; each asset entry depends on the
        // bundle key's bucket.
        static string Catalog()
        {
            string[] ids =
            {
                "{UnityEngine.AddressableAssets.Addressables.RuntimePath}\\StandaloneWindows64\\v1_assets_all.bundle",
                "Assets/Prefabs/V1.prefab", V1Guid, SoundGuid,
            };
            var keys = new MemoryStream();
            var kw = new BinaryWriter(keys);
            kw.Write(4);
            void Str(byte type, Encoding enc, string s) { var b = enc.GetBytes(s); kw.Write(type); kw.Write(b.Length); kw.Write(b); }
            Str(0, Encoding.ASCII, "Assets/Prefabs/V1.prefab");
            Str(0, Encoding.ASCII, "v1_assets_all.bundle");
            Str(1, Encoding.Unicode, "Assets/Sounds/Shoot1c4.wav");
            kw.Write((byte)4); kw.Write(7);

            int[][] entries = { new[] { 0, 0, -1, 0, 0, 0, 0 }, new[] { 1, 1, 1, 0, 0, 0, 0 }, new[] { 2, 1, 1, 0, 0, 0, 0 }, new[] { 3, 1, 1, 0, 0, 0, 0 } };
            var entryData = new MemoryStream();
            var ew = new BinaryWriter(entryData);
            ew.Write(entries.Length);
            foreach (var e in entries) foreach (var v in e) ew.Write(v);

            int[][] buckets = { new[] { 1, 2 }, new[] { 0 }, new[] { 3 }, new int[0] };
            var bucketData = new MemoryStream();
            var bw = new BinaryWriter(bucketData);
            bw.Write(buckets.Length);
            foreach (var b in buckets) { bw.Write(0); bw.Write(b.Length); foreach (var i in b) bw.Write(i); }

            return "{\"m_InternalIds\":[" + string.Join(",", ids.Select(i => "\"" + i.Replace("\\", "\\\\") + "\"")) + "],"
                + "\"m_KeyDataString\":\"" + Convert.ToBase64String(keys.ToArray()) + "\","
                + "\"m_BucketDataString\":\"" + Convert.ToBase64String(bucketData.ToArray()) + "\","
                + "\"m_EntryDataString\":\"" + Convert.ToBase64String(entryData.ToArray()) + "\"}";
        }

        const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        static void Set(Type t, string field, object value) => t.GetField(field, Static).SetValue(null, value);

        /// <summary>
        /// The plug-in's start as it goes with UltrakillPath pointing at <paramref name="root"/> (null: unset):
        /// the locator's and the loader's once-per-session results are dropped and the loader's Init runs, as
        /// the start runs it. Disposing restores the setting and runs the same again.
        /// </summary>
        public static IDisposable Use(string root)
        {
            string before = V1Config.UltrakillPath.Value;
            Restart(root ?? "");
            return new Undo(() => Restart(before));
        }

        static void Restart(string path)
        {
            V1Config.UltrakillPath.Value = path;
            Set(typeof(UltrakillLocator), "cached", null);
            var loader = typeof(UkAssetLoader);
            Set(loader, "initialized", false);
            Set(loader, "dependenciesOpened", false);
            Set(loader, "catalog", null);
            Set(loader, "byName", null);
            ((System.Collections.IDictionary)loader.GetField("bundles", Static).GetValue(null)).Clear();
            ((System.Collections.IDictionary)loader.GetField("cache", Static).GetValue(null)).Clear();
            loader.GetProperty("available", Static).SetValue(null, false);
            ((System.Collections.IDictionary)typeof(V1Sound).GetField("clips", Static).GetValue(null)).Clear();
            ((System.Collections.IDictionary)typeof(V1Sound).GetField("retryAt", Static).GetValue(null)).Clear();
            UkAssetLoader.Init();
        }

        sealed class Undo : IDisposable
        {
            Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() { undo?.Invoke(); undo = null; }
        }

        /// <summary>The custom music folder of the install in the settings, made with these empty files in it;
        /// disposing removes it.</summary>
        public static IDisposable CustomMusic(out string folder, params string[] files)
        {
            string music = folder = Directory.CreateDirectory(ROUK.Music.V1Jukebox.CustomMusicFolder).FullName;
            foreach (var file in files) File.WriteAllText(Path.Combine(music, file), "");
            return new Undo(() => Directory.Delete(music, true));
        }

        /// <summary>The log lines written while the returned list is open.</summary>
        public static IDisposable Capture(out List<string> lines)
        {
            var list = lines = new List<string>();
            Action<string> add = line => { lock (list) list.Add(line); };
            BepInEx.Logging.Logger.Listeners += add;
            return new Undo(() => BepInEx.Logging.Logger.Listeners -= add);
        }

        /// <summary>The game's console, which the game has from its start.</summary>
        public static RoR2.Console Console()
        {
            if (!RoR2.Console.instance) new GameObject("Console").AddComponent<RoR2.Console>();
            return RoR2.Console.instance;
        }

        public static void CloseDialogs()
        {
            foreach (var box in SimpleDialogBox.instancesList.ToList()) UnityEngine.Object.DestroyImmediate(box.rootObject);
        }
    }

    /// <summary>V1's sounds: the other game's clips through the engine's audio, else the game's own sound; the listener's volume and pause.</summary>
    [Collection("host")]
    public class SoundTests
    {
        public SoundTests() => PluginHost.Start();

        [Theory]
        [InlineData(true, true, "Shoot1c4", null)]
        [InlineData(true, false, null, "Play_bandit2_m1_rifle")]
        [InlineData(false, true, null, "Play_bandit2_m1_rifle")]
        public void ACueKeyPlaysItsClipFromTheInstallElseThePlayKeyFallsBackToTheGamesSound(bool installed, bool audioOn, string plays, string gameSound)
        {
            var source = new GameObject("Shooter");
            bool audio = V1Config.EnableUltrakillAudio.Value;
            V1Config.EnableUltrakillAudio.Value = audioOn;
            int before = Util.playedSounds.Count;
            // Installed: the stand-in install the test host's settings point at.
            var start = installed ? null : UkInstall.Use(null);
            try
            {
                var played = V1Sound.Play("Play_bandit2_m1_rifle", source);
                Assert.Equal(plays, played ? played.clip.name : null);
                if (played)
                {
                    Assert.True(played.isPlaying);
                    Assert.Equal(0.55f, played.volume, 3);
                    Assert.InRange(played.pitch, 0.9f, 1.1f);
                    UnityEngine.Object.Destroy(played.gameObject);
                }
                var game = Util.playedSounds.Skip(before).Where(s => s.source == source).Select(s => s.sound).ToList();
                Assert.Equal(gameSound == null ? new string[0] : new[] { gameSound }, game);
            }
            finally
            {
                start?.Dispose();
                V1Config.EnableUltrakillAudio.Value = audio;
                UnityEngine.Object.Destroy(source);
                Engine.Step();
            }
        }

        [Fact]
        public void EachFrameTheListenerTakesMasterTimesSoundEffectsTimesUltrakillVolume()
        {
            var console = UkInstall.Console();
            bool audio = V1Config.EnableUltrakillAudio.Value;
            try
            {
                console.SubmitCmd(null, "volume_master 80; volume_sfx 50");
                Engine.Step();
                Assert.Equal(0.8f * 0.5f * V1Config.UltrakillVolume.Value, AudioListener.volume, 4);
                V1Config.EnableUltrakillAudio.Value = false;
                Engine.Step();
                Assert.Equal(0f, AudioListener.volume);
            }
            finally
            {
                V1Config.EnableUltrakillAudio.Value = audio;
                console.SubmitCmd(null, "volume_master 100; volume_sfx 100");
                Engine.Step();
            }
        }

        [Fact]
        public void FrozenTimePausesTheAudioButAHitStopDoesNot()
        {
            try
            {
                Time.timeScale = 0f;
                Engine.Step();
                Assert.True(AudioListener.pause);
                Time.timeScale = 1f;
                Engine.Step();
                Assert.False(AudioListener.pause);

                HitStop.TrueStop(0.3f);
                Engine.Step();
                Assert.True(HitStop.active);
                // Frozen while the stop holds: still heard.
                Time.timeScale = 0f;
                Engine.Step();
                Assert.False(AudioListener.pause);
            }
            finally
            {
                Engine.Run(0.5f);
                Time.timeScale = 1f;
                Engine.Step();
            }
            Assert.False(HitStop.active);
            Assert.False(AudioListener.pause);
        }
    }

    /// <summary>The other game's install: found, its catalog read, its assets loaded through it; the notice when it is missing.</summary>
    [Collection("host")]
    public class InstallTests
    {
        public InstallTests() => PluginHost.Start();

        [Fact]
        public void TheInstallInTheSettingIsFoundAndLoadsGoThroughItsCatalogToTheBundles()
        {
            var root = UkInstall.Make(UkInstall.NewDir("uk"));
            using (UkInstall.Use(root))
            using (UkInstall.Capture(out var log))
            {
                Assert.Equal(root, UltrakillLocator.Find());
                Assert.True(UkAssetLoader.available);
                Assert.Equal("Assets/Prefabs/V1.prefab", UkAssetLoader.FindPath("v1"));
                Assert.Equal("Assets/Sounds/Shoot1c4.wav", UkAssetLoader.FindPath("Shoot1c4", ".wav", "sounds"));
                Assert.Null(UkAssetLoader.FindPath("V1", ".wav"));
                // The bundle opens, and holds no asset.
                Assert.Null(UkAssetLoader.LoadByName<GameObject>("V1"));
                Assert.Contains(log, l => l.Contains("ULTRAKILL asset not found: Assets/Prefabs/V1.prefab (GameObject)"));
                Assert.DoesNotContain(log, l => l.Contains("Could not open ULTRAKILL bundle " + UkInstall.Bundle));
                Assert.Contains(log, l => l.Contains("Could not open ULTRAKILL bundle StandaloneWindows64/monoscript_monoscripts.bundle"));
            }
        }

        [Fact]
        public void WithNoInstallNothingIsAvailableAndEveryLoadGivesNull()
        {
            using (UkInstall.Use(null))
            {
                Assert.Null(UltrakillLocator.Find());
                Assert.False(UkAssetLoader.available);
                Assert.Null(UkAssetLoader.FindPath("V1"));
                Assert.Null(UkAssetLoader.Load<GameObject>("Assets/Prefabs/V1.prefab"));
                Assert.Null(UkAssetLoader.LoadByName<AudioClip>("Shoot1c4", ".wav"));
                Assert.Empty(UkAssetLoader.LoadAll<AnimationClip>("Assets/Prefabs/V1.prefab"));
            }
        }

        [Fact]
        public void TheCatalogDecodesPathKeysToTheirGuidAndBundleIgnoringCase()
        {
            var root = UkInstall.Make(UkInstall.NewDir("uk"));
            var catalog = new UkCatalog(UltrakillLocator.AddressablesDir(root));
            // The ASCII and the UTF-16 path keys; not the bundle's key, nor the int key.
            Assert.Equal(2, catalog.Count);
            Assert.True(catalog.TryGet("assets/prefabs/V1.PREFAB", out var v1));
            // The entry whose internal id is a path is passed over for the GUID after it.
            Assert.Equal(UkInstall.V1Guid, v1.guid);
            Assert.Equal(UkInstall.Bundle, v1.bundle);
            Assert.True(catalog.TryGet("Assets/Sounds/Shoot1c4.wav", out var sound));
            Assert.Equal(UkInstall.SoundGuid, sound.guid);
            Assert.False(catalog.TryGet("v1_assets_all.bundle", out _));
        }

        [Theory]
        [InlineData("setting")]
        [InlineData("beside the game")]
        [InlineData("steam library")]
        public void TheLocatorTriesTheSettingThenBesideTheGameThenTheSteamLibraries(string where)
        {
            var top = UkInstall.NewDir("find");
            string setting = Path.Combine(top, "Mine", "ULTRAKILL");
            string beside = Path.Combine(top, "common", "ULTRAKILL");
            string library = Path.Combine(top, "library");
            string steam = Path.Combine(library, "steamapps", "common", "ULTRAKILL");
            string home = Path.Combine(top, "home");
            var vdf = Path.Combine(home, ".local", "share", "Steam", "steamapps", "libraryfolders.vdf");
            Directory.CreateDirectory(Path.GetDirectoryName(vdf));
            File.WriteAllText(vdf, "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            // Each place holds an install when it or a place tried before it is the one expected.
            UkInstall.Make(steam);
            if (where != "steam library") UkInstall.Make(beside);
            if (where == "setting") UkInstall.Make(setting);

            string dataPath = Application.dataPath, homeVar = Environment.GetEnvironmentVariable("HOME");
            Application.dataPath = Path.Combine(top, "common", "Game", "Game_Data");
            Environment.SetEnvironmentVariable("HOME", home);
            IDisposable start = null;
            string found;
            try
            {
                start = UkInstall.Use(where == "setting" ? setting : null);
                found = UltrakillLocator.Find();
            }
            finally
            {
                // The game's own folder and home back before the start is run again.
                Application.dataPath = dataPath;
                Environment.SetEnvironmentVariable("HOME", homeVar);
                start?.Dispose();
            }
            Assert.Equal(where == "setting" ? setting : where == "beside the game" ? beside : steam, found);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void TheMainMenuShowsTheMissingInstallNoticeOncePerSession(bool installed, int dialogs)
        {
            UkInstall.CloseDialogs();
            // A new session: the notice not yet shown.
            typeof(UltrakillMissingNotice).GetField("shown", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            using (installed ? null : UkInstall.Use(null))
            {
                for (int visit = 0; visit < 2; visit++)
                {
                    var menu = new GameObject("MainMenu").AddComponent<MainMenuController>();
                    Engine.Run(1.5f);
                    UnityEngine.Object.Destroy(menu.gameObject);
                    Engine.Step();
                }
                var shown = SimpleDialogBox.instancesList.Where(b => b.headerToken.token == "ROUK_NO_ULTRAKILL_TITLE").ToList();
                Assert.Equal(dialogs, shown.Count);
                Assert.All(shown, b => Assert.Equal("ROUK_NO_ULTRAKILL_DESC", b.descriptionToken.token));
            }
            UkInstall.CloseDialogs();
            Assert.Empty(Engine.Exceptions);
        }
    }
}
