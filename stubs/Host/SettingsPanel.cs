// Stand-in for the game's settings window prefabs (RoR2/Base/UI/SettingsPanel.prefab, the in-run one, and
// SettingsPanelTitle.prefab, the title menu's): a header bar over sub-panels, each sub-panel a
// SettingsPanelController with a "Scroll View/Viewport/VerticalLayout" of rows. Audio holds volume sliders,
// Gameplay an On/Off carousel, and the keyboard Controls page a binding row for Jump and, as the key-rebinding
// mod adds them there, one for each registered mod keybind.
using System.Collections.Generic;
using Rebindables;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Stubs
{
    public static partial class HostContent
    {
        static GameObject SettingsPanel(string name)
        {
            var root = Asset(name);
            var nav = root.AddComponent<HGHeaderNavigationController>();
            var safeArea = Child(root, "SafeArea");
            var headerBar = Child(Child(safeArea, "HeaderContainer"), "Header (JUICED)");
            var subPanels = Child(safeArea, "SubPanelArea");

            var audio = Page(subPanels, "SettingsSubPanel, Audio");
            SliderRow(audio, "Master Volume", "volume_master");
            SliderRow(audio, "SFX Volume", "volume_sfx");
            SliderRow(audio, "Music Volume", "parent_volume_music");

            var gameplay = Page(subPanels, "SettingsSubPanel, Gameplay");
            var toggle = Child(gameplay, "SettingsEntryButton, Bool (Damage Numbers)");
            Label(toggle, "SETTING_DAMAGE_NUMBERS");
            BoolCarousel(toggle, "enable_damage_numbers").nameLabel = toggle.GetComponent<LanguageTextMeshController>();
            toggle.AddComponent<HGButton>();

            var keyboard = Page(subPanels, "SettingsSubPanel, Controls (M&KB)");
            BindingRow(keyboard, "Jump");
            // Rows are made for the keybinds in ModKeybinds when the prefab is first built. Build
            // keeps what it built, so a keybind registered later gets no row in this prefab.
            foreach (var keybind in RebindAPI.ModKeybinds) BindingRow(keyboard, keybind.ActionName);

            foreach (var (label, page) in new[] { ("Audio", audio), ("Gameplay", gameplay), ("Controls (M&KB)", keyboard) })
            {
                var button = Child(headerBar, "GenericHeaderButton (" + label + ")");
                var hg = button.AddComponent<HGButton>();
                Label(Child(button, "Text"), "SETTINGS_HEADER_" + label.ToUpperInvariant());
                nav.headers.Add(new HGHeaderNavigationController.Header
                {
                    headerButton = hg, headerName = label, headerRoot = page.transform.parent.parent.parent.gameObject,
                    tmpHeaderText = button.GetComponentInChildren<TextMeshProUGUI>(),
                });
            }
            Child(headerBar, "GenericGlyph (Right)");
            return root;
        }

        // A child made under the parent before it gets any component, so a prefab's parts get no messages.
        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // A sub-panel; gives its row list.
        static GameObject Page(GameObject subPanels, string name)
        {
            var page = Child(subPanels, name);
            page.AddComponent<SettingsPanelController>();
            return Child(Child(Child(page, "Scroll View"), "Viewport"), "VerticalLayout");
        }

        static void Label(GameObject go, string token)
        {
            go.AddComponent<TextMeshProUGUI>();
            go.AddComponent<LanguageTextMeshController>().token = token;
        }

        internal static Sprite Sprite(string name)
        {
            var s = UnityEngine.Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        // An Off/On carousel over a console setting, its choices 0 and 1.
        static CarouselController BoolCarousel(GameObject row, string convar)
        {
            var carousel = row.AddComponent<CarouselController>();
            carousel.settingSource = BaseSettingsControl.SettingSource.ConVar;
            carousel.settingName = convar;
            typeof(CarouselController).GetField("_choices", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(carousel, new[]
                {
                    new CarouselController.Choice { suboptionDisplayToken = "OPTION_OFF", convarValue = "0", customSprite = Sprite("texOff") },
                    new CarouselController.Choice { suboptionDisplayToken = "OPTION_ON", convarValue = "1", customSprite = Sprite("texOn") },
                });
            return carousel;
        }

        static void SliderRow(GameObject layout, string label, string convar)
        {
            var row = Child(layout, "SettingsEntryButton, Slider (" + label + ")");
            Label(row, "SETTING_" + label.ToUpperInvariant().Replace(' ', '_'));
            var slider = row.AddComponent<SettingsSlider>();
            slider.settingSource = BaseSettingsControl.SettingSource.ConVar;
            slider.settingName = convar;
            slider.nameLabel = row.GetComponent<LanguageTextMeshController>();
            slider.minValue = 0f;
            slider.maxValue = 100f;
            slider.slider = Child(row, "Slider").AddComponent<Slider>();
            slider.valueText = Child(row, "ValueText").AddComponent<TextMeshProUGUI>();
            row.AddComponent<HGButton>();
        }

        static void BindingRow(GameObject layout, string action)
        {
            var row = Child(layout, "SettingsEntryButton, Binding (" + action + ")");
            row.AddComponent<HGButton>();
            var control = row.AddComponent<InputBindingControl>();
            control.actionName = action;
            var name = Child(row, "NameLabel");
            Label(name, "ACTION_" + action.ToUpperInvariant());
            control.nameLabel = name.GetComponent<LanguageTextMeshController>();
            var display = Child(row, "BindingDisplay");
            display.AddComponent<TextMeshProUGUI>();
            control.bindingDisplay = display.AddComponent<InputBindingDisplayController>();
        }
    }
}
