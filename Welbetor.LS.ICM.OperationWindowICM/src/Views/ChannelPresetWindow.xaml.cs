/*
 * Dialog over channel presets, bound to a ChannelPresetViewModel built from the MainViewModel's
 * measurement setting, equipment and user setting. The view model drives the window through
 * events: refresh redraws both lists, close ends the dialog with ApplyPreset as the result, and
 * regist goes straight to the ChannelSettingViewModel passed in. Window_Closed removes all three
 * subscriptions so the longer-lived view models keep no reference to the closed window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ChannelPresetWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ChannelPresetWindow : Window
    {

        public ChannelPresetViewModel ViewModel { get; private set; }
        readonly ChannelSettingViewModel channelSettingViewModel;
        public ChannelPresetWindow(ChannelSettingViewModel _viewModel)
        {
            InitializeComponent();
            this.channelSettingViewModel = _viewModel;
            this.ViewModel = new ChannelPresetViewModel(MainViewModel.Current.MeasurementSetting,
            MainViewModel.Current.EquipmentProvider, MainViewModel.Current.UserSetting);
            this.DataContext = ViewModel;
            this.ViewModel.RefleshEventHandler += RefleshList;
            this.ViewModel.CloseEventHandler += CloseWindow;
            // The regist handler belongs to the caller's view model, which is kept in a field so
            // the same handler can be removed on close.
            this.ViewModel.RegistEventHandler += channelSettingViewModel.ChannelPresetWindow_RegistChannel;
            // The first preset starts selected.
            this.presetList.SelectedIndex = 0;
        }

        private void RefleshList(object sender, EventArgs e)
        {
            channleList.Items.Refresh();
            presetList.Items.Refresh();
            presetList.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow(this, null);
        }

        private void CloseWindow(object sender, EventArgs e)
        {
            // Only a close raised by the view model carries its ApplyPreset value; from the Close
            // button the sender is the window, the cast gives null, and DialogResult is set to
            // null.
            DialogResult = (sender as ChannelPresetViewModel)?.ApplyPreset;
            Close();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            ViewModel.RefleshEventHandler -= RefleshList;
            ViewModel.CloseEventHandler -= CloseWindow;
            ViewModel.RegistEventHandler -= channelSettingViewModel.ChannelPresetWindow_RegistChannel;
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing is undone at once, so the dialog never stays minimized.
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
        }
    }
}
