/*
 * Builds icons as two raw byte arrays, a group-icon header and the image data, and turns them into
 * PE resource entries. _CreateTheParts takes the image from a BMP encoding of the icon's bitmap
 * and the mask from the tail of the icon saved as .ico. It writes a one-image header whose 14-byte
 * entry ends in id 1. GetAssociatedIcon does this for the shell's small and large icons, and
 * _MergeIcons joins them into a two-image header with ids 1 and 2. CreateIconResourceTable then
 * emits an RT_ICON entry per image and an RT_GROUP_ICON entry holding the header.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Braretro.Common.Utility.Win32;
using PelvaZa.Core.Images.PE;

namespace PelvaZa.Core.Images.Icon
{
	public class PowerIcon
	{
		/// <summary>
		/// A 6-byte header plus one 14-byte entry per image; each entry's last two bytes are the
		/// image's resource id.
		/// </summary>
		private byte[] _icoHeader;
		/// <summary>
		/// Image data for each image, back to back; bytes 14-17 of each entry give that image's
		/// length.
		/// </summary>
		private byte[] _icoData;

		public static PowerIcon GetAssociatedIcon(string sFilePath)
		{
			System.Drawing.Icon smallIcon = ExtractIcon.GetIcon(sFilePath, Win32Api.ImageSizeType.SmallIcon);
			Bitmap smallBitmap = smallIcon.ToBitmap();
			PowerIcon smallPowerIcon = new PowerIcon();
			smallPowerIcon._CreateTheParts(smallIcon, smallBitmap);

			System.Drawing.Icon largeIcon = ExtractIcon.GetIcon(sFilePath, Win32Api.ImageSizeType.LargeIcon);
			Bitmap largeBitmap = largeIcon.ToBitmap();
			PowerIcon largePowerIcon = new PowerIcon();
			largePowerIcon._CreateTheParts(largeIcon, largeBitmap);

			return _MergeIcons(smallPowerIcon, largePowerIcon);
		}

		public static PowerIcon FromIco(string sIcoPath)
		{
			System.Drawing.Icon sIcon = new System.Drawing.Icon(sIcoPath);
			Bitmap sBitmap = sIcon.ToBitmap();
			PowerIcon sPowerIcon = new PowerIcon();
			sPowerIcon._CreateTheParts(sIcon, sBitmap);
			return sPowerIcon;
		}

		public static PowerIcon ConvertToIcon(string sFilePath)
		{
			return null;
		}

		private static PowerIcon _MergeIcons(PowerIcon icon1, PowerIcon icon2)
		{
			// 6 header bytes plus two 14-byte entries.
			byte[] header = new byte[34];
			for (int i = 0; i < icon1._icoHeader.Length; ++i)
			{
				header[i] = icon1._icoHeader[i];
			}

			header[4] = 2; // Icon: 2 images. 

			for (int i = icon1._icoHeader.Length; i < header.Length; ++i)
			{
				// Copies icon2's entry, which starts at its offset 6, into bytes 20-33.
				header[i] = icon2._icoHeader[6 + i - icon1._icoHeader.Length];
			}

			header[32] = 2; // Id.

			byte[] data = new byte[icon1._icoData.Length + icon2._icoData.Length];
			for (int i = 0; i < icon1._icoData.Length; ++i)
			{
				data[i] = icon1._icoData[i];
			}
			for (int i = 0; i < icon2._icoData.Length; ++i)
			{
				data[i + icon1._icoData.Length] = icon2._icoData[i];
			}

			PowerIcon merged = new PowerIcon();
			merged._icoHeader = header;
			merged._icoData = data;

			return merged;
		}

		private PowerIcon()
		{
		}

		private void _CreateTheParts(System.Drawing.Icon icon, Bitmap bitmap)
		{
			// ***** Step 1 *****
			MemoryStream ms = new MemoryStream();
			ms.Seek(0, SeekOrigin.Begin);
			// Saved in .ico form only to take its mask bytes, which come last in the file.
			icon.Save(ms);
			byte[] iconBytes = new byte[ms.Length];
			ms.Seek(0, SeekOrigin.Begin);
			ms.Read(iconBytes, 0, (int)ms.Length);

			ms.Close();
			ms.Dispose();

			// ***** Step 2 *****
			ms = new MemoryStream();
			ms.Seek(0, SeekOrigin.Begin);
			// In the BMP file the info header follows a 14-byte file header, so width sits at 18,
			// height at 22, planes at 26 and bit count at 28. Only the low byte of width and
			// height is read.
			bitmap.Save(ms, ImageFormat.Bmp);
			byte[] bitmapBytes = new byte[ms.Length];
			ms.Seek(0, SeekOrigin.Begin);
			ms.Read(bitmapBytes, 0, (int)ms.Length);

			// ***** Step 3 *****
			// Get width.
			int width = bitmapBytes[18];
			// Get height.
			int height = bitmapBytes[22];

			// ***** Step 4 *****
			// Calculate length of Palette Data.
			int lenOfPaleteData = ((width + 31) / 32) * 4 * height;

			// Mask rows are padded to a multiple of 4 bytes, e.g. 32 x 32 / 8
			// = 128.
			byte[] paletteData = new byte[lenOfPaleteData];
			// For a 16-pixel icon: (16 + 31) / 32 = 1, × 4 = 4 bytes per row, × 16 rows = 64 mask
			// bytes, copied from the end of the .ico.
			for (int i = 0; i < lenOfPaleteData; ++i)
			{
				paletteData[i] = iconBytes[i + (iconBytes.Length - lenOfPaleteData)];
			}

			// ***** Step 5 *****
			int lenNewIcon = bitmapBytes.Length - 14 + paletteData.Length;
			// The length written little-endian into bytes 14-17 is the BMP without its file header
			// plus the mask; for example, a 1078-byte BMP with 64 mask bytes gives 1078 - 14 + 64
			// = 1128.
			_icoHeader = new byte[]
			{
				0, 0, // Reserved. 
				1, 0, // Image Type: 1 for icon, 2 for cursor. 
				1, 0, // Number of iamges in the file. 
				
				// Image directory. 
				bitmapBytes[18], 
				bitmapBytes[22], 
				_BitToColorCount(bitmapBytes[28]), 
				0, 
				bitmapBytes[26], 
				bitmapBytes[27], 
				bitmapBytes[28], 
				bitmapBytes[29], 
				(byte)(lenNewIcon % 256), 
				(byte)((lenNewIcon / 256) % 256), 
				(byte)(((lenNewIcon / 256) / 256) % 256), 
				(byte)((((lenNewIcon / 256) / 256) / 256) % 256), 
				1, 0
			};

			// ***** Step 6 *****
			byte[] bitmapDataWithoutHeader = new byte[bitmapBytes.Length - 14];
			for (int i = 0; i < bitmapDataWithoutHeader.Length; ++i)
			{
				bitmapDataWithoutHeader[i] = bitmapBytes[i + 14];
			}
			// Offsets 8-11 of the info header hold the height; doubling it makes the header cover
			// both the color rows and the mask rows.
			int h = bitmapDataWithoutHeader[8] + 256 * bitmapDataWithoutHeader[9] + 256 * 256 * bitmapDataWithoutHeader[10] + 256 * 256 * 256 * bitmapDataWithoutHeader[11];
			h *= 2;
			bitmapDataWithoutHeader[8] = (byte)(h % 256);
			bitmapDataWithoutHeader[9] = (byte)((h / 256) % 256);
			bitmapDataWithoutHeader[10] = (byte)(((h / 256) / 256) % 256);
			bitmapDataWithoutHeader[11] = (byte)((((h / 256) / 256) / 256) % 256);

			_icoData = new byte[bitmapDataWithoutHeader.Length + paletteData.Length];
			for (int i = 0; i < bitmapDataWithoutHeader.Length; ++i)
			{
				_icoData[i] = bitmapDataWithoutHeader[i];
			}
			for (int i = 0; i < paletteData.Length; ++i)
			{
				_icoData[bitmapDataWithoutHeader.Length + i] = paletteData[i];
			}
		}

		private static void _CompareOutputIco(System.Drawing.Icon icon)
		{
		}

		/// <summary>
		/// Returns the color-count byte for the directory: 16 for 4-bit, 1 for 1-bit, 0 otherwise.
		/// </summary>
		private static byte _BitToColorCount(byte iBitCount)
		{
			switch (iBitCount)
			{
				case 1:
					return 1;
				case 4:
					return 0x10;
			}

			// If the color count >= 256, then. 
			return 0;
		}

		/// <summary>
		/// RT_ICON comes first in the table, then RT_GROUP_ICON.
		/// </summary>
		public ResourceTable CreateIconResourceTable()
		{
			ResourceTable rt = new ResourceTable();
			_CreateIconEntry(rt.IdEntries);

			return rt;
		}

		private void _CreateIconEntry(System.Collections.ArrayList rt)
		{
			ResourceEntry iconEntry = new ResourceEntry();
			iconEntry.CodePage = 0;
			iconEntry.Data = null;
			iconEntry.Id = (uint)ResourceEntry.ResourceTypeId.Rt_icon;
			iconEntry.Name = null;
			iconEntry.ResourceTable = new ResourceTable();

			_CreateIconSubEntry(iconEntry.ResourceTable.IdEntries);

			rt.Add(iconEntry);

			rt.Add(_CreateGroupIconEntry(_icoHeader));
		}

		private void _CreateIconSubEntry(System.Collections.ArrayList idEntries)
		{
			byte[] xorBytes = null;
			byte[] andBytes = null;

			// Byte 4 is the image count. With two images, the first entry's length (bytes 14-17)
			// splits the data into the first image and everything after it.
			if (_icoHeader[4] > 1)
			{
				int lenXorBytes = 0;
				lenXorBytes += _icoHeader[14];
				lenXorBytes += _icoHeader[15] * 256;
				lenXorBytes += _icoHeader[16] * 256 * 256;
				lenXorBytes += _icoHeader[17] * 256 * 256 * 256;

				xorBytes = new byte[lenXorBytes];
				for (int i = 0; i < lenXorBytes; ++i)
				{
					xorBytes[i] = _icoData[i];
				}

				andBytes = new byte[_icoData.Length - lenXorBytes];
				for (int i = 0; i < andBytes.Length; ++i)
				{
					andBytes[i] = _icoData[lenXorBytes + i];
				}
			}
			else
			{
				xorBytes = _icoData;
				andBytes = null;
			}

			// Each image becomes id → language 1033 → data; the first image is id 1.
			ResourceEntry re = new ResourceEntry();
			re.CodePage = 0;
			re.Data = null;
			re.Id = 1;
			re.Name = null;
			re.ResourceTable = new ResourceTable();

			ResourceEntry re2 = new ResourceEntry();
			re.ResourceTable.IdEntries.Add(re2);
			re2.CodePage = 0;
			re2.Data = xorBytes;
			re2.Id = 1033;
			re2.Name = null;
			re2.ResourceTable = null;

			idEntries.Add(re);

			if (andBytes != null)
			{
				// The second image goes under id 2, matching the id _MergeIcons writes into the
				// header.
				re = new ResourceEntry();
				re.CodePage = 0;
				re.Data = null;
				re.Id = 2;
				re.Name = null;
				re.ResourceTable = new ResourceTable();

				re2 = new ResourceEntry();
				re.ResourceTable.IdEntries.Add(re2);
				re2.CodePage = 0;
				re2.Data = andBytes;
				re2.Id = 1033;
				re2.Name = null;
				re2.ResourceTable = null;

				idEntries.Add(re);
			}
		}

		private static ResourceEntry _CreateGroupIconEntry(byte[] header)
		{
			ResourceEntry groupIconEntry = new ResourceEntry();
			groupIconEntry.CodePage = 0;
			groupIconEntry.Data = null;
			groupIconEntry.Id = (uint)ResourceEntry.ResourceTypeId.Rt_groupIcon;
			groupIconEntry.Name = null;
			groupIconEntry.ResourceTable = new ResourceTable();

			ResourceEntry re = new ResourceEntry();
			groupIconEntry.ResourceTable.IdEntries.Add(re);
			re.CodePage = 0;
			re.Data = null;
			// The group icon is stored as id 2, with language 1033 and the header bytes as data.
			re.Id = 2;
			re.Name = null;
			re.ResourceTable = new ResourceTable();

			ResourceEntry re2 = new ResourceEntry();
			re.ResourceTable.IdEntries.Add(re2);
			re2.CodePage = 0;
			re2.Id = 1033;
			re2.Name = null;
			re2.ResourceTable = null;
			re2.Data = header;

			return groupIconEntry;
		}
	}
}
