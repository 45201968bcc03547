// Stand-in for the Unity engine's UnityEngine.Debug: writes each log line to the process's
// standard output through its own writer, never through Console.Out (which
// UnitySystemConsoleRedirector replaces with a writer that calls back into Debug.Log).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Where log lines go: standard output, opened apart from Console.Out.
        /// </summary>
        public static TextWriter Output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        public static void Log(object message)
        {
            Output.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Output.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Output.WriteLine("Error: " + message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            LogWarning(string.Format(format, args));
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }
    }
}
