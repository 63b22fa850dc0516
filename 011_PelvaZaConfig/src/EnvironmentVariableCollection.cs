/*
 * Holds an ordered list of EnvironmentVariable entries for a layer and reports edits to the
 * layer's configuration instead of keeping its own changed flag. Name matching depends on the
 * layer's target platform: exact for macOS, case-insensitive otherwise or when there is no layer.
 * On the case-insensitive path, Add merges Path and PathExt values with an existing entry of the
 * same name. Save and Load round-trip Variable elements, CreateDelta computes what a secondary
 * collection adds relative to this one, and Union feeds another collection's entries through Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace PelvaZa.Config
{
    /// <summary>
    /// Represents a list of EnvironmentVariables
    /// </summary>
    public class EnvironmentVariableCollection : IEnumerable<EnvironmentVariable>, IEnumerable, ICollection<EnvironmentVariable>
    {
        #region Construction
        /// <summary>
        /// Compared ignoring case wherever used; Add consults them only on the case-insensitive
        /// path, CreateDelta always.
        /// </summary>
        const string c_sPath = "Path";
        const string c_sPathExt = "PathExt";

        public static int XmlReadVersion
        {
            get { return 1; }  // ability to read from updater manifest config snapshots started in version 1
        }

        #endregion

        #region IEnumerable<EnvironmentVariable> Members

        public IEnumerator<EnvironmentVariable> GetEnumerator()
        {
            return _alVariables.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Construction & Destruction

        /// <summary>
        /// The layer may be null; then names compare ignoring case and edits mark nothing changed.
        /// </summary>
        public EnvironmentVariableCollection(Layer layer)
        {
            _layer = layer;
            _alVariables = new List<EnvironmentVariable>();
        }

        /// <summary>
        /// Copies each entry into a new EnvironmentVariable so the copy can be edited apart from
        /// this collection; entries pass through Add, so the new layer's configuration is marked
        /// changed and a repeated Path or PathExt entry has its value merged with the earlier one.
        /// </summary>
        public EnvironmentVariableCollection CreateCopy(Layer layer)
        {
            EnvironmentVariableCollection variables = new EnvironmentVariableCollection(layer);
            foreach (EnvironmentVariable dvEnv in this)
            {
                variables.Add(new EnvironmentVariable(dvEnv.Name, dvEnv.Value));
            }
            return variables;
        }

        #endregion

        #region Public Members


        public EnvironmentVariable this[int index]
        {
            get { return _alVariables[index]; }
            // Stores the new entry and marks the configuration changed only when it differs. On
            // macOS name and value must match exactly to count as equal; otherwise CompareTo
            // ignores case, so replacing Path="X" with path="x" leaves the old entry in place.
            set
            {
                EnvironmentVariable variable = _alVariables[index];
                if (!((NameComparison == StringComparison.Ordinal) 
                        ? string.Equals(variable.Name, value.Name, StringComparison.Ordinal) && string.Equals(variable.Value, value.Value, StringComparison.Ordinal) 
                        : (value.CompareTo(variable) == 0)))
                {
                    _alVariables[index] = value;
                    _MarkChanged();
                }
            }
        }

        /// <summary>
        /// Ordinal only when a layer exists and its configuration's virtual machine targets macOS;
        /// every other case, including a null layer, ignores case.
        /// </summary>
        private StringComparison NameComparison
        {
            get
            {
                return ((_layer != null && _layer.Config.VirtualMachine.TargetPlatform == TargetPlatformEnum.macOS)
                    ? StringComparison.Ordinal
                    : StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Get returns the value of the first entry whose name matches under NameComparison, or
        /// null when none does.
        /// </summary>
        public string this[string sName]
        {
            get
            {
                foreach (EnvironmentVariable variable in this)
                {
                    if (string.Equals(variable.Name, sName, NameComparison))
                        return variable.Value;
                }
                
                return null;
            }
            // Set updates the first matching entry in place and returns; only when nothing matches
            // is a new entry appended through Add, so setting a name never creates a second entry
            // for it.
            set
            {
                foreach (EnvironmentVariable variable in this)
                {
                    if (string.Equals(variable.Name, sName, NameComparison))
                    {
                        // In the case-insensitive branch the value is overwritten and the
                        // configuration marked changed.
                        if (NameComparison == StringComparison.Ordinal)
                        {
                            // With exact matching an identical value is not rewritten and marks
                            // nothing.
                            if (!string.Equals(variable.Value, value, StringComparison.Ordinal))
                            {
                                variable.Value = value;
                                _MarkChanged();
                            }
                        }
                        else
                        {
                            variable.Value = value;
                            _MarkChanged();
                        }
                        return;
                    }
                }

                // implicitly replace = no else
                this.Add(new EnvironmentVariable(sName, value));
            }
        }

        #endregion

        # region ICollection<EnvironmentVariable> Members

        /// <summary>
        /// On the case-insensitive path, adding Path or PathExt when an entry of that name exists
        /// rewrites the added item's value to MergePaths(new, existing) and still appends it beside
        /// the old entry. For example, existing Path "A;B" and added Path "C;A" leave the old entry
        /// plus a new one holding "C;A;B". Only the first existing match is merged, and the
        /// caller's own item object is the one changed and stored.
        /// </summary>
        public void Add(EnvironmentVariable item)
        {
            if (NameComparison != StringComparison.Ordinal)
            {
                if (String.Compare(c_sPath, item.Name, true) == 0 ||
                    String.Compare(c_sPathExt, item.Name, true) == 0)
                {
                    foreach (EnvironmentVariable envVar in _alVariables)
                    {
                        if (String.Compare(item.Name, envVar.Name, true) == 0)
                        {
                            // Merge these values up.
                            item.Value = EnvironmentVariable.MergePaths(item.Value, envVar.Value);
                            break;
                        }
                    }
                }
            }
            _alVariables.Add(item);
            _MarkChanged();
        }

        /// <summary>
        /// Marks the configuration changed only when there was something to remove.
        /// </summary>
        public void Clear()
        {
            if (_alVariables.Count > 0)
            {
                _alVariables.Clear();
                _MarkChanged();
            }
        }

        /// <summary>
        /// Matches by reference, since EnvironmentVariable does not override Equals.
        /// </summary>
        public bool Contains(EnvironmentVariable item)
        {
            return _alVariables.Contains(item);
        }

        public void CopyTo(EnvironmentVariable[] array, int arrayIndex)
        {
            _alVariables.CopyTo(array, arrayIndex);
        }

        public bool Remove(EnvironmentVariable item)
        {
            _MarkChanged();
            return _alVariables.Remove(item);
        }

        public int Count
        {
            get { return _alVariables.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Writes Variable child elements into the element the caller has opened; Load reads back
        /// the same name and value attributes.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            foreach (EnvironmentVariable envVar in _alVariables)
            {
                writer.WriteStartElement("Variable");
                writer.WriteAttributeString("name", envVar.Name);
                writer.WriteAttributeString("value", envVar.Value);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Expects the reader on the container element and stops at its end tag. Entries go
        /// straight into the list, bypassing Add, so loading neither merges Path values nor marks
        /// the configuration changed; a missing attribute leaves a null name or value.
        /// </summary>
        public void Load(System.Xml.XmlTextReader reader)
        {
            _alVariables.Clear();

            if (reader.IsEmptyElement)
                return;

            int iLayerDepth = reader.Depth;
            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Depth == iLayerDepth)
                    break;

                // we only care about a variable at the first depth after our layer
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Depth == iLayerDepth + 1)
                {
                    if (reader.Name == "Variable")
                    {
                        EnvironmentVariable variable = new EnvironmentVariable();
                        variable.Name = reader.GetAttribute("name");
                        variable.Value = reader.GetAttribute("value");

                        _alVariables.Add(variable);
                    }

                    // we either have a variable or something we don't understand
                    using (System.Xml.XmlReader readerSub = reader.ReadSubtree())
                    {
                        do
                        { } while (readerSub.Read());
                    }
                }
            }
        }

        /// <summary>
        /// Changes are tracked on the owning configuration; a collection without a layer records
        /// nothing.
        /// </summary>
        private void _MarkChanged()
        {
            if (null != _layer)
                _layer.Config.MarkChanged();
        }

        /// <summary>
        /// Returns a new collection under deltaParent holding what secondary has that this
        /// collection lacks. Path and PathExt match ignoring case: a missing primary entry adds
        /// secondary's own object, an equal value adds nothing, and otherwise only the new path
        /// entries are kept. Any other variable is copied unless this collection holds the same
        /// name with an exactly equal value.
        /// </summary>
        internal EnvironmentVariableCollection CreateDelta(Layer deltaParent, EnvironmentVariableCollection secondary)
        {
            // Adding a name twice, under this collection's name comparison, throws.
            var primaryVars = new Dictionary<string, EnvironmentVariable>(
                NameComparison == StringComparison.Ordinal ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

            EnvironmentVariable primaryPath = null;
            EnvironmentVariable primaryPathExt = null;
            
            foreach (var environmentVariable in this)
            {
                if (c_sPath.Equals(environmentVariable.Name, StringComparison.OrdinalIgnoreCase))
                    primaryPath = environmentVariable;
                else if (c_sPathExt.Equals(environmentVariable.Name, StringComparison.OrdinalIgnoreCase))
                    primaryPathExt = environmentVariable;
                else
                    primaryVars.Add(environmentVariable.Name, environmentVariable);
            }

            var delta = new EnvironmentVariableCollection(deltaParent);
            foreach (var variable in secondary)
            {
                if (c_sPath.Equals(variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: primary Path "A;B" and secondary "a;B;C" differ, so the delta Path
                    // is "C"; a secondary of just "A" would give a Path entry with an empty value.
                    if (primaryPath == null)
                        delta.Add(variable);
                    else if (!primaryPath.Value.Equals(variable.Value, StringComparison.OrdinalIgnoreCase))
                        delta.Add(new EnvironmentVariable(c_sPath, _CreatePathDelta(primaryPath.Value, variable.Value)));
                }
                else if (c_sPathExt.Equals(variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (primaryPathExt == null)
                        delta.Add(variable);
                    else if (!primaryPathExt.Value.Equals(variable.Value, StringComparison.OrdinalIgnoreCase))
                        delta.Add(new EnvironmentVariable(c_sPathExt, _CreatePathDelta(primaryPathExt.Value, variable.Value)));
                }
                else if (!(primaryVars.ContainsKey(variable.Name) && primaryVars[variable.Name].Value == variable.Value))
                {
                    delta.Add(new EnvironmentVariable(variable.Name, variable.Value));
                }
            }
            return delta;
        }

        /// <summary>
        /// Lists the secondary entries, in their order, that are absent from the primary list
        /// ignoring case, joined with ';' and no trailing separator.
        /// </summary>
        private static string _CreatePathDelta(string sPrimaryPath, string sSecondaryPath)
        {
            StringBuilder delta = new StringBuilder();

            HashSet<string> paths = new HashSet<string>(sPrimaryPath.Split(
                new char[] {';'},
                StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);

            foreach (string sEntry in sSecondaryPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!paths.Contains(sEntry))
                {
                    delta.Append(sEntry);
                    delta.Append(";");
                }
            }

            // Delete any trailing semi-colons.
            if (delta.Length > 0)
                delta.Remove(delta.Length - 1, 1);

            return delta.ToString();
        }

        /// <summary>
        /// Each entry is added itself, not copied, through Add, so Path and PathExt merging and
        /// change marking apply and an added item's value may be rewritten.
        /// </summary>
        internal void Union(EnvironmentVariableCollection vars)
        {
            foreach (EnvironmentVariable environmentVariable in vars)
            {
                this.Add(environmentVariable);
            }
        }

        /// <summary>
        /// Sorts the environment variables only if the current VM is 
        /// running Windows.  Other platforms have sensitively case-sensitive
        /// environment variables.
        /// </summary>
        internal void Sort()
        {
            if (NameComparison == StringComparison.Ordinal)
                return;

            // List.Sort is not stable, so entries whose names are equal ignoring case may change
            // relative order.
            _alVariables.Sort(new SortComparer());
        }

        /// <summary>
        /// A simple IComparer implementation for sorting environment variables.
        /// </summary>
        private class SortComparer : IComparer<EnvironmentVariable>
        {
            public int Compare(EnvironmentVariable x, EnvironmentVariable y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }

        #region Private Variables
        
        private Layer _layer;
        private List<EnvironmentVariable> _alVariables;

        #endregion               
    }
}
