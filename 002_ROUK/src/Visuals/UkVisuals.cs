/*
 * UkEnviroGibs throws debris chunks off the world surface nearest a point, and UkGibChunk moves
 * each chunk by hand with gravity, damped bounces and a resting state instead of a rigidbody.
 * Spawn can be called directly or runs from Start when the component sits on an effect object.
 * Chunks are copies of UkFx templates that wear the surface's material, or their own material
 * after Solidify, and are destroyed after five seconds. Distances, speeds, gravity and sizes all
 * scale with V1Motor.Scale.
 */
using UnityEngine;
using RoR2;

namespace ROUK.Visuals
{
    public class UkEnviroGibs : MonoBehaviour
    {
        /// <summary>
        /// One of these three chunk prefabs is picked at random for each chunk.
        /// </summary>
        static readonly string[] Chunks = {
            "Assets/Particles/EnviroGibs/EnvironmentChunk.prefab", "Assets/Particles/EnviroGibs/EnvironmentChunk2.prefab", "Assets/Particles/EnviroGibs/EnvironmentChunk3.prefab",
        };

        public int amount = 5;
        public float sizeMultiplier = 1;

        void Start()
        {
            var fx = GetComponent<EffectComponent>();
            // Uses the effect data's origin when the object carries an EffectComponent with data,
            // and its own position otherwise.
            Spawn(fx && fx.effectData != null ? fx.effectData.origin : transform.position, amount, sizeMultiplier);
        }

        /// <summary>
        /// Trail material shared by every chunk, created on first need.
        /// </summary>
        static Material trailLook;

        /// <summary>
        /// Optional listener for status text; when it is null, Spawn reports nothing.
        /// </summary>
        internal static System.Action<string> debugGibs;

        /// <summary>
        /// Casts six axis-aligned rays up to 5 × scale long and keeps the shortest hit; with no hit
        /// nothing spawns. A chunk whose template fails to load is skipped, so fewer than amount
        /// may appear.
        /// </summary>
        public static void Spawn(Vector3 origin, int amount, float sizeMultiplier)
        {
            float scale = ROUK.Movement.V1Motor.Scale;

            // find the nearest world surface around the origin
            RaycastHit hit = default;
            bool found = false;
            foreach (var d in new Vector3[] { Vector3.down, Vector3.up, Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (Physics.Raycast(origin, d, out var h, 5 * scale, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    if (!found || h.distance < hit.distance) { hit = h; found = true; }
            if (!found) { debugGibs?.Invoke("no surface"); return; }

            // the chunks wear the surface's own material, unless it is a particle renderer
            var surfaceRenderer = hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>();
            Material surface = surfaceRenderer
                && !(surfaceRenderer is ParticleSystemRenderer) ? surfaceRenderer.sharedMaterial : null;
            for (int i = 0; i < amount; i++)
            {
                var template = UkFx.Template(Chunks[UnityEngine.Random.Range(0, Chunks.Length)]);
                if (!template) continue;

                // Chunks start one scale unit off the surface along its normal, with a random
                // rotation.
                var chunk = Instantiate(template, hit.point + hit.normal * scale, UnityEngine.Random.rotation);
                chunk.transform.localScale = template.transform.localScale * scale * sizeMultiplier;

                var renderer = chunk.GetComponent<MeshRenderer>();
                if (renderer)
                {
                    renderer.enabled = true;
                    // without a surface material the chunk keeps its own, converted to a supported shader
                    if (surface) renderer.sharedMaterial = surface;
                    else UkFx.Solidify(chunk);
                }

                var trail = chunk.GetComponent<TrailRenderer>();
                if (trail)
                {
                    if (!trailLook)
                    {
                        var shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
                        if (shader) trailLook = new Material(shader) { name = "matUkGibTrail" };
                        // translucent grey
                        if (shader) trailLook.SetColor("_TintColor", new Color(0.59f, 0.59f, 0.59f, 0.31f));
                    }
                    if (trailLook) trail.sharedMaterial = trailLook;

                    trail.widthMultiplier *= scale * sizeMultiplier;
                    // Clear drops any trail points recorded before the chunk was placed.
                    trail.Clear();
                    trail.enabled = true;
                }

                chunk.SetActive(true);

                // Integer division: chunks 0 to 3 get 1.5, chunks 4 and 5 get 0.75, and chunks 6
                // and 7 get 0.5, so later chunks leave closer to the normal.
                float scatter = 1.5f; if (i >= 3) scatter /= i / 2;
                var dir = (hit.normal + new Vector3(UnityEngine.Random.Range(-scatter, scatter), UnityEngine.Random.Range(-scatter, scatter), UnityEngine.Random.Range(-scatter, scatter))).normalized;
                var controller = chunk.AddComponent<UkGibChunk>();
                // Speed is 30 × scale at sizeMultiplier 1; at 3 it becomes (1 + 1) × 30 = 60 ×
                // scale.
                controller.velocity = dir * (1 + (sizeMultiplier - 1) / 2) * 30 * scale;
                // Tumble of 360 to 900 degrees per second about a random axis.
                controller.spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(360f, 900f);
                Destroy(chunk, 5);
            }
            debugGibs?.Invoke($"{amount} chunks off {hit.collider.name} ({(surface ? surface.name : "own material")}) {hit.distance:F1} away");
        }
    }

    public class UkGibChunk : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 spin;

        /// <summary>
        /// Once set, Update returns at once and the chunk stays where it stopped until it is
        /// destroyed.
        /// </summary>
        bool resting;

        void Update()
        {
            if (resting) return;

            float dt = Time.deltaTime;
            float scale = ROUK.Movement.V1Motor.Scale;

            // Gravity of 40 × scale units per second squared.
            velocity += Vector3.down * 40 * scale * dt;

            // cast along this frame's step; on a hit, bounce off the surface with damping
            // and come to rest once slow on a floor
            Vector3 step = velocity * dt;
            // A sphere of radius 0.1 × scale swept over this frame's movement catches surfaces a
            // point test would pass through.
            if (Physics.SphereCast(transform.position, 0.1f * scale, step.normalized, out var hit, step.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Moves to the contact point pushed out by the sphere's radius, so the chunk does
                // not sink into the surface.
                transform.position = hit.point + hit.normal * 0.1f * scale;
                // Keeps 35% of the reflected speed; a speed of 10 becomes 3.5, and spin halves on
                // each bounce.
                velocity = Vector3.Reflect(velocity, hit.normal) * 0.35f;
                spin *= 0.5f;
                // Rests when slower than 2 × scale on a surface tilted less than 60 degrees from
                // level (dot with up above 0.5); walls and ceilings never stop it.
                if (velocity.magnitude < 2 * scale && Vector3.Dot(hit.normal, Vector3.up) > 0.5f)
                    resting = true;
            }
            else
            {
                transform.position += step;
                // Rotation is applied only on free-flight frames, not on bounce frames.
                transform.Rotate(spin * dt, Space.World);
            }
        }
    }
}
