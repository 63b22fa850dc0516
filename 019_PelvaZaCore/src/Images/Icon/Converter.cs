/*
 * Builds icon files in memory from bitmaps, and can also write an icon out as a plain image.
 * _BitmapsToIconStructs checks the inputs and fills one directory entry and one ICONIMAGE per
 * bitmap, computing each image's file offset as it goes. BitmapsToIcon then serializes the
 * directory followed by the images in the same order, so those offsets hold, and passes the stream
 * to ResourceIcon.CreateResource. Any input that fails the checks yields null rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PelvaZa.Core.Images.Icon
{
	public class Converter
	{
		/// <summary>
		/// Only static members; no instances are created.
		/// </summary>
		private Converter()
		{
		}

		/// <summary>
		/// Writes the icon as one image of the given format (PNG, BMP, ...) at the icon's size.
		/// </summary>
		public static void IconToImageFormatStream(System.Drawing.Icon icon, Stream stream, ImageFormat format)
		{
			// The temporary bitmap is disposed here; the caller keeps ownership of the stream.
			using (Bitmap bmp = icon.ToBitmap())
			{
				bmp.Save(stream, format);
			}
		}

		public static ResourceIcon BitmapToIcon(Bitmap img)
		{
			List<System.Drawing.Bitmap> bmpList = new List<System.Drawing.Bitmap>();
			bmpList.Add(img);
			return BitmapsToIcon(bmpList);
		}

		/// <summary>
		/// Returns null for an empty list, for a pixel format other than 24bpp RGB or 32bpp
		/// RGB/ARGB, or for a side over 255 pixels.
		/// </summary>
		public static ResourceIcon BitmapsToIcon(List<Bitmap> images)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					ICONDIR IconDir = new ICONDIR();
					List<ICONIMAGE> Iconimages = new List<ICONIMAGE>();
					if (!_BitmapsToIconStructs(images, IconDir, Iconimages))
					{
						return null;
					}
					IconDir.Save(writer);
					foreach (ICONIMAGE OneIcon in Iconimages)
					{
						OneIcon.Save(writer);
					}
					return ResourceIcon.CreateResource(stream);
				}
			}
		}

		private static bool _BitmapsToIconStructs(List<Bitmap> images, ICONDIR iconDir, List<ICONIMAGE> iconImgs)
		{
			if (images.Count == 0)
			{
				return false;
			}
			foreach (Bitmap Bmp in images)
			{
				if (Bmp.PixelFormat != PixelFormat.Format24bppRgb && Bmp.PixelFormat != PixelFormat.Format32bppArgb && Bmp.PixelFormat != PixelFormat.Format32bppRgb)
				{
					return false;
				}
				// Directory entries keep width and height in one byte each, so larger sides are
				// refused.
				if (Bmp.Width > 0xff || Bmp.Height > 0xff)
				{
					return false;
				}
			}
			// The first image starts right after the directory; for example, two images give 6 +
			// 16 × 2 = 38.
			uint IconSizeOnDisk = ICONDIR.SizeOf + ICONDIRENTRY.SizeOf * ((uint)images.Count);
			iconDir.Entries = new ICONDIRENTRY[images.Count];
			for (int i = 0; i < images.Count; i++)
			{
				Bitmap Bmp = images[i];
				iconDir.Entries[i] = new ICONDIRENTRY();
				iconDir.Entries[i].Width = (byte)Bmp.Width;
				iconDir.Entries[i].Height = (byte)Bmp.Height;
				// BitCount is only set when the bitmap has no palette entries; otherwise it stays
				// 0.
				if ((Bmp.Palette == null) || (Bmp.Palette.Entries.Length == 0))
				{
					switch (Bmp.PixelFormat)
					{
						case PixelFormat.Format24bppRgb:
							iconDir.Entries[i].BitCount = 24;
							break;
						case PixelFormat.Format32bppArgb:
						case PixelFormat.Format32bppRgb:
							iconDir.Entries[i].BitCount = 32;
							break;
					}
				}
				// Gives 2^BitCount for 8 bits or fewer, else 0. So 24 and 32 bits give 0, and a
				// BitCount left at 0 gives 1.
				iconDir.Entries[i].ColorCount = (byte)((iconDir.Entries[i].BitCount <= 8) ? Math.Pow(2.0, (double)iconDir.Entries[i].BitCount) : 0.0);
				iconDir.Entries[i].Planes = 1;
				iconDir.Entries[i].ImageOffset = IconSizeOnDisk;
				ICONIMAGE iconImg = new ICONIMAGE();
				iconImgs.Add(iconImg);
				iconImg.Header = new BITMAPINFOHEADER();
				iconImg.Header.BitCount = iconDir.Entries[i].BitCount;
				iconImg.Header.ImportantColors = 0;
				iconImg.Header.ColorsUsed = 0;
				iconImg.Header.Compression = 0;
				iconImg.Header.SizeImage = 0;
				// Doubled to cover color and mask rows; GetBytesInRegion halves it again.
				iconImg.Header.Height = Bmp.Height * 2;
				iconImg.Header.Width = Bmp.Width;
				// A 16 × 16 32-bit image gives 64 bytes per row × 16 = 1024 color bytes. Its mask
				// rows are 2 bytes padded to 4, so × 16 = 64 mask bytes.
				iconImg.ColorData = new byte[iconImg.GetBytesInRegion(iconImg.Header.BitCount)];
				iconImg.Transparency = new byte[iconImg.GetBytesInRegion(1)];
				iconImg.Colors = new RGBQUAD[0];
				// With the example above this is 40 + 1024 + 64 = 1128, and the running offset
				// moves past it for the next entry.
				iconDir.Entries[i].BytesInResource = iconImg.SizeOf;
				IconSizeOnDisk += iconDir.Entries[i].BytesInResource;
				int DataPos = 0;
				switch (Bmp.PixelFormat)
				{
					case PixelFormat.Format24bppRgb:
						// Rows are written bottom-up in blue, green, red order, as BMP data is
						// stored.
						for (int y = Bmp.Height - 1; y >= 0; y--)
						{
							for (int x = 0; x < Bmp.Width; x++)
							{
								Color pix = Bmp.GetPixel(x, y);
								iconImg.ColorData[DataPos++] = pix.B;
								iconImg.ColorData[DataPos++] = pix.G;
								iconImg.ColorData[DataPos++] = pix.R;
							}
							// Rounds the row up to a multiple of 4 bytes; a 5-pixel row of 15
							// bytes ends at 16.
							DataPos = (DataPos + 3) & ~3;
						}
						for (int i2 = 0; i2 < iconImg.Transparency.Length; i2++)
						{
							iconImg.Transparency[i2] = 0;
						}
						break;
					case PixelFormat.Format32bppArgb:
					case PixelFormat.Format32bppRgb:
						{
							// A pixel whose alpha is below 127 gets its mask bit set, filling each
							// mask byte from the most significant bit down.
							int alphacutoff = 127;
							int transparencyByteIndex = 0;
							byte biggestBit = 128;
							for (int y = Bmp.Height - 1; y >= 0; y--)
							{
								for (int x = 0; x < Bmp.Width; x++)
								{
									Color pix = Bmp.GetPixel(x, y);
									iconImg.ColorData[DataPos++] = pix.B;
									iconImg.ColorData[DataPos++] = pix.G;
									iconImg.ColorData[DataPos++] = pix.R;
									iconImg.ColorData[DataPos++] = pix.A;
									if (pix.A < alphacutoff)
									{
										iconImg.Transparency[transparencyByteIndex] = (byte)(iconImg.Transparency[transparencyByteIndex] | biggestBit);
									}
									// Mask rows are padded to 4 bytes; the index advances per 8
									// pixels and is realigned at the end of each row.
									if (biggestBit == 1)
									{
										biggestBit = 128;
										transparencyByteIndex++;
									}
									else
									{
										biggestBit = (byte)(biggestBit >> 1);
									}
								}
								// A row that ends inside a byte closes that byte. For example, 12
								// pixels fill one byte and half of the next, so the index becomes
								// 2 and then rounds up to 4.
								if (biggestBit != 128)
								{
									biggestBit = 128;
									transparencyByteIndex++;
								}
								transparencyByteIndex = (transparencyByteIndex + 3) & ~3;
							}
							break;
						}
				}
			}
			return true;
		}
	}
}
