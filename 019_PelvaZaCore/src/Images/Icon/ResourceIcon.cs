/*
 * Holds one Windows icon as a group-icon resource entry plus the image resources it lists, and
 * converts between that resource form, ICO files, PE resource tables, System.Drawing icons and a
 * serialized string. Icons come in through CreateResource (ICO bytes), ReadAllIcons (a parsed PE),
 * ResourceFromExtension or ResourceFromRegistryString (the shell's association), the two-argument
 * constructor or deserialization, and these paths end in _StoreAvailableIconSizes so
 * AvailableSizes matches the group data. Every size, colour and id query reads the group's first
 * language entry, laid out as a 6-byte header followed by 14-byte entries. Drawing methods rebuild
 * an ICO stream from that data with CreateIcoFile or BuildIcon before handing it to
 * System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using PelvaZa.Core.Images.PE;
using Braretro.Common.Utility;
using Braretro.Common.Utility.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace PelvaZa.Core.Images.Icon
{
    /// <summary>
    /// Class to represent Generic or Vista Icons
    /// </summary>
    [Serializable]
    public class ResourceIcon
    {
        /// <summary>
        /// Name of the XML element Save writes; Load reads only the data attribute from whatever
        /// element the reader is positioned on.
        /// </summary>
        public const string ElementName = "IconResource";
        /// <summary>The icon's Mac artwork (icns), carried beside the Windows icons.</summary>
        public byte[] MacIcns { get; set; }
        private const string c_sDataAttribute = "data";

        /// <summary>
        /// Image resources, one per group entry; CreateIcoFile writes their Data in list order
        /// against headers sorted by id, so offsets line up only when this order matches ascending
        /// id.
        /// </summary>
        private List<ResourceEntry> _alIcons = new List<ResourceEntry>();
        /// <summary>
        /// Group-icon resource; its first IdEntries item holds the group bytes (6-byte header,
        /// 14-byte entries) that every size and id helper reads.
        /// </summary>
        private ResourceEntry _groupIcon = null;

        [DllImport("user32.dll", EntryPoint = "CreateIconFromResource")]
        static extern IntPtr CreateIconFromResource(byte[] presbits, Int32 dwResSize, bool fIcon, Int32 dwVer);

        /// <summary>
        /// Distinct raw widths in group order, rebuilt by _StoreAvailableIconSizes; a 256-pixel
        /// image is kept as 0, which BuildIcon treats as 256.
        /// </summary>
        private List<int> _alSizes = new List<int>();

        /// <summary>
        /// A null icon writes no element at all; otherwise the whole serialized form from
        /// WriteToString goes into a single attribute.
        /// </summary>
        public static void Save(XmlTextWriter writer, ResourceIcon resourceIcon)
        {
            if (resourceIcon != null)
            {
                writer.WriteStartElement(ElementName);
                writer.WriteAttributeString(c_sDataAttribute, WriteToString(resourceIcon));
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// A missing attribute gives null from GetAttribute, which CreateFromString passes back as
        /// a null icon.
        /// </summary>
        public static ResourceIcon Load(XmlTextReader reader)
        {
            return CreateFromString(reader.GetAttribute(c_sDataAttribute));
        }

        /// <summary>
        /// Looks up the shell icon for an extension such as .txt: the default value of HKCR\.txt
        /// names a class, whose DefaultIcon default value is a "file,index" string resolved by
        /// ResourceFromRegistryString. A missing key or value falls through to the temp-file
        /// fallback below.
        /// </summary>
        public static ResourceIcon ResourceFromExtension(string sExt)
        {
            RegistryKey kClass = Registry.ClassesRoot.OpenSubKey(sExt);
            if (kClass != null)
            {
                string sClassName = kClass.GetValue("") as string;

                if (!string.IsNullOrEmpty(sClassName))
                {
                    RegistryKey kName = Registry.ClassesRoot.OpenSubKey(sClassName);
                    if (kName != null)
                    {
                        RegistryKey kIcon = kName.OpenSubKey("DefaultIcon");
                        if (kIcon != null)
                        {
                            string sValue = kIcon.GetValue("") as string;
                            if (sValue != null)
                                return ResourceFromRegistryString(sValue);
                        }
                    }
                }
            }

            // Fallback that asks the shell for the icon of an empty file with this extension.
            // GetTempFileName creates a file, so it is deleted before the extension is swapped; a
            // file already present under the new name is used as is and left in place.
            using (MemoryStream ms = new MemoryStream())
            {
                string sTempFileName = Path.GetTempFileName();
                File.Delete(sTempFileName);
                sTempFileName = Path.ChangeExtension(sTempFileName, sExt);
                bool fExists = File.Exists(sTempFileName);

                if (fExists == false)
                {
                    File.Create(sTempFileName).Close();
                }

                // Save writes the associated icon in ICO layout, so CreateResource can parse it
                // once the stream is rewound.
                System.Drawing.Icon.ExtractAssociatedIcon(sTempFileName).Save(ms);

                if (fExists == false)
                {
                    File.Delete(sTempFileName);
                }

                ms.Seek(0, SeekOrigin.Begin);
                return CreateResource(ms);
            }
        }

        /// <summary>
        /// Resolves a DefaultIcon-style "path,index" value like the samples below; quotes,
        /// surrounding spaces and environment variables are removed from the path, and a missing
        /// index means 0.
        /// </summary>
        public static ResourceIcon ResourceFromRegistryString(string sString)
        {
            //7-Zip.mbr,1
            //D:\Software\7-Zip_People_5._8_p.100112\7-Zip_People_5.8_P\7z.exe,0
            //D:\Software\7-Zip_People_5._8_p.100112\7-Zip_People_5.8_P\7-zip.dll,-13
            //D:\Software\7-Zip_People_5._8_p.100112\7-Zip_People_5.8_P\7-zip.dll,13
            //C:\Program Files (x86)\WinZip\Winzip32.exe,1

            string[] alParts = sString.Split(',');
            string sFile = Environment.ExpandEnvironmentVariables(alParts[0]).Trim().Trim('\"');
            string sIndex = alParts.Length > 1 ? alParts[1] : "0";
            bool fUseName = false;
            int iIndex;
            uint uiIndex;
            // An index above int.MaxValue is parsed as uint and wrapped by the cast: "4294967283"
            // (2^32 - 13) becomes -13, the same as the resource-id form "-13".
            if (int.TryParse(sIndex, out iIndex) == false)
            {
                if (uint.TryParse(sIndex, out uiIndex) == true)
                {
                    iIndex = (int)uiIndex;
                }
                else
                {
                    // Text that parses as neither number marks the index as a group name.
                    fUseName = true;
                }
            }

            // Extraction errors come back as an empty list, so a file with no icons yields null
            // here.
            List<ResourceIcon> alResourceIcons = ExtractAllIcons(sFile);
            if (alResourceIcons == null || alResourceIcons.Count == 0)
                return null;

            // A non-negative index in range selects by position: "7z.exe,0" returns the first
            // group found.
            if (iIndex >= 0 && iIndex < alResourceIcons.Count)
                return alResourceIcons[iIndex];

            // Otherwise groups are matched by numeric id using the absolute value, so "-13" and an
            // out-of-range "13" both look for id 13, or by name when fUseName is set.
            foreach (ResourceIcon ri in alResourceIcons)
            {
                if (fUseName == true && string.Compare(ri.GroupIcon.Name, sIndex) == 0)
                    return ri;

                if (fUseName == false && ri.GroupIcon.Id == Math.Abs(iIndex))
                    return ri;
            }

            // No match falls back to the first group rather than null.
            return alResourceIcons[0];
        }

        /// <summary>
        /// Opens the file read-only and parses it as ICO; CreateResource disposes its reader, which
        /// closes this stream as well.
        /// </summary>
        public static ResourceIcon CreateResource(String sIcoPath)
        {
            using (FileStream stm = new FileStream(sIcoPath, FileMode.Open, FileAccess.Read))
                return CreateResource(stm);
        }

        /// <summary>
        /// Checks the ICO header's reserved word 0 and type 1, both little-endian; streams of 4
        /// bytes or fewer are rejected. Rewinds first and leaves the position after the fourth
        /// byte, which CreateResource resets.
        /// </summary>
        public static bool IsIconCandidate(Stream stmIcoFile)
        {
            stmIcoFile.Position = 0;
            if (stmIcoFile.Length <= 4) return false;
            return stmIcoFile.ReadByte() == 0 &&
                stmIcoFile.ReadByte() == 0 &&
                stmIcoFile.ReadByte() == 1 &&
                stmIcoFile.ReadByte() == 0;
        }

        /// <summary>
        /// Converts ICO bytes into resource form: each 16-byte ICO directory entry keeps its first
        /// 12 bytes, its image offset is dropped and a 2-byte id (1, 2, 3...) takes its place.
        /// Image data is then read in directory order straight after the directory, so ICO offsets
        /// are not followed. Example: 3 images give 6 + 3*14 = 48 bytes of group data and icon ids
        /// 1 to 3. Disposing the BinaryReader closes the caller's stream.
        /// </summary>
        public static ResourceIcon CreateResource(Stream stmIcoFile)
        {
            stmIcoFile.Position = 0;
            ResourceIcon resRet = new ResourceIcon();
            // Group id 1 with a single language entry holding the bytes, the shape _Data and
            // _GetIconIds expect.
            resRet._groupIcon = new ResourceEntry();
            resRet._groupIcon.Id = 1;
            resRet._groupIcon.ResourceTable = new ResourceTable();
            resRet._groupIcon.ResourceTable.IdEntries.Add(new ResourceEntry());
            List<uint> alIconLength = new List<uint>();
            using (BinaryReader brIcoFileReader = new BinaryReader(stmIcoFile))
            {
                int iHeaderCount;
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter bwGroupIconWriter = new BinaryWriter(ms))
                    {
                        byte[] baHeader = brIcoFileReader.ReadBytes(6);
                        bwGroupIconWriter.Write(baHeader);
                        // Image count from header bytes 4-5, little-endian.
                        iHeaderCount = baHeader[4] + (baHeader[5] << 8);
                        for (short iHeaderIndex = 0; iHeaderIndex < iHeaderCount; iHeaderIndex++)
                        {
                            bwGroupIconWriter.Write(brIcoFileReader.ReadBytes(8));
                            // The 4-byte image size at entry bytes 8-11 is kept so the second loop
                            // knows how much data to read for this entry.
                            uint iIconLength = brIcoFileReader.ReadUInt32();
                            alIconLength.Add(iIconLength);
                            bwGroupIconWriter.Write(iIconLength);
                            // Skips the ICO image offset; the group form has no offset field.
                            brIcoFileReader.ReadInt32();
                            // The 1-based id links this entry to the icon resource created for it
                            // in the loop below.
                            bwGroupIconWriter.Write((short)(iHeaderIndex + 1));
                        }
                        (resRet._groupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data = new byte[ms.Length];
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.Read((resRet._groupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data, 0, (int)ms.Length);
                    }
                }
                resRet._alIcons = new List<ResourceEntry>();

                for (uint uiHeaderIndex = 0; uiHeaderIndex < iHeaderCount; uiHeaderIndex++)
                {
                    ResourceEntry reIco = new ResourceEntry();
                    reIco.Id = uiHeaderIndex + 1;
                    reIco.ResourceTable = new ResourceTable();
                    reIco.ResourceTable.IdEntries.Add(new ResourceEntry());
                    (reIco.ResourceTable.IdEntries[0] as ResourceEntry).Data = brIcoFileReader.ReadBytes((int)alIconLength[(int)uiHeaderIndex]);
                    resRet._alIcons.Add(reIco);
                }
            }
            _StoreAvailableIconSizes(resRet);
            return resRet;
        }

        /// <summary>
        /// Create an ICO file from the group icon resource.
        /// Note: for performance reasons, borrow the data from first entry in the group with the variuos icon dimensions.
        /// Note most icon will have 6 (group) + 16 (group entries) * number_of_icons in the group bytes at the start, and that would need
        /// rebasing when using the .Data elements.
        /// </summary>
        /// <param name="sPath">Path and filename</param>
        public void CreateIcoFile(string sPath)
        {
            // A null or empty path throws ArgumentException; an existing file at sPath is
            // overwritten by File.Create.
            if (string.IsNullOrEmpty(sPath))
                throw new ArgumentException("Must specify a path", "sPath");
            using (FileStream fs = File.Create(sPath))
                CreateIcoFile(fs);
        }

        /// <summary>
        /// Create an ICO file from the group icon resource.
        /// Note: for performance reasons, borrow the data from first entry in the group with the variuos icon dimensions.
        /// Note most icon will have 6 (group) + 16 (group entries) * number_of_icons in the group bytes at the start, and that would need
        /// rebasing when using the .Data elements.
        /// </summary>
        /// <param name="stm">Stream to write the ICO file to</param>
        public void CreateIcoFile(Stream stm, bool useHeaderIconCount = false)
        {
            // Writes from the stream's current position and leaves it open, since the BinaryWriter
            // is never disposed; GetIcon relies on that to rewind and read the result.
            if (stm == null)
                throw new ArgumentNullException("stm");
            // Unless useHeaderIconCount is set, there must be at least as many image resources as
            // group entries; with it set, the number of image resources drives the loops instead.
            if (Icons.Count < _IconCount && !useHeaderIconCount)
                throw new Exception("Icon file is invalid");

            int iconCount = useHeaderIconCount ? Icons.Count : _IconCount;
            BinaryWriter bw = new BinaryWriter(stm);
            int iHeaderSection1 = 6;
            byte[] aSection1 = new byte[iHeaderSection1];

            byte[] baResourceData = (GroupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data;
            // The 6-byte header (reserved, type, count) is copied unchanged from the group data.
            Array.Copy(baResourceData, 0, aSection1, 0, iHeaderSection1);

            bw.Write(aSection1);

            // The header's count, not iconCount, sizes the directory when computing where image
            // data starts.
            int iGroupCount = aSection1[4] + (aSection1[5] << 8);

            // Entries are keyed by id minus 1, so the sorted dictionary emits them in ascending id
            // order whatever their order in the group data; a repeated id keeps only the later
            // entry.
            SortedDictionary<int, byte[]> dicHeaderSection2 = new SortedDictionary<int, byte[]>();
            int iEachIconGroupLength = 14;
            for (int i = 0; i < iconCount; i++)
            {
                byte[] aSectionX = new byte[12];

                // Each group entry is 14 bytes: 12 bytes shared with the ICO layout plus a 2-byte
                // id at offsets 12-13.
                int iStart = (iHeaderSection1 + i * iEachIconGroupLength);
                Array.Copy(baResourceData, iStart, aSectionX, 0, 12);

                int iNameIndex = baResourceData[iStart + 12] + (baResourceData[iStart + 13] << 8) - 1;
                dicHeaderSection2[iNameIndex] = aSectionX;
            }

            int iIconDiskStart = 0;

            // ICO directory entries are 16 bytes (the 12 shared bytes plus a 4-byte file offset),
            // so the first image starts at 6 + 16 * count. Example: two images of 1128 and 4264
            // bytes get offsets 38 and 1166.
            int iEachIconHeaderLength = iHeaderSection1 + 10;
            int iIconFileOffset = iHeaderSection1 + iEachIconHeaderLength * iGroupCount;
            int iLength;
            foreach (byte[] aSectionX in dicHeaderSection2.Values)
            {
                bw.Write(aSectionX);
                bw.Write(iIconFileOffset);

                // bytesInRes from entry bytes 8-11, little-endian, advances the next image's
                // offset.
                iLength = aSectionX[8] + (aSectionX[9] << 8) + (aSectionX[10] << 16) + (aSectionX[11] << 24);
                iIconFileOffset += iLength;

                iIconDiskStart += iLength;
            }
            int iFileIndex = 0;
            // Image bytes go out in Icons list order, landing at the offsets written above only
            // when that order matches ascending id.
            for (int i = 0; i < iconCount; i++)
            {
                byte[] ba = (Icons[i].ResourceTable.IdEntries[0] as ResourceEntry).Data;
                bw.Write(ba);
                iFileIndex += ba.Length;
            }
        }

        /// <summary>
        /// Writes the group and each image into the PE file at sPath through the Win32 resource
        /// update calls, returning false at the first failing call. BeginUpdateResource with false
        /// keeps the file's existing resources; the group is written under id 32512 with its code
        /// page, each image under its own Id.
        /// </summary>
        public bool AddToExe(string sPath)
        {
            IntPtr hFile = Win32Api.BeginUpdateResource(sPath, false);
            if (IntPtr.Zero == hFile)
                return false;
            if (!Win32Api.UpdateResource(hFile, (int)ResourceEntry.ResourceTypeId.Rt_groupIcon, 32512, (ushort)GroupIcon.CodePage, (GroupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data))
                return false;
            foreach (ResourceEntry ie in Icons)
            {
                if (!Win32Api.UpdateResource(hFile, (int)ResourceEntry.ResourceTypeId.Rt_icon, (int)ie.Id, (ushort)ie.CodePage, (ie.ResourceTable.IdEntries[0] as ResourceEntry).Data))
                    return false;
            }
            // Changes reach the file only when EndUpdateResource commits them, its false argument
            // meaning do not discard.
            if (!Win32Api.EndUpdateResource(hFile, false))
                return false;
            return true;
        }

        /// <summary>
        /// Required for mapping of icon resources in the main resource table
        /// </summary>
        public ResourceEntry RT_GROUP_ICON
        {
            // Returns a fresh RT_GROUP_ICON type-level entry whose only child is this group, in
            // the shape of a PE resource directory; the group entry itself is shared.
            get
            {
                ResourceEntry r = new ResourceEntry();
                r.ResourceTable = new ResourceTable();
                r.Id = (uint)ResourceEntry.ResourceTypeId.Rt_groupIcon;
                r.ResourceTable.IdEntries.Add(GroupIcon);
                return r;
            }
        }

        /// <summary>
        /// Required for mapping of icon resources in the main resource table
        /// </summary>
        public ResourceEntry RT_ICON
        {
            // Wraps all image entries under a new RT_ICON type entry; the entries are added by
            // reference, not copied.
            get
            {
                ResourceEntry r = new ResourceEntry();
                r.ResourceTable = new ResourceTable();
                r.Id = (uint)ResourceEntry.ResourceTypeId.Rt_icon;
                r.ResourceTable.IdEntries.AddRange(Icons);
                return r;
            }
        }

        public ResourceEntry GroupIcon
        {
            get { return _groupIcon; }
            set { _groupIcon = value; }
        }

        /// <summary>
        /// The live list; ReadAllIcons adds to it directly.
        /// </summary>
        public List<ResourceEntry> Icons
        {
            get { return _alIcons; }
        }

        /// <summary>
        /// Recomputed only by _StoreAvailableIconSizes, not when Icons or the group data change.
        /// </summary>
        public List<int> AvailableSizes
        {
            get { return _alSizes; }
        }

        /// <summary>
        /// Equal when both serialize to the same string, so every serialized field counts,
        /// including MacIcns and the size list.
        /// </summary>
        public bool Compare(ResourceIcon ri)
        {
            return WriteToString(ri) == WriteToString(this);
        }

        /// <summary>
        /// Deep copy through a serialize and deserialize round trip, so the copy shares no arrays
        /// or entries with this icon.
        /// </summary>
        public ResourceIcon Copy()
        {
            return CreateFromString(WriteToString(this));
        }


        /// <summary>
        /// Pairs an icon id from before ReindexIcons with the id it assigns.
        /// </summary>
        private class IndexPair
        {
            public ushort OldIndex;
            public ushort NewIndex;

            public IndexPair(ushort uwOldIndex, ushort uwNewIndex)
            {
                OldIndex = uwOldIndex;
                NewIndex = uwNewIndex;
            }
        }

        /// <summary>
        /// Class to store a single icon definition
        /// </summary>
        public class IconDef
        {
            public int Colors;
            /// <summary>
            /// Raw width byte from the group entry, so a 256-pixel image reads as 0.
            /// </summary>
            public int Dimension;
            public int Planes;
            public int BPP;
            public int BytesInRes;

            public IconDef()
            {

            }

            public IconDef(int iColors, int iDimension, int iPlanes, int iBPP, int iBytesInRes)
            {
                Colors = iColors;
                Dimension = iDimension;
                Planes = iPlanes;
                BPP = iBPP;
                BytesInRes = iBytesInRes;
            }
        }

        /// <summary>
        /// Group data: 6-byte header then 14-byte entries; the helpers below read entry i at 6 +
        /// i*14.
        /// </summary>
        private byte[] _Data
        {
            get { return (GroupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data; }
        }

        /// <summary>
        /// Entry count from the data length, e.g. 48 bytes gives (48 - 6) / 14 = 3; trailing bytes
        /// short of a full entry are ignored.
        /// </summary>
        private int _IconCount
        {
            get { return (_Data.Length - 6) / 14; }
        }

        /// <summary>
        /// Width byte at entry offset 0; 0 is turned into 256 by BuildIcon.
        /// </summary>
        private byte _Dim(int i)
        {
            return _Data[6 + i * 14];
        }

        /// <summary>
        /// Colour count at entry offset 2; offsets 1 and 3 are not read.
        /// </summary>
        private byte _Colors(int i)
        {
            return _Data[6 + i * 14 + 2];
        }

        /// <summary>
        /// Colour planes at entry offsets 4-5, little-endian.
        /// </summary>
        private short _Planes(int i)
        {
            return (short)(_Data[6 + i * 14 + 4] + _Data[6 + i * 14 + 5] * 256);
        }

        /// <summary>
        /// Bits per pixel at entry offsets 6-7, little-endian.
        /// </summary>
        private short _BPP(int i)
        {
            return (short)(_Data[6 + i * 14 + 6] + _Data[6 + i * 14 + 7] * 256);
        }

        /// <summary>
        /// Image byte size at entry offsets 8-11, little-endian.
        /// </summary>
        private int _BytesInRes(int i)
        {
            return (_Data[6 + i * 14 + 8] + _Data[6 + i * 14 + 9] * 256 + _Data[6 + i * 14 + 10] * 256 * 256 + _Data[6 + i * 14 + 11] * 256 * 256 * 256);
        }

        /// <summary>
        /// Icon resource id at entry offsets 12-13, little-endian.
        /// </summary>
        private short _ID(int i)
        {
            return (short)(_Data[6 + i * 14 + 12] + _Data[6 + i * 14 + 13] * 256);
        }

        public ResourceIcon()
        {
        }

        /// <summary>
        /// Copies the list so later changes to listIcons do not affect this icon; the group entry
        /// itself is shared.
        /// </summary>
        public ResourceIcon(ResourceEntry groupIcon, List<ResourceEntry> listIcons)
        {
            _groupIcon = groupIcon;
            _alIcons = new List<ResourceEntry>(listIcons);
            _StoreAvailableIconSizes(this);
        }

        /// <summary>
        /// Falls back in four steps: exact width and bit depth, then width alone, then the first
        /// entry wider than asked in group order, then the first entry of all; null only when the
        /// group has no entries. Width is the raw byte, so asking for 256 never matches an entry
        /// stored as 0 in the first two steps.
        /// </summary>
        public IconDef GetBestMatch(int iDimension, int iBPP)
        {
            List<IconDef> icodefs = _GetIconDefs();
            foreach (IconDef ico in icodefs)
            {
                if (ico.Dimension == iDimension && ico.BPP == iBPP)
                    return ico;
            }

            // next best match
            foreach (IconDef ico in icodefs)
            {
                if (ico.Dimension == iDimension)
                    return ico;
            }

            // no exact match for dimension, will find next larger
            foreach (IconDef ico in icodefs)
            {
                if (ico.Dimension > iDimension)
                    return ico;
            }

            //use first for now..
            foreach (IconDef ico in icodefs)
            {
                return ico;
            }

            return null;

        }

        public Bitmap GetSmallBitmap()
        {
            return GetBitmap(16);
        }

        public System.Drawing.Icon GetIcon()
        {
            return GetIcon(32);
        }

        /// <summary>
        /// Writes the whole icon as an ICO in memory and lets System.Drawing.Icon pick the image
        /// closest to the requested square size; throws when CreateIcoFile does, e.g. with fewer
        /// image resources than group entries.
        /// </summary>
        public System.Drawing.Icon GetIcon(int iDimension)
        {
            // Has to do with how .ico's work - the Icon class can't handle resource .ico's

            using (MemoryStream ms = new MemoryStream())
            {
                CreateIcoFile(ms);
                ms.Seek(0, SeekOrigin.Begin);
                return new System.Drawing.Icon(ms, new System.Drawing.Size(iDimension, iDimension));
            }
        }

        /// <summary>
        /// Builds a one-image ICO for the entry at index: a 6-byte header with count 1, the entry's
        /// first 12 group bytes, a 4-byte offset and then the image data.
        /// </summary>
        public System.Drawing.Icon BuildIcon(int index)
        {
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream()))
            {
                // icon header

                // idReserved (always 0)
                bw.Write((UInt16)0);

                // idType (1 for ico)
                bw.Write((UInt16)1);

                // idCount (1 icons)
                bw.Write((UInt16)1);

                // add our icon entry
                byte[] baGroupData = (GroupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data;
                // The header just written is 6 bytes, the same as the group data header, so
                // iEntryStart indexes the group data directly.
                int iHeaderSize = (int)bw.BaseStream.Position;
                int iEntrySize = 14;

                int iEntryStart = iHeaderSize + (index * iEntrySize);

                // write group information for this icon except for iImageOffset (point it to the proper place at the end)
                bw.Write(baGroupData, iEntryStart, (iEntrySize - 2));

                // The offset points just past itself: 6 + 12 + 4 = 22, where the image data is
                // written next.
                bw.Write((int)(bw.BaseStream.Position + 4));

                // write our icon data
                bw.Write((Icons[index].ResourceTable.IdEntries[0] as ResourceEntry).Data);

                bw.Flush();

                bw.BaseStream.Position = 0;
                // A width byte of 0 is requested as 256 pixels.
                int iDimen = (_Dim(index) == 0 ? 256 : _Dim(index));

                return new System.Drawing.Icon(bw.BaseStream, iDimen, iDimen);
            }
        }

        public Bitmap GetBitmap()
        {
            return GetBitmap(32);
        }

        /// <summary>
        /// Any failure, such as bad data or too few images, yields a blank bitmap of the requested
        /// size instead of an exception.
        /// </summary>
        public Bitmap GetBitmap(int iDimension)
        {
            try
            {
                return GetIcon(iDimension).ToBitmap();
            }
            catch (Exception)
            {
                return new Bitmap(iDimension, iDimension);
            }
        }






        /// <summary>
        /// Chooses by content: a PE image gives all its group icons, ICO bytes give one icon, and
        /// anything else falls back to the shell icon for the file name's extension. Any exception
        /// is traced and returns an empty list, never null.
        /// </summary>
        public static List<ResourceIcon> ExtractAllIcons(Stream stm, string sFilename)
        {
            try
            {
                if (PE.PE.IsPE(stm))
                {
                    return ReadAllIcons(new PE.PE(stm, false, null, true, true, true, null,null));
                }
                else
                {
                    if (IsIconCandidate(stm))
                    {
                        // Data that looks like ICO but fails to parse drops through to the
                        // extension fallback.
                        try
                        {
                            List<ResourceIcon> alResourceIcons = new List<ResourceIcon>();
                            ResourceIcon ri = CreateResource(stm);
                            if (ri != null)
                                alResourceIcons.Add(ri);
                            return alResourceIcons;
                        }
                        catch
                        {
                        }
                    }

                    List<ResourceIcon> alResourceIconsError = new List<ResourceIcon>();
                    ResourceIcon riRes = ResourceFromExtension(Path.GetExtension(sFilename));
                    if (riRes != null)
                        alResourceIconsError.Add(riRes);
                    return alResourceIconsError;
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("There was an exception extracting icons from the following file: " + sFilename);
                return new List<ResourceIcon>();
            }
        }

        /// <summary>
        /// Returns an empty list when the file does not exist or cannot be read; the stream is
        /// closed after extraction.
        /// </summary>
        public static List<ResourceIcon> ExtractAllIcons(string sPath)
        {
            try
            {
                if (LongFile.FileExists(sPath))
                {
                    using (Stream fs = LongFile.OpenRead(sPath))
                        return ExtractAllIcons(fs, sPath);
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("There was an exception extracting icons from the following file: " + sPath);
            }
            return new List<ResourceIcon>();
        }

        /// <summary>
        /// Finds the RT_ICON and RT_GROUP_ICON type directories (the last match wins if a type
        /// repeats) and builds one ResourceIcon per group, named groups first, then numbered ones.
        /// Each group takes every image whose id its data lists, in the order the RT_ICON directory
        /// holds them. Without both directories the result is empty.
        /// </summary>
        public static List<ResourceIcon> ReadAllIcons(PE.PE pe)
        {
            List<ResourceIcon> ar = new List<ResourceIcon>();

            if (pe != null && pe.ResourceTable != null)
            {
                ResourceEntry reGroup = null;
                ResourceEntry reIcons = null;
                foreach (ResourceEntry re in pe.ResourceTable.IdEntries)
                {
                    if (re.Id == (uint)ResourceEntry.ResourceTypeId.Rt_icon)
                        reIcons = re;
                    else if (re.Id == (uint)ResourceEntry.ResourceTypeId.Rt_groupIcon)
                        reGroup = re;
                }

                // Check name entries first, per Windows and Resource Hacker loading somewhat different icons when both ID and Name exist
                if (reGroup != null && reIcons != null)
                {
                    foreach (ResourceEntry re in reGroup.ResourceTable.NameEntries)
                    {
                        ResourceIcon ri = new ResourceIcon();
                        ri.GroupIcon = re;

                        // Ids come from the group's first language entry; images are matched only
                        // among RT_ICON id entries, not named ones.
                        List<uint> alIds = _GetIconIds(re);
                        foreach (ResourceEntry reIcon in reIcons.ResourceTable.IdEntries)
                        {
                            if (alIds.Contains(reIcon.Id))
                                ri.Icons.Add(reIcon);
                        }
                        _StoreAvailableIconSizes(ri);
                        ar.Add(ri);
                    }
                    foreach (ResourceEntry re in reGroup.ResourceTable.IdEntries)
                    {
                        ResourceIcon ri = new ResourceIcon();
                        ri.GroupIcon = re;

                        List<uint> alIds = _GetIconIds(re);
                        foreach (ResourceEntry reIcon in reIcons.ResourceTable.IdEntries)
                        {
                            if (alIds.Contains(reIcon.Id))
                                ri.Icons.Add(reIcon);
                        }
                        _StoreAvailableIconSizes(ri);
                        ar.Add(ri);
                    }
                }
            }
            return ar;
        }

        private List<IconDef> _GetIconDefs()
        {
            List<IconDef> ar = new List<IconDef>(_IconCount);
            for (int i = 0; i < _IconCount; i++)
            {
                ar.Add(new IconDef(_Colors(i), _Dim(i), _Planes(i), _BPP(i), _BytesInRes(i)));
            }
            return ar;
        }

        /// <summary>
        /// Reads the 2-byte id at offset 12 of each 14-byte entry, so the first sits at 6 + 12 =
        /// 18. The bound keeps both bytes in range: 48 bytes of data give i = 18, 32, 46 and three
        /// ids.
        /// </summary>
        private static List<uint> _GetIconIds(ResourceEntry groupEntry)
        {
            byte[] aBytes = (groupEntry.ResourceTable.IdEntries[0] as ResourceEntry).Data;
            int iIconCount = (aBytes.Length - 6) / 14;
            List<uint> aIds = new List<uint>(iIconCount);
            for (int i = 18; i < aBytes.Length - 1; i += 14)
            {
                aIds.Add(aBytes[i] + aBytes[i + 1] * 256u);
            }
            return aIds;

        }

        /// <summary>
        /// Rebuilds the size list as distinct raw widths in group order; e.g. widths 16, 32, 16, 48
        /// give 16, 32, 48.
        /// </summary>
        private static void _StoreAvailableIconSizes(ResourceIcon res)
        {
            // store the available sizes to present to the
            // user as choices.
            if (res._alSizes == null) res._alSizes = new List<int>();
            res._alSizes.Clear();
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<IconDef> ar = res._GetIconDefs();

            foreach (IconDef iDef in ar)
            {
                if (!map.ContainsKey(iDef.Dimension))
                {
                    map.Add(iDef.Dimension, 0);
                    res._alSizes.Add(iDef.Dimension);
                }
            }
        }

        /// <summary>
        /// Numbers groups 1, 2, 3... and every image across all groups from one shared counter,
        /// rewriting ids both in each group's data and on the image entries. Example: two groups of
        /// two images each become groups 1 and 2 with image ids 1, 2 and 3, 4. The ushort counters
        /// wrap to 0 after 65535.
        /// </summary>
        public static void ReindexIcons(List<ResourceIcon> alResourceIcons)
        {
            // This function is required because IDs will be assigned independently for
            // each ResourceIcon.  This can happen in the rare instance where files have
            // .ico entries with numbers in the thousands.  
            // Typically files will use IDs of 1, 2, 3, etc, but some use the DEC (from
            // the Icon List option) value of the icon which may be something like 2,337.
            // If 2 .ico files in the list have this problem, ResourceHacker will create
            // 2 identical entries in the table with the same ID and this will crash
            // Windows Explorer.
            ushort iCounter = 1;
            ushort iGroupCounter = 1;
            foreach (ResourceIcon ri in alResourceIcons)
            {
                ri.GroupIcon.Id = iGroupCounter++;
                List<IndexPair> arIconDefs = new List<IndexPair>();
                // The group bytes are changed in place, so any other holder of the same array sees
                // the new ids too.
                byte[] aBytes = (ri.GroupIcon.ResourceTable.IdEntries[0] as ResourceEntry).Data;
                for (int i = 18; i < aBytes.Length - 1; i += 14)
                {
                    ushort uwOldIndex = (ushort)(aBytes[i] + aBytes[i + 1] * 256);
                    ushort uwNewIndex = iCounter++;
                    arIconDefs.Add(new IndexPair(uwOldIndex, uwNewIndex));
                    // Stored little-endian: low byte, then high byte.
                    aBytes[i] = (byte)(uwNewIndex % 256);
                    aBytes[i + 1] = (byte)(uwNewIndex >> 8);
                }
                // IDs need to be reassigned so that multiple files won't have ID numbers
                // overlap.
                foreach (ResourceEntry reIcon in ri.Icons)
                {
                    // Only the first pair with a matching old id applies, so if a group lists the
                    // same old id twice, its images all take the first new id.
                    foreach (IndexPair ip in arIconDefs)
                    {
                        if (reIcon.Id == ip.OldIndex)
                        {
                            reIcon.Id = ip.NewIndex;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null gives null; otherwise Util.StringToBlob turns the text back into bytes for
        /// CreateFromBinary.
        /// </summary>
        public static ResourceIcon CreateFromString(string sData)
        {
            if (sData == null)
                return null;
            return CreateFromBinary(Util.StringToBlob(sData));
        }

        /// <summary>
        /// Null or empty bytes give null. Deserialization goes through
        /// ResourceIconDeserializationBinder, which decides which types the stream may name, and
        /// the size list is rebuilt from the group data afterwards.
        /// </summary>
        public static ResourceIcon CreateFromBinary(byte[] aData)
        {
            if (aData == null || aData.Length == 0)
                return null;
            using (MemoryStream ms = new MemoryStream(aData))
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new ResourceIconDeserializationBinder();
                ResourceIcon ri = bf.Deserialize(ms) as ResourceIcon;
                _StoreAvailableIconSizes(ri);
                return ri;
            }
        }

        /// <summary>
        /// Null gives an empty string; otherwise the BinaryFormatter bytes are turned into text by
        /// Util.BlobToString.
        /// </summary>
        public static string WriteToString(ResourceIcon resourceIcon)
        {
            if (resourceIcon == null)
                return string.Empty;
            return Util.BlobToString(WriteToBinary(resourceIcon));
        }

        /// <summary>
        /// Null gives an empty array, which CreateFromBinary maps back to null.
        /// </summary>
        public static byte[] WriteToBinary(ResourceIcon resourceIcon)
        {
            if (resourceIcon == null)
                return new byte[] { };
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, resourceIcon);
                ms.Seek(0, SeekOrigin.Begin);
                byte[] aBytes = new byte[ms.Length];
                ms.Read(aBytes, 0, (int)ms.Length);
                return aBytes;
            }
        }

        /// <summary>
        /// Resolves type names in icon data: the three icon classes and List&lt;ResourceEntry&gt;
        /// match by name suffix whatever assembly or namespace the stream records, and any other
        /// name must resolve to a type IsPermittedType accepts, or deserialization fails with
        /// SerializationException.
        /// </summary>
        private sealed class ResourceIconDeserializationBinder : SerializationBinder
        {
            public override Type BindToType(string sAssemblyName, string sTypeName)
            {
                if (sTypeName.EndsWith(".ResourceIcon"))
                    return typeof(ResourceIcon);

                if (sTypeName.EndsWith(".ResourceEntry"))
                    return typeof(ResourceEntry);

                if (sTypeName.EndsWith(".ResourceTable"))
                    return typeof(ResourceTable);

                if (sTypeName.StartsWith("System.Collections.Generic.List") && sTypeName.Contains("ResourceEntry"))
                    return typeof(List<ResourceEntry>);

                // Tries the assembly-qualified name first, then the bare name.
                Type aType = Type.GetType(string.Format("{0}, {1}", sTypeName, sAssemblyName)) ?? Type.GetType(sTypeName);

                if (aType == null || !IsPermittedType(aType))
                    throw new SerializationException("Unexpected type in icon data: " + sTypeName);

                return aType;
            }

            /// <summary>
            /// Accepts primitives, enums, string, decimal, DateTime, TimeSpan, Guid, arrays of
            /// accepted types, List&lt;&gt; and Nullable&lt;&gt; of accepted arguments, ArrayList,
            /// and types from the assemblies holding ResourceIcon and ResourceEntry. Example: int[]
            /// passes via its element type, while Dictionary&lt;string,int&gt; has accepted
            /// arguments but is neither List&lt;&gt; nor Nullable&lt;&gt; nor from those
            /// assemblies, so it is refused.
            /// </summary>
            private static bool IsPermittedType(Type t)
            {
                if (t.IsArray)
                    return IsPermittedType(t.GetElementType());

                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) ||
                    t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid))
                    return true;

                if (t.IsGenericType)
                {
                    if (!t.GetGenericArguments().All(IsPermittedType))
                        return false;
                    t = t.GetGenericTypeDefinition();
                    if (t == typeof(List<>) || t == typeof(Nullable<>))
                        return true;
                }

                if (t == typeof(System.Collections.ArrayList))
                    return true;

                return t.Assembly == typeof(ResourceIcon).Assembly || t.Assembly == typeof(ResourceEntry).Assembly;
            }
        }

    }
}
