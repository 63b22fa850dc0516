/*
 * Keeps the configured list of package descriptions alongside a Java object, finds the .NET
 * runtime package and the package named "MSSql" in that list, and saves and loads the whole set as
 * XML. Add, Remove, TrimDotNet and MarkChanged set a changed flag that ResetChanged clears. Save
 * writes the trimDotNet attribute, then one Java element, then one Package element per entry. Load
 * reads that shape back and appends to whatever the list already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Braretro.Common.Config
{
    public class Packages : IConfigHandler
    {

		#region Construction
		Configuration _config;
		public Packages(Configuration config)
        {
			_config = config;
			_fTrimDotNet = true;
			_packages = new List<PackageDescription>();
			_java = new Java(this);
		}
		#endregion
 
		#region Public properties
		List<PackageDescription> _packages;
		Java _java;

		//This method returns all of the package descriptions, including the Java runtime
		//package.  It returns a completely flattened list.
		public List<PackageDescription> GetAllPackageDescriptions()
		{
			// Returns a new list, so callers can change it without touching _packages. The Java
			// runtime goes last, and only when both Java and its Runtime are non-null.
			var all = new List<PackageDescription>();
			all.AddRange(_packages);
			if(_java != null && _java.Runtime != null)
				all.Add(_java.Runtime);
			return all;
		}
        /// <summary>
        /// Hands out the live list itself, so changes made through it don't set the changed flag.
        /// </summary>
        public List<PackageDescription> AllPackages { get { return _packages; } }


		public PackageDescription Clr
		{
			get
			{
				// If several packages have the DotNetRuntime type, the first one in list order
				// wins.
				foreach (PackageDescription package in _packages)
				{
					if (package.Type == PackageType.DotNetRuntime)
					{
						return package;
					}
				}
				return null;
			}
			set
			{
				// Assigning the same instance does nothing. Otherwise the current match is removed
				// and the new value is appended at the end, so assigning null just removes the
				// package. The changed flag is not set here.
				var old = Clr;
				if(!ReferenceEquals(value, old))
				{
					_packages.Remove(old);
					if(value != null)
						_packages.Add(value);
				}
			}
		}

		public PackageDescription Sql
		{
			get
			{
				foreach (PackageDescription package in _packages)
				{
					// The match is an exact, case-sensitive name comparison.
					if (package.Name == "MSSql")
					{
						return package;
					}
				}
				return null;
			}
			set
			{
				var old = Sql;
				if(!ReferenceEquals(value, old))
				{
					_packages.Remove(old);
					if(value != null)
						_packages.Add(value);
				}
			}
		}

		public Java Java { get { return _java; } }

		bool _fTrimDotNet;
		public bool TrimDotNet
		{
			get { return _fTrimDotNet; }
			set
			{
				if(value != _fTrimDotNet)
				{
					_fTrimDotNet = value;
					MarkChanged();
				}
			}
		}
		#endregion


		#region List operations
		public void Add(PackageDescription pkg)
		{
			_packages.Add(pkg);
			this._fChanged = true;
		}
		public void Remove(PackageDescription pkg) { _packages.Remove(pkg); this._fChanged = true; }
		public bool Contains(PackageDescription pkg) { return _packages.Contains(pkg); }
		public void Clear() { _packages.Clear(); }

		#endregion

		#region IConfigHandler implementation
		public string Name { get { return "Packages"; } }

		bool _fChanged;
		public bool Changed { get { return _fChanged; } }
		public void MarkChanged() { _fChanged = true; }

		public void Save(XmlTextWriter writer)
		{
			// bool.ToString writes "True" or "False", and bool.Parse in Load accepts both.
			writer.WriteAttributeString("trimDotNet", this._fTrimDotNet.ToString());

			//Save the Java config
			writer.WriteStartElement("Java");
			this._java.Save(writer);
			writer.WriteEndElement();

			foreach(PackageDescription pkg in this._packages)
			{
				writer.WriteStartElement("Package");
				writer.WriteAttributeString("name", pkg.Name);
				// The platform enum name is parsed back case-insensitively in Load.
				writer.WriteAttributeString("platform", pkg.Platform.ToString());
				writer.WriteAttributeString("version", pkg.Version);
				writer.WriteEndElement();

			}
		}

		public void Load(XmlTextReader reader)
		{
			// When the handler element is empty, the trimDotNet attribute is not read either.
			if(!reader.IsEmptyElement)
			{

				string tmp = reader.GetAttribute("trimDotNet");
				if(!string.IsNullOrEmpty(tmp))
					_fTrimDotNet = bool.Parse(tmp);

				// The loop stops at the first EndElement it meets. It relies on Package elements
				// being written self-closing and on Java.Load consuming its own end tag.
				while(reader.Read())
				{
					if(reader.NodeType == XmlNodeType.Element)
					{
						if(reader.Name == "Package")
						{
							// A missing or unknown platform makes Enum.Parse throw. Each loaded
							// package goes through Add, which leaves the handler marked changed
							// until ResetChanged is called.
							string name = reader.GetAttribute("name");

							//What is the target platform
							PackagePlatform platform = (PackagePlatform)Enum.Parse(typeof(PackagePlatform), reader.GetAttribute("platform"), true);
							
							//The version of the description
							string version = reader.GetAttribute("version");

							//Add the package
							this.Add(PackageDescription.GetPackageDescription(name, platform, version));

						}
                        else if (reader.Name == "Java")
                            this._java.Load(reader);
					}
					else if(reader.NodeType == XmlNodeType.EndElement)
						break;
				}
			}
		}

		public void ResetChanged()
		{
			this._fChanged = false;
		}

		#endregion IConfigHandler implementation
	}
}
