/*
 * Models install-layer conditions that are tested against an EnvironmentStats snapshot, read from
 * and written to XML, and rendered as readable text. LayerCondition.Load reads the variable and
 * operator attributes of a condition element, then hands the reader to the matching subclass's
 * static Load. LayerBoolCondition holds child conditions and combines their Test results with AND,
 * OR or NOT; it nests through the same Load dispatcher. Leaf conditions compare one environment
 * value (IE major version, OS release or 64-bit flag) with a stored operand and return false when
 * that value is unknown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Braretro.Common.Config.Properties;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Boolean node of a condition tree, whose children may be leaf conditions or further BOOL
	/// nodes.
	/// </summary>
	public class LayerBoolCondition : LayerCondition
	{
		public static readonly List<Operator> Operators =
			new List<Operator> { Operator.AND, Operator.OR, Operator.NOT };

		public const string Variable = "BOOL";

		#region Public Properties
		public override string Name { get { return Variable; } }
		/// <summary>
		/// A BOOL node has no operand of its own, so it has no value text.
		/// </summary>
		public override string Value { get { return null; } }

		public override List<Operator> SupportedOperators
		{
			get { return Operators; }
		}

		/// <summary>
		/// Returns the live child list; Load fills it through this property, so callers can also
		/// add to it directly.
		/// </summary>
		public List<LayerCondition> Conditions
		{
			get { return this._listConditions; }
		}
		#endregion

		#region Private Member Variables
		/// <summary>
		/// Child order matters: AND and OR stop at the first deciding child, and NOT reads only the
		/// first.
		/// </summary>
		private List<LayerCondition> _listConditions = new List<LayerCondition>();
		#endregion

		#region Public Methods

		// Constructor
		public LayerBoolCondition(Operator op)
			: base(op)
		{
		}

		// Test
		public override bool Test(EnvironmentStats env)
		{
			// Only this top-level call checks env; each child's own Test checks it again.
			if (env == null)
			{
				throw new ArgumentNullException("env");
			}

			return _Test(env);
		}

		private bool _Test(EnvironmentStats env)
		{
			switch (this.Op)
			{
				// Short-circuits on the first false child; an empty list yields true.
				case Operator.AND:
					foreach (LayerCondition listCondition in this._listConditions)
					{
						if (!listCondition.Test(env))
						{
							return false;
						}
					}
					return true;
				// Short-circuits on the first true child; an empty list yields false.
				case Operator.OR:
					foreach (LayerCondition listCondition in this._listConditions)
					{
						if (listCondition.Test(env))
						{
							return true;
						}
					}
					return false;

				case Operator.NOT:
					// Only the first child is negated and any further children are ignored; an
					// empty NOT yields false, not true.
					if (this._listConditions.Count > 0)
					{
						return !this._listConditions[0].Test(env);
					}
					return false;
				default:
					throw new ArgumentException("BOOL Condition only accepts OR, AND, or NOT operators.");
			}
		}

		// Save
		public override void Save(XmlTextWriter writer)
		{
			// The caller has already opened this condition's element; attributes must be written
			// before any child element starts.
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("operator", Op.ToString());
			foreach (LayerCondition listCondition in this._listConditions)
			{
				// Each child gets its own Condition element here, because a child's Save writes
				// only attributes and its own nested content.
				writer.WriteStartElement(NodeName);
				listCondition.Save(writer);
				writer.WriteEndElement();
			}
		}

		// Load
		public static LayerBoolCondition Load(Operator op, XmlTextReader reader)
		{
			LayerBoolCondition result = new LayerBoolCondition(op);
			// A self-closing BOOL element has no end tag to wait for, so reading on would consume
			// sibling nodes; it yields an empty child list.
			if (reader.IsEmptyElement)
			{
				return result;
			}
			int depth = reader.Depth;
			
			// Reads child elements until the end element at this BOOL node's depth, which is its
			// closing tag. A leaf child's own closing tag sits one level deeper and is skipped. A
			// self-closing child emits no end element and is read as a single Element node.
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
				{
					// The reader is on the child element, so the dispatcher reads its attributes
					// there; a nested BOOL child reads on through its own end tag before
					// returning, so this loop resumes after it.
					result.Conditions.Add(LayerCondition.Load(reader));
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
				{
					break;
				}
			}

			return result;
		}

		// ToString
		public override string ToString()
		{
			var sb = new StringBuilder();
			// Renders infix text with nested BOOL children in parentheses, e.g. an AND of ie >= 8
			// and an OR of ie == 9 and ie == 10 gives "ie >= 8 AND ( ie == 9 OR ie == 10 )".
			switch (Op)
			{
				case Operator.AND:
				case Operator.OR:
					if (this.Conditions[0] is LayerBoolCondition)
					{
						sb.AppendFormat("( {0} )", this.Conditions[0]);
					}
					else
					{
						sb.Append(this.Conditions[0]);
					}
					for (int i = 1; i < this.Conditions.Count; ++i)
					{
						sb.AppendFormat(" {0} ", OperatorToString(Op));
						if (this.Conditions[i] is LayerBoolCondition)
						{
							sb.AppendFormat("( {0} )", this.Conditions[i]);
						}
						else
						{
							sb.Append(this.Conditions[i]);
						}
					}
					break;
				case Operator.NOT:
					// NOT prints as a prefix over its first child only, e.g. "NOT ie == 8".
					sb.AppendFormat("{0} ", OperatorToString(Op));
					if (this.Conditions[0] is LayerBoolCondition)
					{
						sb.AppendFormat("( {0} )", this.Conditions[0]);
					}
					else
					{
						sb.Append(this.Conditions[0]);
					}
					break;			
			}
			return sb.ToString();
		}
		#endregion
	}

	/// <summary>
	/// Base of every condition: each subclass supplies its name, operand text, allowed operators,
	/// Test and Save, plus a static Load that the dispatcher below calls.
	/// </summary>
	public abstract class LayerCondition
	{
		// Used as a node when the item is part of a conditions list
		// This does NOT include the node where it is in a list of conditions
		//	The node is ONLY for the condition
		public const string NodeName = "Condition";

		/// <summary>
		/// Member names are what Save writes in operator attributes and what Enum.Parse reads back,
		/// so they must stay unchanged.
		/// </summary>
		[RenameSymbol(false)]
		public enum Operator
		{
			Less,
			LessEqual,
			Equal,
			NotEqual,
			GreaterEqual,
			Greater,

			AND,
			OR,
			NOT,

			Exists,
			DoesNotExist
		}

		private Operator _op;

		public abstract string Name { get; }
		public abstract List<Operator> SupportedOperators { get; }
		public Operator Op { get { return this._op; } }

		public abstract string Value { get; }

		/// <summary>
		/// SupportedOperators is virtual and is read here, before the derived constructor body
		/// runs, so overrides must not rely on instance fields; the shown overrides return static
		/// lists.
		/// </summary>
		public LayerCondition(Operator op)
		{
			this._op = op;

			if (!this.SupportedOperators.Contains(this._op))
			{
				throw new ArgumentException(string.Format("{0} condition only accepts operators: {1}",
					this.Name, string.Join(", ", this.SupportedOperators)));
			}
		}
		public abstract bool Test(EnvironmentStats env);
		public abstract void Save(XmlTextWriter writer);

		// Load
		public static LayerCondition Load(XmlTextReader reader)
		{
			// The reader must be positioned on the condition element itself, because attributes
			// are read from the current node.
			string sVariable = reader.GetAttribute("variable");
			if (string.IsNullOrEmpty(sVariable))
			{
				throw new InvalidConfigException("Missing condition attribute: variable");
			}

			// A missing operator attribute means Equal; parsing ignores case, so "less" becomes
			// Less, and an unknown name makes Enum.Parse throw.
			Operator op = Operator.Equal;	// (Default)
			string sOperator = reader.GetAttribute("operator");
			if (!string.IsNullOrEmpty(sOperator))
			{
				op = (Operator)Enum.Parse(typeof(Operator), sOperator, true);
			}

			// Case-insensitive match: the variable is uppercased and compared with each subclass's
			// uppercase Variable constant, e.g. "os" selects LayerOSCondition.
			switch (sVariable.ToUpperInvariant())
			{
				case LayerOSCondition.Variable:
						return LayerOSCondition.Load(op, reader);
				case LayerBoolCondition.Variable:
					return LayerBoolCondition.Load(op, reader);					
				case LayerIECondition.Variable:
					return LayerIECondition.Load(op, reader);
				case LayerAppArchitectureCondition.Variable:
					return LayerAppArchitectureCondition.Load(op, reader);
				case LayerOSArchitectureCondition.Variable:
					return LayerOSArchitectureCondition.Load(op, reader);
				case LayerKeyCondition.Variable:
					return LayerKeyCondition.Load(op, reader);
				case LayerFileCondition.Variable:
					return LayerFileCondition.Load(op, reader);
				default:
					throw new InvalidConfigException("Unknown condition variable: " + sVariable);
			}
		}

		// OperatorToString
		protected static string OperatorToString(Operator op)
		{
			// Comparison operators map to symbols, while the logical and existence operators print
			// as their enum names.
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
				case Operator.Exists:
				case Operator.DoesNotExist:
					return op.ToString();
				default:
					throw new ArgumentException("Unknown operator: " + op.ToString());
			}
		}
	}

	/// <summary>
	/// Compares only the major part of the IE version with an integer operand.
	/// </summary>
	public class LayerIECondition : LayerCondition
	{
		public static readonly List<Operator> Operators = new List<Operator>
		                                                      {
		                                                          Operator.Less,
		                                                          Operator.LessEqual,
		                                                          Operator.Equal,
		                                                          Operator.GreaterEqual,
		                                                          Operator.Greater,
		                                                          Operator.NotEqual
		                                                      };

		public const string Variable = "IE";

		private int _value;

		public override string Name { get { return Variable; } }
		public override string Value { get { return this._value.ToString(); } }

		public override List<Operator> SupportedOperators
		{
			get { return Operators; }
		}

		public LayerIECondition(Operator op, int value)
			: base(op)
		{
			this._value = value;
		}

		public override bool Test(EnvironmentStats env)
		{
			if (env == null)
			{
				throw new ArgumentNullException("env");
			}

			// An unknown IE version makes every operator false, NotEqual included.
			if (env.IEVersion == null)
			{
				return false;
			}

			return _Test(env.IEVersion);
		}

		private bool _Test(Version version)
		{
			// Example: IE 11.0.9600 against GreaterEqual 9 compares 11 >= 9 and returns true.
			switch (Op)
			{
				case Operator.Less:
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
			writer.WriteAttributeString("operator", Op.ToString());
			writer.WriteAttributeString("value", this._value.ToString());
		}

		public static LayerIECondition Load(Operator op, XmlTextReader reader)
		{
			int value;
			// TryParse also fails on a missing attribute (null), so a missing or non-integer value
			// throws ArgumentException here rather than InvalidConfigException.
			if (!int.TryParse(reader.GetAttribute("value"), out value))
			{
				throw new ArgumentException("Value must be an integer");
			}
			return new LayerIECondition(op, value);
		}

		// ToString
		public override string ToString()
		{
			return "ie " + OperatorToString(Op) + " " + this.Value;
		}
	}

	/// <summary>
	/// Tests whether the 64-bit flag in EnvironmentStats matches an x86 or x64 operand.
	/// </summary>
	public class LayerAppArchitectureCondition : LayerCondition
	{
		public static readonly List<Operator> Operators = new List<Operator>
		                                                      {
		                                                          Operator.Equal
		                                                      };

		public const string Variable = "APPARCHITECTURE";

		private MachineValue _val;

		public override string Name { get { return Variable; } }
		public override string Value { get { return this._val.ToString(); } }
		public MachineValue Architecture { get { return this._val; } }
		public override List<Operator> SupportedOperators
		{
			get { return Operators; }
		}

		/// <summary>
		/// The operator is fixed at Equal, the only entry in Operators.
		/// </summary>
		public LayerAppArchitectureCondition(MachineValue val)
			: base(Operator.Equal)
		{
			this._val = val;
		}

		public override bool Test(EnvironmentStats env)
		{
			if (env == null)
			{
				throw new ArgumentNullException("env");
			}

			// When the 64-bit flag is unknown the test is false for both x86 and x64.
			bool? result = env.IsOS64Bit;
			if (result == null)
			{
				return false;
			}

			switch (this._val)
			{
				// x86 matches when the flag is false, and x64 matches when it is true.
				case MachineValue.x86:
					result = env.IsOS64Bit;
					return (!result.Value);
				case MachineValue.x64:
					result = env.IsOS64Bit;
					return (result.Value);
				default:
					throw new ArgumentException("MACHINE conditions only accept X86 and X64 values");
			}

		}

		/// <summary>
		/// No operator attribute is written; on load the dispatcher then defaults to Equal, which
		/// is the only allowed operator.
		/// </summary>
		public override void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("value", this._val.ToString());
		}

		public static LayerAppArchitectureCondition Load(Operator op, XmlTextReader reader)
		{
			string sVal = reader.GetAttribute("value");
			// Parsing ignores case; a missing value attribute passes null, which makes Enum.Parse
			// throw.
			return new LayerAppArchitectureCondition((MachineValue)Enum.Parse(typeof(MachineValue), sVal, true));
		}

		/// <summary>
		/// Maps each machine value to its display string from the resource table.
		/// </summary>
		public static string GetMachineValueString(MachineValue machineValue)
		{
			switch (machineValue)
			{
				case MachineValue.x86:
					return Resources.x86;
				case MachineValue.x64:
					return Resources.x64;
				default:
					throw new ArgumentException("MACHINE conditions only accept X86 and X64 values");
			}
		}

		[RenameSymbol(false)]
		public enum MachineValue
		{
			x86,
			x64
		}

		public override string ToString()
		{
			return "app architecture is " + Value;
		}
	}

	/// <summary>
	/// Maps the OS version number to an OSValue and compares enum positions, so ordering operators
	/// mean earlier or later releases.
	/// </summary>
	public class LayerOSCondition : LayerCondition
	{
		public static readonly List<Operator> Operators = new List<Operator>
		                                                      {
		                                                          Operator.Less,
		                                                          Operator.LessEqual,
		                                                          Operator.Equal,
		                                                          Operator.GreaterEqual,
		                                                          Operator.Greater,
		                                                          Operator.NotEqual
		                                                      };

		[RenameSymbol(false)]
		public enum OSValue
		{
			WinXP,
			Win2k3,
			Vista,
			Win7,
			Win8,
			Win81,
			Win10,
		}
		
		// Must be kept in sync with the highest value in OSValue
		public const OSValue LatestOsValue = OSValue.Win10;

		public const string Variable = "OS";

		/// <summary>
		/// Pairs an OSValue with an optional format string whose {0} receives the OS display name.
		/// </summary>
		public class OSValueItem
		{
			private readonly OSValue _osValue;
			private readonly string _sToStringFormat;

			public OSValue OSValue
			{
				get { return _osValue; }
			}

			/// <summary>
			/// An empty format makes ToString return the bare display name.
			/// </summary>
			public OSValueItem(OSValue osValue)
				: this(osValue, string.Empty)
			{
			}

			public OSValueItem(OSValue osValue, string sToStringFormat)
			{
				this._osValue = osValue;
				this._sToStringFormat = sToStringFormat;
			}

			public static explicit operator OSValueItem(OSValue os)
			{
				return new OSValueItem(os);
			}

			public override string ToString()
			{
				if (string.IsNullOrEmpty(this._sToStringFormat))
				{
					return GetOSValueString(this.OSValue);
				}

				return string.Format(this._sToStringFormat, GetOSValueString(this.OSValue));
			}

			/// <summary>
			/// Equality and the hash code use only the OSValue, so two items with different formats
			/// are equal.
			/// </summary>
			public override bool Equals(object obj)
			{
				OSValueItem other = obj as OSValueItem;
				if (other == null)
				{
					return false;
				}
				return other._osValue == this._osValue;
			}

			public override int GetHashCode()
			{
				return this._osValue.GetHashCode();
			}

		}

		private OSValue _val;

		public override string Name { get { return Variable; } }
		public override string Value { get { return this._val.ToString(); } }
		public override List<Operator> SupportedOperators
		{
			get { return Operators; }
		}

		public LayerOSCondition(Operator op, OSValue val)
			: base(op)
		{
			this._val = val;
		}

		public override bool Test(EnvironmentStats env)
		{
			if (env == null)
			{
				throw new ArgumentNullException("env");
			}

			if (env.OSVersion == null)
			{
				return false;
			}

			return _Test(env.OSVersion);
		}

		private bool _Test(Version version)
		{
			OSValue osVersion;

			// Major.Minor maps to a release, e.g. 6.1 is Win7 and 10.0 is Win10; any pair not
			// listed, older ones such as 5.0 included, falls through to Win10.
			if ((version.Major == 5) && (version.Minor == 1))
			{
				osVersion = OSValue.WinXP;
			}
			else if ((version.Major == 5) && (version.Minor == 2))
			{
				osVersion = OSValue.Win2k3;
			}
			else if ((version.Major == 6) && (version.Minor == 0))
			{
				osVersion = OSValue.Vista;
			}
			else if ((version.Major == 6) && (version.Minor == 1))
			{
				osVersion = OSValue.Win7;
			}
			else if ((version.Major == 6) && (version.Minor == 2))
			{
				osVersion = OSValue.Win8;
			}
            else if ((version.Major == 6) && (version.Minor == 3))
            {
                osVersion = OSValue.Win81;
            }
            else if ((version.Major == 10) && (version.Minor == 0))
            {
                osVersion = OSValue.Win10;
            }
			else
			{
                // hmm...assume win10 because we want the layer to install if OS version
                // is newer than win10, and there are no conditions specified for a newer OS
				osVersion = OSValue.Win10;
			}

			// Example: version 6.2 maps to Win8, and the condition Less Win10 then compares Win8 <
			// Win10, which is true.
			switch (Op)
			{
				case Operator.Less:
					return (osVersion < this._val);
				case Operator.LessEqual:
					return (osVersion <= this._val);
				case Operator.Greater:
					return (osVersion > this._val);
				case Operator.GreaterEqual:
					return (osVersion >= this._val);
				case Operator.Equal:
					return (osVersion == this._val);
				case Operator.NotEqual:
					return (osVersion != this._val);
				default:
					throw new ArgumentException("OS Condition only accepts Less, LessThan, Equal, GreaterThan, Greater, or NotEqual operators.");
			}
		}

		public override void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("operator", Op.ToString());
			writer.WriteAttributeString("value", this._val.ToString());
		}

		// ToString
		public override string ToString()
		{
			// Prints the display name in quotes, e.g. os >= "<display name of Win7>".
			return "os " + OperatorToString(Op) + " \"" + GetOSValueString(this._val) + "\"";
		}

		public static LayerOSCondition Load(Operator op, XmlTextReader reader)
		{
			string sVal = reader.GetAttribute("value");
			// Parsing ignores case; a missing or unknown value makes Enum.Parse throw.
			OSValue val = (OSValue)Enum.Parse(typeof(OSValue), sVal, true);			
			return new LayerOSCondition(op, val);
		}

		/// <summary>
		/// Display strings come from the resource table; a value without a case here throws.
		/// </summary>
		public static string GetOSValueString(OSValue osValue)
		{
			switch (osValue)
			{
				case OSValue.WinXP:
					return Resources.WinXP;
				case OSValue.Win2k3:
					return Resources.Win2k3;
				case OSValue.Vista:
					return Resources.Vista;
				case OSValue.Win7:
					return Resources.Win7;
				case OSValue.Win8:
					return Resources.Win8;
				case OSValue.Win81:
					return Resources.Win81;
			    case OSValue.Win10:
			        return Resources.Win10;

				default:
					throw new ArgumentException("Unknown value: " + osValue.ToString());
			}
		}
	}
}
