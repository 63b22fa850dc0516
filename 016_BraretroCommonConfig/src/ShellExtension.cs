using System;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
  /// <summary>
    /// This object stores the properties and values for an individual shell extension. There are
    /// two different kinds this object supports, and both are exported to .xml the same way (as a node
    /// called "ShellExtension").
    /// 
    /// You can either create a context menu item with CreateContextMenuItem() or a handler with CreateContextMenuHandler().  A menu
    /// item stores a description, a command and an icon path.  A handler stores the IID and DLL path of a shell extension
    /// handler, plus any additional files it needs.
    /// </summary>
    public class ShellExtension : IComparable<ShellExtension>
    {
        #region Xml serialization/deserialization consts

        public const string XmlName = "ShellExtension";
        
        const string c_DescriptionAttribute = "description";
        const string c_CommandAttribute = "command";
        const string c_IconPathAttribute = "iconPath";

        const string c_IIDAttribute = "iid";
        const string c_DllPathAttribute = "dllPath";
        const string c_AdditionalFilesAttribute = "additionalFiles";

        #endregion

        private readonly Configuration _config;
        private string _iid;
        private string _dllPath;
        List<string> _additionalFiles;
        private string _desc;
        private string _command;
        private string _icon;

        #region Public properties

        public Configuration Config
        {
            get { return _config; }
        }

        public string IID
        {
            get { return _iid; }
            set
            {
                if (value != _iid)
                {
                    // The configuration is marked before the value is assigned. There is no local
                    // flag, so edits show only on the Configuration.
                    _config.MarkChanged();
                    _iid = value;
                }
            }
        }

        public string DllPath
        {
            get { return _dllPath; }
            set
            {
                if (value != _dllPath)
                {
                    _config.MarkChanged();
                    _dllPath = value;
                }
            }
        }

        public List<string> AdditionalFiles
        {
            get { return _additionalFiles; }
            set
            {
                // This is a reference comparison. Editing the returned list in place does not mark
                // anything changed; only assigning a different list does.
                if (value != _additionalFiles)
                {
                    _config.MarkChanged();
                    _additionalFiles = value;
                }
            }
        }

        public string Description
        {
            get { return _desc; }
            set
            {
                if (value != _desc)
                {
                    _config.MarkChanged();
                    _desc = value;
                }
            }
        }

        public string Command
        {
            get { return _command; }
            set
            {
                if (value != _command)
                {
                    _config.MarkChanged();
                    _command = value;
                }
            }
        }

        public string IconPath
        {
            get { return _icon; }
            set
            {
                if (value != _icon)
                {
                    _config.MarkChanged();
                    _icon = value;
                }
            }
        }

        #endregion

        #region Constructors

    internal ShellExtension(Configuration config)
        {
            _config = config;
            // The list is created here, so it is non-null after construction. Public creation goes
            // through the factories or CreateCopy.
            _additionalFiles = new List<string>();
        }

        /// <summary>
        /// Creates a ShellExtension object that is a specific context menu command (e.g. Run).
        /// The caller must provide the description (text that shows up in the context menu, like "Run"),
        /// the command that will be run, and an icon that will show alongside the description
        /// in the context menu.
        /// </summary>
        public static ShellExtension CreateContextMenuItem(Configuration config, string description, string command, string iconPath)
        {
            // The initializer runs the setters, so creating an item marks the configuration
            // changed whenever a value differs from null.
            return new ShellExtension(config)
                       {
                           Description = description,
                           Command = command,
                           IconPath = iconPath
                       };
        }

        /// <summary>
        /// Creates a ShellExtension object that is a shell extension handler (a callback DLL that will
        /// be called when the user right clicks a file in Windows Explorer).
        /// </summary>
        public static ShellExtension CreateContextMenuHandler(Configuration config, string iid, string dllPath, IEnumerable<string> additionalFiles)
        {
            var toReturn = new ShellExtension(config);
            toReturn.IID = iid;
            toReturn.DllPath = dllPath;

            // Null means there are no additional files.
            if (additionalFiles != null)
            {
                toReturn.AdditionalFiles.AddRange(additionalFiles);
            }

            return toReturn;
        }

        /// <summary>
        /// Makes a copy of this object for the given configuration.
        /// </summary>
        public virtual ShellExtension CreateCopy(Configuration config)
        {
            // The files are copied into the copy's own list, so the two objects never share it.
            // The setters mark the target configuration as changed.
            var copy = new ShellExtension(config);
            foreach (string s in this.AdditionalFiles)
            {
                copy.AdditionalFiles.Add(s);
            }

            copy.DllPath = this.DllPath;
            copy.IID = this.IID;
            copy.Description = this.Description;
            copy.Command = this.Command;
            copy.IconPath = this.IconPath;

            return copy;
        }

        #endregion

        #region Load/Save to Xml

        /// <summary>
        /// Load this object from Xml.  Below is an example of an XML node being passed in
        /// a reader.
        /// 
        /// <ShellExtension description="Run" command="Command_{9F0011B1-FB33-425e-A95E-A7B2E65947FA}" iconPath="[{ProgramFilesCommon}]\Example\AppRunner\app.exe,0" />
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Fields are assigned directly, so loading never marks anything changed. A missing
            // attribute becomes null.
            _dllPath = reader.GetAttribute(c_DllPathAttribute);
            _iid = reader.GetAttribute(c_IIDAttribute);
            string additionalFiles = reader.GetAttribute(c_AdditionalFilesAttribute);
            if (!String.IsNullOrEmpty(additionalFiles))
            {
                // Files are appended, not replaced. The ';' split keeps empty segments, so
                // "a.dll;;b.dll" yields three entries, one of them empty.
                _additionalFiles.AddRange(additionalFiles.Split(';'));
            }

            _desc = reader.GetAttribute(c_DescriptionAttribute);
            _command = reader.GetAttribute(c_CommandAttribute);
            _icon = reader.GetAttribute(c_IconPathAttribute);
        }

        /// <summary>
        /// Save this object to an XML node.  The caller passes in a writer that is
        /// assumed to already have been advanced to the correct place in the XML document.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // Unlike Scripts, this writes the whole element. Empty values are left out and load
            // back as null.
            writer.WriteStartElement(ShellExtension.XmlName);
            if (!string.IsNullOrEmpty(_dllPath))
                writer.WriteAttributeString(c_DllPathAttribute, _dllPath);

            if (!string.IsNullOrEmpty(_iid))
                writer.WriteAttributeString(c_IIDAttribute, _iid);

            if (_additionalFiles.Count > 0)
            {
                // Joined with ';' to match the split in Load, so a file name must not contain ';'.
                var tempVal = string.Join(";", _additionalFiles.ToArray());
                writer.WriteAttributeString(c_AdditionalFilesAttribute, tempVal);
            }
            
            if (!string.IsNullOrEmpty(_desc))
                writer.WriteAttributeString(c_DescriptionAttribute, _desc);

            if (!string.IsNullOrEmpty(_command))
                writer.WriteAttributeString(c_CommandAttribute, _command);

            if (!string.IsNullOrEmpty(_icon))
                writer.WriteAttributeString(c_IconPathAttribute, _icon);
            
            writer.WriteEndElement();
        }

        #endregion

        #region IComparable<ShellExtension> Members

        /// <summary>
        /// Orders by iid, then dllPath, then the number of additional files, then the files
        /// pairwise, then description, command and icon. string.Compare is culture-sensitive and
        /// sorts null before any string.
        /// </summary>
        public int CompareTo(ShellExtension other)
        {
            int returnVal = string.Compare(_iid, other._iid);
            if (returnVal != 0)
                return returnVal;

            returnVal = string.Compare(_dllPath, other._dllPath);
            if (returnVal != 0)
                return returnVal;

            if (_additionalFiles.Count < other._additionalFiles.Count)
                return -1;

            if (_additionalFiles.Count > other._additionalFiles.Count)
                return 1;

            for(int i =0; i < _additionalFiles.Count; i++)
            {
                returnVal = _additionalFiles[i].CompareTo(other._additionalFiles[i]);
                if (returnVal != 0)
                    return returnVal;
            }

            returnVal = string.Compare(_desc, other._desc);
            if (returnVal != 0)
                return returnVal;

            returnVal = string.Compare(_command, other._command);
            if (returnVal != 0)
                return returnVal;

            returnVal = string.Compare(_icon, other._icon);
            if (returnVal != 0)
                return returnVal;

            return 0;
        }

        #endregion
    }
}
