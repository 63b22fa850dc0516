/*
 * Reads and writes one method body in the CLI header-plus-IL layout. The reading constructor
 * parses only the tiny or fat header at an RVA and keeps the reader, offsets and metadata
 * back-references. The IL, the exception-handling sections and the source size are parsed on first
 * access to ILBlock or SourceSize, or by Write. Exception clauses become SEHContext values on
 * handler blocks. Write finds them again by walking the block tree, then picks a one-byte tiny
 * header or a fat header followed by an aligned clause table.
 */
using System;
using System.IO;
using System.Collections;
using Braretro.Common.Utility;
using IL = PelvaZa.Core.CpuModel.IL;
 
namespace PelvaZa.Core.Metadata {
	public class MethodBody {
		// ECMA Section Filed: 24.4 Fat format
		// ECMA Section Filed: 25.4.5 Method data section

		protected Method					_method;
		
		protected uint						_ulRVA;
		protected uint						_ulSourceSize; // Only significant only for loading = SourceSize
		
		protected bool						_fMoreSections;
		protected bool						_fInitializeLocals;
		protected ushort					_uiMaxStack;
		protected LocalVarSig				_localvarsig;

		protected IL.ILBlock				_il;
		
		protected bool						_fRequiresDelayLoad;	// Is the il block delay loaded or not?
		protected uint						_ulCodeSize; 			// Source code size of il block
		protected uint						_ulStartFP;				// File position at start of body
		protected uint						_ulILOffset; 			// Offset of code from start of body

		protected Assembly					_assembly;				// Backrefs that we only need
		protected BinaryReader				_reader;				// if we want to load the
		protected BlobHeap					_heapUserStrings;		// il block later
		protected StandAloneSig				_standalonesig;
        protected TypeSpecs                 _typespecs;
        protected MethodSpecs               _methodspecs;
		
		public Method Method
		{
			get { return _method; }
		}

		public uint RVA
		{
			get { return _ulRVA; }
		}
		public uint SourceSize
		{
			get 
			{
				// Loading fills _ulSourceSize, so this value is zero until the IL has been read.
				if (_fRequiresDelayLoad)
					_LoadILBlock();
				return _ulSourceSize;
			}
		}

		public bool InitializeLocals
		{
			get { return _fInitializeLocals; }
			set { _fInitializeLocals = value;}
		}

		public ushort MaxStack
		{
			get { return _uiMaxStack; }
			set { _uiMaxStack = value;}
		}

		public LocalVarSig LocalVarSig
		{
			get { return _localvarsig; }
			set { _localvarsig = value;}
		}

		public IL.ILBlock ILBlock
		{
			get
			{
				if (_fRequiresDelayLoad)
					_LoadILBlock();
				return _il;
			}
			set
			{
				// Setting the IL cancels the pending delayed load, so the bytes at the stored
				// offset are never read afterwards.
				_il = value;
				_fRequiresDelayLoad = false;
			}
		}

		// Constructor to use when adding a new body
		public MethodBody(Method method, ushort uiMaxStack, LocalVarSig localvarsig)
		{
            _method = method;

			_ulRVA					= 0;
			_ulSourceSize			= 0;
			
			_fMoreSections			= false;
			// A new body starts with no IL and no delayed load, so ILBlock must be set before
			// Write, which calls into it.
			_fInitializeLocals		= true;

			_uiMaxStack				= uiMaxStack;
			_il						= null;
			_localvarsig			= localvarsig;

			_fRequiresDelayLoad		= false;
		}

		// Constructor to use when reading in assemblies
		public MethodBody(Assembly assembly, Method method, BlobHeap heapUserStrings, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, Images.PE.PE pe, uint ulRVA)
		{
		    _method = method;
		    
			BinaryReader reader = pe.ReadAtRVA(ulRVA);

			_ulRVA					= ulRVA;

			_reader					= reader;
			_assembly				= assembly;
			_heapUserStrings		= heapUserStrings;
			_standalonesig			= standalonesig;
            _typespecs              = typespecs;
            _methodspecs            = methodspecs;

			// Stores the absolute stream position of the header, which is later used to measure
			// the body's total size.
			_ulStartFP				= (uint) reader.BaseStream.Position;

			byte  ucFormatByte = reader.ReadByte();


            // A tiny header has 2 in its low two bits and the code size in the upper six bits,
            // with a maximum stack of 8 and no locals or extra sections. Example: 0x1A gives a
            // code size of 6.
            if ((ucFormatByte & 3) == 2 // CorILMethod_TinyFormat
                )
            {
				_fMoreSections			= false;
				_fInitializeLocals		= true;

				_uiMaxStack				= 8;
				_ulCodeSize				= (ushort) (ucFormatByte >> 2);
				_localvarsig			= new LocalVarSig();
			}
            else
            {
				// Any other format is reread as the first byte of a 16-bit little-endian word.
				reader.BaseStream.Seek(-1, SeekOrigin.Current);
				
				ushort  usFormatWord = reader.ReadUInt16(); // CorILMethod_FatFormat
                // The top four bits hold the header size in 4-byte units, and 3 means the 12-byte
                // fat header. Flag 0x8 marks extra sections and flag 0x10 marks zero-initialised
                // locals.
                if (usFormatWord >> 12 == 3)
                {
                    _fMoreSections = !((usFormatWord & 8) == 0);
					_fInitializeLocals = !((usFormatWord & 16) == 0);
					_uiMaxStack = reader.ReadUInt16();
					_ulCodeSize = reader.ReadUInt32();
	
					// The local signature token names a StandAloneSig row; any other table,
					// including a null token, gives empty locals.
					Token token = new Token(reader.ReadUInt32());
					if (token.Table == MetadataTables.StandAloneSig)
						_localvarsig = new LocalVarSig(standalonesig.GetLocalVarSig(token.Rid));
					else
						_localvarsig = new LocalVarSig();
                }
                else if (usFormatWord >> 12 == 0) // all header flags have been cleared
                {
                    _fMoreSections = false;
                    _fInitializeLocals = true;
					_uiMaxStack = 8;
					_ulCodeSize = 0;
					_localvarsig = new LocalVarSig();
                }
                else
                {
                    // The header is corrupt.
                    throw new InvalidMetadataException(MessageTable.Messages.UnrecognizedMethodAddl);
                }

			}

			// Don't load the actual IL until it's requested later...
			// So store the seek position for later use.
			_ulILOffset = (uint) reader.BaseStream.Position;
			
			_fRequiresDelayLoad		= true;
		}
		
