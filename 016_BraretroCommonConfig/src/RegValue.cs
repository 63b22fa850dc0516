/*
 * Holds one registry value of one of these kinds: binary, 32-bit, 64-bit, a plain or expandable
 * string with optional path tuples, or a string array with a tuple array for each string. Each
 * constructor fills one payload and sets the rest to null, and ValueText and SaveInline tell the
 * kind by which payload is non-null. SaveInline writes a type attribute plus either a value
 * attribute or child String elements. LoadInline maps the type name back to the matching
 * constructor, so the two round-trip. Path tuples are stored in XML as comma-separated integers.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
	public struct RegValue
	{
		public const string XmlName = "Value";
		/// <summary>
		/// The default struct has every payload null, so SaveInline writes it as Binary with an
		/// empty value.
		/// </summary>
		public static readonly RegValue Empty;

		private const string c_sStringName              = "String";

		private const string c_sTypeAttribute           = "type";
		private const string c_sValueAttribute          = "value";
		private const string c_sPathInfoTuplesAttribute = "pathInformationTuples";

		private const string c_sStringArrayType         = "StringArray";
		private const string c_sUInt32Type              = "DWORD";
		private const string c_sUInt64Type              = "QWORD";
		private const string c_sExpandStringType        = "ExpandString";
		private const string c_sStringType              = "String";
		private const string c_sBinaryType              = "Binary";

		private readonly byte[] _abBlobValue;
		private readonly UInt32? _ulUInt32Value;
		private readonly UInt64? _ulUInt64Value;
		private readonly string _sStringValue;
		private readonly bool _fExpandable;
		private readonly int[] _aPathInfoTuples;

		private string[] _aStringArrayValue;
		private int[][] _aPathInfoTuplesArray;

		public byte[] BlobValue             { get { return _abBlobValue; } }
		public UInt32? UInt32Value          { get { return _ulUInt32Value; } }
		public UInt64? UInt64Value          { get { return _ulUInt64Value; } }
		/// <summary>
		/// Split by _fExpandable, so StringValue and ExpandStringValue are never both non-null.
		/// AnyStringValue ignores the flag.
		/// </summary>
		public string StringValue           { get { return _fExpandable ? null : _sStringValue; } }
		public string ExpandStringValue     { get { return _fExpandable ? _sStringValue : null; } }
		public string AnyStringValue        { get { return _sStringValue; } }
		public bool Expandable              { get { return _fExpandable; } }
		public int[] PathInformationTuples  { get { return _aPathInfoTuples; } }
		public string[] StringArrayValue    { get { return _aStringArrayValue; } }
		public int[][] PathInformationTuplesArray { get { return _aPathInfoTuplesArray; } }

		/// <summary>
		/// Checks payloads in this order: the blob through Util.BlobToString, the string, the first
		/// array element ("" for an empty array), then the integers as decimal text. Returns ""
		/// when none is set.
		/// </summary>
		public String ValueText
		{
			get
			{
				if (_abBlobValue != null)
				{
					return Util.BlobToString(_abBlobValue);
				}
				if (_sStringValue != null)
				{
					return _sStringValue;
				}
				if (_aStringArrayValue != null)
				{
					if (_aStringArrayValue.Length == 0)
						return String.Empty;
					return _aStringArrayValue[0];
				}
				if (_ulUInt32Value != null)
				{
					return _ulUInt32Value.ToString();
				}
				if (_ulUInt64Value != null)
				{
					return _ulUInt64Value.ToString();
				}

				return "";
			}
		}

		public RegValue(byte[] abBlobValue)
		{
			_abBlobValue = abBlobValue;
			_ulUInt32Value = null;
			_ulUInt64Value = null;
			_sStringValue = null;
			_fExpandable = false;
			_aPathInfoTuples = null;

			_aStringArrayValue = null;
			_aPathInfoTuplesArray = null;
		}
		public RegValue(uint? ulUInt32Value)
		{
			_abBlobValue = null;
			_ulUInt32Value = ulUInt32Value;
			_ulUInt64Value = null;
			_sStringValue = null;
			_fExpandable = false;
			_aPathInfoTuples = null;

			_aStringArrayValue = null;
			_aPathInfoTuplesArray = null;
		}
		public RegValue(UInt64? ulUInt64Value)
		{
			_abBlobValue = null;
			_ulUInt32Value = null;
			_ulUInt64Value = ulUInt64Value;
			_sStringValue = null;
			_fExpandable = false;
			_aPathInfoTuples = null;

			_aStringArrayValue = null;
			_aPathInfoTuplesArray = null;
		}
		public RegValue(string sStringValue, bool fExpandable, int[] aPathInfoTuples)
		{
			_abBlobValue = null;
			_ulUInt32Value = null;
			_ulUInt64Value = null;
			_sStringValue = sStringValue;
			_fExpandable = fExpandable;
			// An empty tuple array becomes null, so a value loaded without tuples matches one
			// built with null.
			_aPathInfoTuples = (aPathInfoTuples == null || aPathInfoTuples.Length == 0) ? null : aPathInfoTuples;

			_aStringArrayValue = null;
			_aPathInfoTuplesArray = null;
		}
		public RegValue(string[] aStringArrayValue, int[][] aPathInfoTuplesArray)
		{
			_abBlobValue = null;
			_ulUInt32Value = null;
			_ulUInt64Value = null;
			_sStringValue = null;
			_fExpandable = false;
			_aPathInfoTuples = null;

			_aStringArrayValue = aStringArrayValue;
			_aPathInfoTuplesArray = aPathInfoTuplesArray;
		}

		public void SaveInline(XmlTextWriter writer)
		{
			// String arrays get no value attribute; their items go into child elements instead.
			if (_aStringArrayValue != null)
			{
				writer.WriteAttributeString(c_sTypeAttribute, c_sStringArrayType);
				_WriteStringArrayValue(writer);
			}
			else
			{
				// Determine the type string
				if (_ulUInt32Value != null)
				{
					writer.WriteAttributeString(c_sTypeAttribute, c_sUInt32Type);
				}
				else if (_ulUInt64Value != null)
				{
					writer.WriteAttributeString(c_sTypeAttribute, c_sUInt64Type);
				}
				else if (_sStringValue != null)
				{
					if (_fExpandable)
					{
						writer.WriteAttributeString(c_sTypeAttribute, c_sExpandStringType);
						WriteTupleAttribute(writer, c_sPathInfoTuplesAttribute, _aPathInfoTuples);
					}
					else
					{
						writer.WriteAttributeString(c_sTypeAttribute, c_sStringType);
						WriteTupleAttribute(writer, c_sPathInfoTuplesAttribute, _aPathInfoTuples);
					}
				}
				else
				{
					// Reached for a blob, and also when no payload is set.
					writer.WriteAttributeString(c_sTypeAttribute, c_sBinaryType);
				}

				// Write out the string representation of the value directly.
				writer.WriteAttributeString(c_sValueAttribute, ValueText);
			}
		}

		/// <summary>
		/// Joins the numbers with commas and removes the last comma, so {3, 12} gives "3,12". Null
		/// or empty writes no attribute at all.
		/// </summary>
		public static void WriteTupleAttribute(XmlWriter writer, string sName, int[] aTuples)
		{
			if (aTuples != null && aTuples.Length != 0) {
				StringBuilder sb = new StringBuilder();
				foreach (int i in aTuples) {
					sb.AppendFormat("{0},", i);
				}
				sb.Remove(sb.Length-1, 1);
				writer.WriteAttributeString(sName, sb.ToString());
			}
		}

		/// <summary>
		/// Tuples are read for every type, but only the string kinds use them. Type names compare
		/// case-sensitively. UInt32.Parse and UInt64.Parse throw on missing or malformed text, and
		/// an unknown or missing type throws.
		/// </summary>
		public static RegValue LoadInline(XmlTextReader reader)
		{
			string sType = reader.GetAttribute(c_sTypeAttribute);
			string sValue = reader.GetAttribute(c_sValueAttribute);
			int[] aTuples = ReadTupleAttribute(reader, c_sPathInfoTuplesAttribute);

			if (sType == c_sUInt32Type)
				return new RegValue(UInt32.Parse(sValue));
			else if (sType == c_sUInt64Type)
				return new RegValue(UInt64.Parse(sValue));
			else if (sType == c_sStringType)
				return new RegValue(sValue, false, aTuples);
			else if (sType == c_sExpandStringType)
				return new RegValue(sValue, true, aTuples);
			else if (sType == c_sStringArrayType)
				return _ReadStringArrayValue(reader);
			else if (sType == c_sBinaryType)
				return new RegValue(Util.StringToBlob(sValue));

			throw new Exception("Unknown reg value type: " + sType);
		}

		public static int[] ReadTupleAttribute(XmlReader reader, string sName)
		{
			return _ReadTupleString(reader.GetAttribute(sName));
		}

		/// <summary>
		/// The index i is used for both arrays, so the tuple array needs an entry for each string.
		/// </summary>
		private void _WriteStringArrayValue(XmlWriter writer)
		{
			for (int i=0; i<_aStringArrayValue.Length; i++) {

				writer.WriteStartElement(c_sStringName);
				writer.WriteAttributeString(c_sValueAttribute, _aStringArrayValue[i]);
				WriteTupleAttribute(writer, c_sPathInfoTuplesAttribute, _aPathInfoTuplesArray[i]);
				writer.WriteEndElement();
			}
		}

		private static int[] _ReadTupleString(string sTuples)
		{
			// Missing or empty text gives an empty array, not null. int.Parse throws on any piece
			// that is not an integer, including the empty piece in "1,,2".
			if (String.IsNullOrEmpty(sTuples))
				return new int[0];

			string[] a = sTuples.Split(',');
			int[] a2 = new int[a.Length];
			for (int i=0; i < a2.Length; i++)
				a2[i] = int.Parse(a[i]);
			return a2;
		}

		private static RegValue _ReadStringArrayValue(XmlReader reader)
		{
			List<string> lStrings = new List<string>();
			List<int[]> paths = new List<int[]>();

			// An empty Value element gives an empty array. Child names are not checked, and the
			// first end element seen ends the read, since the children are written as empty
			// elements.
			if (!reader.IsEmptyElement) {
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element) {
						string statement = reader.GetAttribute(c_sValueAttribute);
						lStrings.Add(statement);

						int[] paths2 = ReadTupleAttribute(reader, c_sPathInfoTuplesAttribute);
						paths.Add(paths2);
					} else if (reader.NodeType == XmlNodeType.EndElement) {
						break;
					}
				}
			}

			return new RegValue(lStrings.ToArray(), paths.ToArray());
		}
	}
}
