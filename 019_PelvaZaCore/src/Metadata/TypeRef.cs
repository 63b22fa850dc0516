using System;
using System.IO;
using System.Collections;

using PelvaZa.Core.Images.PE;
using Braretro.Common.Utility;

namespace PelvaZa.Core.Metadata {

    ///////////////////////////////////////////////////////////////////////////
    //
    // TypeRef.cs
    // Defines a single TypeRef in the Assembly TypeRef Table.  
    //

    /// <summary>
    /// Represents a single type import from an assembly
    /// </summary>

    public class TypeRef : IHaveFullName {

        /// <summary>
        /// The List of TypeRef objects that contains this TypeRef
        /// </summary>
        protected TypeRefs _typerefs;
        /// <summary>
        /// The 1 based index of this TypeRef within the TypeRef Table
        /// </summary>
        protected uint _ulRid;
        /// <summary>
        /// For TypeRefs that were imported from another assembly this field 
        /// holds the AssemblyRef object that resolves to the referenced 
        /// assembly
        /// </summary>
        protected AssemblyRef _asmref;

        /// <summary>
        /// For TypeRefs whose resolution scope is another TypeRef this field
        /// holds that enclosing TypeRef.
        /// </summary>
        protected TypeRef _typeref;

        /// <summary>
        /// Specifies where the referenced type is defined
        /// </summary>
        protected Token _token;
        /// <summary>
        /// The name of the type
        /// </summary>
        protected string _sName;
        /// <summary>
        /// The namespace in which the references type resides
        /// </summary>
        protected string _sNamespace;
        /// <summary>
        /// Collection of MemberRef objects that extend this TypeRef by 
        /// Referencing members of this type
        /// </summary>
        protected ArrayList _aMemberRefs;

        /// <summary>
        /// Return the List of TypeRefs that contains this TypeRef
        /// </summary>
        public TypeRefs TypeRefs { get { return _typerefs; } set { _typerefs = value; } }

        /// <summary>
        /// The 1 based index of this TypeRef within the TypeRef Table
        /// </summary>
        public uint Rid { get { return _ulRid; } set { _ulRid=value; } }

        /// <summary>
        /// The AssemblyRef that contains the referenced type.  This property
        /// is only available if the type was referenced from another 
        /// assembly.
        /// </summary>
        public AssemblyRef AssemblyRef { get { return _asmref; } 
            // Setting an assembly scope clears the TypeRef and token scopes, so at most one
            // resolution scope is ever set and Write picks it unambiguously.
            set { _asmref=value; _typeref=null; _token=null; } }

        /// <summary>
        /// The TypeRef that contains the referenced type.  This property
        /// is only available if the type was escaped from another 
        /// TypeRef.
        /// </summary>
        public TypeRef RefTypeRef { get { return _typeref; } 
            // Setting an enclosing TypeRef clears the assembly and token scopes; _ResolveTypeRefs
            // relies on this to replace a TypeRef-table token with the resolved object.
            set { _typeref=value; _asmref=null; _token=null; } }

        /// <summary>
        /// Specifies where the referenced type is defined
        /// </summary>
        public Token Token { get { return _token; } }
        /// <summary>
        /// The name of the type
        /// </summary>
        public string Name { get { return _sName; } 
         set { _sName=value;  } }
        /// <summary>
        /// The namespace in which the references type resides
        /// </summary>
        public string Namespace { 
            // For a nested type the enclosing type's full name is returned in place of the stored
            // namespace, so FullName becomes "Outer.Inner" style; RawNamespace keeps the row value
            // for writing.
            get {

                // Derive the namespace when referencing
                // Data nested in a type

                if (_typeref!=null)
                    return _typeref.FullName;

                return _sNamespace; 
            }
            set { _sNamespace=value;  } 
        }

        /// <summary>
        /// The namespace as stored in the TypeRef row
        /// </summary>
        public string RawNamespace { get { return _sNamespace; } }

        /// <summary>
        /// Returns namespace if specified, otherwise just
        /// the TypeRef name.
        /// </summary>
        public string FullName {
            get {
                // Util.FullName combines namespace and name; the summary says a missing namespace
                // yields just the name.
                return Braretro.Common.Utility.Util.FullName(Namespace,Name);
            }
        }

        /// <summary>
        /// The Assembly qualified name
        /// </summary>
        public string AssemblyQualifiedName {
            get {
                // AssemblyName is null for types scoped by a module, module ref or unresolved
                // token, in which case no assembly suffix is appended.
                string sAssemblyName = AssemblyName;
                if (sAssemblyName!=null)
                    return (FullName + ", " + sAssemblyName);
                return FullName;
            }
        }

