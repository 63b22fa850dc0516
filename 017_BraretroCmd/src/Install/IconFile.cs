using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Braretro.Cmd.Install
{
    public static class IconFile
    {
        /// <summary>
        /// Size in bytes of one icon directory entry. It is also reused as the smallest icon size,
        /// 16 pixels.
        /// </summary>
        private const int ICONDIRENTRY_size = 16;

        /// <summary>
        /// Writes an .ico file made of PNG-compressed images. The output stream must be seekable,
        /// because image data is written ahead of the directory and the position then jumps back.
        /// The input stream must hold an image that System.Drawing can load.
        /// </summary>
        public static void Convert(Stream imageStream, Stream iconStream)
        {
            using (Image image = Image.FromStream(imageStream))
            {
                List<int> iconSizes = new List<int>();
                int maxIconSize = _GetBestIconSize(image);
                iconSizes.Add(maxIconSize);
                // At most two sizes are ever written: the best fit, plus 48 when the best fit is
                // larger than 48.
                if (maxIconSize > 48)
                {
                    // Include a 48x48 icon when we can, because we want 48x48 icon for the Braretro.Ldr itself
                    iconSizes.Add(48);
                }
                // 0-1 reserved, 0
                iconStream.WriteByte(0);
                iconStream.WriteByte(0);
                // 2-3 image type, 1 = icon, 2 = cursor
                iconStream.WriteByte(1);
                iconStream.WriteByte(0);
                // 4-5 number of images
                iconStream.Write(_ConvertIntToLittleEndianShortBytes(iconSizes.Count), 0, 2);
                // Images start after the number of images
                int lastImageOffset = (int)iconStream.Position + 32;
                foreach (int iconSize in iconSizes)
                {
                    using (Image scaledImage = _ScaleImage(image, iconSize))
                    using (MemoryStream imgMem = new MemoryStream())
                    {
                        scaledImage.Save(imgMem, ImageFormat.Png);
                        // The width and height fields are one byte each, so 256 cannot fit and is
                        // stored as 0.
                        byte size = (byte)(iconSize == 256 ? 0 : iconSize);
                        // 6 width, 256 pixels = 0
                        iconStream.WriteByte(size);
                        // 7 height, 256 pixels = 0
                        iconStream.WriteByte(size);
                        // 8 number of colors
                        iconStream.WriteByte(0);
                        // 9 reserved
                        iconStream.WriteByte(0);
                        // 10 number of planes?
                        iconStream.WriteByte(1);
                        // 11
                        iconStream.WriteByte(0);
                        // The bit depth is taken from the scaled copy's pixel format.
                        int bitDepth = Image.GetPixelFormatSize(scaledImage.PixelFormat);
                        // 12 bits per pixel
                        iconStream.Write(_ConvertIntToLittleEndianShortBytes(bitDepth), 0, 2);
                        // 14 image data length
                        iconStream.Write(_ConvertIntToLittleEndianBytes((int)imgMem.Length), 0, 4);
                        // 18 offset of image
                        iconStream.Write(_ConvertIntToLittleEndianBytes(lastImageOffset), 0, 4);

                        // Write image data along
                        // -- Note: To simplify things we do this synchronously
                        var currentStreamPos = iconStream.Position;
                        // Next, change base position in the stream to be the new location we want to write the data
                        iconStream.Position = lastImageOffset;
                        // Need to make sure the position on the image we're copying is from the beginning
                        imgMem.Position = 0;
                        byte[] copyBuffer = new byte[51200];
                        int bytesWritten = 0;
                        while ((bytesWritten = imgMem.Read(copyBuffer, 0, copyBuffer.Length)) != 0)
                        {
                            iconStream.Write(copyBuffer, 0, bytesWritten);
                        }
                        // And finally, go back to the position we were at (which fits the header spec)
                        iconStream.Position = currentStreamPos;

                        // update the offset for the next write
                        lastImageOffset += (int)imgMem.Length;
                    }
                }
            }
        }

        /// <summary>
        /// The result is square and keeps the source pixel format, except that an indexed format
        /// becomes 32bpp ARGB. A non-square source is stretched to fit.
        /// </summary>
        private static Image _ScaleImage(Image image, int size)
        {
            Bitmap bitmap = new Bitmap(size, size, (image.PixelFormat & PixelFormat.Indexed) != 0 ? PixelFormat.Format32bppArgb : image.PixelFormat);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, new Rectangle(0, 0, size, size));
            return bitmap;
        }

        /// <summary>
        /// Returns the largest standard size that is no wider than the image. For example, a width
        /// of 100 gives 64, and 300 gives 256. A width under 16 still gives 16. Only the width is
        /// checked.
        /// </summary>
        private static int _GetBestIconSize(Image image)
        {
            int bestMatch = ICONDIRENTRY_size;
            int[] sizesTestedLargestFirst = new int[] { 0x100, 0x80, 0x40, 0x30, 0x20, ICONDIRENTRY_size };
            for (int i = 0; i < sizesTestedLargestFirst.Length; i++)
            {
                if (image.Width >= sizesTestedLargestFirst[i])
                {
                    bestMatch = sizesTestedLargestFirst[i];
                    break;
                }
            }
            return bestMatch;
        }

        //Helper method to write a value to the stream as if it were a short(2 byte) integer.
        private static byte[] _ConvertIntToLittleEndianShortBytes(int val)
        {
            // Keeps only the low 16 bits. For example, 300 gives bytes 2C 01.
            byte[] shortBytes = new byte[2];
            shortBytes[0] = (byte)(val & 0xFF);
            shortBytes[1] = (byte)((val >> 8) & 0xFF);
            return shortBytes;
        }

        //Helper method to write a value to the stream as if it were a regular integer.
        private static byte[] _ConvertIntToLittleEndianBytes(int val)
        {
            // Writes the low byte first. For example, 0x0102 gives 02 01 00 00.
            byte[] shortBytes = new byte[4];
            shortBytes[0] = (byte)(val & 0xFF);
            shortBytes[1] = (byte)((val >> 8) & 0xFF);
            shortBytes[2] = (byte)((val >> 16) & 0xFF);
            shortBytes[3] = (byte)((val >> 24) & 0xFF);
            return shortBytes;
        }
    }
}
