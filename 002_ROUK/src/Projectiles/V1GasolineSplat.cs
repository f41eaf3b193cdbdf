using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ROUK.Common;
using ROUK.Movement;
using ROUK.UkAssets;
using ROUK.Visuals;
using RoR2;

namespace ROUK.Projectiles
{
    // The gasoline stain from ULTRAKILL, laid onto the surface it lands on. The quad covers one atlas frame of the 2.56 m sheet, cut to the cells that
    // found a surface under every corner; each drop rolls its own frame, variant and rotation.
    public class V1GasolineSplat : MonoBehaviour
    {
        // The stain's own material and the slick texture it is dyed with; if either or the packager is gone there is no stain and nothing stands in for it.
        private const string AtlasMaterial = "Assets/Materials/Sprites/Gasolinestain_Fallback.mat";
        private const string SlickTexture = "Assets/Textures/OilSlick.png";
        // The sheet's own measure: 5 frames across, 4 variants down, 4 by 4 vertices on the quad, and its lift off the surface.
        private const float HalfSize = 2.56f;
        private const int Frames = 5;
        private const int Variants = 4;
        private const int Grid = 4;
        private const float Lift = 0.05f;
        // Phase offset added to the noise before sampling the slick.
        private const float Fresnel = 0.18f;
        // Ignited, the stain stays full size this long.
        private const float BurnTime = 6f;
        // Then it shrinks away over this much, and the fire with it.
        private const float ExtinguishTime = 2f;
        // Spacing between fires; a burning splat closer than this to another fire gets none of its own.
        private const float VoxelSize = 2.75f;
        // shared by every splat; built once from the game's own assets
        private static Material material, burningMaterial;
        // the shared flame look, built once and on demand
        private static Material flameMaterial;
        private const float FlameTint = 0.5f;
        private static bool tried;
        // the stain quad itself, a child of this splat
        private GameObject visual;
        private MeshRenderer stainRenderer;
        private OilGhostController oilGhost;
        private bool lit;
        private float litAt;     // when the ignition was seen, for the burn and the shrink after it
        // the flame above the ignited stain, turned to face the camera
        private GameObject fire;
        private Transform fireFacing;
        private SpriteRenderer flame;
        private Light fireLight;
        // the fire's crackle loop, running only during the burn
        private AudioSource fireSound;
        private int frame;                                                  // flame frame, of 60, at 12 fps
        private float frameTime;
        private float frameSpeed = 1f;

        private void Start()
        {
            Material look = Material();
            if (!look) return; // the packager is gone; no stain
            visual = new GameObject("V1GasolineSplat");
            visual.transform.SetParent(this.transform, false);
            Mesh mesh = Build(visual.transform, transform.position, transform.up, transform.forward);
            if (!mesh)
            {
                Destroy(visual); return;
            }
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = visual.AddComponent<MeshRenderer>();
            r.sharedMaterial = look;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            stainRenderer = r;
            oilGhost = GetComponentInChildren<OilGhostController>();
        }

