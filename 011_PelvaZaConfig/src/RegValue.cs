using System;
using System.IO;
using System.Xml;
using Braretro.Common.Utility;
using System.Text;

namespace PelvaZa.Config
{
	/// <summary>
	/// Registry value object, contains name and data.
	/// </summary>
	public struct RegValue
	{
		/// <summary>
		/// Element name under which a value is stored; the type and value are written as attributes
		/// of this element.
		/// </summary>
		public const string XmlName = "Value";

		/// <summary>
		/// Default struct with every field null, so ValueText gives an empty string and SaveInline
		/// writes the Binary type.
		/// </summary>
		public static readonly RegValue Empty;

		private const string c_sStringName = "String";
		private const string c_sTypeAttribute = "type";
		private const string c_sValueAttribute = "value";
		private const string c_sPathInfoTuplesAttribute = "pathInformationTuples";
		private const string c_sStringArrayType = "StringArray";
		private const string c_sUInt32Type = "DWORD";
		private const string c_sUInt64Type = "QWORD";
		private const string c_sExpandStringType = "ExpandString";
		private const string c_sStringType = "String";
		private const string c_sBinaryType = "Binary";

		/// <summary>
		/// Blob-data.
		/// </summary>
		private readonly byte[] _abBlobValue;

		/// <summary>
		/// DWORD-data.
		/// </summary>
		private readonly uint? _ulUInt32Value;

		/// <summary>
		/// QWORD-data.
		/// </summary>
		private readonly ulong? _ulUInt64Value;

		/// <summary>
		/// String or ExpandString data.
		/// </summary>
		private readonly string _sStringValue;

		/// <summary>
		/// Type of string-data, true if string is ExpandString, false otherwise.
		/// </summary>
		private readonly bool _fExpandable;

		/// <summary>
		/// Path-Information-Tuple list (used by system to transform the registry).
		/// </summary>
		private readonly int[] _aPathInfoTuples;

		/// <summary>
		/// String-Array-data.
		/// </summary>
		private string[] _aStringArrayValue;

		/// <summary>
		/// Path-Information-Tuple list-array (used by system to transform the registry).
		/// </summary>
		private int[][] _aPathInfoTuplesArray;

		public byte[] BlobValue
		{
			get { return _abBlobValue; }
		}

		public uint? UInt32Value
		{
			get { return _ulUInt32Value; }
		}

		public ulong? UInt64Value
		{
			get { return _ulUInt64Value; }
		}

		public string StringValue
		{
			// Yields null for an ExpandString, so a caller must not treat null here as "no string
			// data".
			get { return _fExpandable ? null : _sStringValue; }
		}

		public string ExpandStringValue
		{
			get { return !_fExpandable ? null : _sStringValue; }
		}

		public string AnyStringValue
		{
			get { return _sStringValue; }
		}

		public bool Expandable
		{
			get { return _fExpandable; }
		}

		public int[] PathInformationTuples
		{
			get { return _aPathInfoTuples; }
		}

		public string[] StringArrayValue
		{
			get { return _aStringArrayValue; }
		}

		public int[][] PathInformationTuplesArray
		{
			get { return _aPathInfoTuplesArray; }
		}

		/// <summary>
		/// Gets a textual representation of the value-data.
		/// </summary>
		public string ValueText
		{
			// Checks run in a fixed order: blob, string, string array, DWORD, QWORD. A string
			// array gives only its first entry, or an empty string when the array is empty.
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
					return (_aStringArrayValue.Length == 0) ? String.Empty : _aStringArrayValue[0];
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

		/// <summary>
		/// Create a blob value object.
		/// </summary>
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

		/// <summary>
		/// Create a DWORD value object.
		/// </summary>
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

		/// <summary>
		/// Create a QWORD value object.
		/// </summary>
		public RegValue(ulong? ulUInt64Value)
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

		/// <summary>
		/// Create a string value object.
		/// </summary>
		public RegValue(string sStringValue, bool fExpandable, int[] aPathInfoTuples)
		{
			_abBlobValue = null;
			_ulUInt32Value = null;
			_ulUInt64Value = null;
			_sStringValue = sStringValue;
			_fExpandable = fExpandable;
			// An empty tuple array is kept as null, so PathInformationTuples is never an empty
			// array and nothing extra is written on save.
			_aPathInfoTuples = ((aPathInfoTuples == null) || (aPathInfoTuples.Length == 0)) ? null : aPathInfoTuples;
			_aStringArrayValue = null;
			_aPathInfoTuplesArray = null;
		}

		/// <summary>
		/// Create a string-array value object.
		/// </summary>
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

		/// <summary>
		/// Saves this object (configuration data) to the specified xml-file-writer.
		/// </summary>
		/// <param name="writer">The xml-file-writer to write this object to.</param>
		public void SaveInline(XmlTextWriter writer)
		{
			// The attributes must always be in the same order and the first is always the type

			// String array
			if (_aStringArrayValue != null)
			{
				// Type must be the first attribute. A string array writes no value attribute; it
				// writes one child String element per entry.
				writer.WriteAttributeString(c_sTypeAttribute, c_sStringArrayType);

				// Store content
				_WriteStringArrayValue(writer);

				return;
			}

			// Type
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
					// Store path information tuple list if user has supplied one
					WriteTupleAttribute(writer, c_sPathInfoTuplesAttribute, _aPathInfoTuples);
				}
				else
				{
					writer.WriteAttributeString(c_sTypeAttribute, RegValue.c_sStringName);
					// Store path information tuple list if user has supplied one
					WriteTupleAttribute(writer, c_sPathInfoTuplesAttribute, _aPathInfoTuples);
				}
			}
			else
			{
				// Reached for a blob and also for a value with every field null, which then saves
				// as Binary with an empty value.
				writer.WriteAttributeString(c_sTypeAttribute, c_sBinaryType);
			}

