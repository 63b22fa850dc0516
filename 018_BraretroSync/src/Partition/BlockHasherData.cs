/*
 * Defines the items that flow through the hashing queue. For each chunk of a file, a
 * BlockPartitionData is queued with the chunk's bytes, followed by a FileData that closes that
 * file's block list. A DirectoryData stands for a directory entry and carries no blocks. Cutpoint
 * is a validated, value-compared offset and length pair.
 */
using System;

namespace Braretro.Sync.Partition
{
    /// <summary>
    /// Consumers dispatch on the exact runtime type, so any new subclass needs its own branch in
    /// BlockHasher.Start, or that method will try to cast it to BlockPartitionData.
    /// </summary>
    public abstract class BlockHasherData {}
    
    public class FileData : BlockHasherData
    {
        public FileData(string filePath, string relativeFilePathWithEntryType)
        {
            _filePath = filePath;
            _relativeFilePathWithEntryType = relativeFilePathWithEntryType;
        }

        public string FilePath
        {
            get => _filePath;
        }

        public string RelativeFilePathWithEntryType
        {
            get => _relativeFilePathWithEntryType;
        }
        
        string _filePath;
        string _relativeFilePathWithEntryType;
    }
    
    public class DirectoryData : BlockHasherData
    {
        public DirectoryData(string relativeDirectoryPathWithEntryType)
        {
            // TrimEnd strips every trailing backslash, so "dir\" and "dir\\" both become "dir". A
            // null argument throws NullReferenceException here.
            _relativeDirectoryPathWithEntryType = relativeDirectoryPathWithEntryType.TrimEnd('\\');
        }

        public string RelativeDirectoryPathWithEntryType
        {
            get => _relativeDirectoryPathWithEntryType;
        }
        
        string _relativeDirectoryPathWithEntryType;
    }

    public class BlockPartitionData : BlockHasherData
    {
        public BlockPartitionData(byte[] blockData)
        {
            _blockData = blockData;
        }

        public byte[] BlockData
        {
            get => _blockData;
        }
        
        byte[] _blockData;
    }

    public class Cutpoint
    {
        public Cutpoint(long offset, int length)
        {
            // An offset of zero is allowed, but the length must be at least one byte, so every
            // cutpoint covers data.
            if (offset < 0)
                throw new ArgumentException("offset parameter < 0");

            if (length <= 0)
                throw new ArgumentException("length parameter <= 0");

            _offset = offset;
            _length = length;
        }

        public long Offset { get { return _offset; } }
        public int Length { get { return _length; } }

        public override bool Equals(object obj)
        {
            // Comparing exact types means a subclass instance never equals a plain Cutpoint, even
            // when both fields match.
            if (obj == null || !obj.GetType().Equals(this.GetType()))
                return false;

            Cutpoint cp = (Cutpoint)obj;
            return (_offset == cp._offset) && (_length == cp._length);
        }

        public override int GetHashCode()
        {
            // For example, offset 2 and length 5 give 2 * 31 + 5 = 67. A larger product wraps
            // silently because arithmetic is unchecked by default.
            return _offset.GetHashCode() * 31 + _length.GetHashCode();
        }

        long _offset;
        int _length;
    }
}
