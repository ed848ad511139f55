/*
 * Window that shows SpecialSettingByWellViewModel, with its well plate control bound to the view
 * model's WellPlateViewModel. Closing the window or pressing the button sets the selection to
 * null, which the view model turns into its first entry.
 */
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System;
using System.Windows;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// SpecialSettingByWellWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SpecialSettingByWellWindow : Window
    {
        /// <summary>
        /// The minimize box is turned off here because the native window handle exists from this
        /// point on.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);
        }

        public SpecialSettingByWellWindow(SpecialSettingByWellViewModel spVm,MeasurementContextViewModel measurementContext)
        {
            InitializeComponent();
            DataContext = spVm;
            WellPlateControl.DataContext = spVm.WellPlateViewModel;
        }

        /// <summary>
        /// Returns null if the DataContext is replaced by an object of another type.
        /// </summary>
        public SpecialSettingByWellViewModel SpecialSettingByWellViewModel => DataContext as SpecialSettingByWellViewModel;

        private void Window_Closed(object sender, EventArgs e)
        {
            SpecialSettingByWellViewModel.SelectedSubItemViewModel = null;
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SpecialSettingByWellViewModel.SelectedSubItemViewModel = null;
            this.Close();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                PopupDialogLocater.LocateFromMousePointer(this, 8, 0);   // 表示する位置を補正
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }
    }
}
