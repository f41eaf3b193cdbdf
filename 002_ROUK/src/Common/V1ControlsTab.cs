using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using R2API;
using Rebindables;
using RoR2;
using RoR2.ConVar;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ROUK.Common
{
    /// <summary>
    /// V1's own settings: a tab in the Settings window with its controls: FOV
    /// and screen shake sliders, blood toggle, max bloodstains and chance sliders,
    /// bloodstain lifespan, landing intro cue, the keybinds, and an import from ULTRAKILL
    /// near the bottom.
    /// The tab header and its panel are cloned from the game's own, filled by clones
    /// of its rows. The keybinds sit on this tab and are taken off the keyboard Controls tab.
    /// </summary>
    internal static class V1ControlsTab
    {
        /// <summary>
        /// Also the marker that stops a second V1 page in one window.
        /// </summary>
        private const string PanelName = "SettingsSubPanel, V1 Settings";
        private const string KeyboardPanel = "SettingsSubPanel, Controls (M&KB)";

        public static void Init()
        {
            LanguageAPI.Add("ROUK_V1_SETTINGS_HEADER", "V1 SETTINGS");
            LanguageAPI.Add("ROUK_SETTING_FOV", "Field of View");
            LanguageAPI.Add("ROUK_SETTING_FOV_DESC", "V1's first-person field of view.");
            LanguageAPI.Add("ROUK_SETTING_SHAKE", "Screen Shake");
            LanguageAPI.Add("ROUK_SETTING_SHAKE_DESC", "How much ULTRAKILL's explosions shake the screen (0% turns it off).");
            LanguageAPI.Add("ROUK_SETTING_HITSTOP", "Hit Stop (Singleplayer Only)");
            LanguageAPI.Add("ROUK_SETTING_BLOOD", "Blood");
            LanguageAPI.Add("ROUK_SETTING_BLOOD_DESC", "ULTRAKILL's blood: V1's hits spray blood that stains the world. Off, only its sound plays.");
            LanguageAPI.Add("ROUK_SETTING_STAINMAX", "Max Bloodstains");
            LanguageAPI.Add("ROUK_SETTING_STAINMAX_DESC", "The most bloodstains kept on a stage; past it the oldest go. Takes effect on the next stage.");
            LanguageAPI.Add("ROUK_SETTING_STAINCHANCE", "Bloodstain Chance");
            LanguageAPI.Add("ROUK_SETTING_STAINCHANCE_DESC", "The chance a drop of blood hitting the world leaves a stain.");
            LanguageAPI.Add("ROUK_SETTING_STAINLIFE", "Bloodstain Lifespan");
            LanguageAPI.Add("ROUK_SETTING_STAINLIFE_DESC", "How many seconds a bloodstain lasts before it disappears. All the way up, they stay for good.");
            LanguageAPI.Add("ROUK_SETTING_INTROCUE", "Landing Intro Cue");
            LanguageAPI.Add("ROUK_SETTING_INTROCUE_DESC", "On: V1 crashes down from the sky, plays V2's intro and its music cue from 1-4 (the music needs ULTRAKILL's audio). Off: V1 arrives in the drop pod like the other survivors.");
            LanguageAPI.Add("ROUK_SETTING_HITSTOP_DESC", "ULTRAKILL's hit stop: the game freezes for a split second on parries, jackhammer hits and shot cores and rockets. Singleplayer only: it never happens in multiplayer.");
            LanguageAPI.Add("ROUK_OPTION_ON", "On");
            LanguageAPI.Add("ROUK_OPTION_OFF", "Off");
            LanguageAPI.Add("ROUK_SETTING_IMPORTKEYS", "Import ULTRAKILL Keybinds");
            LanguageAPI.Add("ROUK_SETTING_IMPORTKEYS_DESC", "Copy your keyboard and mouse binds from ULTRAKILL onto V1's keys below, even keys Risk of Rain 2 already uses (keys can be shared).");
            LanguageAPI.Add("ROUK_RAW_TEXT", "{0}");

            // The Builder rides on the settings panel prefabs, so every settings window builds the V1 page when it starts.
            foreach (string path in new[] { "RoR2/Base/UI/SettingsPanelTitle.prefab", "RoR2/Base/UI/SettingsPanel.prefab" })
            {
                GameObject panel = null;
                try { panel = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion(); }
                catch (Exception ex) { Plugin.Log.LogWarning($"ROUK: settings panel {path} didn't load: {ex.Message}"); }
                // Skipped when the load failed, or when a Builder is already on the prefab, so a
                // second Init adds no second Builder.
                if (panel && !panel.GetComponent<Builder>()) panel.AddComponent<Builder>();
            }

            // V1's keys live on their own tab, so the keyboard Controls tab drops its rows for them.
            On.RoR2.UI.SettingsPanelController.Awake += (orig, self) =>
            {
                orig(self);
                // Only the keyboard Controls page loses rows. The V1 page has its
                // SettingsPanelController removed in Build, so this hook never strips V1's own
                // binding rows.
                if (self.name != KeyboardPanel) return;
                var names = ActionNames();
                foreach (var control in self.GetComponentsInChildren<InputBindingControl>(true))
                    if (control && names.Contains(control.actionName)) Object.Destroy(control.gameObject);
            };
        }

        /// <summary>
        /// Must give the same names as the binding rows built in Build (DisplayToken with the
        /// underscores dropped). Otherwise the Controls tab keeps V1's rows. The set is rebuilt on
        /// every call, so keybinds added to V1Keybinds.All later are still matched.
        /// </summary>
        private static HashSet<string> ActionNames() => new HashSet<string>(
            V1Keybinds.All.Where(k => k != null).Select(k => k.DisplayToken.Replace("_", "")));

        private class Builder : MonoBehaviour
        {
            private const string IntroCueName = "rouk_v1_intro_cue";
            private const string BloodName = "rouk_v1_blood";
            private const string StainMaxName = "rouk_v1_bloodstain_max";
            private const string StainChanceName = "rouk_v1_bloodstain_chance";
            private const string StainLifeName = "rouk_v1_bloodstain_lifetime";

            private void Start()
            {
                // A failure is logged and leaves the Settings window usable without the V1 tab.
                try { Build(); } catch (Exception ex) { Plugin.Log.LogWarning($"ROUK: couldn't add the V1 Controls tab: {ex}"); }
            }

            /// <summary>One slider, cloned from a game slider: 'format' is its display format.</summary>
            private static GameObject AddSlider(SettingsSlider template, Transform layout, string label,
                string convar, string nameToken, string descToken, float min, float max, string format)
            {
                var row = Object.Instantiate(template.gameObject, layout);
                row.name = $"SettingsEntryButton, Slider ({label})";
                var slider = row.GetComponent<SettingsSlider>();
                slider.settingSource = BaseSettingsControl.SettingSource.ConVar;
                slider.settingName = convar;
                slider.nameToken = nameToken;
                slider.minValue = min;
                slider.maxValue = max;
                slider.formatString = format;
                // Whole numbers only, matching the rounding in ConfigFloatConVar.SetString.
                if (slider.slider) slider.slider.wholeNumbers = true;
                var button = row.GetComponent<HGButton>();
                if (button) button.hoverToken = descToken;
                return row;
            }

            /// <summary>One On/Off carousel, cloned from a game carousel (so it keeps the game's own On/Off sprites).</summary>
            private static void AddToggle(CarouselController template, Transform layout, string label,
                string convar, string nameToken, string descToken)
            {
                var row = Object.Instantiate(template.gameObject, layout);
                row.name = $"SettingsEntryButton, Carousel ({label})";
                // Left over from whatever row the template was: a build-time label, the game's own toggles
                // needing a restart, or the visibility rules watching the game's own convars.
                foreach (var removable in row.GetComponents<MonoBehaviour>())
                {
                    // Matched by type name, so none of these types has to be referenced here. They
                    // are destroyed at once, before the row's first update runs.
                    var name = removable.GetType().Name;
                    if (name == "EOSTogglePopup" || name == "ConditionalObject" ||
                        name == "HideIfUnlockableNotOwned" || name == "ViewableTag")
                        Object.DestroyImmediate(removable);
                }
                var carousel = row.GetComponent<CarouselController>();
                carousel.settingSource = BaseSettingsControl.SettingSource.ConVar;
                carousel.settingName = convar;
                carousel.nameToken = nameToken;
                // Off/On order, the game's own.
                carousel.subsectionHelper = null;
                // The carousel template is picked only among two-choice carousels whose values are
                // "0" and "1". So these lookups find the game's own Off and On sprites.
                var templateChoices = template.choices;
                Sprite SpriteFor(string value) => templateChoices.
                    FirstOrDefault(x => x.convarValue == value).customSprite;
                // _choices is private, so it is set through reflection. If the field isn't found,
                // the row keeps the template's own choices.
                typeof(CarouselController).
                    GetField("_choices", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(carousel, new[]
                    {
                        new CarouselController.Choice { suboptionDisplayToken = "ROUK_OPTION_OFF", convarValue = "0",
                            customSprite = SpriteFor("0") },
                        new CarouselController.Choice { suboptionDisplayToken = "ROUK_OPTION_ON", convarValue = "1",
                            customSprite = SpriteFor("1") },
                    });
                Plugin.Log.LogInfo($"ROUK: {label} toggle made from '{template.name}', sprites " +
                    $"{(SpriteFor("0") ? SpriteFor("0").name : "none")}/{(SpriteFor("1") ? SpriteFor("1").name : "none")}");
                // The game localizes each carousel's label from its token in its own update.
                var nameLabel = carousel.nameLabel;
                if (nameLabel) nameLabel.token = nameToken;
                foreach (var button in row.GetComponentsInChildren<HGButton>(true)) button.hoverToken = descToken;
            }

            /// <summary>The import row: a bind control cloned (keyboard frame and all), with its key display and key watcher taken off and the click wired to the import.</summary>
            private static void AddImportRow(GameObject template, Transform layout)
            {
                var row = Object.Instantiate(template, layout);
                row.name = "SettingsEntryButton, Import ULTRAKILL Keys";
                var control = row.GetComponent<InputBindingControl>();
                // The key display is a field of the bind control, so it is read, and the name
                // label is set, before the control is destroyed.
                var display = control.bindingDisplay;
                if (control.nameLabel) control.nameLabel.token = "ROUK_SETTING_IMPORTKEYS";
                // Destroyed at once, so this row stops watching for key presses and never rebinds
                // anything.
                Object.DestroyImmediate(control);
                if (display)
                {
                    // The key display gives way to a plain label.
                    row.AddComponent<ImportRowLabel>().label = display.GetComponent<TextMeshProUGUI>();
                    Object.DestroyImmediate(display);
                }
                foreach (var desc in row.GetComponentsInChildren<HGButton>(true))
                    desc.hoverToken = "ROUK_SETTING_IMPORTKEYS_DESC";
                foreach (var button in row.GetComponentsInChildren<MPButton>(true))
                {
                    var pressed = button;
                    // A new event drops the cloned bind control's click handlers, persistent ones
                    // included. A click then only imports and never starts a rebind.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.onClick.AddListener(() => OnImportPressed(pressed));
                }
            }

            /// <summary>Import now, from the player who pressed it, and tell them what came across: a refused import answers with a dialog instead of silence.</summary>
            private static void OnImportPressed(MPButton button)
            {
                var eventSystem = button.eventSystem;
                // The player whose event system took the click. When there is none, it falls back
                // to the first local user.
                var user = eventSystem ? eventSystem.localUser : null;
                user ??= LocalUserManager.GetFirstLocalUser();
                var result = UltrakillKeyImport.ImportNow(user);
                // The dialog opens on the same event system, so the same player's input answers
                // it.
                var dialog = SimpleDialogBox.Create(eventSystem);
                dialog.headerToken = new SimpleDialogBox.TokenParamsPair("ROUK_SETTING_IMPORTKEYS");
                // ROUK_RAW_TEXT is "{0}", so the summary shows as written, without a token lookup.
                dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair("ROUK_RAW_TEXT", ImportSummary(result));
                dialog.AddCancelButton(CommonLanguageTokens.ok);
            }

            internal static string ImportSummary(UltrakillKeyImport.Result result)
            {
                // An error replaces the counts entirely.
                if (result.error != null) return result.error;
                // For example: "3 keys changed, 2 already matched." Any skipped keys follow, one
                // per line.
                var text = $"{result.changed} keys changed, {result.alreadySet} already matched.";
                if (result.skipped.Count > 0)
                    text += "\n\nNot changed:\n" + string.Join("\n", result.skipped);
                return text;
            }

            private void Build()
            {
                // Every row is cloned from the game's own: the page and its sliders from the Audio panel,
                // the On/Off carousels from any panel, the binding rows from the keyboard Controls panel.
                var nav = GetComponent<HGHeaderNavigationController>();
                var safeArea = transform.Find("SafeArea");
                var subPanels = safeArea ? safeArea.Find("SubPanelArea") : null;
                var buttons = safeArea ? safeArea.Find("HeaderContainer")?.Find("Header (JUICED)") : null;
                var keyboard = subPanels ? subPanels.Find(KeyboardPanel) : null;
                var audio = subPanels ? subPanels.Find("SettingsSubPanel, Audio") : null;
                var audioButton = buttons ? buttons.Find("GenericHeaderButton (Audio)") : null;
                var proto = keyboard
                    ? keyboard.Find("Scroll View/Viewport/VerticalLayout/SettingsEntryButton, Binding (Jump)")
                    : null;
                // The Audio panel's first slider row.
                var sliderTemplate = audio
                    ? audio.GetComponentsInChildren<SettingsSlider>(true).FirstOrDefault() : null;
                // The plain On/Off carousels; the window's other carousels carry more baggage: a build-time
                // label, a restart notice, or visibility rules keyed to their own convars.
                var carouselTemplate = subPanels
                    ? subPanels.GetComponentsInChildren<CarouselController>(true)
                        .Where(c => c && !c.controlsSubsection && c.choices != null && c.choices.Length == 2
                            && c.choices.All(x => x.convarValue == "0" || x.convarValue == "1"))
                        .OrderBy(c => c.GetComponents<Component>().Length).FirstOrDefault()
                    : null;
                // The slider and carousel templates are optional: without them those rows are left
                // out. Any other missing piece means no tab at all, rather than a half-built one.
                if (!nav || !subPanels || !buttons || !keyboard || !audio || !audioButton || !proto) return;
                // One V1 page per window, even if Build runs again on the same window.
                if (subPanels.Find(PanelName)) return;

                var panel = Object.Instantiate(audio.gameObject, subPanels);
                // Stays hidden until its header is chosen.
                panel.SetActive(false);
                panel.name = PanelName;
                var panelLayout = panel.GetComponent<SettingsPanelController>();
                // Without a panel controller, the page is filled only by the rows added below, and
                // the keyboard hook's Awake never runs for it.
                if (panelLayout) Object.DestroyImmediate(panelLayout); // The page is filled here, not by a panel controller.

                var layout = panel.transform.Find("Scroll View/Viewport/VerticalLayout");
                // The audio rows all go.
                for (int i = layout.childCount - 1; i >= 0; i--)
                    Object.DestroyImmediate(layout.GetChild(i).gameObject);

                // FOV, through its ConVar.
                FovConVar.Ensure();
                if (sliderTemplate)
                {
                    var fovSlider = Object.Instantiate(sliderTemplate.gameObject, layout);
                    fovSlider.name = "SettingsEntryButton, Slider (V1 FOV)";
                    var slider = fovSlider.GetComponent<SettingsSlider>();
                    slider.settingSource = BaseSettingsControl.SettingSource.ConVar;
                    slider.settingName = "rouk_v1_fov";
                    slider.nameToken = "ROUK_SETTING_FOV";
                    slider.minValue = FovConVar.Min;
                    slider.maxValue = FovConVar.Max;
                    slider.formatString = "{0:0}"; // The degrees in the ConVar itself.
                    if (slider.slider) slider.slider.wholeNumbers = true;
                    var fovButton = fovSlider.GetComponent<HGButton>();
                    if (fovButton) fovButton.hoverToken = "ROUK_SETTING_FOV_DESC";
                }

                // Screen shake, through its ConVar: 0 to 100 (0 off) in whole percent.
                ShakeConVar.Ensure();
                if (sliderTemplate)
                {
                    var shakeSlider = Object.Instantiate(sliderTemplate.gameObject, layout);
                    shakeSlider.name = "SettingsEntryButton, Slider (V1 Screen Shake)";
                    var slider = shakeSlider.GetComponent<SettingsSlider>();
                    slider.settingSource = BaseSettingsControl.SettingSource.ConVar;
                    slider.settingName = "rouk_v1_screenshake";
                    slider.nameToken = "ROUK_SETTING_SHAKE";
                    slider.minValue = 0f;
                    slider.maxValue = 100f;
                    slider.formatString = "{0:0}%";
                    if (slider.slider) slider.slider.wholeNumbers = true;
                    var shakeButton = shakeSlider.GetComponent<HGButton>();
                    if (shakeButton) shakeButton.hoverToken = "ROUK_SETTING_SHAKE_DESC";
                }

                ConfigToggleConVar.Ensure(BloodName, V1Config.BloodEnabled,
                    "ULTRAKILL's blood and bloodstains.");
                ConfigFloatConVar.Ensure(StainMaxName, V1Config.MaxBloodstains,
                    10000f, 500000f, 1000f, "Most bloodstains kept, in thousands.");
                ConfigFloatConVar.Ensure(StainChanceName, V1Config.BloodstainChance, 0f, 100f, 1f,
                    "Bloodstain chance, in percent.");
                // 360: the top of the slider means bloodstains that stay for good.
                ConfigFloatConVar.Ensure(StainLifeName, V1Config.BloodstainLifetime, 1f, V1Config.InfiniteBloodstainLifetime, 1f,
                    "Seconds a bloodstain lasts (360: for good).");
                // If the window has no plain On/Off carousel, the blood toggle is left out and the
                // tab still builds.
                if (carouselTemplate)
                    AddToggle(carouselTemplate, layout, "V1 Blood", BloodName,
                        "ROUK_SETTING_BLOOD", "ROUK_SETTING_BLOOD_DESC");
                if (sliderTemplate)
                {
                    AddSlider(sliderTemplate, layout, "V1 Max Bloodstains", StainMaxName,
                        "ROUK_SETTING_STAINMAX", "ROUK_SETTING_STAINMAX_DESC",
                        10f, 500f, "{0:0}K");
                    AddSlider(sliderTemplate, layout, "V1 Bloodstain Chance", StainChanceName,
                        "ROUK_SETTING_STAINCHANCE", "ROUK_SETTING_STAINCHANCE_DESC",
                        0f, 100f, "{0:0}%");
                    var lifespan = AddSlider(sliderTemplate, layout, "V1 Bloodstain Lifespan", StainLifeName,
                        "ROUK_SETTING_STAINLIFE", "ROUK_SETTING_STAINLIFE_DESC",
                        1f, V1Config.InfiniteBloodstainLifetime, "{0:0}s");
                    // At the slider's top the value means infinite, and the label should say that too.
                    if (lifespan) lifespan.AddComponent<InfiniteAtMax>();
                }

                HitStopConVar.Ensure(); // Default on.
                ConfigToggleConVar.Ensure(IntroCueName, V1Config.LandingIntroCue,
                    "V1 crashes down in the meteor with V2's intro and its music cue; off, it rides the drop pod.");
                if (carouselTemplate)
                {
                    AddToggle(carouselTemplate, layout, "V1 Hit Stop", "rouk_v1_hitstop",
                        "ROUK_SETTING_HITSTOP", "ROUK_SETTING_HITSTOP_DESC");
                    AddToggle(carouselTemplate, layout, "V1 Landing Intro Cue", IntroCueName,
                        "ROUK_SETTING_INTROCUE", "ROUK_SETTING_INTROCUE_DESC");
                }
                // The import's description points at "V1's keys below", so this row has to go into
                // the layout before the binding rows.
                AddImportRow(proto.gameObject, layout);

                // Its own keys, as binding rows cloned from the Jump row; their action names drop the underscores.
                foreach (var keybind in V1Keybinds.All)
                {
                    if (keybind == null) continue;
                    var row = Object.Instantiate(proto.gameObject, layout);
                    var actionName = keybind.DisplayToken.Replace("_", "");
                    row.name = $"SettingsEntryButton, Binding ({actionName})";
                    // The action name is what ties the row to a binding. It has to match
                    // ActionNames for the Controls tab to drop the same keys.
                    row.GetComponent<InputBindingControl>().actionName = actionName;
                }

                var header = Object.Instantiate(audioButton.gameObject, buttons);
                header.name = "GenericHeaderButton (V1 Settings)";
                var label = header.GetComponentInChildren<LanguageTextMeshController>();
                if (label) label.token = "ROUK_V1_SETTINGS_HEADER";
                // Its own click, choosing this header.
                var theirs = header.GetComponent<HGButton>() ?? header.GetComponentInChildren<HGButton>();
                theirs.onClick.RemoveAllListeners();
                // The click picks this header through the navigation controller, as the game's
                // headers do.
                theirs.onClick.AddListener(() => nav.ChooseHeaderByButton(theirs));
                header.transform.localScale = Vector3.one;
                header.SetActive(true);

                // The new header goes right after the keyboard Controls header, or last if there is none.
                var headers = nav.headers.ToList();
                // -1 when the keyboard Controls page isn't among the headers. The entry then goes
                // last.
                int keyboardIndex = headers.FindIndex(h => h.headerRoot == keyboard.gameObject);
                var entry = new HGHeaderNavigationController.Header
                {
                    headerButton = theirs, headerName = "V1 Settings",
                    tmpHeaderText = header.GetComponentInChildren<TMPro.TextMeshProUGUI>(),
                    headerRoot = panel,
                };
                if (keyboardIndex >= 0)
                {
                    headers.Insert(keyboardIndex + 1, entry);
                    // Its button sits right after the keyboard Controls button too.
                    var kb = headers[keyboardIndex].headerButton;
                    // The button is placed in the same spot, just after the keyboard Controls
                    // button.
                    if (kb) header.transform.SetSiblingIndex(kb.transform.GetSiblingIndex() + 1);
                }
                else headers.Add(entry);
                // Assigned back, because the navigation controller only sees the new header once
                // it is in nav.headers.
                nav.headers = headers;
                // The Settings title's end glyph is the last sibling in the column, so it stays last.
                buttons.Find("GenericGlyph (Right)")?.SetAsLastSibling();
            }

            /// <summary>Shows "Infinite" at a maxed slider's top.</summary>
            private class InfiniteAtMax : MonoBehaviour
            {
                private SettingsSlider slider;

                private void Awake() => slider = GetComponent<SettingsSlider>();

                /// <summary>
                /// LateUpdate runs after every Update this frame, so any number text set during
                /// Update is replaced.
                /// </summary>
                private void LateUpdate()
                {
                    // The 0.01 margin catches a float that lands just under the top. The text
                    // check keeps it from rewriting the label every frame.
                    if (slider && slider.slider && slider.valueText
                        && slider.slider.value >= slider.maxValue - 0.01f
                        && slider.valueText.text != "Infinite")
                        slider.valueText.text = "Infinite";
                }
            }

            /// <summary>Sets the import row's label to "Import" whenever it shows.</summary>
            private class ImportRowLabel : MonoBehaviour
            {
                public TextMeshProUGUI label;

                private void OnEnable()
                {
                    // Set on each enable, since the row's old key display, which wrote this text,
                    // is gone.
                    if (label) label.text = "Import";
                }
            }
        }
    }

    /// <summary>A yes/no convar writing a config entry through: the settings tab's On/Off carousel drives it.</summary>
    internal partial class ConfigToggleConVar : BaseConVar
    {
        private readonly ConfigEntry<bool> entry;

        private ConfigToggleConVar(string name, ConfigEntry<bool> entry, string help)
            : base(name, ConVarFlags.None, (bool)entry.DefaultValue ? "1" : "0", help)
        {
            this.entry = entry;
        }

        public static void Ensure(string name, ConfigEntry<bool> entry, string help)
        {
            var console = RoR2.Console.instance;
            // Does nothing if there is no console yet, or if the name is already registered. So
            // calling Ensure on every window build registers the convar once.
            if (!console || console.FindConVar(name) != null) return;
            try
            {
                // RegisterConVarInternal is private. If it can't be found, the ?. skips the call
                // with no warning.
                typeof(RoR2.Console)
                    .GetMethod("RegisterConVarInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(console, new object[] { new ConfigToggleConVar(name, entry, help) });
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"ROUK: couldn't add the {name} setting: {ex.Message}"); }
        }

        public override void SetString(string newValue)
        {
            var value = (newValue ?? "").Trim();
            // Only "1" or "true" (any case) turns it on. Null, empty or anything else turns it
            // off.
            entry.Value = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "1" and "0" must match the carousel's convarValue strings, or the carousel shows no
        /// choice as selected.
        /// </summary>
        public override string GetString() => entry.Value ? "1" : "0";
    }

    /// <summary>A slider-sized convar writing a config entry through (whole numbers: the slider has none between).
    /// 'unit' is the internal value per display unit: 1, or 1000 where the slider shows thousands.</summary>
    internal class ConfigFloatConVar : BaseConVar
    {
        private readonly ConfigEntry<float> entry;
        private readonly float min, max, unit;

        /// <summary>
        /// The default is given in display units. With unit 1000, a default of 50000 becomes "50",
        /// which matches what GetString returns.
        /// </summary>
        private ConfigFloatConVar(string name, ConfigEntry<float> entry, float min, float max, float unit, string help)
            : base(name, ConVarFlags.None, ((float)entry.DefaultValue / unit).ToString(System.Globalization.CultureInfo.InvariantCulture), help)
        {
            this.entry = entry;
            this.min = min;
            this.max = max;
            this.unit = unit;
        }

        public static void Ensure(
            string name, ConfigEntry<float> entry, float min, float max, float unit, string help)
        {
            var console = RoR2.Console.instance;
            // Same once-only registration as ConfigToggleConVar.Ensure.
            if (!console || console.FindConVar(name) != null) return;
            try
            {
                typeof(RoR2.Console)
                    .GetMethod("RegisterConVarInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(console, new object[] { new ConfigFloatConVar(name, entry, min, max, unit, help) });
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"ROUK: couldn't add the {name} setting: {ex.Message}"); }
        }

        public override void SetString(string newValue)
        {
            // Unparseable input returns early and leaves the config value as it was. A trailing %,
            // K or k is dropped, so the slider's own formatted text parses back.
            if (!float.TryParse(
                (newValue ?? "").Trim().TrimEnd('%', 'K', 'k'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var typed)) return;
            // Rounds in display units, then scales and clamps in config units. With unit 1000,
            // "12.6K" becomes 12.6, rounds to 13 and stores 13000. "5" becomes 5000 and is clamped
            // up to a min of 10000.
            entry.Value = Mathf.Clamp(Mathf.Round(typed) * unit, min, max);
        }

        public override string GetString() =>
            (entry.Value / unit).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>V1's hit stop setting as a ConVar, for the settings tab's On/Off carousel. Singleplayer only.</summary>
    internal class HitStopConVar : BaseConVar
    {
        public const string Name = "rouk_v1_hitstop";

        private static HitStopConVar instance;

        /// <summary>
        /// Default "1": hit stop starts on.
        /// </summary>
        private HitStopConVar() : base(Name, ConVarFlags.None, "1", "ULTRAKILL's hit stop (singleplayer only).") { }

        public static void Ensure()
        {
            var console = RoR2.Console.instance;
            if (!console || console.FindConVar(Name) != null) return;
            try
            {
                typeof(RoR2.Console)
                    .GetMethod("RegisterConVarInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(console, new object[] { instance ?? (instance = new HitStopConVar()) });
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"ROUK: couldn't add the hit stop setting: {ex.Message}"); }
        }

        public override void SetString(string newValue)
        {
            var value = (newValue ?? "").Trim();
            // Same rule as ConfigToggleConVar: "1" or "true" is on, anything else is off.
            V1Config.HitStop.Value = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public override string GetString() => V1Config.HitStop.Value ? "1" : "0";
    }
}
