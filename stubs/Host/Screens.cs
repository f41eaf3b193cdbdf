// Stand-in for the game's screens that the plug-in adds to: the lobby's character select screen (its
// CharacterSelectController over the tutorial row, a setting row with its label, checkbox and keycap, and the
// column holding Back and the Ready button) and the HUD a camera rig makes for its player (the health bar with
// its current and full health texts).
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace Stubs
{
    public static partial class HostContent
    {
        // The character select screen under the lobby, built whole before it wakes, as a scene's objects are.
        internal static CharacterSelectController CharacterSelect(GameObject lobby)
        {
            var screen = Child(lobby, "CharacterSelectUI");
            screen.SetActive(false);
            var row = Child(screen, "TutorialContainer");
            var carousel = BoolCarousel(row, "enable_tutorial");
            // The row and its checkbox are buttons that flip the setting.
            row.AddComponent<HGButton>().onClick.AddListener(carousel.BoolCarousel);
            var label = Child(row, "ButtonText");
            label.AddComponent<RectTransform>();
            Label(label, "ENABLE_TUTORIAL");
            carousel.nameLabel = label.GetComponent<LanguageTextMeshController>();
            var box = Child(row, "BoolButton");
            box.AddComponent<HGButton>().onClick.AddListener(carousel.BoolCarousel);
            box.AddComponent<HGGamepadInputEvent>();
            Child(row, "GenericGlyph");
            var column = Child(screen, "ButtonColumn");
            Child(column, "BackButton").AddComponent<HGButton>();
            var controller = screen.AddComponent<CharacterSelectController>();
            controller.tutorialContainer = row;
            controller.readyButton = Child(column, "ReadyButton").AddComponent<HGButton>();
            screen.SetActive(true);
            return controller;
        }

        // The HUD: its health bar, with the texts of current and full health.
        internal static HUD Hud()
        {
            var hud = new GameObject("HUDSimple").AddComponent<HUD>();
            var bar = Child(hud.gameObject, "HealthBar");
            bar.AddComponent<RectTransform>();
            hud.healthBar = bar.AddComponent<HealthBar>();
            hud.healthBar.currentHealthText = Child(bar, "CurrentHealthText").AddComponent<TextMeshProUGUI>();
            hud.healthBar.fullHealthText = Child(bar, "FullHealthText").AddComponent<TextMeshProUGUI>();
            return hud;
        }
    }
}
