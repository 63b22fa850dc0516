using System;
using System.IO;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata
{
	/// <summary>
	/// Method, method reference or stand-alone signature: lead byte flags, optional generic count,
	/// return type and parameters.
	/// </summary>
	public class Signature : IMarkable
	{
		public enum Contexts
		{
			MethodDef = 0,
			MethodRef = 1,
			StandAlone = 2
		}

		public enum CallingConventions
		{
			Default = (int) 0x0 ,
			C = (int) 0x1 ,
			StdCall = (int) 0x2 ,
			ThisCall = (int) 0x3 ,
			FastCall = (int) 0x4 ,
			VarArg = (int) 0x5
		}

		private Contexts _context;
		private bool _fHasThis;
		private bool _fExplicitThis;
		private bool _fGeneric;
		private uint _ulGenericArgs;

		private CallingConventions _convention;
		private ParamType _rettype;
		private ParamTypeList _paramlist;

		private byte _bMark;

		///
		public Contexts Context { get { return _context; } }

		/// <summary>
		/// Only C, StdCall, ThisCall and FastCall count as unmanaged; Default and VarArg do not.
		/// </summary>
		public bool Unmanaged { get { return (_convention == CallingConventions.C || 
											  _convention == CallingConventions.StdCall || 
											  _convention == CallingConventions.ThisCall || 
											  _convention == CallingConventions.FastCall); } }

		public bool HasThis { get { return _fHasThis; } set { _fHasThis=value; } }
		public bool ExplicitThis { get { return _fExplicitThis; } set { _fExplicitThis=value; } }
		
		public bool Generic { get { return _fGeneric; } set { _fGeneric=value; } }
		public uint GenericArgs { get { return _ulGenericArgs; } set { _ulGenericArgs=value; } }

		public CallingConventions CallingConvention { get { return _convention; } set { _convention=value; } }
		public ParamType RetType { get { return _rettype; } set { _rettype=value; } }
		public ParamTypeList ParamList { get { return _paramlist; } }
		///

		///
		public byte Mark {get {return _bMark;} set {_bMark=value;}}
		///

		// create new from one of the signature tables
		public Signature(Signature.Contexts context)
		{
			_context = context;

			_fHasThis = false;
			_fExplicitThis = false;
			_fGeneric = false;
			_ulGenericArgs = 0;

			_convention = CallingConventions.Default;
			_rettype = new ParamType(true);
			_paramlist = new ParamTypeList();
		}

		// create new as result of binary reader with MetadataStreamReader
		public Signature(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, byte[] blob, Signature.Contexts context):
			this(typedefs, typerefs, typespecs, new BinaryReader(new MemoryStream(blob)), context)
		{
		}

		public Signature(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, BinaryReader reader, Signature.Contexts context): this(context)
		{
			try
			{
				// now decode the convention
				byte bLead = reader.ReadByte();
				// Lead byte layout: 0x20 HasThis, 0x40 ExplicitThis, 0x10 generic, low three bits
				// the calling convention; e.g. 0x25 is HasThis with VarArg.
				_fHasThis = ((bLead & (byte)0x20) != 0);
				_fExplicitThis = ((bLead & (byte)0x40) != 0);
				_fGeneric = ((bLead & (byte)0x10) != 0);
				int iConvention = bLead & (byte)0x07;

				// sanity checks
				if (!Enum.IsDefined(typeof(CallingConventions), iConvention))
				{
					throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
				}
				
				_convention = (CallingConventions)iConvention;

				// The generic argument count is present only when the generic flag is set, and it
				// precedes the parameter count.
				if (_fGeneric) {
					_ulGenericArgs = BlobHeap.GetBlobSize(reader);
				}
				
				// Method definitions may only use Default or VarArg.
				if (context == Contexts.MethodDef && _convention != CallingConventions.Default && _convention != CallingConventions.VarArg)
				{
					throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
				}

				// now decode metadata
				uint ulParamCount = BlobHeap.GetBlobSize(reader); //C#v1 docs state this doesnt include implicit this params, and vararg params

				_rettype = new ParamType(typedefs, typerefs, typespecs, reader, true);

				uint i = 0;
				// i advances only for real parameters, so a sentinel byte does not count toward
				// the parameter count.
				while (i < ulParamCount)
				{
					// sentinel?
					if (PeekSentinel(reader))
					{
						// note where the sentinel was found
						// in the param list
						new ParamType(typedefs, typerefs, typespecs, reader, false);
						_paramlist.Sentinel = (int)i;
					}
					else
					{
						_paramlist.Insert(new ParamType(typedefs, typerefs, typespecs, reader, false));
						i++;
					}
				}
			}
			catch (EndOfStreamException)
			{
				throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
			}
		}
		
		public void Write(TypeSpecs typespecs, BinaryWriter writer)
		{
			// HasThis, ExplicitThis, Convention byte
			byte b = 0;
			
			if (_fHasThis)
			{
				b |= (byte)0x20;
			}
			
			if (_fExplicitThis)
			{
				b |= (byte)0x40;
			}

			if (_fGeneric)
			{
				b |= (byte)0x10;
			}

			b |= (byte)_convention;
			
			// Bit values must match the ones decoded by the reading constructor so a parse and
			// write round-trip keeps the lead byte.
			writer.Write(b);

			if (_fGeneric)
			{
				BlobHeap.WriteCompressedUInt32(_ulGenericArgs, writer);
			}

			// ParamList Count
			BlobHeap.WriteCompressedUInt32((uint)_paramlist.Count, writer);

			// RetType
			_rettype.Write(typespecs, writer);

			// ParamList
			uint i=0;

			for (i=0; i < (uint)_paramlist.Count; i++)
			{
				// write sentinel at correct position
				if (i == ((uint)_paramlist.Sentinel))
				{
					writer.Write((byte)0x41);
				}

				_paramlist[(int)i].Write(typespecs, writer);
			}
		}
		public bool IsEquivalent(Signature sig)
		{
			return IsEquivalent(sig, null, null, null, null, false);
		}

		public bool IsEquivalent(Signature sig, TypeList typesClassThis, TypeList typesMethodThis, TypeList typesClass, TypeList typesMethod, bool fMatchingInterface)
		{
            // Cheap header checks first so mismatched signatures fail before any type comparison.
            if (CallingConvention != sig.CallingConvention
                || _fHasThis != sig._fHasThis
                || _fExplicitThis != sig._fExplicitThis
                || ParamList.Count != sig.ParamList.Count)
			{
				return false;
			}
			

			// specially compare ret type if the underlying type is of type With 
			// because we don't catch this case without recursion
			if (RetType.Type.ElType == ElementType.ElementTypes.With
                && sig.RetType.Type.ElType == ElementType.ElementTypes.With)
			{
				// compare FullName if the targets are TypeDef and still undefined
                if (RetType.Type.FullNameImpl != null
                    && sig.RetType.Type.FullNameImpl != null
                    && (RetType.Type.FullNameImpl.FullName !=
                        sig.RetType.Type.FullNameImpl.FullName))
                {
                    return false;
                }

				// now decide on names and counts for generic args and not just on an empty type name
                if (RetType.Type.GenericParams.Count != sig.RetType.Type.GenericParams.Count)
                {
                    return false;
                }

				// as one might guess this is huge hack... When generating for interface load, we check on
				// the method targets of the underlying signature. Since the unerlying targetype is undefined
				// beeing a generic typespec gives us changes that are necessary as the 
				if (!fMatchingInterface)
				{
                    for (int i = 0; i < RetType.Type.GenericParams.Count; i++)
                    {
                        if (!RetType.Type.GenericParams[i].IsEquivalent(sig.RetType.Type.GenericParams[i]))
                        {
                            return false;
                        }
                    }
				}

				// as we have undefined (external) targets we compare the same way as with FullNameImpls
                if (RetType.Type.TargetType.FullNameImpl.FullName !=
                    sig.RetType.Type.TargetType.FullNameImpl.FullName)
                {
                    return false;
                }
			}
			else if (!RetType.IsEquivalent(sig.RetType, typesClassThis, typesMethodThis, typesClass, typesMethod))
			{
				return false;
			}

			// Generic flag and argument count must agree; the count matters only when the flag is
			// set.
			if (_fGeneric != sig._fGeneric)
			{
				return false;
			}

			if (_fGeneric && _ulGenericArgs != sig._ulGenericArgs)
			{
				return false;
			}

			// compare parameter types
			for (int i=0; i < ParamList.Count; i++)
			{
				// specially compare param types if the underlying type is of type With 
				// because we don't catch this case without recursion
				if (ParamList[i].Type.ElType == ElementType.ElementTypes.With && sig.ParamList[i].Type.ElType == ElementType.ElementTypes.With)
				{
					// compare FullName if the targets are TypeDef and still undefined
					if (ParamList[i].Type.FullNameImpl !=null && 
						sig.ParamList[i].Type.FullNameImpl != null && ParamList[i].Type.FullNameImpl.FullName !=
						sig.ParamList[i].Type.FullNameImpl.FullName)
					{
						return false;
					}

					// now decide on names and counts for generic args and not just on an empty type name
					if (ParamList[i].Type.GenericParams.Count != sig.ParamList[i].Type.GenericParams.Count)
					{
						return false;
					}

					// as one might guess this is huge hack... When generating for interface load, we check on
					// the method targets of the underlying signature. Since the unerlying targetype is undefined
					// beeing a generic typespec gives us changes that are necessary as the 
					if (!fMatchingInterface)
					{
						for (int j=0; j < ParamList[i].Type.GenericParams.Count; j++)
						{
							if (!ParamList[i].Type.GenericParams[j].IsEquivalent(sig.ParamList[i].Type.GenericParams[j]))
							{
								return false;
							}
						}
					}

					// as we have undefined (external) targets we compare the same way as with FullNameImpls
					if (ParamList[i].Type.TargetType.FullNameImpl.FullName != 
						sig.ParamList[i].Type.TargetType.FullNameImpl.FullName)
					{
						return false;
					}
				}
				else if (!ParamList[i].IsEquivalent(sig.ParamList[i], typesClassThis, typesMethodThis, typesClass, typesMethod))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Equality is IsEquivalent with no generic context, so it is what the StandAloneSig hash
		/// uses to spot duplicates.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (!(obj is Signature))
			{
				return false;
			}

			return IsEquivalent((Signature)obj);
		}

		/// <summary>
		/// Sum of the return type and parameter hashes; order-insensitive, so reordered parameters
		/// collide but still compare unequal.
		/// </summary>
		public override int GetHashCode()
		{
			// sum the hashcodes of contained types
			int iHash = 0;

			iHash += _rettype.GetHashCode();

			for (int i=0;i<_paramlist.Count;i++)
			{
				iHash += _paramlist[i].GetHashCode();
			}
	
			return iHash;
		}

		// don't consume
		public static bool PeekSentinel(BinaryReader reader)
		{
			if (reader.BaseStream.Position == reader.BaseStream.Length)
			{
				return false;
			}

			byte b = reader.ReadByte();

			// is it a section flag
			reader.BaseStream.Seek(-1, SeekOrigin.Current);

			if (b == 0x41)
			{
				return true;
			}

			return false;
		}
	}
}
