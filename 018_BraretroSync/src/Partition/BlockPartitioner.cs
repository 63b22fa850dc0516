using System;
using System.Collections.Concurrent;
using Braretro.Sync.Status;

namespace Braretro.Sync.Partition
{
    /// <summary>
    /// Cuts a file into blocks for the hasher queue, then queues a FileData marker for the file.
    /// Errors are stored on the status, not thrown.
    /// </summary>
    public abstract class BlockPartitioner
    {
        public abstract void Partition(string source, string sourceRelativePathWithEntryType, int windowSize, BlockingCollection<BlockHasherData> toDeduplicate, SyncUploadStatus syncUploadStatus, Action<SyncStatus> progress = null);
    }
}
