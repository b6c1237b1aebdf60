// Stand-in for BepInEx's logging: a named log source whose lines go to every listener of
// Logger.LogWritten (the example prints them).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public static class Logger
    {
        public static event Action<LogLevel, string> LogWritten;

        internal static void Write(LogLevel level, string line) => LogWritten?.Invoke(level, line);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// BepInEx hands the raw data to its log listeners, which format it. This stub formats the
        /// line itself and passes listeners only text.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(level, $"[{level,-7}:{SourceName,10}] {data}");

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
