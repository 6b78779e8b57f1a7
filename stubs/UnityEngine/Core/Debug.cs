// Stand-in for UnityEngine.Debug (Unity engine): log to the console (errors to stderr); drawing is a no-op.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static string Text(object message) => message?.ToString() ?? "Null";

        public static void Log(object message) => Console.Out.WriteLine(Text(message));
        /// <summary>
        /// The context is dropped; Unity uses it to link the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + Text(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + Text(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Error] " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}
