/*
 * Models one virtualization layer of a configuration and the condition tree that decides whether
 * the layer applies. A Layer owns one collection per kind of content, each created with a
 * back-reference to the layer. It forwards Clear, Save, Load, Sort and CreateCopy to each
 * collection in turn, and changes to Name or Condition notify the owning Configuration.
 * LayerCondition.Load reads the attributes of a Condition element and picks a subclass by its
 * variable. BOOL nodes combine child conditions with AND, OR or NOT, and unrecognised conditions
 * are kept as LayerUnknownCondition so they can be written back unchanged. Test evaluates a tree
 * against an EnvironmentStats snapshot.
 */
namespace PelvaZa.Config
{
    using System;
    using System.Xml;
    using PelvaZa.Config.Extensions;
    using System.Xml.XPath;
    using System.Collections.Generic;
    using System.Linq;

	/// <summary>
	/// Class Layer.
	/// </summary>
	public class Layer : IDisposable
	{
        public const string DefaultLayer = "Default";
               
		#region Fields
		string _name;
		/// <summary>
		/// Null means the layer has no condition; TestCondition then treats the layer as always
		/// applying, and Save writes no Condition element.
		/// </summary>
		LayerCondition _condition;
		VirtualFilesystem _fs;
	    SemanticFileContributionCollection _semanticFiles;
		VirtualRegistry _reg;
		EnvironmentVariableCollection _environmentVariables;
		EnvironmentVariableExCollection _environmentVariablesEx;
        PortMapCollection _portMaps;
        ObjectMapCollection _objectMaps;
		ServiceCollection _services;
		ShortcutCollection _shortcuts;
		ProgIdCollection _progIds;
		ExtensionCollection _extensions;
		DefaultProgramCollection _defaultPrograms;
		SnapshotDirectories _snapshotDirectories;
		private ShellExtensionCollection _shellExtensions;
		/// <summary>
		/// Owning configuration. It is notified through MarkChanged when Name or Condition changes,
		/// and it is passed to SnapshotDirectories instead of the layer.
		/// </summary>
		Configuration _config;
		#endregion //Fields

		#region Properties
		public string Name
		{
			get { return _name; }
			set
			{
				// The comparison stops MarkChanged from firing when the same name is assigned
				// again.
				if (_name != value)
				{
					_name = value;
					_config.MarkChanged();
				}
			}
		}

		public LayerCondition Condition
		{
			get { return _condition; }
			set
			{
				// This is a reference comparison, so assigning an equivalent but separate
				// condition object still counts as a change.
				if (_condition != value)
				{
					_condition = value;
					_config.MarkChanged();
				}
			}
		}

		public LayerOSCondition.OSValue OSValue
		{
			// Reads the layer name as an OSValue member, ignoring case. A name that matches no
			// member, such as the Default layer name unless OSValue defines it, makes Enum.Parse
			// throw.
			get { return (LayerOSCondition.OSValue)Enum.Parse(typeof(LayerOSCondition.OSValue), _name, true); }
		}

		public VirtualFilesystem Filesystem
		{
			get { return _fs; }
		}

        public SemanticFileContributionCollection SemanticFiles
        {
            get { return _semanticFiles; }
        }
		
		public VirtualRegistry Registry
		{
			get { return _reg; }
		}
		
		public EnvironmentVariableCollection EnvironmentVariables
		{
			get { return _environmentVariables; }
		}

		public EnvironmentVariableExCollection EnvironmentVariablesEx
		{
			get { return _environmentVariablesEx; }
		}

		public PortMapCollection PortMaps
		{
			get { return _portMaps; }
		}

        public ObjectMapCollection ObjectMaps
        {
            get { return _objectMaps; }
        }

        public ServiceCollection Services { get { return _services; } }

		public ShortcutCollection Shortcuts
		{
			get { return _shortcuts; }
		}

		public ProgIdCollection ProgIds
		{
			get { return _progIds; }
		}

		public ExtensionCollection Extensions
		{
			get { return _extensions; }
		}

		public DefaultProgramCollection DefaultPrograms
		{
			get { return _defaultPrograms; }
		}

        public SnapshotDirectories SnapshotDirectories
        {
            get { return _snapshotDirectories; }
        }

		public ShellExtensionCollection ShellExtensions => _shellExtensions;


