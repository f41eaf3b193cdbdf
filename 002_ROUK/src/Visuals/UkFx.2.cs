/*
 * Loads effect prefabs through the asset loader into a hidden, persistent holder and caches them
 * by name and look flag. It rewrites their materials so they render with the game's built-in
 * legacy particle shaders or with RoR2 particle materials. Template is the entry point: it
 * sanitizes a private copy, swaps sprite and line materials through SpriteLook, attaches
 * UkScaleNFade animators and makes particles scale with the hierarchy. Spawn clones that copy into
 * the world and schedules its destruction. UkLook converts particle materials, falling back to
 * FixParticleMaterial and Ror2Particle when no equivalent exists. Solidify and MakeGhost adapt
 * prefabs for meshes and projectile ghosts.
 */
using System.Collections.Generic;
using System.Linq;
using ROUK.UkAssets;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using ROUK.Common;

namespace ROUK.Visuals
{
    internal static class UkFx
    {
        /// <summary>
        /// Keys get a "uk:" prefix when ukLook is set, so one prefab loaded both ways yields two
        /// separately sanitized copies. A failed load is stored as null, so later calls return null
        /// without searching again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by texture, with the white texture standing in for textureless materials. All
        /// sprite materials without a texture therefore share one replacement.
        /// </summary>
        private static readonly Dictionary<Texture, Material> spriteLooks = new Dictionary<Texture, Material>();
        /// <summary>
        /// Only shaders that were actually found are stored here, so a missing shader is searched
        /// for again on every call.
        /// </summary>
        private static readonly Dictionary<string, Shader> builtinShaders = new Dictionary<string, Shader>();
        /// <summary>
        /// The holder is inactive, so template clones parented to it run no components and emit no
        /// particles. DontDestroyOnLoad keeps them across scene loads.
        /// </summary>
        private static Transform holder;

        // Loads (caching, disabled + DontDestroyOnLoad so nothing else sees it) the ULTRAKILL VFX prefab by file
        // name or asset path, sanitizes it and converts its materials.
        public static GameObject Template(string nameOrPath, bool ukLook = false)
        {
            // An unavailable loader returns null without caching it, so the lookup is retried once
            // the loader becomes available.
            if (!UkAssetLoader.available || string.IsNullOrEmpty(nameOrPath)) return null;
            string key = ukLook ? "uk:" + nameOrPath : nameOrPath;
            if (templates.TryGetValue(key, out GameObject cached)) return cached;
            // Bare names are resolved to a ".prefab" path by the loader; strings starting with
            // "Assets/" are used as paths directly.
            string path = nameOrPath.StartsWith("Assets/") ? nameOrPath : UkAssetLoader.FindPath(nameOrPath, ".prefab");
            GameObject asset = path != null ? UkAssetLoader.Load<GameObject>(path) : null;
            // fall back to a loaded parentless object of that name that is not part of a scene
            if (!asset && !nameOrPath.StartsWith("Assets/"))
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (go.name == nameOrPath && !go.transform.parent && !go.scene.IsValid()) { asset = go; break; }
            // If neither the loader nor the fallback scan found anything, cached stays null and
            // that null is what gets cached below.
            if (asset)
            {
                if (!holder) { holder = new GameObject("ROUK_UkFxTemplates").transform; holder.gameObject.SetActive(false); Object.DontDestroyOnLoad(holder.gameObject); }
                // The edits below work on this clone, leaving the loaded asset untouched.
                cached = Object.Instantiate(asset, holder);
                // Instantiate appends "(Clone)" to the name; restoring it matters because
                // UkScaleNFade.Setup matches its table by exact template name.
                cached.name = asset.name;
                UkV1Prefabs.Sanitize(cached, 0, true, true, false, ukLook);
                FixSpriteMaterials(cached);
                UkScaleNFade.Setup(cached);
                foreach (ParticleSystem ps in cached.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = ps.main; m.scalingMode = ParticleSystemScalingMode.Hierarchy; // scale with the whole hierarchy
                }
            }
            templates[key] = cached;
            return cached;
        }

