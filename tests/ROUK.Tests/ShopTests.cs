using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// The shop terminal (issue 13) and its music page (issue 7). The terminal's visual is the other
    /// game's shop layout, which the stand-in install does not hold yet: these tests hand the terminal a
    /// layout of their own with the parts it reads, as its template, which the terminal's Start builds on.
    /// </summary>
    [Collection("host")]
    public class ShopTests : IDisposable
    {
        static readonly FieldInfo template = typeof(V1Shop).GetField("template", BindingFlags.NonPublic | BindingFlags.Static);

        readonly Made made = new Made();
        readonly int thrown;
        readonly GunSettings settings;
        readonly JukeboxState jukebox;
        V1Shop shop;
        CharacterBody body;
        Camera camera;

        public ShopTests()
        {
            PluginHost.Start();
            thrown = Engine.Exceptions.Count;
            settings = new GunSettings();
            V1Config.SavedLoadout.Value = "";
            jukebox = new JukeboxState();
        }

        public void Dispose()
        {
            foreach (var terminal in Object.FindObjectsOfType<V1Shop>()) Object.DestroyImmediate(terminal.gameObject);
            made.DestroyAll();
            template.SetValue(null, null);
            settings.Restore();
            jukebox.Restore();
        }

        T Keep<T>(T o) where T : Object => made.Keep(o);

        // ---- the other game's shop layout, as far as the terminal reads it ----

        static RectTransform Rect(string name, Transform parent, float x0, float y0, float x1, float y1)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = new Vector2(x0, y0);
            r.anchorMax = new Vector2(x1, y1);
            r.sizeDelta = Vector2.zero;
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        static void Text(string name, Transform parent, float x0, float y0, float x1, float y1)
            => Rect(name, parent, x0, y0, x1, y1).gameObject.AddComponent<TextMeshProUGUI>();

        static void Button(string name, Transform parent, float x0, float y0, float x1, float y1)
        {
            var r = Rect(name, parent, x0, y0, x1, y1);
            r.gameObject.AddComponent<Image>().color = new Color(0.3f, 0.3f, 0.3f, 1f);
            Text("Text", r, 0f, 0f, 1f, 1f);
        }

        // A 4 by 3 screen, 2 up, facing the terminal's back (which Build turns toward its front).
        static GameObject Layout()
        {
            var root = new GameObject("Shop");
            var canvas = new GameObject("Canvas", typeof(RectTransform)).GetComponent<RectTransform>();
            canvas.SetParent(root.transform, false);
            canvas.gameObject.AddComponent<Canvas>();
            canvas.sizeDelta = new Vector2(800f, 600f);
            canvas.localPosition = new Vector3(0f, 2f, 0f);
            canvas.localScale = Vector3.one * 0.005f;
            var background = Rect("Background", canvas, 0f, 0f, 1f, 1f);
            Text("Text", Rect("Money Display", background, 0f, 0.9f, 1f, 1f), 0f, 0f, 1f, 1f);
            var main = Rect("Main Panel", background, 0f, 0f, 1f, 0.9f);
            var menu = Rect("Buttons", Rect("Main Menu", main, 0f, 0f, 0.5f, 1f), 0f, 0f, 1f, 1f);
            Button("WeaponsButton", menu, 0.1f, 0.8f, 0.9f, 0.9f);
            foreach (var name in new[] { "EnemiesButton", "CyberGrindButton", "ReturnButton", "SandboxButton" })
                Button(name, menu, 0.1f, 0.1f, 0.9f, 0.2f);
            Rect("Tip of the Day", main, 0.5f, 0f, 1f, 1f).gameObject.AddComponent<Image>();
            var weapons = Rect("Weapons", main, 0f, 0f, 1f, 1f);
            var buttons = Rect("Buttons", Rect("Weapons Panel", weapons, 0f, 0f, 0.2f, 1f), 0f, 0f, 1f, 1f);
            var names = new[] { "BackButton", "ArmButton", "RevolverButton", "ShotgunButton", "NailgunButton", "RailcannonButton", "RocketLauncherButton" };
            for (int i = 0; i < names.Length; i++) Button(names[i], buttons, 0f, 0.9f - i * 0.12f, 1f, 1f - i * 0.12f);
            foreach (var name in new[] { "Revolver Window", "Shotgun Window", "Nailgun Window", "Railcannon Window", "Rocket Launcher Window" })
            {
                var window = Rect(name, weapons, 0.2f, 0f, 1f, 1f);
                Rect("Info Screen", window, 0f, 0f, 1f, 1f);
                var variations = Rect("Variations", Rect("Variation Screen", window, 0f, 0f, 1f, 1f), 0f, 0f, 1f, 1f);
                Rect("Info and Color Panel", variations, 0f, 0f, 1f, 1f);
                for (int v = 0; v < 3; v++)
                {
                    var panel = Rect("Variation Panel (" + (WeaponVariant)v + ")", variations, 0f, 1f - (v + 1) / 3f, 1f, 1f - v / 3f);
                    Text("Variation Name", panel, 0.3f, 0.6f, 0.7f, 1f);
                    Text("Purchase Status", panel, 0.3f, 0.2f, 0.7f, 0.6f);
                    Rect("Weapon Icon", panel, 0.1f, 0.1f, 0.3f, 0.9f).gameObject.AddComponent<Image>();
                    var order = Rect("Order", panel, 0f, 0f, 0.1f, 1f);
                    Text("Number Text", order, 0f, 0.33f, 1f, 0.66f);
                    Button("Up Button", order, 0f, 0.66f, 1f, 1f);
                    Button("Down Button", order, 0f, 0f, 1f, 0.33f);
                    var equipment = Rect("Equipment", panel, 0.7f, 0f, 1f, 1f);
                    Button("Equipment Status", equipment, 0.2f, 0.1f, 0.8f, 0.9f);
                    var flip = Rect("Buttons", equipment, 0f, 0f, 1f, 1f);
                    Button("Previous Button", flip, 0f, 0.3f, 0.15f, 0.7f);
                    Button("Next Button", flip, 0.85f, 0.3f, 1f, 0.7f);
                }
            }
            return root;
        }

        // A floor of the world layer, its top at height 0.
        BoxCollider Ground(Vector3 centre, float size) =>
            Keep(TestWorld.Box("Ground", centre + Vector3.down * 0.5f, new Vector3(size, 1f, size)).GetComponent<BoxCollider>());

        // V1 standing on the ground at the origin, a terminal 4 ahead facing him, built on the layout
        // as the template Prewarm keeps (under an inactive holder), and the player's camera.
        void Terminal()
        {
            Ground(Vector3.zero, 40f);
            body = PluginHost.SpawnV1();
            var holder = Keep(new GameObject("ROUK_ShopTemplate"));
            holder.SetActive(false);
            var layout = Layout();
            layout.transform.SetParent(holder.transform, false);
            template.SetValue(null, layout);
            shop = V1Shop.DebugSpawn(new Vector3(0f, 0f, 4f), Vector3.back);
            camera = Keep(new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>());
            Engine.Step();
        }

        RectTransform Find(Func<RectTransform, bool> which)
            => shop.GetComponentsInChildren<RectTransform>().First(r => r.gameObject.activeInHierarchy && which(r));

        RectTransform Named(string path) => Find(r => PathOf(r).EndsWith(path));

        static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

        // A button of the music page by its label: the nth one so labelled, top to bottom.
        RectTransform Labelled(string label, int nth = 0)
            => shop.GetComponentsInChildren<RectTransform>().Where(r => r.gameObject.activeInHierarchy && r.name == "Button"
                && r.GetComponentInChildren<TMP_Text>().text == label).ElementAt(nth);

        int Count(string label) => shop.GetComponentsInChildren<RectTransform>().Count(r => r.gameObject.activeInHierarchy && r.name == "Button"
            && r.GetComponentInChildren<TMP_Text>().text == label);

        string[] Rows() => shop.GetComponentsInChildren<RectTransform>().Where(r => r.gameObject.activeInHierarchy && r.name == "Button"
            && r.Find("Icon")).Select(r => r.GetComponentInChildren<TMP_Text>(true).text).ToArray();

        // The playlist set to these soundtrack songs, the first selected.
        static void Playlist(params V1Soundtrack.Song[] songs)
        {
            V1Jukebox.playlist.Clear();
            V1Jukebox.playlist.AddRange(songs.Select(song => new V1Jukebox.Entry { path = song.path }));
            V1Jukebox.Select(0);
        }

        static V1Soundtrack.Song Act1(int i) => V1Soundtrack.folders[1].songs[i];

        // The crosshair on the rect's centre, and the primary key pressed for a frame.
        void Click(RectTransform target)
        {
            var r = target.rect;
            var centre = target.TransformPoint(new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f));
            camera.transform.position = centre + target.rotation * Vector3.back * 2f;
            camera.transform.rotation = target.rotation;
            body.inputBank.skill1.down = true;
            Engine.Step();
            body.inputBank.skill1.down = false;
            Engine.Step();
        }

        // The game's own music volume, as a part of its setting.
        static float GameMusic => AkSoundEngine.GetRTPCValue("Volume_MSX") / ROUK.Common.V1Sound.GameMusicVolume;

        [Fact]
        public void WhenV1LandsTheServerPlacesTheTerminalNearHimOnceAStage()
        {
            Ground(Vector3.zero, 200f);
            Keep(new GameObject("Stage").AddComponent<Stage>());
            Engine.Step();

            body = PluginHost.SpawnV1(Vector3.up * 3f);
            Engine.Run(0.3f);
            Assert.Empty(Object.FindObjectsOfType<V1Shop>()); // still falling
            Engine.Run(1f);

            var terminal = Assert.Single(Object.FindObjectsOfType<V1Shop>()).transform;
            var offset = Vector3.ProjectOnPlane(terminal.position - body.footPosition, Vector3.up);
            Assert.InRange(offset.magnitude, 8.9f, 9.1f);
            Assert.InRange(Vector3.Dot(terminal.forward, -offset.normalized), 0.99f, 1.01f);

            Object.DestroyImmediate(terminal.gameObject);
            body = PluginHost.SpawnV1();
            Engine.Run(0.5f);
            Assert.Empty(Object.FindObjectsOfType<V1Shop>());
        }

        [Fact]
        public void WithNoGroundAroundHimTheTerminalGoesOnTheNearestGroundNode()
        {
            Ground(new Vector3(40f, 0f, 0f), 40f);
            Ground(new Vector3(0f, -20f, 0f), 4f); // a pillar's top out of reach below him
            var nodes = Keep(ScriptableObject.CreateInstance<NodeGraph>());
            nodes.nodes = new[] { new NodeGraph.Node { position = new Vector3(44f, 0f, 0f) }, new NodeGraph.Node { position = new Vector3(38f, 0f, 0f) } };
            Keep(new GameObject("SceneInfo").AddComponent<SceneInfo>()).groundNodes = nodes;
            Keep(new GameObject("Stage").AddComponent<Stage>());
            Engine.Step();

            body = PluginHost.SpawnV1(new Vector3(0f, -16f, 0f));
            Engine.Run(1f);

            var terminal = Assert.Single(Object.FindObjectsOfType<V1Shop>()).transform;
            Assert.Equal(new Vector3(38f, 0f, 0f), terminal.position);
        }

        [Fact]
        public void InItsZoneV1IsInTheShopSeesHisMoneyAndTheLevelMusicFades()
        {
            Terminal();
            body.master.money = 120;
            var weapons = body.GetComponent<V1WeaponController>();
            Assert.True(weapons.inShop);
            Engine.Run(0.5f);

            Assert.Equal("<color=#FFD24A>$</color>120", Named("Money Display/Text").GetComponent<TMP_Text>().text);
            Assert.InRange(GameMusic, 0.4f, 0.6f);

            body.transform.position = new Vector3(0f, 0f, -20f);
            Engine.Run(1f);
            Assert.False(weapons.inShop);
            Assert.Equal(1f, GameMusic);
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        [Fact]
        public void TheCrosshairBuysEquipsFlipsUnequipsAndReordersTheGuns()
        {
            V1Config.WeaponProgression.Value = true;
            Terminal();
            var master = body.master;
            master.money = 100;
            Click(Named("Buttons/WeaponsButton"));
            Click(Named("Buttons/RevolverButton"));
            var green = "Revolver Window/Variation Screen/Variations/Variation Panel (Green)/";
            var status = Named(green + "Equipment/Equipment Status").GetComponentInChildren<TMP_Text>();
            Assert.Equal("<color=#FFD24A>Standard\nBuy</color>", status.text);

            var results = TestWorld.ToClients<ClientBuyResult>(() =>
            {
                Click(Named(green + "Equipment/Equipment Status"));                    // buy
                Assert.Equal(75u, master.money);
                Assert.Equal("<color=#40e7ff>Standard\nEquipped</color>", status.text);
                Click(Named(green + "Equipment/Buttons/Next Button"));                 // show the slab revolver
                Assert.Equal("Alternate\nEquip", status.text);
                Click(Named(green + "Equipment/Equipment Status"));                    // equip it
                Assert.True(V1Arsenal.AlternateEquipped(master, 0, WeaponVariant.Green));
                Click(Named(green + "Equipment/Equipment Status"));                    // unequip it
                Assert.True(V1Arsenal.Unequipped(master, 0, WeaponVariant.Green));
                Click(Named("Variation Panel (Blue)/Order/Down Button"));              // blue below green
                Click(Named("Variation Panel (Blue)/Order/Down Button"));              // blue last
                Click(Named("Variation Panel (Blue)/Order/Down Button"));              // past the end: nothing sent
            });

            Assert.Equal(new[] { true, true, true, true, true }, results.Select(r => r.success));
            Assert.Equal(new[] { 1, 2, 0 }, V1Arsenal.Order(master, 0));
            Assert.Equal("3", Named("Variation Panel (Blue)/Order/Number Text").GetComponent<TMP_Text>().text);
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        [Fact]
        public void TheMusicPageBuildsThePlaylistThroughTheTerminal()
        {
            Terminal();
            V1Jukebox.playlist.Clear();
            V1Jukebox.Add(new V1Jukebox.Entry { path = V1Soundtrack.folders[0].songs[0].path });
            V1Jukebox.SetMode(V1Jukebox.Mode.Disabled);
            Click(Named("Buttons/MusicButton"));
            Assert.Equal("SOUNDTRACK", Named("Music Page/Text").GetComponent<TMP_Text>().text);

            Click(Labelled("ACT 1"));
            Click(Labelled("+ INTO THE FIRE (0-1)"));
            Assert.StartsWith("added 'Vylet Pony - N.I.4.N.I.': playlist 2 -> 3", shop.DebugMusic(0, 1));
            Click(Labelled("PLAYLIST"));
            Click(Labelled("v", 1));                      // the second song down
            Click(Labelled("INTO THE FIRE (0-1)"));       // selected
            Click(Labelled("X", 0));                      // the first song out
            Click(Labelled("LOOP ONE"));
            Click(Labelled("SHUFFLE ON"));
            Click(Labelled("DISABLED"));

            Assert.Equal(new[] { "Vylet Pony - N.I.4.N.I.", "Into the Fire" }, V1Jukebox.playlist.Select(V1Jukebox.DisplayName));
            Assert.Equal(1, V1Jukebox.selected);
            Assert.Equal(V1Jukebox.LoopMode.Loop, V1Jukebox.loopMode);
            Assert.False(V1Jukebox.shuffled);
            Assert.Equal(V1Jukebox.Mode.Enabled, V1Jukebox.mode);
            Assert.NotNull(Labelled("<color=#FFD24A>></color> INTO THE FIRE (0-1)"));
            var file = JObject.Parse(File.ReadAllText(Path.Combine(Paths.ConfigPath, "ROUK", "playlist.json")));
            Assert.Equal(V1Jukebox.playlist.Select(e => e.path), file["paths"].Values<string>());
            Assert.Equal(1, (int)file["selected"]);
            Assert.Equal(0, (int)file["loopMode"]);
            Assert.False((bool)file["shuffled"]);
            Assert.Equal(0, (int)file["mode"]);

            Click(Labelled("BACK"));
            Assert.True(Named("Main Menu/Buttons/WeaponsButton"));
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        [Fact]
        public void OnlyTheLastSongCannotBeRemovedAndNoSongMovesPastTheEnds()
        {
            Terminal();
            Playlist(Act1(0));
            shop.DebugShowPlaylist();
            Assert.Equal(0, Count("X") + Count("^") + Count("v"));
            V1Jukebox.Remove(0);
            Assert.Single(V1Jukebox.playlist);

            V1Jukebox.Add(new V1Jukebox.Entry { path = Act1(1).path });
            Assert.Equal(new[] { 2, 1, 1 }, new[] { Count("X"), Count("^"), Count("v") });
            Click(Labelled("^"));
            Assert.Equal(new[] { "<color=#FFD24A>></color> UNSTOPPABLE FORCE (0-2)", "INTO THE FIRE (0-1)" }, Rows());
        }

        [Fact]
        public void TheSelectionKeepsItsPlaceInTheListWhenSongsAreRemovedOrSwapped()
        {
            Terminal();
            Playlist(Act1(0), Act1(1), Act1(2));
            shop.DebugShowPlaylist();
            Click(Labelled("UNSTOPPABLE FORCE (0-2)"));
            Click(Labelled("X", 0));
            Assert.Equal(new[] { "UNSTOPPABLE FORCE (0-2)", "<color=#FFD24A>></color> CERBERUS (0-5)" }, Rows());
            Click(Labelled("v"));
            Assert.Equal(new[] { "CERBERUS (0-5)", "<color=#FFD24A>></color> UNSTOPPABLE FORCE (0-2)" }, Rows());
            Assert.Equal(1, V1Jukebox.selected);
        }

        [Fact]
        public void ALongFolderIsShownEightSongsAPage()
        {
            Terminal();
            var songs = V1Soundtrack.folders[1].songs;
            shop.DebugShowSoundtrack(1);
            Assert.Equal("+ INTO THE FIRE (0-1)", Rows()[0]);
            Assert.Equal(new[] { 8, 0, 1 }, new[] { Rows().Length, Count("PREV"), Count("NEXT") });

            Click(Labelled("NEXT"));
            Click(Labelled("NEXT"));
            Assert.Equal(songs.Length - 16, Rows().Length);
            Assert.Equal("+ " + songs[16].name.ToUpperInvariant() + " (" + songs[16].level + ")", Rows()[0]);
            Assert.Equal(0, Count("NEXT"));
            Click(Labelled("PREV"));
            Assert.Equal("+ " + songs[8].name.ToUpperInvariant() + " (" + songs[8].level + ")", Rows()[0]);
        }

        [Fact]
        public void TheCustomMusicFolderListsItsPlayableFilesAndAddsThemAsFiles()
        {
            var locator = typeof(ROUK.UkAssets.UltrakillLocator).GetField("cached", BindingFlags.NonPublic | BindingFlags.Static);
            var found = locator.GetValue(null);
            var install = Path.Combine(Path.GetTempPath(), "rouk-uk-" + Guid.NewGuid().ToString("N"));
            var music = Directory.CreateDirectory(Path.Combine(install, "CyberGrind", "Music")).FullName;
            foreach (var file in new[] { "b.MP3", "a.ogg", "notes.txt", "c.flac" }) File.WriteAllText(Path.Combine(music, file), "");
            locator.SetValue(null, install); // the other game's install, as the locator found it
            try
            {
                Terminal();
                Assert.StartsWith("added 'b.MP3': playlist", shop.DebugMusic(V1Soundtrack.folders.Length, 1));
                Assert.Equal(new[] { "+ A.OGG", "+ B.MP3", "+ C.FLAC" }, Rows());
                Assert.Equal("CUSTOM MUSIC", Named("Music Page/Text").GetComponent<TMP_Text>().text);
                var added = V1Jukebox.playlist.Last();
                Assert.True(added.file);
                Assert.Equal(Path.Combine(music, "b.MP3"), added.path);
            }
            finally
            {
                locator.SetValue(null, found);
                Directory.Delete(install, true);
            }
        }
    }
}
