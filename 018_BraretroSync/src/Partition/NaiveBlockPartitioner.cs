/*
 * Reads a file in fixed-size windows and pushes each window as a separate block into a blocking
 * queue for deduplication. After the blocks, it pushes one record for the whole file. Shared
 * upload status counters are updated and a progress callback fires for each block. A cancellation
 * stops the work and is logged; any other failure is stored on the status object.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Braretro.Sync.Partition
{
    public class NaiveBlockPartitioner : BlockPartitioner   
    {
        /// <summary>
        /// All five argument checks run before the try block, so a bad argument throws to the
        /// caller instead of being caught and stored.
        /// </summary>
        public override void Partition(
            string source, 
            string sourceRelativePathWithEntryType, 
            int windowSize,
            BlockingCollection<BlockHasherData> toDeduplicate, 
            Status.SyncUploadStatus syncUploadStatus, 
            Action<Status.SyncStatus> progress = null) 
        {
            if (source == null)
                throw new ArgumentNullException("fileStream");
            if (sourceRelativePathWithEntryType == null)
                throw new ArgumentNullException("sourceRelativePathWithEntryType");
            if (toDeduplicate == null)
                throw new ArgumentNullException("toDeduplicate");
            if (windowSize <= 0)
                throw new ArgumentException("windowSize parameter <= 0");
            if (syncUploadStatus == null)
                throw new ArgumentNullException("syncUploadStatus");

            try
            {
                using (var stream = Common.Utility.LongFile.OpenRead(source))
                {
                    var totalBytesToRead = stream.Length;
                    // One buffer is reused for every window, and its size caps each block.
                    var buffer = new byte[windowSize];
                    
                    // The cursor steps by windowSize, so a 10-byte file with windowSize 4 gives
                    // blocks of 4, 4 and 2 bytes when each read returns all that remains.
                    for (long cursor = 0; cursor < totalBytesToRead; cursor += windowSize)
                    {
                        var bytesRead = FileReader.ReadIntoBuffer(
                            stream, 
                            buffer, 
                            0, 
                            windowSize);

                        // slice off exactly what was read
                        var blockData = new byte[bytesRead];
                        // The copy is needed because the shared buffer is overwritten on the next
                        // pass while the queued block may still be waiting.
                        Buffer.BlockCopy(buffer, 0, blockData, 0, bytesRead);

                        // Add one more data block
                        toDeduplicate.Add(new BlockPartitionData(blockData), syncUploadStatus.CancellationTokenSource.Token);

                        // Update partition status
                        ++syncUploadStatus.NumBlockPartitionsCreated;
                        syncUploadStatus.NumBytesPartitioned += bytesRead;
                        progress?.Invoke(new Status.SyncStatusOperation()
                        {
                            Item = source, 
                            Operation="upload",
                            Progress = new Status.SyncProgress()
                            {
                                Current = bytesRead, 
                                Total = totalBytesToRead
                            }
                        });
                    }

                    // The file record is queued after every block of the file, so it follows them
                    // in the queue.
                    toDeduplicate.Add(
                        new FileData(source, sourceRelativePathWithEntryType), 
                        syncUploadStatus.CancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException ex)
            {
                // A cancelled token makes the Add calls throw, so the file record is not queued;
                // nothing is stored on the status.
                Common.Logging.LogManager.Current.Trace(
                    Common.Logging.LogManager.TraceLevel.Warning, 
                    "[NativeBlockPartitioner] cancelled: {0}",
                    ex.Message);
            }
            catch (Exception ex)
            {
                // Other failures are not rethrown; the exception is stored on the shared status
                // instead.
                syncUploadStatus.Error = ex;
                Common.Logging.LogManager.Current.Trace(
                    Common.Logging.LogManager.TraceLevel.Warning, 
                    ex.Message);
            }
        }        
    }
}
