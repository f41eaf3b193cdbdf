/*
 * Runs the audio preloader patcher against a throwaway game folder, with BepInEx's static Paths
 * pointed into that folder so the patcher reads and writes only there. GameManagers builds the
 * data file, Run calls AudioPatcher.Initialize and collects every log line it emits, and the tests
 * then read back the data file and the backup. Every test checks the byte at offset 140, which is
 * byte 40 of the first record after the 100-byte header. A fresh file has it set to 1, and the
 * patched state the tests expect is 0. The tests cover enabling once, restoring, how the config
 * setting is read, refusing ambiguous files, and keeping an existing backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using ROUK.Patcher;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>The preloader patcher, run as the preloader runs it, on a game folder made here.</summary>
    [Collection("host")]
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string game = Path.Combine(Path.GetTempPath(), "rouk-patcher-" + Guid.NewGuid().ToString("N"));
        private string Data => Path.Combine(game, "Game_Data", "globalgamemanagers");
        /// <summary>
        /// The backup sits under Paths.ConfigPath, which the constructor points inside the game
        /// folder, so Dispose removes it as well.
        /// </summary>
        private string Backup => Path.Combine(Paths.ConfigPath, "ROUK", "globalgamemanagers.original");

        public PatcherTests()
        {
            Directory.CreateDirectory(Path.Combine(game, "Game_Data", "Managed"));
            // Paths is static and shared with other tests in the "host" collection, so it must be
            // set again before each Run. Being in the same collection keeps these tests from
            // running in parallel with others that change it.
            Paths.ManagedPath = Path.Combine(game, "Game_Data", "Managed");
            Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        public void Dispose() => Directory.Delete(game, true);

        /// <summary>A serialized file with the given number of audio-settings records, flag byte 1.</summary>
        internal static byte[] GameManagers(int records)
        {
            // A 100-byte zeroed header, then for each record 48 bytes followed by 20 zero bytes.
            // Record r therefore starts at 100 + 68r, and one record puts its byte 40 at offset
            // 140.
            var bytes = new List<byte>(new byte[100]);
            for (int r = 0; r < records; r++)
            {
                var rec = new byte[48];
                for (int f = 0; f < 3; f++)
                {
                    BitConverter.GetBytes(1f).CopyTo(rec, f * 4);
                }
                rec[12] = 2;
                for (int i = 16; i < 32; i++) rec[i] = 0x55;
                // The tested flag starts at 1 in every record, so a 0 at offset 140 can only come
                // from the patcher.
                rec[40] = 1;
                rec[41] = 1;
                bytes.AddRange(rec);
                bytes.AddRange(new byte[20]);
            }
            return bytes.ToArray();
        }

        private List<string> Run()
        {
            var lines = new List<string>();
            // The listener is removed in finally even if Initialize throws, so later tests do not
            // keep collecting lines into a list nobody reads.
            Action<string> listen = lines.Add;
            BepInEx.Logging.Logger.Listeners += listen;
            try { AudioPatcher.Initialize(); }
            finally { BepInEx.Logging.Logger.Listeners -= listen; }
            return lines;
        }

        [Fact]
        public void InitializeEnablesAudioOnceAndRestoresItWhenTurnedOff()
        {
            File.WriteAllBytes(Data, GameManagers(1));
            // The patcher asks the preloader to patch no assemblies; its only effect is on the
            // data file.
            Assert.Empty(AudioPatcher.TargetDLLs);
            Assert.Contains(Run(), l => l.Contains("Enabled Unity audio"));
            Assert.Equal(0, File.ReadAllBytes(Data)[100 + 40]);
            // The backup holds the file exactly as it was before the first patch.
            Assert.Equal(GameManagers(1), File.ReadAllBytes(Backup));
            // A second run over an already patched file logs nothing at all.
            Assert.Empty(Run());

            // The plug-in's config file turning the setting off makes the next run write the
            // backup's byte back.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "ultrakill.rouk.cfg"), "[Audio]\nEnableUltrakillAudio = false\n");
            Assert.Contains(Run(), l => l.Contains("Restored"));
            Assert.Equal(1, File.ReadAllBytes(Data)[100 + 40]);
        }

        /// <summary>
        /// With no config file, or an [Audio] section without the key, audio is enabled (flag 0).
        /// "FaLsE" counts as false even without a section header, so the flag stays 1. A value with
        /// a second "=" is not taken as false, so the flag becomes 0.
        /// </summary>
        [Theory]
        [InlineData(null, 0)]
        [InlineData("[Audio]\nOther = 1\n", 0)]
        [InlineData("EnableUltrakillAudio = FaLsE\n", 1)]
        [InlineData("EnableUltrakillAudio = false = x\n", 0)]
        public void TheSettingIsParsedFromTheFileThePluginWrites(string cfg, byte flag)
        {
            File.WriteAllBytes(Data, GameManagers(1));
            if (cfg != null)
            {
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "ultrakill.rouk.cfg"), cfg);
            }
            Run();
            Assert.Equal(flag, File.ReadAllBytes(Data)[100 + 40]);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void NoRecordOrTwoLeaveTheFileUntouched(int records)
        {
            File.WriteAllBytes(Data, GameManagers(records));
            // Zero matching records, or two, make the patcher refuse: it logs that it could not
            // locate the record and leaves the file byte for byte as written.
            Assert.Contains(Run(), l => l.Contains("Could not locate"));
            Assert.Equal(GameManagers(records), File.ReadAllBytes(Data));
        }

        [Fact]
        public void TheBackupIsMadeOnlyOnce()
        {
            File.WriteAllBytes(Data, GameManagers(1));
            // An existing backup is kept even though it is not a valid copy of the data file; the
            // patch still goes ahead.
            Directory.CreateDirectory(Path.GetDirectoryName(Backup));
            File.WriteAllText(Backup, "first");
            Assert.Contains(Run(), l => l.Contains("Enabled Unity audio"));
            Assert.Equal("first", File.ReadAllText(Backup));
        }
    }
}
