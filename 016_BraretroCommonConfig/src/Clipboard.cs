/*
 * Holds the package's clipboard isolation mode and persists it as the isolationMode attribute of
 * the Clipboard config element. Load sets the field directly, so reading a config does not raise
 * the changed flag, while the IsolationMode setter raises it only when the value actually differs.
 */
using System.Xml;
using Braretro.Common.Config;
using Braretro.Common.Config.Extensions;
using Braretro.Common.Utility;


namespace Braretro.Common.Config
{
    /// <summary>
    /// Values written by Clipboard.Save and read back by Load; Merge is the default in both the
    /// constructor and Load.
    /// </summary>
    public enum ClipboardIsolationMode
    {
        Merge,
        Full,
        None
    }

    /// <summary>
    /// Represents the package-level options for the Clipboard.
    /// </summary>
    public class Clipboard : IConfigHandler
    {
        public const string XmlName = "Clipboard";

        private const string c_IsolationModeAttribute = "isolationMode";
        private ClipboardIsolationMode _isolationMode;
        private bool _fChanged;

        /// <summary>
        /// Constructor
        /// </summary>
        public Clipboard()
        {
            // Default is enabled, so clipboard can be virtualized out-of-the-box
            _isolationMode = ClipboardIsolationMode.Merge;
        }

        public ClipboardIsolationMode IsolationMode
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

        #region IConfigHandler Members

        public string Name
        {
            get
            {
                return XmlName;
            }
        }

        public bool Changed
        {
            get
            {
                return _fChanged;
            }
        }

        /// <summary>
        /// Only this handler's own flag is set; ResetChanged clears it again.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }

        public void Save(XmlTextWriter writer)
        {
            // The mode is always written, including when it is the default.
            writer.WriteAttribute(c_IsolationModeAttribute, _isolationMode);
        }

        public void Load(XmlTextReader reader)
        {
            // Merge is passed as the fallback for this attribute, and the changed flag is left as
            // it was.
            _isolationMode = reader.ReadEnumAttribute(c_IsolationModeAttribute, ClipboardIsolationMode.Merge);
        }

        /// <summary>
        /// Clears the changed-since-last-save flag
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }
}
