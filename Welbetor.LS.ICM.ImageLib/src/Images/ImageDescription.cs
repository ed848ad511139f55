namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像の付帯情報
    /// </summary>
    public class ImageDescription : System.ICloneable
    {
        /// <summary>
        /// 画像を取り込んだ日時
        /// </summary>
        public System.DateTime TimeStamp { get; set; }

        /// <summary>
        /// 画像の識別子
        /// </summary>
        public System.Guid UUID { get; set; }

        /// <summary>
        /// 有効領域(ROI)で切り出すかどうか
        /// </summary>
        public bool IsRoiEnabled { get; set; }

        /// <summary>ROI の左端[pixel]</summary>
        public int RoiRectX { get; set; }

        /// <summary>ROI の上端[pixel]</summary>
        public int RoiRectY { get; set; }

        /// <summary>ROI の幅[pixel]</summary>
        public int RoiRectWidth { get; set; }

        /// <summary>ROI の高さ[pixel]</summary>
        public int RoiRectHeight { get; set; }

        /// <summary>画像ファイルのフルパス</summary>
        public string FileNameFullPath { get; set; }

        /// <summary>測定フォルダから見た画像ファイルのパス(先頭がウェルのフォルダ)</summary>
        public string FileNameRelativePath { get; set; }

        /// <summary>ビニング</summary>
        public int BinningNumber { get; set; } = 1;

        /// <summary>シェーディング画像: その曲面をどう当てはめたか(校正の解析の報告。それ以外は null)</summary>
        public string ShadingAnalizerOutput { get; set; }

        /// <summary>画素の形式(画像を作る側が設定する)</summary>
        public System.Windows.Media.PixelFormat PixelFormat { get; set; }

        /// <summary>撮像したチャネル(モデルのチャネル)</summary>
        public object Channel { get; set; }

        /// <summary>ウェル番号</summary>
        public int WellNumber { get; set; }

        /// <summary>対物レンズの倍率</summary>
        public double Magnification { get; set; }

        /// <summary>倍率の校正係数</summary>
        public decimal CalibTableRow { get; set; } = 1m;

        /// <summary>フラットフィールド補正した画像か</summary>
        public bool IsFlatFieldCorrectedImage { get; set; }

        /// <summary>幾何(色収差)補正した画像か</summary>
        public bool IsGeometricCorrectedImage { get; set; }

        /// <summary>チャネル番号</summary>
        public int C { get; set; }

        /// <summary>浮動小数点の画像(0 から 1)が表す輝度の範囲の下限</summary>
        public int MinIntensity { get; set; }

        /// <summary>浮動小数点の画像(0 から 1)が表す輝度の範囲の上限</summary>
        public int MaxIntensity { get; set; }

        /// <summary>複製</summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
