/*
 * Writes and checks the binary files of a sandbox directory. A marker file holds an eight-byte
 * signature followed by a major and a minor version as Int32. A meta file holds a header, a format
 * version, a count and a file hash. A file's meta file path mirrors its full path under the
 * roaming\meta folder, with the meta extension added.
 */
using System;
using System.IO;

using PelvaZa.Core;
using Braretro.Common.Utility;

namespace PelvaZa.Config {
	public class XSandbox {
		public const string XSandboxName = "xsandbox.bin";

		public const string MetaExtension = ".__meta__";
		public const string DeletedExtension = ".__deleted__";

		public const string LocalFolder = "local";
		public const string RoamingFolder = "roaming";
		public const string MetaFolder = "roaming\\meta";
		public const string ModifiedFolder = @"roaming\modified";
		public const string SxSFolder = @"roaming\sxs";

		public static readonly byte[] MetaHeader = new byte[] { (byte)'x', (byte)'v', (byte)'m', (byte)'m', (byte)'e', (byte)'t', (byte)'a', (byte)'\0' };

		public static byte[] XSandboxSignature = new byte[] { (byte)'x', (byte)'v', (byte)'m', (byte)'s', (byte)'b', (byte)'o', (byte)'x', (byte)'\0' };
		
		public static int XSandboxMajorVersion = 2;
		public static int XSandboxMinorVersion = 2;

		public const ulong MetaVersion = 1;

		public static void WriteMetaFile(string sSandboxPath, VirtualFileNode node) {
			WriteMetaFile(sSandboxPath, node.GetFullPath(), node.FileHash);
		}

		public static void WriteMetaFile(string sSandboxPath, string sFilePath, byte[] fileHash) {
			// Example: sandbox C:\sb and file path a\b.dll give
			// C:\sb\roaming\meta\a\b.dll.__meta__. The parent directory is created first so that
			// Create can open the file.
			string metaFilePathName = Path.Combine(Path.Combine(sSandboxPath, MetaFolder), sFilePath) + MetaExtension;
			LongFile.CreateDirectory(LongFile.GetDirectoryName(metaFilePathName));
			using (FileStream s = LongFile.Create(metaFilePathName)) {
				using (BinaryWriter bw = new BinaryWriter(s)) {
					bw.Write(MetaHeader);
					bw.Write((UInt64)MetaVersion);
					// Layout: header bytes, version as UInt64, the constant 1 as UInt64, then the
					// raw hash bytes with no length prefix.
					bw.Write((UInt64)1);
					bw.Write(fileHash);
				}
			}
		}

		public static Version ReadSandboxFile(string sSandboxBin) {
			using (Stream st = File.OpenRead(sSandboxBin)) {
				using (BinaryReader br = new BinaryReader(st)) {
					// ReadBytes returns fewer bytes at end of stream, so a truncated file fails
					// this length check instead of throwing EndOfStreamException.
					byte[] signature = br.ReadBytes(XSandboxSignature.Length);
					if (signature.Length != XSandboxSignature.Length) {
						throw new InvalidDataException(Properties.Resources.CorruptSandbox);
					}

					for (int i = 0; i < signature.Length; i++) {
						if (signature[i] != XSandboxSignature[i]) {
							throw new InvalidDataException(Properties.Resources.CorruptSandbox);
						}
					}
					// These reads mirror the two Write(int) calls in WriteSandboxFile.
					int major = br.ReadInt32();
					int minor = br.ReadInt32();
					return (new Version(major, minor));
				}
			}
		}

		public static void WriteSandboxFileToDir(string sSandboxPath) {
			WriteSandboxFile(Path.Combine(sSandboxPath, XSandboxName));
		}
		public static void WriteSandboxFile(string sSandboxBin) {
			// File.Create overwrites any existing marker file.
			using (Stream st = File.Create(sSandboxBin)) {
				using (BinaryWriter bw = new BinaryWriter(st)) {
					bw.Write(XSandboxSignature);
					bw.Write(XSandboxMajorVersion);
					bw.Write(XSandboxMinorVersion);
				}
			}
		}
	}
}
