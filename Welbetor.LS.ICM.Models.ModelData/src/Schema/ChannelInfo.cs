using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影結果のチャンネルごとの画像情報(画素数、画素サイズ[μm]、スティッチ用の切り出し領域)
    /// </summary>
    [Serializable]
    public class ChannelInfo
    {
        /// <summary> チャンネル番号 </summary>
        public int Ch { get; set; }

        /// <summary> 撮ったカメラの番号(EquipmentConfiguration.CameraPortInfos の Number) </summary>
        public int CameraNumber { get; set; }

        /// <summary> 画像の幅[pixel] </summary>
        public int? PixelWidth { get; set; }

        /// <summary> 画像の高さ[pixel] </summary>
        public int? PixelHeight { get; set; }

        /// <summary> 水平方向の画素サイズ[μm] </summary>
        public decimal HorizontalPixelSize { get; set; }

        /// <summary> 垂直方向の画素サイズ[μm] </summary>
        public decimal VerticalPixelSize { get; set; }

        /// <summary> スティッチ用切り出し領域の幅[pixel] </summary>
        public int? StitchROIWidth { get; set; }

        /// <summary> スティッチ用切り出し領域の高さ[pixel] </summary>
        public int? StitchROIHeight { get; set; }

        /// <summary> スティッチ用切り出し領域の左上 X[pixel] </summary>
        public int? StitchROITopLeftX { get; set; }

        /// <summary> スティッチ用切り出し領域の左上 Y[pixel] </summary>
        public int? StitchROITopLeftY { get; set; }

        /// <summary> フラットフィールド補正の暗画像のファイル名(計測フォルダの Calibration の中、無ければ null) </summary>
        public string DarkImageFileName { get; set; }

        /// <summary> フラットフィールド補正のシェーディング画像のファイル名(計測フォルダの Calibration の中、無ければ null) </summary>
        public string ShadingImageFileName { get; set; }
    }
}
