/*
 * Builds an expanding damage ring and runs it until it destroys itself. Spawn loads the ring
 * prefab, or an empty object if that fails, copies damage, crit, team and owner from the attacker,
 * and gives sprite renderers one shared particle material. Update widens the ring every frame and,
 * once it passes maxSize, starts FadeOut, which lowers alpha and then destroys the object. On the
 * server, FixedUpdate tests each living body of another team against a slab around the ring's
 * plane and a band just inside its edge, damaging each body at most once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.Networking;
using ROUK.Common;

namespace ROUK.Enemies
{
    // An expanding ring that damages every opposing body it passes through, once each, then fades out.
    public class UkShockwave : MonoBehaviour
    {
        /// <summary>
        /// How far behind the leading edge, in seconds of growth, a body can still be caught; it is
        /// also the shortest fade.
        /// </summary>
        const float HitBandSeconds = 0.25f;
        float scale = 1f, fadeScale = 1f;
        float speed, maxSize, damage, halfHeight, heightScale;
        bool crit, fading;
        GameObject owner;
        TeamIndex team;
        Vector3 normal;
        Renderer[] renderers;
        /// <summary>
        /// Bodies already damaged by this ring, so each takes the hit once.
        /// </summary>
        readonly HashSet<CharacterBody> hit = new HashSet<CharacterBody>();
        /// <summary>
        /// Created by the first Spawn and reused by every later ring.
        /// </summary>
        static Material ringLook;

        public static void Spawn(CharacterBody attacker, Vector3 position, Vector3 up, float speed, float maxSize, float ukDamage, float volume = 1f, float pitch = 0.75f, float fadeScale = 1f)
        {
            GameObject go = UkFx.Spawn("Assets/Prefabs/Attacks and Projectiles/PhysicalShockwave.prefab", position, Quaternion.FromToRotation(Vector3.up, up), 1f, 0f, null, false);
            if (!go) { go = new GameObject("UkShockwave"); }
            go.transform.position = position;
            V1Sound.Play("ROUK_Shockwave", go, volume, pitch, true);

            UkShockwave wave = go.AddComponent<UkShockwave>();
            wave.speed = speed * UkHeavy.K;
            wave.maxSize = maxSize * UkHeavy.K;
            wave.fadeScale = fadeScale;
            // With an attacker, the value is scaled by its damage stat; without one, ukDamage is
            // used as the raw damage.
            wave.damage = attacker ? attacker.damage * UkHeavy.Damage(ukDamage) : ukDamage;
            wave.crit = attacker && attacker.RollCrit();
            wave.owner = attacker ? attacker.gameObject : null;
            // With no attacker or team component, the ring counts as Monster.
            wave.team = attacker && attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Monster;
            wave.normal = up;
            wave.heightScale = 20f * UkHeavy.U;
            // The slab reaches one eighth of heightScale either side of the ring's plane.
            wave.halfHeight = 0.125f * wave.heightScale;

            wave.renderers = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in wave.renderers)
            {
                if (r is SpriteRenderer sprite && sprite.sprite)
                {
                    r.sharedMaterial = RingLook(sprite.sprite.texture);
                }
            }
            wave.Apply();
        }

        static Material RingLook(Texture texture)
        {
            // The first texture passed in is kept; later calls return the same material whatever
            // texture they pass.
            if (ringLook) { return ringLook; }

            // The additive shader is used only when the alpha-blended lookup returns null.
            ringLook = new Material(
                UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended") ?? UkFx.BuiltinShader("Legacy Shaders/Particles/Additive"))
            {
                name = "matUkShockwaveRing",
                mainTexture = texture,
            };
            ringLook.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return ringLook;
        }

        public float Size => scale;
        public float Speed => speed;

        /// <summary>
        /// Only X and Z follow the radius; Y stays at heightScale.
        /// </summary>
        void Apply() { transform.localScale = new Vector3(scale, heightScale, scale); }

        void Update()
        {
            float dt = Time.deltaTime;
            scale += speed * dt;
            Apply();

            // The ring keeps growing while it fades, but fading stops any further checks here and
            // hits in FixedUpdate.
            if (fading) { return; }
            if (scale > maxSize)
            {
                fading = true;
                // For example, if K*35/speed comes to 3, FadeOut clamps it to 1.5 seconds, and
                // fadeScale 2 then makes it 3.
                StartCoroutine(FadeOut(UkHeavy.K * 35f / Mathf.Max(speed, 1f), fadeScale));
            }
        }

        IEnumerator FadeOut(float seconds, float fadeScale)
        {
            // fadeScale is applied after the clamp, so the duration can exceed 1.5 seconds.
            seconds = Mathf.Clamp(seconds, HitBandSeconds, 1.5f) * fadeScale;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float a = 1f - (t / seconds);
                foreach (Renderer r in renderers)
                {
                    if (!r) { continue; }
                    if (r is SpriteRenderer sprite)
                    {
                        Color c = sprite.color;
                        c.a = a;
                        sprite.color = c;
                    }
                    else
                    {
                        // Reading material gives this renderer its own material instance, so other
                        // renderers do not fade with it.
                        Material m = r.material;
                        if (m.HasProperty("_Color"))
                        {
                            Color c = m.color;
                            c.a = a;
                            m.color = c;
                        }
                    }
                }
                yield return null;
            }
            Destroy(gameObject);
        }

        void FixedUpdate()
        {
            // Damage is dealt only where the server is active.
            if (fading || !NetworkServer.active) { return; }

            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) { continue; }
                if (!body.teamComponent || body.teamComponent.teamIndex == team || hit.Contains(body)) { continue; }

                Vector3 offset = body.corePosition - transform.position;
                float along = Vector3.Dot(offset, normal);
                Vector3 flat = offset - normal * along;

                // Half the body's height measured along the ring's normal, from core to feet.
                float halfBody = Mathf.Abs(Vector3.Dot(body.corePosition - body.footPosition, normal));
                if (Mathf.Abs(along) > halfHeight + halfBody) { continue; }

                float from = flat.magnitude;
                // The inner edge of the hit band. With scale 10 and speed 20: 10-5=5 and
                // 0.65*10=6.5, so the band runs from 6.5 to 10.
                float to = Mathf.Max(scale * 0.65f, scale - speed * HitBandSeconds);
                if (from > scale + body.radius) { continue; }
                // One physics step of growth is added at the inner edge, so a fast ring does not
                // jump past a body.
                if (from < to - body.radius - speed * Time.fixedDeltaTime) { continue; }

                hit.Add(body);
                // A body at the centre is pushed along the ring's forward axis.
                Vector3 away = from > 0.01f ? flat / from : transform.forward;

                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = owner,
                    inflictor = gameObject,
                    damage = damage,
                    crit = crit,
                    position = body.corePosition,
                    force = (away + Vector3.up * 0.5f).normalized * 3000f,
                    procCoefficient = 1f,
                    damageType = DamageType.Generic,
                    damageColorIndex = DamageColorIndex.Default
                });
            }
        }
    }
}
