/*
 * Holds one entry of a PE export table: its ordinal, an optional name, a forward flag and
 * forwarder string, and the section and offset the export refers to. All of it is set by the
 * constructor; Name, Ordinal, IsForwarded and Forward can change afterwards, while TargetSection
 * and TargetOffset stay read-only. It takes part in relocation through IRelocSource.
 */
using System;
using System.IO.Compression;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Core.Images.PE
{
    public class DllExport : IRelocSource
    {
        public string Name;
        public bool IsForwarded;
        private string _sForward;
        public UInt16 Ordinal;
        private Section _sectTarget;
        private uint _ulTargetOffset;
        public string Forward
        {
            get { return _sForward; }
            set { _sForward = value; }
        }
        public Section TargetSection
        {
            get { return _sectTarget; }
        }
        public uint TargetOffset
        {
            get { return _ulTargetOffset; }
        }
        public uint SourceRva
        {
            get
            {
                if (IsForwarded)
                    return 0;
                else
                    return 0;
            }
        }

        public uint OriginalVirtualAddress
        {
            get
            {
                if (IsForwarded)
                    return 0;
                else
                    return 0;
            }
        }

        public void Rebase(IRelocTarget target, Boolean fIs64Bit)
        {
            if (IsForwarded)
                return;
        }

        /// <summary>
        /// Stores the arguments as given, without checking that a forwarded export has a forward
        /// string or that a direct one has a section.
        /// </summary>
        public DllExport(UInt16 uiOrdinal, string sName, Boolean fIsForwarded, string sForward, Section sectTarget, uint ulTargetOffset)
        {
            Ordinal = uiOrdinal;
            Name = sName;
            IsForwarded = fIsForwarded;
            _sForward = sForward;
            _sectTarget = sectTarget;
            _ulTargetOffset = ulTargetOffset;
        }
    }
}
