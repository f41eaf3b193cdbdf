/*
 * Loads effect prefabs through the asset loader, clones each one once under an inactive holder
 * that survives scene loads, cleans it up and caches it by name, so Spawn and MakeGhost copy the
 * cached template instead of loading again. The material helpers move sprite materials, ULTRAKILL
 * particle materials and transparent Master-shader materials onto legacy particle shaders found by
 * name, caching each conversion per source texture or material. When UkLook finds no conversion,
 * FixParticleMaterial swaps in one of three game particle materials, chosen by words in the
 * material, renderer and owner names. Caches are static dictionaries kept for the session, and
 * templates, ukLookMaterials and ror2Particles also store null results, so a failed lookup is not
 * repeated.
 */
using System.Collections.Generic;
using UnityEngine;
using R2API;
using RoR2.Projectile;

namespace ROUK.Visuals
{
    // Particle and projectile templates loaded from the asset bundle, sanitized once
    // and cached, plus material conversions onto shaders the game supports.
    internal static class UkFx
    {
        /// <summary>
        /// Keys for Ror2Particle, and also the lowercase words that FixParticleMaterial and
        /// Ror2Particle look for inside names.
        /// </summary>
        public const string SparkMaterial = "spark";
        public const string DustMaterial = "dust";
        public const string StreakMaterial = "streak";

        /// <summary>
        /// Created on first use by Template. Because this parent is inactive, template copies
        /// placed under it neither run nor render.
        /// </summary>
        static Transform holder;

        /// <summary>
        /// Keyed by name or path, with a "uk:" prefix for the ukLook variant so both variants of
        /// one prefab are cached side by side. A stored null marks a failed load.
        /// </summary>
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();

        // sprite materials swapped onto the particle look, keyed by texture
        static readonly Dictionary<Texture, Material> spriteLooks = new Dictionary<Texture, Material>();

        // cached built-in shaders found by name
        static readonly Dictionary<string, Shader> builtinShaders = new Dictionary<string, Shader>();

        // cached material conversions (a fresh Material per renderer per spawn is wasteful)
        static readonly Dictionary<Material, Material> ukLookMaterials = new Dictionary<Material, Material>();

        /// <summary>
        /// Result of Ror2Particle for each kind, null included.
        /// </summary>
        static readonly Dictionary<string, Material> ror2Particles = new Dictionary<string, Material>();

        /// <summary>
        /// Resolution order is a cache hit, then the loader by full address or by leaf name, then a
        /// scan of loaded unparented non-scene objects with that exact name. For example, "Foo"
        /// with ukLook true is cached under "uk:Foo" and "Foo" without it under "Foo", and each is
        /// sanitized separately.
        /// </summary>
        public static GameObject Template(string nameOrPath, bool ukLook = false)
        {
            if (!UkAssets.UkAssetLoader.available || string.IsNullOrEmpty(nameOrPath)) return null;

            string cacheKey = ukLook ? "uk:" + nameOrPath : nameOrPath;
            // TryGetValue also succeeds for a stored null, so a name that failed once returns null
            // without searching again.
            if (templates.TryGetValue(cacheKey, out var cached)) return cached;

            // already a full address, or resolved by leaf name against the manifest
            string path = nameOrPath.StartsWith("Assets/") ? nameOrPath : UkAssets.UkAssetLoader.FindPath(nameOrPath, ".prefab", null);

            GameObject prefab = path != null ? UkAssets.UkAssetLoader.Load<GameObject>(path) : null;
            // a leaf name can match a live scene instance: never clone that,
            // take the unparented asset instead
            if (!prefab && !nameOrPath.StartsWith("Assets/"))
                foreach (var candidate in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (candidate.name == nameOrPath && !candidate.transform.parent && !candidate.scene.IsValid())
                    {
                        prefab = candidate;
                        break;
                    }
            // Caching the miss stops the costly FindObjectsOfTypeAll scan from running again for
            // the same name.
            if (!prefab) { templates[cacheKey] = null; return null; }

            if (!holder)
            {
                holder = new GameObject("ROUK_UkFxTemplates").transform;
                holder.gameObject.SetActive(false);
                // Keeps the holder and every cached template alive across scene loads, so the
                // dictionary entries stay usable.
                Object.DontDestroyOnLoad(holder.gameObject);
            }
            // templates sit under an inactive holder; copies are activated on spawn
            var instance = Object.Instantiate(prefab, holder);
            // Drops the "(Clone)" suffix Unity adds, so the template keeps the prefab's name.
            instance.name = prefab.name;
            // ukLook is passed through here, which is why the two variants cannot share one cache
            // entry.
            UkV1Prefabs.Sanitize(instance, 0, true, true, false, ukLook);
            FixSpriteMaterials(instance);
            UkScaleNFade.Setup(instance);
            // emitters scale with their hierarchy
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                // With Hierarchy scaling, the localScale set by Spawn and MakeGhost also resizes
                // emitter shapes and particles.
                var main = particle.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            templates[cacheKey] = instance;
            return instance;
        }

        // the particle-shader look for sprite materials: alpha blended, same texture
        public static Material SpriteLook(Material m)
        {
            // Only materials named Sprites-Default* or using the Sprites/Default shader are
            // converted; others, and every material when the particle shader can't be found, come
            // back unchanged. The key is the texture, or the white texture for materials without
            // one, so all sprite materials with the same texture share one result.
            if (!m || (!m.name.StartsWith("Sprites-Default") && !(m.shader && m.shader.name == "Sprites/Default"))) return m;
            var tex = m.mainTexture;
            var key = tex ? tex : Texture2D.whiteTexture;
            // The truth check on the cached value rebuilds an entry whose material was destroyed.
            if (spriteLooks.TryGetValue(key, out var cached) && cached) return cached;

            var shader = BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            if (!shader) return m;
            // Only the texture is carried over; the sprite material's color and other properties
            // are not copied.
            cached = new Material(shader) { name = m.name + " (ROUK)" };
            if (tex) cached.mainTexture = tex;
            // translucent grey
            cached.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            spriteLooks[key] = cached;
            return cached;
        }

        // SpriteRenderer and LineRenderer materials get the sprite look
        static void FixSpriteMaterials(GameObject root)
        {
            // Includes inactive children, so parts that are switched on later are fixed too.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                if (renderer is SpriteRenderer || renderer is LineRenderer)
                {
                    var materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++) materials[i] = SpriteLook(materials[i]);
                    renderer.sharedMaterials = materials; // the gets hand back copies
                }
        }


