/*
 * Reads and writes the CLR vtable fixup table: each 8 byte header holds an RVA, a slot count and a
 * type flag, and the slots at that RVA hold method tokens. VTableFixups reads the headers in
 * sequence, and each VTableFixup follows its RVA to build one VTableFixupEntry per slot, resolving
 * each token to a Method. On write, each fixup emits its header into a given section and then
 * rewrites its slots at its stored offset in its own target section, so each entry records the
 * offset that VirtualAddress later turns into an address for relocation.
 */
namespace PelvaZa.Core.Metadata {

    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using PelvaZa.Core.Images.PE;

    public class VTableFixup {

        protected VTableFixups _fixups;
        private PelvaZa.Core.Images.PE.Section _section;
        private uint _ulOffset;
        protected VTableFixupTypes _vtfixuptype;
        protected VTableFixupEntries _entries;

        public VTableFixups VTableFixups {
            get { return _fixups; }
            set { _fixups=value; }
        }

        public PelvaZa.Core.Images.PE.Section TargetSection {
            get { return _section; }
            set { _section=value; }
        }

        public uint Offset {
            get { return _ulOffset; }
            set { _ulOffset=value; }
        }

        public VTableFixupTypes VTableFixupType {
            get { return _vtfixuptype; }
        }

        public VTableFixupEntries VTableFixupEntries {
            get { return _entries; }
        }

        /// <summary>
        /// Reads one header and then its slots, leaving the reader just after the header so the
        /// next header can be read in turn.
        /// </summary>
        public VTableFixup(VTableFixups fixups, 
            PelvaZa.Core.Images.PE.PE pe, BinaryReader reader,
            Assembly asm) {

            _fixups = fixups;
            _entries = new VTableFixupEntries (this);

            uint ulRVA = reader.ReadUInt32();
            TargetSection = pe.Sections.FindSectionForRva (ulRVA);
            // The slot position is kept as a section plus an offset, e.g. RVA 0x4010 in a section
            // at RVA 0x4000 gives offset 0x10, so it can be written back to the same place.
            Offset = ulRVA - TargetSection.RVA;

            ushort ushCnt = reader.ReadUInt16();
            _vtfixuptype = (VTableFixupTypes)reader.ReadUInt16();

            // Saves the position after the header, because ReadAtRVA moves the reader to the
            // slots; the position is restored at the end.
            long lCurPos = reader.BaseStream.Position;
            pe.ReadAtRVA (ulRVA, reader);

            for (ushort ushFixup = 0; ushFixup<ushCnt; ushFixup++) {
                ulong ulMethodTok;

                // Slots are 4 bytes when VTable32Bit is set and 8 bytes otherwise; only the low 32
                // bits are kept as the token.
                if ((_vtfixuptype & VTableFixupTypes.VTable32Bit) != 0) 
                    ulMethodTok = reader.ReadUInt32();
                else
                    ulMethodTok = reader.ReadUInt64();

                uint tok = (uint)ulMethodTok;

                Token mdtok = new Token (tok);
                // Every slot must hold a Method token that names an existing method, otherwise the
                // assembly is rejected.
                if (mdtok.Table!=MetadataTables.Method)
                    throw new InvalidAssemblyException (
                        MessageTable.Messages.InvalidVTableFixups);
                
                Method m = asm.TypeDefs.LookupMethod (mdtok.Rid);
                if (m==null)
                    throw new InvalidAssemblyException (
                        MessageTable.Messages.InvalidVTableFixups);
                VTableFixupEntry entry = new VTableFixupEntry (_entries, m);
                _entries.Add (entry);
                
                // SourceRva is the slot's address as read: slot 2 of an 8 byte table at 0x2000 is
                // at 0x2010.
                if ((_vtfixuptype & VTableFixupTypes.VTable32Bit) != 0)
                    entry.SourceRva = (uint)(ulRVA + (4 * ushFixup));
                else
                    entry.SourceRva = (uint)(ulRVA + (8 * ushFixup));
            }

            reader.BaseStream.Seek (lCurPos, SeekOrigin.Begin);
        }
        
        public void WriteHeader (PelvaZa.Core.Images.PE.Section sect) {
            
            // The header's RVA field is produced by InsertVirtualAddress from the target section
            // and offset, followed by the count and flags, matching the 8 byte layout that is
            // read.
            sect.InsertVirtualAddress (_section, _ulOffset, 0, false, 0);
            sect.Writer.Write ( (ushort)_entries.Count);
            sect.Writer.Write ( (ushort)_vtfixuptype);
        }

