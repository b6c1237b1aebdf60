// Stand-in for Unity's Debug log: lines go to whoever listens (the example prints them).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static event Action<string> logMessageReceived;

        public static void Log(object message) => logMessageReceived?.Invoke(message?.ToString());

        public static void LogException(Exception exception)
        {
            Engine.exceptions.Add(exception);
            Log($"Exception: {exception}");
        }
    }
}
