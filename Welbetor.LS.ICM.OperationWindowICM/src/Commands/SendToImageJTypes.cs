/*
 * Holds the data types used when sending viewer images to ImageJ: the kinds of send button, the
 * enable rules for each viewer tab, whether each channel has recorded images, and the full set of
 * send conditions. ViewerRecChannelSet.Create matches each recorded channel to the viewer channel
 * and the image query that have the same channel number, and SendToImageJParameter can carry these
 * sets along with folder paths, stack flags and resolutions. SendToImageJCanExecutor pairs the
 * modes a tab allows with predicates over the ViewerViewModel and the requested mode. Apart from
 * Create, every member is plain data with no logic and no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// SendToImageJ ボタンのタイプ
    /// </summary>
    public enum ESendToIJMode
    {
        IJToNormal,
        IJToWell,
        IJToArea,
        IJCellAnalysys,
        IJToMontage,
        IJToYXArray,
        IJToChannel,
        IJTo3DViewer,
        IJExtension,
        IJToZStack,
        IJStitiching,
        RoisToRoiManagerSend,
    }

    /// <summary>
    /// ビューアのタブごとの SendToImageJ ボタンの有効条件
    /// </summary>
    public class SendToImageJCanExecutor
    {
        /// <summary>このタブで使えるボタン</summary>
        public List<ESendToIJMode> AllowingButtonModes { get; set; }

        /// <summary>すべてが true のときボタンが有効になる条件</summary>
        public List<Func<ViewerViewModel, ESendToIJMode, bool>> CanExecuteList { get; set; }
    }

    /// <summary>
    /// チャンネルごとの記録画像の有無
    /// </summary>
    public class ImageExistsQuery
    {
        /// <summary>
        /// Create matches this number against Channel.Number, so it must use the same numbering as
        /// the recorded and viewer channels.
        /// </summary>
        public int ChannelNumber { get; set; }

        /// <summary>
        /// Exists depends only on this count and not on ImageFilePaths, so the two must be kept in
        /// step by whoever fills them.
        /// </summary>
        public int ImageCount { get; set; }

        public List<string> ImageFilePaths { get; set; } = new List<string>();

        /// <summary>画像が 1 枚以上あるか</summary>
        public bool Exists => ImageCount > 0;
    }

    /// <summary>
    /// 記録したチャンネル、ビューアの同じ番号のチャンネル、その画像の有無の組
    /// </summary>
    public class ViewerRecChannelSet
    {
        public Channel RecChannel { get; set; }

        public Channel ViewChannel { get; set; }

        public ImageExistsQuery ImageExistsQuery { get; set; }

        /// <summary>
        /// 記録したチャンネルごとに組を作る。ビューアか画像の情報にないチャンネルがあれば null。
        /// </summary>
        public static IEnumerable<ViewerRecChannelSet> Create(List<Channel> recChannels, List<Channel> viewerChannels, List<ImageExistsQuery> imageExistsQueries)
        {
            // A null list gives null, not an empty sequence, so callers must check for null before
            // they enumerate.
            if (recChannels == null || viewerChannels == null || imageExistsQueries == null)
            {
                return null;
            }
            // Each recorded channel takes the first viewer channel and the first query with the
            // same Number, and later duplicates are ignored. ToList builds the sets once, so the
            // check below and the caller see the same objects.
            var sets = recChannels.Select(rec => new ViewerRecChannelSet
            {
                RecChannel = rec,
                ViewChannel = viewerChannels.FirstOrDefault(ch => ch.Number == rec.Number),
                ImageExistsQuery = imageExistsQueries.FirstOrDefault(q => q.ChannelNumber == rec.Number),
            }).ToList();
            // Pairing is all or nothing. With recorded channels 1 and 2, viewer channels 1, 2 and
            // 3, and a query only for 1, the set for channel 2 has a null query, so the whole
            // result is null. An empty recChannels list gives an empty list, not null.
            return sets.Any(set => set.ViewChannel == null || set.ImageExistsQuery == null) ? null : sets;
        }
    }

    /// <summary>
    /// ImageJ に送る画像とマクロの条件
    /// </summary>
    public class SendToImageJParameter
    {
        public bool IsCV1000 { get; set; }
        public int WellNumber { get; set; }
        public int FieldNumber { get; set; }
        public int TimePointNumber { get; set; }
        public int ZNumber { get; set; }
        public List<Channel> RecChannels { get; set; }
        public List<Channel> ViewerChannels { get; set; }
        public List<ViewerRecChannelSet> ViewerRecChannelSet { get; set; }
        public ESendToIJMode SendToIJMode { get; set; }
        public ViewerTabSelection TabSelection { get; set; }

        /// <summary>レポートフォルダ</summary>
        public string ReportFolderPath { get; set; }
        /// <summary>レポートフォルダ以下のフォルダ</summary>
        public string ReportFolderSubPath { get; set; } = string.Empty;
        /// <summary>計測日時フォルダ</summary>
        public string MeasurementFolderPath { get; set; }
        /// <summary>代表画像 1 枚のパス</summary>
        public string ImageFilePath { get; set; }
        /// <summary>利用者が選んだ拡張マクロのパス</summary>
        public string MacroExtensionFilePath { get; set; }
        public string MultiSeriesFilePath { get; set; }

        public List<int> ZSlicesPerChannel { get; set; }
        public List<string> StackTitles { get; set; }

        public bool IsAreaEnabled { get; set; }
        public bool Is4D { get; set; }
        public bool IsMergeStack { get; set; }
        public bool IsHyperStack { get; set; }
        /// <summary>最大値投影/強度和投影の画像を送るか</summary>
        public bool IsProjection { get; set; }

        /// <summary>Z 方向の画素の大きさ(µm)</summary>
        public decimal zResolution { get; set; }
        /// <summary>XY 方向の画素の大きさ(µm)</summary>
        public decimal xyResolution { get; set; }
        /// <summary>時点の間隔(秒)</summary>
        public int TimeInterval { get; set; }

        public Well Well { get; set; }
        public Area Area { get; set; }
    }
}
