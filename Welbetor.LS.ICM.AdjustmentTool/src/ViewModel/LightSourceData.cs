/*
 * Holds the bindable state of one light source on the manual operation screen. Name, Index and
 * IsLaser are plain properties, while IsChecked and Intensity raise change notification so the
 * view follows values set from code.
 */
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// 手動操作画面の光源1つ(点けるかどうかと強度)
    /// </summary>
    public class LightSourceData : ViewModelBase
    {
        private bool isChecked;
        private int intensity;

        /// <summary>光源名</summary>
        public string Name { get; set; }

        /// <summary>光源番号</summary>
        public int Index { get; set; }

        /// <summary>レーザー(false なら透過照明)</summary>
        public bool IsLaser { get; set; }

        /// <summary>点灯で点ける</summary>
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        /// <summary>強度[%]</summary>
        public int Intensity
        {
            get { return intensity; }
            set
            {
                intensity = value;
                RaisePropertyChanged("Intensity");
            }
        }
    }
}