		public Configuration Config
		{
			get { return _config; }
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="Layer"/> class.
		/// </summary>
		/// <param name="config">The config.</param>
		public Layer(Configuration config)
		{
			_config = config;
			// Every collection receives this layer in its constructor, so the collections must be
			// built here rather than shared between layers; CreateCopy relies on the same pattern.
			_fs = new VirtualFilesystem(this);
		    _semanticFiles = new SemanticFileContributionCollection(this);
            _reg = new VirtualRegistry(this);
            _environmentVariables = new EnvironmentVariableCollection(this);
            _environmentVariablesEx = new EnvironmentVariableExCollection(this);
            _objectMaps = new ObjectMapCollection(this);
            _portMaps = new PortMapCollection(this);            
            _services = new ServiceCollection(this);
            _shortcuts = new ShortcutCollection(this, null);
            // add default folders            
            Shortcut desktop = new Shortcut(this, null) { Filename = "Desktop", Folder = true };
            // Creates the three built-in folder shortcuts. Insert at index 0 on a collection that
            // is still empty, followed by two Adds, leaves the order Desktop, Programs Menu,
            // SendTo.
            _shortcuts.Insert(0, desktop);            
            Shortcut programs = new Shortcut(this, null) { Filename = "Programs Menu", Folder = true };
            _shortcuts.Add(programs);

            Shortcut sendto = new Shortcut(this, null) { Filename = "SendTo", Folder = true };
            _shortcuts.Add(sendto);

            _progIds = new ProgIdCollection(this);
            _extensions = new ExtensionCollection(this);
            _defaultPrograms = new DefaultProgramCollection(this);
            // Unlike the other collections, this one is tied to the configuration and not to the
            // layer.
            _snapshotDirectories = new SnapshotDirectories(_config);
	        _shellExtensions = new ShellExtensionCollection(this);
		}
		#endregion
		
		#region Methods
        public bool TestCondition(EnvironmentStats env)
        {
			// A missing condition counts as a pass. Otherwise the whole condition tree is
			// evaluated against env.
			return (Condition == null) || Condition.Test(env);
        }

        /// <summary>
        /// Returns only real shortcuts. Folder entries are left out, and their children are
        /// collected in their place.
        /// </summary>
        public List<Shortcut> GetAllShortcuts()
        {
            return _GetAllShortcuts(_shortcuts);
        }

        List<Shortcut> _GetAllShortcuts(ShortcutCollection shortcuts)
        {
            List<Shortcut> shorts = new List<Shortcut>();
            foreach (Shortcut short1 in shortcuts)
            {
                // Depth-first flattening. For example, Desktop holding A and B, and Programs Menu
                // holding a subfolder with C, gives [A, B, C]. A folder's own entry is never
                // added, even when it has no children.
                if (short1.Folder)
                    shorts.AddRange(_GetAllShortcuts(short1.Children));
                else
                {
                    shorts.Add(short1);
                }
            }
            return shorts;
        }


		public Layer CreateCopy(Configuration config, bool copyFileSystemStreams = false)
		{
			// The constructor builds fresh collections and the default shortcut folders; every one
			// of them is then replaced by a copy, so the clone keeps only this layer's contents.
			Layer clone = new Layer(config);
			// The fields are set directly, so MarkChanged is not called on the target
			// configuration.
			clone._name = this._name;
			// The same condition object is assigned, not copied, so the clone and this layer share
			// one condition tree.
			clone._condition = this._condition;
			// copyFileSystemStreams is handed only to the filesystem copy; no other collection
			// takes it.
			clone._fs = this._fs.CreateCopy(clone, copyFileSystemStreams);
            clone._semanticFiles = this._semanticFiles.CreateCopy(clone);
            clone._reg = this._reg.CreateCopy(clone);
            clone._environmentVariables = this._environmentVariables.CreateCopy(clone);
            clone._environmentVariablesEx = this._environmentVariablesEx.CreateCopy(clone);
            clone._objectMaps = this._objectMaps.CreateCopy(clone);
            clone._portMaps = this._portMaps.CreateCopy(clone);
            clone._services = this._services.CreateCopy(clone);
			clone._progIds = this._progIds.CreateCopy(clone);
			clone._extensions = this._extensions.CreateCopy(clone);
            clone._shortcuts = this._shortcuts.CreateCopy(clone);
            clone._defaultPrograms = this._defaultPrograms.CreateCopy(clone);
            // Copied against the target configuration passed in, matching how the constructor ties
            // this collection to a configuration.
            clone._snapshotDirectories = this._snapshotDirectories.CreateCopy(config);
			clone._shellExtensions = this._shellExtensions.CreateCopy(clone);
			return clone;
		}

        /// <summary>
		/// Clears the contents of the layer.
		/// </summary>
		public void Clear()
		{
			// Empties every content collection, including the default shortcut folders added by
			// the constructor. Name and Condition are kept.
			_fs.Clear();
		    _semanticFiles.Clear();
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
            _snapshotDirectories.ClearDirectories();
			_shellExtensions.Clear();
		}

		/// <summary>
        /// Saves the specified writer.
		/// </summary>
        /// <param name="writer">The writer.</param>
		public void Save(XmlTextWriter writer)
		{
		    // The caller has already opened the layer element; this method writes only its child
		    // elements. The condition goes first and only when one is set.
		    if (_condition != null)
		    {
                writer.WriteStartElement("Condition");
                _condition.Save(writer);
                writer.WriteEndElement();
		    }

			writer.WriteStartElement("Filesystem");
			_fs.Save(writer);
			writer.WriteEndElement();

		    writer.WriteStartElement("SemanticFiles");
		    _semanticFiles.Save(writer);
		    writer.WriteEndElement();

			writer.WriteStartElement("Registry");
			_reg.Save(writer);
			writer.WriteEndElement();
			
			writer.WriteStartElement("EnvironmentVariables");            
			_environmentVariables.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("EnvironmentVariablesEx");
			_environmentVariablesEx.Save(writer);
			writer.WriteEndElement();
			
            writer.WriteStartElement("PortMaps");
			_portMaps.Save(writer);
			writer.WriteEndElement();

            writer.WriteStartElement("ObjectMaps");
            _objectMaps.Save(writer);
            writer.WriteEndElement();

			writer.WriteStartElement("Services");
			_services.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("Shortcuts");
			_shortcuts.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("ProgIds");
			_progIds.Save(writer);
			writer.WriteEndElement();

            // Extensions, DefaultPrograms and ShellExtensions get no wrapper element here, unlike
            // the other collections. Load still expects elements with those names, so each of
            // these collections writes its own element.
            _extensions.Save(writer);

			_defaultPrograms.Save(writer);

			writer.WriteStartElement("SnapshotDirectories");
            _snapshotDirectories.Save(writer);
			writer.WriteEndElement();

			_shellExtensions.Save(writer);
		}

		/// <summary>
        /// Loads the specified reader.
		/// </summary>
        /// <param name="reader">The reader.</param>
		public void Load(XmlTextReader reader)
		{
		    // An empty layer element has no children, and reading would move past it, so nothing
		    // is loaded.
		    if (!reader.IsEmptyElement)
		    {
		        // Children may appear in any order because they are matched by element name. Each
		        // collection's Load must consume its element up to its own end tag; otherwise that
		        // end tag would reach the EndElement branch below and stop the loop early.
		        while (reader.Read())
		        {
                    if (reader.NodeType == XmlNodeType.Element)
		            {
                        switch (reader.Name)  
                        {
                            case "Filesystem":
                                _fs.Load(reader);
                                break;
                            case "Registry":
                                _reg.Load(reader);
                                break;
                            case "SemanticFiles":
                                _semanticFiles.Load(reader);
                                break;
                            case "EnvironmentVariables":
                                _environmentVariables.Load(reader);
                                break;
                            case "EnvironmentVariablesEx":
                                _environmentVariablesEx.Load(reader);
                                break;
                            case "PortMaps":
                                _portMaps.Load(reader);
                                break;
                            case "ObjectMaps":
                                _objectMaps.Load(reader);
                                break;
                            case "Services":
                                _services.Load(reader);
                                break;
                            case "Shortcuts":
                                _shortcuts.Load(reader, null);
                                break;
                            case "ProgIds":
                                _progIds.Load(reader);
                                break;
                            case "Extensions":
                                _extensions.Load(reader);
                                break;
                            case "DefaultPrograms":
                                _defaultPrograms.Load(reader);
                                break;
							case "SnapshotDirectories":
                                _snapshotDirectories.Load(reader);
                                break;
							case LayerCondition.NodeName:
                                // Replaces any earlier condition. If several Condition elements
                                // appear, the last one read wins.
                                _condition = LayerCondition.Load(reader);
                                break;
							case "ShellExtensions":
                                _shellExtensions.Load(reader);
                                break;
							default:
                                // Unrecognised child elements are skipped, with Layer given as
                                // their context, so newer files still load.
                                reader.SkipUnknownElement("Layer");
		                        break;
                        }
		            }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // The first end tag met at this level closes the layer element and ends
                        // loading.
                        break;
                    }
		        }
		    }
		}

