/*
 * Builds a display colour image from per-channel Z stack images. Callers fill ChannelImageDic by
 * channel number, then GetColorCompositImage keeps channels that are visible (or have no view
 * setting) and have image data, and passes their images and view settings, in matching order, to
 * the screen image manager to merge. Each non-null merge is counted in static state, and a full
 * garbage collection runs every runningGCCorrectCount merges while counting is on.
 */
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

        /// <summary>
        /// Shared by all instances, so a merge from any instance advances the same count.
        /// </summary>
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
            var shown = channels
                .Where(ch => ch.ViewSetting == null || ch.ViewSetting.IsVisible)
                .Where(ch => ChannelImageDic.ContainsKey(ch.Number) && ChannelImageDic[ch.Number]?.data != null)
                .ToList();
            var bitmap = Function.ScreenImageManager.MergeImage(shown.Select(ch => ChannelImageDic[ch.Number]).ToList(), shown.Select(ch => ch.ViewSetting).ToList());
            if (bitmap != null)
            {
                CountMerge();
            }
            return bitmap;
        }

        private static void CountMerge()
        {
            if (!isUpdateGCCorrectCounter || runningGCCorrectCount <= 0)
            {
                return;
            }
            // With runningGCCorrectCount 5, the fifth counted merge resets the count to 0 and
            // collects.
            if (++mergeCount >= runningGCCorrectCount)
            {
                mergeCount = 0;
                GC.Collect();
            }
        }
    }
}
