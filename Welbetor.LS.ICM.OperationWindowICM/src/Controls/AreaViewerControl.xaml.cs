/*
 * Lets the user pan and zoom a scrollable view of image tiles and tells the view model which part
 * is on screen. Press, move and release handlers drag the scroll offsets while the configured
 * button is held and the mouse is captured, and a double click recentres. A wheel step rescales
 * through the view model and snapshots the old extent and offsets, which the next ScrollChanged
 * uses to keep the view centre fixed. Each ScrollChanged then reports the viewport and, when the
 * parent viewer's state allows, recomputes the visible tiles and calls the database-access
 * callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.FrameWorkService;


namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AreaViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class AreaViewerControl : UserControl
    {

        public AreaViewerControl()
        {

            InitializeComponent();
        }

        public AreaViewerViewModel AreaViewerViewModel
        {
            get { return this.DataContext as AreaViewerViewModel; }
        }

        /// <summary>
        /// False whenever the data context is not an AreaViewerViewModel or its parameter object is
        /// missing, so the drag handlers then use whatever button ImageViewerParameter picks for
        /// false.
        /// </summary>
        public bool IsMoveWithLeftButton
        {
            get { return AreaViewerViewModel != null && AreaViewerViewModel.ImageViewerParameter != null && AreaViewerViewModel.ImageViewerParameter.IsMoveWithLeftButton; }
        }

        /// <summary>
        /// Set by the first Calc_ShowIndexs call, which lists every tile; later calls list only
        /// tiles inside the viewport.
        /// </summary>
        bool isScroolViewerInit = false;
        /// <summary>
        /// True from a single-click press of the pan button until its release; PreviewMouseMove
        /// drags only while it is set.
        /// </summary>
        bool scroolViewMouseDown = false;
        /// <summary>
        /// Set by a wheel step and cleared by the next ScrollChanged, so the zoom-centring
        /// correction applies only to the scroll change that follows a zoom.
        /// </summary>
        bool isWheelChanged = false;
        /// <summary>
        /// Captured at drag start because every move computes the offset from these start values
        /// rather than adding up small steps.
        /// </summary>
        Point DragStartPos;
        Point DragStartScrollPos;

        private void scrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // New offset = start offset + start mouse − current mouse, so the content follows the
            // pointer: a start offset of 300 with the mouse moved 50 pixels right gives a
            // horizontal offset of 250.
            if (this.scroolViewMouseDown && ImageViewerParameter.GetTargetMouseButtonState(e, IsMoveWithLeftButton) == MouseButtonState.Pressed)
            {
                ScrollViewer scrollViewer = this.mainScrollViewer;
                Point currentPos = Mouse.GetPosition(this);
                scrollViewer.ScrollToHorizontalOffset(DragStartScrollPos.X + DragStartPos.X - currentPos.X);
                scrollViewer.ScrollToVerticalOffset(DragStartScrollPos.Y + DragStartPos.Y - currentPos.Y);
            }
        }
        private void scrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag and releases the capture taken at press time, so other elements
            // receive mouse input again.
            if (ImageViewerParameter.IsTargetMouseButtonReleased(e, IsMoveWithLeftButton))
            {
                this.scroolViewMouseDown = false;
                Mouse.Capture(null);
            }
        }
        private void scrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ImageViewerParameter.IsTargetMouseButtonPressed(e, IsMoveWithLeftButton))
            {
                ScrollViewer scrollViewer = this.mainScrollViewer;
                // One click starts a drag and captures the mouse so move and release events keep
                // arriving when the pointer leaves the viewer; a double click instead centres the
                // clicked point.
                if (e.ClickCount == 1)
                {
                    this.scroolViewMouseDown = true;
                    DragStartPos = Mouse.GetPosition(this);
                    DragStartScrollPos.X = scrollViewer.HorizontalOffset;
                    DragStartScrollPos.Y = scrollViewer.VerticalOffset;
                    Mouse.Capture(sender as FrameworkElement);
                }
                else if (e.ClickCount == 2)
                {
                    Point currentPos = Mouse.GetPosition(this);
                    LiveViewerControl.MoveCenter(scrollViewer, currentPos);
                }
            }
        }

        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A negative delta zooms out; any other delta, zero included, zooms in.
            if (e.Delta < 0)
            {
                this.AreaViewerViewModel.ScaleDown();
            }
            else
            {
                this.AreaViewerViewModel.ScaleUP();
            }

            ScrollViewer scrollViewer = this.mainScrollViewer;
            this.AreaViewerViewModel.Calc_ViewPoint(
                scrollViewer.HorizontalOffset,
                scrollViewer.VerticalOffset,
                scrollViewer.ViewportWidth,
                scrollViewer.ViewportHeight
                );

            // Snapshot taken before layout applies the new scale; ScrollChanged divides the new
            // extent by these values.
            this.isWheelChanged = true;
            this.beforeExtexntWidth = scrollViewer.ExtentWidth;
            this.beforeExtexntHeight = scrollViewer.ExtentHeight;
            this.beforeScrollableWidth = scrollViewer.ScrollableWidth;
            this.beforeScrollableHeight = scrollViewer.ScrollableHeight;
            this.beforeHolizontalOffset = scrollViewer.HorizontalOffset;
            this.beforeVerticalOffset = scrollViewer.VerticalOffset;

        }

        double beforeExtexntWidth;
        double beforeExtexntHeight;
        double beforeScrollableWidth;
        double beforeScrollableHeight;
        double beforeHolizontalOffset;
        double beforeVerticalOffset;

        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            this.AreaViewerViewModel.Calc_ViewPoint(
                scrollViewer.HorizontalOffset,
                scrollViewer.VerticalOffset,
                scrollViewer.ViewportWidth,
                scrollViewer.ViewportHeight
                );
            // Skipped when the old extent is zero, which would divide by zero. With ratio = new
            // extent / old extent, new offset = old offset × ratio + viewport × (ratio − 1) / 2:
            // old extent 1000, offset 200, viewport 400 and new extent 2000 give 400 + 200 = 600,
            // so the centre sits at 800 of 2000, the same fraction as 400 of 1000 before.
            if (this.isWheelChanged && this.beforeExtexntWidth != 0 && this.beforeExtexntHeight != 0)
            {
                scrollViewer.ScrollToHorizontalOffset(this.beforeHolizontalOffset * scrollViewer.ExtentWidth / this.beforeExtexntWidth + scrollViewer.ViewportWidth * ((scrollViewer.ExtentWidth / this.beforeExtexntWidth) - 1) / 2);
                scrollViewer.ScrollToVerticalOffset(this.beforeVerticalOffset * scrollViewer.ExtentHeight / this.beforeExtexntHeight + scrollViewer.ViewportHeight * ((scrollViewer.ExtentHeight / this.beforeExtexntHeight) - 1) / 2);
            }
            this.AreaViewerViewModel.Calc_ViewPoint(
                scrollViewer.HorizontalOffset,
                scrollViewer.VerticalOffset,
                scrollViewer.ViewportWidth,
                scrollViewer.ViewportHeight
                );

            // Cleared here so the scroll change raised by the correction itself is not rescaled
            // again.
            this.isWheelChanged = false;

            // Visible tiles and the database callback are refreshed only when no movie is being
            // written and the viewer is in one of the two measurement-result modes or its
            // measurement is idle or paused.
            if (!ViewerViewModel.IsMovieWritingBusy)
            {
                if (ViewerViewModel.ViewerMode == ViewerMode.MeasurementResult ||
                    ViewerViewModel.ViewerMode == ViewerMode.MeasurementResultOffline ||
                    ViewerViewModel.MeasurementViewModel.IsIdleOrPause)
                {
                    this.AreaViewerViewModel.Calc_ShowIndexes();
                    this.DataBaseAccess(true);
                }
            }
        }

        ViewerViewModel viewerViewModel;
        public Action<bool> DataBaseAccess { get; set; }

        /// <summary>
        /// Found on first access by walking up the visual tree to the enclosing AllImageViewer and
        /// then cached, so it must not be read before the control sits inside one.
        /// </summary>
        private ViewerViewModel ViewerViewModel
        {
            get
            {
                if (this.viewerViewModel == null)
                {
                    AllImageViewer allImageViewer = AreaViewerControl.SearchParentItem<AllImageViewer>(this);
                    this.viewerViewModel = allImageViewer.DataContext as ViewerViewModel;
                }
                return this.viewerViewModel;
            }
        }

        /// <summary>
        /// Returns the nearest ancestor whose runtime type is exactly T, so derived types do not
        /// match, or default(T) once the root is passed; each visited ancestor is written to debug
        /// output.
        /// </summary>
        static T SearchParentItem<T>(FrameworkElement startElement)
        {
            Type type = typeof(T);
            DependencyObject parentObject = startElement;
            do
            {
                parentObject = VisualTreeHelper.GetParent(parentObject);
                if (parentObject == null) return default(T);
                System.Diagnostics.Debug.WriteLine(parentObject.ToString());
            } while (!parentObject.GetType().Equals(type));

            return (T)(object)parentObject;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            Image image = sender as Image;

            // The position is relative to the image element and is forwarded only when strictly
            // inside its width and height, so points on the edges are dropped.
            Point scrolledP = Mouse.GetPosition(sender as Image);
            ImageTileViewModel vm = (sender as Image).DataContext as ImageTileViewModel;

            if (scrolledP.X > 0 &&
                scrolledP.X < image.Width &&
                scrolledP.Y > 0 &&
                scrolledP.Y < image.Height
                )
            {
                this.AreaViewerViewModel.ImageMouseMove(scrolledP, vm, image.Width, image.Height);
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
        /// Rebuilds ShowIndexes from scratch after updating the reduced scale. Dividing by ScaleX,
        /// used for both axes, turns the viewport into real coordinates: scale 0.5, offset 100 and
        /// viewport width 400 give a rectangle starting at 200 and 800 wide, tested against each
        /// tile's position and size.
        /// </summary>
        public void Calc_ShowIndexs()
        {
            this.AreaViewerViewModel.Calc_ReducedScale();

            this.AreaViewerViewModel.ShowIndexes.Clear();

            //実寸値×スケール＝画像エレメントのサイズ。
            double scale = this.AreaViewerViewModel.ScaleX;
            ScrollViewer scrollViewer = this.mainScrollViewer;
            Rect scrolledn = new Rect(
                scrollViewer.HorizontalOffset / scale,
                scrollViewer.VerticalOffset / scale,
                scrollViewer.ViewportWidth / scale,
                scrollViewer.ViewportHeight / scale
                );

            if (!this.isScroolViewerInit)
            {
                this.isScroolViewerInit = true;
                foreach (var r in this.AreaViewerViewModel.ImageTileVMs)
                {
                    this.AreaViewerViewModel.ShowIndexes.Add(r.Index);
                }

            }
            else
            {
                foreach (var r in this.AreaViewerViewModel.ImageTileVMs)
                {
                    Rect rctImage = new Rect(
                        r.PositionX,
                        r.PositionY,
                        r.ImageWidth,
                        r.ImageHeight
                        );

                    if (rctImage.IntersectsWith(scrolledn))
                    {
                        this.AreaViewerViewModel.ShowIndexes.Add(r.Index);
                    }
                }
            }
        }

        private void Image_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Clears Source and Effect of the image1 element in each item's template, stopping at the
        /// first item without a generated container or template so later items stay untouched;
        /// errors for a single item are swallowed.
        /// </summary>
        public void EffectClear()
        {
            foreach (var r in this.itemControl.Items)
            {
                ContentPresenter presenter = (ContentPresenter)this.itemControl.ItemContainerGenerator.ContainerFromItem(r);
                if (presenter == null) return;
                DataTemplate templ = presenter.ContentTemplate;
                if (templ == null) return;
                try
                {
                    Image img = (Image)templ.FindName("image1", presenter);
                    if (img != null)
                    {
                        img.Source = null;
                        img.Effect = null;
                    }
                }
                catch { }
            }
        }
    }
}
