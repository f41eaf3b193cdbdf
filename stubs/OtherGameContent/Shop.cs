// Stand-in for the other game's shop terminal (stubs/OtherGame, levels_assets_all.bundle): its prefab's screen,
// a canvas 4 by 3 and 2 up, read from its back, with the panels, buttons and texts the plug-in's terminal looks up,
// and its two music sources.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Stubs
{
    public static partial class OtherGame
    {
        static readonly bool shop = Shape("Assets/Prefabs/Levels/Shop.prefab", (asset, kind) =>
        {
            var root = Prefab(asset);
            foreach (var music in new[] { "Music", "Jingle Music" }) Child(root.transform, music).AddComponent<AudioSource>().clip = Clip(music);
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
            Text("Text", Button("WeaponsButton", menu, 0.1f, 0.8f, 0.9f, 0.9f), 0f, 0f, 1f, 1f);
            foreach (var name in new[] { "EnemiesButton", "CyberGrindButton", "ReturnButton", "SandboxButton" })
                Button(name, menu, 0.1f, 0.1f, 0.9f, 0.2f);
            Rect("Tip of the Day", main, 0.5f, 0f, 1f, 1f).gameObject.AddComponent<Image>();
            var weapons = Rect("Weapons", main, 0f, 0f, 1f, 1f);
            Rect("Arm Window", weapons, 0.2f, 0f, 1f, 1f);
            var buttons = Rect("Buttons", Rect("Weapons Panel", weapons, 0f, 0f, 0.2f, 1f), 0f, 0f, 1f, 1f);
            var names = new[] { "BackButton", "ArmButton", "RevolverButton", "ShotgunButton", "NailgunButton", "RailcannonButton", "RocketLauncherButton" };
            for (int i = 0; i < names.Length; i++) Button(names[i], buttons, 0f, 0.9f - i * 0.12f, 1f, 1f - i * 0.12f);
            foreach (var name in new[] { "Revolver Window", "Shotgun Window", "Nailgun Window", "Railcannon Window", "Rocket Launcher Window" })
            {
                var window = Rect(name, weapons, 0.2f, 0f, 1f, 1f);
                Rect("Info Screen", window, 0f, 0f, 1f, 1f);
                var variations = Rect("Variations", Rect("Variation Screen", window, 0f, 0f, 1f, 1f), 0f, 0f, 1f, 1f);
                Rect("Info and Color Panel", variations, 0f, 0f, 1f, 1f);
                foreach (var (colour, v) in new[] { ("Blue", 0), ("Green", 1), ("Red", 2) })
                {
                    var panel = Rect("Variation Panel (" + colour + ")", variations, 0f, 1f - (v + 1) / 3f, 1f, 1f - v / 3f);
                    Text("Variation Name", panel, 0.3f, 0.6f, 0.7f, 1f);
                    Text("Purchase Status", panel, 0.3f, 0.2f, 0.7f, 0.6f);
                    Rect("Weapon Icon", panel, 0.1f, 0.1f, 0.3f, 0.9f).gameObject.AddComponent<Image>();
                    var order = Rect("Order", panel, 0f, 0f, 0.1f, 1f);
                    Text("Number Text", order, 0f, 0.33f, 1f, 0.66f);
                    Button("Up Button", order, 0f, 0.66f, 1f, 1f);
                    Button("Down Button", order, 0f, 0f, 1f, 0.33f);
                    var equipment = Rect("Equipment", panel, 0.7f, 0f, 1f, 1f);
                    Text("Text", Button("Equipment Status", equipment, 0.2f, 0.1f, 0.8f, 0.9f), 0f, 0f, 1f, 1f);
                    var flip = Rect("Buttons", equipment, 0f, 0f, 1f, 1f);
                    Button("Previous Button", flip, 0f, 0.3f, 0.15f, 0.7f);
                    Button("Next Button", flip, 0.85f, 0.3f, 1f, 0.7f);
                }
            }
            return root;
        });

        // A UI rect spanning these fractions of its parent.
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

        // A button: an image (the label, where the plug-in reads one, is a text under it).
        static RectTransform Button(string name, Transform parent, float x0, float y0, float x1, float y1)
        {
            var r = Rect(name, parent, x0, y0, x1, y1);
            r.gameObject.AddComponent<Image>().color = new Color(0.3f, 0.3f, 0.3f, 1f);
            return r;
        }
    }
}
