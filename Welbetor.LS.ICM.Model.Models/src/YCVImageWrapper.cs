using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The protocol's channel of an image (by the channel number of its description), through the
    /// lookup the program sets at its start.
    /// </summary>
    public static class YCVImageWrapper
    {
        public static Func<int, Channel> GetChannelFromChannelNumberDeleg { get; set; }

        public static Channel GetChannel(YCVImage image)
        {
            return GetChannelFromChannelNumberDeleg(image.Description.ChannelNumber);
        }

        /// <summary>
        /// The image as an 8-bit gray bitmap: min and below black, max and above white, linear between.
        /// </summary>
        public static BitmapSource ToGrayScaledBitmap(this YCVImage image, int min, int max)
        {
            return ToGray8Bitmap(image.Width, image.Height, i => image.data[i], min, max);
        }

        /// <summary>
        /// An 8-bit gray bitmap of width x height pixels whose i-th pixel is value(i) scaled from
        /// min..max to 0..255.
        /// </summary>
        internal static BitmapSource ToGray8Bitmap(int width, int height, Func<int, double> value, double min, double max)
        {
            double range = Math.Max(double.Epsilon, max - min);
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)Math.Round(255 * Math.Min(1d, Math.Max(0d, (value(i) - min) / range)));
            }
            var bitmap = BitmapSource.Create(width, height, YCVImage.Dpi, YCVImage.Dpi, PixelFormats.Gray8, null, pixels, width);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
