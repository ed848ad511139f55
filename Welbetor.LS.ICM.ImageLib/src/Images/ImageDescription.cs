/*
 * Carries the metadata of one image: its position in plate and stack (well, area, field, time
 * point, Z, channel), acquisition settings, spatial calibration, intensity range, ROI and file
 * paths. ImageIndex.FindImages gets these from ImageUtility.ParseFileName and fills
 * FileNameRelativePath. ImageDatabase.GetImage attaches them to the images it reads, and
 * SaveTiffImage writes to FileNameFullPath. ImageFileNameCreator reads WellNumber, F, T, Z,
 * ChannelNumber, Mip and Sum to build the saved path. BinningNumber and CalibTableRow start at 1
 * and IsDrawingTextUsingDummyCameraEnabled starts true; every other member starts at its type
 * default.
 */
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

        /// <summary>測定フォルダから見た画像ファイルのパス(例: Image\Well0001\W0001F0001T0001Z001C1.tif)</summary>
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
        /// <summary>最大値投影画像か</summary>
        public bool Mip { get; set; }
        /// <summary>積算画像か</summary>
        public bool Sum { get; set; }
        /// <summary>ウェルの通し番号(1 始まり)</summary>
        public int W { get; set; }
        /// <summary>エリアの通し番号(1 始まり)</summary>
        public int A { get; set; }
        /// <summary>フィールドの通し番号(1 始まり)</summary>
        public int F { get; set; }
        /// <summary>タイムポイント(1 始まり)</summary>
        public int T { get; set; }
        /// <summary>Z スライス(1 始まり、投影画像は 0)</summary>
        public int Z { get; set; }
        /// <summary>チャネルの通し番号(1 始まり)</summary>
        public int C { get; set; }
        /// <summary>チャネル番号</summary>
        public int ChannelNumber { get; set; }
        /// <summary>ウェルの行</summary>
        public int RowIndex { get; set; }
        /// <summary>ウェルの列</summary>
        public int ColumnIndex { get; set; }
        /// <summary>光源の名前</summary>
        public string LightSource { get; set; }
        /// <summary>光源の出力</summary>
        public decimal LaserPower { get; set; }
        /// <summary>露光時間[ms]</summary>
        public decimal ExpotureTime_ms { get; set; }
        /// <summary>ゲインの種類</summary>
        public string GainType { get; set; }
        /// <summary>ゲイン[%]</summary>
        public int Gain { get; set; }
        /// <summary>ゲインの表示</summary>
        public string GainString { get; set; }
        /// <summary>フィールド中心の X[μm]</summary>
        public decimal CenterPositionX { get; set; }
        /// <summary>フィールド中心の Y[μm]</summary>
        public decimal CenterPositionY { get; set; }
        /// <summary>Z 位置[μm]</summary>
        public decimal PositionZ { get; set; }
        /// <summary>撮像範囲の幅[μm]</summary>
        public int SideRangeX { get; set; }
        /// <summary>撮像範囲の高さ[μm]</summary>
        public int SideRangeY { get; set; }
        /// <summary>画素の大きさ[μm]</summary>
        public decimal XYResolution_um { get; set; }
        /// <summary>Z の間隔[μm]</summary>
        public decimal ZResolution_um { get; set; }
        /// <summary>画素値の最小値(浮動小数点の画像(0 から 1)では、それが表す輝度の範囲の下限)</summary>
        public int MinIntensity { get; set; }
        /// <summary>画素値の最大値(浮動小数点の画像(0 から 1)では、それが表す輝度の範囲の上限)</summary>
        public int MaxIntensity { get; set; }
        /// <summary>ダミーカメラの画像に撮像位置の文字を描くか</summary>
        public bool IsDrawingTextUsingDummyCameraEnabled { get; set; } = true;

        /// <summary>値を写した付帯情報(チャネルは同じものを指す)</summary>
        public object Clone()
        {
            // MemberwiseClone copies fields shallowly. Setting a member on the clone leaves the
            // original unchanged, but the object held in Channel is one instance, so changing its
            // contents through either copy shows in both.
            return this.MemberwiseClone();
        }
    }
}
