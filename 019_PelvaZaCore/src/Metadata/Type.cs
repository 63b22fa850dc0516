using System;
using System.IO;

namespace PelvaZa.Core.Metadata
{
    /// <summary>
    /// Represents a type
    /// </summary>
    public class Type : IMarkable
    {
        //#region Fields

        protected ElementType.ElementTypes _eltype;

        protected TypeDef _typedef;

        protected TypeRef _typeref;

        protected string _sUnresolvedTypeName;

        protected Type _type;

        protected Signature _sig;

        protected ArrayShape _shape;

        protected uint _ulIndex;

        protected TypeList _typelist;

        protected CustomModList _custommods;

        protected byte _bMark;

        //#endregion

        //#region Properties

        /// <summary>
        /// Gets or sets the element type.
        /// </summary>
        /// <value>The element type.</value>
        public ElementType.ElementTypes ElType
        {
            get { return _eltype; }
            set { _eltype = value; }
        }

        /// <summary>
        /// Gets or sets the type definition.
        /// </summary>
        /// <value>The type def.</value>
        public TypeDef TypeDef
        {
            get { return _typedef; }
            // Setting a TypeDef clears any TypeRef, and setting a TypeRef clears any TypeDef, so
            // at most one of the two is ever set.
            set { _typedef = value; _typeref = null; }
        }

        /// <summary>
        /// Gets or sets the type reference.
        /// </summary>
        /// <value>The type ref.</value>
        public TypeRef TypeRef
        {
            get { return _typeref; }
            set { _typeref = value; _typedef = null; }
        }

        /// <summary>
        /// Gets or sets name of the type.
        /// </summary>
        /// <value>The name of the unresolved type.</value>
        /// <remarks>UnresolvedTypeName will be null if TypeDef or TypeRef is set.</remarks>
        public string UnresolvedTypeName
        {
            get { return _sUnresolvedTypeName; }
            set { _sUnresolvedTypeName = value; }
        }

        /// <summary>
        /// Gets the full name implementation.
        /// </summary>
        /// <value>The full name implementation.</value>
        /// <remarks>This property will return null if the type is a primitive type.</remarks>
        public IHaveFullName FullNameImpl
        {
            get
            {
                if (_typedef != null)
                    return _typedef;
                else
                    return _typeref;
            }
        }

        /// <summary>
        /// Gets or sets the target type.
        /// </summary>
        /// <value>The target type.</value>
        public Type TargetType
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Gets or sets the signature.
        /// </summary>
        /// <value>The signature.</value>
        public Signature Signature
        {
            get { return _sig; }
            set { _sig = value; }
        }

        /// <summary>
        /// Gets or sets the array shape.
        /// </summary>
        /// <value>The array shape.</value>
        public ArrayShape ArrayShape
        {
            get { return _shape; }
            set { _shape = value; }
        }

        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        /// <value>The index.</value>
        public uint Index
        {
            get { return _ulIndex; }
            set { _ulIndex = value; }
        }

        /// <summary>
        /// Gets the generic parameters.
        /// </summary>
        /// <value>The generic params.</value>
        public TypeList GenericParams
        {
            get { return _typelist; }
        }

        /// <summary>
        /// Gets the custom mods.
        /// </summary>
        /// <value>The custom mods.</value>
        public CustomModList CustomMods
        {
            get { return _custommods; }
        }

        /// <summary>
        /// Gets or sets the mark.
        /// </summary>
        /// <value>The mark.</value>
        public byte Mark
        {
            get { return _bMark; }
            set { _bMark = value; }
        }

        //#endregion

