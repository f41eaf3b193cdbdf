/*
 * Builds the effect prefabs for beams, one-shot particles, a bare sound, the harpoon, explosions
 * and a flying shotgun pellet, and holds the components that play them. Init calls one factory per
 * effect. Each factory except Sound first checks its prefab path with UkFx.Template and returns
 * null if that fails, which leaves that static field null. Otherwise it clones an empty object,
 * adds an EffectComponent, VFXAttributes and one behaviour component carrying the prefab path and
 * tuning, and registers the result with ContentAddition.AddEffect. When an effect plays, the
 * behaviour's Start reads the EffectData points, spawns the visual through UkFx.Spawn, animates it
 * in Update and destroys itself.
 */
using System.Collections.Generic;
using ROUK.Common;
using ROUK.Movement;
using RoR2;
using RoR2.Projectile;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Visuals;

internal static class UkEffects
{
    // Effect prefabs, each built from an original prefab's visuals (see UkFx).
    public static GameObject explosion;
    public static GameObject explosionBig;
    public static GameObject explosionSuper;
    public static GameObject explosionMalicious;
    public static GameObject explosionKnuckle;
    public static GameObject explosionHammer;
    public static GameObject explosionRocketHarmless;
    public static GameObject revolverBeam, revolverBeamSuper, revolverBeamSharp;
    public static GameObject slabBeam, slabBeamSuper;
    public static GameObject railBeam, railBeamMalicious;
    public static GameObject shotgunPellet;
    public static GameObject railHit;
    public static GameObject harpoon;
    public static GameObject sawBounce;
    public static GameObject sawBreak;
    public static GameObject nailHitWall;

    private const string P = "Assets/Prefabs/Attacks and Projectiles/";

    public static void Init()
    {
        revolverBeam = Beam("V1RevolverBeam", P + "Hitscan Beams/Revolver Beam.prefab");
        revolverBeamSuper = Beam("V1RevolverBeamSuper", P + "Hitscan Beams/Revolver Beam Super.prefab");
        revolverBeamSharp = Beam("V1RevolverBeamSharp", P + "Hitscan Beams/Revolver Beam Sharp.prefab");
        slabBeam = Beam("V1SlabBeam", P + "Hitscan Beams/Revolver Beam Alternative.prefab");
        slabBeamSuper = Beam("V1SlabBeamSuper", P + "Hitscan Beams/Revolver Beam Super Alternative.prefab");
        // Only the railcannon beams pass muzzleFlash, and in Beam that also sets widthScale to
        // 0.2, so their lines and flash sprites are drawn at a fifth of the width.
        railBeam = Beam("V1RailcannonBeam", P + "Hitscan Beams/Railcannon Beam.prefab", muzzleFlash: true);
        railBeamMalicious = Beam("V1RailcannonBeamMalicious", P + "Hitscan Beams/Railcannon Beam Malicious.prefab", muzzleFlash: true);
        railHit = OneShot("V1RailcannonHit", "Assets/Particles/SuperLaserHitParticle.prefab", 3f);
        // soundJitter 0.15 replays the prefab's clip at its pitch ±0.15, for example 0.85 to 1.15
        // for a pitch of 1; railHit keeps the default -1, so nothing is replayed.
        sawBounce = OneShot("V1SawBounce", "Assets/Particles/SparksSawblade.prefab", 1f, soundJitter: 0.15f);
        // Sound has no template check, so this field is set whenever Init runs.
        nailHitWall = Sound("V1NailHitWall", "ROUK_NailHitWall");

        // A jitter of 0 still replays the clip, because the check is >= 0, but the pitch offset is
        // always zero.
        sawBreak = OneShot("V1SawBreak", "Assets/Particles/Breaks/BreakParticleMetalSaw.prefab", 3f, soundJitter: 0f);

        harpoon = Harpoon("V1ScrewdriverHarpoon");

        shotgunPellet = Flying("V1ShotgunPellet", P + "Shotgun Projectile.prefab", 150f);

        explosion = Explosion("V1Explosion", P + "Explosions/Explosion.prefab");
        explosionBig = Explosion("V1ExplosionBig", P + "Explosions/Explosion Big.prefab");
        explosionSuper = Explosion("V1ExplosionSuper", P + "Explosions/Explosion Super.prefab");
        explosionMalicious = Explosion("V1ExplosionMalicious", P + "Explosions/Explosion Malicious Railcannon.prefab");
        explosionKnuckle = Explosion("V1ExplosionKnuckleblaster", P + "Explosions/Explosion Wave Knuckleblaster.prefab");
        explosionHammer = Explosion("V1ExplosionHammer", P + "Explosions/Explosion Hammer Weak.prefab");
        explosionRocketHarmless = Explosion("V1ExplosionRocketHarmless", P + "Explosions/Explosion Rocket Harmless.prefab");
    }

