/*
 * A partial WPF user control that lets the user pan and zoom an image inside mainScrollViewer and
 * reports the visible image area to its LiveViewerViewModel. Right-button drag pans, a right
 * double-click centres on the pointer, and the wheel scales by a factor of 1.1. The wheel handler
 * and ScrollChangeToRegion only change scale and record state in fields.
 * ScrollViewer_ScrollChanged applies that state once on the next scroll change, then clears it.
 * SetImageViewRect turns the scroll offsets into an image-space rectangle after each wheel step
 * and scroll change, and region clicks clear the selection or jump to a chart record.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{

    /// <summary>
    /// LiveViewerControl.xaml 的互動邏輯
    /// </summary>
    public partial class LiveViewerControl
    {
        #region View

            /// <summary>
            /// Shifts each scrollable axis so movePoint, taken as a viewport position, lands at the
            /// viewport centre, clamped to 0..Scrollable. Example: viewport width 400, point X 300,
            /// offset 100 gives diff 100 and target 200, which becomes 150 if ScrollableWidth is
            /// 150. An axis with no scrollable range is left untouched.
            /// </summary>
            public static void MoveCenter(ScrollViewer scrollViewer,Point movePoint)
            {
                // 水平方向スクロールバーが有効な場合
                if (scrollViewer.ScrollableWidth > 0)
                {
                    // スクロールバー移動量の計算と制限
                    var diffX = movePoint.X - (scrollViewer.ViewportWidth / 2);
                    var newPosX = scrollViewer.HorizontalOffset + diffX;
                    if (newPosX < 0)
                    {
                        newPosX = 0;
                    }
                    else if (newPosX > scrollViewer.ScrollableWidth)
                    {
                        newPosX = scrollViewer.ScrollableWidth;
                    }
                    //スクロールバーの移動
                    scrollViewer.ScrollToHorizontalOffset(newPosX);
                }

                // 垂直方向スクロールバーが有効な場合
                if (scrollViewer.ScrollableHeight > 0)
                {
                    // スクロールバー移動量の計算と制限
                    var diffY = movePoint.Y - (scrollViewer.ViewportHeight / 2);
                    var newPosY = scrollViewer.VerticalOffset + diffY;
                    if (newPosY < 0)
                    {
                        newPosY = 0;
                    }
                    else if (newPosY > scrollViewer.ScrollableHeight)
                    {
                        newPosY = scrollViewer.ScrollableHeight;
                    }
                    //スクロールバーの移動
                    scrollViewer.ScrollToVerticalOffset(newPosY);
                }
            }


        public LiveViewerControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is not a LiveViewerViewModel. Only SetImageViewRect checks for
        /// null; the other handlers assume the view model is set.
        /// </summary>
        public LiveViewerViewModel LiveViewerViewModel
        {
            get
            {
                return DataContext as LiveViewerViewModel;

            }
        }

        #endregion

        #region Private Field

            /// <summary>
            /// Set by a single right-button press and cleared on release; move events pan only
            /// while it is true.
            /// </summary>
            private bool scroolViewMouseDown;
            /// <summary>
            /// Both flags are set before a scale or scroll change and are reset by
            /// ScrollViewer_ScrollChanged after one use.
            /// </summary>
            private bool isWheelChanged;
            private bool isRegionMove;
            /// <summary>
            /// Pointer position relative to this control and scroll offsets, both captured when a
            /// drag starts.
            /// </summary>
            private Point DragStartPos;
            private Point DragStartScrollPos;
            /// <summary>
            /// Viewer geometry captured just before a wheel zoom takes effect, used to keep the
            /// view centre fixed.
            /// </summary>
            private double beforeExtexntWidth;
            private double beforeExtexntHeight;
            private double beforeScrollableWidth;
            private double beforeScrollableHeight;
            private double beforeHolizontalOffset;
            private double beforeVerticalOffset;
            /// <summary>
            /// Region to bring into view on the next scroll change.
            /// </summary>
            private RegionViewModel currentRegionViewModel;

        #endregion

        #region event

     /// <summary>
     /// Offset equals start offset plus (start pointer minus current pointer), so dragging the
     /// pointer 50 left scrolls the content 50 right.
     /// </summary>
     private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
            {
                if (e.RightButton == MouseButtonState.Pressed)
                {
                    if (scroolViewMouseDown)
                    {
                        var sv = this.mainScrollViewer;
                        var pos = Mouse.GetPosition(this);
                        sv.ScrollToHorizontalOffset(DragStartScrollPos.X + DragStartPos.X - pos.X);
                        sv.ScrollToVerticalOffset(DragStartScrollPos.Y + DragStartPos.Y - pos.Y);
                    }
                }
            }
     /// <summary>
     /// Ends the pan and releases the capture taken on press.
     /// </summary>
     private void ScrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
            {
                scroolViewMouseDown = false;
                Mouse.Capture(null);
            }
     /// <summary>
     /// A single click starts a drag and captures the mouse to the viewer, so moves outside it
     /// still arrive. A double click centres on the pointer. Higher click counts do nothing.
     /// </summary>
     private void ScrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
            {
                var sv =this.mainScrollViewer;
                if (e.ClickCount == 1) // 1回クリックの場合
                {
                    scroolViewMouseDown = true;
                    DragStartPos = Mouse.GetPosition(this);
                    DragStartScrollPos.X = sv.HorizontalOffset;
                    DragStartScrollPos.Y = sv.VerticalOffset;
                    Mouse.Capture(sender as ScrollViewer);
                }
                else if (e.ClickCount == 2) // 2回クリックの場合
                {
                    var pos = Mouse.GetPosition(this);
                    MoveCenter(sv,pos);
                }
            }
     /// <summary>
     /// Does nothing without an image. Wheel down divides both scales by 1.1 and wheel up
     /// multiplies them, so 1.0 becomes about 0.909 or 1.1.
     /// </summary>
     private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
            {
                if (this.LiveViewerViewModel.BmpSource != null)
                {
                    if (e.Delta < 0)
                    {
                        var beforeScaleX = this.LiveViewerViewModel.ScaleX;
                        var beforeScaleY = this.LiveViewerViewModel.ScaleY;

                        this.LiveViewerViewModel.ScaleX /= 1.1;
                        this.LiveViewerViewModel.ScaleY /= 1.1;
                        // For zoom-out, the flag is true only if the values read back differ from
                        // the old ones, so no recentre happens when the scale did not change.
                        isWheelChanged = (beforeScaleX != this.LiveViewerViewModel.ScaleX) || (beforeScaleY != this.LiveViewerViewModel.ScaleY);
                    }
                    else
                    {
                        this.LiveViewerViewModel.ScaleX *= 1.1;
                        this.LiveViewerViewModel.ScaleY *= 1.1;
                        isWheelChanged = true;
                    }
                    // Read before layout applies the new scale, so these hold the pre-zoom extent
                    // and offsets that ScrollChanged compares against.
                    var sv = this.mainScrollViewer;
                    beforeExtexntWidth = sv.ExtentWidth;
                    beforeExtexntHeight = sv.ExtentHeight;
                    beforeScrollableWidth = sv.ScrollableWidth;
                    beforeScrollableHeight = sv.ScrollableHeight;
                    beforeHolizontalOffset = sv.HorizontalOffset;
                    beforeVerticalOffset = sv.VerticalOffset;

                    SetImageViewRect();
                }
            }
     private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                var scrollViewer = sender as ScrollViewer;
                // A pending region move takes priority over a pending wheel recentre. left starts
                // at MinCanvasLeft and is reduced by half the absolute difference between the
                // region's MaxWidth and the visible width in region units (RegionWidth × viewport
                // / extent). It is then scaled by extent / RegionWidth into a scroll offset; the
                // vertical axis works the same way.
                if (isRegionMove&&currentRegionViewModel!=null)
                {
                    var scaleRatio = 2.0;
                    var top = currentRegionViewModel.MinCanvasTop;
                    var left = currentRegionViewModel.MinCanvasLeft;
                    left -= Math.Abs(currentRegionViewModel.MaxWidth - (this.LiveViewerViewModel.RegionWidth * this.mainScrollViewer.ViewportWidth / this.mainScrollViewer.ExtentWidth))/ scaleRatio;
                    top -= Math.Abs(currentRegionViewModel.MaxHeight - (this.LiveViewerViewModel.RegionHeight * this.mainScrollViewer.ViewportHeight / this.mainScrollViewer.ExtentHeight))/ scaleRatio;
                    this.mainScrollViewer.ScrollToHorizontalOffset((left / this.LiveViewerViewModel.RegionWidth) * this.mainScrollViewer.ExtentWidth);
                    this.mainScrollViewer.ScrollToVerticalOffset((top / this.LiveViewerViewModel.RegionHeight) * this.mainScrollViewer.ExtentHeight);
                }
                else if (isWheelChanged)
                {
                    // New offset = old offset × r + viewport × (r − 1) / 2, where r is the extent
                    // ratio, so the content point at the viewport centre stays put. Example:
                    // offset 100, extent 1000 to 1100, viewport 400 gives 110 + 20 = 130, matching
                    // old centre 300 scaled to 330 minus half the viewport.
                    scrollViewer.ScrollToHorizontalOffset(beforeHolizontalOffset * scrollViewer.ExtentWidth/ beforeExtexntWidth + scrollViewer.ViewportWidth * ((scrollViewer.ExtentWidth / beforeExtexntWidth) - 1)/ 2);
                    scrollViewer.ScrollToVerticalOffset(beforeVerticalOffset * scrollViewer.ExtentHeight / beforeExtexntHeight + scrollViewer.ViewportHeight * ((scrollViewer.ExtentHeight / beforeExtexntHeight) - 1) / 2);
                }
                // Cleared after any scroll change so each pending adjustment runs at most once.
                // The ScrollTo calls above raise another ScrollChanged that then only refreshes
                // the rectangle.
                isWheelChanged = false;
                isRegionMove = false;
                currentRegionViewModel = null;
                

                SetImageViewRect();

            }
 
     private void Image_MouseMove(object sender, MouseEventArgs e)
            {
                // Sends the pointer position relative to MainImage together with the image's
                // rendered size.
                var position = Mouse.GetPosition(this.MainImage);
                this.LiveViewerViewModel.ImageMouseMove(position, MainImage.ActualWidth, MainImage.ActualHeight);                
            }
     private void Image_MouseLeave(object sender, MouseEventArgs e)
            {
                this.LiveViewerViewModel.ImageMouseLeave();
            }
      /// <summary>
      /// A null region clears the chart link fields and the selection. Otherwise the table and
      /// record IDs are looked up from the link trees, object name and integer label, and the jump
      /// happens only when that lookup returns true.
      /// </summary>
      private void regionViewControl_Mouse_LeftClick(object sender, RegionViewModel region)
            {
                if (region == null)
                {
                    this.LiveViewerViewModel.ObjectIDFromChart = null;
                    this.LiveViewerViewModel.ObjectName = null;
                    this.LiveViewerViewModel.ObjectDatas = null;
                    this.LiveViewerViewModel.SelectedRegions(null);
                }
                else
                {
                    var name = region.ParentSource.ObjectName;
                    var label = (int)region.SourceObject.Label;
                    int tableID = 0; int recordID = 0;

                    if (AnalysisProtocolProvider.GetTargetTableID(region.ParentSource.LinkTrees, name, label, ref tableID, ref recordID))
                    {                        
                        MainViewModel.Current.ViewerViewModel.JumpToChartFromImageView(region.ParentSource.TableName, tableID, recordID);
                    }
                }

               
            }
      private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
            }
        #endregion

        #region Interface

        /// <summary>
        /// Visible viewport size of mainScrollViewer.
        /// </summary>
        public Size GetScrollViewerViewPort()
        {
            return new Size(mainScrollViewer.ViewportWidth,mainScrollViewer.ViewportHeight);
        }
        /// <summary>
        /// Picks the scale that fits the region with a 1.41 margin in its tighter dimension, the
        /// smaller of ActualWidth / (1.41 × w) and ActualHeight / (1.41 × h). Example: viewer
        /// 800×600 and region 100×200 give about 5.67 and 2.13, so 2.13 is used. An empty outline
        /// uses 0.1. Positioning is left to the next ScrollChanged.
        /// </summary>
        public void ScrollChangeToRegion(RegionViewModel vm)
        {
            double scaleRatio;
            if (vm.Outline.IsEmpty())
            {
                scaleRatio = 0.1;
            }
            else
            {
                var w = vm.MaxWidth;
                var h = vm.MaxHeight;

                scaleRatio = mainScrollViewer.ActualWidth / (1.41 * w) > mainScrollViewer.ActualHeight / (1.41 * h) ? mainScrollViewer.ActualHeight / (1.41 * h) : mainScrollViewer.ActualWidth / (1.41 * w);
            }
            currentRegionViewModel = vm;
            isRegionMove = true;
            if (scaleRatio != this.LiveViewerViewModel.ScaleX)
            {
                this.LiveViewerViewModel.ScaleX = scaleRatio;
                this.LiveViewerViewModel.ScaleY = scaleRatio;
            }
            // Forces the offset to move either way, so a ScrollChanged fires even when the scale
            // is unchanged and the region move is applied.
            if (mainScrollViewer.HorizontalOffset==0&&mainScrollViewer.VerticalOffset==0)
            {
                this.mainScrollViewer.ScrollToRightEnd();
            }
            else
            {
                this.mainScrollViewer.ScrollToHome();
            }
        }
        #endregion
        /// <summary>
        /// Publishes the visible part of the image in image coordinates. When the content fits both
        /// axes, the whole image is used. Otherwise offsets and viewport are divided by the scale,
        /// so offset 200 and viewport 400 at ScaleX 2 give x 100 and width 200. An axis that fits
        /// uses the full image size.
        /// </summary>
        private void SetImageViewRect()
        {
            if (this.LiveViewerViewModel == null)
            {
                return;
            }
            var isHorizonScrollOff = mainScrollViewer.ExtentWidth < mainScrollViewer.ViewportWidth;
            var isVerticalScrollOff = mainScrollViewer.ExtentHeight < mainScrollViewer.ViewportHeight;
            if (isHorizonScrollOff && isVerticalScrollOff)
            {
                var imlyRect = new RectangleModel(0, 0, this.LiveViewerViewModel.ImageWidth, this.LiveViewerViewModel.ImageHeight);
                this.LiveViewerViewModel.ImageScrollViewerRect = imlyRect;
            }
            else
            {
                double x = mainScrollViewer.HorizontalOffset / this.LiveViewerViewModel.ScaleX;
                double y = mainScrollViewer.VerticalOffset / this.LiveViewerViewModel.ScaleY;
                double width = isHorizonScrollOff ? this.LiveViewerViewModel.ImageWidth : mainScrollViewer.ViewportWidth / this.LiveViewerViewModel.ScaleX;
                double height = isVerticalScrollOff ? this.LiveViewerViewModel.ImageHeight : mainScrollViewer.ViewportHeight / this.LiveViewerViewModel.ScaleY;

                var imlyRect = new RectangleModel(x, y, width, height);
                this.LiveViewerViewModel.ImageScrollViewerRect = imlyRect;
            }

        }
    }
}
