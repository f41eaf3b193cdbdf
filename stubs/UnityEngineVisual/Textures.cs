// Stand-in for the engine's textures and sprites (UnityEngine.Texture, Texture2D, Texture2DArray, RenderTexture,
// Sprite, Graphics, ImageConversion, ScreenCapture): textures hold real pixel arrays (rows bottom-up, as the
// engine's), Blit/CopyTexture/ReadPixels copy pixels, LoadImage decodes PNG; nothing reaches a screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
        BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63, RG16 = 62
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public partial class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // The pixels, for Blit/CopyTexture (a GPU copy ignores readability).
        internal virtual Color32[] RawPixels => null;
        // Resample src (sw x sh) into a new dw x dh array (the nearest texel at each texel centre).
        internal static Color32[] Resample(Color32[] src, int sw, int sh, int dw, int dh)
        {
            var d = new Color32[Math.Max(0, dw * dh)];
            if (src == null || sw <= 0 || sh <= 0) return d;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                    d[y * dw + x] = src[Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh)) * sw + Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw))];
            return d;
        }
    }

    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored in this stub: no mip levels are kept and no colour space
        /// is recorded, unlike the engine.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be positive");
            w = width; h = height; format = textureFormat; name = "";
            pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(205, 205, 205, 255); // the engine's fresh-texture grey
        }

        public TextureFormat format { get; private set; }
        internal override Color32[] RawPixels => pixels;

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        void CheckReadable() { if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])pixels.Clone(); }
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (w == 0 || h == 0) return default;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Max(0, Math.Min(w - 1, x)); y = Math.Max(0, Math.Min(h - 1, y)); }
            return pixels[y * w + x];
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = color;
        }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels: the array size does not match the texture");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: the array size does not match the texture");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded in this stub: Blit and CopyTexture read this array directly, so
        /// pixel changes reach them without Apply, whereas in the engine the GPU copy changes only
        /// after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) readable = false; }

        // Reads from RenderTexture.active (the pixels last blitted into it) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            // With no active render texture nothing is copied and the pixels stay as they were;
            // the engine reads from the screen in that case.
            var rt = RenderTexture.active;
            Color32[] src = rt ? rt.RawPixels : null;
            int sw = rt ? rt.width : 0, sh = rt ? rt.height : 0;
            int sx = (int)source.x, sy = (int)source.y, rw = (int)source.width, rh = (int)source.height;
            for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    int dx = destX + i, dy = destY + j, px = sx + i, py = sy + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h || px < 0 || py < 0 || px >= sw || py >= sh) continue;
                    pixels[dy * w + dx] = src[py * sw + px];
                }
        }
        internal void CopyPixelsFrom(Color32[] src, int sw, int sh) => pixels = Resample(src, sw, sh, w, h);
        internal void LoadDecoded(int width, int height, Color32[] px, bool markNonReadable)
        {
            w = width; h = height; pixels = px; format = TextureFormat.RGBA32;
            if (markNonReadable) readable = false;
        }
    }

    public sealed partial class Texture2DArray : Texture
    {
        Color32[][] slices;
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; this.depth = depth; format = textureFormat; name = "";
            slices = new Color32[depth][];
            for (int i = 0; i < depth; i++) slices[i] = new Color32[w * h];
        }
        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
        internal Color32[] Slice(int i) => slices[i];
    }

    public partial class RenderTexture : Texture
    {
        Color32[] pixels;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format; name = "";
            pixels = new Color32[w * h];
        }

        public static RenderTexture active { get; set; }
        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }
        internal override Color32[] RawPixels => pixels;
        internal void Write(Color32[] src, int sw, int sh) => pixels = Resample(src, sw, sh, w, h);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            lock (pool)
            {
                int i = pool.FindIndex(r => r && r.w == width && r.h == height && r.depth == depthBuffer && r.format == format);
                if (i >= 0) { var r = pool[i]; pool.RemoveAt(i); return r; }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) lock (pool) if (!pool.Contains(temp)) pool.Add(temp); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit > 0 ? pixelsPerUnit : 100f;
                var size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                var centre = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(centre, size);
            }
        }

        // pivot is given normalised (0..1 of the rect); the sprite keeps it in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture");
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture.name,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }

    public static partial class Graphics
    {
        /// <summary>
        /// This stub copies the nearest texel whatever the source's filterMode and leaves
        /// RenderTexture.active as it was; the engine samples with the source's filtering and
        /// leaves dest as the active render target afterwards.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            var target = dest ? dest : RenderTexture.active;
            if (!target) return;
            target.Write(source ? source.RawPixels : null, source ? source.width : 0, source ? source.height : 0);
        }
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            if (!src || !dst) throw new ArgumentNullException(!src ? nameof(src) : nameof(dst));
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("CopyTexture: source and destination sizes differ");
            Color32[] px = src is Texture2DArray a ? a.Slice(srcElement) : src.RawPixels;
            if (dst is Texture2D t) t.CopyPixelsFrom(px, src.width, src.height);
            else if (dst is RenderTexture r) r.Write(px, src.width, src.height);
        }
        // Nothing is drawn.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
    }

    public static partial class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette, not interlaced) into the texture.
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only 8-bit or palette PNGs that are not interlaced decode here; JPG and 16-bit or
        /// interlaced PNGs give false with the texture untouched, though the engine loads them.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data == null) return false;
            try
            {
                if (!TryDecodePng(data, out int width, out int height, out Color32[] px)) return false;
                tex.LoadDecoded(width, height, px, markNonReadable);
                return true;
            }
            catch (Exception) { return false; }
        }

        static uint BE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

        static bool TryDecodePng(byte[] data, out int width, out int height, out Color32[] px)
        {
            width = height = 0; px = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)BE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    width = (int)BE(data, body); height = (int)BE(data, body + 4);
                    bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, body, palette, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, body, trns, 0, len); }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                p = body + len + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0 || (bitDepth != 8 && !(colorType == 3 && bitDepth <= 8))) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);

            byte[] raw;
            idat.Position = 2; // zlib header
            using (var z = new DeflateStream(idat, CompressionMode.Decompress))
            using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }
            if (raw.Length < (stride + 1) * height) return false;

            var cur = new byte[stride]; var prev = new byte[stride];
            px = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = f switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0
                    };
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = height - 1 - y; // the engine keeps rows bottom-up
                for (int x = 0; x < width; x++)
                {
                    Color32 c;
                    switch (colorType)
                    {
                        case 0: c = new Color32(cur[x], cur[x], cur[x], 255); break;
                        case 2: c = new Color32(cur[x * 3], cur[x * 3 + 1], cur[x * 3 + 2], 255); break;
                        case 4: c = new Color32(cur[x * 2], cur[x * 2], cur[x * 2], cur[x * 2 + 1]); break;
                        case 6: c = new Color32(cur[x * 4], cur[x * 4 + 1], cur[x * 4 + 2], cur[x * 4 + 3]); break;
                        default:
                            int bit = x * bitDepth;
                            int idx = (cur[bit / 8] >> (8 - bitDepth - bit % 8)) & ((1 << bitDepth) - 1);
                            c = palette != null && idx * 3 + 2 < palette.Length
                                ? new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], trns != null && idx < trns.Length ? trns[idx] : (byte)255)
                                : new Color32(0, 0, 0, 255);
                            break;
                    }
                    px[row * width + x] = c;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    // Nothing is drawn, so a screenshot has nothing to save.
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }
}
