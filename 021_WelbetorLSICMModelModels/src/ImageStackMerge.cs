using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Z スタック画像の重ね合わせ(表示用)。
    /// チャネル番号ごとの画像を、チャネルの表示設定(表示色、コントラスト)で色付けして足し合わせる。
    /// </summary>
    public class ImageStackMerge
    {
        /// <summary>
        /// 重ね合わせ何回ごとに GC を実行するか(システム設定 NumberOfSuppressGCWithImageStackMerge)。
        /// </summary>
        public static int runningGCCorrectCount;

        /// <summary>
        /// 重ね合わせの回数を数えて GC を実行するか(高速タイムラプス中は止める)。
        /// </summary>
        public static bool isUpdateGCCorrectCounter = true;

        private static int mergeCount;

        /// <summary> チャネル番号ごとの画像 </summary>
        public Dictionary<int, YCVImage> ChannelImageDic { get; } = new Dictionary<int, YCVImage>();

        public void Clear()
        {
            ChannelImageDic.Clear();
        }

        /// <summary>
        /// 表示するチャネルの画像を表示色で足し合わせたカラー画像。
        /// 画素値はコントラストの下限で 0、上限で 255 になる(自動の時は画像の最小・最大)。
        /// 表示するチャネルの画像がなければ null。
        /// </summary>
        public BitmapSource GetColorCompositImage(IEnumerable<Channel> channels)
        {
            var layers = channels
                .Where(ch => ch.ViewSetting == null || ch.ViewSetting.IsVisible)
                .Where(ch => ChannelImageDic.ContainsKey(ch.Number) && ChannelImageDic[ch.Number]?.data != null)
                .Select(ch => new { Image = ChannelImageDic[ch.Number], Setting = ch.ViewSetting ?? new ViewSetting { Color = Colors.White, IsAuto = true } })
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
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, pixels, width * 3);
            bitmap.Freeze();
            CountMerge();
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

        private static void CountMerge()
        {
            if (!isUpdateGCCorrectCounter || runningGCCorrectCount <= 0)
            {
                return;
            }
            if (++mergeCount >= runningGCCorrectCount)
            {
                mergeCount = 0;
                GC.Collect();
            }
        }
    }
}
