/*
 * Tests that check what the plug-in's start leaves in place after PluginHost.Start runs it. They
 * cover the V1 body, survivor, skills and tokens added through R2API, the network message count,
 * the weapon catalog and the shop prefab. They also check that V1 spawns as the local player, that
 * the config file is renamed with its values kept, and that the start edits the engine's data file
 * once and keeps a backup. The audio tests rewrite that data file and use
 * StartAudioWithoutThePatcher to repeat the audio part of a start. Shot then records which sounds
 * a revolver shot plays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using R2API;
using R2API.Networking;
using RoR2;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.States;
using ROUK.Survivor;
using ROUK.Weapons;
using UnityEngine;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>The plug-in's start, as the chainloader runs it.</summary>
    [Collection("host")]
    public class StartTests
    {
        public StartTests() => PluginHost.Start();

        [Fact]
        public void TheStartRegistersTheSurvivorItsSkillsTokensAndMessages()
        {
            Assert.Empty(Engine.Exceptions);
            // Exactly one registered body has V1's name, and it is the same object as
            // V1Content.bodyPrefab.
            var body = Assert.Single(ContentAddition.Bodies, b => b.name == V1Content.BodyName);
            Assert.Same(V1Content.bodyPrefab, body);
            foreach (var part in new[] { typeof(V1Motor), typeof(V1RocketRider), typeof(V1WeaponController), typeof(V1ArmController), typeof(WhiplashVisual) })
            {
                Assert.NotNull(body.GetComponent(part));
            }
            var machines = body.GetComponents<EntityStateMachine>().Select(m => m.customName).ToArray();
            // xUnit's Subset takes the superset first, so every state machine on the body must
            // have one of these names.
            Assert.Subset(new[] { "Body", "Weapon", "WeaponAlt", "Hook", "Arm", "Dash" }.ToHashSet(), machines.ToHashSet());
            Assert.Equal(typeof(V1Main), EntityStateMachine.FindByCustomName(body, "Body").mainStateType.stateType);
            Assert.Equal(100f, body.GetComponent<CharacterBody>().baseMaxHealth);

            var survivor = Assert.Single(ContentAddition.SurvivorDefs);
            Assert.Same(body, survivor.bodyPrefab);
            // Here the registered skill names are the superset, so all five of V1's skills must be
            // registered.
            Assert.Subset(ContentAddition.SkillDefs.Select(d => d.skillName).ToHashSet(),
                new[] { "V1Fire", "V1AltFire", "V1Dash", "V1Whiplash", "V1SpikedFist" }.ToHashSet());
            Assert.NotEqual("ROUK_V1_NAME", Language.GetString("ROUK_V1_NAME"));
            // The exact number of network message types registered.
            Assert.Equal(33, NetworkingAPI.RegisteredMessageTypes.Count);
            Assert.Equal(24, WeaponCatalog.all.Count);
            Assert.True(Shop.V1Shop.prefab);
        }

        [Fact]
        public void V1SpawnsAsTheLocalPlayerInItsMainState()
        {
            var body = PluginHost.SpawnV1();
            Engine.Run(0.2f);
            Assert.Empty(Engine.Exceptions);
            // The spawned body is the one cached for the signed-in local user.
            Assert.Same(body, PluginHost.User.cachedBody);
            Assert.IsType<V1Main>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        }

        [Fact]
        public void TheSettingsFileIsMovedFromItsOldNameWithItsValues()
        {
            // The file under its old name is gone, and its values, such as a volume of 0.25, now
            // sit in the current file.
            Assert.False(File.Exists(Path.Combine(PluginHost.Config, "com.oblalor.rouk.cfg")));
            var text = File.ReadAllText(Path.Combine(PluginHost.Config, Plugin.ConfigFileName));
            Assert.Contains("UltrakillVolume = 0.25", text);
            Assert.Contains("EnableUltrakillAudio = true", text);
            Assert.Equal(0.25f, V1Config.UltrakillVolume.Value);
        }

        [Fact]
        public void TheStartEnablesTheEngineAudioOnceWithABackup()
        {
            Assert.Equal(0, File.ReadAllBytes(Path.Combine(PluginHost.Data, "globalgamemanagers"))[100 + 40]);
            // The backup holds the data file as it was before the start changed it. These are the
            // same bytes the next test writes as the audio-off file.
            Assert.Equal(PatcherTests.GameManagers(1), File.ReadAllBytes(Path.Combine(PluginHost.Config, "ROUK", "globalgamemanagers.original")));
        }

        [Fact]
        public void WithAudioOffInTheFileAndNoPatcherV1ShootsWithTheGamesSoundUntilTheNextStart()
        {
            // Puts back the file with audio off.
            File.WriteAllBytes(Path.Combine(PluginHost.Data, "globalgamemanagers"), PatcherTests.GameManagers(1));
            using (UkInstall.Capture(out var log))
            {
                // The first repeated start turns audio on in the file, but the engine has already
                // started from the old file. The log asks for a restart, and the shot uses the
                // game's own rifle sound.
                StartAudioWithoutThePatcher();
                Assert.Contains(log, l => l.Contains("Restart the game for it to take effect"));
            }
            var shot = Shot();
            Assert.Contains("Play_bandit2_m1_rifle", shot);
            Assert.DoesNotContain("Shoot1c4", shot);

            // The second start reads the enabled file, so the other game's clip plays in place of
            // the game's sound.
            StartAudioWithoutThePatcher();
            shot = Shot();
            Assert.Contains("Shoot1c4", shot);
            Assert.DoesNotContain("Play_bandit2_m1_rifle", shot);
        }

        /// <summary>The audio part of a new start with no patcher run: the engine starts its audio from the file as it
        /// is, the plug-in's look at the engine's output, kept for a session, is dropped, and its start applies the setting.</summary>
        static void StartAudioWithoutThePatcher()
        {
            Engine.StartAudio();
            // engineState is private and static, so it is reset through reflection. If the field
            // is renamed, GetField returns null and SetValue throws.
            typeof(V1Sound).GetField("engineState", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
            AudioEnabler.Apply(V1Config.EnableUltrakillAudio.Value);
        }

        /// <summary>What V1's revolver shot played: the other game's clips and the game's own sounds.</summary>
        static List<string> Shot()
        {
            // The Gunner is disposed when the method returns.
            using var g = new Gunner();
            g.Equip("RevolverPiercer");
            var heard = new List<string>();
            Action<string, float> clip = (name, pitch) => heard.Add(name);
            // The sound count before the press, so only the sounds this shot plays are taken.
            int before = Util.playedSounds.Count;
            // The handler is attached only for the press, so clips from other code are not
            // recorded.
            V1Sound.debugClip += clip;
            g.Press(true);
            V1Sound.debugClip -= clip;
            heard.AddRange(Util.playedSounds.Skip(before).Select(s => s.sound));
            return heard;
        }
    }
}