    /// <summary>
    /// A hitscan beam: UkBeamEffect stretches the prefab's lines between the muzzle and the hit
    /// and fades them out.
    /// </summary>
    private static GameObject Beam(string name, string ukPrefab, bool muzzleFlash = false)
    {
        // On a failed check no effect is registered and the caller's field stays null.
        if (!UkFx.Template(ukPrefab))
            return null;

        // The false argument skips network registration for the clone; the object is registered
        // only as an effect, by ContentAddition.AddEffect.
        GameObject beam = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
        // applyScale is off so EffectData.scale never resizes the shell; the harpoon reads that
        // field as its flight time instead.
        beam.AddComponent<EffectComponent>().applyScale = false;
        beam.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
        UkBeamEffect uk = beam.AddComponent<UkBeamEffect>();
        uk.ukPrefab = ukPrefab;
        uk.muzzleFlash = muzzleFlash;
        // With muzzleFlash: widthScale 0.2; without it: 1.
        uk.widthScale = muzzleFlash ? 0.2f : 1f;
        ContentAddition.AddEffect(beam);
        return beam;
    }

    /// <summary>
    /// A one-shot prefab that destroys itself after its lifetime, on every client.
    /// </summary>
    private static GameObject OneShot(string name, string ukPrefab, float lifetime, float soundJitter = -1f)
    {
        if (!UkFx.Template(ukPrefab, emitting: true))
            return null;

        GameObject effect = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
        effect.AddComponent<EffectComponent>().applyScale = false;
        // One-shots and the pellet get Medium priority, the sound gets Low, and beams, the harpoon
        // and explosions get Always.
        effect.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Medium;
        UkOneShotEffect uk = effect.AddComponent<UkOneShotEffect>();
        uk.ukPrefab = ukPrefab;
        uk.lifetime = lifetime;
        uk.soundJitter = soundJitter;
        ContentAddition.AddEffect(effect);
        return effect;
    }

    /// <summary>
    /// A bare sound effect at the effect's origin: nothing spawned to look at, just a named sound.
    /// </summary>
    private static GameObject Sound(string name, string key)
    {
        GameObject effect = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
        effect.AddComponent<EffectComponent>().applyScale = false;
        effect.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Low;
        effect.AddComponent<UkSoundEffect>().key = key;
        ContentAddition.AddEffect(effect);
        return effect;
    }

    /// <summary>
    /// The Screwdriver's harpoon, flown and drilled by UkHarpoonEffect.
    /// </summary>
    private static GameObject Harpoon(string name)
    {
        // This path must stay equal to UkHarpoonEffect.Prefab, which is what actually gets
        // spawned.
        if (!UkFx.Template(P + "Harpoon Malicious.prefab", emitting: true))
            return null;

        GameObject effect = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
        effect.AddComponent<EffectComponent>().applyScale = false;
        effect.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
        effect.AddComponent<UkHarpoonEffect>();
        ContentAddition.AddEffect(effect);
        return effect;
    }

