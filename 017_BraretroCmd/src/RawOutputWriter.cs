/*
 * Adapts RawOutput to the TextWriter type. The overridden string Write and WriteLine overloads
 * forward to RawOutput, so text written through this writer reaches the console and, unless
 * logging is inhibited, the in-memory capture. One static instance is shared through Current.
 */
using System;
using System.IO;
using System.Text;

namespace Braretro.Cmd
{
    /// <summary>
    /// System.IO.TextWriter implementation that delegates to RawOutput
    /// </summary>
    public class RawOutputWriter : TextWriter
    {
        private static readonly RawOutputWriter _current = new RawOutputWriter();

        /// <summary>
        /// Singleton reference to the raw output writer
        /// </summary>
        public static RawOutputWriter Current
        {
            get
            {
                return _current;
            }
        }


        /// <summary>
        /// Reports the console's output encoding, read again on each access.
        /// </summary>
        public override Encoding Encoding
        {
            get
            {
                return Console.OutputEncoding;
            }
        }

        public override void Write(string value)
        {
            RawOutput.Write(value);
        }

        /// <summary>
        /// RawOutput formats the text twice, once for the console and once for the capture.
        /// </summary>
        public override void Write(string format, params object[] arg)
        {
            RawOutput.Write(format, arg);
        }

        public override void WriteLine()
        {
            RawOutput.WriteLine();
        }

        public override void WriteLine(string value)
        {
            RawOutput.WriteLine(value);
        }

        public override void WriteLine(string format, params object[] arg)
        {
            RawOutput.WriteLine(format, arg);
        }
        /// <summary>
        /// Pass through to raw output
        /// </summary>
        public int ConsoleWidth
        {
            get { return RawOutput.ConsoleWidth; }
        }

    }
}
