/*
 * Replaces the materials on every non-particle renderer under a root with textured copies, or puts
 * the originals back. ToV2 makes one copy per source material, and toV1 maps each copy back to its
 * source. That reverse map drives the revert and stops a copy from being copied again. Textures
 * are looked up by name, and one is recoloured on the CPU.
 */
using System.Collections.Generic;
using ROUK.UkAssets;
using UnityEngine;

namespace ROUK.Visuals
{
    // Swaps v1's materials for copies carrying v2's textures, and back. Copies are cached per source material;
    // particle renderers are left alone.
    internal static class V1Skins
    {
        public const uint V2 = 1u;

        private static readonly Dictionary<Material, Material> toV2 = new Dictionary<Material, Material>();
        private static readonly Dictionary<Material, Material> toV1 = new Dictionary<Material, Material>();
        private static readonly Dictionary<Texture, Texture> textures = new Dictionary<Texture, Texture>();
        private static readonly Dictionary<Texture, Texture2D> recoloured = new Dictionary<Texture, Texture2D>();

        private static Texture V2Texture(Texture v1)
        {
            if (!v1) return null;
            // Results are cached even when null, so unmatched textures resolve once. Point
            // filtering applies to every replacement.
            if (textures.TryGetValue(v1, out var cached)) return cached;
            switch (v1.name)
            {
                case "v1colour_tex": cached = UkAssetLoader.Load<Texture2D>("Assets/Models/V1/v2colour_tex 1.png"); break;
                case "v1_wingcolour_tex": cached = UkAssetLoader.Load<Texture2D>("Assets/Models/V1/v2_wingcolour_tex.png"); break;
                case "T_MainArm": cached = Recolour(v1); break;
            }
            if (cached) cached.filterMode = FilterMode.Point;
            textures[v1] = cached;
            return cached;
        }

        public static void Apply(GameObject root, bool v2)
        {
            if (!root) return;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                var mats = renderer.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    if (!mat) continue;
                    // Reverting maps a known copy to its source and leaves every other material as
                    // it is.
                    var target = v2 ? ToV2(mat) : toV1.TryGetValue(mat, out var original) ? original : mat;
                    if (target != mat) { mats[i] = target; dirty = true; }
                }
                // The array is only written back when a slot changed.
                if (dirty) renderer.sharedMaterials = mats;
            }
        }

        private static Material ToV2(Material m)
        {
            // A material that is already a copy is returned as is.
            if (toV1.ContainsKey(m)) return m;
            if (toV2.TryGetValue(m, out var cached)) return cached;
            var tex = V2Texture(m.HasProperty("_MainTex") ? m.mainTexture : null);
            if (tex) { cached = new Material(m) { name = m.name + " (V2)", mainTexture = tex }; toV1[cached] = m; }
            else cached = m; // no v2 texture: keep the original
            toV2[m] = cached;
            return cached;
        }

        // Writable copy of the source with red and blue swapped where blue clearly dominates.
        private static Texture2D Recolour(Texture src)
        {
            if (recoloured.TryGetValue(src, out var cached)) return cached;
            // Blitting into a temporary render texture and reading it back gives CPU-readable
            // pixels from a GPU-only texture. The previously active target is restored afterwards.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            cached = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + "_V2" };
            cached.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            var pixels = cached.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Pixel (10,50,200) passes (200 > 30 and > 50) and becomes (200,50,10). Pixel
                // (100,0,110) fails because 110 is not above 120.
                if (p.b > p.r + 20 && p.b > p.g)
                { byte t = p.b; p.b = p.r; p.r = t; pixels[i] = p; }
            }
            cached.SetPixels32(pixels);
            cached.Apply();
            recoloured[src] = cached;
            return cached;
        }
    }
}