        public override string ToString()
        {
            return Name;
        }

	    /// <summary>
	    /// Only the virtual filesystem is released; the other collections are dropped without
	    /// cleanup.
	    /// </summary>
	    public void Dispose()
	    {
	        _fs.Dispose();
        }

	    #endregion

        #region Internal methods

        internal void Sort()
        {
            // Only these six collections are reordered. The filesystem, registry, maps, semantic
            // files, snapshot directories and shell extensions keep their current order.
            _environmentVariables.Sort();
            _services.Sort();
            _shortcuts.Sort();
            _progIds.Sort();
            _extensions.Sort();
            _defaultPrograms.Sort();
        }

        #endregion
	}

#region The conditions classes
    /// <summary>
    /// Logical node of the condition tree. It holds child conditions and combines their results
    /// with its operator, and it carries no value of its own.
    /// </summary>
    public class LayerBoolCondition : LayerCondition
    {
        public const string Variable = "BOOL";

        /// <summary>
        /// Gets a list of supported operators for the condition.
        /// </summary>
        public static readonly List<Operator> Operators = new List<Operator>(new[] { Operator.AND, Operator.OR, Operator.NOT });

        /// <summary>
        /// Child conditions in document order. NOT uses only the first one.
        /// </summary>
        List<LayerCondition> _listConditions = new List<LayerCondition>();

        public override string Name
        {
            get { return Variable; }
        }
        
        public override string Value
        {
            // A BOOL node has no comparison value; its meaning comes entirely from its children.
            get { return null; }
        }

        public override List<Operator> SupportedOperators
        {
            get { return Operators; }
        }
        
        public List<LayerCondition> Conditions
        {
            get { return _listConditions; }
        }
        
        public LayerBoolCondition(Operator op)
            : base(op)
        {
        }

        #region Methods