        // finds a loaded, supported shader by name; if none is loaded yet, loads a few
        // assets that carry built-in shaders once and retries
        public static Shader BuiltinShader(string name)
        {
            // A cached shader that has since been destroyed fails the truth check and is searched
            // for again.
            if (builtinShaders.TryGetValue(name, out var cached) && cached) return cached;
            Shader found = null;
            // FindObjectsOfTypeAll also finds shaders held by loaded assets and not only by scene
            // objects; isSupported skips shaders the current platform can't run.
            foreach (var instance in Resources.FindObjectsOfTypeAll<Shader>())
                if (instance && instance.name == name && instance.isSupported) { found = instance; break; }
            // primedBuiltins is set before the recursive call, so the two loads and the retry
            // happen at most once per session; on the retry this branch is skipped and a miss
            // returns null.
            if (!found && !primedBuiltins && UkAssets.UkAssetLoader.available)
            {
                primedBuiltins = true;
                UkAssets.UkAssetLoader.Load<GameObject>("Assets/Particles/EnviroGibs/SlideScrape.prefab");
                UkAssets.UkAssetLoader.Load<Material>("Assets/Materials/Dev/Multiply.mat");
                return BuiltinShader(name);
            }
            // Misses are not stored, so a shader that loads later can still be found.
            if (found) builtinShaders[name] = found;
            return found;
        }
        static bool primedBuiltins;
        static Material invisible;

        // a fully transparent additive particle material
        static Material Invisible()
        {
            // A single shared material serves every renderer that needs to be hidden.
            if (invisible) return invisible;
            var shader = BuiltinShader("Legacy Shaders/Particles/Additive");
            if (!shader) return null;
            invisible = new Material(shader) { name = "ROUK_InvisibleParticle", mainTexture = Texture2D.whiteTexture };
            // A clear tint makes the additive shader add nothing, so the particles draw but can't
            // be seen.
            invisible.SetColor("_TintColor", Color.clear);
            return invisible;
        }

