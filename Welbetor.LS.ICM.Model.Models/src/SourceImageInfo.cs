/*
 * Builds, for each channel in a protocol's channel list, whether its source image is flat-field
 * corrected and which dark level to subtract, keyed by channel number. The three Create overloads
 * fill the same dictionary: from the protocol alone with default values, for imaging where
 * corrected channels take the mean of a dark image fetched per channel, or for recorded data where
 * every channel takes its camera's dark level.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 解析に渡す、一つのチャネルの元画像の情報
    /// </summary>
    public class SourceImageInfo
    {
        /// <summary>チャネル番号</summary>
        public int ChannelNumber { get; set; }

        /// <summary>フラットフィールド補正した画像か</summary>
        public bool IsFlatFieldCorrected { get; set; }

        /// <summary>画像の暗レベル[ADU](補正した画像は暗画像の平均、しない画像はカメラの黒レベル)</summary>
        public double DarkOffset { get; set; }
    }

    /// <summary>
    /// チャネル番号ごとの元画像の情報を作る
    /// </summary>
    public class SourceImageInfoCreator
    {
        /// <summary>
        /// プロトコルだけから作る(補正なし、暗レベル 0)
        /// </summary>
        public Dictionary<int, SourceImageInfo> Create(ProtocolProvider protocol)
        {
            var dic = new Dictionary<int, SourceImageInfo>();
            foreach (Channel ch in protocol.Imaging.Protocol.ChannelList)
            {
                // The indexer is used rather than Add, so a repeated channel number overwrites the
                // earlier entry instead of throwing; IsFlatFieldCorrected stays false and
                // DarkOffset stays 0.
                dic[ch.Number] = new SourceImageInfo { ChannelNumber = ch.Number };
            }
            return dic;
        }

        /// <summary>
        /// 撮像する時の情報を作る。補正するチャネルの暗レベルは暗画像の平均(暗画像が無ければ例外)。
        /// </summary>
        public Dictionary<int, SourceImageInfo> Create(FlatFieldCorrection flatFieldCorrection, ProtocolProvider protocol)
        {
            var dic = new Dictionary<int, SourceImageInfo>();
            FlatFieldCorrectSetting setting = protocol.Imaging.Protocol.FlatFieldCorrectSetting;
            foreach (Channel ch in protocol.Imaging.Protocol.ChannelList)
            {
                bool corrected = FlatFieldCorrection.FlatFieldCorrctionCanExecute(ch, setting);
                // The conditional fetches a dark image only for corrected channels: a corrected
                // channel whose dark image averages 100.5 ADU gets DarkOffset 100.5, and an
                // uncorrected one gets its camera's DarkCharge_ADU.
                dic[ch.Number] = new SourceImageInfo
                {
                    ChannelNumber = ch.Number,
                    IsFlatFieldCorrected = corrected,
                    DarkOffset = corrected ? flatFieldCorrection.UpdateDarkImage(ch).Mean : ch.CameraSetting.Camera.DarkCharge_ADU,
                };
            }
            return dic;
        }

        /// <summary>
        /// 記録済みの測定の情報を作る(チャネルのカメラは測定の結果から作ったもの)
        /// </summary>
        public Dictionary<int, SourceImageInfo> Create(string recordingFolderPath, ImagingResult imagingResult, ProtocolProvider protocol)
        {
            var dic = new Dictionary<int, SourceImageInfo>();
            FlatFieldCorrectSetting setting = protocol.Imaging.Protocol.FlatFieldCorrectSetting;
            foreach (Channel ch in protocol.Imaging.Protocol.ChannelList)
            {
                // Correction is decided from the protocol's setting, as during imaging, but the
                // dark level is the camera's value for corrected channels too.
                dic[ch.Number] = new SourceImageInfo
                {
                    ChannelNumber = ch.Number,
                    IsFlatFieldCorrected = FlatFieldCorrection.FlatFieldCorrctionCanExecute(ch, setting),
                    DarkOffset = ch.CameraSetting.Camera.DarkCharge_ADU,
                };
            }
            return dic;
        }
    }
}
