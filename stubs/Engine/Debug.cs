// Stands in for Unity's Debug: messages are kept in a list for the host to read, not printed.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        // Host API: every message in order, prefixed "Log: ", "Warning: " or "Error: ".
        public static readonly List<string> logs = new List<string>();

        public static void Log(object message)
        {
            logs.Add("Log: " + Text(message));
        }

        public static void LogWarning(object message)
        {
            logs.Add("Warning: " + Text(message));
        }

        public static void LogError(object message)
        {
            logs.Add("Error: " + Text(message));
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }
}
