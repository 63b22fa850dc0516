/*
 * Holds one setting, the default isolation mode for extended environment variables, stored as a
 * single attribute on the element of the section named by XmlName. The setter sets the changed
 * flag only when the value really changes. Load sets the field directly, so loading does not count
 * as a change.
 */
using System.Xml;
using Braretro.Common.Config.Extensions;

namespace Braretro.Common.Config
{
    public class EnvironmentVariableExGlobalSettings : IConfigHandler
    {
        public const string XmlName = "EnvironmentVariableExGlobalSettings";

        private const string c_IsolationModeAttribute = "isolationMode";

        private EnvironmentVariableExIsolationMode _isolationMode;
        private bool _fChanged;

        public EnvironmentVariableExGlobalSettings()
        {
            // WriteCopy is the default both for a new object and for a Load that finds no
            // attribute.
            _isolationMode = EnvironmentVariableExIsolationMode.WriteCopy;
        }

        public EnvironmentVariableExIsolationMode IsolationMode
        {
            get { return _isolationMode; }
            set
            {
                if (value != _isolationMode)
                {
                    _isolationMode = value;
                    this.MarkChanged();
                }
            }
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return XmlName; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        public void MarkChanged()
        {
            _fChanged = true;
        }

        public void Save(XmlTextWriter writer)
        {
            // Writes only an attribute, so the caller must already have opened the section
            // element.
            writer.WriteAttribute(c_IsolationModeAttribute, _isolationMode);
        }

        public void Load(System.Xml.XmlTextReader reader)
        {
            // Reads the attribute from the element the reader is on. A missing attribute gives
            // WriteCopy.
            _isolationMode = reader.ReadEnumAttribute(c_IsolationModeAttribute, EnvironmentVariableExIsolationMode.WriteCopy);

        }

        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }
}
