/*
 * Hosts the stage-center adjustment dialog, building a StageCenterAdjustViewModel from the given
 * measurement view model and keeping its lens rows in step with the currently selected objective
 * lens. The lens-change subscription is made in the MeasurementViewModel setter and removed on
 * Closed. A non-cancel button marks the result as OK before closing. The Closing handler then lets
 * the view model decide whether to restore lens Z origins, so that flag must be set before Close
 * runs.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// StageCenterAdjustView.xaml の相互作用ロジック
    /// </summary>
    public partial class StageCenterAdjustView : Window
    {
        private ViewerViewModel viewerViewModel;
        public MeasurementViewModel measurementViewModel;
        public StageCenterAdjustView(MeasurementViewModel measurementViewModel, ViewerViewModel viewerViewModel, decimal dishBottomOffst_mm)
        {
            InitializeComponent();

            this.DataContext = new StageCenterAdjustViewModel(measurementViewModel);
            this.MeasurementViewModel = measurementViewModel;
            this.viewerViewModel = viewerViewModel;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);
        }

        public StageCenterAdjustViewModel StageCenterAdjustViewModel
        {
            get { return this.DataContext as StageCenterAdjustViewModel; }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                // Assigning subscribes to lens changes; Window_Closed removes the handler so the
                // measurement view model stops calling into a closed window.
                measurementViewModel = value;
                measurementViewModel.CurrentObjectiveLensChanged += measurementViewModel_CurrentObjectiveLensChanged;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            measurementViewModel.CurrentObjectiveLensChanged -= measurementViewModel_CurrentObjectiveLensChanged;

        }

        private void measurementViewModel_CurrentObjectiveLensChanged(object sender, EventArgs e)
        {
            FixedCurrentItem();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                PopupDialogLocater.LocateFromMousePointer(this, -48, -32);
            }
        }


        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FixedCurrentItem();
        }


        /// <summary>
        /// Only the row whose Source is the very same object as the current lens's Source becomes
        /// editable and current, and every other row is locked. The object casts force a reference
        /// comparison that bypasses any equality overload. With no match, CurrentSource keeps its
        /// previous value; with several, the last one wins.
        /// </summary>
        private void FixedCurrentItem()
        {
            StageCenterAdjust tmpSource;

            foreach (var value in StageCenterAdjustViewModel.AdjustSources)
            {
                tmpSource = value as StageCenterAdjust;
                if ((object)tmpSource.Source == (object)MeasurementViewModel.CurrentObjectiveLens.Source)
                {
                    StageCenterAdjustViewModel.CurrentSource = tmpSource;
                    tmpSource.IsSettable = true;
                }
                else//アクセスできないように
                {
                    tmpSource.IsSettable = false;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // IsOKCommand has to be set before Close because Window_Closing reads it through
            // RestoreLensesObserveOrign; a cancel button leaves it false, so lens Z origins are
            // restored.
            if (!button.IsCancel)
            {
                StageCenterAdjustViewModel.IsOKCommand = true;
            }
            this.Close();
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing fires before Closed, so the restore happens while the event subscription is
            // still in place.
            var context = DataContext as StageCenterAdjustViewModel;

            context.RestoreLensesObserveOrign();
        }
    }
}
