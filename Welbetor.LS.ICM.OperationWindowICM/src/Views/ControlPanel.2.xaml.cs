/*
 * Code-behind for a control panel that hands parts of the main view model to its child tabs and
 * relays Ctrl key shortcuts. When its DataContext changes to a MainViewModel, it sets the data
 * contexts of the sample, environment, postprocess, image and well-selection parts and binds its
 * two measurement dependency properties to the current MainViewModel. On load it gives the same
 * shared models to the field overview. The preview key-down and key-up handlers share a flag that
 * tracks Ctrl, and a closing request is cancelled and the panel is hidden instead.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ControlPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class ControlPanel : UserControl
    {
        /// <summary>
        /// Registered with a change callback that routes to the instance handler; the context
        /// property below has no callback.
        /// </summary>
        public static readonly DependencyProperty MeasurementViewModelProperty =
            DependencyProperty.Register("MeasurementViewModel",
                                  typeof(ViewModels.MeasurementViewModel),
                                  typeof(ControlPanel),
                                  new PropertyMetadata(new PropertyChangedCallback(OnMeasurementViewModelChanged)));
        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register("MeasurementContextViewModel",
                                  typeof(Model.ViewModels.MeasurementContextViewModel),
                                  typeof(ControlPanel));

        /// <summary>
        /// Set when either Ctrl key goes down and cleared when either one comes up; both preview
        /// key handlers share it.
        /// </summary>
        bool isCtrlPressed;

        public ControlPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DataContextが変更された
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a MainViewModel is handled here; its sub-view-models become the data contexts
            // of the child controls.
            var viewModel = e.NewValue as ViewModels.MainViewModel;

            //左下のステータスバーにDataContextを指定
            this.sampleTab.sampleContainerImfomation1.DataContext = viewModel.SampleContainerImfomationViewModel;

            //左下のステータスバーにDataContextを指定
            this.environmentTab.environmentControl.DataContext = viewModel.EquipmentStatusViewModel;

            //ポストプロセスにDataContextを指定
            this.postprocessTab.DataContext = viewModel.PostprocessListViewModel;

            //全Field画像にDataContextを指定
            this.imageTab.fieldOverView.DataContext = viewModel.FieldOverViewModel;
            // The map control inside the field overview is given the same view model explicitly
            // instead of inheriting it.
            this.imageTab.fieldOverView.FVMapControl.DataContext = viewModel.FieldOverViewModel;

            //Well選択にDataContextを指定
            this.imageTab.WellSelecter.DataContext = viewModel.WellSelecterViewModel;

            //検査パラメータ設定用のDataContextを指定（ただし所属しているとこはまわってくる）
            this.SetBinding(MeasurementViewModelProperty, new Binding(nameof(MeasurementViewModel)) { Source = ViewModels.MainViewModel.Current });
            this.SetBinding(MeasurementContextViewModelProperty, new Binding(nameof(MeasurementContextViewModel)) { Source = ViewModels.MainViewModel.Current });
        }

        /// <summary>
        /// Sets the field overview's map size, measurement context and measurement models from
        /// MainViewModel.Current once the control has loaded.
        /// </summary>
        private void UserControl_Loaded_1(object sender, RoutedEventArgs e)
        {
            //全Field画像の初期化
            this.imageTab.fieldOverView.MUISModel = ViewModels.MainViewModel.Current.MapUISizeModel;
            this.imageTab.fieldOverView.MeasurementContextViewModel = ViewModels.MainViewModel.Current.MeasurementContextViewModel;
            this.imageTab.fieldOverView.MeasurementViewModel = ViewModels.MainViewModel.Current.MeasurementViewModel;
        }

        private static void OnMeasurementViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // The static callback forwards to the instance overload, which has an empty body.
            var senser = obj as ControlPanel;
            senser.OnMeasurementViewModelChanged(args);
        }

        private void OnMeasurementViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
        }

        private void MeasurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
        }

        public ViewModels.MeasurementViewModel MeasurementViewModel
        {
            get { return (ViewModels.MeasurementViewModel)GetValue(MeasurementViewModelProperty); }
            set { SetValue(MeasurementViewModelProperty, value); }
        }
        public Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return (Model.ViewModels.MeasurementContextViewModel)GetValue(MeasurementContextViewModelProperty); }
            set { SetValue(MeasurementContextViewModelProperty, value); }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Cancelling the close and hiding the panel keeps the same instance alive so it can be
        /// shown again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 閉じさせない
            e.Cancel = true;

            // 隠す
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Marks the right-button press as handled so it does not route on past the toggle button.
        /// </summary>
        private void ToggleButton_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //メニューパネルから右クリック要素下左クリックを入力信号にする時に特に必要。今後なのか全部のパネルに共通する要素にするとこんなコードも不要になるかもしれない
            e.Handled = true;
        }

        private void StackPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The Ctrl press only sets the flag and is not matched against any binding.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                isCtrlPressed = true;
                return;
            }

            if (isCtrlPressed == true)
            {
                // While Ctrl is held, the pressed key is compared with the key of each input
                // binding on the sender, and modifiers are not compared. For example, pressing
                // Ctrl and then S runs the first binding whose gesture key is S and whose command
                // can execute, then marks the event handled.
                foreach (InputBinding kb in ((FrameworkElement)sender).InputBindings)
                {
                    if (e.Key == (kb.Gesture as KeyGesture).Key)
                    {
                        if (kb.Command.CanExecute(kb.CommandParameter))
                        {
                            kb.Command.Execute(kb.CommandParameter);
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }

        private void StackPanel_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Releasing either Ctrl key clears the flag, even if the other Ctrl key is still held.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                isCtrlPressed = false;
            }
        }

        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