        /// <summary>
        /// Tests the specified env.
        /// </summary>
        /// <param name="env">Environment stats to test against.</param>
        /// <returns><c>true</c> if the specified env meets the LayerCondition criteria; otherwise <c>false</c>.</returns>
        public override bool Test(EnvironmentStats env)
        {
	        if (env == null)
	            throw new ArgumentNullException("env");
            // Child Test calls receive the same env, so the null check here also covers the whole
            // subtree.
            return _Test(env);
        }

        private bool _Test(EnvironmentStats env)
        {
	        switch (this.Op)
	        {
				case Operator.AND:
					{
						// Stops at the first failing child. An empty list gives true. For example,
						// AND of [IE >= 8, app architecture x64] on IE 9 with x86 fails on the
						// second child and returns false.
						foreach (var condition in _listConditions)
						{
							//recursively test the conditions
							if (!condition.Test(env))
								//AND operator found a condition that failed, so return false
								return false;
						}
						//all have passed so return true
						return true;
					}

				case Operator.OR:
					{
						// Stops at the first passing child. An empty list gives false.
						foreach (LayerCondition condition in _listConditions)
						{
							//recursively test the conditions
							if (condition.Test(env))
								//OR operator found a condition the passed, so return true
								return true;
						}
						//all have failed so return false
						return false;
					}
				case Operator.NOT:
					{
						// Negates only the first child and ignores any others. With no children
						// the result is false, not true.
						if (_listConditions.Count > 0)
						{
							return !_listConditions[0].Test(env);
						}
					    return false;
					}
	            default:
	                // Not reached through the public constructor, which already limits Op to the
	                // three operators in Operators.
	                throw new ArgumentException("BOOL Condition only accepts OR, AND, or NOT operators.");
	        }
        }

        /// <summary>
        /// Saves the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void Save(XmlTextWriter writer)
        {
            // Writes attributes onto the element the caller has opened, then nests each child in
            // its own Condition element. For example, an AND node with one IE child gives
            // <Condition variable="BOOL" operator="AND"><Condition variable="IE" operator="Less"
            // value="8" /></Condition>.
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("operator", Op.ToString());
            foreach (LayerCondition condition in _listConditions)
            {
                writer.WriteStartElement(NodeName);
                condition.Save(writer);
                writer.WriteEndElement();
            }
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Loads the specified op.
        /// </summary>
        /// <param name="op">The op.</param>
        /// <param name="reader">The reader.</param>
        /// <returns>LayerBoolCondition.</returns>
        public static LayerBoolCondition Load(Operator op, XmlTextReader reader)
        {
			var result = new LayerBoolCondition(op);
			// ReadChildren consumes the group element through its end tag, so the caller's reader
			// ends up past this node.
			result.Conditions.AddRange(ReadChildren(reader));
			return result;
        }

		/// <summary>
		/// Reads sibling Condition elements until the parent's end tag, found by its depth. A
		/// leaf child written with its own closing tag leaves that end tag one level deeper, and
		/// it is skipped.
		/// </summary>
		internal static List<LayerCondition> ReadChildren(XmlTextReader reader)
		{
			var list = new List<LayerCondition>();
			if (!reader.IsEmptyElement)
			{
				// Depth of the group element itself. Direct children are one level deeper, and the
				// group's own end tag is at this depth.
				int depth = reader.Depth;
				while (reader.Read())
				{
					// Only direct children are loaded here. A nested BOOL child reads its own
					// children through this same method, and a child's end tag at depth + 1 is
					// passed over.
					if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
					{
						list.Add(LayerCondition.Load(reader));
					}
					else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
					{
						break;
					}
				}
			}
			return list;
		}

		#endregion

		/// <summary>
		/// Converts the value of this instance to a safe representation.
		/// </summary>
		/// <returns>A string whose value is the same as this instance.</returns>
		public override string ToString()
		{
			var result = new System.Text.StringBuilder();
            // Builds readable infix text, wrapping nested BOOL nodes in parentheses. For example,
            // OR of [IE < 8, AND of [IE >= 9, app architecture x64]] gives "ie < 8 OR ( ie >= 9
            // AND app architecture is x64 )".
            switch(Op)
            {
                case Operator.OR:
                case Operator.AND:
                    {
                        if (Conditions[0] is LayerBoolCondition)
                        {
                            result.AppendFormat("( {0} )", Conditions[0]);
                        }
                        else
                        {
                            result.Append(Conditions[0]);                        
                        }
                        for (int i = 1; i < Conditions.Count; i++)
                        {
                            result.AppendFormat(" {0} ", OperatorToString(Op));
                            if (Conditions[i] is LayerBoolCondition)
                            {
                                result.AppendFormat("( {0} )", Conditions[i]);
                            }
                            else
                            {
                                result.Append(Conditions[i]);                        
                            }
                        }
                    }
                    break;
                case Operator.NOT:
                    {
                        // NOT prints as a prefix on the first child only, such as "NOT ie == 6".
                        result.AppendFormat("{0} ", OperatorToString(Op));
                        if (Conditions[0] is LayerBoolCondition)
                        {
                            result.AppendFormat("( {0} )", Conditions[0]);
                        }
                        else
                        {
                            result.Append(Conditions[0]);
                        }
                    }
                    break;
            }
			return result.ToString();
		}
	}

