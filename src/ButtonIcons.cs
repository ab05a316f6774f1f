using System.Windows.Media;

namespace HipEye2
{
    /// <summary>
    /// The icons a camera window button can show, by the index kept in its ButtonSettings.
    /// </summary>
    public static class ButtonIcons
    {
        public enum ImageDefinition
        {
            UNLOCK = 0,
            LIGHT = 1,
            CAMERA = 2
        }

        public static ImageSource GetIcon(ImageDefinition icon)
        {
            return GetIcon((int)icon);
        }

        public static ImageSource GetIcon(int icon)
        {
            System.Drawing.Bitmap[] bitmaps = { Properties.Resources.unlock, Properties.Resources.light, Properties.Resources.extcamera };
            return ImageConverter.ConvertImageToBitmapImage(bitmaps[icon]);
        }
    }
}