        // Sprite materials are replaced by one alpha-blended particle material per distinct texture
        // (tint 0.5, set at runtime).
        public static Material SpriteLook(Material m)
        {
            // Only materials named "Sprites-Default…" or using the Sprites/Default shader are
            // replaced; null and every other material come back unchanged.
            if (!m || !(m.name.StartsWith("Sprites-Default") || m.shader && m.shader.name == "Sprites/Default")) return m;
            Texture tex = m.mainTexture;
            Texture key = tex ? tex : Texture2D.whiteTexture;
            // The extra truth test rebuilds an entry whose cached material has since been
            // destroyed.
            if (spriteLooks.TryGetValue(key, out Material cached) && cached) return cached;
            Shader shader = BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            if (!shader) return m; // keep the original material rather than show an error shader
            cached = new Material(shader) { name = m.name + " (ROUK)" };
            if (tex) cached.mainTexture = tex;
            cached.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            spriteLooks[key] = cached;
            return cached;
        }

        /// <summary>
        /// Touches only sprite and line renderers, inactive children included. The edited array is
        /// assigned back because sharedMaterials returns a copy.
        /// </summary>
        private static void FixSpriteMaterials(GameObject root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SpriteRenderer) && !(r is LineRenderer)) continue; // particles go through UkLook or FixParticleMaterial
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = SpriteLook(mats[i]);
                r.sharedMaterials = mats;
            }
        }

        public static Shader BuiltinShader(string name)
        {
            // A cached entry is used only while the shader object still exists.
            if (builtinShaders.TryGetValue(name, out Shader cached) && cached) return cached;
            // A name match only counts if the shader is supported on this platform; otherwise the
            // scan continues.
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                if (s && s.name == name && s.isSupported) { cached = s; break; }
            // some legacy shaders are only loaded once something uses them: load a bundle prefab once and retry
            if (!cached && !primedBuiltins && UkAssetLoader.available)
            {
                // Set before the recursive call, so the loading and retrying happens at most once
                // per session. Later misses just rescan and return null.
                primedBuiltins = true;
                // The loaded prefab is discarded; only the side effect of loading its shaders
                // matters here.
                UkAssetLoader.Load<GameObject>("Assets/Particles/EnviroGibs/SlideScrape.prefab");
                return BuiltinShader(name);
            }
            if (cached) builtinShaders[name] = cached;
            return cached;
        }
        private static bool primedBuiltins;

        private static Material invisible;
        public const string SparkMaterial = "spark";
        public const string DustMaterial = "dust";
        public const string StreakMaterial = "streak";

        /// <summary>
        /// Built once and shared. Returns null when the additive shader can't be found, and
        /// UkLookMaterial then caches null for that material.
        /// </summary>
        private static Material Invisible()
        {
            if (invisible) return invisible;
            Shader additive = BuiltinShader("Legacy Shaders/Particles/Additive");
            if (!additive) return null;
            invisible = new Material(additive) { name = "ROUK_InvisibleParticle", mainTexture = Texture2D.whiteTexture };
            invisible.SetColor("_TintColor", Color.clear); // additive with a clear tint draws nothing
            return invisible;
        }

        // renderable replacement for a ULTRAKILL particle material (cached per source material; null = the
        // caller has to handle it)
        private static readonly Dictionary<Material, Material> ukLookMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Chooses a replacement by shader name. ProBuilder's vertex-hiding shader becomes the
        /// invisible material. "ULTRAKILL/Legacy Shaders/Particles/X" becomes a copy on the
        /// built-in "Legacy Shaders/Particles/X". Transparent ULTRAKILL/Master becomes a fresh
        /// additive or alpha-blended material. A supported non-ULTRAKILL shader is kept. Anything
        /// else yields null, which is cached like any other result.
        /// </summary>
        internal static Material UkLookMaterial(Material m)
        {
            if (!m) return null;
            if (ukLookMaterials.TryGetValue(m, out Material cached)) return cached;
            Material result = null;
            // An empty name matches no branch. The last branch also tests m.shader, so a
            // shaderless material always maps to null.
            string shader = m.shader ? m.shader.name : "";
            if (shader == "Hidden/ProBuilder/HideVertices") result = Invisible();
            else if (shader.StartsWith("ULTRAKILL/Legacy Shaders/Particles/"))
            {
                // these are the built-in legacy particle shaders with "ULTRAKILL/" prepended to their path
                string builtin = shader.Substring("ULTRAKILL/".Length);
                // A Multiply variant that has no built-in match falls back to the plain Multiply
                // shader; other misses leave the result null.
                Shader s = BuiltinShader(builtin) ?? (builtin.Contains("Multiply") ? BuiltinShader("Legacy Shaders/Particles/Multiply") : null);
                if (s)
                {
                    result = new Material(m) { shader = s, name = m.name + " (ROUK)" };
                    if (!result.mainTexture) result.mainTexture = Texture2D.whiteTexture;
                }
            }
            else if (shader == "ULTRAKILL/Master" && m.IsKeywordEnabled("TRANSPARENCY"))
            {
                // A destination blend factor of 1 (BlendMode.One) means additive blending; any
                // other value is treated as alpha blending.
                bool add = m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f);
                Shader s = BuiltinShader(add ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended");
                if (s)
                {
                    result = new Material(s) { name = m.name + " (ROUK)", mainTexture = m.mainTexture ? m.mainTexture : Texture2D.whiteTexture };
                    // The tint is the material colour halved, alpha included. For example, _Color
                    // (1, 0.6, 0.2, 1) gives a tint of (0.5, 0.3, 0.1, 0.5).
                    result.SetColor("_TintColor", (m.HasProperty("_Color") ? m.color : Color.white) * 0.5f);
                }
            }
            else if (m.shader && m.shader.isSupported && !shader.StartsWith("ULTRAKILL/") && shader != "Hidden/InternalErrorShader")
                result = m; // a supported stock shader already renders correctly
            ukLookMaterials[m] = result;
            return result;
        }

        /// <summary>
        /// Swaps each material for its UkLookMaterial result and stops at the first one that has
        /// none. The array is then never assigned, so any replacements already made in this call
        /// are dropped.
        /// </summary>
        internal static void UkLook(ParticleSystemRenderer r, string owner)
        {
            if (!r) return;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                // Empty slots stay empty.
                if (!mats[i]) continue;
                Material look = UkLookMaterial(mats[i]);
                // A Multiply-shaded material with no equivalent hides the whole renderer. Any
                // other material without an equivalent hands the renderer to FixParticleMaterial.
                if (!look && mats[i].shader && mats[i].shader.name.Contains("Multiply")) { r.enabled = false; return; }
                if (!look) { Plugin.Log.LogDebug($"UkFx {owner}/{r.name}: no ULTRAKILL-look material for {mats[i].name} ({(mats[i].shader ? mats[i].shader.name : "none")})"); FixParticleMaterial(r, owner); return; }
                mats[i] = look;
            }
            r.sharedMaterials = mats;
        }

        // A RoR2 particle material for a spark, a dust puff or a streak: first from known asset paths, then from
        // the renderers of related RoR2 effects.
        internal static Material Ror2Particle(string kind)
        {
            // Results, including null, are cached per kind, so each kind is searched and logged
            // once.
            if (ror2Particles.TryGetValue(kind, out Material cached)) return cached;
            string[] generalPaths;
            GameObject[] pool;
            string[] mustContain;
            switch (kind)
            {
                case SparkMaterial:
                    generalPaths = new[] { "RoR2/Base/Toolbot/matSkateSparks.mat", "RoR2/Base/Common/VFX/matOmniHitspark1Generic.mat" };
                    pool = new[] { V1Assets.hitsparkSmall, V1Assets.hitsparkHeavy, V1Assets.hitsparkShotgun };
                    mustContain = new[] { SparkMaterial };
                    break;
                case DustMaterial:
                    generalPaths = new[] { "RoR2/Base/Common/VFX/matGenericDustImpactCloud.mat", "RoR2/Base/Common/VFX/matOpaqueDustLight.mat" };
                    pool = new[] { V1Assets.landImpact, V1Assets.groundSlamEffect, V1Assets.explosionSmall };
                    mustContain = new[] { DustMaterial, "smoke" };
                    break;
                // Any kind other than spark or dust is treated as a streak.
                default: // streak
                    generalPaths = new[] { "RoR2/Base/Common/VFX/matTracerBright.mat", "RoR2/Base/Common/VFX/matTracer.mat" };
                    pool = new[] { V1Assets.tracerRevolver, V1Assets.tracerNail, V1Assets.hitsparkSmall };
                    mustContain = new[] { "tracer", SparkMaterial };
                    break;
            }
            foreach (string p in generalPaths)
            {
                // Paths are tried in order; a load that throws counts as not found.
                try { cached = V1Assets.Load<Material>(p); } catch { cached = null; }
                if (cached) break;
            }
            if (!cached)
                foreach (GameObject root in pool)
                {
                    if (!root) continue;
                    // Takes the first renderer, inactive ones included, whose lowercased material
                    // name contains any token. Because the names are lowercased, the tokens must
                    // be lowercase too.
                    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        Material m = r.sharedMaterial;
                        string n = m ? m.name.ToLowerInvariant() : "";
                        foreach (string token in mustContain)
                            if (n.Contains(token)) { cached = m; break; }
                        if (cached) break;
                    }
                    if (cached) break;
                }
            Plugin.Log.LogInfo($"ROUK {kind} particle material: {(cached ? cached.name + " (" + cached.shader.name + ")" : "none")}");
            ror2Particles[kind] = cached;
            return cached;
        }
        private static readonly Dictionary<string, Material> ror2Particles = new Dictionary<string, Material>();

        /// <summary>
        /// Replaces every material slot and the trail material with a single RoR2 material.
        /// </summary>
        internal static void FixParticleMaterial(ParticleSystemRenderer r, string owner)
        {
            if (!r) return;
            Material m = r.sharedMaterial;
            // The kind is guessed from the material, renderer and owner names together,
            // lowercased. "spark" is checked first, so material "HitSpark" on a renderer named
            // "Dust" is a spark. A hint containing "cloud" is dust, and anything unmatched is a
            // streak.
            string hint = ((m ? m.name : "") + " " + r.name + " " + owner).ToLowerInvariant();
            string kind = hint.Contains("spark") ? SparkMaterial
                : hint.Contains("dust") || hint.Contains("smoke") || hint.Contains("cloud") ? DustMaterial
                : StreakMaterial;
            Material ror2 = Ror2Particle(kind);
            // No RoR2 material for the kind hides the renderer.
            if (!ror2) { r.enabled = false; return; }
            r.sharedMaterials = new[] { ror2 };
            r.trailMaterial = ror2;
            var ps = r.GetComponent<ParticleSystem>();
            if (ps)
            {
                var main = ps.main;
                switch (kind)
                {
                    case SparkMaterial: main.startColor = new Color(1f, 0.82f, 0.25f, 1f); break;
                    case DustMaterial: main.startColor = new Color(0.85f, 0.85f, 0.85f, 0.5f); break;
                    default: main.startColor = new Color(1f, 1f, 1f, 0.35f); break;
                }
                // Streaks are shrunk to 30%, so a start size of 2 becomes 0.6.
                if (kind == StreakMaterial) main.startSizeMultiplier *= 0.3f;
                var trails = ps.trails;
                if (trails.enabled)
                {
                    trails.inheritParticleColor = true; // tint with the startColor above
                    trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(Color.white);
                    trails.colorOverTrail = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0f)); // fade the tail to nothing
                    // Trail width is halved, or quartered for streaks.
                    trails.widthOverTrailMultiplier = trails.widthOverTrailMultiplier * (kind == StreakMaterial ? 0.25f : 0.5f);
                }
                var col = ps.colorOverLifetime;
                // Colour over lifetime is rewritten only when the effect already uses it.
                if (col.enabled)
                {
                    Gradient g = new Gradient();
                    g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    // white throughout, fading out over the particle's life
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
            Plugin.Log.LogDebug($"UkFx {owner}/{r.name}: particle material {(m ? m.name : "null")} -> {ror2.name}");
        }

        // ---------- templates / tint / spawn ----------
        public static void Tint(GameObject go, Color color)
        {
            // Sets the start colour of every particle system, inactive ones included, which
            // affects only particles emitted afterwards.
            if (!go) return;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = color;
            }
        }

        /// <summary>
        /// Returns null if the template can't be loaded. A lifetime of zero or less leaves the
        /// instance alive for the caller to destroy.
        /// </summary>
        public static GameObject Spawn(string nameOrPath, Vector3 position, Quaternion rotation, float scale = 1f, float lifetime = 3f, Transform parent = null, bool ukLook = false)
        {
            GameObject template = Template(nameOrPath, ukLook);
            if (!template) return null;
            GameObject go = Object.Instantiate(template, position, rotation, parent);
            // The scale multiplies the template's own scale: a template at 2 spawned with scale
            // 1.5 ends up at 3.
            go.transform.localScale = template.transform.localScale * scale;
            // Forces the instance active even if the prefab's root was saved inactive.
            go.SetActive(true);
            // Play(true) also starts child systems.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>()) ps.Play(true);
            if (lifetime > 0f) Object.Destroy(go, lifetime);
            return go;
        }


        // converts opaque ULTRAKILL/Master materials on mesh renderers to HG materials
        public static void Solidify(GameObject root)
        {
            // Skips transparent ULTRAKILL/Master materials, which go through UkLookMaterial
            // instead. The prefix match also covers shaders named after "ULTRAKILL/Master".
            if (!root) return;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m || !m.shader || !m.shader.name.StartsWith("ULTRAKILL/Master") || m.IsKeywordEnabled("TRANSPARENCY")) continue;
                    Material hg = UkV1Prefabs.ToHG(m);
                    // unlit materials use their main texture as full-strength emission
                    if (m.name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) >= 0 && m.mainTexture)
                    {
                        hg.SetTexture("_EmTex", m.mainTexture);
                        hg.SetColor("_EmColor", Color.white);
                        hg.SetFloat("_EmPower", 1f);
                    }
                    mats[i] = hg;
                    changed = true;
                }
                // The array is written back only when a slot actually changed.
                if (changed) r.sharedMaterials = mats;
            }
        }

        // a projectile ghost built from a ULTRAKILL prefab: non-particle materials are lifted off the opaque queue,
        // line and sprite renderers are disabled, and non-looping particle systems are hidden and don't play on awake
        public static GameObject MakeGhost(string ghostName, string ukPrefab, GameObject fallback, float scale = 1f, System.Nullable<Vector3> euler = null)
        {
            // Uses the plain (non-ukLook) template. If it can't be loaded, the caller's fallback
            // ghost is returned as is.
            GameObject prefab = Template(ukPrefab);
            if (!prefab) return fallback;
            // The ghost root is an empty object cloned through PrefabAPI, with the copied
            // ULTRAKILL hierarchy as its child.
            GameObject ghost = PrefabAPI.InstantiateClone(new GameObject(ghostName), ghostName, false);
            ghost.AddComponent<ProjectileGhostController>();
            GameObject ukRoot = Object.Instantiate(prefab, ghost.transform);
            ukRoot.transform.localPosition = Vector3.zero;
            ukRoot.transform.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
            // Scale multiplies the template's scale, as in Spawn; euler, when given, sets the
            // child's local rotation.
            ukRoot.transform.localScale = prefab.transform.localScale * scale;
            foreach (Renderer r in ukRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here; their materials are handled elsewhere.
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                // Each lifted slot gets its own material copy, so the template's materials keep
                // their queue.
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] && mats[i].renderQueue <= 2500) // anything still on the generic opaque queue gets lifted into the transparent range
                        mats[i] = new Material(mats[i]) { renderQueue = 2501 };
                r.sharedMaterials = mats;
            }
            foreach (LineRenderer r in ukRoot.GetComponentsInChildren<LineRenderer>(true)) r.enabled = false;
            foreach (SpriteRenderer r in ukRoot.GetComponentsInChildren<SpriteRenderer>(true)) r.enabled = false;
            // Looping systems keep playing; only one-shot systems are hidden and kept from playing
            // on awake.
            foreach (ParticleSystem ps in ukRoot.GetComponentsInChildren<ParticleSystem>(true))
                if (!ps.main.loop)
                {
                    ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                    if (psr) psr.enabled = false;
                    var pmain = ps.main; pmain.playOnAwake = false;
                }
            // Forces the copied hierarchy active even if the template root was saved inactive.
            ukRoot.SetActive(true);
            return ghost;
        }
    }
}
