using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// Billboard sprite flash for sprite prefabs (VFX_Flash, overcharge holders).
    /// The container turns to face the camera each frame, and every child sprite
    /// fades its alpha and shrinks its authored scale linearly to zero over one second.
    /// </summary>
    public class UkSpriteFlash : MonoBehaviour
    {
        private SpriteRenderer[] sprites;
        private Vector3[] scales;
        private float t;

        private void Start()
        {
            // Inactive children are included and their renderers are forced on, so hidden sprites
            // in the prefab also flash.
            sprites = GetComponentsInChildren<SpriteRenderer>(true);
            scales = new Vector3[sprites.Length];
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i].enabled = true;
                // Authored scales are captured once, so shrinking always scales from the original
                // size rather than compounding.
                scales[i] = sprites[i].transform.localScale;
            }
        }

        private void LateUpdate()
        {
            t += Time.deltaTime;
            Camera cam = Camera.main;
            if (cam)
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
            // At t = 0.25 both alpha and scale are 0.75. From one second on they stay at 0, and
            // this object is not destroyed here.
            float factor = Mathf.Max(0f, 1f - t);
            for (int i = 0; i < sprites.Length; i++)
            {
                // Skips sprites destroyed since Start.
                if (!sprites[i])
                    continue;
                Color c = sprites[i].color;
                c.a = factor;
                sprites[i].color = c;
                sprites[i].transform.localScale = scales[i] * factor;
            }
        }
    }
}
