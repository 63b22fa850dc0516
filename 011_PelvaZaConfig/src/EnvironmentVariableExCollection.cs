/*
 * Holds an ordered list of EnvironmentVariableEx entries belonging to a Layer, and reports each
 * change to that layer's configuration when a layer is set. Save and Load move the entries to and
 * from XML as "VariableEx" elements. LoadFromRegistry builds the list from the system and then the
 * user environment keys of a VirtualRegistry, folds same-named entries into one and normalizes
 * each value. CreateCopy gives a copy tied to another layer, and Union and Sort rearrange the list
 * for callers in the same assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    public class EnvironmentVariableExCollection : IEnumerable<EnvironmentVariableEx>, ICollection<EnvironmentVariableEx>
    {
        public const string SystemKeyPath = @"@HKLM@\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        public const string UserKeyPath = @"@HKCU@\Environment";

        public static int XmlReadVersion => 1;

        //==================================
        // Member Variables
        private readonly Layer _layer;
        private readonly List<EnvironmentVariableEx> _alVariables; // collection of variables

        #region IEnumerable

        //==================================
        // IEnumerable Interface

        /// <summary>
        /// Returns an enumerator used to traverse across the entries
        /// </summary>
        public IEnumerator<EnvironmentVariableEx> GetEnumerator() => _alVariables.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion

        //==================================
        // Object Life Cycle

        /// <summary>
        /// Initializes a new instance of the EnvironmentVariableExCollection class.
        /// </summary>
        public EnvironmentVariableExCollection(Layer layer)
        {
            _layer = layer;
            _alVariables = new List<EnvironmentVariableEx>();
        }

        /// <summary>
        /// Returns a copy of this collection
        /// </summary>
        public EnvironmentVariableExCollection CreateCopy(Layer layer)
        {
            // Each entry is rebuilt from its five fields, so the copy shares no entry objects with
            // this collection; every Add reports a change to the new layer.
            EnvironmentVariableExCollection newColl = new EnvironmentVariableExCollection(layer);

            // copy the variables
            foreach (var env in this)
            {
                newColl.Add(new EnvironmentVariableEx(env.Name, env.IsolationMode, env.Value, env.MergeMode, env.MergeString));
            }

            return newColl;
        }

        //==================================
        // Properties

        /// <summary>
        /// Gets/sets a variable by its index
        /// </summary>
        public EnvironmentVariableEx this[int index]
        {
            get { return _alVariables[index]; }
            set
            {
                // Only whether CompareTo returns zero matters here: an equal replacement leaves
                // both the slot and the change flag untouched.
                if (value.CompareTo(_alVariables[index]) != 0)
                {
                    _alVariables[index] = value;
                    _MarkChanged();
                }
            }
        }

        /// <summary>
        /// Inserts a variable
        /// </summary>
        public void Insert(int index, EnvironmentVariableEx item)
        {
            _alVariables.Insert(index, item);
            _MarkChanged();
        }

        //==================================
        // Methods

        /// <summary>
        /// Adds a variable
        /// </summary>
        public void Add(EnvironmentVariableEx item)
        {
            _alVariables.Add(item);
            _MarkChanged();
        }

        /// <summary>
        /// Clears all variables
        /// </summary>
        public void Clear()
        {
            // Clearing an already empty list reports no change.
            if (_alVariables.Count > 0)
            {
                _alVariables.Clear();
                _MarkChanged();
            }
        }

        /// <summary>
        /// Returns true if the collection has the specified variable
        /// </summary>
        public bool Contains(EnvironmentVariableEx item)
        {
            // EnvironmentVariableEx does not override Equals, so this matches only the same
            // object, not a different entry with equal fields.
            return _alVariables.Contains(item);
        }

        /// <summary>
        /// Copies the collection of variables to the specified array (from the specified start index)
        /// </summary>
        public void CopyTo(EnvironmentVariableEx[] array, int arrayIndex)
        {
            _alVariables.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the specified variable
        /// </summary>
        public bool Remove(EnvironmentVariableEx item)
        {
            _MarkChanged();
            return _alVariables.Remove(item);
        }

        /// <summary>
        /// Returns the number of variables in the collection
        /// </summary>
        public int Count
        {
            get { return _alVariables.Count; }
        }

        /// <summary>
        /// Returns true if this collection is read-only
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Saves the collection of variables
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // walk each variable
            foreach (EnvironmentVariableEx env in _alVariables)
            {
                // add the environment variable
                writer.WriteStartElement("VariableEx");

                // and assign variable and its value
                writer.WriteAttributeString("name", env.Name);
                writer.WriteAttribute("isolationMode", env.IsolationMode);
                writer.WriteAttributeString("value", env.Value);
                writer.WriteAttribute("mergeMode", env.MergeMode);
                writer.WriteAttributeString("mergeString", env.MergeString);

                // close the element
                writer.WriteEndElement();
            }
        }

        /// <summary> Loads the new set of variables from the existing file. </summary>
        public void Load(XmlTextReader reader)
        {
            // Loading replaces the list but, unlike Clear, does not report a change.
            _alVariables.Clear();

            // An empty element has no children and no end tag, so reading on would run past it
            // into the following content.
            if (reader.IsEmptyElement)
            {
                return;
            }

            // Recording the depth lets the loop act only on direct children and stop at this
            // element's own end tag, whatever is nested below.
            int rootDepth = reader.Depth;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == rootDepth)
                {
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Depth == rootDepth + 1)
                {
                    if (reader.Name == "VariableEx")
                    {
                        // Missing name, value or mergeString attributes come back from
                        // GetAttribute as null. Inherit and Replace are passed to
                        // ReadEnumAttribute as the defaults for the two modes.
                        var v = new EnvironmentVariableEx
                        {
                            // get the name and value
                            Name = reader.GetAttribute("name"),
                            Value = reader.GetAttribute("value"),
                            IsolationMode = reader.ReadEnumAttribute("isolationMode", EnvironmentVariableExIsolationMode.Inherit),
                            MergeMode = reader.ReadEnumAttribute("mergeMode", EnvironmentVariableExMergeMode.Replace),
                            MergeString = reader.GetAttribute("mergeString"),
                        };

                        _alVariables.Add(v);
                    }

                    // read completely through anything we don't handle (forward compatibility)
                    using (XmlReader sub = reader.ReadSubtree())
                    {
                        do { } while (sub.Read());
                    }
                }
            }
        }

        /// <summary>
        /// Each call to LoadFromRegistryKey inserts its values at the front of the list, so after
        /// both calls the user entries sit ahead of the system ones. RemoveDuplicates keeps the
        /// first entry of each name, so a user Replace entry hides the system one and a user path
        /// is merged ahead of the system path. For example, user C:\Tools and system C:\Windows
        /// give C:\Tools;C:\Windows.
        /// </summary>
        public void LoadFromRegistry(VirtualRegistry registry, HashSet<string> doNotImportUppercase)
        {
            // Note: order matters here. Here system env. variables come first which allows user env. shadow them.
            LoadFromRegistryKey(registry, SystemKeyPath, doNotImportUppercase);
            LoadFromRegistryKey(registry, UserKeyPath, doNotImportUppercase);

            RemoveDuplicates();
            Normalize();
        }

        /// <summary>
        /// A missing key adds nothing, and only value nodes are read. Any name whose uppercase form
        /// is in doNotImportUppercase is skipped, so that set must hold uppercase names.
        /// </summary>
        public void LoadFromRegistryKey(VirtualRegistry registry, string key, HashSet<string> doNotImportUppercase)
        {
            int i = 0;
            var sourceKey = registry.GetKey(key);

            if (sourceKey == null)
            {
                return;
            }

            foreach (var node in sourceKey.Items)
            {
                if (node is VirtualValueNode sourceValue)
                {
                    string name = sourceValue.Name;

                    if (doNotImportUppercase != null && doNotImportUppercase.Contains(name.ToUpper()))
                    {
                        continue;
                    }

                    bool isPath = string.Compare(name, "path", true) == 0;
                    bool isPathExt = string.Compare(name, "pathExt", true) == 0;

                    // Variable references in the stored text are expanded against the current
                    // process environment before the result is passed to PathReplacer.ReplacePath.
                    string value = PathReplacer.ReplacePath(Environment.ExpandEnvironmentVariables(sourceValue.ValueText));

                    if (isPath || isPathExt)
                    {
                        value = RemoveNonUnique(value, ';', name);
                    }

                    // Names are lowercased. Path and pathext, in any letter case, become Prepend
                    // with ";", and every other name becomes Replace with "." as its separator;
                    // isolation is Inherit.
                    var envVar = new EnvironmentVariableEx(name.ToLower(), EnvironmentVariableExIsolationMode.Inherit, value, isPath || isPathExt ? EnvironmentVariableExMergeMode.Prepend : EnvironmentVariableExMergeMode.Replace, isPath || isPathExt ? ";" : ".");
                    // Inserting at a rising index keeps the key's own order while placing the
                    // whole block before entries added by earlier calls.
                    Insert(i, envVar);
                    i++;
                }
            }

            sourceKey.RemoveSelf();
        }

        private string RemoveNonUnique(string value, char separator, string name)
        {
            Environment.ExpandEnvironmentVariables(Environment.GetEnvironmentVariable(name));
            var parsed = value.Split(separator);
            string output = string.Empty;

            for (int i = 0; i < parsed.Length; i++)
            {
                string s = parsed[i];

                if (output.Length == 0)
                {
                    output = s;
                }
                else
                {
                    output = output + separator + s;
                }
            }

            return output;
        }

        /// <summary>
        /// Walks the list comparing lowercased names, and advances the index only when an entry
        /// stays. The first entry of a name decides what happens: if it is Replace or Host, later
        /// entries of that name are dropped; otherwise each later entry is folded into it with
        /// MergeValue and then dropped. A change is always reported, even when nothing was removed.
        /// </summary>
        private void RemoveDuplicates()
        {
            var prependMergeModes = new Dictionary<string, EnvironmentVariableEx>();
            var replaceMergeModes = new HashSet<string>();

            for (int i = 0; i < _alVariables.Count;)
            {
                EnvironmentVariableEx var = _alVariables[i];

                if (replaceMergeModes.Contains(var.Name.ToLower()))
                {
                    _alVariables.RemoveAt(i);
                }
                else if (prependMergeModes.ContainsKey(var.Name.ToLower()))
                {
                    // The kept entry's MergeValue puts its own value first for Prepend, so with a
                    // kept "a" and a later "b" the result is "a;b".
                    prependMergeModes[var.Name.ToLower()].Value = prependMergeModes[var.Name.ToLower()].MergeValue(var.Value);
                    _alVariables.RemoveAt(i);
                }
                else
                {
                    i++;
                    if (var.MergeMode == EnvironmentVariableExMergeMode.Host || var.MergeMode == EnvironmentVariableExMergeMode.Replace)
                    {
                        replaceMergeModes.Add(var.Name.ToLower());
                    }
                    else
                    {
                        prependMergeModes.Add(var.Name.ToLower(), var);
                    }
                }
            }

            _MarkChanged();
        }

        /// <summary>
        /// Runs each entry's own Normalize to drop repeated list items, then reports a change
        /// whether or not any value changed.
        /// </summary>
        private void Normalize()
        {
            foreach (EnvironmentVariableEx var in _alVariables)
            {
                var.Normalize();
            }

            _MarkChanged();
        }

        void _MarkChanged()
        {
            // A collection without a layer records no change anywhere.
            _layer?.Config.MarkChanged();
        }

        /// <summary>
        /// Appends the other collection's entry objects themselves, not copies, without checking
        /// for names already present; each Add reports a change.
        /// </summary>
        internal void Union(EnvironmentVariableExCollection vars)
        {
            foreach (var var in vars)
            {
                this.Add(var);
            }
        }

        /// <summary>
        /// Orders entries by name alone, ignoring case with ordinal rules; List.Sort is not stable,
        /// so entries with the same name may change places.
        /// </summary>
        internal void Sort()
        {
            _alVariables.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<EnvironmentVariableEx>
        {
            public int Compare(EnvironmentVariableEx x, EnvironmentVariableEx y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
    }
}
