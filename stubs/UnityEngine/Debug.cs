// Stand-in for the engine's log and application facts (UnityEngine.Debug, Application, LogType):
// log lines go to the loader's log listeners (the console by default) as "Unity Log" lines and to
// Application.logMessageReceived; the application's folders and focus are set by the host.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }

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

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, WindowsEditor = 7 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        /// <summary>The game's data folder ("&lt;game&gt;/&lt;name&gt;_Data"); the host sets it.</summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Risk of Rain 2_Data");
        /// <summary>Where the game keeps the user's files; the host may set it.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RiskOfRain2");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>Whether the game window has focus; the host may set it.</summary>
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.3.9";
        public static string unityVersion => "2021.3.33f1";
        public static string productName { get; set; } = "Risk of Rain 2";
        public static string companyName => "Hopoo Games";
        public static string identifier => "com.HopooGames.RiskofRain2";
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;

        /// <summary>How many times Quit was called (the host reads it; nothing is ended).</summary>
        public static int quitCount { get; private set; }
        public static int quitExitCode { get; private set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            quitCount++;
            quitExitCode = exitCode;
            quitting?.Invoke();
        }
    }
}
