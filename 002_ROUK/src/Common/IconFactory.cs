/*
 * Builds the mod's icon sprites, either by loading a picture from embedded resources or by
 * painting a 128×128 texture pixel by pixel. The icons on a transparent background pass a callback
 * to MakeTransparent, which maps each pixel centre to u, v in -1..1 and asks for a signed distance
 * (negative inside) and a colour. Shapes are built from Box, Stroke and Arc distances, and Min of
 * two distances gives their union. Make instead paints an opaque tile with a border and a
 * hard-edged silhouette from Glyph, whose pattern number PatternFor picks for each weapon type.
 * Every sprite is pivoted at its centre.
 */
using R2API;
using Rewired;
using ROUK.Weapons;
using UnityEngine;

namespace ROUK.Common
{
    internal static class IconFactory
    {
        /// <summary>
        /// A picture from the mod's embedded resources, clamped at the edges.
        /// Null if the resource is missing or cannot be decoded.
        /// </summary>
        public static Texture2D LoadEmbedded(string name)
        {
            // A missing resource gives a null stream, which the check below turns into a null
            // result; the using disposes the stream in every case.
            using (System.IO.Stream source = typeof(IconFactory).Assembly.GetManifestResourceStream(name))
            {
                if (source == null)
                {
                    return null;
                }

                // Read may return fewer bytes than asked for, so it is called again until the
                // buffer, sized to the whole stream, is full.
                byte[] bytes = new byte[source.Length];
                int filled = 0;
                while (filled < bytes.Length)
                {
                    filled += source.Read(bytes, filled, bytes.Length - filled);
                }

                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false) { name = name };
                texture.wrapMode = TextureWrapMode.Clamp;
                // LoadImage returns false when the bytes are not an image it can decode, and then
                // null is returned in place of the texture.
                return ImageConversion.LoadImage(texture, bytes) ? texture : null;
            }
        }

