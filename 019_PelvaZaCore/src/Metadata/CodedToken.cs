namespace PelvaZa.Core.Metadata
{
	using System;

	//=========================================================================
	//
	//	CodedToken Class
	//		
	/// <summary>
	/// The <c>CodedToken</c> class represents type indices into the MetaData
	/// images.
	/// </summary>
	/// <remarks>
	/// <para>
	///  <c>CodedTokens</c> refer to tokens that have multiple types.
	///  To determine the actual type being referenced, the token must be checked
	///  with a tag.
	/// </para>
	/// <para>
	///  Coded tokens allow for a small subset of values in a larger source field
	///  by utilizing a smaller descriptor field that tells how many bits to
	///  shift the larger source field for a useful value.  In this context, the
	///  smaller descriptor field is called a "tag."
	/// </para>
	/// </remarks>
	public class CodedToken
	{
		//---------------------------------------------------------------------
		//	Class Members
		//---------------------------------------------------------------------
		#region Members
		/// <summary>
		/// Type of this <c>CodedToken</c>.
		/// </summary>
		private CodedTokenTypes _type;
		/// <summary>
		/// Table referenced by this <c>CodedToken</c>.
		/// </summary>
		private MetadataTables _table;
		/// <summary>
		/// Index of this <c>CodedToken</c>.
		/// </summary>
		private uint _ulRid;
		#endregion

		//---------------------------------------------------------------------
		//	Properties
		//---------------------------------------------------------------------
		#region Properties

		#region public CodedTokenTypes Type { get; }
		/// <summary>
		///  Gets the type of this <c>CodedToken</c>.
		/// </summary>
		/// <value>The type of this <c>CodedToken</c>.</value>
		public CodedTokenTypes Type
		{
			get
			{
				return(_type);
			}
		}
		#endregion
		#region public MetadataTables TableRef { get; }
		/// <summary>
		/// Gets the <see cref="MetadataTables"/> referenced by this 
		/// <c>CodedToken</c>.
		/// </summary>
		/// <value>
		/// The <see cref="MetadataTables"/> referenced by this 
		/// <c>CodedToken</c>.
		/// </value>
		public MetadataTables TableRef
		{
			get
			{
				return(_table);
			}
		}
		#endregion
		#region public uint Rid { get; }
		/// <summary>
		///  Gets the RID of this <c>CodedToken</c>.
		/// </summary>
		/// <value>The RID of this <c>CodedToken</c>.</value>
		public uint Rid
		{
			get
			{
				return(_ulRid);
			}
		}
		#endregion
		#endregion

		//---------------------------------------------------------------------
		//	Construction
		//---------------------------------------------------------------------
		#region Construction
		/// <summary>
		///  Inits the coded projection from a raw unsigned value.
		/// </summary>
		/// <param name="ul">The raw unsigned encoded value.</param>
		/// <param name="type">The type of this coded token.</param>
		public CodedToken(uint ul, CodedTokenTypes type)
		{
			if(ul == 0)
			{
				// NULL CodedToken.
				_type = CodedTokenTypes.Unused;
				// A raw value of zero decodes to a null token whatever type was asked for, and
				// GetUInt32 encodes it back to zero.
				_table = MetadataTables.Unused;
				_ulRid = 0;
				return;
			}

			_type = type;
			// Find out how many bits the tag is.
			int cTag = CodedTokenTypeDesc.GetTagSize(type);

			// Find the right table.
			int idxTable = (int)(ul & ((1 << cTag) - 1));
			// The tag in the low bits picks the table and the rest is the row. For example,
			// HasConstant uses 2 tag bits, so 0x0D gives tag 1 (Param) and row 3.
			MetadataTables[] aorefs = CodedTokenTypeDesc.GetTableRefs(type);

			// Sanity.
			if(idxTable >= aorefs.Length)
				throw new InvalidMetadataException(MessageTable.Messages.InvalidToken);

			// A tag that points at an Unused slot still decodes, with Unused as the table.
			_table = aorefs[idxTable];
			_ulRid = ul >> cTag;
		}
		/// <summary>
		///  Inits the coded projection from a raw two byte value.
		/// </summary>
		/// <param name="ui">The raw two byte encoded value.</param>
		/// <param name="type">The type of this coded token.</param>
		public CodedToken(ushort ui, CodedTokenTypes type) : this((uint)ui, type) {}
		/// <summary>
		/// Inits with specific values.
		/// </summary>
		/// <param name="ulRid">The RID of this <c>CodedToken</c>.</param>
		/// <param name="table">The <see cref="MetadataTables"/> (heap) referenced by this <c>CodedToken</c>.</param>
		/// <param name="type">The type of this <c>CodedToken</c> (a pun on the tag).</param>
		public CodedToken(uint ulRid, MetadataTables table, CodedTokenTypes type)
		{
			_ulRid = ulRid;
			_table = table;
			_type = type;
		}
		/// <summary>
		///  Inits with a valid <see cref="TypeDef"/>, <see cref="TypeRef"/>, or
		///  <see cref="TypeSpec"/> instance.
		/// </summary>
		/// <param name="typedef">The type definition, null if not interested.</param>
		/// <param name="typeref">The type reference, null if not interested.</param>
		/// <param name="typespec">The type specification, null if not interested.</param>
		/// <param name="typespecs">The <see cref="TypeSpecs"/> instance collection.</param>
		public CodedToken(TypeDef typedef, TypeRef typeref, TypeSpec typespec,
			TypeSpecs typespecs)
		{
			if(typedef != null)
			{
				// There may be a cyclical dependency.  Always set values first to avoid this.
				_ulRid = typedef.Rid;
				_table = MetadataTables.TypeDef;
			}
			else if(typeref != null)
			{
				// There may be a cyclical dependency.  Always set values first to avoid this.
				_ulRid = typeref.Rid;
				_table = MetadataTables.TypeRef;
			}
			else
			{
				// The type spec is inserted with the flag set to true to get its row, so this
				// constructor can add a row to typespecs.
				_ulRid = typespecs.Insert(typespec, true);
				_table = MetadataTables.TypeSpec;
			}

			_type = CodedTokenTypes.TypeDefOrRef;
		}
		/// <summary>
		///  Inits an empty value (same as NULL).
		/// </summary>
		public CodedToken() : this(0, MetadataTables.Unused, CodedTokenTypes.Unused) {}
		#endregion

		//---------------------------------------------------------------------
		// Methods
		//---------------------------------------------------------------------
		#region Methods

		#region public uint GetUInt32()
		/// <summary>
		///  Gets the <see cref="UInt32"/> value representing this <c>CodedToken</c>.
		/// </summary>
		/// <returns>The RID of this <c>CodedToken</c>.</returns>
		public uint GetUInt32()
		{
			// NULL CodedToken.
			if(_type == CodedTokenTypes.Unused)
				return(0);

			int		cTag = CodedTokenTypeDesc.GetTagSize(_type);
			MetadataTables[] aorefs = CodedTokenTypeDesc.GetTableRefs(_type);

			// Find the correct table ref index.
			int i;

			// If _table is not in the list, i ends at aorefs.Length and gives a tag no decoder
			// will accept.
			for(i = 0; i < aorefs.Length; i++)
			{
				if(aorefs[i] == _table)
					break;
			}
			
			uint	ul = (uint)i;
			// A row number that is too large spills into bits above the tag; nothing checks
			// whether it fits.
			ul |= (_ulRid << cTag);

			return(ul);
		}
		#endregion

		#endregion
	}
}
