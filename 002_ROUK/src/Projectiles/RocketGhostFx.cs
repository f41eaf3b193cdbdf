/*
 * Drives the visual ghost of a rocket projectile. It tints the ghost blue and marks it levelled up
 * in one of two cases: when the authoritative rocket's V1Rocket reports levelledUp, or once the
 * ghost has been nearly still for a total of one second. Awake finds child transforms by name and
 * records the original light and trail colors. OnEnable clears the freeze state and, if the ghost
 * had been levelled up, strips property blocks and restores those colors, so a re-enabled ghost
 * starts plain. LateUpdate detects stillness, shows the freeze effect, and spins and billboards
 * its sprites. ShowLevelledUp is static and can recolor any object tree, optionally playing the
 * level-up burst.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Visuals;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    public class RocketGhostFx : MonoBehaviour
    {
        /// <summary>
        /// Child named "FreezeEffect", active only while the ghost is judged still.
        /// </summary>
        Transform freeze;
        /// <summary>
        /// The spinner is a "New Sprite" under "Sprite" and turns 60 degrees per second while
        /// frozen. The billboard is the "Sprite" under FreezeEffect and is turned to face the main
        /// camera.
        /// </summary>
        Transform spinner;
        Transform billboard;
        SpriteRenderer[] freezeSprites;
        /// <summary>
        /// Position from the previous LateUpdate. While hasLast is false there is no sample yet, so
        /// the first frame after enabling never counts as frozen.
        /// </summary>
        Vector3 lastPosition;
        bool hasLast;
        /// <summary>
        /// Seconds spent frozen, summed across separate still spells. It is reset only in OnEnable,
        /// not when the ghost moves again.
        /// </summary>
        float frozenTime;
        ProjectileGhostController ghost;
        Light[] lights;
        /// <summary>
        /// Parallel by index to lights and trails. They are captured in Awake before any tint, so
        /// OnEnable can restore them.
        /// </summary>
        Color[] lightColors;
        TrailRenderer[] trails;
        Color[] trailStart;
        Color[] trailEnd;
        Transform levelUp;
        public bool levelledUp { get; private set; }

        void Awake ()
        {
            // If several children match a rule, the last one in traversal order wins.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "FreezeEffect")
                    freeze = t;
                else if (t.name == "New Sprite" && t.parent && t.parent.name == "Sprite")
                    spinner = t;
                else if (t.name == "Sprite" && t.parent && t.parent.name == "FreezeEffect")
                    billboard = t;
            }

            // Empty when there is no freeze child, so the recolor loop below does nothing.
            freezeSprites = freeze ? freeze.GetComponentsInChildren<SpriteRenderer>(true) : new SpriteRenderer[0];
            levelUp = GetComponentsInChildren<Transform>(true).FirstOrDefaultNamed("LevelUpEffect");

            lights = GetComponentsInChildren<Light>(true);
            lightColors = Array.ConvertAll(lights, l => l.color);
            trails = GetComponentsInChildren<TrailRenderer>(true);
            trailStart = Array.ConvertAll(trails, t => t.startColor);
            trailEnd = Array.ConvertAll(trails, t => t.endColor);

            // Freeze sprites take the blue variant color but keep each sprite's own alpha.
            foreach (SpriteRenderer s in freezeSprites)
            {
                s.enabled = true;
                Color c = Blue;
                c.a = s.color.a;
                s.color = c;
            }
        }

        void OnEnable ()
        {
            hasLast = false;
            frozenTime = 0f;
            if (freeze)
                freeze.gameObject.SetActive(false);

            // Only a levelled-up ghost has tinting to undo.
            if (!levelledUp)
                return;

            levelledUp = false;
            if (levelUp)
                levelUp.gameObject.SetActive(false);
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Clears both the renderer-wide block and each per-material-slot block, because
                // ShowLevelledUp sets its blocks by slot index.
                r.SetPropertyBlock(null);
                for (int i = 0; i < r.sharedMaterials.Length; i++)
                    r.SetPropertyBlock(null, i);
            }

            // Null checks skip lights or trails destroyed since Awake.
            for (int i = 0; i < lights.Length; i++)
                if (lights[i])
                    lights[i].color = lightColors[i];
            for (int i = 0; i < trails.Length; i++)
                if (trails[i])
                {
                    trails[i].startColor = trailStart[i];
                    trails[i].endColor = trailEnd[i];
                }
        }

        void LateUpdate ()
        {
            float dt = Time.deltaTime;
            // Paused frames (zero delta) are skipped, leaving lastPosition and frozenTime
            // untouched.
            if (dt <= 0f)
                return;

            // Until levelled up, checks the rocket behind the authority transform (or, failing
            // that, the prediction transform). If that rocket is already levelled up, the tint is
            // applied without the burst.
            if (!levelledUp)
            {
                if (!ghost)
                    ghost = GetComponent<ProjectileGhostController>();
                Transform authority = ghost ? (ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform) : null;
                V1Rocket rocket = authority ? authority.GetComponent<V1Rocket>() : null;
                if (rocket && rocket.levelledUp)
                {
                    levelledUp = true;
                    ShowLevelledUp(gameObject, false);
                }
            }

            // Frozen means the ghost moved less than 0.5 × dt this frame, i.e. a speed under 0.5
            // units per second. For example, at dt 0.02 the squared threshold is 0.0001, so any
            // move under 0.01 units counts.
            bool frozen = hasLast && (transform.position - lastPosition).sqrMagnitude < 0.25f * dt * dt;
            lastPosition = transform.position;
            hasLast = true;

            // SetActive is called only when the frozen state actually changes.
            if (freeze && freeze.gameObject.activeSelf != frozen)
                freeze.gameObject.SetActive(frozen);
            if (!frozen)
                return;

            Camera cam = Camera.main;
            if (billboard && cam)
                billboard.rotation = Quaternion.LookRotation(billboard.position - cam.transform.position);
            if (spinner)
                spinner.Rotate(0f, 0f, 60f * dt, Space.Self);

            frozenTime += dt;
            // After one second of total frozen time the ghost levels up with the burst. Setting
            // levelledUp first makes this fire once per enable.
            if (!levelledUp && frozenTime >= 1f)
            {
                levelledUp = true;
                ShowLevelledUp(gameObject, true);
            }
        }

        /// <summary>
        /// One scratch block shared by every call. It is refilled from each renderer slot before
        /// editing.
        /// </summary>
        static MaterialPropertyBlock block;
        /// <summary>
        /// Blue is the first entry of V1WeaponScreens.variantColors.
        /// </summary>
        static Color Blue => V1WeaponScreens.variantColors [0];

        public static void ShowLevelledUp (GameObject root, bool burst)
        {
            if (!root)
                return;

            Color blue = Blue;
            if (block == null)
                block = new MaterialPropertyBlock();

            MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Material[] materials = renderers [r].sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material m = materials [i];
                    if (!m)
                        continue;
                    // Loads the slot's current properties into the shared block, so values from
                    // the previous material don't carry over and existing ones are kept.
                    renderers [r].GetPropertyBlock(block, i);
                    if (m.HasProperty("_TintColor"))
                        block.SetColor("_TintColor", new Color(blue.r, blue.g, blue.b, 0.5f));
                    // Only materials whose name contains "Unlit" (any case) and that have _EmColor
                    // get emission: a white emission texture, emission at 1.5 × blue, and blue as
                    // the base color.
                    if (m.name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0 && m.HasProperty("_EmColor"))
                    {
                        block.SetTexture("_EmTex", Texture2D.whiteTexture);
                        block.SetColor("_EmColor", blue * 1.5f);
                        block.SetColor("_Color", blue);
                    }
                    renderers [r].SetPropertyBlock(block, i);
                }
            }

            foreach (Light l in root.GetComponentsInChildren<Light>(true))
                l.color = blue;
            foreach (TrailRenderer t in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                // Trail starts keep their own alpha. Trail ends halve red and green, keep blue,
                // and fade to transparent; for example, (0.2, 0.4, 1) gives an end color of (0.1,
                // 0.2, 1, 0).
                t.startColor = new Color(blue.r, blue.g, blue.b, t.startColor.a);
                t.endColor = new Color(blue.r * 0.5f, blue.g * 0.5f, blue.b, 0f);
            }

            if (!burst)
                return;

            // Looked up from root rather than from a field, because this method is static and root
            // can be any object.
            Transform fx = root.GetComponentsInChildren<Transform>(true).FirstOrDefaultNamed("LevelUpEffect");
            if (!fx)
                return;
            fx.gameObject.SetActive(true);
            UkFx.Tint(fx.gameObject, blue);
            // Each particle renderer is enabled, then the system is played together with its
            // children.
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                if (r)
                    r.enabled = true;
                ps.Play(true);
            }
            AudioSource source = fx.GetComponentInChildren<AudioSource>(true);
            // The effect's clip is played through V1Sound at the effect position, using the
            // AudioSource's volume and pitch.
            if (source && source.clip)
                V1Sound.PlayClip(source.clip, fx.position, source.volume, source.pitch, false);
        }
    }

    static class TransformSearch
    {
        /// <summary>
        /// Linear search by exact name. Returns the first match in array order, or null if none
        /// matches.
        /// </summary>
        public static Transform FirstOrDefaultNamed (this Transform [] all, string name)
        {
            foreach (Transform t in all)
                if (t.name == name)
                    return t;
            return null;
        }
    }
}
