/*
 * Tests that check V1's settings through the game's own UI objects. OpenSettings clones the
 * settings panel prefab and steps the engine once so it builds, and Layout reaches a page's row
 * list by its transform path. Tests read rows, press headers, submit console commands and move
 * sliders, then check that V1Config and its file on disk follow. Each test restores the old value
 * and destroys the window in a finally, with a step so the destroy completes before the next test.
 * The key import tests sign in new UserProfiles, read the resulting keyboard and mouse maps with
 * Key and Mouse, and save and restore V1Config.ImportedKeyProfiles, which records the profile
 * names that were already imported.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebindables;
using Rewired;
using RoR2;
using RoR2.UI;
using ROUK.Common;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>V1's settings tab in the game's settings window, V1's keys, and the key import from the other game.</summary>
    [Collection("host")]
    public class SettingsTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so this runs before each one. The "host"
        /// collection keeps these classes from running in parallel over the one shared engine.
        /// </summary>
        public SettingsTests() => PluginHost.Start();

        // The game opens its settings window by cloning the settings panel prefab.
        static GameObject OpenSettings()
        {
            UkInstall.Console();
            // WaitForCompletion blocks until the addressable asset loads, so the clone is made in
            // the same call.
            var window = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/SettingsPanel.prefab").WaitForCompletion());
            // One step lets the clone's start-up code run, so its tabs and rows exist before the
            // tests search them.
            Engine.Step();
            return window;
        }

        /// <summary>
        /// Example: page "SettingsSubPanel, V1 Settings" gives
        /// "SafeArea/SubPanelArea/SettingsSubPanel, V1 Settings/Scroll
        /// View/Viewport/VerticalLayout". Find returns null if the path is missing, so the callers
        /// then throw.
        /// </summary>
        static Transform Layout(GameObject window, string page) =>
            window.transform.Find("SafeArea/SubPanelArea/" + page + "/Scroll View/Viewport/VerticalLayout");

        // The local player signed in before any other user, as at the game's title screen.
        static LocalUser Player()
        {
            // Spawning V1 signs in PluginHost.User. The body and its master are then destroyed, so
            // only the signed-in user is left and no live V1 carries into the test.
            if (PluginHost.User == null)
            {
                var body = PluginHost.SpawnV1();
                Object.DestroyImmediate(body.gameObject);
                Object.DestroyImmediate(PluginHost.Master.gameObject);
            }
            return PluginHost.User;
        }

        [Fact]
        public void TheSettingsWindowGetsAV1TabWithItsRowsAndTheControlsPageLosesV1sKeys()
        {
            var window = OpenSettings();
            try
            {
                // Child names in their layout order, so the assertion below also checks the order
                // of the rows.
                var rows = Layout(window, "SettingsSubPanel, V1 Settings").Cast<Transform>().Select(t => t.name).ToList();
                // Row names use the token without underscores. For example, "ROUK_KEY_PUNCH"
                // becomes "ROUKKEYPUNCH", the same form the mapping's action names use in the
                // clash test.
                var actions = V1Keybinds.All.Select(k => k.DisplayToken.Replace("_", "")).ToList();
                // The eight setting rows, then the import button, then one Binding row for each V1
                // key in V1Keybinds.All order.
                Assert.Equal(new[]
                {
                    "SettingsEntryButton, Slider (V1 FOV)", "SettingsEntryButton, Slider (V1 Screen Shake)",
                    "SettingsEntryButton, Carousel (V1 Blood)", "SettingsEntryButton, Slider (V1 Max Bloodstains)",
                    "SettingsEntryButton, Slider (V1 Bloodstain Chance)", "SettingsEntryButton, Slider (V1 Bloodstain Lifespan)",
                    "SettingsEntryButton, Carousel (V1 Hit Stop)", "SettingsEntryButton, Carousel (V1 Landing Intro Cue)",
                    "SettingsEntryButton, Import ULTRAKILL Keys",
                }.Concat(actions.Select(a => $"SettingsEntryButton, Binding ({a})")), rows);

                var nav = window.GetComponent<HGHeaderNavigationController>();
                // Index 3 is the V1 tab, which is pressed next and also used by the FOV slider
                // test.
                Assert.Equal(new[] { "Audio", "Gameplay", "Controls (M&KB)", "V1 Settings" }, nav.headers.Select(h => h.headerName));
                // Invoking onClick acts as a press: the V1 page becomes active and the Audio page
                // hides.
                nav.headers[3].headerButton.onClick.Invoke();
                Assert.True(nav.headers[3].headerRoot.activeSelf);
                Assert.False(nav.headers[0].headerRoot.activeSelf);

                // Inactive children are included because the controls page is hidden once the V1
                // tab is open. Only the game's Jump binding should remain there.
                var keyboard = Layout(window, "SettingsSubPanel, Controls (M&KB)").GetComponentsInChildren<InputBindingControl>(true).Select(c => c.actionName).ToList();
                Assert.Equal(new[] { "Jump" }, keyboard);
                Assert.Empty(Engine.Exceptions);
            }
            finally { Object.Destroy(window); Engine.Step(); }
        }

        /// <summary>
        /// Each case gives a value typed at the console and what the setting reads back. Null means
        /// the input is refused and the old value stays. For example, "200.6" for FOV is clamped to
        /// 160, "-5" for screen shake is raised to 0, "5" for max bloodstains is raised to 10, and
        /// "yes" for hit stop reads as 0.
        /// </summary>
        [Theory]
        [InlineData("rouk_v1_fov", "200.6", "160")]
        [InlineData("rouk_v1_fov", "wide", null)]
        [InlineData("rouk_v1_screenshake", "50%", "50")]
        [InlineData("rouk_v1_screenshake", "-5", "0")]
        [InlineData("rouk_v1_hitstop", "TRUE", "1")]
        [InlineData("rouk_v1_hitstop", "yes", "0")]
        [InlineData("rouk_v1_blood", "0", "0")]
        [InlineData("rouk_v1_intro_cue", "0", "0")]
        [InlineData("rouk_v1_bloodstain_max", "12.6K", "13")]
        [InlineData("rouk_v1_bloodstain_max", "5", "10")]
        [InlineData("rouk_v1_bloodstain_chance", "250", "100")]
        [InlineData("rouk_v1_bloodstain_lifetime", "0.4", "1")]
        public void TheTabsConsoleSettingsReadAndWriteV1sConfig(string name, string typed, string reads)
        {
            var window = OpenSettings();
            var console = RoR2.Console.instance;
            var conVar = console.FindConVar(name);
            // Saved before the command so the finally can put the session's value back for later
            // tests.
            string before = conVar.GetString();
            try
            {
                // A null sender submits the line as if it were typed at the console, for example
                // "rouk_v1_fov 200.6".
                console.SubmitCmd(null, name + " " + typed);
                Assert.Equal(reads ?? before, conVar.GetString());
            }
            finally
            {
                conVar.SetString(before);
                Object.Destroy(window);
                Engine.Step();
            }
        }

        [Fact]
        public void TheTabsToggleRowFlipsItsConfigSetting()
        {
            var window = OpenSettings();
            bool before = V1Config.BloodEnabled.Value;
            try
            {
                var blood = Layout(window, "SettingsSubPanel, V1 Settings").Find("SettingsEntryButton, Carousel (V1 Blood)").GetComponent<CarouselController>();
                // Index 0 is off and index 1 is on, which matches a bool setting.
                Assert.Equal(new[] { "ROUK_OPTION_OFF", "ROUK_OPTION_ON" }, blood.choices.Select(c => c.suboptionDisplayToken));
                blood.BoolCarousel();
                Assert.Equal(!before, V1Config.BloodEnabled.Value);
                // The value is lower-cased because bool.ToString gives "True" while the file holds
                // "true". The check also shows the change reached the file at once.
                Assert.Contains("Blood = " + (!before).ToString().ToLowerInvariant(), File.ReadAllText(V1Config.BloodEnabled.ConfigFile.ConfigFilePath));
            }
            finally
            {
                V1Config.BloodEnabled.Value = before;
                Object.Destroy(window);
                Engine.Step();
            }
        }

        [Fact]
        public void MovingTheTabsFovSliderWritesItsSetting()
        {
            var window = OpenSettings();
            float before = V1Config.Fov.Value;
            try
            {
                // The V1 tab is opened first so its slider is active before it is read and moved.
                window.GetComponent<HGHeaderNavigationController>().headers[3].headerButton.onClick.Invoke();
                var fov = Layout(window, "SettingsSubPanel, V1 Settings").Find("SettingsEntryButton, Slider (V1 FOV)").GetComponent<SettingsSlider>();
                Assert.Equal(before, fov.slider.value);
                // 120.4 is stored as 120, so the config, the label text and the file line all show
                // the whole number.
                fov.slider.value = 120.4f;
                Assert.Equal(120f, V1Config.Fov.Value);
                Assert.Equal("120", fov.valueText.text);
                Assert.Contains("FirstPersonFov = 120", File.ReadAllText(V1Config.Fov.ConfigFile.ConfigFilePath));
            }
            finally
            {
                V1Config.Fov.Value = before;
                Object.Destroy(window);
                Engine.Step();
            }
        }

        [Fact]
        public void V1sNineteenKeysAreRegisteredWithTheirLabelsAndAPressReachesGet()
        {
            Assert.Equal(19, V1Keybinds.All.Length);
            // xUnit's Subset takes the superset first, so this checks that every V1 key is among
            // the registered mod keybinds.
            Assert.Subset(RebindAPI.ModKeybinds.ToHashSet(), V1Keybinds.All.ToHashSet());
            Assert.Equal("V1 Punch", Language.GetString(V1Keybinds.Punch.DisplayToken));
            Assert.Equal("V1 Weapon 5 (Rocket Launcher)", Language.GetString(V1Keybinds.Weapons[4].DisplayToken));
            // Each token resolves to a language string that differs from the token itself, so none
            // of them is missing a translation.
            Assert.All(V1Keybinds.All, k => Assert.NotEqual(k.DisplayToken, Language.GetString(k.DisplayToken)));

            var body = PluginHost.SpawnV1();
            try
            {
                // After a step, the held key reads as down and as just pressed on its first frame,
                // while a neighbouring variation key stays up.
                RebindAPI.SetHeld(V1Keybinds.Variations[2], true);
                Engine.Step();
                var state = V1Keybinds.Get(body.inputBank, V1Keybinds.Variations[2]);
                Assert.True(state.down);
                Assert.True(state.justPressed);
                Assert.False(V1Keybinds.Get(body.inputBank, V1Keybinds.Variations[1]).down);
            }
            finally
            {
                // The key is released and the body and master destroyed, so no held input or
                // player carries into other tests.
                RebindAPI.SetHeld(V1Keybinds.Variations[2], false);
                Object.DestroyImmediate(body.gameObject);
                Object.DestroyImmediate(PluginHost.Master.gameObject);
            }
        }

        [Theory]
        [InlineData("ROUK_KEY_PUNCH", "ROUK_KEY_SLIDE", true)]
        [InlineData("ROUK_KEY_PUNCH", "Jump", false)]
        [InlineData("Jump", "Sprint", true)]
        public void OneKeyClashesOnlyWithinV1sKeysOrWithinTheGames(string a, string b, bool clash)
        {
            // Example: "ROUK_KEY_PUNCH" looks up action "ROUKKEYPUNCH", and "Jump" is looked up
            // unchanged.
            int Id(string action) => ReInput.mapping.GetAction(action.Replace("_", "")).id;
            var map = new KeyboardMap();
            // Both maps use F with no modifiers on the same pole, so only which actions they
            // belong to can decide whether they clash.
            map.CreateElementMap(Id(a), Pole.Positive, KeyCode.F, ModifierKeyFlags.None, out var first);
            map.CreateElementMap(Id(b), Pole.Positive, KeyCode.F, ModifierKeyFlags.None, out var second);
            Assert.Equal(clash, InputMapperHelper.DoActionElementMapsHaveOverlappingElementOrAction(first, second));
        }

        /// <summary>
        /// Single throws if an action has two keyboard keys, so this also asserts at most one key
        /// per action. No key gives KeyCode.None.
        /// </summary>
        static KeyCode Key(UserProfile p, ModKeybind k) =>
            p.keyboardMap.AllMaps.Where(m => m.actionId == k.ActionId && m.keyCode != KeyCode.None).Select(m => m.keyCode).DefaultIfEmpty(KeyCode.None).Single();
        /// <summary>
        /// Element id 0 stands for no mouse button, the same way KeyCode.None works in Key.
        /// </summary>
        static int Mouse(UserProfile p, ModKeybind k) =>
            p.mouseMap.AllMaps.Where(m => m.actionId == k.ActionId && m.elementIdentifierId != 0).Select(m => m.elementIdentifierId).DefaultIfEmpty(0).Single();

        /// <summary>
        /// Each entry tests one import rule asserted below: a plain key, a mouse button, an older
        /// action name whose pad entry is skipped for the next one, a cleared list, a composite or
        /// pad entry with nothing usable, and a key the game reserves.
        /// </summary>
        const string Binds = @"{ ""modifiedActions"": {
            ""Slide"": [ { ""path"": ""<Keyboard>/c"", ""isComposite"": false } ],
            ""Punch"": [ { ""path"": ""<Mouse>/rightButton"" } ],
            ""Slot 1"": [ { ""path"": ""<Gamepad>/buttonSouth"" }, { ""path"": ""<Keyboard>/z"" } ],
            ""Next Variation"": [],
            ""Change Fist"": [ { ""path"": ""2DVector"", ""isComposite"": true }, { ""path"": ""<Gamepad>/dpad/up"" } ],
            ""Shotgun"": [ { ""path"": ""<Keyboard>/enter"" } ] } }";

        [Fact]
        public void AtSignInBindsJsonBecomesTheProfilesKeysOncePerProfile()
        {
            // A user is signed in first, so the profile added next is not the first user.
            Player();
            // Importing adds the profile's name to this setting, so the old value is restored in
            // the finally.
            string done = V1Config.ImportedKeyProfiles.Value;
            using (UkInstall.Use(UkInstall.Make(UkInstall.NewDir("uk"), Binds)))
            {
                try
                {
                    var profile = new UserProfile { name = "Importer" };
                    // Adding the user runs the import against the install set up by UkInstall.Use.
                    LocalUserManager.AddUser(profile);
                    Assert.Equal(KeyCode.C, Key(profile, V1Keybinds.Slide));
                    // "<Mouse>/rightButton" becomes mouse element 4 with no keyboard key. On the
                    // same scale, leftButton is 3 and forwardButton is 7 in the path test.
                    Assert.Equal((KeyCode.None, 4), (Key(profile, V1Keybinds.Punch), Mouse(profile, V1Keybinds.Punch)));
                    // Older names are taken as the current ones; a pad control is passed over for the next.
                    Assert.Equal(KeyCode.Z, Key(profile, V1Keybinds.Weapons[0]));
                    // Cleared there: unbound here (its default was none: it stays so).
                    Assert.Equal(KeyCode.None, Key(profile, V1Keybinds.NextVariation));
                    // Nothing usable: kept.
                    Assert.Equal(KeyCode.G, Key(profile, V1Keybinds.SwitchArm));
                    // A key the game keeps for its menus: kept.
                    Assert.Equal(KeyCode.Alpha2, Key(profile, V1Keybinds.Weapons[1]));
                    // Not in the file: the other game's default.
                    Assert.Equal(KeyCode.Q, Key(profile, V1Keybinds.PreviousVariation));
                    // The import asks for the profile to be saved.
                    Assert.True(profile.saveRequestPending);
                    Assert.Contains("Importer", V1Config.ImportedKeyProfiles.Value.Split('|'));

                    // Once per profile: the same profile signing in again keeps what it has.
                    var again = new UserProfile { name = "Importer" };
                    LocalUserManager.AddUser(again);
                    // "Importer" is already listed, so the new profile keeps its LeftControl
                    // default rather than the file's C.
                    Assert.Equal(KeyCode.LeftControl, Key(again, V1Keybinds.Slide));
                }
                finally { V1Config.ImportedKeyProfiles.Value = done; }
            }
        }

        [Fact]
        public void WithoutBindsJsonTheOtherGamesDefaultsAreTaken()
        {
            Player();
            string done = V1Config.ImportedKeyProfiles.Value;
            // The stand-in install in the host's settings holds no Binds.json.
            try
            {
                var profile = new UserProfile { name = "Defaults" };
                // With no Binds.json, the imported keys are E and Q for the variations and
                // LeftControl for slide. The first variation key stays unbound.
                LocalUserManager.AddUser(profile);
                Assert.Equal(KeyCode.E, Key(profile, V1Keybinds.NextVariation));
                Assert.Equal(KeyCode.Q, Key(profile, V1Keybinds.PreviousVariation));
                Assert.Equal(KeyCode.LeftControl, Key(profile, V1Keybinds.Slide));
                Assert.Equal(KeyCode.None, Key(profile, V1Keybinds.Variations[0]));
                Assert.Contains("Defaults", V1Config.ImportedKeyProfiles.Value.Split('|'));
            }
            finally { V1Config.ImportedKeyProfiles.Value = done; }
        }

        [Theory]
        [InlineData(true, "keys changed")]
        [InlineData(false, "ULTRAKILL's install wasn't found.")]
        public void TheImportButtonImportsForThePlayerAndShowsTheSummary(bool installed, string says)
        {
            var user = Player();
            // Old dialogs are closed first so Assert.Single below finds only the dialog this press
            // opens.
            UkInstall.CloseDialogs();
            var window = OpenSettings();
            // A null install makes the import report that the install wasn't found, and the keys
            // stay as they were.
            using (UkInstall.Use(installed ? UkInstall.Make(UkInstall.NewDir("uk"), Binds) : null))
            {
                try
                {
                    var row = Layout(window, "SettingsSubPanel, V1 Settings").Find("SettingsEntryButton, Import ULTRAKILL Keys");
                    // The import row is a plain button, not a binding row, so pressing it can't
                    // start a rebind.
                    Assert.Null(row.GetComponent<InputBindingControl>());
                    row.GetComponent<HGButton>().onClick.Invoke();
                    var dialog = Assert.Single(SimpleDialogBox.instancesList);
                    Assert.Equal("ROUK_SETTING_IMPORTKEYS", dialog.headerToken.token);
                    // The first format parameter holds the summary text shown in the dialog body.
                    Assert.Contains(says, (string)dialog.descriptionToken.formatParams[0]);
                    // Forced: the player's own keys are overwritten too.
                    Assert.Equal(installed ? KeyCode.C : KeyCode.LeftControl, Key(user.userProfile, V1Keybinds.Slide));
                }
                finally
                {
                    // Slide is reset to LeftControl because the forced import changed the shared
                    // player's own profile.
                    UltrakillKeyImport.SetBinding(user.userProfile, V1Keybinds.Slide, new UltrakillKeyImport.Target { key = KeyCode.LeftControl });
                    UkInstall.CloseDialogs();
                    Object.Destroy(window);
                    Engine.Step();
                }
            }
        }

        [Theory]
        [InlineData("<Keyboard>/f", KeyCode.F, 0)]
        [InlineData("<keyboard>/LeftCtrl", KeyCode.LeftControl, 0)]
        [InlineData("<Keyboard>/7", KeyCode.Alpha7, 0)]
        [InlineData("<Keyboard>/f12", KeyCode.F12, 0)]
        [InlineData("<Keyboard>/numpad7", KeyCode.Keypad7, 0)]
        [InlineData("<Keyboard>/numpadEnter", KeyCode.KeypadEnter, 0)]
        [InlineData("<Mouse>/leftButton", KeyCode.None, 3)]
        [InlineData("<Mouse>/forwardButton", KeyCode.None, 7)]
        [InlineData("<Mouse>/scroll/up", null, 0)]
        [InlineData("<Gamepad>/buttonSouth", null, 0)]
        [InlineData("<Keyboard>/f16", null, 0)]
        [InlineData("<Keyboard>/anyKey", null, 0)]
        [InlineData("leftButton", null, 0)]
        public void OnlyKeyboardKeysAndMouseButtonsAreTaken(string path, KeyCode? key, int mouse)
        {
            // Devices match regardless of case. Digits become Alpha keys, numpad names become
            // Keypad keys, and mouse buttons become element ids with KeyCode.None. Scroll,
            // gamepad, F16, anyKey and paths without a device are all refused.
            bool taken = UltrakillKeyImport.TryParsePath(path, out var target);
            Assert.Equal(key.HasValue, taken);
            // A keyboard key always comes with mouse element 0.
            if (taken) Assert.Equal((key.Value, mouse), (target.key, target.mouseElement));
        }
    }
}
