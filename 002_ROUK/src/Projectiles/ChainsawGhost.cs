/*
 * Presents a thrown chainsaw and a thrown coin on each client, using the ghost object that follows
 * the synced projectile. Both classes reach the synced copy through the ProjectileGhostController,
 * preferring its authority transform over its prediction transform, and retry each frame until
 * that copy exists. ChainsawGhost reads V1ChainsawState.caught and the thrower's CharacterBody.
 * Update switches the caught look and sets the saw loop's pitch and volume. LateUpdate holds a
 * caught saw at the aim origin, keeps the model's world size fixed and places both ends of the
 * chain. CoinGhostSounds times its flash, charge loop and dead look from the V1Coin's age and dead
 * flag. Each OnEnable resets the per-throw state.
 */
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Visuals;
using System.Linq;
using UnityEngine;

namespace ROUK.Projectiles {

    // Client visuals and sound of a thrown chainsaw: keeps the model at a constant world scale, folds it into
    // its spark while caught, draws the chain from the thrower's hand and runs the saw loop with a doppler shift.
    public class ChainsawGhost : MonoBehaviour
    {
        /// <summary>
        /// First child of the ghost, or null; its local scale is recomputed every LateUpdate so its
        /// world scale stays at worldScale.
        /// </summary>
        Transform visual;
        Transform model;     // the full-size Chainsaw visual child, hidden on catch
        Transform sparkle;
        /// <summary>
        /// Target lossy scale for visual, set to 0.1 on every axis in Awake.
        /// </summary>
        Vector3 worldScale;
        /// <summary>
        /// The spark's local scale captured in Awake; a catch shrinks it to CaughtSparkle times
        /// this, and release restores it exactly.
        /// </summary>
        Vector3 sparkleScale;
        LineRenderer chain;  // hand to saw, never synced: both ends exist on each machine
        ProjectileGhostController ghost;
        CharacterBody owner;
        V1ChainsawState state;
        /// <summary>
        /// Static, so one material is created and shared by every chainsaw ghost.
        /// </summary>
        static Material sparkleLook;

        const float SparkleSpin = 3600f; // degrees/s
        const float CaughtSparkle = 0.2f;

        /// <summary>
        /// The caught look last applied, so ShowCaught runs only when Caught changes.
        /// </summary>
        bool shownCaught;

        const float FlyPitch = 0.85f, FlyVolume = 0.5f;
        const float GrindPitch = 1.1f, GrindVolume = 0.75f;
        const float CaughtPitch = 0.5f, CaughtVolume = 0.75f;
        AudioSource loop;
        /// <summary>
        /// lastPosition gives the per-frame displacement used for speed and doppler; stillTime adds
        /// up the seconds spent below the grind speed.
        /// </summary>
        Vector3 lastPosition;
        float stillTime;

        const float DopplerLevel = 0.5f;
        const float SpeedOfSound = 343f;
        /// <summary>
        /// Exponentially smoothed velocities of the saw and the camera, plus the camera position
        /// from the previous frame.
        /// </summary>
        Vector3 sourceVelocity, listenerVelocity, lastListener;

        internal bool DebugCaught => shownCaught;
        /// <summary>
        /// Sparkle's world x scale while it is active in the hierarchy, else 0.
        /// </summary>
        internal float DebugSparkle => sparkle && sparkle.gameObject.activeInHierarchy ? sparkle.lossyScale.x : 0f;

        void Awake()
        {
            ghost = GetComponent<ProjectileGhostController>();
            // Only the first child is treated as the visual; without one, the model and spark
            // lookups below are skipped.
            visual = transform.childCount > 0 ? transform.GetChild(0) : null;
            worldScale = Vector3.one * 0.1f;

            // The chain can be an inactive child; world space lets LateUpdate pass world positions
            // straight to SetPosition.
            chain = GetComponentInChildren<LineRenderer>(includeInactive: true);
            if (chain)
            {
                chain.useWorldSpace = true;
                chain.positionCount = 2;
            }

            if (!visual) return;
            // Depth search that includes inactive objects; the first descendant named "Chainsaw"
            // wins and the visual itself is skipped.
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
                if (t != visual && t.name == "Chainsaw") { model = t; break; }

            SpriteRenderer spark = visual.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(r => r.name == "New Sprite");
            if (spark)
            {
                sparkle = spark.transform;
                sparkleScale = sparkle.localScale;
                // If the shader lookup fails, no material is made and the sprite keeps its own.
                if (!sparkleLook)
                {
                    Shader shader = UkFx.BuiltinShader("Sprites/Default");
                    if (shader) sparkleLook = new Material(shader) { name = "matUkChainsawSparkle" };
                }
                if (sparkleLook) spark.sharedMaterial = sparkleLook;
                spark.enabled = true;
            }
        }

