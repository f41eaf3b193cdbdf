using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Rebindables;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ROUK.Common
{
    // Gives V1 Controls its own tab in Settings, next to Controls (M&KB). Copies the Audio panel and its header button
    // and shows keybindings only (V1Keybinds.All).
    internal static class V1ControlsTab
    {
        private const string PanelName = "SettingsSubPanel, V1 Controls";
        private const string KeyboardPanel = "SettingsSubPanel, Controls (M&KB)";

        public static void Init()
        {
            LanguageAPI.Add("ROUK_V1_CONTROLS_HEADER", "V1 CONTROLS");

            // Both settings panel prefabs get the builder, which adds the tab once an instance starts.
            foreach (string path in new[] { "RoR2/Base/UI/SettingsPanelTitle.prefab", "RoR2/Base/UI/SettingsPanel.prefab" })
            {
                GameObject prefab = null;

                try { prefab = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion(); }
                catch (Exception e) { Plugin.Log.LogWarning("ROUK: settings panel " + path + " didn't load: " + e.Message); }
                // A failed load leaves prefab null and is skipped; the component check keeps a
                // second Init from adding a second Builder.
                if (prefab && !prefab.GetComponent<Builder>()) prefab.AddComponent<Builder>();
            }

            // Keep the V1 Controls rows out of the Keyboard panel; they have their own tab.
            On.RoR2.UI.SettingsPanelController.Awake += (orig, self) =>
            {
                orig(self);
                // Other panels keep all rows; only the Keyboard one is filtered.
                if (self.name != KeyboardPanel) return;

                HashSet<string> mine = ActionNames();
                foreach (InputBindingControl row in self.GetComponentsInChildren<InputBindingControl>(true))
                    if (row && mine.Contains(row.actionName)) Object.Destroy(row.gameObject);
            };
        }

        // Action name the InputBindingControl field stores, which is the keybind's display token with the underscores pulled out.
        private static HashSet<string> ActionNames()
        {
            // Null keybinds are skipped here just as in Build, so both sides compute the same
            // names.
            return new HashSet<string>(V1Keybinds.All
                .Where(k => k != null)
                .Select(k => k.DisplayToken.Replace("_", "")));
        }

        // Builds the tab when the settings panel starts.
        private class Builder : MonoBehaviour
        {
            private void Start()
            {
                try { Build(); }
                catch (Exception e) { Plugin.Log.LogWarning("ROUK: couldn't add the V1 Controls tab: " + e); }
            }

            private void Build()
            {
                HGHeaderNavigationController nav = GetComponent<HGHeaderNavigationController>();
                Transform safeArea = transform.Find("SafeArea");
                Transform subPanelArea = safeArea ? safeArea.Find("SubPanelArea") : null;
                Transform headerRow = safeArea ? safeArea.Find("HeaderContainer")?.Find("Header (JUICED)") : null;
                Transform keyboard = subPanelArea ? subPanelArea.Find(KeyboardPanel) : null;
                Transform audio = subPanelArea ? subPanelArea.Find("SettingsSubPanel, Audio") : null;
                Transform audioHeader = headerRow ? headerRow.Find("GenericHeaderButton (Audio)") : null;

                Transform keyboardButton = keyboard ? keyboard.Find("Scroll View/Viewport/VerticalLayout/SettingsEntryButton, Binding (Jump)") : null;
                // Every node the copy depends on must exist, or nothing is built; an existing
                // PanelName child means this instance already has the tab, so it is never added
                // twice.
                if (!nav || !subPanelArea || !headerRow || !keyboard || !audio || !audioHeader || !keyboardButton || subPanelArea.Find(PanelName)) return;

                // Our own panel: a copy of the audio one, listing keybindings only.
                GameObject panel = Object.Instantiate(audio.gameObject, subPanelArea);
                // Kept inactive until the navigation controller selects it as a header root.
                panel.SetActive(false);
                panel.name = PanelName;

                // Drop the copied controller so it doesn't run on this panel.
                SettingsPanelController template = panel.GetComponent<SettingsPanelController>();
                // Removed at once, not at frame end, so no later GetComponent finds it.
                if (template) Object.DestroyImmediate(template);

                Transform list = panel.transform.Find("Scroll View/Viewport/VerticalLayout");
                // Walks backwards so removing a child never shifts the index of one not yet
                // visited; DestroyImmediate empties the list now, before rows are added to it.
                for (int i = list.childCount - 1; i >= 0; i--) Object.DestroyImmediate(list.GetChild(i).gameObject);

                // One binding row per keybind, copied from the keyboard panel's Jump row.
                foreach (ModKeybind keybind in V1Keybinds.All)
                {
                    if (keybind == null) continue;
                    GameObject row = Object.Instantiate(keyboardButton.gameObject, list);
                    // Must match ActionNames, or the Keyboard panel hook would keep rows this tab
                    // already shows.
                    string action = keybind.DisplayToken.Replace("_", "");
                    row.name = "SettingsEntryButton, Binding (" + action + ")";
                    // The Jump row's copy still names Jump until this is set.
                    row.GetComponent<InputBindingControl>().actionName = action;
                }

                GameObject header = Object.Instantiate(audioHeader.gameObject, headerRow);
                header.name = "GenericHeaderButton (V1 Controls)";

                LanguageTextMeshController label = header.GetComponentInChildren<LanguageTextMeshController>();
                if (label) label.token = "ROUK_V1_CONTROLS_HEADER";

                // The copied onClick points at Audio, so replace it with our own header.
                HGButton hgButton = header.GetComponent<HGButton>() ?? header.GetComponentInChildren<HGButton>();
                hgButton.onClick.RemoveAllListeners();
                hgButton.onClick.AddListener(() => nav.ChooseHeaderByButton(hgButton));

                // Copies can come out with an inherited scale, so it's reset to one.
                header.transform.localScale = Vector3.one;
                header.SetActive(true);

                // Tucked in right after the Keyboard tab, or added at the end if it isn't in the list.
                List<HGHeaderNavigationController.Header> headers = nav.headers.ToList();
                // Index is into the copied list, so it stays valid until the insert below.
                int keyboardIndex = headers.FindIndex(h => h.headerRoot == keyboard.gameObject);

                HGHeaderNavigationController.Header added = new HGHeaderNavigationController.Header
                {
                    headerButton = hgButton,
                    headerName = "V1 Controls",
                    tmpHeaderText = header.GetComponentInChildren<TMPro.TextMeshProUGUI>(),
                    headerRoot = panel,
                };

                if (keyboardIndex >= 0)
                {
                    headers.Insert(keyboardIndex + 1, added);

                    MPButton keyboardBtn = headers[keyboardIndex].headerButton;
                    // Places the button just after Keyboard's in the bar, matching its place in
                    // the header list.
                    if (keyboardBtn) header.transform.SetSiblingIndex(keyboardBtn.transform.GetSiblingIndex() + 1);
                }
                else
                {
                    headers.Add(added);
                }

                // The list is assigned back because edits to the copy from ToList don't reach the
                // controller.
                nav.headers = headers;

                // Keep the bar's right glyph as its last child.
                headerRow.Find("GenericGlyph (Right)")?.SetAsLastSibling();
            }
        }
    }
}
