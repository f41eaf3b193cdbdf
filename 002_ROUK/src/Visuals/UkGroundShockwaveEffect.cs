/*
 * Draws an expanding floor ring at the effect's origin and rotation. Start copies the sprite from
 * the first SpriteRenderer of the template prefab that has one. It puts the sprite on a child laid
 * flat, with its own alpha-blended material tinted white at alpha 0.12. Update grows the ring's
 * radius from 1 to 12 at 75 per second, which takes about 0.15 s. It then lowers alpha by 7.5 per
 * second, about 0.13 s, and destroys the object when alpha reaches zero. A timed destroy after 2 s
 * is also set.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// A floor shockwave ring built from the PhysicalShockwavePlayer prefab's sprite, growing
    /// at 75 m/s up to 12 m, then fading.
    /// </summary>
    public class UkGroundShockwaveEffect : MonoBehaviour
    {
        public const string Prefab = "Assets/Prefabs/Attacks and Projectiles/PhysicalShockwavePlayer.prefab";
        private const float Speed = 75f;
        private const float MaxWidth = 12f;
        private const float StartSize = 1f;

        internal static Action<string> debugRing;

        /// <summary>
        /// The ring's radius in metres before Scale. Resize turns it into a sprite scale.
        /// </summary>
        private float width = StartSize;
        private float alpha = 1f;
        private float spriteWidth = 1f;
        private Transform ring;
        private Material material;
        private Color color;

        private void Start()
        {
            var effect = GetComponent<EffectComponent>();
            Vector3 origin = effect && effect.effectData != null ? effect.effectData.origin : transform.position;
            Quaternion rotation = effect && effect.effectData != null ? effect.effectData.rotation : Quaternion.identity;

            // The ring takes the first child sprite of the prefab that has one.
            GameObject prefab = UkFx.Template(Prefab);
            SpriteRenderer spr = prefab
                ? prefab.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(r => r.sprite) : null;
            Shader additive = UkFx.BuiltinShader("Legacy Shaders/Particles/Alpha Blended");
            if (!spr || !additive)
            {
                // Say which of the two is missing.
                Plugin.Log.LogWarning("ROUK: ground shockwave: sprite " + (bool)spr + ", shader " + (bool)additive);
                Destroy(gameObject);
                return;
            }
            debugRing?.Invoke("ring at " + origin);
            ring = new GameObject("ShockwaveRing").transform;
            ring.SetParent(transform, false);
            // The ring was parented with local coordinates kept, so it sits at the origin together
            // with its parent.
            transform.SetPositionAndRotation(origin, rotation);
            // The sprite is laid flat on the floor.
            ring.localRotation = Quaternion.Euler(90, 0, 0);
            var r = ring.gameObject.AddComponent<SpriteRenderer>();
            r.sprite = spr.sprite;
            spriteWidth = spr.sprite.bounds.size.x;
            // A material of its own per ring, so the fade touches no other ring. OnDestroy frees
            // it.
            material = new Material(additive) { mainTexture = spr.sprite.texture };
            color = new Color(1f, 1f, 1f, 0.12f);
            material.SetColor("_TintColor", color);
            r.sharedMaterial = material;
            Resize();
            Destroy(gameObject, 2f);
        }

        private void Resize()
        {
            // This gives the diameter over the sprite's width. For example, radius 12, Scale 1 and
            // a sprite 2 units wide give a scale of 12.
            float d = 2f * width * ROUK.Movement.V1Motor.Scale / Mathf.Max(spriteWidth, 0.0001f);
            ring.localScale = new Vector3(d, d, 1f);
        }

        private void Update()
        {
            if (!ring) return;
            float dt = Time.deltaTime;
            if (width < MaxWidth)
            {
                width = Mathf.Min(MaxWidth, width + Speed * dt);
                Resize();
            }
            else
            {
                // The alpha multiplies the base 0.12 tint, so at alpha 0.5 the tint alpha is 0.06.
                alpha -= 7.5f * dt;
                if (alpha <= 0) { Destroy(gameObject); return; }
                Color c = color; c.a *= alpha;
                material.SetColor("_TintColor", c);
            }
        }

        private void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }
}