        /// <summary>
        /// Returns the AssemblyRef name containing this TypeRef
        /// </summary>
        public string AssemblyName {
            get {
                // Nested types inherit the assembly of their outermost enclosing TypeRef through
                // recursion.
                if (_asmref!=null)
                    return _asmref.QualifiedName;
                if (_typeref!=null)
                    return _typeref.AssemblyName;
                return null;
            }
        }

        /// <summary>
        /// Iterates through the collection of MemberRef objects that extend 
        /// this TypeRef by referencing members of this type
        /// </summary>
        public System.Collections.IEnumerable MemberRefs { 
            // The live list is exposed as IEnumerable; adding or removing MemberRefs while
            // enumerating will fail.
            get { return _aMemberRefs; } 
        }

        /// <summary>
        /// Adds a reference to a member defined on this TypeRefss type
        /// </summary>
        /// <param name="memberref">The MemberRef that references a member
        /// of this types type</param>
        public void AddMemberRef(MemberRef memberref) { _aMemberRefs.Add (memberref); }

        /// <summary>
        /// Removes a reference to a member defined on this TypeRefss type
        /// </summary>
        /// <param name="memberref">The MemberRef that references a member
        /// of this types type</param>
        public void RemoveMemberRef(MemberRef memberref) { 
            // Any exception from removal is swallowed, so removing an absent or null MemberRef has
            // no effect and reports nothing.
            try {
                _aMemberRefs.Remove (memberref);
            }
            catch (Exception) {;}
        }

        /// <summary>
        /// The member list is always created here, so the public constructors that chain to this
        /// never leave it null.
        /// </summary>
        protected TypeRef() {
            _typerefs = null;
            _asmref = null;
            _token = null;
            _aMemberRefs = new ArrayList();
        }

        /// <summary>
        /// Creates a new type reference based on a TypeRef entry in 
        /// the TypeRefTable of the current assembly
        /// </summary>
        /// <param name="typerefs">The TypeRefs list to extend</param>
        /// <param name="asmref">The assembly that contains this type</param>
        /// <param name="sName">The Name of the referenced type</param>
        /// <param name="sNamespace">The namespace of the referenced type</param>
        public TypeRef(TypeRefs typerefs, AssemblyRef asmref, 
            string sName, string sNamespace) : this() {
            _typerefs = typerefs;
            _asmref = asmref;
            _sName = sName;
            _sNamespace = sNamespace;
        }

        /// <summary>
        /// Creates a new type reference based on a TypeRef entry in 
        /// the TypeRefTable of the current assembly
        /// </summary>
        /// <param name="typerefs">The TypeRefs list to extend</param>
        /// <param name="token">The resolution scope of this type</param>
        /// <param name="sName">The Name of the referenced type</param>
        /// <param name="sNamespace">The namespace of the referenced type</param>
        public TypeRef(TypeRefs typerefs, Token token, string sName, 
            string sNamespace) : this() {
            _typerefs = typerefs;
            _token = token;
            _sName = sName;
            _sNamespace = sNamespace;
        }

        /// <summary>
        /// Writes a TypeRef row to the metadata file
        /// </summary>
        /// <param name="layout">The metadata layout specified for the 
        /// current assembly</param>
        /// <param name="heapStrings">The metadata heap that contains all
        /// defined strings for this assembly</param>
        /// <param name="writer">The BinaryWriter object over the metadata file
        /// opened for writing</param>
        public void Write(MetadataTableLayout layout, StringHeap heapStrings, 
            BinaryWriter writer) {
     
            // Scope precedence follows field order: assembly, then enclosing TypeRef, then raw
            // token. With none set the coded token is written as null.
            CodedToken ctok_RS = null;
            if (_asmref!=null)
                ctok_RS = new CodedToken (_asmref.Rid, MetadataTables.AssemblyRef,
                    CodedTokenTypes.ResolutionScope);
            else if (_typeref!=null)
                ctok_RS = new CodedToken (_typeref.Rid, MetadataTables.TypeRef,
                    CodedTokenTypes.ResolutionScope);
            else if (_token!=null)
                ctok_RS = new CodedToken (_token.Rid, _token.Table,
                    CodedTokenTypes.ResolutionScope);

            // Column order must match the TypeRef table layout: ResolutionScope, Name, Namespace.
            // The raw namespace is written, not the derived one.
            object[] aValues = {
                ctok_RS,
                heapStrings.InsertString (_sName),
                heapStrings.InsertString (_sNamespace)
            };
            layout.WriteRow (aValues, writer);
        }

