/*
 * Holds the ordered list of extended environment variables for a Configuration, and passes every
 * edit to that configuration's MarkChanged when one was given. Load and Save map the list to
 * VariableEx elements. LoadFromRegistry instead imports the system Environment key and then the
 * user Environment key of a VirtualRegistry, removes each key it imported, and then collapses
 * repeated names with RemoveDuplicates and repeated list items with Normalize. The position of an
 * entry decides which definition of a name survives, so insertion order matters throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections;

using Braretro.Common.Config.Extensions;

namespace Braretro.Common.Config
{
    public class EnvironmentVariableExCollection : IEnumerable<EnvironmentVariableEx>, ICollection<EnvironmentVariableEx>
    {
        /// <summary>
        /// Registry paths read by LoadFromRegistry: the machine-wide environment key first, then
        /// the per-user one.
        /// </summary>
        public const string SystemKeyPath = @"@HKLM@\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        public const string UserKeyPath = @"@HKCU@\Environment";
        private Configuration _config;
        private List<EnvironmentVariableEx> _alVariables;

        public IEnumerator<EnvironmentVariableEx> GetEnumerator()
        {
            return _alVariables.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public EnvironmentVariableExCollection(Configuration config)
        {
            _config = config;
            _alVariables = new List<EnvironmentVariableEx>();
        }

        /// <summary>
        /// Each entry is rebuilt through the five-argument constructor, so the copy and the
        /// original do not share variable instances. The adds mark the new config as changed, not
        /// this one.
        /// </summary>
        public EnvironmentVariableExCollection CreateCopy(Configuration config)
        {
            EnvironmentVariableExCollection copy = new EnvironmentVariableExCollection(config);
            foreach (EnvironmentVariableEx env in this)
            {
                EnvironmentVariableEx envNew = new EnvironmentVariableEx(env.Name, env.IsolationMode, env.Value, env.MergeMode, env.MergeString);
                copy.Add(envNew);
            }
            return copy;
        }

        public EnvironmentVariableEx this[int index]
        {
            get
            {
                return _alVariables[index];
            }
            set
            {
                // The entry is replaced, and the configuration marked, only when CompareTo finds a
                // difference in any of the five fields.
                if (value.CompareTo(_alVariables[index]) != 0)
                {
                    _alVariables[index] = value;
                    this._MarkChanged();
                }
            }
        }

        public void Insert(int index, EnvironmentVariableEx item)
        {
            _alVariables.Insert(index, item);
            _MarkChanged();
        }
        public void Add(EnvironmentVariableEx item)
        {
            _alVariables.Add(item);
            _MarkChanged();
        }
        public void Clear()
        {
            // Clearing an empty list does not mark the configuration as changed.
            if( _alVariables.Count > 0 )
            {
                _alVariables.Clear();
                _MarkChanged();
            }
        }
        public bool Contains(EnvironmentVariableEx item)
        {
            return _alVariables.Contains(item);
        }
        public void CopyTo(EnvironmentVariableEx[] array, int arrayIndex)
        {
            _alVariables.CopyTo(array, arrayIndex);
        }
        public bool Remove(EnvironmentVariableEx item)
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
        public void Save(XmlTextWriter writer)
        {
            foreach (EnvironmentVariableEx env in _alVariables)
            {
                writer.WriteStartElement("VariableEx");
                writer.WriteAttributeString("name", env.Name);
                writer.WriteAttribute("isolationMode", env.IsolationMode);
                writer.WriteAttributeString("value", env.Value);
                writer.WriteAttribute("mergeMode", env.MergeMode);
                writer.WriteAttributeString("mergeString", env.MergeString);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Replaces the list from the VariableEx child elements without marking the configuration
        /// as changed. Missing mode attributes fall back to Inherit and Replace.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            _alVariables.Clear();
            if (reader.IsEmptyElement)
            {
                return;
            }

            while (reader.Read())
            {
                
                // Nodes are matched by name alone. Missing name, value or mergeString attributes
                // are stored as null.
                if (reader.Name == "VariableEx")
                {
                    EnvironmentVariableEx newVar = new EnvironmentVariableEx();
                    newVar.Name = reader.GetAttribute("name");
                    newVar.IsolationMode = reader.ReadEnumAttribute("isolationMode",EnvironmentVariableExIsolationMode.Inherit);
                    newVar.Value = reader.GetAttribute("value");
                    newVar.MergeMode = reader.ReadEnumAttribute("mergeMode", EnvironmentVariableExMergeMode.Replace);
                    newVar.MergeString = reader.GetAttribute("mergeString");
                    _alVariables.Add(newVar);
                }
                // The first end tag ends the section.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Loads an envcollection from the corresponding registry keys for system and user
        /// </summary>
        public void LoadFromRegistry(VirtualRegistry registry, HashSet<string> doNotImportUppercase)
        {
            // Each key inserts its variables from position 0, so the user entries end up in front
            // of the system entries, which are in front of anything already present. For example,
            // [sysPath] becomes [usrPath, sysPath]. RemoveDuplicates then keeps the first entry of
            // each name, so the user definition wins.
            LoadFromRegistryKey(registry, SystemKeyPath, doNotImportUppercase);
            LoadFromRegistryKey(registry, UserKeyPath, doNotImportUppercase);
            RemoveDuplicates();
            Normalize();
        }

        /// <summary>
        /// Loads an envcollection from the corresponding registry key either system or user
        /// </summary>
        public void LoadFromRegistryKey(VirtualRegistry registry, string key, HashSet<string> doNotImportUppercase)
        {
            // The index restarts at 0 on every call. This is what places each key's variables in
            // front of earlier ones while keeping their registry order.
            int index = 0;

            VirtualKeyNode evKey = registry.GetKey(key, false);
            // A key that does not exist imports nothing and is left alone.
            if (evKey == null)
            {
                return;
            }

            foreach (VirtualNode node in evKey.Items)
            {
                if (node is VirtualValueNode)
                {
                    VirtualValueNode valueNode = node as VirtualValueNode;
                    string name = valueNode.Name;
                    // Names are uppercased before the lookup, so the skip set must hold uppercase
                    // names.
                    if (doNotImportUppercase != null && doNotImportUppercase.Contains(name.ToUpper()))
                        continue;

                    bool fIsPath = string.Compare(name, "path", true) == 0;
                    bool fIsPathExt = string.Compare(name, "pathExt", true) == 0;

                    // Variable references are expanded against the current process environment
                    // before PathReplacer is applied.
                    string value = PathReplacer.ReplacePath(System.Environment.ExpandEnvironmentVariables(valueNode.ValueText));
                    if (fIsPath || fIsPathExt)
                    {
                        value = RemoveNonUnique(value, ';', name);
                    }
                    // Names are stored in lowercase, so later lookups do not depend on case. Path
                    // and PathExt get Host mode with ";". Other names get Replace mode, which
                    // ignores the "." merge string in both MergeValue and Normalize.
                    EnvironmentVariableEx newVar = new EnvironmentVariableEx(name.ToLower(), EnvironmentVariableExIsolationMode.Inherit,value, (fIsPath || fIsPathExt) ? EnvironmentVariableExMergeMode.Host : EnvironmentVariableExMergeMode.Replace, (fIsPath || fIsPathExt) ? ";" : ".");
                    Insert(index, newVar);
                    index++;
                }
            }

            // remove the key since we've imported it all into this configuration
            evKey.RemoveSelf();
        }

        string RemoveNonUnique(string value, char separator, string name)
        {
            string real = System.Environment.ExpandEnvironmentVariables(System.Environment.GetEnvironmentVariable(name));
            
            var paths = value.Split(separator);
            string output = string.Empty;
            
            for (var i = 0; i < paths.Length; i ++)
            {
                if (output.Length == 0) output = paths[i];
                else output += (separator + paths[i]);
            }
            return output;
        }

        void RemoveDuplicates()
        {
            // Walks the list with a manual index so that removing an entry does not skip the next
            // one. All names are compared in lowercase. The first Host or Replace entry of a name
            // wins, and later ones are dropped. Later entries that follow a Prepend or Append
            // entry of the same name are merged into it. For example, x (Append, "a", ";")
            // followed by x (Replace, "b") leaves one x with the value "b;a".
            Dictionary<string, EnvironmentVariableEx> hostMergeVariables = new Dictionary<string, EnvironmentVariableEx>();
            HashSet<string> hostReplaceSeen = new HashSet<string>();
            int index = 0;
            while (index < _alVariables.Count)
            {
                EnvironmentVariableEx currentVar = _alVariables[index];
                if (hostReplaceSeen.Contains(currentVar.Name.ToLower()))
                {
                    // already seen this env var with a host replace directive, so remove it
                    _alVariables.RemoveAt(index);
                    continue;
                }
                else if (hostMergeVariables.ContainsKey(currentVar.Name.ToLower()))
                {
                    // already seen this env var with a merge directive, so merge this environment var into the previous one and delete this one
                    EnvironmentVariableEx previousVar = hostMergeVariables[currentVar.Name.ToLower()];
                    previousVar.Value = previousVar.MergeValue(currentVar.Value);
                    _alVariables.RemoveAt(index);
                    continue;
                }

                // The index advances only when the entry is kept. Only kept entries are recorded
                // as the first of their name.
                index++;

                if (currentVar.MergeMode == EnvironmentVariableExMergeMode.Host || currentVar.MergeMode == EnvironmentVariableExMergeMode.Replace)
                {
                    // this env var replaces any later definition, so store it in the set
                    hostReplaceSeen.Add(currentVar.Name.ToLower());
                }
                else
                {
                    // this env var merges with later definitions, so store it in the map
                    hostMergeVariables.Add(currentVar.Name.ToLower(), currentVar);
                }
            }
            // The configuration is marked even if nothing was removed.
            _MarkChanged();
        }

        void Normalize()
        {
            // iterate through all items, and check for empty and duplicate paths. Remove empty and duplicate items.
            foreach (EnvironmentVariableEx env in _alVariables)
            {
                // Each variable de-duplicates its own list items. Replace entries are left
                // unchanged.
                env.Normalize();
            }
            _MarkChanged();
        }

        void _MarkChanged()
        {
            // A collection created without a Configuration keeps no change record.
            if (_config != null)
                _config.MarkChanged();
        }

        internal void Union(EnvironmentVariableExCollection vars)
        {
            // Adds the given collection's own instances rather than copies, so edits to an entry
            // show up in both collections.
            foreach (EnvironmentVariableEx env in vars)
            {
                Add(env);
            }
        }

        private class SortComparer : IComparer<EnvironmentVariableEx>
        {
            public int Compare(EnvironmentVariableEx x, EnvironmentVariableEx y)
            {
                // Orders entries by name using an ordinal, case-insensitive comparison. Sort does
                // not mark the configuration as changed.
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
        internal void Sort()
        {
            _alVariables.Sort(new SortComparer());
        }
    }
}
