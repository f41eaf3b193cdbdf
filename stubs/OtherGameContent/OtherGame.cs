// Stand-in for the other game's content behind its install (stubs/OtherGame): what an asset read out of one of
// its stand-in bundle files gives, a plain object of the asked kind, shaped where the plug-in reads its parts.
//
// How to add an asset:
// 1. Put its path on a line of a bundle file in the install's aa folder (stubs/OtherGame/*_Data/StreamingAssets/aa/),
//    best a file of your own area (e.g. StandaloneWindows64/enemies_assets_all.bundle). A line is "<asset path>",
//    or "<asset path> = <part>; <part>" where the asset has named parts (a song's clips, say).
// 2. Run `python3 stubs/OtherGame/catalog.py` to write catalog.json again (also after a merge that touched it).
// 3. If the plug-in reads parts of it (components, children, clips, ...), give it a shape in your area's file
//    in this folder: `static readonly bool mine = Shape("Assets/...", (asset, kind) => ...);` (a path ending
//    in '/' shapes every asset under it; the longest match wins). Without a shape it is a plain object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static partial class OtherGame
    {
        /// <summary>One asset a bundle file holds: its path, its file name less the extension, its named parts.</summary>
        public sealed class Asset
        {
            public string path, name;
            public string[] parts;
        }

        static Dictionary<string, Func<Asset, Type, Object>> shapes;

        // Registers a shape; called from the area files' field initializers.
        static bool Shape(string path, Func<Asset, Type, Object> make)
        {
            (shapes ??= new Dictionary<string, Func<Asset, Type, Object>>(StringComparer.OrdinalIgnoreCase))[path] = make;
            return true;
        }

        /// <summary>The id the catalog gives an asset path (catalog.py works it out the same way).</summary>
        public static string Id(string path)
        {
            using var md5 = MD5.Create();
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>The assets a stand-in bundle file holds, by id; lines starting with '#' are notes.</summary>
        public static Dictionary<string, Asset> Read(string file)
        {
            var held = new Dictionary<string, Asset>();
            foreach (var raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                string path = eq < 0 ? line : line.Substring(0, eq).Trim();
                string[] parts = eq < 0 ? new string[0] : line.Substring(eq + 3).Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                held[Id(path)] = new Asset { path = path, name = Path.GetFileNameWithoutExtension(path), parts = parts };
            }
            return held;
        }

        /// <summary>The asset as an object of the asked kind: its shape's, else a plain one; null if it can't be that kind.</summary>
        public static Object Make(Asset asset, Type kind)
        {
            var shape = shapes?.Where(s => s.Key == asset.path || s.Key.EndsWith("/") && asset.path.StartsWith(s.Key, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Key.Length).Select(s => s.Value).FirstOrDefault();
            var made = shape?.Invoke(asset, kind) ?? Plain(asset, kind);
            return kind.IsInstanceOfType(made) ? made : null;
        }

        // A plain new object of the asked kind, named after the asset; a GameObject is an asset, as a loaded prefab
        // is: outside the scene until cloned.
        static Object Plain(Asset asset, Type kind)
        {
            if (kind == typeof(GameObject) || kind == typeof(Object)) return Prefab(asset);
            if (kind == typeof(Material)) return new Material(Shader.Find("Standard")) { name = asset.name };
            if (kind == typeof(Texture2D)) return new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = asset.name };
            if (kind == typeof(Sprite)) return HostContent.Sprite(asset.name);
            if (kind.GetConstructor(Type.EmptyTypes) == null) return null;
            var o = (Object)Activator.CreateInstance(kind);
            o.name = asset.name;
            return o;
        }

        // Helpers for the shapes: a prefab's root, a child under a parent, a clip of one second.
        internal static GameObject Prefab(Asset asset) => HostContent.Asset(asset.name);

        internal static GameObject Child(Transform parent, string name) => HostContent.Child(parent.gameObject, name);

        internal static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);
    }
}
