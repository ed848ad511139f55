/*
 * Holds the tool's main window, which only loads its XAML layout.
 */
using System.Windows;

namespace Welbetor.LS.ICM.PDCalibrationTool
{
    /// <summary>
    /// PD 校正ツールのメインウィンドウ
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