    /// <summary>
    /// The explosion shells, played by UkExplosionEffect.
    /// </summary>
    private static GameObject Explosion(string name, string ukPrefab)
    {
        if (!UkFx.Template(ukPrefab))
            return null;

        GameObject effect = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
        effect.AddComponent<EffectComponent>().applyScale = false;
        effect.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
        effect.AddComponent<UkExplosionEffect>().ukPrefab = ukPrefab;
        ContentAddition.AddEffect(effect);
        return effect;
    }

    /// <summary>
    /// A fired shell flying at a point: UkFlyingEffect moves it itself at the given speed.
    /// </summary>
    private static GameObject Flying(string name, string ukPrefab, float speed)
    {
        if (!UkFx.Template(ukPrefab))
            return null;

        GameObject effect = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
        effect.AddComponent<EffectComponent>().applyScale = false;
        effect.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Medium;
        UkFlyingEffect uk = effect.AddComponent<UkFlyingEffect>();
        uk.ukPrefab = ukPrefab;
        uk.speed = speed;
        ContentAddition.AddEffect(effect);
        return effect;
    }
}

/// <summary>
/// A beam stretched from start to end: the root line and its copies shrink in width over the
/// beam's life, and electricity lines get a fresh random frame on a timer.
/// </summary>
public class UkBeamEffect : MonoBehaviour
{
    public string ukPrefab;
    public bool muzzleFlash; // the railcannon's: also the child flash sprites at the muzzle

    /// <summary>
    /// Caps each copy's own widthMultiplier before it is stored as a factor: a copy authored at 5
    /// keeps a factor of 3.
    /// </summary>
    private const float MaxLineWidth = 3f;
    /// <summary>
    /// Arc width works out to a random 15 to 20 times 0.2, so 3 to 4, times V1Motor.Scale and
    /// widthScale.
    /// </summary>
    private const float ArcWidthScale = 0.2f;

    /// <summary>
    /// The root line's authored width; it scales every line's width and also sets the fade time
    /// (life = rootWidth / 1.5).
    /// </summary>
    private float rootWidth;
    private LineRenderer root;
    private LineRenderer[] copies;
    private float[] copyFactors;
    private LineRenderer arcs;          // the electricity subline
    private float arcTimer;             // a fresh frame every 0.05s
    private Texture2D arcFrame;         // per instance - the shared one must never be repainted
    private SpriteRenderer[] flashes;   // the muzzle flash sprites - faded with the beam
    private Color[] flashColors;
    private float age;
    private float life;
    public float widthScale = 1f; // multiplied into the beam's, and its flash's, width

    private static Texture2DArray arcFrames;
    /// <summary>
    /// Set after the first search so a missing array is looked for once, not on every frame or
    /// every beam.
    /// </summary>
    private static bool searchedArcs;

    /// <summary>
    /// Scans all loaded Texture2DArray assets for the one named T_ElectricArcs and caches it
    /// statically. A miss logs one warning, and every later call then returns null without
    /// searching again.
    /// </summary>
    private static Texture2DArray ArcFrames()
    {
        if (arcFrames || searchedArcs)
            return arcFrames;
        searchedArcs = true;

        foreach (Texture2DArray array in Resources.FindObjectsOfTypeAll<Texture2DArray>())
        {
            if (array && array.name == "T_ElectricArcs")
            {
                arcFrames = array;
                break;
            }
        }
        if (!arcFrames)
            Plugin.Log.LogWarning("ROUK: the railcannon's electricity frames weren't found");

        return arcFrames;
    }

