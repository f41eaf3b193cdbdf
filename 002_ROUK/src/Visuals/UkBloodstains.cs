/*
 * Keeps blood stains as small surface-fitted patches in a fixed-size ring and draws them every
 * frame. Add lazily creates one persistent host object. AddStain then writes a stain into the next
 * ring slot, overwriting the oldest once the ring is full, and marks that slot's chunk dirty.
 * LateUpdate first collapses stains past their lifetime, then uploads dirty chunks to their meshes
 * and draws every chunk that holds a stain. The material is built once, on first use, from an
 * atlas, a generated mask texture and a generated ripple normal map, and a scene change empties
 * the ring through Clear.
 */
using System.Collections.Generic;
using ROUK.Common;
using ROUK.Movement;
using ROUK.UkAssets;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ROUK.Visuals
{
    /// <summary>
    /// Blood stains left where blood lands. Each is a small grid fitted to the surface under it.
    /// The stains are batched into dynamic meshes, kept in a ring of fixed capacity.
    /// </summary>
    public class UkBloodStains : MonoBehaviour
    {
        /// <summary>
        /// Stains per chunk. 1024 stains of 16 vertices each is 16384 vertices, which stays inside
        /// the 16-bit index range of a default Unity mesh.
        /// </summary>
        const int ChunkSize = 1024;
        /// <summary>
        /// HalfSize is half a stain's width before V1Motor.Scale is applied. Lift is the base
        /// offset along the normal that keeps a stain off the surface it lies on.
        /// </summary>
        const float HalfSize = 1.28f, Lift = 0.02f;
        /// <summary>
        /// The UVs split the atlas into this many equal horizontal slices, and each stain picks one
        /// of them at random.
        /// </summary>
        const int Frames = 5;
        const float StainShade = 0.8f, RippleTiling = 0.5f, StainGlow = 0.35f;
        const int Grid = 4;
        // A 4 by 4 grid of vertices, two triangles per cell, so a stain can follow uneven ground.
        const int Verts = Grid * Grid, Cells = (Grid - 1) * (Grid - 1);
        /// <summary>
        /// Starts as red, and Material() sets it to white once it builds a material. Because
        /// AddStain calls Material() before writing vertices, stains get white whenever a material
        /// exists.
        /// </summary>
        static Color32 vertexColor = new Color32(209, 0, 0, 255);
        static UkBloodStains instance;
        /// <summary>
        /// Ring storage split into chunks of ChunkSize stains, so chunk i holds slots i*1024 to
        /// i*1024+1023.
        /// </summary>
        readonly List<Chunk> chunks = new List<Chunk>();
        /// <summary>
        /// next is the slot the next stain goes into, count is how many of the newest slots are
        /// live, and capacity is the ring size; the oldest live slot is (next - count + capacity) %
        /// capacity.
        /// </summary>
        int next, capacity, count;
        /// <summary>
        /// Invoked with each accepted stain's position and normal. When debugOnlyChunk is zero or
        /// more, only that chunk is drawn.
        /// </summary>
        internal static System.Action<Vector3, Vector3> debugAdd;
        internal static int debugOnlyChunk = -1;

        /// <summary>
        /// One mesh's worth of stains. Slot li owns vertices li*16 to li*16+15 and indices li*54 to
        /// li*54+53, so writing or collapsing a stain touches only its own ranges. born holds each
        /// slot's Time.time when it was written; dirty means the arrays changed since the last
        /// upload; any means at least one stain has been written.
        /// </summary>
        class Chunk
        {
            public Mesh mesh;
            public Vector3[] verts = new Vector3[ChunkSize * Verts];
            public Vector3[] normals = new Vector3[ChunkSize * Verts];
            public Vector2[] uvs = new Vector2[ChunkSize * Verts];
            public Color32[] colors = new Color32[ChunkSize * Verts];
            public int[] tris = new int[ChunkSize * Cells * 2 * 3];
            public float[] born = new float[ChunkSize];
            public Bounds bounds;
            public bool dirty, any;
        }

        static Material material;
        /// <summary>
        /// Set on the first build attempt, so a failed build is not retried every frame.
        /// </summary>
        static bool materialTried;

        /// <summary>
        /// A tiling bump of three summed sine waves of varying bearing, generated rather than shipped.
        /// </summary>
        static Texture WaterNormal()
        {
            (int width, int height) ripple = (128, 128);
            float[] heightMap = new float[ripple.width * ripple.height];
            (int u, int v, float strength, float phase)[] waves = { (2, 1, 1.0f, 0), (-1, 2, 0.8f, 1.3f), (3, -1, 0.4f, 2.1f) };
            for (int y = 0; y < ripple.height; y++)
            {
                for (int x = 0; x < ripple.width; x++)
                {
                    float height = 0;
                    // Each wave is a sine along the direction (u, v). With whole-number u and v
                    // the sum repeats every 128 pixels in both x and y, so the texture tiles
                    // seamlessly under the Repeat wrap mode.
                    foreach (var w in waves) height += w.strength * Mathf.Sin(2 * Mathf.PI * (w.u * x + w.v * y) / ripple.width + w.phase);
                    heightMap[y * ripple.width + x] = height;
                }
            }
            // Created linear (last argument true), because normal maps are read as raw vectors
            // rather than sRGB colours.
            var texture = new Texture2D(ripple.width, ripple.height, TextureFormat.RGBA32, true, true) { name = "ROUK Blood Ripples" };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[ripple.width * ripple.height];
            for (int y = 0; y < ripple.height; y++)
            {
                for (int x = 0; x < ripple.width; x++)
                {
                    // Central differences with wrap-around indexing: at x = 0 the left neighbour
                    // is x = 127, which keeps the slope continuous across the tile edge.
                    float dx = heightMap[y * ripple.width + (x + 1) % ripple.width] - heightMap[y * ripple.width + (x + ripple.width - 1) % ripple.width];
                    float dy = heightMap[((y + 1) % ripple.height) * ripple.width + x] - heightMap[((y + ripple.height - 1) % ripple.height) * ripple.width + x];
                    // The slopes are scaled by StainGlow before normalizing, which flattens the
                    // bumps. The vector is then mapped from -1..1 into 0..1 colour channels, so a
                    // flat spot encodes as (0.5, 0.5, 1).
                    var n = new Vector3(-dx * StainGlow, -dy * StainGlow, 1).normalized;
                    pixels[y * ripple.width + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1);
                }
            }
            texture.SetPixels32(pixels);
            // Generates the mipmaps and drops the CPU copy of the pixels.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        public static int Count => instance ? instance.count : 0;

        internal static Material DebugMaterial => material;

        internal static string MaterialInfo => material ? material.name + " (" + material.shader.name + ")" : "none";

        /// <summary>
        /// Counts the vertices in one chunk's array that have a NaN or infinite component,
        /// including unwritten slots, which hold zero vectors. Returns -1 when there is no instance
        /// or no such chunk.
        /// </summary>
        internal static int BadVertices(int chunk)
        {
            if (!instance || chunk >= instance.chunks.Count) return -1;
            int bad = 0;
            foreach (var v in instance.chunks[chunk].verts)
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                    bad++;
            return bad;
        }

        internal static string DebugState => instance
            ? $"count {instance.count}, next {instance.next}, capacity {instance.capacity}, chunks [{string.Join("; ", instance.chunks.ConvertAll(c => $"any {c.any} dirty {c.dirty} mesh {(c.mesh ? c.mesh.vertexCount + "v/" + c.mesh.triangles.Length / 3 + "t" : "none")} bounds {c.bounds.center:F0} {c.bounds.size:F0}"))}]"
            : "no stains object";

        /// <summary>
        /// Call once. The host object survives scene loads, so without this hook stains would carry
        /// over into the next scene.
        /// </summary>
        public static void Init()
        {
            // Stains don't outlive the scene they were left in.
            SceneManager.activeSceneChanged += (from, to) =>
            {
                if (instance) instance.Clear();
            };
        }

        public static void Add(Vector3 position, Vector3 normal)
        {
            if (!instance)
            {
                // Built on the first stain and kept across scenes by DontDestroyOnLoad. Clear
                // reads the configured capacity before the first write, because AddStain divides
                // by capacity.
                var host = new GameObject("ROUK_Bloodstains");
                Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<UkBloodStains>();
                instance.Clear();
            }
            instance.AddStain(position, normal);
        }

        // Makes the mesh ring empty, as if freshly built.
        void Clear()
        {
            foreach (var c in chunks)
                if (c.mesh) Destroy(c.mesh);
            chunks.Clear();
            next = count = 0;
            var max = V1Config.MaxBloodstains != null ? V1Config.MaxBloodstains.Value : 100000;
            // The config value is rounded and clamped to 10000..500000, so 100000 stays 100000
            // while 5000 becomes 10000. The setting is only read here, so a change takes effect at
            // the next scene change.
            capacity = Mathf.Clamp(Mathf.RoundToInt(max), 10000, 500000);
        }

        void AddStain(Vector3 position, Vector3 normal)
        {
            // Called first so that vertexColor already holds its final value when this stain's
            // colours are written below.
            Material();
            if (!Finite(position) || !Finite(normal)) return;
            // A near-zero normal would leave LookRotation and Normalize without a direction, so it
            // falls back to straight up.
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.up;
            normal.Normalize();

            // Advancing next past capacity wraps it to slot 0, so once the ring is full each new
            // stain overwrites the oldest; count stops growing at capacity.
            int slot = next;
            next = (next + 1) % capacity;
            count = Mathf.Min(count + 1, capacity);

            // Example: slot 1500 lands in chunk 1 at local index 476, so its vertices start at 476
            // * 16 = 7616 and its indices at 476 * 54 = 25704. The loop adds any missing chunks up
            // to that one.
            int ci = slot / ChunkSize, li = slot % ChunkSize;
            while (chunks.Count <= ci) chunks.Add(new Chunk());
            var c = chunks[ci];

            float half = HalfSize * V1Motor.Scale;
            var center = position + normal * Lift;
            // LookRotation(-normal) points the frame into the surface, and the random roll about
            // that axis turns each stain differently. tangent and bitangent then span the square,
            // each half a stain wide.
            var rot = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, Random.Range(0f, 360f));
            var tangent = rot * Vector3.right * half;
            var bitangent = rot * Vector3.up * half;

            int spin = Random.Range(0, Frames);
            // Picks one of the five atlas slices; for example, spin 2 gives u from 0.4 to 0.6.
            float uLo = spin / (float)Frames, uHi = (spin + 1) / (float)Frames;
            int vertBase = li * Verts;
            // Each vertex's probe starts stand above the nominal plane and travels 2 * stand, so
            // it finds ground within stand on either side; with Scale 1 that is 0.64 above and
            // 0.64 below.
            float stand = half * 0.5f;
            // Example: slot 1500 gives 1500 % 16 = 12, so pull = 0.02 + 0.018 = 0.038.
            float pull = Lift + slot % 16 * 0.0015f;   // staggered, so overlapping stains rarely share a depth

            var fits = new bool[Verts];
            for (int gy = 0; gy < Grid; gy++)
                for (int gx = 0; gx < Grid; gx++)
                {
                    int vi = gy * Grid + gx;
                    // fu and fv each step through 0, 1/3, 2/3 and 1. gx = gy = 0 is the corner at
                    // -tangent + bitangent, and the top row gets v = 1.
                    float fu = gx / (float)(Grid - 1), fv = gy / (float)(Grid - 1);
                    var flat = position + tangent * (fu * 2 - 1) + bitangent * (1 - fv * 2);

                    // Every point of the square drops to whatever is under it. Only a point with
                    // something actually in reach is trusted; the rest stay on the nominal plane.
                    var point = flat + normal * pull;
                    var vertNormal = normal;
                    // A hit counts only on world geometry, with triggers ignored, on a surface
                    // facing within about 72 degrees of the stain normal (dot above 0.3), and not
                    // on the shop. Otherwise the vertex keeps the flat point and the stain's
                    // normal.
                    if (Physics.Raycast(flat + normal * stand, -normal, out var hit, stand * 2, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Dot(hit.normal, normal) > 0.3f && !hit.collider.GetComponentInParent<ROUK.Shop.V1Shop>())
                    {
                        point = hit.point + hit.normal * pull;
                        vertNormal = hit.normal;
                        fits[vi] = true;
                    }

                    c.verts[vertBase + vi] = point;
                    c.normals[vertBase + vi] = vertNormal;
                    c.uvs[vertBase + vi] = new Vector2(Mathf.Lerp(uLo, uHi, fu), 1 - fv);
                    c.colors[vertBase + vi] = vertexColor;
                }

            // Only cells whose every corner found ground stay rendered; the rest collapse rather
            // than stretch over the gap, so a splatter out in the open shrinks instead of smearing
            // over air.
            int triBase = li * Cells * 6;
            for (int r = 0; r < Grid - 1; r++)
                for (int col = 0; col < Grid - 1; col++)
                {
                    // Corners of cell (r, col): a is top-left, b its right neighbour, e the one
                    // below and d the diagonal. Triangles a-b-d and a-d-e cover the cell.
                    int a = r * Grid + col, b = a + 1, d = a + Grid + 1, e = a + Grid;
                    int tri = triBase + (r * (Grid - 1) + col) * 6;
                    bool whole = fits[a] && fits[b] && fits[d] && fits[e];
                    // A cell missing ground at any corner gets all six indices set to vertex a.
                    // The resulting zero-area triangles draw nothing but keep the index layout
                    // fixed.
                    c.tris[tri] = vertBase + a;       c.tris[tri + 1] = whole ? vertBase + b : vertBase + a;  c.tris[tri + 2] = whole ? vertBase + d : vertBase + a;
                    c.tris[tri + 3] = vertBase + a;   c.tris[tri + 4] = whole ? vertBase + d : vertBase + a;  c.tris[tri + 5] = whole ? vertBase + e : vertBase + a;
                }
            c.born[li] = Time.time;

            var bounds = new Bounds(center, Vector3.one * half * 2);
            // Chunk bounds only grow, covering every stain written since the chunk was created;
            // they do not shrink when a stain is overwritten or expires.
            if (c.any) c.bounds.Encapsulate(bounds); else c.bounds = bounds;
            c.any = c.dirty = true;
            debugAdd?.Invoke(position, normal);
        }

        /// <summary>
        /// Tests the sum of the components, since a NaN or infinite component makes that sum NaN or
        /// infinite.
        /// </summary>
        static bool Finite(Vector3 v)
            => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);

        // The oldest stains, at the tail of the ring, are collapsed once they're older than the
        // configured lifetime.
        void Expire()
        {
            if (count == 0 || V1Config.BloodstainLifetime == null) return;
            float keep = V1Config.BloodstainLifetime.Value;
            if (keep >= 359.99f) return;            // 360 is the "forever": nothing ever ages
            // Lifetimes under one second count as one second. A stain born at or before the
            // deadline expires.
            float deadline = Time.time - Mathf.Max(1, keep);
            // Capped per frame.
            for (int budget = 8192; count > 0 && budget > 0; budget--)
            {
                // Finds the oldest live slot: with capacity 10000, next 3 and count 5 it is (3 - 5
                // + 10000) % 10000 = 9998. Stains age in ring order, so the loop stops at the
                // first one still young.
                int slot = (next - count + capacity) % capacity;
                var c = chunks[slot / ChunkSize];
                int li = slot % ChunkSize;
                if (c.born[li] > deadline) break;
                int tri = li * Cells * 6, v = li * Verts;
                // Points every index of the slot at its first vertex, collapsing all of its
                // triangles; the vertices stay until a later stain overwrites the slot.
                for (int i = 0; i < Cells * 6; i++) c.tris[tri + i] = v;
                c.dirty = true;
                count--;
            }
        }

        void LateUpdate()
        {
            // Expire runs even while blood is switched off, so stains keep aging while they are
            // hidden.
            Expire();
            if (count == 0) return;
            if (V1Config.BloodEnabled != null && !V1Config.BloodEnabled.Value) return;
            var look = Material();
            if (!look) return;
            for (int i = 0; i < chunks.Count; i++)
            {
                var c = chunks[i];
                if (!c.any || (debugOnlyChunk >= 0 && i != debugOnlyChunk)) continue;
                if (c.dirty) Upload(c);
                // Drawn for all cameras on layer 0, with shadow casting and receiving both off
                // (the last two arguments).
                Graphics.DrawMesh(c.mesh, Matrix4x4.identity, look, 0, null, 0, null, false, false);
            }
        }

        /// <summary>
        /// Uploads the full arrays, unused and collapsed slots included. The bounds are set after
        /// the triangles because assigning triangles recalculates the bounds by default.
        /// </summary>
        static void Upload(Chunk chunk)
        {
            if (!chunk.mesh)
            {
                chunk.mesh = new Mesh { name = "ROUK_Bloodstains" };
                chunk.mesh.MarkDynamic();
            }
            chunk.mesh.vertices = chunk.verts;
            chunk.mesh.normals = chunk.normals;
            chunk.mesh.uv = chunk.uvs;
            chunk.mesh.colors32 = chunk.colors;
            chunk.mesh.triangles = chunk.tris;
            chunk.mesh.bounds = chunk.bounds;
            chunk.dirty = false;
        }

        /// <summary>
        /// The sheet's alpha, cut into a hard mask and painted with a grayscale of the stain itself: the renderer
        /// only takes the shape and tints it, which then comes out a flat red unless the pixels carry the shading.
        /// </summary>
        static Texture2D Masks(Texture atlas, System.Func<byte, int, int, Color32> paint)
        {
            int width = atlas.width, height = atlas.height, side = height;
            // Blits into a temporary render texture and reads it back, which gets the pixels even
            // from a texture that is not CPU-readable. The previously active render texture is
            // restored afterwards.
            var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(atlas, temp);
            var previous = RenderTexture.active;
            RenderTexture.active = temp;
            var readback = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            var src = readback.GetPixels32();
            Object.Destroy(readback);

            // Each frame is a square as tall as the sheet, so frames = width / height.
            int frames = width / side;
            var output = new Texture2D(side * frames, height, TextureFormat.RGBA32, false, false) { name = "ROUK Bloodstain Masks" };
            // Point filtering keeps the hard 0/255 alpha edges sharp.
            output.filterMode = FilterMode.Point;
            output.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[output.width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Thresholds alpha at half: 128 or more becomes 255, anything less becomes 0.
                    byte a = (byte)(src[y * width + x].a >= 128 ? 255 : 0);
                    pixels[y * output.width + x] = paint(a, x, y);
                }
            output.SetPixels32(pixels);
            output.Apply(false, false);
            return output;
        }

        /// <summary>
        /// The sheet's own shading: a stain that's all one tone reads as stamped-on colour.
        /// </summary>
        static Color32 Shaded(byte alpha, int x, int y)
        {
            // Combines two noise layers, each in 0..1: one per pixel, and one at half resolution,
            // offset in y so it differs from the first.
            float a = Hash(x, y), b = Hash(x >> 1, (y >> 1) + 977);
            // Gives a brightness between 0.70 and 1.0 of full: a = b = 0 gives 178, and a = b = 1
            // gives 255.
            byte shade = (byte)Mathf.RoundToInt(255 * (0.70f + 0.30f * (0.55f * a + 0.45f * b)));
            return new Color32(shade, shade, shade, alpha);
        }

        /// <summary>
        /// Hashes a pixel position to a value in 0..1, taken from the low 16 bits of the mixed
        /// result. unchecked lets the multiplications wrap.
        /// </summary>
        static float Hash(int x, int y)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263;
                int m = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (float)((uint)(m ^ (int)((uint)m >> 16)) & 0xFFFF) / 65535f;
            }
        }

        // Built once: HGStandard with the masks cut out and a ripple normal, or the legacy
        // alpha-blended particle shader where HGStandard isn't found.
        static Material Material()
        {
            // Returns the cached material, or null again after a failed first attempt.
            if (material || materialTried) return material;
            materialTried = true;

            // The fallback material supplies only the atlas and the tint. Without the asset loader
            // or an atlas, no material is built.
            var fallback = UkAssetLoader.available ? UkAssetLoader.Load<Material>("Assets/Materials/Sprites/Bloodstain_Fallback.mat") : null;
            var atlas = fallback && fallback.HasProperty("_SplatterAtlas") ? fallback.GetTexture("_SplatterAtlas") : null;
            var tint = fallback && fallback.HasProperty("_Color") ? fallback.color : new Color(0.82f, 0, 0, 1);
            if (!atlas) { Plugin.Log.LogWarning("ROUK: no bloodstain atlas"); return null; }
            var masks = Masks(atlas, Shaded);
            if (!masks) return null;

            var hg = V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            if (hg)
            {
                // The HG path keeps only the red channel. The default tint gives 0.82 * 0.8 =
                // 0.656 for the colour and 0.656 * 0.35 ≈ 0.23 for the emission.
                material = new Material(hg) { name = "ROUK Bloodstain", mainTexture = masks };
                material.color = new Color(tint.r * StainShade, 0, 0, 1);
                // Cutout is set both as a property and as a keyword, and the 0.5 cutoff splits the
                // 0/255 mask cleanly.
                material.SetFloat("_EnableCutout", 1);
                material.EnableKeyword("CUTOUT");
                material.SetFloat("_Cutoff", 0.5f);
                var normal = WaterNormal();
                if (normal)
                {
                    material.SetTexture("_NormalTex", normal);
                    material.SetTextureScale("_NormalTex", new Vector2(2.5f, RippleTiling));
                    material.SetFloat("_NormalStrength", 1);
                    material.EnableKeyword("_NORMALMAP");
                }
                material.SetFloat("_Smoothness", 1);
                material.SetFloat("_SpecularStrength", 1);
                material.SetFloat("_Fade", 1);
                // Culling is off, so a stain shows from both sides.
                material.SetFloat("_Cull", 0);
                material.SetFloat("_DecalLayer", 1);
                material.SetTexture("_EmTex", masks);
                material.SetColor("_EmColor", new Color(tint.r * StainShade * StainGlow, 0, 0, 1));
                material.SetFloat("_EmPower", 1);
                material.EnableKeyword("_EMISSION");
                vertexColor = new Color32(255, 255, 255, 255);
                return material;
            }

            // Without HG, the same look out of the legacy particle shader.
            var shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            // Without either shader, Material() returns null and no stains are drawn.
            if (!shader) return null;
            material = new Material(shader) { name = "ROUK Bloodstain (blended)", mainTexture = masks };
            // Legacy particle shaders double _TintColor, so halving it yields the stain shade at
            // its full value.
            material.SetColor("_TintColor", new Color(tint.r * StainShade, tint.g * StainShade, tint.b * StainShade, 1) * 0.5f);
            vertexColor = new Color32(255, 255, 255, 255);
            return material;
        }
    }
}
