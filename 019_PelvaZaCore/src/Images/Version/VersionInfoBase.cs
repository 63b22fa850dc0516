/*
 * Holds the shared header of a version-resource block: three little-endian 16-bit words (total
 * length, value length, type), a NUL-terminated UTF-16 key, and up to two padding bytes that align
 * the value to 4 bytes. The parsing constructor reads this header and advances the caller's index
 * past it. ToBytes rebuilds it for a given output offset by recomputing padding, then calling
 * GetValueBytes, then recomputing the length, so overrides of those virtual steps decide the value
 * and its size.
 */
using System.Collections.Generic;

namespace PelvaZa.Core.Images.Version {
	/*
	WOR Length;
	WOR ValueLength;
	WOR Type;
	WCHAR Key[n];
	WOR Padding1[m];
	Value
	WOR Padding2[p];
	Children
	*/

	internal class VersionInfoBase {
		protected short _wLength;
		protected short _wValueLength;
		protected short _wType;
		/// <summary>
		/// Includes the trailing NUL; Key hides it on read and adds it on write.
		/// </summary>
		protected char[] _szKey;
		protected byte[] _Padding;
		protected int _iOriginalIndex;

		public string Key {
			get { return new string(_szKey).Substring(0, _szKey.Length - 1); }
			set { _szKey = (value + "\0").ToCharArray(); }
		}

		protected virtual short ContentLength {
			get { return _wValueLength; }
			set { _wValueLength = value; }
		}

		public VersionInfoBase() {
			_iOriginalIndex = 0;
			_wLength = 8;
			_wValueLength = 0;
			_wType = 1;  // Assume we only have text for all version strings
			_szKey = new char[0];
			_Padding = new byte[2];
		}

		/// <summary>
		/// Leaves iIndex at the first byte after the padding, where the value begins.
		/// </summary>
		public VersionInfoBase(byte[] aData, ref int iIndex) {
			_iOriginalIndex = iIndex;
			_wLength = GetWORD(aData, ref iIndex);
			_wValueLength = GetWORD(aData, ref iIndex);
			_wType = GetWORD(aData, ref iIndex);
			_szKey = ReadKey(aData, ref iIndex);
			_Padding = ReadPadding(aData, ref iIndex);
		}

		public virtual List<byte> ToBytes(int iIndex) {
			UpdatePadding(iIndex);

			byte[] aValueBytes = GetValueBytes(iIndex);
			UpdateLength();

			var aData = new List<byte>();
			aData.Add((byte)(_wLength % 256));
			aData.Add((byte)(_wLength / 256));

			aData.Add((byte)(_wValueLength % 256));
			aData.Add((byte)(_wValueLength / 256));

			aData.Add((byte)(_wType % 256));
			aData.Add((byte)(_wType / 256));

			for (int i = 0; i < _szKey.Length; i++) {
				aData.Add((byte)(_szKey[i] % 256));
				aData.Add((byte)(_szKey[i] / 256));
			}

			aData.AddRange(_Padding);
			aData.AddRange(aValueBytes);

			return aData;
		}

		protected virtual void UpdatePadding(int iIndex) {
			// Padding depends on the absolute offset: at iIndex 0 with a 2-char key ("A" plus
			// NUL), 0+6+4=10 is not a multiple of 4, so 2 bytes are added and the value starts at
			// 12.
			if ((iIndex + 6 + (2 * _szKey.Length)) % 4 == 0) {
				_Padding = new byte[0];
			} else {
				_Padding = new byte[2];
			}
		}

		protected virtual byte[] GetValueBytes(int iIndex) {
			return new byte[0];
		}

		protected virtual void UpdateLength() {
			// With that example and a ContentLength of 0, the length is 6+4+2+0=12.
			_wLength = (short)(6 + (_szKey.Length * 2) + _Padding.Length + ContentLength);
		}

		protected virtual char[] ReadKey(byte[] aData, ref int iIndex) {
			var aChars = new List<char>();
			char c;
			do {
				c = (char)((aData[iIndex + 1] * 256) + aData[iIndex]);
				aChars.Add(c);
				iIndex += 2;
			} while (c != '\0');
			return aChars.ToArray();
		}

		protected virtual byte[] ReadPadding(byte[] aData, ref int iIndex) {
			// When unaligned, skips exactly two bytes and keeps them as read.
			if ((iIndex % 4) != 0) {
				iIndex += 2;
				return new byte[] { aData[iIndex - 2], aData[iIndex - 1] };
			} else {
				return new byte[0];
			}
		}

		public static byte[] GetBytes(short iValue) {
			var a = new byte[2];
			a[0] = (byte)(iValue % 256);
			a[1] = (byte)((iValue >> 8) % 256);
			return a;
		}

		public static byte[] GetBytes(int iValue) {
			var a = new byte[4];
			a[0] = (byte)(iValue % 256);
			a[1] = (byte)((iValue >> 8) % 256);
			a[2] = (byte)((iValue >> 16) % 256);
			a[3] = (byte)((iValue >> 24) % 256);
			return a;
		}

		public static int GetDWORD(byte[] aData, ref int iIndex) {
			int iDWORD = (aData[iIndex + 3] * 256 * 256 * 256) +
					    (aData[iIndex + 2] * 256 * 256) +
					    (aData[iIndex + 1] * 256) + aData[iIndex];
			iIndex += 4;
			return iDWORD;
		}

		public static short GetWORD(byte[] aData, ref int iIndex) {
			// Low byte first: bytes 0x34, 0x12 give 0x1234.
			short iWORD = (short)((aData[iIndex + 1] * 256) + aData[iIndex]);
			iIndex += 2;
			return iWORD;
		}
	}
}
