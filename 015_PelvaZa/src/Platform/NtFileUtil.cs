/*
 * Renames an open file through NtSetInformationFile. It builds a FILE_RENAME_INFORMATION block in
 * unmanaged memory and returns the raw NTSTATUS, which is zero on success.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace PelvaZa.Platform
{
  public static class NtFileUtil
  {
    public static int NtSetInformationFileRename(
      SafeFileHandle fileHandle,
      bool replaceIfExists,
      IntPtr rootDirectory,
      string fileName)
    {
      byte[] bytes = Encoding.Unicode.GetBytes(fileName);
      int fileNameOffset = (int) Marshal.OffsetOf(typeof (Win32.FILE_RENAME_INFORMATION), "FileName0");
      // The name overwrites FileName0 and the bytes after it, so the buffer is the larger of the
      // header plus the name and the struct size; a name of "a.txt" adds 10 bytes.
      int cbBuffer = Math.Max(fileNameOffset + bytes.Length, Marshal.SizeOf(typeof (Win32.FILE_RENAME_INFORMATION)));
      IntPtr pBuffer = Marshal.AllocHGlobal(cbBuffer);
      try
      {
        Marshal.StructureToPtr<Win32.FILE_RENAME_INFORMATION>(new Win32.FILE_RENAME_INFORMATION()
        {
          ReplaceIfExists = replaceIfExists,
          RootDirectory = rootDirectory,
          FileNameLength = (uint) bytes.Length,
          FileName0 = 0
        }, pBuffer, false);
        Marshal.Copy(bytes, 0, IntPtr.Add(pBuffer, fileNameOffset), bytes.Length);
        Win32.IO_STATUS_BLOCK ioStatusBlock;
        return Win32.NtSetInformationFile(fileHandle.DangerousGetHandle(), out ioStatusBlock, pBuffer, cbBuffer, Win32.FILE_INFORMATION_CLASS.FileRenameInformation);
      }
      finally
      {
        // Runs even when the call throws.
        Marshal.FreeHGlobal(pBuffer);
      }
    }
  }
}
