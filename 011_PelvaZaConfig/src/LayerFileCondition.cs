using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
	/// <summary>
	/// Defines a condition that is matched when a explicit file path
	///  does not exist or does  exist
	/// </summary>
	public class LayerFileCondition : LayerCondition
	{
		/// <summary>
		/// The value is a file path stored exactly as given, with no normalization.
		/// </summary>
		public const string Variable = "FILE";

		private readonly string _filePath;

		/// <summary>
		/// Name of the lookup class knhere e.g. <see cref="EnvironmentVariables.Variable"/>
		/// </summary>
		public override string Name
		{
			get { return Variable; }
		}
		/// <summary>
		/// Class varibale meaning
		/// </summary>
		public override string Value
		{
			get { return _filePath; }
		}

		public static readonly List<LayerCondition.Operator> Operators = new List<LayerCondition.Operator>(new LayerCondition.Operator[] { LayerCondition.Operator.Exists, LayerCondition.Operator.DoesNotExist });
		public override List<LayerCondition.Operator> SupportedOperators
		{
			get { return Operators; }
		}

		/// <summary>
		/// Null or empty paths throw an ArgumentException, which also happens on Load when the
		/// value attribute is missing.
		/// </summary>
		public LayerFileCondition(LayerCondition.Operator op, string filePath)
			: base(op)
		{
			_filePath = filePath;
			if (string.IsNullOrEmpty(_filePath))
			{
				throw new ArgumentException("The directory or file path must be specified");
			}
		}
		public override bool Test(EnvironmentStats env)
		{
			return false; //Parser is not written to handle this yet
		}

		public override void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("variable", Variable);
			writer.WriteAttributeString("operator", this.Op.ToString());
			writer.WriteAttributeString("value", _filePath);
		}
		public static LayerFileCondition Load(LayerCondition.Operator op, XmlTextReader reader)
		{
			string filePath = reader.GetAttribute("value");
			return new LayerFileCondition(op, filePath);
		}

		public override string ToString()
		{
			return this.Op + "(\"" + this.Value + "\")";
		}
	}
}