        // maps a ULTRAKILL material onto a supported shader, or null if there is none
        internal static Material UkLookMaterial(Material m)
        {
            // The result, including null for no match, is cached per source material, so each
            // material is converted once. Example: shader "ULTRAKILL/Legacy
            // Shaders/Particles/Additive" loses the "ULTRAKILL/" prefix and maps to the built-in
            // "Legacy Shaders/Particles/Additive".
            if (!m) return null;
            if (ukLookMaterials.TryGetValue(m, out var cached)) return cached;

            Material converted = null;
            var shaderName = m.shader ? m.shader.name : "";
            if (shaderName == "Hidden/ProBuilder/HideVertices") converted = Invisible();
            else if (shaderName.StartsWith("ULTRAKILL/Legacy Shaders/Particles/"))
            {
                // the legacy particle shaders map 1:1 onto the built-ins
                var builtin = shaderName.Substring("ULTRAKILL/".Length);
                // When the exact built-in is missing, any name containing "Multiply" tries the
                // plain Multiply particle shader; other names get no conversion.
                var shader = BuiltinShader(builtin) ?? (builtin.Contains("Multiply") ? BuiltinShader("Legacy Shaders/Particles/Multiply") : null);
                if (shader)
                {
                    // Copying m first keeps its texture and matching properties, such as the tint,
                    // when the shader is swapped.
                    converted = new Material(m) { shader = shader, name = m.name + " (ROUK)" };
                    // A white texture lets a material without a texture still draw its tint.
                    if (!converted.mainTexture) converted.mainTexture = Texture2D.whiteTexture;
                }
            }
            // transparent Master-shader materials become additive or alpha-blended particles
            else if (shaderName == "ULTRAKILL/Master" && m.IsKeywordEnabled("TRANSPARENCY"))
            {
                // A _DstBlend of 1 is BlendMode.One, which is additive blending; any other value,
                // or a missing property, picks alpha blending.
                var shader = BuiltinShader(m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1) ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended");
                if (shader)
                {
                    converted = new Material(shader) { name = m.name + " (ROUK)", mainTexture = m.mainTexture ? m.mainTexture : Texture2D.whiteTexture };
                    // rendered as a translucent tint
                    converted.SetColor("_TintColor", (m.HasProperty("_Color") ? m.color : Color.white) * 0.5f);
                }
            }
            // anything already on a supported, non-ULTRAKILL shader stays as it is
            else if (m.shader && m.shader.isSupported && !shaderName.StartsWith("ULTRAKILL/") && shaderName != "Hidden/InternalErrorShader")
                converted = m;

            // A null result is stored as well, so unconvertible materials are not examined again.
            ukLookMaterials[m] = converted;
            return converted;
        }

        /// <summary>
        /// Converts every non-null material slot through UkLookMaterial. At the first slot with no
        /// conversion it stops without writing back any of the slots: a Multiply-shader material
        /// hides the renderer, and anything else hands the renderer to FixParticleMaterial, which
        /// replaces the whole material list.
        /// </summary>
        internal static void UkLook(ParticleSystemRenderer r, string owner)
        {
            if (!r) return;
            var materials = r.sharedMaterials; // gets hand back copies
            for (int m = 0; m < materials.Length; m++)
                if (materials[m])
                {
                    var converted = UkLookMaterial(materials[m]);
                    if (!converted && materials[m].shader && materials[m].shader.name.Contains("Multiply")) { r.enabled = false; return; }
                    if (!converted)
                    {
                        Plugin.Log.LogDebug($"UkFx {owner}/{r.name}: no ULTRAKILL-look material for {materials[m].name} ({(materials[m].shader ? materials[m].shader.name : "none")})");
                        FixParticleMaterial(r, owner);
                        return;
                    }
                    materials[m] = converted;
                }
            r.sharedMaterials = materials; // the gets hand back copies
        }


