/*
 * Code-behind for a zoomable, scrollable viewer of image tiles. Right-button drag pans the main
 * ScrollViewer, the wheel rescales through AreaViewerViewModel, and a double right-click hands the
 * pointer position to LiveViewerControl.MoveCenter. The wheel handler snapshots the scroll extents
 * and offsets, and the next ScrollChanged uses that snapshot to shift the offsets so the viewport
 * centre stays on the same content after the zoom. Each scroll change also reports the visible
 * window to the view model. When the viewer shows results or measurement is idle or paused, it
 * also recomputes the visible tiles and invokes the DataBaseAccess callback. The parent
 * ViewerViewModel is found once by walking the visual tree up to an AllImageViewer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.OperationWindowICM.Utility;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Analysis.DBManager;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AreaViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class AreaViewerControl : UserControl
    {
        public AreaViewerControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is not an AreaViewerViewModel; the handlers below use it without
        /// checking, so the DataContext must be set before any mouse or scroll event arrives.
        /// </summary>
        public AreaViewerViewModel AreaViewerViewModel
        {
            get { return this.DataContext as AreaViewerViewModel; }
        }

        #region // ScrollViewerイベント

        /// <summary>
        /// False until the first Calc_ShowIndexs call, which shows every tile instead of filtering
        /// by the viewport.
        /// </summary>
        bool isScroolViewerInit;
        /// <summary>
        /// True between a single right-button press and its release; PreviewMouseMove pans only
        /// while this is set and the right button is still down.
        /// </summary>
        bool scroolViewMouseDown;
        bool isWheelChanged;
        /// <summary>
        /// Pointer position in this control's coordinates and the scroll offsets, both captured
        /// when a right-button drag starts.
        /// </summary>
        System.Windows.Point DragStartPos;
        System.Windows.Point DragStartScrollPos;
        /// <summary>
        /// Extents and offsets recorded by the wheel handler and read by the next ScrollChanged to
        /// keep the view centred across one zoom step.
        /// </summary>
        double beforeExtexntWidth;
        double beforeExtexntHeight;
        double beforeScrollableWidth;
        double beforeScrollableHeight;
        double beforeHolizontalOffset;
        double beforeVerticalOffset;
        private void scrollViewer_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed && this.scroolViewMouseDown == true)
            {
                var scroll = this.mainScrollViewer;
                System.Windows.Point newPos = Mouse.GetPosition(this);
                // The offset moves opposite to the pointer: with start offset 50 and the pointer
                // moved 30 px left, the offset becomes 50 + 30 = 80, so the content follows the
                // pointer.
                scroll.ScrollToHorizontalOffset(this.DragStartScrollPos.X + this.DragStartPos.X - newPos.X);
                scroll.ScrollToVerticalOffset(this.DragStartScrollPos.Y + this.DragStartPos.Y - newPos.Y);
            }
        }

        private void scrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.scroolViewMouseDown = false;
            // Releases the capture taken on button down so other elements receive mouse input
            // again.
            Mouse.Capture(null);
        }

        private void scrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var scroll = this.mainScrollViewer;

            if (e.ClickCount == 1)
            {
                this.scroolViewMouseDown = true;
                this.DragStartPos = Mouse.GetPosition(this);
                this.DragStartScrollPos.X = scroll.HorizontalOffset;
                this.DragStartScrollPos.Y = scroll.VerticalOffset;
                // Capturing the mouse keeps move and release events coming to the viewer even when
                // the pointer leaves it during a drag.
                Mouse.Capture(sender as System.Windows.Controls.ScrollViewer);
            }
            else if (e.ClickCount == 2)
            {
                System.Windows.Point mousePos = Mouse.GetPosition(this);
                // A double click does not start a drag; only the position relative to this control
                // is passed on.
                LiveViewerControl.MoveCenter(scroll, mousePos);
            }
        }

        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // ZoomIn,Out
            if (e.Delta < 0)
            {
                // A negative delta scales down; a zero or positive delta scales up.
                this.AreaViewerViewModel.ScaleDown();
            }
            else
            {
                this.AreaViewerViewModel.ScaleUP();
            }
            var scroll = this.mainScrollViewer;
            this.AreaViewerViewModel.Calc_ViewPoint(
                scroll.HorizontalOffset,
                scroll.VerticalOffset,
                scroll.ViewportWidth,
                scroll.ViewportHeight);
            this.isWheelChanged = true;

            // The snapshot is taken here so that the ScrollChanged that follows, once the new
            // scale has changed the extent, can compare the old extent with the new one.
            this.beforeExtexntWidth = scroll.ExtentWidth;
            this.beforeExtexntHeight = scroll.ExtentHeight;
            this.beforeScrollableWidth = scroll.ScrollableWidth;
            this.beforeScrollableHeight = scroll.ScrollableHeight;
            this.beforeHolizontalOffset = scroll.HorizontalOffset;
            this.beforeVerticalOffset = scroll.VerticalOffset;
        }

        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scroll = sender as System.Windows.Controls.ScrollViewer;
            this.AreaViewerViewModel.Calc_ViewPoint(
                scroll.HorizontalOffset,
                scroll.VerticalOffset,
                scroll.ViewportWidth,
                scroll.ViewportHeight);

            // The correction runs only after a wheel step and only with a non-zero recorded
            // extent, which also keeps the divisions below finite.
            if (this.isWheelChanged && this.beforeExtexntWidth != 0 && this.beforeExtexntHeight != 0)
            {
                // Scales the old offset by the extent ratio and adds half the viewport's growth so
                // the centre stays put. For example, old offset 100, viewport 400 and extent 1000
                // to 2000 give 100*2 + 400*(2-1)/2 = 400, and the centre moves from 300 of 1000 to
                // 600 of 2000.
                scroll.ScrollToHorizontalOffset((this.beforeHolizontalOffset * scroll.ExtentWidth / this.beforeExtexntWidth) + (scroll.ViewportWidth * ((scroll.ExtentWidth / this.beforeExtexntWidth) - 1) / 2));
                scroll.ScrollToVerticalOffset((this.beforeVerticalOffset * scroll.ExtentHeight / this.beforeExtexntHeight) + (scroll.ViewportHeight * ((scroll.ExtentHeight / this.beforeExtexntHeight) - 1) / 2));
            }

            this.AreaViewerViewModel.Calc_ViewPoint(
                scroll.HorizontalOffset,
                scroll.VerticalOffset,
                scroll.ViewportWidth,
                scroll.ViewportHeight);
            // Cleared so the ScrollChanged raised by the correction above does not apply the
            // correction a second time.
            this.isWheelChanged = false;
            // Tile indexes and the DataBaseAccess callback are refreshed only when no movie is
            // being written and the viewer shows measurement results or the measurement is idle or
            // paused; DataBaseAccess must be assigned by then.
            if (ViewerViewModel.IsMovieWritingBusy != true)
            {
                if (ViewerViewModel.ViewerMode == ViewerMode.MeasurementResult || ViewerViewModel.ViewerMode == ViewerMode.MeasurementResultOffline || ViewerViewModel.MeasurementViewModel.IsIdleOrPause)
                {
                    this.AreaViewerViewModel.Calc_ShowIndexes();
                    this.DataBaseAccess(true);
                }
            }

        }

        #endregion

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Controls.Image image = sender as System.Windows.Controls.Image;
            Point mousePos = Mouse.GetPosition(sender as System.Windows.Controls.Image);
            ImageTileViewModel image_vm = (sender as System.Windows.Controls.Image).DataContext as ImageTileViewModel;
            // Strict bounds: positions on the image edge or outside it are not forwarded to the
            // view model.
            if (mousePos.X > 0 && mousePos.X < image.Width && mousePos.Y > 0 && mousePos.Y < image.Height)
            {
                this.AreaViewerViewModel.ImageMouseMove(mousePos, image_vm, image.Width, image.Height);
            }
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            this.AreaViewerViewModel.ImageMouseLeave();
        }

        private void regionViewControl_Mouse_LeftClick(object arg1, RegionViewModel arg2)
        {
        }

        /// <summary>
        /// Rebuilds ShowIndexes from scratch. The viewport is divided by ScaleX to get unscaled
        /// tile coordinates, so offset 600 at scale 2 maps to 300; ScaleX is used for both axes.
        /// </summary>
        public void Calc_ShowIndexs()
        {
            this.AreaViewerViewModel.Calc_ReducedScale();
            this.AreaViewerViewModel.ShowIndexes.Clear();
            double scale = this.AreaViewerViewModel.ScaleX;
            var scroll = this.mainScrollViewer;
            Rect scrollViewerRect = new Rect(
                        scroll.HorizontalOffset / scale,
                        scroll.VerticalOffset / scale,
                        scroll.ViewportWidth / scale,
                        scroll.ViewportHeight / scale);

            // The first call lists every tile regardless of the viewport; later calls keep only
            // tiles whose rectangle intersects it.
            if (!this.isScroolViewerInit)
            {
                this.isScroolViewerInit = true;
                foreach (var tileVM in this.AreaViewerViewModel.ImageTileVMs)
                {
                    this.AreaViewerViewModel.ShowIndexes.Add(tileVM.Index);
                }
            }
            else
            {
                foreach (var tileVM in this.AreaViewerViewModel.ImageTileVMs)
                {
                    Rect tileRect = new Rect(tileVM.PositionX, tileVM.PositionY, tileVM.ImageWidth, tileVM.ImageHeight);
                    if (tileRect.IntersectsWith(scrollViewerRect))
                    {
                        this.AreaViewerViewModel.ShowIndexes.Add(tileVM.Index);
                    }
                }
            }
        }

        public Action<bool> DataBaseAccess { get; set; }

        private ViewerViewModel viewerViewModel;
        /// <summary>
        /// Resolved once by searching the visual tree and then cached; the first access needs this
        /// control to sit inside an AllImageViewer.
        /// </summary>
        private ViewerViewModel ViewerViewModel
        {
            get
            {
                if (this.viewerViewModel == null)
                {
                    var parent = SearchParentItem<AllImageViewer>(this);
                    this.viewerViewModel = parent.DataContext as ViewerViewModel;
                }
                return this.viewerViewModel;
            }
        }

        /// <summary>
        /// Starts from the parent of startElement and matches the exact runtime type, so derived
        /// types are passed over; reaching the root returns default(T).
        /// </summary>
        private static T SearchParentItem<T>(FrameworkElement startElement)
        {
            System.Type targetType = typeof(T);
            DependencyObject parent = startElement;

            do
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                if (parent == null)
                {
                    return default(T);
                }
            }
            while (!parent.GetType().Equals(targetType));

            return (T)(object)parent;
        }

        private void Image_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Clears Source and Effect of the image named image1 in each item's template. The loop
        /// stops at the first item with no generated container or template, and any error from the
        /// name lookup is swallowed for that item.
        /// </summary>
        public void EffectClear()
        {
            foreach (var areaSet in this.itemControl.Items)
            {
                ContentPresenter pres = (ContentPresenter)itemControl.ItemContainerGenerator.ContainerFromItem(areaSet);
                if (null == pres) { break; }
                DataTemplate dataTemplate = pres.ContentTemplate;
                if (null == dataTemplate) { break; }

                try
                {
                    System.Windows.Controls.Image image = (System.Windows.Controls.Image)dataTemplate.FindName("image1", pres);
                    if (null != image)
                    {
                        image.Source = null;
                        image.Effect = null;
                    }
                }
                catch
                {

                }
            }
        }
    }
}
