/*
 * Holds the ordered environment variables of one configuration and ties every edit to that
 * configuration's change tracking through _MarkChanged. Adding a Path or PathExt variable when one
 * of that name already exists merges the two lists, new entries first, before appending. Save and
 * Load move the variables to and from self-closing Variable elements. CreateCopy clones them into
 * another configuration, and CreateDelta works out what a second collection adds over this one.
 * Union adds another collection's variables through Add, and Sort orders them by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Braretro.Common.Config
{
    //Wrapper class for list of environment variables
    public class EnvironmentVariableCollection : ICollection<EnvironmentVariable>
    {
        private const string c_sPath = "Path";
        private const string c_sPathExt = "PathExt";

    	/// <summary>
    	/// May be null; _MarkChanged then does nothing, so a collection with no configuration can
    	/// still be edited.
    	/// </summary>
    	private Configuration _config;
        private List<EnvironmentVariable> _alVariables = null;

        #region IEnumerable Members
		public IEnumerator<EnvironmentVariable> GetEnumerator()
        {
        	return _alVariables.GetEnumerator();
        }
    	#endregion

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

		public EnvironmentVariableCollection(Configuration config)
        {
        	_config = config;
            _alVariables = new List<EnvironmentVariable>();
        }

		public EnvironmentVariableCollection CreateCopy(Configuration config)
		{
			// Builds fresh EnvironmentVariable objects, so edits to the copy leave this
			// collection's items alone. Each entry goes through Add, so it marks the target config
			// changed, and a second Path or PathExt entry in this list is merged with the first.
			EnvironmentVariableCollection newVariableCollection = new EnvironmentVariableCollection(config);
			foreach (EnvironmentVariable baseVar in this)
			{
				newVariableCollection.Add(new EnvironmentVariable(baseVar.Name, baseVar.Value));
			}
			return newVariableCollection;
		}

        public EnvironmentVariable this[int index]
        {
            get { return _alVariables[index]; }
            set
            {
                // CompareTo returns zero when name and value match ignoring case. A change of case
                // only therefore neither replaces the item nor marks the config changed.
                if (value.CompareTo(_alVariables[index]) != 0)
                {
                    _alVariables[index] = value;
                    this._MarkChanged();
                }
            }
        }

        public string this[string sName]
        {
            get
            {
                // Name lookup ignores case and returns the first match; an absent name yields
                // null.
                foreach (EnvironmentVariable variable in this)
                {
                    if (variable.Name.Equals(sName, StringComparison.OrdinalIgnoreCase))
                    {
                        return variable.Value;
                    }
                }
                return null;
            }

            set
            {            
                // An existing variable is updated in place with no path merging. Only an absent
                // name goes through Add, where the Path and PathExt merge rule applies.
                foreach (EnvironmentVariable variable in this)
                {
                    if (variable.Name.Equals(sName, StringComparison.OrdinalIgnoreCase))
                    {
                        variable.Value = value;
                        this._MarkChanged();
                        return;
                    }
                }
                Add(new EnvironmentVariable(sName, value));
            }
        }

        #region ICollection<EnvironmentVariable> Members
        public void Add(EnvironmentVariable item)
        {
            // For Path or PathExt, the first existing entry with that name is merged into the
            // incoming item's value, incoming entries first. Example: new "C;A" over existing
            // "A;B" gives "C;A;B". The incoming object is modified, and the existing entry stays
            // in the list alongside it.
            if (string.Compare(c_sPath, item.Name, true) == 0 ||
                string.Compare(c_sPathExt, item.Name, true) == 0)
            {
                foreach (EnvironmentVariable envvar in _alVariables)
                {
                    if (String.Compare(item.Name, envvar.Name, true) == 0)
                    {
                        item.Value = EnvironmentVariable.MergePaths(item.Value, envvar.Value);
                        break;
                    }
                }
            }

            _alVariables.Add(item);
            _MarkChanged();
        }

        public void Clear()
        {
            // Marks the config changed only when there was something to remove.
            if (_alVariables.Count > 0)
            {
                _alVariables.Clear();
                _MarkChanged();
            }
        }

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
            // Marks the config changed before removing, whether or not the item is found.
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

        
        public void Save(XmlTextWriter writer)
        {
            foreach (EnvironmentVariable var in _alVariables)
            {
                writer.WriteStartElement("Variable");

                writer.WriteAttributeString("name", var.Name);
				writer.WriteAttributeString("value", var.Value);

                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // Loaded entries go straight into the list and bypass Add, so no Path merging happens
            // and the config is not marked changed.
            _alVariables.Clear();

            if (!reader.IsEmptyElement)
            {
                // Stops at the first end tag, which is the section's own because Save writes each
                // Variable element self-closing.
                while (reader.Read())
                {
                    if (reader.Name == "Variable")
                    {
                        EnvironmentVariable envVar = new EnvironmentVariable();

                        envVar.Name = reader.GetAttribute("name");
                        envVar.Value = reader.GetAttribute("value");

                        _alVariables.Add(envVar);
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }

            }
        }

		private void _MarkChanged()
		{
			if (_config != null)
			{
				_config.MarkChanged();
			}
		}

        /// <summary>
        /// Returns what secondary holds beyond this collection, in a new collection owned by
        /// deltaParent's config. Variables found only in this collection add nothing, so the delta
        /// records no removals. Names other than Path and PathExt in this collection must be unique
        /// ignoring case, or Dictionary.Add throws.
        /// </summary>
        internal EnvironmentVariableCollection CreateDelta(Layer deltaParent, EnvironmentVariableCollection secondary)
        {
            Dictionary<string, EnvironmentVariable> primaryVariables = new Dictionary<string, EnvironmentVariable>(StringComparer.OrdinalIgnoreCase);
            EnvironmentVariable primaryPathVariable = null;
            EnvironmentVariable primaryPathExtVariable = null;
            // Path and PathExt are kept aside because they are compared entry by entry rather than
            // as whole values.
            foreach (EnvironmentVariable variable in this)
            {
                if (c_sPath.Equals(variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    primaryPathVariable = variable;
                }
                else if (c_sPathExt.Equals(variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    primaryPathExtVariable = variable;
                }
                else
                {
                    primaryVariables.Add(variable.Name, variable);
                }
            }

            EnvironmentVariableCollection delta = new EnvironmentVariableCollection(deltaParent.Config);
            foreach (EnvironmentVariable variable in secondary)
            {
                if (c_sPath.Equals(variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (primaryPathVariable == null)
                    {
                        // No "Path" variable in the primary, so copy it from the secondary.
                        delta.Add(variable);
                    }
                    else if (!primaryPathVariable.Value.Equals(variable.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        // In the secondary layer, the "Path" variable has elements beyond what is in the primary. Create a difference.
                        string deltaPath = _CreatePathDelta(primaryPathVariable.Value, variable.Value);
                        // Example: primary "A;B" and secondary "B;A;C" give "C". Secondary "B;A"
                        // differs as a string but adds no entries, so a Path with an empty value
                        // is still added.
                        delta.Add(new EnvironmentVariable(c_sPath, deltaPath));
                    }
                }
                else if (c_sPathExt.Equals(variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (primaryPathExtVariable == null)
                    {
                        // No "PathExt" variable in the primary, so copy it from the secondary.
                        delta.Add(variable);
                    }
                    else if (!primaryPathExtVariable.Value.Equals(variable.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        // In the secondary layer, the "PathExt" variable has elements beyond what is in the primary. Create a difference.
                        string deltaPathExt = _CreatePathDelta(primaryPathExtVariable.Value, variable.Value);
                        delta.Add(new EnvironmentVariable(c_sPathExt, deltaPathExt));
                    }
                }
                else
                {
                    // This is an environment variable other than "Path" or "PathExt".
                    if (!primaryVariables.ContainsKey(variable.Name) || primaryVariables[variable.Name].Value != variable.Value)
                    {
                        // It doesn't exist in the primary layer or exists with a different value. Copy it from the secondary.
                        delta.Add(new EnvironmentVariable(variable.Name, variable.Value));
                    }
                }
            }

            return delta;
        }

        /// <summary>
        /// Keeps the secondary entries that are absent from the primary ignoring case, in secondary
        /// order and with duplicates. Empty entries are skipped and the trailing separator is
        /// removed.
        /// </summary>
        private static string _CreatePathDelta(string sPrimaryPath, string sSecondaryPath)
        {
            StringBuilder delta = new StringBuilder();
            HashSet<String> primaryEntries = new HashSet<string>(sPrimaryPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            foreach (String secondaryEntry in sSecondaryPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!primaryEntries.Contains(secondaryEntry))
                {
                    delta.Append(secondaryEntry);
                    delta.Append(";");
                }
            }

            if (delta.Length > 0)
            {
                delta.Remove(delta.Length - 1, 1);
            }
            return delta.ToString();
        }

        /// <summary>
        /// Each variable goes through Add, so Path and PathExt merge with existing entries while
        /// other names are appended even if already present. The added objects are shared with
        /// vars, and a path merge rewrites their Value.
        /// </summary>
        internal void Union(EnvironmentVariableCollection vars)
        {
            foreach (EnvironmentVariable variable in vars)
            {
                Add(variable);
            }
        }

        /// <summary>
        /// Orders by name only, ignoring case. List.Sort is not stable, so entries with equal names
        /// may change their relative order. Sorting does not mark the config changed.
        /// </summary>
        internal void Sort()
        {
            _alVariables.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<EnvironmentVariable>
        {
            public int Compare(EnvironmentVariable x, EnvironmentVariable y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
    }
}
