/*
 * Drives per-piece fade, grow and face-camera effects on spawned effect objects, and destroys each
 * piece once its sprite alpha or light range reaches zero. Setup runs on a named template before
 * it is cloned: it looks the name up in a fixed table and adds either a UkSpriteController or a
 * configured UkScaleNFade to each listed child. Each UkScaleNFade then reads its SpriteRenderer
 * and Light in Start and changes them every frame in Update. LateUpdate turns the object toward
 * the camera after that frame's movement.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROUK.Visuals;

/// <summary>
/// Generic scale'n'fade driver added per effect piece: rings grow and fade,
/// flashes just fade, glows face the camera, lights die out.
/// </summary>
public class UkScaleNFade : MonoBehaviour
{
    public bool scale;
    public bool fade;
    /// <summary>
    /// When set, Update fades the Light's range instead of the sprite's alpha, and does nothing if
    /// there is no Light.
    /// </summary>
    public bool light;
    public float scaleSpeed;
    public float fadeSpeed;
    public bool faceCamera;
    /// <summary>
    /// Light range recorded on the template by Setup, and the reference for rescaling fadeSpeed in
    /// Start.
    /// </summary>
    public float ukRange;

    SpriteRenderer sr;
    Light lght;
    /// <summary>
    /// Running scale; it starts from the initial localScale, so growth adds to the authored size.
    /// </summary>
    Vector3 scaleAmt;
    /// <summary>
    /// Range lost per second. Example: fadeSpeed 80, ukRange 10, live range 20 gives 160 per
    /// second, which is still 0.125 s to dark.
    /// </summary>
    float lightFade;

    void Start()
    {
        sr = GetComponent<SpriteRenderer>();
        lght = GetComponent<Light>();
        scaleAmt = transform.localScale;
        // fadeSpeed is rescaled to this light's range relative to the
        // recorded range — same seconds to go dark.
        lightFade = fadeSpeed * ((lght && ukRange > 0) ? lght.range / ukRange : 1f);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (scale)
        {
            // Every axis grows by the same amount. A Ring with scaleSpeed 50 adds 50 to each axis
            // per second.
            scaleAmt += Vector3.one * dt * scaleSpeed;
            transform.localScale = scaleAmt;
        }
        // Scaling still runs when fade is off; only the fade and destroy steps are skipped.
        if (!fade) return;
        if (light)
        {
            if (!lght) return;
            // The check comes before the subtraction, so the object is destroyed on the frame
            // after the range hits zero. For a LightFade on the template root (path ""), the whole
            // effect object goes.
            if (lght.range <= 0)
            {
                // Destroyed once dark.
                Destroy(gameObject);
                return;
            }
            // Clamped at zero so that the next frame's range <= 0 check is reached exactly.
            lght.range = Mathf.Max(0f, lght.range - lightFade * dt);
        }
        else if (sr)
        {
            var c = sr.color;
            if (c.a <= 0)
            {
                Destroy(gameObject);
                return;
            }
            // Alpha drops by fadeSpeed per second. From 1 at fadeSpeed 2.5, it reaches zero after
            // 0.4 s and is destroyed on the following frame.
            c.a -= fadeSpeed * dt;
            sr.color = c;
        }
    }

    void LateUpdate()
    {
        // Runs after every Update, so the facing uses this frame's final position. The forward
        // axis points along the line from the camera to the object.
        if (!faceCamera) return;
        var cam = Camera.main;
        if (cam)
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
    }

    // Numbers per child.
    struct Entry
    {
        public string path;
        public float scaleSpeed;    // > 0 makes it grow
        public float fadeSpeed;     // by alpha on sprites, by range on lights
        public bool light;
        public bool faceCamera;
        /// <summary>
        /// Forces the child active in Setup, for pieces that are inactive on the template.
        /// </summary>
        public bool activate;
        public bool sprite;         // gets a UkSpriteController instead
        public float shrinkSpeed;   // UkSpriteController's shrink rate
    }

    /// <summary>
    /// Flash pieces use the same rate for alpha fade and shrink.
    /// </summary>
    static Entry Flash(string path, float speed)
        => new() { path = path, fadeSpeed = speed, shrinkSpeed = speed, sprite = true };
    static Entry Ring(string path, float scaleSpeed, float fadeSpeed, bool activate = false)
        => new() { path = path, scaleSpeed = scaleSpeed, fadeSpeed = fadeSpeed, activate = activate };
    /// <summary>
    /// Glows never scale, because their scaleSpeed is 0. They fade at 1 alpha per second and face
    /// the camera.
    /// </summary>
    static Entry Glow(string path)
        => new() { path = path, fadeSpeed = 1f, faceCamera = true, activate = true };

    static Entry LightFade(string path, float fadeSpeed)
        => new() { path = path, fadeSpeed = fadeSpeed, light = true };

    /// <summary>
    /// Keyed by exact template name. Each path is relative to the template's root, and "" means the
    /// root itself.
    /// </summary>
    static readonly Dictionary<string, Entry[]> prefabs = new()
    {
        // Explosions.
        ["Explosion"] = new[] { Glow("Sphere_8/Glow"), Ring("Shockwave", 50f, 2.5f, true),
            Ring("Shockwave (1)", 15f, 1.5f, true) },
        ["Explosion Big"] = new[] { Glow("Sphere_8/Glow"), Ring("Shockwave", 75f, 1f, true) },
        ["Explosion Super"] = new[] { Glow("Sphere_8/Glow"),
            Ring("Shockwave", 50f, 2.5f, true), Ring("Shockwave/Shockwave (3)", 50f, 2.5f, true),
            Ring("Shockwave/Shockwave (4)", 50f, 2.5f, true), Ring("Shockwave (1)", 70f, 2.5f, true),
            Ring("Shockwave (1)/Shockwave (5)", 70f, 2.5f, true), Ring("Shockwave (1)/Shockwave (6)", 70f, 2.5f, true),
            Ring("Shockwave (2)", 30f, 2.5f, true), Ring("Shockwave (2)/Shockwave (7)", 30f, 2.5f, true),
            Ring("Shockwave (2)/Shockwave (8)", 30f, 2.5f, true) },
        ["Explosion Malicious Railcannon"] = new[] { Glow("Sphere_8/Glow"),
            Ring("Shockwave", 75f, 1f, true) },
        ["Explosion Wave Knuckleblaster"] = new[] { Ring("Shockwave", 50f, 1f),
            LightFade("Light", 80f) },
        ["Explosion Hammer Weak"] = new[] { Ring("Shockwave", 50f, 1f),
            LightFade("Light", 80f) },
        ["Explosion Rocket Harmless"] = new[] { Ring("Shockwave", 50f, 2.5f, true) },
        ["DustBig"] = new[] { Ring("Shockwave", 50f, 0.5f) },
        ["SuperLaserHitParticle"] = new[] { LightFade("Point Light", 200f) },

        // Muzzle and hit flashes.
        ["ShotgunMuzzleFlash"] = new[] { LightFade("", 80f), Flash("MuzzleFlash/muzzleflash", 7.5f) },
        ["NailgunMuzzleFlash"] = new[] { LightFade("", 200f), Flash("MuzzleFlash/muzzleflash", 37.5f) },
        ["NailgunMuzzleFlash 2"] = new[] { LightFade("", 75f), Flash("MuzzleFlash/muzzleflash", 37.5f) },
        ["NailgunMuzzleFlash 3"] = new[] { LightFade("", 200f), Flash("MuzzleFlash/muzzleflash", 25f) },
        ["NailgunMuzzleFlash 4"] = new[] { LightFade("", 75f), Flash("MuzzleFlash/muzzleflash", 25f) },
        ["RocketLauncherFire"] = new[] { LightFade("Point Light", 160f), Ring("New Sprite", 1200f, 4f),
            Ring("New Sprite (1)", 600f, 4f) },
        ["HammerHitLight"] = new[] { LightFade("Point Light", 160f), Ring("New Sprite", 1200f, 4f),
            Ring("New Sprite (1)", 600f, 4f) },
        ["HammerHitMedium"] = new[] { LightFade("Point Light", 160f), Ring("New Sprite", 1200f, 4f),
            Ring("New Sprite (1)", 600f, 4f) },
        ["HammerHitHeavy"] = new[] { LightFade("Point Light", 160f), Ring("New Sprite", 1200f, 4f),
            Ring("New Sprite (1)", 600f, 4f) },
        // Beam muzzle flashes.
        ["Revolver Beam"] = new[] { Flash("MuzzleFlash/muzzleflash", 10f) },
        ["Revolver Beam Alternative"] = new[] { Flash("MuzzleFlash/muzzleflash", 5f) },
        ["Revolver Beam Super"] = new[] { Flash("MuzzleFlash (1)/muzzleflash", 5f) },
        ["Revolver Beam Sharp"] = new[] { Flash("MuzzleFlash (1)/muzzleflash", 5f) },
        ["Revolver Beam Super Alternative"] = new[] { Flash("MuzzleFlash (1)/muzzleflash", 5f) },
        ["Railcannon Beam"] = new[] { Flash("MuzzleFlash (1)/muzzleflash", 1f) },
        ["Railcannon Beam Malicious"] = new[] { Flash("MuzzleFlash (1)/muzzleflash", 0.65f) },
    };

    public static void Setup(GameObject template)
    {
        // Null templates and names not in the table are ignored.
        if (!template || !prefabs.TryGetValue(template.name, out var pieces)) return;
        foreach (var e in pieces)
        {
            var t = e.path == "" ? template.transform : template.transform.Find(e.path);
            // A missing child is logged and skipped, so the other pieces are still set up.
            if (!t) { Plugin.Log.LogDebug("UkScaleNFade: " + template.name + " has no " + e.path); continue; }
            // Sprite entries get only a UkSpriteController and no UkScaleNFade.
            if (e.sprite)
            {
                var controller = t.gameObject.AddComponent<UkSpriteController>();
                controller.fadeSpeed = e.fadeSpeed;
                controller.shrinkSpeed = e.shrinkSpeed;
                continue;
            }
            // The component goes onto the template itself, so objects instantiated from it
            // afterward carry it with these values.
            var d = t.gameObject.AddComponent<UkScaleNFade>();
            // Scaling is enabled only for a nonzero speed.
            d.scale = e.scaleSpeed != 0;
            d.scaleSpeed = e.scaleSpeed;
            d.fade = true;
            d.fadeSpeed = e.fadeSpeed;
            d.light = e.light;
            d.faceCamera = e.faceCamera;
            // If there is no Light here, ukRange stays 0 and Start uses fadeSpeed unscaled.
            var pl = t.GetComponent<Light>();
            if (pl) d.ukRange = pl.range;
            if (e.activate) t.gameObject.SetActive(true);
        }
    }
}
