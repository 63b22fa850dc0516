/*
 * Holds the Java runtime settings of a package configuration: the startup file and its kind, the
 * class path, the options and the runtime package. Each property setter tells the owning Packages
 * through MarkChanged when a value really changes. Save writes a Runtime element and a Settings
 * element, and Load reads those two elements back until the enclosing end element. Load assigns
 * the fields directly, so reading a configuration does not flag it as changed.
 */
using System;
using System.Xml;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Configuration for java runtime containing the search paths and packages
    /// </summary>
    public class Java
    {
        /// <summary>
        /// Must not be null, since every setter calls MarkChanged on it when the new value differs.
        /// </summary>
        private Packages _parent;

        private JavaStartupType _startFileType;

        private string _sStartup;
        private string _sClassPath;
        private string _sOptions;

        private PackageDescription _runtime;

        [RenameSymbol(false)]
        public enum JavaStartupType
        {
            Class = 0,
            JAR = 1,
        }

        public Java(Packages parent)
        {
            _parent = parent;
            // New instances start with a class file as the startup type until Load or the setter
            // replaces it.
            _startFileType = JavaStartupType.Class;
        }

        /// <summary>
        /// Gets or sets the type of the startup file
        /// </summary>
        public JavaStartupType StartFileType
        {
            get
            {
                return _startFileType;
            }
            set
            {
                // Assigning the same value again leaves the parent unmarked; only a real change
                // flags it.
                if (_startFileType != value)
                    _parent.MarkChanged();
                _startFileType = value;
            }
        }

        public string Startup
        {
            get
            {
                return _sStartup;
            }
            set
            {
                if (_sStartup != value)
                    _parent.MarkChanged();
                _sStartup = value;
            }
        }

        public string ClassPath
        {
            get
            {
                return _sClassPath;
            }
            set
            {
                if (_sClassPath != value)
                    _parent.MarkChanged();
                _sClassPath = value;
            }
        }

        public string Options
        {
            get
            {
                return _sOptions;
            }
            set
            {
                if (_sOptions != value)
                    _parent.MarkChanged();
                _sOptions = value;
            }
        }

        public PackageDescription Runtime
        {
            get
            {
                return _runtime;
            }
            set
            {
                if (_runtime != value)
                    _parent.MarkChanged();
                _runtime = value;
            }
        }


        public void Save(XmlTextWriter writer)
        {
            // When no runtime or no runtime version is set, nothing is written, Settings included,
            // so a later Load keeps the defaults.
            if ((Runtime != null) && (Runtime.Version != null))
            {
                writer.WriteStartElement("Runtime");
                writer.WriteAttributeString("name", Runtime.Name);
                // Enum names are written here and parsed back case-insensitively by Load.
                writer.WriteAttributeString("platform", Runtime.Platform.ToString());
                writer.WriteAttributeString("version", Runtime.Version);
                writer.WriteEndElement();

                writer.WriteStartElement("Settings");
                // Writes the enum name, such as "JAR", which Load turns back into the value.
                writer.WriteAttributeString("startupType", _startFileType.ToString());
                writer.WriteAttributeString("startup", _sStartup);
                writer.WriteAttributeString("classpath", _sClassPath);
                writer.WriteAttributeString("options", _sOptions);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // A self-closing element has no children, and reading on would consume the nodes that
            // follow it.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Runtime")
                        {
                            string packageName = reader.GetAttribute("name");
                            // Enum.Parse throws if the platform attribute is missing or names no
                            // PackagePlatform value.
                            PackagePlatform platform = (PackagePlatform)Enum.Parse(typeof(PackagePlatform), reader.GetAttribute("platform"), true);
                            string version = reader.GetAttribute("version");

                            _runtime = PackageDescription.GetPackageDescription(packageName, platform, version);
                        }
                        else if (reader.Name == "Settings")
                        {
                            string subsystem = reader.GetAttribute("subsystem");
                            string startType = reader.GetAttribute("startupType");
                            _sClassPath = reader.GetAttribute("classpath");
                            _sOptions = reader.GetAttribute("options");
                            _sStartup = reader.GetAttribute("startup");
                            // A missing startupType attribute makes Enum.Parse throw, so the other
                            // fields may already be set when it fails.
                            _startFileType = (JavaStartupType)Enum.Parse(typeof(JavaStartupType), startType, true);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // Runtime and Settings are written without children, so the first end
                        // element reached belongs to the enclosing element.
                        break;
                    }
                }
            }
        }
    }

}
