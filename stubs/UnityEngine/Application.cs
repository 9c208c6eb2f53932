// Stand-in for Unity's UnityEngine.Application: data folders on this machine, the log event and the quit request.
// The host reads QuitRequested and ExitCode after each frame; Log is the one sink for Debug and the frame loop's exceptions.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every message logged, from any thread.</summary>
        public static event LogCallback logMessageReceived;

        static string _persistentDataPath, _temporaryCachePath;

        /// <summary>
        /// $FRONTLINE_DATA when set, else Frontline-standin under the user's local data folder
        /// (~/.local/share); created on first use.
        /// </summary>
        public static string persistentDataPath => _persistentDataPath ??= Folder(DataRoot());

        /// <summary>$FRONTLINE_DATA/cache when that is set, else Frontline-standin under the system temp folder.</summary>
        public static string temporaryCachePath => _temporaryCachePath ??= Folder(
            Environment.GetEnvironmentVariable("FRONTLINE_DATA") is { Length: > 0 } data
                ? Path.Combine(data, "cache")
                : Path.Combine(Path.GetTempPath(), "Frontline-standin"));

        static string DataRoot()
        {
            string data = Environment.GetEnvironmentVariable("FRONTLINE_DATA");
            if (!string.IsNullOrEmpty(data)) return data;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Frontline-standin");
        }

        static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return Path.GetFullPath(path);
        }

        /// <summary>The product version of the program that runs the game (its informational version, without a build suffix).</summary>
        public static string version
        {
            get
            {
                var asm = Assembly.GetEntryAssembly();
                string v = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? asm?.GetName().Version?.ToString() ?? "0.0";
                int plus = v.IndexOf('+');
                return plus >= 0 ? v.Substring(0, plus) : v;
            }
        }

        /// <summary>Whether the window has the input focus; the host clears it when the window loses focus.</summary>
        public static bool isFocused { get; internal set; } = true;

        /// <summary>The requested frame rate; -1 leaves it to the platform.</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Set by Quit; the host ends the run after the current frame.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>The process exit code asked for by the last Quit call.</summary>
        public static int ExitCode { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            QuitRequested = true;
            ExitCode = exitCode;
        }

        /// <summary>Writes a message to standard error and hands it to the log listeners.</summary>
        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.Error.WriteLine(type == LogType.Log ? condition : "[" + type + "] " + condition);
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Error.WriteLine(stackTrace);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        /// <summary>Logs an exception thrown by a script, as Unity's player does when a callback throws.</summary>
        internal static void LogException(Exception e) =>
            Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }
}
