using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// A beam drawn from the gun to the hit point, with an optional muzzle flash and
    /// flickering electric arcs, shrinking and fading over its lifetime.
    /// </summary>
    public class UkBeamEffect : MonoBehaviour
    {
        public float widthScale = 1f;

        public string ukPrefab;
        public bool muzzleFlash;
        public bool gunFlash;

        private static Material lineLook;

        private static readonly Dictionary<string, Color> BeamEndColours =
            new Dictionary<string, Color>
            {
                ["Revolver Beam.prefab"]       = new Color(1f, 0.81f, 0f),
                ["Revolver Beam Super.prefab"] = new Color(0.0f, 0.83f, 1.0f),
                ["Revolver Beam Sharp.prefab"] = new Color(1f, 0.24f, 0.24f)
            };

        private static readonly Color ArcCyan = new Color(0f, 0.835f, 1f, 1f);

        private const float MaxLineWidth = 3f;
        private const float ArcWidthScale = 0.2f;

        /// <summary>The core, with the beam's own shader and colour gradient.</summary>
        private LineRenderer root;
        private float rootWidth;

        /// <summary>The other lines of the prefab, scaled along with the core.</summary>
        private LineRenderer[] copies;
        private float[] copyFactors;

        private LineRenderer arcs;
        private float arcTimer;
        private Texture2D arcFrame;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        /// <summary>The prefab's in-air glow sprites, faded out along with the beam.</summary>
        private SpriteRenderer[] flashes;
        private Color[] flashColors;

        private float age;
        private float life;

        /// <summary>
        /// Gives the core a gradient from a whitened tip to the beam's colour, for the prefabs
        /// that have one, and the shared line material.
        /// </summary>
        private void BeamColours(LineRenderer lr)
        {
            // A null prefab path becomes an empty name, which matches no entry, so the beam keeps
            // its prefab gradient.
            string asset = Path.GetFileName(ukPrefab ?? "");
            // Prefabs missing from the table keep both their own gradient and their own material,
            // because this return also skips the material step below.
            if (!BeamEndColours.TryGetValue(asset, out Color color)) return;

            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.Lerp(Color.white, color, 0.6f), 0f),
                    new GradientColorKey(color, 0.1f),
                    new GradientColorKey(color, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            lr.colorGradient = gradient;

            if (!lineLook)
            {
                Shader shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
                if (shader)
                {
                    // Created once and shared by every beam.
                    lineLook = new Material(shader)
                    {
                        name = "matUkBeamLine",
                        mainTexture = Texture2D.whiteTexture
                    };
                    // This shader doubles the tint, so a mid-grey half-alpha tint leaves the
                    // gradient's vertex colours unchanged.
                    lineLook.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                }
            }
            if (lineLook) lr.sharedMaterial = lineLook;
        }

        /// <summary>
        /// The electricity atlas, or null if it can't be found. The search runs only once.
        /// </summary>
        private static Texture2DArray arcFrames;
        private static bool searchedArcs;

        internal static Texture2DArray ArcFrames()
        {
            // A failed search is remembered too, so a miss is never retried, even if the atlas
            // loads later.
            if (arcFrames || searchedArcs) return arcFrames;
            searchedArcs = true;

            arcFrames = FindArcs();
            if (!arcFrames && UkAssets.UkAssetLoader.available)
            {
                // Loading the electricity line prefab brings its frames into memory.
                try { UkAssets.UkAssetLoader.Load<GameObject>(UkElectricLine.Prefab); }
                catch (Exception ex) { Plugin.Log.LogDebug("ROUK: electricity line prefab: " + ex.Message); }
                // A second search, run only after the prefab load was attempted.
                arcFrames = FindArcs();
            }
            if (!arcFrames) Plugin.Log.LogWarning("ROUK: the electricity frames (T_ElectricArcs) weren't found");
            return arcFrames;
        }

        private static Texture2DArray FindArcs()
        {
            foreach (Texture2DArray a in Resources.FindObjectsOfTypeAll<Texture2DArray>())
                if (a && a.name == "T_ElectricArcs") return a;
            return null;
        }

        /// <summary>
        /// The muzzle of the shooter's first-person gun, when its view model camera is on and
        /// its eye is within 3 m of the reported start; otherwise the start as given.
        /// </summary>
        public static Vector3 GunStart(EffectData data, Vector3 start)
        {
            CharacterBody body = data != null && data.rootObject ? data.rootObject.GetComponent<CharacterBody>() : null;
            V1FirstPerson gun = body ? body.GetComponent<V1FirstPerson>() : null;
            if (!gun || !gun.viewModel || !gun.viewModel.vmCameraEnabled) return start;

            Transform eye = gun.viewModel.vmCamera.transform.parent;
            // 9 is 3 m squared. A start farther from the eye than that is kept as given.
            if (!eye || (start - eye.position).sqrMagnitude > 9f) return start;

            Vector3 muzzle;
            return gun.viewModel.TryMuzzle(out muzzle) ? muzzle : start;
        }

        private void Start()
        {
            var effect = GetComponent<EffectComponent>();
            EffectData data = effect ? effect.effectData : null;
            Vector3 start = data != null ? data.start : transform.position;
            // Without effect data, the beam runs 50 m along this object's forward.
            Vector3 endpoint = data != null ? data.origin : transform.position + transform.forward * 50f;
            Vector3 from = start;
            start = GunStart(data, start);

            // Whether the start was moved onto a first-person gun's muzzle.
            bool hasBarrel = (start - from).sqrMagnitude > 0.0001f;

            float scale = ROUK.Movement.V1Motor.Scale;

            GameObject prefab = UkFx.Spawn(ukPrefab, start, Util.QuaternionSafeLookRotation(endpoint - start),
                1f, 0f, transform);
            if (!prefab)
            {
                Destroy(gameObject);
                return;
            }

            // The prefab's first child is the muzzle flash: it is moved onto the start of the
            // beam and scaled, or all sprites are hidden when there is no flash to show.
            if ((muzzleFlash || (gunFlash && hasBarrel)) && prefab.transform.childCount > 0)
            {
                Transform fl = prefab.transform.GetChild(0);
                fl.SetPositionAndRotation(start, prefab.transform.rotation);
                // This multiplies the flash's existing scale rather than replacing it.
                fl.localScale *= scale * widthScale;
                // When the flash has any UkSpriteController, no sprites are tracked for fading.
                // They are still enabled below.
                flashes = fl.GetComponentsInChildren<UkSpriteController>(true).Length == 0
                    ? fl.GetComponentsInChildren<SpriteRenderer>(true)
                    : new SpriteRenderer[0];
                foreach (var sr in fl.GetComponentsInChildren<SpriteRenderer>(true)) sr.enabled = true;
                flashColors = new Color[flashes.Length];
                for (int i = 0; i < flashes.Length; i++)
                {
                    flashes[i].enabled = true;
                    flashColors[i] = flashes[i].color;
                }
            }
            else
            {
                foreach (var sr in prefab.GetComponentsInChildren<SpriteRenderer>(true))
                    sr.enabled = false;
            }

            LineRenderer[] all = prefab.GetComponentsInChildren<LineRenderer>(true);
            root = prefab.GetComponent<LineRenderer>();
            rootWidth = root ? root.widthMultiplier : 1f;

            var opaques = new List<LineRenderer>();
            var factors = new List<float>();
            foreach (LineRenderer lr in all)
            {
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, start);
                lr.SetPosition(1, endpoint);
                if (lr == root)
                {
                    lr.enabled = true;
                    BeamColours(lr);
                }
                else if (lr.sharedMaterial && lr.sharedMaterial.name.Contains("ElectricArcs"))
                {
                    // The arcs draw only when the atlas is found; each gets its own frame texture.
                    Texture2DArray arcs = ArcFrames();
                    // The arcs line stays hidden without the atlas, and arcs, arcFrame and the
                    // property-block work in Update are then never set up.
                    lr.enabled = arcs;
                    if (arcs)
                    {
                        this.arcs = lr;
                        // CopyTexture needs matching size and format, so the frame copies the
                        // atlas's width, height and format, without mipmaps.
                        arcFrame = new Texture2D(arcs.width, arcs.height, arcs.format, false)
                        {
                            filterMode = FilterMode.Point
                        };
                    }
                }
                else
                {
                    lr.enabled = true;
                    // The factor multiplies the core's width, capped.
                    opaques.Add(lr);
                    // A copy with widthMultiplier 5 is drawn at 3 times the core's width.
                    factors.Add(Mathf.Min(lr.widthMultiplier, MaxLineWidth));
                }
            }
            copies = opaques.ToArray();
            copyFactors = factors.ToArray();

            // The lifetime in seconds follows the core's width. A width of 1.5 lasts 1 s.
            life = rootWidth / 1.5f;
            Apply(1f);
            // The 0.05 s margin lets Update run past the lifetime, where t is clamped to 0.
            Destroy(gameObject, life + 0.05f);
        }

        /// <summary>
        /// Sets the core's and the copies' widths for a remaining fraction t of the lifetime.
        /// </summary>
        private void Apply(float t)
        {
            float scale = ROUK.Movement.V1Motor.Scale;
            // For example, rootWidth 1, t 0.5, Scale 1 and widthScale 1 give a width of 0.5.
            float width = rootWidth * t * scale * widthScale;
            if (root) root.widthMultiplier = width;
            for (int i = 0; i < copies.Length; i++)
                if (copies[i]) copies[i].widthMultiplier = width * copyFactors[i];
        }

        private void Update()
        {
            // Both stay unset when no prefab spawned and the object is waiting to be destroyed.
            if (!root && copies == null) return;
            float dt = Time.deltaTime;
            age += dt;
            // The 0.01 s floor avoids dividing by zero when the core's width is 0.
            float t = Mathf.Clamp01(1f - age / Mathf.Max(life, 0.01f));

            Apply(t);
            // The prefab's own glow sprites are on the same fade as the beam.
            if (flashes != null)
                for (int i = 0; i < flashes.Length; i++)
                    if (flashes[i])
                    {
                        Color fc = flashColors[i];
                        fc.a *= t;
                        flashes[i].color = fc;
                    }
            if (!arcs) return;
            arcTimer -= dt;
            if (arcTimer > 0f) return;
            // New arcs are drawn at most every 0.05 s, about 20 times a second, not every frame.
            arcTimer = 0.05f;

            // A random frame of the atlas, drawn through a property block.
            Texture2DArray frames = ArcFrames();
            if (frames && arcFrame)
            {
                Graphics.CopyTexture(frames, UnityEngine.Random.Range(0, frames.depth), arcFrame, 0);
                arcs.GetPropertyBlock(block);
                // A property block sets the texture per renderer, so the shared material is left
                // untouched.
                block.SetTexture("_MainTex", arcFrame);
                arcs.SetPropertyBlock(block);
            }
            // 15–20 times 0.2 gives 3–4, then scaled by the character's Scale and widthScale.
            arcs.widthMultiplier = UnityEngine.Random.Range(15f, 20f) * ArcWidthScale * ROUK.Movement.V1Motor.Scale * widthScale;
            arcs.startColor = Color.Lerp(Color.white, ArcCyan, UnityEngine.Random.value);
            arcs.endColor = Color.Lerp(Color.white, ArcCyan, UnityEngine.Random.value);
        }

        private void OnDestroy()
        {
            // The line material is shared across beams and stays; the frame copy is this beam's own.
            if (arcFrame) Destroy(arcFrame);
        }
    }
}
