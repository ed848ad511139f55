/*
 * Code-behind for a control panel that, when it receives a main view model, hands each of that
 * model's sub view models to the matching child tab control. It also binds two dependency
 * properties to the measurement view models of MainViewModel.Current. On load it passes the map UI
 * size and measurement models straight to the field overview control. Closing is turned into
 * hiding, and a pair of preview key handlers track the Ctrl key so that Ctrl plus a key runs the
 * matching key binding declared on the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ControlPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class ControlPanel : UserControl
    {
        public ControlPanel()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The new DataContext is expected to be a MainViewModel, and each tab control gets its
            // own slice of it; the field overview and its map control share the same field view
            // model.
            var vm = e.NewValue as MainViewModel;
            this.sampleTab.sampleContainerImfomation1.DataContext = vm.SampleContainerImfomationViewModel;
            this.environmentTab.environmentControl.DataContext = vm.EquipmentStatusViewModel;
            this.postprocessTab.DataContext = vm.PostprocessListViewModel;
            this.imageTab.fieldOverView.DataContext = vm.FieldOverViewModel;
 	        this.imageTab.fieldOverView.FVMapControl.DataContext = vm.FieldOverViewModel;
            this.imageTab.WellSelecter.DataContext = vm.WellSelecterViewModel;
            this.imageTab.channelUserControl1.DataContext = vm.ChannelAcquisitionSettingViewModel;
            // These two bindings take MainViewModel.Current as their source, not the new
            // DataContext, so the dependency properties follow that shared instance's properties.
            this.SetBinding(MeasurementViewModelProperty, new Binding("MeasurementViewModel") { Source = MainViewModel.Current });
            this.SetBinding(MeasurementContextViewModelProperty, new Binding("MeasurementContextViewModel") { Source = MainViewModel.Current });
        }

        #region Dependency Properties

        public static readonly DependencyProperty MeasurementViewModelProperty =
            DependencyProperty.Register(
                "MeasurementViewModel",   // プロパティ名
                typeof(MeasurementViewModel),             // プロパティ型
                typeof(ControlPanel),     // プロパティの持ち主の型
                new PropertyMetadata(ControlPanel.OnMeasurementViewModelChanged)  // メタデータ
                );

        /// <summary>
        /// Static change callback required by the registration; it forwards to the instance method
        /// on the ControlPanel whose value changed.
        /// </summary>
        private static void OnMeasurementViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var sender = obj as ControlPanel;
            sender.OnMeasurementViewModelChanged(args);
        }

        private void OnMeasurementViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
        }

        private void MeasurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.GetValue(MeasurementViewModelProperty) as MeasurementViewModel; }
            set { this.SetValue(MeasurementViewModelProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so unlike MeasurementViewModel no change callback runs when
        /// this value changes.
        /// </summary>
        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register(
                "MeasurementContextViewModel",   // プロパティ名
                typeof(MeasurementContextViewModel),             // プロパティ型
                typeof(ControlPanel)     // プロパティの持ち主の型
                );

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return GetValue(MeasurementContextViewModelProperty) as MeasurementContextViewModel; }
            set { SetValue(MeasurementContextViewModelProperty, value); }
        }

        #endregion

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding instead keeps this instance alive so it can be shown
            // again.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        private void UserControl_Loaded_1(object sender, RoutedEventArgs e)
        {
            this.imageTab.fieldOverView.MUISModel = MainViewModel.Current.MapUISizeModel;
            this.imageTab.fieldOverView.MeasurementContextViewModel = MainViewModel.Current.MeasurementContextViewModel;
            this.imageTab.fieldOverView.MeasurementViewModel = MainViewModel.Current.MeasurementViewModel;
        }

        private void ToggleButton_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;  // CheckBox必須
        }

        /// <summary>
        /// Set by a Ctrl key-down and cleared by a Ctrl key-up; other keys are matched against
        /// bindings only while it is set.
        /// </summary>
        bool isCtrlPressed = false;
        private void StackPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                isCtrlPressed = true;
            }
            else if (this.isCtrlPressed)
            {
                // Each binding on the sender is read as a KeyGesture and compared by Key only, not
                // by modifiers. The first one whose command can execute with its parameter runs,
                // and the event is marked handled so the key goes no further. For example, holding
                // Ctrl and then pressing S runs the binding whose gesture key is S.
                foreach (var input in (sender as FrameworkElement).InputBindings)
                {
                    if (e.Key == ((input as InputBinding).Gesture as KeyGesture).Key && (input as InputBinding).Command.CanExecute((input as InputBinding).CommandParameter))
                    {
                        (input as InputBinding).Command.Execute((input as InputBinding).CommandParameter);
                        e.Handled = true;
                        break;
                    }
                }
            }
        }

        private void StackPanel_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                isCtrlPressed = false;
            }
        }
    }
}
