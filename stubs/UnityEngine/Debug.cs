// Stand-in for the engine's Debug, Application and RuntimePlatform (the engine can't be had
// here). The log is written to the console, warnings and errors marked as such.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message, Object context = null)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message, Object context = null)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message, Object context = null)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Application
    {
        /// <summary>
        /// The player's data folder inside the game folder; the host sets it.
        /// </summary>
        public static string dataPath { get; set; } = "";

        /// <summary>
        /// A desktop player on the system this runs on.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsMacOS())
                {
                    return RuntimePlatform.OSXPlayer;
                }

                return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
            }
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer,
    }
}
