/*
 * Hosts the stage-centre adjustment dialog: it creates the view model, ties the editable row to
 * the current objective lens and handles closing. List selection changes and lens changes both
 * re-run FixedCurrentItem, so after either event the current lens's row is the editable one. On
 * close, Window_Closing first lets the view model restore values unless a non-cancel button set
 * IsOKCommand. Window_Closed then clears stage-adjust mode and removes the lens-change
 * subscription.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// StageCenterAdjustView.xaml の相互作用ロジック
    /// </summary>
    public partial class StageCenterAdjustView : Window
    {
        public StageCenterAdjustView(MeasurementViewModel measurementViewModel, ViewerViewModel viewerViewModel ,decimal dishBottomOffst_mm)
        {
            InitializeComponent();

            // The view model is created before the MeasurementViewModel setter subscribes to lens
            // changes, because that handler reaches it through DataContext.
            this.DataContext = new StageCenterAdjustViewModel(measurementViewModel);
            this.MeasurementViewModel = measurementViewModel;
            this.viewerViewModel = viewerViewModel;
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);
        }


        public StageCenterAdjustViewModel StageCenterAdjustViewModel { get { return this.DataContext as StageCenterAdjustViewModel; } }

        private ViewModels.ViewerViewModel viewerViewModel;

        public MeasurementViewModel measurementViewModel;

        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                this.measurementViewModel = value;
                // Each assignment adds another subscription, and Window_Closed removes only one.
                this.measurementViewModel.CurrentObjectiveLensChanged += measurementViewModel_CurrentObjectiveLensChanged;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this.viewerViewModel.LiveViewerViewModel.IsStageAdjustMode = false;
            this.measurementViewModel.CurrentObjectiveLensChanged -= measurementViewModel_CurrentObjectiveLensChanged;
        }

        private void measurementViewModel_CurrentObjectiveLensChanged(object sender, EventArgs e)
        {
            FixedCurrentItem();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                PopupDialogLocater.LocateFromMousePointer(this, -48, -32);
            }
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FixedCurrentItem();
        }

        private void FixedCurrentItem()
        {
            foreach (StageCenterAdjust sca in this.StageCenterAdjustViewModel.AdjustSources)
            {
                // If no row matches the current lens, CurrentSource keeps its previous value while
                // every row becomes non-settable.
                if (sca.Source == this.MeasurementViewModel.CurrentObjectiveLens.Source )
                {
                    this.StageCenterAdjustViewModel.CurrentSource = sca;
                    sca.IsSettable = true;
                }
                else
                {
                    sca.IsSettable = false;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            // OK is marked before Close because Window_Closing runs during Close and checks the
            // flag.
            if (!b.IsCancel)
            {
                this.StageCenterAdjustViewModel.IsOKCommand = true;
            }
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            (this.DataContext as StageCenterAdjustViewModel).RestoreLensesObserveOrign();
        }
    }
}
