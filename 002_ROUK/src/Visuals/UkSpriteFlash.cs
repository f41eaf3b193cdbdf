/*
 * Start gathers every child sprite, inactive ones included, enables each one and records its
 * starting scale. LateUpdate then scales both alpha and size by one shared factor that falls from
 * 1 to 0.
 */
using RoR2;
using ROUK.Common;
using UnityEngine;

namespace ROUK.Visuals
{
    // Turns its sprites away from the camera and fades and shrinks them to nothing over one second.
    public class UkSpriteFlash : MonoBehaviour
    {
        private SpriteRenderer[] sprites;
        private Vector3[] scales;
        private float t;

        void Start()
        {
            sprites = GetComponentsInChildren<SpriteRenderer>(true);
            scales = new Vector3[sprites.Length];
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i].enabled = true;
                scales[i] = sprites[i].transform.localScale;
            }
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            Camera cam = Camera.main;
            if (cam)
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);

            // At t = 0.25, each sprite shows alpha 0.75 at three quarters of its starting scale;
            // Max keeps the factor at 0 after one second.
            float f = Mathf.Max(0f, 1f - t);
            for (int i = 0; i < sprites.Length; i++)
            {
                // Sprites destroyed since Start are skipped.
                if (!sprites[i])
                    continue;
                Color c = sprites[i].color;
                c.a = f;
                sprites[i].color = c;
                sprites[i].transform.localScale = scales[i] * f;
            }
        }
    }
}
