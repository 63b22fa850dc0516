/*
 * Reads a PE export directory into an ordered list of exports that callers can look up by name,
 * remove from or enumerate. The reading constructor takes the header fields in on-disk order, then
 * seeks through the PE object to the function address table, the name pointer table and the
 * ordinal table. Names are joined to function slots through the ordinal table. Addresses that fall
 * inside the directory's own range are read as forwarder strings.
 */
using System;

namespace PelvaZa.Core.Images.PE
{
    public class DllExports : System.Collections.Generic.IEnumerable<DllExport>
    {
        public System.UInt32 ExportFlags;
        public System.UInt32 Timestamp;
        public System.UInt16 MajorVersion;
        public System.UInt16 MinorVersion;
        public string Name;
        public System.UInt32 OrdinalBase;

        System.Collections.Generic.List<DllExport> _exports;
        private PE _pe;
        public DllExports(PE pe)
        {
            _pe = pe;
            _exports = new System.Collections.Generic.List<DllExport>();
        }

        /// <summary>
        /// Expects the reader to sit at the start of the export directory. The fields are read in
        /// their fixed layout, so reordering any read shifts every later value.
        /// </summary>
        public DllExports(PE pe, PEDataDirectoryEntry entry, System.IO.BinaryReader reader)
            : this(pe)
        {
            this.ExportFlags = reader.ReadUInt32();
            this.Timestamp = reader.ReadUInt32();
            this.MajorVersion = reader.ReadUInt16();
            this.MinorVersion = reader.ReadUInt16();
            uint nNameRVA = reader.ReadUInt32();
            this.Name = _pe.ReadASCIIAtRva(nNameRVA, reader);
            this.OrdinalBase = reader.ReadUInt32();
            uint nFunctions = reader.ReadUInt32();
            uint nNames = reader.ReadUInt32();
            uint nFunctionsPtr = reader.ReadUInt32();
            uint nNamesPtr = reader.ReadUInt32();
            uint nOrdinalsPtr = reader.ReadUInt32();
            long streamLength = reader.BaseStream.Length;
            // Each function entry takes 4 bytes, and each name takes a 4-byte pointer plus a
            // 2-byte ordinal. Counts whose tables could not fit in the stream are rejected before
            // the loops run. Multiplying as long keeps a count like 0x40000000 * 6 from wrapping
            // around in uint.
            if ((long)nFunctions * 4 > streamLength || (long)nNames * 6 > streamLength)
                throw new BadImageFormatException("Export directory counts exceed the image size.");
            System.Collections.Generic.List<uint> functions = new System.Collections.Generic.List<uint>();
            System.Collections.Generic.List<string> forwarders = new System.Collections.Generic.List<string>();
            pe.ReadAtRVA(nFunctionsPtr, reader);
            for (uint i = 0; i < nFunctions; i++)
            {
                uint function = reader.ReadUInt32();
                functions.Add(function);

                // An address inside the export directory's range points to a forwarder string, not
                // to code. A null is stored for ordinary exports so the forwarders list stays
                // index-aligned with functions.
                if (entry.ContainsRva(function))
                    forwarders.Add(pe.ReadASCIIAtRva(function, reader));
                else
                    forwarders.Add(null);
            }

            System.Collections.Generic.List<uint> namelist =
                new System.Collections.Generic.List<uint>();
            System.Collections.Generic.List<ushort> ordinallist =
                new System.Collections.Generic.List<ushort>();
            pe.ReadAtRVA(nNamesPtr, reader);
            for (uint i = 0; i < nNames; i++)
            {
                namelist.Add(reader.ReadUInt32());
            }
            pe.ReadAtRVA(nOrdinalsPtr, reader);
            for (uint i = 0; i < nNames; i++)
            {
                ordinallist.Add(reader.ReadUInt16());
            }

            // Ordinal table values are zero-based indices into the function table, not biased by
            // OrdinalBase. If an index repeats, the later name overwrites the earlier one.
            System.Collections.Generic.Dictionary<ushort, string> ordtoname =
                new System.Collections.Generic.Dictionary<ushort, string>();
            for (int i = 0; i < namelist.Count; i++)
            {
                uint rva = namelist[i];
                ordtoname[ordinallist[i]] =
                    pe.ReadASCIIAtRva(rva, reader);
            }

            for (uint i = 0; i < nFunctions; i++)
            {
                Section s = null;
                uint offset = 0;
                // Forwarders are given address 0 so that no section lookup is done. A slot whose
                // address is already zero also keeps a null section and offset 0.
                uint rva = forwarders[(int)i] != null ? 0 : functions[(int)i];
                if (rva != 0)
                {
                    s = pe.Sections.FindSectionForRva(rva);
                    if (s == null)
                        throw new BadImageFormatException("Export RVA does not lie in any section.");
                    // The offset is relative to the section start, so address 0x2010 in a section
                    // at 0x2000 gives 0x10.
                    offset = rva - s.RVA;
                }
                string exportName = null;
                if (ordtoname.ContainsKey((ushort)i))
                {
                    exportName = ordtoname[(ushort)i];
                }
                // The public ordinal is OrdinalBase plus the slot index, cut to 16 bits; with base
                // 1, slot 3 becomes ordinal 4.
                DllExport export = new DllExport((ushort)(OrdinalBase + i),
                    exportName,
                    forwarders[(int)i] != null, forwarders[(int)i],
                    s, offset);
                this.Add(export);

            }
        }
        public void Add(DllExport export)
        {
            _exports.Add(export);
        }

        /// <summary>
        /// A case-insensitive linear scan that returns the first match in table order, or null if
        /// no name matches.
        /// </summary>
        public DllExport LookupExport(string sName)
        {
            foreach (DllExport e in _exports)
            {
                // Exports without a name are skipped; assumes sName is not null.
                if (e.Name != null && e.Name.ToLower() == sName.ToLower())
                {
                    return e;
                }
            }
            return null;
        }
        /// <summary>
        /// Removes only the first entry equal to the argument and does nothing if it is absent.
        /// </summary>
        public void RemoveExport(DllExport export)
        {
            int i = _exports.IndexOf(export);
            if (i >= 0)
                _exports.RemoveAt(i);
        }

        #region IEnumerable<DllExport> Members

        /// <summary>
        /// Yields exports in stored order. Adding or removing exports during enumeration makes the
        /// List enumerator throw.
        /// </summary>
        public System.Collections.Generic.IEnumerator<DllExport> GetEnumerator()
        {
            return _exports.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _exports.GetEnumerator();
        }

        #endregion
    }
}
