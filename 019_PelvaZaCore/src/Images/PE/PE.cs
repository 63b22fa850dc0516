using System;
using System.IO;
using System.Text;

namespace PelvaZa.Core.Images.PE
{
    /// <summary>
    /// Receives progress while an image's metadata is loaded.
    /// </summary>
    public delegate void PEStatusDelegate(object item, uint ulQuantum);

    /// <summary>
    /// A portable executable image read from a stream with managed code: the DOS and NT headers,
    /// the data directories and the section table, and, when parseLinkerData is set, the resource
    /// directory and the export table. The metadata tables of managed images are not read here.
    /// </summary>
    public class PE : IDisposable
    {
        public enum MachineTypeValue : ushort
        {
            Unknown = 0,
            Intel386 = 0x014C,
            x86 = Intel386,
            AMD64 = 0x8664,
            x64 = AMD64,
            ARMv8_A64 = 0xAA64,
            ARM64 = ARMv8_A64
        }

        /// <summary>
        /// DOS header, PE signature and file header: no PE image is smaller.
        /// </summary>
        public const int MinSize = 0x40 + 4 + 20;

        private string _sFileName;
        private MachineTypeValue _machine;
        private uint _ulSizeOfHeaders;
        private PEDataDirectoryEntry[] _aDirectories = new PEDataDirectoryEntry[0];
        private SectionList _sections = new SectionList();
        private ResourceTable _resources;
        private DllExports _exports;

        public Stream BaseStream { get; set; }
        public string FileName { get { return _sFileName; } }
        public MachineTypeValue MachineType { get { return _machine; } }
        public bool IsX64 { get { return _machine == MachineTypeValue.AMD64; } }
        public SectionList Sections { get { return _sections; } }
        /// <summary>
        /// Null when the image has no resource directory or parseLinkerData was not set.
        /// </summary>
        public ResourceTable ResourceTable { get { return _resources; } }
        public DllExports Exports { get { return _exports; } }

        /// <summary>
        /// Size of the image as the linker laid it out: headers and the raw data of every section.
        /// Anything after it in the file was appended.
        /// </summary>
        public uint RawSizeOfPE
        {
            get
            {
                uint ulEnd = _ulSizeOfHeaders;
                foreach (Section s in _sections)
                    ulEnd = Math.Max(ulEnd, s.Header.PointerToRawData + s.Header.SizeOfRawData);
                return ulEnd;
            }
        }

        public PE(Stream stm, bool isFileNameOfCurrentModule, string sFileName, bool skipMetadataParsing,
            bool parseLinkerData = true, bool throwExceptions = true, object asmlist = null, PEStatusDelegate status = null)
        {
            BaseStream = stm;
            _sFileName = sFileName;
            try
            {
                BinaryReader reader = new BinaryReader(stm, Encoding.ASCII, true);
                _ReadHeaders(reader);
                if (parseLinkerData)
                {
                    PEDataDirectoryEntry res = GetDataDirectoryEntry(PEDataDirectoryEntry.StandardHeaders.Resource);
                    if (res != null)
                        _resources = new ResourceTable(this, reader, RVAtoFP(res.VirtualAddress), 0, 0);
                    PEDataDirectoryEntry exp = GetDataDirectoryEntry(PEDataDirectoryEntry.StandardHeaders.Export);
                    if (exp != null)
                    {
                        ReadAtRVA(exp.VirtualAddress, reader);
                        _exports = new DllExports(this, exp, reader);
                    }
                }
            }
            catch (Exception)
            {
                // Without throwExceptions, a damaged image keeps what was read before the fault.
                if (throwExceptions)
                    throw;
            }
        }