    /// <summary>
    /// The arc lines' start and end colours are each picked at random between white and this cyan.
    /// </summary>
    private static readonly Color ArcCyan = new Vector4(0.0f, 0.835f, 1.0f, 1.0f);
    /// <summary>
    /// In first person, re-aim the beam at the muzzle tip this client actually renders.
    /// </summary>
    public static Vector3 GunStart(EffectData data, Vector3 start)
    {
        if (data == null || !data.rootObject)
            return start;

        CharacterBody body = data.rootObject.GetComponent<CharacterBody>();
        V1FirstPerson first = body ? body.GetComponent<V1FirstPerson>() : null;
        if (!first || !first.viewModel || !first.viewModel.vmCameraEnabled)
            return start;

        Transform anchor = first.viewModel.vmCamera.transform.parent;
        if (!anchor || (start - anchor.position).sqrMagnitude > 9f)
            return start;

        Vector3 tip;
        return first.viewModel.TryMuzzle(out tip) ? tip : start;
    }

    /// <summary>
    /// Reused for each arc frame, so the arc texture is set on this renderer alone while the shared
    /// material stays unchanged.
    /// </summary>
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

    private void Start()
    {
        EffectComponent effect = GetComponent<EffectComponent>();
        EffectData data = effect ? effect.effectData : null;
        Vector3 start = data != null ? data.start : transform.position;
        // With no EffectData the beam runs 50 units forward from this object.
        Vector3 end = data != null ? data.origin : transform.position + transform.forward * 50f;
        start = GunStart(data, start);

        float scale = V1Motor.Scale;
        // It spawns at scale 1, not V1Motor.Scale; the scale is applied by hand to the line widths
        // in Apply and to the flash below.
        GameObject instance = UkFx.Spawn(ukPrefab, start, Util.QuaternionSafeLookRotation(end - start), 1f,
            0f, transform, false);
        // A failed spawn leaves nothing to animate, so the effect object removes itself at once.
        if (!instance)
        {
            Destroy(gameObject);
            return;
        }

        // Only the first child is taken as the flash. It is moved to the re-aimed start and scaled
        // by V1Motor.Scale × widthScale, and its sprites' colours are stored so Update can fade
        // alpha from the originals.
        if (muzzleFlash && instance.transform.childCount > 0)
        {
            Transform flash = instance.transform.GetChild(0);
            flash.SetPositionAndRotation(start, instance.transform.rotation);
            flash.localScale *= scale * widthScale;

            flashes = flash.GetComponentsInChildren<SpriteRenderer>(true);
            flashColors = new Color[flashes.Length];
            for (int i = 0; i < flashes.Length; i++)
            {
                flashes[i].enabled = true;
                flashColors[i] = flashes[i].color;
            }
        }
        else
        {
            // Sprites are hidden on beams without a muzzle flash.
            foreach (SpriteRenderer sprite in instance.GetComponentsInChildren<SpriteRenderer>(true))
                sprite.enabled = false;
        }

        LineRenderer[] lines = instance.GetComponentsInChildren<LineRenderer>(true);
        root = instance.GetComponent<LineRenderer>();
        // With no LineRenderer on the instance's root, rootWidth falls back to 1, which gives a
        // life of about 0.67 s.
        rootWidth = root ? root.widthMultiplier : 1f;

        List<LineRenderer> copies = new List<LineRenderer>();
        List<float> factors = new List<float>();
        foreach (LineRenderer sub in lines)
        {
            // Every line, including the root and the arcs, is forced to a two-point world-space
            // segment from start to end, whatever positions the prefab authored.
            sub.useWorldSpace = true;
            sub.positionCount = 2;
            sub.SetPosition(0, start);
            sub.SetPosition(1, end);

            if (sub == root)
            {
                sub.enabled = true;
                continue;
            }

            Material subMat = sub.sharedMaterial;
            // the railcannon's electricity sublines
            if (subMat && subMat.name.Contains("ElectricArcs"))
            {
                Texture2DArray frames = ArcFrames();
                // An arc line is hidden when the frame array wasn't found.
                sub.enabled = frames;
                if (!frames)
                    continue;

                arcs = sub;
                // This texture matches the array's size and format so that CopyTexture can copy
                // one slice into it. It is destroyed in OnDestroy.
                arcFrame = new Texture2D(frames.width, frames.height, frames.format, false)
                {
                    filterMode = FilterMode.Point
                };

                continue;
            }

            sub.enabled = true;
            copies.Add(sub);
            // Copies fade with the root; their width is rootWidth × their capped factor, not their
            // own authored width.
            factors.Add(Mathf.Min(sub.widthMultiplier, MaxLineWidth));
        }
        this.copies = copies.ToArray();
        copyFactors = factors.ToArray();

        // For example, a root width of 3 fades over 2 s.
        life = rootWidth / 1.5f;
        // Sets full width at once, before the first Update.
        Apply(1f);

        // The object outlives the fade by 0.05 s.
        Destroy(gameObject, life + 0.05f);
    }

