using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.Principal;


namespace Braretro.Common.Config
{
	/// <summary>
	/// This class contains the files and registry data for a layer
	/// </summary>
	public class Layer : IDisposable
	{
		#region Static publics

		/// <summary>
		/// Layer name for the default layer.
		/// </summary>
		public const string DefaultLayer = "Default";

		#endregion
	
		#region Private fields

		private string                    _name;
		private LayerCondition            _condition;

		private VirtualFilesystem         _fs;
		private VirtualRegistry           _reg;
		private EnvironmentVariableCollection _environmentVariables;
		private EnvironmentVariableExCollection _environmentVariablesEx;

		private PortMapCollection         _portMaps;
		private ObjectMapCollection       _objectMaps;
		private ServiceCollection	      _services;
		private MsiShortcutCollection     _shortcuts;
		private MsiProgIdCollection       _progIds;
		private MsiExtensionCollection    _extensions;
		private MsiDefaultProgramCollection _defaultPrograms;
		private SnapshotDirectories       _snapshotDirectories;
        private ShellExtensionCollection  _shellExtensions;

        private Configuration             _config;

		#endregion
	
		#region Public interface

		/// <summary>
		/// Gets or sets the name of this layer
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				if (_name != value)
				{
					_name = value;
					_config.MarkChanged();
				}
			}
		}

		/// <summary>
		/// Gets or sets the condition for this layer. When the condition is met, the layer is used.
		/// </summary>
		public LayerCondition Condition
		{
			get
			{
				return _condition;
			}
			set
			{
				if (_condition != value)
				{
					_condition = value;
					_config.MarkChanged();
				}
			}
		}

        public LayerOSCondition.OSValue OSValue
        {
            get
            {
                // Valid only when the layer name is an OSValue member, compared without regard to
                // case. Other names, such as DefaultLayer, throw.
                return (LayerOSCondition.OSValue)Enum.Parse(typeof(LayerOSCondition.OSValue), _name, true);
            }
        }

		/// <summary>
		/// Gets a reference to the virtual file system for this layer
		/// </summary>
		public VirtualFilesystem Filesystem
		{
			get
			{
				return _fs;
			}
		}

		/// <summary>
		/// Gets a reference to the virtual registry for this layer
		/// </summary>
		public VirtualRegistry Registry
		{
			get
			{
				return _reg;
			}
		}

		/// <summary>
		/// Gets the collection of virtual environment variables for this layer
		/// </summary>
		public EnvironmentVariableCollection EnvironmentVariables
		{
			get
			{
				return _environmentVariables;
			}
		}

		/// <summary>
		/// Gets the collection of virtual environment variables for this layer
		/// </summary>
		public EnvironmentVariableExCollection EnvironmentVariablesEx
		{
			get
			{
				return _environmentVariablesEx;
			}
		}
		
		/// <summary>
		/// Gets the collection of virtual ports for this layer
		/// </summary>
		public PortMapCollection PortMaps
		{
			get
			{
				return _portMaps;
			}
		}

                /// <summary>
                /// Gets the collection of virtual objects for this layer
                /// </summary>
                public ObjectMapCollection ObjectMaps
                {
                        get
                        {
                                return _objectMaps;
                        }
                }

                /// <summary>
                /// Gets the collection of virtual services for this layer
                /// </summary>
                public ServiceCollection Services
                {
                        get
                        {
                                return _services;
                        }
                }

		/// <summary>
		/// Gets the collection of virtual shortcuts for this layer
		/// </summary>
		public MsiShortcutCollection MsiShortcuts
		{
			get
			{
				return _shortcuts;
			}
		}

		/// <summary>
		/// Gets the list of virtual Prog IDs in this layer
		/// </summary>
		public MsiProgIdCollection MsiProgIds
		{
			get
			{
				return _progIds;
			}
		}

		/// <summary>
		/// Gets the collection of virtual COM extensions for this layer
		/// </summary>
		public MsiExtensionCollection MsiExtensions
		{
			get
			{
				return _extensions;
			}
		}

		public MsiDefaultProgramCollection MsiDefaultPrograms
		{
			get
			{
				return _defaultPrograms;
			}
		}

		public SnapshotDirectories SnapshotDirectories
		{
			get
			{
				return _snapshotDirectories;
			}
		}

        public ShellExtensionCollection ShellExtensions
        {
            get
            {
                return _shellExtensions;
            }
        }

        public Configuration Config
        {
            get { return _config; }
        }

		/// <summary>
		/// Instantiates new Layer
		/// </summary>
		public Layer(Configuration config)
		{
            _config = config;

			//
			// Instantiate containers
			//
			_fs = new VirtualFilesystem(config);
			_reg = new VirtualRegistry(config);
			_environmentVariables = new EnvironmentVariableCollection(config);
			_environmentVariablesEx = new EnvironmentVariableExCollection(config);
			_objectMaps = new ObjectMapCollection(config);
			_portMaps = new PortMapCollection(config);
			_services = new ServiceCollection(config);
			// The collection gets three built-in folder entries: Desktop first, then Programs
			// Menu, then SendTo.
			_shortcuts = new MsiShortcutCollection(config, null);

			MsiShortcut msiShortcut;

			{
				msiShortcut = new MsiShortcut(config, null);
				msiShortcut.Filename = "Desktop";
				msiShortcut.Folder = true;
				// Insert at 0 keeps Desktop first even if the collection already has items.
				_shortcuts.Insert(0, msiShortcut);
			}

			{
				msiShortcut = new MsiShortcut(config, null);
				msiShortcut.Filename = "Programs Menu";
				msiShortcut.Folder = true;
				_shortcuts.Add(msiShortcut);
			}

			{
				msiShortcut = new MsiShortcut(config, null);
				msiShortcut.Filename = "SendTo";
				msiShortcut.Folder = true;
				_shortcuts.Add(msiShortcut);
			}

			_progIds = new MsiProgIdCollection(config);
			_extensions = new MsiExtensionCollection(config);
			_defaultPrograms = new MsiDefaultProgramCollection(config);
			_snapshotDirectories = new SnapshotDirectories(config);
			_shellExtensions = new ShellExtensionCollection(config);
		}

		/// <summary>
		/// Returns true if the environment passes this layers condition
		/// </summary>
		/// <returns>A bool indicating that the current environment satisfies the
		/// condition associated with this layer(RunAs('Admin'), for example</returns>
		public bool TestCondition(EnvironmentStats env)
		{
			// A layer with no condition always applies.
			return (this.Condition == null || this.Condition.Test(env));
		}


		/// <summary>
		/// Gets all the layer shortcuts
		/// Takes into account that some shortcuts are containers
		/// Recurses through the shortcut collection
		/// </summary>
		public List<MsiShortcut> GetAllShortcuts()
		{			
			return _GetAllShortcuts(_shortcuts);
		}

		private List<MsiShortcut> _GetAllShortcuts(MsiShortcutCollection msiShortcuts)
		{
			List<MsiShortcut> shortcutList = new List<MsiShortcut>();
			foreach (MsiShortcut shortcut in msiShortcuts)
			{
				// Folder entries add only their descendants, never themselves, so the list holds
				// only real shortcuts.
				if (((MsiShortcut)shortcut).Folder)
				{					
					shortcutList.AddRange(_GetAllShortcuts(((MsiShortcut)shortcut).Children));
				}
				else
				{
					shortcutList.Add((MsiShortcut)shortcut);
				}
			}

			return shortcutList;
		}

		/// <summary>
		/// Returns a copy of this Layer which shares condition and string array objects
		/// but creates clones for the virtual filesystems, etc.
		/// </summary>
        public Layer CreateCopy(Configuration config, bool copyFileSystemStreams = false)
		{
            // The base constructor first builds default containers, including the three shortcut
            // folders. The initializer then replaces each one with a copy, so the defaults are
            // discarded. The condition object is shared, not cloned.
            return new Layer(config)
            {
                _name = _name,
                _condition = _condition,
                _fs = _fs.CreateCopy(config, copyFileSystemStreams),
                _reg = _reg.CreateCopy(config),
                _environmentVariables = _environmentVariables.CreateCopy(config),
                _environmentVariablesEx = _environmentVariablesEx.CreateCopy(config),
                _objectMaps = _objectMaps.CreateCopy(config),
                _portMaps = _portMaps.CreateCopy(config),
                _services = _services.CreateCopy(config),
                _progIds = _progIds.CreateCopy(config),
                _extensions = _extensions.CreateCopy(config),
                _shortcuts = _shortcuts.CreateCopy(config),
                _defaultPrograms = _defaultPrograms.CreateCopy(config),
                _snapshotDirectories = _snapshotDirectories.CreateCopy(config),
                _shellExtensions = _shellExtensions.CreateCopy(config)
            };
		}

		/// <summary>
		/// Clears the contents of the layer
		/// </summary>
		public void Clear()
		{
			_fs.Clear();
			_reg.Clear();

			_environmentVariables.Clear();
			_environmentVariablesEx.Clear();
			_portMaps.Clear();
			_objectMaps.Clear();
                        _services.Clear();
                        _shortcuts.Clear();

			_progIds.Clear();
			_extensions.Clear();
			_defaultPrograms.Clear();

			// Snapshot directories are cleared through ClearDirectories; the other collections use
			// Clear.
			_snapshotDirectories.ClearDirectories();

			_shellExtensions.Clear();
		}

		/// <summary>
		/// Writes virtual filesystem and registry data to an xml stream
		/// </summary>
		/// <param name="writer">The XmlTextWriter stream to write to</param>
		public void Save(XmlTextWriter writer)
		{
			// Condition
			if (_condition != null)
			{
				writer.WriteStartElement("Condition");
				_condition.Save(writer);
				writer.WriteEndElement();
			}
			
			// File system
			writer.WriteStartElement("Filesystem");
			_fs.Save(writer);
			writer.WriteEndElement();

			// Registry
			writer.WriteStartElement("Registry");
			_reg.Save(writer);
			writer.WriteEndElement();

			// Environment Variables
			writer.WriteStartElement("EnvironmentVariables");
			_environmentVariables.Save(writer);
			writer.WriteEndElement();

			// New Environment Variables
			writer.WriteStartElement("EnvironmentVariablesEx");
			_environmentVariablesEx.Save(writer);
			writer.WriteEndElement();

			// Port maps
			writer.WriteStartElement("PortMaps");
			_portMaps.Save(writer);
			writer.WriteEndElement();

                        // Object maps
                        writer.WriteStartElement("ObjectMaps");
                        _objectMaps.Save(writer);
                        writer.WriteEndElement();

                        // Services
                        writer.WriteStartElement("Services");
                        _services.Save(writer);
                        writer.WriteEndElement();

                        // Shortcuts
                        writer.WriteStartElement("Shortcuts");
                        _shortcuts.Save(writer);
                        writer.WriteEndElement();

			// Prog Ids
			writer.WriteStartElement("ProgIds");
			_progIds.Save(writer);
			writer.WriteEndElement();
			
			// Extensions
			_extensions.Save(writer);

			// Default programs
			_defaultPrograms.Save(writer);

			// Snapshot Directories
			writer.WriteStartElement("SnapshotDirectories");
			_snapshotDirectories.Save(writer);
			writer.WriteEndElement();

			// Shell extensions
			_shellExtensions.Save(writer);
		}

		/// <summary>
		/// Loads virtual filesystem and registry data from an xml stream
		/// </summary>
		/// <param name="reader">The XmlTextReader stream to read from</param>
		public void Load(XmlTextReader reader)
		{
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							// File system
							case "Filesystem":
								// Each sub-loader reads up to its own end tag, so this loop
								// continues at the next sibling element.
								_fs.Load(reader);
								break;

							// Registry
							case "Registry":
								_reg.Load(reader);
								break;

							// Environment Variables
							case "EnvironmentVariables":
								_environmentVariables.Load(reader);
								break;

							// New Environment Variables
							case "EnvironmentVariablesEx":
								_environmentVariablesEx.Load(reader);
								break;

							// Port maps
							case "PortMaps":
								_portMaps.Load(reader);
								break;

							// Object maps
							case "ObjectMaps":
								_objectMaps.Load(reader);
								break;

							// Services
							case "Services":
								_services.Load(reader);
								break;

							// Shortcuts
							case "Shortcuts":
                                _shortcuts.Load(reader, null);
								break;

							// Prog Ids
							case "ProgIds":
								_progIds.Load(reader);
								break;


							// Extensions
							case "Extensions":
								_extensions.Load(reader);
								break;

			  
							// Default programs
							case "DefaultPrograms":
								_defaultPrograms.Load(reader);
								break;

							// Snapshot Directories
							case "SnapshotDirectories":
								_snapshotDirectories.Load(reader);
								break;

							case "Condition":
								_condition = LayerCondition.Load(reader);
								break;

							case "ShellExtensions":
								_shellExtensions.Load(reader);
								break;

							default:
								// Any unknown child element fails the whole layer load.
								throw new InvalidConfigException();
						}
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}

		}

		public override string ToString()
		{
			return this.Name;
		}

		#endregion
	
		#region IDisposable Members

		public void Dispose()
		{
			// Only the filesystem is disposed, since its file nodes need disposal.
			_fs.Dispose();
		}

		#endregion

		#region Internal interface

		/// <summary>
		/// Sorts collections required by the runtime engine sorted
		/// Used by Packager and player to ensure that the core contains sorted lists
		/// </summary>
		internal void Sort()
		{
			_environmentVariables.Sort();
			_services.Sort();
			_shortcuts.Sort();
			_progIds.Sort();
			_extensions.Sort();
			_defaultPrograms.Sort();
		}
		
		#endregion
	}
}
