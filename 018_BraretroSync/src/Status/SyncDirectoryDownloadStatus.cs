/*
 * Holds download counters, an error slot and a stopwatch for one directory download. The download
 * counts as successful while Error is null.
 */
using System;
using System.Diagnostics;

namespace Braretro.Sync.Status
{
    public class SyncDirectoryDownloadStatus
    {
        public int NumFilesDownloaded
        {
            get => _numFilesDownloaded;
            set => _numFilesDownloaded = value;
        }

        public int NumDirectoriesDownloaded
        {
            get => _numDirectoriesDownloaded;
            set => _numDirectoriesDownloaded = value;
        }

        public Exception Error
        {
            get => _error;
            set => _error = value;
        }

        public void StartStopwatch()
        {
            _sw = Stopwatch.StartNew();
        }

        public void StopStopwatch()
        {
            _sw.Stop();
        }

        public double DurationSecond
        {
            // Throws NullReferenceException if StartStopwatch was never called. Read before
            // StopStopwatch, it gives the time elapsed so far.
            get => _sw.Elapsed.TotalSeconds;
        }

        public bool IsSuccessful => Error == null;
        
        int _numFilesDownloaded;
        int _numDirectoriesDownloaded;
        Exception _error;
        
        Stopwatch _sw;
    }
}