        private void LateUpdate()
        {
            // Unset when the stain could not be built. The splat then does nothing.
            if (!stainRenderer)
                return;
            bool ignited = oilGhost && oilGhost.isIgnited;
            if (ignited != lit)
            {
                // Every change of state restarts the clock, so a re-ignition burns at full size
                // again.
                lit = ignited; litAt = Time.time;
                // the burning atlas while lit; un-ignited, the plain stain goes back at full size
                stainRenderer.sharedMaterial = lit && burningMaterial ? burningMaterial : material;
                if (!lit) { RemoveFire(); visual.transform.localScale = Vector3.one; }
            }
            if (!lit)
                return;
            float age = Time.time - litAt;
            // Full size for 6 s, then linear to nothing: at age 7 shrink is 0.5, and from age 8 on
            // it is 0.
            float shrink = age <= BurnTime ? 1f : Mathf.Clamp01(1f - (age - BurnTime) / ExtinguishTime);
            // Floored at 0.001 so the scale never becomes exactly zero.
            visual.transform.localScale = Vector3.one * Mathf.Max(shrink, 0.001f);

            // A fire is made only while shrink is above zero and no other fire is within reach.
            // Asking again each frame lets this splat take over once a neighbour's fire is gone.
            // Once made, the fire stays until the splat is un-ignited or destroyed, at near-zero
            // size after the shrink.
            if (!fire && shrink > 0f && !FireNear(transform.position))
                MakeFire();
            if (!fire)
                return;
            fire.transform.localScale = Vector3.one * 4f * V1Motor.Scale * Mathf.Max(shrink, 0.001f); // the shrink takes the flame with it, to nothing

            // turn the flame toward the camera, about the vertical only
            Camera cam = Camera.main;
            if (cam)
            {
                Vector3 look = cam.transform.position - fireFacing.position; look.y = 0f;
                if (look.sqrMagnitude > 1e-6f) fireFacing.rotation = Quaternion.LookRotation(look, Vector3.up);
            }
            Sprite[] fr = UkBurnFx.FireFrames();
            // At speed 1, 12 frames a second over 60 frames loops every 5 s. The while catches up
            // several frames after a long hitch. fr must hold at least 60 sprites.
            frameTime += Time.deltaTime * 12 * frameSpeed; while (frameTime >= 1f) { frameTime -= 1; frame = (frame + 1) % 60; }
            if (fr != null && flame) flame.sprite = fr[frame];
            // For Perlin output in 0..1, this flickers between 0.9 and 1.5 at full size and fades
            // with the shrink.
            if (fireLight) fireLight.intensity = (0.9f + Mathf.PerlinNoise(Time.time * 8f, frame) * 0.6f) * shrink;
            if (fireSound) fireSound.volume = V1Sound.BaseVolume("ROUK_GasolineFire") * shrink; // the crackle with the flame, to nothing
        }



        // whether another splat's fire already burns within reach of this point
        private static bool FireNear(Vector3 at)
        {
            // At scale 1, fires stand at least 2.75 m apart. Squared distances spare the root.
            float reach = VoxelSize * V1Motor.Scale;
            // Pruned before the distance test, so destroyed splats and removed fires never block a
            // new fire.
            withFire.RemoveAll(s => !s || !s.fire); // drop splats and fires that are gone
            foreach (V1GasolineSplat s in withFire)
                if ((s.transform.position - at).sqrMagnitude < reach * reach) return true;
            return false;
        }

        private static readonly Color BurningColor = new Color(1.375f, 1.0625f, 0.1875f);

        private void MakeFire()
        {
            Sprite[] frames = UkBurnFx.FireFrames(); if (frames == null) return;
            float scale = V1Motor.Scale;
            fire = new GameObject("V1GasolineFire");
            fire.transform.position = transform.position + Vector3.up * 2.0625f * scale; // the flame's foot meets the lifted quad
            fire.transform.localScale = Vector3.one * 4f * scale;
            fireFacing = new GameObject("LookAtCamera").transform; fireFacing.SetParent(fire.transform, false);
            flame = new GameObject("FireSprite").AddComponent<SpriteRenderer>();
            flame.transform.SetParent(fireFacing, false);
            flame.transform.localPosition = Vector3.up * 1.25f;
            flame.transform.localScale = Vector3.one * 8f;
            if (UkBurnFx.FlameLook) // a tinted copy of the flame look, shared by every splat's fire
            {
                if (!flameMaterial)
                {
                    flameMaterial = new Material(UkBurnFx.FlameLook) { name = "matV1GasolineFire" };
                    flameMaterial.SetColor("_TintColor", new Color(FlameTint, FlameTint, FlameTint, FlameTint));
                }
                flame.sharedMaterial = flameMaterial;
            }
            // The fire is not parented to the splat. FireOwner destroys it once the splat is
            // destroyed or disabled, or holds a different fire object.
            fire.AddComponent<FireOwner>().owner = this;
            frame = Random.Range(0, 60); frameSpeed = Random.Range(0.9f, 1.1f);  // out of sync with the other fires
            flame.sprite = frames[frame];
            fireLight = fire.AddComponent<Light>();
            fireLight.type = LightType.Point; fireLight.color = new Color(1f, 0.65f, 0.2f);
            fireLight.range = 4f * 3f * scale; fireLight.intensity = 1.2f;
            fireSound = V1Sound.StartLoop("ROUK_GasolineFire", fire.transform, Random.Range(0.8f, 1.2f), 1f, false);
            withFire.Add(this);
        }

