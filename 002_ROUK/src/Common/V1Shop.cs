/*
 * Holds two helpers. HitStop freezes the game briefly by setting Time.timeScale to a tiny marker
 * value and counting down in unscaled time in a coroutine. It then restores the earlier scale and
 * runs any actions queued with AfterStop. Init must run once to hook pause end and run end.
 * AudioEnabler turns Unity audio on or off by having AudioFlag rewrite one byte in the game's
 * globalgamemanagers file, copying that file before the first enable, and logs the outcome.
 */
using Rewired;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Common
{
    /// <summary>
    /// Freezes the simulation for a short hit-stop by holding Time.timeScale near zero,
    /// counted in real time, and restores the previous scale afterwards.
    /// </summary>
    internal static class HitStop
    {
        // Near zero rather than zero; the exact value also tells a scale this hold set
        // apart from one set by anything else.
        const float FrozenScale = 1e-6f;

        /// <summary>
        /// Seconds of stop still to run, in unscaled time; a new stop only ever lengthens it.
        /// </summary>
        static float remaining;

        /// <summary>True while a stop is holding the simulation.</summary>
        public static bool active { get; private set; }

        /// <summary>
        /// After a pause, a scale still left frozen by a finished stop is set back; when the
        /// run ends, any stop in progress is cancelled.
        /// </summary>
        public static void Init()
        {
            // The scale is set back only when no stop is holding: a running stop keeps its freeze
            // and restores the scale itself when it ends. Each call to Init adds another pair of
            // handlers.
            PauseManager.onPauseEndGlobal += () =>
            {
                if (!active && Time.timeScale == FrozenScale)
                {
                    Time.timeScale = before;
                }
            };
            // Ending a run drops the remaining stop time and any queued actions.
            RoR2.Run.onRunDestroyGlobal += _ => Cancel();
        }

        /// <summary>
        /// Only when enabled, on the server, with at most one player, and never while paused.
        /// </summary>
        public static bool WouldStop =>
            V1Config.HitStop.Value &&
            NetworkServer.active && NetworkUser.readOnlyInstancesList.Count <= 1 &&
            !PauseManager.isPaused;

        public static void TrueStop(float seconds = 0.25f)
        {
            // The music hook runs on every call, even when no stop follows.
            V1Sound.MusicHitStop(seconds);

            // Stops do not stack: a request no longer than what is left changes nothing, and a
            // longer one replaces the remainder. With 0.1 s left, TrueStop(0.25) sets remaining to
            // 0.25 and the running coroutine carries on with it.
            if (!WouldStop || seconds <= remaining)
            {
                return;
            }

            remaining = seconds;
            if (!active)
            {
                // Only one coroutine runs at a time. Its null yields advance once per frame even
                // while the scale is near zero.
                V1Sound.Runner.instance.StartCoroutine(Run());
            }
        }

        /// <summary>
        /// Runs the action once the stop lets go, or at once if none is holding.
        /// </summary>
        public static void AfterStop(System.Action action)
        {
            if (action == null)
            {
                return;
            }

            if (active)
            {
                afterStop.Add(action);
            }
            else
            {
                action();
            }
        }

        static readonly System.Collections.Generic.List<System.Action> afterStop =
            new System.Collections.Generic.List<System.Action>();

        // The simulation's own scale, so a stop during slow-motion resumes slow rather than 100%.
        static float before = 1f;

        static System.Collections.IEnumerator Run()
        {
            active = true;
            // A scale of zero, or one still frozen by an earlier stop, would resume into a freeze,
            // so 1 is used instead. A slow-motion scale of 0.5 is kept and resumed.
            before = Time.timeScale > 0f && Time.timeScale != FrozenScale ? Time.timeScale : 1f;
            Time.timeScale = FrozenScale;

            // Counted frame by frame in unscaled time; a pause inside a stop is waited out
            // and not counted against it.
            while (remaining > 0f)
            {
                yield return null;
                if (!PauseManager.isPaused)
                {
                    remaining -= Time.unscaledDeltaTime;
                }
            }

            remaining = 0f;
            // Only a scale still at the marker is restored; a scale changed by something else
            // during the stop is left as it is.
            if (Time.timeScale == FrozenScale)
            {
                Time.timeScale = before;
            }

            // active is cleared before Flush, so an action that calls AfterStop runs at once
            // instead of being queued for a later stop.
            active = false;
            Flush();
        }

        static void Flush()
        {
            // Copying and clearing first means the loop never iterates a list an action might
            // change. A failing action is logged, and the remaining actions still run.
            System.Action[] once = afterStop.ToArray();
            afterStop.Clear();
            foreach (System.Action action in once)
            {
                try
                {
                    action();
                }
                catch (System.Exception error)
                {
                    Plugin.Log.LogError($"ROUK: after the hit-stop: {error}");
                }
            }
        }

        static void Cancel()
        {
            // Run sees remaining at 0 on its next frame and exits. Because the scale is reset
            // here, Run no longer restores the earlier scale, and the queued actions are dropped
            // rather than run.
            remaining = 0f;
            afterStop.Clear();
            if (Time.timeScale == FrozenScale)
            {
                Time.timeScale = 1f;
            }
        }
    }

    internal static class AudioEnabler
    {
        public static void Apply(bool enable)
        {
            try
            {
                // The file sits in the game's data folder; the copy goes under BepInEx's config
                // folder in a ROUK subfolder.
                string path = System.IO.Path.Combine(Application.dataPath, "globalgamemanagers");
                string backup = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ROUK", "globalgamemanagers.original");
                switch (AudioFlag.Set(path, backup, enable))
                {
                    case AudioFlag.Result.NotFound:
                        Plugin.Log.LogWarning("Could not locate Risk of Rain 2's audio settings; ULTRAKILL sounds stay disabled.");
                        break;
                    case AudioFlag.Result.AlreadySet:
                        // When audio is already enabled, the message is logged only if Unity
                        // reports an output sample rate above zero.
                        if (enable && AudioSettings.outputSampleRate > 0)
                        {
                            Plugin.Log.LogInfo("Unity audio is enabled; ULTRAKILL sounds are on.");
                        }

                        break;
                    case AudioFlag.Result.Changed:
                        Plugin.Log.LogMessage(enable
                            ? "Enabled Unity audio for ULTRAKILL sounds. Restart the game for it to take effect."
                            : "Restored Risk of Rain 2's original audio setting. Restart the game for it to take effect.");
                        break;
                }
            }
            catch (System.Exception error)
            {
                // Any failure, such as an I/O or permission error, ends in a warning, and the game
                // keeps running.
                Plugin.Log.LogWarning($"Could not change Risk of Rain 2's audio setting: {error.Message}");
            }
        }
    }

    internal static class AudioFlag
    {
        public enum Result
        {
            AlreadySet,
            Changed,
            NotFound
        }

        // The searched block opens with three 1.0f floats; the disable flag sits 40 bytes in.
        const int DisableFlagOffset = 40;
        /// <summary>
        /// The byte sequence a candidate block must start with, compared byte by byte in Find.
        /// </summary>
        static readonly byte[] head = { 0, 0, 128, 63, 0, 0, 128, 63, 0, 0, 128, 63 };

        public static Result Set(string path, string backup, bool enable)
        {
            if (!System.IO.File.Exists(path))
            {
                return Result.NotFound;
            }

            byte[] data = System.IO.File.ReadAllBytes(path);
            int found = Find(data);
            if (found < 0)
            {
                return Result.NotFound;
            }

            // A flag of 0 enables audio and 1 disables it; if the byte already holds the wanted
            // value, nothing is written.
            byte wanted = (byte)(enable ? 0 : 1);
            if (data[found + DisableFlagOffset] == wanted)
            {
                return Result.AlreadySet;
            }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(backup));
            // The copy is made only on an enable, and only if none exists yet, so it holds the
            // file as it was before the first change and is never overwritten. Disabling writes
            // the flag byte rather than copying the file back.
            if (enable && !System.IO.File.Exists(backup))
            {
                System.IO.File.Copy(path, backup);
            }

            data[found + DisableFlagOffset] = wanted;
            // The whole file is rewritten with only the flag byte changed.
            System.IO.File.WriteAllBytes(path, data);
            return Result.Changed;
        }

        // The offset of the only block that fits the expected layout, or -1 if none or
        // several do.
        static int Find(byte[] data)
        {
            int found = -1;
            int count = 0;
            // The bound keeps i + 42 inside the array, which covers the head, the flag and the
            // byte after it.
            for (int i = 0; i + DisableFlagOffset + 2 < data.Length; i++)
            {
                bool fits = true;
                for (int j = 0; j < head.Length && fits; j++)
                {
                    fits = data[i + j] == head[j];
                }

                // Besides the head, byte 12 must be at most 7 and bytes 13 to 15 must be zero.
                if (!fits || data[i + 12] > 7 || data[i + 13] != 0 || data[i + 14] != 0 || data[i + 15] != 0)
                {
                    continue;
                }

                // Bytes 32 to 39 must all be zero, and the flag and the byte after it must each be
                // 0 or 1.
                for (int j = 32; j < DisableFlagOffset && fits; j++)
                {
                    fits = data[i + j] == 0;
                }

                if (!fits || data[i + DisableFlagOffset] > 1 || data[i + DisableFlagOffset + 1] > 1)
                {
                    continue;
                }

                found = i;
                count++;
            }

            // Every fitting offset is counted, so an ambiguous file makes Set report NotFound and
            // leaves the file unchanged.
            return count == 1 ? found : -1;
        }
    }
}
