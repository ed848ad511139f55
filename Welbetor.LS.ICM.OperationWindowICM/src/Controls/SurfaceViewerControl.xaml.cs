/*
 * Displays an image in a scroll viewer with mouse-drag panning, wheel zoom in 10% steps and
 * centering on a chosen region, and reports the visible part of the image back to the view model.
 * Zoom and region moves change the view model's scale first. The control keeps flags and pre-zoom
 * scroll metrics, and the next ScrollChanged event, raised once layout has the new extent, uses
 * them to place the offsets and then clears them. After each zoom and scroll change,
 * SetImageViewRect turns the offsets into image coordinates for ImageScrollViewerRect. Clicking a
 * region selects it and, when table IDs are found, jumps to the chart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// SurfaceViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class SurfaceViewerControl : UserControl
    {
        /// <summary>
        /// True from a pan-button press until its release; PreviewMouseMove scrolls only while it
        /// is set.
        /// </summary>
        private bool scroolViewMouseDown = false;
        /// <summary>
        /// Set by the wheel handler when a scale value changed; tells the next ScrollChanged to
        /// keep the viewport center in place, and is cleared there.
        /// </summary>
        private bool isWheelChanged = false;
        /// <summary>
        /// Set together with currentRegionViewModel by ScrollChangeToRegion; the next ScrollChanged
        /// centers that region and clears both.
        /// </summary>
        private bool isRegionMove = false;
        //Move関係
        private Point DragStartPos = new Point();
        /// <summary>
        /// Scroll offsets at press time; each move sets an absolute offset from these rather than
        /// adding up small steps.
        /// </summary>
        private Point DragStartScrollPos = new Point();

        /// <summary>
        /// Extent, scrollable size and offsets captured just before a wheel zoom takes effect;
        /// ScrollChanged divides the new extents by these to get the zoom ratio.
        /// </summary>
        private double beforeExtexntWidth = 0;
        private double beforeExtexntHeight = 0;
        private double beforeScrollableWidth = 0;
        private double beforeScrollableHeight = 0;
        private double beforeHolizontalOffset = 0;
        private double beforeVerticalOffset = 0;

        private RegionViewModel currentRegionViewModel = null;

        #region Constructor

        /// <summary>Constractor</summary>
        public SurfaceViewerControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Property
        public SurfaceViewerViewModel SurfaceViewerViewModel => DataContext as SurfaceViewerViewModel;

        /// <summary>
        /// False when there is no view model or no ImageViewerParameter, and the button checks then
        /// run with false.
        /// </summary>
        public bool IsMoveWithLeftButton 
            => this.SurfaceViewerViewModel is not null && this.SurfaceViewerViewModel.ImageViewerParameter is not null
            && this.SurfaceViewerViewModel.ImageViewerParameter.IsMoveWithLeftButton;
        #endregion

        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (scroolViewMouseDown && ImageViewerParameter.GetTargetMouseButtonState(e, this.IsMoveWithLeftButton) == MouseButtonState.Pressed)
            {
                var scrollViewer = this.mainScrollViewer;
                var newPos = Mouse.GetPosition(this);
                
                // 原点からの移動差分
                double posXdiff = DragStartPos.X - newPos.X;
                double posYdiff = DragStartPos.Y - newPos.Y;

                // Dragging the pointer right lowers the offset so the content follows the pointer;
                // e.g. start offset 300 and pointer moved from x 100 to 140 gives 300 + (100 −
                // 140) = 260.
                scrollViewer.ScrollToHorizontalOffset(DragStartScrollPos.X + posXdiff);
                scrollViewer.ScrollToVerticalOffset(DragStartScrollPos.Y + posYdiff);

            }
        }

        private void ScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ImageViewerParameter.IsTargetMouseButtonReleased(e, this.IsMoveWithLeftButton))
            {
                scroolViewMouseDown = false;
                // Releases the capture taken at press.
                Mouse.Capture(null);
            }
        }

        private void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ImageViewerParameter.IsTargetMouseButtonPressed(e, this.IsMoveWithLeftButton))
            {
                var sv = this.mainScrollViewer;
                scroolViewMouseDown = true;
                DragStartPos = Mouse.GetPosition(this);
                DragStartScrollPos.X = sv.HorizontalOffset;
                DragStartScrollPos.Y = sv.VerticalOffset;
                // Capturing the mouse lets moves and the release reach these handlers even when
                // the pointer leaves the viewer.
                Mouse.Capture(sender as IInputElement);
            }
        }

        private void ScrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            scroolViewMouseDown = false;
            Mouse.Capture( null );
        }

        /// <summary>
        /// Starts a pan on the right button regardless of IsMoveWithLeftButton, with the same start
        /// state as the configured-button handler.
        /// </summary>
        private void ScrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ScrollViewer myScrollViewer = mainScrollViewer;
            scroolViewMouseDown = true;
            DragStartPos = Mouse.GetPosition( this );
            DragStartScrollPos.X = myScrollViewer.HorizontalOffset;
            DragStartScrollPos.Y = myScrollViewer.VerticalOffset;
            Mouse.Capture( sender as ScrollViewer );
        }

        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Nothing is zoomed while no image is loaded.
            if (this.SurfaceViewerViewModel.BmpSource != null)
            {
                if (e.Delta < 0)
                {
                    //10%ずつ縮小の場合
                    var beforeScaleX = this.SurfaceViewerViewModel.ScaleX;
                    var beforeScaleY = this.SurfaceViewerViewModel.ScaleY;
                    this.SurfaceViewerViewModel.ScaleX /= 1.1;
                    this.SurfaceViewerViewModel.ScaleY /= 1.1;
                    // Recentering is requested only if the stored scale really differs after
                    // dividing, since the view model's setter decides what is kept.
                    this.isWheelChanged = (beforeScaleX != this.SurfaceViewerViewModel.ScaleX || beforeScaleY != this.SurfaceViewerViewModel.ScaleY);
                }
                else
                {
                    this.SurfaceViewerViewModel.ScaleX *= 1.1;
                    this.SurfaceViewerViewModel.ScaleY *= 1.1;
                    this.isWheelChanged = true;
                }

                var scrollViewer = this.mainScrollViewer;
                // Read before layout applies the new scale, so these describe the old zoom level
                // that ScrollChanged compares against.
                this.beforeExtexntWidth = scrollViewer.ExtentWidth;
                this.beforeExtexntHeight = scrollViewer.ExtentHeight;
                this.beforeScrollableWidth = scrollViewer.ScrollableWidth;
                this.beforeScrollableHeight = scrollViewer.ScrollableHeight;
                this.beforeHolizontalOffset = scrollViewer.HorizontalOffset;
                this.beforeVerticalOffset = scrollViewer.VerticalOffset;

                // Runs with the new scale but the old offsets; ScrollChanged calls it again once
                // the extent is updated.
                SetImageViewRect();
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            // Skips events before the content has a size, which also keeps the divisions by
            // ExtentWidth and ExtentHeight below away from zero.
            if (scrollViewer.ExtentWidth == 0 && scrollViewer.ExtentHeight == 0) { return; }
           
            if (this.isRegionMove && this.currentRegionViewModel != null)
            {
                
                // Divisor that halves the gap between the region size and the visible image size.
                var center = 2.0;                        
                var y = this.currentRegionViewModel.MinCanvasTop;
                var x = this.currentRegionViewModel.MinCanvasLeft;
                // Visible width in image pixels is ImageWidth × Viewport / Extent; e.g. region
                // left 400, width 100, image 2000, viewport 500, extent 4000 gives visible 250, x
                // = 400 − 150/2 = 325, offset 325 / 2000 × 4000 = 650, centering the region.
                x = x - Math.Abs(this.currentRegionViewModel.MaxWidth - this.SurfaceViewerViewModel.ImageWidth * this.mainScrollViewer.ViewportWidth / this.mainScrollViewer.ExtentWidth) / center;
                y = y - Math.Abs(this.currentRegionViewModel.MaxHeight - this.SurfaceViewerViewModel.ImageHeight * this.mainScrollViewer.ViewportHeight / this.mainScrollViewer.ExtentHeight) / center;
                
                this.mainScrollViewer.ScrollToHorizontalOffset(x / this.SurfaceViewerViewModel.ImageWidth * this.mainScrollViewer.ExtentWidth);
                this.mainScrollViewer.ScrollToVerticalOffset(y / this.SurfaceViewerViewModel.ImageHeight * this.mainScrollViewer.ExtentHeight);
            }
            else if (this.isWheelChanged)
            {
                // Scales the old offset by the extent ratio and adds half the viewport growth,
                // keeping the viewport center fixed; e.g. viewport 100, extent 1000→1100, offset
                // 200: 200 × 1.1 + 100 × 0.1 / 2 = 225, whose center 275 equals the old center 250
                // × 1.1.
                scrollViewer.ScrollToHorizontalOffset((this.beforeHolizontalOffset * scrollViewer.ExtentWidth / this.beforeExtexntWidth)
                    + (scrollViewer.ViewportWidth * ((scrollViewer.ExtentWidth / this.beforeExtexntWidth) - 1) / 2));
                scrollViewer.ScrollToVerticalOffset((this.beforeVerticalOffset * scrollViewer.ExtentHeight / this.beforeExtexntHeight)
                    + (scrollViewer.ViewportHeight * ((scrollViewer.ExtentHeight / this.beforeExtexntHeight) - 1) / 2));
            }

            // Cleared after every scroll change, so each zoom or region move is handled by one
            // event; the offset changes above raise another ScrollChanged that only refreshes the
            // view rect.
            this.isWheelChanged = false;
            this.isRegionMove = false;
            this.currentRegionViewModel = null;
            SetImageViewRect();
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            Point cp = Mouse.GetPosition(this.MainImage);
            // Position is relative to the image element, and the element's size is passed along
            // with it.
            this.SurfaceViewerViewModel.ImageMouseMove(cp, this.MainImage.Width, this.MainImage.Height);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            this.SurfaceViewerViewModel.ImageMouseLeave();
        }

        private void regionViewControl_Mouse_LeftClick(object sender, RegionViewModel region)
        {
            if (region == null)
            {
                // A null region clears the chart object link and passes null on as the selection.
                this.SurfaceViewerViewModel.ObjectIDFromChart = null;
                this.SurfaceViewerViewModel.SelectedRegion(region);
                return;
            }

            this.SurfaceViewerViewModel.SelectedRegion(region);
            string name = region.ParentSource.ObjectName;
            uint label = region.SourceObject.Label;
            int measurementID = 0;
            int menuID = 0;

            // GetTargetTableID fills measurementID and menuID by reference; the chart jump happens
            // only when it returns true.
            if (AnalysisProtocolProvider.GetTargetTableID(region.ParentSource.LinkTrees, name, (int)label, ref measurementID, ref menuID))
            {
                MainViewModel.Current.ViewerViewModel.JumpToChartFromImageView(region.ParentSource.TableName, measurementID, menuID);
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A selected region is brought into view by this control.
            if (e.NewValue is SurfaceViewerViewModel viewModel)
            {
                viewModel.MoveToSingleRegion = this.ScrollChangeToRegion;
            }
        }

        #region パブリックメソッド

        /// <summary>
        /// Visible area of the scroll viewer in displayed, scaled units, not image pixels.
        /// </summary>
        public Size GetScrollViewerViewPort()
        {
            return new Size(this.mainScrollViewer.ViewportWidth, this.mainScrollViewer.ViewportHeight);
        }
        public void ScrollChangeToRegion(RegionViewModel vm)
        {
            double viewScaleX;

            if (vm.Outline.IsEmpty())
            {
                // A region with an empty outline gets a fixed scale of 0.1.
                viewScaleX = 0.1;
            }
            else
            {
                double regionWidth = vm.MaxWidth, regionHeight = vm.MaxHeight;
                // Takes the smaller fitting ratio so the region, with a 1.41 margin factor, fits
                // both axes; e.g. viewport 800×600 and region 200×100 give 800/282 ≈ 2.84 and
                // 600/141 ≈ 4.26, so 2.84.
                viewScaleX = this.mainScrollViewer.ViewportWidth / (1.41 * regionWidth) > this.mainScrollViewer.ViewportHeight / (1.41 * regionHeight)
                    ? this.mainScrollViewer.ViewportHeight / (1.41 * regionHeight) : this.mainScrollViewer.ViewportWidth / (1.41 * regionWidth);
            }

            // Set before the scale changes so the ScrollChanged raised by the new layout finds
            // them.
            this.currentRegionViewModel = vm;
            this.isRegionMove = true;

            if (viewScaleX != this.SurfaceViewerViewModel.ScaleX)
            {
                this.SurfaceViewerViewModel.ScaleX = viewScaleX;
                this.SurfaceViewerViewModel.ScaleY = viewScaleX;
                
            }
            
            // Moves the offset away from where it is so a ScrollChanged event follows even if the
            // scale did not change, and the centering code runs there.
            if (this.mainScrollViewer.HorizontalOffset == 0 && this.mainScrollViewer.VerticalOffset == 0)
            {
                this.mainScrollViewer.ScrollToRightEnd();
            }
            else
            {
                this.mainScrollViewer.ScrollToHome();
            }
        }
        #endregion

        #region privateメソッド

        /// <summary>
        /// Works out which image rectangle is currently visible and stores it in
        /// ImageScrollViewerRect.
        /// </summary>
        private void SetImageViewRect()
        {
            if (this.SurfaceViewerViewModel == null)
            {
                return;
            }
            // An axis fits when the whole extent is smaller than the viewport.
            var widthFit = this.mainScrollViewer.ExtentWidth < this.mainScrollViewer.ViewportWidth;
            var heightFit = this.mainScrollViewer.ExtentHeight < this.mainScrollViewer.ViewportHeight;
            if (widthFit && heightFit)
            {
                // With both axes fitting, the whole image is visible.
                var fitRect = new RectangleModel(0, 0, this.SurfaceViewerViewModel.ImageWidth, this.SurfaceViewerViewModel.ImageHeight);
                this.SurfaceViewerViewModel.ImageScrollViewerRect = fitRect;
            }
            else
            {
                // Offsets divided by scale give image pixels; e.g. offset 300 at scale 1.5 is
                // pixel 200.
                var scrollX = this.mainScrollViewer.HorizontalOffset / this.SurfaceViewerViewModel.ScaleX;
                var scrollY = this.mainScrollViewer.VerticalOffset / this.SurfaceViewerViewModel.ScaleY;
                // A fitting axis reports the full image size instead of viewport / scale.
                var scrollWidth = widthFit ? this.SurfaceViewerViewModel.ImageWidth : this.mainScrollViewer.ViewportWidth / this.SurfaceViewerViewModel.ScaleX;
                var scrollHeight = heightFit ? this.SurfaceViewerViewModel.ImageHeight : this.mainScrollViewer.ViewportHeight / this.SurfaceViewerViewModel.ScaleY;
                
                var newRect = new RectangleModel(scrollX, scrollY, scrollWidth, scrollHeight);
                this.SurfaceViewerViewModel.ImageScrollViewerRect = newRect;

            }
        }
        #endregion

        private void Thumb_DragDelta_1(object sender, DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb)
                return;
            
            // New top is the thumb's current canvas top plus the drag change, cut to int; only
            // SurfaceY is set here, the thumb itself is not moved.
            this.SurfaceViewerViewModel.SurfaceY = (int)(Canvas.GetTop(thumb) + e.VerticalChange);
        }

        private void Thumb_DragDelta_2(object sender, DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb)
                return;
            
            // New left is the thumb's current canvas left plus the drag change, cut to int, and
            // goes to SurfaceX.
            this.SurfaceViewerViewModel.SurfaceX = (int)(Canvas.GetLeft(thumb) + e.HorizontalChange);
        }
    }
}
