/*
 * Reads ExportedType table rows into ExportedType objects and writes them back. The reading
 * constructor resolves each row's target type, first by namespace and name and then by the
 * TypeDefId column. It resolves the implementation token either to a File or to an export read
 * earlier in the same pass. Rids start as cursor positions. AssignRids renumbers them 1 to n in
 * list order, and WriteExportedTypes writes rows in list order, taking nested implementation
 * tokens from the referenced export's current Rid.
 */
using System;
using System.Collections;
using Braretro.Common.Utility;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata 
{
    public class ExportedTypes : IEnumerable
    {
        protected ArrayList _aexports;

        public IEnumerator GetEnumerator()
        {
            return _aexports.GetEnumerator();
        }

        public uint Count
        {
            get {
                return (uint)_aexports.Count;
            }
        }

        public ExportedTypes()
        {
            _aexports = new ArrayList();
        }

        public ExportedTypes(Assembly asm, Metadata reader) : this()
        {
            MetadataTableCursor cursor = reader.GetCursor(MetadataTables.ExportedType);
            if(cursor == null) return;

            while( !cursor.EOF )
            {
                TypeAttributes ta;
                // A bad flag value is rethrown with the cursor attached, keeping the original
                // message table entry, so the error names the failing row.
                try 
                {
                    ta = new TypeAttributes(cursor.GetUInt32("Flags"));
                }
                catch(InvalidMetadataException ex)
                {
                    throw new InvalidMetadataException(cursor, ex.MessageTableEntry);
                }
                // TypeDefId is consulted only when the name lookup below fails.
                uint ulTypeDefId = cursor.GetUInt32("TypeDefId");
                string sTypeName = cursor.GetString("TypeName", reader.StringsHeap);
                string sTypeNamespace = cursor.GetString("TypeNamespace", reader.StringsHeap);
                CodedToken ctImpl = cursor.GetCodedToken("Implementation");

                // Find targeted type def
                TypeDef typedef = asm.TypeDefs.GetTypeDef(Braretro.Common.Utility.Util.FullName(sTypeNamespace, sTypeName));
                // Falls back to the TypeDefId row number; if neither lookup finds a type, the row
                // is rejected.
                if(typedef == null)
                {
                    typedef = asm.TypeDefs.GetTypeDef(ulTypeDefId);
                    if(typedef == null)
                        throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedTypeDef);
                }

                ExportedType export;

                if( ctImpl.TableRef == MetadataTables.File )
                {
                    File f = asm.Files.LookupFile(ctImpl.Rid);
                    if(f == null)
                        throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedFile);

                    export = new ExportedType(ta, typedef, f);    
                }
                else if( ctImpl.TableRef == MetadataTables.ExportedType )
                {
                    // Only exports already added are searched, so an Implementation pointing at a
                    // later row throws UnresolvedParent.
                    ExportedType exportedtype = LookupExportedType(ctImpl.Rid);
                    if(exportedtype == null)
                        throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

                    export = new ExportedType(ta, typedef, exportedtype); 
                }
                else
                    throw new InvalidMetadataException(cursor, MessageTable.Messages.InvalidImplementation);

                // The Rid is cursor.Position, the value that later rows' Implementation rids are
                // compared with in LookupExportedType.
                export.Rid = cursor.Position;
                _aexports.Add(export);
                cursor.Next();
            }
        }

        /// <summary>
        /// Linear scan returning the first export with this Rid, or null.
        /// </summary>
        public ExportedType LookupExportedType(uint ulRid)
        {
            foreach( ExportedType et in _aexports )
            {
                if( et.Rid == ulRid )
                    return et;
            }
            return null;
        }

        /// <summary>
        /// Numbering starts at 1 in list order; for example, three exports get Rids 1, 2 and 3,
        /// replacing the cursor positions set while reading.
        /// </summary>
        public void AssignRids()
        {
            uint ulRid = 1;
            foreach(ExportedType et in _aexports)
                et.Rid = ulRid++;
        }

        /// <summary>
        /// Each row holds flags, the target's current Rid, name and namespace string indexes, and
        /// an Implementation coded token. FileImpl being null selects the ExportedType branch.
        /// </summary>
        public void WriteExportedTypes(MetadataTableLayout layout, StringHeap heapStrings, System.IO.BinaryWriter writer)
        {
            foreach( ExportedType et in _aexports )
            {
                
                if( et.FileImpl != null )
                {
                    // Arrange row
                    object[] row = new object[5] { 
                        et.TypeAttributes.Flags,
                        et.TargetTypeDef.Rid,
                        heapStrings.InsertString(et.TargetTypeDef.Name),
                        heapStrings.InsertString(et.TargetTypeDef.Namespace),
                        new CodedToken(et.FileImpl.Rid, MetadataTables.File, CodedTokenTypes.Implementation) };

                    // Write row
                    layout.WriteRow(row, writer);
                }
                else
                {
                    // Arrange row
                    object[] row = new object[5] { 
                        et.TypeAttributes.Flags,
                        et.TargetTypeDef.Rid,
                        heapStrings.InsertString(et.TargetTypeDef.Name),
                        heapStrings.InsertString(et.TargetTypeDef.Namespace),
                        new CodedToken(et.ExportedTypeImpl.Rid, MetadataTables.ExportedType, CodedTokenTypes.Implementation) };

                    // Write row
                    layout.WriteRow(row, writer);
                }
            }
        }
    }
}
