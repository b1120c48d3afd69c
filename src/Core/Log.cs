using System;

namespace Ixtarex
{
    /// <summary>
    /// The engine's log. Everything goes to standard error; a failed assert is logged, not thrown.
    /// </summary>
    public static class Log
    {
        public static void Warning(string message)
        {
            Console.Error.WriteLine("WARNING: " + message);
        }

        public static void Error(string category, string message, Exception exception, object context = null)
        {
            Console.Error.WriteLine(string.Format("ERROR [{0}]: {1} ({2}){3}", category, message, exception?.GetType().Name, context != null ? " " + context : ""));
        }

        public static void Assert(bool condition, string message = null)
        {
            if (!condition)
            {
                Console.Error.WriteLine("ASSERT: " + (message ?? "assertion failed") + Environment.NewLine + Environment.StackTrace);
            }
        }
    }
}
