using ROUK.Movement;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// Screen-shake plumbing.
    ///
    /// Explosions shake by distance from the impact to the camera in Ultrakill world
    /// units: point blank (under 3 units, scaled by the blast size) is a full 1.5 shake;
    /// the strength tapers to nothing at 85 units. When two shakes arrive together the
    /// bigger one wins.
    ///
    /// The offset is applied as a translation of the camera's world-to-camera matrix
    /// (see <see cref="V1FirstPerson"/>), so it never moves the player.
    /// </summary>
    internal static class V1CameraShake
    {
        static float shaking;
        static Vector3 offset;

        /// <summary>Strength currently in the tank.</summary>
        public static float Current { get { return shaking; } }

        /// <summary>Called with every shake amount after the setting is applied.</summary>
        internal static System.Action<float> debugShake;

        public static void Shake(float amount)
        {
            // No clamp to 1: stronger shakes are allowed to exceed it.
            float setting = V1Config.ScreenShake != null ? V1Config.ScreenShake.Value : 100f;
            if (setting <= 0f) return; // off entirely
            // The setting is a percentage: 50 halves every shake and 200 doubles it.
            amount *= setting / 100f;
            debugShake?.Invoke(amount);
            // Shakes never add up, so one weaker than the strength still left is dropped.
            if (shaking < amount) shaking = amount;
        }

        /// <summary>Full shake within 3 units point blank, tapering to zero at 85, where
        /// <paramref name="maxSizeUk"/> scales the point-blank range and the falloff.</summary>
        public static void FromExplosion(Vector3 position, float maxSizeUk, bool harmless)
        {
            Camera cam = Camera.main;
            if (!cam) return;
            // Dividing by V1Motor.Scale gives Ultrakill units, and the 0.01 floor keeps a zero
            // scale from dividing by zero.
            float range = Vector3.Distance(position, cam.transform.position) / Mathf.Max(V1Motor.Scale, 0.01f);
            float harmlessScale = harmless ? 0.25f : 1f;
            if (range < 3f * maxSizeUk) Shake(1.5f * harmlessScale);
            else if (range < 85f)
            {
                // Example: range 20 gives 1.5/6 = 0.25, 52.5 gives 0.125 and 85 gives 0. Nearer
                // than 20 it rises above 0.25, so range 10 gives about 0.29.
                float shakeAmt = 1.5f - ((range - 20f) / 65f * 1.5f);
                shakeAmt /= 6f;
                Shake(shakeAmt * maxSizeUk * harmlessScale);
            }
        }

        /// <summary>
        /// This frame's jitter, with the strength drained by 3 per second of unscaled
        /// time. Sampled once per frame and shared by every caller in that frame.
        /// </summary>
        public static Vector3 Offset()
        {
            // The offset is cached per frame, so the jitter and the drain happen once no matter
            // how many cameras ask.
            if (offsetFrame == Time.frameCount) return offset;
            offsetFrame = Time.frameCount;
            if (shaking <= 0f || RoR2.PauseManager.isPaused)
            {
                offset = Vector3.zero;
                return offset;
            }
            float scale = V1Motor.Scale;
            // Above strength 1, each axis jumps by a whole -1, 0 or 1, times the scale.
            offset = shaking > 1f
                ? new Vector3(UnityEngine.Random.Range(-1, 2), UnityEngine.Random.Range(-1, 2), 0f) * scale
                : new Vector3(shaking * UnityEngine.Random.Range(-1f, 1f), shaking * UnityEngine.Random.Range(-1f, 1f), 0f) * scale;
            // At 3 per second, a full 1.5 shake is gone in half a second.
            shaking = Mathf.Max(0f, shaking - Time.unscaledDeltaTime * 3f);
            return offset;
        }
        static int offsetFrame = -1;
    }
}
