/*
 * Code-behind for a thumbnail list whose DataContext is a ThumbnailViewerViewModel; each item
 * shows an image inside its own ScrollViewer bound to a ThumbnailImageViewModel. Mouse-down
 * records the drag start point and scroll offsets in the item view model and captures the mouse,
 * mouse-move pans by the pointer's travel, and mouse-up ends the drag. Wheel zoom scales by 1.1
 * and stores the pre-zoom extent and offsets, which ScrollViewer_ScrollChanged then uses to keep
 * the viewport centre fixed. ScrollChangeToRegion sets a region-move flag that makes the next
 * ScrollChanged centre that region and request a scaled bitmap; both flags are cleared at the end
 * of every ScrollChanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ThumbnailViewerL.xaml の相互作用ロジック
    /// </summary>
    public partial class ThumbnailViewer : UserControl
    {
        public ThumbnailViewer()
        {
            InitializeComponent();
        }
        /// <summary>
        /// ViewModel
        /// </summary>
        public ThumbnailViewerViewModel ThumbnailViewerViewModel => DataContext as ThumbnailViewerViewModel;
        /// <summary>
        /// True only when the view model and its ImageViewerParameter both exist and the parameter
        /// asks for left-button panning; the ImageViewerParameter helpers use it to decide which
        /// button drives dragging.
        /// </summary>
        public bool IsMoveWithLeftButton => ThumbnailViewerViewModel != null && ThumbnailViewerViewModel.ImageViewerParameter != null && ThumbnailViewerViewModel.ImageViewerParameter.IsMoveWithLeftButton;

        /// <summary>
        /// DataClear時の処理
        /// </summary>
        public void DataClearProcess()
        {
            // Setting the height to 0, forcing a layout pass on the main window, then restoring
            // NaN (auto height) makes the items control measure again from zero after the data is
            // cleared.
            itemControl.Height = 0;
            Application.Current.MainWindow.UpdateLayout();
            itemControl.Height = double.NaN;
        }

        /// <summary>
        /// 画面伸縮時の大きさを取得する
        /// </summary>
        public Size GetControlSize()
        {
            // Both sizes are 0 before the grid has been laid out, so 70% of the main window is
            // used instead, e.g. a 1000×800 window gives 700×560; if only one size is 0 the grid's
            // own size is still returned.
            return grid.ActualWidth == 0 && grid.ActualHeight == 0 ? new Size(Application.Current.MainWindow.ActualWidth * 0.7, Application.Current.MainWindow.ActualHeight * 0.7) : new Size(grid.ActualWidth, grid.ActualHeight);
        }

        /// <summary>
        /// Clears Source and Effect on the template elements image1 and image2 of each generated
        /// item container; the walk ends at the first item that has no container or no template,
        /// leaving the items after it untouched.
        /// </summary>
        public void EffectClear()
        {
            foreach (ThumbnailImageViewModel data in itemControl.Items)
            {
                var presenter = (ContentPresenter)itemControl.ItemContainerGenerator.ContainerFromItem(data);
                if (presenter == null) { return; }
                DataTemplate datatemplate = presenter.ContentTemplate;
                if (datatemplate == null) { return; }
                // Any exception from the lookup or the cast is swallowed, so a failure on image1
                // still lets image2 be cleared.
                try
                {
                    Image image1 = (Image)datatemplate.FindName("image1", presenter);
                    if (image1 != null)
                    {
                        image1.Source = null;
                        image1.Effect = null;
                    }
                }
                catch { }

                try
                {
                    Image image2 = (Image)datatemplate.FindName("image2", presenter);
                    if (image2 != null)
                    {
                        image2.Source = null;
                        image2.Effect = null;
                    }
                }
                catch { }
            }
        }

        private void grid_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            // Passes the grid's new actual size to the view model on every layout size change.
            ThumbnailViewerViewModel.Resize(new Size(grid.ActualWidth, grid.ActualHeight));
        }

        private void Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var image = sender as Image;
            var vm = image.DataContext as ThumbnailImageViewModel;
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            // The sender is the image canvas; its Parent goes to the drag handler, which casts its
            // sender to ScrollViewer, so panning keeps working while the pointer is over the
            // image.
            var canvas = sender as Canvas;
            ScrollViewer_PreviewMouseMove(canvas.Parent, e);
            // The position is relative to the canvas and is passed with the canvas size so the
            // view model can relate it to the image area.
            var pos = Mouse.GetPosition(canvas);
            ThumbnailImageViewModel vm = canvas.DataContext as ThumbnailImageViewModel;
            ThumbnailViewerViewModel.ImageMouseMove(pos, vm, canvas.Width, canvas.Height);
        }

        private void regionViewControl_Mouse_LeftClick(object sender, RegionViewModel region)
        {
            // The sender's DataContext is a RegionViewControl, whose own DataContext is the
            // thumbnail item view model.
            var stackPanel = sender as StackPanel;
            var regionViewControle = stackPanel.DataContext as RegionViewControl;
            ThumbnailImageViewModel thumbnailImageViewModel = regionViewControle.DataContext as ThumbnailImageViewModel;
            // A null region clears the object id, name, data and region selection on the
            // thumbnail.
            if (region == null)
            {
                thumbnailImageViewModel.ObjectIDFromChart = null;
                thumbnailImageViewModel.ObjectName = null;
                thumbnailImageViewModel.ObjectDatas = null;
                thumbnailImageViewModel.SelectedRegion(null);
                return;
            }
            string Rs_Label_Connect_OBJECTNAME = region.ParentSource.ObjectName;
            uint Rul_Label_Connect_LABEL = region.SourceObject.Label;
            // Both offsets start at 0 and are filled in by GetTargetTableID through ref; the jump
            // happens only when the lookup reports a match.
            int offsetRow = 0;
            int offsetCol = 0;
            bool isTargetTableID = AnalysisProtocolProvider.GetTargetTableID
            (region.ParentSource.LinkTrees, Rs_Label_Connect_OBJECTNAME, (int)Rul_Label_Connect_LABEL, ref offsetRow, ref offsetCol);
            if (isTargetTableID)
            {
                MainViewModel.Current.ViewerViewModel.JumpToChart(thumbnailImageViewModel.Col,
                                                                  thumbnailImageViewModel.Row,
                                                                  region.ParentSource.TableName,
                                                                  offsetRow, offsetCol);
            }
        }

        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            var vm = scrollViewer.DataContext as ThumbnailImageViewModel;
            // Panning happens only while a drag started in ScrollViewer_PreviewMouseDown is
            // active.
            if (vm.scroolViewMouseDown)
            {
                if (ImageViewerParameter.GetTargetMouseButtonState(e, IsMoveWithLeftButton) == MouseButtonState.Pressed)
                {
                    var scrollViewerMousePos = Mouse.GetPosition(this);
                    // New offset = start offset + (start pointer − current pointer), both measured
                    // relative to this control, so the content follows the pointer; e.g. start x
                    // 100, offset 50, pointer now at 80 gives offset 70.
                    scrollViewer.ScrollToHorizontalOffset(vm.DragStartScrollPos.X + vm.DragStartPos.X - scrollViewerMousePos.X);
                    scrollViewer.ScrollToVerticalOffset(vm.DragStartScrollPos.Y + vm.DragStartPos.Y - scrollViewerMousePos.Y);
                }
            }
        }
        private void ScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the panning button ends the drag and releases the capture taken on
            // mouse-down.
            if (ImageViewerParameter.IsTargetMouseButtonReleased(e, IsMoveWithLeftButton))
            {
                var target = sender as FrameworkElement;
                var vm = target.DataContext as ThumbnailImageViewModel;
                vm.scroolViewMouseDown = false;
                Mouse.Capture(null);
            }
        }

        private void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ImageViewerParameter.IsTargetMouseButtonPressed(e, IsMoveWithLeftButton))
            {
                var target = sender as FrameworkElement;
                // The sender is the content element whose Parent is the item's ScrollViewer.
                var scrollViewer = target.Parent as ScrollViewer;
                if (e.ClickCount == 1)
                {
                    ThumbnailImageViewModel vm = scrollViewer.DataContext as ThumbnailImageViewModel;
                    // The start pointer position and start offsets saved here are what
                    // ScrollViewer_PreviewMouseMove subtracts from.
                    vm.scroolViewMouseDown = true;
                    vm.DragStartPos = Mouse.GetPosition(this);
                    vm.DragStartScrollPos.X = scrollViewer.HorizontalOffset;
                    vm.DragStartScrollPos.Y = scrollViewer.VerticalOffset;
                    // Capturing the mouse keeps move and up events arriving after the pointer
                    // leaves the element, so the drag can always end.
                    Mouse.Capture(sender as FrameworkElement);
                }
                else if (e.ClickCount == 2)
                {
                    // A double click centres the view on the clicked point through
                    // LiveViewerControl.MoveCenter.
                    var mousePos = Mouse.GetPosition(scrollViewer);
                    LiveViewerControl.MoveCenter(scrollViewer, mousePos);
                }
            }

        }
        private void scrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var vm = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;
            // Zoom applies only once a bitmap is loaded.
            if (vm.BmpSource != null)
            {
                if (e.Delta < 0)
                {
                    var beforeScaleX = vm.ScaleX;
                    var beforeScaleY = vm.ScaleY;
                    vm.ScaleX /= 1.1;
                    vm.ScaleY /= 1.1;
                    // isWheelChanged is set only if a scale value actually differs after the
                    // division, so a zoom-out that changes nothing does not trigger re-anchoring
                    // in ScrollViewer_ScrollChanged.
                    if (beforeScaleX != vm.ScaleX || beforeScaleY != vm.ScaleY)
                    {
                        vm.isWheelChanged = true;
                    }
                    else
                    {
                        vm.isWheelChanged = false;
                    }
                }
                else
                {
                    vm.ScaleX *= 1.1;
                    vm.ScaleY *= 1.1;
                    vm.isWheelChanged = true;
                }
                // Snapshot taken before layout applies the new scale; ScrollViewer_ScrollChanged
                // compares the new extent against these values.
                var scrollViewer = sender as ScrollViewer;
                vm.beforeExtexntWidth = scrollViewer.ExtentWidth;
                vm.beforeExtexntHeight = scrollViewer.ExtentHeight;
                vm.beforeScrollableWidth = scrollViewer.ScrollableWidth;
                vm.beforeScrollableHeight = scrollViewer.ScrollableHeight;
                vm.beforeHolizontalOffset = scrollViewer.HorizontalOffset;
                vm.beforeVerticalOffset = scrollViewer.VerticalOffset;

            }

        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var vm = (sender as ScrollViewer).DataContext as ThumbnailImageViewModel;
            var tmpScrollViewer = sender as ScrollViewer;
            if (vm.isRegionMove && vm.currentRegionViewModel != null)
            {
                // Centre of the region in image pixels: left edge plus half of MaxWidth, and
                // likewise vertically.
                double x = (vm.currentRegionViewModel.MinCanvasLeft + vm.currentRegionViewModel.MaxWidth / 2);
                double y = (vm.currentRegionViewModel.MinCanvasTop + vm.currentRegionViewModel.MaxHeight / 2);
                // Image size in pixels is the first channel's effective sensor pixels divided by
                // its binning, e.g. 2048 / 2 = 1024.
                int measuredWidth = this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel / this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
                int measuredHeight = this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel / this.ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
                int imageWidth = (int)vm.ImageWidth;
                int imageHeight = (int)vm.ImageHeight;

                // Converts the region centre to a fraction of the image, scales it to the extent,
                // then subtracts half the viewport so the centre lands mid-view; e.g. 512 of 1024
                // with extent 4000 and viewport 800 gives 2000 − 400 = 1600.
                tmpScrollViewer.ScrollToHorizontalOffset(x / measuredWidth * tmpScrollViewer.ExtentWidth - tmpScrollViewer.ViewportWidth / 2);
                tmpScrollViewer.ScrollToVerticalOffset(y / measuredHeight * tmpScrollViewer.ExtentHeight - tmpScrollViewer.ViewportHeight / 2);

                vm.ScrollBarVisibilityX = ScrollBarVisibility.Hidden;
                vm.ScrollBarVisibilityY = ScrollBarVisibility.Hidden;

                // Without a scaled bitmap, asks for a pixel rectangle reaching one viewport-width
                // (converted to pixels) either side of the centre, clamped to the image; e.g.
                // viewport 800, extent 4096 and 1024 px is 200 px, so centre 512 gives x 312 and
                // width 400.
                if (vm.BmpSourceScaled == null)
                {
                    x = (int)(x - tmpScrollViewer.ActualWidth * measuredWidth / tmpScrollViewer.ExtentWidth);
                    y = (int)(y - tmpScrollViewer.ActualHeight * measuredHeight / tmpScrollViewer.ExtentHeight);
                    if (x < 0) { x = 0; }
                    if (y < 0) { y = 0; }
                    double width = (int)(tmpScrollViewer.ActualWidth * 2 * measuredWidth / tmpScrollViewer.ExtentWidth);
                    double height = (int)(tmpScrollViewer.ActualHeight * 2 * measuredHeight / tmpScrollViewer.ExtentHeight);
                    if (x + width >= measuredWidth) { width = measuredWidth - (int)x; }
                    if (y + height >= measuredHeight) { height = measuredHeight - (int)y; }
                    //画像のピクセル単位の座標、サイズを指定
                    Rect dstRect = new Rect(x, y, width, height);
                    // The same rectangle expressed as fractions of the image size, passed
                    // alongside the pixel rectangle.
                    Rect dstRectRatio = new Rect(x / measuredWidth, y / measuredHeight, width / measuredWidth, height / measuredHeight);

                    vm.UpdateScaledBmpSource(dstRect, dstRectRatio);
                }

            }
            else if (vm.isWheelChanged)
            {
                // Scales the old offset by the extent ratio and adds half the viewport times
                // (ratio − 1), keeping the viewport centre on the same content; e.g. offset 100,
                // viewport 400, extent 1000→1100 gives 110 + 20 = 130.
                tmpScrollViewer.ScrollToHorizontalOffset(vm.beforeHolizontalOffset * tmpScrollViewer.ExtentWidth / vm.beforeExtexntWidth + (tmpScrollViewer.ViewportWidth * (tmpScrollViewer.ExtentWidth / vm.beforeExtexntWidth - 1) / 2));
                tmpScrollViewer.ScrollToVerticalOffset(vm.beforeVerticalOffset * tmpScrollViewer.ExtentHeight / vm.beforeExtexntHeight + (tmpScrollViewer.ViewportHeight * (tmpScrollViewer.ExtentHeight / vm.beforeExtexntHeight - 1) / 2));
            }

            // Both flags are cleared after each scroll change, so a zoom or region move is applied
            // once.
            vm.isWheelChanged = false;
            vm.isRegionMove = false;
        }
        private void ScrollViewer_MouseEnter_1(object sender, MouseEventArgs e)
        {
            // The sender is the Grid around the ScrollViewer; entering shows the scroll viewer,
            // and leaving hides it and tells the viewer the pointer left.
            var grid = sender as Grid;
            var vm = grid.DataContext as ThumbnailImageViewModel;
            vm.ScrollViewerShow();
        }

        private void ScrollViewer_MouseLeave_1(object sender, MouseEventArgs e)
        {
            var grid = sender as Grid;
            var vm = grid.DataContext as ThumbnailImageViewModel;
            vm?.ScrollViewerDisable();
            ThumbnailViewerViewModel.ImageMouseLeave();
        }

        public void ScrollChangeToRegion(RegionViewModel vm, ThumbnailImageViewModel thumbVM)
        {
            // Container lookup uses Index − 1, so item Index values are 1-based.
            var presenter = (ContentPresenter)itemControl.ItemContainerGenerator.ContainerFromIndex(thumbVM.Index - 1);
            var scrollViewer = (ScrollViewer)presenter.ContentTemplate.FindName("scrollViewer", presenter);

            int measuredWidth = ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel / ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;
            int measuredHeight = ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel / ThumbnailViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Binning;

            Double ScaleTo;
            // An empty outline zooms to 0.1; otherwise the region, doubled and converted to
            // displayed-image units, is fitted, taking the larger of the width and height ratios;
            // e.g. viewer 800×600 with a 100×50 region at 1:1 gives max(4, 6) = 6.
            if (vm.Outline.IsEmpty())
            {
                ScaleTo = 0.1;
            }
            else
            {
                double width = vm.MaxWidth;
                double height = vm.MaxHeight;

                ScaleTo =
                    ((scrollViewer.ActualWidth) / (width * 2 * thumbVM.ImageWidth / measuredWidth) >
                     scrollViewer.ActualHeight / (height * 2 * thumbVM.ImageHeight / measuredHeight))
                            ? (scrollViewer.ActualWidth) / (width * 2 * thumbVM.ImageWidth / measuredWidth)
                            : scrollViewer.ActualHeight / (height * 2 * thumbVM.ImageHeight / measuredHeight);
            }
            // These values make the next ScrollViewer_ScrollChanged take its region branch and
            // centre on this region.
            thumbVM.currentRegionViewModel = vm;
            thumbVM.isRegionMove = true;
            if (ScaleTo != thumbVM.ScaleX)
            {
                thumbVM.ScaleX = ScaleTo;
                thumbVM.ScaleY = ScaleTo;
            }

            // Scrolling to the opposite end changes the offset whenever the content can scroll, so
            // ScrollChanged is raised even when the scale stays the same.
            if (scrollViewer.HorizontalOffset == 0 && scrollViewer.VerticalOffset == 0)
            {
                scrollViewer.ScrollToRightEnd();
            }
            else
            {
                scrollViewer.ScrollToHome();
            }
        }

        /// <summary>
        /// Depth-first search that returns the first visual descendant of the requested type, or
        /// null if none is found.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
                where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }
    }

}
