/*
 * Sizes a spawned explosion to the radius in the effect data and animates its spheres and lights
 * each frame. Start reads the radius and origin from the EffectComponent and divides the radius by
 * the prefab's native size from the size table. It then shakes the camera, spawns and sounds the
 * prefab, and records each active mesh renderer as a Sphere, putting the cached white material on
 * it when one can be made. Update swaps each sphere to its own look after the flash, grows it,
 * fades it past its maximum size and dims the plain lights while any sphere fades. OnDestroy frees
 * the material copies that Apply made.
 */
using System;
using System.Collections.Generic;
using RoR2;
using ROUK.Common;
using ROUK.UkAssets;
using UnityEngine;

namespace ROUK.Visuals
{
    // Spawns an explosion visual scaled to the effect's radius and animates its spheres: they flash
    // white, grow at a fixed rate per step, and fade out once they pass their maximum size.
    public class UkExplosionEffect : MonoBehaviour
    {
        /// <summary>
        /// Asset name passed to UkFx.Template and UkFx.Spawn; if either returns nothing, Start
        /// destroys this object at once.
        /// </summary>
        public string ukPrefab;

        /// <summary>
        /// Divisor in the growth rate: Update adds 0.05 * speed / Step to the local scale per
        /// second, so a speed of 1 grows 6.25 units of local scale a second.
        /// </summary>
        private const float Step = 0.008f;

        // How long the spheres stay white before their own look is shown.
        private const float WhiteTime = 0.1f;

        // Brightening applied to shockwave materials.
        private const float ShockwaveBoost = 2.5f;

        // Growth speed and maximum size of the two explosion spheres, per explosion prefab name.
        private static readonly Dictionary<string, Vector2?[]> sizes = new Dictionary<string, Vector2?[]>
        {
            ["Explosion"] = new Vector2?[] { new Vector2(1f, 6f), new Vector2(2.5f, 8f) },
            ["Explosion Big"] = new Vector2?[] { new Vector2(1f, 13.5f), new Vector2(2.5f, 18f) },
            ["Explosion Super"] = new Vector2?[] { new Vector2(1.75f, 12f), new Vector2(2.5f, 16f) },
            ["Explosion Malicious Railcannon"] = new Vector2?[] { new Vector2(1.5f, 13.5f), new Vector2(4f, 18f) },
            ["Explosion Wave Knuckleblaster"] = new Vector2?[] { null, new Vector2(2.5f, 12f) },
            ["Explosion Hammer Weak"] = new Vector2?[] { null, new Vector2(2.5f, 4f) },
            ["Explosion Rocket Harmless"] = new Vector2?[] { new Vector2(1f, 6f), new Vector2(2.5f, 8f) },
        };

        private static readonly Dictionary<string, float> referenceSize = new Dictionary<string, float>();

        /// <summary>
        /// Per-renderer state built in Start and advanced by Update, one for each mesh renderer
        /// that was enabled and active when the prefab spawned.
        /// </summary>
        private class Sphere
        {
            public Transform t;
            public Renderer r;
            // The material the sphere shows after the white flash, and its faded copy.
            public Material material;
            /// <summary>
            /// Made on first use by Apply as a copy of material, so the alpha writes land on this
            /// renderer's copy only; OnDestroy destroys it.
            /// </summary>
            public Material instance;
            /// <summary>
            /// Full-strength colours captured in Start, boosted for shockwave materials; Apply
            /// scales their alpha, or the whole emission, by the current alpha.
            /// </summary>
            public Color color, emission, tint;
            /// <summary>
            /// Whether the shown material has _EmissionColor or _TintColor; Apply writes those
            /// properties only when the flag is true.
            /// </summary>
            public bool hasEmission, hasTint;
            // World size per unit of local scale, measured off the mesh.
            public float unitSize;
            // Growth per step, and the size at which fading starts.
            public float speed;
            public float maxSize;
            /// <summary>
            /// Set once, when the sphere first passes maxSize, and never cleared.
            /// </summary>
            public bool fading;
            /// <summary>
            /// Drops by 2 per second once fading, so a sphere is switched off about half a second
            /// after passing maxSize.
            /// </summary>
            public float alpha = 1f;
            // Shown with the white material until WhiteTime has passed.
            public bool white = true;
        }

