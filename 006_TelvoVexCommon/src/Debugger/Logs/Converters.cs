/*
 * Rewrites single log lines through three TextFileProcessorRule subclasses, each taking a line in
 * Execute and returning the rewritten line. The tick rule turns a hex tick stamp into elapsed or
 * absolute time measured from the log's start. The thread rule swaps raw thread ids for small
 * indexes given in order of first appearance and strips pid fields. The sandbox rule learns the
 * sandbox path from the line that announces it and masks that path in later lines. The thread and
 * sandbox rules keep state between calls, so one instance must see a log's lines in order.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace TelvoVex.Common.Debugger.Logs
{
    public class TickConverterRule : TextFileProcessorRule
    {
        /// <summary>
        /// Matches a field such as "tick:0x1F4, ", capturing the hex digits without the prefix.
        /// </summary>
        private static Regex s_tickRegex = new Regex(@"tick:0x([0-9a-f]+), ", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private LogFile _log;
        private bool _resolveTicksToTimeSpan;

        public TickConverterRule(LogFile log, bool resolveTicksToTimeSpan = false)
        {
            _log = log;
            _resolveTicksToTimeSpan = resolveTicksToTimeSpan;
        }

        public override string Execute(string line)
        {
            Match m = s_tickRegex.Match(line);

            if (m.Success)
            {
                // The tick count is read as hex and offset from the log's StartTicks, and the
                // difference is taken as milliseconds; for example 0x1F4 (500) with StartTicks 200
                // gives 300 ms.
                TimeSpan span = TimeSpan.FromMilliseconds(Convert.ToUInt32(m.Groups[1].Value, 16) - _log.StartTicks);

                string replace;
                // In elapsed mode 300 ms prints as "time: 00:00.300, "; otherwise the span is
                // added to the log's StartTime and printed as a full date and time.
                if (_resolveTicksToTimeSpan == true)
                    replace = string.Format("time: {0}, ", span.ToString(@"mm\:ss\.fff"));
                else
                    replace = string.Format("time: {0}, ", (_log.StartTime + span).ToString(@"MM/dd/yyyy HH\:mm\:ss\.fff"));
                // Replace rewrites every tick field in the line, all with the text built from the
                // first match.
                line = s_tickRegex.Replace(line, replace);
            }

            return line;
        }

        public override bool Equals(object obj)
        {
            TickConverterRule rule = obj as TickConverterRule;

            if (rule == null)
                return false;

            // Two tick rules are equal when they read the same log path and use the same output
            // mode.
            if (_log.Path != rule._log.Path)
                return false;

            if (_resolveTicksToTimeSpan != rule._resolveTicksToTimeSpan)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields as Equals, so equal rules hash alike.
            return 2.GetHashCode() ^ _log.Path.GetHashCode() ^ _resolveTicksToTimeSpan.GetHashCode();
        }
    }

    public class TidConverterRule : TextFileProcessorRule
    {
        private static Regex s_pidRegex = new Regex(@"pid:\w+, ", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex s_tidRegex = new Regex(@"tid:(\d+), ", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Maps each raw thread id to the index it was given the first time it appeared.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, int> _threads = new System.Collections.Generic.Dictionary<int, int>();
        private string _processLogPath;

        public TidConverterRule(string processLogPath)
        {
            _processLogPath = processLogPath;
        }

        public override string Execute(string line)
        {
            string output = line;

            Match m = s_tidRegex.Match(output);
            if (m.Success == true)
            {
                int tid = int.Parse(m.Groups[1].Value);
                int idx;
                if (_threads.TryGetValue(tid, out idx) == true)
                {
                    tid = idx;
                }
                else
                {
                    // The next index is the count of ids seen so far, so ids 4120, 880, 4120
                    // become thread:0, thread:1, thread:0.
                    idx = _threads.Count;
                    _threads.Add(tid, idx);
                }
                output = s_tidRegex.Replace(output, string.Format("thread:{0}, ", idx));
            }
            // The pid field is removed from every line, whether or not it has a tid field.
            output = s_pidRegex.Replace(output, string.Empty);

            return output;
        }

        public override bool Equals(object obj)
        {
            TidConverterRule rule = obj as TidConverterRule;

            if (rule == null)
                return false;

            if (_processLogPath != rule._processLogPath)
                return false;

            // The thread maps are compared pair by pair in enumeration order, so rules that have
            // seen the same ids in the same order compare equal.
            if (!_threads.SequenceEqual(rule._threads))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Mixes each id and its index into the path's hash.
            int ret = _processLogPath.GetHashCode();

            foreach (var pair in _threads)
            {
                ret ^= (pair.Key ^ pair.Value);
            }

            return ret;
        }
    }

    public class NormalizeSandboxPathRule : TextFileProcessorRule
    {
        private static Regex s_sbRegex = new Regex("log:\"Setting sandbox path to: ([^\"]+)\"", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private string _logPath;
        private string _sbPath;

        public NormalizeSandboxPathRule(string logPath)
        {
            _logPath = logPath;
        }

        public override string Execute(string line)
        {
            // Until the path is known, each line is only checked for the announcement; the
            // announcing line itself comes back unchanged.
            if (string.IsNullOrEmpty(_sbPath))
            {
                Match m = s_sbRegex.Match(line);
                if (m.Success == true)
                {
                    _sbPath = m.Groups[1].Value;
                }
            }
            else
            {
                // Once the path is known, every occurrence of it in a line becomes
                // "[sandbox-path]".
                line = line.Replace(_sbPath, "[sandbox-path]");
            }

            return line;
        }

        public override int GetHashCode()
        {
            return _logPath.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            NormalizeSandboxPathRule rule = obj as NormalizeSandboxPathRule;
            if (rule == null)
                return false;

            // Equality compares the log path without regard to case.
            return _logPath.Equals(rule._logPath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
