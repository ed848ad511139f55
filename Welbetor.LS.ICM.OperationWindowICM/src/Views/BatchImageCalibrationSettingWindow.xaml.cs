using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Interaction logic for BatchImageCalibrationSettingWindow.xaml
    /// </summary>
    public partial class BatchImageCalibrationSettingWindow : Window
    {
        /// <summary>
        /// The view model used to handle the setting data of batch image calibration.
        /// </summary>
        public BatchImageCalibrationSettingViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of <see cref="BatchImageCalibrationSettingWindow"/>.
        /// </summary>
        /// <param name="equip">
        /// The <see cref="EquipmentProvider"/> object used to check the use status of equipments
        /// which depends on current hardware connection state.
        /// </param>
        public BatchImageCalibrationSettingWindow(EquipmentProvider equip)
        {
            this.InitializeComponent();
            this.ViewModel = new BatchImageCalibrationSettingViewModel(equip);
            this.DataContext = this.ViewModel;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // CanRun is cleared so that a caller reading it after a cancel sees false.
            this.ViewModel.CanRun = false;
            this.DialogResult = false;
            this.Close();
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is true even when Check fails. Callers must read CanRun, not the dialog
            // result, to decide whether to run.
            this.ViewModel.CanRun = this.ViewModel.Check();
            this.DialogResult = true;
            this.Close();
        }
    }
}
