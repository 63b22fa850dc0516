/*
 * Represents one file or folder in a snapshot tree, with a byte value used to detect changes.
 * Folders carry 16 zero bytes, so any two folders compare equal. A file carries either an MD5 hash
 * of its contents or, in quick mode, the 8-byte binary form of its last-modified time. Items are
 * written to XML as Directory or File elements, with the value in Base64, and ReadFromXml rebuilds
 * them under a parent that it looks up by path.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Braretro.Common.Utility;
using System.Xml;

namespace TelvoVex.Common.Snapshot {
	class FilesystemSnapshotItem : SnapshotItem{
		/// <summary>
		/// One MD5 instance, created in the static constructor, is shared by every item that hashes
		/// file contents.
		/// </summary>
		private static MD5 _md5;
		private byte[] _itemValueHash;

		static FilesystemSnapshotItem(){
			_md5	= System.Security.Cryptography.MD5.Create();
		}

		public FilesystemSnapshotItem(String sName, String sFullPath, Boolean fIsFolder, SnapshotItem parent, Boolean fQuickSnap) : base(parent, sName){
			IsContainer	= fIsFolder;

			// Sixteen bytes matches the length of an MD5 hash, and all-zero values make any two
			// folders compare equal.
			if (IsContainer)
				_itemValueHash	= new byte[16];
			else{
				// Quick mode reads only the file times and never opens the file. Its 8-byte value
				// never equals a 16-byte content hash, so a quick-snap item and a full-snap item
				// of the same file always compare as changed.
				if (fQuickSnap){
					DateTime	dtCreated, dtModified, dtAccessed;
					LongFile.GetFileTimes(sFullPath, out dtCreated, out dtAccessed, out dtModified);
					_itemValueHash	= BitConverter.GetBytes(dtModified.ToBinary());
				}else{
					// FileShare.ReadWrite lets the file be read even while another process has it
					// open for writing, and SequentialScan suits the single front-to-back pass
					// that ComputeHash makes.
					using (System.IO.FileStream fs	= new System.IO.FileStream(sFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan)) {
						_itemValueHash	= _md5.ComputeHash(fs);
					}
				}
			}
		}
		
		/// <summary>
		/// Rebuilds an item from a stored value, as ReadFromXml does. For folders the value passed
		/// in is ignored and replaced with zero bytes.
		/// </summary>
		public FilesystemSnapshotItem(String sName, byte[] hash, Boolean fIsFolder, SnapshotItem parent) : base(parent, sName){
			IsContainer	= fIsFolder;

			if (IsContainer)
				_itemValueHash	= new byte[16];
			else
				_itemValueHash	= hash;
		}

		public override Boolean ContentsEqual(SnapshotItem item){
			FilesystemSnapshotItem fitem	= item as FilesystemSnapshotItem;

			return ByteComparer.Default.Equals(_itemValueHash, fitem._itemValueHash);
		}

        public void SaveToXml(XmlTextWriter writer) {
            if (IsContainer) {
                writer.WriteStartElement("Directory");
                writer.WriteAttributeString("Path", this.FullPath);
                writer.WriteEndElement();
            } else {
                writer.WriteStartElement("File");
                writer.WriteAttributeString("Path", this.FullPath);
                // Only files carry a Value attribute; for a folder the zero bytes are rebuilt on
                // load instead of being stored.
                writer.WriteAttributeString("Value", Convert.ToBase64String(_itemValueHash));
                writer.WriteEndElement();
            }
        }

        public static void ReadFromXml(SnapshotItemCollection items, XmlTextReader reader) {
            String sElement = reader.Name;
            bool isFolder = (String.Compare(sElement, "Directory", true) == 0);

            String sPath = reader.GetAttribute("Path");
            // The path is split at the last backslash: "C:\Data\a.txt" gives the name "a.txt" and
            // the parent path "C:\Data".
            Int32 ixfSlash = sPath.LastIndexOf('\\');
            String sName = sPath.Substring(ixfSlash+1);
            String sParentPath = sPath.Substring(0, ixfSlash);

            SnapshotItem itemParent = items.GetItem(sParentPath, true);
            // Folders pass a null hash here, which is safe because the constructor replaces it for
            // containers.
            FilesystemSnapshotItem item = new FilesystemSnapshotItem(sName, (isFolder ? null : ReadHash(reader)), isFolder, itemParent);
            items.Add(item);
        }

        static byte[] ReadHash(XmlTextReader reader) {
            return Convert.FromBase64String(reader.GetAttribute("Value"));
        }

	}
}
