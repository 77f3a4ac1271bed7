// Stand-in for SM_Core (the game's core library, which can't be had here).
using System;

namespace SM_Core
{
    /// <summary>
    /// Writes each message as one console line with its level and layer.
    /// </summary>
    public static class Logger
    {
        private const string DefaultLayer = "Default";

        public static void Log(string layer, string message, LogType logType)
        {
            Console.WriteLine("[" + logType + "][" + layer + "] " + message);
        }

        public static void LogWarning(string message)
        {
            LogWarning(DefaultLayer, message);
        }

        public static void LogWarning(string layer, string message)
        {
            Log(layer, message, LogType.Warning);
        }

        public static void LogError(string message)
        {
            LogError(DefaultLayer, message);
        }

        public static void LogError(string layer, string message)
        {
            Log(layer, message, LogType.Error);
        }
    }
}
