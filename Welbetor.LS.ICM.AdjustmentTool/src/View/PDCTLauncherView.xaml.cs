/*
 * Code-behind for the PDCTLauncherView screen, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// PDCTLauncherView.xaml の相互作用ロジック
    /// </summary>
    public partial class PDCTLauncherView : UserControl
    {
        public PDCTLauncherView()
        {
            InitializeComponent();
        }
    }
}
