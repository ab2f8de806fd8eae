using System;

namespace Dalveza.Server
{
    /// <summary>
    /// Wrapper for standard Console.
    /// It prevents writing on console when the app
    /// is running as a service
    /// </summary>
    public static class Console
    {
        /// <summary>Writes the specified string value, followed by the current line terminator, to the standard output stream.</summary>
        /// <param name="value">The value to write.</param>
        public static void WriteLine(string value)
        {
            // Running as a service, there may be no console attached, so output is dropped and
            // only the logger records events.
            if (Program.IsService)
            {
                return;
            }

            System.Console.WriteLine(value);
        }

        /// <summary>Writes the current line terminator to the standard output stream.</summary>
        public static void WriteLine()
        {
            // Same service check as the overload that writes a value. A blank line is also
            // suppressed.
            if (Program.IsService)
            {
                return;
            }

            System.Console.WriteLine();
        }

        /// <summary>Writes the text representation of the specified object, followed by the current line terminator, to the standard output stream using the specified format information.</summary>
        /// <param name="format">A composite format string (see Remarks).</param>
        /// <param name="arg">An array of objects to write using format.</param>
        /// <exception cref="T:System.ArgumentNullException">format or arg is null.</exception>
        /// <exception cref="T:System.FormatException">The format specification in format is invalid.</exception>
        public static void WriteLine(string format, params object[] arg)
        {
            // When suppressed, the format string is never parsed, so a bad format throws only when
            // not running as a service.
            if (Program.IsService)
            {
                return;
            }

            System.Console.WriteLine(format, arg);
        }
    }
}
