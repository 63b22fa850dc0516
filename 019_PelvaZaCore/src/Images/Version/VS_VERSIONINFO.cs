/*
 * Parses and rebuilds the nested blocks of a Windows version resource: a root block with a 52-byte
 * fixed-info value and child blocks, string containers of string tables holding key/value strings,
 * and a container of translation DWORD lists. Each parsing constructor shares one byte array and
 * ref index with its parent. After the base constructor runs, it reads its value or loops over
 * children until its declared length is used up. Serializing walks the same tree: each
 * GetValueBytes override gets its absolute offset, passes each child the offset where it will
 * land, and records the value and content lengths it produced.
 */
using System.Collections.Generic;
using System.Text;

namespace PelvaZa.Core.Images.Version
{
	/// <summary>
	/// Main version resource object
	/// </summary>
	class VS_VersionInfo : VersionInfoBase
	{
		/// <summary>
		/// Always contains a VS_FixedFileInfo
		/// </summary>
		private VS_FixedFileInfo _value;
		/// <summary>
		/// Child blocks in parse or creation order; GetValueBytes writes them in this order after
		/// the fixed info.
		/// </summary>
		private List<VersionInfoBase> _listChildren;
		/// <summary>
		/// Every version resource will contain a single StringFileInfo
		/// </summary>
		/// <remarks>
		/// This structure is added here so that client can easily access it directly
		/// </remarks>
		private StringFileInfo _stringFileInfo;
		private short _wContentLength;

		public VS_FixedFileInfo Value
		{
			get { return this._value; }
		}

		public StringFileInfo StringFileInfo
		{
			get
			{
				return this._stringFileInfo;
			}
		}

		protected override short ContentLength
		{
			get { return this._wContentLength; }
			set { this._wContentLength = value; }
		}

		private short[] Padding2 = new short[0];

		/// <summary>
		/// Construct an empty version info
		/// </summary>
		public VS_VersionInfo()
		{
			_wType = 0;
			_value = new VS_FixedFileInfo();
			_listChildren = new List<VersionInfoBase>();
			_stringFileInfo = new StringFileInfo();
			// The same instance is both the StringFileInfo shortcut and the only child, so edits
			// through the property are what gets serialized; no VarFileInfo is added.
			_listChildren.Add(_stringFileInfo);
			_szKey = "VS_VERSION_INFO\0".ToCharArray();
		}

		public static VS_VersionInfo Create(byte[] aData)
		{
			int iIndex = 0;
			// Parsing starts at offset 0, so the children's modulo-4 alignment checks are relative
			// to the start of the buffer.
			return new VS_VersionInfo(aData, ref iIndex);
		}

		public byte[] ToBytes()
		{
			return ToBytes(0).ToArray();
		}

		/// <summary>
		/// Construct a version info using bytes retrieved from version resource
		/// </summary>
		/// <param name="aData"></param>
		/// <param name="iIndex"></param>
		public VS_VersionInfo(byte[] aData, ref int iIndex)
			: base(aData, ref iIndex)
		{
			// Value and Children may be empty
			if (_wValueLength != 0)
			{
				// With a zero value length _value stays null, and GetValueBytes then writes no
				// fixed info.
				_value = new VS_FixedFileInfo(aData, ref iIndex);
			}
			_listChildren = new List<VersionInfoBase>();
			// Requiring more than six bytes ahead keeps aData[iIndex + 6] in range; that byte is
			// the low byte of the first key character, after the three 16-bit header fields.
			while (aData.Length > iIndex + 6)
			{
				int iStart = iIndex;
				// If several 'S' blocks appear, the last becomes the StringFileInfo property; if
				// none appears, that property stays null.
				if (aData[iIndex + 6] == 'S')
				{
					_stringFileInfo = new StringFileInfo(aData, ref iIndex);
					_listChildren.Add(_stringFileInfo);
				}
				else if (aData[iIndex + 6] == 'V')
				{
					_listChildren.Add(new VarFileInfo(aData, ref iIndex));
				}
				else if (aData[iIndex + 6] == 'B')
				{
					// Keys starting with 'B' or 'L' are parsed as string tables directly under the
					// root; any other key becomes a generic VersionInfoBase.
					_listChildren.Add(new StringTable(aData, ref iIndex));
				}
				else if (aData[iIndex + 6] == 'L')
				{
					_listChildren.Add(new StringTable(aData, ref iIndex));
				}
				else
				{
					_listChildren.Add(new VersionInfoBase(aData, ref iIndex));
				}
				// A child that consumed no bytes stops the loop, instead of leaving it parsing the
				// same offset forever.
				if (iIndex <= iStart)
					break;
			}
		}

