/*
 * Restores a registry subtree from a binary stream into a given key. Import checks a fixed 8-byte
 * signature and version 2, then reads depth-first: each key is a value block followed by a subkey
 * block, and each subkey name is followed directly by that subkey's own blocks. Values are
 * dispatched on their type code to writers that decode the raw bytes.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;

namespace PelvaZa.Config
{
	/// <summary>
	/// Imports a binary sandbox registry file into a registry key.
	/// </summary>
	public class SandboxRegistryImporter
	{
		/// <summary>
		/// Win32 type codes; a value with any other code is read and skipped without writing
		/// anything.
		/// </summary>
		private const uint REG_SZ = 0x00000001;
		private const uint REG_EXPAND_SZ = 0x00000002;
		private const uint REG_BINARY = 0x00000003;
		private const uint REG_DWORD = 0x00000004;
		private const uint REG_MULTI_SZ = 0x00000007;
		private const uint REG_QWORD = 0x0000000b;
		
		private void _ReadHeader(BinaryReader reader)
		{
			byte[] data = reader.ReadBytes(8);
			string header = Encoding.UTF8.GetString(data);
			if (header != "xvmreg\0\0")
			{
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}
		}

		private void _ReadVersion(BinaryReader reader)
		{
			const uint version = 2;

			uint foundVersion = reader.ReadUInt32();
			if (foundVersion != version)
			{
				throw new Exception(Messages.SandboxImportRegistryVersionMismatch);
			}
		}

		private void _ImportDWordValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			uint value = 0;

			// Little-endian assembly from the last byte down: data 01 02 00 00 with cbBlob 4 gives
			// 0, 0, 0x02, then 0x0201 = 513.
			for (int i = (int)cbBlob - 1; i >= 0; i--)
			{
				value = (value << 8) + (uint)pbValueDataBuffer[i];
			}

			// The int cast keeps the 32-bit pattern, so values above int.MaxValue keep their bits.
			registryKey.SetValue(name, (int)value, RegistryValueKind.DWord);
		}

		private void _ImportQWordValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			ulong qWord = 0;

			for (int i = (int)cbBlob - 1; i >= 0; i--)
			{
				qWord = (qWord << 8) + (uint)pbValueDataBuffer[i];
			}

			registryKey.SetValue(name, (long)qWord, RegistryValueKind.QWord);
		}
		
		private void _ImportStringValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			// UTF-16LE decoding; Trim drops NUL characters at both ends, including the stored
			// terminator.
			string value = Encoding.Unicode.GetString(pbValueDataBuffer).Trim(new char[] { '\0' });
			registryKey.SetValue(name, value, RegistryValueKind.String);
		}

		private void _ImportExpandStringValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			string value = Encoding.Unicode.GetString(pbValueDataBuffer).Trim(new char[] { '\0' });
			registryKey.SetValue(name, value, RegistryValueKind.ExpandString);
		}

		private void _ImportBinaryValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			registryKey.SetValue(name, pbValueDataBuffer, RegistryValueKind.Binary);
		}

		private void _ImportMultiStringValue(BinaryReader reader, RegistryKey registryKey, string name, uint cbBlob, byte[] pbValueDataBuffer)
		{
			string sz = Encoding.Unicode.GetString(pbValueDataBuffer);
			string[] strings;
			// Zero or one character yields an empty list; otherwise the double terminator is cut
			// before splitting, so a\0b\0\0 becomes a\0b and then a, b.
			if (sz.Length <= 1)
			{
				strings = new string[]{};
			}
			else
			{
				strings = sz.Substring(0, sz.Length - 2).Split(new char[]{'\0'});
			}
			registryKey.SetValue(name, strings, RegistryValueKind.MultiString);
		}
		
		private void _ImportValue(BinaryReader reader, RegistryKey registryKey, uint cbMaxValueData)
		{
			// A value record is name, 32-bit type, 32-bit data size, then the data.
			string name = _ImportName(reader);
			uint type = reader.ReadUInt32();
			uint blobSize = reader.ReadUInt32();
			// A size above the maximum from the value header is treated as corruption.
			if (blobSize > cbMaxValueData)
			{
				throw new Exception(Messages.SandboxImportRegistryCorrupt);
			}
			byte[] blob = reader.ReadBytes((int)blobSize);

			switch (type)
			{
				case REG_DWORD:
					_ImportDWordValue(reader, registryKey, name, blobSize, blob);
					break;
				case REG_QWORD:
					_ImportQWordValue(reader, registryKey, name, blobSize, blob);
					break;
				case REG_SZ:
					_ImportStringValue(reader, registryKey, name, blobSize, blob);
					break;
				case REG_EXPAND_SZ:
					_ImportExpandStringValue(reader, registryKey, name, blobSize, blob);
					break;
				case REG_BINARY:
					_ImportBinaryValue(reader, registryKey, name, blobSize, blob);
					break;
				case REG_MULTI_SZ:
					_ImportMultiStringValue(reader, registryKey, name, blobSize, blob);
					break;
			}
		}

		private void _ImportValues(BinaryReader reader, RegistryKey registryKey)
		{
			// Value header: count, a 32-bit field read and discarded, and the largest data size.
			uint cValues = reader.ReadUInt32();
			reader.ReadUInt32();
			uint cbMaxValueData = reader.ReadUInt32();

			for (int i = 0; i < cValues; i++)
			{
				_ImportValue(reader, registryKey, cbMaxValueData);
			}
		}

		private void _ImportSubKeys(BinaryReader reader, RegistryKey registryKey)
		{
			// Subkey header: count plus a discarded 32-bit field.
			uint cKeys = reader.ReadUInt32();
			reader.ReadUInt32();

			for (int i = 0; i < cKeys; i++)
			{
				string name = _ImportName(reader);
				// CreateSubKey opens an existing key, so imported values are written into an
				// existing subtree.
				RegistryKey subKey = registryKey.CreateSubKey(name);
				_ImportKeyRecurse(reader, subKey);
			}
		}

		private void _ImportKeyRecurse(BinaryReader reader, RegistryKey registryKey)
		{
			_ImportValues(reader, registryKey);
			_ImportSubKeys(reader, registryKey);
		}

		private string _ImportName(BinaryReader reader)
		{
			// A 32-bit character count, then count * 2 bytes of UTF-16LE text.
			int cchName = reader.ReadInt32();
			byte[] rawName = reader.ReadBytes(cchName * 2);
			return Encoding.Unicode.GetString(rawName);
		}
		
		public void Import(BinaryReader reader, RegistryKey registryKey)
		{
			// The checks run first, so a wrong file throws before any key is written.
			this._ReadHeader(reader);
			this._ReadVersion(reader);
			this._ImportKeyRecurse(reader, registryKey);
		}
	}
}
