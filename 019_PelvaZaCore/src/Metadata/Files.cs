/*
 * List of File rows for an assembly, filled either from the File table or through Add. Rows read
 * from metadata keep their table position as Rid. AssignRids renumbers every file from 1 in list
 * order, the same order WriteFiles uses for its output rows.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

namespace PelvaZa.Core.Metadata
{
	public class Files
	{
		protected ArrayList _afiles;


		public uint Count { get { return (uint)_afiles.Count; } }


		///////////////////////////////////////////////////////////////////////////

		public Files()
		{
			_afiles = new ArrayList();
		}

		///////////////////////////////////////////////////////////////////////////

		public Files(Metadata reader)
			: this()
		{
			MetadataTableCursor	cursor = reader.GetCursor(MetadataTables.File);
			// An assembly without a File table leaves the list empty.
			if (cursor == null) return;

			while(!cursor.EOF)
			{
				File file = new File(cursor.GetUInt32("Flags"), cursor.GetString("Name", reader.StringsHeap), cursor.GetBlob("HashValue", reader.BlobHeap));
				file.Rid = cursor.Position;
				_afiles.Add(file);
				cursor.Next();
			}
		}

		///////////////////////////////////////////////////////////////////////////

		public void Add(File f)
		{
			// A File added here keeps whatever Rid it was given, zero by default, until AssignRids
			// runs.
			_afiles.Add(f);
		}

		///////////////////////////////////////////////////////////////////////////

		public File LookupFile(uint ulRid)
		{
			foreach(File file in _afiles)
			{
				// Linear scan that returns the first file with that Rid, or null.
				if (file.Rid == ulRid) return file;
			}
			return null;
		}

		///////////////////////////////////////////////////////////////////////////

		public void WriteFiles(MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlobs, BinaryWriter writer)
		{
			foreach(File file in _afiles)
			{
				object[] arrVals = new object[] 
				{
					file.Flags,
					heapStrings.InsertString(file.Name),
					heapBlobs.InsertBlob(file.HashValue),
				};

				layout.WriteRow(arrVals, writer);
			}
		}

		///////////////////////////////////////////////////////////////////////////

		public void AssignRids()
		{
			// Example: three files get Rids 1, 2 and 3, in the order WriteFiles writes their rows.
			uint ulRid = 1;

			// Any file reference is captured here
			foreach(File file in _afiles)
			{
				file.Rid = ulRid++;
			}
		}

		///////////////////////////////////////////////////////////////////////////

	}
}
