using System.IO;

namespace ROUK.Common
{
    /// <summary>
    /// Toggles the byte in the game's globalgamemanagers file that decides whether Unity audio
    /// is disabled (mono-object offset 40 from the matched record head).
    /// </summary>
    internal static class AudioFlag
    {
        public enum Result
        {
            AlreadySet,
            Changed,
            NotFound
        }

        /// <summary>
        /// The flag sits this many bytes after the first byte of the matched head.
        /// </summary>
        private const int DisableFlagOffset = 40;

        private static readonly byte[] head = { 0, 0, 128, 63, 0, 0, 128, 63, 0, 0, 128, 63 };

        /// <summary>
        /// Finds the settings record in the serialized file and sets its flag: on means
        /// Unity audio off, off means Unity audio stays enabled.
        /// The record is looked up by its 12-byte head plus a signature in the block
        /// between the head and the flag, and must be a unique match. Enabling audio
        /// first saves a copy of the original file at backup if none exists yet.
        /// </summary>
        public static Result Set(string path, string backup, bool enable)
        {
            if (!File.Exists(path))
            {
                return Result.NotFound;
            }

            var data = File.ReadAllBytes(path);
            // A negative result means no match or more than one, so the file is only changed when
            // exactly one record fits.
            var at = Find(data);
            if (at < 0)
            {
                return Result.NotFound;
            }

            // The stored byte is the inverse of enable: 0 when audio is wanted, 1 when it is
            // disabled.
            var off = (byte)(enable ? 0 : 1);
            if (data[at + DisableFlagOffset] == off)
            {
                return Result.AlreadySet;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            // The copy is made only once, so later runs never overwrite the first saved state with
            // an already changed file.
            if (enable && !File.Exists(backup))
            {
                File.Copy(path, backup);
            }

            data[at + DisableFlagOffset] = off;
            File.WriteAllBytes(path, data);
            return Result.Changed;
        }

        private static int Find(byte[] d)
        {
            int at = -1, count = 0;
            // Stopping while i + 42 < length keeps every index read below, up to i + 41, inside
            // the array.
            for (int i = 0; i + DisableFlagOffset + 2 < d.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < head.Length && match; j++)
                {
                    match = d[i + j] == head[j];
                }

                // after the head: a small index byte followed by three zero bytes
                if (!match || d[i + 12] > 7 || d[i + 13] != 0 || d[i + 14] != 0 || d[i + 15] != 0)
                {
                    continue;
                }

                // bytes 32 to 39 are all zero
                for (int j = 32; j < DisableFlagOffset && match; j++)
                {
                    match = d[i + j] == 0;
                }

                // the flag and the byte after it are each 0 or 1
                if (match && d[i + DisableFlagOffset] <= 1 && d[i + DisableFlagOffset + 1] <= 1)
                {
                    at = i;
                    count++;
                }
            }
            // Any ambiguity, such as two records of the same shape, gives -1 rather than guessing.
            return count == 1 ? at : -1;
        }
    }
}
