/*
 * Code-behind for the camera adjustment screen, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// カメラ調整(CameraAdjustViewModel)の画面
    /// </summary>
    public partial class CameraAdjustView : UserControl
    {
        public CameraAdjustView()
        {
            InitializeComponent();
        }
    }
}
