/*
 * Decides which metadata output folders a measurement needs and builds one parameter per folder.
 * The choice rests on the user's output switch, the system's output target and which image kinds
 * the imaging result saved. The folder kind sets whether a channel's slice and projection images
 * get separate channel numbers.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Utility.CV8kMetadataCreator
{
    /// <summary>
    /// メタデータの出力先フォルダ種別.
    /// </summary>
    public enum OutputFolderType
    {
        /// <summary>
        /// 計測フォルダ. スライス画像と射影画像の両方を対象とする.
        /// </summary>
        Measurement,

        /// <summary>
        /// 画像フォルダ. スライス画像のみを対象とする.
        /// </summary>
        Image,

        /// <summary>
        /// 射影フォルダ. 射影(MIP/Sum)画像のみを対象とする.
        /// </summary>
        Projection,
    }

    /// <summary>
    /// 変換生成パラメータ. 出力先フォルダ1つにつき1つ作る.
    /// </summary>
    public class CV8kMetadataCreateParameter
    {
        /// <summary>
        /// 出力先フォルダ種別.
        /// </summary>
        public OutputFolderType OutputFolderType { get; set; }

        /// <summary>
        /// 同じチャンネルのスライス画像と射影画像に別々のチャンネル番号を割り当てるならtrue.
        /// </summary>
        public bool IsSplitChannelOfSameIndex { get; set; }

        /// <summary>
        /// 計測で書き出すメタデータの出力先ごとのパラメータ. 出力しない設定なら空.
        /// 出力先はシステム設定の出力対象で決まり、画像と射影の両方なら撮像結果に残した種類の分だけ作る.
        /// 画像フォルダはスライス画像だけなので、チャンネル番号を分けない.
        /// </summary>
        public static List<CV8kMetadataCreateParameter> CreateCV8kMetadataCreateParameter(MeasurementProtocol protocol, SystemSetting system, UserSetting user, ImagingResult imagingResult)
        {
            // The list stays empty when the user turned output off or the target is not a case
            // below, and the method then returns an empty list.
            var folders = new List<OutputFolderType>();
            if (user.CV8kMetadataParameter.IsOutput)
            {
                switch (system.CVMetadataSystemParameter.OutputTarget)
                {
                    case CVMetadataOutputTarget.Measurement:
                        folders.Add(OutputFolderType.Measurement);
                        break;
                    case CVMetadataOutputTarget.Image:
                        folders.Add(OutputFolderType.Image);
                        break;
                    case CVMetadataOutputTarget.ImageAndProjection:
                        // Only kinds that were actually saved get a folder. Slices plus MIP gives
                        // Image then Projection, SUM alone gives only Projection, and nothing
                        // saved gives none.
                        SaveImageFileInfo saved = imagingResult.ImageFileInfo;
                        if (saved.ExistsSlice)
                        {
                            folders.Add(OutputFolderType.Image);
                        }
                        if (saved.ExistsMIP || saved.ExistsSUM)
                        {
                            folders.Add(OutputFolderType.Projection);
                        }
                        break;
                }
            }

            // IsSplitChannelOfSameIndex is false only for Image, whose folder holds slices alone;
            // the result keeps the order in which folders were added.
            return folders.ConvertAll(folder => new CV8kMetadataCreateParameter { OutputFolderType = folder, IsSplitChannelOfSameIndex = folder != OutputFolderType.Image });
        }
    }
}
