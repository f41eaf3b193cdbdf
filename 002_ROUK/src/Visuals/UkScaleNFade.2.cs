/*
 * Animates named parts of known explosion and effect prefabs. Setup runs on a template: it looks
 * up the template's exact name, finds each listed child by path, adds a configured component, and
 * optionally activates that child. The settings live in public fields, so they are copied into
 * every instance spawned from the template. Each frame an instance grows its scale linearly and
 * lowers a sprite's alpha or a light's range. Once alpha or range reaches zero, it destroys its
 * own GameObject. Glow sprites also turn toward the main camera.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Scales and fades ring and glow sprites and fades lights of known effect prefabs over frame time.
// Prefabs are matched by name and their parts found by transform path.
namespace ROUK.Visuals
{
    public class UkScaleNFade : MonoBehaviour
    {
        public bool scale;
        public bool fade;
        public bool light;
        /// <summary>
        /// Added to each axis of localScale per second.
        /// </summary>
        public float scaleSpeed;
        /// <summary>
        /// Alpha lost per second for sprites, or range lost per second for lights before the range
        /// correction in Start.
        /// </summary>
        public float fadeSpeed;
        public bool faceCamera;
        /// <summary>
        /// Light range on the template; zero when the template part had no light.
        /// </summary>
        public float ukRange;

        private struct Entry
        {
            public string path;
            public float scaleSpeed, fadeSpeed;
            public bool light, faceCamera, activate;
        }

        // per prefab name: the transforms to animate with their scale and fade rates
        private static readonly Dictionary<string, Entry[]> prefabs = new Dictionary<string, Entry[]>
        {
            ["Explosion"] = new[]
            {
                Glow("Sphere_8/Glow"),
                Ring("Shockwave", 50f, 2.5f, true),
                Ring("Shockwave (1)", 15f, 1.5f, true),
            },
            ["Explosion Big"] = new[]
            {
                Glow("Sphere_8/Glow"),
                Ring("Shockwave", 75f, 1f, true),
            },
            ["Explosion Super"] = new[]
            {
                Glow("Sphere_8/Glow"),
                Ring("Shockwave", 50f, 2.5f, true), Ring("Shockwave/Shockwave (3)", 50f, 2.5f, true), Ring("Shockwave/Shockwave (4)", 50f, 2.5f, true),
                Ring("Shockwave (1)", 70f, 2.5f, true), Ring("Shockwave (1)/Shockwave (5)", 70f, 2.5f, true), Ring("Shockwave (1)/Shockwave (6)", 70f, 2.5f, true),
                Ring("Shockwave (2)", 30f, 2.5f, true), Ring("Shockwave (2)/Shockwave (7)", 30f, 2.5f, true), Ring("Shockwave (2)/Shockwave (8)", 30f, 2.5f, true),
            },
            ["Explosion Malicious Railcannon"] = new[]
            {
                Glow("Sphere_8/Glow"),
                Ring("Shockwave", 75f, 1f, true),
            },
            ["Explosion Wave Knuckleblaster"] = new[]
            {
                Ring("Shockwave", 50f, 1f, false),
                LightFade("Light", 80f),
            },
            ["Explosion Hammer Weak"] = new[]
            {
                Ring("Shockwave", 50f, 1f, false),
                LightFade("Light", 80f),
            },
            ["Explosion Rocket Harmless"] = new[]
            {
                Ring("Shockwave", 50f, 2.5f, true),
            },
            ["DustBig"] = new[]
            {
                Ring("Shockwave", 50f, 0.5f, false),
            },
            ["SuperLaserHitParticle"] = new[]
            {
                LightFade("Point Light", 200f),
            },
        };

        /// <summary>
        /// Growing, fading sprite ring. activate switches on a child that the prefab ships
        /// disabled.
        /// </summary>
        private static Entry Ring(string path, float scaleSpeed, float fadeSpeed, bool activate = false) => new Entry { path = path, scaleSpeed = scaleSpeed, fadeSpeed = fadeSpeed, activate = activate };

        /// <summary>
        /// Camera-facing sprite that doesn't scale and fades at 1 per second, so a fully opaque
        /// glow lasts about a second.
        /// </summary>
        private static Entry Glow(string path) => new Entry { path = path, fadeSpeed = 1f, faceCamera = true, activate = true };

        /// <summary>
        /// Fades only a light's range; no scaling or camera facing.
        /// </summary>
        private static Entry LightFade(string path, float fadeSpeed) => new Entry { path = path, fadeSpeed = fadeSpeed, light = true };

        public static void Setup(GameObject template)
        {
            // Names not in the table get no components at all.
            if (!template || !prefabs.TryGetValue(template.name, out Entry[] entries)) return;
            foreach (Entry e in entries)
            {
                Transform t = template.transform.Find(e.path);
                if (!t) { Plugin.Log.LogDebug($"UkScaleNFade: {template.name} has no {e.path}"); continue; }
                var spec = t.gameObject.AddComponent<UkScaleNFade>();
                // Fading is always enabled; scaling only when a nonzero rate is given.
                spec.scale = e.scaleSpeed != 0f;
                spec.scaleSpeed = e.scaleSpeed;
                spec.fade = true;
                spec.fadeSpeed = e.fadeSpeed;
                spec.light = e.light;
                spec.faceCamera = e.faceCamera;
                var lt = t.GetComponent<Light>();
                if (lt) spec.ukRange = lt.range; // the template's range, so the fade rate scales with a spawned light's range
                if (e.activate) t.gameObject.SetActive(true);
            }
        }

        private SpriteRenderer sr;
        private Light lght;
        private Vector3 scaleAmt;
        private float lightFade;

        private void Start()
        {
            sr = GetComponent<SpriteRenderer>();
            lght = GetComponent<Light>();
            scaleAmt = transform.localScale;
            // The fade rate scales with the spawned light's range relative to the template's. With
            // fadeSpeed 80, template range 10 and spawned range 20, the rate is 160 per second, so
            // both lights run out after 0.125 s.
            lightFade = fadeSpeed * ((lght && ukRange > 0f) ? lght.range / ukRange : 1f);
        }

        private void Update()
        {
            float dt = Time.deltaTime; // frame time
            if (scale)
            {
                // Linear growth: a scale of 1 with speed 50 reaches 6 after 0.1 s.
                scaleAmt += Vector3.one * dt * scaleSpeed;
                transform.localScale = scaleAmt;
            }
            if (!fade) return;
            if (light)
            {
                if (!lght) return;
                // Range is clamped at zero; destruction happens on the following frame and removes
                // only this part, not the whole effect.
                if (lght.range <= 0f) { Destroy(gameObject); return; }
                lght.range = Mathf.Max(0f, lght.range - lightFade * dt);
            }
            else if (sr)
            {
                Color c = sr.color;
                // The last step can push alpha below zero; the part is destroyed on the next
                // frame.
                if (c.a <= 0f) { Destroy(gameObject); return; }
                c.a -= fadeSpeed * dt;
                sr.color = c;
            }
        }

        private void LateUpdate()
        {
            if (!faceCamera) return;
            Camera cam = Camera.main;
            // Points the part's forward axis from the camera toward it; without a main camera the
            // rotation is left as it is.
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
