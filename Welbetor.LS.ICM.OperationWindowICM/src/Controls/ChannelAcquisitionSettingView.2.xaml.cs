/*
 * Code-behind for a control bound to a ChannelAcquisitionSettingViewModel. When a view model
 * arrives, the control registers itself as the view model's exposure-range callback and at once
 * sets the min and max of its shared gamma converter from the selected channel view. Checking the
 * flat-field or geometric correction toggles asks the view model to compare trimming parameters;
 * only an explicit false shows a notice and then applies the change. A left double-click on the
 * channel list runs the main menu's show-channel-setting command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ChannelAcquisitionSettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class ChannelAcquisitionSettingView : UserControl
    {
        public ChannelAcquisitionSettingView()
        {
            InitializeComponent();
        }


        public ChannelAcquisitionSettingViewModel ViewModel
        {
            get
            {
                // Null when the DataContext is unset or is not this view model type.
                return this.DataContext as ChannelAcquisitionSettingViewModel;
            }
        }

        private void channelUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ChannelAcquisitionSettingViewModel vm = e.NewValue as ChannelAcquisitionSettingViewModel;
            if (vm != null)
            {
                // Plain assignment, not +=, so the view model holds just one callback, and this
                // view's replaces any earlier one; the direct call then syncs the converter before
                // any range change is reported.
                vm.ExposureRangeChanged = UpdateExposureSliderProperty;
                UpdateExposureSliderProperty(vm);
            }
        }

        public void UpdateExposureSliderProperty(ChannelAcquisitionSettingViewModel dc)
        {
            // The converter is the one instance in this control's resources, so the new bounds
            // apply to every binding that uses that key.
            Converters.GammaValueConverterInt conv = this.Resources["gammaValueConvInt"] as Converters.GammaValueConverterInt;
            conv.Min = dc.SelectedChannelView.MinExposure;
            conv.Max = dc.SelectedChannelView.MaxExposure;
            conv.Gamma = 2.8M;
        }

        private void FlatFieldCorrection_Checked(object sender, RoutedEventArgs e)
        {
            ChengeCorrectionMode();
        }

        private void GeometricCorrection_Checked(object sender, RoutedEventArgs e)
        {
            ChengeCorrectionMode();
        }

        private void ChengeCorrectionMode()
        {
            //使用するトリミングパラメータを使上映されていない、異なる場合に
            //トリミングパラメータを変更する
            bool? imagingParamChange = ViewModel.CheckTrimmingParameterFromGeometricCorrection();
            // A null result and a true result both leave the trimming parameters alone; only
            // HasValue with false goes on.
            if (imagingParamChange.HasValue && !imagingParamChange.Value)
            {
                //トリミングパラメータの変更を通知
                string message = "Trimming parameter is changed.";
                // The notice is shown before the change is made, so the user sees it while the old
                // parameters are still in use.
                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow,
                    message, "Information", MessageBoxButton.OK, MessageBoxImage.Information, true);

                //トリミングパラメータを変更
                ViewModel.ChangeTrimmingParameterFormGeometricCorrection();
            }
        }

        private void channelList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var command = MainViewModel.Current.MenuCommands.ShowChannelSettingWindowCommand;
                if (command.CanExecute(null))
                {
                    command.Execute(null);
                    // Handled is set only when the command ran, so a blocked command lets the
                    // double-click keep routing.
                    e.Handled = true;
                }
            }
        }
    }
}
