/*
 * Assembles a layer file from blocks that arrive in any order and publishes its progress through
 * shared memory. Init must run first. It sizes the output file at the layer path and a page map
 * with one bit per block. It also creates a 4096-byte named section and writes both file handles
 * and a zero progress value into it, at the offsets declared below. The first WriteBlock for each
 * block id writes the data at its offset, sets its page-map bit, stores the percentage of distinct
 * blocks received and notifies the owning session. All of this, plus Flush and Dispose, runs under
 * _oLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace PelvaZa
{
    using PelvaZa.Platform;
    public class StreamedSvmRef : SvmRef
    {
        public StreamedSvmRef(string sXLayerPath, int blocksize, string name) :
            base(sXLayerPath)
        { 
            _blocksize = blocksize;
            _name = name;
        }

        public void Init(long cbXLayer)
        {
            try
            {
                _cbXLayer = cbXLayer;
                // Ceiling division: 10000 bytes in 4096-byte blocks gives 3 blocks, the last one
                // partial.
                _cBlocks = (int)((cbXLayer + _blocksize - 1) / _blocksize);
                _tblBlocksWritten = new Dictionary<int, bool>();
                // One bit per block, rounded up to whole bytes: 3 blocks need 1 byte, 9 blocks
                // need 2.
                long cbPageMap = ((long)_cBlocks + 7) / 8;
                // The section name combines _name with the path hash Id as 8 hex digits, so each
                // layer path gets its own section.
                string sPageMapInfoName = string.Format(@"_xmgr_{0}_mem_xlayerinfo_0x{1}", _name, _uHash.ToString("X8"));

                _stmPageMapFile = MemoryMappedFileStream.Create(
                    null, null, FileAccess.ReadWrite, FileShare.ReadWrite, false,
                    FileMode.Create, FileAttributes.Normal, cbPageMap);

                if (_stmPageMapFile.Handle.IsInvalid)
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                // Sized to the whole layer so any block can be written at its offset before
                // earlier ones arrive.
                _stmDesequencedFile = MemoryMappedFileStream.Create(
                    _sPath, null, FileAccess.Write, FileShare.ReadWrite, false,
                    FileMode.Create, FileAttributes.Normal, _cbXLayer);

                if (_stmDesequencedFile.Handle.IsInvalid)
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                // A handle of -1 makes the section backed by the paging file rather than a disk
                // file.
                _hXLayerInfoMem = Win32.CreateFileMapping(
                    new SafeFileHandle(new IntPtr(-1), true),
                    IntPtr.Zero, MemoryProtection.PageReadWrite,
                    0, 4096, sPageMapInfoName);

                if (_hXLayerInfoMem.IsInvalid)
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                // A size of 0 maps the whole 4096-byte section.
                _pXLayerInfoMem = Win32.MapViewOfFile(_hXLayerInfoMem,
                    FileMapAccess.Write | FileMapAccess.Read,
                    0, 0, 0);

                if (_pXLayerInfoMem.IsInvalid)
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                Marshal.WriteIntPtr(_pXLayerInfoMem.DangerousGetHandle(), DeSequencedFileHandleOffset, _stmDesequencedFile.Handle.DangerousGetHandle());
                Marshal.WriteIntPtr(_pXLayerInfoMem.DangerousGetHandle(), PageMapHandleOffset, _stmPageMapFile.Handle.DangerousGetHandle());
                Marshal.WriteInt32(_pXLayerInfoMem.DangerousGetHandle(), StreamingCompleteFlagOffset, 0);
            }
            catch
            {
                // Dispose skips null fields, so it can undo a partly finished Init before the
                // exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sets the disposed flag first so any later WriteBlock throws. Flush takes the same lock
        /// again, which C# locks allow from the owning thread. Each field is nulled after closing,
        /// so a repeated call closes nothing twice.
        /// </summary>
        public override void Dispose()
        {
            lock (_oLock)
            {
                base.Dispose();

                Flush();

                if (_hXLayerInfoMem != null)
                {
                    _hXLayerInfoMem.Close();
                    _hXLayerInfoMem = null;
                }

                if (_pXLayerInfoMem != null)
                {
                    _pXLayerInfoMem.Close();
                    _pXLayerInfoMem = null;
                }

                if (_stmDesequencedFile != null)
                {
                    _stmDesequencedFile.Close();
                    _stmDesequencedFile = null;
                }

                if (_stmPageMapFile != null)
                {
                    _stmPageMapFile.Close();
                    _stmPageMapFile = null;
                }
            }
        }

        public void Flush()
        {
            lock (_oLock)
            {
                if (_stmDesequencedFile != null) { _stmDesequencedFile.Flush(); }
                if (_stmPageMapFile != null) { _stmPageMapFile.Flush(); }
            }
        }

        public void WriteBlock(int idBlock, byte[] abBlockBuffer, int iBlockStart, int cbBlock)
        {
            lock (_oLock)
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("StreamedXLayerRef");
                }

                // A block id already recorded is ignored, so resent blocks neither rewrite data
                // nor change progress.
                if (!_tblBlocksWritten.ContainsKey(idBlock))
                {
                    // The long cast keeps large offsets from overflowing int; for example, block
                    // 600000 at 4096 bytes lies past 2^31.
                    _stmDesequencedFile.Position = (long)idBlock * _blocksize;
                    _stmDesequencedFile.Write(abBlockBuffer, iBlockStart, cbBlock);

                    // Update the page map. We dont have an API to update individual bits in the page map so we read the byte, update the bits in memory and then write it back.
                    // When we get support for flipping individual bits in a memory mapped file we can update this code to take advantage of that. In the meantime this code should
                    // perform most of the times enough

                    int iByte = idBlock / 8;
                    // Block 13 lands in byte 1, bit 5, mask 0x20.
                    int iBit = idBlock % 8;
                    byte bMask = (byte)(1 << iBit);

                    _stmPageMapFile.Seek(iByte, SeekOrigin.Begin);
                    byte bCurrentValue = (byte)_stmPageMapFile.ReadByte();
                    bCurrentValue |= bMask;
                    // ReadByte advanced the position, so seek back before writing the updated
                    // byte.
                    _stmPageMapFile.Seek(iByte, SeekOrigin.Begin);
                    _stmPageMapFile.WriteByte(bCurrentValue);

                    _tblBlocksWritten.Add(idBlock, true);
                    // Integer percentage of distinct blocks: 2 of 3 gives 66, and it reaches 100
                    // only once every block has arrived.
                    int iPercentage = (_tblBlocksWritten.Count * 100) / _cBlocks;

                    Marshal.WriteInt32(_pXLayerInfoMem.DangerousGetHandle(), StreamingCompleteFlagOffset, iPercentage);

                    // Set through the base class's OwningSession; null until a session attaches.
                    if (_session != null)
                    {
                        _session.NotifyPageArrived();
                    }
                }
            }
        }

        // These offsets must match the layout of the struct XLayerInfo defined on the driver
        const int DeSequencedFileHandleOffset   = 0;
        const int PageMapHandleOffset           = 4;
        const int StreamingCompleteFlagOffset   = 8;

        Int64 _cbXLayer;
        int _cBlocks;
        /// <summary>
        /// Used as a set of received block ids; its count drives the percentage.
        /// </summary>
        Dictionary<int, bool> _tblBlocksWritten;

        MemoryMappedFileStream _stmPageMapFile;
        MemoryMappedFileStream _stmDesequencedFile;

        SafeFileHandle _hXLayerInfoMem;
        SafeMappedViewHandle _pXLayerInfoMem;
        int  _blocksize;
        object _oLock = new object();
        String _name;
    }
}
