using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// サムネイルチャートの見出し(列番号、行の英字、ウエル名)
    /// </summary>
    public class ChartLabelViewModel : ViewModelBase
    {
        /// <summary>
        /// View横幅
        /// </summary>
        public double ViewWidth { get; set; }

        /// <summary>
        /// View縦幅
        /// </summary>
        public double ViewHeight { get; set; }

        /// <summary>
        /// View位置X
        /// </summary>
        public double PositionX { get; set; }

        /// <summary>
        /// View位置Y
        /// </summary>
        public double PositionY { get; set; }

        /// <summary>
        /// 表示する文字
        /// </summary>
        public string Moji { get; set; }

        /// <summary>
        /// 回転角度(度)
        /// </summary>
        public double Rotation { get; set; }
    }
}
