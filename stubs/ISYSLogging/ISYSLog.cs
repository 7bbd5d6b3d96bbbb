// Stand-in for the ISYS logging library: each call writes one line to the console,
// with the time, the level, the method and the message.
using System;

namespace ISYSLogging
{
    public enum VerbosityLevel
    {
        Basic,
        Detailed
    }

    public static class ISYSLog
    {
        public static void Debug(string message, string method = null, VerbosityLevel verbosity = VerbosityLevel.Basic)
        {
            Write("DEBUG", method, message);
        }

        public static void Info(string message, string method = null, VerbosityLevel verbosity = VerbosityLevel.Basic)
        {
            Write("INFO", method, message);
        }

        public static void Error(string message, string method = null, VerbosityLevel verbosity = VerbosityLevel.Basic)
        {
            Write("ERROR", method, message);
        }

        public static void Exception(string message, string method, Exception exception, VerbosityLevel verbosity = VerbosityLevel.Basic)
        {
            Write("EXCEPTION", method, message + Environment.NewLine + exception);
        }

        private static void Write(string level, string method, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {(method == null ? "" : $"[{method}] ")}{message}");
        }
    }
}
