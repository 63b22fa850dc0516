using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Braretro.Common.Utility.Win32
{
	/// <summary>
	/// Builds one RT_STRING block: up to 16 slots, each written as a 16-bit length followed by that
	/// many UTF-16 chars.
	/// </summary>
	public class StringTableResource
	{
		private string[] _strings;

		/// <summary>
		///     Constructor for creating a string table resource that has up to 16 strings.
		/// </summary>
		public StringTableResource(string[] strings)
		{
			if (strings.Length > 16)
				throw new ArgumentOutOfRangeException("A string table can only store 16 strings in the collection");
			_strings = strings;
		}

		/// <summary>
		///     Constructor for creating a string table resource that stores a single string.
		/// </summary>
		public StringTableResource(string str, int index)
		{
			if (index < 0 || index >= 16)
				throw new ArgumentOutOfRangeException("Index must be between 0 and 15 inclusive");
			// Slots before the index are written as empty strings so the target lands at the right
			// position, and trailing slots are simply omitted.
			_strings = new string[index + 1];
			for (int i = 0; i < index; ++i)
				_strings[i] = "";
			_strings[index] = str;
		}

		public byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				foreach (string str in _strings)
				{
					// Write length
					writer.Write((short)(str.Length > 0 ? str.Length + 1 : 0));

					// Write string
					if (str.Length > 0)
					{
						writer.Write(System.Text.Encoding.Unicode.GetBytes(str));
						// The extra zero char is counted in the length prefix; it is written
						// only after non-empty strings.
						writer.Write((short)0);
					}
				}

				return stream.ToArray();
			}
		}

		public static void UpdateString(string exePath, string value, int mfcStringId, ushort langCode)
		{
			// Each block holds 16 ids and block numbers start at 1, so id 35 maps to block 3, slot
			// 3.
			int resourceId = (mfcStringId >> 4) + 1;
			int resourceIndex = mfcStringId & 15;
			UpdateString(exePath, value, resourceId, resourceIndex, langCode);
		}

		public static void UpdateString(string exePath, string value, int resourceId, int resourceIndex, ushort langCode)
		{
			IntPtr handle = Win32Api.BeginUpdateResource(exePath, false);
			if (handle == IntPtr.Zero)
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

			StringTableResource table = new StringTableResource(value, resourceIndex);
			// Type 6 is RT_STRING, and the whole block for this language is replaced, so other
			// strings in the same block are lost.
			if (!Win32Api.UpdateResource(handle, 6, resourceId, langCode, table.GetBytes()))
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

			// Passing false commits the changes to the file.
			if (!Win32Api.EndUpdateResource(handle, false))
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
		}
	}
}
