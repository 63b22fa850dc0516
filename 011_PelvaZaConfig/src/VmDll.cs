namespace PelvaZa.Config
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text;
	using Braretro.Common.Utility;
	using ICSharpCode.SharpZipLib.Zip.Compression;
	using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
	using PelvaZa.Core.Images.PE;

	/// <summary>
	/// Holds the x86, x64 and optional ARM64 VM libraries after the end of a PE image. Each payload
	/// is deflated and passed through EncryptStream keyed by a seed. The header sizes are XORed
	/// with seeds chained by _NextSeed, so reader and writer must advance the chain in exactly the
	/// same order.
	/// </summary>
	public class VmDll
	{
		private const int VirtualMachineVersion = 4;
		private static byte[] s_abSignature = new byte[] { (byte)'x', (byte)'v', (byte)'m', (byte)'\0' };
		private struct VmDllHeader
		{
			public byte[] Signature;
			public int Version;
            public int HeaderSize;

			// The size of all vm dll payloads
            public int TotalVmPayloadSize;

			// For Data
			public int SeedForData;
			public int FullSize32;
			public int CompressedSize32;
            public int FullSize64;
            public int CompressedSize64;
            public int FullSizeArm64;
            public int CompressedSizeArm64;
        }
		public static void SeekToVmDllHeader(Stream stream)
		{
			using (PE peCommon = new PE(stream, false, String.Empty,
										true,
										true,
										true,
										null,
										null))
			{
				// The VM header starts right where the raw PE image ends.
				stream.Position = (long)peCommon.RawSizeOfPE;
				peCommon.BaseStream = null;
			}
		}

		public static void SkipCompressedVm(Stream stream)
		{
			var header = _ReadVmDllHeader(stream);

			// Version 1 holds only a 32-bit payload and has no alignment padding after it.
			if (header.Version == 1)
			{
				stream.Seek(header.CompressedSize32, SeekOrigin.Current);
				return;
			}

			if (header.Version == 2)
			{
				stream.Position = Util.AlignToNearest(stream.Position, ConfigStreamerBinary.XLayerAlignment);
				return;
			}
			
			// Version 3 has no total-size field, so its payload length is the sum of both
			// compressed sizes.
			if (header.Version == 3)
			{
				stream.Seek(header.CompressedSize32 + header.CompressedSize64, SeekOrigin.Current);
				stream.Position = Util.AlignToNearest(stream.Position, ConfigStreamerBinary.XLayerAlignment);
				return;
			}

			stream.Seek(header.TotalVmPayloadSize, SeekOrigin.Current);
			stream.Position = Util.AlignToNearest(stream.Position, ConfigStreamerBinary.XLayerAlignment);
		}
		private static VmDllHeader _ReadVmDllHeader(Stream stream)
		{
			using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
			{
				var header = new VmDllHeader();
				long beginPos = stream.Position;

				header.Signature = reader.ReadBytes(s_abSignature.Length);
				if (header.Signature.Length != s_abSignature.Length)
				{
					throw new InvalidDataException();
				}

				for (int i = 0; i < header.Signature.Length; i++)
				{
					if (header.Signature[i] != s_abSignature[i])
					{
						throw new InvalidDataException();
					}
				}

				header.Version = reader.ReadInt32();
				if (header.Version < 1) // version
				{
					throw new InvalidDataException();
				}


                if (header.Version >= 4)
                {
                    // We don't care about the header size. Just seek to it
                    header.HeaderSize	        = reader.ReadInt32();
                    header.TotalVmPayloadSize   = reader.ReadInt32();
                }

				int seed = reader.ReadInt32();
				header.SeedForData = _NextSeed(seed);
				int seedCheck = reader.ReadInt32();
				// Each check word must equal the XOR of two neighbouring seeds in the chain. A
				// mismatch means this is not a VM header.
				if ((header.SeedForData ^ seed) != seedCheck)
				{
					throw new InvalidDataException();
				}

				int seedForSizes = _NextSeed(header.SeedForData);
				int seedSizesCheck = reader.ReadInt32();
				if ((seedForSizes ^ header.SeedForData) != seedSizesCheck)
				{
					throw new InvalidDataException();
				}

				int seedForFullSize32 = _NextSeed(seedForSizes);
				header.FullSize32 = reader.ReadInt32() ^ seedForFullSize32;
				int seedForCompressedSize32 = _NextSeed(seedForFullSize32);
				header.CompressedSize32 = reader.ReadInt32() ^ seedForCompressedSize32;

                // Version 3 adds the 64-bit sizes and version 4 adds the ARM64 sizes. Each pair
                // continues the seed chain from the previous pair.
                if (header.Version != 1 && // version 1 was entirely 32 bit
                    header.Version != 2) // version 2 was 32 bit, compressed and uncompressed dlls all in the same buffer and aligned
                {
                    if (header.Version >= 3)
					{
                        int seedForFullSize64 = _NextSeed(seedForCompressedSize32);
                        header.FullSize64 = reader.ReadInt32() ^ seedForFullSize64;
                        int seedForCompressedSize64 = _NextSeed(seedForFullSize64);
						header.CompressedSize64 = reader.ReadInt32() ^ seedForCompressedSize64;

                        if (header.Version >= 4)
                        {
                            int seedForFullSizeArm64 = _NextSeed(seedForCompressedSize64);
                            header.FullSizeArm64 = reader.ReadInt32() ^ seedForFullSizeArm64;
                            int seedForCompressedSizeArm64 = _NextSeed(seedForFullSizeArm64);
                            header.CompressedSizeArm64 = reader.ReadInt32() ^ seedForCompressedSizeArm64;

                            // Version 4 seeks by HeaderSize rather than by the fields read, so
                            // later writers can add header fields without breaking this reader.
                            stream.Position = beginPos + header.HeaderSize; // Ensure that stream.Position is set to begin reading vmdll's
                            
                        }
					}
				}

				return header;
			}
		}

		public static void ReadVmDlls(Stream stream, out byte[] vmDll32Data, out byte[] vmDll64Data)
		{
			ReadVmDlls(stream, out vmDll32Data, out vmDll64Data, out byte[] vmDllArm64Data);
		}
		public static void ReadVmDlls(Stream stream, out byte[] vmDll32Data, out byte[] vmDll64Data, out byte[] vmDllArm64Data)
		{
			stream.Seek(0, SeekOrigin.Begin);
			SeekToVmDllHeader(stream);

			var header = _ReadVmDllHeader(stream);
			long payloadBeginPos = stream.Position;

			_ReadVmDll(stream, header.SeedForData, out vmDll32Data);

            // Each payload is located from the stored compressed sizes, not from where the
            // inflater stopped, because the inflater may have read past its data.
            stream.Position = payloadBeginPos + header.CompressedSize32;

			_ReadVmDll(stream, header.SeedForData, out vmDll64Data);

			// ARM64 is read only from version 4 headers with a nonzero size. Otherwise the out
			// value is null.
			if (header.Version >= 4 && header.CompressedSizeArm64 > 0)
			{
                stream.Position = payloadBeginPos + header.CompressedSize32 + header.CompressedSize64;

                _ReadVmDll(stream, header.SeedForData, out vmDllArm64Data);
            }
			else vmDllArm64Data = null;
        }

		private static void _ReadVmDll(Stream stream, int seedForData, out byte[] vmDllData)
		{
			using (var ms = new MemoryStream())
			{
				using (var decompressionStream = new InflaterInputStream(new EncryptStream(stream, seedForData), new Inflater(false)))
				{
					Util.CopyStream(decompressionStream, ms);
					vmDllData = ms.ToArray();
				}
			}
		}

		public static void WriteVmDlls(Stream stmOutput, string sVmX86Path, string sVmX64Path)
		{
			WriteVmDlls(stmOutput, sVmX86Path, sVmX64Path, null);
		}
		public static void WriteVmDlls(Stream stmOutput, string sVmX86Path, string sVmX64Path, string sVmArm64Path)
		{
			bool has32Arm64 = !string.IsNullOrEmpty(sVmArm64Path);
			var writer = new BinaryWriter(stmOutput);
			writer.Write(s_abSignature);
			// Without ARM64 the writer emits version 3, which has no HeaderSize or total-size
			// field.
			writer.Write(has32Arm64 ? VirtualMachineVersion : 3);
			long totalVmPayloadSizePos = 0;
			if (has32Arm64)
			{
                // Header size for version 4: a 4-byte signature plus 12 ints (version, header
                // size, total, seed, two checks, six sizes) gives 4 + 48 = 52. The reader seeks to
                // start + 52, so this must match the fields written.
                writer.Write(52);
                totalVmPayloadSizePos = stmOutput.Position; // We will seek to this value later and overwrite this position by length specific to y64/y32/arm64 VmDll portion
                writer.Write(0);
            }
			

            var rand = new Random();
			int fsSeedForData = rand.Next();
			writer.Write(fsSeedForData);

			int seed = _NextSeed(fsSeedForData);
			// The writer's seed is the reader's SeedForData, and fsSeedForData is the raw value
			// stored.
			writer.Write(seed ^ fsSeedForData);

			int seedFullSize32 = _NextSeed(seed);
			// seedFullSize32 matches the reader's seedForSizes. _WriteVmDll advances it twice per
			// library, so the calls must stay in x86, x64, ARM64 order.
			writer.Write(seedFullSize32 ^ seed);

            int placeholder = 0;
			long fullSize32Pos = stmOutput.Position;
			writer.Write(placeholder);
			writer.Write(placeholder);

			long fullSize64Pos = stmOutput.Position;

			writer.Write(placeholder);
			writer.Write(placeholder);

            long fullSizeArm64Pos = 0;

            if (has32Arm64) 
            {
                fullSizeArm64Pos = stmOutput.Position;
                writer.Write(placeholder);
                writer.Write(placeholder);
            }


			long dataPos = stmOutput.Position;

			// The size placeholders are filled in after compression, because sizes are only known
			// once each payload is written.
			_WriteVmDll(stmOutput, writer, seed, ref seedFullSize32, fullSize32Pos, sVmX86Path);
			_WriteVmDll(stmOutput, writer, seed, ref seedFullSize32, fullSize64Pos, sVmX64Path);

			if (has32Arm64)
			{
                _WriteVmDll(stmOutput, writer, seed, ref seedFullSize32, fullSizeArm64Pos, sVmArm64Path);

				long streamEndPos = stmOutput.Position;
                stmOutput.Position = totalVmPayloadSizePos;
                // The total covers the first payload's start to the last payload's end, excluding
                // the alignment padding.
                writer.Write((int)(streamEndPos - dataPos));
                stmOutput.Position = streamEndPos;
            }

            // Padding to XLayerAlignment matches the alignment SkipCompressedVm applies when
            // skipping.
            stmOutput.Position = Util.AlignToNearest(stmOutput.Position, ConfigStreamerBinary.XLayerAlignment);
		}
		private static void _WriteVmDll(Stream stmOutput, BinaryWriter writer, int seedForData, ref int nextSeed, long lSizesPos, string sPath)
		{
			Stream vmDllStream = File.OpenRead(sPath);

			long dataPos = stmOutput.Position;

			var compress = new DeflaterOutputStream(new EncryptStream(stmOutput, seedForData),
													new Deflater(Deflater.BEST_COMPRESSION, false));
			Util.CopyStream(vmDllStream, compress);
			compress.Finish();

			// The compressed size comes from the output position, after Finish has flushed the
			// deflater.
			int compressedSize = (int)(stmOutput.Position - dataPos);

			long currentPos = stmOutput.Position;
			stmOutput.Position = lSizesPos;

			nextSeed = _NextSeed(nextSeed);
			writer.Write((int)(vmDllStream.Length ^ nextSeed));

			nextSeed = _NextSeed(nextSeed);
			writer.Write(compressedSize ^ nextSeed);
			stmOutput.Position = currentPos;

			vmDllStream.Dispose();
		}
		/// <summary>
		/// The multiply wraps in unchecked arithmetic. For example, seed 1 gives 0x80707DB + 1 =
		/// 0x80707DC. Every stored package depends on this sequence.
		/// </summary>
		private static int _NextSeed(int seed)
		{
			// This function shall not be changed beyond this point.
			return seed * 0x80707DB + 1;
		}
	}
}
