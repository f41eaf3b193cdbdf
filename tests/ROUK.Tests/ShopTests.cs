/*
 * Tests that start a run in the test engine, spawn V1, and use the shop terminal only by steering
 * his input bank. Landed waits for the terminal to be placed, then walks V1 toward it until
 * V1WeaponController.inShop is set. Click aims at a rect's centre and pulses primary fire over
 * three steps. Screen elements are found among the terminal's active RectTransforms, either by
 * path suffix (Named) or by button label (Labelled, Count, Rows). The constructor records the
 * exception count, gun settings and jukebox state and clears the saved loadout. Dispose ends the
 * run, destroys everything passed to Keep, and restores those snapshots.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using RoR2;
using RoR2.Navigation;
using ROUK.Music;
using ROUK.Net;
using ROUK.Shop;
using ROUK.Weapons;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// The shop terminal (issues 13, 23) and its music page (issue 7), in a run with the other game's
    /// stand-in install: the server places the terminal near V1 as he lands, and its own Start builds
    /// its screen from the install's shop layout. V1 walks, aims at a button and presses primary fire,
    /// through his input bank, as the player does.
    /// </summary>
    [Collection("host")]
    public class ShopTests : IDisposable
    {
        /// <summary>
        /// Holds every object passed to Keep, so Dispose can destroy them all.
        /// </summary>
        readonly Made made = new Made();
        /// <summary>
        /// The exception count before this test. Checks use Skip(thrown) so errors from earlier
        /// tests in the shared engine are not counted here.
        /// </summary>
        readonly int thrown;
        readonly GunSettings settings;
        readonly JukeboxState jukebox;
        V1Shop shop;
        CharacterBody body;

        public ShopTests()
        {
            PluginHost.Start();
            thrown = Engine.Exceptions.Count;
            settings = new GunSettings();
            // An empty saved loadout, so no earlier loadout carries into this test.
            V1Config.SavedLoadout.Value = "";
            jukebox = new JukeboxState();
        }

        public void Dispose()
        {
            TestWorld.EndRun();
            made.DestroyAll();
            settings.Restore();
            jukebox.Restore();
        }

        /// <summary>
        /// Returns the object so it can be created, kept and used in one expression.
        /// </summary>
        T Keep<T>(T o) where T : Object => made.Keep(o);

        // A run begun (its first stage and the player's camera), and V1 spawned into it here.
        void Run(Vector3 at)
        {
            // One step lets the new Run start before V1 is spawned into it.
            Keep(new GameObject("Run").AddComponent<Run>());
            Engine.Step();
            body = PluginHost.SpawnV1(at);
        }

        // V1 landed on a floor in a run, and the terminal the server put near him, down; then he walks up
        // to it until he is in the shop.
        void Landed()
        {
            Keep(TestWorld.Floor(200f));
            Run(Vector3.up * 3f);
            // Three seconds lets V1 fall from 3 units up, land, and have the terminal placed and
            // settled.
            Engine.Run(3f);
            // Single also checks that only one terminal is placed.
            shop = Assert.Single(Object.FindObjectsOfType<V1Shop>());
            landedAt = body.footPosition;
            // The offset is flattened to the horizontal and normalised, so V1 walks straight at
            // the terminal rather than into the floor.
            body.inputBank.moveVector = Vector3.ProjectOnPlane(shop.transform.position - landedAt, Vector3.up).normalized;
            // At most 300 steps. If he never reaches the shop, the loop ends and the caller's
            // assertions fail.
            for (int i = 0; i < 300 && !body.GetComponent<V1WeaponController>().inShop; i++) Engine.Step();
            // Movement is stopped and one more step taken, so V1 stands still before the test
            // continues.
            body.inputBank.moveVector = Vector3.zero;
            Engine.Step();
        }

        Vector3 landedAt;

        /// <summary>
        /// Only active rects are searched, so elements on hidden pages are skipped. First throws if
        /// nothing matches.
        /// </summary>
        RectTransform Find(Func<RectTransform, bool> which)
            => shop.GetComponentsInChildren<RectTransform>().First(r => r.gameObject.activeInHierarchy && which(r));

        /// <summary>
        /// Example: "Buttons/WeaponsButton" matches any active rect whose full path ends with it.
        /// </summary>
        RectTransform Named(string path) => Find(r => PathOf(r).EndsWith(path));

        /// <summary>
        /// Builds the full path by walking up the parents, for example
        /// "Root/Buttons/WeaponsButton".
        /// </summary>
        static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

        // A button of the music page by its label: the nth one so labelled, top to bottom.
        RectTransform Labelled(string label, int nth = 0)
            => shop.GetComponentsInChildren<RectTransform>().Where(r => r.gameObject.activeInHierarchy && r.name == "Button"
                && r.GetComponentInChildren<TMP_Text>().text == label).ElementAt(nth);

        /// <summary>
        /// Counts active buttons with this label, for example the "X" remove buttons on the
        /// playlist page.
        /// </summary>
        int Count(string label) => shop.GetComponentsInChildren<RectTransform>().Count(r => r.gameObject.activeInHierarchy && r.name == "Button"
            && r.GetComponentInChildren<TMP_Text>().text == label);

        /// <summary>
        /// Only buttons with an Icon child are rows, which leaves out navigation such as NEXT and
        /// BACK. The text is read including inactive children.
        /// </summary>
        string[] Rows() => shop.GetComponentsInChildren<RectTransform>().Where(r => r.gameObject.activeInHierarchy && r.name == "Button"
            && r.Find("Icon")).Select(r => r.GetComponentInChildren<TMP_Text>(true).text).ToArray();

        string Text(string path) => Named(path).GetComponentInChildren<TMP_Text>().text;

        // The playlist set to these soundtrack songs, the first selected.
        static void Playlist(params V1Soundtrack.Song[] songs)
        {
            // The list is replaced, not appended to, and selection starts on the first song.
            V1Jukebox.playlist.Clear();
            V1Jukebox.playlist.AddRange(songs.Select(song => new V1Jukebox.Entry { path = song.path }));
            V1Jukebox.Select(0);
        }

        /// <summary>
        /// Folder 1 holds the songs labelled "(0-1)" onward, such as INTO THE FIRE (0-1).
        /// </summary>
        static V1Soundtrack.Song Act1(int i) => V1Soundtrack.folders[1].songs[i];

        // V1 aims at the rect's centre, then primary fire is pressed for a frame.
        void Click(RectTransform target)
        {
            var r = target.rect;
            // The rect's centre is x + width/2 and y + height/2 in local space. TransformPoint
            // takes it to world space, and subtracting the aim origin gives the aim direction.
            body.inputBank.aimDirection = target.TransformPoint(new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f)) - body.inputBank.aimOrigin;
            // The aim gets its own step, and the press and the release each get one. This way the
            // shop sees the aim before the press, and the press for exactly one frame.
            Engine.Step();
            body.inputBank.skill1.PushState(true);
            Engine.Step();
            body.inputBank.skill1.PushState(false);
            Engine.Step();
        }

        // The game's own music volume, as a part of its setting.
        static float GameMusic => AkSoundEngine.GetRTPCValue("Volume_MSX") / ROUK.Common.V1Sound.GameMusicVolume;

        [Fact]
        public void AsV1LandsTheTerminalComesDownNearHimAndStandingBeforeItPutsHimInTheShop()
        {
            Landed();
            var weapons = body.GetComponent<V1WeaponController>();
            var offset = Vector3.ProjectOnPlane(shop.transform.position - landedAt, Vector3.up);
            // The terminal stands 9 units (within 0.1) from where V1 landed, measured on the
            // horizontal.
            Assert.InRange(offset.magnitude, 8.9f, 9.1f);
            // A dot product near 1 means the terminal's front faces back toward V1.
            Assert.InRange(Vector3.Dot(shop.transform.forward, -offset.normalized), 0.99f, 1.01f);
            Assert.True(weapons.inShop);
            // 120 money is added and half a second allowed, so the display shows the new total
            // after a gold "$".
            body.master.GiveMoney(120, false);
            Engine.Run(0.5f);
            Assert.Equal("<color=#FFD24A>$</color>" + body.master.money, Text("Money Display/Text"));
            // While V1 is in the shop, the game's music plays at most 0.6 of its setting.
            Assert.InRange(GameMusic, 0f, 0.6f);

            // Two seconds walking away and one standing take him out of the shop, and the music
            // goes back to its full setting.
            body.inputBank.moveVector = -offset.normalized;
            Engine.Run(2f);
            body.inputBank.moveVector = Vector3.zero;
            Engine.Run(1f);
            Assert.False(weapons.inShop);
            Assert.Equal(1f, GameMusic);
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        [Fact]
        public void TheTerminalIsNotPlacedOverACrate()
        {
            // A crate, lower than the sight lines, beside the ring's first point ahead of V1.
            Keep(TestWorld.Floor(200f));
            // The crate is 9 units ahead, next to the terminal's first candidate point, so
            // placement must move more than 4 units away from it.
            var crate = Keep(TestWorld.Box("Crate", new Vector3(-0.7f, 0.5f, 9f), Vector3.one));
            Run(Vector3.up * 3f);
            Engine.Run(1.3f);

            var terminal = Assert.Single(Object.FindObjectsOfType<V1Shop>()).transform;
            Assert.True((terminal.position - crate.transform.position).magnitude > 4f);
        }

        [Fact]
        public void WithNoGroundAroundHimTheTerminalGoesOnTheNearestGroundNode()
        {
            // Neither floor is reachable from the spawn point at y = -16. The pillar top is 4
            // below him, and the big floor is 40 units off to the side.
            Keep(TestWorld.Floor(40f, new Vector3(40f, 0f, 0f)));
            Keep(TestWorld.Floor(4f, new Vector3(0f, -20f, 0f))); // a pillar's top out of reach below him
            var nodes = Keep(ScriptableObject.CreateInstance<NodeGraph>());
            // Measured from the spawn point (0, -16, 0), the node at 38 is about 41.2 away and the
            // one at 44 about 46.8, so the first is the nearer.
            nodes.nodes = new[] { new NodeGraph.Node { position = new Vector3(44f, 0f, 0f) }, new NodeGraph.Node { position = new Vector3(38f, 0f, 0f) } };
            // SceneInfo supplies the ground nodes that placement falls back on.
            Keep(new GameObject("SceneInfo").AddComponent<SceneInfo>()).groundNodes = nodes;
            Run(new Vector3(0f, -16f, 0f));
            Engine.Run(1f);

            var terminal = Assert.Single(Object.FindObjectsOfType<V1Shop>()).transform;
            // The terminal sits exactly on the node's position.
            Assert.Equal(new Vector3(38f, 0f, 0f), terminal.position);
        }

        [Fact]
        public void TheCrosshairBuysEquipsFlipsUnequipsAndReordersTheGunsAndARefusedBuyLeavesTheMoney()
        {
            // With progression on, guns must be bought before they can be equipped.
            V1Config.WeaponProgression.Value = true;
            Landed();
            var master = body.master;
            // The revolver buy costs 25, leaving 15, which is too little for the red one later.
            master.GiveMoney(40, false);
            uint money = master.money;
            Click(Named("Buttons/WeaponsButton"));
            Click(Named("Buttons/RevolverButton"));
            var green = "Revolver Window/Variation Screen/Variations/Variation Panel (Green)/";
            var red = "Revolver Window/Variation Screen/Variations/Variation Panel (Red)/";
            Assert.Equal("<color=#FFD24A>Standard\nBuy</color>", Text(green + "Equipment/Equipment Status"));

            // Runs the clicks and collects every ClientBuyResult sent to clients meanwhile, so
            // refused actions show up as missing messages.
            var results = TestWorld.ToClients<ClientBuyResult>(() =>
            {
                Click(Named(green + "Equipment/Equipment Status"));                    // buy
                Assert.Equal(money - 25u, master.money);
                Assert.Equal("Already Owned", Text(green + "Purchase Status"));
                Assert.Equal("<color=#40e7ff>Standard\nEquipped</color>", Text(green + "Equipment/Equipment Status"));
                Click(Named(green + "Equipment/Buttons/Next Button"));                 // show the slab revolver
                Assert.Equal("Alternate\nEquip", Text(green + "Equipment/Equipment Status"));
                Click(Named(green + "Equipment/Equipment Status"));                    // equip it
                Assert.True(V1Arsenal.AlternateEquipped(master, 0, WeaponVariant.Green));
                Click(Named(green + "Equipment/Equipment Status"));                    // unequip it
                Assert.True(V1Arsenal.Unequipped(master, 0, WeaponVariant.Green));
                Click(Named("Variation Panel (Blue)/Order/Down Button"));              // blue below green
                Click(Named("Variation Panel (Blue)/Order/Down Button"));              // blue last
                Click(Named("Variation Panel (Blue)/Order/Down Button"));              // past the end: nothing sent
                Click(Named(red + "Equipment/Equipment Status"));                      // too little money left: nothing sent
            });

            // Five results: the buy, the equip, the unequip and the two moves that changed the
            // order. The move past the end and the red buy sent nothing.
            Assert.Equal(new[] { true, true, true, true, true }, results.Select(r => r.success));
            // After its two moves, blue is last, and its panel's order number reads 3.
            Assert.Equal(new[] { 1, 2, 0 }, V1Arsenal.Order(master, 0));
            Assert.Equal("3", Text("Variation Panel (Blue)/Order/Number Text"));
            // The refused red buy took no money, so only the first 25 is gone.
            Assert.Equal(money - 25u, master.money);
            Assert.False(V1Arsenal.Owns(master, WeaponCatalog.all.First(d => d.type == WeaponType.Revolver && d.variant == WeaponVariant.Red)));
            Assert.Equal("<color=#FF4343>Standard\nBuy</color>", Text(red + "Equipment/Equipment Status"));
            // The refusal plays the error clip.
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip && s.clip.name == "smileOS2Error");
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        [Fact]
        public void TheMusicPageBuildsThePlaylistThroughTheTerminal()
        {
            Landed();
            // A single song with the mode disabled, so the page's mode button starts as DISABLED.
            V1Jukebox.playlist.Clear();
            V1Jukebox.Add(new V1Jukebox.Entry { path = V1Soundtrack.folders[0].songs[0].path });
            V1Jukebox.SetMode(V1Jukebox.Mode.Disabled);
            Click(Named("Buttons/MusicButton"));
            Assert.Equal("SOUNDTRACK", Text("Music Page/Text"));
            // The first page lists the soundtrack folders in upper case, and NEXT leads to the
            // custom music folder.
            Assert.Equal(V1Soundtrack.folders.Select(f => f.name.ToUpperInvariant()), Rows());
            Click(Labelled("NEXT"));
            Assert.Equal(new[] { "CUSTOM MUSIC" }, Rows());

            Click(Labelled("PREV"));
            Click(Labelled("ACT 1"));
            Click(Labelled("+ INTO THE FIRE (0-1)"));
            Click(Labelled("BACK"));
            Click(Labelled("THE CYBER GRIND"));
            // Adds the second song of that folder.
            Click(Labelled(Rows()[1]));
            Click(Labelled("PLAYLIST"));
            Click(Labelled("v", 1));                      // the second song down
            Click(Labelled("INTO THE FIRE (0-1)"));       // selected
            Click(Labelled("X", 0));                      // the first song out
            Click(Labelled("LOOP ONE"));
            Click(Labelled("SHUFFLE ON"));
            Click(Labelled("DISABLED"));

            // After the moves and the removal, two songs remain, with the second one selected.
            Assert.Equal(new[] { "Vylet Pony - N.I.4.N.I.", "Into the Fire" }, V1Jukebox.playlist.Select(V1Jukebox.DisplayName));
            Assert.Equal(1, V1Jukebox.selected);
            Assert.Equal(V1Jukebox.LoopMode.Loop, V1Jukebox.loopMode);
            Assert.False(V1Jukebox.shuffled);
            Assert.Equal(V1Jukebox.Mode.Enabled, V1Jukebox.mode);
            Assert.Equal(new[] { "VYLET PONY - N.I.4.N.I.", "<color=#FFD24A>></color> INTO THE FIRE (0-1)" }, Rows());
            // The page saves the playlist to playlist.json under the ROUK config folder. Loop and
            // Enabled are written as 0 in the checks that follow.
            var file = JObject.Parse(File.ReadAllText(Path.Combine(Paths.ConfigPath, "ROUK", "playlist.json")));
            Assert.Equal(V1Jukebox.playlist.Select(e => e.path), file["paths"].Values<string>());
            Assert.Equal(1, (int)file["selected"]);
            Assert.Equal(0, (int)file["loopMode"]);
            Assert.False((bool)file["shuffled"]);
            Assert.Equal(0, (int)file["mode"]);

            Click(Labelled("BACK"));
            // The Unity object converts to true, which shows that BACK led to the main menu.
            Assert.True(Named("Main Menu/Buttons/WeaponsButton"));
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        /// <summary>
        /// Example: "INTO THE FIRE (0-1)", the song name in upper case followed by its level.
        /// </summary>
        static string Name(V1Soundtrack.Song song) => song.name.ToUpperInvariant() + " (" + song.level + ")";

        [Fact]
        public void OnlyTheLastSongCannotBeRemovedAndNoSongMovesPastTheEnds()
        {
            Landed();
            Playlist(Act1(0));
            // Opens the playlist page directly without clicking through the terminal.
            shop.DebugShowPlaylist();
            // A single song shows no remove or move buttons, and Remove(0) is refused.
            Assert.Equal(0, Count("X") + Count("^") + Count("v"));
            V1Jukebox.Remove(0);
            Assert.Single(V1Jukebox.playlist);

            V1Jukebox.Add(new V1Jukebox.Entry { path = Act1(1).path });
            // With two songs there are two remove buttons, one up button on the second song and
            // one down button on the first.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { Count("X"), Count("^"), Count("v") });
            Click(Labelled("^"));
            // The selection keeps its index: index 0 was selected before the move and still is,
            // now on the song that moved up.
            Assert.Equal(new[] { "<color=#FFD24A>></color> UNSTOPPABLE FORCE (0-2)", "INTO THE FIRE (0-1)" }, Rows());
        }

        [Fact]
        public void TheSelectionStaysOnItsSongWhenAnEarlierOneIsRemovedAndKeepsItsPlaceWhenSwapped()
        {
            Landed();
            Playlist(Act1(0), Act1(1), Act1(2));
            shop.DebugShowPlaylist();
            Click(Labelled("UNSTOPPABLE FORCE (0-2)"));
            // Removing the earlier song moves the selected song to index 0, and the marker follows
            // it.
            Click(Labelled("X", 0));
            Assert.Equal(new[] { "<color=#FFD24A>></color> UNSTOPPABLE FORCE (0-2)", "CERBERUS (0-5)" }, Rows());
            // The swap keeps selection on index 0, which now holds CERBERUS.
            Click(Labelled("v"));
            Assert.Equal(new[] { "<color=#FFD24A>></color> CERBERUS (0-5)", "UNSTOPPABLE FORCE (0-2)" }, Rows());
            Assert.Equal(0, V1Jukebox.selected);
        }

        [Fact]
        public void ALongFolderIsShownEightSongsAPage()
        {
            Landed();
            var songs = V1Soundtrack.folders[1].songs;
            shop.DebugShowSoundtrack(1);
            Assert.Equal("+ INTO THE FIRE (0-1)", Rows()[0]);
            // Eight rows a page. The first page has no PREV button but does have NEXT.
            Assert.Equal(new[] { 8, 0, 1 }, new[] { Rows().Length, Count("PREV"), Count("NEXT") });

            Click(Labelled("NEXT"));
            Click(Labelled("NEXT"));
            // Two NEXT presses show the page starting at song 16. It is the last page, so it holds
            // the remaining length minus 16 songs and no NEXT.
            Assert.Equal(songs.Length - 16, Rows().Length);
            Assert.Equal("+ " + Name(songs[16]), Rows()[0]);
            Assert.Equal(0, Count("NEXT"));
            Click(Labelled("PREV"));
            // PREV goes back to the page starting at song 8.
            Assert.Equal("+ " + Name(songs[8]), Rows()[0]);
        }

        [Fact]
        public void TheCustomMusicFolderListsItsPlayableFilesAndAddsThemAsFiles()
        {
            // The player's own songs, put in the other game's custom music folder.
            using (UkInstall.CustomMusic(out var music, "b.MP3", "a.ogg", "notes.txt", "c.flac"))
            {
                Landed();
                // The folder index just after the soundtrack folders is the custom music folder.
                // Its files are sorted as a.ogg, b.MP3, c.flac with notes.txt left out, so row 1
                // adds b.MP3.
                Assert.StartsWith("added 'b.MP3': playlist", shop.DebugMusic(V1Soundtrack.folders.Length, 1));
                Assert.Equal(new[] { "+ A.OGG", "+ B.MP3", "+ C.FLAC" }, Rows());
                Assert.Equal("CUSTOM MUSIC", Text("Music Page/Text"));
                var added = V1Jukebox.playlist.Last();
                // Custom songs are stored as files with their full path in the music folder.
                Assert.True(added.file);
                Assert.Equal(Path.Combine(music, "b.MP3"), added.path);
            }
        }
    }
}
