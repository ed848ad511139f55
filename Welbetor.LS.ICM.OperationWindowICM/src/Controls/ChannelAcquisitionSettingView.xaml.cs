/*
 * Code-behind for the channel acquisition settings view. When the data context becomes a
 * ChannelAcquisitionSettingViewModel, the view hands the view model a callback and then calls it
 * once, so the exposure slider's converter matches the selected channel now and again whenever the
 * view model invokes the callback. Checking flat-field or geometric correction asks the view model
 * to validate trimming parameters; an explicit false shows an information box and then asks the
 * view model to change them. The preset, simultaneous-setting and channel-setting buttons, and a
 * left double-click on the channel list, run menu commands from MainViewModel.Current, each only
 * if CanExecute allows.
 */
using System.Windows;
using System.Windows.Controls;

using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using ICMCommand = System.Windows.Input.ICommand;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ChannelAcquisitionSettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class ChannelAcquisitionSettingView : UserControl
    {
        #region ViewModel

        /// <summary>
        /// Returns null whenever DataContext is not a ChannelAcquisitionSettingViewModel.
        /// </summary>
        public ChannelAcquisitionSettingViewModel ViewModel
        {
            get
            {
                return this.DataContext as ChannelAcquisitionSettingViewModel;
            }
        }

        #endregion

        #region constructor

        public ChannelAcquisitionSettingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The callback is assigned before the first call, so later requests from the view model
        /// reach the same update. A null or differently typed new context does nothing here.
        /// </summary>
        private void channelUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var dc = e.NewValue as ChannelAcquisitionSettingViewModel;
            if (dc != null)
            {
                dc.ExposureRangeChanged = UpdateExposureSliderProperty;
                UpdateExposureSliderProperty(dc);
            }
        }

        #endregion

        #region public

        /// <summary>
        /// Min and Max come from the selected channel's exposure limits, and Points and Resolution
        /// come from one of two fixed tables. The branch tests only for a minimum of exactly 10. A
        /// minimum of 10 gives seven points from 10 to 10000 with six resolutions, and any other
        /// minimum gives six points from 5 to 10000 with five resolutions. In both tables there is
        /// one fewer resolution entry than points.
        /// </summary>
        public void UpdateExposureSliderProperty(ChannelAcquisitionSettingViewModel dc)
        {
            // Requires a resource named gammaValueConvInt of type LinearedGammaValueConverterInt
            // in this control's resources.
            var linearedGammaValueConverterInt = this.Resources["gammaValueConvInt"] as LinearedGammaValueConverterInt;
            linearedGammaValueConverterInt.Min = dc.SelectedChannelView.MinExposure;
            linearedGammaValueConverterInt.Max = dc.SelectedChannelView.MaxExposure;
            if (dc.SelectedChannelView.MinExposure == 10)
            {
                linearedGammaValueConverterInt.Points = new System.Collections.Generic.List<int>() { 10, 50, 100, 500, 1000, 5000, 10000 };
                linearedGammaValueConverterInt.Resolution = new System.Collections.Generic.List<int>() { 1, 5, 10, 50, 100, 500 };
            }
            else
            {
                linearedGammaValueConverterInt.Points = new System.Collections.Generic.List<int>() {  5, 100, 500, 1000, 5000, 10000 };
                linearedGammaValueConverterInt.Resolution = new System.Collections.Generic.List<int>() { 5, 10, 50, 100, 500 };
            }
        }

        #endregion

        #region events

        private void FlatFieldCorrection_Checked(object sender, RoutedEventArgs e)
        {
            this.ChengeCorrectionMode();
        }

        private void GeometricCorrection_Checked(object sender, RoutedEventArgs e)
        {
            this.ChengeCorrectionMode();
        }

        #endregion

        #region private

        /// <summary>
        /// Shared by both correction Checked handlers. The view model's check returns a nullable
        /// bool, and only an explicit false shows the message and applies the trimming change. True
        /// or null does nothing. The message box call comes before the change.
        /// </summary>
        private void ChengeCorrectionMode()
        {
            bool? result = this.ViewModel.CheckTrimmingParameterFromGeometricCorrection();
            if (result.HasValue && result == false)
            {
                var MSG_ChannelAcqusition_InformationMSG = LocalizeResource.Properties.Resources.MSG_ChannelAcqusition_InformationMSG;

                MainViewModel.Current.ShowMessageBox(
                    Application.Current.MainWindow
                    , MSG_ChannelAcqusition_InformationMSG
                    , LocalizeResource.Properties.Resources.COMMON_MSG_Information
                    , MessageBoxButton.OK
                    , MessageBoxImage.Asterisk
                    , MessageBoxResult.OK
                    , true);

                ViewModel.ChangeTrimmingParameterFormGeometricCorrection();

            }
        }

        /// <summary>
        /// Only the left button counts. The event is marked handled only when the command actually
        /// ran, so otherwise it keeps routing.
        /// </summary>
        private void channelList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // The double-click runs the same command as the channel setting button, so both
                // open the same window.
                var comm = MainViewModel.Current.MenuCommands.ShowChannelSettingWindowCommand;
                if (comm.CanExecute(null) == true)
                {
                    comm.Execute(null);
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Same pattern as the other button handlers: the command runs only if CanExecute(null)
        /// returns true, and only then is the click marked handled.
        /// </summary>
        private void SimultaneousSettingButton_Click(object sender, RoutedEventArgs e)
        {
            ICMCommand comm = MainViewModel.Current.MenuCommands.ShowSimultaneousSettingWindowCommand;
            if (comm.CanExecute(null) == true)
            {
                comm.Execute(null);
                e.Handled = true;
            }
        }

        private void ChannelSettingButton_Click(object sender, RoutedEventArgs e)
        {
            ICMCommand comm = MainViewModel.Current.MenuCommands.ShowChannelSettingWindowCommand;
            if (comm.CanExecute(null) == true)
            {
                comm.Execute(null);
                e.Handled = true;
            }
        }

        private void LoadChannelPresetButton_Click(object sender, RoutedEventArgs e)
        {
            ICMCommand comm = MainViewModel.Current.MenuCommands.ShowChannelPresetWindowCommand;
            if (comm.CanExecute(null) == true)
            {
                comm.Execute(null);
                e.Handled = true;
            }
        }

        #endregion
    }
}
