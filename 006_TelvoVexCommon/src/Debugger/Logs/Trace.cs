/*
 * Parses a trace line made of "name: value" fields separated by ", " into a LogTrace that holds an
 * ordered list of TraceField entries. Each value is wrapped in a TraceFieldValue, which keeps the
 * raw object with optional display text and a description. ToString on a field prints its name and
 * value, writing unsigned integers in hex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TelvoVex.Common.Debugger.Logs
{
    public class LogTrace
    {
        /// <summary>
        /// \G makes each match start where the last one ended, so parsing stops at the first text
        /// not shaped like a field. A value is either a quoted string, kept with its quotes, or
        /// unquoted text running to the next ", "; "tid:12, log:\"hi\"" yields tid = 12 and log =
        /// "hi" in quotes.
        /// </summary>
        private static readonly Regex _regexField = new Regex(@"\G(?<name>[\w ]+):(?<value>([^\""][^,]*?)|(\"".*?\""))((, )|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public List<TraceField> Fields { get { return _fields; } }
        public int FieldCount { get { return _fields.Count; } }

        private List<TraceField> _fields = new List<TraceField>();

        public LogTrace()
        {
        }

        public static LogTrace Parse(string trace)
        {
            LogTrace t = new LogTrace();
            int startIndex = trace.Length;
            int endIndex = 0;

            foreach (Match m in _regexField.Matches(trace))
            {
                if (m.Index < startIndex)
                    startIndex = m.Index;

                if (m.Index + m.Length > endIndex)
                    endIndex = m.Index + m.Length;

                // Names are lowercased and trimmed, while values keep their case and are stored as
                // strings.
                string name = m.Groups["name"].Value.ToLower().Trim();
                string val = m.Groups["value"].Value.Trim();

                t._fields.Add(new TraceField(name, new TraceFieldValue(val)));
            }

            return t;
        }
    }

    public class TraceField
    {
        public string Name { get; private set; }
        public TraceFieldValue Value { get; private set; }

        public TraceField(string name, TraceFieldValue value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Name, Value);
        }
    }

    public class TraceFieldValue
    {
        public object Value { get; private set; }
        public string Text { get; private set; }
        public string Description { get; private set; }

        public TraceFieldValue(object value)
            : this(value, null, null)
        {
        }

        public TraceFieldValue(object value, string text, string description)
        {
            Value = value;
            Text = text;
            Description = description;

            // A string value longer than 50 characters becomes its own description when none was
            // given.
            if (string.IsNullOrEmpty(Description))
            {
                string s = Value as string;
                if (s != null && s.Length > 50)
                    Description = s;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Unsigned values print in hex, so 255u becomes "0xFF", while strings from Parse print
            // as they are.
            if (Value is uint || Value is ulong)
                sb.AppendFormat("0x{0:X}", Value);
            else
                sb.Append(Value);

            // Display text, when present, follows as " = text".
            if (!string.IsNullOrEmpty(Text))
                sb.AppendFormat(" = {0}", Text);

            return sb.ToString();
        }
    }
}