	/// <summary>
	/// Represents a virtualization layer condition.
	/// </summary>
	public abstract class LayerCondition
	{
		/// <summary>
		/// Element name used for every condition, both for the layer's own condition and for each
		/// child nested in a BOOL group.
		/// </summary>
		public const string NodeName = "Condition";

		#region Constants
		/// <summary>
		/// Defines the supported operators.
		/// </summary>
		[Xenocode.Client.Attributes.RenameSymbol(false)]
		public enum Operator
		{
			/// <summary>
			/// A less-than <c>&lt;</c> operator.
			/// </summary>
			Less,
			/// <summary>
			/// A less-than or equal <c>&lt;=</c> operator.
			/// </summary>
			LessEqual,
			/// <summary>
			/// An equality <c>=</c> operator.
			/// </summary>
			Equal,
			/// <summary>
			/// A non-equality <c>!=</c> operator.
			/// </summary>
			NotEqual,
			/// <summary>
			/// A greater-than-or-equal <c>&gt;=</c> operator.
			/// </summary>
			GreaterEqual,
			/// <summary>
			/// A greater-than <c>&gt;</c> operator.
			/// </summary>
			Greater,
			/// <summary>
			/// A logical AND <c>AND</c> operator.
			/// </summary>
			AND,
			/// <summary>
			/// A logical OR <c>OR</c> operator.
			/// </summary>
			OR,
			/// <summary>
			/// A logical NOT <c>NOT</c> operator.
			/// </summary>
			NOT,
            /// <summary>
            /// A file/path exists condition.
            /// </summary>
            Exists,
            /// <summary>
            /// A file/path does not exist condition.
            /// </summary>
		    DoesNotExist
        };
		#endregion

		private Operator _op;

		#region Properties
		/// <summary>
		/// Gets the name.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Gets the operator.
		/// </summary>
		public Operator Op
		{
			get { return _op; }
		}

        /// <summary>
        /// Gets a list of supported operators for the condition.
        /// </summary>
        public abstract List<Operator> SupportedOperators { get; }

        /// <summary>
        /// Comparison value as text. Each subclass decides its form; for example, BOOL returns null
        /// and IE returns the version number.
        /// </summary>
        public abstract string Value { get; }
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="LayerCondition"/> class.
		/// </summary>
		/// <param name="op">The op.</param>
		public LayerCondition(Operator op)
		{
			_op = op;

            // This runs in the base constructor, before any subclass field initializer or
            // constructor body. SupportedOperators and Name must therefore come from static data,
            // not instance fields. LayerUnknownCondition works here because it passes Equal and
            // draws on a static list of every operator.
            if (!SupportedOperators.Contains(_op))
                throw new ArgumentException(String.Format("{0} condition only accepts operators: {1}", Name, String.Join(", ", SupportedOperators)));
		}
	    #endregion
	    #region Methods
		/// <summary>
		/// Tests the specified env.
		/// </summary>
		/// <param name="env">The env.</param>
		/// <returns><c>true</c> if the specified env meets the <see cref="LayerCondition"/> criteria; otherwise <c>false</c>.</returns>
		public abstract bool Test(EnvironmentStats env);

		/// <summary>
		/// Saves the specified writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public abstract void Save(XmlTextWriter writer);
		#endregion

		#region Static methods
		/// <summary>
		/// Basically just a factory method to create one of the conditions subclasses.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <returns><see cref="LayerCondition"/>.</returns>
		public static LayerCondition Load(XmlTextReader reader)
		{
			// The reader must be positioned on a Condition start element; only its attributes are
			// read here, before a subclass loader is chosen.
			string variable = reader.GetAttribute("variable");
			if (String.IsNullOrEmpty(variable))
				throw new InvalidConfigException("Missing condition attribute: variable");

			// A missing or empty operator attribute defaults to Equal, which is how an
			// APPARCHITECTURE condition with no operator attribute loads.
			Operator op = Operator.Equal;
			var opStr = reader.GetAttribute("operator");
			// Names are matched ignoring case, and numeric text also parses. A parsed value that
			// the chosen subclass does not support makes its constructor throw ArgumentException;
			// such a condition is not kept as unknown.
			if (!string.IsNullOrEmpty(opStr) && !Enum.TryParse(opStr, true, out op))
			{
				// A BOOL group whose operator cannot be parsed still has its children loaded, so
				// the whole group can be saved back with them.
				if (string.Equals(variable, LayerBoolCondition.Variable, StringComparison.OrdinalIgnoreCase))
				{
					return LayerUnknownCondition.ForGroup(variable, opStr, LayerBoolCondition.ReadChildren(reader));
				}
				return LayerUnknownCondition.Load(reader);
			}
			// Variable names are matched ignoring case, so "os" and "OS" both select the OS
			// condition. Any variable not listed is kept as unknown, and its XML is preserved.
			switch (variable.ToUpperInvariant())
			{
				case "OS":
					return LayerOSCondition.Load(op, reader);
				case LayerBoolCondition.Variable:
					return LayerBoolCondition.Load(op, reader);
				case LayerIECondition.Variable:
					return LayerIECondition.Load(op, reader);
				case LayerPlatformCondition.Variable:
					return LayerPlatformCondition.Load(op, reader);
				case LayerAppArchitectureCondition.Variable:
					return LayerAppArchitectureCondition.Load(op, reader);
				case "OSARCHITECTURE":
					return LayerOSArchitectureCondition.Load(op, reader);
				case "KEY":
					return LayerKeyCondition.Load(op, reader);
				case "FILE":
					return LayerFileCondition.Load(op, reader);
				case "LAYERVARIABLE":
					return LayerVariableCondition.Load(op, reader);
				default:
					return LayerUnknownCondition.Load(reader);
			}
		}

