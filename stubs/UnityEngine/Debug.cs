// Stand-in for Unity's UnityEngine.Debug: messages go to standard error and to Application.logMessageReceived.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        static void Write(object message, LogType type) =>
            Application.Log(message?.ToString() ?? "Null", new StackTrace(2, true).ToString(), type);
    }
}