        /// <summary>
        /// Determines if this TypeRef is an internal type definition
        /// </summary>
        /// <returns>True if the type is not imported from another 
        /// assembly</returns>
        public bool IsInternal() {
            // An imported assembly scope makes the type external; nested types take the answer of
            // their enclosing TypeRef.
            if (_asmref!=null)
                return false;
            if (_typeref != null)
                return _typeref.IsInternal();
            // This expression always returns true whatever the token's table is, and throws if no
            // scope of any kind is set.
            return (_token.Table!=MetadataTables.ModuleRef && 
                _token.Table!=MetadataTables.Module) || true;
        }

        /// <summary>
        /// Returns a MemberRef entry based on its Name
        /// </summary>
        /// <param name="sName">The Name property of the MemberRef to 
        /// lookup</param>
        /// <returns>The MemberRef object or null if it could not be found.</returns>
        public MemberRef LookupMemberRef (string sName) {
            // First match by name only; overloads sharing a name are not distinguished.
            foreach (MemberRef memberref in _aMemberRefs) {
                if (memberref.Name == sName)
                    return memberref;
            }
            return null;
        }

        /// <summary>
        /// Returns a MemberRef entry based on its Name
        /// </summary>
        /// <param name="sName">The Name property of the MemberRef to 
        /// lookup</param>
        /// <param name="sig">The signature of the member to lookup</param>
        /// <returns>The MemberRef object or null if it could not be found.</returns>
        public MemberRef LookupMemberRef (string sName, Signature sig) {
            foreach (MemberRef memberref in _aMemberRefs) {
                // Only MemberRefs carrying a method signature can match; field references are
                // skipped.
                if (memberref.Name == sName && memberref.MethodSig != null &&
                    memberref.MethodSig.IsEquivalent (sig))
                    return memberref;
            }
            return null;
        }

        /// <summary>
        /// Returns a MemberRef entry based on its Name and signature
        /// </summary>
        /// <param name="sName">The Name property of the MemberRef to 
        /// lookup</param>
        /// <param name="sig">The FIeldSig of the field to lookup</param>
        /// <returns>The MemberRef object or null if it could not be found.</returns>
        public MemberRef LookupMemberRef (string sName, FieldSig sig) {
            foreach (MemberRef memberref in _aMemberRefs) {
                // Only MemberRefs carrying a field signature can match; method references are
                // skipped.
                if (memberref.Name == sName && memberref.FieldSig != null &&
                    memberref.FieldSig.IsEquivalent (sig))
                    return memberref;
            }
            return null;
        }

        /// <summary>
        /// Returns a MemberRef entry based on its Name and signature
        /// </summary>
        /// <param name="sName">The Name property of the MemberRef to 
        /// lookup</param>
        /// <param name="sSignature">The rendered string signature of the 
        /// member to lookup</param>
        /// <returns>The MemberRef object or null if it could not be found.</returns>
        public MemberRef LookupMemberRef (string sName, string sSignature, 
            Render.IRenderSig render) {
            foreach (MemberRef memberref in _aMemberRefs) {
                if (memberref.Name == sName) {
                    // Each candidate is rendered with the supplied renderer, so sSignature must be
                    // produced by the same renderer settings to compare equal.
                    if (memberref.MethodSig != null) {
                        if (render.RenderSignature (memberref.MethodSig) 
                            == sSignature)
                        return memberref;
                    }
                    else if (memberref.FieldSig != null) {
                        if (render.RenderFieldSig (memberref.FieldSig) 
                            == sSignature)
                        return memberref;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an existing MemberRef entry based on the Name and 
        /// Signature, or adds a new memberref.
        /// </summary>
        /// <param name="sName">The Name of the member</param>
        /// <param name="sig">The signature of the member</param>
        /// <returns>The memberref object with the specified name an 
        /// signature</returns>
        public MemberRef LookupOrAddMemberRef(string sName, Signature sig) {
            // Lookup first so repeated requests for the same name and signature share one
            // MemberRef row.
            MemberRef memberref = LookupMemberRef (sName, sig);
            if (memberref==null) {
                // The new MemberRef is registered in the assembly-wide MemberRefs table; requires
                // TypeRefs to be set, which Insert guarantees.
                memberref = new MemberRef (TypeRefs.Assembly, this, sName, sig);
                TypeRefs.Assembly.MemberRefs.Insert (memberref);
            }
            return memberref;
        }
    }

}
