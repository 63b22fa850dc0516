/*
 * Describes one environment variable with a name, a value, an isolation mode and a merge rule,
 * where the merge rule says how its value combines with another value of the same name. From
 * converts an older EnvironmentVariable record. CompareTo compares all five fields, so it can tell
 * whether two records differ in any field. MergeValue folds another value into this one by the
 * merge mode. Normalize splits the value on MergeString and drops empty and repeated items. Both
 * are called by EnvironmentVariableExCollection when it collapses duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    public class EnvironmentVariableEx : IComparable<EnvironmentVariableEx>
    {
        [RenameSymbol(false)]
        public string Name{ get; set; }

        [RenameSymbol(false)]
        public EnvironmentVariableExIsolationMode IsolationMode{ get; set; }

        [RenameSymbol(false)]
        public string Value{ get; set; }

        [RenameSymbol(false)]
        public EnvironmentVariableExMergeMode MergeMode{ get; set; }

        [RenameSymbol(false)]
        public string MergeString { get; set; }

        /// <summary>
        /// Converts an old-style variable. The name is lowercased, and the mode is fixed at
        /// WriteCopy.
        /// </summary>
        public static EnvironmentVariableEx From(EnvironmentVariable old)
        {
            string name = old.Name.ToLower();
            // Only these three names become list-like: Host mode with ";" as the separator. Every
            // other name gets Replace mode with an empty merge string. For example, "Path" becomes
            // "path" in Host mode with ";", while "TEMP" becomes "temp" in Replace mode.
            bool fMerge = name == "path" || name == "pathext" || name == "classpath";
            EnvironmentVariableExMergeMode mergeMode = fMerge ? EnvironmentVariableExMergeMode.Host : EnvironmentVariableExMergeMode.Replace;
            string mergeString = fMerge ? ";" : "";
            return new EnvironmentVariableEx(name, EnvironmentVariableExIsolationMode.WriteCopy, old.Value, mergeMode, mergeString);
        }

        public EnvironmentVariableEx()
        {
            // The defaults are empty strings, Inherit isolation and Replace merging, which is the
            // starting point that EnvironmentVariableExCollection.Load fills from attributes.
            this.Name = "";
            this.IsolationMode = EnvironmentVariableExIsolationMode.Inherit;
            this.Value = "";
            this.MergeMode = EnvironmentVariableExMergeMode.Replace;
            this.MergeString = "";
        }

        public EnvironmentVariableEx(string name, EnvironmentVariableExIsolationMode isolationMode, string value, EnvironmentVariableExMergeMode mergeMode, string mergeString)
        {
            this.Name = name;
            this.IsolationMode = isolationMode;
            this.Value = value;
            this.MergeMode = mergeMode;
            this.MergeString = mergeString;
        }

        /// <summary>
        /// Compares name, then isolation mode, then value, then merge mode, then merge string, and
        /// returns the first nonzero result. Zero means all five fields compare equal. The two enum
        /// fields are compared as integer differences.
        /// </summary>
        public int CompareTo(EnvironmentVariableEx environmentVariableEx)
        {
            int result;

            result = environmentVariableEx.Name.CompareTo(this.Name);
            if (result != 0)
            {
                return result;
            }

            result = (int)this.IsolationMode - (int)environmentVariableEx.IsolationMode;
            if (result != 0)
            {
                return result;
            }

            result = environmentVariableEx.Value.CompareTo(this.Value);
            if (result != 0)
            {
                return result;
            }

            result = (int)this.MergeMode - (int)environmentVariableEx.MergeMode;
            if (result != 0)
            {
                return result;
            }

            return this.MergeString.CompareTo(environmentVariableEx.MergeString);
        }

        /// <summary>
        /// Combines this variable with another value of the same name. Replace keeps this
        /// variable's own Value, and Host gives an empty string. Prepend and Append join the two
        /// values with MergeString. For example, with Value "C:\a", separator ";" and incoming
        /// "C:\b", Prepend gives "C:\a;C:\b" and Append gives "C:\b;C:\a".
        /// </summary>
        public string MergeValue(string value)
        {
            switch( MergeMode )
            {
                case EnvironmentVariableExMergeMode.Replace:
                    {
                        return this.Value;
                    }
                case EnvironmentVariableExMergeMode.Host:
                    {
                        return string.Empty;
                    }
                default:
                    {
                        // If either side is empty, the other is returned unchanged, so no stray
                        // separator is added. The incoming value is read for its Length, so it
                        // must not be null unless this Value is empty.
                        if (this.Value.Length == 0)
                        {
                            return value;
                        }
                        else if( value.Length == 0 )
                        {
                            return this.Value;
                        }

                        switch (MergeMode)
                        {
                            case EnvironmentVariableExMergeMode.Prepend:
                                {
                                    return this.Value + this.MergeString + value;
                                }
                            case EnvironmentVariableExMergeMode.Append:
                                {
                                    return value + this.MergeString + this.Value;
                                }
                            default:
                                {
                                    return string.Empty;
                                }
                        }
                    }
            }
        }

        public void Normalize()
        {
            // Only list-like modes are normalized. Replace, and any other mode, leave the value
            // untouched.
            if (this.MergeMode != EnvironmentVariableExMergeMode.Prepend &&
                this.MergeMode != EnvironmentVariableExMergeMode.Append &&
                this.MergeMode != EnvironmentVariableExMergeMode.Host)
            {
                return;
            }

            // Without a separator there are no items to split, so the value is left as it is.
            if (this.MergeString.Length == 0)
            {
                return;
            }

            List<string> slValues;
            if (this.Value == null)
            {
                slValues = new List<string>();
            }
            else
            {
                // RemoveEmptyEntries drops the empty items that doubled or trailing separators
                // leave behind.
                slValues = this.Value.Split(new string[] { this.MergeString }, System.StringSplitOptions.RemoveEmptyEntries).ToList(); 
            }

            // Reversing before and after the de-duplication makes Append keep the last copy of
            // each item, while Prepend and Host keep the first. With ";" and "a;b;;a", Append
            // gives "b;a" and Prepend gives "a;b".
            if (this.MergeMode == EnvironmentVariableExMergeMode.Append)
            {
                slValues.Reverse();
            }

            List<string> slValuesUniqued = new List<string>();
            HashSet<string> hSeenItems = new HashSet<string>();
            // Items are compared with case-sensitive string equality, so "C:\x" and "c:\x" both
            // survive.
            foreach (string value in slValues)
            {
                if (!hSeenItems.Contains(value))
                {
                    slValuesUniqued.Add(value);
                    hSeenItems.Add(value);
                }
            }

            if (this.MergeMode == EnvironmentVariableExMergeMode.Append)
            {
                slValuesUniqued.Reverse();
            }

            this.Value = string.Join(this.MergeString, slValuesUniqued.ToArray());
        }
    }
}
