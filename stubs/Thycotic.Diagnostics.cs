// Stands in for the Privilege Manager agent's logger: one line a call, level first, on standard error.
using System;

namespace Thycotic.Diagnostics
{
    /// <summary>
    /// Writes the agent's log lines.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Logs an informational message.
        /// </summary>
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        public static void Warning(string message)
        {
            Write("WARNING", message);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// Logs an error with the exception that caused it.
        /// </summary>
        public static void Exception(System.Exception exception, string message)
        {
            Write("ERROR", $"{message} {exception.GetType().Name}: {exception.Message}");
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {message}");
        }
    }
}
