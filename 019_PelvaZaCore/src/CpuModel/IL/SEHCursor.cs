/*
 * Reads and writes the exception-handling clause section that follows an IL method body. The
 * constructor parses the section header, works out the clause count from the block size and loads
 * the first clause, so the properties describe clause 0 at once. Next then reads each following
 * clause from the same reader, which must stay positioned right after the previous clause. The
 * static writers emit only the fat layout: WriteHeader once with the clause count, then
 * WriteClause per handler block.
 */
using System;
using System.IO;
using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.CpuModel.IL
{
	public class SEHCursor
	{
		public enum ClauseTypes 
		{
			Exception		= 0,
			Filter			= 1,
			Finally			= 2,
			Fault			= 3
		}

		protected BinaryReader		_reader;
		protected bool				_fTiny;
		protected uint				_ulBlockSize;
		protected uint				_ulClauses;

		protected uint				_ulClause;
		protected ClauseTypes 		_type;
		protected uint				_ulTryOffset;
		protected uint				_ulTryLength;
		protected uint				_ulHandlerOffset;
		protected uint				_ulHandlerLength;
		protected Token				_tokenClass;
		protected uint				_ulFilterOffset;

		public ClauseTypes			Type
		{
			get { return _type; }
		}
		
		public uint					TryOffset
		{
			get { return _ulTryOffset; }
		}

		public uint					TryLength
		{
			get { return _ulTryLength; }
		}
		
		public uint					HandlerOffset
		{
			get { return _ulHandlerOffset; }
		}
		
		public uint					HandlerLength
		{
			get { return _ulHandlerLength; }
		}
		
		public Token				ClassToken
		{
			get { return _tokenClass; }
		}
		
		public uint					FilterOffset
		{
			get { return _ulFilterOffset; }
		}

		public bool					EOF
		{
			get { return (_ulClause >= _ulClauses); }
		}

		public SEHCursor(BinaryReader reader)
		{
			byte fbFatAndMore, fbSDRSizeLo;
			ushort usSDRReserved;

			_reader = reader;
			_ulClause = 0;

			// Read exception header as small or fat struct

			fbFatAndMore = reader.ReadByte();

			// Bit 0x1 marks an exception-handling section; without it the bytes are rejected.
			if ((fbFatAndMore & 0x1) != 0x1) 
			{
				// Header must have Exception-Handler flag set

				throw new InvalidAssemblyException(MessageTable.Messages.UnrecognizedMethodAddl);
			}

			// Bit 0x40 selects the fat layout with 24-byte clauses; otherwise clauses are 12
			// bytes.
			_fTiny = ((fbFatAndMore & 0x40) == 0x00);

			if (_fTiny) 
			{
				_ulBlockSize = reader.ReadByte();
				usSDRReserved = reader.ReadUInt16();

				// The size may or may not include the 4-byte header: 28 gives (28-4)/12 = 2
				// clauses, and 24 gives 24/12 = 2. A size matching neither leaves the count at
				// zero, so EOF is true at once.
				if (((_ulBlockSize - 4) % 12) == 0) 
				{
					_ulClauses = (_ulBlockSize - 4) / 12;
				}
				else if ((_ulBlockSize % 12) == 0) 
				{
					_ulClauses = _ulBlockSize / 12;
				}
			}
			else 
			{
				fbSDRSizeLo = reader.ReadByte();
				usSDRReserved = reader.ReadUInt16();
				// The fat size is 24 bits, the low byte followed by a 16-bit value for the upper
				// bits, so a size of 76 gives (76-4)/24 = 3 clauses.
				_ulBlockSize = ((((uint)usSDRReserved)<<8) | fbSDRSizeLo);

				if (((_ulBlockSize - 4) % 24) == 0) 
				{
					_ulClauses = (_ulBlockSize - 4) / 24;
				}
				else if ((_ulBlockSize % 24) == 0) 
				{
					_ulClauses = _ulBlockSize / 24;
				}
			}

			// Read first clause, if any

			if (_ulClauses != 0) 
			{
				_ReadClause();
			}
		}
		
		public static void WriteHeader(uint ulClauses, BinaryWriter writer)
		{
			uint	ulBlockSize;
			
			// 0x41 sets both the section flag and the fat flag; for 2 clauses the size is 4 + 48 =
			// 52, written as byte 52 then ushort 0.
			ulBlockSize = 4 + 24*ulClauses;

			// Fat format: 1 + 1 + 2 + clauses
			
			writer.Write((byte)0x41);
			writer.Write((byte)(ulBlockSize&0xff));
			writer.Write((ushort)(ulBlockSize>>8));
		}
		
		public static void WriteClause(ILBlock ilb, TypeSpecs typespecs, BinaryWriter writer)
		{
			uint				ulFlags;
			uint				ulTryOffset;
			uint				ulTryLength;
			uint				ulHandlerOffset;
			uint				ulHandlerLength;
			uint				ulTypeToken;
			uint				ulFilterOffset;
			SEHContext			sehc = ilb.SEHContext;
			
			// Write properties
			
			ulFlags = 0;
			ulTypeToken = 0;
			ulFilterOffset = 0;
			
			// A Null context writes nothing, so the count given to WriteHeader must leave such
			// blocks out to keep the size matching.
			switch (sehc.Context)
			{
				case SEHContext.Contexts.Null :
				{
					return;
				}
				
				case SEHContext.Contexts.Catch :
				{
					if (sehc.ExceptionTypeDef != null)
					{
						ulTypeToken = Token.ToUInt32(MetadataTables.TypeDef, sehc.ExceptionTypeDef.Rid);
					}
					else if (sehc.ExceptionTypeRef != null)
					{
						ulTypeToken = Token.ToUInt32(MetadataTables.TypeRef, sehc.ExceptionTypeRef.Rid);
					}
					else if (sehc.ExceptionTypeSpec != null)
					{
						// A type spec gets its row from inserting it into typespecs, using the
						// value Insert returns.
						ulTypeToken = Token.ToUInt32(MetadataTables.TypeSpec, typespecs.Insert(sehc.ExceptionTypeSpec, true));
					}
					
					ulFlags = 0;
					break;
				}
					
				case SEHContext.Contexts.Filter :
				{
					ulFilterOffset = sehc.FilterBlock.Offset;
					ulFlags = 0x1;
					break;
				}

				case SEHContext.Contexts.Finally :
				{
					ulFlags = 0x2;
					break;
				}

				case SEHContext.Contexts.Fault :
				{
					ulFlags = 0x4;
					break;
				}
			}

			// Write offsets

			ulTryOffset = sehc.ProtectedBlock.Offset;
			ulTryLength = sehc.ProtectedBlock.Size;
			ulHandlerOffset = ilb.Offset;
			ulHandlerLength = ilb.Size;
			
			writer.Write(ulFlags);
			writer.Write(ulTryOffset);
			writer.Write(ulTryLength);
			writer.Write(ulHandlerOffset);
			writer.Write(ulHandlerLength);
			
			// The last field holds the class token for a typed catch and the filter offset
			// otherwise, which is zero for finally, fault and a catch with no type.
			if (ulTypeToken != 0)
			{
				writer.Write(ulTypeToken);
			}
			else
			{
				writer.Write(ulFilterOffset);
			}
		}
		
		public bool Next()
		{
			_ulClause ++;

			// Returns false once the last clause has been read; the index then equals the count,
			// so EOF becomes true.
			if (_ulClause < _ulClauses) 
			{
				_ReadClause();
				return true;
			}
			else
			{
				return false;
			}
		}

		protected void _ReadClause()
		{
			uint ulFlags = 0;

			if (_fTiny) 
			{
				ulFlags			= _reader.ReadUInt16();
				_ulTryOffset		= _reader.ReadUInt16();
				_ulTryLength		= _reader.ReadByte();
				_ulHandlerOffset	= _reader.ReadUInt16();
				_ulHandlerLength	= _reader.ReadByte();

				// Small clauses take 12 bytes: 2-byte flags and offsets, 1-byte lengths, then a
				// 4-byte field holding the filter offset for a filter and the class token for
				// every other kind.
				if (ulFlags == 0x01) 
				{
					_ulFilterOffset	= _reader.ReadUInt32();
					_tokenClass		= new Token();
				}
				else 
				{
					_tokenClass		= new Token(_reader.ReadUInt32());
				}
			}
			else 
			{
				ulFlags			= _reader.ReadUInt32();
				_ulTryOffset		= _reader.ReadUInt32();
				_ulTryLength		= _reader.ReadUInt32();
				_ulHandlerOffset	= _reader.ReadUInt32();
				_ulHandlerLength	= _reader.ReadUInt32();

				if (ulFlags == 0x01) 
				{
					_ulFilterOffset	= _reader.ReadUInt32();
					_tokenClass		= new Token();
				}
				else 
				{
					_tokenClass		= new Token(_reader.ReadUInt32());
				}
			}

			// Only the single values 0, 1, 2 and 4 are accepted; combined or other flags reject
			// the assembly.
			switch (ulFlags)
			{
				case 0x00 :
					_type = ClauseTypes.Exception;
					break;

				case 0x01 :
					_type = ClauseTypes.Filter;
					break;

				case 0x02 :
					_type = ClauseTypes.Finally;
					break;

				case 0x04 :
					_type = ClauseTypes.Fault;
					break;

				default :
					throw new InvalidAssemblyException(MessageTable.Messages.UnrecognizedMethodAddl);
			}
		}
	}
}
