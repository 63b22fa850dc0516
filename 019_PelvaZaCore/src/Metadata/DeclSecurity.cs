/*
 * Holds one security declaration, an action code plus the raw permission-set blob, and moves
 * DeclSecurity table rows between the metadata reader and the object model. ApplyDeclSecurity
 * reads each row and resolves its parent coded token to a TypeDef, a Method or the Assembly. It
 * then appends a new instance to that owner's DeclSecurityList. GetDeclSecurityRows and
 * WriteDeclSecurity walk the same owners with the same null checks, so the counted and written row
 * totals agree. Writing also inserts every permission set into the blob heap it is given.
 */
using System;
using System.IO;
using System.Reflection;
using Braretro.Common.Utility;
using PelvaZa.Core.Util;

using PelvaZa.Core.Disassembler;


namespace PelvaZa.Core.Metadata 
{
    public class DeclSecurity 
    {
        /// <summary>
        /// Action codes as stored in the Action column. The values run without gaps from 0 to 18,
        /// so ApplyDeclSecurity accepts any stored value up to 18 and throws
        /// InvalidDeclSecurityAction for anything larger, for example 19. WriteDeclSecurity casts
        /// the member back to ushort unchanged.
        /// </summary>
        public enum DeclSecurityActions
        {
            ActionNil = 0,
            Request = 1,
            Demand = 2, // SecurityAction.Demand
            Assert = 3, // SecurityAction.Assert
            Deny = 4, // SecurityAction.Deny
            PermitOnly = 5, // SecurityAction.PermitOnly
            LinktimeCheck = 6,
            InheritanceDemand = 7,
            RequestMinimum = 8, // SecurityAction.RequestMinimum
            RequestOptional = 9, // SecurityAction.RequestOptional
            RequestRefuse = 10, // SecurityAction.RequestRefuse
            PrejitGrant = 11,
            PrejitDeny = 12,
            NonCasDemand = 13,
            NonCasLinkDemand = 14,
            NonCasInheritance = 15,
            LinkDemandChoice = 16,
            InheritanceDemandChoice = 17,
            DemandChoice = 18
        }

        protected DeclSecurityActions _action;
        /// <summary>
        /// Raw permission-set bytes. The array reference passed in is kept as is, and
        /// WriteDeclSecurity hands these same bytes to the blob heap again.
        /// </summary>
        protected byte[] _abPermissionSet;

        public DeclSecurityActions Action
        {
            get {
                return _action;
            }
            set {
                _action = value;
            }
        }

        public byte[] PermissionSet
        {
            get {
                return _abPermissionSet;
            }
            set {
                _abPermissionSet = value;
            }
        }

        public DeclSecurity(DeclSecurityActions action, byte[] abPermissionSet)
        {
            _action = action;
            _abPermissionSet = abPermissionSet;
        }

        /// <summary>
        /// Returns at once when the metadata has no DeclSecurity table. Rows are handled in table
        /// order, so each owner's list keeps declarations in file order. The first invalid or
        /// unresolvable row throws, and rows handled before it stay attached to their owners.
        /// </summary>
        public static void ApplyDeclSecurity(Assembly asm, Metadata reader)
        {
            MetadataTableCursor cursor = reader.GetCursor(MetadataTables.DeclSecurity);
            if(cursor == null) return;

            while( !cursor.EOF )
            {
                // Read action
                ushort usAction = cursor.GetUInt16("Action");
                DeclSecurityActions action;
                // The ushort is widened to int because Enum.IsDefined requires a value of the
                // enum's underlying type and throws ArgumentException for a boxed ushort.
                if(Enum.IsDefined(typeof(DeclSecurityActions), (int) usAction))
                    action = (DeclSecurityActions) usAction;
                else
                    throw new InvalidMetadataException(cursor, MessageTable.Messages.InvalidDeclSecurityAction);

                // Read target token
                CodedToken ct = cursor.GetCodedToken("Parent");

                // Read permission set
                byte[] ab = cursor.GetBlob("PermissionSet", reader.BlobHeap);

                // Apply simple security
                if( ct.TableRef == MetadataTables.TypeDef )
                {
                    TypeDef typedef = asm.TypeDefs.GetTypeDef(ct.Rid);
                    if(typedef == null)
                        throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

                    typedef.DeclSecurityList.AddDeclSecurity(new DeclSecurity(action, ab));
                }
                else if( ct.TableRef == MetadataTables.Method )
                {
                    // Methods are looked up through the TypeDefs collection by row number, because
                    // the parent token carries only the method row and not its declaring type.
                    Method method = asm.TypeDefs.LookupMethod(ct.Rid);
                    if(method == null)
                        throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

                    method.DeclSecurityList.AddDeclSecurity(new DeclSecurity(action, ab));
                }
                else if( ct.TableRef == MetadataTables.Assembly )
                {
                    // The Rid of an Assembly parent is not checked: any Assembly-table reference
                    // attaches to this assembly, the single row that table can hold.
                    asm.DeclSecurityList.AddDeclSecurity(new DeclSecurity(action, ab));
                }
                else
                    throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

                // Advancing must come last, because every column read above refers to the current
                // row.
                cursor.Next();
            }
        }

