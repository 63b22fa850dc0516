/*
 * Holds the initial data of a field that has an RVA, decoded from the image and later written back
 * out. The reader constructor picks the width and kind of the value from the element type of the
 * field signature, and Write emits it through a matching switch, so both switches must cover the
 * same element types. FieldRVA.ApplyFieldRVA builds one from the bytes at the RVA, or uses the
 * Field-only constructor when the RVA is zero. FieldRVA.Write then writes a row with WriteOffset
 * and WriteSection, or a zero RVA for a null value. When NativeSection is set, SourceRva prefers
 * it over the write location.
 */
using System;
using System.IO;

using PelvaZa.Core.Images.PE;

namespace PelvaZa.Core.Metadata
{
	public class FieldValue
	{
		// State
		protected	Field		_field;
		/// <summary>
		/// True only when built by the Field-only constructor; such a value holds no data and
		/// FieldRVA.Write gives it a zero RVA.
		/// </summary>
		protected	bool		_fNull;

		// Writing data
		private		Section		_sectWrite;
		/// <summary>
		/// Offset inside WriteSection where the data is placed on output; callers set it, and Write
		/// does not.
		/// </summary>
		private		uint		_ulWriteOffset;
		protected	uint		_ulReadRva;
		/// <summary>
		/// Bytes consumed by the reader constructor, from its start position to where reading
		/// stopped.
		/// </summary>
		protected	uint		_ulReadSize;

		// For saving native RVA info
		private		Section		_sectNative;
		/// <summary>
		/// Offset of the data from the start of NativeSection; FieldRVA sets it to the read RVA
		/// minus the section RVA, and only for .data and .rdata sections.
		/// </summary>
		private		uint		_ulNativeOffset;

		private		BinaryWriter	_writer;
		/// <summary>
		/// Stream position at the moment the last Write call began.
		/// </summary>
		private		uint			_ulWriterOffset;

		// Values
		protected	byte[]		_abVal;
		protected	bool		_fVal;
		protected	char		_cVal;
		protected	sbyte		_sbVal;
		protected	byte		_bVal;
		protected	ushort		_uiVal;
		protected	short		_iVal;
		private		uint		_ulVal;
		protected	int			_lVal;
		protected	ulong		_ullVal;
		protected	long		_llVal;
		private		float		_flVal;
		private		double		_fllVal;
		private		string		_sVal;
		private		Method		_method;


		public bool				IsNull		{ get { return _fNull; } }
		public uint	        SourceRva
		{
			get
			{
				// Example: with NativeSection at RVA 0x4000 and NativeOffset 0x10 the result is
				// 0x4010; without a native section it is WriteSection.RVA plus WriteOffset.
				if (_sectNative != null)
				{
					return _sectNative.RVA + _ulNativeOffset;
				}
				return _sectWrite.RVA + _ulWriteOffset;
			}
		}
		public Section			WriteSection { get { return _sectWrite; } set { _sectWrite = value; } }
		public uint				WriteOffset { get { return _ulWriteOffset; } set { _ulWriteOffset = value; } }
		public uint				ReadRva { get { return _ulReadRva; } set { _ulReadRva = value; } }
		public uint				ReadSize { get { return _ulReadSize; } }
		public Section			NativeSection { get { return _sectNative; } set { _sectNative = value; } }
		public uint				NativeOffset { get { return _ulNativeOffset; } set { _ulNativeOffset = value; } }
		public BinaryWriter		OutputWriter { get { return _writer; } }
		public uint				WriterOffset { get { return _ulWriterOffset; } }
		
		public byte[]			abVal { get { return _abVal; } }
		public bool				BoolVal { get { return _fVal; } }
		public char				CharVal { get { return _cVal; } }
		public sbyte			Int8Val { get { return _sbVal; } }
		public byte				UInt8Val { get { return _bVal; } }
		public ushort			UInt16Val { get { return _uiVal; } }
		public short			Int16Val { get { return _iVal; } set { _iVal = value;} }
		public uint				UInt32Val { get { return _ulVal; } }
		public int				Int32Val { get { return _lVal; } }
		public ulong			UInt64Val { get { return _ullVal; } }
		public long				Int64Val { get { return _llVal; } }
		public float			R4Val { get { return _flVal; } }
		public double			R8Val { get { return _fllVal; } }
		public string			StringVal { get { return _sVal; } set { _sVal = value; } }
		public Method			MethodVal { get { return _method; } set { _method = value; } }

