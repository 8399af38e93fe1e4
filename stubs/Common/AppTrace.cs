// Stand-in for the host program's platform API: the application trace.
using System;

namespace Briraria.Delo.Common
{
    /// <summary>Writes to standard error; Err builds and returns the exception, it does not throw.</summary>
    public static class AppTrace
    {
        internal static string Format(string fmt, object[] args) =>
            args == null || args.Length == 0 ? fmt : string.Format(fmt, args);

        static void Write(string level, string fmt, object[] args) =>
            Console.Error.WriteLine(level + ": " + Format(fmt, args));

        public static Exception Err(string fmt, params object[] args)
        {
            string text = Format(fmt, args);
            Console.Error.WriteLine("ERR: " + text);
            return new Exception(text);
        }

        public static void Warn(string fmt, params object[] args) => Write("WARN", fmt, args);
        public static void Info(string fmt, params object[] args) => Write("INFO", fmt, args);
        public static void Verbose(string fmt, params object[] args) => Write("VERBOSE", fmt, args);
    }

    /// <summary>The trace of logic errors, the ones a user is shown.</summary>
    public static class LogicTrace
    {
        public static Exceptions.LogicException Err(string fmt, params object[] args)
        {
            string text = AppTrace.Format(fmt, args);
            Console.Error.WriteLine("LOGIC: " + text);
            return new Exceptions.LogicException(text);
        }
    }
}
