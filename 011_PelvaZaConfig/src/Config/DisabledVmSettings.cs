/*
 * Keeps the list of VM setting names that are marked disabled and reads and writes them as one XML
 * section of the configuration. Adding or clearing entries sets this handler's changed flag and
 * also marks the owning configuration changed, while loading and sorting do neither. Save writes
 * the list in its current order, so Sort should run before Save when an ordered output is wanted.
 */
namespace PelvaZa.Config.Config
{
    public class DisabledVmSettings : IConfigHandler
    {
        private const string c_sDisabledVmSettingName = "DisabledVmSetting";
        private const string c_sNameAttribute = "name";

        public class DisabledVmSetting
        {
            private readonly string _sName;

            public string Name
            {
                get { return _sName; }
            }

            public DisabledVmSetting(string sName)
            {
                // A setting always has a non-empty name, so a null or "" name throws here.
                if (string.IsNullOrEmpty(sName))
                    throw new System.ArgumentException("Must specify VM setting name", nameof(sName));

                _sName = sName;
            }

            protected bool Equals(DisabledVmSetting other)
            {
                // Names compare ordinally and case-sensitively, so "Foo" and "foo" are distinct
                // entries; GetHashCode agrees with this.
                return string.Equals(_sName, other._sName);
            }

            public override bool Equals(object obj)
            {
                DisabledVmSetting other = obj as DisabledVmSetting;
                return other != null && Equals(other);
            }

            public override int GetHashCode()
            {
                return _sName != null ? _sName.GetHashCode() : 0;
            }
        }

        Configuration _config;
        System.Collections.Generic.List<DisabledVmSetting> _aList;

        public System.Collections.ObjectModel.ReadOnlyCollection<DisabledVmSetting> List
        {
            get { return _aList.AsReadOnly(); }
        }

        private bool _fChanged;

        public DisabledVmSettings(Configuration config)
        {
            _config = config;
            _aList = new System.Collections.Generic.List<DisabledVmSetting>();
            _fChanged = false;
        }

        public void Clear()
        {
            _aList.Clear();
            _MarkChanged();
        }

        public void AddDisabledVmSetting(DisabledVmSetting disabledVmSetting)
        {
            // Contains uses the name equality above, so adding an existing name does nothing and
            // leaves the changed flags untouched.
            if (_aList.Contains(disabledVmSetting))
                return;

            _aList.Add(disabledVmSetting);
            _MarkChanged();
        }

        private void _MarkChanged()
        {
            _fChanged = true;
            _config.MarkChanged();
        }

        internal void Sort()
        {
            // Ordinal order puts "B" before "a"; reordering does not mark anything changed.
            _aList.Sort(new SortComparer());
        }

        class SortComparer : System.Collections.Generic.IComparer<DisabledVmSetting>
        {
            public int Compare(DisabledVmSetting x, DisabledVmSetting y)
            {
                return string.CompareOrdinal(x.Name, y.Name);
            }
        }

        #region IConfigHandler

        public string Name
        {
            // Gives "DisabledVmSettings", the section's element name.
            get { return c_sDisabledVmSettingName + 's'; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        public void Save(System.Xml.XmlTextWriter writer)
        {
            foreach (DisabledVmSetting disabledVmSetting in _aList)
            {
                // Each entry becomes a contentless element holding only its name attribute.
                writer.WriteStartElement(c_sDisabledVmSettingName);
                writer.WriteAttributeString(c_sNameAttribute, disabledVmSetting.Name);
                writer.WriteEndElement();
            }
        }

        public void Load(System.Xml.XmlTextReader reader)
        {
            // A self-closed section has no children and no end element, so reading on would
            // consume the next section.
            if (reader.IsEmptyElement)
            {
                return;
            }

            while (reader.Read())
            {
                if (reader.Name == c_sDisabledVmSettingName)
                {
                    string sName = reader.GetAttribute(c_sNameAttribute);
                    // Adds without the duplicate check or change marking; a missing name attribute
                    // makes the constructor throw.
                    _aList.Add(new DisabledVmSetting(sName));
                }
                // Entries are written as empty elements, so the first end element reached is
                // normally the section's own.
                if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion
    }
}