        /// <summary>
        /// Resets per-throw state, so a ghost that is enabled again starts uncaught with no stale
        /// owner, state or doppler history.
        /// </summary>
        void OnEnable()
        {
            lastPosition = transform.position;
            stillTime = 0f;
            owner = null;
            state = null;
            shownCaught = false;
            // Restores the model and full-size spark; the chain is not re-enabled here, LateUpdate
            // does that once an owner is found.
            ShowCaught(false);
            loop = V1Sound.StartLoop("ROUK_ChainsawLoop", transform, FlyPitch, FlyVolume / V1Sound.BaseVolume("ROUK_ChainsawLoop"), true);
            sourceVelocity = listenerVelocity = Vector3.zero;
            // Seeded with the current camera position so the first Doppler call doesn't read the
            // whole distance from the origin as one frame of listener movement.
            lastListener = Camera.main ? Camera.main.transform.position : transform.position;
        }

        // Doppler pitch factor from the smoothed velocities of the saw and the listener.
        float Doppler(float dt, Vector3 moved)
        {
            Camera cam = Camera.main;
            if (!cam || dt <= 0f) return 1f;
            Vector3 listenerPos = cam.transform.position;

            // Frame-rate independent smoothing weight: at dt 0.0167 s (60 fps) it is 1 - e^-0.2 ≈
            // 0.18, so about 18% of the new velocity is blended in per frame.
            float keep = 1f - Mathf.Exp(-12f * dt);
            sourceVelocity = Vector3.Lerp(sourceVelocity, moved / dt, keep);
            listenerVelocity = Vector3.Lerp(listenerVelocity, (listenerPos - lastListener) / dt, keep);
            lastListener = listenerPos;

            Vector3 toListener = listenerPos - transform.position;
            // With the camera on the saw there is no direction to project on, so the pitch stays
            // neutral.
            if (toListener.sqrMagnitude < 0.0001f) return 1f;
            toListener.Normalize();
            // Each velocity is projected on the line between saw and listener, damped by
            // DopplerLevel, and clamped to ±90% of the scaled speed of sound so the divisor below
            // never reaches zero.
            float cs = SpeedOfSound * V1Motor.Scale, source = Mathf.Clamp(Vector3.Dot(sourceVelocity, toListener) * DopplerLevel, -0.9f * cs, 0.9f * cs);
            float listener = Mathf.Clamp(Vector3.Dot(listenerVelocity, -toListener) * DopplerLevel, -0.9f * cs, 0.9f * cs);
            // (c + listener) / (c - source): with Scale 1 and the saw closing at 100 m/s, source
            // is 50, giving 343 / 293 ≈ 1.17; the result is kept between 0.5 and 2.
            return Mathf.Clamp((cs + listener) / (cs - source), DopplerLevel, 2f);
        }

        void OnDisable() { V1Sound.StopLoop(ref loop); }

        /// <summary>
        /// Returns at once after both references are found; with no synced copy, owner or state it
        /// leaves them null and is called again next Update and LateUpdate.
        /// </summary>
        void Find()
        {
            if (owner && state) return;
            Transform core = ghost ? ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform : null;
            if (!core) return; // no synced copy yet, retried next frame
            if (!state) state = core.GetComponent<V1ChainsawState>();
            ProjectileController controller = core.GetComponent<ProjectileController>();
            if (!owner) owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
        }

        // Caught in hand: the model folds into its spark and the chain stops.
        bool Caught => state && state.caught && owner;
        void ShowCaught(bool caught)
        {
            if (model) model.gameObject.SetActive(!caught);
            if (sparkle) sparkle.localScale = caught ? sparkleScale * CaughtSparkle : sparkleScale;
            // A catch only hides the chain; it comes back in LateUpdate once the saw is uncaught
            // and has an owner.
            if (chain && caught) chain.enabled = false;
        }