		///////////////////////////////////////////////////////////////////////////

		public FieldValue(Field f)
		{
			_field = f;
			// No value field is filled, so each typed getter returns its default.
			_fNull = true;
		}

		///////////////////////////////////////////////////////////////////////////

		public FieldValue(Field f, BinaryReader reader)
		{
			_field = f;

			_fNull = false;
			
			// The element type of the signature decides how many bytes are read and which field
			// receives them.
			PelvaZa.Core.Metadata.Type	type = f.FieldSig.Type;

			// Data starts here
			long lCur = reader.BaseStream.Position;

			bool	fOverrun = false;

			// At end ?  - some dummy entries place their RVA pointer at the end of the file
			if (lCur >= reader.BaseStream.Length)
			{
				// An RVA at or past the end of the stream makes the scalar cases read nothing and
				// store zero.
				fOverrun = true;
			}

			switch (type.ElType)
			{
				case ElementType.ElementTypes.End:
				case ElementType.ElementTypes.Void:
				// These read no bytes, so ReadSize comes out zero for them.
				case ElementType.ElementTypes.String:
					break;
				case ElementType.ElementTypes.Boolean:
					if (!fOverrun)
					{
						_fVal = reader.ReadBoolean();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 1;
						_fVal = false;
					}
					break;
				case ElementType.ElementTypes.Char:
					if (!fOverrun)
					{
						_cVal = reader.ReadChar();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 2;
						_cVal = '\0';
					}
					break;
				case ElementType.ElementTypes.I1:
					if (!fOverrun)
					{
						_sbVal = reader.ReadSByte();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 1;
						_sbVal = 0;
					}
					break;
				case ElementType.ElementTypes.U1:
					if (!fOverrun)
					{
						_bVal = reader.ReadByte();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 1;
						_bVal = 0;
					}
					break;
				case ElementType.ElementTypes.I2:
					if (!fOverrun)
					{
						_iVal = reader.ReadInt16();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 2;
						_iVal = 0;
					}
					break;

				case ElementType.ElementTypes.U2:
					if (!fOverrun)
					{
						_uiVal = reader.ReadUInt16();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 2;
						_uiVal = 0;
					}
					break;

				case ElementType.ElementTypes.I4:
					if (!fOverrun)
					{
						_lVal = reader.ReadInt32();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 4;
						_lVal = 0;
					}
					break;

				case ElementType.ElementTypes.U4:
					if (!fOverrun)
					{
						_ulVal = reader.ReadUInt32();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 4;
						_ulVal = 0;
					}
					break;

				case ElementType.ElementTypes.U8:
					if (!fOverrun)
					{
						_ullVal = reader.ReadUInt64();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 8;
						_ullVal = 0;
					}
					break;

				case ElementType.ElementTypes.I8:
					if (!fOverrun)
					{
						_llVal = reader.ReadInt64();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 8;
						_llVal = 0;
					}
					break;

				case ElementType.ElementTypes.R4:
					if (!fOverrun)
					{
						_flVal = reader.ReadSingle();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 4;
						_flVal = 0;
					}
					break;

				case ElementType.ElementTypes.R8:
					if (!fOverrun)
					{
						_fllVal = reader.ReadDouble();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 8;
						_fllVal = 0;
					}
					break;

				case ElementType.ElementTypes.ValueType:
					// A value type has no fixed width, so its size comes from the type
					// definition's ClassSize; there is no overrun check here, and
					// BinaryReader.ReadBytes returns a shorter array if the stream ends first.
					if (type.TypeDef == null)
					{
						throw new InvalidAssemblyException(MessageTable.Messages.InvalidFieldInit);
					}
					_abVal = reader.ReadBytes((int)type.TypeDef.ClassSize);
					break;

				case ElementType.ElementTypes.Ptr:
					if (!fOverrun)
					{
						_ulVal = reader.ReadUInt32();
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 4;
						_ulVal = 0;
					}
					break;
				case ElementType.ElementTypes.FnPtr:
					if (!fOverrun)
					{
						_ulVal = reader.ReadUInt32();

						// Special case for static function pointers, where the constant value is actually a method reference
						if (_field.FieldSig.Type.Signature != null && _field.FieldSig.Type.Signature.Unmanaged == false)
						{
							// The raw value is treated as a metadata token, with the high byte
							// naming the table and the low 24 bits the row. Example: if the high
							// byte equals the Method table id and the low bits are 5, method row 5
							// is looked up. A failed lookup leaves _method null.
							if ((_ulVal >> 24) == MetadataTables.Method)
							{
								Method meth = _field.TypeDef.TypeDefs.LookupMethod(_ulVal & 0xFFFFFF);
								// Save method pointer; the raw value stays in _ulVal
								_method = meth;
							}
						}
					}
					else
					{
						// No RVA, use data directly
						_ulReadSize = 4;
						_ulVal = 0;
					}
					break;

				default:
					// Any element type not listed above has no decoding here and throws.
					throw new InvalidAssemblyException(MessageTable.Messages.InvalidFieldInit);
			}

			long lNew = reader.BaseStream.Position;

			// The size is measured from the stream rather than taken from the type, so it equals
			// the bytes actually consumed, which is zero when nothing was read.
			_ulReadSize = (uint)(lNew - lCur);

			return;


		}

