namespace ROUK.Survivor {
    using System.Linq;
    using R2API;
    using ROUK.Music;
    using ROUK.Common;
    using RoR2.UI;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    //   V1. A "Weapon Progression" row above the Ready button, cloned from the
    // game's own checkbox settings row. On starts V1 on the Piercer only and he
    // unlocks a weapon per boss; off starts him with every weapon.
    internal static class V1WeaponProgressionToggle {
        /// <summary>
        /// The one name that Ensure registers and the carousel reads and writes. Both use this
        /// constant, so they cannot drift apart.
        /// </summary>
        private const string ConVarName = "rouk_v1_weapon_progression";

        public static void Init() {
            LanguageAPI.Add("ROUK_WEAPON_PROGRESSION", "Weapon Progression");
            LanguageAPI.Add("ROUK_WEAPON_PROGRESSION_DESC", "On: V1 starts with only the Piercer revolver, gets a new weapon for every boss beaten, and buys the other colours at the shop terminal. Off: every weapon and colour is available from the start.");
            // This runs after orig so the controller's rows exist to clone. Any exception only
            // loses the toggle; character select itself keeps working.
            On.RoR2.UI.CharacterSelectController.Awake += (orig, self) => {
                orig(self);
                try {
                    Add(self);
                } catch (System.Exception e) {
                    Plugin.Log.LogWarning("ROUK: the Weapon Progression toggle couldn't be added: " + e.Message);
                }
            };
        }

        private static void Add(CharacterSelectController csc) {
            GameObject baseRow = csc.tutorialContainer;
            // With no tutorial row to clone, or no Ready button to sit next to, nothing is added.
            if (!baseRow || !csc.readyButton) {
                return;
            }

            // A clone of the game's own "Enable tutorial" row. A real entry in
            // Options > Mods would only write this convar at the next launch,
            // which is too late, so it is its own toggle here instead.
            ConfigToggleConVar.Ensure(ConVarName, V1Config.WeaponProgression, "V1 starts with one weapon and unlocks the rest (1), or has them all (0).");
            Transform column = csc.readyButton.transform.parent;
            GameObject toggle = Object.Instantiate(baseRow, column);
            toggle.name = "ROUK_WeaponProgressionContainer";
            // Taking the Ready button's index pushes the button down by one, so the toggle sits
            // directly above it.
            toggle.transform.SetSiblingIndex(csc.readyButton.transform.GetSiblingIndex());
            // the "require keybind" behaviours would yank keyboard focus off the
            // always-visible toggle every time it was navigated to
            foreach (HGGamepadInputEvent behaviour in toggle.GetComponentsInChildren<HGGamepadInputEvent>(true)) {
                Object.DestroyImmediate(behaviour);
            }
            // the clone keeps the tutorial row's "Tab" keycap, which is not V1's input
            foreach (Transform glyph in toggle.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("GenericGlyph")).ToArray()) {
                Object.Destroy(glyph.gameObject);
            }
            CarouselController carousel = toggle.GetComponent<CarouselController>();
            // Without a carousel nothing can hold the convar, so the half-made clone is thrown
            // away.
            if (!carousel) {
                Object.Destroy(toggle);
                return;
            }
            // The carousel reads its on/off state from this convar and writes it back.
            carousel.settingSource = BaseSettingsControl.SettingSource.ConVar;
            carousel.settingName = ConVarName;
            carousel.nameToken = "ROUK_WEAPON_PROGRESSION";
            foreach (LanguageTextMeshController label in toggle.GetComponentsInChildren<LanguageTextMeshController>(true)) {
                // Only the label that carried the tutorial's name is renamed; other labels keep
                // their tokens.
                if (label.token == "ENABLE_TUTORIAL") {
                    label.token = "ROUK_WEAPON_PROGRESSION";
                }
            }
            // the label column is too narrow for this name, so widen it and fit
            // the text to it
            Transform text = toggle.transform.Find("ButtonText");
            if (text) {
                if (text is RectTransform wide) {
                    wide.anchoredPosition = new Vector2(102f, wide.anchoredPosition.y);
                    wide.sizeDelta = new Vector2(188f, wide.sizeDelta.y);
                    // fit the name into the row, down to 60% of its size
                    TMPro.TextMeshProUGUI lines = text.GetComponent<TMPro.TextMeshProUGUI>();
                    if (lines) {
                        // The current size becomes the ceiling, so autosizing only ever shrinks.
                        // For example, 20pt text may go down to 12pt.
                        lines.fontSizeMax = lines.fontSize;
                        lines.fontSizeMin = lines.fontSize * 0.6f;
                        lines.enableAutoSizing = true;
                    }
                }
            }

            // the checkbox does not toggle on its own, so wire its buttons to
            // the carousel
            foreach (HGButton box in toggle.GetComponentsInChildren<HGButton>(true)) {
                // A fresh event drops the listeners cloned from the tutorial row, so a click only
                // flips this convar.
                box.onClick = new Button.ButtonClickedEvent();
                box.onClick.AddListener(carousel.BoolCarousel);
                box.hoverToken = "ROUK_WEAPON_PROGRESSION_DESC";
            }

            // The Watcher shows the row only while V1 is picked.
            csc.gameObject.AddComponent<Watcher>().toggle = toggle;
            // The first state is set now, so the row never shows for a frame before the Watcher's
            // first Update.
            toggle.SetActive(V1CharacterSelectMusic.V1Picked());
            Plugin.Log.LogInfo("ROUK: Weapon Progression toggle added above the Ready button");
        }

        /// <summary>
        /// Polls every frame and removes itself once the toggle is destroyed.
        /// </summary>
        internal class Watcher : MonoBehaviour {
            public GameObject toggle;

            private void Update() {
                if (!toggle) {
                    Destroy(this);
                    return;
                }
                bool shown = V1CharacterSelectMusic.V1Picked();
                // SetActive is called only on a change, not every frame.
                if (toggle.activeSelf != shown) {
                    toggle.SetActive(shown);
                }
            }
        }
    }
}
