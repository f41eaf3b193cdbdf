using System;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Style;
using ROUK.UkAssets;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Visuals
{
    /// <summary>The blood templates, in the order of UkBlood.Paths.</summary>
    internal enum UkGore : byte { Head, Limb, Body, Small, Smallest, Splatter }

    /// <summary>
    /// ULTRAKILL's blood particle prefabs, loaded from its assets, scaled to this
    /// game's bodies and played at hits and kills. Their materials are rebuilt with a
    /// shader this game carries; start speed and gravity are scaled with the splatter.
    /// </summary>
    internal static class UkBlood
    {
        /// <summary>
        /// Paths, Clips, DarkestRed, templates and tried are all indexed by (int)UkGore, so they
        /// must keep the same order and length.
        /// </summary>
        static readonly string[] Paths =
        {
            "Assets/Particles/Blood/BS Head.prefab",
            "Assets/Particles/Blood/BS Limb.prefab",
            "Assets/Particles/Blood/BS Body.prefab",
            "Assets/Particles/Blood/BS Body Small.prefab",
            "Assets/Particles/Blood/BS Body Smallest.prefab",
            "Assets/Particles/Blood/BS Splatter.prefab"
        };
        /// <summary>Sounds by name, for templates whose prefab carries no clip.</summary>
        static readonly string[] Clips =
        {
            "HeadBreak2", "LimbBreak", "Impacts_SIMPLE_003",
            "Impacts_SIMPLE_003", "Impacts_SIMPLE_003", "HeadBreak2"
        };
        /// <summary>
        /// The darkest red of each template's random start colour, used for the root
        /// system and for systems with trails.
        /// </summary>
        static readonly float[] DarkestRed = { 0.41f, 0.46f, 0.52f, 0.52f, 0.52f, 0.41f };

        const float UkGravity = 40f;
        const float Lifetime = 11f;           // seconds before a spawned splatter is destroyed
        /// <summary>
        /// Pitch is random in 0.75..1.5, and start speed and gravity are multiplied by 1.5 on top
        /// of the size.
        /// </summary>
        const float Spread = 1.5f;            // upper end of the pitch range, and the speed factor

        static readonly Template[] templates = new Template[6];
        static readonly bool[] tried = new bool[6];
        static Transform holder;

        internal static Action<string> debugBlood;

        /// <summary>The bundle's materials rebuilt with a shader RoR2 carries.</summary>
        static readonly System.Collections.Generic.Dictionary<Material, Material> looks
            = new System.Collections.Generic.Dictionary<Material, Material>();

        private class Template
        {
            public GameObject root;
            public ParticleSystem.MinMaxCurve[] speed;
            public ParticleSystem.MinMaxCurve[] gravity;
            public AudioClip clip;
            /// <summary>
            /// Used when the prefab has no AudioSource.
            /// </summary>
            public float volume = 0.4f;
        }

        public static void Init()
        {
            UkBloodStains.Init();
        }

        // Kill bursts: normal enemies throw one part once, heavy hulls every part twice
        // and champions every part sixteen times, the later sets scattered around the corpse.
        const int NormalDeathParts = 1;
        const int HeavyDeathSets = 2;
        const float HeavyDeathSpread = 2f;
        const int ChampionDeathSets = 16;
        const float ChampionDeathSpread = 3f;
        static readonly UkGore[] DeathParts = { UkGore.Head, UkGore.Body, UkGore.Limb, UkGore.Limb };

        /// <summary>
        /// Server: work out which splatters this hit throws and send it to everyone.
        /// Bleed ticks throw a small, quiet splatter somewhere on the body.
        /// </summary>
        public static void OnHit(CharacterBody attacker, DamageReport report, string hitter, bool weak, bool dead)
        {
            // Server only; a report without damage info or a victim throws nothing.
            if (!NetworkServer.active || !attacker || report?.damageInfo == null || !report.victimBody) return;
            var d = report.damageInfo;

            // bleed ticks: a small, quiet splatter somewhere on the body
            if (d.dotIndex == DotController.DotIndex.Bleed || d.dotIndex == DotController.DotIndex.SuperBleed)
            {
                var v = report.victimBody;
                // The point lies within half the body radius, and at least 0.1: a body of radius 3
                // gets a point up to 1.5 from its core.
                var at = v.corePosition + UnityEngine.Random.insideUnitSphere * Mathf.Max(0.1f, v.radius * 0.5f);
                debugBlood?.Invoke($"server bleed tick ({d.dotIndex}) on {v.name}");
                NetMessages.Send(new ClientBlood
                {
                    hitGore = (byte)UkGore.Small, hitAt = at,
                    hitScale = v.isChampion ? 2f : 1f, quiet = true, big = 1f,
                }, false);
                // A bleed tick never throws kill blood, even when it kills.
                return;
            }
            // Other damage over time, hits with no hitter, and fire throw nothing.
            if (d.dotIndex != DotController.DotIndex.None || string.IsNullOrEmpty(hitter) || hitter == "fire") return;

            hitter = V1BloodHealing.WeaponHitter(attacker, hitter);
            var victim = report.victimBody;

            float big = victim.isChampion ? 2f : 1f;
            // A zero position is taken as unset.
            Vector3 hitPoint = d.position != Vector3.zero ? d.position : victim.corePosition;

            // A hit is heavy when it deals at least 2.5 times the attacker's damage stat, or
            // kills: stat 12 and a hit of 30 give 30/12/2.5 = 1. A zero stat always counts as
            // heavy.
            bool heavyFall = (attacker.damage > 0 ? d.damage / attacker.damage / 2.5f : 1f) >= 1f || dead;
            bool explosion = hitter == "explosion";
            UkGore? hit = null;
            // Weak and heavy together, or hammer or heavy punch, give a head splatter. Explosions
            // give a limb half the time and nothing otherwise. Anything else gives body or small
            // by heaviness.
            if (weak && heavyFall || hitter == "hammer" || hitter == "heavypunch") hit = UkGore.Head;
            else if (explosion) { if (UnityEngine.Random.value < 0.5f) hit = UkGore.Limb; }
            else hit = heavyFall ? UkGore.Body : UkGore.Small;

            // A drill hit on a champion comes out 2 × 2 = 4 times the size.
            var msg = new ClientBlood
            {
                hitGore = hit.HasValue ? (byte)hit.Value : ClientBlood.None, hitAt = hitPoint,
                hitScale = (hitter == "drill" ? 2f : 1f) * big,
                quiet = hitter == "nail" || hitter == "sawblade", big = big,
            };
            if (dead)
            {
                bool heavy = !victim.isChampion && victim.hullClassification != HullClassification.Human;
                // Champions throw 16 sets of all 4 parts, 64 splatters. Non-human hulls throw 2
                // sets of 4. Human hulls throw one set with only the first part, a head.
                msg.deathSets = (byte)(victim.isChampion ? ChampionDeathSets : heavy ? HeavyDeathSets : 1);
                msg.deathParts = (byte)(victim.isChampion || heavy ? DeathParts.Length : NormalDeathParts);
                msg.deathSpread = victim.isChampion ? ChampionDeathSpread : heavy ? HeavyDeathSpread : 1f;
                msg.deathAt = victim.corePosition;
                // The scatter is half the body radius, and zero when there is only one set.
                msg.deathAcross = msg.deathSets > 1 ? Mathf.Max(0f, victim.radius) * 0.5f : 0f;
            }
            // When there is nothing to show, no message is sent.
            if (msg.hitGore == ClientBlood.None && msg.deathSets == 0) return;
            debugBlood?.Invoke($"server {(hit.HasValue ? hit.Value.ToString() : "no hit blood")} x{msg.hitScale}" +
                $" ({hitter}), kill sets {msg.deathSets} spread {msg.deathSpread}");
            NetMessages.Send(msg, false);
        }

        internal static void Show(ClientBlood m)
        {
            // only the kill's first set carries sound; later sets are scattered around the corpse
            if (m.hitGore != ClientBlood.None)
                SpawnLocal((UkGore)m.hitGore, m.hitAt, m.hitScale, m.quiet, sound: true);
            // Parts per set are capped at the length of DeathParts, whatever deathParts arrives.
            for (int set = 0; set < m.deathSets; set++)
                for (int i = 0; i < m.deathParts && i < DeathParts.Length; i++)
                {
                    var gore = DeathParts[i];
                    var at = m.deathAt + (set == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * m.deathAcross);
                    debugBlood?.Invoke($"burst {gore} x{m.big} spread {m.deathSpread} at {at:F1}");
                    SpawnLocal(gore, at, m.big, false, spread: m.deathSpread, sound: set == 0);
                }
        }

        /// <summary>One splatter at a point, resolved from this client's own assets.</summary>
        internal static void SpawnLocal(UkGore gore, Vector3 at, float scale, bool quiet, float spread = 1f, bool sound = true)
        {
            // The clip is resolved even without a template, so a sound can play when the prefab
            // failed to load.
            var t = Get(gore);
            // a clip by name when the prefab carries none
            var clip = sound ? (t != null && t.clip ? t.clip : V1Sound.Clip(Clips[(int)gore])) : null;
            // Quiet plays at 80%: the default 0.4 becomes 0.32.
            float volume = (t != null ? t.volume : 0.4f) * (quiet ? 0.8f : 1f);
            if (clip) V1Sound.PlayClip(clip, at, volume, UnityEngine.Random.Range(0.75f, Spread), false);
            // the sound still plays when blood is turned off
            if (V1Config.BloodEnabled != null && !V1Config.BloodEnabled.Value) return;
            if (t == null || !t.root) return;

            // the body scale times the requested size
            float k = V1Motor.Scale * scale;
            var root = UnityEngine.Object.Instantiate(t.root, at, Quaternion.identity);
            root.transform.localScale = Vector3.one * k;

            // gravity modifier relative to this game's gravity
            float gravity = UkGravity * k / Mathf.Max(1f, -Physics.gravity.y);
            // Gravity above rescales 40 to this world's gravity: k 1 under gravity -30 gives 1.33,
            // and Max(1) keeps it finite when gravity is zero or upward.
            var systems = root.GetComponentsInChildren<ParticleSystem>(true);
            // The saved curves match the copy's systems by index; the bound stops at the shorter
            // list.
            for (int i = 0; i < systems.Length && i < t.speed.Length; i++)
            {
                var main = systems[i].main;
                // With k 2 and spread 1, particles start at 2 × 1.5 = 3 times the template's
                // speed.
                main.startSpeed = Scaled(t.speed[i], k * Spread * spread);
                main.gravityModifier = Scaled(t.gravity[i], gravity * Spread * spread);
            }

            // templates sit under an inactive holder, so the copy is activated before playing
            root.SetActive(true);
            foreach (var ps in systems) ps.Play(false);
            // Every copy is destroyed after Lifetime, whether or not its particles are done.
            UnityEngine.Object.Destroy(root, Lifetime);
            if (debugBlood != null && systems.Length > 0)
            {
                var m = systems[0].main;
                var rend = systems[0].GetComponent<ParticleSystemRenderer>();
                var mat = rend ? rend.sharedMaterial : null;
                debugBlood($"live {gore}: colour {m.startColor.mode} {m.startColor.colorMin}..{m.startColor.colorMax}, " +
                           $"material {(mat ? mat.name + " / " + mat.shader.name + (mat.HasProperty("_TintColor") ? " tint " + mat.GetColor("_TintColor") : "") : "none")}, " +
                           $"trail {(rend && rend.trailMaterial ? rend.trailMaterial.name : "none")}");
            }
            debugBlood?.Invoke($"shown {gore} x{scale} at {at:F1}: {systems.Length} systems, clip {(clip ? clip.name : "none")}");
        }

        /// <summary>Multiply a curve's values while keeping its mode.</summary>
        static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve c, float s)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return new ParticleSystem.MinMaxCurve(c.constant * s);
                case ParticleSystemCurveMode.TwoConstants: return new ParticleSystem.MinMaxCurve(c.constantMin * s, c.constantMax * s);
                // Curve modes keep their shape and only the multiplier changes; c is a copy, so
                // the template's curve is untouched.
                default: c.curveMultiplier *= s; return c;
            }
        }

        private static Template Get(UkGore gore)
        {
            int i = (int)gore;
            if (tried[i]) return templates[i];
            // This is set before the load attempt, so a template that failed stays null for the
            // session and is never retried.
            tried[i] = true;

            if (!UkAssetLoader.available) return null;
            var source = UkAssetLoader.Load<GameObject>(Paths[i]);
            if (!source) return null;

            // one inactive holder for all templates, kept across scenes
            if (!holder)
            {
                holder = new GameObject("ROUK_BloodTemplates").transform;
                holder.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder.gameObject);
            }

            var t = new Template();
            var sourceAudio = source.GetComponent<AudioSource>();
            // The prefab's own clip and volume win over the named clip and 0.4.
            if (sourceAudio) { t.clip = sourceAudio.clip; t.volume = sourceAudio.volume; }

            // Made under the inactive holder, the copy never runs on its own.
            var root = UnityEngine.Object.Instantiate(source, holder);
            root.name = source.name;
            var renderers = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
            // the original materials are read before Sanitize rewrites them
            var was = new Material[renderers.Length][];
            for (int r = 0; r < renderers.Length; r++) was[r] = renderers[r].sharedMaterials;
            UkV1Prefabs.Sanitize(root, 0, true, false, false, false);
            for (int r = 0; r < renderers.Length; r++)
            {
                var m = was[r];
                debugBlood?.Invoke($"{source.name}/{renderers[r].name}: {string.Join(", ", System.Array.ConvertAll(m, x => !x ? "none" : $"{x.name} ({(x.shader ? x.shader.name : "-")}, colour {(x.HasProperty("_Color") ? x.color.ToString() : x.HasProperty("_TintColor") ? x.GetColor("_TintColor").ToString() : "-")})"))}");
                // each material rebuilt with a shader RoR2 carries
                var ms = new Material[m.Length];
                // Look caches by source material, so a material shared by several renderers is
                // rebuilt once.
                for (int j = 0; j < m.Length; j++) ms[j] = Look(m[j]);
                renderers[r].sharedMaterials = ms;

                // the particle colour stream has to be active for the start colour to show
                var streams = new System.Collections.Generic.List<ParticleSystemVertexStream>();
                renderers[r].GetActiveVertexStreams(streams);
                debugBlood?.Invoke($"{source.name}/{renderers[r].name} streams: {string.Join(",", streams)}");
                if (!streams.Contains(ParticleSystemVertexStream.Color))
                {
                    streams.Add(ParticleSystemVertexStream.Color);
                    renderers[r].SetActiveVertexStreams(streams);
                }
            }

            var root_ps = root.GetComponent<ParticleSystem>();
            var all = root.GetComponentsInChildren<ParticleSystem>(true);
            t.speed = new ParticleSystem.MinMaxCurve[all.Length];
            t.gravity = new ParticleSystem.MinMaxCurve[all.Length];
            for (int j = 0; j < all.Length; j++)
            {
                var ps = all[j];
                var main = ps.main;
                t.speed[j] = main.startSpeed;
                t.gravity[j] = main.gravityModifier;
                // simulated in world space
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // follows the root's scale
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // played by ours at the hit, never on their own
                main.playOnAwake = false;

                // a random red between the template's floor and full red
                float darkest = DarkestRed[i];
                // The root and trail systems use the template's darkest red as their floor; the
                // others use 0.59.
                bool darkFloor = ps == root_ps || ps.trails.enabled;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(darkFloor ? darkest : 0.59f, 0f, 0f, 1f),
                    new Color(1f, 0f, 0f, 1f));

                // trails take the particle's colour
                if (ps.trails.enabled)
                {
                    var trail = ps.trails;
                    debugBlood?.Invoke($"{root.name}/{ps.name} trail: inherit {trail.inheritParticleColor}, colour {trail.colorOverTrail.color}/{trail.colorOverLifetime.color}");
                    trail.inheritParticleColor = true;
                }

                // particles die on touching the world; only the root reports its collisions
                var col_ = ps.collision;
                col_.enabled = true;
                col_.type = ParticleSystemCollisionType.World;
                col_.mode = ParticleSystemCollisionMode.Collision3D;
                col_.collidesWith = LayerIndex.world.mask;
                col_.quality = ParticleSystemCollisionQuality.High;
                // Full lifetime loss and no bounce end a particle at its first contact.
                col_.lifetimeLoss = new ParticleSystem.MinMaxCurve(1f);
                col_.bounce = new ParticleSystem.MinMaxCurve(0f);
                col_.dampen = new ParticleSystem.MinMaxCurve(1f);
                // Particles collide at a hundredth of their size.
                col_.radiusScale = 0.01f;
                col_.enableDynamicColliders = true;
                // Collision messages go to the UkBloodStainer added to the root below.
                col_.sendCollisionMessages = ps == root_ps;
            }

            if (root_ps) root_ps.gameObject.AddComponent<UkBloodStainer>();
            t.root = root;
            templates[i] = t;
            return t;
        }

        /// <summary>
        /// A material this game can draw: ULTRAKILL's own look where one exists for a
        /// non-Multiply shader, otherwise `Legacy Shaders/Particles/Alpha Blended` with
        /// the original texture, point-filtered.
        /// </summary>
        private static Material Look(Material m)
        {
            if (!m) return null;
            if (looks.TryGetValue(m, out var cached)) return cached;

            string shader = m.shader ? m.shader.name : "";
            bool mul = shader.Contains("Multiply");
            // Only non-Multiply ULTRAKILL shaders get their own look; anything else, or a look
            // that fails, falls to the legacy shader.
            var look = !mul && shader.StartsWith("ULTRAKILL/") ? UkFx.UkLookMaterial(m) : null;
            if (!look)
            {
                var probe = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
                if (probe)
                {
                    look = new Material(probe)
                    {
                        name = m.name + " (ROUK blood)",
                        mainTexture = m.mainTexture ? m.mainTexture : Texture2D.whiteTexture
                    };
                    // This shader doubles the tint, so grey 0.5 keeps the texture's colour; alpha
                    // 0.2 makes Multiply originals fainter than the 0.5 of the others.
                    look.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, mul ? 0.2f : 0.5f));
                    // This changes the shared texture itself, for every material using it.
                    if (look.mainTexture) look.mainTexture.filterMode = FilterMode.Point;
                }
            }
            // A null result is cached too, so a missing shader is not looked up again for this
            // material.
            looks[m] = look;
            return look;
        }
    }

    /// <summary>
    /// One splatter, or one burst of kill-blood shapes, to everyone - the server
    /// computes it once (where the damage numbers are) and each client spawns its
    /// own, so no clip or prefab crosses the network.
    /// </summary>
    internal struct ClientBlood : INetMessage
    {
        /// <summary>`hitGore` is a byte with this as "no hit blood": a body part is never 255.</summary>
        public const byte None = 255;
        public byte hitGore;
        public Vector3 hitAt;
        public float hitScale;
        /// <summary>Size of the kill parts and the bleed splatter.</summary>
        public float big;
        /// <summary>Lower volume - for nails, sawblades and bleed ticks.</summary>
        public bool quiet;
        /// <summary>How many times the kill parts are thrown out.</summary>
        public byte deathSets;
        /// <summary>How many kill parts are thrown out per set.</summary>
        public byte deathParts;
        public Vector3 deathAt;
        /// <summary>Speed and gravity factor of the kill parts.</summary>
        public float deathSpread;
        /// <summary>How far the later sets are scattered around `deathAt`.</summary>
        public float deathAcross;

        public void Serialize(NetworkWriter w)
        {
            // Hit fields are written only when there is hit blood, and kill fields only when there
            // are sets. Deserialize must read in the same order and under the same conditions.
            w.Write(hitGore);
            if (hitGore != ClientBlood.None)
            {
                w.Write(hitAt);
                w.Write(hitScale);
                w.Write(quiet);
            }
            w.Write(big);
            w.Write(deathSets);
            if (deathSets > 0)
            {
                w.Write(deathParts);
                w.Write(deathAt);
                w.Write(deathSpread);
                w.Write(deathAcross);
            }
        }

        public void Deserialize(NetworkReader r)
        {
            hitGore = r.ReadByte();
            if (hitGore != ClientBlood.None) { hitAt = r.ReadVector3(); hitScale = r.ReadSingle(); quiet = r.ReadBoolean(); }
            big = r.ReadSingle();
            deathSets = r.ReadByte();
            if (deathSets > 0) { deathParts = r.ReadByte(); deathAt = r.ReadVector3(); deathSpread = r.ReadSingle(); deathAcross = r.ReadSingle(); }
        }

        public void OnReceived() { UkBlood.Show(this); }
    }
}