		protected override byte[] GetValueBytes(int iIndex)
		{
			// Example at offset 0: the 16-character key gives 6 + 32 = 38, and a 2-byte _Padding
			// makes the value offset 40.
			int iValueIndex = iIndex + 6 + 2 * _szKey.Length + _Padding.Length;
			List<byte> lst = new List<byte>();
			if (_value != null)
			{
				lst.AddRange(_value.ToBytes(lst.Count));
			}
			// Here the value length is in bytes: 52 for the 13 DWORDs of fixed info, or 0 when
			// _value is null.
			_wValueLength = (short)lst.Count;

			// Continuing the example, 40 + 52 = 92 is a multiple of 4, so no pad bytes are added
			// before the children.
			if ((iValueIndex + lst.Count) % 4 != 0)
				lst.AddRange(new byte[2]);


			foreach (VersionInfoBase vib in _listChildren)
			{
				// Each child gets its absolute offset, the value offset plus the bytes already
				// emitted, so it can align its own parts.
				lst.AddRange(vib.ToBytes(iValueIndex + lst.Count));
			}
			_wContentLength = (short)lst.Count;
			return lst.ToArray();
		}
	}

	/// <summary>
	/// version info value
	/// </summary>
	class VS_FixedFileInfo
	{
		/// <summary>
		/// The thirteen fields are read and written in this exact order, 52 bytes in all.
		/// </summary>
		public int dwSignature;
		public int dwStrucVersion;
		public int dwFileVersionMS;
		public int dwFileVersionLS;
		public int dwProductVersionMS;
		public int dwProductVersionLS;
		public int dwFileFlagsMask;
		public int dwFileFlags;
		public int dwFileOS;
		public int dwFileType;
		public int dwFileSubtype;
		public int dwFileDateMS;
		public int dwFileDateLS;
		
		public VS_FixedFileInfo()
		{
			// A hex literal this large is a uint in C#, so the signed decimal equivalent is
			// assigned instead.
			dwSignature = -17890115;// 0xFEEF04BD;
			dwStrucVersion = 0x00010000;
			dwFileFlagsMask = 0x3F;
			dwFileFlags = 0;
			dwFileOS = 4;// Win32NT
			dwFileType = 1;// Application
			dwFileSubtype = 0; // not used
			dwFileDateMS = 0; // Not used
			dwFileDateLS = 0; // Not used
		}

		public VS_FixedFileInfo(byte[] aData, ref int iIndex)
		{
			dwSignature = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwStrucVersion = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileVersionMS = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileVersionLS = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwProductVersionMS = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwProductVersionLS = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileFlagsMask = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileFlags = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileOS = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileType = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileSubtype = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileDateMS = VersionInfoBase.GetDWORD(aData, ref iIndex);
			dwFileDateLS = VersionInfoBase.GetDWORD(aData, ref iIndex);
		}

