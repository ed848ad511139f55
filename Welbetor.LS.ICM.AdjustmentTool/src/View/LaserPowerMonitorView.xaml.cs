/*
 * Code-behind for the laser power monitor screen, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// LaserPowerMonitorView.xaml の相互作用ロジック
    /// </summary>
    public partial class LaserPowerMonitorView : UserControl
    {
        public LaserPowerMonitorView()
        {
            InitializeComponent();
        }
    }
}
