/*
 * Reads a delta package: a version byte that must be 1, an Int32 entry count, then that many
 * entries, each holding a source MD5, a target MD5 and an edit script read straight after them
 * from the same stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Braretro.Common.Utility.Delta
{
    public class DeltaPackage
    {
        private List<DeltaPackageEntry> _list;

        public DeltaPackage()
        {
            _list = new List<DeltaPackageEntry>();
        }

        public DeltaPackage(Stream s) : this()
        {
            BinaryReader reader = new BinaryReader(s);

            if (reader.ReadByte() != 1)
            {
                throw new Exception("Invalid delta package stream");
            }

            int iCount = reader.ReadInt32();

            for (int i = 0; i < iCount; i++)
            {
                _list.Add(new DeltaPackageEntry(reader));
            }
        }
    }

    public class DeltaPackageEntry
    {
        public byte[] SourceMd5;
        public byte[] TargetMd5;
        public EditScript EditScript;

        public DeltaPackageEntry(BinaryReader reader)
        {
            // The MD5 object is used only for its hash size: 128 bits over 8 gives 16 bytes per
            // digest.
            MD5 md5 = new MD5CryptoServiceProvider();

            SourceMd5 = reader.ReadBytes(md5.HashSize / 8);
            TargetMd5 = reader.ReadBytes(md5.HashSize / 8);
            EditScript = new EditScript(reader.BaseStream);
        }
    }
}
