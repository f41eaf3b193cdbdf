using System.Collections;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Common
{
    /// <summary>
    /// ULTRAKILL-style hit-stop: time scale is set to zero for a short moment, counted in
    /// unscaled time. It only applies when hosting alone, so multiplayer is unaffected, and
    /// it gives way to the pause menu.
    /// </summary>
    internal static class HitStop
    {
        private static float remaining;
        public static bool active { get; private set; }

        public static void TrueStop(float seconds)
        {
            // Music is notified on every call, even when the hit-stop itself is disabled or
            // refused.
            V1Sound.MusicHitStop(seconds);
            // A shorter or equal stop never cuts a running one short. A longer stop extends it
            // instead of stacking.
            if (!V1Config.HitStop.Value || seconds <= remaining) return;
            // Freezing global time is refused on clients, with more than one network user, or
            // while paused.
            if (!NetworkServer.active || NetworkUser.readOnlyInstancesList.Count > 1 || PauseManager.isPaused) return;
            remaining = seconds;
            // Only one coroutine runs at a time. Later calls just raise remaining, and the running
            // loop picks that up.
            if (!active) V1Sound.Runner.instance.StartCoroutine(Run());
        }

        private static IEnumerator Run()
        {
            active = true;
            // A scale that is already zero would otherwise be restored as zero and leave the game
            // frozen, so 1 is used instead.
            float before = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            while (remaining > 0f && !PauseManager.isPaused)
            {
                yield return null;
                // Unscaled time is used because scaled delta is zero while frozen.
                remaining -= Time.unscaledDeltaTime;
            }
            remaining = 0f;
            // Time scale is restored only if nothing else changed it. If the loop ended because of
            // a pause, the pause menu keeps control of it.
            if (!PauseManager.isPaused && Time.timeScale == 0f) Time.timeScale = before;
            active = false;
        }
    }
}
