/*
 * Five modes numbered implicitly from 0, so the default value is None.
 */
using System.Windows.Threading;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>サムネイル画像モード</summary>
    public enum CameraShowMode
    {
        None,
        XYZ,
        Rainbow,
        Pinhole,
        ObjectiveMagnificationCorrection,
    }
}
