/*
 * Drives the plug-in's debug tools through the game's own startup objects and checks the lines
 * they write to a captured log. A MainMenuController triggers the auto start and the auto test,
 * and a fresh RoR2Application load triggers the prefab dump. Player leaves a signed-in local user
 * with no body or master. Each test resets the config values it set, closes dialogs and steps the
 * engine in a finally block, so the shared host is left tidy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.UI.MainMenu;
using ROUK.Movement;
using ROUK.Survivor;
using UnityEngine;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>The debug tools the plug-in adds to its object: the auto start and auto test, and the prefab dump.</summary>
    [Collection("host")]
    public class DebugToolsTests
    {
        /// <summary>
        /// Every test here runs on the shared host, which this starts.
        /// </summary>
        public DebugToolsTests() => PluginHost.Start();

        // The local player signed in, with no body yet, as at the title screen.
        static LocalUser Player()
        {
            // Spawning V1 signs the local user in. The body and master are then destroyed at once,
            // so cachedBody is null, as at the title screen.
            var body = PluginHost.SpawnV1();
            Object.DestroyImmediate(body.gameObject);
            Object.DestroyImmediate(PluginHost.Master.gameObject);
            return PluginHost.User;
        }

        static void RunUntil(List<string> log, string until, float seconds)
        {
            // Polls in half-second chunks of 0.05-second steps until some line contains the marker
            // or the time runs out. It never fails on its own; the asserts after it do.
            for (float t = 0f; t < seconds && !log.Any(l => l.Contains(until)); t += 0.5f) Engine.Run(0.5f, 0.05f);
        }

        [Fact]
        public void AutoStartRunsFromTheMainMenuAsV1AndAutoTestTestsItToDone()
        {
            var user = Player();
            UkInstall.Console();
            // Compared at the end to show that the auto test asked the application to quit once it
            // was done.
            int quits = Application.quitCount;
            V1Config.DebugAutoStart.Value = true;
            V1Config.DebugAutoTest.Value = true;
            try
            {
                using (UkInstall.Capture(out var log))
                {
                    new GameObject("MainMenu").AddComponent<MainMenuController>();
                    // Allows up to 120 seconds of game time for the whole scripted run.
                    RunUntil(log, "[test] done", 120f);
                    Assert.Contains(log, l => l.Contains("[debug] starting singleplayer run"));
                    Assert.Contains(log, l => l.Contains("[debug] pregame_start_run"));
                    Assert.Contains(log, l => l.Contains("[test] pressing E to leave the drop pod"));
                    Assert.Same(V1Content.survivorDef, user.userProfile.survivorPreference);
                    var body = user.cachedBody;
                    Assert.True(body && body.GetComponent<V1Motor>());
                    Assert.NotNull(Run.instance);
                    Assert.Contains(log, l => l.Contains("[test] T skills:"));
                    Assert.Contains(log, l => l.Contains("[test] T chainsaw: fired True"));
                    // A line of each of the test's helpers.
                    foreach (var line in new[] { "charselect WP toggle: active True", "T keys: SLIDE=LeftControl", "sprint on [", "T cutscene camera", "T coin hits", "R after-stop ran", "R drill: ",
                        "T hammer: own shots at the muzzle 1", "deg]; blast look [", "hook: Throwing", "viewmodel: a punch (Feedbacker)", "spiked fist: hooks out 1",
                        "T V1 hit: ", "T shockwave from", "T enemy shot sounds", "T lemurian fireball: 1 foreign before the punch, 1 own after",
                        "B kill at rank 7: money +25", "T style freshness RevolverMarksman=", "T screenshots written in the test: 0" })
                        Assert.Contains(log, l => l.Contains("[test] ") && l.Contains(line));
                    // The trials hit what they aim at: the piercer's line of beetles (three, its pierce), the enemy off the coins,
                    // the drilled beetle, the hammered one, and V1 by the shockwave.
                    Assert.Contains(log, l => l.Contains("[test] T charged piercer: hits per beetle (8/12/16/20m) 1,1,1,0,"));
                    foreach (var none in new[] { "hits on enemy=0 ", "R drill: 0 drill hits", "; hits []; " })
                        Assert.DoesNotContain(log, l => l.Contains("[test] ") && l.Contains(none));
                    // Takes the number after "T V1 hit: " up to the first space. It must be
                    // positive, meaning the shockwave actually hurt V1.
                    Assert.True(float.Parse(log.First(l => l.Contains("[test] T V1 hit: ")).Split("T V1 hit: ")[1].Split(' ')[0]) > 0f);
                    Assert.Contains(log, l => l.Contains("[test] done"));
                    Assert.DoesNotContain(log, l => l.Contains("test broke"));
                    Assert.True(Application.quitCount > quits);
                    Assert.Empty(Engine.Exceptions);
                }
            }
            finally
            {
                V1Config.DebugAutoStart.Value = false;
                V1Config.DebugAutoTest.Value = false;
                // The auto test may leave the time scale changed, so it is put back for later
                // tests.
                Time.timeScale = 1f;
                TestWorld.EndRun();
                UkInstall.CloseDialogs();
                Engine.Step();
            }
        }

        [Fact]
        public void WithAutoStartOffTheMainMenuStaysPut()
        {
            Player();
            UkInstall.Console();
            var menu = new GameObject("MainMenu").AddComponent<MainMenuController>();
            try
            {
                // Six seconds of game time, which is long enough for an auto start to have acted
                // if it were on.
                Engine.Run(6f, 0.05f);
                Assert.True(menu);
                // No PreGameController means no lobby was opened.
                Assert.False(PreGameController.instance);
                Assert.Null(PluginHost.User.cachedBody);
            }
            finally { Object.Destroy(menu.gameObject); UkInstall.CloseDialogs(); Engine.Step(); }
        }

        [Fact]
        public void PrefabDumpLogsEachListedPrefabsTreeAndFieldsAMisspeltOneNotFoundThenQuits()
        {
            var dir = UkInstall.NewDir("shots");
            Directory.CreateDirectory(dir);
            // The blank line is skipped, so four lines give three dumps. The last path is misspelt
            // on purpose.
            File.WriteAllLines(Path.Combine(dir, "dump"), new[] { "Prefabs/Projectiles/VendingMachineProjectile", "", "RoR2/Base/Commando/CommandoBody.prefab", "RoR2/Base/Commando/ComandoBody.prefab" });
            string shots = V1Config.DebugScreenshotDir.Value;
            // The dump list is read from the screenshot directory, so the test points that setting
            // at its own folder.
            V1Config.DebugScreenshotDir.Value = dir;
            int quits = Application.quitCount;
            // The game's load, which ends by raising onLoad.
            typeof(RoR2Application).GetProperty("loadFinished").SetValue(null, false);
            var app = new GameObject("RoR2Application").AddComponent<RoR2Application>();
            try
            {
                using (UkInstall.Capture(out var log))
                {
                    // One step is enough for the whole dump.
                    Engine.Step();
                    var dumps = log.Where(l => l.Contains("DUMP ")).ToList();
                    Assert.Equal(3, dumps.Count);
                    Assert.Contains("[VendingMachineProjectile]", dumps[0]);
                    Assert.Contains("<ProjectileController>", dumps[0]);
                    Assert.Contains("[CommandoBody]", dumps[1]);
                    Assert.Contains("  [ModelBase]", dumps[1]);
                    Assert.Contains(" baseMaxHealth=110;", dumps[1]);
                    // A path that doesn't resolve still gets its own dump entry, ending with "(not
                    // found)".
                    Assert.EndsWith("ComandoBody.prefab\n  (not found)\n", dumps[2]);
                    Assert.Contains(log, l => l.Contains("dump done"));
                    // Exactly one quit is requested after the dump.
                    Assert.Equal(quits + 1, Application.quitCount);
                }
            }
            finally
            {
                V1Config.DebugScreenshotDir.Value = shots;
                Object.Destroy(app.gameObject);
                Engine.Step();
            }
        }
    }
}
