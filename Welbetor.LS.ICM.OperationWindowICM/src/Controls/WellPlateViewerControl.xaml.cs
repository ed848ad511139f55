/*
 * Draws a well-plate frame with row letters and column numbers, and drives a scroll viewer with
 * right-button panning and wheel zoom. A wheel notch changes the view model's scale and records
 * the scroll viewer's extent and offset. The next ScrollChanged uses those values to keep the view
 * centre fixed. On every scroll, in measurement-result modes, it recomputes which tiles overlap
 * the viewport. When that set differs from before and no movie is being written, it invokes
 * DataBaseAccess. The drag and wheel fields carry state between these event handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// WellPlateViewer.xaml の相互作用ロジック
    /// </summary>
    public partial class WellPlateViewerControl : UserControl
    {
        /// <summary>
        /// Set on right-button down and cleared on release; moves pan only while it is set and the
        /// right button is still pressed.
        /// </summary>
        bool scroolViewMouseDown = false;
        bool isWheelChanged = false;
        /// <summary>
        /// Mouse position and scroll offsets captured at drag start; each move scrolls relative to
        /// these, not to the previous move.
        /// </summary>
        Point DragStartPos;
        Point DragStartScrollPos;

        static readonly ColorConverter colconv = new ColorConverter();
        static readonly Brush topBrush = new SolidColorBrush((Color)colconv.ConvertFrom("#ff606060"));
        static string[] rowCaptions = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P" ,
            "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z"};

        public WellPlateViewerControl()
        {
            InitializeComponent();
        }

        public WellPlateViewerViewModel WellPlateViewerViewModel { get { return DataContext as WellPlateViewerViewModel; } }

        public void DrawWellplate(IWellHandling wellPlate, double imageWidth, double imageHeight)
        {
            var borderwidth = 25d;
            PointCollection points = new PointCollection();
            Point p0 = new Point(borderwidth, 0);
            // The frame is the tile grid plus one and a half border widths. For 12 columns of 100
            // px this gives 1237.5 px.
            Point p1 = new Point(imageWidth * wellPlate.ColumnCount + borderwidth * 1.5, 0);
            Point p2 = new Point(imageWidth * wellPlate.ColumnCount + borderwidth * 1.5, imageHeight * wellPlate.RowCount + borderwidth * 1.5);
            // With p0 at (25,0) and p4 at (0,25), the top-left corner of the polygon is cut
            // diagonally.
            Point p3 = new Point(0, imageHeight * wellPlate.RowCount + borderwidth * 1.5);
            Point p4 = new Point(0, borderwidth);

            points.Add(p0);
            points.Add(p1);
            points.Add(p2);
            points.Add(p3);
            points.Add(p4);

            WPolygon.Points = null ;
            WPolygon.Points = points ;
            WPolygon.Fill = topBrush;
      

            CanvasMoji.Children.Clear();
            // Captions come from rowCaptions, so RowCount must not exceed its 26 letters.
            for (int i = 0; i < wellPlate.RowCount; i++)
            {
                TextBlock textBlock = new TextBlock() { Text = rowCaptions[i] };
                // The FormattedText is only used to measure the caption so it can be centred.
                FormattedText formattedText = new FormattedText(rowCaptions[i], CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.White);
                textBlock.Foreground = Brushes.White;
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                Canvas.SetLeft(textBlock, 10);
                // Centres the letter on row i: the row's mid-height offset by the top border,
                // minus half the text height.
                Canvas.SetTop(textBlock, imageHeight * (i + 0.5) + borderwidth - formattedText.Height / 2);
                CanvasMoji.Children.Add(textBlock);
            }
            for (int i = 0; i < wellPlate.ColumnCount; i++)
            {
                TextBlock textBlock = new TextBlock() { Text = (i + 1).ToString() };
                FormattedText formattedText = new FormattedText((i + 1).ToString(), CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.White);
                textBlock.Foreground = Brushes.White;
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                // Centres the number on column i in the same way, using the text width.
                Canvas.SetLeft(textBlock, imageWidth * (i + 0.5) + borderwidth - formattedText.Width / 2);
                Canvas.SetTop(textBlock, 10);
                CanvasMoji.Children.Add(textBlock);
            }
        }

        //マウス右ボタンをパンに設定
        private void scrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed && scroolViewMouseDown)
            {
                ScrollViewer scrollViewer = mainScrollViewer;
                Point p = Mouse.GetPosition(this);
                // Scroll offset moves opposite to the mouse. Dragging 50 px to the right from a
                // start offset of 300 scrolls to 250.
                scrollViewer.ScrollToHorizontalOffset(DragStartScrollPos.X + DragStartPos.X - p.X);
                scrollViewer.ScrollToVerticalOffset(DragStartScrollPos.Y + DragStartPos.Y - p.Y);
            }
        }

        private void scrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            scroolViewMouseDown = false;
            Mouse.Capture(null);
        }

        private void scrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ScrollViewer scrollViewer = mainScrollViewer;
            scroolViewMouseDown = true;
            DragStartPos = Mouse.GetPosition(this);
            DragStartScrollPos.X = scrollViewer.HorizontalOffset;
            DragStartScrollPos.Y = scrollViewer.VerticalOffset;


            // Capturing the scroll viewer keeps move events coming when the pointer leaves it; the
            // button-up handler releases capture.
            Mouse.Capture(scrollViewer);
        }

        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A negative delta zooms out by 1.1 on both axes. Any other delta, including zero,
            // zooms in by the same factor.
            if (e.Delta < 0)
            {
                WellPlateViewerViewModel.ScaleX /= 1.1;
                WellPlateViewerViewModel.ScaleY /= 1.1;
            }
            else
            {
                WellPlateViewerViewModel.ScaleX *= 1.1;
                WellPlateViewerViewModel.ScaleY *= 1.1;
            }

            ScrollViewer sv = mainScrollViewer;
            WellPlateViewerViewModel.Calc_ViewPoint(sv.HorizontalOffset, sv.VerticalOffset, sv.ViewportWidth, sv.ViewportHeight);

            //ホイール変更後
            isWheelChanged = true;

            // Snapshot of the geometry before the zoom takes effect. The next ScrollChanged reads
            // it to re-centre the view.
            beforeExtexntWidth = sv.ExtentWidth;
            beforeExtexntHeight = sv.ExtentHeight;
            beforeScrollableWidth = sv.ScrollableWidth;
            beforeScrollableHeight = sv.ScrollableHeight;
            beforeHolizontalOffset = sv.HorizontalOffset;
            beforeVerticalOffset = sv.VerticalOffset;
        }


        /// <summary>
        /// Values written by the wheel handler and read only while isWheelChanged is set.
        /// </summary>
        double beforeExtexntWidth = 0;
        double beforeExtexntHeight = 0;
        double beforeScrollableWidth = 0;
        double beforeScrollableHeight = 0;
        double beforeHolizontalOffset = 0;
        double beforeVerticalOffset = 0;



        private ViewerViewModel viewerViewModel;
        /// <summary>
        /// Public so callers can reset it. While false, the next Calc_ShowIndexs marks every tile
        /// visible instead of testing overlap.
        /// </summary>
        public bool isIntializeScrollViewer = false;

        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = sender as ScrollViewer;

            WellPlateViewerViewModel.Calc_ViewPoint(sv.HorizontalOffset, sv.VerticalOffset, sv.ViewportWidth, sv.ViewportHeight);

            //ホイールによるスクロール
            if (isWheelChanged)
            {
                // With r as the new extent divided by the old one, this gives old offset times r
                // plus viewport times (r - 1) / 2, which keeps the view centre fixed. Offset 100,
                // viewport 200 and extent 1000 to 1100 give 120, so the centre moves from 200 to
                // 220.
                sv.ScrollToHorizontalOffset(beforeHolizontalOffset * sv.ExtentWidth / beforeExtexntWidth + sv.ViewportWidth * (sv.ExtentWidth / beforeExtexntWidth - 1) / 2);
                sv.ScrollToVerticalOffset(beforeVerticalOffset * sv.ExtentHeight / beforeExtexntHeight + sv.ViewportHeight * (sv.ExtentHeight / beforeExtexntHeight - 1) / 2);
            }
            // Recomputed after re-centring so the view model sees the adjusted offsets.
            WellPlateViewerViewModel.Calc_ViewPoint(sv.HorizontalOffset, sv.VerticalOffset, sv.ViewportWidth, sv.ViewportHeight);

            // Cleared so that the scroll caused by the re-centring above is handled as an ordinary
            // scroll.
            isWheelChanged = false;

            //MovieWriting時は下記の処理をスキップする。
            if (!ViewerViewModel.IsMovieWritingBusy)
            {
                if (ViewerViewModel.ViewerMode == ViewerMode.MeasurementResult || ViewerViewModel.ViewerMode == ViewerMode.MeasurementResultOffline)
                {
                    // The previous visible indexes are copied because Calc_ShowIndexs clears and
                    // refills the same collection.
                    List<int> prevshowindexes = new List<int>();
                    foreach (var item in WellPlateViewerViewModel.ShowIndexes)
                    {
                        prevshowindexes.Add(item);
                    }
                    Calc_ShowIndexs();
                    // A reload is triggered only when the count changes or a previously shown
                    // index is gone.
                    if (prevshowindexes.Count != WellPlateViewerViewModel.ShowIndexes.Count ||
                        !prevshowindexes.All(item => WellPlateViewerViewModel.ShowIndexes.Contains(item)))
                    {
                        DataBaseAccess();
                    }
                }
            }
        }

        /// <summary>
        /// Assigned by the owner and invoked when the set of visible tiles changes.
        /// </summary>
        public Action DataBaseAccess { get; set; }


        private ViewerViewModel ViewerViewModel
        {
            get
            {
                // Resolved lazily from the nearest ancestor DockPanel's DataContext. It is cached
                // once non-null, so later DataContext changes there are not seen.
                if (viewerViewModel == null)
                {
                    var dockPanel = SearchParentItem<DockPanel>(this);
                    viewerViewModel = dockPanel.DataContext as ViewerViewModel;
                }
                return viewerViewModel;
            }

        }


        /// <summary>
        /// ビジュアルツリーを親方向へ遡り、T 型の最初のオブジェクトを返す
        /// </summary>
        /// <param name="startElement"></param>
        /// <returns></returns>
        private static T SearchParentItem<T>(FrameworkElement startElement)
        {
            // Matching is by exact type, so subclasses of T are skipped. The search starts at the
            // parent, not at startElement, and yields default when the root is reached.
            var type = typeof(T);
            DependencyObject obj = startElement;

            do
            {
                obj = VisualTreeHelper.GetParent(obj);
                if (obj == null)
                    return default(T);
            }
            while (!obj.GetType().Equals(type));

            return (T)(object)obj;
        }


        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {



        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            Image img = sender as Image;
            Point p = Mouse.GetPosition(sender as Image);
            ImageTileViewModel vm = (sender as Image).DataContext as ImageTileViewModel;

            // Only positions strictly inside the image bounds are forwarded; edges and outside
            // points are ignored.
            if (p.X > 0 && p.X < img.Width && p.Y > 0 && p.Y < img.Height)
            {

                WellPlateViewerViewModel.ImageMouseMove(p, vm, img.Width, img.Height);
            }
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            WellPlateViewerViewModel.ImageMouseLeave();
        }


        private void NumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            //ロード時のNumericUpdownの値が全て０なので、データを読み込んだら処理の実行
            if (WellPlateViewerViewModel.ViewerViewModel.IsDataBaseCompleted)
            {
                // Both the plate and the tile are locked before the single-well image is reloaded.
                WellPlateViewerViewModel.IsLock = true;
                ImageTileViewModel vm = ((sender as NumericUpDown).DataContext as ImageTileViewModel);
                vm.IsLock = true;
                WellPlateViewerViewModel.DataBaseAccessOneWellImageUpdate(vm);
            }
        }

        #region ScrooView 関連
        public void Calc_ShowIndexs()
        {
            // The viewport rectangle below divides by ScaleX on both axes to convert scrolled
            // pixels into unscaled tile coordinates. An offset of 500 at scale 2 maps to 250.
            WellPlateViewerViewModel.Calc_ReducedScale();
            WellPlateViewerViewModel.ShowIndexes.Clear();

            double scaleX = WellPlateViewerViewModel.ScaleX;

            ScrollViewer scrollViewer = mainScrollViewer;
            Rect scrollRect = new Rect(scrollViewer.HorizontalOffset / scaleX, scrollViewer.VerticalOffset / scaleX,
                                  scrollViewer.ViewportWidth / scaleX, scrollViewer.ViewportHeight / scaleX);

            // On the first call every tile is shown and the method returns without an overlap
            // test.
            if (!isIntializeScrollViewer)
            {
                isIntializeScrollViewer = true;
                foreach (var item in WellPlateViewerViewModel.ImageTileVMs)
                {
                    WellPlateViewerViewModel.ShowIndexes.Add(item.Index);
                }
                return;
            }


            foreach (var item in WellPlateViewerViewModel.ImageTileVMs)
            {
                Rect rect = new Rect(item.PositionX, item.PositionY, item.ImageWidth, item.ImageHeight);
                // A tile is listed when its unscaled rectangle overlaps the viewport rectangle.
                if (rect.IntersectsWith(scrollRect))
                {
                    WellPlateViewerViewModel.ShowIndexes.Add(item.Index);
                }
            }
        }
        #endregion
    }
}
