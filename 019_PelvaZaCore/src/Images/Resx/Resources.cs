using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelvaZa.Core.Images.Resx {
	/// <summary>
	///  Represents the underlying class holding resource information in a PE's .res section.
	/// </summary>
	public class Resources {

		//NOTE: Resource files are encoded as little-endian DWORDS;
		const uint _MagicNumber = 0xBeefCace;

		/// <summary>
		/// When greater than 1, the header after the length is kept only as raw bytes in _abManager
		/// and written back unchanged.
		/// </summary>
		int _verManager;        //Always 1
		int _lenManager;        //Original length from magic number to the end
		byte[] _abManager;      // of class name.  This must be preserved for
		// interopability.

		// Either 
		string _sReaderClass;  //This must be preserved for interopability
		string _sSetClass;         //This must be preserved for interopability
										 // or
		int _verReader;        //Always 1 or 2
		Dictionary<string, Resource> _tblResources;

		internal Resources() {
			_tblResources = new Dictionary<string, Resource>();
		}

		public IDictionary<string, Resource> ResourceTable {
			get { return _tblResources; }
		}

		#region Write

		/// <summary>
		/// Writes the header, type table, padding, hash and position tables, then names and
		/// payloads, in the order Read expects.
		/// </summary>
		internal void Write(Stream stm, Core.Metadata.Assembly asm) {
			using (BinaryWriter writer = new BinaryWriter(stm)) {
				writer.Write(_MagicNumber);
				writer.Write(_verManager);
				writer.Write(_lenManager);
				if (_verManager > 1)
					writer.Write(_abManager, 0, _abManager.Length);
				else {
					writer.Write(_sReaderClass);
					writer.Write(_sSetClass);
				}
				writer.Write(_verReader);
				writer.Write(_tblResources.Count);  //Number of resources

				//Gather resource types
				Dictionary<string, ResourceType> tblTypes =
								 new Dictionary<string, ResourceType>(StringComparer.InvariantCulture);
				// Version 2 lists only user types in the table. Version 1 lists every named type.
				// A repeated name is folded onto the first ResourceType object so that IndexOf
				// later finds it.
				foreach (Resource res in _tblResources.Values) {
					if (_verReader == 1 ||
							  res.Type.Code == ResourceTypeCodes.StartOfUserTypes) {

						if (!string.IsNullOrEmpty(res.Type.AssemblyQualifiedName))
							if (!tblTypes.ContainsKey(res.Type.AssemblyQualifiedName))
								tblTypes.Add(res.Type.AssemblyQualifiedName, res.Type);
							else
								res.SetType(tblTypes[res.Type.AssemblyQualifiedName]);
					}
				}

				List<ResourceType> aTypes = new List<ResourceType>(tblTypes.Values);
				// Types defined in the assembly being written get its name as their assembly part,
				// except for framework assemblies.
				foreach (ResourceType type in aTypes) {
					if (asm.TypeDefs.GetTypeDef(type.FullName) != null && !asm.IsFwk)
						type.SetQualifiedName(type.FullName + ", " + asm.Name);
				}

				writer.Write(aTypes.Count);
				//Write out type names
				for (int i = 0; i < aTypes.Count; i++)
					writer.Write(aTypes[i].AssemblyQualifiedName);

				//Write padding to an 8-byte boundary
				int iPad = (int)(writer.BaseStream.Position & 0x7);
				// Pads to the next multiple of 8, cycling "PAD". At position 13, 13 & 7 = 5, so 3
				// bytes "PAD" follow.
				if (iPad != 0)
					iPad = 8 - iPad;

				for (int i = 0; i < iPad; i++)
					writer.Write((byte)"PAD"[i % 3]);

				//Create a memory stream for the resource data
				MemoryStream resDataStream = new MemoryStream();
				using (BinaryWriter resWriter = new BinaryWriter(resDataStream, Encoding.Unicode)) {

					//Create a memory stream for the payload data
					MemoryStream payloadStream = new MemoryStream();
					using (BinaryWriter payloadWriter = new BinaryWriter(payloadStream, Encoding.UTF8)) {

						//Write keys
						int[] hashes = new int[_tblResources.Count];
						int[] positions = new int[_tblResources.Count];

						// Positions are offsets into the name section, not into the whole stream.
						int j = 0;
						foreach (Resource res in _tblResources.Values) {
							hashes[j] = _HashFunction(res.Name);
							positions[j] = (int)resWriter.BaseStream.Position;
							// The name is written as UTF-16 with a 7-bit length prefix, which Read
							// decodes as a byte count.
							resWriter.Write(res.Name);

							//Payload position
							resWriter.Write((int)payloadWriter.BaseStream.Position);

							//Write payload
							if (_verReader == 1)
								_WriteObjectV1(payloadWriter, aTypes, asm, res);
							else
								_WriteObjectV2(payloadWriter, aTypes, asm, res);
							j++;
						}

						// Sorting by hash moves each position with its hash, keeping the two
						// tables in step.
						Array.Sort(hashes, positions);
						foreach (int hash in hashes)
							writer.Write(hash);

						foreach (int index in positions)
							writer.Write(index);

						// The 4 covers the startOfData field itself. Payload offsets written next
						// to each name are relative to this value.
						int startOfData = (int)(4 + writer.BaseStream.Position +
											   resWriter.BaseStream.Length);
						writer.Write(startOfData);
						writer.Write(resDataStream.ToArray());
						writer.Write(payloadStream.ToArray());
						writer.Flush();
					}
				}
			}
		}
		#endregion

		#region Read

		internal void Read(Stream stm) {
			try {
				// Any earlier contents are dropped, so one instance holds only the last table
				// read.
				_tblResources.Clear();
				using (BinaryReader reader = new BinaryReader(stm)) {
					uint iMagic = reader.ReadUInt32();
					if (iMagic != _MagicNumber)
						throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);

					_verManager = reader.ReadInt32();
					_lenManager = reader.ReadInt32();
					if (_verManager > 1) {
						// Each byte of the preserved header must still be in the stream.
						_CheckCount(reader, _lenManager, 1);
						_abManager = reader.ReadBytes(_lenManager);
					}
					else {
						_sReaderClass = reader.ReadString();
						if (!_sReaderClass.StartsWith(
									"System.Resources.ResourceReader"))
							throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);

						_sSetClass = reader.ReadString();
						if (!_sSetClass.StartsWith(
									"System.Resources.RuntimeResourceSet"))
							throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);
					}

					_verReader = reader.ReadInt32();
					if (_verReader != 1 && _verReader != 2)
						throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);

					int iResCount = reader.ReadInt32();
					int iTypeCount = reader.ReadInt32();
					// Every type name takes at least one byte, so a count beyond the remaining
					// bytes is rejected before allocation.
					_CheckCount(reader, iTypeCount, 1);
					List<ResourceType> aTypes = new List<ResourceType>(iTypeCount);
					for (int i = 0; i < iTypeCount; i++) {
						string sTypeName = reader.ReadString();
						aTypes.Add(new ResourceType(sTypeName));
					}

					//Read in padding;
					int iPad = (int)(reader.BaseStream.Position & 0x7);
					if (iPad != 0)
						iPad = 8 - iPad;

					for (int i = 0; i < iPad; i++) {
						byte b = reader.ReadByte();
						if (b != (byte)"PAD"[i % 3])
							throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);
					}

					// Each resource needs 8 bytes: a 4-byte hash plus a 4-byte position.
					_CheckCount(reader, iResCount, 8);
					int[] aHashes = new int[iResCount];
					for (int i = 0; i < iResCount; i++)
						aHashes[i] = reader.ReadInt32();

					int[] aPositions = new int[iResCount];
					for (int i = 0; i < iResCount; i++)
						aPositions[i] = reader.ReadInt32();

					int iDataStart = reader.ReadInt32();

					//Store these positions before the data.
					int oResStart = (int)(reader.BaseStream.Position);

					//We've effectively read in the entire resource format, however
					//in order to predict the data array length, the positions must
					//be sorted.  This is a pain, because we have to store the
					//stream position before seek away (like we did for the resource
					//starting point), then seek back to the resource data array
					//after we determine the array length.  To do this, we sort
					//an array of data positions.
					List<int> aSortedString = new List<int>();
					// The first pass gathers absolute payload offsets so that each payload's
					// length can be inferred from the next one.
					for (int i = 0; i < iResCount; i++) {
						int oStart = oResStart + aPositions[i];
						reader.BaseStream.Seek(oStart, SeekOrigin.Begin);
						int nCountOfString = Read7BitEncodedInt(reader);
						reader.BaseStream.Seek(nCountOfString, SeekOrigin.Current);
						int oData = reader.ReadInt32() + iDataStart;
						aSortedString.Add(oData);
					}

					aSortedString.Sort();
					int[] aCountOfBytes = new int[iResCount];

					// A payload's length is the gap to the next larger offset. The last payload
					// runs to the end of the stream. Offsets of 10, 30 and a stream length of 50
					// give lengths of 20 and 20.
					for (int i = 0; i < iResCount; i++) {
						int oStart = oResStart + aPositions[i];
						reader.BaseStream.Seek(oStart, SeekOrigin.Begin);
						int nCountOfString = Read7BitEncodedInt(reader);
						reader.BaseStream.Seek(nCountOfString, SeekOrigin.Current);

						//The next four bytes are the data position
						int oData = reader.ReadInt32() + iDataStart;

						//Now seek the array of data positions to determine the length.
						int iPosSort = aSortedString.BinarySearch(oData);
						//We assume this position is here
						int oNext = (int)(iPosSort < aSortedString.Count - 1
							 ? aSortedString[iPosSort + 1] : reader.BaseStream.Length);
						int iLen = (int)(oNext - oData);
						aCountOfBytes[i] = iLen;
					}

					for (int i = 0; i < iResCount; i++) {
						int oStart = oResStart + aPositions[i];
						reader.BaseStream.Seek(oStart, SeekOrigin.Begin);

						int nCountOfString = Read7BitEncodedInt(reader);
						// The prefix counts UTF-16 bytes, not characters.
						_CheckCount(reader, nCountOfString, 1);
						byte[] bb = new byte[nCountOfString];
						reader.Read(bb, 0, nCountOfString);
						string sName = Encoding.Unicode.GetString(bb, 0, nCountOfString);

						int oData = reader.ReadInt32() + iDataStart;
						// A repeated name makes Add throw, and the catch below turns that into a
						// resources error.
						if (_verReader == 1)
							_tblResources.Add(sName,
								_ReadObjectV1(reader, oData, aTypes, sName, aCountOfBytes[i]));
						else
							_tblResources.Add(sName,
								_ReadObjectV2(reader, oData, aTypes, sName, aCountOfBytes[i]));
					}
				}
			} catch (System.Exception) {
				// Any failure, including a short read, surfaces as one format error.
				throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);
				//Most likely this is an EOF occuring
			}
		}
		#endregion

		/// <summary>
		/// Rejects negative counts. The product is taken as long so a large count cannot wrap past
		/// the check.
		/// </summary>
		static void _CheckCount(BinaryReader reader, int count, int cbEach) {
			long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
			if (count < 0 || (long)count * cbEach > remaining)
				throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);
		}

		/// <summary>
		/// Multiply-by-33 and XOR hash in unsigned arithmetic, so overflow wraps. Empty gives 5381.
		/// "A" gives 5381 * 33 ^ 65 = 177636.
		/// </summary>
		static int _HashFunction(string key) {
			uint iHash = 5381;
			for (int i = 0; i < key.Length; i++)
				iHash = ((iHash << 5) + iHash) ^ key[i];

			return (int)iHash;
		}

		/// <summary>
		/// Little-endian base-128. The bytes 0xAC 0x02 decode to 0x2C | (2 &lt;&lt; 7) = 300.
		/// </summary>
		internal static int Read7BitEncodedInt(BinaryReader reader) {
			// Read out 7 bits at a time.  The high bit
			// of the byte when on means to continue reading more bytes.
			//
			int count = 0;
			int shift = 0;
			byte b;
			do {
				// ReadByte handles end of stream cases for us.
				b = reader.ReadByte();
				count |= (b & 0x7F) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			return count;
		}

		internal static void Write7BitEncodedInt(BinaryWriter writer, int value) {
			// Write out an int 7 bits at a time.  The high bit of the byte,
			// when on, tells reader to continue reading more bytes.
			do {
				int aux;
				aux = value >> 7;
				// The mask stops sign bits from refilling, so negatives end after five bytes. -1
				// becomes FF FF FF FF 0F, which reads back as -1.
				aux &= 0x1FFFFFF;
				var d = (byte)(value & 0x7F);
				if (aux != 0)
					d |= 0x80;

				writer.Write(d);
				value = aux;
			} while (value != 0);
		}

		#region Writing Format
		//Version 1
		void _WriteObjectV1(BinaryWriter writer, List<ResourceType> aTypes,
													Core.Metadata.Assembly asm, Resource res) {
			if (res.Type == null) {     //Write out null resource
				// -1 marks a null resource. _ReadObjectV1 checks for the same value.
				Write7BitEncodedInt(writer, -1);
			} else {
				Write7BitEncodedInt(writer, aTypes.IndexOf(res.Type));
			}
			res.Write(writer, asm);
		}

		void _WriteObjectV2(BinaryWriter writer, List<ResourceType> aTypes,
													Core.Metadata.Assembly asm, Resource res) {
			// User types are stored as their table index plus 64. Built-in types store their code
			// directly.
			if (res.Type.Code == ResourceTypeCodes.StartOfUserTypes) {
				//It's a user serializable type.
				Write7BitEncodedInt(writer, aTypes.IndexOf(res.Type) + 64);
			} else {
				Write7BitEncodedInt(writer, (int)res.Type.Code);
			}
			res.Write(writer, asm);
		}
		#endregion

		#region Reading Format
		Resource _ReadObjectV1(BinaryReader reader, int oData,
							List<ResourceType> aTypes, string sName, int cbTotal) {
			reader.BaseStream.Seek(oData, SeekOrigin.Begin);

			// In version 1 the number indexes the type table, and -1 means null.
			int iType = Read7BitEncodedInt(reader);
			if (iType == -1)        //Null resource
				return new Resource(sName);

			ResourceType type = aTypes[iType];
			switch (type.Code) {
				case ResourceTypeCodes.String:
					return new StringResource(sName, type, reader);

				case ResourceTypeCodes.Int32:
					return new Int32Resource(sName, type, reader);

				case ResourceTypeCodes.Byte:
					return new ByteResource(sName, type, reader);

				case ResourceTypeCodes.SByte:
					return new SByteResource(sName, type, reader);

				case ResourceTypeCodes.Int16:
					return new Int16Resource(sName, type, reader);

				case ResourceTypeCodes.Int64:
					return new Int64Resource(sName, type, reader);

				case ResourceTypeCodes.UInt16:
					return new UInt16Resource(sName, type, reader);

				case ResourceTypeCodes.UInt32:
					return new UInt32Resource(sName, type, reader);

				case ResourceTypeCodes.UInt64:
					return new UInt64Resource(sName, type, reader);

				case ResourceTypeCodes.Single:
					return new SingleResource(sName, type, reader);

				case ResourceTypeCodes.Double:
					return new DoubleResource(sName, type, reader);

				case ResourceTypeCodes.DateTime:
					return new DateTimeResource(sName, type, reader);

				case ResourceTypeCodes.TimeSpan:
					return new TimeSpanResource(sName, type, reader);

				case ResourceTypeCodes.Decimal:
					return new DecimalResource(sName, type, reader);

				default:
					// A serialized payload gets what remains of its slot after the type number.
					int cbRead = (int)reader.BaseStream.Position - oData;
					return new SerializedResource(sName, type, reader, cbTotal - cbRead);
			}
		}

		Resource _ReadObjectV2(BinaryReader reader, int oData,
										List<ResourceType> aTypes, string sName, int cbTotal) {
			reader.BaseStream.Seek(oData, SeekOrigin.Begin);

			var code = (ResourceTypeCodes)Read7BitEncodedInt(reader);
			switch (code) {
				case ResourceTypeCodes.Null:
					return new Resource(sName);

				case ResourceTypeCodes.String:
					return new StringResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Boolean:
					return new BooleanResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Char:
					return new CharResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Byte:
					return new ByteResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.SByte:
					return new SByteResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Int16:
					return new Int16Resource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Int32:
					return new Int32Resource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Int64:
					return new Int64Resource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.UInt16:
					return new UInt16Resource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.UInt32:
					return new UInt32Resource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.UInt64:
					return new UInt64Resource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Single:
					return new SingleResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Double:
					return new DoubleResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.DateTime:
					return new DateTimeResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.TimeSpan:
					return new TimeSpanResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Decimal:
					return new DecimalResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.ByteArray:
					return new ByteArrayResource(sName, new ResourceType(code), reader);

				case ResourceTypeCodes.Stream:
					return new StreamResource(sName, new ResourceType(code), reader);
				default:
					//The type is serialized.  Determine the number of bytes
					//already read relative to the start of the data.
					int cbRead = (int)reader.BaseStream.Position - oData;
					//Subtract off 64 for the index of the type name
					ResourceType type = aTypes[(int)code - 64];
					// Codes 64 and above are user types. The table index is the code minus 64.
					return new SerializedResource(sName, type, reader, cbTotal - cbRead);
			}
		}
		#endregion
	}
}
