/*
 * Copies a binary registry dump into a RegistryKey. The stream starts with an 8-byte signature and
 * a version number that must be 2. Next comes one key record, read recursively: a value block (a
 * count, two size fields, then each value's name, type, byte count and data) and a subkey block (a
 * count, a size field, then each subkey's name followed by its own key record). All reads are
 * sequential on the one BinaryReader, so fields must be consumed in exactly this order. Bad sizes
 * or short reads throw with the corrupt-registry message.
 */
using System;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace Braretro.Common.Config
{
	public class SandboxRegistryImporter
	{
		/// <summary>
		/// Numeric type codes as they appear in the stream. Other codes match no case in
		/// _ImportValue's switch, so those values are read and then skipped.
		/// </summary>
		private const uint REG_SZ               = 1;
		private const uint REG_EXPAND_SZ        = 2;
		private const uint REG_BINARY           = 3;
		private const uint REG_DWORD            = 4;
		private const uint REG_MULTI_SZ         = 7;
		private const uint REG_QWORD            = 11;

		public void Import(BinaryReader reader, RegistryKey registryKey)
		{
			_ReadHeader(reader);
			_ReadVersion(reader);
			_ImportKeyRecurse(reader, registryKey);
		}

		private void _ReadHeader(BinaryReader reader)
		{
			// ReadBytes returns fewer bytes at end of stream, and such a short result also fails
			// the comparison.
			byte[] rgBuffer = reader.ReadBytes(8);
			if (Encoding.UTF8.GetString(rgBuffer) != "xvmreg\0\0") {
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}
		}

		private void _ReadVersion(BinaryReader reader)
		{
			if (reader.ReadUInt32() != 2) {
				throw new Exception(Messages.SandboxImportRegistryVersionMismatch);
			}
		}

		private void _ImportDWordValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			UInt32 ulValue = 0;
			// Builds the number starting from the last byte, so the data is little-endian: bytes
			// 78 56 34 12 give 0x12345678.
			for (int i = (int) cbBlob - 1; i >= 0; i--) {
				ulValue = (ulValue * 256) + pbValueDataBuffer[i];
			}
			// unchecked reinterprets the bits, so 0xFFFFFFFF is passed as -1 and stored with the
			// same 32-bit pattern.
			registryKey.SetValue(name, unchecked((int) ulValue), RegistryValueKind.DWord);
		}

		private void _ImportQWordValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			UInt64 ulValue = 0;
			for (int i = (int) cbBlob - 1; i >= 0; i--) {
				ulValue = (ulValue * 256) + pbValueDataBuffer[i];
			}
			// The same bit reinterpretation, for 64 bits.
			registryKey.SetValue(name, unchecked((long) ulValue), RegistryValueKind.QWord);
		}

		private void _ImportStringValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			// Decodes UTF-16LE and trims NUL characters from both ends, which removes the
			// terminator.
			string sData = Encoding.Unicode.GetString(pbValueDataBuffer).Trim((Char)0x0);
			registryKey.SetValue(name, sData, RegistryValueKind.String);
		}

		private void _ImportExpandStringValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			string sData = Encoding.Unicode.GetString(pbValueDataBuffer).Trim((Char)0x0);
			registryKey.SetValue(name, sData, RegistryValueKind.ExpandString);
		}

		private void _ImportBinaryValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			registryKey.SetValue(name, pbValueDataBuffer, RegistryValueKind.Binary);
		}

		private void _ImportMultiStringValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			string sData = Encoding.Unicode.GetString(pbValueDataBuffer);
			// Drops the last two characters, the list terminator, then splits on NUL, so
			// "a\0b\0\0" becomes {"a", "b"}. Data shorter than two characters gives an empty
			// array.
			string[] sStringList = (sData.Length > 1) ? sData.Substring(0, sData.Length-2).Split((Char)0x0) : new string[0];
			registryKey.SetValue(name, sStringList, RegistryValueKind.MultiString);
		}

		private void _ImportValue(BinaryReader reader, RegistryKey registryKey, uint cbMaxValueData)
		{
			string name = _ImportName(reader);
			uint valueType = reader.ReadUInt32();
			uint cbBlob = reader.ReadUInt32();

			// The cap comes from the value block header. The Int32.MaxValue check keeps the int
			// casts below non-negative.
			if (cbBlob > cbMaxValueData || cbBlob > Int32.MaxValue) {
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}
			byte[] pbValueDataBuffer = reader.ReadBytes((int)cbBlob);
			// A short read means the stream ended early.
			if (pbValueDataBuffer.Length != (int)cbBlob) {
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}

			switch (valueType)
			{
			case REG_DWORD:
				_ImportDWordValue(reader, registryKey, name, cbBlob, pbValueDataBuffer);
				break;
			case REG_QWORD:
				_ImportQWordValue(reader, registryKey, name, cbBlob, pbValueDataBuffer);
				break;
			case REG_SZ:
				_ImportStringValue(reader, registryKey, name, cbBlob, pbValueDataBuffer);
				break;
			case REG_EXPAND_SZ:
				_ImportExpandStringValue(reader, registryKey, name, cbBlob, pbValueDataBuffer);
				break;
			case REG_BINARY:
				_ImportBinaryValue(reader, registryKey, name, cbBlob, pbValueDataBuffer);
				break;
			case REG_MULTI_SZ:
				_ImportMultiStringValue(reader, registryKey, name, cbBlob, pbValueDataBuffer);
				break;
			}
		}

		private void _ImportValues(BinaryReader reader, RegistryKey registryKey)
		{
			// These three header fields must be read in order to keep the stream aligned.
			// cbMaxValue bounds the data size of each value.
			UInt32 cSubValues   = reader.ReadUInt32();
			UInt32 cbMaxName    = reader.ReadUInt32();
			UInt32 cbMaxValue   = reader.ReadUInt32();

			UInt32 iSubValue;
			for (iSubValue = 0;  iSubValue < cSubValues;  iSubValue++) {
				_ImportValue(reader, registryKey, cbMaxValue);
			}
		}

		private void _ImportSubKeys(BinaryReader reader, RegistryKey registryKey)
		{
			UInt32 cSubKeys = reader.ReadUInt32();
			UInt32 cbMaxSubKeyName = reader.ReadUInt32();

			UInt32 iSubKey;
			for (iSubKey = 0;  iSubKey < cSubKeys;  iSubKey++) {
				string subKeyName = _ImportName(reader);
				// CreateSubKey opens the key if it exists or creates it, so imported values are
				// written into any existing key of that name.
				RegistryKey subRegistryKey = registryKey.CreateSubKey(subKeyName);
				_ImportKeyRecurse(reader, subRegistryKey);
			}
		}

		/// <summary>
		/// Values come before subkeys in each record, and the recursion depth follows the key
		/// nesting in the stream.
		/// </summary>
		private void _ImportKeyRecurse(BinaryReader reader, RegistryKey registryKey)
		{
			_ImportValues(reader, registryKey);
			_ImportSubKeys(reader, registryKey);
		}

		private string _ImportName(BinaryReader reader)
		{
			// The length counts UTF-16 code units. The Int32.MaxValue / 2 bound keeps 2 * len from
			// overflowing.
			int len = reader.ReadInt32();
			if (len < 0 || len > Int32.MaxValue / 2) {
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}
			byte[] block = reader.ReadBytes(2 * len);
			// A short read at end of stream is treated as corruption.
			if (block.Length != 2 * len) {
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}
			return Encoding.Unicode.GetString(block);
		}
	}
}
