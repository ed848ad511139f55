/*
 * Displays a processed image in afterScrollViewer and, when IsBeforeShown is true, a second image
 * in beforeScrollViewer, with the scroll positions of the two viewers kept in step. A mouse wheel
 * notch changes the integer ScalingRatio by one, and the zoom scale is 1.1 raised to that ratio.
 * The ScalingRatio change callback records afterScrollViewer's extent and offsets and sets
 * isWheelChanged. The next ScrollChanged event uses that record to shift the offsets so the
 * viewport centre stays on the same content. Mouse moves are forwarded to the view model, which
 * must be the DataContext, or the handlers throw on a null XViewerViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AdvancedViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class AdvancedViewerControl : UserControl
    {
        /// <summary>
        /// Registered as bool, so the cast in the change handler cannot fail for a set value; the
        /// callback only resizes row2.
        /// </summary>
        public static readonly DependencyProperty IsBeforeShownProperty = DependencyProperty.Register(nameof(IsBeforeShown), typeof(bool), typeof(AdvancedViewerControl),
            new PropertyMetadata(OnIsBeforeShownChanged)
            );

        /// <summary>
        /// Right-button drag panning in PreviewMouseMove runs only while this is true.
        /// </summary>
        private bool scroolViewMouseDown;
        /// <summary>
        /// Set by ScalingRatioChanged when the new scale is inside the strict min/max bounds;
        /// consumed and cleared by the next ScrollChanged.
        /// </summary>
        private bool isWheelChanged;
        /// <summary>
        /// Mouse position relative to this control when the drag started, paired with
        /// DragStartScrollPos, the scroll offsets at that moment.
        /// </summary>
        private Point DragStartPos;
        private Point DragStartScrollPos;
        /// <summary>
        /// Snapshot of afterScrollViewer's extent and offsets taken when ScalingRatio changes, used
        /// once to recentre after the zoom.
        /// </summary>
        private double beforeExtexntWidth;
        private double beforeExtexntHeight;
        private double beforeHolizontalOffset;
        private double beforeVerticalOffset;
        private RegionViewModel currentRegionViewModel;

        public AdvancedViewerControl()
        {
            InitializeComponent();
        }

        #region IsBeforeShown

        static void OnIsBeforeShownChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as AdvancedViewerControl)?.OnIsBeforeShownChanged(args);
        }

        void OnIsBeforeShownChanged(DependencyPropertyChangedEventArgs args)
        {
            bool newValue = (bool)args.NewValue;
            if (newValue)
            {
                // A star height lets row2 share the remaining space; a zero-pixel height hides the
                // before view without removing it.
                this.row2.Height = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                this.row2.Height = new GridLength(0, GridUnitType.Pixel);
            }
        }

        public bool IsBeforeShown
        {
            get { return (bool)GetValue(IsBeforeShownProperty); }
            set { SetValue(IsBeforeShownProperty, value); }
        }

        #endregion

        #region ScalingRatio

        static void OnScalingRatioChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as AdvancedViewerControl)?.OnScalingRatioChanged(args);
        }

        void OnScalingRatioChanged(DependencyPropertyChangedEventArgs args)
        {
            ScalingRatioChanged((int)args.NewValue);
        }

        public int ScalingRatio
        {
            get { return (int)GetValue(ScalingRatioProperty); }
            set { SetValue(ScalingRatioProperty, value); }
        }

        public static readonly DependencyProperty ScalingRatioProperty = DependencyProperty.Register(nameof(ScalingRatio), typeof(int), typeof(AdvancedViewerControl),
            new PropertyMetadata(OnScalingRatioChanged)
            );

        #endregion

        public AdvancedViewerViewModel XViewerViewModel => DataContext as AdvancedViewerViewModel;

        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (XViewerViewModel.ProcessedImage != null)
            {
                // Only the sign of Delta is used, so each event moves one step whatever its
                // magnitude; for example ratio 5 to 6 gives a scale of 1.1^6 ≈ 1.772.
                int sign = e.Delta > 0 ? 1 : -1;
                int newScalingRatio = ScalingRatio + sign;
                double newScale = Math.Pow(1.1, newScalingRatio);
                // Both bounds are strict, so a step reaching exactly maxScale or minScale is
                // refused and nothing changes.
                if (newScale < XViewerViewModel.SharingScalingInfo.maxScale && newScale > XViewerViewModel.SharingScalingInfo.minScale)
                {

                    XViewerViewModel.SharingScalingInfo.ScaleXY = Math.Pow(1.1, newScalingRatio);
                    // Setting ScalingRatio after ScaleXY runs the change callback, which records
                    // the current extent and offsets for the next ScrollChanged.
                    ScalingRatio = newScalingRatio;
                }
                // Marked handled only when an image exists, so the ScrollViewer does not also
                // scroll on a zoom notch; without an image the wheel scrolls normally.
                e.Handled = true;
            }
        }

        private void ScalingRatioChanged(int n)
        {
            double newScale = Math.Pow(1.1, n);
            // Uses the same strict bounds as the wheel handler, so a ratio set from elsewhere
            // outside the bounds does not trigger recentring.
            this.isWheelChanged = (newScale > XViewerViewModel.SharingScalingInfo.minScale && newScale < XViewerViewModel.SharingScalingInfo.maxScale);
            this.beforeExtexntWidth = this.afterScrollViewer.ExtentWidth;
            this.beforeExtexntHeight = this.afterScrollViewer.ExtentHeight;
            this.beforeHolizontalOffset = this.afterScrollViewer.HorizontalOffset;
            this.beforeVerticalOffset = this.afterScrollViewer.VerticalOffset;
        }

        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed && scroolViewMouseDown)
            {
                ScrollViewer s = afterScrollViewer;
                Point point = Mouse.GetPosition(this);
                // The offset moves opposite to the mouse; with a start offset of 100 and a start X
                // of 200, the mouse at 150 gives offset 150.
                s.ScrollToHorizontalOffset(DragStartScrollPos.X + DragStartPos.X - point.X);
                s.ScrollToVerticalOffset(DragStartScrollPos.Y + DragStartPos.Y - point.Y);
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer s = sender as ScrollViewer;

            // The zero checks keep the ratio below from dividing by zero when no extent had been
            // laid out.
            if (isWheelChanged && this.beforeExtexntWidth != 0 && this.beforeExtexntHeight != 0)
            {
                // With k = new extent / old extent, this equals (old offset + viewport/2)·k −
                // viewport/2, which keeps the centre fixed; for example offset 100, viewport 400
                // and extent 1000 to 1100 give 110 + 20 = 130.
                var wOffset =
                    this.beforeHolizontalOffset * s.ExtentWidth / this.beforeExtexntWidth +
                    (s.ViewportWidth * ((s.ExtentWidth / this.beforeExtexntWidth) - 1)) / 2;
                var hOffset =
                    this.beforeVerticalOffset * s.ExtentHeight / this.beforeExtexntHeight +
                    (s.ViewportHeight * ((s.ExtentHeight / this.beforeExtexntHeight) - 1)) / 2;
                s.ScrollToHorizontalOffset(wOffset);
                s.ScrollToVerticalOffset(hOffset);
            }
            // Cleared unconditionally, so recentring applies only to the first scroll change after
            // a zoom.
            this.isWheelChanged = false;

            // Any sender not named beforeScrollViewer is treated as afterScrollViewer; the
            // mirrored viewer's own ScrollChanged then copies the same offsets back.
            if (s.Name == "beforeScrollViewer")
            {
                afterScrollViewer.ScrollToHorizontalOffset(beforeScrollViewer.HorizontalOffset);
                afterScrollViewer.ScrollToVerticalOffset(beforeScrollViewer.VerticalOffset);
            }
            else
            {
                beforeScrollViewer.ScrollToHorizontalOffset(afterScrollViewer.HorizontalOffset);
                beforeScrollViewer.ScrollToVerticalOffset(afterScrollViewer.VerticalOffset);
            }
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            var position = Mouse.GetPosition(afterImage);
            // Passes the position in the image's coordinate space with its declared Width and
            // Height, not its rendered size.
            XViewerViewModel.MouseMoveOnProcessedImage(position, afterImage.Width, afterImage.Height);
        }

        private void BeforeImage_MouseMove(object sender, MouseEventArgs e)
        {
            var position = Mouse.GetPosition(beforeImage);
            XViewerViewModel.MouseMoveOnBeforeImage(position, beforeImage.Width, beforeImage.Height);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            XViewerViewModel.ImageMouseLeave();
        }

        private void regionViewControl_Mouse_LeftClick(object arg1, RegionViewModel arg2)
        {
        }
    }
}
