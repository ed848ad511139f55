using System.Windows;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// 調整ツールのメインウィンドウ
    /// </summary>
    public partial class AdjustmentToolView : Window
    {
        public AdjustmentToolView()
        {
            InitializeComponent();
        }
    }
}