    /// <summary>
    /// Sets each width to rootWidth × t × V1Motor.Scale × widthScale, with copies also multiplied
    /// by their factor. For example, rootWidth 2, t 0.5, factor 3, Scale 1 and widthScale 0.2 give
    /// 0.6.
    /// </summary>
    private void Apply(float t)
    {
        float scale = V1Motor.Scale;

        if (root)
            root.widthMultiplier = rootWidth * t * scale * widthScale;

        for (int i = 0; i < copies.Length; i++)
            if (copies[i])
                copies[i].widthMultiplier = rootWidth * t * copyFactors[i] * scale * widthScale;
    }

    private void Update()
    {
        // Both unset means Start returned before it built the beam.
        if (!root && copies == null)
            return;

        float dt = Time.deltaTime;
        age += dt;
        // Linear fade from 1 to 0: with a life of 2 s, an age of 0.5 s gives t = 0.75. The 0.01
        // floor avoids dividing by zero when the root width is 0.
        float t = Mathf.Clamp01(1f - age / Mathf.Max(life, 0.01f));
        Apply(t);

        if (flashes != null)
            for (int i = 0; i < flashes.Length; i++)
            {
                if (!flashes[i])
                    continue;

                Color color = flashColors[i];
                // Alpha is taken from the stored original each frame, so the fade doesn't
                // compound.
                color.a *= t;
                flashes[i].color = color;
            }

        if (!arcs)
            return;

        arcTimer -= dt;
        if (arcTimer <= 0f)
        {
            arcTimer = 0.05f;
            Texture2DArray frames = ArcFrames();
            if (frames && arcFrame)
            {
                // Copies a random slice of the array (0 up to depth - 1) into the instance's own
                // texture.
                Graphics.CopyTexture(frames, Random.Range(0, frames.depth), arcFrame, 0);
                arcs.GetPropertyBlock(block);
                block.SetTexture("_MainTex", arcFrame);
                arcs.SetPropertyBlock(block);
            }
            // Arc width is re-rolled with each frame and doesn't fade with t; on a railcannon beam
            // (widthScale 0.2) at Scale 1 it ranges from 0.6 to 0.8.
            arcs.widthMultiplier = Random.Range(15f, 20f) * ArcWidthScale * V1Motor.Scale * widthScale;
            arcs.startColor = Color.Lerp(Color.white, ArcCyan, Random.value);
            arcs.endColor = Color.Lerp(Color.white, ArcCyan, Random.value);
        }
    }

    private void OnDestroy()
    {
        // The texture was created at runtime and isn't freed along with the GameObject, so it is
        // destroyed here.
        if (arcFrame)
            Destroy(arcFrame);
    }

}

/// <summary>
/// Plays a named sound at the effect's origin, then removes itself.
/// </summary>
public class UkSoundEffect : MonoBehaviour
{
    public string key;

    private void Start()
    {
        EffectComponent effect = GetComponent<EffectComponent>();
        // Plays at the EffectData origin, or at this object's position when there is no data.
        V1Sound.PlayAt(key, effect && effect.effectData != null ? effect.effectData.origin : transform.position);
        // Counts every play in a debug counter.
        Debugging.DebugTools.nailWallSounds++;
        Destroy(gameObject, 0.1f);
    }
}

