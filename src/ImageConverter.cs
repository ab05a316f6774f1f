/*
 * Encodes a System.Drawing image as PNG into a memory buffer and decodes that buffer into a WPF
 * BitmapImage.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace HipEye2
{
    public static class ImageConverter
    {
        /// <summary>
        /// Converts a System.Drawing image into a frozen WPF bitmap, which any thread may use.
        /// </summary>
        public static BitmapImage ConvertImageToBitmapImage(System.Drawing.Image image)
        {
            using(MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }
    }
}
