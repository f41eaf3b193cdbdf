/*
 * Loads the player prefab once, maps weapon definitions to prefab asset paths and third-person
 * model names, and prepares loaded prefabs for this renderer. ToHG rebuilds each material on the
 * HG standard shader. GlowMask derives an emissive mask from known body textures, and both results
 * are cached in static dictionaries keyed by the source object that are never cleared. Sanitize
 * hides renderers with unusable materials or meshes, silences particles, audio and lights, and
 * removes physics and camera components. SafeAnimator wraps an Animator so that triggers,
 * parameters and Play calls run only when the named parameter or state exists.
 */
using System;
using System.Collections.Generic;
using ROUK.UkAssets;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ROUK.Visuals;

internal static class UkV1Prefabs
{
    public const string PlayerPrefab = "Assets/Prefabs/Player/Player.prefab";

    /// <summary>
    /// Cached result of the one load attempt; it stays null if the load failed.
    /// </summary>
    static GameObject player;
    /// <summary>
    /// Set before loading, so a failed load is never retried and later calls return null at once.
    /// </summary>
    static bool triedPlayer;
    /// <summary>
    /// Evaluating this starts the player load if it has not run yet.
    /// </summary>
    public static bool available => UkAssetLoader.available && Player() != null;

    public static GameObject Player()
    {
        if (!triedPlayer)
        {
            triedPlayer = true;
            player = UkAssetLoader.Load<GameObject>(PlayerPrefab);
        }
        return player;
    }

    /// <summary>
    /// The path is relative to the player prefab's root. Returns null when the prefab is
    /// unavailable.
    /// </summary>
    public static Transform Find(string path)
    {
        var p = Player();
        return p ? p.transform.Find(path) : null;
    }

    /// <summary>
    /// The same eight names that ThirdPersonWeaponName returns, in the same order as its cases.
    /// </summary>
    public static readonly string[] ThirdPersonWeaponNames =
    {
        "StandardRevolver_NewArm", "AltRevolver_NewArm", "ShotgunNewAnims", "ImpactHammer",
        "Nailgun New New", "Sawblade Launcher", "Railcannon", "RocketLauncher",
    };

    #region Weapon dispatch (this bundle's prefabs)
    /// <summary>
    /// Each weapon type has three prefab names indexed by (int)w.variant. For example, Shotgun with
    /// variant 1 gives "Assets/Prefabs/Weapons/Shotgun Pump.prefab". An index outside 0 to 2
    /// throws. Any type not listed falls to the rocket launcher set.
    /// </summary>
    public static string WeaponPrefabPath(Weapons.WeaponDef w)
    {
        string[] suffix = w.type switch
        {
            Weapons.WeaponType.Revolver => new[] { "Revolver Pierce", "Revolver Ricochet", "Revolver Twirl" },
            Weapons.WeaponType.SlabRevolver => new[] { "Alternative Revolver Pierce", "Alternative Revolver Ricochet", "Alternative Revolver Twirl" },
            Weapons.WeaponType.Shotgun => new[] { "Shotgun Grenade", "Shotgun Pump", "Shotgun Saw" },
            Weapons.WeaponType.Jackhammer => new[] { "Hammer Grenade", "Hammer Pump", "Hammer Saw" },
            Weapons.WeaponType.Nailgun => new[] { "Nailgun Magnet", "Nailgun Overheat", "Nailgun Zapper" },
            Weapons.WeaponType.SawbladeLauncher => new[] { "Sawblade Launcher Magnet", "Sawblade Launcher Overheat", "Sawblade Launcher Zapper" },
            Weapons.WeaponType.Railcannon => new[] { "Railcannon Electric", "Railcannon Harpoon", "Railcannon Malicious" },
            _ => new[] { "Rocket Launcher Freeze", "Rocket Launcher Cannonball", "Rocket Launcher Napalm" },
        };
        return "Assets/Prefabs/Weapons/" + suffix[(int)w.variant] + ".prefab";
    }

