/*
 * Holds the StandAloneSig table as one list of local variable, field and method signatures, where
 * a row's Rid is its 1-based position in the list. On read, each blob is tried as a LocalVarSig,
 * then as a FieldSig, and otherwise parsed as a standalone method Signature. Rows read from an
 * assembly are kept even when they are identical. Insert returns the new Rid, or with
 * fDetectDuplicates the Rid of an equal signature already held. Write emits one row per entry in
 * list order, so the returned Rids stay valid in the output.
 */
using System.Collections;
using System.IO;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata
{
	public class StandAloneSig : IEnumerable
	{
		/// <summary>
		/// Entries are never removed, so a Rid handed out stays tied to its signature.
		/// </summary>
		protected ArrayList _aSignatures;
		/// <summary>
		/// Maps a signature to its Rid using the signatures' own Equals and GetHashCode. Inserting
		/// an equal signature without duplicate detection replaces the stored Rid with the later
		/// one.
		/// </summary>
		protected Hashtable _hashSignatures;

		// create empty
		public StandAloneSig()
		{
			_aSignatures = new ArrayList();
			_hashSignatures = new Hashtable();
		}

		// create from assembly
		public StandAloneSig(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, Metadata reader): this()
		{
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.StandAloneSig);

			// An assembly without a StandAloneSig table leaves the collection empty.
			if (cursor == null)
			{
				return;
			}

			// parse blob
			while (!cursor.EOF)
			{
				byte[] abSig = cursor.GetBlob("Signature", reader.BlobHeap);

				// figure out if blob is field or local signature
				if (LocalVarSig.IsLocalVarSig(abSig))
				{
					// The order of the checks matters: a blob accepted as a local variable
					// signature is never tried as a field signature.
					Insert(new LocalVarSig(typedefs, typerefs, typespecs, abSig), false);
				}
				else if (FieldSig.IsFieldSig(abSig))
				{
					Insert(new FieldSig(typedefs, typerefs, typespecs, abSig), false);
				}
				else
				{
					Insert(new Signature(typedefs, typerefs, typespecs, abSig, Signature.Contexts.StandAlone), false);
				}

				cursor.Next();
			}
		}

		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return _aSignatures.GetEnumerator();
		}

		// additional properties
		public uint Count { get { return (uint)_aSignatures.Count; } }
		
		public FieldSig GetFieldSig(uint ulRid)
		{
			// ulRid is 1-based. A value of 0 or one past Count throws, and a Rid holding another
			// kind of signature fails the cast.
			return (FieldSig)_aSignatures[(int)ulRid - 1];
		}

		public LocalVarSig GetLocalVarSig(uint ulRid)
		{
			return (LocalVarSig)_aSignatures[(int)ulRid-1];
		}
		
		public Signature GetSignature(uint ulRid)
		{
			return (Signature)_aSignatures[(int)ulRid-1];
		}
		public uint Insert(FieldSig sig, bool fDetectDuplicates)
		{
			// The lookup relies on Equals. For a Signature that means IsEquivalent, so
			// structurally equal signatures share one Rid.
			if (fDetectDuplicates && _hashSignatures[sig] != null)
			{
				return (uint)_hashSignatures[sig];
			}
		
			_aSignatures.Add(sig);
			// Stored after the Add, so the first entry gets Rid 1, matching the 1-based getters.
			_hashSignatures[sig] = (uint)_aSignatures.Count;
			return (uint)_aSignatures.Count;
		}

		public uint Insert(LocalVarSig sig, bool fDetectDuplicates)
		{
			if (fDetectDuplicates && _hashSignatures[sig] != null)
			{
				return (uint)_hashSignatures[sig];
			}
			
			_aSignatures.Add(sig);
			_hashSignatures[sig] = (uint)_aSignatures.Count;
			return (uint)_aSignatures.Count;
		}
	
		public uint Insert(Signature sig, bool fDetectDuplicates)
		{
			if (fDetectDuplicates && _hashSignatures[sig] != null)
			{
				return (uint)_hashSignatures[sig];
			}
			
			_aSignatures.Add(sig);
			_hashSignatures[sig] = (uint) _aSignatures.Count;
			return (uint)_aSignatures.Count;
		}

		// Writing

		public void Write(MetadataTableLayout layout, BlobHeap heapBlobs,
			TypeSpecs typespecs, BinaryWriter writer)
		{
			foreach (object o in _aSignatures)
			{
				object[] r;
				// Each kind is serialized to a blob through its own Write, and the row holds only
				// the blob heap offset.
				if (o is LocalVarSig)
				{
					object[] q = { heapBlobs.InsertBlob(Util.Util.WriterToBlob(typespecs, 
						new Util.Util.BinaryWriterDelegate(((LocalVarSig)o).Write))) };
					r = q;
				}
				else if (o is FieldSig)
				{
					object[] q = { heapBlobs.InsertBlob(Util.Util.WriterToBlob(typespecs,
						new Util.Util.BinaryWriterDelegate(((FieldSig)o).Write))) };
					r = q;
				}
				else if (o is Signature)
				{
					object[] q = { heapBlobs.InsertBlob(Util.Util.WriterToBlob(typespecs,
						new Util.Util.BinaryWriterDelegate(((Signature)o).Write))) };
					r = q;
				}
				else
				{
					// An entry of none of the three kinds passes a null row to WriteRow.
					r = null;
				}

				layout.WriteRow(r, writer);
			}
		}
		#endregion
	}
}
