/*
 * Moves a character toward a puller transform on each physics tick after Begin is called with a
 * positive speed, and switches itself off when the puller or body is gone, after 20 seconds, or
 * once the body's core is within 2.5 units of the puller. On arrival it leaves a small upward
 * velocity. A character motor is driven and forced off the ground when the body has one; otherwise
 * the rigidbody's velocity is set.
 */
using RoR2;
using UnityEngine;

namespace ROUK.Hook;

public class WhiplashPulled : MonoBehaviour
{
    private Transform puller;

    private float speed;

    private float timer;

    private CharacterBody body;

    public void Begin(Transform puller, float speed)
    {
        if (speed <= 0f)
        {
            base.enabled = false;
            return;
        }
        this.puller = puller;
        this.speed = speed;
        // Hard cap on a single pull; FixedUpdate counts this down and disables the component at
        // zero even if the target never arrives.
        timer = 20f;
        body = GetComponent<CharacterBody>();
        base.enabled = true;
    }

    private void FixedUpdate()
    {
        timer -= Time.fixedDeltaTime;
        if (!puller || !body || timer <= 0f)
        {
            base.enabled = false;
            return;
        }
        Vector3 toward = puller.position - body.corePosition;
        // Arrival check uses unscaled world units, so the stop radius is the same 2.5 for every
        // body size.
        if (toward.magnitude < 2.5f)
        {
            if ((bool)body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.up * 5f;
            }
            base.enabled = false;
            return;
        }
        Vector3 velocity = toward.normalized * speed;
        if ((bool)body.characterMotor)
        {
            body.characterMotor.velocity = velocity;
            body.characterMotor.Motor.ForceUnground();
        }
        else if ((bool)body.rigidbody)
        {
            body.rigidbody.velocity = velocity;
        }
    }
}
