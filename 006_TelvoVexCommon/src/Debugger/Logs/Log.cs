using System;
using System.Collections.Generic;

namespace TelvoVex.Common.Debugger.Logs
{
    /// <summary>
    /// Base of every node in the process tree; Parents holds only real log files, while Children
    /// may also hold placeholders.
    /// </summary>
    public abstract class Log
    {
        // Properties:
        public string Name { get; protected set; }
        public string CommandLine { get; protected set; }
        public uint StartTicks { get; protected set; }
        public List<LogFile> Parents { get; protected set; }
        public List<Log> Children { get; protected set; }

        // Constructor:
        public Log()
        {
            Parents = new List<LogFile>();
            Children = new List<Log>();
        }

        /// <summary>
        /// Unescapes quoted arguments, or strips them when keepQuotes is false, so command lines
        /// from different traces compare equal; cmd must not be null.
        /// </summary>
        protected static string CleanCommandLine(string cmd, bool keepQuotes)
        {
            string result = cmd.Trim();
            if (keepQuotes)
            {
                result = result.Replace("\\\"", "\"");
            }
            else
            {
                result = result.Replace("\\\"", string.Empty);
            }
            // Drops a leading \??\ prefix so such a path matches the same command written without
            // it.
            if (result.StartsWith("\\??\\"))
            {
                result = result.Substring("\\??\\".Length);
            }
            return result;
        }
        public override string ToString()
        {
            return Name;
        }

    }

    // A log that will serve as the root of a tree and take on the name of the tree:
    public class RootLog : Log
    {
        public RootLog(string name)
        {
            Name = name;
        }
    }

    // A log that marks where children have been truncated:
    public class TruncatedChildrenLogPlaceholder : Log
    {
        public TruncatedChildrenLogPlaceholder()
        {
            Name = "[children truncated]";
        }
    }

    // A log that will display that the child process did not produce a log:
    public class UnresolvedLogPlaceholder : Log
    {
        /// <summary>
        /// Null when the log never said whether the child was spawned in the virtual environment.
        /// </summary>
        public bool? IsNative { get; private set; }

        public UnresolvedLogPlaceholder(string cmd, uint ticks, LogFile parent, bool? isNative)
        {
            CommandLine = cmd;
            StartTicks = ticks;
            Parents.Add(parent);
            IsNative = isNative;
            Name = "UNRESOLVED: " + CleanCommandLine(CommandLine, true);
        }
    }
}