		public void Write(BlobHeap heapUS, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, BinaryWriter writer)
		{
			if (_fRequiresDelayLoad)
				_LoadILBlock();

			// Offsets must be computed before clauses or sizes are checked. The extra-sections
			// flag is recomputed from the IL tree, not kept from the header that was read.
			_il.ComputeOffsets(new Hashtable(), null);

			_fMoreSections = _ContainsSEHClause(_il);
			_il.ReduceBranchTargets();

            // The tiny form needs no locals, no clauses, a stack of at most 8 and fewer than 64
            // code bytes, because the size must fit in six bits. Example: 10 bytes are written as
            // (10 << 2) | 2, which is 0x2A.
            if ((_localvarsig.Count == 0) && (_fMoreSections == false) &&
                (_uiMaxStack <= 8) && (_il.Size < 64 /* TinyCode */)) {
                writer.Write((byte) ((_il.Size << 2) | 2u));
			}
			else {
				writer.Write(_GetFlagEncoding());
				writer.Write(_uiMaxStack);
				writer.Write(_il.Size);
				// With no locals, a null token is written in place of a StandAloneSig token.
				if (_localvarsig.Count == 0)
					new Token().Write(writer);
				else
					new Token(MetadataTables.StandAloneSig, standalonesig.Insert(_localvarsig, true)).Write(writer);
			}
			    
            _il.Write(heapUS, standalonesig, typespecs, methodspecs, writer);

			// The clause table starts on a 4-byte boundary after the IL.
			if (_fMoreSections) {
				Braretro.Common.Utility.Util.AlignTo(writer, 4);

				_WriteSEHTable(typespecs, writer);
			}
		}
		#region Helper Functions
		protected void _LoadILBlock()
		{
			// Seeks back to the saved IL position, because the shared reader may have moved since
			// construction.
			_reader.BaseStream.Seek(_ulILOffset, SeekOrigin.Begin);
			_il = new IL.ILBlock(_assembly, _heapUserStrings, _standalonesig, _typespecs, _methodspecs,
				new IL.ILCursor(_reader, _ulILOffset, _ulCodeSize), this);
            
			// Clauses follow the code at a 4-byte boundary and are read only when the header
			// flagged extra sections.
			if (_fMoreSections) {
				Braretro.Common.Utility.Util.AlignTo(_reader, 4);
				_LoadSEHTable(_assembly, _reader);
			}

			// The source size spans from the header start to the end of everything read, passed
			// through RoundTo with 4.
			_ulSourceSize = Braretro.Common.Utility.Util.RoundTo((uint) _reader.BaseStream.Position - _ulStartFP, 4);
			_il.ResolveBranchTargets();
			_fRequiresDelayLoad = false;
		}

		protected ushort _GetFlagEncoding()
		{
			// Example: extra sections and zero-initialised locals give 0x3000 | 3 | 8 | 16, which
			// is 0x301B.
			ushort usFlags = 0;
            usFlags |= 3;			// fat format
			usFlags |= 0x3000;		// header size in dwords
	        if (_fMoreSections)
				usFlags |= 8;
			if (_fInitializeLocals)
				usFlags |= 16;
			return usFlags;
		}
		
		protected void _LoadSEHTable(Assembly assembly, BinaryReader reader)
		{
            Hashtable hashInstruction = new Hashtable();
			// Fills hashInstruction from instruction offsets so that GetBlock can cut try, handler
			// and filter ranges out of the IL.
			_il.ComputeOffsets(hashInstruction, null);
			
			IL.SEHCursor cursor = new IL.SEHCursor(reader);
			while (cursor.EOF == false) {
				_ApplySEHClause(assembly, cursor, hashInstruction);
				cursor.Next();
			}
		}

