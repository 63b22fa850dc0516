/*
 * Decodes CIL instructions one at a time from the stream region that starts at `_ulILStart` and
 * spans `_ulSize` bytes. Every accessor first calls `_ReadInstruction`, which seeks to the current
 * position, decodes the opcode and operand once, and caches them until `Next` advances by the
 * decoded size and clears the ready flag. `GetILInstruction` turns the cached opcode and operand
 * into an `ILInstruction`, resolving metadata tokens through the assembly's tables, the
 * stand-alone signatures, the user string heap, type specs and method specs. Callers loop while
 * `EOF` is false: read the current instruction, then call `Next`.
 */
using System.IO;

using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.CpuModel.IL
{
	/// <summary>
	/// ILCursor
	/// 
	/// ILCursor is used to read CIL instructions from a buffer, typically a method. obtained from an assembly's stream.
	/// </summary>
	public class ILCursor
	{
		protected BinaryReader _reader;
		/// <summary>
		/// Absolute stream position of the first IL byte; `_ulOffset` counts from here, so the
		/// stream position is `_ulILStart + _ulOffset`.
		/// </summary>
		protected uint _ulILStart;
		protected uint _ulOffset;
		/// <summary>
		/// Byte length of the IL region, used by `EOF` and to bound the switch operand count.
		/// </summary>
		protected uint _ulSize;
		protected OpCode _opcode;

		/// <summary>
		/// One field per operand width; only the one matching the current opcode's `OperandType` is
		/// refreshed by `_ReadOperand`, and the others keep what earlier instructions left in them.
		/// </summary>
		protected byte _bArg;
		protected sbyte _sbArg;
		protected ushort _uiArg;
		protected uint _ulArg;
		protected int _lArg;
		protected long _llArg;
		protected float _flArg;
		protected double _fllArg;
		protected int[] _alArg;

		/// <summary>
		/// True once the instruction at `_ulOffset` has been decoded into the fields above; `Next`
		/// resets it so the following access decodes afresh.
		/// </summary>
		protected bool _fReady;

		public uint Offset
		{
			get
			{
				return(_ulOffset);
			}
		}

		public ILCursor(BinaryReader reader, uint ulILStart, uint ulSize)
		{
			_reader = reader;
			_ulILStart = ulILStart;
			_ulSize = ulSize;
			_ulOffset = 0;

			_fReady = false;
		}

		public bool EOF
		{
			get
			{
				// With a size of zero this is true immediately, and it also holds if the last
				// decoded instruction ran past the region's end.
				return(_ulOffset >= _ulSize);
			}
		}

		public OpCode OpCode
		{
			get
			{
				_ReadInstruction();
				return(_opcode);
			}
		}

		/// <summary>
		/// Needs the current instruction decoded to know how far to move; a one-byte opcode with a
		/// four-byte operand advances the offset by 5.
		/// </summary>
		public void Next()
		{
			_ulOffset += _GetSize();
			_fReady = false;
		}

		public ILInstruction GetILInstruction(Method method, Assembly assembly, BlobHeap heapUserStrings, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs)
		{
			_ReadInstruction();

			// Branch operands are kept as raw deltas here; tokens are split by `Token` into a
			// table and a row id, and the table decides which lookup supplies the operand object.
			// Operand types not listed produce null.
			switch (_opcode.OperandType)
			{
				case OperandType.InlineNone:
					return(new ILInstruction(_opcode));
				case OperandType.InlineBrTarget:
				case OperandType.InlineI:
					return(new ILInstruction(_opcode, _lArg));
				case OperandType.InlineMethod:
					Token metadatatoken1 = new Token(_ulArg);
					if (metadatatoken1.Table == MetadataTables.Method)
					{
						return(new ILInstruction(_opcode, assembly.TypeDefs.LookupMethod(metadatatoken1.Rid)));
					}
					else if (metadatatoken1.Table == MetadataTables.MemberRef)
					{
						return(new ILInstruction(_opcode, assembly.MemberRefs.LookupMemberRef(metadatatoken1.Rid)));
					}
					else if (metadatatoken1.Table == MetadataTables.MethodSpec)
					{
						return(new ILInstruction(_opcode, methodspecs.LookupMethodSpec(metadatatoken1.Rid)));
					}
					else
					{
						// Unlike the `InlineTok` and `InlineType` cases, this throw carries no
						// method or offset.
						throw new InvalidILException(MessageTable.Messages.InvalidILOperand);
					}
				case OperandType.InlineField:
					Token metadatatoken2 = new Token(_ulArg);
					if (metadatatoken2.Table == MetadataTables.Field)
					{
						return(new ILInstruction(_opcode, assembly.TypeDefs.LookupField(metadatatoken2.Rid)));
					}
					else if (metadatatoken2.Table == MetadataTables.MemberRef)
					{
						return(new ILInstruction(_opcode, assembly.MemberRefs.LookupMemberRef(metadatatoken2.Rid)));
					}
					else
					{
						throw new InvalidILException(MessageTable.Messages.InvalidILOperand);
					}
				case OperandType.InlineSig:
					Token metadatatoken3 = new Token(_ulArg);
					// Only the token's row id is used; its table is not checked.
					return(new ILInstruction(_opcode, standalonesig.GetSignature(metadatatoken3.Rid)));
				case OperandType.InlineString:
					Token metadatatoken4 = new Token(_ulArg);
					return(new ILInstruction(_opcode, heapUserStrings.GetBlob(metadatatoken4.Rid)));
				case OperandType.InlineTok:
					Token metadatatoken5 = new Token(_ulArg);
					switch(metadatatoken5.Table)
					{
						case MetadataTables.TypeDef:
							return(new ILInstruction(_opcode, assembly.TypeDefs.GetTypeDef(metadatatoken5.Rid)));
						case MetadataTables.TypeRef:
							return(new ILInstruction(_opcode, assembly.TypeRefs.LookupTypeRef(metadatatoken5.Rid)));
						case MetadataTables.TypeSpec:
							return(new ILInstruction(_opcode, typespecs.LookupTypeSpec(metadatatoken5.Rid)));
						case MetadataTables.Field:
							return(new ILInstruction(_opcode, assembly.TypeDefs.LookupField(metadatatoken5.Rid)));
						case MetadataTables.Method:
							return(new ILInstruction(_opcode, assembly.TypeDefs.LookupMethod(metadatatoken5.Rid)));
						case MetadataTables.MemberRef:
							return(new ILInstruction(_opcode, assembly.MemberRefs.LookupMemberRef(metadatatoken5.Rid)));
						case MetadataTables.MethodSpec:
							return(new ILInstruction(_opcode, methodspecs.LookupMethodSpec(metadatatoken5.Rid)));
						default:
							throw new InvalidILException(method, _ulOffset, MessageTable.Messages.InvalidILOperand);
						}
				    case OperandType.InlineType:
						Token metadatatoken6 = new Token(_ulArg);
						switch(metadatatoken6.Table)
						{
						case MetadataTables.TypeDef:
							return(new ILInstruction( _opcode, assembly.TypeDefs.GetTypeDef(metadatatoken6.Rid)));
						case MetadataTables.TypeRef:
							return(new ILInstruction( _opcode, assembly.TypeRefs.LookupTypeRef(metadatatoken6.Rid)));
						case MetadataTables.TypeSpec:
							return(new ILInstruction( _opcode, typespecs.LookupTypeSpec( metadatatoken6.Rid)));
						default:
							throw new InvalidILException(method, _ulOffset, MessageTable.Messages.InvalidILOperand);
						}
				    case OperandType.InlineI8:
						return(new ILInstruction( _opcode, _llArg));
				    case OperandType.ShortInlineR:
						return(new ILInstruction( _opcode, _flArg));
				    case OperandType.InlineR:
						return(new ILInstruction( _opcode, _fllArg));
					// Short branches and short integers share the signed byte field.
					case OperandType.ShortInlineBrTarget:
					case OperandType.ShortInlineI:
						return(new ILInstruction(_opcode, _sbArg));
				    case OperandType.InlineVar:
						return(new ILInstruction( _opcode, _uiArg));
					case OperandType.ShortInlineVar:
						return(new ILInstruction(_opcode, _bArg));
				    case OperandType.InlineSwitch:
						 return(new ILInstruction(_opcode, _alArg));
				    default:
						return(null);
			}
		}

		public sbyte GetShortBranchTarget()
		{
			// Each getter decodes the current instruction if needed and returns its cached field,
			// which holds the current operand only when the opcode uses that operand type.
			_ReadInstruction();
			return((sbyte)_sbArg);
		}

		public int GetLongBranchTarget()
		{
			_ReadInstruction();
			return((int)_lArg);
		}

		public sbyte GetInt8()
		{
			_ReadInstruction();
			return((sbyte)_sbArg);
		}

		public int GetInt32()
		{
			_ReadInstruction();
			return((int)_lArg);
		}

		public long GetInt64()
		{
			_ReadInstruction();
			return((long)_llArg);
		}

		public float GetFloat()
		{
			_ReadInstruction();
			return((float)_flArg);
		}

		public double GetDouble()
		{
			_ReadInstruction();
			return((double)_fllArg);
		}

		public int[] GetSwitchOperand()
		{
			_ReadInstruction();
			return((int[])_alArg);
		}

		public byte GetShortOrdinal()
		{
			_ReadInstruction();
			return((byte)_bArg);
		}

		public ushort GetLongOrdinal()
		{
			_ReadInstruction();
			return((ushort)_uiArg);
		}

		public Token GetToken()
		{
			_ReadInstruction();
			// Wraps the raw 32-bit operand without checking which table it names.
			return(new Token(_ulArg));
		}

		/// <summary>
		/// _GetSize() gets the encoded size of the instruction which includes IL and operands.
		/// </summary>
		/// <returns></returns>
		public uint _GetSize()
		{
			_ReadInstruction();

			uint ulRc = 0;

			// Operand byte count by type; a switch holds a four-byte count plus four bytes per
			// target, so three targets give 4 + 12 = 16, and unknown types count as 0.
			switch (_opcode.OperandType)
			{
				case OperandType.InlineNone:
					ulRc = 0;
					break;
				case OperandType.ShortInlineBrTarget:
				case OperandType.ShortInlineI:
				case OperandType.ShortInlineVar:
					ulRc = 1;
					break;
				case OperandType.InlineVar:
					ulRc = 2;
					break;
				case OperandType.InlineBrTarget:
				case OperandType.InlineField:
				case OperandType.InlineI:
				case OperandType.InlineMethod:
				case OperandType.InlineSig:
				case OperandType.InlineString:
				case OperandType.InlineTok:
				case OperandType.InlineType:
				case OperandType.ShortInlineR:
					ulRc = 4;
					break;
				case OperandType.InlineI8:
				case OperandType.InlineR:
					ulRc = 8;
					break;
				case OperandType.InlineSwitch:
					ulRc = (uint)(4 + (4 * _alArg.Length));
					break;
				default:
					ulRc = 0;
					break;
			}

			// Adds the opcode's own encoded size, so a one-byte switch opcode with three targets
			// totals 17.
			return((uint)_opcode.Size + ulRc);
		}

		/// <summary>
		/// _ReadInstruction() is an internal function which parses an opcode and operands from a byte array.
		/// </summary>
		protected void _ReadInstruction()
		{
			if (_fReady)
			{
				return;
			}

			// Seeking on every decode means the stream's position between instructions does not
			// affect which bytes are read.
			_reader.BaseStream.Seek(_ulILStart + _ulOffset, SeekOrigin.Begin);

			byte bLeadByte = _reader.ReadByte();
			OpCode opcode = OpcodeEncodings.LookupLeadByte(bLeadByte);

			// For a prefix byte the opcode is taken from the byte that follows it instead of the
			// lead byte.
			if (OpcodeEncodings.IsPrefix(bLeadByte))
			{
				// It's a prefix, get the appropriate instruction from the second byte
				byte bTrailByte = _reader.ReadByte();

				_opcode = OpcodeEncodings.LookupTrailByte(bTrailByte);
			}
			else
			{
				_opcode = opcode;
			}
			
			// The operand is read from the bytes directly after the opcode, and its width depends
			// on the opcode just decoded.
			_ReadOperand();
			_fReady = true;
		}

		protected void _ReadOperand()
		{
			uint i, n;

			switch (_opcode.OperandType)
			{
				case OperandType.InlineNone:
					break;
				case OperandType.InlineBrTarget:
				case OperandType.InlineI:
					_lArg = _reader.ReadInt32();
					break;
				case OperandType.InlineField:
				case OperandType.InlineMethod:
				case OperandType.InlineSig:
				case OperandType.InlineString:
				case OperandType.InlineTok:
				case OperandType.InlineType:
					_ulArg = _reader.ReadUInt32();
					break;
				case OperandType.InlineI8:
					_llArg = _reader.ReadInt64();
					break;
				case OperandType.ShortInlineR:
					_flArg = _reader.ReadSingle();
					break;
				case OperandType.InlineR:
					_fllArg = _reader.ReadDouble();
					break;
				case OperandType.ShortInlineBrTarget:
				case OperandType.ShortInlineI:
					_sbArg = _reader.ReadSByte();
					break;
				case OperandType.InlineVar:
					_uiArg = _reader.ReadUInt16();
					break;
				case OperandType.ShortInlineVar:
					_bArg = _reader.ReadByte();
					break;
				case OperandType.InlineSwitch:
					n = _reader.ReadUInt32();
					// Bytes left in the region after the opcode and the four-byte count, computed
					// in long arithmetic so the subtraction cannot wrap. With size 20, offset 0
					// and a one-byte opcode, 15 bytes remain, so at most 3 targets fit and a count
					// of 4 is rejected before the array is allocated.
					long lAvailable = (long)_ulSize - (long)_ulOffset - (long)_opcode.Size - 4;
					if ((lAvailable < 0) || (n > lAvailable / 4))
					{
						throw new InvalidILException(MessageTable.Messages.InvalidILOperand);
					}
					_alArg = new int[n];
					for (i = 0; i < n; i++)
					{
						_alArg[i] = _reader.ReadInt32();
					}
					break;
				default:
					break;
			}
		}
	}
}
