/*
 * Window for editing measurement channels, bound to a ChannelSettingViewModel built from the
 * MainViewModel's settings and equipment. The constructor gives the view model three callbacks:
 * one opens cameras for each channel, one closes them, and one deletes every well in every area of
 * the given RecSetViewModel. The regist event goes to the measurement view model, while refresh
 * and close come back to this window. Closing may first switch off the light source, and
 * Window_Closed removes the subscriptions and clears the channels' work events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ChannelSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ChannelSettingWindow : Window
    {
        readonly MeasurementViewModel measurementViewModel;
        public ChannelSettingViewModel ViewModel { get; private set; }
        public ChannelSettingWindow(RecSetViewModel recsetVM)
        {
            InitializeComponent();
            this.measurementViewModel = MainViewModel.Current.MeasurementViewModel;

            // These run only when the view model calls them; the null argument is cast so that the
            // List<Channel> parameter type is chosen.
            Action callbackOpenCamera = new Action(() => CameraAssignManager.Current.AssignCameraToEachChannel((List<Channel>)null));
            Action callbackCloseCamera = new Action(() => CameraAssignManager.Current.CloseCameraInEachChannel());
            Action callbackDeleteWell = new Action(() => recsetVM.DeleteAllWellAllArea());

            ViewModel = new ChannelSettingViewModel(MainViewModel.Current.MeasurementSetting,
                MainViewModel.Current.EquipmentProvider, MainViewModel.Current.UserSetting,
                callbackOpenCamera, callbackCloseCamera, callbackDeleteWell);
            // The same handler instance is removed in Window_Closed, which is why the measurement
            // view model is kept in a field.
            this.ViewModel.RegistEventHandler += measurementViewModel.ChannelSettingWindow_RegistChannel;
            this.DataContext = ViewModel;
            this.ViewModel.RefleshEventHandler += RefleshList;
            this.ViewModel.CloseEventHandler += CloseWindow;
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow(this, null);
        }
        private void RefleshList(object sender, EventArgs e)
        {
            channleList.Items.Refresh();
            channleList.Focus();
        }
        private void CloseWindow(object sender, EventArgs e)
        {
            // Only on ICM machines, and only when the command can run, closing this window turns
            // off the light source.
            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.ICM
                && MainViewModel.Current.MainCommands.StartExcitation.CanExecute((int)ExcitationSettingContext.CloseOnlyLightSource))
            {
                MainViewModel.Current.MainCommands.StartExcitation.Execute((int)ExcitationSettingContext.CloseOnlyLightSource);
            }

            Close();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            ViewModel.RefleshEventHandler -= RefleshList;
            ViewModel.CloseEventHandler -= CloseWindow;
            ViewModel.RegistEventHandler -= measurementViewModel.ChannelSettingWindow_RegistChannel;
            // Besides unhooking events, the view model's channel work events are cleared once the
            // window is gone.
            ViewModel.ClearChannelsWorkEvent();
        }
        private void Items_GotFocus(object sender, RoutedEventArgs e)
        {
            // Each item control's Tag holds a one-based channel number, so Tag "3" selects list
            // index 2; a Tag that is not an integer makes int.Parse throw.
            var tag = int.Parse((sender as Control).Tag.ToString());
            channleList.SelectedIndex = tag - 1;
        }
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing is undone at once, so this window never stays minimized.
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
        }
        private void ToggleButton_Loaded(object sender, RoutedEventArgs e)
        {
            // The toggle's checked state follows whether its context menu is open, and the menu
            // opens below the button, so the toggle works as a drop-down.
            var toggleBTN = (ToggleButton)sender;
            toggleBTN.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsOpen") { Source = toggleBTN.ContextMenu });
            toggleBTN.ContextMenu.PlacementTarget = toggleBTN;
            toggleBTN.ContextMenu.Placement = PlacementMode.Bottom;
        }


    }
}
