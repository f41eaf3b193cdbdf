/*
 * Finds an ULTRAKILL install by trying candidate folders in order (the configured path, a sibling
 * of this game's folder, then Steam library folders read from libraryfolders.vdf) and taking the
 * first one that contains the Addressables catalog.json. Candidates and LibraryFolderFiles are
 * lazy iterators, so later vdf files are only read if earlier candidates miss. Find stores the
 * outcome in a static field, so the search runs at most once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ROUK.UkAssets
{
    /// <summary>
    /// Finds an installed ULTRAKILL, so Risk of ULTRAKILL can borrow V1's own
    /// assets from the game's bundle files under ULTRAKILL_Data/StreamingAssets/aa.
    /// </summary>
    internal static class UltrakillLocator
    {
        /// <summary>
        /// Null means not searched yet, an empty string means searched without success, and
        /// anything else is the found folder.
        /// </summary>
        private static string cached;

        /// <summary>The install folder, or null. Result is cached; an empty string means "looked, not found".</summary>
        public static string Find()
        {
            if (cached != null) return cached.Length > 0 ? cached : null;
            // Set before searching so a failed search is remembered: later calls return null
            // straight away, even if the config changes afterwards.
            cached = "";

            foreach (var candidate in Candidates())
            {
                // An exception on one candidate (for example, a malformed configured path) skips
                // it instead of ending the search.
                try
                {
                    if (!string.IsNullOrEmpty(candidate) &&
                        File.Exists(Path.Combine(candidate, "ULTRAKILL_Data", "StreamingAssets", "aa", "catalog.json")))
                    {
                        cached = candidate;
                        Plugin.Log.LogInfo("ULTRAKILL found at " + candidate);
                        return candidate;
                    }
                }
                catch { }
            }
            Plugin.Log.LogWarning("ULTRAKILL install not found. Set General.UltrakillPath in the config to use V1's real models.");
            return null;
        }

        public static string AddressablesDir(string root) =>
            Path.Combine(root, "ULTRAKILL_Data", "StreamingAssets", "aa");

        private static IEnumerable<string> Candidates()
        {
            string configured = V1Config.UltrakillPath.Value;
            if (!string.IsNullOrWhiteSpace(configured)) yield return configured.Trim();

            // data folder -> game folder -> the folder holding the installed games
            string gameDir = (Directory.GetParent(Application.dataPath))?.FullName;
            // For example, a dataPath of /lib/common/Game/Game_Data gives gameDir /lib/common/Game
            // and installRoot /lib/common, so the candidate is /lib/common/ULTRAKILL.
            string installRoot = gameDir != null ? Directory.GetParent(gameDir)?.FullName : null;
            if (installRoot != null) yield return Path.Combine(installRoot, "ULTRAKILL");

            // Steam library folders, read from libraryfolders.vdf
            foreach (var vdf in LibraryFolderFiles())
            {
                string text;
                try { text = File.ReadAllText(vdf); } catch { continue; }
                // Captures each quoted value after a "path" key; the file escapes backslashes, so
                // D:\\Games\\Steam is unescaped to D:\Games\Steam.
                foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\""))
                {
                    string lib = m.Groups[1].Value.Replace("\\\\", "\\");
                    yield return Path.Combine(ToHostPath(lib), "steamapps", "common", "ULTRAKILL");
                }
            }
        }

        private static IEnumerable<string> LibraryFolderFiles()
        {
            var homes = new List<string>();
            foreach (var v in new[] { "HOME", "WINEHOMEDIR" })
            {
                string h = Environment.GetEnvironmentVariable(v);
                // Removes the \??\ prefix that this variable may carry, leaving a plain path.
                if (!string.IsNullOrEmpty(h)) { h = h.Replace("\\??\\", ""); homes.Add(h); }
            }
            string user = Environment.GetEnvironmentVariable("USER") ?? Environment.GetEnvironmentVariable("USERNAME");
            if (!string.IsNullOrEmpty(user)) homes.Add("/home/" + user);

            foreach (var home in homes)
                foreach (var rel in new[] { ".local/share/Steam", ".steam/steam", ".var/app/com.valvesoftware.Steam/.local/share/Steam" })
                    yield return Path.Combine(ToHostPath(home), rel.Replace('/', Path.DirectorySeparatorChar), "steamapps", "libraryfolders.vdf");

            yield return @"C:\Program Files (x86)\Steam\steamapps\libraryfolders.vdf";
            yield return @"C:\Program Files\Steam\steamapps\libraryfolders.vdf";
        }

        /// <summary>Under Wine, Unix-style paths are reached through drive Z:.</summary>
        private static string ToHostPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.StartsWith("/") && Path.DirectorySeparatorChar == '\\') return "Z:" + path.Replace('/', '\\');
            return path;
        }
    }
}
