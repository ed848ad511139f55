/*
 * Code-behind for the firmware writing screen, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// FirmWritingToolView.xaml の相互作用ロジック
    /// </summary>
    public partial class FirmWritingToolView : UserControl
    {
        public FirmWritingToolView()
        {
            InitializeComponent();
        }
    }
}
