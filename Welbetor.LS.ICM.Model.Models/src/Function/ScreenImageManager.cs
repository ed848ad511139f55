using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.Function
{
    /// <summary>
    /// Colour images for the screen and the exports from the channels' gray images.
    /// </summary>
    public static class ScreenImageManager
    {
        /// <summary>
        /// The images (the n-th drawn with the n-th view setting) coloured with their settings' colours
        /// and added up. A pixel is 0 at the setting's lower contrast and full colour at its upper one
        /// (the image's own minimum and maximum when the setting is automatic). Null images are
        /// skipped; null when there is none.
        /// </summary>
        public static BitmapSource MergeImage(List<YCVImage> images, List<ViewSetting> viewSettings)
        {
            var layers = images.Zip(viewSettings, (image, setting) => new { Image = image, Setting = setting ?? new ViewSetting { Color = Colors.White, IsAuto = true } })
                .Where(layer => layer.Image?.data != null)
                .ToList();
            if (layers.Count == 0)
            {
                return null;
            }
            int width = layers[0].Image.Width;
            int height = layers[0].Image.Height;
            var sum = new int[width * height * 3];
            foreach (var layer in layers)
            {
                var data = layer.Image.data;
                int min, max;
                GetContrast(layer.Setting, data, out min, out max);
                double range = Math.Max(1, max - min);
                var color = layer.Setting.Color;
                int count = Math.Min(data.Length, width * height);
                for (int i = 0; i < count; i++)
                {
                    double level = Math.Min(1d, Math.Max(0d, (data[i] - min) / range));
                    sum[i * 3] += (int)(color.B * level);
                    sum[i * 3 + 1] += (int)(color.G * level);
                    sum[i * 3 + 2] += (int)(color.R * level);
                }
            }
            var pixels = new byte[sum.Length];
            for (int i = 0; i < sum.Length; i++)
            {
                pixels[i] = (byte)Math.Min(255, sum[i]);
            }
            var bitmap = BitmapSource.Create(width, height, YCVImage.Dpi, YCVImage.Dpi, PixelFormats.Bgr24, null, pixels, width * 3);
            bitmap.Freeze();
            return bitmap;
        }

        private static void GetContrast(ViewSetting setting, ushort[] data, out int min, out int max)
        {
            if (setting.IsAuto || setting.MaxContrast <= setting.MinContrast)
            {
                min = data.Length == 0 ? 0 : data.Min(value => (int)value);
                max = data.Length == 0 ? 0 : data.Max(value => (int)value);
                return;
            }
            min = setting.MinContrast;
            max = setting.MaxContrast;
        }
    }
}