		/// <summary>
		/// Converts the operator to a string.
		/// </summary>
		/// <param name="op">The op.</param>
		/// <returns>System.String.</returns>
		protected static string OperatorToString(Operator op)
		{
			// Comparison operators map to symbols, while logical and existence operators print
			// their enum names. For example, GreaterEqual gives ">=" and AND gives "AND".
			switch (op)
			{
				case Operator.Less:
					return "<";
				case Operator.LessEqual:
					return "<=";
				case Operator.Equal:
					return "==";
				case Operator.NotEqual:
					return "!=";
				case Operator.Greater:
					return ">";
				case Operator.GreaterEqual:
					return ">=";
                case Operator.AND:
                case Operator.OR:
                case Operator.NOT:
                    return op.ToString();
                case Operator.Exists:
                case Operator.DoesNotExist:
					return op.ToString();
				default:
					throw new ArgumentException("Unknown operator: " + op);
			}
        }
	    #endregion
	}

    public sealed class LayerPlatformCondition : LayerCondition
    {
        /// <summary>
        /// Canonical spellings. A platform value that matches one of these, ignoring case, is
        /// stored in this form.
        /// </summary>
        private static readonly string[] RuntimePlatforms = { "Windows", "macOS", "iOS", "Android", "Linux", };

        public const string Variable = "PLATFORM";

        /// <summary>
        /// Gets a list of supported operators for the condition.
        /// </summary>
        public static readonly List<Operator> Operators = new List<Operator>(new[] { Operator.Equal, Operator.NotEqual });

        public override string Name { get { return Variable; } }

        public override List<Operator> SupportedOperators { get { return Operators; } }

        public string Platform { get; }