    public static string ThirdPersonWeaponName(Weapons.WeaponType t) => t switch
    {
        Weapons.WeaponType.Revolver => "StandardRevolver_NewArm",
        Weapons.WeaponType.SlabRevolver => "AltRevolver_NewArm",
        Weapons.WeaponType.Shotgun => "ShotgunNewAnims",
        Weapons.WeaponType.Jackhammer => "ImpactHammer",
        Weapons.WeaponType.Nailgun => "Nailgun New New",
        Weapons.WeaponType.SawbladeLauncher => "Sawblade Launcher",
        Weapons.WeaponType.Railcannon => "Railcannon",
        _ => "RocketLauncher",
    };
    #endregion

    #region Material conversion
    /// <summary>
    /// One HG copy per source material, so every renderer sharing a source gets the same converted
    /// instance.
    /// </summary>
    static readonly Dictionary<Material, Material> converted = new();
    static Shader hgStandard;

    /// <summary>
    /// Main-texture names that get a derived glow mask when the source material has no emissive
    /// texture of its own.
    /// </summary>
    static readonly HashSet<string> BodyTextures = new() { "v1colour_tex", "v2colour_tex 1" };
    const float BodyGlowPower = 1.2f;

    // Materials with their own emissive texture keep it; the known body
    // textures without one get a runtime-derived glow mask.
    public static Material ToHG(Material src)
    {
        // Null or destroyed materials pass through unchanged, which keeps empty renderer slots as
        // they were.
        if (!src) return src;
        if (converted.TryGetValue(src, out var cached)) return cached;
        if (!hgStandard) hgStandard = global::ROUK.Common.V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");

        var m = new Material(hgStandard) { name = src.name + " (HG)" };

        if (src.HasProperty("_MainTex") && src.mainTexture)
        {
            // The same texture object is assigned, so the point filter set below also changes it
            // wherever the source material uses it.
            m.mainTexture = src.mainTexture;
            // Pixel art must stay crisp, not bilinear-smeared.
            m.mainTexture.filterMode = FilterMode.Point;
        }
        // Materials without a _Color property render untinted.
        m.color = src.HasProperty("_Color") ? src.color : Color.white;
        // Transparent() sets this to 0 with a clear colour to hide slots; converted materials use
        // 1.
        m.SetFloat("_Fade", 1);
        m.SetFloat("_Smoothness", 0.1f);
        m.SetFloat("_SpecularStrength", 0.15f);

        if (src.HasProperty("_EmissiveTex") && src.GetTexture("_EmissiveTex"))
        {
            m.SetTexture("_EmTex", src.GetTexture("_EmissiveTex"));
            m.SetColor("_EmColor", src.HasProperty("_EmissiveColor") ? src.GetColor("_EmissiveColor") : Color.white);
            // Intensity is clamped to at least 1, so 0.5 becomes 1 and 3 stays 3.
            m.SetFloat("_EmPower", src.HasProperty("_EmissiveIntensity")
                ? Mathf.Max(1f, src.GetFloat("_EmissiveIntensity")) : 1f);
            m.EnableKeyword("_EMISSION");
        }
        else if (m.mainTexture && BodyTextures.Contains(m.mainTexture.name))
            SetBodyGlow(m, m.mainTexture);

        // The cache is written only after the material is fully set up.
        converted[src] = m;
        return m;
    }

    // The body's glow lines: _EmTex gets the glow-line mask derived from the
    // body texture, so the lines glow wherever the material is used.
    public static void SetBodyGlow(Material m, Texture body)
    {
        var mask = GlowMask(body);
        // A null mask leaves the material with no emission.
        if (!mask) return;
        m.SetTexture("_EmTex", mask);
        m.SetColor("_EmColor", Color.white);
        m.SetFloat("_EmPower", BodyGlowPower);
        m.EnableKeyword("_EMISSION");
    }

