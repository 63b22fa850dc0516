/*
 * Describes one file's content for the sync protocol. The layout is a header with version,
 * metadata, file size and a 16-byte whole-file digest, then the block hashes and block lengths,
 * and from version 2 an encryption section. WriteStream and FromStream produce and consume the
 * same layout. Length holds its byte count, so ContentEnvelope can declare its own record length.
 * GetHashPositions turns the block list into byte offsets within the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Braretro.Sync.Security;

namespace Braretro.Sync.Protocol
{
    public class ContentDescription
    {
        public static Version Version1 = new Version(1, 0, 0, 0);
        /// <summary>
        /// Version 2 adds the encryption marker byte after the block lengths. WriteStream picks
        /// between the two versions by whether a context is present.
        /// </summary>
        public static Version CurrentVersion = new Version(2, 0, 0, 0);

        /// <summary>
        /// The description of a directory entry: no size, no blocks.
        /// </summary>
        public static ContentDescription Empty = new ContentDescription(new ContentMeta(0, ContentMeta.Flags.None), 0, new Sha128(new byte[Sha128.Length]), new Hash[0], new int[0], null);

		private ContentMeta _meta;
        private long _fileSize;
        private Sha128 _hash;
        private Hash[] _blocks;
        private int[] _blockLengths;
        private EncryptionContext _encryptionContext;
        
        public long FileSize
        {
            get { return _fileSize; }
        }

        public Hash[] Blocks
        {
            get { return _blocks; }
        }

        public int[] BlockLengths
        {
            get { return _blockLengths; }
        }

        public long Length { get; private set; }

        public ContentDescription(ContentMeta meta, long fileSize, Sha128 hash, Hash[] blocks, int[] blockLengths,
                                  EncryptionContext encryptionContext)
        {
            _meta = meta;
            _fileSize = fileSize;
            _hash = hash;
            _blocks = blocks;
            _blockLengths = blockLengths;
            _encryptionContext = encryptionContext;
            // As written by WriteStream: the encryption section only with a context.
            Length = 64 + (Sha128.Length + 4) * (long)blocks.Length + (encryptionContext != null ? encryptionContext.Length : 0);
        }

        /// <summary>
        /// Writes version 1 (no encryption section) when there is no encryption context.
        /// </summary>
        public void WriteStream(Stream s)
        {
            BinaryVersion.WriteStream(s, _encryptionContext != null ? CurrentVersion : Version1);
            _meta.WriteStream(s);
            Binary.WriteLong(s, _fileSize);
            s.Write(_hash.Bytes, 0, Sha128.Length);
            Binary.WriteLong(s, _blocks.Length);
            foreach (Hash h in _blocks)
            {
                s.Write(h.Bytes, 0, h.Bytes.Length);
            }
            // Block lengths follow all of the hashes rather than being interleaved with them, and
            // FromStream reads them back in the same two passes.
            foreach (int l in _blockLengths)
            {
                Binary.WriteInt(s, l);
            }
            if (_encryptionContext != null)
            {
                _encryptionContext.WriteStream(s);
            }
        }

		/// <summary>
		/// Maps each distinct block hash to every byte offset where that block starts. Example:
		/// hashes A, B, A with lengths 10, 20, 30 give A -&gt; [0, 30] and B -&gt; [10]. This
		/// relies on Hash comparing by content and on BlockLengths having an entry for each block.
		/// </summary>
		public Dictionary<Hash, List<long>> GetHashPositions()
		{
		    Dictionary<Hash, List<long>> ret = new Dictionary<Hash, List<long>>();

		    long cumulative = 0;
		    for (int i = 0; i < _blocks.Length; i++)
		    {
		        Hash hash = _blocks[i];
		        List<long> list;
		        if (ret.ContainsKey(hash))
		        {
		            list = ret[hash];
		        }
		        else
		        {
		            list = new List<long>();
		            ret[hash] = list;
		        }

		        list.Add(cumulative);
		        cumulative += _blockLengths[i];
		    }

		    return ret;
		}

        public static ContentDescription FromStream(Stream s)
        {
            Version version = BinaryVersion.FromStream(s);
            ContentMeta meta = ContentMeta.FromStream(s);
            long fileSize = Binary.ReadLong(s);
            Sha128 hash = Sha128.FromStream(s);
            long blockCount = Binary.ReadLong(s);
			
            // Hash.FromStream rejects a negative count before any block is read.
            Hash[] hashes = Hash.FromStream(s, blockCount, Sha128.Length);
            int[] lengths = _ParseInts(s, blockCount);

            long length = 64 // header
                          + Sha128.Length * blockCount
                          + 4 * blockCount;

            EncryptionContext encryptionContext = null;
            // Version 1 descriptions carry no encryption section at all, not even the marker byte.
            if (version.Major > Version1.Major)
            {
                encryptionContext = EncryptionContext.FromStream(s, blockCount);
                // A zero marker byte yields a null context; the marker alone is one byte.
                length += encryptionContext != null ? encryptionContext.Length : 1;
            }

            // Length is set from what was actually read, replacing the constructor's value, so a
            // zero marker byte is still counted.
            return new ContentDescription(meta, fileSize, hash, hashes, lengths, encryptionContext) { Length = length };
        }

        private static int[] _ParseInts(Stream s, long count)
        {
            if (count < 0)
            {
                throw new InvalidDataException("Invalid block count " + count);
            }

            List<int> buff = new List<int>();
            for (long i = 0; i < count; i++)
            {
                buff.Add(Binary.ReadInt(s));
            }

            return buff.ToArray();
        }       
    }
}
