/*
 * Checks the jukebox and the character-select theme against the running plug-in. The constructor
 * saves the playlist file, the jukebox's state (through JukeboxState) and the body preference, and
 * Dispose puts each of them back, so tests can overwrite them freely. Tests write playlist.json
 * and reload it with DebugReload to check the parsed playlist. Others step the engine and look at
 * which AudioSource plays and at the Volume_MSX RTPC, which drops to 0 while the mod's music
 * plays. Dispose also fails the test on any engine exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using ROUK.Music;
using ROUK.Survivor;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// The music: the jukebox's playlist file and modes, and the character-select theme, playing the
    /// other game's songs out of its stand-in install.
    /// </summary>
    [Collection("host")]
    public class MusicTests : IDisposable
    {
        static string PlaylistFile => Path.Combine(Paths.ConfigPath, "ROUK", "playlist.json");

        readonly Made made = new Made();
        readonly JukeboxState jukebox;
        readonly string file;
        readonly BodyIndex preference;

        public MusicTests()
        {
            PluginHost.Start();
            PluginHost.SpawnV1();
            jukebox = new JukeboxState();
            // Null means no file existed; Dispose then deletes whatever file a test wrote.
            file = File.Exists(PlaylistFile) ? File.ReadAllText(PlaylistFile) : null;
            preference = PluginHost.User.currentNetworkUser.bodyIndexPreference;
        }

        public void Dispose()
        {
            made.DestroyAll();
            TestWorld.EndRun();
            jukebox.Restore();
            if (file != null) File.WriteAllText(PlaylistFile, file);
            else File.Delete(PlaylistFile);
            PluginHost.User.currentNetworkUser.bodyIndexPreference = preference;
            // One step after cleanup, so errors raised by the restore are caught too.
            Engine.Step();
            Assert.Empty(Engine.Exceptions);
        }

        T Keep<T>(T o) where T : Object => made.Keep(o);

        [Fact]
        public void TheJukeboxReadsItsPlaylistFromPlaylistJsonOrStartsWithTheCyberGrind()
        {
            // With no file, the playlist is the first soundtrack folder's songs, in order.
            File.Delete(PlaylistFile);
            V1Jukebox.DebugReload();
            Assert.Equal(V1Soundtrack.folders[0].songs.Select(s => s.path), V1Jukebox.playlist.Select(e => e.path));

            // An older file: a song the soundtrack no longer has is dropped, a file on disk is kept
            // even when it is gone, an unknown loop mode is clamped, and without a mode the old
            // on/off flag decides.
            var song = V1Soundtrack.folders[1].songs[0].path;
            // "selected" is 1 here, the real song; after the first entry is dropped, the selection
            // moves with the song to index 0.
            File.WriteAllText(PlaylistFile, "{ \"paths\": [\"Assets/Data/Soundtrack/Gone.asset\", \"" + song + "\", \"/music/gone.ogg\"],"
                + " \"files\": [false, false, true], \"selected\": 1, \"loopMode\": 7, \"shuffled\": false, \"enabled\": true }");
            V1Jukebox.DebugReload();

            Assert.Equal(new[] { song, "/music/gone.ogg" }, V1Jukebox.playlist.Select(e => e.path));
            Assert.Equal(new[] { false, true }, V1Jukebox.playlist.Select(e => e.file));
            Assert.Equal(song, V1Jukebox.playlist[V1Jukebox.selected].path);
            // The loop mode of 7 is clamped to LoopOne.
            Assert.Equal(V1Jukebox.LoopMode.LoopOne, V1Jukebox.loopMode);
            Assert.False(V1Jukebox.shuffled);
            // No "mode" key is given, so "enabled": true yields Mode.Enabled.
            Assert.Equal(V1Jukebox.Mode.Enabled, V1Jukebox.mode);
            // A soundtrack entry shows its title, and a disk file shows its file name.
            Assert.Equal(new[] { "Into the Fire", "gone.ogg" }, V1Jukebox.playlist.Select(V1Jukebox.DisplayName));
        }

        // A mono 16-bit WAV file of silence this long, at 8 kHz.
        static string Wav(string folder, string name, float seconds)
        {
            // Two bytes per sample: 1.5 s gives 12000 samples, which is 24000 bytes.
            int bytes = (int)(seconds * 8000) * 2;
            var w = new BinaryWriter(new MemoryStream());
            // The RIFF size counts the 36 header bytes after it plus the data; the fmt chunk is 16
            // bytes long.
            w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
            // PCM format 1, one channel, 8000 Hz, 16000 bytes a second (8000 × 2), 2-byte frames
            // and 16-bit samples.
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(bytes); w.Write(new byte[bytes]);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, ((MemoryStream)w.BaseStream).ToArray());
            return path;
        }

        [Fact]
        public void TheJukeboxPlaysSongsFromTheCustomFolderEachToItsEndThenTheNext()
        {
            using (UkInstall.CustomMusic(out var music))
            {
                var songs = new[] { Wav(music, "first.wav", 1.5f), Wav(music, "second.wav", 1f) };
                // Backslashes are doubled so Windows paths stay valid inside the JSON strings.
                File.WriteAllText(PlaylistFile, "{ \"paths\": [\"" + string.Join("\", \"", songs).Replace("\\", "\\\\") + "\"], \"files\": [true, true],"
                    + " \"loopMode\": 0, \"shuffled\": false, \"mode\": 0 }");
                V1Jukebox.DebugReload();
                Keep(new GameObject("Run").AddComponent<Run>());

                var started = new List<(string clip, float at)>();
                for (float t = 0f; t < 3f; t += 0.05f)
                {
                    Engine.Run(0.05f);
                    var playing = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.isPlaying && s.gameObject.name == "ROUK_Jukebox");
                    // Records each change of clip with its unscaled start time; started[^1] is the
                    // last one recorded.
                    if (playing && (started.Count == 0 || started[^1].clip != playing.clip.name)) started.Add((playing.clip.name, Time.unscaledTime));
                }
                Assert.Equal(new[] { "first", "second", "first" }, started.Select(s => s.clip));
                // The first song lasts 1.5 s, so the second starts 1.5 to 1.6 s later, which
                // allows for one 0.05 s poll of lag.
                Assert.InRange(started[1].at - started[0].at, 1.5f, 1.6f);
                Assert.InRange(started[2].at - started[1].at, 1f, 1.1f);
            }
        }

        [Fact]
        public void InARunTheJukeboxPlaysTheSongsIntroThenItsLoopWithItsIconAndSilencesTheGamesMusic()
        {
            Keep(new GameObject("Run").AddComponent<Run>());
            var song = V1Soundtrack.folders[0].songs[0];
            // The playlist is cut to this one song, selected and looped.
            V1Jukebox.playlist.Clear();
            V1Jukebox.Add(new V1Jukebox.Entry { path = song.path });
            V1Jukebox.Select(0);
            V1Jukebox.loopMode = V1Jukebox.LoopMode.LoopOne;
            V1Jukebox.SetMode(V1Jukebox.Mode.Enabled);
            // Set to 100 first, so reading 0 later shows the jukebox muted the game's music.
            AkSoundEngine.SetRTPCValue("Volume_MSX", 100f);
            Engine.Run(0.5f);

            Assert.True(V1Jukebox.playing);
            var playing = Assert.Single(Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying);
            Assert.Equal(song.intro, playing.clip.name);
            Assert.Equal("meganeko", V1Jukebox.DisplayIcon(V1Jukebox.playlist[0]).name);
            Engine.Run(1f);
            // One second later, the intro has given way to the song's first loop clip.
            Assert.Equal(song.clips[0], playing.clip.name);
            Assert.Equal(0f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
        }

        [Theory]
        [InlineData(false, false, false)]
        [InlineData(true, false, true)]     // the teleporter charging
        [InlineData(false, true, true)]     // a boss up
        public void TheEventModePlaysWhileTheTeleporterChargesOrABossIsUp(bool charging, bool boss, bool on)
        {
            var teleporter = Keep(new GameObject("Teleporter").AddComponent<TeleporterInteraction>());
            teleporter.isCharging = charging;
            var squad = Keep(new GameObject("BossGroup").AddComponent<CombatSquad>());
            squad.gameObject.AddComponent<BossGroup>();
            // The teleporter and the boss group always exist, so only the charging flag or a boss
            // member changes the result.
            if (boss) squad.AddMember(Keep(new GameObject("Boss").AddComponent<CharacterMaster>()));

            Assert.Equal(on, V1Jukebox.EventOn());
        }

        [Theory]
        [InlineData(true, true, false, true)]
        [InlineData(true, false, false, false)]   // another survivor picked
        [InlineData(true, true, true, false)]     // a run under way
        [InlineData(false, true, false, false)]   // out of the lobby
        public void TheCharacterSelectThemeIsForV1PickedInTheLobby(bool lobby, bool v1, bool run, bool picked)
        {
            if (lobby) Keep(new GameObject("PreGameController").AddComponent<PreGameController>());
            if (run) Keep(new GameObject("Run").AddComponent<Run>());
            // Commando is registered so the preference can name a body other than V1.
            var commando = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            PluginHost.User.currentNetworkUser.bodyIndexPreference = v1 ? BodyCatalog.FindBodyIndex(V1Content.bodyPrefab) : BodyCatalog.Register(commando);

            Assert.Equal(picked, V1CharacterSelectMusic.V1Picked());
            // Picked, the theme plays and the game's music is muted.
            AkSoundEngine.SetRTPCValue("Volume_MSX", 100f);
            Engine.Run(0.5f);
            // When V1 is picked, the game's music is muted to 0; otherwise the 100 set above
            // stays.
            Assert.Equal(picked ? 0f : 100f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
            Assert.Contains(picked ? "playing Theme on Piano and Horns" : "playing nothing", V1CharacterSelectMusic.DebugState);
        }
    }
}
