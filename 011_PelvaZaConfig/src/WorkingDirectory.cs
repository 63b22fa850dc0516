/*
 * Holds how a configuration chooses its working directory, as one of three options plus a specific
 * directory path. It saves and loads both values as attributes of the current XML element through
 * IConfigHandler. The property setters set the changed flag only when the value differs, and
 * MarkChanged sets it directly.
 */
using Xenocode.Client.Attributes;
using System.Xml;

namespace PelvaZa.Config
{
    public class WorkingDirectory : IConfigHandler
    {
        [RenameSymbol(false)]
        public enum Option
        {
            StartupFileDirectory,
            CurrentDirectory,
            SpecificDirectory,
        }

        /// <summary>
        /// New instances start with the StartupFileDirectory option and this value as the specific
        /// directory.
        /// </summary>
        private static string DefaultWorkingDir = "@APPDIR@";

        private Configuration _config;
        private Option _option;
        private string _sSpecifiedDirectory;

        private bool _fChanged;

        public static int XmlReadVersion
        {
            get { return 1; }
        }

        public void MarkChanged()
        {
            _fChanged = true;
        }

        public WorkingDirectory(Configuration config)
        {
            _config = config;
            _option = Option.StartupFileDirectory;
            _sSpecifiedDirectory = DefaultWorkingDir;
        }

        public Option DirectoryOption
        {
            get { return _option; }
            set
            {
                // Assigning the current option again leaves the changed flag untouched.
                if (_option != value)
                {
                    _option = value;
                    _fChanged = true;
                }
            }
        }

        public string SpecificDirectory
        {
            get { return _sSpecifiedDirectory; }
            set
            {
                if (value != _sSpecifiedDirectory)
                {
                    _sSpecifiedDirectory = value;
                    _fChanged = true;
                }
            }
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "WorkingDirectory"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        public void Save(XmlTextWriter writer)
        {
            // Both values go onto the element the writer has open, and no child elements are
            // written.
            writer.WriteAttributeString("option", _option.ToString());
            writer.WriteAttributeString("specifiedDirectory", _sSpecifiedDirectory);
        }

        public void Load(XmlTextReader reader)
        {
            // A missing option attribute keeps the current option, while a missing or empty
            // specifiedDirectory becomes an empty string rather than the default. Load does not
            // set the changed flag.
            string sOption = reader.GetAttribute("option");
            if (!string.IsNullOrEmpty(sOption))
            {
                // Option names match with case ignored, and an unknown name throws.
                _option = (Option)System.Enum.Parse(typeof(Option), sOption, true);
            }

            string sSpecifiedPath = reader.GetAttribute("specifiedDirectory");
            if (string.IsNullOrEmpty(sSpecifiedPath))
            {
                _sSpecifiedDirectory = string.Empty;
            }
            else
            {
                _sSpecifiedDirectory = sSpecifiedPath;
            }

            // Reading through the subtree skips any child content and leaves the caller's reader
            // on this element's end node.
            using (XmlReader subtreereader = reader.ReadSubtree())
            {
                while (subtreereader.Read())
                {
                    // no-op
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