        private void _ReadHeaders(BinaryReader reader)
        {
            Stream stm = reader.BaseStream;
            stm.Position = 0;
            if (reader.ReadUInt16() != 0x5A4D)
                throw new BadImageFormatException("The image has no MZ header.");
            stm.Position = 0x3C;
            stm.Position = reader.ReadUInt32();
            if (reader.ReadUInt32() != 0x4550)
                throw new BadImageFormatException("The image has no PE signature.");

            // File header.
            _machine = (MachineTypeValue)reader.ReadUInt16();
            ushort nSections = reader.ReadUInt16();
            stm.Seek(12, SeekOrigin.Current);
            ushort cbOptional = reader.ReadUInt16();
            reader.ReadUInt16();

            // Optional header: PE32+ has an 8-byte image base and no BaseOfData, so the data
            // directory count sits 16 bytes further on.
            long lOptional = stm.Position;
            bool fPlus = reader.ReadUInt16() == 0x20B;
            stm.Position = lOptional + 60;
            _ulSizeOfHeaders = reader.ReadUInt32();
            stm.Position = lOptional + (fPlus ? 108 : 92);
            uint nDirectories = Math.Min(reader.ReadUInt32(), 16u);
            _aDirectories = new PEDataDirectoryEntry[nDirectories];
            for (int i = 0; i < nDirectories; i++)
                _aDirectories[i] = new PEDataDirectoryEntry(reader);

            stm.Position = lOptional + cbOptional;
            for (int i = 0; i < nSections; i++)
                _sections.Add(new Section(new SectionHeader(reader)));
        }

        /// <summary>
        /// Returns null when the directory is absent or empty.
        /// </summary>
        public PEDataDirectoryEntry GetDataDirectoryEntry(PEDataDirectoryEntry.StandardHeaders header)
        {
            int i = (int)header;
            if (i >= _aDirectories.Length || _aDirectories[i].VirtualAddress == 0)
                return null;
            return _aDirectories[i];
        }

        /// <summary>
        /// File position of an RVA; RVAs inside the headers map to themselves.
        /// </summary>
        public long RVAtoFP(uint rva)
        {
            Section s = _sections.FindSectionForRva(rva);
            if (s != null)
                return (long)rva - s.RVA + s.Header.PointerToRawData;
            if (rva < _ulSizeOfHeaders)
                return rva;
            throw new BadImageFormatException(string.Format("RVA 0x{0:X} lies in no section.", rva));
        }

        public void ReadAtRVA(uint rva, BinaryReader reader)
        {
            reader.BaseStream.Position = RVAtoFP(rva);
        }

        /// <summary>
        /// Reads the zero-terminated ASCII string at the RVA and leaves the reader where it was.
        /// </summary>
        public string ReadASCIIAtRva(uint rva, BinaryReader reader)
        {
            long lPos = reader.BaseStream.Position;
            ReadAtRVA(rva, reader);
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = reader.BaseStream.ReadByte()) > 0)
                sb.Append((char)b);
            reader.BaseStream.Position = lPos;
            return sb.ToString();
        }

        /// <summary>
        /// Checks for the MZ header and the PE signature it points at, reading from the start of
        /// the stream; the stream position is left as it was.
        /// </summary>
        public static bool IsPE(Stream stm)
        {
            long lPos = stm.Position;
            try
            {
                if (stm.Length < MinSize)
                    return false;
                BinaryReader reader = new BinaryReader(stm, Encoding.ASCII, true);
                stm.Position = 0;
                if (reader.ReadUInt16() != 0x5A4D)
                    return false;
                stm.Position = 0x3C;
                long lSignature = reader.ReadUInt32();
                if (lSignature + 4 > stm.Length)
                    return false;
                stm.Position = lSignature;
                return reader.ReadUInt32() == 0x4550;
            }
            finally
            {
                stm.Position = lPos;
            }
        }

        /// <summary>
        /// Closes BaseStream; set it to null first to keep the stream open.
        /// </summary>
        public void Dispose()
        {
            if (BaseStream != null)
            {
                BaseStream.Dispose();
                BaseStream = null;
            }
        }
    }
}