			// Value
			writer.WriteAttributeString(c_sValueAttribute, ValueText);
		}

		/// <summary>
		/// Writes a int-array-attribute.
		/// </summary>
		public static void WriteTupleAttribute(XmlWriter writer, string sName, int[] aTuples)
		{
			// Do we have a tuple array?
			if ((aTuples != null) && (aTuples.Length != 0))
			{
				// Convert to a tuple list
				StringBuilder sb = new StringBuilder();
				foreach (int iTuple in aTuples)
				{
					sb.AppendFormat("{0},", iTuple);
				}
				// Drops the trailing comma left by the loop, so [1,2,3] is written as "1,2,3". The
				// length check above keeps the builder from being empty here.
				sb.Remove(sb.Length - 1, 1);

				// Write as attribute
				writer.WriteAttributeString(sName, sb.ToString());
			}
		}

		/// <summary>
		/// Loads a reg-value object from the current element of the specified xml-file-reader.
		/// </summary>
		/// <param name="reader">The xml-file-reader to read from.</param>
		public static RegValue LoadInline(XmlTextReader reader)
		{
			string sType = reader.GetAttribute(c_sTypeAttribute);
			string sValue = reader.GetAttribute(c_sValueAttribute);

			// Read path information list (optional)
			int[] aPathInfoTuples = ReadTupleAttribute(reader, RegValue.c_sPathInfoTuplesAttribute);

			switch (sType)
			{
				case RegValue.c_sUInt32Type:
					// Parse throws FormatException or OverflowException on missing, bad or
					// out-of-range text; no fallback is applied.
					return new RegValue(uint.Parse(sValue));
				case RegValue.c_sUInt64Type:
					return new RegValue(ulong.Parse(sValue));
				case RegValue.c_sStringName:
					return new RegValue(sValue, false, aPathInfoTuples);
				case RegValue.c_sExpandStringType:
					return new RegValue(sValue, true, aPathInfoTuples);
				case RegValue.c_sStringArrayType:
					return _ReadStringArrayValue(reader);
				case RegValue.c_sBinaryType:
					return new RegValue(Util.StringToBlob(sValue));
				default:
					// A missing type attribute also ends here, because a null switch value matches
					// no case.
					throw new Exception("Unknown reg value type: " + sType);
			}
		}

		/// <summary>
		/// Reads a int-array-attribute.
		/// </summary>
		public static int[] ReadTupleAttribute(XmlReader reader, string sName)
		{
			return _ReadTupleString(reader.GetAttribute(sName));
		}

		#region Private static helper functions

		/// <summary>
		/// Writes the inner content of the reg-value to the specified xml-file-writer.
		/// </summary>
		/// <param name="writer">The xml-file-writer to write the inner content to.</param>
		private void _WriteStringArrayValue(XmlWriter writer)
		{
			// _aPathInfoTuplesArray is indexed in step with the strings, so it must be at least as
			// long as the string array.
			for (int i = 0; i < _aStringArrayValue.Length; i++)
			{
				writer.WriteStartElement(RegValue.c_sStringName);
				writer.WriteAttributeString(c_sValueAttribute, _aStringArrayValue[i]);
				// Add path-information-list-array
				WriteTupleAttribute(writer, c_sPathInfoTuplesAttribute, _aPathInfoTuplesArray[i]);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Converts the specified PathInformationTuples configuration data string to an int-array.
		/// </summary>
		/// <param name="sTuples">The PathInformationTuples configuration data string to convert.</param>
		/// <returns>The converted PathInformationTuples int-array.</returns>
		private static int[] _ReadTupleString(string sTuples)
		{
			// No data?
			if (String.IsNullOrEmpty(sTuples))
			{
				// An empty array, not null, so callers can always read Length.
				return new int[0];
			}

			// Split the list into separate strings and convert them into ints
			string[] aTupleStrings = sTuples.Split(new char[] { ',' });
			int[] ai = new int[aTupleStrings.Length];
			for (int i = 0; i < ai.Length; i++)
			{
				ai[i] = int.Parse(aTupleStrings[i]);
			}

			return ai;
		}

		/// <summary>
		/// Reads the inner content of a xml-file that contains saved configuration data.
		/// </summary>
		/// <param name="reader">The Xml-file-reader to read the inner content from.</param>
		/// <returns>The loaded reg-value object.</returns>
		private static RegValue _ReadStringArrayValue(XmlReader reader)
		{
			// Create lists for temporary storage
			System.Collections.Generic.List<string> value = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<int[]> ptuples = new System.Collections.Generic.List<int[]>();

			// Does the start node have children?
			if (!reader.IsEmptyElement)
			{
				// Read lines
				while (reader.Read())
				{
					// Found an element?
					if (reader.NodeType == XmlNodeType.Element)
					{
						// This is a string element containing its value
						string sValue = reader.GetAttribute(c_sValueAttribute);
						value.Add(sValue);
						// Read path information tuple attribute
						int[] aPathInfoTuples = ReadTupleAttribute(reader, RegValue.c_sPathInfoTuplesAttribute);
						// Each entry keeps its own tuple array, which may be empty, so index i
						// matches string i when saving.
						ptuples.Add(aPathInfoTuples);
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						// End of string list
						break;
					}
				}
			}

			// Convert to final storage
			return new RegValue(value.ToArray(), ptuples.ToArray());
		}

		#endregion
	}
}
