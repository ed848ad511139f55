/*
 * Code-behind for a WPF thumbnail grid: an ItemsControl whose items are ThumbnailImageViewModel
 * instances, each shown in a ScrollViewer with wheel zoom, right-button drag panning and jumping
 * to a region. Zooming and region jumps take two steps: a handler changes the item's scale and
 * stores either the old scroll geometry or the target region, plus a flag, on the item view model.
 * ScrollViewer_ScrollChanged then uses that stored state to set the new offsets and clears both
 * flags. The right-button down, move and up handlers share drag state on the item view model,
 * while size changes, mouse moves and region clicks are passed on to the viewer or main view
 * models.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ThumbnailViewerl.xaml の相互作用ロジック
    /// </summary>
    public partial class ThumbnailViewer : UserControl
    {
        #region Constructor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ThumbnailViewer()
        {
            InitializeComponent();
        }

        #endregion

        #region Property

        public ThumbnailViewerViewModel ThumbnailViewerViewModel
        {
            // Returns null when the DataContext is unset or is of another type; the handlers below
            // call through it without checking.
            get { return DataContext as ThumbnailViewerViewModel; }
        }

        #endregion

        #region Function

        /// <summary>
        /// [Clear]ボタンが押下した時の処理
        /// </summary>
        public void DataClearProcess()
        {
            // Setting the height to 0 and forcing a layout pass makes the ItemsControl drop its
            // old measured size. Setting it back to NaN (auto) then lets it size itself again from
            // its remaining content.
            itemControl.Height = 0;
            //Height,Widthの再計算を行わせてからItemsControlの大きさを改めて設定する
            Application.Current.MainWindow.UpdateLayout();
            itemControl.Height = Double.NaN;
        }

        public Size GetControlSize()
        {
            // grid.ActualHeartがうまく反映されない場合があるので出力ウィンドウのサイズを見る
            if (grid.ActualWidth == 0 && grid.ActualHeight == 0)
            {
                // Fallback for when the grid has not been measured yet: 70% of the main window's
                // size, e.g. a 1000x800 window gives 700x560.
                var parentWidth = Application.Current.MainWindow.ActualWidth;
                var parentHeight = Application.Current.MainWindow.ActualHeight;
                return new Size(parentWidth * 0.7, parentHeight * 0.7);
            }

            return new Size(grid.ActualWidth, grid.ActualHeight);
        }

        public void EffectClear()
        {
            // Clears Source and Effect on the template parts named image1 and image2 of every
            // generated item container. The method returns at the first item that has no container
            // or no template, so items after it are left as they are.
            foreach (var panel in itemControl.Items)
            {
                var item = (ContentPresenter)itemControl.ItemContainerGenerator.ContainerFromItem(panel);
                if (item == null) return;
                var template1 = item.ContentTemplate;
                if (template1 == null) return;
                // Each lookup has its own try block, so a failed cast on image1 does not stop
                // image2 from being cleared.
                try
                {
                    var image1 = (Image)template1.FindName("image1", item);
                    if (image1 != null)
                    {
                        image1.Source = null;
                        image1.Effect = null;
                    }
                }
                catch
                {

                }
                try
                {
                    var image2 = (Image)template1.FindName("image2", item);
                    if (image2 != null)
                    {
                        image2.Source = null;
                        image2.Effect = null;
                    }
                }
                catch
                {

                }
            }
        }

        #endregion

        #region Event

        private void grid_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            // Passes the grid's new actual size to the view model so it can lay out the thumbnails
            // again.
            ThumbnailViewerViewModel.Resize(new Size(grid.ActualWidth, grid.ActualHeight));
        }

        private void Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var data = (sender as Image).DataContext as ThumbnailImageViewModel;
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            // The sender is a Canvas, so the position is relative to it. Its explicit Width and
            // Height, not the actual size, are passed along with the item's view model.
            var cvs = sender as Canvas;
            Point pos = Mouse.GetPosition(sender as Canvas);
            var data = (sender as Canvas).DataContext as ThumbnailImageViewModel;
            ThumbnailViewerViewModel.ImageMouseMove(pos, data, cvs.Width, cvs.Height);
        }

        /// <summary>
        /// Regionをクリックされたときに、雑談図を該当の位置に合わせる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void regionViewControl_Mouse_LeftClick(object sender, RegionViewModel region)
        {
            // The StackPanel's DataContext is taken as the RegionViewControl, whose own
            // DataContext is the thumbnail the region belongs to.
            var parent = (sender as StackPanel).DataContext as RegionViewControl;
            var thumVM = parent.DataContext as ThumbnailImageViewModel;
            if (region == null)
            {
                // A null region clears the chart link and the object data, and deselects any
                // region on that thumbnail.
                thumVM.ObjectIDFromChart = null;
                thumVM.ObjectName = null;
                thumVM.ObjectDatas = null;
                thumVM.SelectedRegion(null);
                return;
            }
            var obName = region.ParentSource.ObjectName;
            var label = region.SourceObject.Label;
            var chartCol = 0;
            var chartRow = 0;
            // Looks up the chart cell that is linked to the region's object name and label in the
            // source's link trees. The main viewer jumps only when a match is found.
            if (AnalysisProtocolProvider.GetTargetTableID(region.ParentSource.LinkTrees, obName, (int)label,
                                                          out chartCol, out chartRow))
            {
                OperationWindowICM.ViewModels.MainViewModel.Current.ViewerViewModel.JumpToChart(thumVM.Col, thumVM.Row, region.ParentSource.TableName, chartCol, chartRow);
            }

        }

        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ThumbnailImageViewModel imgVM = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;
            if (e.RightButton == MouseButtonState.Pressed && imgVM.scroolViewMouseDown)
            {
                ScrollViewer scrollView = sender as ScrollViewer;
                // Positions are taken relative to this control, not to the ScrollViewer, so they
                // stay fixed while the content scrolls. The offset is the start offset plus the
                // distance moved, so dragging left scrolls right.
                Point DragEndPos = Mouse.GetPosition(this);
                scrollView.ScrollToHorizontalOffset(imgVM.DragStartScrollPos.X + imgVM.DragStartPos.X - DragEndPos.X);
                scrollView.ScrollToVerticalOffset(imgVM.DragStartScrollPos.Y + imgVM.DragStartPos.Y - DragEndPos.Y);
            }
        }

        private void ScrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ThumbnailImageViewModel imgVM = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;
            imgVM.scroolViewMouseDown = false;

            // Releases the capture taken on right-button down, so the mouse events go back to
            // normal hit-testing.
            Mouse.Capture(null);
        }

        /// <summary>
        /// ドラッグを
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ScrollViewer scrollView = sender as ScrollViewer;
            if (e.ClickCount == 1)
            {
                ThumbnailImageViewModel imgVM = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;
                // Stores the start point and the scroll offsets that ScrollViewer_PreviewMouseMove
                // needs. Capturing the mouse keeps move events coming while the pointer is outside
                // the viewer.
                imgVM.scroolViewMouseDown = true;
                imgVM.DragStartPos = Mouse.GetPosition(this);
                imgVM.DragStartScrollPos.X = scrollView.HorizontalOffset;
                imgVM.DragStartScrollPos.Y = scrollView.VerticalOffset;

                Mouse.Capture(sender as ScrollViewer);
            }
            else if (e.ClickCount == 2)
            {
                // A double right-click hands the click point to LiveViewerControl.MoveCenter
                // instead of starting a drag.
                Point clickPos = System.Windows.Input.Mouse.GetPosition(scrollView);
                LiveViewerControl.MoveCenter(scrollView, clickPos);
            }
        }

        /// <summary>
        /// ホイールを使って拡大・縮小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var img = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;

            // Each wheel step scales by a factor of 1.1. Nothing happens while the item has no
            // bitmap.
            if (img.BmpSource != null)
            {               
                if (e.Delta < 0)
                {
                    var tempScaleX = img.ScaleX;
                    var tempScaleY = img.ScaleY;
                    img.ScaleX /= 1.1;
                    img.ScaleY /= 1.1;

                    // On zoom-out, the flag is set only when the scale actually differs after the
                    // assignment, so an unchanged scale leaves no re-centering pending.
                    img.isWheelChanged = (tempScaleX != img.ScaleX || tempScaleY != img.ScaleY);

                }
                else
                {
                    img.ScaleX *= 1.1;
                    img.ScaleY *= 1.1;
                    img.isWheelChanged = true;
                }


                ScrollViewer myEdit = sender as ScrollViewer;
                // Saves the scroll geometry from before the zoom. The layout has not been updated
                // yet, so these are the old values, which ScrollViewer_ScrollChanged compares
                // against the new extent.
                img.beforeExtexntWidth = myEdit.ExtentWidth;
                img.beforeExtexntHeight = myEdit.ExtentHeight;
                img.beforeScrollableWidth = myEdit.ScrollableWidth;
                img.beforeScrollableHeight = myEdit.ScrollableHeight;
                img.beforeHolizontalOffset = myEdit.HorizontalOffset;
                img.beforeVerticalOffset = myEdit.VerticalOffset;

            }
        }

        /// <summary>
        /// 拡大・縮小時に呼び出されるイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var imgVM = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;
            var scrollView = sender as ScrollViewer;
            
            // This branch is armed by ScrollChangeToRegion. It centers the viewport on the
            // region's center, which is given in image pixels; maxX and maxY are the first
            // channel's effective sensor size divided by its binning.
            if (imgVM.isRegionMove && imgVM.currentRegionViewModel != null)
            {
                var tmpX = imgVM.currentRegionViewModel.MinCanvasLeft + imgVM.currentRegionViewModel.MaxWidth / 2;
                var tmpY = imgVM.currentRegionViewModel.MinCanvasTop + imgVM.currentRegionViewModel.MaxHeight / 2;
                var maxX = this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel / this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
                var maxY = this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel / this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
                
                // Offset = center as a fraction of the image times the extent, minus half the
                // viewport. For example, tmpX 512, maxX 2048, extent 4000 and viewport 800 give
                // 0.25*4000 - 400 = 600.
                scrollView.ScrollToHorizontalOffset(tmpX / maxX * scrollView.ExtentWidth
                            - scrollView.ViewportWidth / 2);
                scrollView.ScrollToVerticalOffset(tmpY / maxY * scrollView.ExtentHeight
                            - scrollView.ViewportHeight / 2);

                imgVM.ScrollBarVisibilityX = ScrollBarVisibility.Hidden;
                imgVM.ScrollBarVisibilityY = ScrollBarVisibility.Hidden;
                if (imgVM.BmpSourceScaled == null)
                {
                    // When no scaled bitmap exists yet, a crop is built that starts one viewport
                    // width (in image pixels) before the center and is two viewport widths wide,
                    // clamped to the image. For example, width 800, maxX 2048 and extent 4000 give
                    // 409.6 pixels per view, an origin of 102 and a width of 819.
                    tmpX = (int)(tmpX - scrollView.ActualWidth * maxX / scrollView.ExtentWidth);
                    tmpY = (int)(tmpY - scrollView.ActualHeight * maxY / scrollView.ExtentHeight);

                    if (tmpX < 0) tmpX = 0;
                    if (tmpY < 0) tmpY = 0;

                    double scaledImgW = (int)(scrollView.ActualWidth * 2 * maxX / scrollView.ExtentWidth);
                    double scaledImgH = (int)(scrollView.ActualHeight * 2 * maxY / scrollView.ExtentHeight);

                    if (tmpX + scaledImgW >= maxX)
                    {
                        scaledImgW = maxX - (int)tmpX;
                    }
                    if (tmpY + scaledImgH >= maxY)
                    {
                        scaledImgH = maxY - (int)tmpY;
                    }

                    Rect rect = new Rect(tmpX, tmpY, scaledImgW, scaledImgH);
                    // The same crop expressed as fractions of the full image (0 to 1), for placing
                    // it in the UI.
                    Rect uiRect = new Rect(tmpX / maxX, tmpY / maxY, scaledImgW / maxX, scaledImgH / maxY);
                    imgVM.UpdateScaledBmpSource(rect, uiRect);
                }
            }
            else if (imgVM.isWheelChanged)
            {
                // Keeps the viewport center at the same fraction of the content. For example,
                // offset 100, old extent 1000, new extent 1100 and viewport 400 give 110 +
                // 400*0.1/2 = 130, and (130+200)/1100 = 0.3, the same as (100+200)/1000.
                scrollView.ScrollToHorizontalOffset(imgVM.beforeHolizontalOffset * scrollView.ExtentWidth / imgVM.beforeExtexntWidth + scrollView.ViewportWidth * ((scrollView.ExtentWidth / imgVM.beforeExtexntWidth) - 1) / 2);
                scrollView.ScrollToVerticalOffset(imgVM.beforeVerticalOffset * scrollView.ExtentHeight / imgVM.beforeExtexntHeight + scrollView.ViewportHeight * ((scrollView.ExtentHeight / imgVM.beforeExtexntHeight) - 1) / 2);
            }
            // Both flags are cleared on every scroll change, so each zoom or region jump is
            // handled by one pass only.
            imgVM.isWheelChanged = false;
            imgVM.isRegionMove = false;
            
        }
        #endregion

        private void ScrollViewer_MouseEnter_1(object sender, MouseEventArgs e)
        {
            // Although named for a ScrollViewer, this handler is attached to a Grid whose
            // DataContext is the item view model.
            var img = (sender as Grid).DataContext as ThumbnailImageViewModel;
            img.ScrollViewerShow();
        }

        private void ScrollViewer_MouseLeave_1(object sender, MouseEventArgs e)
        {
            var img = (sender as Grid).DataContext as ThumbnailImageViewModel;
            if (img != null)
                img.ScrollViewerDisable();
            // The viewer-level mouse leave is reported even when the Grid has no item view model.
            ThumbnailViewerViewModel.ImageMouseLeave();
        }

        public void ScrollChangeToRegion(RegionViewModel vm, ThumbnailImageViewModel thumbVM)
        {
            // Index is 1-based, while the container index is 0-based.
            var uiContent = (ContentPresenter)itemControl.ItemContainerGenerator.ContainerFromIndex(thumbVM.Index - 1);
            var scrollViewer = (ScrollViewer)uiContent.ContentTemplate.FindName("scrollViewer", uiContent);

            var maxX = this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel / this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
            var maxY = this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel / this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
            var scale = 0.0;
            if (vm.Outline.IsEmpty())
            {
                // A region with an empty outline gets a fixed scale of 0.1.
                scale = 0.1;
            }
            else
            {
                var rw = vm.MaxWidth;
                var rh = vm.MaxHeight;
                // The region size is converted to displayed size (rw*ImageWidth/maxX) and doubled,
                // and the scale is the larger of the width and height ratios. For example, a width
                // of 800 with a doubled displayed width of 100 gives 8, and a height of 600 with
                // 200 gives 3, so the scale is 8.
                if (scrollViewer.ActualWidth / (2 * rw * thumbVM.ImageWidth / maxX)
                   > scrollViewer.ActualHeight / (2 * rh * thumbVM.ImageHeight / maxY))
                    scale = scrollViewer.ActualWidth / (2 * rw * thumbVM.ImageWidth / maxX);
                else
                    scale = scrollViewer.ActualHeight / (2 * rh * thumbVM.ImageHeight / maxY);
            }
            // These values are read by ScrollViewer_ScrollChanged, which does the actual
            // centering.
            thumbVM.currentRegionViewModel = vm;
            thumbVM.isRegionMove = true;
            if (scale != thumbVM.ScaleX)
            {
                thumbVM.ScaleX = scale;
                thumbVM.ScaleY = scale;
            }
            // Scrolling to the right end or to home changes the offset either way, so a
            // ScrollChanged event follows and the region branch runs. When both offsets are
            // already 0, going home would change nothing.
            if (scrollViewer.HorizontalOffset == 0 && scrollViewer.VerticalOffset == 0)
            {
                scrollViewer.ScrollToRightEnd();
            }
            else
                scrollViewer.ScrollToHome();

        }

        #region Helper

        /// <summary>
        /// 親Objectの中から子供のVisualTreeを最初に見つけたものを探します。
        /// </summary>
        /// <typeparam name="childItem">検索したい子Objectの型</typeparam>
        /// <param name="obj">親Object</param>
        /// <returns>見つかったら返します。見つからなかったらnullを返します。</returns>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            // 渡された親の直下の子供の数を取得する
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                // 直下の子供を1個取得する
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                // 取得したObjectが検索対象かチェック
                // nullだったらisで調べられないので除外
                if (child != null && child is childItem)
                {
                    // 検索対象だったら直下の子供型判定した戻り値で返却
                    return (childItem)child;
                }
                else
                {
                    // 検索対象でなかったら子供を引数にして再帰関数実行
                    childItem childOfChild = FindVisualChild<childItem>(child);

                    // 再帰実行で見つかったら返却
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            // 一致しなかったらnullを返却
            return null;
        }

        #endregion
    }
}
