/*
 * Drives v1's movement effects each frame from the motor's synced dash, slide, slam and wall
 * flags. Update compares each flag with its was* copy from the previous frame, spawning effects
 * when a flag turns on and removing them when it turns off. Effects that last (slide trail and
 * scrape, fall plume, wall scrape, wind, ride rocket) are kept in fields so they can follow him
 * each frame and be destroyed in OnDestroy. Start must run first: it sets the scale every offset
 * uses, creates the wind object, and disables the component if the dodge template is missing.
 */
using ROUK.Common;
using ROUK.Movement;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Visuals
{
    // Movement effects for v1, driven by the motor's synced state:
    //   - Dash: a dodge burst ahead of him, facing back along the dash.
    //   - Slide: a trail and scrape sparks with a looping scrape sound while grounded or on a wall. The trail turns
    //     white/blue while dash-boosting.
    //   - Slam: a fall plume attached to him for the whole dive.
    //   - Hard landing: a big dust burst at the feet.
    //   - Wallride: sparks along the gripped face (local only).
    //   - A rocket under remote players who are riding one.
    //   - Wind particles in front of the local player's camera, scaled by the motor's wind state.
    public class V1MovementFx : MonoBehaviour
    {
        private const string Particles = "Assets/Particles/";
        /// <summary>
        /// Minimum downward speed before V1Motor.Scale is applied. At a Scale of 1, the last
        /// airborne frame must be falling at 50 or more for a landing to count as hard.
        /// </summary>
        private const float HardLandingSpeed = 50f;
        private CharacterBody body;
        private V1Motor motor;
        private bool wasDashing;
        private bool wasSliding;
        private bool wasSlamming;
        private bool wasWall;

        /// <summary>
        /// Starts true so the first frame can never count as a touchdown.
        /// </summary>
        private bool wasGrounded = true;

        // Downward speed on the last airborne frame, checked at touchdown.
        private float lastFallSpeed;

        /// <summary>
        /// Slide trail, kept alive for the whole slide so it can be repositioned and recoloured
        /// every frame.
        /// </summary>
        private GameObject slideParticle;
        private GameObject slideScrape;
        private GameObject fallParticle;
        private GameObject wallScrape;

        /// <summary>
        /// Size factor for every offset and spawned effect. It is the capsule height divided by
        /// 3.5, so a 1.75 capsule gives 0.5.
        /// </summary>
        private float scale = 1f;

        private GameObject wind;

        /// <summary>
        /// Used to find the feet as half this height below the transform. The default applies only
        /// when there is no capsule.
        /// </summary>
        private float standingHeight = 1.82f;
        /// <summary>
        /// Shared by every instance. Fainter reads existing overrides into it before each write, so
        /// it holds no state between calls.
        /// </summary>
        private static readonly MaterialPropertyBlock faintBlock = new MaterialPropertyBlock();

        /// <summary>
        /// The trail gradient captured when a slide starts, restored whenever dash-boosting ends
        /// mid-slide.
        /// </summary>
        private ParticleSystem.MinMaxGradient normalSlideGradient;
        private ParticleSystem[] windSystems;
        private GameObject rideVisual;

        /// <summary>
        /// White fading to blue, with the blue alpha dropping to zero at the trail's end.
        /// </summary>
        private static readonly ParticleSystem.MinMaxGradient InvincibleSlideGradient = new ParticleSystem.MinMaxGradient(
            Gradient2(Color.white, 1f, Color.white, 1f),
            Gradient2(new Color(0f, 0.6f, 1f), 1f, new Color(0f, 0.6f, 1f), 0f));

        /// <summary>
        /// Two-key gradient: the first colour and alpha at time 0, the second at time 1.
        /// </summary>
        private static Gradient Gradient2(Color c0, float a0, Color c1, float a1)
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, 1f) });
            return gradient;
        }

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<V1Motor>();
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule)
            {
                scale = capsule.height / 3.5f;
                standingHeight = capsule.height;
            }
            // Without the dodge template the component turns itself off, so no effects run for
            // this body.
            if (!UkFx.Template(Particles + "DodgeParticle.prefab", true))
            {
                enabled = false;
                return;
            }
            var windTemplate = UkV1Prefabs.Find("WindStateParticle");
            // Wind is only created for a player-controlled body with authority, which makes it
            // local to the owning client.
            if (windTemplate && body.hasEffectiveAuthority && body.isPlayerControlled)
            {
                wind = Instantiate(windTemplate.gameObject);
                UkV1Prefabs.Sanitize(wind, 0, true, true, false, true);
                wind.transform.localScale = windTemplate.localScale * scale;
                windSystems = wind.GetComponentsInChildren<ParticleSystem>();
                foreach (var system in windSystems)
                {
                    var main = system.main;
                    // Hierarchy scaling lets the localScale set above actually resize the
                    // particles.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var go in new GameObject[] { slideParticle, slideScrape, fallParticle, wallScrape, wind, rideVisual })
            {
                if (go) Destroy(go);
            }
        }

        /// <summary>
        /// Owners read the live motor velocity; other clients use the synced remote velocity.
        /// </summary>
        private Vector3 Velocity => motor.hasAuthority ? motor.motor.velocity : motor.remoteVelocity;

        /// <summary>
        /// Horizontal unit direction for dash and slide effects. The owner uses its dodge input
        /// first; otherwise it falls back to flat velocity, then to facing. The 0.01 squared
        /// threshold ignores speeds under 0.1.
        /// </summary>
        private Vector3 DodgeDir()
        {
            if (motor.hasAuthority && motor.dodgeDirection.sqrMagnitude > 0.01f)
                return Vector3.ProjectOnPlane(motor.dodgeDirection, Vector3.up).normalized;
            var flat = Vector3.ProjectOnPlane(Velocity, Vector3.up);
            return flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
        }

        private Vector3 MoveDir(Vector3 fallback)
        {
            var flat = Vector3.ProjectOnPlane(Velocity, Vector3.up);
            return flat.sqrMagnitude > 0.01f ? flat.normalized : fallback;
        }

        private void Update()
        {
            if (!body || !motor) return;

            // With a scale of 0.5, chest sits 0.875 above the feet and low sits 0.075 above them.
            Vector3 feet = transform.position + Vector3.down * standingHeight * 0.5f;
            Vector3 chest = feet + Vector3.up * 1.75f * scale;
            Vector3 low = feet + Vector3.up * 0.15f * scale;
            bool dashing = motor.syncedDashing;
            bool sliding = motor.syncedSliding;
            bool slamming = motor.syncedSlamming;
            bool wall = motor.syncedWallSliding;
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            Vector3 dodgeDir = DodgeDir();

            if (dashing && !wasDashing)
            {
                // The burst appears ten scaled units ahead and faces back toward him.
                ThinStreaks(UkFx.Spawn(Particles + "DodgeParticle.prefab", chest + dodgeDir * 10f * scale, Quaternion.LookRotation(-dodgeDir), scale, 2f, null, true));
            }

            if (sliding && !wasSliding)
            {
                slideParticle = UkFx.Spawn(Particles + "SlideParticle.prefab", low + dodgeDir * 10f * scale, Quaternion.LookRotation(-dodgeDir), scale, 0f, null, true);
                var system = slideParticle ? slideParticle.GetComponent<ParticleSystem>() : null;
                if (system) normalSlideGradient = system.trails.colorOverLifetime;
                ThinStreaks(slideParticle);
                Fainter(slideParticle, 0.5f);
                slideScrape = UkFx.Spawn(Particles + "EnviroGibs/SlideScrape.prefab", low + dodgeDir * 2f * scale, Quaternion.LookRotation(-dodgeDir), scale, 0f, null, true);
                CapSparks(slideScrape);
                Fainter(slideScrape, 0.5f);
                ScrapeSound(slideScrape);
            }
            if (sliding)
            {
                // The scrape follows actual travel, falling back to the dodge direction when
                // nearly stopped.
                Vector3 moveDir = MoveDir(dodgeDir);
                if (slideParticle)
                {
                    slideParticle.transform.position = low + moveDir * 10f * scale;
                    slideParticle.transform.forward = -dodgeDir;
                    var system = slideParticle.GetComponent<ParticleSystem>();
                    if (system)
                    {
                        var trails = system.trails;
                        trails.colorOverLifetime = motor.hasAuthority && motor.dashBoosting ? InvincibleSlideGradient : normalSlideGradient;
                    }
                }
                if (slideScrape)
                {
                    // When airborne, the scrape is parked far away and its sound muted instead of
                    // being destroyed, so touching a surface again resumes it without respawning.
                    bool touching = grounded || wall;
                    if (touching)
                    {
                        slideScrape.transform.position = low + moveDir * scale;
                        slideScrape.transform.forward = -moveDir;
                    }
                    else
                    {
                        slideScrape.transform.position = Vector3.one * 5000f;
                    }
                    var audio = slideScrape.GetComponent<AudioSource>();
                    // The enabled check skips sources that ScrapeSound never set up.
                    if (audio && audio.enabled) audio.mute = !touching;
                }
            }
            if (!sliding && wasSliding)
            {
                if (slideParticle) Destroy(slideParticle);
                slideParticle = null;
                DetachScrape(ref slideScrape);
            }

            // Any leftover plume is destroyed before spawning, so only one exists at a time.
            if (slamming && !wasSlamming)
            {
                if (fallParticle) Destroy(fallParticle);
                var template = UkFx.Template(Particles + "FallParticle.prefab", true);
                fallParticle = UkFx.Spawn(Particles + "FallParticle.prefab", chest,
                    transform.rotation * (template ? template.transform.localRotation : Quaternion.identity), scale, 0f, transform, true);
                ThinStreaks(fallParticle);
            }
            if (!slamming && wasSlamming && fallParticle)
            {
                Destroy(fallParticle);
                fallParticle = null;
            }

            if (grounded && !wasGrounded && lastFallSpeed >= HardLandingSpeed * V1Motor.Scale)
            {
                UkFx.Spawn(Particles + "DustBig.prefab", feet, Quaternion.LookRotation(Vector3.up), scale, 3f, null, true);
            }
            // Only downward speed is stored: -Velocity.y clamped to at least zero, and zero while
            // grounded.
            lastFallSpeed = grounded ? 0f : Mathf.Max(0f, -Velocity.y);
            wasGrounded = grounded;

            // Wall scrape uses the owner's contact normal, so it is only handled on the
            // authoritative client.
            if (motor.hasAuthority)
            {
                if (wall && !wallScrape)
                {
                    wallScrape = UkFx.Spawn(Particles + "EnviroGibs/WallScrape.prefab", chest, Quaternion.identity, scale, 0f, null, true);
                    CapSparks(wallScrape);
                    ScrapeSound(wallScrape);
                }
                if (wall && wallScrape)
                {
                    // Falls back to behind him when no usable contact normal has been recorded.
                    Vector3 normal = motor.wallContactNormal.sqrMagnitude > 0.01f ? motor.wallContactNormal : -transform.forward;
                    // Moves from chest height one body radius into the wall, then one scaled unit
                    // up.
                    wallScrape.transform.position = chest - normal * body.radius + Vector3.up * scale;
                    wallScrape.transform.forward = normal;
                }
                if (!wall && wasWall) DetachScrape(ref wallScrape);
            }

            // These must update after every edge check above, or the start and end effects would
            // fire every frame or never.
            wasDashing = dashing;
            wasSliding = sliding;
            wasSlamming = slamming;
            wasWall = wall;

            bool remoteRiding = !motor.hasAuthority && motor.syncedRidingRocket;
            if (remoteRiding && !rideVisual)
            {
                rideVisual = UkFx.Spawn("Assets/Prefabs/Attacks and Projectiles/Rocket.prefab", transform.position, transform.rotation, 1f, 0f, null, false);
                UkFx.Solidify(rideVisual);
            }
            else if (!remoteRiding && rideVisual)
            {
                // The fake-null check on the next line treats the destroyed object as missing.
                Destroy(rideVisual);
            }
            if (rideVisual)
            {
                Vector3 velocity = motor.remoteVelocity;
                // The rocket points along the remote velocity, or along his rotation when nearly
                // still.
                Quaternion rotation = velocity.sqrMagnitude > 0.01f ? Quaternion.LookRotation(velocity) : transform.rotation;
                rideVisual.transform.SetPositionAndRotation(
                    transform.position - rotation * Vector3.up * 2f * V1Motor.Scale - rotation * Vector3.forward * V1Motor.Scale,
                    rotation);
            }

            if (wind && windSystems != null)
            {
                Vector3 velocity = motor.motor.velocity;
                Transform cam = Camera.main ? Camera.main.transform : null;
                if (cam && velocity.sqrMagnitude > 0.01f)
                {
                    // Placed one scaled unit ahead of the camera in the direction of travel, then
                    // turned to face the camera.
                    wind.transform.position = cam.position + velocity.normalized * scale;
                    wind.transform.LookAt(cam.position);
                }
                // WindState is clamped to 0 to 0.5, multiplied by 10, and divided by Scale (at
                // least 0.05). At a WindState of 0.3 and Scale 1 the rate is 3; any WindState
                // above 0.5 caps at 5.
                float rate = Mathf.Min(Mathf.Max(0f, motor.WindState), 0.5f) * 10f / Mathf.Max(0.05f, V1Motor.Scale);
                foreach (var system in windSystems)
                {
                    var emission = system.emission;
                    emission.rateOverDistanceMultiplier = rate;
                    if (!system.isPlaying) system.Play();
                }
            }
        }

        private static void ThinStreaks(GameObject go)
        {
            if (!go) return;
            foreach (var system in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var trails = system.trails;
                // Only trails already enabled are narrowed, to a quarter of their width.
                if (trails.enabled) trails.widthOverTrailMultiplier *= 0.25f;
            }
        }

        /// <summary>
        /// Dims through per-material property blocks so shared materials stay unchanged.
        /// Multiplying a Color scales alpha too, so 0.5 halves both brightness and opacity.
        /// </summary>
        private static void Fainter(GameObject go, float factor)
        {
            if (!go) return;
            foreach (var renderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    if (mat && mat.HasProperty("_TintColor"))
                    {
                        // Reads existing overrides first so only _TintColor is replaced.
                        renderer.GetPropertyBlock(faintBlock, i);
                        faintBlock.SetColor("_TintColor", mat.GetColor("_TintColor") * factor);
                        renderer.SetPropertyBlock(faintBlock, i);
                    }
                }
            }
        }

        private static void CapSparks(GameObject go)
        {
            if (!go) return;
            foreach (var renderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                renderer.maxParticleSize = 0.02f;
        }

        private void ScrapeSound(GameObject go)
        {
            var audio = go ? go.GetComponent<AudioSource>() : null;
            if (!audio || !audio.clip || !V1Sound.unityAudio) return;
            if (audio.clip.loadState == AudioDataLoadState.Unloaded) audio.clip.LoadAudioData();
            audio.enabled = true;
            audio.loop = true;
            // Fully 2D for the local player and 3D for others, audible out to 150 units.
            audio.spatialBlend = V1Sound.IsLocal(gameObject) ? 0f : 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 8f;
            audio.maxDistance = 150f;
            audio.dopplerLevel = 0f;
            audio.Play();
        }

        // Stops the loop and lets remaining particles fade out before cleanup.
        private static void DetachScrape(ref GameObject go)
        {
            if (!go) return;
            var audio = go.GetComponent<AudioSource>();
            if (audio) audio.Stop();
            foreach (var system in go.GetComponentsInChildren<ParticleSystem>())
                system.Stop();
            // Detached so the fading particles stay where they are rather than following him, then
            // destroyed after ten seconds.
            go.transform.SetParent(null, true);
            Destroy(go, 10f);
            // Being passed by ref clears the caller's field, so the next slide or wall contact
            // spawns a fresh scrape.
            go = null;
        }
    }
}
