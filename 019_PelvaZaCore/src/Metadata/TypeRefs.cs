/*
 * Holds an assembly's TypeRef rows in table order, either loaded from metadata or built by callers
 * through LookupOrAddTypeRef and Insert. A row's position in the list is its Rid minus one, so
 * LookupTypeRef by Rid, AssignRids and Write all depend on that order. Loading creates every row
 * first and then links nested references in a second pass, since a row may name a later row as its
 * scope.
 */
using System.IO;
using System.Collections;

namespace PelvaZa.Core.Metadata {
    public class TypeRefs : IEnumerable {

        protected Assembly _asm; 
        protected System.Collections.ArrayList _atyperefs; 

        public Assembly Assembly { get { return _asm; } }

        public uint Count { get { return (uint)_atyperefs.Count; } }

        public TypeRefs (Assembly assembly) {
            _asm = assembly;
            _atyperefs = new System.Collections.ArrayList();
        }

        public TypeRefs(Assembly assembly, Metadata reader) : this (assembly)
        {
            MetadataTableCursor cursor = 
                reader.GetCursor (MetadataTables.TypeRef);
            while (cursor!=null && !cursor.EOF) {
                CodedToken ctok_RS = cursor.GetCodedToken ("ResolutionScope");
                TypeRef typeref = null;

                // AssemblyRef scopes are looked up in assembly.AssemblyRefs, which must already
                // hold those rows; Unused, Module, TypeRef and ModuleRef scopes stay as raw tokens
                // until _ResolveTypeRefs runs.
                switch (ctok_RS.TableRef) {
                    case MetadataTables.Unused:
                    case MetadataTables.Module:
                    case MetadataTables.TypeRef:
                    case MetadataTables.ModuleRef:
                        typeref = new TypeRef (this, new Token(ctok_RS), 
                            cursor.GetString ("Name", reader.StringsHeap),
                            cursor.GetString ("Namespace", reader.StringsHeap));
                        break;
                    case MetadataTables.AssemblyRef:
                        typeref = new TypeRef (this, 
                            assembly.AssemblyRefs.LookupAssemblyRef (
                            ctok_RS.Rid), 
                            cursor.GetString ("Name", reader.StringsHeap),
                            cursor.GetString ("Namespace", reader.StringsHeap));
                        break;
                    default:
                        throw new InvalidMetadataException (cursor,
                            MessageTable.Messages.MissingReference);
                }

                // The row takes the cursor's position as its Rid, so Rids follow table order.
                typeref.Rid = cursor.Position;
                Insert (typeref);
                cursor.Next();
            }
            // Runs only after every row exists, so a TypeRef scope may point forward; it also runs
            // when there is no TypeRef table and the list is empty.
            _ResolveTypeRefs();
        }

        /// <summary>
        /// Renumbers rows 1, 2, 3 and so on in list order, for example after Remove has left gaps,
        /// so each Rid again matches what LookupTypeRef(uint) and Write expect.
        /// </summary>
        public void AssignRids() {
            uint rid = 1;
            foreach (TypeRef typeref in _atyperefs)
                typeref.Rid = rid++;
        }

        public IEnumerator GetEnumerator() {
            return _atyperefs.GetEnumerator();
        }

        /// <summary>
        /// Rid is 1 based: Rid 1 reads element 0, while Rid 0 or a Rid past Count throws from the
        /// list indexer.
        /// </summary>
        public TypeRef LookupTypeRef(uint ulRid) {
            return (TypeRef)_atyperefs[(int)ulRid-1];
        }

        /// <summary>
        /// Linear scan that returns the first row whose FullName matches, including nested names
        /// built from the enclosing TypeRef.
        /// </summary>
        public TypeRef LookupTypeRef (string sFullName) {
            foreach (TypeRef typeref in _atyperefs) {
                if (typeref.FullName == sFullName)
                    return typeref;
            }
            return null;
        }

        public TypeRef LookupOrAddTypeRef(string sAssembly, string sNamespace,
            string sType) {

            // The lookup key is the namespace, a dot and the type name; a new row gets its
            // AssemblyRef found or added by sAssembly.
            string sFullName = sNamespace + '.' + sType;
            TypeRef typeref = LookupTypeRef (sFullName);
            if (typeref==null) {
                AssemblyRef asmref = 
                    Assembly.AssemblyRefs.LookupOrAddAssemblyRef (sAssembly);
                typeref = new TypeRef (this, asmref, sType, sNamespace);
                Insert (typeref);
            }            
            return typeref;
        }

        /// <summary>
        /// Sets the back-pointer and registers the row with the assembly index before appending;
        /// the row's Rid is not set here.
        /// </summary>
        public void Insert(TypeRef typeref) {
            typeref.TypeRefs = this;
            Assembly.Idx.IndexTypeRef (typeref);
            _atyperefs.Add(typeref);
        }
        public void Remove(TypeRef typeref) {
            _atyperefs.Remove (typeref);
        }

        public void Write(MetadataTableLayout layout, BinaryWriter writer) {
            foreach (TypeRef typeref in _atyperefs) {
                typeref.Write (layout, _asm.ClrHeader.Metadata.StringsHeap, 
                    writer);
            }
        }

        /// <summary>
        /// Replaces each TypeRef-scoped token with the referenced object; the RefTypeRef setter
        /// clears Token and AssemblyRef, so the row afterwards reports its scope through RefTypeRef
        /// only.
        /// </summary>
        protected void _ResolveTypeRefs() {
            foreach (TypeRef typeref in _atyperefs) {
                if (typeref.Token!=null && 
                    typeref.Token.Table==MetadataTables.TypeRef) {
                    typeref.RefTypeRef = LookupTypeRef (typeref.Token.Rid);
                    continue;
                }
            }
        }
    }

}
