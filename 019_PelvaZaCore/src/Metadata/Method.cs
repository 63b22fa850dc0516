/*
 * Holds one method-definition row of assembly metadata: its flags, name, signature, parameters,
 * body and attached lists. It is either built empty or filled from a metadata table cursor, and it
 * writes itself back as a row. The owning Methods collection supplies the declaring TypeDef, and
 * the reading constructor, the name properties and the override searches all go through it, so
 * _methods must be set before any of them are used. Reading finds this method's parameter run by
 * looking one row ahead. Writing needs the caller to carry a running index into the sorted
 * parameter-list starts across consecutive methods. GetBaseMethod tries explicit overrides first,
 * then the base type, then interfaces through GetBaseIntfMethod.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Braretro.Common.Utility;
using PelvaZa.Core.Util;
using IL = PelvaZa.Core.CpuModel.IL;
using PelvaZa.Core.CpuModel;
using PelvaZa.Core.Images.PE;
 
namespace PelvaZa.Core.Metadata
{
    public class Method : IHaveCustomAttribs, IHaveTypeDef, IHaveFullName
    {
		protected uint					_ulRid;						// For writing to table
        protected Methods				_methods;
        private MethodImplAttributes	_implflags;
        private MethodAttributes		_flags;
		private string 					_sName;
		private Signature				_sig;
        private Params					_params;
		private uint 					_ulSourceRva;				// The RVA of the MethodBody
		private uint					_ulSaveOffset; 				// offset in file where method data is stored
		private MethodBody				_body;						// For managed code
        private Section                 _sectNativeBody;            // For native code
        private uint                    _ulNativeBodyOffset;        // For native code
        private MethodSemantics.SemanticAttributes _semattr;
        private DeclSecurityList		_declsec;
        private ImplMap					_implmap;
        private CustomAttributeList		_attribs;
        private GenericParams			_generics;

		#region Public Properties
        
		public uint Rid
		{
			get { return _ulRid; }
			set { _ulRid = value; }
		}
        
        public Methods Methods
        {
            get { return _methods; }
            set { _methods = value; }
        }

        /// <summary>
        /// The TypeDef is stored on the owning Methods collection, not here, so every Method
        /// sharing that collection sees the same TypeDef; a null _methods makes both accessors
        /// throw.
        /// </summary>
        public TypeDef TypeDef
        {
			get { return _methods.TypeDef; }
			set { _methods.TypeDef = value; }
		}

		public MethodImplAttributes ImplFlags {
			get { return _implflags; }
			set { _implflags = value; }
		}
        
		public MethodAttributes Flags {
			get { return _flags; }
			set { _flags = value; }
		}

        public bool Native
        {
            // A method is Native only when the code-type bits of the implementation flags equal
            // Native exactly; other bits such as InternalCall don't affect the result.
            get { return ((_implflags & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Native); }
        }

        public bool Runtime
        {
            // A method is Runtime when every code-type bit is set, that is, when the masked value
            // equals the mask itself.
            get { return ((_implflags & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.CodeTypeMask); }
        }
        
        public bool InternalCall
        {
			get { return ((_implflags & MethodImplAttributes.InternalCall) == MethodImplAttributes.InternalCall); }
		}

		public string Name
		{
			get { return _sName; }
			set { _sName = value; }
		}

		public Signature MethodSig {
			get { return _sig; }
		}

        /// <summary>
        /// <p>The Metadata.Params collection.</p>
        /// </summary>
        public Params Params
		{
		    get { return _params; }
		}

		public uint SourceRva
		{
		    get { return _ulSourceRva; }
		    set { _ulSourceRva = value; }
		}

		public uint SaveOffset
		{
		    get { return _ulSaveOffset; }
		    set { _ulSaveOffset = value; }
		}


		public MethodBody MethodBody {
			get { return _body; }
			set { _body = value; }
		}

        public Section NativeBodySection
        {
            get { return _sectNativeBody; }
            set { _sectNativeBody = value; }
        }

        public uint NativeBodyOffset
        {
            get { return _ulNativeBodyOffset; }
            set { _ulNativeBodyOffset = value; }
        }


        public MethodSemantics.SemanticAttributes SemanticAttributes
        {
            get { return _semattr; }
            set { _semattr = value; }
        }

        /// <summary>
        /// <p>An Metadata.DeclSecurityList collection. 
        /// </p>
        /// </summary>
        public DeclSecurityList DeclSecurityList
        {
            get { return _declsec; }
            set { _declsec = value; }
        }


        public ImplMap ImplMap {
			get { return _implmap; }
			set { _implmap = value; }
		}


        public CustomAttributeList CustomAttributeList
        {
			get { return _attribs; }
		}


        public GenericParams GenericParams
        {
            get { return _generics; }
        }

        public long GenericArgCount
        {
            get
            {
                // The count starts at -1 so that a method with no method-level type variables
                // reports 0. Example: generic params numbered 0 and 1 give a maximum of 1 and a
                // count of 2; a return type of method variable 0 with no params gives 1.
                long cGenArgs = -1;

                // This might be an "Array Of" method which can have
                // M0 in the signature, with no generic params
                // defined.
                if (_sig.RetType.Type.ElType == ElementType.ElementTypes.MVar)
                    cGenArgs = Math.Max((long)_sig.RetType.Type.Index, cGenArgs);
                
                // Each declared generic parameter's Number can raise the maximum, so the result is
                // the highest index seen plus one, not the number of params.
                foreach (GenericParam param in _generics)
                    cGenArgs = Math.Max((long)param.Number, cGenArgs);
                
                return cGenArgs + 1;
            }
        }

        public string DisplayName
        {
            // Returns the same text as FullName: the declaring type's full name, a dot, then the
            // method name, so type N.T and method M give N.T.M.
            get { return TypeDef.FullName + "." + _sName; }
        }

        public string FullName
        {
            get { return TypeDef.FullName + "." + _sName; }
        }

        public string AssemblyQualifiedName
        {
            // Appends the declaring type's assembly-qualified name after a comma and a space.
            get { return FullName + ", " + _methods.TypeDef.AssemblyQualifiedName; }
        }
        
        #endregion //Public Properties

        public override string ToString()
        {
            return DisplayName;
        }


        #region Construction

        /// <summary>
        /// This constructor creates an empty method
        /// </summary>
        public Method(Methods methods)
        {
            // The defaults give an IL method with zero flags, an empty name, an empty MethodDef
            // signature and no parameters, so every collection property is non-null even before
            // any reading.
            _methods        = methods;
            _ulRid          = 0;
			_implflags		= MethodImplAttributes.IL;
			_flags			= new MethodAttributes();
			_sName			= "";
			_sig			= new Signature(Signature.Contexts.MethodDef);
            _params         = new Params(this, 0, null, null);

            _attribs        = new CustomAttributeList();
            _declsec        = new DeclSecurityList();
            _generics       = new GenericParams();
        }


        /// <summary>
        /// This constructor creates a Method that is initialized from the current row in the provided reader
        /// </summary>
        public Method(Metadata metadata, Methods methods, MetadataTableCursor cursor) : this(methods)
		{
            // this(methods) has already built the empty collections, and the row values below
            // overwrite the defaults. The signature reads TypeDef through _methods, so the
            // collection must already have its TypeDef.
            _methods    = methods;
            _implflags  = (MethodImplAttributes) cursor.GetUInt16("ImplFlags");
			_flags		= new MethodAttributes(cursor.GetUInt16("Flags"));
			_sName		= cursor.GetString("Name", metadata.StringsHeap);
			_sig 		= new Signature(TypeDef.TypeDefs, TypeDef.TypeDefs.Assembly.TypeRefs, TypeDef.TypeDefs.Assembly.ClrHeader.Metadata.TypeSpecs, cursor.GetBlob("Signature", metadata.BlobHeap), Signature.Contexts.MethodDef);
            // Parameters are loaded last because _LoadParams moves the shared cursor ahead and
            // back.
            _LoadParams(metadata, cursor);
		}

		#endregion


		#region Write

		public void Write(ArrayList aParamListStarts, ref int iNextStart, uint ulTotalParamCount, MetadataTableLayout layout, Hashtable hashMethods, StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, Section section)
		{
			// Calculate the ParamList
			uint ulParamList;
            
            // ParamList must name the first Param row of this method. With parameters it is the
            // first parameter's Rid, and iNextStart moves past every start not above that Rid, so
            // the next parameterless method points at the following start. Example: starts 1, 4, 7
            // and a first Rid of 4 leave iNextStart at index 2.
            if (_params.Count != 0) {
                ulParamList = _params.GetParam(0).Rid;
				// Increment iNextStart to next entry greater than current RID
				for (; (iNextStart < aParamListStarts.Count) && (_params.GetParam(0).Rid >= (uint) aParamListStarts[iNextStart]); iNextStart++) ;
			} else {
                // A method without parameters takes the next pending start, which gives it an
                // empty run. Once the starts are used up, it takes the total Param count plus one,
                // one past the table's end.
                if (iNextStart < aParamListStarts.Count) {
                    ulParamList	= (uint) aParamListStarts[iNextStart];
				} else {
                    ulParamList	= (ulTotalParamCount + 1);
				}
			}

			// Column values are in table order: the entry looked up in hashMethods for this method
			// (0 when there is none), impl flags, method flags, name heap index, signature blob
			// index and ParamList.
			object[] aValues = { hashMethods[this] != null ? (uint) hashMethods[this] : 0,
                                 (ushort) _implflags,
								 _flags.Flags,
								 heapStrings.InsertString(_sName),
                                 heapBlobs.InsertBlob(Util.Util.WriterToBlob(typespecs, new Util.Util.BinaryWriterDelegate(_sig.Write))),
                                 ulParamList };

			// Managed methods pass the given section for both section arguments. Native methods
			// replace the first value with NativeBodyOffset and pass NativeBodySection instead.
			if (Native == false)
                layout.WriteRowWithRVA(aValues, section, section, 0);
			else {
                aValues[0] = NativeBodyOffset;
                layout.WriteRowWithRVA(aValues, section, this.NativeBodySection, 0);
            }
		}
		#endregion


		#region GetBaseMethod
		public Method GetBaseMethod()
		{
			// Explicit overrides come first. A declaration whose MethodImpl body is this method is
			// returned directly if it is a Method, or resolved through the AssemblyList if it is a
			// MemberRef; an unresolved MemberRef lets the search go on.
			for (IEnumerator ie = this.TypeDef.MethodImpls.Declarations.GetEnumerator ();
				ie.MoveNext (); ) {
				if (this.TypeDef.MethodImpls [ie.Current] == this) {
					if (ie.Current is Method)
						return ie.Current as Method;
					else if ((ie.Current is MemberRef) && (this.TypeDef.TypeDefs.Assembly.AssemblyList != null)) {
						Method method = this.TypeDef.TypeDefs.Assembly.AssemblyList.ResolveMemberRef (ie.Current as MemberRef) as Method;
						if (method != null)
							return method;
					}
				}
			}

			// Only virtual methods search the base type. The extends link may be a TypeDef, a
			// TypeRef resolved through the AssemblyList, or a TypeSpec whose target type is one of
			// these. Any null along the way skips ahead to the interface search.
			if ((_flags.Attributes & MethodAttributes.AttributeFlags.Virtual) != 0) {
				if (this.TypeDef.ExtendsTypeDef != null) {
					Method method = this.TypeDef.ExtendsTypeDef.GetBaseMethod (this, null, null,
						null, null, false);
					if (method != null)
						return method;
				}
				else if (this.TypeDef.ExtendsTypeRef != null) {
					if (this.TypeDef.TypeDefs.Assembly.AssemblyList != null) {
						TypeDef baseTypeDef = this.TypeDef.TypeDefs.Assembly.AssemblyList.ResolveTypeRef 
							(this.TypeDef.ExtendsTypeRef);
						if (baseTypeDef != null) {
							Method method = baseTypeDef.GetBaseMethod (this, null, null, null, null, false);
							if (method != null)
								return method;
						}
					}
				}
				else if (this.TypeDef.ExtendsTypeSpec != null) {
					if (this.TypeDef.ExtendsTypeSpec.Type.TargetType != null) {
						if (this.TypeDef.ExtendsTypeSpec.Type.TargetType.TypeDef != null) {
							Method method = this.TypeDef.ExtendsTypeSpec.Type.TargetType.TypeDef.
								GetBaseMethod (this, null, null, null, null, false);
							if (method != null)
								return method;
						}
						else if (this.TypeDef.ExtendsTypeSpec.Type.TargetType.TypeRef != null) {
							if (this.TypeDef.TypeDefs.Assembly.AssemblyList != null) {
								TypeDef baseTypeDef = this.TypeDef.TypeDefs.Assembly.AssemblyList.ResolveTypeRef
									(this.TypeDef.ExtendsTypeSpec.Type.TargetType.TypeRef);
								if (baseTypeDef != null) {
									Method method = baseTypeDef.GetBaseMethod (this, null, null, null, null, false);
									if (method != null)
										return method;
								}
							}
						}
					}
				}
			}
			// This fallback is reached for non-virtual methods too, and whenever the base-type
			// search finds nothing.
			return GetBaseIntfMethod ();
		}
		#endregion

		#region GetBaseIntfMethod
		public Method GetBaseIntfMethod()
		{
			// Interfaces are tried in list order and the first match wins. These lookups pass true
			// as the last argument, where the base-type search passed false.
			for (IEnumerator ie = this.TypeDef.Interfaces.GetEnumerator();
				ie.MoveNext(); ) {
				if (ie.Current is TypeDef) {
					TypeDef typedef_ = (TypeDef) ie.Current;
					Method method = typedef_.GetBaseMethod (this, null, null, null, null, true);
					if (method != null)
						return method;
				}
				else if (ie.Current is TypeRef) {
					TypeRef typeref_ = (TypeRef) ie.Current;
					// A TypeRef interface can only be searched when the assembly belongs to an
					// AssemblyList; otherwise it is skipped.
					if (this.TypeDef.TypeDefs.Assembly.AssemblyList != null) {
						TypeDef typedef_ = this.TypeDef.TypeDefs.Assembly.AssemblyList.ResolveTypeRef (typeref_);
						if (typedef_ != null) {
							Method method = typedef_.GetBaseMethod (this, null, null, null, null, true);
							if (method != null)
								return method;
						}
					}
				}
				else if (ie.Current is TypeSpec) {
					TypeSpec typespec_ = (TypeSpec) ie.Current;
					// A TypeSpec interface is searched through the TypeSpec itself, with its
					// type's generic params and the AssemblyList.
					Method method = typespec_.GetBaseMethod (this, this.TypeDef.TypeDefs.Assembly.AssemblyList, 
						typespec_.Type.GenericParams, null, true);
					if (method != null)
						return method;
				}
			}
			// Returns null when no interface yields a method.
			return null;
		}
		#endregion

		#region Helper Functions
		protected void _LoadParams(Metadata metadata, MetadataTableCursor cursor)
		{
			// This method's Param rows start at its ParamList and end just before the next method
			// row's ParamList. For the last method they end at the Param table's last row, or at 0
			// when that table is absent.
			uint ulParamListFirst = cursor.GetRid("ParamList");
            uint ulParamListLast;
            MetadataTableCursor paramscursor = metadata.GetCursor(MetadataTables.Param);

            if (paramscursor != null) // There are params, and not all methods have params.
                ulParamListLast = paramscursor.Count;
            else 
                ulParamListLast = 0;

			if (cursor.Next()) {
                uint ulParamListNext = cursor.GetRid("ParamList");
				// A zero ParamList on the next row keeps the default end.
				if (ulParamListNext != 0) {
					ulParamListLast = ulParamListNext - 1;
                    // guard against bad metadata, if last less than first zero out the first
                    if (ulParamListLast < ulParamListFirst)
                        ulParamListFirst = 0;
				}
			}

            // Example: a first row of 5 and a next-row ParamList of 8 give rows 5 to 7, three
            // params; a first row of 0 gives none.
            uint cParams = ulParamListFirst == 0 ? 0 : ulParamListLast - ulParamListFirst + 1;
			// Undoes the look-ahead made by Next above.
			cursor.Previous();
            // With no params no Param cursor is opened; otherwise the cursor starts at the first
            // Param row of the run.
            _params = new Params(this, cParams, metadata.StringsHeap, cParams == 0 ? null : metadata.GetCursor(MetadataTables.Param, ulParamListFirst));
		}
#endregion
    }

}
