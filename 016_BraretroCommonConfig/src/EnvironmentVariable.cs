/*
 * Represents one name/value environment variable and provides static helpers that treat a value as
 * a semicolon-separated list of entries. CompareTo reports whether two variables match ignoring
 * case. ParseNewPaths returns the entries of one list that are absent from another, and MergePaths
 * unions two lists. The collection type calls MergePaths when a Path or PathExt variable is added
 * over an existing one. Both helpers drop empty entries and rebuild the list without a trailing
 * semicolon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Braretro.Common.Utility;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    public class EnvironmentVariable : IComparable<EnvironmentVariable>
    {
        private String _sName;
        private String _sValue;

        [RenameSymbol(false)]
        public String Name
        {
            get { return _sName; }
            set { _sName = value; }
        }

        [RenameSymbol(false)]
        public String Value
        {
            get { return _sValue; }
            set { _sValue = value; }
        }

        public EnvironmentVariable()
        {
            _sName = "";
            _sValue = "";
        }

        public EnvironmentVariable(string sName, string sValue)
        {
            _sName = sName;
            _sValue = sValue;
        }

        /// <summary>
        /// Returns zero only when name and value both match ignoring case. When the names differ,
        /// the sign comes from a case-sensitive comparison of the argument's name against this one.
        /// Otherwise it comes from the case-insensitive value comparison, again with the argument
        /// first.
        /// </summary>
        public int CompareTo(EnvironmentVariable environmentVariable)
        {
            if (String.Compare(environmentVariable.Name, _sName, true) != 0)
            {
                return environmentVariable.Name.CompareTo(_sName);
            }
            else
            {
                return String.Compare(environmentVariable.Value, _sValue, true);
            }
        }

        /// <summary>
        /// Returns the entries of sNewPath that have no match in sOldPath under
        /// EqualityCompareNoCase, in sNewPath order. Duplicates within sNewPath are kept because
        /// only old entries go into the table. Example: old "A;B" and new "B;C;C" give "C;C"; if
        /// nothing is new the result is an empty string.
        /// </summary>
        public static String ParseNewPaths(string sOldPath, string sNewPath)
        {
            Hashtable oldPathHashtable = new Hashtable(new EqualityCompareNoCase());
            foreach (string sPath in sOldPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!oldPathHashtable.Contains(sPath))
                {
                    oldPathHashtable.Add(sPath, true);
                }
            }

            StringBuilder newEnvironmentVariables = new StringBuilder();
            foreach (string sPath in sNewPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!oldPathHashtable.Contains(sPath))
                {
                    newEnvironmentVariables.Append(sPath);
                    newEnvironmentVariables.Append(";");
                }
            }

            // Drops the separator that was appended after the last entry.
            if (newEnvironmentVariables.Length > 0)
            {
                newEnvironmentVariables.Remove(newEnvironmentVariables.Length - 1, 1);
            }

            return newEnvironmentVariables.ToString();
        }

        /// <summary>
        /// Returns the union of both lists under EqualityCompareNoCase. Repeated entries in either
        /// list appear once. The result keeps the input order, sPath1 entries first.
        /// </summary>
        public static string MergePaths(string sPath1, string sPath2)
        {
            char[] acSplitChars = new char[] { ';' };

            Hashtable pathHashTable = new Hashtable(new EqualityCompareNoCase());
            ArrayList pathOrder = new ArrayList();
            foreach (string sPath in sPath1.Split(acSplitChars, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!pathHashTable.ContainsKey(sPath))
                {
                    pathHashTable.Add(sPath, true);
                    pathOrder.Add(sPath);
                }
            }

            foreach (string sPath in sPath2.Split(acSplitChars, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!pathHashTable.ContainsKey(sPath))
                {
                    pathHashTable.Add(sPath, true);
                    pathOrder.Add(sPath);
                }
            }

            // Example: "A;B" and "B;C;A" give "A;B;C", because the table has already seen B and A
            // when the second list is scanned.
            StringBuilder mergedPaths = new StringBuilder();
            foreach (string sPath in pathOrder)
            {
                mergedPaths.Append(sPath);
                mergedPaths.Append(";");
            }

            if (mergedPaths.Length > 0)
            {
                mergedPaths.Remove(mergedPaths.Length - 1, 1);
            }

            return mergedPaths.ToString();
        }
    }
}
