// Stand-in for the mod loader's logging (BepInEx.Logging): named sources whose lines go to the
// listeners, by default the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }

    public static partial class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        /// <summary>Every line logged, as "[Level:Source] text"; the host sets it to print.</summary>
        public static event Action<string> Listeners = Console.WriteLine;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            // Every level goes straight to whatever is subscribed, unfiltered; BepInEx instead
            // passes log events to listener objects, and those can filter by level.
            Listeners?.Invoke($"[{level,-7}:{source,10}] {data}");
        }
    }
}