/// <summary>
/// Spawns the one-shot prefab at the effect's origin for a set lifetime, optionally re-playing
/// its clip with a random pitch shift.
/// </summary>
public class UkOneShotEffect : MonoBehaviour
{
    public string ukPrefab;
    public float lifetime = 3f;
    public float soundJitter = -1f; // >= 0: re-pitch the clip instance by ± this

    private void Start()
    {
        EffectComponent effect = GetComponent<EffectComponent>();
        Vector3 position = effect && effect.effectData != null ? effect.effectData.origin : transform.position;
        Quaternion rotation = effect && effect.effectData != null ? effect.effectData.rotation : transform.rotation;

        GameObject instance = UkFx.Spawn(ukPrefab, position, rotation, V1Motor.Scale, lifetime);
        // A negative jitter, or a failed spawn, skips the replay, and so does a prefab without an
        // AudioSource or clip.
        AudioSource audioSource = soundJitter >= 0f && instance ? instance.GetComponent<AudioSource>() : null;
        if (audioSource && audioSource.clip)
            V1Sound.PlayClip(audioSource.clip, position, audioSource.volume, audioSource.pitch + Random.Range(-soundJitter, soundJitter), false);

        Destroy(gameObject, 0.1f);
    }
}

/// <summary>
/// Every client runs the same ballistic arc from the same start/end points. On landing the
/// harpoon either drills into its target for the given time or stops, then breaks apart.
/// </summary>
public class UkHarpoonEffect : MonoBehaviour
{
    /// <summary>
    /// Must match the path that UkEffects.Harpoon checks before registering this effect.
    /// </summary>
    public const string Prefab = "Assets/Prefabs/Attacks and Projectiles/Harpoon Malicious.prefab";
    private const string Break = "Assets/Particles/Breaks/BreakParticleMetalSaw.prefab";
    private const float Speed = 250f;         // units/s in flight
    private const float Gravity = 40f;        // units/s²
    private const float Spin = 14400f;        // degrees/s about its own axis while drilling
    private const float MissLifetime = 5f;    // total harpoon lifetime if nothing to drill

    private Transform visual;
    private TrailRenderer trail;
    private Vector3 start, end, launch, gravity;  // ballistic arc: parabola from the gun to the hit
    private Transform target;        // the body being pierced, if any
    private float travel, length;    // distance covered in flight, and the shot's total length
    private float drillTime, drillLeft, age;  // seconds to drill once it lands; countdown on the spin; elapsed time
    private float flight;                 // how long the hook stays on the arc before it lands
    private bool stuck;                       // landed: drilling (or waiting out the miss timer)
    private AudioSource drillSound;

    private void Start()
    {
        EffectComponent effect = GetComponent<EffectComponent>();
        EffectData data = effect ? effect.effectData : null;
        start = data != null ? data.start : transform.position;
        end = data != null ? data.origin : transform.position + transform.forward * 50f;
        // genericFloat carries the drill time; negative values clamp to 0, which means no
        // drilling.
        drillTime = data != null ? Mathf.Max(0f, data.genericFloat) : 0f;
        // The pierced body comes from the EffectData hurt box reference; without one the harpoon
        // only stops on landing.
        GameObject host = data != null ? data.ResolveHurtBoxReference() : null;
        target = host ? host.transform : null;
        length = Vector3.Distance(start, end);
        // EffectData.scale, when above 0.01, gives the flight time directly. Otherwise the time is
        // length / (250 × Scale): 50 units at Scale 1 take 0.2 s.
        flight = data != null && data.scale > 0.01f ? data.scale : length / (Speed * V1Motor.Scale);
        gravity = Vector3.down * Gravity * V1Motor.Scale;
        // Solves start + launch·T + ½gT² = end. With T 0.2 and g (0, -40, 0), ½gT² is (0, -0.8,
        // 0), so launch aims 0.8 units above the hit and drops onto it.
        launch = (end - start - 0.5f * gravity * flight * flight) / Mathf.Max(flight, 0.01f); // exact arc that ends at the hit point

        GameObject instance = UkFx.Spawn(Prefab, start, Util.QuaternionSafeLookRotation(launch), V1Motor.Scale);
        if (!instance)
        {
            Destroy(gameObject);
            return;
        }
        visual = instance.transform;
        trail = instance.GetComponent<TrailRenderer>();
        if (trail)
        {
            // The trail's material is swapped only when UkLookMaterial returns one.
            Material material = UkFx.UkLookMaterial(trail.sharedMaterial);
            if (material)
                trail.sharedMaterial = material;
            trail.widthMultiplier *= V1Motor.Scale;
            // The trail is cleared and switched off so no streak is drawn from the spawn point;
            // Update turns it on once the harpoon is clear of the muzzle.
            trail.Clear();
            trail.emitting = false;
        }
    }

