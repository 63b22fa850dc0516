using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
	/// <summary>
	/// Defines a condition that is matched only when a named runtime
	/// variable has (or does not have) a specific value.
	/// </summary>
	public class LayerVariableCondition : LayerCondition
	{
		public const string Variable = "LAYERVARIABLE";
		public const char KeyValueSeparator = '=';

		private readonly string _key;
		private readonly string _expectedValue;

		/// <summary>
		/// Name of the condition type
		/// </summary>
		public override string Name
		{
			get { return Variable; }
		}
		/// <summary>
		/// The variable name portion of the condition
		/// </summary>
		public string Key
		{
			get { return _key; }
		}
		/// <summary>
		/// The value portion of the condition.  May be empty for
		/// Exists/DoesNotExist conditions.
		/// </summary>
		public string ExpectedValue
		{
			get { return _expectedValue; }
		}
		/// <summary>
		/// Serialized form used by clients that only know about the base
		/// condition structure: "key=value" for Equal/NotEqual and "key" for
		/// Exists/DoesNotExist.
		/// </summary>
		public override string Value
		{
			// An empty expected value means Exists or DoesNotExist, so only the key is packed. For
			// example key "mode" with value "x" packs as "mode=x".
			get { return _expectedValue.Length == 0 ? _key : (_key + KeyValueSeparator + _expectedValue); }
		}

		public static readonly List<LayerCondition.Operator> Operators =
			new List<LayerCondition.Operator>(new LayerCondition.Operator[] {
				LayerCondition.Operator.Equal,
				LayerCondition.Operator.NotEqual,
				LayerCondition.Operator.Exists,
				LayerCondition.Operator.DoesNotExist,
			});
		public override List<LayerCondition.Operator> SupportedOperators
		{
			get { return Operators; }
		}

		public LayerVariableCondition(LayerCondition.Operator op, string key, string expectedValue)
			: base(op)
		{
			_key = _NormalizeIdentifier(key, "variable key");

			// Equal and NotEqual require a value; the other operators must not have one and store
			// it as an empty string.
			if ((op == LayerCondition.Operator.Equal) || (op == LayerCondition.Operator.NotEqual))
			{
				_expectedValue = _NormalizeIdentifier(expectedValue, "variable value");
			}
			else
			{
				if (!string.IsNullOrEmpty(expectedValue))
				{
					throw new ArgumentException("A value cannot be specified with the " + op.ToString() + " operator");
				}
				_expectedValue = string.Empty;
			}
		}

		/// <summary>
		/// Parses the form serialized by <see cref="Value"/>.
		/// </summary>
		public static LayerVariableCondition FromPackedValue(LayerCondition.Operator op, string packed)
		{
			if (string.IsNullOrEmpty(packed))
			{
				throw new InvalidConfigException("Empty LAYERVARIABLE condition value");
			}

			if ((op == LayerCondition.Operator.Equal) || (op == LayerCondition.Operator.NotEqual))
			{
				// Splits at the first '='. Any later '=' stays in the value, which then fails
				// normalization.
				int i = packed.IndexOf(KeyValueSeparator);
				if (i < 0)
				{
					throw new InvalidConfigException("LAYERVARIABLE " + op.ToString() + " condition value is missing the key=value separator: " + packed);
				}
				return new LayerVariableCondition(op, packed.Substring(0, i), packed.Substring(i + 1));
			}

			return new LayerVariableCondition(op, packed, null);
		}

		/// <summary>
		/// Parses an assignment of the form "key=value" into its normalized
		/// key/value parts.
		/// </summary>
		public static bool TryParseAssignment(string assignment, out string key, out string value)
		{
			key = null;
			value = null;

			if (string.IsNullOrEmpty(assignment))
			{
				return false;
			}

			int i = assignment.IndexOf(KeyValueSeparator);
			// The separator must have at least one character on each side: "=v" and "k=" are both
			// rejected.
			if ((i <= 0) || (i == assignment.Length - 1))
			{
				return false;
			}

			string normalizedKey, normalizedValue;
			if (!_TryNormalizeIdentifier(assignment.Substring(0, i), out normalizedKey) ||
				!_TryNormalizeIdentifier(assignment.Substring(i + 1), out normalizedValue))
			{
				return false;
			}

			key = normalizedKey;
			value = normalizedValue;
			return true;
		}

		public override bool Test(EnvironmentStats env)
		{
			return false; //Parser is not written to handle this yet
		}

		public override void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("key", _key);
			writer.WriteAttributeString("operator", this.Op.ToString());
			if (_expectedValue.Length != 0)
			{
				writer.WriteAttributeString("value", _expectedValue);
			}
		}
		public static LayerVariableCondition Load(LayerCondition.Operator op, XmlTextReader reader)
		{
			string key = reader.GetAttribute("key");
			string expectedValue = reader.GetAttribute("value");

			return new LayerVariableCondition(op, key, expectedValue);
		}

		public override string ToString()
		{
			return this.Op + "(\"" + this.Value + "\")";
		}

		private static string _NormalizeIdentifier(string identifier, string what)
		{
			if (string.IsNullOrEmpty(identifier))
			{
				throw new ArgumentException("The " + what + " must be specified");
			}

			string normalized;
			if (!_TryNormalizeIdentifier(identifier, out normalized))
			{
				throw new ArgumentException("The " + what + " '" + identifier + "' may only contain letters, digits, and hyphens");
			}
			return normalized;
		}

		//Variable names and values are case insensitive and are displayed normalized
		//in lower case.
		private static bool _TryNormalizeIdentifier(string identifier, out string normalized)
		{
			normalized = null;
			if (string.IsNullOrEmpty(identifier))
			{
				return false;
			}
			string lower = identifier.ToLowerInvariant();
			foreach (char c in lower)
			{
				if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && (c != '-'))
				{
					return false;
				}
			}
			normalized = lower;
			return true;
		}
	}
}
