/*
 * Formats a trace message and writes it to standard error with the local time, to the millisecond,
 * and a level word. The five public methods differ only in that word.
 */
using System;

namespace ValralioNet
{
    /// <summary>
    /// Writes trace lines to standard error, each with its time and level.
    /// </summary>
    public static class ValralioTrace
    {
        public static void Verbose(string format, params object[] args) => Write("VERBOSE", format, args);
        public static void Debug(string format, params object[] args) => Write("DEBUG", format, args);
        public static void Info(string format, params object[] args) => Write("INFO", format, args);
        public static void Warning(string format, params object[] args) => Write("WARNING", format, args);
        public static void Error(string format, params object[] args) => Write("ERROR", format, args);

        private static void Write(string level, string format, object[] args)
        {
            // With no arguments the format is written as it is, so braces in it need no escaping.
            // With arguments, string.Format applies, and a stray brace throws FormatException.
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
