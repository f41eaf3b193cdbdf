/*
 * Draws a flickering electric line between two points, either for a networked effect or through
 * SpawnLocal. Begin does the setup for both paths: a two-point world-space LineRenderer, a point
 * light and a sound at the midpoint, and a first Flick. SpawnLocal calls Begin before Unity runs
 * Start, and the started flag makes Start skip it. Update then lowers a fade value from 1 to 0
 * over one second. Every 0.05 s it calls Flick again, which picks a new frame or sprite, a new
 * width and new end colours, with the colours' alpha scaled by the fade.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// A flickering electric line between two endpoints, with a cyan point light at its middle,
    /// fading out over a second. The endpoints come from EffectData.start / .origin, or from
    /// SpawnLocal.
    /// </summary>
    public class UkElectricLine : MonoBehaviour
    {
        /// <summary>
        /// UkBeamEffect.ArcFrames loads this prefab when the T_ElectricArcs atlas isn't in memory
        /// yet.
        /// </summary>
        public const string Prefab = "Assets/Particles/ElectricityLine.prefab";

        public float minWidth = 2f;
        public float maxWidth = 6f;

        /// <summary>
        /// Optional debug hooks. Flick clears debugFrame before calling it, so only the first line
        /// that has a frame reports.
        /// </summary>
        internal static Action<Texture2D, Texture2DArray> debugFrame;
        internal static Action<Vector3, Vector3, float> debugArc;

        private static readonly string[] Bolts =
            {"lightning2", "lightning2b", "lightning2c", "lightning2d"};

        private static Texture2D[] bolts;
        private static Material look;

        /// <summary>
        /// A line spawned on this machine only, without an effect component.
        /// </summary>
        public static void SpawnLocal(Vector3 from, Vector3 to, float minWidth, float maxWidth)
        {
            var go = new GameObject("UkElectricLine");
            var line = go.AddComponent<UkElectricLine>();
            line.minWidth = minWidth;
            line.maxWidth = maxWidth;
            // Begin runs here, before this component's Start, so Start sees started already set
            // and does not look for an EffectComponent.
            line.Begin(from, to);
        }

        private Vector3 from;
        private Vector3 to;
        private bool started;
        private LineRenderer line;
        private Light glow;
        private Texture2D frame;
        private float fade = 1f;
        private float cooldown;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        private void Start()
        {
            // Lines made by SpawnLocal have no effect data, and without this check Start would
            // destroy them.
            if (started) return;

            var effect = GetComponent<EffectComponent>();
            EffectData data = effect ? effect.effectData : null;
            // An effect without data has no endpoints, so the object is removed instead of drawing
            // anything.
            if (data == null) { Destroy(gameObject); return; }

            // A genericFloat of 1 or more selects the wide variant, 8–15 instead of the default
            // 2–6 before Scale.
            if (data.genericFloat >= 1f)
            {
                minWidth = 8f;
                maxWidth = 15f;
            }
            Begin(data.start, data.origin);
        }

        private static Material Look()
        {
            // One material is cached for all lines. If the shader can't be found this returns null
            // and the line gets no material.
            if (look) return look;
            Shader shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            if (!shader) return null;

            look = new Material(shader)
            {
                name = "ROUK_ElectricityLine",
                mainTexture = Texture2D.whiteTexture
            };
            look.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return look;
        }

        /// <summary>The geometry and the renderer, once the endpoints are known.</summary>
        private void Begin(Vector3 start, Vector3 end)
        {
            started = true;
            from = start;
            to = end;
            // The light and the sound are placed at this midpoint.
            transform.position = Vector3.Lerp(from, to, 0.5f);

            line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = Look();

            // This line's own frame texture, into which atlas frames are copied.
            Texture2DArray arcs = UkBeamEffect.ArcFrames();
            // The frame texture is only made when the atlas exists. Without it, Flick falls back
            // to the bundle's lightning sprites.
            if (arcs)
            {
                frame = new Texture2D(arcs.width, arcs.height, arcs.format, false)
                {
                    filterMode = FilterMode.Point
                };
            }

            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.0f, 0.8823529f, 1.0f);
            glow.intensity = 5f;
            // With Scale 1 the light reaches 10 m. Its intensity is left at 5 while the line
            // fades.
            glow.range = 10f * ROUK.Movement.V1Motor.Scale;

            ROUK.Common.V1Sound.PlayAt("ROUK_ElectricLine", transform.position);

            debugArc?.Invoke(from, to, maxWidth);
            Flick();
        }

        /// <summary>Random frame, width and cyan, independent per end.</summary>
        private void Flick()
        {
            Texture2DArray frames = UkBeamEffect.ArcFrames();
            if (frames && frame)
            {
                // Copies one random slice of the atlas into this line's own texture. CopyTexture
                // needs the same size and format, which is why the frame was created from the
                // atlas's dimensions.
                Graphics.CopyTexture(frames, UnityEngine.Random.Range(0, frames.depth), frame, 0);
                // The material is shared, so the frame is drawn through a property block.
                line.GetPropertyBlock(block);
                block.SetTexture("_MainTex", frame);
                line.SetPropertyBlock(block);
            }
            else
            {
                Texture2D[] bolts = Fallback();
                if (bolts.Length > 0)
                {
                    line.GetPropertyBlock(block);
                    block.SetTexture("_MainTex", bolts[UnityEngine.Random.Range(0, bolts.Length)]);
                    line.SetPropertyBlock(block);
                }
            }

            // Reported once, for the first line that has a frame.
            if (debugFrame != null && frame)
            {
                // The handler is cleared before it is invoked, so a handler that throws is not
                // called again on the next flicker.
                var report = debugFrame;
                debugFrame = null;
                report(frame, UkBeamEffect.ArcFrames());
            }

            // With the defaults and Scale 1 the width is a fresh random value between 2 and 6 on
            // each flicker.
            line.widthMultiplier = UnityEngine.Random.Range(minWidth, maxWidth) * ROUK.Movement.V1Motor.Scale;
            // Each end is shaded independently, somewhere between cyan and white.
            Color start = Color.Lerp(Cyan, Color.white, UnityEngine.Random.value);
            Color end = Color.Lerp(Cyan, Color.white, UnityEngine.Random.value);
            // Both colours have an alpha of 1, so the end alpha equals fade. At half a second in
            // it is 0.5.
            start.a *= fade;
            end.a *= fade;
            line.startColor = start;
            line.endColor = end;
        }

        /// <summary>
        /// The lightning sprites from the bundle, used when the electricity atlas is missing.
        /// Loaded once; empty when none could be loaded.
        /// </summary>
        private static Texture2D[] Fallback()
        {
            // The result is cached even when it is empty, so the bundle is searched only once. A
            // failed load just leaves that sprite out.
            if (bolts != null) return bolts;

            var found = new List<Texture2D>();
            foreach (string name in Bolts)
            {
                Texture2D tex = null;
                try
                {
                    tex = UkAssets.UkAssetLoader.available
                        ? UkAssets.UkAssetLoader.Load<Texture2D>("Assets/Textures/Sprites/" + name + ".png")
                        : null;
                }
                catch (Exception) { }
                if (tex) found.Add(tex);
            }
            return bolts = found.ToArray();
        }

        private void Update()
        {
            if (!line) return;
            float dt = Time.deltaTime;

            // With FadeSpeed 1, fade reaches 0 after one second of frames, and the object is then
            // destroyed.
            fade = Mathf.MoveTowards(fade, 0f, dt * FadeSpeed);
            if (fade <= 0f) { Destroy(gameObject); return; }

            // Frames inside the 0.05 s cooldown only count it down. The first Update after Begin
            // flickers immediately because the cooldown starts at 0.
            if (cooldown > 0f) { cooldown = Mathf.MoveTowards(cooldown, 0f, dt); return; }
            cooldown = Flicker;
            Flick();
        }

        private void OnDestroy()
        {
            // The frame copy belongs to this line, while the material stays shared.
            if (frame) Destroy(frame);
        }
        private const float FadeSpeed = 1f;
        private const float Flicker = 0.05f;

        private static readonly Color Cyan = new Color(0.0f, 0.8842337f, 1f, 1f);
    }
}