        public override string Value { get { return Platform; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayerPlatformCondition"/> class.
        /// </summary>
        /// <param name="op">The operator.</param>
        /// <param name="platform">The platform name.</param>
        public LayerPlatformCondition(Operator op, string platform) : base(op)
        {
            Platform = ParsePlatform(platform);
        }

        /// <summary>
        /// Returns the canonical spelling, for example "MACOS" becomes "macOS". Null or any other
        /// value throws InvalidConfigException.
        /// </summary>
        internal static string ParsePlatform(string value)
        {
            foreach (var name in RuntimePlatforms)
            {
                if (string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            throw new InvalidConfigException("Unknown platform condition value: " + value);
        }

        /// <summary>
        /// Tests if the condition passes for the given environment stats.
        /// </summary>
        /// <param name="env">The env.</param>
        /// <returns><c>true</c> if the condition passes, <c>false</c> if not.</returns>
        public override bool Test(EnvironmentStats env)
        {
            if (env is null)
                throw new ArgumentNullException("env");

            return false;
        }

        /// <summary>
        /// Saves the condition to the specified xml format writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("variable", Variable);
            writer.WriteAttributeString("operator", Op.ToString());
            // The platform is always written in its canonical spelling, whatever case the source
            // file used.
            writer.WriteAttributeString("value", Value);
        }

        /// <summary>
        /// Loads the specified op.
        /// </summary>
        /// <param name="op">The op.</param>
        /// <param name="reader">The reader.</param>
        /// <returns>LayerPlatformCondition.</returns>
        /// <exception cref="InvalidConfigException"></exception>
        public static LayerPlatformCondition Load(Operator op, XmlTextReader reader)
        {
            return new LayerPlatformCondition(op, ParsePlatform(reader.GetAttribute("value")));
        }

        public override string ToString()
        {
            return $"platform {OperatorToString(Op)} {Value}";
        }
    }

    /// <summary>
    /// Tag data from XML that has not been processed.
    /// </summary>
    public sealed class LayerUnknownCondition : LayerCondition
    {
        /// <summary>
        /// Every attribute of the loaded element in document order, kept so that Save can write the
        /// element back exactly. It is null for instances not created by Load.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _xmlAttributes;
        /// <summary>
        /// Raw inner XML of the loaded element, written back unchanged; null when the element was
        /// empty.
        /// </summary>
        private readonly string _xmlInner;
        private readonly string _value;
        /// <summary>
        /// Set only for BOOL groups whose operator could not be parsed; null otherwise.
        /// </summary>
        private readonly List<LayerCondition> _conditions;

        /// <summary>
        /// Gets the variable.
        /// </summary>
        public string Variable { get; }

        /// <summary>
        /// Gets the operator as written in the XML.
        /// </summary>
        public string RawOperator { get; }

		/// <summary>
		/// Every Operator value. It lets the base constructor accept the Equal placeholder, and it
		/// is static so that it is ready before any instance exists.
		/// </summary>
		private static readonly List<Operator> AnyOperator = Enum.GetValues(typeof(Operator)).Cast<Operator>().ToList();

        /// <summary>
        /// Gets a list of supported operators for the condition.
        /// </summary>
        public override List<Operator> SupportedOperators => AnyOperator;

        public override string Name => Variable;

        /// <summary>
        /// Gets the value of the condition.
        /// </summary>
        /// <value>Count of child conditions when this node is a nested group, otherwise the written value.</value>
        public override string Value
        {
            get
            {
                // A group reports how many children it has, for example "3" for three nested
                // conditions, because it has no written value of its own.
                if (_conditions != null)
                    return _conditions.Count.ToString();

                return _value;
            }
        }

        /// <summary>
        /// Child conditions for nested groups (e.g. <c>BOOL</c> with an unknown operator containing several <c>Condition</c> elements);
        /// <c>null</c> for other tags.
        /// </summary>
        public IList<LayerCondition> Conditions => _conditions;

        public LayerUnknownCondition(string variable, string op, string value)
            : base(Operator.Equal)
        {
            Variable = variable;
            RawOperator = op;
            _value = value;
        }

        /// <summary>
        /// Pulls variable, operator and value out of the captured attributes, then keeps the full
        /// list and the inner XML for saving.
        /// </summary>
        private LayerUnknownCondition(List<KeyValuePair<string, string>> attributes, string inner)
            : this(
                _Attribute(attributes, "variable"),
                _Attribute(attributes, "operator"),
                _Attribute(attributes, "value"))
        {
            _xmlAttributes = attributes;
            _xmlInner = inner;
        }

        internal static LayerUnknownCondition ForGroup(string variable, string op, List<LayerCondition> conditions)
        {
            return new LayerUnknownCondition(variable, op, conditions);
        }

        private LayerUnknownCondition(string variable, string op, List<LayerCondition> conditions)
            : this(variable, op, (string)null)
        {
            _conditions = conditions;
        }

        /// <summary>
        /// Returns the first pair whose name matches exactly, case included, or null if none does.
        /// </summary>
        private static string _Attribute(List<KeyValuePair<string, string>> attributes, string name)
        {
            foreach (var pair in attributes)
            {
                if (pair.Key == name)
                    return pair.Value;
            }

            return null;
        }

        public override bool Test(EnvironmentStats env)
        {
            // An unrecognised condition never passes, so a layer guarded by one is not applied,
            // and a NOT over it yields true.
            return false;
        }

        public override void Save(XmlTextWriter writer)
        {
            // There are three forms: a group writes its attributes and re-nests its children; an
            // instance built from parts writes only the non-null parts; a loaded element is
            // replayed attribute by attribute together with its raw inner XML.
            if (_conditions != null)
            {
                writer.WriteAttributeString("variable", Variable);
                writer.WriteAttributeString("operator", RawOperator);
                foreach (LayerCondition child in _conditions)
                {
                    writer.WriteStartElement(LayerCondition.NodeName);
                    child.Save(writer);
                    writer.WriteEndElement();
                }
                return;
            }

            if (_xmlAttributes == null)
            {
                writer.WriteAttributeString("variable", Variable);
                if (RawOperator != null)
                    writer.WriteAttributeString("operator", RawOperator);
                if (_value != null)
                    writer.WriteAttributeString("value", _value);
                return;
            }

            // Replays the original attributes, including any that this code does not otherwise
            // use.
            foreach (var pair in _xmlAttributes)
            {
                writer.WriteAttributeString(pair.Key, pair.Value);
            }
            
            if (!string.IsNullOrEmpty(_xmlInner))
                writer.WriteRaw(_xmlInner);
        }

        internal static LayerUnknownCondition Load(XmlTextReader reader)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            // Every attribute is collected in document order. MoveToElement then returns the
            // reader to the element, so that IsEmptyElement and ReadSubtree below act on the
            // element and not on an attribute.
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    pairs.Add(new KeyValuePair<string, string>(reader.Name, reader.Value));
                }
                while (reader.MoveToNextAttribute());

                reader.MoveToElement();
            }

            string inner = null;
            if (!reader.IsEmptyElement)
            {
                // ReadInnerXml on the subtree reader captures the children as text. When the
                // subtree reader is disposed, the original reader sits on this element's end tag,
                // which ReadChildren passes over as a deeper end tag.
                using (var sub = reader.ReadSubtree())
                {
                    sub.MoveToContent();
                    inner = sub.ReadInnerXml();
                }
            }
            return new LayerUnknownCondition(pairs, inner);
        }

        public override string ToString()
        {
            return $"unknown condition {Variable} {RawOperator} {_value}";
        }
    }

    /// <summary>
    /// Compares the major version of the detected browser with an integer. For example, IE
    /// 11.0.9600 tested with GreaterEqual 9 compares 11 &gt;= 9 and passes.
    /// </summary>
    public class LayerIECondition : LayerCondition
    {
        public const string Variable = "IE";

        /// <summary>
        /// Gets a list of supported operators for the condition.
        /// </summary>
#pragma warning disable S2368
        public static readonly List<Operator> Operators = new List<Operator>(new[] { Operator.Less, Operator.LessEqual, Operator.Equal, Operator.GreaterEqual, Operator.Greater, Operator.NotEqual });
#pragma warning restore S2368