        // the kind's best game material: a direct material load, else a material whose
        // name names the kind on one of the game's effect prefabs, else null
        internal static Material Ror2Particle(string kind)
        {
            if (ror2Particles.TryGetValue(kind, out var cached)) return cached;
            // Any kind other than spark or dust takes the streak lists.
            string[] hints = kind == SparkMaterial ? new[] { "RoR2/Base/Toolbot/matSkateSparks.mat", "RoR2/Base/Common/VFX/matOmniHitspark1Generic.mat" }
                : kind == DustMaterial ? new[] { "RoR2/Base/Common/VFX/matGenericDustImpactCloud.mat", "RoR2/Base/Common/VFX/matOpaqueDustLight.mat" }
                : new[] { "RoR2/Base/Common/VFX/matTracerBright.mat", "RoR2/Base/Common/VFX/matTracer.mat" };
            // Any of these asset fields may be null; the loop below skips them.
            GameObject[] prefabs = kind == SparkMaterial ? new[] { ROUK.Common.V1Assets.hitsparkSmall, ROUK.Common.V1Assets.hitsparkHeavy, ROUK.Common.V1Assets.hitsparkShotgun }
                : kind == DustMaterial ? new[] { ROUK.Common.V1Assets.landImpact, ROUK.Common.V1Assets.groundSlamEffect, ROUK.Common.V1Assets.explosionSmall }
                : new[] { ROUK.Common.V1Assets.tracerRevolver, ROUK.Common.V1Assets.tracerNail, ROUK.Common.V1Assets.hitsparkSmall };
            // Lowercase words matched against lowercase material names, so "Smoke" and "smoke"
            // both count as dust.
            var want = kind == SparkMaterial ? new[] { SparkMaterial } : kind == DustMaterial ? new[] { DustMaterial, "smoke" } : new[] { "tracer", SparkMaterial };
            Material found = null;
            // The first hint that loads wins; a throwing load counts as a miss and moves on to the
            // next hint.
            foreach (var hint in hints) { try { found = ROUK.Common.V1Assets.Load<Material>(hint); } catch { found = null; } if (found) break; }
            // Prefabs are checked in order and, within each, renderers in hierarchy order; the
            // first material whose name contains any wanted word is taken.
            if (!found) foreach (var prefab in prefabs)
                    if (prefab)
                    {
                        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            var m = r.sharedMaterial;
                            if (!m) continue;
                            var n = m.name.ToLowerInvariant();
                            foreach (var w in want) if (n.Contains(w)) { found = m; break; }
                            if (found) break;
                        }
                        if (found) break;
                    }
            // The result is logged once per kind, because later calls return from the cache.
            Plugin.Log.LogInfo($"ROUK {kind} particle material: {(found ? found.name + " (" + found.shader.name + ")" : "none")}");
            ror2Particles[kind] = found;
            return found;
        }

        /// <summary>
        /// The kind comes from the material, renderer and owner names joined and lowercased.
        /// Example: material "FireCloud", renderer "Puff", owner "V1" gives "firecloud puff v1",
        /// which contains "cloud" and so is dust. "spark" is tested first, so a name holding both
        /// "spark" and "smoke" is a spark; names with none of the words are streaks.
        /// </summary>
        internal static void FixParticleMaterial(ParticleSystemRenderer r, string owner)
        {
            if (!r) return;
            var current = r.sharedMaterial;
            var naming = ((current ? current.name : "") + " " + r.name + " " + owner).ToLowerInvariant();
            var kind = naming.Contains(SparkMaterial) ? SparkMaterial : (naming.Contains(DustMaterial) || naming.Contains("smoke") || naming.Contains("cloud")) ? DustMaterial : StreakMaterial;
            var mat = Ror2Particle(kind);
            // With no game material for the kind, the renderer is hidden instead of drawing the
            // unconverted material.
            if (!mat) { r.enabled = false; return; }
            // All material slots collapse into one, and trails use the same material.
            r.sharedMaterials = new Material[] { mat };
            r.trailMaterial = mat;
            var particle = r.GetComponent<ParticleSystem>();
            if (particle)
            {
                var main = particle.main;
                // Sparks get an opaque warm yellow, dust a half-transparent light grey, streaks a
                // faint white; this replaces any start color mode the system had.
                var tint = kind == SparkMaterial ? new Color(1f, 0.82f, 0.25f, 1f) : kind == DustMaterial ? new Color(0.85f, 0.85f, 0.85f, 0.5f) : new Color(1f, 1f, 1f, 0.35f);
                main.startColor = tint;
                // Streak particles shrink to 30% of their start size.
                if (kind == StreakMaterial) main.startSizeMultiplier *= 0.3f;

                // trails take the particle color, fading out along the trail, and get thinner
                var ribbon = particle.trails;
                if (ribbon.enabled)
                {
                    ribbon.inheritParticleColor = true;
                    ribbon.colorOverLifetime = new ParticleSystem.MinMaxGradient(Color.white);
                    ribbon.colorOverTrail = new ParticleSystem.MinMaxGradient(new Color(1, 1, 1, 1), new Color(1, 1, 1, 0));
                    // Trail width drops to a quarter for streaks and to half for the other kinds.
                    ribbon.widthOverTrailMultiplier = ribbon.widthOverTrailMultiplier * (kind == StreakMaterial ? 0.25f : 0.5f);
                }

                // color over lifetime becomes a plain white fade-out
                var fade = particle.colorOverLifetime;
                // Only a module that is already enabled is replaced, so systems without color over
                // lifetime keep none.
                if (fade.enabled)
                {
                    var neutral = new Gradient();
                    neutral.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                        new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
                    fade.color = new ParticleSystem.MinMaxGradient(neutral);
                }
            }
            Plugin.Log.LogDebug($"UkFx {owner}/{r.name}: particle material {(current ? current.name : "null")} -> {mat.name}");
        }