		protected void _WriteSEHTable(TypeSpecs typespecs, BinaryWriter writer)
		{
			ArrayList list = new ArrayList();
			_GetSEHClauseList(_il, list);
			
			// The header carries the clause count before sorting; sorting only reorders the list,
			// so the count stays valid.
			IL.SEHCursor.WriteHeader((uint) list.Count, writer);
			
			list.Sort(new IL.SEHComparer());
			for (int i = 0; i < list.Count; i++)
				IL.SEHCursor.WriteClause((IL.ILBlock) list[i], typespecs, writer);
		}

        /// <summary>
        /// Searches nested blocks depth-first and stops at the first block that carries any SEH
        /// context.
        /// </summary>
        protected bool _ContainsSEHClause(IL.ILBlock ilb)
		{
			if (ilb.SEHContext.Context != IL.SEHContext.Contexts.None)
				return true;

			for (int i = 0 ; i < ilb.Length; i++) {
				object o = ilb.GetAt(i);
				if ((o is IL.ILBlock) && (_ContainsSEHClause((IL.ILBlock) o)))
					return true;
			}
			return false;
		}

		protected void _GetSEHClauseList(IL.ILBlock ilb, ArrayList list)
		{
			// Collects in pre-order: a block with a context is added before its nested blocks.
			if (ilb.SEHContext.Context != IL.SEHContext.Contexts.None)
				list.Add(ilb);

			for (int i = 0 ; i < ilb.Length; i++) {
				object o = ilb.GetAt(i);
				if (o is IL.ILBlock)
					_GetSEHClauseList((IL.ILBlock) o, list);
			}
		}
		
		protected void _ApplySEHClause(Assembly assembly, IL.SEHCursor cursor, Hashtable hashInstruction)
		{
			// Each clause is attached to its handler block, which keeps a link to its try block.
			IL.ILBlock tryblock = _il.GetBlock(cursor.TryOffset, cursor.TryLength, hashInstruction);
			IL.ILBlock handlerblock = _il.GetBlock(cursor.HandlerOffset, cursor.HandlerLength, hashInstruction);
			// A clause type not listed here leaves the handler without a context.
			switch (cursor.Type) {
				case IL.SEHCursor.ClauseTypes.Exception: {
					TypeDef typedef = null;
                    TypeRef typeref = null;
                    TypeSpec typespec = null;
				    // The catch type must be a TypeDef, TypeRef or TypeSpec that resolves; any
				    // other table or a failed lookup throws InvalidMetadataException.
				    if (cursor.ClassToken.Table == MetadataTables.TypeDef) {
						typedef = assembly.TypeDefs.GetTypeDef(cursor.ClassToken.Rid);
						if (typedef == null)
							throw new InvalidMetadataException(MessageTable.Messages.InvalidSEH);
                    }
				    else if (cursor.ClassToken.Table == MetadataTables.TypeRef) {
						typeref = assembly.TypeRefs.LookupTypeRef(cursor.ClassToken.Rid);
						if (typeref == null)
							throw new InvalidMetadataException(MessageTable.Messages.InvalidSEH);
                    }
                    else if (cursor.ClassToken.Table == MetadataTables.TypeSpec) {
                        typespec = assembly.ClrHeader.Metadata.TypeSpecs.LookupTypeSpec(cursor.ClassToken.Rid);
                        if (typespec == null)
                            throw new InvalidMetadataException(MessageTable.Messages.InvalidSEH);
                    }
                    else
                    {
						throw new InvalidMetadataException(MessageTable.Messages.InvalidSEH);
					}

					if (typedef != null)
						handlerblock.SEHContext = new IL.SEHContext(tryblock, typedef);
                    else if (typeref != null)
						handlerblock.SEHContext = new IL.SEHContext(tryblock, typeref);
                    else if (typespec != null)
                        handlerblock.SEHContext = new IL.SEHContext(tryblock, typespec);
					return;
				}
				case IL.SEHCursor.ClauseTypes.Fault: {
					handlerblock.SEHContext = new IL.SEHContext(tryblock, IL.SEHContext.Contexts.Fault);
					return;
				}
				case IL.SEHCursor.ClauseTypes.Filter: {
					// The filter code runs from FilterOffset up to the handler, so its length is
					// the difference. A handler before the filter would underflow the unsigned
					// length, hence the throw. Example: a filter at 0x20 and a handler at 0x30
					// give a 0x10-byte filter block.
					if (cursor.HandlerOffset < cursor.FilterOffset)
						throw new InvalidMetadataException(MessageTable.Messages.InvalidSEH);

					IL.ILBlock filterblock = _il.GetBlock(cursor.FilterOffset, cursor.HandlerOffset - cursor.FilterOffset, hashInstruction);
					handlerblock.SEHContext = new IL.SEHContext(tryblock, filterblock);
					return;
				}
				case IL.SEHCursor.ClauseTypes.Finally: {
					handlerblock.SEHContext = new IL.SEHContext(tryblock, IL.SEHContext.Contexts.Finally);
					return;
				}
			}
		}
        #endregion Helper Functions
    }
}
