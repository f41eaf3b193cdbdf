using BepInEx.Logging;
using ROUK.Common;
using ROUK.UkAssets;
using UnityEngine;

namespace ROUK.Visuals
{
	// The second skin (V2) swaps V1's materials for copies using V2's textures. The arm has
	// no V2 texture of its own, so it gets a recoloured copy. The pattern is toggled rather
	// than applied once, so it can switch back and forth.
	internal static class V1Skins
	{
		// Skin index of the V2 skin
		public const uint V2 = 1u;

		/// <summary>
		/// toV2 maps each original to its clone, or to itself when it has no V2 texture. toV1 holds
		/// clones only, pointing back to their originals.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<Material, Material> toV2 = new System.Collections.Generic.Dictionary<Material, Material>();
		private static readonly System.Collections.Generic.Dictionary<Material, Material> toV1 = new System.Collections.Generic.Dictionary<Material, Material>();
		private static readonly System.Collections.Generic.Dictionary<Texture, Texture> textures = new System.Collections.Generic.Dictionary<Texture, Texture>();
		// Recoloured copies, keyed by the V1 source
		private static readonly System.Collections.Generic.Dictionary<Texture, Texture2D> recoloured = new System.Collections.Generic.Dictionary<Texture, Texture2D>();

		private static Texture V2Texture(Texture v1)
		{
			if (!v1) return null;
			// Textures with no V2 counterpart are cached as null too, so the name match runs once
			// per texture.
			if (textures.TryGetValue(v1, out Texture cached)) return cached;
			Texture replacement = v1.name switch
			{
				"v1colour_tex" => UkAssetLoader.Load<Texture2D>("Assets/Models/V1/v2colour_tex 1.png"),
				"v1_wingcolour_tex" => UkAssetLoader.Load<Texture2D>("Assets/Models/V1/v2_wingcolour_tex.png"),
				"T_MainArm" => Recolour(v1),
				_ => null
			};
			// Point filtering keeps neighbouring palette colours from bleeding together
			if (replacement) replacement.filterMode = FilterMode.Point;
			return textures[v1] = replacement;
		}

		// Swaps every non-particle renderer's materials to their V2 copies or back. The array
		// is read-modified-reassigned because the renderer hands out a copy on every access.
		public static void Apply(GameObject root, bool v2)
		{
			if (!root) return;
			foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
			{
				if (renderer is ParticleSystemRenderer) continue;
				Material[] mats = renderer.sharedMaterials;
				bool changed = false;
				for (int i = 0; i < mats.Length; i++)
				{
					Material m = mats[i];
					if (!m) continue;
					// Going back, any material that is not a clone stays as it is.
					Material swapped = v2 ? ToV2(m) : toV1.TryGetValue(m, out Material v1) ? v1 : m;
					if (swapped != m) { mats[i] = swapped; changed = true; }
				}
				if (changed) renderer.sharedMaterials = mats;
			}
		}

		private static Material ToV2(Material m)
		{
			// A renderer that is already V2 keeps its clone instead of cloning it again.
			if (toV1.ContainsKey(m)) return m; // already the clone
			if (toV2.TryGetValue(m, out Material made)) return made;

			Texture v1 = m.HasProperty("_MainTex") ? m.mainTexture : null;
			Texture v2 = V2Texture(v1);
			if (v2)
			{
				made = new Material(m) { name = m.name + " (V2)", mainTexture = v2 };
				// Only the main body texture carries emission that needs the V2 glow.
				if (v1.name == "v1colour_tex" && m.IsKeywordEnabled("_EMISSION")) UkV1Prefabs.SetBodyGlow(made, v2);
				toV1[made] = m;
			}
			else made = m;
			return toV2[m] = made;
		}

		private static Texture2D Recolour(Texture src)
		{
			if (recoloured.TryGetValue(src, out Texture2D cached)) return cached;

			// Blitting through a temporary render texture lets pixels be read even from a texture
			// that is not CPU-readable. The previous active target is restored afterwards.
			RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
			RenderTexture prev = RenderTexture.active;
			Graphics.Blit(src, rt);
			RenderTexture.active = rt;
			var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + "_V2" };
			tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
			RenderTexture.active = prev;
			RenderTexture.ReleaseTemporary(rt);

			// Swap red and blue on pixels that are clearly blue
			Color32[] px = tex.GetPixels32();
			for (int i = 0; i < px.Length; i++)
			{
				Color32 c = px[i];
				// c.r + 20 is int arithmetic, so it cannot wrap past 255. For example, (40, 80,
				// 200) becomes (200, 80, 40), while greys and greens are left alone.
				if (c.b > c.r + 20 && c.b > c.g) { byte t = c.b; c.b = c.r; c.r = t; px[i] = c; }
			}
			tex.SetPixels32(px);
			// Uploads the edited pixels so the copy can be used on materials.
			tex.Apply();
			return recoloured[src] = tex;
		}
	}
}
