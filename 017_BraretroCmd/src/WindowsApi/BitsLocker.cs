/*
 * Locks the whole area of a bitmap, in its own pixel format, when constructed and unlocks it on
 * Dispose, so a using block bounds direct access to BitmapData.
 */
using System;

namespace Braretro.Cmd.WindowsApi
{
	using System.Drawing.Imaging;
	using bitmap = System.Drawing.Bitmap;
	using rectangle = System.Drawing.Rectangle;

	public class BitsLocker : IDisposable
	{
		public System.Drawing.Bitmap Image { get; private set; }

		public System.Drawing.Imaging.BitmapData BitmapData { get; private set; }

		public BitsLocker(bitmap image, ImageLockMode imageLockMode)
		{
			Image = image;
            BitmapData = Image.LockBits(new rectangle(0, 0, Image.Width, Image.Height), imageLockMode, image.PixelFormat);
		}

		public void Dispose()
		{
			Image.UnlockBits(BitmapData);
		}
	}
}