        private void RemoveFire()
        {
            withFire.Remove(this);
            V1Sound.StopLoop(ref fireSound);
            if (fire) Destroy(fire);
            fire = null;
        }

        private void OnDestroy()
        {
            RemoveFire();
            MeshFilter f = visual ? visual.GetComponent<MeshFilter>() : null;
            // The mesh belongs to this splat alone and does not go with the GameObject, so it is
            // destroyed here. The shared materials are left alone.
            if (f && f.sharedMesh) Destroy(f.sharedMesh);
        }

        // ---- the mesh: one atlas frame, laid on the surface ---------------------------------------------------------

        // A 4x4 vertex grid over the quad, each vertex carrying the chosen frame's UV and cast against the world along the surface's inward normal.
        private static Mesh Build(Transform space, Vector3 position, Vector3 normal, Vector3 forward)
        {
            // a missing normal falls back to a level floor
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.up;
            normal.Normalize();
            float half = HalfSize * V1Motor.Scale;
            // The quad's forward points into the surface, so right and up span the surface plane.
            Quaternion face = Quaternion.LookRotation(-normal, forward.sqrMagnitude > 1e-6f ? forward : Vector3.forward)
                * Quaternion.Euler(0, 0, Random.Range(0f, 360f)); // a mark is dropped, not stuck, so roll it anywhere
            Vector3 right = face * Vector3.right * half, up = face * Vector3.up * half;

            // a whole atlas cell, chosen by col/row; v runs from the top of the cell down
            int col = Random.Range(0, Frames), row = Random.Range(0, Variants);
            float u0 = (float)col / Frames, u1 = (float)(col + 1) / Frames;
            float v0 = (float)row / Variants, v1 = (float)(row + 1) / Variants;
            const int N = Grid - 1;                           // cells per side
            const int Vertices = Grid * Grid;
            // each vertex is cast inward along the surface's normal; one that finds no surface keeps its flat place and is not drawn
            Vector3[] vtx = new Vector3[Vertices];
            Vector2[] uv = new Vector2[Vertices];
            bool[] onSurface = new bool[Vertices];
            // Rays start reach above the flat point and run 2 * reach, so only surfaces within
            // reach of the plane count. At scale 1, half is 2.56 m, reach is 1.28 m, the quad is
            // 5.12 m across and each of its 3 cells is about 1.71 m.
            float reach = half * 0.5f;
            for (int i = 0; i < Grid; i++) // i across, 0 on the left
                for (int j = 0; j < Grid; j++) // j from the top down
                {
                    int k = j * Grid + i;
                    float ti = i / (float)N, tj = j / (float)N;
                    Vector3 flat = position + right * (ti * 2f - 1f) + up * (1f - tj * 2f);
                    Vector3 on = flat + normal * Lift;
                    Vector3 start = flat + normal * reach; float length = reach * 2f;
                    // Only hits whose normal lies within roughly 72° of the splat's normal (dot
                    // above 0.3) count, so a floor stain is not wrapped onto an adjoining wall.
                    if (Physics.Raycast(start, -normal, out RaycastHit hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Dot(hit.normal, normal) > 0.3f) // only surfaces facing roughly the same way
                    { on = hit.point + hit.normal * Lift; onSurface[k] = true; }
                    // The visual sits at the splat's origin, so scaling it later shrinks the stain
                    // toward that point.
                    vtx[k] = space.InverseTransformPoint(on); // straight into the visual's own frame
                    // The top row (tj = 0) takes v1 and the bottom row v0. Col 2, row 1 gives u
                    // 0.4–0.6 and v 0.25–0.5.
                    uv[k] = new Vector2(Mathf.Lerp(u0, u1, ti), Mathf.Lerp(v1, v0, tj));
                }
            // only cells whose every corner found a surface are drawn
            List<int> tris = new List<int>();
            for (int i = 0; i < N; i++)
                for (int j = 0; j < N; j++)
                {
                    // a is a cell's first corner, b the next vertex, d the one a grid row further
                    // and c the diagonal. A cell with any corner off the surface is skipped, so a
                    // stain hanging over an edge loses whole cells instead of bending.
                    int a = i * Grid + j; int b = a + 1; int c = a + Grid + 1; int d = a + Grid;
                    if (!onSurface[a] || !onSurface[b] || !onSurface[c] || !onSurface[d]) continue;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(d);
                }
            // With no fully supported cell there is no mesh. Start then drops the visual and the
            // splat stays inert.
            if (tris.Count == 0) return null;
            Color32[] clr = new Color32[Vertices];
            // White vertex colour leaves the texture's colours unchanged.
            for (int k = 0; k < Vertices; k++) clr[k] = new Color32(255, 255, 255, 255);
            Mesh m = new Mesh { name = "V1GasolineSplat", vertices = vtx, uv = uv, colors32 = clr };
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        // ---- the material: the game's own atlas, baked and drawn through a built-in shader -------------------
        private static Material Material()
        {
            // One attempt only: after a failure, material stays null and every later call returns
            // null at once.
            if (material || tried) return material; // once; a missing packager is not a reason to look again every drop
            tried = true;
            if (!UkAssetLoader.available) return null;
            Material look = UkAssetLoader.Load<Material>(AtlasMaterial);
            Texture atlas = look && look.HasProperty("_SplatterAtlas") ? look.GetTexture("_SplatterAtlas") : null;
            Texture2D slick = UkAssetLoader.Load<Texture2D>(SlickTexture);
            Shader mult = UkFx.BuiltinShader("Legacy Shaders/Particles/Multiply");
            if (!atlas || !slick || !mult)
            {
                Plugin.Log.LogWarning($"ROUK gasoline: ULTRAKILL's stain unavailable (atlas {atlas != null}, slick {slick != null}, shader {mult != null})");
                return null;
            }
            // the atlas read once, baked into one row per variant, dyed with the slick
            Color32[] areas = Read(atlas); Texture2D stamped = Bake(areas, atlas.width, atlas.height, Read(slick), slick.width, slick.height);
            // Queue 2990 draws after opaque and alpha-tested geometry and just before the standard
            // transparent queue at 3000.
            material = new Material(mult) { name = "ROUK Gasoline Stain", mainTexture = stamped, renderQueue = 2990 };
            // and the same cut through the game's standard shader, black with an emissive glow, for the burning look
            Shader hg = V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            if (hg)
            {
                // The burning look is optional; a missing HGStandard leaves it null.
                Texture2D burning = BakeBurning(areas, atlas.width, atlas.height);
                burningMaterial = new Material(hg) { name = "ROUK Gasoline Stain (burning)", mainTexture = burning };
                // A black base with the mask as emission, tinted by BurningColor, whose components
                // above 1 push the glow brighter. Cutoff 0.5 against alpha of 0 or 255 keeps the
                // cut exact, and cull 0 draws both faces.
                burningMaterial.color = Color.black; burningMaterial.SetFloat("_EnableCutout", 1); burningMaterial.EnableKeyword("CUTOUT");
                burningMaterial.SetFloat("_Cutoff", 0.5f); burningMaterial.SetFloat("_Cull", 0); burningMaterial.SetFloat("_SpecularStrength", 0);
                burningMaterial.SetTexture("_EmTex", burning); burningMaterial.SetColor("_EmColor", BurningColor); burningMaterial.SetFloat("_EmPower", 1);
                burningMaterial.EnableKeyword("_EMISSION");
            }
            Plugin.Log.LogInfo($"ROUK gasoline: ULTRAKILL stain from {atlas.name} and {slick.name}");
            return material;
        }

        // texture through a throwaway render target, so unreadable textures can be read back
        internal static Color32[] Read(Texture t)
        {
            // Going through a render target reads textures whose pixels are not CPU readable. The
            // previously active target is restored before the temporary one is released.
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            RenderTexture old = RenderTexture.active; RenderTexture.active = rt;
            Texture2D copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, false);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0); copy.Apply();
            RenderTexture.active = old; RenderTexture.ReleaseTemporary(rt);
            Color32[] px = copy.GetPixels32(); Object.Destroy(copy);
            return px;
        }

