/*
 * Holds the images of an ongoing acquisition by channel number: display and unprocessed Z stacks,
 * the latest live image, and the preview settings. Views learn of changes through its events.
 * Acquisition code calls UpdateLiveImage, UpdataMapImage and
 * RaiseUpdateWellTableAfterAnalysisByWell. Of these, only UpdateLiveImage stores anything; each
 * raises its matching event. GetImage reads the stacks or live images back for display. Each event
 * starts with an empty handler, so raising it needs no null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>設定を変えるたびにプレビューを撮り直すか</summary>
        public bool AutoPreviewMode { get; set; }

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

        /// <summary>ウェルごとの解析で、一つのウェルのあるタイムポイントの解析が終わった(ウェルの行・列とタイムポイント)</summary>
        public event EventHandler<WellTableUpdateEventArg> UpdateWellTableAfterAnalysisByWell = (sender, e) => { };

        /// <summary>フィールド一覧で隣のフィールドへ送る量(フィールドの大きさに対する比)</summary>
        public decimal SlideRatio { get; set; } = 1m;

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
            // Raised only after both dictionaries' stacks are emptied, so handlers find no images
            // left.
            ChannelImageStacksCleared(this, EventArgs.Empty);
        }

        /// <summary>スタックそのものを捨てる(次の画像で作り直す)</summary>
        public void RemoveChannelImageStacks()
        {
            // Drops the stack objects themselves. Unlike ClearChannelImageStacks, this raises no
            // ChannelImageStacksCleared event.
            ChannelImageStacks.Clear();
            ChannelOriginalImageStacks.Clear();
        }

        public void UpdateLiveImage(FootPrintCursor cursor, YCVImage image, int skipCount)
        {
            // One entry per channel: a new image for the same channel replaces the previous one
            // before the event carries it to the views.
            LiveImages[cursor.CurrentChannel.Number] = image;
            LiveImageUpdated(this, new ImageUpdateEventArg { Image = image, FootPrintCursor = cursor, ImageUpdateSkipCount = skipCount });
        }

        public void UpdataMapImage(FootPrintCursor cursor)
        {
            MapImageUpdated(cursor);
        }

        /// <summary>一つのウェルのあるタイムポイントの解析が終わった(その特徴量を表に出す)</summary>
        public void RaiseUpdateWellTableAfterAnalysisByWell(WellTableUpdateEventArg e)
        {
            UpdateWellTableAfterAnalysisByWell(this, e);
        }

        /// <summary>
        /// カーソルが指す、撮像中の画像(チャネル番号の順)。投影(Mip/Sum)は各スタックの投影画像、Z の指定は
        /// スタックのその Z の画像(その Z がどのスタックにも無ければ、あるいは Z の指定が無ければ最新のライブ画像)。チャネル番号の指定があればそのチャネルだけ。
        /// </summary>
        public List<YCVImage> GetImage(ImageCursor cursor)
        {
            IEnumerable<KeyValuePair<int, YCVImage>> images;
            // Precedence is projection, then stored Z slice, then live image. When both Mip and
            // Sum are set, Mip wins, and a null flag counts as not set.
            if (cursor.Mip == true || cursor.Sum == true)
            {
                images = ChannelImageStacks.Select(stack => new KeyValuePair<int, YCVImage>(stack.Key, cursor.Mip == true ? stack.Value.MipImage : stack.Value.SumImage));
            }
            else if (cursor.Zindex.HasValue && ChannelImageStacks.Values.Any(stack => stack.ContainsKey(cursor.Zindex.Value)))
            {
                // Only channels whose stack holds this Z contribute. For example, with stacks for
                // channels 1 and 2 and only channel 2 holding Z 3, a cursor at Z 3 yields channel
                // 2's slice alone, not channel 1's live image.
                int z = cursor.Zindex.Value;
                images = ChannelImageStacks.Where(stack => stack.Value.ContainsKey(z)).Select(stack => new KeyValuePair<int, YCVImage>(stack.Key, stack.Value[z]));
            }
            else
            {
                // Reached when no projection is asked for and the Z is null or absent from every
                // stack.
                images = LiveImages;
            }
            // Null images are dropped, the optional channel filter is applied, and the result is
            // ordered by channel number. ToList runs the query at once, so later changes to the
            // dictionaries do not alter the returned list.
            return images
                .Where(image => image.Value != null && (cursor.ChannelNumber == null || image.Key == cursor.ChannelNumber))
                .OrderBy(image => image.Key)
                .Select(image => image.Value)
                .ToList();
        }
    }
}