    // Body texture -> glow-line mask, derived once. Readback goes through a
    // render texture so non-readable imports work too; saturated, bright texels
    // in the glow hue range are kept, the rest are turned black.
    static readonly Dictionary<Texture, Texture2D> glowMasks = new();

    /// <summary>
    /// Blits the source into a temporary sRGB ARGB32 render texture and reads it back, so source
    /// textures that are not CPU-readable still work.
    /// </summary>
    public static Texture2D GlowMask(Texture src)
    {
        if (!src) return null;
        if (glowMasks.TryGetValue(src, out var cached)) return cached;

        var rt = RenderTexture.GetTemporary(src.width, src.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The caller's active render target is saved and restored, because ReadPixels reads from
        // whatever is active.
        var prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
        { name = src.name + "_glow", filterMode = FilterMode.Point };
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var px = tex.GetPixels32();
        int kept = 0;
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Keeps saturated, bright texels with hue 0.10 to 0.20 (36 to 72 degrees). Pure yellow
            // (255,255,0) has h≈0.167, s=1, v=1 and is kept. Pure red has h=0 and turns opaque
            // black. Kept texels keep their colour and get full alpha.
            if (s > 0.6f && v > 0.7f && h >= 0.10f && h <= 0.20f)
            { c.a = 255; kept++; }
            else c = new Color32(0, 0, 0, 255);
            px[i] = c;
        }
        tex.SetPixels32(px);
        // Uploads the edited pixels to the GPU. Without this the mask would not change what is
        // drawn.
        tex.Apply();

        glowMasks[src] = tex;
        Plugin.Log.LogInfo("ROUK: " + src.name + " glows in " + kept + " pixels");
        return tex;
    }