        /// <summary>
        /// Sums list sizes over the assembly, each type and each of its methods, skipping null
        /// lists. For example, an assembly with 1 declaration, one type with 2, and that type's two
        /// methods with 0 and 3 gives 6.
        /// </summary>
        public static uint GetDeclSecurityRows(Assembly asm)
        {
            uint ulRows = 0;

            // Calculate size of assembly DeclSecurity
            if(asm.DeclSecurityList != null)
                ulRows += (uint) asm.DeclSecurityList.Count;

            // Calculate size of TypeDef
            foreach( TypeDef typedef in asm.TypeDefs )
            {
                if(typedef.DeclSecurityList != null)
                    ulRows += (uint) typedef.DeclSecurityList.Count;

                // Calculate size of Methods
                foreach( Method m in typedef.Methods )
                {
                    if(m.DeclSecurityList != null)
                        ulRows += (uint) m.DeclSecurityList.Count;
                }
            }

            return ulRows;
        }

        /// <summary>
        /// Emits rows grouped by owner: assembly declarations first, then for each type its own
        /// declarations followed by those of its methods. Each row is the action as ushort, a
        /// HasDeclSecurity coded token for the owner, and the index returned by InsertBlob.
        /// </summary>
        public static void WriteDeclSecurity(Assembly asm, MetadataTableLayout layout, BlobHeap heapBlobs, BinaryWriter writer)
        {
            // Write assembly DeclSecurities
            if(asm.DeclSecurityList != null)
            {
                foreach( DeclSecurity sec in asm.DeclSecurityList )
                {
                    // Rid 1 is used for the assembly owner because the Assembly table holds at
                    // most one row.
                    object[] row = new object[3] { 
                        (ushort) sec.Action,
                        new CodedToken((uint) 1, MetadataTables.Assembly, CodedTokenTypes.HasDeclSecurity),
                        heapBlobs.InsertBlob(sec.PermissionSet) };

                    layout.WriteRow(row, writer);
                }
            }

            // Write TypeDef DeclSecurities
            foreach( TypeDef typedef in asm.TypeDefs )
            {
                if( typedef.DeclSecurityList != null )
                {
                    foreach( DeclSecurity sec in typedef.DeclSecurityList )
                    {
                        object[] row = new object[3] { 
                            (ushort) sec.Action,
                            new CodedToken(typedef.Rid, MetadataTables.TypeDef, CodedTokenTypes.HasDeclSecurity),
                            heapBlobs.InsertBlob(sec.PermissionSet) };

                        layout.WriteRow(row, writer);
                    }
                }

                // Write Method DeclSecurities
                foreach( Method m in typedef.Methods )
                {
                    if( m.DeclSecurityList != null )
                    {
                        foreach( DeclSecurity sec in m.DeclSecurityList )
                        {
                            object[] row = new object[3] { 
                                (ushort) sec.Action,
                                new CodedToken(m.Rid, MetadataTables.Method, CodedTokenTypes.HasDeclSecurity),
                                heapBlobs.InsertBlob(sec.PermissionSet) };

                            layout.WriteRow(row, writer);
                        }
                    }
                }
            }

        }
    }
}
