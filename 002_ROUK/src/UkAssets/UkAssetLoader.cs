/*
 * Loads ULTRAKILL's Unity objects from its AssetBundles by catalog path, gated by the `available`
 * flag that only Init sets. Init reads the catalog once. The first Load or LoadAll call then opens
 * the shared dependency bundles and any music bundles before opening the asset's own bundle.
 * Bundles and loaded objects are kept in static dictionaries for the life of the process. FindPath
 * builds a lazy file-name index over the catalog, and MakeMaterial combines the HGStandard shader
 * with textures loaded here. If Init has not run, every load returns null or an empty array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ROUK.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ROUK.UkAssets
{
    /// <summary>
    /// Reads Unity objects straight out of ULTRAKILL's AssetBundles: Unity reads the bundles
    /// itself and the catalog maps an asset path to a (bundle, object id) pair. The shared
    /// dependency bundles and the "music_*" bundles are opened once, on the first load, on top
    /// of each asset's own bundle.
    /// </summary>
    internal static class UkAssetLoader
    {
        /// <summary>
        /// Set before the config check, so Init's body runs at most once, even when the option is
        /// off or reading fails; later calls never retry.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Set before any bundle opens, so a failing dependency is never retried on a later load.
        /// </summary>
        private static bool dependenciesOpened;
        private static UkCatalog catalog;

        // bundle file -> loaded AssetBundle
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();
        // "Type:assetPath" -> loaded object
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        /// <summary>
        /// Paths are relative to the catalog's aaDir and are opened in this order, before any
        /// asset's own bundle.
        /// </summary>
        private static readonly string[] dependencyBundles =
        {
            "StandaloneWindows64/monoscript_monoscripts.bundle",
            "StandaloneWindows64/shader_unitybuiltinshaders.bundle",
            "StandaloneWindows64/assets_assets_assets/models.bundle",
            "StandaloneWindows64/assets_assets_assets/textures.bundle",
            "StandaloneWindows64/assets_assets_assets/materials.bundle",
            "StandaloneWindows64/assets_assets_assets/shaders.bundle",
            "StandaloneWindows64/assets_assets_assets/animations.bundle",
            "StandaloneWindows64/assets_assets_assets/physicsmaterials.bundle",
            "StandaloneWindows64/assets_assets_assets/rendertextures.bundle",
            "StandaloneWindows64/assets_assets_assets/fonts.bundle",
            "StandaloneWindows64/gameprefabs_assets_all.bundle",
            "StandaloneWindows64/other_assets_all.bundle",
        };

        /// <summary>
        /// True only when the catalog was read and holds at least one entry.
        /// </summary>
        public static bool available { get; private set; }

        public static void Init()
        {
            if (initialized) return;
            initialized = true;
            if (!V1Config.UseUltrakillAssets.Value) return;

            try
            {
                var root = UltrakillLocator.Find();
                // With no install found, `available` stays false.
                if (root == null) return;
                catalog = new UkCatalog(UltrakillLocator.AddressablesDir(root));
                // An empty catalog is still stored, but `available` stays false, so loads return
                // nothing.
                available = catalog.Count > 0;
                Plugin.Log.LogInfo($"ULTRAKILL catalog loaded ({catalog.Count} assets)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to read ULTRAKILL's asset catalog: " + e);
                available = false;
            }
        }

        private static void OpenDependencies()
        {
            if (dependenciesOpened) return;
            dependenciesOpened = true;
            foreach (var rel in dependencyBundles)
                Bundle(rel);
            try
            {
                // Directory.GetFiles throws when the folder is missing; the catch keeps the music
                // bundles optional, since the fixed list above is already open.
                foreach (var f in Directory.GetFiles(Path.Combine(catalog.aaDir,
                             "StandaloneWindows64"), "music_assets_*.bundle"))
                    Bundle("StandaloneWindows64/" + Path.GetFileName(f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not open ULTRAKILL's music bundles: " + e.Message);
            }
        }

        private static AssetBundle Bundle(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;
            // Failed opens are stored as null below, so a missing bundle is attempted and warned
            // about only once.
            if (bundles.TryGetValue(relativePath, out var b)) return b;

            var path = Path.Combine(catalog.aaDir, relativePath);
            // `!b` uses Unity's object truth test, so a failed LoadFromFile and a missing file
            // take the same path.
            b = File.Exists(path) ? UnityEngine.AssetBundle.LoadFromFile(path) : null;
            if (!b)
                Plugin.Log.LogWarning("Could not open ULTRAKILL bundle " + relativePath);
            bundles[relativePath] = b;
            return b;
        }

        /// <summary>Load an object by asset path ("Assets/Prefabs/...").</summary>
        public static T Load<T>(string assetPath) where T : Object
            => Load<T>(assetPath, cached: true);

        public static T Load<T>(string assetPath, bool cached) where T : Object
        {
            if (!available) return null;
            // The type name is part of the key, so the same path loaded as Texture2D and as Sprite
            // is cached separately, e.g. "Texture2D:Assets/Textures/x.png".
            string key = typeof(T).Name + ":" + assetPath;
            // A cached miss returns null here without logging the warning again.
            if (cached && cache.TryGetValue(key, out var c)) return (T)c;

            T result = null;
            // Dependencies are opened first so that references inside the asset's bundle can
            // resolve against them.
            OpenDependencies();
            if (catalog.TryGet(assetPath, out var entry))
            {
                var b = Bundle(entry.bundle);
                if (b)
                {
                    // The catalog's guid serves as the asset name inside the bundle.
                    result = b.LoadAsset<T>(entry.guid);
                    if (!result)
                    {
                        // Falls back to the first sub-asset of type T, such as a Sprite stored
                        // inside a texture. The loop takes element 0 only if the array is
                        // non-empty.
                        var subs = b.LoadAssetWithSubAssets<T>(entry.guid);
                        for (int i = 0; i < subs.Length; i++) { result = subs[i]; break; }
                    }
                }
            }
            if (!result)
                Plugin.Log.LogWarning($"ULTRAKILL asset not found: {assetPath} ({typeof(T).Name})");
            // Misses are cached as null too, so repeated lookups of an absent asset cost nothing.
            if (cached) cache[key] = result;
            return result;
        }

        /// <summary>
        /// Find an asset path by file name (and optional folder hint) without knowing its full
        /// path.
        /// </summary>
        private static Dictionary<string, List<string>> byName;

        public static string FindPath(string name, string extension = ".prefab",
            string folderHint = null)
        {
            if (!available) return null;
            // Built on the first call from every catalog key. Lookups ignore case and match file
            // name plus extension.
            if (byName == null)
            {
                byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in catalog.All)
                {
                    string file = Path.GetFileName(kv.Key);
                    if (!byName.TryGetValue(file, out var list))
                        byName[file] = list = new List<string>();
                    list.Add(kv.Key);
                }
            }
            // The key is name plus extension, e.g. "Drone" + ".prefab" looks up "Drone.prefab".
            if (!byName.TryGetValue(name + extension, out var candidates)) return null;
            // The hint is a case-insensitive substring of the full path. If no candidate contains
            // it, the first candidate is used.
            if (folderHint != null)
                for (int i = 0; i < candidates.Count; i++)
                    if (candidates[i].IndexOf(folderHint, StringComparison.OrdinalIgnoreCase) >= 0)
                        return candidates[i];
            // Every stored list holds at least one path, because a list is created only when a
            // path is added.
            return candidates[0];
        }

        public static T LoadByName<T>(string name, string extension = ".prefab",
            string folderHint = null) where T : Object
        {
            string path = FindPath(name, extension, folderHint);
            // Uses the caching overload, so a miss is remembered under the resolved path.
            return path == null ? null : Load<T>(path);
        }

        /// <summary>Every object stored under one asset path (an .anim inside a prefab bundle, say).</summary>
        public static T[] LoadAll<T>(string assetPath) where T : Object
        {
            // Results here are not cached and no warning is logged; an unknown path or an
            // unavailable catalog gives an empty array.
            if (!available || !catalog.TryGet(assetPath, out var entry)) return new T[0];
            OpenDependencies();
            var b = Bundle(entry.bundle);
            return b ? b.LoadAssetWithSubAssets<T>(entry.guid) : new T[0];
        }

        /// <summary>The animation clip with the given name among the objects stored under one
        /// asset path.</summary>
        public static AnimationClip Clip(string assetPath, string clipName)
        {
            // The `c &&` test skips destroyed clips; the first clip with a matching name wins.
            foreach (var c in LoadAll<AnimationClip>(assetPath))
                if (c && c.name == clipName) return c;
            return null;
        }

        /// <summary>Material using RoR2's HGStandard with an ULTRAKILL texture (and optional emission map).</summary>
        public static Material MakeMaterial(string texturePath,
            string emissionPath = null, Color? emissionColor = null, float emission = 0f)
        {
            // The shader is fetched once and kept in the static field below.
            if (!hgStandard) hgStandard = V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            var mat = new Material(hgStandard);
            var tex = texturePath != null ? Load<Texture2D>(texturePath) : null;
            // Point filtering is set on the cached texture object itself, so every later Load of
            // the same path gets that setting.
            if (tex) { tex.filterMode = FilterMode.Point; mat.mainTexture = tex; }
            mat.SetColor("_Color", Color.white);
            mat.SetFloat("_Smoothness", 0.15f);
            mat.SetFloat("_SpecularStrength", 0.2f);
            // The emission properties are set only when a map is given or power is positive. With
            // a map but zero emission, `_EmPower` stays 0.
            if (emissionPath != null || emission > 0f)
            {
                var em = emissionPath != null ? Load<Texture2D>(emissionPath) : null;
                if (em) mat.SetTexture("_EmTex", em);
                mat.SetColor("_EmColor", emissionColor ?? Color.white);
                mat.SetFloat("_EmPower", emission);
            }
            return mat;
        }

        /// <summary>
        /// Shared by every MakeMaterial call.
        /// </summary>
        static Shader hgStandard;
    }
}
