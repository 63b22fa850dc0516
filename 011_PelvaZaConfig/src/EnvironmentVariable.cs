/*
 * Models one named environment variable and supplies static helpers for semicolon-separated path
 * lists. Both helpers split on ';', drop empty entries, track seen entries in a Hashtable keyed
 * through the EqualityCompareNoCase comparer, and join the surviving entries with ';' without a
 * trailing separator. ParseNewPaths keeps only what the new list adds, while MergePaths keeps the
 * union of both lists.
 */
using System;
using System.Collections;
using System.Text;
using Braretro.Common.Utility;

namespace PelvaZa.Config
{
    public class EnvironmentVariable : IComparable<EnvironmentVariable>
    {
        # region Public members

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public string Name
        {
            get { return _sName; }
            set { _sName = value; }
        }


        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public string Value
        {
            get { return _sValue; }
            set { _sValue = value; }
        }

        /// <summary>
        /// Creates a new empty custom environment variable
        /// </summary>
        public EnvironmentVariable()
        {
            _sName = "";
            _sValue = "";
        }

        /// <summary>
        /// Creates a new custom environment variable with the given value
        /// </summary>
        /// <param name="sName">Name of the variable</param>
        /// <param name="sValue">Value of the variable</param>
        public EnvironmentVariable(string sName, string sValue)
        {
            _sName = sName;
            _sValue = sValue;
        }

        #endregion

        /// <summary>
        /// Returns 0 when both name and value match ignoring case; EnvironmentVariableCollection
        /// relies on that zero to skip replacing an entry that differs only in case. The argument
        /// must not be null, since its Name is read first.
        /// </summary>
        public int CompareTo(EnvironmentVariable environmentVariable)
        {
            if (string.Compare(environmentVariable.Name, _sName, true) != 0)
                return environmentVariable.Name.CompareTo(_sName);

            return string.Compare(environmentVariable.Value, _sValue, true);
        }

        /// <summary>
        /// Returns the entries of sNewPath, in their original order, that the comparer does not
        /// find in sOldPath. For example, old "A;B" and new "B;C;D" give "C;D", and when every new
        /// entry is already present the result is the empty string. Neither argument may be null.
        /// </summary>
        public static string ParseNewPaths(string sOldPath, string sNewPath)
        {
            Hashtable htTable = new Hashtable(new EqualityCompareNoCase());

            foreach (string sEntry in sOldPath.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!htTable.Contains(sEntry))
                    htTable.Add(sEntry, true);
            }

            StringBuilder sb = new StringBuilder();
            foreach (string sEntry in sNewPath.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!htTable.Contains(sEntry))
                {
                    sb.Append(sEntry);
                    sb.Append(";");
                }
            }

            // Delete any trailing semi-colons.
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }

        /// <summary>
        /// Union of both lists without case-sensitive duplicates, with the first spelling kept. The
        /// result keeps the input order, sPath1 entries first.
        /// </summary>
        public static string MergePaths(string sPath1, string sPath2)
        {
            Hashtable htTable = new Hashtable(new EqualityCompareNoCase());
            ArrayList alOrder = new ArrayList();

            foreach (string sEntry in sPath1.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!htTable.ContainsKey(sEntry))
                {
                    htTable.Add(sEntry, true);
                    alOrder.Add(sEntry);
                }
            }

            foreach (string sEntry in sPath2.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!htTable.ContainsKey(sEntry))
                {
                    htTable.Add(sEntry, true);
                    alOrder.Add(sEntry);
                }
            }

            // Tracing "A;B" with "B;C;A": the first loop records A and B, the second adds only C,
            // so alOrder holds A, B, C and the result is "A;B;C". The Hashtable gives the lookups
            // while alOrder keeps the order, which the Hashtable alone does not.
            StringBuilder sb = new StringBuilder();
            foreach (string sEntry in alOrder)
            {
                sb.Append(sEntry);
                sb.Append(";");
            }

            // Delete any trailing semi-colons.
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }

        #region Private members

        private string _sName;
        private string _sValue;

        #endregion
    }
}
