/*
 * Hosts a zoomable, scrollable map inside a ScrollViewer, along with lists of areas and sub-items.
 * A mouse wheel zooms by scaling the MapViewModel and records the ScrollViewer's extent and
 * offsets. The ScrollChanged event that follows uses those values to place the new offsets, and
 * recalculates the view point and decoding. Double-clicking an area in the list selects it, picks
 * a scale so the area fills the viewport, and sets a flag that makes the next ScrollChanged pass
 * scroll to that area. Dragging with the right button pans the map, and SaveMap writes a PNG of
 * what is shown. Both flags last one pass only: ScrollChanged clears them at its end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.ComponentModel;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class MapViewer : UserControl,
        INotifyPropertyChanged
    {
        /// <summary>
        /// True between right-button down and up, while the mouse pans the map.
        /// </summary>
        private bool scroolViewMouseDown = false;
        /// <summary>
        /// Set by a wheel zoom so the next ScrollChanged pass moves the offsets to match the new
        /// extent.
        /// </summary>
        private bool isWheelChanged = false;
        /// <summary>
        /// Set by a list double-click so the next ScrollChanged pass scrolls to the current area.
        /// </summary>
        private bool isAreaListDoubleClick = false;
        /// <summary>
        /// Mouse position and scroll offsets captured when the right button goes down; the pan is
        /// measured from these.
        /// </summary>
        private Point DragStartPos;
        private Point DragStartScrollPos;
        /// <summary>
        /// Snapshot of ScrollViewer values taken when the wheel zoom was requested, before layout
        /// applies the new scale.
        /// </summary>
        private double beforeExtexntWidth;
        private double beforeExtexntHeight;
        private double beforeScrollableWidth;
        private double beforeScrollableHeight;
        private double beforeHolizontalOffset;
        private double beforeVerticalOffset;

        private Welbetor.LS.ICM.Model.ViewModels.MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Passes the context straight on to MVMapControl; unlike MeasurementViewModel, setting it
        /// raises no PropertyChanged.
        /// </summary>
        public Welbetor.LS.ICM.Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                measurementContextViewModel = value;
                this.MVMapControl.MeasurementContextViewModel = measurementContextViewModel;
            }
        }
        public Welbetor.LS.ICM.Models.ModelData.Schema.EquipmentConfiguration EquipmentConfiguration { get; set; }

        private MeasurementViewModel measurementViewModel;
        /// <summary>
        /// Hands the same instance to the objective lens selector and the map control, then
        /// notifies bindings.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                this.ObjectiveLensSelecter.MeasurementViewModel = measurementViewModel;
                this.MVMapControl.MeasurementViewModel = measurementViewModel;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("MeasurementViewModel"));
            }
        }

        /// <summary>
        /// Enables the command only while the measurement status is Idle; with no context it
        /// returns early, so CanExecute keeps its default of false.
        /// </summary>
        private void ChangeMapWindow_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (MeasurementContextViewModel == null)
            {
                return;
            }
            e.CanExecute = MeasurementContextViewModel.MeasurementStatus.Status == Welbetor.LS.ICM.Model.Models.EMeasurementStatus.Idle;

        }


        public MapViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the DataContext is not a MapViewModel.
        /// </summary>
        public MapViewModel MapViewModel
        {
            get
            {
                return this.DataContext as MapViewModel;
            }
        }


        private void bntScaleUp_Click(object sender, RoutedEventArgs e)
        {

        }

        private void bntScaleDown_Click(object sender, RoutedEventArgs e)
        {

        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Zooms by a factor of 1.1 per wheel notch; a negative Delta divides, so one step in and
        /// one step out returns 1.0 to 1.0. Nothing happens until a sample container is selected.
        /// </summary>
        private void mainGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (measurementContextViewModel == null || measurementContextViewModel.SelectedSampleContainer == null)
                return;

            if (e.Delta < 0)
            {
                this.MapViewModel.ScaleX /= 1.1;
                this.MapViewModel.ScaleY /= 1.1;
            }
            else
            {
                this.MapViewModel.ScaleX *= 1.1;
                this.MapViewModel.ScaleY *= 1.1;
            }

            ScrollViewer sv = sender as ScrollViewer;

            // The offsets are still the ones from before the zoom, because layout has not yet
            // applied the new scale.
            this.MapViewModel.CVMapViewModel.Calc_ViewPoint(sv.HorizontalOffset, sv.VerticalOffset, sv.ViewportWidth, sv.ViewportHeight, this.MapViewModel.ScaleX);

            isWheelChanged = true;
            beforeExtexntWidth = sv.ExtentWidth;
            beforeExtexntHeight = sv.ExtentHeight;
            beforeScrollableWidth = sv.ScrollableWidth;
            beforeScrollableHeight = sv.ScrollableHeight;
            beforeHolizontalOffset = sv.HorizontalOffset;
            beforeVerticalOffset = sv.VerticalOffset;
        }

        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollChanged();
        }
        /// <summary>
        /// Runs on every scroll or extent change. It closes the area popups, recomputes the view
        /// point, and may move the offsets for a wheel zoom or a double-click. It then recomputes
        /// again, refreshes decoding and reopens the popups. Scrolling from inside this method
        /// raises another ScrollChanged later, which takes neither branch because the flags are
        /// cleared below.
        /// </summary>
        private void ScrollChanged()
        {
            //マウスで、ポップアップを消すのを忘れるかもしれないので...
            foreach (var current in this.MapViewModel.RecSetViewModel.CurrentAreaViewModels)
            {
                current.IsPopupOpen = false;
            }
            //参照点の再計算
            this.MapViewModel.CVMapViewModel.Calc_ViewPoint(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight, this.MapViewModel.ScaleX);

            //マウスホイール操作時
            if (isWheelChanged)
            {
                //マウス位置で拡大を実現するためのオフセット位置をセット
                scrollViewer.ScrollToHorizontalOffset(beforeHolizontalOffset * scrollViewer.ExtentWidth / beforeExtexntWidth + scrollViewer.ViewportWidth * ((scrollViewer.ExtentWidth / beforeExtexntWidth) - 1d) / 2d);
                // The formula keeps the point at the viewport's centre fixed. Example: offset 100,
                // viewport 400, extent 1000 to 1100 (ratio 1.1): 110 + 400 × 0.1 / 2 = 130, so the
                // centre moves from 300 to 330, which is 300 × 1.1.
                scrollViewer.ScrollToVerticalOffset(beforeVerticalOffset * scrollViewer.ExtentHeight / beforeExtexntHeight + scrollViewer.ViewportHeight * ((scrollViewer.ExtentHeight / beforeExtexntHeight) - 1d) / 2d);
            }
            else if (isAreaListDoubleClick && this.MeasurementViewModel.CurrentAreaViewModel != null)
            {
                // Halves the shift computed below when the view is placed around the area.
                double viewMultipe = 2; //見える見栄え。最初だけ半分くらで見えたほうが見栄えがいい
                double determinedPixelY = this.MeasurementViewModel.CurrentAreaViewModel.CanvasTop;
                double determinedPixelX = this.MeasurementViewModel.CurrentAreaViewModel.CanvasLeft;

                var cAVM = this.MeasurementViewModel.CurrentAreaViewModel;
                var mapUisize = MainViewModel.Current.MapUISizeModel;

                // SCUILenghtX_pixel × Viewport / Extent is the viewport width in unscaled map UI
                // pixels. Half of its difference from the area's column span is taken off the
                // area's left edge.
                determinedPixelX = determinedPixelX -
                       Math.Abs(
                           cAVM.Column * mapUisize.CameraUIXsize_pixel - (mapUisize.SCUILenghtX_pixel * scrollViewer.ViewportWidth / scrollViewer.ExtentWidth)
                            ) / viewMultipe;


                determinedPixelY = determinedPixelY -
                       Math.Abs(
                           cAVM.Row * mapUisize.CameraUIYsize_pixel - mapUisize.SCUILenghtY_pixel * scrollViewer.ViewportHeight / scrollViewer.ExtentHeight
                            ) / viewMultipe;

                // Converts unscaled map UI pixels to a scaled scroll offset. Example:
                // SCUILenghtX_pixel 1000 and ExtentWidth 2000 turn pixel 300 into offset 600.
                scrollViewer.ScrollToHorizontalOffset(determinedPixelX / mapUisize.SCUILenghtX_pixel * scrollViewer.ExtentWidth);
                scrollViewer.ScrollToVerticalOffset(determinedPixelY / mapUisize.SCUILenghtY_pixel * scrollViewer.ExtentHeight);

            }

            //参照点の再計算
            this.MapViewModel.CVMapViewModel.Calc_ViewPoint(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight, this.MapViewModel.ScaleX);

            //描画関係の再計算
            this.MapViewModel.DecodePixelChange();

            //ポップアップの描画
            foreach (var current in this.MapViewModel.RecSetViewModel.CurrentAreaViewModels)
            {
                // Popups are reopened at unit scale once the view has settled.
                current.IsPopupOpen = true;
                current.PopupScale = 1;
            }


            // Cleared so the ScrollChanged raised by the scrolls above does not repeat the
            // adjustment.
            isWheelChanged = false;
            isAreaListDoubleClick = false;

        }

        /// <summary>
        /// Offset is the start offset plus how far the mouse moved against the drag. Example: start
        /// offset 50, mouse from x 200 to 150 gives an offset of 100.
        /// </summary>
        private void mainGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (scroolViewMouseDown == true)
            {
                Mouse.Capture(sender as ScrollViewer);

                Point move = Mouse.GetPosition(this);
                scrollViewer.ScrollToHorizontalOffset(DragStartScrollPos.X + DragStartPos.X - move.X);
                scrollViewer.ScrollToVerticalOffset(DragStartScrollPos.Y + DragStartPos.Y - move.Y);

            }
        }

        /// <summary>
        /// Records where the drag begins; the pan in PreviewMouseMove is measured from these
        /// values.
        /// </summary>
        private void mainGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            scroolViewMouseDown = true;
            DragStartPos = Mouse.GetPosition(this);
            DragStartScrollPos.X = scrollViewer.HorizontalOffset;
            DragStartScrollPos.Y = scrollViewer.VerticalOffset;
        }

        /// <summary>
        /// Ends the pan and releases the mouse capture taken during the move.
        /// </summary>
        private void mainGrid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            scroolViewMouseDown = false;
            Mouse.Capture(null);
        }

        /// <summary>
        /// Marks the right-button press as handled so it stops bubbling past the toggle button.
        /// </summary>
        private void ToggleButton_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// "Normal" renders only the scroll viewer at its viewport size. Any other value renders
        /// the whole control at its actual width but only the viewport height. Sizes are truncated
        /// to int, and File.Create overwrites an existing file.
        /// </summary>
        public void SaveMap(string savePath, string parameter)
        {
            RenderTargetBitmap renderTargetBitmap;
            if (parameter == "Normal")
            {
                renderTargetBitmap = new RenderTargetBitmap((int)this.scrollViewer.ViewportWidth, (int)this.scrollViewer.ViewportHeight, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(this.scrollViewer);

            }
            else
            {
                renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.scrollViewer.ViewportHeight, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(this);

            }

            PngBitmapEncoder bitmapEncoder = new PngBitmapEncoder();
            bitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (FileStream fs = File.Create(savePath))
            {
                bitmapEncoder.Save(fs);
            }

        }

        #region INotifyPropertyChanged メンバ

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private void AreaListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var areaViewModel = (sender as Border)?.DataContext as AreaViewModel;
            // True only when Shift alone is held, since the whole Modifiers value is compared.
            var isCtrlPush = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift;
            MeasurementViewModel.SetCurrentArea(areaViewModel, isCtrlPush, true);

        }
        private void SpecialListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = (sender as ListView).SelectedItem;
            // Passes null when the selection is cleared or is not a SubItemViewModel.
            MeasurementViewModel.SetSubItemViewModel(selectedItem as SubItemViewModel);
        }

        private void ListView_MouseDoubleClick(Object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Doubling the area's span makes the area fill about half the viewport along its
            // longer side. Example: an area 100 × 200 px in a viewport 600 px high gives 200 ×
            // 400, so the scale is 600 / 400 = 1.5.
            var areaViewModel = (AreaViewModel)((ListViewItem)sender).DataContext;
            var isCtrlPush = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift;
            MeasurementViewModel.SetCurrentArea(areaViewModel, isCtrlPush, true);

            double areaWidth = 2 * Math.Abs(areaViewModel.StartPoint_pixel.X - areaViewModel.EndPoint_pixel.X);
            double areaHeight = 2 * Math.Abs(areaViewModel.StartPoint_pixel.Y - areaViewModel.EndPoint_pixel.Y);

            double scrollViewerViewportWidth = this.scrollViewer.ViewportWidth;
            double scrollViewerViewportHeight = this.scrollViewer.ViewportHeight;
            // If the scale is already at its target, layout does not change and no ScrollChanged
            // event follows, so ScrollChanged is called directly below.
            bool isChanged = true;
            if (areaWidth > areaHeight)
            {
                //  マップは UIとマップ全体に対する倍率を掛けた値 = マップのUI表示に対する見た目大きさpixel
                //  ビューポートははマップ全体領域に対する倍率を掛けた値 = ビューポートの見た目大きさpixel
                //　areaWidth をマップ領域全体にみなしたとき、ビューポート領域が、　areaWidthの場合には、
                //  ビューポートが、 マップ全体領域に対して何倍かあたる = ビューポート表示倍率 * areaWidth / マップ表示倍率*MapViewUISize_Pixel
                if (this.scrollViewer.ViewportWidth / areaWidth == this.MapViewModel.ScaleX)
                {
                    isChanged = false;
                }
                // ScaleX and ScaleY are set to the same value so the map keeps its aspect ratio.
                this.MapViewModel.ScaleX = scrollViewerViewportWidth / areaWidth;
                this.MapViewModel.ScaleY = scrollViewerViewportWidth / areaWidth;

            }
            else
            {
                if (this.scrollViewer.ViewportHeight / areaHeight == this.MapViewModel.ScaleX)
                {
                    isChanged = false;
                }
                this.MapViewModel.ScaleX = scrollViewerViewportHeight / areaHeight;
                this.MapViewModel.ScaleY = scrollViewerViewportHeight / areaHeight;
            }
            // Set before the scale change is applied by layout, so the resulting ScrollChanged
            // takes the double-click branch.
            isAreaListDoubleClick = true;
            if (!isChanged)
                ScrollChanged();

        }


    }
}