        /// <summary>
        /// Replaces the start color of every particle system under go, inactive ones included,
        /// whatever color mode it had before.
        /// </summary>
        public static void Tint(GameObject go, Color color)
        {
            if (!go) return;
            foreach (var particle in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main; main.startColor = color;
            }
        }

        /// <summary>
        /// Returns null if the template can't be made. The copy is scaled relative to the template,
        /// so a template scale of (2, 2, 2) with scale 0.5 gives (1, 1, 1). A lifetime of zero or
        /// less leaves destroying the instance to the caller.
        /// </summary>
        public static GameObject Spawn(string nameOrPath, Vector3 position, Quaternion rotation, float scale = 1f, float lifetime = 3f, Transform parent = null, bool ukLook = false)
        {
            var template = Template(nameOrPath, ukLook);
            if (!template) return null;

            var instance = Object.Instantiate(template, position, rotation, parent);
            instance.transform.localScale = template.transform.localScale * scale;
            // The template copy keeps the template's own active flag; the copy is only placed
            // outside the inactive holder, so it is switched on here before playing.
            instance.SetActive(true);
            // Runs after SetActive, so the systems that are active in the copy are found and
            // started together with their children.
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>())
                particle.Play(true);
            if (lifetime > 0) Object.Destroy(instance, lifetime);
            return instance;
        }

        // opaque Master-shader materials are converted to the game's shader; unlit ones
        // carry their texture as emission
        public static void Solidify(GameObject root)
        {
            // Only opaque materials whose shader name begins with "ULTRAKILL/Master" are converted
            // through UkV1Prefabs.ToHG. A material with "Unlit" in its name, in any case, and a
            // texture also gets that texture as white emission at power 1.
            if (!root) return;
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                var materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var m = materials[i];
                    if (m && m.shader && m.shader.name.StartsWith("ULTRAKILL/Master") && !m.IsKeywordEnabled("TRANSPARENCY"))
                    {
                        var converted = UkV1Prefabs.ToHG(m);
                        if (m.name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) >= 0 && m.mainTexture)
                        {
                            converted.SetTexture("_EmTex", m.mainTexture);
                            converted.SetColor("_EmColor", Color.white);
                            converted.SetFloat("_EmPower", 1f);
                            converted.EnableKeyword("_EMISSION");
                        }
                        materials[i] = converted;
                        changed = true;
                    }
                }
                // The array is written back only when a slot changed, so renderers with nothing to
                // convert are left alone.
                if (changed) renderer.sharedMaterials = materials; // the gets hand back copies
            }
        }

        // a projectile ghost carrying a copy of the template, or the fallback if the
        // template is missing
        public static GameObject MakeGhost(string ghostName, string ukPrefab, GameObject fallback, float scale = 1f, Vector3? euler = null)
        {
            // Uses the plain template without the ukLook variant; if it can't be made, the
            // caller's fallback ghost is returned unchanged.
            var template = Template(ukPrefab);
            if (!template) return fallback;

            // The ghost root carries ProjectileGhostController, and the template copy is parented
            // under it at the origin with the optional euler rotation and the scaled template
            // scale.
            var ghost = PrefabAPI.InstantiateClone(new GameObject(ghostName), ghostName, false);
            ghost.AddComponent<ProjectileGhostController>();
            var visual = Object.Instantiate(template, ghost.transform);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
            visual.transform.localScale = template.transform.localScale * scale;

            // opaque materials move into the transparent queue
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
                if (!(renderer is ParticleSystemRenderer))
                {
                    var materials = renderer.sharedMaterials;
                    // Queues up to 2500 are the opaque range, and 2501 is the first transparent
                    // queue. A new material is made for each such slot on every call; these copies
                    // are not cached.
                    for (int i = 0; i < materials.Length; i++)
                        if (materials[i] && materials[i].renderQueue <= 2500)
                            materials[i] = new Material(materials[i]) { renderQueue = 2501 };
                    renderer.sharedMaterials = materials;
                }
            // Line and sprite renderers are switched off entirely on the ghost.
            foreach (var line in visual.GetComponentsInChildren<LineRenderer>(true))
                line.enabled = false;
            foreach (var sprite in visual.GetComponentsInChildren<SpriteRenderer>(true))
                sprite.enabled = false;
            // one-shot systems stay hidden
            foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
                if (!particle.main.loop)
                {
                    var particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (particleRenderer) particleRenderer.enabled = false;
                    var main = particle.main; main.playOnAwake = false;
                }
            // Sets the copy active on its own, whatever the template's own flag was.
            visual.SetActive(true);
            return ghost;
        }
    }
}