        //#region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Type"/> class.
        /// </summary>
        protected Type()
        {
            _custommods = new CustomModList();
            _typelist = new TypeList();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Type"/> class.
        /// </summary>
        /// <param name="eltype">The element type.</param>
        /// <remarks>This constructor cannot be used to initialize a non-primitive type.</remarks>
        public Type(ElementType.ElementTypes eltype)
            : this()
        {
            _eltype = eltype;
        }

        /// <summary>
        /// Clone a type.
        /// </summary>
        /// <param name="type">The type.</param>
        public Type(Type type)
            : this()
        {
            _eltype = type._eltype;
            // The target type and generic arguments are cloned recursively; the TypeDef, TypeRef,
            // name, index, signature, shape and modifiers are carried over as they are.
            _typedef = type._typedef;
            _typeref = type._typeref;
            _sUnresolvedTypeName = type._sUnresolvedTypeName;
            _ulIndex = type._ulIndex;
            _sig = type._sig;
            _shape = type._shape;
            foreach (Type t in type._typelist)
                _typelist.Add(new Type(t));
            foreach (CustomMod custommod in type._custommods)
                _custommods.Insert(custommod);
            if (type._eltype == ElementType.ElementTypes.Ptr ||
                type._eltype == ElementType.ElementTypes.ByRef ||
                type._eltype == ElementType.ElementTypes.Array ||
                type._eltype == ElementType.ElementTypes.With ||
                type._eltype == ElementType.ElementTypes.SzArray)
            {
                if (type.TargetType != null)
                    this.TargetType = new Type(type.TargetType);
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="Type"/> class.
        /// </summary>
        /// <param name="eltype">The element type.</param>
        /// <param name="type">The type.</param>
        public Type(ElementType.ElementTypes eltype, Type type)
            : this(eltype)
        {
            this.TargetType = type;
            _CheckConvertShortForm();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Type"/> class.
        /// </summary>
        /// <param name="eltype">The element type.</param>
        /// <param name="typedef">The typedef.</param>
        /// <remarks>Do not use this constructor for the <see cref="ElementType.ElementTypes.Void"/> and <see cref="ElementType.ElementTypes.TypedByRef"/> types.</remarks>
        public Type(ElementType.ElementTypes eltype, TypeDef typedef)
            : this(eltype)
        {
            // For SzArray and Ptr the given type becomes the target, wrapped as ValueType or Class
            // according to the definition itself.
            if (eltype == ElementType.ElementTypes.SzArray ||
                eltype == ElementType.ElementTypes.Ptr)
            {
                if (typedef.ValueType)
                    this.TargetType = new Type(ElementType.ElementTypes.ValueType, typedef);
                else
                    this.TargetType = new Type(ElementType.ElementTypes.Class, typedef);
            }
            else
            {
                this.TypeDef = typedef;
            }
            _CheckConvertShortForm();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Type"/> class.
        /// </summary>
        /// <param name="eltype">The element type.</param>
        /// <param name="typeref">The typeref.</param>
        /// <remarks>Do not use this constructor for the <see cref="ElementType.ElementTypes.Void"/> and <see cref="ElementType.ElementTypes.TypedByRef"/> types.</remarks>
        public Type(ElementType.ElementTypes eltype, TypeRef typeref)
            : this(eltype)
        {
            if (eltype == ElementType.ElementTypes.SzArray ||
                eltype == ElementType.ElementTypes.Ptr)
            {
                // A TypeRef gives no value-type flag here, so only the well-known System value
                // types are wrapped as ValueType and every other reference is wrapped as Class.
                if (IsWellKnownValueType(typeref.FullName))
                    this.TargetType = new Type(ElementType.ElementTypes.ValueType, typeref);
                else
                    this.TargetType = new Type(ElementType.ElementTypes.Class, typeref);
            }
            else
            {
                this.TypeRef = typeref;
            }
            _CheckConvertShortForm();           
        }

        //#endregion

        //#region Instance Methods

        /// <summary>
        /// Read from a signature blob.
        /// </summary>
        /// <param name="typedefs">The typedefs.</param>
        /// <param name="typerefs">The typerefs.</param>
        /// <param name="typespecs">The typespecs.</param>
        /// <param name="reader">The reader.</param>
        /// <exception cref="InvalidMetadataException">Thrown if the metadata is invalid.</exception>
        public Type(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, BinaryReader reader)
            : this()
        {
            try
            {
                // The first byte of every type signature is its element type; any byte that is not
                // a defined member of the enum is rejected before anything else is read.
                byte b = reader.ReadByte();
                if (!Enum.IsDefined(typeof(ElementType.ElementTypes), (int)b))
                    throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);

                _eltype = (ElementType.ElementTypes)b;
                switch (_eltype)
                {
                    case ElementType.ElementTypes.Class:
                    case ElementType.ElementTypes.ValueType:
                        // The TypeDefOrRef coded token is stored compressed like a blob size, so
                        // the same decoder reads it.
                        uint ulType = BlobHeap.GetBlobSize(reader);
                        CodedToken ct = new CodedToken(ulType, CodedTokenTypes.TypeDefOrRef);                        
                        // Only TypeDef and TypeRef targets are accepted here; any other table, and
                        // any rid that does not resolve, is reported as invalid metadata.
                        if (ct.TableRef == MetadataTables.TypeDef)
                        {
                           
                            TypeDef tdef = typedefs.GetTypeDef(ct.Rid);
                            if (tdef == null)
                                throw new InvalidMetadataException(MessageTable.Messages.UnresolvedParent);
                            _typedef = tdef;
                        }
                        else if (ct.TableRef == MetadataTables.TypeRef)
                        {
                     
                            TypeRef tref = typerefs.LookupTypeRef(ct.Rid);
                            if (tref == null)
                                throw new InvalidMetadataException(MessageTable.Messages.UnresolvedParent);
                            _typeref = tref;
                        }
                        else
                            throw new InvalidMetadataException(MessageTable.Messages.UnresolvedParent);
                        break;
                    case ElementType.ElementTypes.Var:
                    case ElementType.ElementTypes.MVar:
                        // Var and MVar carry only the zero-based position of the generic parameter
                        // in the class or method parameter list.
                        _ulIndex = BlobHeap.GetBlobSize(reader);
                        break;
                    case ElementType.ElementTypes.With:
                        // A generic instantiation is the generic type, then a compressed argument
                        // count, then that many argument types, each read recursively.
                        _type = new Type(typedefs, typerefs, typespecs, reader);
                        uint ulCount = BlobHeap.GetBlobSize(reader);
                        for (uint i = 0; i < ulCount; i++)
                            _typelist.Add(new Type(typedefs, typerefs, typespecs, reader));
                        break;
                    case ElementType.ElementTypes.Ptr:
                    case ElementType.ElementTypes.ByRef:
                        // Custom modifiers come before the target type, so they are consumed while
                        // the next byte still looks like a modifier.
                        while (CustomMod.PeekCustomMod(reader))
                            _custommods.Insert(new CustomMod(typedefs, typerefs, typespecs, reader));
                        _type = new Type(typedefs, typerefs, typespecs, reader);
                        break;
                    case ElementType.ElementTypes.FnPtr:
                        _sig = new Signature(typedefs, typerefs, typespecs, reader,
                                             Signature.Contexts.MethodRef);
                        break;
                    case ElementType.ElementTypes.Array:
                        // For a general array the element type comes first and the shape (rank,
                        // sizes, bounds) follows it.
                        _type = new Type(typedefs, typerefs, typespecs, reader);
                        _shape = new ArrayShape(reader);
                        break;
                    case ElementType.ElementTypes.SzArray:
                        while (CustomMod.PeekCustomMod(reader))
                            _custommods.Insert(new CustomMod(typedefs, typerefs, typespecs, reader));
                        _type = new Type(typedefs, typerefs, typespecs, reader);
                        break;
                    default:
                        // All good
                        break;
                }
            }
            catch (EndOfStreamException)
            {
                throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
            }
        }

        /// <summary>
        /// Write to a signature.
        /// </summary>
        /// <param name="typespecs">The typespecs.</param>
        /// <param name="writer">The writer.</param>
        public void Write(TypeSpecs typespecs, BinaryWriter writer)
        {
            // A Class or ValueType that names a System primitive is written in its one-byte short
            // form, so _eltype may change before it is written.
            _CheckConvertShortForm();
            writer.Write((byte)_eltype);
            switch (_eltype)
            {
                case ElementType.ElementTypes.Void:
                case ElementType.ElementTypes.Boolean:
                case ElementType.ElementTypes.Char:
                case ElementType.ElementTypes.I1:
                case ElementType.ElementTypes.U1:
                case ElementType.ElementTypes.I2:
                case ElementType.ElementTypes.U2:
                case ElementType.ElementTypes.I4:
                case ElementType.ElementTypes.U4:
                case ElementType.ElementTypes.I8:
                case ElementType.ElementTypes.U8:
                case ElementType.ElementTypes.R4:
                case ElementType.ElementTypes.R8:
                case ElementType.ElementTypes.TypedByRef:
                case ElementType.ElementTypes.I:
                case ElementType.ElementTypes.U:
                case ElementType.ElementTypes.String:
                case ElementType.ElementTypes.Object:
                    // Do nothing - no additional data
                    break;
                case ElementType.ElementTypes.ValueType:
                case ElementType.ElementTypes.Class:
                    // The type is written through whichever of TypeDef or TypeRef is set; the
                    // setters keep at most one of them non-null.
                    CodedToken ct = new CodedToken(this._typedef, this._typeref, null, typespecs);
                    BlobHeap.WriteCompressedUInt32(ct.GetUInt32(), writer);
                    break;
                case ElementType.ElementTypes.Var:
                case ElementType.ElementTypes.MVar:
                    BlobHeap.WriteCompressedUInt32(_ulIndex, writer);
                    break;
                case ElementType.ElementTypes.Ptr:
                case ElementType.ElementTypes.ByRef:
                    foreach (CustomMod custommod in _custommods)
                        custommod.Write(typespecs, writer);
                    _type.Write(typespecs, writer);
                    break;
                case ElementType.ElementTypes.FnPtr:
                    _sig.Write(typespecs, writer);
                    break;
                case ElementType.ElementTypes.Array:
                    _type.Write(typespecs, writer);
                    _shape.Write(writer);
                    break;
                case ElementType.ElementTypes.With:
                    _type.Write(typespecs, writer);
                    // The argument count must precede the arguments so a reader can use it to read
                    // exactly that many types back.
                    BlobHeap.WriteCompressedUInt32(_typelist.Count, writer);
                    foreach (Type type in _typelist)
                        type.Write(typespecs, writer);
                    break;
                case ElementType.ElementTypes.SzArray:
                    foreach (CustomMod custommod in _custommods)
                        custommod.Write(typespecs, writer);
                    _type.Write(typespecs, writer);
                    break;
            }
        }

        /// <summary>
        /// Determines if an instance of <see cref="Type"/> is equivalent to another instance.
        /// </summary>
        /// <param name="type">A <see cref="Type"/> object.</param>
        /// <returns>true if the instances are equivalent; otherwise, false.</returns>
        public bool IsEquivalent(Type type)
        {
            return IsEquivalent(type, null, null, null, null);
        }

        /// <summary>
        /// Determines if an instance of this instance is equivalent to another instance.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="typesClassThis">The types class this.</param>
        /// <param name="typesMethodThis">The types method this.</param>
        /// <param name="typesClass">The types class.</param>
        /// <param name="typesMethod">The types method.</param>
        /// <returns></returns>
        public bool IsEquivalent(Type type, TypeList typesClassThis, TypeList typesMethodThis,
                                 TypeList typesClass, TypeList typesMethod)
        {
            if (type == null)
                return false;

            // An incoming Var or MVar is replaced by its argument from the supplied class or
            // method list; an index past the end of the list means not equivalent, and a null list
            // leaves the parameter unresolved.
            if (type.ElType == ElementType.ElementTypes.Var)
            {
                if (typesClass != null)
                {
                    if (type.Index < typesClass.Count)
                        type = typesClass[(int)type.Index];
                    else
                        return false;
                }
            }
            else if (type.ElType == ElementType.ElementTypes.MVar)
            {
                if (typesMethod != null)
                {
                    if (type.Index < typesMethod.Count)
                        type = typesMethod[(int)type.Index];
                    else
                        return false;
                }
            }

            // One more time for recursive check
            if (type.ElType != ElementType.ElementTypes.Var &&
                type.ElType != ElementType.ElementTypes.MVar &&
                (this.ElType == ElementType.ElementTypes.Var ||
                this.ElType == ElementType.ElementTypes.MVar))
            {
                return type.IsEquivalent(this, typesClass, typesMethod, typesClassThis, typesMethodThis);
            }

            // Differing element types, or differing modifier counts, settle the answer before the
            // elementwise modifier check.
            if (_eltype != type._eltype ||
                this.CustomMods.Count != type.CustomMods.Count)
                return false;

            if (!this.CustomMods.IsEquivalent(type.CustomMods))
                return false;

            switch (_eltype)
            {
                case ElementType.ElementTypes.Class:
                case ElementType.ElementTypes.ValueType:
                    // When either side has an unresolved name, only the names are compared and
                    // TypeDef and TypeRef are ignored.
                    if (this.UnresolvedTypeName != null || type.UnresolvedTypeName != null)
                        return this.UnresolvedTypeName == type.UnresolvedTypeName;
                    // A TypeDef and a TypeRef are equivalent when their full names match, which
                    // lets a reference match its definition.
                    string s1 = this.TypeDef != null ?TypeDef.FullName : this.TypeRef.FullName;
                    string s2 = type.TypeDef != null ? type.TypeDef.FullName : type.TypeRef.FullName;
                    return s1 == s2;
                case ElementType.ElementTypes.Object:
                    return this.UnresolvedTypeName == type.UnresolvedTypeName;
                case ElementType.ElementTypes.Var:
                case ElementType.ElementTypes.MVar:
                    return this.Index == type.Index;
                case ElementType.ElementTypes.With:
                    // Nested comparisons pass the generic context down into arguments and target
                    // types.
                    if (!_type.IsEquivalent(type._type, typesClassThis, typesMethodThis, typesClass, typesMethod))
                        return false;
                    if (this.GenericParams.Count != type.GenericParams.Count)
                        return false;
                    for (int i = 0; i < this.GenericParams.Count; i++)
                        if (!this.GenericParams[i].IsEquivalent(type.GenericParams[i], typesClassThis, typesMethodThis, typesClass, typesMethod))
                            return false;
                    return true;
                case ElementType.ElementTypes.Ptr:
                case ElementType.ElementTypes.ByRef:
                    return _type.IsEquivalent(type._type, typesClassThis, typesMethodThis, typesClass, typesMethod);
                case ElementType.ElementTypes.FnPtr:
                    return _sig.IsEquivalent(type._sig);
                case ElementType.ElementTypes.Array:
                    return _type.IsEquivalent(type._type, typesClassThis, typesMethodThis, typesClass, typesMethod) && _shape.IsEquivalent(type._shape);
                case ElementType.ElementTypes.SzArray:
                    return _type.IsEquivalent(type._type, typesClassThis, typesMethodThis, typesClass, typesMethod);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is an equivalent <see cref="Type"/>.
        /// </summary>
        /// <param name="obj">The <see cref="Object"/> to compare with the current <see cref="Type"/>.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="Object"/> is an equivalent <see cref="Type"/>; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(Object obj)
        {
            // Equals goes through IsEquivalent, so GetHashCode must agree with it: equal full
            // names must give equal hashes.
            if (!(obj is Type))
                return false;
            return IsEquivalent((Type)obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="GetHashCode"/>
        /// is suitable for use in hashing algorithms and data structures like a hash table. This method
        /// is overriden to allow the duplication of a class type between two classes.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="Type"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Non-class types hash on element type plus target type; generic arguments, shape and
            // modifiers are not included, which only adds collisions.
            if (_eltype != ElementType.ElementTypes.Class &&
                _eltype != ElementType.ElementTypes.ValueType)
            {
                if (_type != null)
                    return (_type.GetHashCode() + _eltype.GetHashCode());
                else
                    return _eltype.GetHashCode();
            }

            // A Class or ValueType with neither TypeDef nor TypeRef hashes like an empty name.
            if (this.FullNameImpl == null)
                return "".GetHashCode();
            return this.FullNameImpl.FullName.GetHashCode();
        }

        /// <summary>
        /// Rewrites Class and ValueType types that name System primitives to their dedicated
        /// element types, so a type built from a TypeDef or TypeRef compares and writes the same as
        /// one read in short form. For example, a ValueType naming System.Int32 becomes I4.
        /// </summary>
        private void _CheckConvertShortForm()
        {
            // Types with no TypeDef or TypeRef (primitives, pointers, arrays, parameters) are left
            // unchanged.
            if (FullNameImpl == null)
                return;

            if (_eltype == ElementType.ElementTypes.Class)
            {
                switch (FullNameImpl.FullName)
                {
                    case "System.String":
                        this._eltype = ElementType.ElementTypes.String;
                        break;
                    case "System.Object":
                        this._eltype = ElementType.ElementTypes.Object;
                        break;
                }
            }
            else if (_eltype == ElementType.ElementTypes.ValueType)
            {
                switch (FullNameImpl.FullName)
                {
                    case "System.Void":
                        _eltype = ElementType.ElementTypes.Void;
                        break;
                    case "System.Boolean":
                        _eltype = ElementType.ElementTypes.Boolean;
                        break;
                    case "System.Char":
                        _eltype = ElementType.ElementTypes.Char;
                        break;
                    case "System.Byte":
                        _eltype = ElementType.ElementTypes.U1;
                        break;
                    case "System.SByte":
                        _eltype = ElementType.ElementTypes.I1;
                        break;
                    case "System.Int16":
                        _eltype = ElementType.ElementTypes.I2;
                        break;
                    case "System.UInt16":
                        _eltype = ElementType.ElementTypes.U2;
                        break;
                    case "System.Int32":
                        _eltype = ElementType.ElementTypes.I4;
                        break;
                    case "System.UInt32":
                        _eltype = ElementType.ElementTypes.U4;
                        break;
                    case "System.Int64":
                        _eltype = ElementType.ElementTypes.I8;
                        break;
                    case "System.UInt64":
                        _eltype = ElementType.ElementTypes.U8;
                        break;
                    case "System.IntPtr":
                        _eltype = ElementType.ElementTypes.I;
                        break;
                    case "System.UIntPtr":
                        _eltype = ElementType.ElementTypes.U;
                        break;
                    case "System.TypedReference":
                        _eltype = ElementType.ElementTypes.TypedByRef;
                        break;
                }
            }
        }

        //#endregion

        //#region Static Methods

        /// <summary>
        /// Determines if the full name of a type represents a well-known System value type.
        /// </summary>
        /// <param name="sFullName">The full name.</param>
        /// <returns>
        /// 	<c>true</c> if the type is a well-known System value type; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsWellKnownValueType(string sFullName)
        {            
            // This list matches the ValueType short forms handled in _CheckConvertShortForm; when
            // one is edited, the other should be kept in step.
            switch (sFullName)
            {
                case "System.Void":
                case "System.Boolean":
                case "System.Char":
                case "System.Byte":
                case "System.SByte":
                case "System.Int16":
                case "System.UInt16":
                case "System.Int32":
                case "System.UInt32":
                case "System.Int64":
                case "System.UInt64":
                case "System.IntPtr":
                case "System.UIntPtr":
                case "System.TypedReference":
                    return true;
                default:
                    return false;
            }
        
        }

        //#endregion
    }
}
