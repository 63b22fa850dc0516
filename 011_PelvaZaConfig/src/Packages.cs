/*
 * Keeps the program's package list, a Java settings object and a flag for trimming the .NET
 * runtime, and writes and reads them as XML through the config handler interface. Save writes the
 * trimDotNet attribute onto the element the caller has opened, then one Java child and one Package
 * child per entry. Load reads that same shape back until the closing tag. Add, Remove, MarkChanged
 * and a real TrimDotNet change set the changed flag, which only ResetChanged clears.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections.Generic;

namespace PelvaZa.Config {
	public class Packages : IConfigHandler
	{
        private Configuration _config = null;
        private List<PackageDescription> _packages = null;
		private Java _java = null;
        /// <summary>
        /// Set to true in the constructor, so a loaded element with no trimDotNet attribute keeps
        /// that value.
        /// </summary>
        private bool _fTrimDotNet = false;

        private bool _fChanged = false;

        public List<PackageDescription> AllPackages
        {
            get { return _packages; }
        }

        /// <summary>
        /// The runtime package is the first entry whose Type is DotNetRuntime. The setter removes
        /// that entry and appends the new one at the end of the list, and a null value only removes
        /// it. Assigning leaves the changed flag as it was.
        /// </summary>
        public PackageDescription Clr
        {
            get
            {
                foreach (PackageDescription package in _packages)
                {
                    if (package.Type == PackageType.DotNetRuntime)
                        return package;
                }
                return null;
            }
            set
            {
                PackageDescription oldClr = Clr;
                if (value != oldClr)
                {
                    _packages.Remove(oldClr);
                    if (value != null)
                        _packages.Add(value);
                }
            }
        }
        /// <summary>
        /// Found by the exact, case-sensitive package name MSSql rather than by type; set works
        /// like the Clr setter.
        /// </summary>
        public PackageDescription Sql
        {
            get
            {
                foreach (PackageDescription package in _packages)
                {
                    if (package.Name == "MSSql")
                        return package;
                }
                return null;
            }
            set
            {
                PackageDescription oldSql = Sql;
                if (value != oldSql)
                {
                    _packages.Remove(oldSql);
                    if (value != null)
                        _packages.Add(value);
                }
            }
        }
		
        public Java Java
        {
            get
            {
                return _java;
            }
        }

        public bool TrimDotNet
        {
            get
            {
                return _fTrimDotNet;
            }
            set
            {
                if (value != _fTrimDotNet)
                {
                    _fTrimDotNet = value;
                    MarkChanged();
                }
            }
        }


        public Packages(Configuration config)
        {
            _config = config;
            _fTrimDotNet = true;
            _packages = new List<PackageDescription>();
			
            _java = new Java(this);
        }

        /// <summary>
        /// Returns a new list, so callers may change it freely; the Java runtime, when set, is
        /// appended last without being stored in the package list.
        /// </summary>
        public List<PackageDescription> GetAllPackageDescriptions()
        {
            List<PackageDescription> packages = new List<PackageDescription>();

            packages.AddRange(_packages);

            if (_java != null && _java.Runtime != null)
                packages.Add(_java.Runtime);

            return packages;
        }

        public void Add(PackageDescription pkg)
        {
            _packages.Add(pkg);
            _fChanged = true;
        }

        public void Remove(PackageDescription pkg)
        {
            _packages.Remove(pkg);
            _fChanged = true;
        }

        public bool Contains(PackageDescription pkg)
        {
            return _packages.Contains(pkg);
        }

        /// <summary>
        /// Unlike Add and Remove, clearing leaves the changed flag as it was.
        /// </summary>
        public void Clear()
        {
            _packages.Clear();
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "Packages"; }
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
            // Attributes must be written before any child element, so trimDotNet goes first;
            // bool.ToString writes True or False, which bool.Parse in Load reads back.
            writer.WriteAttributeString("trimDotNet", _fTrimDotNet.ToString());

            writer.WriteStartElement("Java");
            _java.Save(writer);
            writer.WriteEndElement();
			
            foreach (PackageDescription pkg in _packages)
            {
                writer.WriteStartElement("Package");
                writer.WriteAttributeString("name", pkg.Name);
                writer.WriteAttributeString("platform", pkg.Platform.ToString());
                writer.WriteAttributeString("version", pkg.Version);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // An empty element has no end tag, so returning here keeps the loop below from reading
            // past this handler's element.
            if (reader.IsEmptyElement)
                return;

            string value = reader.GetAttribute("trimDotNet");
            if (!string.IsNullOrEmpty(value))
                _fTrimDotNet = bool.Parse(value);

            // Existing entries are kept. Each Package element is appended through Add, so loading
            // at least one package sets Changed.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Package")
                    {
                        string name = reader.GetAttribute("name");
                        // The platform is matched case-insensitively; a missing or unknown
                        // platform attribute makes Enum.Parse throw and stops the load.
                        PackagePlatform platform = (PackagePlatform)Enum.Parse(typeof(PackagePlatform), reader.GetAttribute("platform"), true);
                        string version = reader.GetAttribute("version");

                        Add(PackageDescription.GetPackageDescription(name, platform, version));
                    }
                    else if (reader.Name == "Java")
                    {
                        _java.Load(reader);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                    break;
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }
		

		#endregion
    }
}
