/*
 * Lets the user pan an image inside mainScrollViewer by right-dragging, zoom it with the mouse
 * wheel in steps of 1.1, and jump to a region. The wheel handler and ScrollChangeToRegion only
 * change the scale (and, for a region, force a scroll) and record state in fields. The next
 * ScrollViewer_ScrollChanged reads those fields to reposition the view, then clears them. After
 * each wheel step or scroll change, SetImageViewRect turns the visible viewport back into image
 * coordinates and stores it on the view model. Thumb drags write the surface X/Y values, and a
 * region click either jumps to a chart row or selects the region.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// SurfaceViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class SurfaceViewerControl : UserControl
    {
        #region members
        /// <summary>
        /// Must be true, together with a pressed right button, for PreviewMouseMove to pan.
        /// </summary>
        bool scroolViewMouseDown;
        /// <summary>
        /// Set by the wheel handler when the scale changed; tells the next ScrollChanged to keep
        /// the viewport centre fixed, and is cleared there.
        /// </summary>
        bool isWheelChanged;
        Point DragStartPos;
        Point DragStartScrollPos;

        /// <summary>
        /// Extent, scrollable range and offset captured on each wheel step; ScrollChanged compares
        /// the extent and offset values against the new layout.
        /// </summary>
        double beforeExtexntWidth;
        double beforeExtexntHeight;

        double beforeScrollableWidth;
        double beforeScrollableHeight;

        double beforeHolizontalOffset;
        double beforeVerticalOffset;

        /// <summary>
        /// Set with currentRegionViewModel by ScrollChangeToRegion; the next ScrollChanged centres
        /// that region, then clears both.
        /// </summary>
        bool isRegionMove;
        RegionViewModel currentRegionViewModel;
        #endregion
        #region constructors
        public SurfaceViewerControl()
        {
            InitializeComponent();
        }
        #endregion
        #region events
        /// <summary>
        /// Null when DataContext is not a SurfaceViewerViewModel; SetImageViewRect checks for that
        /// case before using it.
        /// </summary>
        public SurfaceViewerViewModel SurfaceViewerViewModel
        {
            get
            {
                return this.DataContext as SurfaceViewerViewModel;
            }
        }

        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if( e.RightButton == MouseButtonState.Pressed && scroolViewMouseDown)
            {
                ScrollViewer myScrollViewer = mainScrollViewer;

                Point p = Mouse.GetPosition( this );

                double dx;
                double dy;

                // The new offset is the scroll position at drag start plus how far the pointer has
                // moved back. For example, start offset 100, start X 300 and current X 250 give dx
                // = 150, so the content follows the pointer.
                dx = DragStartScrollPos.X + (DragStartPos.X - p.X);
                dy = DragStartScrollPos.Y + (DragStartPos.Y - p.Y);

                myScrollViewer.ScrollToHorizontalOffset( dx );
                myScrollViewer.ScrollToVerticalOffset( dy );
            }
        }

        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if( SurfaceViewerViewModel.BmpSource == null )
            {
                return; //画像が未読込はスルー
            }
            // Zooming out divides both scales by 1.1 (1.0 becomes about 0.909). The flag is set
            // only if a value actually changed, so if the setter keeps the old value, no
            // recentering follows.
            if( e.Delta < 0 )
            {
                double preScaleX = SurfaceViewerViewModel.ScaleX;
                double preScaleY = SurfaceViewerViewModel.ScaleY;
                this.SurfaceViewerViewModel.ScaleX /= 1.1;
                this.SurfaceViewerViewModel.ScaleY /= 1.1;
                isWheelChanged = preScaleX != this.SurfaceViewerViewModel.ScaleX || preScaleY != this.SurfaceViewerViewModel.ScaleY;

            }
            else
            {
                this.SurfaceViewerViewModel.ScaleX *= 1.1;
                this.SurfaceViewerViewModel.ScaleY *= 1.1;
                isWheelChanged = true;
            }
            // Read right after the scale setters, these are taken as the pre-zoom layout values,
            // which ScrollChanged later compares with the new extent.
            ScrollViewer scrollViewer = mainScrollViewer;
            //変更前のスクロールの値を予め保存しておく。
            beforeExtexntWidth = scrollViewer.ExtentWidth;
            beforeExtexntHeight = scrollViewer.ExtentHeight;
            //拡大する前のスクロールの範囲
            beforeScrollableWidth = scrollViewer.ScrollableWidth;
            beforeScrollableHeight = scrollViewer.ScrollableHeight;
            //拡大する前のスクロールの位置
            beforeHolizontalOffset = scrollViewer.HorizontalOffset;
            beforeVerticalOffset = scrollViewer.VerticalOffset;

            //SuftMapの座標をMainImageにセットする
            SetImageViewRect();
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            // An empty extent means no content is laid out yet. Returning here also keeps the
            // pending flags for the next event.
            if( scrollViewer.ExtentWidth == 0 && scrollViewer.ExtentHeight == 0 )
            {
                return;
            }

            // ImageWidth * ViewportWidth / ExtentWidth is the visible width in image units. The
            // region's left edge is moved back by half the gap between that and the region width,
            // then converted to an offset. Example: image 1000, extent 2000, viewport 500 give 250
            // visible; a region at 400 with width 100 gives 400 - 75 = 325, so the offset is 650
            // and the view covers 325..575, centred on 450.
            if(isRegionMove && currentRegionViewModel != null)
            {
                double div = 2;
                //Regionを表示領域の中央に置くスクロールの位置の算出
                double currentPosY = currentRegionViewModel.MinCanvasTop;
                double currentPosX = currentRegionViewModel.MinCanvasLeft;

                //まず横方向
                currentPosX -= Math.Abs((currentRegionViewModel.MaxWidth
                                        - SurfaceViewerViewModel.ImageWidth
                                        * mainScrollViewer.ViewportWidth
                                        / mainScrollViewer.ExtentWidth) / div);
                currentPosY -= Math.Abs((currentRegionViewModel.MaxHeight
                                        - SurfaceViewerViewModel.ImageHeight
                                        * mainScrollViewer.ViewportHeight
                                        / mainScrollViewer.ExtentHeight) / div);

                mainScrollViewer.ScrollToHorizontalOffset((currentPosX / SurfaceViewerViewModel.ImageWidth) * mainScrollViewer.ExtentWidth);
                mainScrollViewer.ScrollToVerticalOffset((currentPosY / SurfaceViewerViewModel.ImageHeight) * mainScrollViewer.ExtentHeight);
            }
            else if( isWheelChanged )
            {
                //新しいスクロールの位置は拡大前の位置と範囲から予測する
                scrollViewer.ScrollToHorizontalOffset(beforeHolizontalOffset * (scrollViewer.ExtentWidth / beforeExtexntWidth) + ((scrollViewer.ViewportWidth * ((scrollViewer.ExtentWidth / beforeExtexntWidth) - 1)) / 2));
                // With r = new extent / old extent, the offset is oldOffset * r + viewport * (r -
                // 1) / 2, which keeps the viewport centre fixed. Example: offset 100, viewport
                // 400, extent 1000 to 1100 gives 110 + 20 = 130, and the centre moves from 300 to
                // 330, which is 300 * 1.1.
                scrollViewer.ScrollToVerticalOffset(beforeVerticalOffset * (scrollViewer.ExtentHeight / beforeExtexntHeight) + ((scrollViewer.ViewportHeight * ((scrollViewer.ExtentHeight / beforeExtexntHeight) - 1)) / 2));
            }
            // Cleared on every scroll change, so a region jump or wheel recentering applies only
            // to the first ScrollChanged after it.
            isWheelChanged = false;
            isRegionMove = false;
            currentRegionViewModel = null;

            //SuftMapの座標をMainImageにセットする
            SetImageViewRect();
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = Mouse.GetPosition(MainImage);

            // Passes the pointer position in MainImage's coordinates together with MainImage's
            // declared Width and Height.
            SurfaceViewerViewModel.ImageMouseMove(p, MainImage.Width, MainImage.Height);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            SurfaceViewerViewModel.ImageMouseLeave();
        }

        private void regionViewControl_Mouse_LeftClick(object sender, RegionViewModel region)
        {
            if (region == null)
            {
                this.SurfaceViewerViewModel.ObjectIDFromChart = null;
            }
            else
            {
                string objectName = region.ParentSource.ObjectName;
                uint label = region.SourceObject.Label;

                int referenceIndex = 0;
                int refernceRow = 0;

                // If a linked table row is found for the object name and label, the selection is
                // cleared and the viewer jumps to that chart row. Otherwise the clicked region is
                // selected.
                if (Welbetor.LS.ICM.Model.Models.AnalysisProtocolProvider.GetTargetTableID(
                    region.ParentSource.LinkTrees,
                    objectName,
                    (int)label,
                    out referenceIndex,
                    out refernceRow))
                {
                    this.SurfaceViewerViewModel.SelectedRegion(null);
                    ViewModels.MainViewModel.Current.ViewerViewModel.JumpToChartFromImageView(
                        region.ParentSource.TableName,
                        referenceIndex,
                        refernceRow);
                }
                else
                {
                    this.SurfaceViewerViewModel.SelectedRegion(region);
                }
            }
        }
        private void UserControl_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
        }

        #endregion events
        #region methods
        public Size GetScrollViewerViewPort()
        {
            return new Size(mainScrollViewer.ViewportWidth, mainScrollViewer.ViewportHeight);
        }

        public void ScrollChangeToRegion( RegionViewModel vm )
        {
            double scale;
            if(vm.Outline.IsEmpty())
            {
                //範囲未定の場合は0.1倍で表示する
                scale = 0.1;
            }
            else
            {
                double width = vm.MaxWidth;
                double height = vm.MaxHeight;
                // Uses the smaller of viewport / (1.41 * size) on the two axes. Example: viewport
                // 800x600 and region 200x100 give 2.84 and 4.26, so the scale is 2.84. Only ScaleX
                // is compared before both scales are set.
                scale = mainScrollViewer.ViewportWidth / (1.41 * width) > mainScrollViewer.ViewportHeight / (1.41 * height) ?
                    mainScrollViewer.ViewportHeight / (1.41 * height) : mainScrollViewer.ViewportWidth / (1.41 * width);
            }

            // Set before scrolling so that the ScrollChanged raised below takes the
            // region-centring branch.
            currentRegionViewModel = vm;
            isRegionMove = true;

            if( scale != SurfaceViewerViewModel.ScaleX )
            {
                SurfaceViewerViewModel.ScaleX = scale;
                SurfaceViewerViewModel.ScaleY = scale;
            }
            // Scrolling to the right end from the origin, or to home otherwise, always changes the
            // offset. This forces a ScrollChanged even when the scale stayed the same.
            if(mainScrollViewer.HorizontalOffset == 0 && mainScrollViewer.VerticalOffset == 0)
            {
                //スクロールが0でスケールが同じ場合には位置検出がされないので　
                mainScrollViewer.ScrollToRightEnd();

            }
            else
            {
                mainScrollViewer.ScrollToHome();
            }
            
        }

        private void SetImageViewRect()
        {
            if( SurfaceViewerViewModel == null )
            {
                return;
            }
            // An axis fits when its content is narrower than the viewport; on such an axis the
            // whole image dimension counts as visible.
            bool isXFit = mainScrollViewer.ExtentWidth < mainScrollViewer.ViewportWidth;
            bool isYFit = mainScrollViewer.ExtentHeight < mainScrollViewer.ViewportHeight;
            RectangleModel imageTargetRect;
            if( isXFit && isYFit )
            {
                imageTargetRect = new RectangleModel(0, 0, SurfaceViewerViewModel.ImageWidth, SurfaceViewerViewModel.ImageHeight);
                SurfaceViewerViewModel.ImageScrollViewerRect = imageTargetRect;
            }
            else
            {
                // Offsets and viewport sizes are divided by the scale to get image units. Example:
                // offset 300 and ScaleX 2 give left 150, and viewport 800 gives width 400.
                double left = mainScrollViewer.HorizontalOffset / SurfaceViewerViewModel.ScaleX;
                double top = mainScrollViewer.VerticalOffset / SurfaceViewerViewModel.ScaleY;
                double width = isXFit ? SurfaceViewerViewModel.ImageWidth : mainScrollViewer.ViewportWidth / SurfaceViewerViewModel.ScaleX;
                double height = isYFit ? SurfaceViewerViewModel.ImageHeight : mainScrollViewer.ViewportHeight / SurfaceViewerViewModel.ScaleY;
                SurfaceViewerViewModel.ImageScrollViewerRect = new RectangleModel(left, top, width, height);
            }

        }

        private void Thumb_DragDelta_1( object sender, DragDeltaEventArgs e )
        {
            Thumb thumb = sender as Thumb;
            if( thumb == null )
                return;
            // The thumb's Canvas top plus the drag delta, truncated to int, goes to SurfaceY. This
            // handler does not move the thumb itself.
            SurfaceViewerViewModel.SurfaceY = (int)(Canvas.GetTop(thumb) + e.VerticalChange);
        }

        private void Thumb_DragDelta_2( object sender, DragDeltaEventArgs e )
        {
            Thumb thumb = sender as Thumb;
            if( thumb == null )
                return;
            // Same as the vertical thumb, using the Canvas left and the horizontal change for
            // SurfaceX.
            SurfaceViewerViewModel.SurfaceX = (int)(Canvas.GetLeft(thumb) + e.HorizontalChange);
        }
        #endregion methods
    }
}
