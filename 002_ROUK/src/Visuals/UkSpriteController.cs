using UnityEngine;

namespace ROUK.Visuals;

/// <summary>
/// Flash sprite behaviour: on awake the sprite spins to a random angle, and
/// while it lives it alpha-fades (fadeSpeed) and/or shrinks (shrinkSpeed).
/// </summary>
public class UkSpriteController : MonoBehaviour
{
    public float fadeSpeed;
    public float shrinkSpeed;

    SpriteRenderer sr;

    void Awake()
    {
        // Integer angle from 0 to 359 degrees about local Z, so each flash looks different.
        transform.Rotate(Vector3.forward * Random.Range(0, 360));
        sr = GetComponent<SpriteRenderer>();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        // Alpha is not clamped and can go negative.
        if (fadeSpeed != 0 && sr)
        {
            var c = sr.color;
            c.a -= fadeSpeed * dt;
            sr.color = c;
        }
        // Scale is clamped at zero per axis; the object is not destroyed here.
        if (shrinkSpeed > 0)
            transform.localScale = Vector3.Max(Vector3.zero,
                transform.localScale - Vector3.one * shrinkSpeed * dt);
    }
}
