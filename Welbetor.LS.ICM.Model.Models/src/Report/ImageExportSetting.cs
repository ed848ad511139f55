/*
 * Holds image and movie export settings as plain properties, with no validation, plus one size
 * computed from the image dimensions. Quality defaults to 100, and output goes to the measurement
 * result folder by default.
 */
using System;
using System.Windows.Media;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 画像・動画の書き出し設定(ReportMaker と MovieWriterMF が使う)
    /// </summary>
    public class ImageExportSetting
    {
        /// <summary>出力フォルダ</summary>
        public string OutputFolder { get; set; }

        /// <summary>取り込む範囲(ファイル名の先頭になる)</summary>
        public ECaptureRange CaptureRange { get; set; }

        /// <summary>画像の保存形式</summary>
        public EImageSavingFormat ImageSavingFormat { get; set; }

        /// <summary>動画の形式</summary>
        public MovieFileFormat FileFormat { get; set; }

        /// <summary>動画のファイル名(フルパス、ReportMaker が決める)</summary>
        public string FileName { get; set; }

        /// <summary>動画を作るウィンドウのハンドル</summary>
        public IntPtr WindowHandle { get; set; }

        /// <summary>動画の最初のタイムポイント</summary>
        public int StartTimePoint { get; set; }

        /// <summary>動画の最後のタイムポイント</summary>
        public int EndTimePoint { get; set; }

        /// <summary>動画のフレームレート[fps]</summary>
        public decimal FrameRate_fps { get; set; }

        /// <summary>測定のタイムポイントの数</summary>
        public int TimePointCount { get; set; }

        /// <summary>タイムポイントを間引いて(Express 個に)書き出すか</summary>
        public bool IsExpressModeSelected { get; set; }

        /// <summary>間引いて書き出す時のタイムポイントの数</summary>
        public int Express { get; set; }

        /// <summary>動画の画質(0 から 100)</summary>
        public decimal Quality { get; set; } = 100;

        /// <summary>測定結果のフォルダに書き出すか</summary>
        public bool IsOutputFolderMeasurementResult { get; set; } = true;

        /// <summary>指定したフォルダ(SpecifiedFolderPath)に書き出すか</summary>
        public bool IsOutputFolderSpecified { get; set; }

        /// <summary>書き出し先に指定したフォルダ</summary>
        public string SpecifiedFolderPath { get; set; }

        /// <summary>画像の幅[pixel]</summary>
        public int ImageWidth { get; set; }

        /// <summary>画像の高さ[pixel]</summary>
        public int ImageHeight { get; set; }

        /// <summary>画像の画素形式</summary>
        public PixelFormat Format { get; set; }

        /// <summary>画像の1画素のビット数</summary>
        public int BitsPerPixel { get; set; }

        /// <summary>動画の1フレームの大きさ[MB](幅 x 高さ x 画素のビット数)</summary>
        public double FrameSizeMB
        {
            // Casting to double before multiplying avoids int overflow. Dividing by 8 gives bytes,
            // and dividing by 1,000,000 gives decimal megabytes, so 2048 x 2048 at 16 bits gives
            // 8.388608 MB. The result is 0 until the width, height and bit depth are all set.
            get { return (double)this.ImageWidth * this.ImageHeight * this.BitsPerPixel / 8 / 1000000; }
        }

        /// <summary>横方向の解像度[dpi]</summary>
        public double DpiX { get; set; }

        /// <summary>縦方向の解像度[dpi]</summary>
        public double DpiY { get; set; }
    }

    /// <summary>
    /// 画像の保存形式
    /// </summary>
    public enum EImageSavingFormat
    {
        /// <summary>
        /// Png is the first member and so the value of ImageSavingFormat in a new setting.
        /// </summary>
        Png,
        Jpeg,
    }

    /// <summary>
    /// 書き出す画面の範囲
    /// </summary>
    public enum ECaptureRange
    {
        /// <summary>
        /// Window is the first member and so the value of CaptureRange in a new setting.
        /// </summary>
        Window,
        Chart,
        AllView,
        Graphs,
        Original,
        Chart1,
        Chart2,
        Chart3,
        ChartOnly1,
        ChartOnly2,
        ChartOnly3,
        Full,
        ICM,
        Analysis,
        ImagingRange,
        WellRange,
        ChangingRange,
        GateRange,
        GateAndWindowRange,
    }
}
