/*
 * Holds the Java launch settings of a package (startup kind, startup target, class path, options
 * and runtime package) and reads and writes them as XML. The owning Packages object is told about
 * changes. Each setter compares the new value with the current one and calls the parent's
 * MarkChanged only when they differ. Save writes a Runtime element and a Settings element. Load
 * reads those elements back into the fields directly, so a load never marks the parent as changed.
 */
using System;
using System.Xml;

namespace PelvaZa.Config
{
    public class Java
    {
        /// <summary>
        /// Receives MarkChanged whenever a setter alters a value. A null parent makes any
        /// value-changing setter throw.
        /// </summary>
        private Packages _parent;

        public Java(Packages parent)
        {
            this._parent = parent;
            // The startup kind defaults to Class. The string fields and the runtime start as null.
            this._startFileType = JavaStartupType.Class;
        }

        public JavaStartupType StartFileType
        {
            get => this._startFileType;
            set
            {
                // The parent is flagged before the assignment. Assigning the value already held
                // leaves the parent untouched.
                if (_startFileType != value) this._parent.MarkChanged();
                this._startFileType = value;
            }
        }

        public string Startup
        {
            get => this._sStartup;
            set
            {
                if (_sStartup != value) this._parent.MarkChanged();
                this._sStartup = value;
            }
        }

        public string ClassPath
        {
            get => this._sClassPath;
            set
            {
                if (_sClassPath != value) this._parent.MarkChanged();
                this._sClassPath = value;
            }
        }

        public string Options
        {
            get => this._sOptions;
            set
            {
                if (_sOptions != value) this._parent.MarkChanged();
                this._sOptions = value;
            }
        }

        public PackageDescription Runtime
        {
            get => this._runtime;
            set
            {
                // This is a reference comparison, so a different instance that describes the same
                // package still marks the parent as changed.
                if (!ReferenceEquals(_runtime, value)) this._parent.MarkChanged();
                this._runtime = value;
            }
        }

        public void Save(XmlTextWriter writer)
        {
            // Nothing is written, not even the Settings element, unless a runtime with a non-null
            // version is set. Without a runtime, the startup, class path and options are not
            // persisted.
            if (_runtime != null && _runtime.Version != null)
            {
                writer.WriteStartElement("Runtime");
                writer.WriteAttributeString("name", _runtime.Name);
                writer.WriteAttributeString("platform", _runtime.Platform.ToString());
                writer.WriteAttributeString("version", _runtime.Version);
                writer.WriteEndElement();

                writer.WriteStartElement("Settings");
                writer.WriteAttributeString("startupType", _startFileType.ToString());
                writer.WriteAttributeString("startup", _sStartup);
                writer.WriteAttributeString("classpath", _sClassPath);
                writer.WriteAttributeString("options", _sOptions);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // A self-closing element has no children, so the fields keep their current values.
            if (!(reader.IsEmptyElement))
            {
                while (reader.Read())
                {
                    // The loop stops at the first end tag it meets. Runtime and Settings are
                    // written by Save as self-closing elements, so that end tag is the enclosing
                    // element's.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Runtime")
                        {
                            string sName = reader.GetAttribute("name");
                            // Parsing ignores case. A missing or unknown platform attribute makes
                            // Enum.Parse throw.
                            PackagePlatform platform = (PackagePlatform)Enum.Parse(typeof(PackagePlatform), reader.GetAttribute("platform"), true);
                            string sVersion = reader.GetAttribute("version");

                            // The runtime is obtained from the static lookup rather than built
                            // here. Fields are assigned directly, so loading does not call
                            // MarkChanged.
                            _runtime = PackageDescription.GetPackageDescription(sName, platform, sVersion);
                        }
                        else if (reader.Name == "Settings")
                        {
                            string sStartupType = reader.GetAttribute("startupType");
                            _sClassPath = reader.GetAttribute("classpath");
                            _sOptions = reader.GetAttribute("options");
                            _sStartup = reader.GetAttribute("startup");
                            // The startup kind is parsed after the three strings are assigned. A
                            // bad startupType therefore throws after the strings have already been
                            // overwritten.
                            _startFileType = (JavaStartupType)Enum.Parse(typeof(JavaStartupType), sStartupType, true);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
        }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public enum JavaStartupType
        {
            Class,
            JAR
        }

        private JavaStartupType _startFileType;
        private string _sStartup;
        private string _sClassPath;
        private string _sOptions;
        private PackageDescription _runtime;
    }
}
