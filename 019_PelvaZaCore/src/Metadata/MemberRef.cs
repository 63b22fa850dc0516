/*
 * Holds one member-reference metadata row: a member name, one parent (type definition, type
 * reference, module reference, method or type spec) and either a method or a field signature. Each
 * parent setter clears the current parent first, and assigning a type reference also registers
 * this row with it. Raw signature bytes are parsed against the owning assembly's type tables, so
 * the assembly must already be set. Write turns the parent into a coded token, adds the name and
 * signature to the heaps, and emits the row.
 */
namespace PelvaZa.Core.Metadata
{
  using System;
  using System.IO;

  public class MemberRef
  {
    /// <summary>
    /// Supplies the TypeDefs, TypeRefs and TypeSpecs tables that signature parsing needs, so it
    /// must be non-null before Signature is assigned.
    /// </summary>
    private Assembly _asm;

    private uint _ulRid;

    private TypeDef _typedef;

    private TypeRef _typeref;

    private Method _method;

    private ModuleRef _mref;

    private TypeSpec _typespec;

    private string _sName;

    /// <summary>
    /// Write uses this when it is non-null and otherwise falls back to _fieldsig, so one of the two
    /// must be set before writing.
    /// </summary>
    private Signature _sig;

    private FieldSig _fieldsig;

    public uint Rid
    {
      get { return _ulRid; } 
      set { _ulRid = value; }
    }

    public TypeDef TypeDef
    {
      get { return _typedef; } set { _ResetParent(); _typedef = value; }
    }

    public TypeRef TypeRef {
      get { return _typeref; } 
      // Needs a non-null value; the type reference records this row so that a later parent change
      // can detach it through RemoveMemberRef.
      set { _ResetParent(); _typeref = value; _typeref.AddMemberRef(this); }
    }

    public Method Method {
      get { return _method; } 
      set { _ResetParent(); _method = value; }
    }

    public ModuleRef ModuleRef {
      get { return _mref; } 
      set { _ResetParent(); _mref = value; }
    }

    public TypeSpec TypeSpec {
      get { return _typespec; } 
      set { _ResetParent(); _typespec = value; }
    }

    public string Name {
      get { return _sName; } 
      set { _sName = value; }
    }

    /// <summary>
    /// Prefers the type reference's name, then the target type of a With type spec, and otherwise
    /// returns the bare member name.
    /// </summary>
    public string FullName {
      get {
        if (_typeref != null) {
          return Braretro.Common.Utility.Util.FullName(_typeref.FullName, _sName);
        }
        else if (_typespec != null && 
                 _typespec.Type.ElType == ElementType.ElementTypes.With &&
                 _typespec.Type.TargetType.FullNameImpl != null) {
          return Braretro.Common.Utility.Util.FullName(_typespec.Type.TargetType.FullNameImpl.FullName, _sName);
        }
        else {
          return _sName;
        }
      }
    }

    public string AssemblyQualifiedName
    {
      get
      {
        if (_typeref != null)
        {
          // For namespace "Sys", type "Con", member "Out" and assembly "Lib" this yields
          // "Sys.Con.Out, Lib".
          return _typeref.Namespace + "." +
                 _typeref.Name + "." + _sName + ", " +
                 _typeref.AssemblyName;
        }
        else
        {
          return FullName;
        }
      }
    }

    public byte[] Signature
    {
      set
      {
        BinaryReader sb = new BinaryReader(new MemoryStream(value));
        // The blob is parsed as a field signature when the peek recognises one, and otherwise as a
        // method-reference signature, so only one of _fieldsig or _sig is filled.
        if (PelvaZa.Core.Metadata.FieldSig.PeekFieldSig(sb)) {
          _fieldsig = new FieldSig(_asm.TypeDefs, _asm.TypeRefs, _asm.ClrHeader.Metadata.TypeSpecs, sb);
        } else {
          _sig = new Signature(_asm.TypeDefs, _asm.TypeRefs, _asm.ClrHeader.Metadata.TypeSpecs, sb, PelvaZa.Core.Metadata.Signature.Contexts.MethodRef);
        }
      }
    }

