/*
 * Rewrites a text file line by line through rules. Process runs each line through a
 * TextFileProcessorRule and keeps only non-empty results. CompositionRule chains rules, RegexRule
 * applies ordered regex replacements and saves to or loads from JSON, and LowercaseRule
 * lowercases. The rules override Equals and GetHashCode so that rules with the same content
 * compare equal.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

using System.Runtime.Serialization.Json;
using System.Xml;
using System.Linq;
using Braretro.Common.Utility;


namespace TelvoVex.Common.Debugger
{
    public static class TextFileProcessor
    {
        public static void Process(string inputPath, string outputPath, TextFileProcessorRule rule, CancellationToken cancelToken)
        {
            // Output goes to a temporary file and replaces outputPath only after the whole input
            // is read. A cancellation or failure part way through therefore leaves the existing
            // output file as it was.
            using (var temp = new TempFile())
            {
                int cancelCounter = 0;
                // Both streams close before the delete and move below, so inputPath and outputPath
                // may name the same file.
                using (var inputStream = new StreamReader(File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                using (var outputStream = new StreamWriter(temp.FilePath))
                {
                    while (!inputStream.EndOfStream)
                    {
                        if ((cancelCounter % 100) == 0)
                        {
                            cancelToken.ThrowIfCancellationRequested();
                        }
                        ++cancelCounter;

                        var line = inputStream.ReadLine();
                        line = rule.Execute(line);
                        // A rule drops a line by returning null or an empty string.
                        if (!String.IsNullOrEmpty(line))
                        {
                            outputStream.WriteLine(line);
                        }
                    }
                }
                // File.Delete does nothing when outputPath doesn't exist yet, so the move also
                // works for a new file.
                File.Delete(outputPath);
                File.Move(temp.FilePath, outputPath);
            }
        }
    }

    public abstract class TextFileProcessorRule
    {
        public abstract string Execute(string line);
    }

    public class CompositionRule : TextFileProcessorRule
    {
        public CompositionRule(params TextFileProcessorRule[] rules)
        {
            _rules.AddRange(rules);
        }

        /// <summary>
        /// Each rule receives the previous rule's output. A null stops the chain and is returned,
        /// while an empty string is still passed on.
        /// </summary>
        public override string Execute(string line)
        {
            foreach (var rule in _rules)
            {
                line = rule.Execute(line);
                if (line == null)
                {
                    break;
                }
            }
            return line;
        }

        public void AddRule(TextFileProcessorRule rule)
        {
            _rules.Add(rule);
        }
        public override int GetHashCode()
        {
            int h = 0;
            int i = 0;
            // Mixes in the 1-based position, so order matters: rules with hashes a and b give
            // (1+a) XOR (2+b).
            _rules.ForEach(r => h = h ^ (++i + r.GetHashCode()));
            return h;
        }

        /// <summary>
        /// Two compositions are equal only when they hold the same number of rules and each pair at
        /// the same position is equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            CompositionRule other = obj as CompositionRule;
            if (other == null)
            {
                return false;
            }
            if (_rules.Count != other._rules.Count)
            {
                return false;
            }
            for (int i = 0; i < _rules.Count; ++i)
            {
                if (!_rules[i].Equals(other._rules[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private readonly List<TextFileProcessorRule> _rules = new List<TextFileProcessorRule>();
    }

    public class RegexRule : TextFileProcessorRule
    {
        /// <summary>
        /// Extends Regex to keep a replacement alongside the pattern. Pattern reads the pattern
        /// text that the base class stores. Matching is compiled and ignores case.
        /// </summary>
        public class RegexPattern : Regex
        {
            public new string Pattern
            {
                get
                {
                    return pattern;
                }
            }

            public string Replacement { get; private set; }
            public RegexPattern(string pattern, string replacement) : base(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled)
            {
                this.Replacement = replacement;
            }
        }

        private readonly List<RegexPattern> _patterns = new List<RegexPattern>();

        /// <summary>
        /// Replacements run in list order, each on the previous result. With no patterns the line
        /// comes back unchanged.
        /// </summary>
        public override string Execute(string line)
        {
            foreach (var pattern in _patterns)
            {
                line = pattern.Replace(line, pattern.Replacement);
            }
            return line;
        }

        public void AddRule(RegexPattern regex)
        {
            _patterns.Add(regex);
        }

        public override int GetHashCode()
        {
            int h = 0;
            foreach (var r in _patterns)
            {
                // XOR ignores order, so equal rules always share a hash, and so does the same rule
                // reordered. Two identical pattern/replacement pairs cancel each other out.
                h ^= r.Pattern.GetHashCode() ^ r.Replacement.GetHashCode();
            }
            return h;
        }

        public override bool Equals(object obj)
        {
            RegexRule other = obj as RegexRule;
            if (other == null)
            {
                return false;
            }
            if (_patterns.Count != other._patterns.Count)
            {
                return false;
            }
            for (int i = 0; i < _patterns.Count; ++i)
            {
                if (_patterns[i].Pattern != other._patterns[i].Pattern || _patterns[i].Replacement != other._patterns[i].Replacement)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes indented UTF-8 JSON with a "patterns" array of pattern/replacement objects.
        /// ownsStream is false, so the caller's stream stays open after the writer is disposed.
        /// </summary>
        public void WriteToJson(Stream stream)
        {
            using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true, "  "))
            {
                var serializer = new DataContractJsonSerializer(typeof(RegexRuleJson));
                var rule = new RegexRuleJson(this);
                serializer.WriteObject(writer, rule);
            }
        }

        /// <summary>
        /// The new list is built in full before _patterns is cleared, so a pattern that makes the
        /// Regex constructor throw leaves the current rules in place. JSON without "patterns"
        /// empties the rule.
        /// </summary>
        public void ReadFromJson(System.IO.Stream stream)
        {
            var serializer = new DataContractJsonSerializer(typeof(RegexRuleJson));
            RegexRuleJson rule = (RegexRuleJson)serializer.ReadObject(stream);
            List<RegexPattern> patterns = new List<RegexPattern>();
            if (rule.Patterns != null)
            {
                patterns.AddRange(rule.Patterns.Select(p => new RegexPattern(p.Pattern, p.Replacement)));
            }
            _patterns.Clear();
            foreach (var p in patterns)
            {
                _patterns.Add(p);
            }
        }

        /// <summary>
        /// The data contract serializer fills members without running this constructor when it
        /// reads, so Patterns is null when the key is absent; ReadFromJson checks for that.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private class RegexRuleJson
        {
            [System.Runtime.Serialization.DataMember(Name = "patterns", EmitDefaultValue = false)]
            public List<RegexPatternJson> Patterns { get; private set; }

            public RegexRuleJson(RegexRule rule)
            {
                this.Patterns = new List<RegexPatternJson>();
                foreach (var p in rule._patterns)
                {
                    this.Patterns.Add(new RegexPatternJson(p));
                }
            }
        }
        [System.Runtime.Serialization.DataContract]
        private class RegexPatternJson
        {
            [System.Runtime.Serialization.DataMember(Name = "pattern", EmitDefaultValue = false)]
            public string Pattern { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "replacement", EmitDefaultValue = false)]
            public string Replacement { get; set; }
            public RegexPatternJson(RegexRule.RegexPattern pattern)
            {
                this.Pattern = pattern.Pattern;
                this.Replacement = pattern.Replacement;
            }
        }
    }

    public class LowercaseRule : TextFileProcessorRule
    {
        /// <summary>
        /// Uses the invariant culture, so the result doesn't depend on the machine's locale.
        /// </summary>
        public override string Execute(string line)
        {
            return line.ToLowerInvariant();
        }

        /// <summary>
        /// Every LowercaseRule equals every other, and a constant hash keeps that consistent with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return 1;
        }

        public override bool Equals(object obj)
        {
            return (obj as LowercaseRule) != null;
        }
    }
}
