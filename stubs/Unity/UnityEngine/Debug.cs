// Stand-in for the Unity engine: the log, written to the console.
using System;

namespace UnityEngine
{
    /// <summary>Writes log lines to the console: messages to standard output, warnings and errors to standard error.</summary>
    public static class Debug
    {
        private static readonly object consoleLock = new object();

        public static void Log(object message)
        {
            Write(Console.Out, string.Empty, message);
        }

        /// <summary>
        /// The context object is dropped here and in the other context overloads, whereas Unity
        /// keeps it so that selecting the log entry highlights that object.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Log(message);
        }

        public static void LogWarning(object message)
        {
            Write(Console.Error, "Warning: ", message);
        }

        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        public static void LogError(object message)
        {
            Write(Console.Error, "Error: ", message);
        }

        public static void LogError(object message, Object context)
        {
            LogError(message);
        }

        public static void LogException(Exception exception)
        {
            Write(Console.Error, "Exception: ", exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            LogException(exception);
        }

        private static void Write(System.IO.TextWriter writer, string prefix, object message)
        {
            lock (consoleLock)
            {
                writer.WriteLine(prefix + (message ?? "Null"));
            }
        }
    }
}
