/*
 * Locates one packaged file with a 64-bit start offset, 32-bit signed compressed and full sizes,
 * and a seed.
 */
using System;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    public struct PackageFileInfo
    {
        public Int64 StartOffset;
        public Int32 CompressedSize;
        public Int32 FullSize;
        public Int32 RandomSeed;
    }

}
