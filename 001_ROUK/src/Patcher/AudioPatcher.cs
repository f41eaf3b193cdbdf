/*
 * Decides at preloader start whether Unity audio should be on, then writes that choice into the
 * globalgamemanagers file beside the Managed folder through AudioFlag.Set, logging the outcome.
 * TargetDLLs is empty and Patch does nothing, so no assembly is rewritten and all the work happens
 * in Initialize.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using ROUK.Common;

namespace ROUK.Patcher
{
    public static class AudioPatcher
    {
        public static IEnumerable<string> TargetDLLs { get; } = new string[0];
        public static void Patch(AssemblyDefinition assembly)
        {
        }

        public static void Initialize()
        {
            var log = Logger.CreateLogSource("ROUK.Patcher");
            try
            {
                var enable = ConfigEnabled();
                var path = Path.Combine(Directory.GetParent(Paths.ManagedPath).FullName, "globalgamemanagers");
                var backup = Path.Combine(Paths.ConfigPath, "ROUK", "globalgamemanagers.original");
                var result = AudioFlag.Set(path, backup, enable);
                if (result == AudioFlag.Result.Changed)
                {
                    log.LogInfo(enable
                        ? "Enabled Unity audio for ULTRAKILL sounds."
                        : "Restored Risk of Rain 2's original audio setting.");
                }
                else if (result == AudioFlag.Result.NotFound)
                {
                    log.LogWarning("Could not locate Risk of Rain 2's audio settings.");
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Could not change Risk of Rain 2's audio setting: " + e.Message);
            }
            // The log source is removed once this one-off run has finished with it.
            Logger.Sources.Remove(log);
        }

        /// <summary>
        /// Returns true when neither config file exists or the key is absent; only "false", in any
        /// case, turns audio off, so "EnableUltrakillAudio = False" gives false.
        /// </summary>
        private static bool ConfigEnabled()
        {
            // The plug-in moves its settings from the old name to this one on its first start.
            var file = Path.Combine(Paths.ConfigPath, "ultrakill.rouk.cfg");
            if (!File.Exists(file))
            {
                file = Path.Combine(Paths.ConfigPath, "com.oblalor.rouk.cfg");
            }
            if (!File.Exists(file))
            {
                return true;
            }
            foreach (var raw in File.ReadAllLines(file))
            {
                // A line with more than one '=' splits into over two parts and is skipped.
                var line = raw.Split('=');
                if (line.Length == 2 && line[0].Trim() == "EnableUltrakillAudio")
                {
                    return !line[1].Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }
            return true;
        }
    }
}