		///////////////////////////////////////////////////////////////////////////

		public void Write(BinaryWriter writer)
		{
			_writer = writer;
			// The writer and start position are kept and exposed through OutputWriter and
			// WriterOffset.
			_ulWriterOffset = (uint)writer.BaseStream.Position;

			PelvaZa.Core.Metadata.Type	type = _field.FieldSig.Type;

			switch (type.ElType)
			{
				case ElementType.ElementTypes.End:
				case ElementType.ElementTypes.Void:
				// Nothing is written for these, matching the reader, which reads nothing for them.
				case ElementType.ElementTypes.String:
					break;
				case ElementType.ElementTypes.Boolean:
					writer.Write(_fVal);
					break;
				case ElementType.ElementTypes.Char:
					writer.Write(_cVal);
					break;
				case ElementType.ElementTypes.I1:
					writer.Write(_sbVal);
					break;
				case ElementType.ElementTypes.U1:
					writer.Write(_bVal);
					break;

				case ElementType.ElementTypes.I2:
					writer.Write(_iVal);
					break;

				case ElementType.ElementTypes.U2:
					writer.Write(_uiVal);
					break;

				case ElementType.ElementTypes.I4:
					writer.Write(_lVal);
					break;

				case ElementType.ElementTypes.U4:
					writer.Write(_ulVal);
					break;
				
				case ElementType.ElementTypes.U8:
					writer.Write(_ullVal);
					break;

				case ElementType.ElementTypes.I8:
					writer.Write(_llVal);
					break;

				case ElementType.ElementTypes.R4:
					writer.Write(_flVal);
					break;

				case ElementType.ElementTypes.R8:
					writer.Write(_fllVal);
					break;

				case ElementType.ElementTypes.ValueType:
					if (type.TypeDef == null)
					{
						throw new InvalidAssemblyException(MessageTable.Messages.InvalidFieldInit);
					}
					// Writes the stored bytes as they are, so the output length is the length of
					// the array that was read, not a fresh ClassSize.
					writer.Write(_abVal);
					break;

				case ElementType.ElementTypes.Ptr:
					// Write the value the native way
					writer.Write(_ulVal);
					break;
				// When a method was resolved, the token is rebuilt from its Rid at write time, so
				// a method that got a new Rid before output is still the one referenced; otherwise
				// the raw 32-bit value read is written back.
				case ElementType.ElementTypes.FnPtr:
					// Special case for static function pointers, where the constant value is actually a method reference
					if (_method != null)
					{
						// We were able to imply the method this pointer refers to
						writer.Write(Token.ToUInt32(MetadataTables.Method, _method.Rid));
					}
					else
					{
						// Write the raw value and hope for the best.
						writer.Write(_ulVal);
					}
					break;

				default:
					// The same element types the reader rejects are rejected here.
					throw new InvalidAssemblyException(MessageTable.Messages.InvalidFieldInit);
			}
		}

		///////////////////////////////////////////////////////////////////////////
	}
}
