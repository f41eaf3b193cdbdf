/*
 * Builds sprites for the mod's icons in one of two ways: by decoding an image embedded in the
 * assembly, or by painting a procedural 128x128 texture. LoadEmbeddedSprite wraps LoadEmbedded in
 * a centred sprite. Make colours each pixel from a background gradient and a border, and asks
 * Glyph whether the pixel lies inside the chosen shape. PatternFor maps weapon types to shape
 * numbers. None of these methods keep state between calls.
 */
using System.IO;
using ROUK.Weapons;
using UnityEngine;

namespace ROUK.Common
{
    internal static class IconFactory
    {
        public static Texture2D LoadEmbedded(string name)
        {
            using (var s = typeof(IconFactory).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                // The buffer is sized from the resource stream's full length, so it holds the
                // whole image before decoding starts.
                var bytes = new byte[s.Length];
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full.
                int read = 0; while (read < bytes.Length) read += s.Read(bytes, read, bytes.Length - read);
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                t.wrapMode = TextureWrapMode.Clamp;
                // LoadImage returns false when the bytes are not a decodable image, and in that
                // case null is returned instead of a blank texture.
                return t.LoadImage(bytes) ? t : null;
            }
        }

        public static Sprite LoadEmbeddedSprite(string name)
        {
            var t = LoadEmbedded(name);
            // Unity's bool conversion treats a missing texture as false, so a failed load gives a
            // null sprite.
            return t ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)) : null;
        }

        /// <summary>Procedural 128x128 icon: a vertical gradient of the background colour with
        /// a solid border and a simple weapon glyph drawn in the glyph colour.</summary>
        public static Sprite Make(Color background, Color glyph, int pattern)
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // These map pixel coordinates to roughly -1..1 with the centre at pixel 64:
                    // x=0 gives u=-1 and x=127 gives u=0.984. The glyph tests in Glyph rely on
                    // this range.
                    float u = (x - 64f) / 64f, v = (y - 64f) / 64f;
                    // Row 0 is the bottom of a Unity texture, so the gradient runs from 35% of the
                    // background at the bottom (v=-1, t=0) to 75% at the top.
                    var c = Color.Lerp(background * 0.35f, background * 0.75f, (v + 1f) * 0.5f);
                    // Scaling a Color also scales its alpha, so alpha is reset here to keep the
                    // gradient opaque.
                    c.a = 1f;
                    // The 4-pixel border is tested first, so a glyph never draws over it.
                    if (x < 4 || y < 4 || x >= 124 || y >= 124) c = background;
                    else if (Glyph(pattern, u, v)) c = glyph;
                    // Row-major order, y*128+x, is the layout SetPixels32 expects.
                    pixels[y * 128 + x] = c;
                }
            // Apply must run after SetPixels32, or the pixel data never reaches the GPU copy used
            // for rendering.
            t.SetPixels32(pixels); t.Apply(); t.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Returns whether point (u,v) lies inside the pattern's shape. Each shape is a union of
        /// rectangles, circles, rings and wedges. Any pattern number without its own case falls
        /// through to the V shape.
        /// </summary>
        private static bool Glyph(int pattern, float u, float v)
        {
            switch (pattern)
            {
                // For example, the coin is a circle of radius sqrt(0.06), about 0.245, centred at
                // (0, 0.17).
                case 0: return (v > 0.05f && v < 0.30f && u > -0.6f && u < 0.7f) ||   // barrel
                               (u > -0.6f && u < -0.3f && v > -0.6f && v < 0.1f) ||   // frame drop
                               u * u + (v - 0.17f) * (v - 0.17f) < 0.06f;             // coin
                case 1: return (v > 0.10f && v < 0.22f && u > -0.8f && u < 0.8f) ||   // two rails
                               (v > -0.05f && v < 0.07f && u > -0.8f && u < 0.8f) ||
                               (u > -0.8f && u < -0.45f && v > -0.5f && v < 0.1f);    // single wide grip
                case 2: return (u > -0.6f && u < 0.6f && v > -0.1f && v < 0.3f) ||    // barrel
                               (u - -0.1f) * (u - -0.1f) + (v - -0.35f) * (v - -0.35f) < 0.08f;
                case 3: return (u > -0.85f && u < 0.85f && v > -0.15f && v < 0.15f) || // long rail
                               (Mathf.Abs(u) < 0.3f && Mathf.Abs(v) < 0.35f);         // slim grip
                case 4: return (u > -0.80f && u < 0.60f && Mathf.Abs(v) < 0.25f) ||   // heavy barrel
                               (u > 0.60f && u < 0.80f && Mathf.Abs(v) < 0.12f);      // chevron tip
                case 5: return (Mathf.Abs(v) < 0.12f && u > -0.7f && u < 0.4f) ||     // stock
                               (u >= 0.2f && u < 0.75f && Mathf.Abs(v) < 0.75f - u);  // hopper
                case 6: return (Mathf.Abs(u) < 0.08f && v > -0.3f && v < 0.8f) ||     // blade
                               (Mathf.Abs(Mathf.Sqrt(u * u + (v + 0.3f) * (v + 0.3f)) - 0.4f) < 0.08f && v < -0.3f); // shell
                case 7: return (Mathf.Abs(v - 0.30f) < 0.08f && Mathf.Abs(u) < 0.6f) ||                               // upper blade
                               (Mathf.Abs(v + 0.30f) < 0.08f && Mathf.Abs(u) < 0.6f) ||                               // lower blade
                               (u > 0.35f && u < 0.70f && Mathf.Abs(v - 0.30f) < 0.70f - u) ||                        // tip wedge up
                               (u < -0.35f && u > -0.70f && Mathf.Abs(v + 0.30f) < 0.70f + u);                        // tip wedge down
                case 8: return (Mathf.Abs(Mathf.Abs(v) - (0.5f - (u + 0.5f))) < 0.10f && u > -0.5f && u < 0.0f) ||    // white diagonal
                               (Mathf.Abs(Mathf.Abs(v) - (0.5f - (u - 0.1f))) < 0.10f && u > 0.1f && u < 0.6f);       // black diagonal
                // The half-width is (v+0.8)*0.45, which is zero at v=-0.8 and 0.675 at v=0.7, so
                // the V opens upward.
                default: return Mathf.Abs(Mathf.Abs(u) - (v + 0.8f) * 0.45f) < 0.12f && v < 0.7f;    // V
            }
        }

        public static int PatternFor(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Revolver: case WeaponType.SlabRevolver: return 0;
                case WeaponType.Shotgun: case WeaponType.Jackhammer: return 1;
                case WeaponType.Nailgun: case WeaponType.SawbladeLauncher: return 2;
                case WeaponType.Railcannon: return 3;
                // Weapon types not listed here get pattern 4.
                default: return 4;
            }
        }
    }
}