        /// <summary>
        /// Stays null until Start gets past both spawn checks; Update, OnDestroy and DebugState
        /// return early while it is null.
        /// </summary>
        private Sphere[] spheres;
        /// <summary>
        /// Lights without UkScaleNFade get a range based on the radius in Start and are dimmed by
        /// Update.
        /// </summary>
        private Light[] lights;
        /// <summary>
        /// Seconds since the first Update, compared against WhiteTime.
        /// </summary>
        private float age;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Shared by every explosion and never destroyed here; White fills it on its first success.
        /// </summary>
        private static Material whiteMaterial;
        /// <summary>
        /// The spawned prefab, read by DebugState; debugLast holds the latest instance that passed
        /// the spawn checks.
        /// </summary>
        internal GameObject debugVisual;
        internal static UkExplosionEffect debugLast;

        // The white material the spheres flash with, loaded once.
        private static Material White()
        {
            // Unity's bool test on objects treats a destroyed material as missing, so a destroyed
            // cache is rebuilt.
            if (whiteMaterial)
                return whiteMaterial;

            Material blank = null;
            // A failed load is logged at debug level and falls through to the built-in shader
            // below.
            try
            {
                blank = UkAssetLoader.Load<Material>("Assets/Materials/Dev/Basic Color - White Unlit.mat");
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("ROUK explosions: no blank material: " + e.Message);
            }

            // The loaded material is used only when its shader runs on this platform; render queue
            // 2501 puts the copy above 2500, the range Unity sorts as transparent.
            if (blank && blank.shader && blank.shader.isSupported)
            {
                whiteMaterial = new Material(blank) { renderQueue = 2501 };
                return whiteMaterial;
            }

            // If this shader is also missing, null is returned and nothing is cached, so the next
            // call tries again.
            Shader shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            if (!shader)
                return null;

            whiteMaterial = new Material(shader) { name = "ROUK_ExplosionWhite", mainTexture = Texture2D.whiteTexture };
            // This legacy particle shader doubles its tint, so 0.5 in each channel shows the white
            // texture at full strength.
            whiteMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return whiteMaterial;
        }

        /// <summary>
        /// Runs once; when the template or the spawn is missing it destroys this object and leaves
        /// spheres null.
        /// </summary>
        void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            // Falls back to a radius of 6 when there is no effect data or its scale is not
            // positive.
            float radius = ec && ec.effectData != null && ec.effectData.scale > 0f ? ec.effectData.scale : 6f;
            Vector3 origin = ec && ec.effectData != null ? ec.effectData.origin : transform.position;

            GameObject template = UkFx.Template(ukPrefab, false);
            if (!template)
            {
                Destroy(gameObject);
                return;
            }

            sizes.TryGetValue(template.name, out Vector2?[] size);
            // Native radius: the first sphere's maximum size, else the second's, else 6.
            // "Explosion Wave Knuckleblaster" has a null first entry, so its native radius is 12;
            // an unlisted name gives 6.
            float native = size == null ? 6f : (size[0] ?? size[1] ?? new Vector2(1f, 6f)).y;

            // The shake uses the native size, not the requested radius; template names containing
            // Harmless pass true.
            V1CameraShake.FromExplosion(origin, native, template.name.Contains("Harmless"));

            // With radius 12 and "Explosion Big" (native 13.5), the prefab spawns at a scale of
            // about 0.89.
            float scale = radius / native;
            GameObject prefab = UkFx.Spawn(ukPrefab, origin, Quaternion.identity, scale, 4f, null, false);
            if (!prefab)
            {
                Destroy(gameObject);
                return;
            }
            debugVisual = prefab;
            debugLast = this;

            // Plays the prefab's own clip at its volume and pitch when it has one, else the named
            // fallback sound.
            AudioSource source = prefab.GetComponent<AudioSource>();
            if (source && source.clip)
                V1Sound.PlayClip(source.clip, origin, source.volume, source.pitch, false);
            else
                V1Sound.Play("ROUK_Explosion", prefab, 1f, 1f, false);

            List<Sphere> list = new List<Sphere>();
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled or inactive renderers are left out entirely, so they never grow, flash
                // or fade.
                if (!mr.enabled || !mr.gameObject.activeInHierarchy)
                    continue;

                // Only renderers with these two exact names map to table entries 0 and 1; any
                // other renderer grows at speed 1 up to the native size.
                int index = mr.name == "Sphere_8" ? 0 : mr.name == "Sphere_8 (1)" ? 1 : -1;
                Vector2 growth = size != null && index >= 0 && size[index].HasValue ? size[index].Value : new Vector2(1f, native);
                MeshFilter filter = mr.GetComponent<MeshFilter>();
                // Half-width of the mesh on x, floored at 0.01; without a mesh it is 0.5, the
                // half-width of a unit sphere.
                float extent = filter && filter.sharedMesh ? Mathf.Max(filter.sharedMesh.bounds.extents.x, 0.01f) : 0.5f;
                float parentScale = mr.transform.parent ? mr.transform.parent.lossyScale.x : 1f;

