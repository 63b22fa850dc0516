/*
 * Turns a resource icon into a WPF image by saving its bitmap as PNG into memory and decoding it
 * back.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace TelvoVex.UI.Icons
{
    public class IconUtil
    {
        public static BitmapImage ConvertToImage(PelvaZa.Core.Images.Icon.ResourceIcon icon)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                icon.GetBitmap().Save(ms, ImageFormat.Png);
                // Rewind so the decoder reads from the start of the PNG data.
                ms.Position = 0;

                BitmapImage tempImage = new BitmapImage();
                tempImage.BeginInit();
                tempImage.StreamSource = ms;
                // OnLoad reads all pixels during EndInit, so the image stays usable after the
                // stream is disposed.
                tempImage.CacheOption = BitmapCacheOption.OnLoad;
                tempImage.EndInit();

                return tempImage;
            }
        }
    }
}
