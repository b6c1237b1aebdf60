/*
 * Static wrapper that forwards each log call to one BepInEx ManualLogSource. Init must run before
 * any other method here, because they use _logSource without a null check.
 */
using BepInEx.Logging;

namespace RandomEvents
{
    internal static class Log
    {
        /// <summary>
        /// Set only by Init, and used by every Log method.
        /// </summary>
        internal static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        internal static void LogDebug(object data)
        {
            _logSource.LogDebug(data);
        }

        internal static void LogError(object data)
        {
            _logSource.LogError(data);
        }

        internal static void LogFatal(object data)
        {
            _logSource.LogFatal(data);
        }

        internal static void LogInfo(object data)
        {
            _logSource.LogInfo(data);
        }

        internal static void LogMessage(object data)
        {
            _logSource.LogMessage(data);
        }

        internal static void LogWarning(object data)
        {
            _logSource.LogWarning(data);
        }
    }
}