    private void Update()
    {
        // The visual can be gone without Finish, for example together with the body it was
        // parented to; then the effect ends.
        if (!visual)
        {
            Destroy(gameObject);
            return;
        }

        float dt = Time.deltaTime;
        age += dt;

        if (!stuck)
        {
            // Clamped so the last flight frame can't overshoot past the arc's end.
            float flown = Mathf.Min(age, flight);
            visual.position = start + launch * flown + 0.5f * gravity * flown * flown;
            // The harpoon faces along its current velocity, launch + g·t, so it tips down as it
            // falls.
            visual.rotation = Util.QuaternionSafeLookRotation(launch + gravity * flown);
            // travel uses the nominal 250 units/s even when the flight time came from EffectData,
            // so the trail starts after about 0.016 s at Scale 1.
            travel = Speed * V1Motor.Scale * flown;
            if (trail && !trail.emitting && travel >= 4f * V1Motor.Scale) // a touch down the line: at the muzzle it'd be drawn under the mesh
                trail.emitting = true;

            if (age < flight)
                return;

            // The harpoon snaps exactly onto the hit point, whatever frame timing left.
            visual.position = end;
            stuck = true;
            if (trail)
                trail.emitting = false;

            if (target && drillTime > 0f)
            {
                // Parenting keeps the world pose, so the harpoon then moves with the body.
                visual.SetParent(target, true);
                V1Sound.PlayAt("ROUK_HarpoonPierce", visual.position);
                drillLeft = drillTime;
                drillSound = V1Sound.StartLoop("ROUK_DrillLoop", visual);
            }
            else
            {
                V1Sound.PlayAt("ROUK_HarpoonStop", visual.position);
                drillLeft = 0f;
            }
            return;
        }

        // While drilling, the countdown runs one frame past zero, and Finish comes on the next
        // Update.
        if (drillTime > 0f && target)
        {
            if (drillLeft <= 0f)
            {
                Finish();
                return;
            }
            drillLeft -= dt;
            visual.Rotate(Vector3.forward, Spin * dt, Space.Self);
            if (drillSound) // the pitch rises as the harpoon drills through
                drillSound.pitch = 1.5f - Mathf.Clamp01(drillLeft / drillTime) / 2f;
        }
        else if (drillTime > 0f || age >= MissLifetime) // a drill that lost its target, or a miss
            Finish();
    }

    /// <summary>
    /// Spawns break particles at the harpoon's last pose for 3 s, then removes the harpoon, the
    /// drill loop and this effect.
    /// </summary>
    private void Finish()
    {
        if (visual)
        {
            UkFx.Spawn(Break, visual.position, visual.rotation, V1Motor.Scale, 3f);
            Destroy(visual.gameObject);
        }
        V1Sound.StopLoop(ref drillSound);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // This repeats Finish's cleanup for destruction by any other path, so no loop or orphaned
        // harpoon is left behind.
        V1Sound.StopLoop(ref drillSound);
        if (visual)
            Destroy(visual.gameObject);
    }
}
