using System;
using System.Text;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{
    /// <summary>
    /// Provides console input/output operations that are logged verbatim to contain the same
    /// data as the command prompt would show.
    /// </summary>
    public static class RawOutput
    {
        /// <summary>
        /// Whether console output should be kept out of the in-memory capture
        /// </summary>
        public static bool LoggingInhibited = false;

        /// <summary>
        /// Every write and read of the capture buffer locks on it, since output can come from
        /// several threads.
        /// </summary>
        private static readonly StringBuilder _builder = new StringBuilder();
        
        /// <summary>
        /// Get the current width of the command prompt
        /// </summary>
        public static int ConsoleWidth
        {
            get
            {
                try
                {
                    return Console.BufferWidth;
                }
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Trace,
                        "Unable to get current console width, can occur when output is redirected: {0}",
                        e.Message);
                    // Zero means the width is unknown, usually because output is redirected;
                    // callers must not divide by it.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Read a line of input
        /// </summary>
        /// <returns>The recorded line of input</returns>
        public static String ReadLine()
        {
            // A detached process has no one to answer, so reading fails at once instead of
            // blocking forever.
            if (Environment.GetEnvironmentVariable("__BRARETRO_IS_DETACHED") != null)
            {
                throw new Exception("ReadLine ignored in detached mode, user input required but ignored.");
            }
            String returnValue = Console.ReadLine();
            if (!LoggingInhibited)
            {
                lock (_builder)
                    _builder.AppendLine(returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// Write a single character out
        /// </summary>
        /// <param name="value">Character to write</param>
        public static void Write(char value)
        {
            Console.Write(value);
            if (!LoggingInhibited)
            {
                lock (_builder)
                    _builder.Append(value);
            }
        }

        /// <summary>
        /// Write the given string value
        /// </summary>
        /// <param name="value">String value to write out</param>
        public static void Write(String value)
        {
            Console.Write(value);
            if (!LoggingInhibited)
            {
                lock (_builder) _builder.Append(value);
            }
        }

        /// <summary>
        /// Write a formatted string
        /// </summary>
        /// <param name="format">Formatted string with refernces to the variables that should be inserted</param>
        /// <param name="arg">Arguments to insert into the formatted string</param>
        public static void Write(String format, params Object[] arg)
        {
            Console.Write(format, arg);
            if (!LoggingInhibited)
            {
                lock (_builder)
                    _builder.AppendFormat(format, arg);
            }
        }

        /// <summary>
        /// Write a character or two carriage return and line feed to the buffered output
        /// </summary>
        public static void WriteLine()
        {
            Console.WriteLine();
            if (!LoggingInhibited)
            {
                lock (_builder)
                    _builder.AppendLine();
            }
        }

        /// <summary>
        /// Write the value followed by a character or two carriage return and line feed to the buffered output
        /// </summary>
        /// <param name="value">Value to write to the buffer</param>
        public static void WriteLine(String value)
        {
            Console.WriteLine(value);
            if (!LoggingInhibited)
            {
                lock (_builder)
                    _builder.AppendLine(value);
            }
        }

        /// <summary>
        /// Write a formatted string followed by a character or two carriage return and line feed
        /// </summary>
        /// <param name="format">Formatted string with refernces to the variables that should be inserted</param>
        /// <param name="arg">Arguments to insert into the formatted string</param>
        public static void WriteLine(String format, params Object[] arg)
        {
            Console.WriteLine(format, arg);
            if (!LoggingInhibited)
            {
                lock (_builder)
                {
                    _builder.AppendFormat(format, arg);
                    _builder.AppendLine();
                }
            }
        }

        /// <summary>
        /// Get the collected buffer
        /// </summary>
        /// <returns>The contents of the buffered output of the console</returns>
        public static String Get()
        {
            lock (_builder)
            {
                return _builder.ToString();
            }
        }
        
        /// <summary>
        /// Attempt to move the cursor to a character to determine if that's valid for the given console
        /// </summary>
        /// <returns>Whether an interactive console is attached</returns>
        public static Boolean IsInteractiveConsoleAttached()
        {
            // Mono moves the cursor even when output is not a console (Windows throws there), and
            // with input that is not one no prompt is answered: under Mono the console is asked.
            if (!Braretro.Common.Utility.Util.IsWindows && (Console.IsInputRedirected || Console.IsOutputRedirected))
            {
                return false;
            }
            try
            {
                // Setting the cursor throws when no real console is attached; the original column
                // is restored so nothing visible moves.
                var cursorLeft = Console.CursorLeft;
                Console.CursorLeft = 0;
                Console.CursorLeft = cursorLeft;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
