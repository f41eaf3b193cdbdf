// Stand-in for the engine's log and application facts (UnityEngine.Debug, Application, LogType):
// log lines go to the loader's log listeners (the console by default) as "Unity Log" lines and to
// Application.logMessageReceived; the host sets the game's data folder and reads whether Quit was called.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");

        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message?.ToString() ?? "Null";
            var level = type == LogType.Log ? BepInEx.Logging.LogLevel.Info
                : type == LogType.Warning ? BepInEx.Logging.LogLevel.Warning : BepInEx.Logging.LogLevel.Error;
            BepInEx.Logging.Logger.Write(level, "Unity Log", type == LogType.Exception && stackTrace.Length > 0 ? text + "\n" + stackTrace : text);
            try { Application.RaiseLog(text, stackTrace, type); }
            catch (Exception e) { BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Error, "Unity Log", "logMessageReceived handler failed: " + e); }
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>The game's data folder ("&lt;game&gt;/&lt;name&gt;_Data"); the host sets it.</summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Risk of Rain 2_Data");
        public static bool isFocused => true;

        /// <summary>How many times Quit was called (the host reads it; nothing is ended).</summary>
        public static int quitCount { get; private set; }
        public static void Quit() => quitCount++;
    }
}
