/*
 * Code-behind for the status panel that, when its DataContext becomes a MainViewModel, hands the
 * equipment status and status notice view models to the two child controls.
 */
using System.Windows;
using System.Windows.Threading;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// StatusPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class StatusPanel
    {
        public StatusPanel()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = e.NewValue as MainViewModel;

            // The equipment status control also receives the measurement context view model
            // directly, in addition to its DataContext.
            this.equipmentStatusControl1.MeasurementContextViewModel = vm.MeasurementContextViewModel;

            this.equipmentStatusControl1.DataContext = vm.EquipmentStatusViewModel;
            this.statusNoticeControl1.DataContext = vm.StatusNoticeViewModel.StatusNoticeControlViewModel;
        }
    }
}
