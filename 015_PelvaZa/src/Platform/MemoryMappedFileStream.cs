/*
 * Exposes a Windows file mapping as a seekable Stream. The static factories open or create a disk
 * file or a section backed by the paging file, wrap the mapping handle in an instance and release
 * the file handle. Read and Write both go through _IterateDataWorker, which walks the range in
 * views aligned to the allocation granularity and hands each piece to a copy delegate that runs in
 * one direction or the other. One mapped view is cached between calls and is replaced when the
 * next access needs a different or larger window. Close must run to unmap that view and close the
 * mapping.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;


namespace PelvaZa.Platform
{
  internal class MemoryMappedFileStream : System.IO.Stream
  {
    /// <summary>
    /// Views must start at multiples of this value, which the static constructor reads once from
    /// GetSystemInfo.
    /// </summary>
    private static int cbAllocationGranularity;
    private FileMapAccess _eAccess;
    private SafeFileHandle _hFileMapping;
    /// <summary>
    /// Section offset that position zero maps to; the factories always pass zero.
    /// </summary>
    private long _oStart;
    private long _cbLength;
    private long _oPosition;
    /// <summary>
    /// The one view kept mapped between calls; _oViewStart and _cbView record the section offset
    /// and byte size it covers, and they only mean something while the view is non-null and valid.
    /// </summary>
    private SafeMappedViewHandle _pCachedView;
    private long _oViewStart;
    private int _cbView;
    private delegate void OnData(byte[] buffer, int offset, IntPtr pbData, int cbToCopy);

    public static MemoryMappedFileStream Open(string sFilePath, string sMappingName, System.IO.FileAccess access, System.IO.FileShare share, bool fInheritable, long cbLength)
    {
      System.IO.FileAccess win32Access;
      FileMapAccess win32MapAccess;
      MemoryProtection protection;
      System.IO.FileShare win32Share;
      MemoryMappedFileStream._TranslateCreateFileOptions(access, share, out win32Access, out win32MapAccess, out protection, out win32Share);
      // Starts as the invalid-handle value so that an empty path maps the paging file instead of a
      // disk file; it is disposed either way.
      SafeFileHandle safeFileHandle = new SafeFileHandle(new IntPtr(-1), true);
      try
      {
        if (!string.IsNullOrEmpty(sFilePath))
        {
          safeFileHandle = Win32.CreateFile(sFilePath, win32Access, win32Share, IntPtr.Zero, System.IO.FileMode.Open, System.IO.FileAttributes.Normal, IntPtr.Zero);
          if (safeFileHandle.IsInvalid)
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
          // A length of zero means the whole file, so the size is read from the file; a nonzero
          // length is used as given.
          if (cbLength == 0L && !Win32.GetFileSizeEx(safeFileHandle, out cbLength))
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
        SecurityAttributes securityAttributes = default(SecurityAttributes);
        securityAttributes.length = Marshal.SizeOf<SecurityAttributes>(securityAttributes);
        securityAttributes.inheritHandle = fInheritable ? 1 : 0;
        securityAttributes.secDescriptor = IntPtr.Zero;
        // The 64-bit size is split into high and low 32-bit halves, so 0x100000010 becomes high 1
        // and low 16.
        SafeFileHandle fileMapping = Win32.CreateFileMapping(safeFileHandle, ref securityAttributes, protection, (uint) (cbLength >> 32), (uint) cbLength, sMappingName);
        if (fileMapping.IsInvalid)
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        return new MemoryMappedFileStream(fileMapping, win32MapAccess, 0L, cbLength);
      }
      finally
      {
        // The mapping holds its own reference to the file, so closing the file handle here does
        // not end the mapping; the initial invalid handle is disposed without effect.
        if (safeFileHandle != null)
          safeFileHandle.Dispose();
      }
    }

    /// <summary>
    /// Same steps as Open, but the caller's FileMode and attributes go to CreateFile and cbLength
    /// is used as given rather than read from the file.
    /// </summary>
    public static MemoryMappedFileStream Create(string sFilePath, string sMappingName, System.IO.FileAccess access, System.IO.FileShare share, bool fInheritable, System.IO.FileMode filemode, System.IO.FileAttributes attribs, long cbLength)
    {
      System.IO.FileAccess win32Access;
      FileMapAccess win32MapAccess;
      MemoryProtection protection;
      System.IO.FileShare win32Share;
      MemoryMappedFileStream._TranslateCreateFileOptions(access, share, out win32Access, out win32MapAccess, out protection, out win32Share);
      SafeFileHandle safeFileHandle = new SafeFileHandle(new IntPtr(-1), true);
      try
      {
        if (!string.IsNullOrEmpty(sFilePath))
        {
          safeFileHandle = Win32.CreateFile(sFilePath, win32Access, win32Share, IntPtr.Zero, filemode, attribs, IntPtr.Zero);
          if (safeFileHandle.IsInvalid)
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
        SecurityAttributes securityAttributes = default(SecurityAttributes);
        securityAttributes.length = Marshal.SizeOf<SecurityAttributes>(securityAttributes);
        securityAttributes.inheritHandle = fInheritable ? 1 : 0;
        securityAttributes.secDescriptor = IntPtr.Zero;
        SafeFileHandle fileMapping = Win32.CreateFileMapping(safeFileHandle, ref securityAttributes, protection, (uint) (cbLength >> 32), (uint) cbLength, sMappingName);
        if (fileMapping.IsInvalid)
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        return new MemoryMappedFileStream(fileMapping, win32MapAccess, 0L, cbLength);
      }
      finally
      {
        if (safeFileHandle != null)
          safeFileHandle.Dispose();
      }
    }

    /// <summary>
    /// Opens or creates a named, non-inheritable, read-write section backed by the paging file,
    /// then takes Length from the section itself.
    /// </summary>
    public static MemoryMappedFileStream OpenOrCreateSection(string sMappingName, long cbMaximum)
    {
      MemoryMappedFileStream fileStream = MemoryMappedFileStream.Create(null, sMappingName, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, false, System.IO.FileMode.OpenOrCreate, System.IO.FileAttributes.Normal, cbMaximum);
      try
      {
        // Replaces the requested maximum with the size of the section actually obtained, which can
        // differ when a section of that name already existed.
        fileStream._cbLength = fileStream._QuerySectionSize();
        return fileStream;
      }
      catch
      {
        // Closes the mapping before rethrowing, so a failed size query does not leave the handle
        // open.
        fileStream.Close();
        throw;
      }
    }

    private MemoryMappedFileStream(SafeFileHandle hMapping, FileMapAccess eAccess, long oStart, long cbLength)
    {
      this._eAccess = eAccess;
      this._hFileMapping = hMapping;
      this._oStart = oStart;
      this._cbLength = cbLength;
      this._oViewStart = 0L;
      this._cbView = 0;
    }

    /// <summary>
    /// Measures the section by mapping it read-only, asking VirtualQuery for the region size, and
    /// unmapping it when the using block ends.
    /// </summary>
    private long _QuerySectionSize()
    {
      // Offset zero and size zero map the whole section, so the queried region starts at its
      // beginning.
      using (SafeMappedViewHandle addr = Win32.MapViewOfFile(this._hFileMapping, FileMapAccess.Read, 0U, 0U, 0U))
      {
        if (addr.IsInvalid)
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        MemoryBasicInformation memoryInfo;
        if (Win32.VirtualQuery(addr.DangerousGetHandle(), out memoryInfo, (UIntPtr) (ulong) Marshal.SizeOf(typeof (MemoryBasicInformation))) == UIntPtr.Zero)
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        // The region size is a whole number of pages, so it can exceed the size asked for at
        // creation.
        return (long) memoryInfo.regionSize.ToUInt64();
      }
    }

    public SafeFileHandle Handle => this._hFileMapping;

    public override bool CanRead => (this._eAccess & FileMapAccess.Read) != 0;

    public override bool CanSeek => true;

    public override bool CanWrite => (this._eAccess & FileMapAccess.Write) != 0;

    /// <summary>
    /// Flushes just the bytes of the cached view; if no view has been mapped yet, there is nothing
    /// to flush.
    /// </summary>
    public override void Flush()
    {
      if (this._pCachedView == null || this._pCachedView.IsInvalid)
        return;
      Win32.FlushViewOfFile(this._pCachedView, (uint) this._cbView);
    }

    public override long Length => this._cbLength;

    /// <summary>
    /// No bounds check here; writes past Length fail in _IterateDataWorker, and reads there return
    /// fewer bytes.
    /// </summary>
    public override long Position
    {
      get => this._oPosition;
      set => this._oPosition = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      // Clamps count to the bytes left, so a read at or past Length returns 0 instead of throwing
      // in the worker; for example, 100 requested with 30 left reads 30.
      count = (int) Math.Min(count, Math.Max(0L, this._cbLength - this._oPosition));
      return this._IterateDataWorker(buffer, offset, count, new MemoryMappedFileStream.OnData(MemoryMappedFileStream._OnDataRead));
    }

    private static void _OnDataRead(byte[] buffer, int offset, IntPtr pbData, int cbToCopy)
    {
      Marshal.Copy(pbData, buffer, offset, cbToCopy);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      // Count is not clamped, so a write running past Length throws ArgumentOutOfRangeException
      // before any byte is copied.
      this._IterateDataWorker(buffer, offset, count, new MemoryMappedFileStream.OnData(MemoryMappedFileStream._OnDataWrite));
    }

    private static void _OnDataWrite(byte[] buffer, int offset, IntPtr pbData, int cbToCopy)
    {
      Marshal.Copy(buffer, offset, pbData, cbToCopy);
    }

    /// <summary>
    /// Copies count bytes between buffer and the section at the current position, one aligned view
    /// at a time, then advances the position and returns count.
    /// </summary>
    private int _IterateDataWorker(
      byte[] buffer,
      int offset,
      int count,
      MemoryMappedFileStream.OnData onData)
    {
      long cbRemaining = this._cbLength - this._oPosition;
      if (count > cbRemaining)
        throw new ArgumentOutOfRangeException();
      if (count != 0)
      {
        long oAbsolute = this._oStart + this._oPosition;
        // Rounds the absolute offset down to a view boundary and keeps the remainder as the offset
        // inside the view; with a granularity of 65536, offset 70000 gives view start 65536 and
        // in-view offset 4464.
        long oViewStart = oAbsolute / MemoryMappedFileStream.cbAllocationGranularity * MemoryMappedFileStream.cbAllocationGranularity;
        int cbViewOffset = (int) (oAbsolute % MemoryMappedFileStream.cbAllocationGranularity);
        // The first view covers the rest of that granularity block but goes no further than the
        // section end; in the example, with 100000 bytes remaining, it is min(65536, 104464) =
        // 65536 bytes.
        int cbViewSize = (int) Math.Min(MemoryMappedFileStream.cbAllocationGranularity, cbRemaining + cbViewOffset);
        int cbDone = 0;
        do
        {
          // The cached view is reused only when it starts at the same boundary and is at least as
          // large; otherwise it is unmapped and a new one is mapped with the stream's access.
          if (this._pCachedView == null || this._pCachedView.IsInvalid || this._oViewStart != oViewStart || this._cbView < cbViewSize)
          {
            if (this._pCachedView != null)
            {
              this._pCachedView.Close();
              this._pCachedView = null;
            }
            this._pCachedView = Win32.MapViewOfFile(this._hFileMapping, this._eAccess, (uint) (oViewStart >> 32), (uint) oViewStart, (uint) cbViewSize);
            if (this._pCachedView.IsInvalid)
              Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            this._oViewStart = oViewStart;
            this._cbView = cbViewSize;
          }
          // Copies up to the end of the current view, so in the example the first chunk is at most
          // 65536 - 4464 = 61072 bytes.
          int cbChunk = Math.Min(count - cbDone, this._cbView - cbViewOffset);
          onData(buffer, offset + cbDone, new IntPtr(this._pCachedView.DangerousGetHandle().ToInt64() + cbViewOffset), cbChunk);
          cbDone += cbChunk;
          cbRemaining -= cbChunk;
          // Later views start at the next boundary with no offset inside the view.
          oViewStart += MemoryMappedFileStream.cbAllocationGranularity;
          cbViewOffset = 0;
          cbViewSize = (int) Math.Min(MemoryMappedFileStream.cbAllocationGranularity, cbRemaining);
        }
        while (cbDone < count);
        // The position moves only after every chunk is copied, so if a mapping fails partway the
        // exception leaves it unchanged.
        this._oPosition += cbDone;
      }
      return count;
    }

    /// <summary>
    /// Sets the position without checking range; a negative or past-end position only fails on the
    /// next write, or on the next read when negative.
    /// </summary>
    public override long Seek(long offset, System.IO.SeekOrigin origin)
    {
      switch (origin)
      {
        case System.IO.SeekOrigin.Begin:
          this._oPosition = offset;
          break;
        case System.IO.SeekOrigin.Current:
          this._oPosition += offset;
          break;
        case System.IO.SeekOrigin.End:
          this._oPosition = this._cbLength + offset;
          break;
      }
      return this._oPosition;
    }

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Unmaps the cached view before closing the mapping handle, and nulls both fields so a second
    /// Close releases nothing more here.
    /// </summary>
    public override void Close()
    {
      if (this._pCachedView != null)
      {
        this._pCachedView.Close();
        this._pCachedView = null;
      }
      if (this._hFileMapping != null)
      {
        this._hFileMapping.Close();
        this._hFileMapping = null;
      }
      base.Close();
    }

    private static void _TranslateCreateFileOptions(
      System.IO.FileAccess access,
      System.IO.FileShare share,
      out System.IO.FileAccess win32Access,
      out FileMapAccess win32MapAccess,
      out MemoryProtection protection,
      out System.IO.FileShare win32Share)
    {
      win32Access = (System.IO.FileAccess) 0;
      win32MapAccess = (FileMapAccess) 0U;
      protection = (MemoryProtection) 0U;
      // Only exactly Read gives a read-only mapping; Write and ReadWrite both become read-write,
      // since page protection has no write-only mode.
      if (access == System.IO.FileAccess.Read)
      {
        win32Access = System.IO.FileAccess.Read;
        protection = MemoryProtection.PageReadOnly;
        win32MapAccess = FileMapAccess.Read;
      }
      else
      {
        win32Access = System.IO.FileAccess.ReadWrite;
        protection = MemoryProtection.PageReadWrite;
        win32MapAccess = FileMapAccess.Write | FileMapAccess.Read;
      }
      // Sharing flags pass through unchanged.
      win32Share = share;
    }

    /// <summary>
    /// Runs once before first use, so every view calculation sees the granularity.
    /// </summary>
    static MemoryMappedFileStream()
    {
      SystemInfo lpSystemInfo = default(SystemInfo);
      Win32.GetSystemInfo(ref lpSystemInfo);
      MemoryMappedFileStream.cbAllocationGranularity = (int) lpSystemInfo.allocationGranularity;
    }
  }
}
