/*
 * Holds a method's import mapping (mapping flags, import name and the ModuleRef it comes from) and
 * converts between it and the ImplMap metadata table. ApplyImplMap reads each row, resolves
 * MemberForwarded to a Method and ImportScope to a ModuleRef, and attaches a new ImplMap to that
 * method. GetImplMapRows and WriteImplMap walk every typedef's methods in the same order, and both
 * act only on methods whose ImplMap is set.
 */
using Braretro.Common.Utility;
using System.IO;
using PelvaZa.Core;

namespace PelvaZa.Core.Metadata
{
    public class ImplMap
    {
        protected ushort _ulMappingFlags; // ECMA-335, 23.1.8
        protected string _sImportName;
        protected ModuleRef _mrefImportScope;

        public ushort MappingFlags
        {
            get { return _ulMappingFlags; }
            set { _ulMappingFlags = value; }
        }

        public string ImportName
        {
            get { return _sImportName; }
            set { _sImportName = value; }
        }

        public ModuleRef ImportScope
        {
            get { return _mrefImportScope; }
            set { _mrefImportScope = value; }
        }

        public ImplMap(ushort ulMappingFlags, string sImportName, ModuleRef mrefImportScope)
        {
            _ulMappingFlags = ulMappingFlags;
            _sImportName = sImportName;
            _mrefImportScope = mrefImportScope;
        }

        /// <summary>
        /// Methods and module refs must already be loaded. A row that cannot be resolved throws
        /// InvalidMetadataException built from the cursor, ending the pass at that row.
        /// </summary>
        public static void ApplyImplMap(Assembly asm, Metadata reader)
        {
            MetadataTableCursor curImplMap = reader.GetCursor(MetadataTables.ImplMap);

            if (curImplMap == null)
                return;

            while (curImplMap.EOF == false)
            {
                ushort ulMappingFlags = curImplMap.GetUInt16("MappingFlags");
                CodedToken ctMemberForwarded = curImplMap.GetCodedToken("MemberForwarded");
                string sImportName = curImplMap.GetString("ImportName", reader.StringsHeap);

                // MemberForwarded is a coded token, but only Method targets are accepted; a token
                // into any other table, such as Field, is rejected.
                if (ctMemberForwarded.TableRef != MetadataTables.Method)
                    throw new InvalidMetadataException(curImplMap, MessageTable.Messages.InvalidMemberForwarded);

                Method m = asm.TypeDefs.LookupMethod(ctMemberForwarded.Rid);
                if (m == null)
                    throw new InvalidMetadataException(curImplMap, MessageTable.Messages.InvalidMemberForwarded);

                // ImportScope is a plain row id into ModuleRef, not a coded token.
                ModuleRef refScope = asm.ModuleRefs.GetModuleRef(curImplMap.GetRid("ImportScope"));
                if (refScope == null)
                    throw new InvalidMetadataException(curImplMap, MessageTable.Messages.UnresolvedImportScope);

                ImplMap ip = new ImplMap(ulMappingFlags, sImportName, refScope);
                // Assigning replaces any mapping already on the method, so if two rows name the
                // same method, the later row wins.
                m.ImplMap = ip;

                curImplMap.Next();
            }
        }

        /// <summary>
        /// Equals the number of methods carrying an ImplMap, matching the one row per such method
        /// that WriteImplMap emits.
        /// </summary>
        public static uint GetImplMapRows(Assembly asm)
        {
            uint ulImplMapRows = 0;

            // For each type def in the assembly
            foreach (TypeDef td in asm.TypeDefs)
            {
                // for each method in the typedef
                foreach (Method m in td.Methods)
                {
                    // if it's got an impl map, count it
                    if (m.ImplMap != null)
                        ulImplMapRows++;
                }
            }

            return ulImplMapRows;
        }

        public static void WriteImplMap(Assembly asm, MetadataTableLayout layout,
                                        StringHeap heapStrings, BinaryWriter writer)
        {
            // for each typedef
            foreach (TypeDef td in asm.TypeDefs)
            {
                // for each method in the typedef
                foreach (Method m in td.Methods)
                {
                    // if we've got an impl map, write it out
                    if (m.ImplMap != null)
                    {
                        // Columns are MappingFlags, the MemberForwarded token, the ImportName
                        // string heap value and the ImportScope row id. ImportScope.Rid is written
                        // as is, so it must already be the ModuleRef's row number in the output.
                        object[] aValues = new object[]
                                               {
                                                   m.ImplMap.MappingFlags,
                                                   new CodedToken(m.Rid, MetadataTables.Method,
                                                                  CodedTokenTypes.MemberForwarded),
                                                   heapStrings.InsertString(m.ImplMap.ImportName),
                                                   m.ImplMap.ImportScope.Rid
                                               };
                        layout.WriteRow(aValues, writer);
                    }
                }
            }
        }
    }
}