        public static Sprite LoadEmbeddedSprite(string name)
        {
            Texture2D texture = LoadEmbedded(name);
            // Unity's implicit bool on the texture is false for null, so a missing or undecodable
            // resource gives a null sprite; the rect covers the whole texture.
            return texture
                ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f))
                : null;
        }

        /// <summary>128×128, anti-aliased by the signed distance the callback returns, transparent outside.</summary>
        static Sprite MakeTransparent(System.Func<float, float, (float d, Color c)> inside)
        {
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            // One pixel spans 1/64 in u, v units, because 128 pixels cover the range -1..1, which
            // is 2 wide.
            float texel = 1f / 64f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Sampling the pixel centre (+0.5) keeps the grid symmetric: x = 0 gives u =
                    // -127/128 and x = 127 gives u = 127/128.
                    float u = ((x + 0.5f) - size / 2f) / (size / 2f);
                    float v = ((y + 0.5f) - size / 2f) / (size / 2f);
                    (float d, Color c) = inside(u, v);
                    // Alpha is scaled by coverage over about one pixel: d = 0 gives 0.5, d = -1/64
                    // (one pixel inside) gives 1, and d = +1/64 gives 0. Edges come out smoothed
                    // and everything outside stays transparent.
                    c.a *= Mathf.Clamp01(0.5f - d / texel);
                    // SetPixels32 fills from the bottom row, so row y goes to index y*size + x and
                    // positive v points up.
                    pixels[y * size + x] = c;
                }
            }

            texture.SetPixels32(pixels);
            // Apply uploads the pixels; without it the sprite would show the texture's initial
            // contents.
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Clamp;

            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Signed distance to an axis-aligned box centred on (cx, cy) with half-extents hx, hy.</summary>
        static float Box(float u, float v, float cx, float cy, float hx, float hy)
        {
            float outX = Mathf.Abs(u - cx) - hx;
            float outY = Mathf.Abs(v - cy) - hy;
            Vector2 outside = new Vector2(Mathf.Max(outX, 0f), Mathf.Max(outY, 0f));
            // Outside the box this is the length of the overshoot; inside it is the negative
            // distance to the nearest edge. For example, the point (0.5, 0) against a box at the
            // origin with half-extents 0.26, 0.42 gives outX 0.24 and outY -0.42, so the distance
            // is 0.24.
            return outside.magnitude + Mathf.Min(Mathf.Max(outX, outY), 0f);
        }

        public static Sprite MakeBullet(Color color)
        {
            return MakeTransparent((u, v) =>
            {
                const float rot = -0.5f;
                // The sample point is rotated by -0.5 radians, so the cartridge, drawn upright in
                // x, y, appears tilted half a radian counterclockwise on the icon.
                float x = Mathf.Cos(rot) * u - Mathf.Sin(rot) * v;
                float y = Mathf.Sin(rot) * u + Mathf.Cos(rot) * v;

                // The body spans y -0.74..0.10. The casing spans -0.84..-0.72 and is a little
                // wider (0.30 against 0.26), so it shows as a rim.
                float body = Box(x, y, 0f, -0.32f, 0.26f, 0.42f);
                float casing = Box(x, y, 0f, -0.78f, 0.29999998f, 0.06f);
                // Above y = 0.10 the nose is an ellipse with half-width 0.26 and height 0.62, so
                // its tip is at y = 0.72. The normalised radius minus 1, times 0.26, approximates
                // a distance: at x = 0, y = 0.72, ogive is 1, across is 0, and nose is 0.
                float ogive = Mathf.Max(y - 0.10f, 0f) / 0.62f;
                float across = x / 0.26f;
                float nose = y >= 0.10f
                    ? (Mathf.Sqrt(across * across + ogive * ogive) - 1f) * 0.26f // the ogive, scaled back to distance
                    : Box(x, y, 0f, 0.10f, 0.26f, 0.001f);             // its flat base
                // The union of the three parts is the outline MakeTransparent antialiases.
                float d = Mathf.Min(Mathf.Min(body, casing), nose);

                // Shading across the width: x = -0.26 gives 1.25 and x = 0.26 gives 0.6. Lerp
                // clamps, so points beyond keep the end values.
                float highlight = Mathf.Lerp(1.25f, 0.6f, (x / 0.26f + 1f) * 0.5f);
                Color c = color * highlight;
                if (y < 0.10f && y > 0.04f)
                {
                    c = color * 0.45f; // the ridge between ogive and body
                }

                if (y < -0.72f)
                {
                    c = color * 0.7f; // primer
                }

                // Multiplying the colour also scaled its alpha, so alpha is forced back to 1;
                // coverage is applied afterwards by MakeTransparent.
                c.a = 1f;
                return (d, c);
            });
        }

        public static Sprite MakeCross(Color color)
        {
            return MakeTransparent((u, v) =>
            {
                float horizontal = Box(u, v, 0f, 0f, 0.78f, 0.27f);
                float vertical = Box(u, v, 0f, 0f, 0.27f, 0.78f);
                // Subtracting 0.06 grows both arms by 0.06 and rounds the outer corners, because
                // Box's distance outside a box is Euclidean.
                float d = Mathf.Min(horizontal, vertical) - 0.06f;

                // A darker rim, and a vertical gradient inside it.
                Color c = d > -0.09f
                    ? color * 0.55f
                    : Color.Lerp(color * 1.2f, color * 0.85f, (0.8f - v) / 1.6f);
                // Points within 0.09 of the edge get the rim. Inside it, v = 0.8 gives 1.2 times
                // the colour and v = -0.8 gives 0.85, so the cross is brighter at the top.
                c.a = 1f;
                return (d, c);
            });
        }

        /// <summary>Signed distance to the segment from (ax, ay) to (bx, by), drawn half wide.</summary>
        static float Stroke(float u, float v, float ax, float ay, float bx, float by, float half)
        {
            Vector2 point = new Vector2(u - ax, v - ay);
            Vector2 span = new Vector2(bx - ax, by - ay);
            // The point is projected onto the segment and clamped to 0..1, which rounds the ends.
            // The Max keeps a zero-length segment from dividing by zero; along is then 0 and the
            // distance is to point a.
            float along = Mathf.Clamp01(Vector2.Dot(point, span) / Mathf.Max(span.sqrMagnitude, 1e-6f));
            return (point - span * along).magnitude - half;
        }

        /// <summary>
        /// A ring of the given radius, open for gap radians on either side of gapAt.
        /// Inside the opening, the distance is taken to the ring's two end points.
        /// </summary>
        static float Arc(float u, float v, float cx, float cy, float radius, float half, float gapAt, float gap)
        {
            float dx = u - cx, dy = v - cy;
            // The angle between the point and gapAt is taken in degrees through DeltaAngle, which
            // wraps to -180..180, then converted back to radians. With gapAt 0 and gap 0.75, any
            // point more than 0.75 rad from the +x axis uses the plain ring distance.
            if (Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, gapAt * Mathf.Rad2Deg)) *
                Mathf.Deg2Rad >= gap)
            {
                return Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - radius) - half;
            }

            // Each end is a segment whose two ends are the same point, so Stroke gives the
            // distance to that point minus half. This draws round caps at the angles gapAt ± gap.
            float from = gapAt + gap, to = gapAt - gap;
            float start = Stroke(u, v, cx + Mathf.Cos(from) * radius, cy + Mathf.Sin(from) * radius,
                cx + Mathf.Cos(from) * radius, cy + Mathf.Sin(from) * radius, half);
            float end = Stroke(u, v, cx + Mathf.Cos(to) * radius, cy + Mathf.Sin(to) * radius,
                cx + Mathf.Cos(to) * radius, cy + Mathf.Sin(to) * radius, half);
            return Mathf.Min(start, end);
        }

        static Color Ink(Color c, float glyphDist)
        {
            Color dark = new Color(0.05f, 0.04f, 0.03f, 1f);
            // The glyph edge uses the same one-pixel ramp as MakeTransparent: distance 0 gives
            // half dark and one pixel inside gives fully dark.
            Color o = Color.Lerp(c, dark, Mathf.Clamp01(0.5f - glyphDist / (1f / 64f)));
            o.a = 1f;
            return o;
        }

        /// <summary>A gold coin with a dark glyph on its face.</summary>
        public static Sprite MakeCoin()
        {
            Color gold = new Color(1f, 0.8f, 0.15f);
            return MakeTransparent((u, v) =>
            {
                float r = Mathf.Sqrt(u * u + v * v);
                // The coin's outline is a disc of radius 0.9.
                float d = r - 0.9f;

                // Face shading runs along u - v: the top-left (-0.7, 0.7) gives 1.2 and the
                // bottom-right (0.7, -0.7) gives 0.75.
                float lightness = Mathf.Lerp(1.2f, 0.75f, (u - v + 1.4f) / (2.8f));
                Color c = gold * lightness;
                // Later checks override earlier ones. Beyond 0.74 the gradient runs the other way,
                // 0.72 to 0.76 is a dark groove, and beyond 0.87 is a dark edge.
                if (r > 0.74f)
                {
                    c = gold * Mathf.Lerp(0.8f, 1.15f, (v - u + 1.4f) / 2.8f);
                }

                if (r > 0.72f && r < 0.76f)
                {
                    c = gold * 0.55f;
                }

                if (r > 0.87f)
                {
                    c = gold * 0.5f;
                }

                // The glyph: a ring open to the right, and a vertical stroke through it.
                float glyph = Mathf.Min(Arc(u, v, 0f, 0f, 0.34f, 0.075f, 0f, 0.75f),
                    Stroke(u, v, 0.02f, -0.52f, 0.02f, 0.52f, 0.06f));
                // Ink darkens the shading wherever the union of ring and stroke is negative, with
                // a smoothed edge one pixel wide.
                c = Ink(c, glyph);
                return (d, c);
            });
        }

        /// <summary>
        /// A blue drop-like shape with a highlight, an inked arch, a glowing dot and a dark bar.
        /// </summary>
        public static Sprite MakeOmen()
        {
            Color blue = new Color(0.3f, 0.65f, 1f);
            return MakeTransparent((u, v) =>
            {
                // rimY = 0.92 is where the shape closes to its point; r runs from 0 at cy to 1 at
                // rimY.
                const float cy = -0.3f, rimY = cy + 1.22f;
                float r = Mathf.Clamp01((v - cy) / 1.22f);

                // The outline: a disc below, narrowing upward into a point.
                float head = new Vector2(u, v - cy).magnitude - 0.58f;
                // The half-width at height r is 0.58 at r = 0 and shrinks to 0 at r = 1; at r =
                // 0.5 it is 0.58 × 0.5 × √0.825 ≈ 0.26. Below cy the value 10 drops this term, so
                // only the disc counts.
                float half = v > cy ? Mathf.Abs(u) - 0.58f * (1f - r) * Mathf.Sqrt(1f - r * 0.35f) : 10f;
                // Above rimY the distance is taken to the tip point.
                float d = v > rimY ? new Vector2(u, v - rimY).magnitude : Mathf.Min(head, half);

                float lightness = Mathf.Lerp(1.3f, 0.6f, (u - v + 1.4f) / 2.8f);
                Color c = blue * lightness;
                // d > -0.06 selects a band 0.06 wide just inside the edge.
                if (d > -0.06f)
                {
                    c = blue * 0.45f; // the outline
                }

                if (new Vector2(u + 0.22f, v + 0.02f).magnitude < 0.09f)
                {
                    c = new Color(0.8f, 0.92f, 1f); // the highlight
                }

                // An inked arch; inside it a glowing dot and a dark bar.
                float x = u / 0.4f;
                // The arch term is negative where |v - cy| < 0.2 × (1 - x²), a region 0.8 wide and
                // 0.4 tall at its middle, centred on (0, cy). Times 0.2 it is close to a distance.
                // Past |x| = 1 it is forced to 10, so nothing there is inked.
                float archGlyph = Mathf.Abs((v - cy) / 0.2f) - (1f - x * x);
                float ag = Mathf.Abs(x) < 1f ? archGlyph * 0.2f : 10f;
                float spoutDot = new Vector2(u, v - cy).magnitude - 0.15f;
                float mouthBar = Box(u, v, 0f, cy, 0.035f, 0.13f);

                c = Ink(c, ag);
                if (spoutDot < 0f && ag < 0f)
                {
                    // The dot fades from bright at its centre (spoutDot -0.15, t = 0) to blue ×
                    // 0.6 at its edge (t = 1). It is drawn only inside the inked region, and the
                    // bar comes after it, so the bar covers it.
                    c = Color.Lerp(new Color(0.55f, 0.95f, 1f), blue * 0.6f, Mathf.Clamp01((spoutDot + 0.15f) / 0.15f));
                }

                if (mouthBar < 0f && ag < 0f)
                {
                    c = new Color(0.02f, 0.03f, 0.06f);
                }

                c.a = 1f;
                return (d, c);
            });
        }

        /// <summary>
        /// Unlike MakeTransparent, u and v are taken at pixel corners and there is no antialiasing:
        /// each pixel is either glyph or background.
        /// </summary>
        public static Sprite Make(Color background, Color glyph, int pattern)
        {
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A vertical lightness gradient, so the icons read as render art rather than flat shapes.
                    float u = (x - size / 2f) / (size / 2f);
                    float v = (y - size / 2f) / (size / 2f);
                    // The bottom row (v = -1) gets 0.35 of the background colour, and the top
                    // rises toward 0.75.
                    Color c = Color.Lerp(background * 0.35f, background * 0.75f, (v + 1f) * 0.5f);
                    c.a = 1f;

                    // This is a frame 4 pixels wide in the full background colour; the glyph is
                    // never drawn over it.
                    if (x < 4 || y < 4 || x >= size - 4 || y >= size - 4)
                    {
                        c = background;
                    }
                    else if (Glyph(pattern, u, v))
                    {
                        c = glyph;
                    }

                    pixels[y * size + x] = c;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Clamp;

            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Each pattern a silhouette of its own, so recognition does not depend on the colour.</summary>
        static bool Glyph(int pattern, float u, float v)
        {
            switch (pattern)
            {
                case 0: // revolver: a barrel with a chamber underneath
                    return (v > 0.05f && v < 0.3f && u > -0.6f && u < 0.7f) ||
                           (u > -0.6f && u < -0.3f && v > -0.6f && v < 0.1f) ||
                           (u * u + (v - 0.17f) * (v - 0.17f) < 0.06f);
                case 1: // shotgun: two barrels and a stock
                    return (v > 0.1f && v < 0.22f && u > -0.8f && u < 0.8f) ||
                           (v > -0.05f && v < 0.07f && u > -0.8f && u < 0.8f) ||
                           (u > -0.8f && u < -0.45f && v > -0.5f && v < 0.1f);
                case 2: // nailgun: a body with a drum underneath
                    return ((u > -0.6f && u < 0.6f && v > -0.1f && v < 0.3f) ||
                            ((u + 0.1f) * (u + 0.1f) + (v + 0.35f) * (v + 0.35f) < 0.08f));
                case 3: // railcannon: a rail with a projectile running along it
                    return (u > -0.85f && u < 0.85f && v > -0.15f && v < 0.15f) ||
                           (Mathf.Abs(u) < 0.3f && Mathf.Abs(v) < 0.35f);
                case 4: // a body with a narrower muzzle
                    return u > -0.8f && u < 0.6f && Mathf.Abs(v) < 0.25f ||
                           u > 0.6f && u < 0.8f && Mathf.Abs(v) < 0.12f;
                case 5: // an arrow: a shaft and a triangular head
                    return Mathf.Abs(v) < 0.12f && u > -0.7f && u < 0.4f ||
                           u >= 0.2f && u < 0.75f && Mathf.Abs(v) < 0.75f - u;
                case 6: // a hook: a vertical stroke and the lower half of a ring
                    if (Mathf.Abs(u) < 0.08f && v > -0.3f && v < 0.8f)
                    {
                        return true;
                    }

                    // The ring is centred on (0, -0.3) with radius 0.4 and thickness 0.16; v <
                    // -0.3 keeps only its lower half.
                    if (Mathf.Abs(Mathf.Sqrt(u * u + (v + 0.3f) * (v + 0.3f)) - 0.4f) < 0.08f && v < -0.3f)
                    {
                        return true;
                    }

                    return false;
                case 7: // two bars and two wedges
                    return Mathf.Abs(v - 0.3f) < 0.08f && Mathf.Abs(u) < 0.6f ||
                           Mathf.Abs(v + 0.3f) < 0.08f && Mathf.Abs(u) < 0.6f ||
                           u > 0.35f && u < 0.7f && Mathf.Abs(v - 0.3f) < 0.7f - u ||
                           u < -0.35f && u > -0.7f && Mathf.Abs(v + 0.3f) < 0.7f + u;
                case 8: // two chevrons side by side
                    // Each chevron follows |v| = apex − u with thickness 0.1. The first has its
                    // apex at u = 0 and opens back to u = -0.5; the second has its apex at u = 0.6
                    // and opens back to 0.1. Both point toward +u.
                    return (Mathf.Abs(Mathf.Abs(v) - (0.5f - (u + 0.5f))) < 0.1f && u > -0.5f && u < 0f) ||
                           (Mathf.Abs(Mathf.Abs(v) - (0.5f - (u - 0.1f))) < 0.1f && u > 0.1f && u < 0.6f);
                default: // a V opening upward
                    // The arms follow |u| = 0.45 (v + 0.8): the point is at (0, -0.8), and at v =
                    // 0.7 the arms are 0.675 out.
                    return (Mathf.Abs(Mathf.Abs(u) - (v + 0.8f) * 0.45f) < 0.12f && v < 0.7f);
            }
        }

        /// <summary>
        /// Only patterns 0 to 4 come from here, and every weapon type not listed gets 4.
        /// </summary>
        public static int PatternFor(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    return 0;
                case WeaponType.Shotgun:
                case WeaponType.Jackhammer:
                    return 1;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    return 2;
                case WeaponType.Railcannon:
                    return 3;
                default:
                    return 4;
            }
        }
    }
}
