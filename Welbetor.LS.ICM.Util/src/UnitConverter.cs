/*
 * Holds per-channel optical values for converting image pixels to lengths. It is a plain data
 * holder with no conversion logic, and every value starts at 0.
 */
namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 画像の画素から長さへの換算に要る、チャネルごとの光学系の値(レンズの倍率と校正係数、液浸と
    /// 試料の屈折率、ビニング、画素の大きさ[μm]、Z の間隔[μm])
    /// </summary>
    public class UnitConverter
    {
        public double LensMagnification { get; set; }

        public double LensMagnificationCoefficient { get; set; }

        public double LensImmersionRefractiveIndex { get; set; }

        public double MediumRefractiveIndex { get; set; }

        /// <summary>
        /// Binning is stored as a double like the other values, not as a count.
        /// </summary>
        public double HorizontalBinning { get; set; }

        public double HorizontalCellSize { get; set; }

        public double VerticalBinning { get; set; }

        public double VerticalCellSize { get; set; }

        public double ZRange { get; set; }
    }
}