    public Signature MethodSig { get { return _sig; } }

    public FieldSig FieldSig { get { return _fieldsig; } }

    public MemberRef(Assembly asm)
    {
      _asm = asm;
    }

    /// <summary>
    /// Chains to the public constructor first so _asm is set before the Signature setter parses the
    /// bytes.
    /// </summary>
    private MemberRef(Assembly asm, string sName, byte[] abSignature)

      : this(asm)
    {
      _sName = sName;
      Signature = abSignature;
    }

    public MemberRef(Assembly asm, TypeDef typedef, string sName, Signature sig)

      : this(asm)
    {
      // Goes through the setter, so _ResetParent runs, which has nothing to clear on a new object.
      TypeDef = typedef;
      _sName = sName;
      _sig = sig;
    }

    public MemberRef(Assembly asm, TypeRef typerefClass, string sName, Signature sig)

      : this(asm)
    {
      TypeRef = typerefClass;
      _sName = sName;
      _sig = sig;
    }

    public MemberRef(Assembly asm, TypeRef typerefClass, string sName, FieldSig sig)

      : this(asm)
    {
      TypeRef = typerefClass;
      _sName = sName;
      _fieldsig = sig;
    }

    public MemberRef(Assembly asm, ModuleRef mref, string sName, byte[] abSignature)

      : this(asm, sName, abSignature)
    {
      // Assigned straight to the field after parsing, without _ResetParent, which is harmless on a
      // new object.
      _mref = mref;
    }

    public MemberRef(Assembly asm, Method m, string sName, byte[] abSignature)

      : this(asm, sName, abSignature)
    {
      _method = m;
    }

    public MemberRef(Assembly asm, TypeSpec typespec, string sName, byte[] abSignature)

      : this(asm, sName, abSignature)
    {
      _typespec = typespec;
    }

    public void Write(MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlob, TypeSpecs typespecs, BinaryWriter writer)
    {
      object[] rgo = null;
      CodedToken token = null;

      // Checks the parents in a fixed order; the setters leave at most one set, so only one branch
      // matches.
      if (_typedef != null) {
        token = new CodedToken(_typedef.Rid, MetadataTables.TypeDef, CodedTokenTypes.MemberRefParent);
      } else if (_typeref != null) {
        token = new CodedToken(_typeref.Rid, MetadataTables.TypeRef, CodedTokenTypes.MemberRefParent);
      } else if (_mref != null) {
        token = new CodedToken(_mref.Rid, MetadataTables.ModuleRef, CodedTokenTypes.MemberRefParent);
      } else if (_method != null) {
        token = new CodedToken(_method.Rid, MetadataTables.Method, CodedTokenTypes.MemberRefParent);
      } else if (_typespec != null) {
        // The type spec row id is taken from inserting the spec into the writer's TypeSpecs table
        // rather than from a stored Rid.
        token = new CodedToken(typespecs.Insert(_typespec, true), MetadataTables.TypeSpec, CodedTokenTypes.MemberRefParent);
      }
      // Row columns in order: parent coded token, string heap index of the name, and blob heap
      // index of the serialised signature.
      rgo = new object[] { token, 
                           heapStrings.InsertString(_sName), 
                           heapBlob.InsertBlob(PelvaZa.Core.Util.Util.WriterToBlob(typespecs, (_sig != null ? new PelvaZa.Core.Util.Util.BinaryWriterDelegate(_sig.Write) : new PelvaZa.Core.Util.Util.BinaryWriterDelegate(_fieldsig.Write)))) 
      };
      layout.WriteRow(rgo, writer);
    }

    /// <summary>
    /// Detaches this row from the old type reference before clearing every parent field, so that
    /// reference no longer lists it.
    /// </summary>
    private void _ResetParent()
    {
      if (_typeref != null)
      {
        _typeref.RemoveMemberRef(this);
        _typeref = null;
      }
      _typedef = null;
      _typespec = null;
      _mref = null;
      _method = null;
    }
  }
}
