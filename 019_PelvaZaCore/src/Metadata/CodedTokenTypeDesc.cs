namespace PelvaZa.Core.Metadata
{
	using System.IO;
	using System.Collections;

	//=========================================================================
	//
	//	CodedTokenTypeDesc Class
	//		
	/// <summary>
	/// The <c>CodedTokenTypeDesc</c> class represents coded projections into
	/// the MetaData heap.
	/// </summary>
	public class CodedTokenTypeDesc
	{
		/// <summary>
		/// The token type descriptors.
		/// </summary>
		protected static Hashtable _hashTokenTypeDescs;
		/// <summary>
		/// The tag widths.
		/// </summary>
		protected static Hashtable _hashTagWidths;
		
		//-------------------------------------------------------------------------
		//	Constructor
		//-------------------------------------------------------------------------
		#region static CodedTokenTypeDesc()
		/// <summary>
		///  Coded token type defintion.
		/// </summary>
		static CodedTokenTypeDesc()
		{
			//------------------------------------------------------------------------
			//	Build the descriptors.
			//------------------------------------------------------------------------
			_hashTokenTypeDescs = new Hashtable();
			
			Hashtable hash = CodedTokenTypeDesc._hashTokenTypeDescs;

			hash[CodedTokenTypes.TypeDefOrRef] =
				new MetadataTables[3]
					{	MetadataTables.TypeDef,
						MetadataTables.TypeRef,
						MetadataTables.TypeSpec
					};
			
			hash[CodedTokenTypes.HasConstant] =
				new MetadataTables[3]
					{	MetadataTables.Field, 
						MetadataTables.Param, 
						MetadataTables.Property
					};
			
			hash[CodedTokenTypes.HasCustomAttribute] = 
				new MetadataTables[20]
					{	
						MetadataTables.Method,						
						MetadataTables.Field,
						MetadataTables.TypeRef,
						MetadataTables.TypeDef,
						MetadataTables.Param,
						MetadataTables.InterfaceImpl, 
						MetadataTables.MemberRef,
						MetadataTables.Module,
						MetadataTables.DeclSecurity,
						MetadataTables.Property,
						MetadataTables.Event,
						MetadataTables.StandAloneSig,
						MetadataTables.ModuleRef,
						MetadataTables.TypeSpec,
						MetadataTables.Assembly,
						MetadataTables.AssemblyRef,
						MetadataTables.File,
						MetadataTables.ExportedType,
						MetadataTables.ManifestResource,
						MetadataTables.GenericParam
					};
			
			hash[CodedTokenTypes.HasFieldMarshal] = 
				new MetadataTables[2]
					{
						MetadataTables.Field,
						MetadataTables.Param
					};
			
			hash[CodedTokenTypes.HasDeclSecurity] = 
				new MetadataTables[3]
					{
						MetadataTables.TypeDef,
						MetadataTables.Method,
						MetadataTables.Assembly
					};

			hash[CodedTokenTypes.MemberRefParent] = 
				new MetadataTables[5]
					{
						MetadataTables.TypeDef,
						MetadataTables.TypeRef,
						MetadataTables.ModuleRef,
						MetadataTables.Method,
						MetadataTables.TypeSpec
					};

			hash[CodedTokenTypes.HasSemantics] = 
				new MetadataTables[2]
				{
					MetadataTables.Event,
					MetadataTables.Property
				};

			hash[CodedTokenTypes.MethodDefOrRef] = 
				new MetadataTables[2]
				{
					MetadataTables.Method,
					MetadataTables.MemberRef
				};
	
			hash[CodedTokenTypes.MemberForwarded] = 
				new MetadataTables[2]
				{
					MetadataTables.Field,
					MetadataTables.Method
				};

			hash[CodedTokenTypes.Implementation] = 
				new MetadataTables[3]
				{
					MetadataTables.File,
					MetadataTables.AssemblyRef,
					MetadataTables.ExportedType
				};
		
			// The Unused entries hold tag positions 0 and 4, so Method and MemberRef keep tags 2
			// and 3 and the tag stays 3 bits wide.
			hash[CodedTokenTypes.CustomAttributeType] =
				new MetadataTables[5]
				{	MetadataTables.Unused,
					MetadataTables.TypeDef,
					MetadataTables.Method,
					MetadataTables.MemberRef,
					MetadataTables.Unused
				};

			hash[CodedTokenTypes.ResolutionScope] = 
				new MetadataTables[4]
				{	
					MetadataTables.Module,
					MetadataTables.ModuleRef,
					MetadataTables.AssemblyRef,
					MetadataTables.TypeRef
				};

			hash[CodedTokenTypes.TypeOrMethodDef] = 
				new MetadataTables[2]
				{	MetadataTables.TypeDef,
					MetadataTables.Method
				};

			//------------------------------------------------------------------------
			//	Compute the token widths
			//------------------------------------------------------------------------
			_hashTagWidths = new Hashtable();

			// Every type used with GetTagSize must appear in the table above; GetTagSize on a
			// missing type throws because it unboxes null.
			foreach(CodedTokenTypes type in hash.Keys)
			{
				// Precompute the tag sizes.
				_hashTagWidths[type] = _ComputeTagSize(type);
			}
		}
		#endregion

		//-------------------------------------------------------------------------
		//	Methods
		//-------------------------------------------------------------------------
		#region Methods

		#region protected static int _ComputeTagSize(CodedTokenTypes type)
		/// <summary>
		///  Computes the tag size for the specified <see cref="CodedTokenTypes"/>
		///  type.
		/// </summary>
		/// <param name="type">The coded type of the token.</param>
		/// <returns>The number of bits that the tag size is in this token type.</returns>
		protected static int _ComputeTagSize(CodedTokenTypes type)
		{
			// Compute how many bits are used by a type.
			int cRefTypes = ((MetadataTables[])CodedTokenTypeDesc._hashTokenTypeDescs[type]).Length;
			int cBits = 1;

			// This is the smallest bit count that can tell all tables apart, and at least 1. For
			// example, 3 tables need 2 bits and 20 tables need 5.
			while (cRefTypes > (1 << cBits))
			{
				cBits++;
			}

			return (cBits);
		}
		#endregion

		#region public static MetadataTables[] GetTableRefs(CodedTokenTypes type)
		/// <summary>
		///  Gets the potential <see cref="MetadataTables"/> that this 
		///  type of <see cref="CodedTokenTypes"/> may point to.
		/// </summary>
		/// <param name="type">The type of the coded token.</param>
		/// <returns>The array of possible <see cref="MetadataTables"/>.</returns>
		public static MetadataTables[] GetTableRefs(CodedTokenTypes type)
		{
			return((MetadataTables[])_hashTokenTypeDescs[type]);
		}
		#endregion

		#region public static int GetTagSize(CodedTokenTypes type)
		/// <summary>
		///  Gets the tag size in bits of the <see cref="CodedTokenTypes"/> 
		///  specified.
		/// </summary>
		/// <param name="type">The type of the coded token.</param>
		/// <returns>The size of the tag associated with this token type in bytes.</returns>
		public static int GetTagSize(CodedTokenTypes type)
		{
			return((int)_hashTagWidths[type]);
		}
		#endregion

		#region private static bool WideToken(CodedTokenTypes type, uint ulRows)
		/// <summary>
		///  Determines whether or not the specified number of rows 
		///  are more than can be held by a tag.
		/// </summary>
		/// <param name="type">The type of the coded token.</param>
		/// <param name="ulRows">The number of rows in the token table.</param>
		/// <returns>Whether or not the number of rows can fit this tag.</returns>
		private static bool WideToken(CodedTokenTypes type, uint ulRows)
		{
			int ucBits = CodedTokenTypeDesc._ComputeTagSize(type);
			// The subtraction binds before the shift, so this is 1 << (16 - bits). With a 2-bit
			// tag, more than 16383 rows needs a four-byte index.
			return(ulRows > (((uint)1 << 16 - ucBits) - 1));
		}
		#endregion

		#region public static bool WideToken(CodedTokenTypes type, uint[] aulRows)
		/// <summary>
		///	 Determines whether or not the specified row counts requires
		///	 a wide token.
		/// </summary>
		/// <param name="type">The type of the coded token.</param>
		/// <param name="aulRows">The array of row counts (indexed by <see cref="MetadataTables"/>
		/// per table).</param>
		/// <returns>Whether or not this coded token table requires a wide field.</returns>
		public static bool WideToken(CodedTokenTypes type, uint[] aulRows)
		{
			// The index is four bytes wide if any table this token can point to has too many rows
			// for two bytes.
			foreach(MetadataTables table in (MetadataTables[])CodedTokenTypeDesc._hashTokenTypeDescs[type])
			{
				if(table != MetadataTables.Unused)
				{
					if(CodedTokenTypeDesc.WideToken(type, aulRows[(int)table]))
						return true;
				}
			}
			
			return false;
		}
		#endregion

		#endregion
	}
}
