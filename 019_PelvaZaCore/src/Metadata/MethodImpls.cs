/*
 * Keeps, for each type, a map from each overridden declaration to the method that implements it,
 * both held as a Method or a MemberRef. ApplyMethodImpl fills the maps from the MethodImpl table,
 * GetMethodImplRows counts the entries for sizing, and WriteMethodImpl emits one row per entry.
 * Both of the last two iterate the same keys, so the count matches the rows written.
 */
using System.Collections;
using System.IO;
using Braretro.Common.Utility;
 
namespace PelvaZa.Core.Metadata
{
    public class MethodImpls
    {
		protected Hashtable _hashDecl;

		public static void ApplyMethodImpl(Assembly asm, Metadata reader)
		{
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.MethodImpl);
			if (cursor == null)
				return;
			// In each row, the MethodDeclaration column becomes the key and the MethodBody column
			// the value; a later row for the same declaration overwrites the earlier one.
			while (!cursor.EOF) {
				TypeDef typedef	= asm.TypeDefs.GetTypeDef(cursor.GetRid("Class"));		
				
				CodedToken body	= cursor.GetCodedToken("MethodBody");
				CodedToken decl	= cursor.GetCodedToken("MethodDeclaration");

				object objdecl;
				// Each column must point at a Method or MemberRef that resolves; otherwise an
				// InvalidMetadataException carrying the cursor is thrown.
				if (body.TableRef == MetadataTables.Method)
					objdecl = asm.TypeDefs.LookupMethod(body.Rid);
				else if (body.TableRef == MetadataTables.MemberRef)
					objdecl = asm.MemberRefs.LookupMemberRef(body.Rid);
				else
					throw new InvalidMetadataException(cursor, MessageTable.Messages.InvalidMethodImpl);
				
				if (objdecl == null)
					throw new InvalidMetadataException(cursor, MessageTable.Messages.InvalidMethodImpl);

				object objimpl;
				if (decl.TableRef == MetadataTables.Method)
					objimpl = asm.TypeDefs.LookupMethod(decl.Rid);
				else if (decl.TableRef == MetadataTables.MemberRef)
					objimpl = asm.MemberRefs.LookupMemberRef(decl.Rid);
				else
					throw new InvalidMetadataException(cursor, MessageTable.Messages.InvalidMethodImpl);
				
				if (objimpl == null)
					throw new InvalidMetadataException(cursor, MessageTable.Messages.InvalidMethodImpl);

				typedef.MethodImpls[objimpl] = objdecl;
				cursor.Next();
			}
		}

		public static uint GetMethodImplRows(Assembly asm)
		{
			uint cMethodImpls = 0;
			foreach (TypeDef typedef in asm.TypeDefs)
				cMethodImpls += (uint) typedef.MethodImpls.Count;
			return cMethodImpls;
		}

		public static void WriteMethodImpl(Assembly asm, MetadataTableLayout layout, BinaryWriter writer)
		{
			foreach (TypeDef typedef in asm.TypeDefs) {
				foreach (object objDecl in typedef.MethodImpls._hashDecl.Keys) {
					CodedToken decl;
					if (objDecl is Method) {
						Method methDecl = (Method) objDecl;
						decl = new CodedToken(methDecl.Rid, MetadataTables.Method, CodedTokenTypes.MethodDefOrRef);
					}
					else {
						MemberRef memberrefDecl = (MemberRef) objDecl;
						decl = new CodedToken(memberrefDecl.Rid, MetadataTables.MemberRef, CodedTokenTypes.MethodDefOrRef);
					}

					object objImpl = typedef.MethodImpls[objDecl];
					CodedToken body;
					if (objImpl is Method) {
						Method methImpl = (Method) objImpl;
						body = new CodedToken(methImpl.Rid, MetadataTables.Method, CodedTokenTypes.MethodDefOrRef);
					}
					else {
						MemberRef memberrefBody = (MemberRef) objImpl;
						body = new CodedToken(memberrefBody.Rid, MetadataTables.MemberRef, CodedTokenTypes.MethodDefOrRef);
					}

					// Row values follow the table columns: the owning class Rid, then the
					// implementing body, then the declaration, each as a MethodDefOrRef coded
					// token.
					object[] aValues = { typedef.Rid, body, decl };
					layout.WriteRow(aValues, writer);
				}
			}
		}

		public int Count
		{
			get { return _hashDecl.Count; }
		}
		
		public object this[object o]
		{
			get { return _hashDecl[o]; }
			set { _hashDecl[o] = value; }
		}
		
		public IEnumerable Declarations
		{
			get
			{
				// Returns a copy of the keys, so callers can change the map while enumerating.
				ArrayList list = new ArrayList();
				foreach (object o in _hashDecl.Keys)
					list.Add(o);
				return list;
			}
		}

		public MethodImpls()
		{
			_hashDecl = new Hashtable();
		}

		public void EditDecl(object oDeclOld, object oDeclNew)
		{
			// Moves the body to a new key. If oDeclOld is missing, the new key maps to null, and
			// Count grows unless oDeclNew was already a key.
			object o = _hashDecl[oDeclOld];
			_hashDecl.Remove(oDeclOld);
			_hashDecl[oDeclNew] = o;
		}
	}
}
