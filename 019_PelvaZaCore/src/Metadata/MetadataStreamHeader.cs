/*
 * Reads and writes one stream header: two four-byte values, offset then size, followed by a
 * zero-terminated name padded with zeros to a four-byte boundary.
 */
using System.IO;
using System.Text;
using Braretro.Common.Utility;

namespace PelvaZa.Core.Metadata {
    public class MetadataStreamHeader{
        public uint Offset { get {return _ulOffset;}}
        public uint Size { get {return _ulSize; }}
        public string Name { get {return _sName;}}
        public uint HeaderSize { get {return 8 + Util.RoundTo( ((uint)_sName.Length +1), 4);} }

        public MetadataStreamHeader(BinaryReader reader){
            _ulOffset = reader.ReadUInt32();
            _ulSize = reader.ReadUInt32();
            long lBeg = reader.BaseStream.Position;
            StringBuilder sb = new StringBuilder();
            while( true){
                char c = reader.ReadChar();
                if( c == '\0')
                    break;
                sb.Append( c);
            }
            _sName = sb.ToString();
            // Padding is counted from the bytes the reader consumed, including the terminator. A
            // five-character name uses 6 bytes, so 2 more are skipped to reach 8.
            long lSize = reader.BaseStream.Position - lBeg;
            if( lSize % 4 != 0)
                reader.BaseStream.Seek( 4 - (lSize % 4), SeekOrigin.Current);
        }

        public static void Write( uint ulOffset, uint ulSize, string sName, BinaryWriter writer){
            writer.Write( ulOffset);
            writer.Write( ulSize);
            for( int i=0; i< sName.Length; i++)
                writer.Write( sName[i]);
            writer.Write((char)0);
            // Here padding is counted in characters, so it matches the reader's byte count only
            // when each char is written as one byte.
            if( (sName.Length + 1) % 4 != 0){
                for( int i=0; i<(4 - (sName.Length + 1) % 4); i++){
                       writer.Write( (char)0);
                }
            }
        }

        protected uint _ulOffset;
        protected uint _ulSize;
        protected string _sName;
    }
}