        private int _value;

        public override string Name
        {
            get { return Variable; }
        }
        
		public override string Value
        {
			get { return _value.ToString(); }
        }
        
        public override List<Operator> SupportedOperators
        {
            get { return Operators; }
        }

        public LayerIECondition(Operator op, int value)
			: base(op)
		{
			_value = value;
		}
		
        #region Methods
        
		public override bool Test(EnvironmentStats env)
		{
	        if (env == null)
	            throw new ArgumentNullException("env");
			// When no IE version is known, the condition fails for every operator, including
			// NotEqual.
			if (env.IEVersion == null)
				return false;
				
			return this._Test(env.IEVersion);
		}

		private bool _Test(Version version)
		{
			switch (this.Op)
			{
				case Operator.Less:
					// Only Major is compared; minor, build and revision numbers are ignored.
					return (version.Major < this._value);
				case Operator.LessEqual:
					return (version.Major <= this._value);
				case Operator.Equal:
					return (version.Major == this._value);
				case Operator.GreaterEqual:
					return (version.Major >= this._value);
				case Operator.Greater:
					return (version.Major > this._value);
				case Operator.NotEqual:
					return !(version.Major == this._value);
				default:
					throw new ArgumentException("IE Condition only accepts Less, LessThan, Equal, GreaterThan, Greater, or NotEqual operators.");
			}
		}

		public override void Save(XmlTextWriter writer)
        {
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("operator", this.Op.ToString());
			writer.WriteAttributeString("value", this._value.ToString());
		}
		#endregion

		#region Static methods

		public static LayerIECondition Load(Operator op, XmlTextReader reader)
		{
			int val;
			// A missing or non-integer value attribute throws ArgumentException.
			if(!int.TryParse(reader.GetAttribute("value"), out val))
				throw new ArgumentException("Value must be an integer");
				
			return new LayerIECondition(op, val);
		}
		#endregion

		public override string ToString()
		{
			return $"ie {OperatorToString(Op)} {Value}";
		}
	}

    public class LayerAppArchitectureCondition : LayerCondition
    {
        public const string Variable = "APPARCHITECTURE";

        /// <summary>
        /// Gets a list of supported operators for the condition.
        /// </summary>
        public static readonly List<Operator> Operators = new List<Operator>(new[] { Operator.Equal });

        /// <summary>
        /// Architecture that the application must run on; the operator is always Equal.
        /// </summary>
        private OSArchitecture _val;
		
        public override string Name
        {
            get { return Variable; }
        }
        
        public override string Value
        {
			get { return _val.ToString(); }
        }

        public OSArchitecture Architecture
        {
            get { return _val; }
        }
        
        public override List<Operator> SupportedOperators
        {
            get { return Operators; }
        }
        
        /// <summary>
        /// The operator is fixed to Equal; Load does not pass the operator it receives to this
        /// constructor.
        /// </summary>
        public LayerAppArchitectureCondition(OSArchitecture val)
        : base(Operator.Equal)
        {
            _val = val;
        }
		
        public override bool Test(EnvironmentStats env)
        {
	        if (env == null)
	            throw new ArgumentNullException("env");
			// An unknown architecture counts as a fail, not an error.
			if (env.Architecture == null)
				return false;
			else
			{
				switch(_val)
				{
					case OSArchitecture.x64:
						return (env.Architecture == OSArchitecture.x64);

					case OSArchitecture.x86:
						return (env.Architecture == OSArchitecture.x86);

					case OSArchitecture.Arm64:
						return env.Architecture == OSArchitecture.Arm64;

					default:
						// Any architecture outside x86, x64 and Arm64 throws at test time, not at
						// load time.
						throw new ArgumentException("MACHINE conditions only accept x86, x64, and Arm64 values");
				}
			}
		}

		public override void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("variable", Variable);
			// No operator attribute is written. On reload, LayerCondition.Load defaults the
			// missing operator to Equal, the only one this type accepts.
			writer.WriteAttributeString("value", this._val.ToString());
		}

		#region Static methods

	    public static LayerAppArchitectureCondition Load(Operator op, XmlTextReader reader)
		{
			string val = reader.GetAttribute("value");

			// The value is parsed ignoring case; a missing value or one that names no
			// OSArchitecture member makes Enum.Parse throw.
			return new LayerAppArchitectureCondition((OSArchitecture)Enum.Parse(typeof(OSArchitecture), val, true));
		}
		
		/// <summary>
		/// Display text for an architecture. The x86 and x64 strings come from resources, while
		/// Arm64 uses a fixed string.
		/// </summary>
		public static string GetMachineValueString(OSArchitecture machineValue)
		{
			switch(machineValue)
			{
				case OSArchitecture.x86:
					return Properties.Resources.x86;

				case OSArchitecture.x64:
					return Properties.Resources.x64;

				case OSArchitecture.Arm64:
					return "ARM64";

				default:
					throw new ArgumentException("MACHINE conditions only accept x86, x64, and Arm64 values");
			}
		}
		#endregion

		public override string ToString()
		{
			return $"app architecture is {Value}";
		}
	}
	#endregion
}
