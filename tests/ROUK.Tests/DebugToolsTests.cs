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
        public DebugToolsTests() => PluginHost.Start();

        // The local player signed in, with no body yet, as at the title screen.
        static LocalUser Player()
        {
            var body = PluginHost.SpawnV1();
            Object.DestroyImmediate(body.gameObject);
            Object.DestroyImmediate(PluginHost.Master.gameObject);
            return PluginHost.User;
        }

        static void RunUntil(List<string> log, string until, float seconds)
        {
            for (float t = 0f; t < seconds && !log.Any(l => l.Contains(until)); t += 0.5f) Engine.Run(0.5f, 0.05f);
        }

        [Fact]
        public void AutoStartRunsFromTheMainMenuAsV1AndAutoTestTestsItToDone()
        {
            var user = Player();
            UkInstall.Console();
            int quits = Application.quitCount;
            V1Config.DebugAutoStart.Value = true;
            V1Config.DebugAutoTest.Value = true;
            try
            {
                using (UkInstall.Capture(out var log))
                {
                    new GameObject("MainMenu").AddComponent<MainMenuController>();
                    RunUntil(log, "[test] done", 120f);
                    Assert.Contains(log, l => l.Contains("[debug] starting singleplayer run"));
                    Assert.Contains(log, l => l.Contains("[debug] pregame_start_run"));
                    Assert.Same(V1Content.survivorDef, user.userProfile.survivorPreference);
                    var body = user.cachedBody;
                    Assert.True(body && body.GetComponent<V1Motor>());
                    Assert.NotNull(Run.instance);
                    Assert.Contains(log, l => l.Contains("[test] T skills:"));
                    Assert.Contains(log, l => l.Contains("[test] T chainsaw: fired True"));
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
                Time.timeScale = 1f;
                foreach (var master in Object.FindObjectsOfType<CharacterMaster>())
                {
                    if (master.GetBody()) Object.DestroyImmediate(master.GetBody().gameObject);
                    Object.DestroyImmediate(master.gameObject);
                }
                if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
                foreach (var shop in Object.FindObjectsOfType<ROUK.Shop.V1Shop>()) Object.DestroyImmediate(shop.gameObject);
                if (Stage.instance) Object.DestroyImmediate(Stage.instance.gameObject);
                if (PreGameController.instance) Object.DestroyImmediate(PreGameController.instance.gameObject);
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
                Engine.Run(6f, 0.05f);
                Assert.True(menu);
                Assert.False(PreGameController.instance);
                Assert.Null(PluginHost.User.cachedBody);
            }
            finally { Object.Destroy(menu.gameObject); UkInstall.CloseDialogs(); Engine.Step(); }
        }

        [Fact]
        public void PrefabDumpLogsEachListedPrefabsTreeAndFieldsThenQuits()
        {
            var dir = UkInstall.NewDir("shots");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "dump"), new[] { "Prefabs/Projectiles/VendingMachineProjectile", "", "RoR2/Base/Commando/CommandoBody.prefab" });
            string shots = V1Config.DebugScreenshotDir.Value;
            V1Config.DebugScreenshotDir.Value = dir;
            int quits = Application.quitCount;
            // The game's load, which ends by raising onLoad.
            typeof(RoR2Application).GetProperty("loadFinished").SetValue(null, false);
            var app = new GameObject("RoR2Application").AddComponent<RoR2Application>();
            try
            {
                using (UkInstall.Capture(out var log))
                {
                    Engine.Step();
                    var dumps = log.Where(l => l.Contains("DUMP ")).ToList();
                    Assert.Equal(2, dumps.Count);
                    Assert.Contains("[VendingMachineProjectile]", dumps[0]);
                    Assert.Contains("<ProjectileController>", dumps[0]);
                    Assert.Contains("[CommandoBody]", dumps[1]);
                    Assert.Contains("  [ModelBase]", dumps[1]);
                    Assert.Contains(" baseMaxHealth=110;", dumps[1]);
                    Assert.Contains(log, l => l.Contains("dump done"));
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
