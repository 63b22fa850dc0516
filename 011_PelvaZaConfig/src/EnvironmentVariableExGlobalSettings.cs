using System.Xml;
using PelvaZa.Config.Extensions;
using Xenocode.Client.Attributes;

namespace PelvaZa.Config
{
    /// <summary>
    /// Holds the layer-wide default isolation mode for environment variables, and tracks its own
    /// changed flag.
    /// </summary>
    public class EnvironmentVariableExGlobalSettings : IConfigHandler
    {
        public const string XmlName = "EnvironmentVariableExGlobalSettings";

        public static int XmlReadVersion => 1;

        private const string c_IsolationModeAttribute = "isolationMode";
        
        // member variables
        private EnvironmentVariableExIsolationMode _isolationMode;

        private bool _fChanged;

        /// <summary>
        /// Initializes a new instance of the EnvironmentVariableExGlobalSettings class.
        /// </summary>
        public EnvironmentVariableExGlobalSettings()
        {
            // WriteCopy is the default, both here and when the attribute is missing on load.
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
                    MarkChanged();
                }
            }
        }

        // IConfigHandler Properties

        /// <summary>
        /// Returns the xml name of this class
        /// </summary>
        public string Name
        {
            get { return XmlName; }
        }

        /// <summary>
        /// Returns true if a value has changed
        /// </summary>
        public bool Changed
        {
            get { return _fChanged; }
        }

        public void MarkChanged()
        {
            _fChanged = true;
        }

        // IConfigHandler Methods

        /// <summary>
        /// Saves a value
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // Written as an attribute, so the caller must already have opened the element.
            writer.WriteAttribute(c_IsolationModeAttribute, _isolationMode);
        }

        /// <summary>
        /// Loads a value
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Loading sets the field directly and leaves the changed flag as it is.
            _isolationMode = reader.ReadEnumAttribute(c_IsolationModeAttribute, EnvironmentVariableExIsolationMode.WriteCopy);

            // reader forward compatibility
            using (XmlReader sub = reader.ReadSubtree())
            {
                do { } while (sub.Read());
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }
    }
}
