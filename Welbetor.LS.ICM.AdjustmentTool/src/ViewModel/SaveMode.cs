using System.Timers;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// CameraSettingの画像保存形式
    /// </summary>
    public enum SaveMode
    {
        /// <summary>tiff</summary>
        tiff,
        /// <summary>png</summary>
        png,
        /// <summary>pngWindow</summary>
        pngWindow,
    }
}
