/*
 * Code-behind for the manual operation screen: a well button passes the well number in its Tag to
 * the view model's XYMoveAmangWells.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// 手動操作(CommandServiceViewModel)の画面
    /// </summary>
    public partial class CommandServiceView : UserControl
    {
        public CommandServiceView()
        {
            InitializeComponent();
        }

        public CommandServiceViewModel VM
        {
            get { return this.DataContext as CommandServiceViewModel; }
        }

        /// <summary>
        /// ボタンの Tag のウェルの中心へステージを移動する
        /// </summary>
        private void WellButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be a string holding an integer, or int.Parse throws; with no
            // CommandServiceViewModel as DataContext the click does nothing.
            this.VM?.XYMoveAmangWells(int.Parse((string)((Button)sender).Tag), 0, 0);
        }
    }
}