        void Update()
        {
            Find();
            bool caught = Caught;
            if (caught != shownCaught)
            {
                shownCaught = caught;
                ShowCaught(caught);
            }
            // 3600 degrees per second is ten turns a second; the spark spins whether or not the
            // saw is caught.
            if (sparkle) sparkle.Rotate(0f, 0f, SparkleSpin * Time.deltaTime, Space.Self);

            // Without a loop source only the sound logic is skipped; the visuals above have
            // already run.
            if (!loop) return;
            float dt = Time.deltaTime;
            Vector3 moved = transform.position - lastPosition;
            float speed = dt > 0f ? moved.magnitude / dt : 0f;
            lastPosition = transform.position;
            if (caught)
            {
                // Clears the grind timer and the doppler history while held, so release starts
                // from fly pitch.
                stillTime = 0f;
                sourceVelocity = listenerVelocity = Vector3.zero;
                lastListener = Camera.main ? Camera.main.transform.position : transform.position; // no one-frame gust when the doppler resumes
                loop.pitch = CaughtPitch;
                loop.volume = CaughtVolume;
                return;
            }
            // Grind speed is 2 units/s times V1Motor.Scale; any faster frame resets the timer, so
            // only an unbroken run of slow frames longer than 0.05 s switches to the grind sound.
            stillTime = speed < 2f * V1Motor.Scale ? stillTime + dt : 0f;
            bool grinding = stillTime > 0.05f;
            // Doppler runs every uncaught frame, including grinding ones, because it also advances
            // the smoothed velocities and lastListener.
            loop.pitch = (grinding ? GrindPitch : FlyPitch) * Doppler(dt, moved);
            loop.volume = grinding ? GrindVolume : FlyVolume;
        }

        /// <summary>
        /// Runs after every Update of the frame, so the held pose, visual scale and chain ends use
        /// this frame's final positions.
        /// </summary>
        void LateUpdate()
        {
            Find();
            if (Caught)
            {
                Vector3 lookDir = owner.inputBank ? owner.inputBank.aimDirection : owner.transform.forward;
                // Matches the pose the server gives a caught saw: at aimOrigin, facing opposite
                // the aim direction.
                transform.SetPositionAndRotation(owner.aimOrigin, Util.QuaternionSafeLookRotation(-lookDir));
            }
            if (visual) // constant 10% world scale, whatever the parents' own scale
            {
                Vector3 p = transform.lossyScale;
                // Divides by the parent's world scale: a lossy scale of 2 gives a local scale of
                // 0.05, so the world scale stays 0.1; Max keeps a zero scale from dividing by
                // zero.
                visual.localScale = new Vector3(worldScale.x / Mathf.Max(p.x, 0.0001f), worldScale.y / Mathf.Max(p.y, 0.0001f), worldScale.z / Mathf.Max(p.z, 0.0001f));
            }

            if (!chain) return;

            if (!owner || Caught) // no chain without a thrower or while held
            {
                chain.enabled = false;
                return;
            }
            chain.enabled = true;
            // Horizontal vector to the right of the aim; for a straight-up aim the cross product
            // is zero and normalized stays zero, so only the downward offset applies.
            Vector3 right = Vector3.Cross(Vector3.up, owner.inputBank ? owner.inputBank.aimDirection : owner.transform.forward).normalized;
            Vector3 handEnd = owner.aimOrigin + Vector3.down * 0.35f * V1Motor.Scale + right * 0.3f * V1Motor.Scale;
            chain.SetPosition(0, handEnd);
            chain.SetPosition(1, transform.position);
        }
    }

    // Client visuals and sounds of a thrown coin: the spin loop, the flash at 0.35s, the charge loop and effect
    // from 1s, and the dead look once the coin has died.
    public class CoinGhostSounds : MonoBehaviour
    {
        /// <summary>
        /// spin starts in OnEnable; charge starts once age reaches 1 s.
        /// </summary>
        AudioSource spin, charge;
        /// <summary>
        /// age in seconds, taken from the coin when it is found; flashed makes the flash play once
        /// per throw.
        /// </summary>
        float age; bool flashed;
        /// <summary>
        /// Static, loaded on the first death and shared by every coin ghost.
        /// </summary>
        static Material deadMaterial;
        Renderer[] models;
        /// <summary>
        /// Original materials, parallel by index to models and captured once, so ShowAlive can undo
        /// the dead look.
        /// </summary>
        Material[] liveMaterials;
        bool shownDead, clearTrail;
        GameObject chargeFx;
        V1Coin coin;
        ProjectileGhostController ghost;