		public byte[] ToBytes(int iIndex)
		{
			List<byte> aReturn = new List<byte>();
			aReturn.AddRange(VersionInfoBase.GetBytes(dwSignature));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwStrucVersion));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileVersionMS));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileVersionLS));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwProductVersionMS));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwProductVersionLS));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileFlagsMask));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileFlags));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileOS));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileType));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileSubtype));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileDateMS));
			aReturn.AddRange(VersionInfoBase.GetBytes(dwFileDateLS));

			return aReturn.ToArray();
		}
	}

	/// <summary>
	/// Stores the locales that this version struct supports
	/// The only known child for this is Var
	/// </summary>
	class VarFileInfo : VersionInfoBase
	{
		public Var[] Children;
		private short _wContentLength;

		protected override short ContentLength
		{
			get { return this._wContentLength; }
			set { this._wContentLength = value; }
		}

		public VarFileInfo()
		{
			_wLength = 28;
			_wValueLength = 0;
			_wType = 1;
			_szKey = "VarFileInfo\0".ToCharArray();
			Children = new Var[] { new Var() };
		}

		public VarFileInfo(byte[] aData, ref int iIndex)
			: base(aData, ref iIndex)
		{
			List<Var> lstChildren = new List<Var>();
			// Children are read while more than two bytes remain before the block's declared end,
			// measured from _iOriginalIndex where the block began.
			while (iIndex < _iOriginalIndex + _wLength - 2)
			{
				int iStart = iIndex;
				lstChildren.Add(new Var(aData, ref iIndex));
				if (iIndex <= iStart)
					break;
			}
			Children = lstChildren.ToArray();
		}

		protected override byte[] GetValueBytes(int iIndex)
		{
			int iValueIndex = iIndex + 6 + 2 * _szKey.Length + _Padding.Length;
			List<byte> lst = new List<byte>();
			foreach (Var v in Children)
			{
				// The running offset advances by each child's size, so later children compute
				// their padding from their true positions.
				List<byte> aChild = v.ToBytes(iValueIndex);
				iValueIndex += aChild.Count;
				lst.AddRange(aChild);
			}

			// The container has no value of its own, only children, so its value length is zero.
			_wValueLength = 0;
			_wContentLength = (short)lst.Count;
			return lst.ToArray();
		}
	}

	class Var : VersionInfoBase
	{
		public int[] Value;

		public Var()
		{
			_wLength = 28;
			_wValueLength = 0;
			_wType = 0;
			_szKey = "Translation\0".ToCharArray();
			Value = new int[] { 0x04b00000 };
		}

		public Var(byte[] aData, ref int iIndex)
			: base(aData, ref iIndex)
		{
			// The value length is in bytes, so 4 bytes per DWORD: 8 gives two entries, and a
			// remainder below 4 is not read.
			int iCount = _wValueLength / 4;
			Value = new int[iCount];
			for (int i = 0; i < Value.Length; i++)
			{
				Value[i] = GetDWORD(aData, ref iIndex);
			}
		}

		protected override byte[] GetValueBytes(int iIndex)
		{
			int iValueIndex = iIndex + 6 + 2 * _szKey.Length + _Padding.Length;

			List<byte> lst = new List<byte>();
			for (int i = 0; i < Value.Length; i++)
			{
				lst.AddRange(GetBytes(Value[i]));
			}
			// Written back as a byte count, 4 per entry, unlike MyString, which counts characters.
			_wValueLength = (short)lst.Count;
			return lst.ToArray();
		}
	}

	/// <summary>
	/// Container for StringTable
	/// </summary>
	class StringFileInfo : VersionInfoBase
	{
		public StringTable[] Children;
		private short _wContentLength;

		protected override short ContentLength
		{
			get { return this._wContentLength; }
			set { this._wContentLength = value; }
		}

		public StringFileInfo()
		{
			_wLength = 58;
			_wValueLength = 0;
			_wType = 1;
			_szKey = "StringFileInfo\0".ToCharArray();
			_Padding = new byte[] { };
			// The default holds one StringTable with no strings, so Children[0] exists for string
			// lookups and additions.
			Children = new StringTable[] { new StringTable() };
		}

		public StringFileInfo(byte[] aData, ref int iIndex)
			: base(aData, ref iIndex)
		{
			List<StringTable> lstChildren = new List<StringTable>();
			while (iIndex < _iOriginalIndex + _wLength - 2)
			{
				int iStart = iIndex;
				lstChildren.Add(new StringTable(aData, ref iIndex));
				if (iIndex <= iStart)
					break;
			}
			Children = lstChildren.ToArray();
		}

		protected override byte[] GetValueBytes(int iIndex)
		{
			int iValueIndex = iIndex + 6 + 2 * _szKey.Length + _Padding.Length;
			List<byte> lst = new List<byte>();
			foreach (StringTable v in Children)
			{
				List<byte> aChild = v.ToBytes(iValueIndex);
				iValueIndex += aChild.Count;
				lst.AddRange(aChild);
			}

			_wValueLength = 0;
			_wContentLength = (short)lst.Count;
			return lst.ToArray();
		}
	}

	/// <summary>
	/// Stores the locale information
	/// </summary>
	class StringTable : VersionInfoBase
	{
		public List<MyString> Children;
		private short _wContentLength;

		protected override short ContentLength
		{
			get { return this._wContentLength; }
			set { this._wContentLength = value; }
		}

		public StringTable()
		{
			_wLength = 22;
			_wValueLength = 0;
			_wType = 1;
			_szKey = "000004b0".ToCharArray();
			Children = new List<MyString>();
		}

		public StringTable(byte[] aData, ref int iIndex)
			: base(aData, ref iIndex)
		{
			Children = new List<MyString>();
			// Each MyString moves the index to its own declared end, so the loop advances even
			// when a string's text is cut short.
			while (iIndex < _iOriginalIndex + _wLength - 2)
			{
				int iStart = iIndex;
				Children.Add(new MyString(aData, ref iIndex));
				if (iIndex <= iStart)
					break;
			}
		}

		protected override byte[] GetValueBytes(int iIndex)
		{
			int iValueIndex = iIndex + 6 + 2 * _szKey.Length + _Padding.Length;
			List<byte> lst = new List<byte>();
			foreach (MyString v in Children)
			{
				List<byte> aChild = v.ToBytes(iValueIndex);
				iValueIndex += aChild.Count;
				lst.AddRange(aChild);
			}

			_wValueLength = 0;
			_wContentLength = (short)lst.Count;
			return lst.ToArray();
		}
	}

	/// <summary>
	/// Stores individual version info values
	/// </summary>
	class MyString : VersionInfoBase
	{
		private char[] _Value;
		private byte[] _Padding2;
		private short _wContentLength;

		public string Value
		{
			get
			{
				// Returns every stored character, including the trailing '\0' that the setter adds
				// or parsing keeps.
				return new string(_Value);
			}
			set
			{
				// Appending the terminator makes Value.Length count it; for example, "1.0" is
				// stored as four characters.
				_Value = (value + '\0').ToCharArray();
			}
		}

		public string Name
		{
			get
			{
				return new string(_szKey);
			}
		}

		protected override short ContentLength
		{
			get { return this._wContentLength; }
			set { this._wContentLength = value; }
		}

		public MyString()
		{
			_Value = new char[0];
			_Padding2 = new byte[] { };
		}

		public MyString(byte[] aData, ref int iIndex)
			: base(aData, ref iIndex)
		{
			List<char> lst = new List<char>();
			if (iIndex < _iOriginalIndex + _wLength && iIndex >= 0 && iIndex + 1 < aData.Length)
			{
				char c;
				do
				{
					// Characters are UTF-16 little-endian, low byte first. Reading stops after a
					// '\0', which is kept, or at the end of the array, not at the declared length.
					c = (char)(aData[iIndex + 1] * 256 + aData[iIndex]);
					lst.Add(c);
					iIndex += 2;
				} while (c != '\0' && iIndex + 1 < aData.Length);
			}
			_Value = lst.ToArray();
			// The index then jumps to the block's declared end, however many characters were read.
			iIndex = _iOriginalIndex + _wLength;
			// Example: a block at 40 with length 30 ends at 70; 70 % 4 is 2, so bytes 70 and 71
			// are kept as padding, and the next block starts at 72.
			if (iIndex % 4 != 0 && iIndex + 2 < aData.Length)
			{
				_Padding2 = new byte[] { aData[iIndex], aData[iIndex + 1] };
				iIndex += 2;
			}
			else
			{
				_Padding2 = new byte[] { };
			}
		}

		public override List<byte> ToBytes(int iIndex)
		{
			return base.ToBytes(iIndex);
		}

		protected override byte[] GetValueBytes(int iIndex)
		{
			// Here the value length counts UTF-16 characters, terminator included, not bytes.
			_wValueLength = (short)Value.Length;
			// For example, iIndex 0 with 3 characters gives 6, not a multiple of 4, so two pad
			// bytes are added and the content length becomes 8.
			if ((2 * _wValueLength + iIndex) % 4 == 0)
			{
				_Padding2 = new byte[0];
			}
			else
			{
				_Padding2 = new byte[2];
			}
			_wContentLength = (short)(2 * _wValueLength + _Padding2.Length);

			List<byte> lst = new List<byte>();
			for (int i = 0; i < Value.Length; i++)
			{
				lst.Add((byte)(Value[i] % 256));
				lst.Add((byte)(Value[i] / 256));
			}

			lst.AddRange(_Padding2);
			return lst.ToArray();
		}
	}
}
