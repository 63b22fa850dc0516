/*
 * Shared by the partitioning, hashing and sending threads of one upload. It holds the cancellation
 * source they all observe, their counters, and the first error any of them reports. Setting Error
 * cancels the token, so a failure in one stage stops the others. The stopwatch must be started
 * before UploadSpeed is read.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace Braretro.Sync.Status
{
    public class SyncUploadStatus : IDisposable
    {
        public CancellationTokenSource CancellationTokenSource
        {
            get => _cts;
        }

        public int NumBlockPartitionsCreated
        {
            get => _numBlockPartitionsCreated;
            set => _numBlockPartitionsCreated = value;
        }

        public int NumPutRequests
        {
            get => _numPutRequests;
            set => _numPutRequests = value;
        }

        public int MaxHashesSentInConsumerPutRequest
        {
            get => _maxHashesSentInConsumerPutRequest;
            set => _maxHashesSentInConsumerPutRequest = value;
        }

        public int NumBlocksPosted
        {
            get => _numBlocksPosted;
            set => _numBlocksPosted = value;
        }

        public int NumPostRequests
        {
            get => _numPostRequests;
            set => _numPostRequests = value;
        }

        public int MaxBlocksSentInPostRequest
        {
            get => _maxBlocksSentInPostRequest;
            set => _maxBlocksSentInPostRequest = value;
        }

        public string SnapshotHash
        {
            get => _snapshotHash;
            set => _snapshotHash = value;
        }

        public byte[] FileHash
        {
            get => _fileHash;
            set => _fileHash = value;
        }

        public Exception Error
        {
            get => _error;
            set
            {
                // The lock keeps only the first error, and later assignments are discarded.
                lock (_errorLock)
                    if (_error == null)
                        _error = value;

                // Every assignment cancels, even when an error was already recorded or the value
                // is null. Once the source has been disposed, Cancel throws
                // ObjectDisposedException.
                _cts.Cancel();
            }
        }

        public long NumBytesPartitioned
        {
            get => _numBytesPartitioned;
            set => _numBytesPartitioned = value;
        }

        public bool FileUpload
        {
            get => _fileUpload;
            set => _fileUpload = value;
        }

        public bool DirectoryUpload
        {
            get => _directoryUpload;
            set => _directoryUpload = value;
        }

        public void StartStopwatch()
        {
            _sw = Stopwatch.StartNew();
        }

        public void StopStopwatch()
        {
            _sw.Stop();
        }

        public void Dispose()
        {
            _cts.Dispose();
        }

        public double UploadSpeed
        {
            // This measures blocks per second, not bytes; for example, 300 partitions over 60
            // seconds give 5. With zero elapsed time, the result is infinity or NaN.
            get => _numBlockPartitionsCreated / _sw.Elapsed.TotalSeconds;
        }

        public bool IsSuccessful => Error == null;

        readonly object _errorLock = new object();

        CancellationTokenSource _cts = new CancellationTokenSource();

        Exception _error;

        int _numBlockPartitionsCreated;
        int _numPutRequests;
        int _maxHashesSentInConsumerPutRequest;
        int _numBlocksPosted;
        int _numPostRequests;
        int _maxBlocksSentInPostRequest;
        long _numBytesPartitioned;

        string _snapshotHash;

        byte[] _fileHash;

        bool _fileUpload;
        bool _directoryUpload;

        Stopwatch _sw;
    }
}
