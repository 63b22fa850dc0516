/*
 * Describes one environment variable together with how it is isolated and how its value combines
 * with an existing one. MergeValue combines this entry's value with another according to the merge
 * mode and separator, and Normalize drops repeated items from a separated list value. CompareTo
 * orders entries field by field, and From converts an EnvironmentVariable into this form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xenocode.Client.Attributes;

namespace PelvaZa.Config
{
    /// <summary>
    /// Defines an environment variable
    /// </summary>
    public class EnvironmentVariableEx : IComparable<EnvironmentVariableEx>
    {
        //==================================
        // Member Properties
        [RenameSymbol(false)]
        public string Name { get; set; }
        [RenameSymbol(false)]
        public EnvironmentVariableExIsolationMode IsolationMode { get; set; }
        [RenameSymbol(false)]
        public string Value { get; set; }
        [RenameSymbol(false)]
        public EnvironmentVariableExMergeMode MergeMode { get; set; }
        [RenameSymbol(false)]
        public string MergeString { get; set; }

        /// <summary>
        /// The name is lowercased. Path, pathext and classpath become Prepend with a ";" separator,
        /// any other name becomes Replace with an empty separator, and isolation is WriteCopy. For
        /// example, Path=C:\bin gives the name "path" with Prepend and ";".
        /// </summary>
        public static EnvironmentVariableEx From(EnvironmentVariable old)
        {
            var name = old.Name.ToLower();
            bool isPath = name == "path" || name == "pathext" || name == "classpath";
            var mergeMode = isPath ? EnvironmentVariableExMergeMode.Prepend : EnvironmentVariableExMergeMode.Replace;
            var mergeString = isPath ? ";" : "";

            return new EnvironmentVariableEx(name, EnvironmentVariableExIsolationMode.WriteCopy, old.Value, mergeMode, mergeString);
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public EnvironmentVariableEx()
        {
            Name = "";
            IsolationMode = EnvironmentVariableExIsolationMode.Inherit;
            Value = "";
            MergeMode = EnvironmentVariableExMergeMode.Replace;
            MergeString = "";
        }

        /// <summary>
        /// Initializes a new instance of the EnvironmentVariableEx with the specified name, operator, and value.
        /// </summary>
        /// <param name="name">name of the variable</param>
        /// <param name="isolationMode">operation to perform</param>
        /// <param name="value">value of the variable</param>
        public EnvironmentVariableEx(string name, EnvironmentVariableExIsolationMode isolationMode, string value, EnvironmentVariableExMergeMode mergeMode, string mergeString)
        {
            Name = name;
            IsolationMode = isolationMode;
            Value = value;
            MergeMode = mergeMode;
            MergeString = mergeString;
        }

        /// <summary>
        /// Fields are checked in the order name, isolation mode, value, merge mode, merge string,
        /// and the first nonzero difference is returned. A result of 0 means all five fields are
        /// equal, which is how the collection indexer decides whether a replacement counts as a
        /// change.
        /// </summary>
        public int CompareTo(EnvironmentVariableEx environmentVariableEx)
        {
            int value = environmentVariableEx.Name.CompareTo(Name);
            if (value != 0)
            {
                return value;
            }

            // Subtracting the two enum values gives their numeric difference as the result.
            value = IsolationMode - environmentVariableEx.IsolationMode;
            if (value != 0)
            {
                return value;
            }

            value = environmentVariableEx.Value.CompareTo(Value);
            if (value != 0)
            {
                return value;
            }

            value = MergeMode - environmentVariableEx.MergeMode;
            if (value != 0)
            {
                return value;
            }

            return MergeString.CompareTo(environmentVariableEx.MergeString);
        }

        /// <summary>
        /// Replace ignores the incoming value and returns this entry's own value; Host returns an
        /// empty string. For the other modes, if either side is empty the other side is returned
        /// unchanged.
        /// </summary>
        public string MergeValue(string value)
        {            
            switch (MergeMode)
            {
                case EnvironmentVariableExMergeMode.Replace:
                    return Value;
                case EnvironmentVariableExMergeMode.Host:
                    return string.Empty;
                default:
                    if (Value.Length == 0)
                    {
                        return value;
                    }
                    else if (value.Length == 0)
                    {
                        return Value;
                    }
                    else
                    {                        
                        // With Value "C:\a", MergeString ";" and incoming "C:\b", Prepend gives
                        // "C:\a;C:\b" and Append gives "C:\b;C:\a"; any other mode gives an empty
                        // string.
                        switch (MergeMode)
                        {
                            case EnvironmentVariableExMergeMode.Prepend:
                                return Value + MergeString + value;
                            case EnvironmentVariableExMergeMode.Append:
                                return value + MergeString + Value;
                            default:
                                return string.Empty;
                        }
                    }
            }
        }

        public void Normalize()
        {
            switch (MergeMode)
            {
                case EnvironmentVariableExMergeMode.Replace:
                case EnvironmentVariableExMergeMode.Host:
                    return;
            }

            // Without a separator there is nothing to split on, so the value is left as it is.
            if (MergeString.Length == 0)
            {
                return;
            }

            List<string> values;

            if (Value == null)
            {
                values = new List<string>();
            }
            else
            {
                // Empty pieces are dropped, so "a;;b;" splits into a and b. A null Value ends up
                // as an empty string after the join.
                values = Value.Split(new[] { MergeString }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            // The first occurrence of each piece is kept, compared case-sensitively; reversing the
            // list before and after makes Append keep the last occurrence instead. Prepend turns
            // "a;b;a;c" into "a;b;c", and Append turns "a;b;a" into "b;a".
            if (MergeMode == EnvironmentVariableExMergeMode.Append)
            {
                values.Reverse();
            }

            var outValues = new List<string>();
            var contained = new HashSet<string>();

            foreach (var v in values)
            {
                if (!contained.Contains(v))
                {
                    outValues.Add(v);
                    contained.Add(v);
                }
            }

            if (MergeMode == EnvironmentVariableExMergeMode.Append)
            {
                outValues.Reverse();
            }

            Value = string.Join(MergeString, outValues.ToArray());
        }
    }
}
