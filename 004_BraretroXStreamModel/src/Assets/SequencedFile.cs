using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Braretro.XStream.Model.Assets
{
	/// <summary>
	/// Writes a stream file: the listed pages of an input, in list order, as fixed-size blocks.
	/// Format (little endian): signature, version, flags, block size, block count; then, unless
	/// forward headers are used, a table of (target page, stored length) per block; then the
	/// blocks, each preceded by its own (target page, stored length) when forward headers are
	/// used. A compressed block is deflated; an uncompressed one is stored at full block size.
	/// </summary>
	public static class SequencedFile
	{
		public const uint Signature = 0x46535358; // "XSSF"
		public const int Version = 1;
		public const int FlagCompressed = 1;
		public const int FlagForwardHeaders = 2;
		public const int HeaderSize = 20;
		public const int EntrySize = 8;

		public static void MakeSequencedFile(Stream stmInput, List<int> lPages, Stream stmOutput, int cbBlock)
		{
			MakeSequencedFile(stmInput, lPages, stmOutput, cbBlock, -1, true, false);
		}

		/// <param name="iCompressionLevel">-1 for the default level, 0 for none, 1 to 3 for fastest.</param>
		public static void MakeSequencedFile(Stream stmInput, List<int> lPages, Stream stmOutput, int cbBlock, int iCompressionLevel, bool fCompress, bool fForwardHeaders)
		{
			BinaryWriter writer = new BinaryWriter(stmOutput);
			writer.Write(Signature);
			writer.Write(Version);
			writer.Write((fCompress ? FlagCompressed : 0) | (fForwardHeaders ? FlagForwardHeaders : 0));
			writer.Write(cbBlock);
			writer.Write(lPages.Count);

			// The table is filled in once the stored lengths are known.
			long lTablePosition = stmOutput.Position;
			int[] acbStored = new int[lPages.Count];
			if (!fForwardHeaders)
				writer.Write(new byte[lPages.Count * EntrySize]);

			byte[] abPage = new byte[cbBlock];
			for (int i = 0; i < lPages.Count; i++)
			{
				_ReadPage(stmInput, lPages[i], abPage);
				byte[] abStored = fCompress ? _Deflate(abPage, iCompressionLevel) : abPage;
				acbStored[i] = abStored.Length;
				if (fForwardHeaders)
				{
					writer.Write(lPages[i]);
					writer.Write(abStored.Length);
				}
				writer.Write(abStored);
			}

			if (!fForwardHeaders)
			{
				long lEnd = stmOutput.Position;
				stmOutput.Seek(lTablePosition, SeekOrigin.Begin);
				for (int i = 0; i < lPages.Count; i++)
				{
					writer.Write(lPages[i]);
					writer.Write(acbStored[i]);
				}
				stmOutput.Seek(lEnd, SeekOrigin.Begin);
			}
			writer.Flush();
		}

		/// <summary>
		/// A page that runs past the end of the input is padded with zeros.
		/// </summary>
		private static void _ReadPage(Stream stmInput, int iPage, byte[] abPage)
		{
			Array.Clear(abPage, 0, abPage.Length);
			stmInput.Seek((long)iPage * abPage.Length, SeekOrigin.Begin);
			int cbRead = 0, cb;
			while (cbRead < abPage.Length && (cb = stmInput.Read(abPage, cbRead, abPage.Length - cbRead)) > 0)
				cbRead += cb;
		}

		private static byte[] _Deflate(byte[] abPage, int iCompressionLevel)
		{
			CompressionLevel level = iCompressionLevel == 0 ? CompressionLevel.NoCompression
				: (iCompressionLevel >= 1 && iCompressionLevel <= 3) ? CompressionLevel.Fastest : CompressionLevel.Optimal;
			using (MemoryStream ms = new MemoryStream())
			{
				using (DeflateStream ds = new DeflateStream(ms, level, true))
					ds.Write(abPage, 0, abPage.Length);
				return ms.ToArray();
			}
		}
	}
}
