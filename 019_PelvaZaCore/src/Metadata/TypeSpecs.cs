/*
 * Keeps TypeSpec rows in table order, plus a hashtable from each spec to its 1 based Rid that lets
 * Insert reuse an equivalent spec when asked. Specs read from metadata are appended without that
 * check, so each row keeps its own Rid.
 */
using System;
using System.IO;
using System.Collections;

using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata {

    public class TypeSpecs : IEnumerable {
        protected ArrayList _aTypeSpecs;
        protected Hashtable _hashTypeSpecs;

        public IEnumerator GetEnumerator()  {
            return _aTypeSpecs.GetEnumerator();
        }

        public uint Count {
            get { return (uint)_aTypeSpecs.Count; }
        }
        /// <summary>
        /// Rid 1 maps to element 0.
        /// </summary>
        public TypeSpec LookupTypeSpec(uint ulRid) {
            return (TypeSpec)_aTypeSpecs[(int)ulRid-1];
        }

        /// <summary>
        /// Returns the 1 based Rid. With duplicate detection the hashtable matches by
        /// TypeSpec.Equals, which compares root types for equivalence; otherwise the spec is
        /// appended and the hashtable entry is overwritten with this latest Rid, so a second
        /// equivalent spec makes the key map to 2.
        /// </summary>
        public uint Insert(TypeSpec typespec, bool fDetectDuplicates) {
            if (fDetectDuplicates) {
                if (_hashTypeSpecs[typespec] != null)
                    return (uint)_hashTypeSpecs[typespec];
            }
            _aTypeSpecs.Add(typespec);
            _hashTypeSpecs[typespec] = (uint)(_aTypeSpecs.Count);
            return (uint)_aTypeSpecs.Count;
        }

        public TypeSpecs() {
            _aTypeSpecs = new ArrayList();
            _hashTypeSpecs = new Hashtable();
        }

        public TypeSpecs(TypeDefs typedefs, TypeRefs typerefs,
            Metadata reader) : this() {
            MetadataTableCursor cursor = reader.GetCursor (MetadataTables.TypeSpec);
            // With no TypeSpec table the collection stays empty.
            if (cursor==null)
                return;
            while (!cursor.EOF) {
                TypeSpec spec = new TypeSpec (typedefs, typerefs, this, 
                    cursor.GetBlob("Signature", reader.BlobHeap));
                Insert (spec, false);
                cursor.Next();
            }
        }

        public void Write(MetadataTableLayout layout, BlobHeap heapBlobs,
            BinaryWriter writer) {
            // Each row is a single blob index holding the spec's root type as serialized by
            // Type.Write.
            foreach (TypeSpec typespec in _aTypeSpecs) {
                object[] aValues = {
                    heapBlobs.InsertBlob (Util.Util.WriterToBlob (this,
                        new Util.Util.BinaryWriterDelegate (typespec.Type.Write)))
                };
                layout.WriteRow (aValues, writer);
            }
        }

        /// <summary>
        /// Puts the same blobs into the heap as Write does, without writing any table rows.
        /// </summary>
        public void WriteBlobs(BlobHeap heapBlobs) {
            foreach (TypeSpec typespec in _aTypeSpecs) {
                heapBlobs.InsertBlob (Util.Util.WriterToBlob (this,
                    new Util.Util.BinaryWriterDelegate (typespec.Type.Write)));
            }
        }
    }
}
