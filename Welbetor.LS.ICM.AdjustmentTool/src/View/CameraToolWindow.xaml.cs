/*
 * Code-behind for the camera tool window, which only loads its XAML.
 */
using System.Windows;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// カメラツールのウィンドウ
    /// </summary>
    public partial class CameraToolWindow : Window
    {
        public CameraToolWindow()
        {
            InitializeComponent();
        }
    }
}
