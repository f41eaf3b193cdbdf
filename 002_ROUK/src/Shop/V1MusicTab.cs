/*
 * Builds a music page inside the shop's main panel: eight row slots and six bottom-bar slots are
 * made once in the constructor, then relabelled and rewired by Redraw for whatever the page shows.
 * Two fields hold the navigation state. view is the playlist, the folder list, or a folder index,
 * where one past the last soundtrack folder means the custom folder; first is the index of the
 * entry in the top row. Show resets first, makes the page visible and redraws. Redraw also runs on
 * every V1Jukebox.onChanged, so playlist edits appear at once, and Destroy must remove that
 * handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ROUK.Music;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ROUK.Shop
{
    // The terminal's music page, behind a MUSIC button beside WEAPONS: browse the soundtrack's
    // folders and the custom music folder, add songs to the jukebox's playlist, and order, select
    // and remove its entries, with its loop, shuffle and mode switches. Every button goes through
    // the shop's own click handling (V1Shop.AddClick); the rows are built once and relabelled.
    internal class V1MusicTab
    {
        /// <summary>
        /// Row slots per page; PREV and NEXT move first by this many entries.
        /// </summary>
        private const int Rows = 8;
        // What the page shows: the playlist, the list of folders, or one folder (the soundtrack's
        // folders by index, then the custom music folder).
        private const int PlaylistView = -2, FolderView = -1;

        private readonly V1Shop shop;
        private readonly TMP_FontAsset font;
        private readonly Action showMain, hideShopPages;
        /// <summary>
        /// The weapons button's image, copied onto every slot so the slots match it; with no
        /// weapons button the slots are plain dark grey.
        /// </summary>
        private readonly Image buttonLook;
        private readonly GameObject button, page;
        private readonly TMP_Text title;
        private readonly List<Row> rows = new List<Row>();
        private readonly List<Slot> bar = new List<Slot>();
        /// <summary>
        /// first starts at 0 and only moves in steps of Rows, and Redraw clamps it to a multiple of
        /// Rows, so it always names the top of a page.
        /// </summary>
        private int view = FolderView, first;

        public V1MusicTab(V1Shop shop, Transform mainPanel, GameObject tip, Transform weaponsButton, TMP_FontAsset font,
                          Action showMain, Action hideShopPages) {
            this.shop = shop;
            this.font = font;
            this.showMain = showMain;
            this.hideShopPages = hideShopPages;
            buttonLook = weaponsButton ? weaponsButton.GetComponent<Image>() : null;
            if (weaponsButton) {
                // A copy of the weapons button, right after it (below it, if no layout places it).
                button = Object.Instantiate(weaponsButton.gameObject, weaponsButton.parent, false);
                button.name = "MusicButton";
                button.transform.SetSiblingIndex(weaponsButton.GetSiblingIndex() + 1);
                // Example: a weapons button 40 units tall puts this one 48 units lower, which
                // leaves a gap of a fifth of its height.
                if (button.transform is RectTransform rect && weaponsButton is RectTransform source)
                    rect.anchoredPosition = source.anchoredPosition - new Vector2(0f, source.rect.height * 1.2f);
                var text = button.GetComponentInChildren<TMP_Text>(true);
                if (text) text.text = "MUSIC";
                // Clicking MUSIC always opens the folder list, whatever view was open last.
                shop.AddClick(button.transform, () => Show(FolderView));
            }
            // The page fills the main panel, in the tip's colours.
            page = Rect("Music Page", mainPanel, Vector2.zero, Vector2.one).gameObject;
            var background = page.AddComponent<Image>();
            var tipLook = tip ? tip.GetComponent<Image>() : null;
            if (tipLook) { background.sprite = tipLook.sprite; background.type = tipLook.type; background.color = tipLook.color; }
            else background.color = new Color(0f, 0f, 0f, 0.8f);
            title = Label(page.transform, new Vector2(0.02f, 0.9f), new Vector2(0.98f, 0.99f), TextAlignmentOptions.Center);
            // Each row: the entry, then up, down and remove for the playlist.
            for (int r = 0; r < Rows; r++) {
                // The rows split the band from 0.88 down to 0.14 into steps of 0.0925, and each
                // row is 0.01 shorter than its step to leave a gap: row 0 spans 0.7975 to 0.88,
                // row 7 spans 0.15 to 0.2325.
                float top = 0.88f - r * 0.74f / Rows, bottom = top - 0.74f / Rows + 0.01f;
                var row = new Row { main = MakeSlot(new Vector2(0.02f, bottom), new Vector2(0.74f, top)) };
                // The icon spans 0.01 to 0.09 of the row; the label's left edge is moved to 0.11
                // so the two don't overlap.
                row.icon = Rect("Icon", row.main.go.transform, new Vector2(0.01f, 0.05f), new Vector2(0.09f, 0.95f)).gameObject.AddComponent<Image>();
                row.icon.preserveAspect = true;
                ((RectTransform)row.main.text.transform).anchorMin = new Vector2(0.11f, 0f);
                row.main.text.alignment = TextAlignmentOptions.MidlineLeft;
                row.up = MakeSlot(new Vector2(0.75f, bottom), new Vector2(0.82f, top));
                row.down = MakeSlot(new Vector2(0.83f, bottom), new Vector2(0.90f, top));
                row.remove = MakeSlot(new Vector2(0.91f, bottom), new Vector2(0.98f, top));
                rows.Add(row);
            }
            // Six bar slots 0.15 wide, one every 0.16: slot 0 spans 0.02 to 0.17 and slot 5 spans
            // 0.82 to 0.97. Slot 0 is always BACK, slots 1 and 2 page, and slots 3 to 5 depend on
            // the view.
            for (int b = 0; b < 6; b++)
                bar.Add(MakeSlot(new Vector2(0.02f + b * 0.16f, 0.02f), new Vector2(0.17f + b * 0.16f, 0.11f)));
            page.SetActive(false);
            // The handler stays hooked while the page is hidden because Redraw returns at once
            // then; Destroy removes it so a destroyed tab is not redrawn.
            V1Jukebox.onChanged += Redraw;
        }

        /// <summary>
        /// Only hides the page; view and first are kept, but the page is only made visible again
        /// through Show, which resets them.
        /// </summary>
        public void HideAll() {
            if (page) page.SetActive(false);
        }

        public void Destroy() {
            V1Jukebox.onChanged -= Redraw;
            if (button) Object.Destroy(button);
            if (page) Object.Destroy(page);
        }

        // Opens that folder and clicks that song, as a player would.
        public string DebugBrowse(int folder, int song) {
            // A folder equal to the number of soundtrack folders means the custom music folder, so
            // that one value past the end is allowed.
            if (folder < 0 || folder > V1Soundtrack.folders.Length) return "no folder " + folder;
            Show(folder);
            var songs = Songs(folder);
            // Show has already run here, so a bad song index still reports what the page now
            // shows.
            if (song < 0 || song >= songs.Count) return "no song " + song + " in " + Describe();
            int before = V1Jukebox.playlist.Count;
            // Adds the song the same way its + row does; the playlist counts before and after show
            // whether the add took effect.
            AddSong(songs[song]);
            return "added '" + V1Jukebox.DisplayName(songs[song]) + "': playlist " + before + " -> " + V1Jukebox.playlist.Count
                + ", showing " + Describe();
        }

        public void DebugShowSoundtrack(int folder) {
            Show(folder);
            Plugin.Log.LogInfo("ROUK music tab: " + Describe());
        }

        public void DebugShowPlaylist() {
            Show(PlaylistView);
            Plugin.Log.LogInfo("ROUK music tab: " + Describe());
        }

        private void Show(int which) {
            // Other shop pages are closed first. The page must be active before Redraw, because
            // Redraw does nothing on a hidden page.
            hideShopPages?.Invoke();
            view = which;
            first = 0;
            page.SetActive(true);
            Redraw();
        }

        private string Describe() {
            // Lists only active rows, the ones Redraw gave a label, in row order.
            return title.text + ": " + string.Join(" | ", rows.Where(r => r.main.go.activeSelf).Select(r => r.main.text.text));
        }

        // The soundtrack's folder by index, or the custom music folder's playable files after them.
        private static List<V1Jukebox.Entry> Songs(int folder) {
            // Soundtrack songs become entries that carry only their path, with file left false.
            if (folder < V1Soundtrack.folders.Length)
                return V1Soundtrack.folders[folder].songs.Select(s => new V1Jukebox.Entry { path = s.path }).ToList();
            string custom = V1Jukebox.CustomMusicFolder;
            // An unset or missing folder gives an empty list, so the page shows only its title and
            // bar.
            if (custom == null || !Directory.Exists(custom)) return new List<V1Jukebox.Entry>();
            // The extension is lower-cased before the lookup, so FILE.MP3 and file.mp3 are treated
            // alike. Matching files are sorted by path and marked as files.
            return Directory.GetFiles(custom).Where(f => V1Jukebox.extensionTypes.ContainsKey(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f).Select(f => new V1Jukebox.Entry { path = f, file = true }).ToList();
        }

        /// <summary>
        /// Builds a new entry with just path and file, so the playlist never holds the object that
        /// the folder view built.
        /// </summary>
        private static void AddSong(V1Jukebox.Entry entry) => V1Jukebox.Add(new V1Jukebox.Entry { path = entry.path, file = entry.file });

        private static string Name(V1Jukebox.Entry e) {
            // Only soundtrack entries are looked up. A custom file, or a path that Find doesn't
            // know, gets no suffix; otherwise a non-empty ExtraLevelBit follows the name after a
            // space, and the whole label is upper-cased.
            var song = e.file ? null : V1Soundtrack.Find(e.path);
            return (V1Jukebox.DisplayName(e) + (song != null && song.ExtraLevelBit.Length > 0 ? " " + song.ExtraLevelBit : "")).ToUpperInvariant();
        }

        /// <summary>
        /// Fills three parallel lists, one item per entry (the entry for its icon, its label and
        /// its click), then shows the window of them that starts at first. The last page starts at
        /// (count - 1) / Rows * Rows. With 17 entries that is 16, so a page left past the end after
        /// removals falls back to the last one. With no entries it is 0, because -1 / 8 truncates
        /// to 0.
        /// </summary>
        private void Redraw() {
            if (!page || !page.activeSelf) return;
            var entries = new List<V1Jukebox.Entry>();
            var labels = new List<string>();
            var clicks = new List<Action>();
            if (view == PlaylistView) {
                title.text = "PLAYLIST";
                for (int i = 0; i < V1Jukebox.playlist.Count; i++) {
                    // The copy gives each click its own index; a closure over i itself would see
                    // the loop's final value.
                    int index = i;
                    entries.Add(V1Jukebox.playlist[i]);
                    // The selected entry gets a yellow marker in front of its name.
                    labels.Add((i == V1Jukebox.selected ? "<color=#FFD24A>></color> " : "") + Name(V1Jukebox.playlist[i]));
                    clicks.Add(() => V1Jukebox.Select(index));
                }
            } else if (view == FolderView) {
                title.text = "SOUNDTRACK";
                // Runs one past the last soundtrack folder, so the custom music folder is added as
                // the final item.
                for (int f = 0; f <= V1Soundtrack.folders.Length; f++) {
                    int folder = f;
                    // A folder's icon comes from its first song; the custom folder and an empty
                    // folder get none.
                    bool custom = f == V1Soundtrack.folders.Length;
                    entries.Add(custom || V1Soundtrack.folders[f].songs.Length == 0 ? null
                        : new V1Jukebox.Entry { path = V1Soundtrack.folders[f].songs[0].path });
                    labels.Add(custom ? "CUSTOM MUSIC" : V1Soundtrack.folders[f].name.ToUpperInvariant());
                    clicks.Add(() => Show(folder));
                }
            } else {
                title.text = view < V1Soundtrack.folders.Length ? V1Soundtrack.folders[view].name.ToUpperInvariant() : "CUSTOM MUSIC";
                foreach (var song in Songs(view)) {
                    entries.Add(song);
                    labels.Add("+ " + Name(song));
                    clicks.Add(() => AddSong(song));
                }
            }
            // Stays on a page that still has entries.
            first = Mathf.Clamp(first, 0, Mathf.Max(0, (labels.Count - 1) / Rows * Rows));
            bool playlist = view == PlaylistView;
            for (int r = 0; r < Rows; r++) {
                // Declared inside the loop, so the up, down and remove clicks each keep their own
                // row's index.
                int i = first + r;
                bool on = i < labels.Count;
                var row = rows[r];
                Set(row.main, on ? labels[i] : null, on ? clicks[i] : null);
                if (on) row.icon.sprite = V1Jukebox.DisplayIcon(entries[i]);
                // The icon is hidden on empty rows and when DisplayIcon gives no sprite. An empty
                // row keeps its old sprite, but that sprite isn't shown.
                row.icon.enabled = on && row.icon.sprite;
                // The arrows and remove appear only in the playlist view. Up is hidden on the
                // first entry, down on the last, and remove while only one entry is left, so these
                // buttons can't empty the playlist.
                Set(row.up, playlist && on && i > 0 ? "^" : null, () => V1Jukebox.Swap(i, i - 1));
                Set(row.down, playlist && on && i < labels.Count - 1 ? "v" : null, () => V1Jukebox.Swap(i, i + 1));
                Set(row.remove, playlist && on && labels.Count > 1 ? "X" : null, () => V1Jukebox.Remove(i));
            }
            // PREV and NEXT step from the page that was drawn, captured here, not from whatever
            // first holds when they are clicked. Example: with first at 8, PREV sets 0 and NEXT
            // sets 16.
            int shown = first;
            // Back leaves a folder for the folder list, and the page from anywhere else.
            Set(bar[0], "BACK", view >= 0 ? () => Show(FolderView) : showMain);
            Set(bar[1], first > 0 ? "PREV" : null, () => { first = shown - Rows; Redraw(); });
            // NEXT shows only while entries remain past this page: first at 8 with 17 entries
            // gives 16 < 17, so it shows.
            Set(bar[2], first + Rows < labels.Count ? "NEXT" : null, () => { first = shown + Rows; Redraw(); });
            if (playlist) {
                // The label names the current mode: Loop shows LOOP ALL, and any other value shows
                // LOOP ONE.
                Set(bar[3], V1Jukebox.loopMode == V1Jukebox.LoopMode.Loop ? "LOOP ALL" : "LOOP ONE", V1Jukebox.ToggleLoopMode);
                Set(bar[4], V1Jukebox.shuffled ? "SHUFFLE ON" : "SHUFFLE OFF", V1Jukebox.ToggleShuffle);
                Set(bar[5], V1Jukebox.mode.ToString().ToUpperInvariant(), V1Jukebox.CycleMode);
            } else {
                Set(bar[3], "PLAYLIST", () => Show(PlaylistView));
                // Outside the playlist only the PLAYLIST switch is offered, and the other two
                // slots are hidden.
                Set(bar[4], null, null);
                Set(bar[5], null, null);
            }
        }

        // A null label hides the slot.
        private static void Set(Slot slot, string label, Action click) {
            slot.go.SetActive(label != null);
            slot.text.text = label ?? "";
            // This replaces the action that the slot's listener calls; MakeSlot registered that
            // listener once, so no listener is added here.
            slot.click = click;
        }

        private Slot MakeSlot(Vector2 min, Vector2 max) {
            var slot = new Slot { go = Rect("Button", page.transform, min, max).gameObject };
            var image = slot.go.AddComponent<Image>();
            if (buttonLook) { image.sprite = buttonLook.sprite; image.type = buttonLook.type; image.color = buttonLook.color; }
            else image.color = new Color(0.2f, 0.2f, 0.2f, 1f);
            slot.text = Label(slot.go.transform, Vector2.zero, Vector2.one, TextAlignmentOptions.Center);
            // The handler reads slot.click at click time, so Set can rewire the slot without
            // registering again; a null click does nothing.
            shop.AddClick(slot.go.transform, () => slot.click?.Invoke());
            return slot;
        }

        private TMP_Text Label(Transform parent, Vector2 min, Vector2 max, TextAlignmentOptions alignment) {
            var text = Rect("Text", parent, min, max).gameObject.AddComponent<TextMeshProUGUI>();
            if (font) text.font = font;
            text.enableAutoSizing = true;
            text.fontSizeMin = 6f;
            text.fontSizeMax = 24f;
            text.alignment = alignment;
            text.color = Color.white;
            // Off so the text takes no pointer hits, which leaves them to the button's image
            // underneath.
            text.raycastTarget = false;
            return text;
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max) {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            // Zero offsets make the child fill exactly the fraction of its parent between min and
            // max, for example 0.02 to 0.98 across and 0.9 to 0.99 up for the title.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        private class Slot
        {
            /// <summary>
            /// A button made by MakeSlot: its object, its label, and the action its listener calls,
            /// which Set swaps.
            /// </summary>
            public GameObject go;
            public TMP_Text text;
            public Action click;
        }

        private class Row
        {
            /// <summary>
            /// main is the entry itself; up, down and remove act only in the playlist view.
            /// </summary>
            public Slot main, up, down, remove;
            public Image icon;
        }
    }
}
