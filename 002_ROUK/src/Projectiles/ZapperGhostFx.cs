/*
 * Client-side visuals and sound for the zapper ghost. SetState takes attach updates (1) and saw
 * boosts (2). It swaps the "Open" model for "Closed" and starts a hum, plus warning and tighten
 * loops while the break timer is positive. PlayEnd plays one-shot zap or break effects at a
 * position. LateUpdate advances charge locally between messages to raise the hum pitch, and draws
 * the cable from beside the owner's aim origin to the ghost, colored by break state and stretch.
 * OnEnable resets state, and OnDisable stops all loops.
 */
using ROUK.Common;
using ROUK.Movement;
using ROUK.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Projectiles
{
    public class ZapperGhostFx : MonoBehaviour
    {
        LineRenderer cable;
        GameObject open;
        GameObject closed;
        ProjectileGhostController ghost;
        CharacterBody owner;
        /// <summary>
        /// Attached, charge and breakTimer mirror the values received in SetState.
        /// </summary>
        bool attached;
        float charge;
        float breakTimer;
        AudioSource hum;
        AudioSource warning;
        AudioSource tighten;

        void Awake ()
        {
            ghost = GetComponent<ProjectileGhostController>();
            cable = GetComponentInChildren<LineRenderer>(true);
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Open")
                    open = t.gameObject;
                else if (t.name == "Closed")
                    closed = t.gameObject;
                else if (t.name == "LightningPulseOrb")
                    t.gameObject.SetActive(false);
            }
        }

        void OnEnable ()
        {
            attached = false;
            charge = breakTimer = 0f;
            owner = null;

            if (open) open.SetActive(true);
            if (closed) closed.SetActive(false);
            if (cable)
            {
                cable.enabled = true;
                cable.useWorldSpace = true;
                // Two world-space points: 0 at the owner's hand, 1 at the tip.
                cable.positionCount = 2;
            }
        }

        void OnDisable ()
        {
            V1Sound.StopLoop(ref hum);
            V1Sound.StopLoop(ref warning);
            V1Sound.StopLoop(ref tighten);
        }

        public void SetState (byte state, float newCharge, float newBreak, Vector3 at)
        {
            switch (state)
            {
                case 1:
                    // The attach sound and hum start only on the first state 1; later state 1
                    // messages just refresh charge and break timer.
                    if (!attached)
                    {
                        attached = true;
                        if (open) open.SetActive(false);
                        if (closed) closed.SetActive(true);
                        V1Sound.Play("ROUK_ZapperAttach", gameObject);
                        hum = V1Sound.StartLoop("ROUK_ZapperLoop", transform);
                    }
                    charge = newCharge;
                    breakTimer = newBreak;

                    bool breaking = breakTimer > 0f;
                    // Warning and tighten start together when breaking begins, keyed on warning
                    // being unset, and both stop once breakTimer is back to 0.
                    if (breaking && !warning)
                    {
                        warning = V1Sound.StartLoop("ROUK_ZapperWarning", transform);
                        tighten = V1Sound.StartLoop("ROUK_ZapperTighten", transform);
                    }
                    else if (!breaking)
                    {
                        V1Sound.StopLoop(ref warning);
                        V1Sound.StopLoop(ref tighten);
                    }
                    break;

                case 2:
                    // Mirrors the server's +0.5 charge from a saw hit.
                    charge += 0.5f;
                    V1Sound.Play("ROUK_ZapperBoost", gameObject);
                    break;
            }
        }

        public static void PlayEnd (byte state, Vector3 at, bool wasAttached)
        {
            // State 3 is a zap; any other state is treated as a break, with the snap sound only if
            // the tip had attached.
            if (state == 3)
            {
                V1Sound.PlayAt("ROUK_ZapperZap", at);
                V1Sound.PlayAt("Play_loader_R_shock", at);
                UkFx.Spawn("SparksNail", at, Quaternion.identity, 1f, 2f, null, false);
            }
            else
            {
                if (wasAttached)
                    V1Sound.PlayAt("ROUK_ZapperSnap", at);
                V1Sound.PlayAt("ROUK_ZapperBreak", at);
                UkFx.Spawn("BreakParticleMetalSaw", at, Quaternion.identity, 1f, 2f, null, false);
            }
        }

        void LateUpdate ()
        {
            // The state message lands a few times a second, so the charge timeline is
            // advanced here between messages to carry the hum pitch change.
            if (attached)
            {
                // Pitch goes from 1 at charge 0 to 2 at charge 5; for example, charge 2.5 gives
                // 1.5.
                charge = Mathf.MoveTowards(charge, 5f, Time.deltaTime);
                if (hum)
                    hum.pitch = 1f + charge / 5f;
            }

            if (!cable)
                return;

            if (!owner)
            {
                // The owner is resolved from the ProjectileController on the authority or
                // prediction transform. It is retried each frame until found, and the cable stays
                // hidden until then.
                Transform at = ghost ? (ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform) : null;
                ProjectileController c = at ? at.GetComponent<ProjectileController>() : null;
                owner = c && c.owner ? c.owner.GetComponent<CharacterBody>() : null;
            }
            if (!owner)
            {
                cable.enabled = false;
                return;
            }

            cable.enabled = true;
            // Look is horizontal and perpendicular to the aim, so the cable starts 0.35 below and
            // 0.3 to the side of the aim origin, scaled.
            Vector3 look = Vector3.Cross(Vector3.up,
                owner.inputBank ? owner.inputBank.aimDirection : owner.transform.forward).normalized;
            Vector3 start = (owner.inputBank ? owner.inputBank.aimOrigin : owner.corePosition)
                + (Vector3.down * 0.35f + look * 0.3f) * V1Motor.Scale;
            cable.SetPosition(0, start);
            cable.SetPosition(1, transform.position);

            // Length is in unscaled units. While breaking, the cable flickers black and white
            // every 0.05 seconds. Beyond 10 units it fades from gray toward red and is fully red
            // at 20; for example, length 15 gives t = 0.5, halfway.
            float length = Vector3.Distance(start, transform.position) / V1Motor.Scale;
            Color color = new Color(0.5f, 0.5f, 0.5f);
            if (breakTimer > 0f)
                color = (breakTimer + Time.time) % 0.1f > 0.05f ? Color.black : Color.white;
            else if (length > 10f)
                color = Color.Lerp(Color.red, color, (20f - length) / 10f);
            cable.startColor = cable.endColor = color;
        }
    }
}
