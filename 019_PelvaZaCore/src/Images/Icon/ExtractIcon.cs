/*
 * Fetches the shell's icon for a path at a chosen size through SHGetFileInfo. It then clones the
 * icon into a managed Icon and frees the native handle, so the result does not depend on it.
 * SHGFI_USEFILEATTRIBUTES with FILE_ATTRIBUTE_NORMAL lets the shell pick the icon from the path's
 * type without opening the file.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Braretro.Common.Utility.Win32;

namespace PelvaZa.Core.Images.Icon
{
	public class ExtractIcon
	{
		private ExtractIcon()
		{
		}

		/// <summary>
		/// Releases the HICON that SHGetFileInfo hands back.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool DestroyIcon(IntPtr hIcon);

		public static System.Drawing.Icon GetIcon(string strPath, Braretro.Common.Utility.Win32.Win32Api.ImageSizeType imageSizeType)
		{
			Win32Api.SHFILEINFO shfi = new Win32Api.SHFILEINFO(true);
			int cbFileInfo = System.Runtime.InteropServices.Marshal.SizeOf(shfi);
			Win32Api.SHGFI uFlags;
			switch (imageSizeType)
			{
				case Win32Api.ImageSizeType.SmallIcon:
					uFlags = (Win32Api.SHGFI.SHGFI_ICON | Win32Api.SHGFI.SHGFI_SMALLICON | Win32Api.SHGFI.SHGFI_USEFILEATTRIBUTES);
					break;
				case Win32Api.ImageSizeType.LargeIcon:
					uFlags = (Win32Api.SHGFI.SHGFI_ICON | Win32Api.SHGFI.SHGFI_LARGEICON | Win32Api.SHGFI.SHGFI_USEFILEATTRIBUTES);
					break;
				case Win32Api.ImageSizeType.OpenIcon:
					uFlags = (Win32Api.SHGFI.SHGFI_ICON | Win32Api.SHGFI.SHGFI_OPENICON | Win32Api.SHGFI.SHGFI_USEFILEATTRIBUTES);
					break;
				// Any other size falls back to the small icon.
				default:
					uFlags = (Win32Api.SHGFI.SHGFI_ICON | Win32Api.SHGFI.SHGFI_SMALLICON | Win32Api.SHGFI.SHGFI_USEFILEATTRIBUTES);
					break;
			}
			Braretro.Common.Utility.Win32.Win32Api.SHGetFileInfo(strPath, Braretro.Common.Utility.Win32.Win32Api.FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)cbFileInfo, uFlags);
			// The icon is copied and the handle returned by the shell is destroyed; the result of
			// SHGetFileInfo is not checked.
			System.Drawing.Icon icon;
			using (System.Drawing.Icon shellIcon = System.Drawing.Icon.FromHandle(shfi.hIcon))
			{
				icon = (System.Drawing.Icon)shellIcon.Clone();
			}
			DestroyIcon(shfi.hIcon);
			return icon;
		}
	}
}
