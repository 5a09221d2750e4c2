using System;
using System.Diagnostics;

namespace XPSFileConverter
{
    /// <summary>
    /// Writes the converter's messages and errors to standard error, each with the line number of
    /// the code that wrote it.
    /// </summary>
    internal class DebugLog
    {
        /// <summary>
        /// A private constructor. This class contains only static methods and should
        /// be used statically with its class name.
        /// </summary>
        private DebugLog() { }

        /// <summary>
        /// The line number of the caller, or 0 when no symbols are found.
        /// </summary>
        public static int GetLineNumber()
        {
            return new StackFrame(1, true).GetFileLineNumber();
        }

        public static void Message(int lineNumber, string message)
        {
            Console.Error.WriteLine(lineNumber + ": " + message);
        }

        public static void Error(int lineNumber, string message)
        {
            Console.Error.WriteLine(lineNumber + ": error: " + message);
        }
    }
}
