/*
 * Code-behind for the status panel that, when its DataContext changes to a MainViewModel, hands
 * parts of that view model to the equipment status and status notice controls.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// StatusPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class StatusPanel : UserControl
    {
        public StatusPanel()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var viewModel = e.NewValue as ViewModels.MainViewModel;
            // The equipment status control receives the measurement context as a property in
            // addition to its own data context.
            this.equipmentStatusControl1.MeasurementContextViewModel = viewModel.MeasurementContextViewModel;
            this.equipmentStatusControl1.DataContext = viewModel.EquipmentStatusViewModel;
            this.statusNoticeControl1.DataContext = viewModel.StatusNoticeViewModel.StatusNoticeControlViewModel;
        }

    }
}
