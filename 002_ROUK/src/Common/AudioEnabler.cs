using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ROUK.Common
{
    /// <summary>
    /// Risk of Rain 2 ships with Unity's built-in audio disabled, so AudioSource clips are
    /// never heard. ULTRAKILL's effects and weapons rely on them, so audio has to be switched
    /// on. The setting is one boolean inside Unity's startup settings file that is only read
    /// at launch, hence the byte is rewritten on disk and a restart is required.
    /// </summary>
    internal static class AudioEnabler
    {
        /// <summary>Writes the <c>disableAudio</c> byte so the next launch matches
        /// <paramref name="enable"/>. The original file is copied once before the first
        /// change that enables audio.</summary>
        public static void Apply(bool enable)
        {
            try
            {
                string path = Path.Combine(Application.dataPath, "globalgamemanagers");
                string backup = Path.Combine(Paths.ConfigPath, "ROUK", "globalgamemanagers.original");
                // The backup sits under the BepInEx config folder, so it is outside the game data
                // directory that gets rewritten.
                switch (AudioFlag.Set(path, backup, enable))
                {
                    case AudioFlag.Result.NotFound:
                        Plugin.Log.LogWarning("Could not locate Risk of Rain 2's audio settings; ULTRAKILL sounds stay disabled.");
                        break;
                    case AudioFlag.Result.AlreadySet:
                        // A sample rate above zero shows that audio is actually running in this
                        // session, not only set on disk.
                        if (enable && AudioSettings.outputSampleRate > 0)
                            Plugin.Log.LogInfo("Unity audio is enabled; ULTRAKILL sounds are on.");
                        break;
                    case AudioFlag.Result.Changed:
                        Plugin.Log.LogMessage(enable
                            ? "Enabled Unity audio for ULTRAKILL sounds. Restart the game for it to take effect."
                            : "Restored Risk of Rain 2's original audio setting. Restart the game for it to take effect.");
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not change Risk of Rain 2's audio setting: " + e.Message); }
        }
    }

    internal static class AudioFlag
    {
        public enum Result { AlreadySet, Changed, NotFound }

        // Matched block: three 1.0f floats, a small value (at most 7) with three zero bytes,
        // zero bytes from offset 32 up to the disableAudio byte, then one more boolean byte.
        private const int DisableFlagOffset = 40;

        // The three 1.0f floats that open the block.
        private static readonly byte[] head = {
            0x00, 0x00, 0x80, 0x3F, 0x00, 0x00, 0x80, 0x3F, 0x00, 0x00, 0x80, 0x3F
        };

        public static Result Set(string path, string backup, bool enable)
        {
            if (!File.Exists(path)) return Result.NotFound;
            byte[] bytes = File.ReadAllBytes(path);
            int o = Find(bytes);
            if (o < 0) return Result.NotFound;
            // The stored flag is "disable", so enabling audio writes 0.
            byte wanted = enable ? (byte)0 : (byte)1;
            // A file already in the wanted state is never written, so repeat launches leave it
            // alone.
            if (bytes[o + DisableFlagOffset] == wanted) return Result.AlreadySet;
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            // The backup is taken only when enabling, and never overwritten, so it keeps the first
            // pre-change copy. Disabling does not restore from it.
            if (enable && !File.Exists(backup)) File.Copy(path, backup);
            bytes[o + DisableFlagOffset] = wanted;
            File.WriteAllBytes(path, bytes);
            return Result.Changed;
        }

        /// <summary>Returns the offset of the settings block, or -1 unless exactly one match
        /// exists. Requiring uniqueness keeps an unrelated byte run from being edited by mistake.</summary>
        private static int Find(byte[] d)
        {
            int found = -1, count = 0;
            // The bound keeps i + 41, the last byte read, inside the array.
            for (int i = 0; i + DisableFlagOffset + 2 < d.Length; i++)
            {
                bool ok = true;
                for (int k = 0; k < head.Length && ok; k++) ok = d[i + k] == head[k];
                // Bytes 12 to 15 must be a little-endian integer from 0 to 7.
                if (!ok || d[i + 12] > 7 || d[i + 13] != 0 || d[i + 14] != 0 || d[i + 15] != 0) continue;
                for (int k = 32; k < DisableFlagOffset && ok; k++) ok = d[i + k] == 0;
                // Both the flag byte and the one after it must be 0 or 1, since they are booleans.
                if (!ok || d[i + DisableFlagOffset] > 1 || d[i + DisableFlagOffset + 1] > 1) continue;
                found = i;
                count++;
            }
            // Zero matches and multiple matches are both reported as NotFound.
            return count == 1 ? found : -1;
        }
    }
}
