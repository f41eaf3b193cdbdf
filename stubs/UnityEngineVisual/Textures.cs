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
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public Vector2 texelSize => new Vector2(w > 0 ? 1f / w : 0f, h > 0 ? 1f / h : 0f);
        public Rendering.TextureDimension dimension { get; protected set; } = Rendering.TextureDimension.Tex2D;

        // The pixels, for Blit/CopyTexture (a GPU copy ignores readability).
        internal virtual Color32[] RawPixels => null;
        internal static Color32 Sample(Color32[] px, int pw, int ph, int x, int y)
        {
            if (px == null || pw <= 0 || ph <= 0) return new Color32(0, 0, 0, 0);
            x = Math.Max(0, Math.Min(pw - 1, x)); y = Math.Max(0, Math.Min(ph - 1, y));
            return px[y * pw + x];
        }
        // Resample src (sw x sh) into a new dw x dh array (nearest texel at each texel centre).
        internal static Color32[] Resample(Color32[] src, int sw, int sh, int dw, int dh)
        {
            var d = new Color32[Math.Max(0, dw * dh)];
            if (src == null) return d;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                    d[y * dw + x] = Sample(src, sw, sh, (int)((x + 0.5f) * sw / dw), (int)((y + 0.5f) * sh / dh));
            return d;
        }
    }

    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        bool readable = true;
        int mips = 1;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be positive");
            w = width; h = height; format = textureFormat; this.linear = linear; name = "";
            pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(205, 205, 205, 255);
            mips = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }

        public TextureFormat format { get; private set; }
        readonly bool linear;
        public override bool isReadable => readable;
        public override int mipmapCount => mips;
        internal override Color32[] RawPixels => pixels;
        public bool alphaIsTransparency { get; set; }

        static Texture2D white, black, gray, clear, normal;
        static Texture2D Solid(ref Texture2D cache, string n, Color32 c)
        {
            if (cache) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < cache.pixels.Length; i++) cache.pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => Solid(ref black, "UnityBlack", new Color32(0, 0, 0, 255));
        public static Texture2D grayTexture => Solid(ref gray, "UnityGrey", new Color32(128, 128, 128, 255));
        public static Texture2D linearGrayTexture => grayTexture;
        public static Texture2D normalTexture => Solid(ref normal, "UnityNormalMap", new Color32(128, 128, 255, 255));
        public static Texture2D redTexture => Solid(ref clear, "UnityRed", new Color32(255, 0, 0, 255));

        void CheckReadable() { if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) { CheckReadable(); return (Color32[])pixels.Clone(); }
        public Color[] GetPixels() => GetPixels(0);
        public Color[] GetPixels(int miplevel) { CheckReadable(); return Array.ConvertAll(pixels, c => (Color)c); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = pixels[(y + j) * w + x + i];
            return r;
        }
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            return Sample(pixels, w, h, x, y);
        }
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(a, b, tx), Color.Lerp(c, d, tx), ty);
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = color;
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) readable = false; }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips > 1);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            CheckReadable();
            w = width; h = height; this.format = format; pixels = new Color32[w * h];
            mips = hasMipMap ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        // Reads from RenderTexture.active (the pixels last blitted into it) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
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
            mips = mips > 1 ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
            if (markNonReadable) readable = false;
        }

    }

    public sealed partial class Texture2DArray : Texture
    {
        Color32[][] slices;
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height; this.depth = depth; format = textureFormat; name = "";
            dimension = Rendering.TextureDimension.Tex2DArray;
            slices = new Color32[depth][];
            for (int i = 0; i < depth; i++) slices[i] = new Color32[w * h];
        }
        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
        public override bool isReadable => true;
        public Color32[] GetPixels32(int arrayElement) => (Color32[])slices[arrayElement].Clone();
        public Color32[] GetPixels32(int arrayElement, int miplevel) => GetPixels32(arrayElement);
        public Color[] GetPixels(int arrayElement) => Array.ConvertAll(slices[arrayElement], c => (Color)c);
        public void SetPixels32(Color32[] colors, int arrayElement) => slices[arrayElement] = (Color32[])colors.Clone();
        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel) => SetPixels32(colors, arrayElement);
        public void SetPixels(Color[] colors, int arrayElement) => slices[arrayElement] = Array.ConvertAll(colors, c => (Color32)c);
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        internal Color32[] Slice(int i) => slices[i];
    }

    public partial class RenderTexture : Texture
    {
        Color32[] pixels;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format; sRGB = readWrite != RenderTextureReadWrite.Linear; name = "";
            pixels = new Color32[w * h];
        }
        public RenderTexture(RenderTexture source) : this(source.width, source.height, source.depth, source.format) { }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public override int width { get => w; set { w = value; pixels = new Color32[Math.Max(0, w * h)]; } }
        public override int height { get => h; set { h = value; pixels = new Color32[Math.Max(0, w * h)]; } }
        internal override Color32[] RawPixels => pixels;
        internal void Write(Color32[] src, int sw, int sh) => pixels = Resample(src, sw, sh, w, h);
        bool created;
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
        public void DiscardContents() { }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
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
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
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
        public Vector2[] uv
        {
            get
            {
                float tw = texture ? Math.Max(1, texture.width) : 1, th = texture ? Math.Max(1, texture.height) : 1;
                float x0 = rect.x / tw, y0 = rect.y / th, x1 = (rect.x + rect.width) / tw, y1 = (rect.y + rect.height) / th;
                return new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x0, y0), new Vector2(x1, y0) };
            }
        }

        // pivot is given normalised (0..1 of the rect); the sprite keeps it in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture");
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }

    public static partial class Graphics
    {
        static Color32[] Pixels(Texture t, out int tw, out int th)
        {
            tw = t ? t.width : 0; th = t ? t.height : 0;
            return t ? t.RawPixels : null;
        }
        public static void Blit(Texture source, RenderTexture dest)
        {
            var target = dest ?? RenderTexture.active;
            if (!target) return;
            var px = Pixels(source, out int sw, out int sh);
            target.Write(px, sw, sh);
        }
        // A material's shader cannot run here: the blit copies the source as is.
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, Material mat) => Blit(source, (RenderTexture)null);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest);

        public static void CopyTexture(Texture src, Texture dst) => CopyTexture(src, 0, dst, 0);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => CopyTexture(src, srcElement, dst, dstElement);
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            if (!src || !dst) throw new ArgumentNullException(!src ? nameof(src) : nameof(dst));
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("CopyTexture: source and destination sizes differ");
            Color32[] px = src is Texture2DArray a ? a.Slice(srcElement) : src.RawPixels;
            if (dst is Texture2D t) t.CopyPixelsFrom(px, src.width, src.height);
            else if (dst is RenderTexture r) r.Write(px, src.width, src.height);
            else if (dst is Texture2DArray da) da.SetPixels32(px ?? new Color32[dst.width * dst.height], dstElement);
        }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows = true) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1,
            MaterialPropertyBlock properties = null) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) { }
    }

    public static partial class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette, not interlaced) into the texture.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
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

        // Encodes the texture's pixels as an RGBA PNG.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int width = tex.width, height = tex.height;
            var px = tex.RawPixels;
            var raw = new byte[(width * 4 + 1) * height];
            for (int y = 0; y < height; y++)
            {
                int o = y * (width * 4 + 1), row = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    var c = px[row * width + x];
                    raw[o + 1 + x * 4] = c.r; raw[o + 2 + x * 4] = c.g; raw[o + 3 + x * 4] = c.b; raw[o + 4 + x * 4] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint s1 = 1, s2 = 0;
            foreach (byte b in raw) { s1 = (s1 + b) % 65521; s2 = (s2 + s1) % 65521; }
            uint adler = s2 << 16 | s1;
            z.WriteByte((byte)(adler >> 24)); z.WriteByte((byte)(adler >> 16)); z.WriteByte((byte)(adler >> 8)); z.WriteByte((byte)adler);

            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            PutBE(ihdr, 0, (uint)width); PutBE(ihdr, 4, (uint)height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void PutBE(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
        static uint[] crcTable;
        static void Chunk(Stream s, string type, byte[] body)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            var head = new byte[8]; PutBE(head, 0, (uint)body.Length);
            var tb = System.Text.Encoding.ASCII.GetBytes(type); Array.Copy(tb, 0, head, 4, 4);
            s.Write(head, 0, 8); s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in tb) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in body) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4]; PutBE(tail, 0, crc ^ 0xFFFFFFFFu); s.Write(tail, 0, 4);
        }
    }

    // Nothing is drawn, so a screenshot has nothing to save.
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
        public static void CaptureScreenshot(string filename, int superSize) { }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }
}
