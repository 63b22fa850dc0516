namespace PelvaZa.Core.Metadata
{
	using System;
	using System.IO;
	using PelvaZa.Core.Images.PE;

	//=========================================================================
	//
	//	ClrHeader Class
	//		
	/// <summary>
	/// The <c>ClrHeader</c> class represents the CLR header embedded within a 
	/// .NET portable executable.
	/// </summary>
	public class ClrHeader
	{
		/// <summary>
		/// The header is 72 bytes, and the loading constructor rejects any image whose size field
		/// holds another value.
		/// </summary>
		public const uint HeaderSize = 72;

		public const ushort DefaultMajorRuntimeVersion = 2;
		public const ushort DefaultMinorRuntimeVersion = 0;

		public const uint DefaultFlags = (uint)RuntimeImageFlags.ILOnly;

		//----------------------------------------------------------------------
		//	Members
		//----------------------------------------------------------------------
		#region Protected Members
		/// <summary>
		/// Underlying portable executable instance.
		/// </summary>
		protected PE _pe;
		/// <summary>
		/// Major runtime version.
		/// </summary>
		protected ushort _uiMajorRuntimeVersion;
		/// <summary>
		/// Minor runtime version.
		/// </summary>
		protected ushort _uiMinorRuntimeVersion;
		/// <summary>
		/// Directory entry for metadata.
		/// </summary>
		protected PEDataDirectoryEntry _entryMetadata;
		/// <summary>
		/// Flags.
		/// </summary>
		protected uint _ulFlags;
		/// <summary>
		/// Main entrypoint method.
		/// </summary>
		protected Method _methodEntryPoint;
		/// <summary>
		/// Main entrypoint method (used for fast load).
		/// </summary>
		protected uint _ulEntryPointToken;
		/// <summary>
		/// Directory entry for resources.
		/// </summary>
		protected PEDataDirectoryEntry _entryResources;
		/// <summary>
		/// VTable fixup table.
		/// </summary>
		protected VTableFixups _vtfixups;
		/// <summary>
		/// Metadata subsystem.
		/// </summary>
		protected Metadata _metadata;
		/// <summary>
		/// Assembly instance.
		/// </summary>
		protected Assembly _asm;
		/// <summary>
		/// Text section RVA (used by <see cref="ClrHeader.Write"/>
		/// </summary>
		protected uint _ulTextSectionRva;
		#endregion
		
		//----------------------------------------------------------------------
		//	Properties
		//----------------------------------------------------------------------
		#region Public Properties

		#region public PE PortableExecutable { get }
		/// <summary>
		/// Gets the underlying <see cref="PE"/> instance.
		/// </summary>
		/// <value>The underlying <see cref="PE"/> instance.</value>
		public PE PortableExecutable
		{
			get
			{
				return(_pe);
			}
		}
		#endregion
		#region public ushort MajorRuntimeVersion { get; set;}
		/// <summary>
		///  Gets or sets the major runtime version inside the <c>ClrHeader</c>.
		/// </summary>
		/// <value>The major runtime version.</value>
		public ushort MajorRuntimeVersion
		{
			get
			{
				return(_uiMajorRuntimeVersion);
			}
			set
			{
				_uiMajorRuntimeVersion = value;
			}
		}
		#endregion

		#region public ushort MinorRuntimeVersion {get;set;}
		/// <summary>
		///  Gets or sets minor runtime version inside the <c>ClrHeader</c>.
		/// </summary>
		/// <value>The minor runtime version.</value>
		public ushort MinorRuntimeVersion
		{
			get
			{
				return(_uiMinorRuntimeVersion);
			}
			set
			{
				_uiMinorRuntimeVersion = value;
			}
		}
		#endregion

		#region public PEDataDirectoryEntry MetadataEntry { get; }
		/// <summary>
		///  Gets the <see cref="PEDataDirectoryEntry"/> that refers to the metadata
		///  subsystem.
		/// </summary>
		/// <value>The metadata subsystem directory entry.</value>
		public PEDataDirectoryEntry MetadataEntry
		{
			get
			{
				return(_entryMetadata);
			}
		}
		#endregion

		#region public uint Flags { get; set; }
		/// <summary>
		///  Gets or sets the flags of the <c>ClrHeader</c>.
		/// </summary>
		/// <value>The flags for the <c>ClrHeader</c>.</value>
		public uint Flags
		{
			get
			{
				return(_ulFlags);
			}
			set
			{
				_ulFlags = value;
			}
		}
		#endregion

		#region public Method EntryPoint { get; set; }
		/// <summary>
		/// Gets or sets the method that is the assembly entry point.
		/// </summary>
		/// <value>The assembly entry point.</value>
		public Method EntryPoint
		{
			get
			{
				return(_methodEntryPoint);
			}
			set
			{
				_methodEntryPoint = value;
			}
		}
		#endregion

		#region public Token EntryPointToken { get; }
		/// <summary>
		/// Gets the entry point <see cref="Token"/>.
		/// </summary>
		/// <value>The entry point token, null if there is no main method.</value>
		public Token EntryPointToken
		{
			get
			{
				// This always returns a new Token, even when the stored token is zero; it never
				// returns null.
				return(new Token(_ulEntryPointToken));
			}
		}
		#endregion

		#region public PEDataDirectoryEntry ResourcesEntry { get; }
		/// <summary>
		///  Gets the <see cref="PEDataDirectoryEntry"/> that refers to the resources
		///  subsystem.
		/// </summary>
		/// <value>The resources subsystem directory entry.</value>
		public PEDataDirectoryEntry ResourcesEntry
		{
			get
			{
				return(_entryResources);
			}
		}
		#endregion

		#region public VTableFixups VTableFixups {get;set;}
		/// <summary>
		/// Gets or sets the <see cref="VTableFixups"/> instance.
		/// </summary>
		/// <value>The <see cref="VTableFixups"/> instance.</value>
		public VTableFixups VTableFixups
		{
			get
			{
				return(_vtfixups);
			}
			set
			{
				_vtfixups = value;
			}
		}
		#endregion

		#region public Metadata Metadata { get }
		/// <summary>
		///  Gets the metadata in the <see cref="Metadata"/> instance.
		/// </summary>
		/// <value>The metadata in the PE instance.</value>
		public Metadata Metadata
		{
			get
			{
				return(_metadata);
			}
		}
		#endregion		
		#region public Assembly Assembly { get; }
		/// <summary>
		///  Gets the <see cref="Assembly"/> instance in this image.
		/// </summary>
		/// <value>The assembly instance.</value>
		public Assembly Assembly
		{
			get
			{
				return(_asm);
			}
			set
			{
				_asm = value;
				// The back-link is set here so the assembly always points at the header that owns
				// it.
				_asm.ClrHeader = this;
			}
		}
		#endregion

		#region public uint TextSectionRva { get; set; }
		/// <summary>
		///  Gets or sets the Text section RVA.
		/// </summary>
		/// <value>The Text section RVA (used by <see cref="Write"/>.
		/// </value>
		public uint TextSectionRva
		{
			get
			{
				return(_ulTextSectionRva);
			}
			set
			{
				_ulTextSectionRva = value;
			}
		}
		#endregion
		#endregion

		//----------------------------------------------------------------------
		//	Constructors
		//----------------------------------------------------------------------
		#region Constructors

		#region public ClrHeader(PE pe, ExecutableList asmlist)
		/// <summary>
		///  Inits a header creation.
		/// </summary>
		/// <param name="pe">The portable executable instance.</param>
		/// <param name="asmlist"><see cref="ExecutableList"/> containing 
		/// executables with which this image shares an address space.</param>
		public ClrHeader(PE pe, ExecutableList asmlist)
		{
			_pe = pe;
			_metadata = new Metadata(this);
			_asm = new Assembly(this, asmlist);

			_uiMajorRuntimeVersion = ClrHeader.DefaultMajorRuntimeVersion;
			_uiMinorRuntimeVersion = ClrHeader.DefaultMinorRuntimeVersion;
			_ulFlags = ClrHeader.DefaultFlags;
			_vtfixups = null;
		}
		#endregion

		#region public ClrHeader(PE pe, BinaryReader reader, 
		//		bool fAntiCrash, bool fFastLoad, ExecutableList asmlist,
		//		PEStatusDelegate status)
		/// <summary>
		///  Creates a header from the specified <see cref="PE"/> instance.
		/// </summary>
		/// <param name="pe">The portable executable instance.</param>
		/// <param name="reader">The reader containing the header information.</param>
		/// <param name="fAntiCrash">Whether or not the <see cref="Assembly"/> instance contained
		/// in this file will try to handle non-compliant MetaData images.</param>
		/// <param name="fFastLoad">Whether or not the <see cref="Metadata"/> will
		/// load sequentially for performance boost.</param>
		/// <param name="asmlist"><see cref="ExecutableList"/> containing 
		/// executables with which this image shares an address space.</param>
		/// <param name="status"><see cref="PEStatusDelegate"/> that receives status updates about the
		/// loading progress.</param>
		public ClrHeader(PE pe, BinaryReader reader, bool fAntiCrash, bool fFastLoad, ExecutableList asmlist,
			PEStatusDelegate status)
		{
			_pe = pe;

			// Seek to the beginning of the header (we assume we're at PEHeader->NtHeaders->DataDirectory - see PE).
			PEDataDirectoryEntry entryheaders = pe.GetDataDirectoryEntry(PEDataDirectoryEntry.StandardHeaders.ClrHeader);
			// Without a CLR header directory entry the file is a plain PE and not a .NET image.
			if (entryheaders == null)
				throw new InvalidAssemblyException(MessageTable.Messages.NotCLR);

			reader.BaseStream.Seek(pe.RVAtoFP(entryheaders.VirtualAddress), SeekOrigin.Begin);

			// Process the actual header.
			uint ulCb = reader.ReadUInt32();

			if (ulCb != ClrHeader.HeaderSize)
				throw new InvalidAssemblyException(MessageTable.Messages.NotCLR);

			_uiMajorRuntimeVersion = reader.ReadUInt16();
			_uiMinorRuntimeVersion = reader.ReadUInt16();
			_entryMetadata = new PEDataDirectoryEntry(reader);
			_ulFlags = reader.ReadUInt32();
			uint ulToken = reader.ReadUInt32();
			_ulEntryPointToken = ulToken;
			_entryResources = new PEDataDirectoryEntry(reader); 
			// The reads below must run in this order even where a result is thrown away, because
			// each one moves the reader to the next field of the fixed layout.
			PEDataDirectoryEntry entryStrongName = new PEDataDirectoryEntry(reader);
			new PEDataDirectoryEntry(reader);
			PEDataDirectoryEntry entryVTableFixups = new PEDataDirectoryEntry(reader);
			new PEDataDirectoryEntry(reader);
			new PEDataDirectoryEntry(reader);

			// Process the rest of the image.
			// Process the metadata.
			reader.BaseStream.Seek(pe.RVAtoFP(_entryMetadata.VirtualAddress), SeekOrigin.Begin);
			// The metadata has to be parsed before the Assembly is built from it.
			_metadata = new Metadata(this, reader);

			// Process the assembly.
			_asm = new Assembly(this, fAntiCrash, fFastLoad, asmlist, status);

			//------------------------------------------------------------
			// Get the entry point.
			//------------------------------------------------------------
			Token token = new Token(ulToken);
		
			// Only a MethodDef token resolves to an entry method; a File token leaves
			// _methodEntryPoint null.
			if(token.Table == MetadataTables.Method)
			{
				// In general, the main token will be a MethodDef (RVA) instead of 
				// File or ExportedType.
				_methodEntryPoint = _asm.TypeDefs.LookupMethod(token.Rid);
			}

			//------------------------------------------------------------
			// Process special headers.
			//------------------------------------------------------------

			// Process the VTable fixups.
			if(entryVTableFixups.VirtualAddress != 0 && !fFastLoad)
			{
				// VTable fixups are skipped on fast load, which leaves _vtfixups null.
				pe.ReadAtRVA(entryVTableFixups.VirtualAddress, reader);
				_vtfixups = new VTableFixups(pe, reader, _asm, entryVTableFixups.Size);
			}
		}
		#endregion

		#endregion

		//----------------------------------------------------------------------
		// Write
		//----------------------------------------------------------------------
		#region Metadata emitter routines
		/// <summary>
		/// Write the headers to the provided section's stream and insert the
		/// RVA fixups where specified.
		/// </summary>
		/// <param name="ulMetadataOffset">
		/// The displacement within the specified section that the 
		/// <see cref="Metadata"/> instance was written.
		/// </param>
		/// <param name="ulMetadataSize">
		/// The size of the metadata in bytes.
		/// </param>
		/// <param name="ulResourcesOffset">
		/// The displacement within the specified section that the 
		/// resources instance was written.
		/// </param>
		/// <param name="ulResourcesSize">
		/// The size of the resources data in bytes.
		/// </param>
		/// <param name="ulStrongNameOffset">
		/// The displacement within the specified section that the 
		/// strongname data was written.
		/// </param>
		/// <param name="ulStrongNameSize">
		/// The size of the strongname data in bytes.
		/// </param>
		/// <param name="ulVTableFixupRva">
		/// The displacement within the specified section that the 
		/// vtable fixup directory was written.
		/// </param>
		/// <param name="ulVTableFixupSize">
		/// The size of the vtable fixup directory data in bytes.
		/// </param>
		/// <param name="section">
		/// The <see cref="Section"/> that all of the data was written to 
		/// (used for fixups).
		/// </param>
		public void Write(uint ulMetadataOffset, uint ulMetadataSize,
						  uint ulResourcesOffset, uint ulResourcesSize,
						  uint ulStrongNameOffset, uint ulStrongNameSize,
						  uint ulVTableFixupRva, uint ulVTableFixupSize,
						  Section section)
		{
			BinaryWriter writer = section.Writer;
			// Field order has to follow the 72-byte layout that the loading constructor reads.
			writer.Write(ClrHeader.HeaderSize);
			writer.Write((ushort)_uiMajorRuntimeVersion);
			writer.Write((ushort)_uiMinorRuntimeVersion);

			// The metadata offset is written through InsertRVA so the section can turn it into an
			// RVA once its final address is known.
			section.InsertRVA(ulMetadataOffset);
			writer.Write(ulMetadataSize);

			// Sanity check the flags.
			if (!_pe.IsX64)
			{
				// Only the 32-bit required bit is kept.
				_ulFlags &= 0x2;
			}

			// The later ORs only add bits; on a non-x64 image, every bit except 0x2 is cleared by
			// the mask above before they run.
			if (!_pe.ContainsNativeCode())
			{
				_ulFlags |= (uint)RuntimeImageFlags.ILOnly;
			}

			if (ulStrongNameSize != 0)
			{
				_ulFlags |= (uint)RuntimeImageFlags.StrongNameSigned;
			}

			writer.Write(_ulFlags);

			if(_methodEntryPoint != null)
				new Token(MetadataTables.Method, _methodEntryPoint.Rid).Write(writer);
			else
				new Token().Write(writer);
			
			section.InsertRVA(ulResourcesOffset);
			writer.Write(ulResourcesSize);

			if (ulStrongNameSize != 0)
			{
				section.InsertRVA(ulStrongNameOffset);
				writer.Write(ulStrongNameSize);
			}
			else
			{
				PEDataDirectoryEntry.WriteNull(writer);
			}

			PEDataDirectoryEntry.WriteNull(writer); // code manager table

			if (ulVTableFixupSize != 0)
			{
				// Unlike the other entries, this value is written as passed and gets no RVA fixup.
				writer.Write(ulVTableFixupRva);
				writer.Write(ulVTableFixupSize);
			}
			else
			{
				PEDataDirectoryEntry.WriteNull(writer);
			}

			PEDataDirectoryEntry.WriteNull(writer); // export address table jumps
			PEDataDirectoryEntry.WriteNull(writer); // unused
		}
		#endregion
		
	}
}
