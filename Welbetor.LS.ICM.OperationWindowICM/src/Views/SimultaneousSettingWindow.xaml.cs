/*
 * Window for simultaneous acquisition settings, bound to a new SimultaneousSettingViewModel. The
 * radio button and combo box handlers pass the user's choice to the view model. The view model's
 * close event shuts the window, and its regist event goes to the measurement view model's
 * AcquisitionSettingWindow_RegistChannel. Window_Closed removes both subscriptions again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public partial class SimultaneousSettingWindow : Window
	{
        readonly MeasurementViewModel measurementViewModel;
        public SimultaneousSettingViewModel ViewModel { get; set; }

        public SimultaneousSettingWindow()
		{
            this.InitializeComponent();
            this.measurementViewModel = MainViewModel.Current.MeasurementViewModel;

            this.ViewModel = new SimultaneousSettingViewModel();
            this.ViewModel.CloseEventHandler += CloseWindow;
            // The handler belongs to the measurement view model, which is kept in a field so the
            // same instance can be unsubscribed on close.
            this.ViewModel.RegistEventHandler += measurementViewModel.AcquisitionSettingWindow_RegistChannel;
            this.DataContext = ViewModel;
        }
              

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow(this, null);
        }
        private void CloseWindow(object sender, EventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ViewModel.CloseEventHandler -= CloseWindow;
            ViewModel.RegistEventHandler -= measurementViewModel.AcquisitionSettingWindow_RegistChannel;
        }

        private void Window_StateChanged(object sender, EventArgs e)
		{
			if (this.WindowState == WindowState.Minimized)
			{
				this.WindowState = WindowState.Normal;
			}
		}

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;
            // The radio button's text content is the value the view model receives.
            this.ViewModel.UpdateAcquisition((sender as RadioButton).Content as string );
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Skips the call while no item is selected, such as when the selection is cleared.
            if (sender == null || (sender as ComboBox).SelectedItem == null) return;

            // Tag numbers the combo box so the view model knows which slot changed.
            var tag = int.Parse((sender as Control).Tag.ToString());
            // SelectionBoxItem is read before the combo box updates it for the new selection, so
            // it still holds the previous channel.
            var prevCh = (sender as ComboBox).SelectionBoxItem as Channel;
            var ch = (sender as ComboBox).SelectedItem as Channel;
            this.ViewModel.ChannelSelectionChanged(tag, prevCh, ch);
            
        }
    }
}
