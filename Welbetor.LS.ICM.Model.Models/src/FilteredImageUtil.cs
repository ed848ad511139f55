using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Data;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Bitmaps of the analysis methods' filtered images. A float image holds values from 0 to 1 that
    /// stand for the intensities from its description's MinIntensity to MaxIntensity.
    /// </summary>
    public static class FilteredImageUtil
    {
        /// <summary>
        /// The intensity range mean - 3 sigma .. mean + 3 sigma of a float image, kept within the
        /// intensities the image stands for.
        /// </summary>
        public static Tuple<int, int> GetSigmaMinMax(FilteredImage image)
        {
            int low = image.Description.MinIntensity;
            int high = image.Description.MaxIntensity;
            float[] data = image.FloatData;
            if (data == null || data.Length == 0)
            {
                return Tuple.Create(low, high);
            }
            double mean = data.Average(v => (double)v);
            double sigma = Math.Sqrt(data.Average(v => (v - mean) * (v - mean)));
            double scale = high - low;
            int min = Math.Max(low, (int)Math.Round(low + (mean - 3 * sigma) * scale));
            int max = Math.Min(high, (int)Math.Round(low + (mean + 3 * sigma) * scale));
            return Tuple.Create(min, Math.Max(min + 1, max));
        }

        /// <summary>
        /// A float image as an 8-bit gray bitmap: its values are turned into the intensities of
        /// valueMinMax (0 into Item1, 1 into Item2; the image's own range when null), and those are
        /// drawn from displayMinMax.Item1 (black) to Item2 (white) (the whole value range when null).
        /// </summary>
        public static BitmapSource Float32ToGrayScaledBitmap(FilteredImage image, Tuple<int, int> displayMinMax, Tuple<int, int> valueMinMax)
        {
            var values = valueMinMax ?? Tuple.Create(image.Description.MinIntensity, image.Description.MaxIntensity);
            var display = displayMinMax ?? values;
            double scale = values.Item2 - values.Item1;
            return YCVImageWrapper.ToGray8Bitmap(image.Width, image.Height, i => values.Item1 + image.FloatData[i] * scale, display.Item1, display.Item2);
        }

        /// <summary>
        /// A binary image as a colour mask: the set pixels in color with the given alpha, the others
        /// transparent.
        /// </summary>
        public static BitmapSource ToBinaryImageBitmap(FilteredImage image, Color color, byte alpha)
        {
            var pixels = new byte[image.Width * image.Height * 4];
            for (int i = 0; i < image.Width * image.Height; i++)
            {
                if (image.BinaryData[i] != 0)
                {
                    pixels[i * 4] = color.B;
                    pixels[i * 4 + 1] = color.G;
                    pixels[i * 4 + 2] = color.R;
                    pixels[i * 4 + 3] = alpha;
                }
            }
            var bitmap = BitmapSource.Create(image.Width, image.Height, YCVImage.Dpi, YCVImage.Dpi, PixelFormats.Bgra32, null, pixels, image.Width * 4);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
