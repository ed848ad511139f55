/*
 * Code-behind for a WPF control that shows an image in a ScrollViewer and turns mouse input into
 * panning, zooming and centring, passing the results to the LiveViewerViewModel. Panning uses a
 * configurable mouse button: a single press records the start point and scroll offsets and
 * captures the mouse, moves scroll by the drag distance, and release ends the drag. Wheel zoom and
 * ScrollChangeToRegion set flags and snapshot fields, then leave the offset correction to
 * ScrollChanged, which runs it once and clears the flags. After each change, SetImageViewRect
 * gives the view model the visible area in image pixels.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    using System;
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Input;

    public partial class LiveViewerControl : UserControl
    {
        public LiveViewerControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is some other type; ScrollChanged, MoveCenterOfImage,
        /// GetCenterOfImageViewArea and SetImageViewRect return early in that case.
        /// </summary>
        public LiveViewerViewModel LiveViewerViewModel => DataContext as LiveViewerViewModel;

        /// <summary>
        /// true:左ドラッグで移動, false:右ドラッグで移動
        /// </summary>
        public bool IsMoveWithLeftButton
        {
            get
            {
                // False when the view model or its ImageViewerParameter is null, so dragging then
                // uses the right button.
                return this.LiveViewerViewModel is LiveViewerViewModel viewmodel &&
                   viewmodel.ImageViewerParameter is Models.ModelData.Schema.ImageViewerParameter viewerParameter &&
                   viewerParameter.IsMoveWithLeftButton;
            }
        }

        /// <summary>
        /// Set by a single press of the drag button and cleared on its release; PreviewMouseMove
        /// only pans while it is true.
        /// </summary>
        bool scroolViewMouseDown = false;

        private void ScrollViewer_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // ScrollViewerの上でマウスの左ボタンが押されたままマウスが動いた時 (移動・ラバーバンド操作)
            if (this.scroolViewMouseDown &&
                Models.ModelData.Schema.ImageViewerParameter.GetTargetMouseButtonState(e, IsMoveWithLeftButton) == MouseButtonState.Pressed)
            {
                var scrollViewer = this.mainScrollViewer;
                var movePos = Mouse.GetPosition(this);

                // New offset = start offset + (start point - current point), so the image follows
                // the cursor: start offset 100, press at x=200, move to x=150 gives offset 150.
                // Points are measured against this control rather than the scrolled content, so
                // they do not shift while scrolling.
                scrollViewer.ScrollToHorizontalOffset(this.DragStartScrollPos.X + this.DragStartPos.X - movePos.X);
                scrollViewer.ScrollToVerticalOffset(this.DragStartScrollPos.Y + this.DragStartPos.Y - movePos.Y);

                return;
            }
        }

        private void ScrollViewer_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ScrollViewerの上でマウスの左ボタンが押されてマウスのキャプチャが解放された時 (移動・ラバーバンド操作）

            if (Models.ModelData.Schema.ImageViewerParameter.IsTargetMouseButtonReleased(e, IsMoveWithLeftButton))
            {
                this.scroolViewMouseDown = false;
                // Releases the capture taken on the single-click press.
                System.Windows.Input.Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Cursor position relative to this control when the drag began.
        /// </summary>
        System.Windows.Point DragStartPos;
        /// <summary>
        /// Scroll offsets when the drag began; the pan is computed from these, not added up step by
        /// step.
        /// </summary>
        System.Windows.Point DragStartScrollPos;

        private void ScrollViewer_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Models.ModelData.Schema.ImageViewerParameter.IsTargetMouseButtonPressed(e, IsMoveWithLeftButton))
            {
                var scrollViewer = this.mainScrollViewer;

                if (e.ClickCount == 1)
                {
                    this.scroolViewMouseDown = true;
                    this.DragStartPos = Mouse.GetPosition(this);
                    this.DragStartScrollPos.X = scrollViewer.HorizontalOffset;
                    this.DragStartScrollPos.Y = scrollViewer.VerticalOffset;

                    // Capture keeps moves and the release going to the ScrollViewer when the
                    // pointer leaves it, so the drag can end.
                    System.Windows.Input.Mouse.Capture(sender as FrameworkElement);

                    return;
                }
                else if (e.ClickCount == 2)
                {
                    // Position is taken relative to MainImage; MoveCenter is passed as a callback
                    // to the view model's double-click handler.
                    var PosInImage = Mouse.GetPosition(this.MainImage);
                    this.LiveViewerViewModel.ImageDoubleClick(MoveCenter, PosInImage);

                    return;
                }
            }
        }

        /// <summary>
        /// Uses the current cursor position relative to this control as the point to bring to the
        /// viewport centre.
        /// </summary>
        public void MoveCenter()
        {
            var movePos = Mouse.GetPosition(this);

            MoveCenter(this.mainScrollViewer, movePos);
        }

        /// <summary>
        /// Each axis shifts the offset by (point - half viewport) and clamps to [0, Scrollable]:
        /// viewport 800, point x=600, offset 100 gives 300. An axis with nothing to scroll is left
        /// alone.
        /// </summary>
        public static void MoveCenter(ScrollViewer scrollViewer, System.Windows.Point movePoint)
        {
            if (scrollViewer.ScrollableWidth > 0)
            {
                var Delta_Offset = movePoint.X - scrollViewer.ViewportWidth / 2;
                var new_Offset = scrollViewer.HorizontalOffset + Delta_Offset;
                if (new_Offset < 0) new_Offset = 0;
                else if (new_Offset > scrollViewer.ScrollableWidth) new_Offset = scrollViewer.ScrollableWidth;

                scrollViewer.ScrollToHorizontalOffset(new_Offset);
            }

            if (scrollViewer.ScrollableHeight > 0)
            {
                var Delta_Offset = movePoint.Y - scrollViewer.ViewportHeight / 2;
                var new_Offset = scrollViewer.VerticalOffset + Delta_Offset;
                if (new_Offset < 0) new_Offset = 0;
                else if (new_Offset > scrollViewer.ScrollableHeight) new_Offset = scrollViewer.ScrollableHeight;

                scrollViewer.ScrollToVerticalOffset(new_Offset);
            }
        }

        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // No zoom while no bitmap is loaded.
            if (LiveViewerViewModel.BmpSource == null) return;
            if (e.Delta < 0)
            {
                var beforeScaleX = this.LiveViewerViewModel.ScaleX;
                var beforeScaleY = this.LiveViewerViewModel.ScaleY;
                this.LiveViewerViewModel.ScaleX = this.LiveViewerViewModel.ScaleX / 1.1;
                this.LiveViewerViewModel.ScaleY = this.LiveViewerViewModel.ScaleY / 1.1;
                // The flag is set only if the scale really changed, so the offset correction in
                // ScrollChanged is skipped when the view model keeps the old value.
                this.isWheelChanged = beforeScaleX != this.LiveViewerViewModel.ScaleX || beforeScaleY != this.LiveViewerViewModel.ScaleY;
            }
            else
            {
                this.LiveViewerViewModel.ScaleX = this.LiveViewerViewModel.ScaleX * 1.1;
                this.LiveViewerViewModel.ScaleY = this.LiveViewerViewModel.ScaleY * 1.1;
                // Zooming in always requests the correction.
                this.isWheelChanged = true;
            }

            ScrollViewer scrollViewer = this.mainScrollViewer;
            // Layout has not yet applied the new scale, so these are the pre-zoom extent and
            // offsets that ScrollChanged compares against.
            this.beforeExtexntWidth = scrollViewer.ExtentWidth;
            this.beforeExtexntHeight = scrollViewer.ExtentHeight;
            this.beforeScrollableWidth = scrollViewer.ScrollableWidth;
            this.beforeScrollableHeight = scrollViewer.ScrollableHeight;
            this.beforeHolizontalOffset = scrollViewer.HorizontalOffset;
            this.beforeVerticalOffset = scrollViewer.VerticalOffset;

            // Runs with pre-zoom viewer values; ScrollChanged calls it again once the new extent
            // is in effect.
            SetImageViewRect();
            this.LiveViewerViewModel.UpdateCellSamplingPosition();
        }

        double beforeExtexntWidth;
        double beforeExtexntHeight;
        double beforeScrollableWidth;
        double beforeScrollableHeight;
        double beforeHolizontalOffset;
        double beforeVerticalOffset;
        bool isWheelChanged;
        bool isRegionMove;

        RegionViewModel currentRegionViewModel = null;

        /// <summary>
        /// Runs after every scroll or extent change, including those caused by zoom and by
        /// ScrollChangeToRegion.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (this.LiveViewerViewModel == null) return;

            ScrollViewer scrollViewer = sender as ScrollViewer;

            if (isRegionMove == true && currentRegionViewModel != null)
            {
                var harf = 2.0;
                var minY = currentRegionViewModel.MinCanvasTop;
                var minX = currentRegionViewModel.MinCanvasLeft;

                // マーカーの大きさを考慮する
                // 本来ならScrollViewerのサイズを使用して計算するが、サイズは表示位置がNotActiveだと0が入っているため
                // 画像全体のサイズを使用する
                // 引数のVMの座標は、描画に使用しているEllipseGeometryの座標を使用している。
                // Ellipseの半径と描画位置は、RegionViewでそれぞれ画像全体の座標に合わせるように調整されている。
                // ここでEllipseの画像上のヒットエリアと同じにシフトさせる
                minX -= Math.Abs(currentRegionViewModel.MaxWidth - (LiveViewerViewModel.RegionWidth * mainScrollViewer.ViewportWidth / mainScrollViewer.ExtentWidth)) / harf;
                minY -= Math.Abs(currentRegionViewModel.MaxHeight - (LiveViewerViewModel.RegionHeight * mainScrollViewer.ViewportHeight / mainScrollViewer.ExtentHeight)) / harf;

                // Converts region coordinates to extent pixels: with RegionWidth 2000, ExtentWidth
                // 4000 and minX 500, the offset is 1000.
                mainScrollViewer.ScrollToHorizontalOffset(minX / LiveViewerViewModel.RegionWidth * mainScrollViewer.ExtentWidth);
                mainScrollViewer.ScrollToVerticalOffset(minY / LiveViewerViewModel.RegionHeight * mainScrollViewer.ExtentHeight);
            }
            else if (this.isWheelChanged)
            {
                // Keeps the viewport centre in place across a zoom: with ratio r = new extent /
                // old extent, offset = old offset * r + viewport * (r - 1) / 2. Old extent 1000,
                // new 1100, viewport 400, offset 300 gives 350; the centre stays at 0.5 of the
                // width (500/1000, 550/1100).
                scrollViewer.ScrollToHorizontalOffset(this.beforeHolizontalOffset * scrollViewer.ExtentWidth / this.beforeExtexntWidth + scrollViewer.ViewportWidth * (scrollViewer.ExtentWidth / this.beforeExtexntWidth - 1) / 2);
                scrollViewer.ScrollToVerticalOffset(this.beforeVerticalOffset * scrollViewer.ExtentHeight / this.beforeExtexntHeight + scrollViewer.ViewportHeight * (scrollViewer.ExtentHeight / this.beforeExtexntHeight - 1) / 2);
            }

            // The flags are reset on every ScrollChanged, so each correction runs at most once.
            this.isWheelChanged = false;
            this.isRegionMove = false;
            currentRegionViewModel = null;

            // Recomputed here with the offsets and extent after the scroll.
            SetImageViewRect();
            this.LiveViewerViewModel.UpdateCellSamplingPosition();
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            var PosInImage = Mouse.GetPosition(MainImage);
            // The image-relative point is sent with the rendered size of the image.
            this.LiveViewerViewModel.ImageMouseMove(PosInImage, MainImage.ActualWidth, MainImage.ActualHeight);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            this.LiveViewerViewModel.ImageMouseLeave();
        }

        private void regionViewControl_Mouse_LeftClick(object sender, RegionViewModel region)
        {
            // A click on no region clears the object details and the selection.
            if(region is null)
            {
                this.LiveViewerViewModel.ObjectIDFromChart = default;
                this.LiveViewerViewModel.ObjectName = null;
                this.LiveViewerViewModel.ObjectDatas = null;

                this.LiveViewerViewModel.SelectedRegions(null);
                return;
            }

            // リージョンのメソッドを使用してリージョンのソース情報からテーブル情報を割り出す。
            // 割り出せた場合はリージョンのソース情報からテーブルジャンプを行う。

            string protocolName = region.ParentSource.ObjectName;
            uint id = region.SourceObject.Label;
            int tableId = 0;
            int measurementItemId = 0;

            // tableId and measurementItemId are filled through ref; the chart jump happens only
            // when the lookup returns true, otherwise the click does nothing further.
            if (Model.Models.AnalysisProtocolProvider.GetTargetTableID(region.ParentSource.LinkTrees, protocolName, (int)id, ref tableId, ref measurementItemId))
            {
                ViewModels.MainViewModel.Current.ViewerViewModel.JumpToChartFromImageView(region.ParentSource.TableName, tableId, measurementItemId);
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A new cell sampling marker is placed at the centre of the viewport.
            if (e.NewValue is LiveViewerViewModel viewModel)
            {
                // Gives the view model a delegate for reading the viewport centre.
                viewModel.GetCenterOfImageViewArea = this.GetCenterOfImageViewArea;
            }
        }

        public Size GetScrollViewerViewPort()
        {
            return new Size(this.mainScrollViewer.ViewportWidth, this.mainScrollViewer.ViewportHeight);
        }

        public void ScrollChangeToRegion(RegionViewModel vm)
        {
            double scale;

            // An empty outline uses scale 0.1. Otherwise the larger of viewport size / (1.41 *
            // region size) on the two axes is used: 800x600 with a 100x200 region gives about 5.67
            // and 2.13, so 5.67.
            if (vm.Outline.IsEmpty())
            {
                scale = 0.1;
            }
            else
            {
                var x = vm.MaxWidth;
                var y = vm.MaxHeight;

                scale = (mainScrollViewer.ActualWidth / (1.41 * x) > mainScrollViewer.ActualHeight / (1.41 * y)) ?
                    mainScrollViewer.ActualWidth / (1.41 * x) : mainScrollViewer.ActualHeight / (1.41 * y);
            }

            // These fields make the next ScrollChanged run the region-positioning branch.
            this.currentRegionViewModel = vm;
            this.isRegionMove = true;

            if (scale != this.LiveViewerViewModel.ScaleX)
            {
                this.LiveViewerViewModel.ScaleX = scale;
                this.LiveViewerViewModel.ScaleY = scale;
            }

            // The scroll target is chosen to differ from the current offset when it sits at the
            // origin, so that ScrollChanged fires and positions the view on the region.
            if (mainScrollViewer.HorizontalOffset == 0 && mainScrollViewer.VerticalOffset == 0)
            {
                mainScrollViewer.ScrollToRightEnd();
            }
            else
            {
                mainScrollViewer.ScrollToHome();
            }
        }

        public System.Windows.Point? MoveCenterOfImage()
        {
            if (this.LiveViewerViewModel == null) return null;

            // An axis whose extent is smaller than the viewport has nothing to scroll and is not
            // moved; the others scroll to (extent - viewport) / 2.
            var isFitWidth = this.mainScrollViewer.ExtentWidth < this.mainScrollViewer.ViewportWidth;
            var isFitHeight = this.mainScrollViewer.ExtentHeight < this.mainScrollViewer.ViewportHeight;
            // Taken before scrolling; it depends only on viewport size, which scrolling does not
            // change.
            var centerOfImage = GetCenterOfImageViewArea();

            if (!isFitWidth)
            {
                var newScrollViewerHolicontalOffset = (this.mainScrollViewer.ExtentWidth - this.mainScrollViewer.ViewportWidth) / 2;
                this.mainScrollViewer.ScrollToHorizontalOffset(newScrollViewerHolicontalOffset);
            }
            if (!isFitHeight)
            {
                var newScrollViewerVerticalOffset = (this.mainScrollViewer.ExtentHeight - this.mainScrollViewer.ViewportHeight) / 2;
                this.mainScrollViewer.ScrollToVerticalOffset(newScrollViewerVerticalOffset);
            }

            return centerOfImage;
        }

        public System.Windows.Point? GetCenterOfImageViewArea()
        {
            if (this.LiveViewerViewModel == null) return null;

            // The point is in viewport coordinates, not image pixels.
            return new Point { X = this.mainScrollViewer.ViewportWidth / 2, Y = this.mainScrollViewer.ViewportHeight / 2 };
        }

        private void SetImageViewRect()
        {
            if (this.LiveViewerViewModel == null) return;

            var isFitWidth = this.mainScrollViewer.ExtentWidth < this.mainScrollViewer.ViewportWidth;
            var isFitHeight = this.mainScrollViewer.ExtentHeight < this.mainScrollViewer.ViewportHeight;

            // When the whole image fits on both axes, the rectangle is the full image.
            if (isFitWidth && isFitHeight)
            {
                // ビューポートの画像が画像ビュー全体の場合
                var scrollViewerRect = new RectangleModel(
                    x: 0,
                    y: 0,
                    width: this.LiveViewerViewModel.ImageWidth,
                    height: this.LiveViewerViewModel.ImageHeight);
                this.LiveViewerViewModel.ImageScrollViewerRect = scrollViewerRect;
            }
            else
            {
                // ビューポートの画像が画像ビューの一部の場合
                var beforeX = this.mainScrollViewer.HorizontalOffset / this.LiveViewerViewModel.ScaleX;
                var beforeY = this.mainScrollViewer.VerticalOffset / this.LiveViewerViewModel.ScaleY;
                var beforeWidth = isFitWidth ? this.LiveViewerViewModel.ImageWidth : this.mainScrollViewer.ViewportWidth / this.LiveViewerViewModel.ScaleX;
                var beforeHeight = isFitHeight ? this.LiveViewerViewModel.ImageHeight : this.mainScrollViewer.ViewportHeight / this.LiveViewerViewModel.ScaleY;

                this.LiveViewerViewModel.ImageScrollViewerRect = new RectangleModel(
                    x: beforeX,
                    y: beforeY,
                    width: beforeWidth,
                    height: beforeHeight);
            }
        }

    }
}
