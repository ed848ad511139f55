using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.ViewModels
{
    /// <summary>
    /// 撮像中の画像(プレビュー表示、MIP/SUM、マップ)をまとめて持つ。
    /// </summary>
    public class MeasurementPrevirewData
    {
        /// <summary>表示用の、チャネル番号ごとの現在のフィールドの Z スタック</summary>
        public Dictionary<int, ImageStackProjection> ChannelImageStacks { get; } = new Dictionary<int, ImageStackProjection>();

        /// <summary>記録用(補正・切り出し前の輝度)の、チャネル番号ごとの Z スタック</summary>
        public Dictionary<int, ImageStackProjection> ChannelOriginalImageStacks { get; } = new Dictionary<int, ImageStackProjection>();

        /// <summary>チャネル番号ごとの最新のライブ画像</summary>
        public Dictionary<int, YCVImage> LiveImages { get; } = new Dictionary<int, YCVImage>();

        /// <summary>プレビューの広域画像を撮るエリア</summary>
        public Area BroadRangePreviewArea { get; set; }

        /// <summary>ライブ画像が更新された(画像、位置、表示を飛ばした枚数)</summary>
        public event EventHandler<ImageUpdateEventArg> LiveImageUpdated = (sender, e) => { };

        /// <summary>各スタックの画像を捨てた</summary>
        public event EventHandler ChannelImageStacksCleared = (sender, e) => { };

        /// <summary>マップ画像が更新された(位置)</summary>
        public event Action<FootPrintCursor> MapImageUpdated = cursor => { };

        /// <summary>各スタックの画像を捨てる(スタックと暗画像の設定は残す)</summary>
        public void ClearChannelImageStacks()
        {
            foreach (var stack in ChannelImageStacks.Values)
            {
                stack.Clear();
            }
            foreach (var stack in ChannelOriginalImageStacks.Values)
            {
                stack.Clear();
            }
            ChannelImageStacksCleared(this, EventArgs.Empty);
        }

        /// <summary>スタックそのものを捨てる(次の画像で作り直す)</summary>
        public void RemoveChannelImageStacks()
        {
            ChannelImageStacks.Clear();
            ChannelOriginalImageStacks.Clear();
        }

        public void UpdateLiveImage(FootPrintCursor cursor, YCVImage image, int skipCount)
        {
            LiveImages[cursor.CurrentChannel.Number] = image;
            LiveImageUpdated(this, new ImageUpdateEventArg { Image = image, FootPrintCursor = cursor, ImageUpdateSkipCount = skipCount });
        }

        public void UpdataMapImage(FootPrintCursor cursor)
        {
            MapImageUpdated(cursor);
        }
    }
}
