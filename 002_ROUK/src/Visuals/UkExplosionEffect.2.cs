/*
 * Plays a configured explosion prefab at the effect's origin, sized from the effect's scale, and
 * animates its sphere meshes directly. Start looks up the template and derives a normalize factor
 * from the per-prefab size table. It then spawns the visual, plays its sound, and records each
 * visible mesh renderer as a Sphere with its original colors before swapping in a shared white
 * material. Update grows every sphere at its own speed, restores the sphere's material after the
 * white flash, and fades the sphere once it passes its end size. The lights dim while any sphere
 * fades, and the component destroys itself after four seconds.
 */
using System;
using System.Collections.Generic;
using ROUK.UkAssets;
using ROUK.Common;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// UltraKill explosion effect: the prefab is spawned at the EffectData origin, normalized
    /// from its authored size to RoR2.EffectData.scale, and its spheres flash white, grow
    /// to their set sizes and fade out.
    /// </summary>
    public class UkExplosionEffect : MonoBehaviour
    {
        /// <summary>
        /// Divisor in the growth rate: each second a sphere's local scale grows by 0.05 * speed /
        /// Step, which is 6.25 local units per unit of speed.
        /// </summary>
        private const float Step = 0.008f;
        /// <summary>
        /// Seconds a sphere shows the white material before its own material is restored.
        /// </summary>
        private const float WhiteTime = 0.1f;
        /// <summary>
        /// Multiplies the RGB of shockwave colors and emission; alpha is left unchanged.
        /// </summary>
        private const float ShockwaveBoost = 2.5f;

        public string ukPrefab;

        // Per prefab: { Sphere_8, Sphere_8 (1) } as (growth speed, end size); null = not set.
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

        /// <summary>
        /// Built once and shared by every instance; see White.
        /// </summary>
        private static Material whiteMaterial;
        private static readonly Dictionary<string, float> referenceSize = new Dictionary<string, float>();

        /// <summary>
        /// Per-renderer animation state collected in Start and advanced in Update.
        /// </summary>
        private class Sphere
        {
            public Transform t;
            public Renderer r;
            public Material material;
            public Color color;
            public Color emission;
            public bool hasEmission;
            public float unitSize; // world size of one local unit (mesh radius * parent lossy scale)
            public float speed;
            public float maxSize;
            /// <summary>
            /// Set once the sphere passes maxSize; from then on its alpha drops and its growth is
            /// quartered.
            /// </summary>
            public bool fading;
            public float alpha = 1f;
            /// <summary>
            /// True while the shared white material is on the renderer; colors are not applied
            /// until it is cleared.
            /// </summary>
            public bool white = true;
        }

        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Sphere[] spheres;
        private Light[] lights;
        private float age;

        /// <summary>
        /// Returns the cached white material, building it on first use, or null when neither source
        /// works; Start treats null as having no white phase.
        /// </summary>
        private static Material White()
        {
            if (whiteMaterial)
                return whiteMaterial;
            // Clone the blank white unlit material when present; the legacy
            // alpha-blended particle shader otherwise.
            Material blank = null;
            try
            {
                blank = UkAssetLoader.Load<Material>("Assets/Materials/Dev/Basic Color - White Unlit.mat");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("ROUK explosions: no blank material: " + ex.Message);
            }
            if (blank && blank.shader && blank.shader.isSupported)
            {
                // Only the clone is changed; queue 2501 draws it just after Unity's opaque
                // geometry range, which ends at 2500.
                whiteMaterial = new Material(blank) { renderQueue = 2501 };
                return whiteMaterial;
            }
            // Used when the asset is missing or its shader cannot run on this platform.
            Shader shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            if (!shader)
                return null;
            whiteMaterial = new Material(shader)
            {
                name = "ROUK_ExplosionWhite",
                mainTexture = Texture2D.whiteTexture,
            };
            whiteMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return whiteMaterial;
        }

        private void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            // Falls back to a world size of 6 when there is no effect data or its scale is not
            // positive.
            float worldScale = ec && ec.effectData != null && ec.effectData.scale > 0f ? ec.effectData.scale : 6f;
            Vector3 origin = ec && ec.effectData != null ? ec.effectData.origin : transform.position;

            GameObject template = UkFx.Template(ukPrefab);
            if (!template)
            {
                Destroy(gameObject);
                return;
            }
            // Normalize to this prefab's authored size, then drive size from worldScale.
            sizes.TryGetValue(template.name, out Vector2?[] overrides);
            // The authored size is the end size of the first set slot, else 6. For "Explosion"
            // that is 6, so a scale of 12 gives normalize 2; for "Explosion Wave Knuckleblaster"
            // slot 0 is null and slot 1 gives 12.
            float authoredOverride = overrides != null ? (overrides[0] ?? overrides[1] ?? new Vector2(1f, 6f)).y : 6f;
            float normalize = worldScale / authoredOverride;

            GameObject visual = UkFx.Spawn(ukPrefab, origin, Quaternion.identity,
                normalize, duration: 4f);
            if (!visual)
            {
                Destroy(gameObject);
                return;
            }
            // Prefers the prefab's own clip, played at the origin with its volume and pitch, over
            // the named fallback sound.
            AudioSource select = visual.GetComponent<AudioSource>();
            if (select && select.clip)
                V1Sound.PlayClip(select.clip, origin, select.volume, select.pitch);
            else
                V1Sound.Play("ROUK_Explosion", visual);

            var list = new List<Sphere>();
            foreach (MeshRenderer mr in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Hidden renderers are not tracked, so they are never grown, recolored or faded.
                if (!mr.enabled || !mr.gameObject.activeInHierarchy)
                    continue;
                // Only these two names map to the table's slots; any other mesh gets speed 1 and
                // the authored size as its end size.
                int index = mr.name == "Sphere_8" ? 0 : mr.name == "Sphere_8 (1)" ? 1 : -1;
                Vector2 set = overrides != null && index >= 0 && overrides[index] is Vector2 authored ? authored : new Vector2(1f, authoredOverride);
                MeshFilter filter = mr.GetComponent<MeshFilter>();
                // Half the mesh width in local units, floored at 0.01; 0.5 when there is no mesh.
                float radius = filter && filter.sharedMesh ? Mathf.Max(filter.sharedMesh.bounds.extents.x, 0.01f) : 0.5f;
                float parentScale = mr.transform.parent ? mr.transform.parent.lossyScale.x : 1f;
                var s = new Sphere
                {
                    t = mr.transform,
                    r = mr,
                    material = mr.sharedMaterial,
                    unitSize = radius * parentScale / Mathf.Max(normalize, 0.0001f),
                    speed = set.x,
                    maxSize = set.y,
                };
                // Capture the prefab's authored material state before entering the white phase.
                Material m = s.material;
                // Read before the white material replaces it below, since Apply later needs these
                // values.
                s.color = m && m.HasProperty("_Color") ? m.color : Color.white;
                s.hasEmission = m && m.HasProperty("_EmissionColor");
                s.emission = s.hasEmission ? m.GetColor("_EmissionColor") : Color.black;
                // Shockwave materials are brightened.
                if (m && m.name.StartsWith("ExplosionShockwave"))
                {
                    s.color = new Color(s.color.r * ShockwaveBoost, s.color.g * ShockwaveBoost, s.color.b * ShockwaveBoost, s.color.a);
                    s.emission *= ShockwaveBoost;
                }
                // With a white material the sphere starts white; without one it keeps its own
                // material and is tinted at once.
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

            lights = visual.GetComponentsInChildren<Light>();
            foreach (Light l in lights)
            {
                if (!l.GetComponent<UkScaleNFade>())
                    l.range = worldScale * 2f; // lights without their own fade get a range from the world scale
                else
                    l.range *= normalize; // self-fading lights keep their authored range, rescaled
            }
            Destroy(gameObject, 4f);
        }

        private void Apply(Sphere s)
        {
            // Reading the block first keeps any other properties already set on the renderer.
            s.r.GetPropertyBlock(block);
            Color tint = s.color;
            // Clamped because alpha drops below zero in the frame the sphere is hidden.
            tint.a *= Mathf.Clamp01(s.alpha);
            block.SetColor("_Color", tint);
            if (s.hasEmission)
                block.SetColor("_EmissionColor", s.emission);
            // Shaders with an opacity property use it as well.
            block.SetFloat("_Opacity", Mathf.Clamp01(s.alpha));
            s.r.SetPropertyBlock(block);
        }

        private void Update()
        {
            if (spheres == null)
                return;
            float dt = Time.deltaTime;
            age += dt;
            bool anyFading = false;
            foreach (Sphere s in spheres)
            {
                // Skips spheres whose object is gone or was deactivated after fading out.
                if (!s.t || !s.t.gameObject.activeSelf)
                    continue;
                // White flash for the first beat, then the prefab's own colors.
                if (s.white && age > WhiteTime)
                {
                    s.white = false;
                    s.r.sharedMaterial = s.material;
                    Apply(s);
                }
                // Grow by the fixed step, scaled to the frame time.
                s.t.localScale += Vector3.one * (0.05f * s.speed / Step * dt);
                if (!s.fading && s.t.localScale.x * s.unitSize > s.maxSize)
                {
                    s.fading = true;
                    s.speed /= 4f;
                }
                if (s.fading)
                {
                    anyFading = true;
                    // Alpha goes from 1 to 0 in half a second, and then the sphere is deactivated.
                    s.alpha -= 2f * dt;
                    if (s.alpha <= 0f)
                        s.t.gameObject.SetActive(false);
                    else if (!s.white)
                        Apply(s);
                }
            }
            // Lights keep full intensity until some active sphere is fading.
            if (!anyFading)
                return;
            foreach (Light l in lights)
            {
                // Lights with their own UkScaleNFade are left alone; the others lose 65 intensity
                // per second, floored at zero.
                if (l && !l.GetComponent<UkScaleNFade>())
                    l.intensity = Mathf.Max(0f, l.intensity - 65f * dt);
            }
        }
    }
}