                // unitSize divides out the spawn scale, so localScale.x * unitSize is measured in
                // the prefab's unscaled units, like maxSize. Example: extent 0.5 under a parent of
                // lossy scale 0.89 with scale 0.89 gives 0.5, so a maxSize of 18 is passed at
                // local scale 36.
                Sphere s = new Sphere
                {
                    t = mr.transform,
                    r = mr,
                    material = mr.sharedMaterial,
                    unitSize = extent * parentScale / Mathf.Max(scale, 0.0001f),
                    speed = growth.x,
                    maxSize = growth.y
                };

                Material m = s.material;
                // A transparent material on this shader is replaced by whatever
                // UkFx.UkLookMaterial returns, or kept when that returns nothing.
                if (m && m.shader && m.shader.name == "ULTRAKILL/Master" && m.IsKeywordEnabled("TRANSPARENCY"))
                {
                    Material look = UkFx.UkLookMaterial(m);
                    if (look)
                        s.material = m = look;
                }

                // Replaced by an additive particle material in the mixed colour and glow.
                if (m && m.shader && m.shader.name == "Particles/Standard Surface")
                {
                    Shader additive = UkFx.BuiltinShader("Legacy Shaders/Particles/Additive");
                    if (additive)
                    {
                        Color baseColor = m.HasProperty("_Color") ? m.color : Color.white;
                        Color glow = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
                        // Average of the base colour and the glow: base (1, 0.5, 0) with glow (1,
                        // 1, 0) gives (1, 0.75, 0). Each channel is capped at 1 and alpha is set
                        // to 1 below.
                        Color mixed = (baseColor + glow) * 0.5f;
                        Material clone = new Material(additive) { name = "ROUK " + m.name, mainTexture = Texture2D.whiteTexture };
                        clone.SetColor("_TintColor", new Color(Mathf.Min(mixed.r, 1f), Mathf.Min(mixed.g, 1f), Mathf.Min(mixed.b, 1f), 1f));
                        s.material = m = clone;
                    }
                }

                // Read after any swap, so the stored colours belong to the material that will
                // actually be shown.
                s.color = m && m.HasProperty("_Color") ? m.color : Color.white;
                s.hasEmission = m && m.HasProperty("_EmissionColor");
                s.hasTint = m && m.HasProperty("_TintColor");
                s.tint = s.hasTint ? m.GetColor("_TintColor") : Color.white;
                s.emission = s.hasEmission ? m.GetColor("_EmissionColor") : Color.black;

                // Matched by name: colour, emission and tint RGB are multiplied by 2.5 and alpha
                // is left unchanged, so a tint channel of 0.4 becomes 1.0.
                if (m && m.name.StartsWith("ExplosionShockwave"))
                {
                    s.color = new Color(s.color.r * ShockwaveBoost, s.color.g * ShockwaveBoost, s.color.b * ShockwaveBoost, s.color.a);
                    s.emission *= ShockwaveBoost;
                    s.tint = new Color(s.tint.r * ShockwaveBoost, s.tint.g * ShockwaveBoost, s.tint.b * ShockwaveBoost, s.tint.a);
                }

                // With a white material the renderer shows it until Update swaps it out after
                // WhiteTime; without one the sphere skips the flash and gets its own copy straight
                // away.
                Material white = White();
                if (white)
                    mr.sharedMaterial = white;
                else
                {
                    s.white = false;
                    Apply(s);
                }
                list.Add(s);
            }
            spheres = list.ToArray();

            // Lights driven by UkScaleNFade keep their authored range multiplied by the spawn
            // scale; the others get twice the radius, for example 24 for radius 12.
            lights = prefab.GetComponentsInChildren<Light>();
            foreach (Light light in lights)
            {
                if (!light.GetComponent<UkScaleNFade>())
                    light.range = radius * 2f;
                else
                    light.range *= scale;
            }

