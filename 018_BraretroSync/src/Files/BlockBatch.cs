using System.IO;
using Braretro.Sync.Protocol;
using Braretro.Sync.Security;

namespace Braretro.Sync.Files
{
    /// <summary>
    /// Body of a block POST ("bh=in-body"): a four-byte count of the blocks that follow, then each
    /// block as its sixteen-byte hash, a four-byte length and its bytes. A batch that ends early is
    /// padded with zero-length blocks up to the count.
    /// </summary>
    public static class BlockBatch
    {
        public static void WriteHeader(Stream s, int blockCount)
        {
            Binary.WriteInt(s, blockCount);
        }

        public static void WriteZeroLengthBlocks(Stream s, int count)
        {
            for (int i = 0; i < count; i++)
            {
                new BlockBatchEntry(new Hash(new byte[Sha128.Length]), new byte[0]).WriteStream(s);
            }
        }
    }

    /// <summary>
    /// One block of a batch, kept so that a failed request can be sent again.
    /// </summary>
    public class BlockBatchEntry
    {
        public Hash Hash { get; private set; }
        public byte[] Data { get; private set; }

        public BlockBatchEntry(Hash hash, byte[] data)
        {
            Hash = hash;
            Data = data;
        }

        public void WriteStream(Stream s)
        {
            s.Write(Hash.Bytes, 0, Hash.Bytes.Length);
            Binary.WriteInt(s, Data.Length);
            s.Write(Data, 0, Data.Length);
        }
    }
}