        /// <summary>
        /// Overwrites the slots in the target section starting at the stored offset, writing each
        /// method's current Rid as a token; each entry's Offset is set to its slot's position so
        /// that VirtualAddress points at it.
        /// </summary>
        public void WriteContents() {
            _section.Writer.BaseStream.Seek (_ulOffset, SeekOrigin.Begin);
            foreach (VTableFixupEntry entry in _entries) {
                entry.Offset = (uint)(_section.Writer.BaseStream.Position);
                Method m = entry.Method;
                uint tok = Token.ToUInt32(MetadataTables.Method, m.Rid);
                // The slot width follows the same flag used when reading: 8 bytes with the token
                // zero-extended when VTable32Bit is clear.
                if ((_vtfixuptype & VTableFixupTypes.VTable32Bit) == 0)
                    _section.Writer.Write ( (ulong)tok);
                else
                    _section.Writer.Write (tok);
            }
        }
    }

    public class VTableFixupEntries : IEnumerable {

        protected VTableFixup _fixup;
        protected ArrayList _aFixupEntries;

        public VTableFixup VTableFixup {
            get { return _fixup; }
        }

        public int Count {
            get { return _aFixupEntries.Count; }
        }

        public VTableFixupEntries (VTableFixup fixup) {
            _fixup = fixup;
            _aFixupEntries = new ArrayList();
        }

        public void Add(VTableFixupEntry entry) {
            _aFixupEntries.Add (entry);
        }

        public IEnumerator  GetEnumerator() {
            return _aFixupEntries.GetEnumerator();
        }

    }

    public class VTableFixupEntry : PelvaZa.Core.Images.PE.IRelocTarget {

        protected VTableFixupEntries _entries;
        private Method _m;
        private uint _ulSourceRva;
        private uint _ulOffset;

        public Method Method {
            get { return _m; }
        }

        public uint SourceRva {
            get { return _ulSourceRva; }
            set { _ulSourceRva=value; }
        }

        public uint Offset {
            get { return _ulOffset; }
            set { _ulOffset = value; }
        }

        public VTableFixupEntry (VTableFixupEntries entries, Method m) {
            _entries = entries;
            _m = m;
        }

        ///  Resolves to the physical address of this method for relocation
        ///  fixups.
        public uint VirtualAddress {
            // ImageBase plus the target section's RVA plus the slot offset; it uses the Offset set
            // by WriteContents.
            get { return _entries.VTableFixup.VTableFixups.Assembly.ClrHeader.PortableExecutable.ImageBase
                    + _entries.VTableFixup.TargetSection.RVA
                    + _ulOffset; }
        }
    }

    public class VTableFixups : IEnumerable<VTableFixup>{

        protected List<VTableFixup> _aVTableFixup;
        protected Assembly _asm;
        protected uint _ulSaveRva;
        
        public Assembly Assembly { get { return _asm; } }
        public uint SaveRva { get { return _ulSaveRva; } set { _ulSaveRva = value; } }

        public VTableFixups (Assembly asm) {
            _asm = asm;
            _aVTableFixup = new List<VTableFixup>();
        }

        public VTableFixups(PelvaZa.Core.Images.PE.PE pe, BinaryReader reader,
            Assembly asm, uint ulSize) : this (asm)  {
            // Each header is 8 bytes, so a 24 byte directory holds 3 fixups.
            uint ulEntries = ulSize / 8;
            for (uint ulEntryIdx=0; ulEntryIdx<ulEntries; ulEntryIdx++) {
                VTableFixup fixup = new VTableFixup (this, pe, reader, asm);
                _aVTableFixup.Add (fixup);
            }
        }

        public IEnumerator<VTableFixup> GetEnumerator() {
            return _aVTableFixup.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return _aVTableFixup.GetEnumerator();
        }

        public void Add(VTableFixup fixup) {
            fixup.VTableFixups = this;
            _aVTableFixup.Add (fixup);
        }

        /// <summary>
        /// Writes each fixup's header to sect and then fills that fixup's slots in its target
        /// section; the size reported is sect's stream position after the loop.
        /// </summary>
        public void Write(out uint ulVTableFixupSize, PelvaZa.Core.Images.PE.Section sect) {
            foreach (VTableFixup fixup in _aVTableFixup) {
                fixup.WriteHeader (sect);
                fixup.WriteContents();
            }
            ulVTableFixupSize = (uint)sect.Writer.BaseStream.Position;
        }

    }
}
