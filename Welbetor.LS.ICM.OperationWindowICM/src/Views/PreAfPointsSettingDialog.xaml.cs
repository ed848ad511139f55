/*
 * A dialog for editing AF points on a well plate, with its logic in PreAFPointsSettingViewModel,
 * which is wired up when the DataContext arrives. OK and Cancel only set DialogResult, which tells
 * the caller whether to keep the edits.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Interaction logic for PreAfPointsSettingDialog.xaml
    /// </summary>
    public partial class PreAfPointsSettingDialog : Window
    {
        public PreAfPointsSettingDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expects a PreAFPointsSettingViewModel: the plate control gets that model's
        /// EditWellPlateViewModel, the view model initializes itself for display, and then it
        /// receives drag moves from the plate canvas.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            PreAFPointsSettingViewModel viewModel = this.DataContext as PreAFPointsSettingViewModel;

            WellPlateControl.DataContext = viewModel.EditWellPlateViewModel;

            viewModel.DialogShowInitialize();

            WellPlateControl.ActionDragCanvasMouseMove += viewModel.WellPlateControl_PreviewMouseMove;

        }

        /// <summary>
        /// For a window shown with ShowDialog, setting DialogResult also closes it.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // 保留新的值
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // 取消操作，不保留新的值
            this.DialogResult = false;
        }
    }
}