        // the atlas stacked once per variant; pixels whose alpha exceeds their red are dyed with the slick, all others stay transparent
        private static Texture2D Bake(Color32[] atlas, int w, int h, Color32[] slick, int sw, int sh)
        {
            // One atlas-height block per variant, stacked upward, matching the v range Build picks
            // per row.
            Texture2D tex = new Texture2D(w, h * Variants, TextureFormat.RGBA32, false, false) { name = "ROUK Gasoline Stains", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[w * h * Variants];
            for (int v = 0; v < Variants; v++)
            {
                // a noise offset of its own per variant
                float px0 = 13.7f * v + 3.1f, py = 7.3f * v + 11.9f;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color32 a = atlas[y * w + x];
                        float lit = a.r / 255f, burn = a.a / 255f;
                        Color32 o = new Color32(255, 255, 255, 0);
                        // Only pixels whose alpha beats their red by more than 0.01 (about 3 of
                        // 255) become stain, at full opacity. All others are transparent white.
                        if (burn > lit + 0.01f)
                        {
                            // the slick is sampled through noise rather than tiled
                            float tx = Frac(Noise(px0 + (x % h) / (float)h * 2.2f, py + y / (float)h * 2.2f) + Fresnel);
                            float ty = Frac(Noise(px0 + (x % h) / (float)h * 2.2f, py + y / (float)h * 2.2f) * 5f);
                            Color32 s = slick[Mathf.Min(sh - 1, (int)(ty * sh)) * sw + Mathf.Min(sw - 1, (int)(tx * sw))];
                            // Red dyes by its square: red 0.5 adds a quarter of the slick colour
                            // to Base, and red 0 leaves plain Base.
                            float dye = lit * lit;
                            Color c = Base + (Color)(Color32)s * dye;
                            o = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), 255);
                        }
                        px[(v * h + y) * w + x] = o;
                    }
            }
            // makeNoLongerReadable drops the CPU copy once it is uploaded.
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }

        // the same cut as a grainy grey mask; the empty spots stay transparent
        private static Texture2D BakeBurning(Color32[] atlas, int w, int h)
        {
            Texture2D tex = new Texture2D(w, h * Variants, TextureFormat.RGBA32, false, false) { name = "ROUK Gasoline Stains (burning)", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[w * h * Variants];
            for (int v = 0; v < Variants; v++)
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color32 a = atlas[y * w + x];
                        bool burn = a.a / 255f > a.r / 255f + 0.01f;
                        // The grain runs from 204 to 255. The v * 977 offset gives each variant
                        // its own pattern.
                        byte g = (byte)(255 * (0.8f + 0.2f * Hash(x + v * 977, y)));
                        px[(v * h + y) * w + x] = burn ? new Color32(g, g, g, 255) : new Color32(0, 0, 0, 0);
                    }
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }

        // A small value noise of its own.
        private static float Frac(float f) { return f - Mathf.Floor(f); }
        private static float Noise(float x, float y)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep fade (3f² − 2f³), so the noise has no creases at lattice lines.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }
        private static float Hash(int x, int y)
        {
            unchecked
            {
                // unchecked lets the multiplies wrap. The low 16 bits are scaled to 0..1.
                int n = x * 374761393 + y * 668265263;
                n = (n ^ (int)((uint)n >> 13)) * 1274126177;
                return ((n ^ (n >> 16)) & 0xFFFF) / 65535f;
            }
        }

        private class FireOwner : MonoBehaviour
        {
            public V1GasolineSplat owner;
            private void LateUpdate() { if (!owner || !owner.isActiveAndEnabled || owner.fire != gameObject) Destroy(gameObject); } // the splat went, whatever took it
        }
        private static readonly List<V1GasolineSplat> withFire = new List<V1GasolineSplat>(); // splats with a fire burning; FireNear checks those
        private static readonly Color Base = new Color(0.32f, 0f, 0.55f); // dark violet rather than black, so a dim stain is still readable
    }
}