            // The animation ends when this object is destroyed after 4 seconds, whatever state the
            // spheres are in.
            Destroy(gameObject, 4f);
        }

        // Writes the sphere's colours at its current alpha into its own copy of the material.
        private void Apply(Sphere s)
        {
            // The copy is made and assigned to the renderer on the first call; later calls only
            // rewrite its values.
            if (!s.instance)
            {
                s.instance = new Material(s.material) { name = s.material ? s.material.name + " (fading)" : "fading" };
                s.r.sharedMaterial = s.instance;
            }

            // Update can push alpha below 0, so it is clamped. At alpha 0.4, a tint alpha of 0.5
            // becomes 0.2 and emission is scaled to 40%.
            float a = Mathf.Clamp01(s.alpha);
            Material m = s.instance;

            Color c = s.color;
            c.a *= a;
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", c);

            if (s.hasTint)
            {
                Color tint = s.tint;
                tint.a *= a;
                m.SetColor("_TintColor", tint);
            }

            if (s.hasEmission)
                m.SetColor("_EmissionColor", s.emission * a);

            // A material with an _Opacity float gets the clamped alpha directly.
            if (m.HasProperty("_Opacity"))
                m.SetFloat("_Opacity", a);
        }

        /// <summary>
        /// Gives one line per live sphere (size in native units against maxSize, fade state, alpha,
        /// shader), then one per UkScaleNFade under the prefab, all joined by commas; returns
        /// "none" before Start builds the spheres.
        /// </summary>
        internal string DebugState()
        {
            if (spheres == null)
                return "none";

            List<string> parts = new List<string>();
            foreach (Sphere s in spheres)
            {
                if (!s.t)
                    continue;
                string shader = s.r && s.r.sharedMaterial && s.r.sharedMaterial.shader ? s.r.sharedMaterial.shader.name : "?";
                parts.Add(string.Format("{0} on {1} size {2:F1}/{3:F0} fading {4} a {5:F2} [{6}]",
                    s.t.name, s.t.gameObject.activeSelf, s.t.localScale.x * s.unitSize, s.maxSize, s.fading, s.alpha, shader));
            }

            if (debugVisual)
            {
                foreach (UkScaleNFade fade in debugVisual.GetComponentsInChildren<UkScaleNFade>(true))
                {
                    SpriteRenderer sprite = fade.GetComponent<SpriteRenderer>();
                    Light light = fade.GetComponent<Light>();
                    parts.Add(fade.name + " " + (sprite
                        ? string.Format("sprite a {0:F2} shown {1}", sprite.color.a, sprite.enabled && sprite.gameObject.activeInHierarchy)
                        : light ? string.Format("light range {0:F1}", light.range) : ""));
                }
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Destroys only the per-sphere copies made by Apply.
        /// </summary>
        void OnDestroy()
        {
            if (spheres == null)
                return;

            foreach (Sphere s in spheres)
            {
                if (s.instance)
                    Destroy(s.instance);
            }
        }

        void Update()
        {
            if (spheres == null)
                return;

            float frame = Time.deltaTime;
            age += frame;

            bool anyFading = false;
            foreach (Sphere s in spheres)
            {
                if (!s.t || !s.t.gameObject.activeSelf)
                    continue;

                // The swap happens on the first frame where age exceeds 0.1 s; Apply then builds
                // the copy at the current alpha.
                if (s.white && age > WhiteTime)
                {
                    s.white = false;
                    s.r.sharedMaterial = s.instance ? s.instance : s.material;
                    Apply(s);
                }

                // Growth is scaled by frame time: a speed of 2.5 adds 0.05 * 2.5 / 0.008 = 15.625
                // local scale per second.
                s.t.localScale += Vector3.one * (0.05f * s.speed / Step * frame);

                // Once a sphere passes maxSize it keeps growing while it fades, at a quarter of
                // its speed.
                if (!s.fading && s.t.localScale.x * s.unitSize > s.maxSize)
                {
                    s.fading = true;
                    s.speed /= 4f;
                }

                if (!s.fading)
                    continue;

                anyFading = true;
                // Alpha falls by 2 per second, reaching 0 about half a second after fading starts.
                s.alpha -= 2f * frame;
                if (s.alpha <= 0f)
                {
                    // Keep the fading children alive when the sphere itself is switched off.
                    foreach (UkScaleNFade child in s.t.GetComponentsInChildren<UkScaleNFade>())
                    {
                        // GetComponentsInChildren includes the sphere's own component, so it is
                        // skipped; passing true to SetParent keeps each child's world pose.
                        if (child.transform != s.t)
                            child.transform.SetParent(s.t.parent, true);
                    }
                    // Once it is inactive, the check at the top of the loop skips this sphere from
                    // then on.
                    s.t.gameObject.SetActive(false);
                }
                else if (!s.white)
                    Apply(s);
            }

            // Lights dim only on frames where at least one sphere is fading.
            if (!anyFading)
                return;

            foreach (Light light in lights)
            {
                // Plain lights lose 65 intensity per second, so intensity 20 reaches 0 in about
                // 0.31 s; lights with UkScaleNFade are left to that component.
                if (light && !light.GetComponent<UkScaleNFade>())
                    light.intensity = Mathf.Max(0f, light.intensity - 65f * frame);
            }
        }
    }
}