    // Replace the materials of every enabled renderer on a prefab clone so
    // nothing renders pink/missing under HG.
    public static void ConvertToHG(GameObject root)
    {
        // Includes inactive children, but skips disabled renderers. The materials array is a copy,
        // so it is written back as a whole.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++) mats[i] = ToHG(mats[i]);
            r.sharedMaterials = mats;
        }
    }
    #endregion

    #region Prefab sanitizing
    /// <summary>
    /// Defaults strip particles, lights, every collider and physics, and leave the layer untouched
    /// while layer is -1.
    /// </summary>
    public static void Sanitize(GameObject root, int layer = -1,
        bool keepParticles = false, bool keepLights = false, bool keepSolidColliders = false,

        bool ukParticleLook = false)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer psr)
            {
                // Kept particle renderers get one of two material treatments and skip the slot
                // checks below.
                if (!keepParticles) r.enabled = false;
                else if (ukParticleLook) UkFx.UkLook(psr, root.name);
                else UkFx.FixParticleMaterial(psr, root.name);
                continue;
            }
            var mats = r.sharedMaterials;
            // A renderer with no material slots counts as broken.
            bool broken = mats.Length == 0;
            for (int i = 0; i < mats.Length; i++)
            {
                // A slot is usable only if it has a material whose shader exists, is supported and
                // is not the error shader.
                if (mats[i] && mats[i].shader && mats[i].shader.name != "Hidden/InternalErrorShader"
                    && mats[i].shader.isSupported) continue;
                // Clear a broken slot to a transparent material, preserving
                // slot indices; a renderer that's broken in its only slot
                // gets hidden.
                if (mats.Length == 1) broken = true;
                else mats[i] = Transparent();
            }
            // A MeshRenderer with nothing to draw is hidden too.
            if (r is MeshRenderer mr && (!mr.GetComponent<MeshFilter>() || !mr.GetComponent<MeshFilter>().sharedMesh))
                broken = true;
            if (broken || (r is ParticleSystemRenderer && !keepParticles)) r.enabled = false;
            else r.sharedMaterials = mats;
        }
        // UI graphics whose Mask (or any other material) shader is stripped.
        foreach (var g in root.GetComponentsInChildren<Graphic>(true))
        {
            // Setting a UI graphic's material to null puts it back on its default UI material.
            var m = g.material;
            if (m && (!m.shader || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader"))
            { g.material = null; continue; }
            if (m && m.shader && m.shader.name.IndexOf("Particles", StringComparison.OrdinalIgnoreCase) >= 0)
                g.material = null;
        }
        // StopEmittingAndClear also removes particles that already exist, and true includes child
        // systems.
        if (!keepParticles)
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var a in root.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
        if (!keepLights)
            foreach (var l in root.GetComponentsInChildren<Light>(true)) l.enabled = false;
        // Joints depend on a Rigidbody, so they are destroyed before the rigidbodies below.
        foreach (var j in root.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
            if (!keepSolidColliders || c.isTrigger) UnityEngine.Object.DestroyImmediate(c);
        foreach (var r in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
        foreach (var c in root.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.DestroyImmediate(c);
        if (layer >= 0) SetLayer(root.transform, layer);
    }

    /// <summary>
    /// One material shared by every cleared slot.
    /// </summary>
    static Material transparent;
    static Material Transparent()
    {
        if (!transparent)
        {
            transparent = new Material(global::ROUK.Common.V1Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"));
            transparent.SetFloat("_Fade", 0);
            transparent.color = new Color(0, 0, 0, 0);
        }
        return transparent;
    }

    /// <summary>
    /// Recurses depth-first through every descendant, including inactive ones.
    /// </summary>
    public static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }
    #endregion

    #region Animator safety
    /// <summary>
    /// The same empty instance is returned whenever the animator or its controller is missing.
    /// </summary>
    static readonly Dictionary<string, AnimatorControllerParameterType> empty = new();
    public static Dictionary<string, AnimatorControllerParameterType> Params(Animator a)
    {
        if (!a || !a.runtimeAnimatorController) return empty;
        var d = new Dictionary<string, AnimatorControllerParameterType>();
        // If a name appears twice, the later parameter's type wins.
        foreach (var p in a.parameters) d[p.name] = p.type;
        return d;
    }
    #endregion
}

internal class SafeAnimator
{
    public readonly Animator animator;
    /// <summary>
    /// Built on first use and rebuilt on each call while it is null or empty.
    /// </summary>
    Dictionary<string, AnimatorControllerParameterType> parameters;

    public SafeAnimator(Animator a) { animator = a; }

    bool Ready()
    {
        // Inactive or disabled animators, and those without a controller, make every wrapper call
        // do nothing.
        if (!animator || !animator.runtimeAnimatorController || !animator.isActiveAndEnabled) return false;
        if (parameters == null || parameters.Count == 0) parameters = UkV1Prefabs.Params(animator);
        return true;
    }

    public bool Has(string name) => Ready() && parameters.ContainsKey(name);

    public void Trigger(string name) { if (Has(name)) animator.SetTrigger(name); }
    public void ResetTrigger(string name) { if (Has(name)) animator.ResetTrigger(name); }
    public void Bool(string name, bool v) { if (Has(name)) animator.SetBool(name, v); }
    public void Float(string name, float v) { if (Has(name)) animator.SetFloat(name, v); }

    /// <summary>
    /// An out-of-range layer returns false instead of being passed to the Animator.
    /// </summary>
    public bool HasState(string state, int layer = 0)
        => Ready() && layer < animator.layerCount && animator.HasState(layer, Animator.StringToHash(state));

    public void Play(string state, int layer = 0, float normalizedTime = 0f)
    {
        if (!Ready()) return;
        int h = Animator.StringToHash(state);
        // The state is played only if it exists on that layer, so unknown names are ignored
        // without a call to Play.
        if (layer < animator.layerCount && animator.HasState(layer, h))
            animator.Play(h, layer, normalizedTime);
    }
}
