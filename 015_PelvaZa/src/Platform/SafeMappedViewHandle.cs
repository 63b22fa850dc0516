/*
 * Owns the base address of a mapped view, so disposing or finalizing it unmaps the view; zero and
 * -1 count as invalid, so a failed MapViewOfFile yields an invalid handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;


namespace PelvaZa.Platform
{
  public class SafeMappedViewHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool UnmapViewOfFile(IntPtr address);

    private SafeMappedViewHandle()
      : base(true)
    {
    }

    public SafeMappedViewHandle(IntPtr preexistingPtr, bool ownsHandle)
      : base(ownsHandle)
    {
      this.SetHandle(preexistingPtr);
    }

    protected override bool ReleaseHandle()
    {
      return UnmapViewOfFile(this.handle);
    }
  }
}
