using System;
using System.Collections.Concurrent;

using Braretro.Common.Utility;
using Braretro.Sync.Status;
using Braretro.Common.Logging;

namespace Braretro.Sync.Partition
{
    /// <summary>
    /// Cuts a file into content-defined blocks and queues them, followed by a FileData marker that
    /// closes the file for the hasher.
    /// </summary>
    public class FactorBlockPartitioner : BlockPartitioner
    {
        public override void Partition(string source, string sourceRelativePathWithEntryType, int windowSize, BlockingCollection<BlockHasherData> toDeduplicate, SyncUploadStatus syncUploadStatus, Action<SyncStatus> progress = null)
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

            // Errors are stored on the status, which cancels the other threads, and are not
            // rethrown to the caller.
            try
            {
                using (System.IO.FileStream fileStream = LongFile.OpenRead(source))
                {
                    long fileStreamLength = fileStream.Length;
                    long fileStreamPosition = 0;

                    // Holds two windows, so after a chunk is cut there is still at least a window
                    // of data to factor.
                    int bufferSize = windowSize * 2;
                    byte[] buffer = new byte[bufferSize];

                    int cutPosition = 0;

                    // This returns -1 for an empty file, but the loop never runs because the
                    // length is 0, so only FileData is queued.
                    int currentBufferFill = FileReader.ReadIntoBuffer(fileStream, buffer, 0, buffer.Length);
                    while (fileStreamPosition < fileStreamLength)
                    {
                        int chunkSize = 0;

                        // Less than a window of data remains, so the rest becomes the final chunk.
                        if (currentBufferFill < windowSize)
                        {
                            chunkSize = currentBufferFill;
                        }
                        else
                        {
                            // If the buffer didn't give us any current partition (i.e. the cut-point algorithm was not able to determine a suitable part of the
                            // file block to use for partitioning) then the byte at position cutPosition will be the end of the current buffer - data which we 
                            // don't want to skip (if the byte at end of buffer is 0). We search below on each valid cutPosition either the size of the final 
                            // partition or the buffer halved, and if we don't come up with anything we start at position 0.
                            // It doesn't matter that we might not keep the min/max file block size constraints as long as our upload data model supports variable file sized
                            // blocks, we just have to ensure that we upload the same block (same partition offset and end) for the same version of the file (i.e. because the
                            // cutpoint was chosen as HALF the buffer size = if that point was not deterministic, we would risk uploading the same file blocks several times).

                            // Set up new valid begin/end positions
                            do
                            {
                                int numBytesToProcess = Math.Min(windowSize, currentBufferFill - cutPosition);
                                
                                // Lmsr gives an offset relative to cutPosition, so the cut is
                                // cutPosition plus that value.
                                int factorization = Factorization.Lmsr(buffer, cutPosition, numBytesToProcess);
                                chunkSize = cutPosition + factorization;
                                
                                if (chunkSize == 0)
                                {
                                    // A zero cut would make an empty chunk, so the search moves
                                    // forward by half a window. For example, with a window of 4096
                                    // it starts again at 2048.
                                    cutPosition += windowSize / 2;
                                }
                            }
                            while (chunkSize == 0);
                            
                            // If we start in the middle of the buffer, do a pure file-position-based factorization for the blocks that remain.
                            cutPosition = chunkSize - cutPosition < (windowSize / 2) ? windowSize / 2 : 0;
                        }

                        byte[] chunkData = new byte[chunkSize];
                        System.Buffer.BlockCopy(buffer, 0, chunkData, 0, chunkSize);
                        toDeduplicate.Add(new BlockPartitionData(chunkData), syncUploadStatus.CancellationTokenSource.Token);
                        syncUploadStatus.NumBlockPartitionsCreated++;
                        fileStreamPosition += chunkSize;
                        syncUploadStatus.NumBytesPartitioned += chunkSize;

                        if (progress != null)
                        {
                            progress(
                                new SyncStatusOperation
                                {
                                    Item = source,
                                    Operation = "upload",
                                    Progress = new SyncProgress
                                    {
                                        Current = fileStreamPosition,
                                        Total = fileStreamLength
                                    }
                                }
                            );
                        }

                        // Move the data after the chunk to the front of the buffer, starting at array position 0,
                        // then replace the rest with new file data.
                        Array.Copy(buffer, chunkSize, buffer, 0, buffer.Length - chunkSize);

                        int currentBufferDataEnd = buffer.Length - chunkSize;
                        int dataRead = FileReader.ReadIntoBuffer(fileStream, buffer, currentBufferDataEnd, buffer.Length - currentBufferDataEnd);
                        // At end of file the read returns -1, so the fill shrinks by the consumed
                        // chunk. For example, a fill of 3000 minus a 1000-byte chunk leaves 2000.
                        currentBufferFill = dataRead > 0 ? currentBufferDataEnd + dataRead : currentBufferFill - chunkSize;
                    }
                    // Queued only after all of this file's blocks, because the hasher closes the
                    // whole-file hash when it sees this item.
                    toDeduplicate.Add(new FileData(source, sourceRelativePathWithEntryType), syncUploadStatus.CancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException oce)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "[FactorBlockPartitioner] cancelled: {0}", oce.Message);
            }
            catch (Exception ex)
            {
                syncUploadStatus.Error = ex;
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, ex.Message);
            }
        }
    }

    /// <summary>
    /// Content-defined cut search over a window of the buffer. Cut choices depend only on the
    /// bytes, so unchanged data is cut the same way.
    /// </summary>
    public static class Factorization
    {
        private class FactorizationWindow
        {
            public int _start;            
            public int _length;
            public int _offsetStart;

            public FactorizationWindow(int offset, int start, int length)
            {
                _start = start;
                _length = length;
                _offsetStart = offset + start;
            }

            public void IncrementWindow(int m)
            {
                _start += m;
                _length -= m;
                _offsetStart += m;
            }
        };

        private class SpecialFactorCandidate
        {
            public int _start;
            public int _position;

            public SpecialFactorCandidate(int start, int position)
            {
                _start = start;
                _position = position;
            }
        }

        /// <summary>
        /// Returns the start of the chosen factor relative to bufferOffset. Zero means no cut was
        /// found.
        /// </summary>
        public static int Lmsr(byte[] buffer, int bufferOffset, int numBytesToProcess)
        {
            FactorizationWindow expectedWindowToSearch = new FactorizationWindow(bufferOffset, 0, numBytesToProcess);

            var candidates = Factor(buffer, bufferOffset, numBytesToProcess, expectedWindowToSearch);
            
            int candidateIdx = FindLmsrIdx(buffer, candidates, expectedWindowToSearch);
            return candidates[candidateIdx]._start;
        }

        /// <summary>
        /// Scans the window with indices i and j. When they meet a boundary or a larger byte, a
        /// factor is split off and the window moves past it.
        /// </summary>
        private static System.Collections.Generic.List<SpecialFactorCandidate> Factor(byte[] buffer, int bufferOffset, int numBytesToProcess, FactorizationWindow startWindow)
        {
            System.Collections.Generic.List<SpecialFactorCandidate> specialFactorCandidates = new System.Collections.Generic.List<SpecialFactorCandidate>();

            FactorizationWindow workingFactorizationWindow = new FactorizationWindow(bufferOffset, 0, numBytesToProcess);

            int i = 0;
            int j = 1;
            int windowSize = workingFactorizationWindow._length;

            while (windowSize > 0)
            {
                if (j == windowSize)
                {
                    AddFactor(true, workingFactorizationWindow, specialFactorCandidates, startWindow, i, j);
                    windowSize = workingFactorizationWindow._length;

                    i = 0;
                    j = 1;
                }
                else
                {
                    byte bufferI = buffer[workingFactorizationWindow._offsetStart + i];
                    byte bufferJ = buffer[workingFactorizationWindow._offsetStart + j];

                    if (bufferI < bufferJ)
                    {
                        j++;
                        i = 0;
                    }
                    else if (bufferI == bufferJ)
                    {
                        i++;
                        j++;
                    }
                    else
                    {
                        AddFactor(false, workingFactorizationWindow, specialFactorCandidates, startWindow, i, j);
                        windowSize = workingFactorizationWindow._length;

                        i = 0;
                        j = 1;
                    }
                }
            }

            return specialFactorCandidates;
        }

        private static void AddFactor(bool specialFactorCandidate, FactorizationWindow workingFactorizationWindow, System.Collections.Generic.List<SpecialFactorCandidate> specialFactorCandidates, FactorizationWindow startWindow, int i, int j)
        {
            int m = 0;

            bool factorIsSpecial = false;
            do
            {
                // Add the last part if it wasn't there already
                if (specialFactorCandidate && !factorIsSpecial)
                {
                    // The candidate's position is stored relative to the search window's start.
                    specialFactorCandidates.Add(new SpecialFactorCandidate(workingFactorizationWindow._start + (2 * m), workingFactorizationWindow._start + i - startWindow._start));
                    factorIsSpecial = true;
                }

                // Moves forward by whole periods of length j - i until past i.
                m += j - i;
            }
            while (m <= i);

            // Move the beginning of the considered window
            workingFactorizationWindow.IncrementWindow(m);
        }

        /// <summary>
        /// Goes through the candidates in order and returns the first one accepted. It assumes one
        /// will be accepted before the list runs out.
        /// </summary>
        private static int FindLmsrIdx(byte[] buffer, System.Collections.Generic.List<SpecialFactorCandidate> specialFactorCandidates, FactorizationWindow startWindow)
        {
            int lmsrCheckIdx = 0;
            bool candidateChosen = false;
            while (!candidateChosen)
            {
                SpecialFactorCandidate candidate = specialFactorCandidates[lmsrCheckIdx];

                int factorSize = candidate._start;
                int candidatePartBegin = factorSize;
                int candidatePositionAfterEnd = candidate._position;

                // The step is the window length minus the position, so a position equal to the
                // length gives a step of 0 and the loop never ends.
                int position_to_check = startWindow._length - candidatePositionAfterEnd;
                do
                {
                    candidatePartBegin += position_to_check;
                }
                while (candidatePartBegin <= candidatePositionAfterEnd);

                // Candidatepart goes straight to the end of the byte range
                // return front part, front part is largest according to csr
                if (candidatePartBegin == startWindow._length)
                {
                    candidateChosen = true;
                }
                else
                {
                    // First part : from buf[candidate.position] to min_candidate (the shortest of both)
                    // second part : the beginning of the byte buffer
                    // compare
                    int fwdIdx = candidatePositionAfterEnd;
                    int bwdIdx = 0;

                    byte bufFirst = buffer[startWindow._offsetStart + fwdIdx];
                    byte bufSecond = buffer[startWindow._offsetStart + bwdIdx];
                    while ((fwdIdx < candidatePartBegin) && (bwdIdx < factorSize) && (bufFirst == bufSecond))
                    {
                        fwdIdx++;
                        bwdIdx++;

                        bufFirst = buffer[startWindow._offsetStart + fwdIdx];
                        bufSecond = buffer[startWindow._offsetStart + bwdIdx];
                    }

                    // the two parts have the same factor
                    if (fwdIdx == candidatePartBegin)
                    {
                        candidateChosen = true;
                    }
                    // the first part has been completely scanned but is still smaller than the second => not lmsr
                    else if (bwdIdx == factorSize)
                    {
                        candidateChosen = false;
                    }
                    // the comparing algorithm stopped before one part has been fully scanned
                    // use the difference at the end of the processed parts as decision
                    else
                    {
                        bufFirst = buffer[startWindow._offsetStart + fwdIdx];
                        bufSecond = buffer[startWindow._offsetStart + bwdIdx];
                        candidateChosen = bufFirst < bufSecond;
                    }
                }
                lmsrCheckIdx++;
            }
            // The index was already advanced past the accepted candidate, so it is stepped back.
            return --lmsrCheckIdx;
        }
    }
}