        void OnEnable()
        {
            age = 0f; flashed = false;
            clearTrail = true; // one more pass once the transform has its position, so no stale trail streak
            coin = null;
            // On first enable this also caches the renderers and their materials, before any dead
            // material has been applied.
            ShowAlive();
            spin = V1Sound.StartLoop("ROUK_CoinSpin", transform, 1f, 1f, false);
        }

        void ShowDead()
        {
            // The dead look is applied once; only ShowAlive clears shownDead, from the next
            // OnEnable.
            if (shownDead) return;
            shownDead = true;
            V1Sound.StopLoop(ref spin);
            V1Sound.StopLoop(ref charge);
            if (chargeFx) Destroy(chargeFx);
            foreach (TrailRenderer t in GetComponentsInChildren<TrailRenderer>())
            {
                t.emitting = false;
                t.Clear();
            }
            foreach (V1Spin s in GetComponentsInChildren<V1Spin>()) s.enabled = false;
            if (!deadMaterial)
            {
                Material m = UkAssets.UkAssetLoader.Load<Material>("Assets/Models/Objects/Coin.mat");
                // If the asset fails to load, deadMaterial stays null and the next death tries
                // again.
                deadMaterial = m ? UkV1Prefabs.ToHG(m) : null;
            }
            // Only the MeshRenderers cached in ShowAlive are switched.
            if (deadMaterial && models != null) foreach (Renderer r in models) if (r) r.sharedMaterial = deadMaterial;
        }

        void ShowAlive()
        {
            if (models == null)
            {
                models = GetComponentsInChildren<MeshRenderer>(true);
                liveMaterials = models.Select(r => r.sharedMaterial).ToArray();
            }
            // Nothing to restore unless the dead look was applied since the last enable.
            if (!shownDead) return;
            shownDead = false;
            for (int i = 0; i < models.Length; i++) if (models[i]) models[i].sharedMaterial = liveMaterials[i];
            foreach (TrailRenderer t in GetComponentsInChildren<TrailRenderer>()) t.emitting = true;
            foreach (V1Spin s in GetComponentsInChildren<V1Spin>()) s.enabled = true;
        }

        void LateUpdate()
        {
            // Clears trails once per enable, one frame late, after the ghost has been moved to the
            // coin.
            if (!clearTrail) return;
            clearTrail = false;
            foreach (TrailRenderer t in GetComponentsInChildren<TrailRenderer>()) t.Clear();
        }

        void Update()
        {
            if (!ghost) ghost = GetComponent<ProjectileGhostController>();
            if (!coin && ghost)
            {
                Transform core = ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform;
                // Stays null until the synced copy exists; retried each frame.
                coin = core ? core.GetComponent<V1Coin>() : null;
            }
            // Once dead, age, flash and charge stop updating.
            if (coin && coin.dead) { ShowDead(); return; }
            float newAge = coin ? coin.age : age + Time.deltaTime; // no synced component yet: advance ourselves so the flash and charge still come

            // The 0.05 s margin ignores small jitter; a real reset such as V1Coin.Rearm dropping
            // age from 1.4 to 0 rearms the flash and stops the charge, so both play again.
            if (newAge < age - 0.05f) // the coin's age went back: per-throw state starts over
            {
                flashed = false;
                V1Sound.StopLoop(ref charge);
                if (chargeFx) Destroy(chargeFx);
            }
            age = newAge;

            // The flash marks 0.35 s, where V1Coin.splits first turns true.
            if (!flashed && age >= 0.35f)
            {
                flashed = true;
                V1Sound.Play("ROUK_CoinFlash", gameObject, 1f, 1f, false);
                GameObject fx = UkFx.Spawn("CoinFlash", transform.position, Quaternion.identity, 1f, 0.5f, transform, false);
                if (fx) fx.AddComponent<UkSpriteFlash>();
            }
            // Charge starts at 1 s, where splits becomes true for good; the effect is parented to
            // the ghost so it follows the coin.
            if (!charge && age >= 1f)
            {
                charge = V1Sound.StartLoop("ROUK_CoinCharge", transform, 1f, 1f, false);
                if (!chargeFx) chargeFx = UkFx.Spawn("CoinCharge", transform.position, transform.rotation, 1f, 0f, transform, false);
            }
        }

        /// <summary>
        /// Stops both loops and removes the charge effect when the ghost is disabled.
        /// </summary>
        void OnDisable()
        {
            V1Sound.StopLoop(ref spin);
            V1Sound.StopLoop(ref charge);
            if (chargeFx) Destroy(chargeFx);
        }
    }
}
