/*
 * Code-behind for the version information screen, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// バージョン情報(VersionInfoViewModel)の画面
    /// </summary>
    public partial class VersionInfoView : UserControl
    {
        public VersionInfoView()
        {
            InitializeComponent();
        }
    }
}
