/*
 * A WPF control showing the before image and the processed (after) image in two scroll viewers
 * that scroll together, with panning by mouse drag and zooming by wheel in steps of a factor of
 * 1.1. Dragging moves only afterScrollViewer, and ScrollViewer_ScrollChanged copies each viewer's
 * offsets into the other. A zoom step sets ScalingRatio, whose change handler records the current
 * extent and offsets, and the next ScrollChanged uses them to keep the view centred. Pointer
 * positions over either image go to the AdvancedViewerViewModel taken from DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// 写真表示用のコントロールクラス
    /// VIEWMODELSの仕様のため, プロパティに依存関係プロパティを使い, 再描画のトリガーとするため
    /// 無駄プロパティがたくさんなのでご容赦ください
    /// </summary>
    public partial class AdvancedViewerControl : UserControl
    {
        /// <summary>
        /// Both properties are dependency properties so that bound changes raise the change
        /// callbacks below; the row visibility and the zoom bookkeeping happen there.
        /// </summary>
        public static readonly DependencyProperty IsBeforeShownProperty = DependencyProperty.Register(nameof(IsBeforeShown), typeof(bool), typeof(AdvancedViewerControl), new PropertyMetadata(OnIsBeforeShownChanged));
        public static readonly DependencyProperty ScalingRatioProperty = DependencyProperty.Register(nameof(ScalingRatio), typeof(int), typeof(AdvancedViewerControl), new PropertyMetadata(OnScalingRatioChanged));


        /// <summary>
        /// True from a drag-starting button press until release; PreviewMouseMove pans only while
        /// it is set.
        /// </summary>
        bool scroolViewMouseDown;
        bool isWheelChanged;
        private Point DragStartPos;
        private Point DragStartScrollPos;

        /// <summary>
        /// Extent and offsets of afterScrollViewer taken when ScalingRatio changes, read by the
        /// next ScrollChanged to rescale the offsets; a zero extent skips the rescale.
        /// </summary>
        double beforeExtexntWidth;
        double beforeExtexntHeight;
        double beforeHolizontalOffset;
        double beforeVerticalOffset;

        public AdvancedViewerControl()
        {
            InitializeComponent();
        }

        private static void OnIsBeforeShownChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as AdvancedViewerControl).OnIsBeforeShownChanged(args);
        }

        private void OnIsBeforeShownChanged(DependencyPropertyChangedEventArgs args)
        {
            bool bShown = (bool)args.NewValue;
            // A star height shows the before-image row; a zero-pixel height collapses it.
            row2.Height = bShown ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Pixel);
        }

        public bool IsBeforeShown
        {
            set { SetValue(IsBeforeShownProperty, value); }
            get { return (bool)GetValue(IsBeforeShownProperty); }
        }

        private static void OnScalingRatioChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as AdvancedViewerControl).OnScalingRatioChanged(args);
        }

        private void OnScalingRatioChanged(DependencyPropertyChangedEventArgs args)
        {
            ScalingRatioChanged((int)args.NewValue);
        }

        public int ScalingRatio
        {
            set { SetValue(ScalingRatioProperty, value); }
            get { return (int)GetValue(ScalingRatioProperty); }
        }

        public AdvancedViewerViewModel XViewerViewModel
        {
            get
            {
                return DataContext as AdvancedViewerViewModel;
            }
        }



        /// <summary>
        /// False when there is no view model or no viewer parameter.
        /// </summary>
        public bool IsMoveWithLeftButton
        {
            get
            {
                if (XViewerViewModel != null && XViewerViewModel.ImageViewerParameter != null)
                {
                    return XViewerViewModel.ImageViewerParameter.IsMoveWithLeftButton;
                }
                return false;
            }
        }



        #region ドラッグ


        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (scroolViewMouseDown)
            {
                if (ImageViewerParameter.GetTargetMouseButtonState(e, IsMoveWithLeftButton) == MouseButtonState.Pressed)
                {
                    ScrollViewer scrollViewer = afterScrollViewer;
                    Point Position = Mouse.GetPosition(this);
                    // The scroll offset moves opposite to the pointer: a drag 50 px to the right
                    // from scroll X 300 gives offset 300 + (-50) = 250, so the image follows the
                    // pointer.
                    scrollViewer.ScrollToHorizontalOffset(DragStartScrollPos.X + (DragStartPos.X - Position.X));
                    scrollViewer.ScrollToVerticalOffset(DragStartScrollPos.Y + (DragStartPos.Y - Position.Y));
                }
            }
        }

        private void ScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ImageViewerParameter.IsTargetMouseButtonReleased(e, IsMoveWithLeftButton))
            {
                scroolViewMouseDown = false;
                Mouse.Capture(null);
            }
        }

        private void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ImageViewerParameter.IsTargetMouseButtonPressed(e, IsMoveWithLeftButton))
            {
                ScrollViewer scrollViewer = afterScrollViewer;
                scroolViewMouseDown = true;
                DragStartPos = Mouse.GetPosition(this);
                DragStartScrollPos.X = scrollViewer.HorizontalOffset;
                DragStartScrollPos.Y = scrollViewer.VerticalOffset;
                // Capturing the mouse keeps move and up events coming while the pointer is outside
                // the viewer.
                Mouse.Capture(sender as FrameworkElement);
            }
        }

        private void ScrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            scroolViewMouseDown = false;
            Mouse.Capture(null);
        }

        /// <summary>
        /// The right button starts a drag whatever IsMoveWithLeftButton is, and the right-button-up
        /// handler above ends it.
        /// </summary>
        private void ScrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ScrollViewer s = afterScrollViewer;
            scroolViewMouseDown = true;
            DragStartPos = Mouse.GetPosition(this);
            DragStartScrollPos.X = s.HorizontalOffset;
            DragStartScrollPos.Y = s.VerticalOffset;
            Mouse.Capture(sender as ScrollViewer);
        }

        #endregion





        #region 拡大縮小


        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (XViewerViewModel.ProcessedImage != null)
            {
                // Only the sign of the wheel delta counts, so each notch changes the exponent by
                // one.
                int delta = e.Delta > 0 ? 1 : -1;

                int next = ScalingRatio + delta;

                double upcomingScale = System.Math.Pow(1.1, next);

                // The step is taken only when 1.1^next lies strictly between minScale and
                // maxScale; for example, ratio 2 to 3 gives 1.331.
                if (upcomingScale < XViewerViewModel.SharingScalingInfo.maxScale && upcomingScale > XViewerViewModel.SharingScalingInfo.minScale)
                {
                    XViewerViewModel.SharingScalingInfo.ScaleXY = upcomingScale;
                    ScalingRatio = next;
                }

                // Marked handled even when the step is refused, so the wheel never scrolls the
                // viewer while an image is shown.
                e.Handled = true;
            }
        }


        private void ScalingRatioChanged(int n)
        {
            double scaleXY = System.Math.Pow(1.1, n);

            // A rescale is armed only when the new scale is strictly inside the limits.
            isWheelChanged = scaleXY > XViewerViewModel.SharingScalingInfo.minScale && scaleXY < XViewerViewModel.SharingScalingInfo.maxScale;

            beforeExtexntWidth = afterScrollViewer.ExtentWidth;
            beforeExtexntHeight = afterScrollViewer.ExtentHeight;
            beforeHolizontalOffset = afterScrollViewer.HorizontalOffset;
            beforeVerticalOffset = afterScrollViewer.VerticalOffset;
        }


        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer ScrollViewer = sender as ScrollViewer;

            if (isWheelChanged && beforeExtexntWidth != 0 && beforeExtexntHeight != 0)
            {
                // The new offset keeps the viewport centre at the same fraction of the extent:
                // with old extent 1000, offset 200 and viewport 400, a new extent of 1100 gives
                // 200·1.1 + 400·0.1/2 = 240, and the centre stays at 440/1100 = 0.4.
                double x = beforeHolizontalOffset * ScrollViewer.ExtentWidth / beforeExtexntWidth + ScrollViewer.ViewportWidth * ((ScrollViewer.ExtentWidth / beforeExtexntWidth) - 1) / 2;
                double y = beforeVerticalOffset * ScrollViewer.ExtentHeight / beforeExtexntHeight + ScrollViewer.ViewportHeight * ((ScrollViewer.ExtentHeight / beforeExtexntHeight) - 1) / 2;
                ScrollViewer.ScrollToHorizontalOffset(x);
                ScrollViewer.ScrollToVerticalOffset(y);
            }

            // Cleared after the first ScrollChanged, so one zoom step rescales once and later
            // events only synchronise.
            isWheelChanged = false;


            // The other viewer follows whichever one raised the event; its own ScrollChanged then
            // copies back the same offsets.
            if (ScrollViewer.Name == "beforeScrollViewer")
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

        #endregion


        #region 現在位置とかの表示のための


        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = Mouse.GetPosition(afterImage);
            // The position is relative to the image, and is passed with its Width and Height.
            XViewerViewModel.MouseMoveOnProcessedImage(position, afterImage.Width, afterImage.Height);
        }

        private void BeforeImage_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = Mouse.GetPosition(beforeImage);
            XViewerViewModel.MouseMoveOnBeforeImage(position, beforeImage.Width, beforeImage.Height);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            XViewerViewModel.ImageMouseLeave();
        }

        #endregion


        private void regionViewControl_Mouse_LeftClick(object arg1, RegionViewModel arg2)
        {
        }

    }
}
