/*
 * Shows a set of detected regions as rectangles over a canvas. A WPF user control paints each
 * region's current outline into one WriteableBitmap, tracks which region the pointer is over, and
 * keeps a list of regions flagged for detail display. Assigning Regions hooks the control's redraw
 * and detail-refresh methods into the RegionsViewModel and sorts the regions by descending
 * rectangle area. It then builds a block-based hit-test table on a worker thread while the bitmap
 * is drawn, and syncs the detail list. ViewScale and BinningSize pick a power-of-two downsampling
 * factor, and a change to that factor rebuilds the bitmap. RegionViewModel exposes one outline of
 * a source object, chosen by a 1-based ZIndex, plus brush, fill, thickness and highlight state for
 * binding.
 */
using Welbetor.LS.ICM.Models.ModelData.Data;
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tuple = System.Tuple;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using System.Threading;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls.old
{
    /// <summary>
    /// RegionViewControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RegionViewControlV1 : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Setting this property triggers the full rebuild in InitializeRegion through
        /// OnRegionsChanged.
        /// </summary>
        public static readonly DependencyProperty RegionsProperty = DependencyProperty.Register(
            "Regions", typeof(RegionsViewModel), typeof(RegionViewControlV1),
            new PropertyMetadata(OnRegionsChanged));
        public RegionsViewModel Regions
        {
            get { return (RegionsViewModel)GetValue(RegionsProperty); }
            set { SetValue(RegionsProperty, value); }
        }

        private static void OnRegionsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControlV1).OnRegionsChanged(args);
        }

        /// <summary>
        /// Detaches the old view model's callbacks before attaching the new one, so an old
        /// RegionsViewModel no longer redraws this control. Assigning null, as Dispose does, only
        /// detaches and clears.
        /// </summary>
        private void OnRegionsChanged(DependencyPropertyChangedEventArgs args)
        {
            ResetRegionsViewModelEvent(args.OldValue as RegionsViewModel);

            RegionsViewModel vm = args.NewValue as RegionsViewModel;
            SetRegionsViewModelEvent(vm);
            SetValue(RegionsProperty, vm); //PropertyMetadataのコールバックでは、戻り値として設定できなかったため、ここで設定
            PropertyChanged(this, new PropertyChangedEventArgs("Regions"));

            InitializeRegion();
        }
        /// <summary>
        /// Gives the view model direct callbacks, so code holding only the RegionsViewModel can
        /// trigger a repaint or a detail-list refresh on this control.
        /// </summary>
        private void SetRegionsViewModelEvent(RegionsViewModel vm)
        {
            if (vm == null) return;

            vm.UpdateRegionView = UpdateRegionsBitmap;
            vm.UpdateDetailsRegions = UpdateDetailsRegions;
        }
        /// <summary>
        /// Sets both callbacks to null, not back to the no-op defaults.
        /// </summary>
        private void ResetRegionsViewModelEvent(RegionsViewModel vm)
        {
            if (vm == null) return;

            vm.UpdateRegionView = null;
            vm.UpdateDetailsRegions = null;
        }

        #region RegionRectVisibilityProperty interface
        /// <summary>
        /// Two-way bound by default. When hidden, the bitmap is dropped and hit testing only finds
        /// regions with IsDetails set.
        /// </summary>
        public static readonly DependencyProperty RegionRectVisibilityProperty = DependencyProperty.Register(
            "RegionRectVisibility", typeof(Visibility), typeof(RegionViewControlV1),
            new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRegionRectVisibilityChanged));

        public Visibility RegionRectVisibility
        {
            get { return (Visibility)GetValue(RegionRectVisibilityProperty); }
            set { SetValue(RegionRectVisibilityProperty, value); }
        }

        private static void OnRegionRectVisibilityChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControlV1).OnRegionRectVisibilityChanged(args);
        }

        /// <summary>
        /// Showing the rectangles creates a bitmap only if none exists. Hiding them releases the
        /// bitmap, so UpdateRegionsBitmap returns early until they are shown again.
        /// </summary>
        private void OnRegionRectVisibilityChanged(DependencyPropertyChangedEventArgs args)
        {
            RegionRectVisibility = ((Visibility)args.NewValue);
            PropertyChanged(this, new PropertyChangedEventArgs("RegionRectVisibility"));

            if (RegionRectVisibility == Visibility.Visible && RegionsBitmap == null)
            {
                CreateRegionsBitmap();
            }
            else if (RegionRectVisibility != Visibility.Visible)
            {
                RegionsBitmap = null;
            }
        }
        #endregion

        #region ViewScaleProperty interface
        /// <summary>
        /// ViewScale and BinningSize together choose RegionBitmapBinning in SetBitmapBinningSize.
        /// </summary>
        public static readonly DependencyProperty ViewScaleProperty = DependencyProperty.Register(
            "ViewScale", typeof(double), typeof(RegionViewControlV1),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewScaleChanged));
        public double ViewScale
        {
            get { return (double)GetValue(ViewScaleProperty); }
            set { SetValue(ViewScaleProperty, value); }
        }

        private static void OnViewScaleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControlV1).OnViewScaleChanged(args);
        }

        private void OnViewScaleChanged(DependencyPropertyChangedEventArgs args)
        {
            ViewScale = ((double)args.NewValue);
            PropertyChanged(this, new PropertyChangedEventArgs("ViewScale"));
            // Both scale and binning changes recompute the bitmap binning, which only rebuilds the
            // bitmap if the factor actually changes.
            SetBitmapBinningSize();
        }
        #endregion

        #region BinningSizeProperty interface
        public static readonly DependencyProperty BinningSizeProperty = DependencyProperty.Register(
            "BinningSize", typeof(int), typeof(RegionViewControlV1),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBinningSizeChanged));
        public int BinningSize
        {
            get { return (int)GetValue(BinningSizeProperty); }
            set { SetValue(BinningSizeProperty, value); }
        }

        private static void OnBinningSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControlV1).OnBinningSizeChanged(args);
        }

        private void OnBinningSizeChanged(DependencyPropertyChangedEventArgs args)
        {
            BinningSize = ((int)args.NewValue);
            PropertyChanged(this, new PropertyChangedEventArgs("BinningSize"));
            SetBitmapBinningSize();
        }
        #endregion

        //OnMouseを表しているRegion
        private RegionViewModel onMouseRegion = null;
        //OnMouse前のIsHighlight
        private bool beforeIsHighlight = false;
        /// <summary>
        /// Hover highlighting is temporary. The setter restores the previous region's own
        /// IsHighlight value and saves the new region's value before forcing it true, so a region
        /// that was already highlighted stays highlighted after the pointer leaves.
        /// </summary>
        public RegionViewModel OnMouseRegion
        {
            get { return onMouseRegion; }
            set
            {
                if (onMouseRegion != null)
                {
                    onMouseRegion.IsHighlight = beforeIsHighlight;
                }

                onMouseRegion = value;
                if (onMouseRegion != null)
                {
                    beforeIsHighlight = onMouseRegion.IsHighlight;
                    onMouseRegion.IsHighlight = true;
                }

                OnPropertyChanged("OnMouseRegion");
            }
        }

        private WriteableBitmap regionsBitmap = null;
        /// <summary>
        /// Bound by the view. It is replaced whenever the binning changes or the regions are
        /// reassigned, and is null while rectangles are hidden or no regions are set.
        /// </summary>
        public WriteableBitmap RegionsBitmap
        {
            get { return regionsBitmap; }
            set
            {
                regionsBitmap = value;
                OnPropertyChanged("RegionsBitmap");
            }
        }

        /// <summary>
        /// Downsampling factor between outline coordinates and bitmap pixels, from 1 to 16. A
        /// binning of 4 turns a 1000x800 control into a 250x200 bitmap. Changing it redraws from
        /// scratch.
        /// </summary>
        private int regionBitmapBinning = 1;
        /// <summary>
        /// RegionsBitmapのリサイズ用の変数
        /// </summary>
        public int RegionBitmapBinning
        {
            get { return regionBitmapBinning; }
            set
            {
                if (regionBitmapBinning != value)
                {
                    regionBitmapBinning = value;
                    OnPropertyChanged("RegionBitmapBinning");
                    CreateRegionsBitmap();
                }
            }
        }

        /// <summary>
        /// Observable list of regions with IsDetails set, changed incrementally by
        /// UpdateDetailsRegions rather than rebuilt.
        /// </summary>
        private ObservableCollection<RegionViewModel> viewDetailsRegions = new ObservableCollection<RegionViewModel>();
        public ObservableCollection<RegionViewModel> ViewDetailsRegions
        {
            get { return viewDetailsRegions; }
        }

        /// <summary>
        /// These events start with empty delegates, so they can be raised without a null check.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        public event Action<RegionViewModel> Selected_Region = delegate { };
        public event Action<object, RegionViewModel> Mouse_LeftClick = delegate { };

        //MouseMove時にビットマップを探索するための、Xrayセンサー幅と同じ正方形のブロックのサイズ
        const int mapBlockSize = 100;
        /// <summary>
        /// Maps a (blockX, blockY) tuple of 100-unit blocks to every region whose outline rectangle
        /// touches that block. Each list runs from smallest to largest area.
        /// </summary>
        private Dictionary<Tuple<int, int>, List<RegionViewModel>> regionsMap = null;
        /// <summary>
        /// Regions sorted by descending area of their current outline's minimum rectangle. Both the
        /// drawing order and the map order depend on it.
        /// </summary>
        private List<RegionViewModel> sortedAreaRegion = null;

        /// <summary>
        /// Binds mainPanel to the control itself, leaving the control's own DataContext to be
        /// inherited from its parent.
        /// </summary>
        public RegionViewControlV1()
        {
            InitializeComponent();
            mainPanel.DataContext = this;
        }

        /// <summary>
        /// Clears hover state and caches first, so no region from the previous set stays
        /// highlighted or listed.
        /// </summary>
        private void InitializeRegion()
        {
            cashViewRegions.Clear();
            ViewDetailsRegions.Clear();
            OnMouseRegion = null;

            if (Regions == null)
            {
                sortedAreaRegion = null;
            }
            else
            {
                //面積降順に並び替えたOutlineリスト
                var areaOrderedRegions = Regions.OrderByDescending(region => region.SourceObject.ObjectOutline[region.ZIndex - 1].MinRectangleArea);
                sortedAreaRegion = areaOrderedRegions.ToList();
            }

            // The lookup map is built on a separate thread while this thread draws the bitmap.
            // Join ensures regionsMap has been assigned before the method returns.
            var cmMap = new Thread(new ParameterizedThreadStart((obj) =>
            {
                var array = obj as object[];
                CreateRegionsMap(array[0] as List<RegionViewModel>, (int)array[1], (int)array[2]);
            }));
            // Width and Height are the control's layout sizes truncated to int, and the map covers
            // only that area.
            cmMap.Start(new object[] { sortedAreaRegion, (int)Width, (int)Height });

            CreateRegionsBitmap();
            UpdateDetailsRegions();

            cmMap.Join();
        }
        private void CreateRegionsBitmap()
        {
            // Without regions there is nothing to draw, so the bound bitmap is cleared.
            if (Regions == null) { RegionsBitmap = null; return; }

            double dpiX = 96;
            double dpiY = 96;
            // Uses the window's DPI when the control is attached to an HwndSource, and 96
            // otherwise.
            HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
            if (src != null)
            {
                System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(src.Handle);
                dpiX = g.DpiX;
                dpiY = g.DpiY;
                g.Dispose();
            }

            // The bitmap size is the control size divided by the binning, e.g. 1000x800 at binning
            // 4 gives 250x200 pixels.
            WriteableBitmap bitmap = new WriteableBitmap((int)(Width / regionBitmapBinning), (int)(Height / regionBitmapBinning), dpiX, dpiY, PixelFormats.Bgra32, null);

            RegionsBitmap = bitmap;
            UpdateRegionsBitmap(bitmap);
        }

        /// <summary>
        /// Packs a color into an int whose little-endian bytes are B, G, R, A, matching
        /// PixelFormats.Bgra32. Alpha is scaled by opacity and truncated, e.g. opaque red at
        /// opacity 0.5 gives alpha 127 and the value 0x7FFF0000.
        /// </summary>
        private int ColorToBgra32Int(Color color, double opacity)
        {
            int r = color.R << 16;
            int g = color.G << 8;
            int b = color.B;
            int a = ((int)(color.A * opacity)) << 24;

            return r + g + b + a;
        }

        /// <summary>
        /// Parameterless form assigned to RegionsViewModel.UpdateRegionView; it repaints the
        /// current bitmap in place.
        /// </summary>
        private void UpdateRegionsBitmap()
        {
            UpdateRegionsBitmap(regionsBitmap);
        }
        /// <summary>
        /// Repaints every pixel: it clears to transparent, then draws regions in sortedAreaRegion
        /// order, largest first, so smaller regions land on top of larger ones. Coordinates are
        /// divided by regionBitmapBinning and every write is clipped to the bitmap, so rectangles
        /// partly outside the control are cut rather than skipped.
        /// </summary>
        private unsafe void UpdateRegionsBitmap(WriteableBitmap bitmap)
        {
            if (bitmap == null) { return; }

            bitmap.Lock();
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            var len = width * height;
            var pixels = (int*)bitmap.BackBuffer.ToPointer();

            var transparent = ColorToBgra32Int(Colors.Transparent, 1.0);
            for (int i = 0; i < len; i++)
            {
                pixels[i] = transparent;
            }

            foreach (RegionViewModel region in sortedAreaRegion)
            {
                var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];

                if (region.Visibility != Visibility.Visible) continue;
                // Skips regions smaller than one bitmap pixel at the current binning, e.g. an area
                // of 10 at binning 4 gives 10/16.
                if (outline.Area / (regionBitmapBinning * regionBitmapBinning) < 1) continue;

                // StrokeThickness reads 2 for filled regions, so filled regions always get a
                // border. Unfilled ones need a stored thickness of at least 2.
                if (region.StrokeThickness > 1)
                {
                    var strokeColor = ColorToBgra32Int((region.OutlineBrush as SolidColorBrush).Color, region.Opacity);
                    // The border straddles the region edge, with thickness/2 pixels outside and
                    // the rest inside. Example: CanvasLeft 200, Width 50, binning 2 and thickness
                    // 4 give StartX 98 and EndX 126, and the left band covers x 98 to 101.
                    var padding = (region.StrokeThickness > 0 ? region.StrokeThickness / 2 : 0);
                    var StartX = (int)(region.CanvasLeft / regionBitmapBinning) - padding;
                    var StartY = (int)(region.CanvasTop / regionBitmapBinning) - padding;
                    var EndX = (int)(region.CanvasLeft / regionBitmapBinning) + (int)(region.Width / regionBitmapBinning) + padding - 1;
                    var EndY = (int)(region.CanvasTop / regionBitmapBinning) + (int)(region.Height / regionBitmapBinning) + padding - 1;

                    //Line-Top
                    for (int y = StartY; y <= StartY + region.StrokeThickness - 1; y++)
                    {
                        #region BoundaryCheck
                        if (y < 0 || y >= height) continue;
                        #endregion

                        var position = y * width;
                        for (int x = StartX; x <= EndX; x++)
                        {
                            #region BoundaryCheck
                            if (x < 0 || x >= width) continue;
                            #endregion

                            *(pixels + position + x) = strokeColor;
                        }
                    }

                    //Line-Bottom
                    for (int y = EndY - region.StrokeThickness + 1; y <= EndY; y++)
                    {
                        #region BoundaryCheck
                        if (y < 0 || y >= height) continue;
                        #endregion

                        var position = y * width;
                        for (int x = StartX; x <= EndX; x++)
                        {
                            #region BoundaryCheck
                            if (x < 0 || x >= width) continue;
                            #endregion

                            *(pixels + position + x) = strokeColor;
                        }
                    }

                    //Line-Left
                    var sx = StartX + region.StrokeThickness - 1;
                    // The left and right bands span the full height, so corner pixels are written
                    // by both a horizontal and a vertical band with the same color.
                    for (int y = StartY; y <= EndY; y++)
                    {
                        #region BoundaryCheck
                        if (y < 0 || y >= height) continue;
                        #endregion

                        var position = y * width;
                        for (int x = StartX; x <= sx; x++)
                        {
                            #region BoundaryCheck
                            if (x < 0 || x >= width) continue;
                            #endregion

                            *(pixels + position + x) = strokeColor;
                        }
                    }

                    //Line-Right
                    var ex = EndX - region.StrokeThickness + 1;
                    for (int y = StartY; y <= EndY; y++)
                    {
                        #region BoundaryCheck
                        if (y < 0 || y >= height) continue;
                        #endregion

                        var position = y * width;
                        for (int x = ex; x <= EndX; x++)
                        {
                            #region BoundaryCheck
                            if (x < 0 || x >= width) continue;
                            #endregion

                            *(pixels + position + x) = strokeColor;
                        }
                    }
                }

                if (region.IsFill)
                {
                    // The fill starts just inside the border because (thickness+1)/2 rounds up.
                    // With thickness 4 and StartX 98 as above, the border ends at 101 and the fill
                    // starts at 102; with thickness 3 the border covers 99 to 101 and the fill
                    // also starts at 102.
                    var padding = region.StrokeThickness > 0 ? (region.StrokeThickness + 1) / 2 : 0;
                    var StartX = (int)(region.CanvasLeft / regionBitmapBinning) + padding;
                    var StartY = (int)(region.CanvasTop / regionBitmapBinning) + padding;
                    var EndX = (int)(region.CanvasLeft / regionBitmapBinning) + (int)(region.Width / regionBitmapBinning) - padding - 1;
                    var EndY = (int)(region.CanvasTop / regionBitmapBinning) + (int)(region.Height / regionBitmapBinning) - padding - 1;

                    // IsFill is true here, so FillBrush returns OutlineBrush, and fill and border
                    // share one color and opacity.
                    var fillColor = ColorToBgra32Int((region.FillBrush as SolidColorBrush).Color, region.Opacity);
                    for (int y = StartY; y <= EndY; y++)
                    {
                        #region BoundaryCheck
                        if (y < 0 || y >= height) continue;
                        #endregion

                        var position = y * width;
                        for (int x = StartX; x <= EndX; x++)
                        {
                            #region BoundaryCheck
                            if (x < 0 || x >= width) continue;
                            #endregion

                            *(pixels + position + x) = fillColor;
                        }
                    }
                }
            }

            // The whole bitmap is marked dirty before Unlock so WPF re-renders everything written
            // to the back buffer.
            bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            bitmap.Unlock();
        }

        /// <summary>
        /// 画面内の領域の四角領域をブロックに分けて、ブロックと四角領域リストの辞書型を作成
        /// </summary>
        private void CreateRegionsMap(List<RegionViewModel> regions, int width, int height)
        {
            // A null list, which happens when Regions is null, clears the map.
            if (regions == null) { regionsMap = null; return; }

            var regionMap = new Dictionary<Tuple<int, int>, List<RegionViewModel>>();
            // Block counts round up: a width of 250 gives 3 columns, the last covering 200 to 299.
            var blockSizeWidth = width / mapBlockSize;
            if (width % mapBlockSize != 0) blockSizeWidth++;
            var blockSizeHeight = height / mapBlockSize;
            if (height % mapBlockSize != 0) blockSizeHeight++;

            for (int i = 0; i < blockSizeHeight; i++)
            {
                for (int j = 0; j < blockSizeWidth; j++)
                {
                    // Every block gets a list, even an empty one, so any point inside the control
                    // area finds a key.
                    regionMap.Add(new Tuple<int, int>(j, i), new List<RegionViewModel>());
                }
            }

            // Walks the list backwards, from smallest area to largest, so each block's list is in
            // ascending area order and GetHitRectangleRegion can stop at its first match.
            for (int c = regions.Count - 1; c > -1; c--)
            {
                RegionViewModel region = regions[c];
                Outline outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];
                var StartX = outline.LocationBaseX;
                var StartY = outline.LocationBaseY;
                var EndX = StartX + outline.Width - 1;
                var EndY = StartY + outline.Height - 1;

                // A region is added to every block from the one holding its top-left corner to the
                // one holding its bottom-right corner; e.g. X from 150 to 249 spans blocks 1 and
                // 2.
                var fromX = StartX / mapBlockSize;
                var fromY = StartY / mapBlockSize;
                var endX = EndX / mapBlockSize;
                var endY = EndY / mapBlockSize;

                for (int j = fromY; j <= endY; j++)
                {
                    for (int i = fromX; i <= endX; i++)
                    {
                        regionMap[new Tuple<int, int>(i, j)].Add(region);
                    }
                }
            }

            regionsMap = regionMap;
        }
        /// <summary>
        /// マウスの座標を含んでいる四角領域を返す
        /// </summary>
        private RegionViewModel GetHitRectangleRegion(int x, int y)
        {
            // Only the block under the pointer is searched: a pointer at (250, 130) checks block
            // (2, 1). Positions outside the mapped area return null.
            var blockX = x / mapBlockSize;
            var blockY = y / mapBlockSize;
            RegionViewModel region = null;

            var isVisibility = RegionRectVisibility == Visibility.Visible;

            var tuple = new Tuple<int, int>(blockX, blockY);
            if (!regionsMap.ContainsKey(tuple)) return null;
            foreach (RegionViewModel r in regionsMap[tuple])
            {
                if (r.Visibility != Visibility.Visible) continue;

                Outline outline = r.SourceObject.ObjectOutline[r.ZIndex - 1];
                var StartX = outline.LocationBaseX;
                var StartY = outline.LocationBaseY;
                var EndX = StartX + outline.Width - 1;
                var EndY = StartY + outline.Height - 1;

                // With rectangles hidden, only IsDetails regions can be hit.
                if (!isVisibility && !r.IsDetails) continue;

                if (StartX <= x && x <= EndX && StartY <= y && y <= EndY)//当たり判定が一番狭いのでここでbreak
                {
                    region = r;
                    break;
                }
            }

            return region;
        }

        /// <summary>
        /// Mirrors ViewDetailsRegions as a set for fast membership tests.
        /// </summary>
        private HashSet<RegionViewModel> cashViewRegions = new HashSet<RegionViewModel>();
        /// <summary>
        /// Syncs ViewDetailsRegions with the regions whose IsDetails is true without clearing it.
        /// Regions that lost the flag are removed, regions already shown stay in place, and only
        /// new ones are appended, so bound items for unchanged regions are kept.
        /// </summary>
        private void UpdateDetailsRegions()
        {
            if (sortedAreaRegion == null) return;

            HashSet<RegionViewModel> viewRegions = new HashSet<RegionViewModel>();
            foreach (RegionViewModel vm in sortedAreaRegion)
            {
                if (!vm.IsDetails) continue;
                viewRegions.Add(vm);
            }

            // Copies the set to an array because cashViewRegions is changed inside the loop.
            var cachedArray = cashViewRegions.ToArray();
            foreach (RegionViewModel vm in cachedArray)
            {
                if (!viewRegions.Contains(vm))
                {
                    cashViewRegions.Remove(vm);
                    viewDetailsRegions.Remove(vm);
                }
                else
                {
                    // Dropping regions that are already shown leaves viewRegions holding only the
                    // ones still to add.
                    viewRegions.Remove(vm);
                }
            }

            //残ったリージョンは表示中のリストに追加
            foreach (RegionViewModel vm in viewRegions)
            {
                cashViewRegions.Add(vm);
                viewDetailsRegions.Add(vm);
            }
        }


        private void SetBitmapBinningSize()
        {
            // The effective scale x is ViewScale / BinningSize, since 2 raised to minus
            // log2(BinningSize) is 1/BinningSize. Above 1 the bitmap stays at full resolution;
            // otherwise n halves while 2x is below n, and stops at 1/16.
            var x = Math.Pow(2, -Math.Log(BinningSize, 2)) * ViewScale;
            if (x > 1) { RegionBitmapBinning = 1; return; }

            // Example: ViewScale 0.2 and BinningSize 1 give x 0.2. n goes 1, 0.5, 0.25 and stops
            // because 0.4 is not below 0.25, so the binning is 4. An x of 0.5 up to 1 gives 1.
            double n = 1;
            while (x * 2 < n && n > 0.0625)
            {
                n = n * 0.5;
            }

            int b = (int)(1 / n);
            RegionBitmapBinning = (b > 16 ? 16 : b);
        }

        /// <summary>
        /// When called from a background thread, the event is raised through the application
        /// dispatcher with BeginInvoke, so handlers run on the UI thread after this method has
        /// returned.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (System.Windows.Application.Current != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                Action action = () => { PropertyChanged(this, new PropertyChangedEventArgs(name)); };
                System.Windows.Application.Current.Dispatcher.BeginInvoke(action, null);
            }
            else
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Setting Regions to null runs OnRegionsChanged, which detaches the view model callbacks
        /// and clears the hover region and detail list. Runs on the dispatcher when called from a
        /// background thread, and exceptions from the teardown are swallowed.
        /// </summary>
        public void Dispose()
        {
            var run = new Action(() =>
            {
                try
                {
                    mainPanel.DataContext = null;
                    DataContext = null;
                    Regions = null;
                }
                catch { }
                GC.SuppressFinalize(this);
            });

            if (System.Windows.Application.Current != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(run, null);
            }
            else
            {
                run();
            }
        }
        /// <summary>
        /// Leaving the control restores the hovered region's saved highlight state.
        /// </summary>
        private void UserControl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            OnMouseRegion = null;
        }
        /// <summary>
        /// The pointer position relative to the sender is compared directly with outline
        /// coordinates, not with binned bitmap pixels.
        /// </summary>
        private void Canvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Regions == null) return;

            var ctrl = sender as IInputElement;
            var pos = e.GetPosition(ctrl);
            RegionViewModel region = GetHitRectangleRegion((int)pos.X, (int)pos.Y);
            OnMouseRegion = region;
        }
        /// <summary>
        /// Fires Selected_Region only when a region is under the pointer.
        /// </summary>
        private void Region_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (OnMouseRegion != null)
                Selected_Region(OnMouseRegion);
        }
        /// <summary>
        /// Fires on every left-button release, passing null when no region is hovered.
        /// </summary>
        private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Mouse_LeftClick(sender, OnMouseRegion);
        }
    }

    /// <summary>
    /// A plain list of region view models plus two callbacks that a RegionViewControlV1 fills in.
    /// </summary>
    public class RegionsViewModel : List<RegionViewModel>
    {
        /// <summary>
        /// objectNameとobjectIDと一致するオブジェクトのRegionViewModelを返す
        /// </summary>
        public HashSet<RegionViewModel> GetRegionViewModels(string objectName, long objectID)
        {
            HashSet<RegionViewModel> regionSet = new HashSet<RegionViewModel>();
            if (Count == 0) { return regionSet; }

            // Two matching rules apply. A region with a link tree matches when its TreeName equals
            // objectName and LinkedID holds the ID, and scanning continues. Otherwise a region
            // matches when its parent's ObjectName and its own Label equal the arguments, and
            // scanning stops at the first such match.
            foreach (RegionViewModel regionVM in this)
            {
                // Regions whose link tree has objectName as a key are skipped entirely.
                if (regionVM.LinkTreeSource != null && regionVM.LinkTreeSource.LinkNameToDetectNameDic.ContainsKey(objectName))
                {
                    continue;
                }

                //IFImageProcessingSensorで検出されたもの
                if (regionVM.LinkTreeSource != null && regionVM.TreeName == objectName && regionVM.LinkedID.Contains((int)objectID))
                {
                    regionSet.Add(regionVM);
                }
                else if (regionVM.ParentSource.ObjectName == objectName && (long)regionVM.SourceObject.Label == objectID)
                {
                    regionSet.Add(regionVM);
                    break;
                }
            }

            return regionSet;
        }

        /// <summary>
        /// Default no-op actions, so they can be invoked before any control attaches. An attached
        /// control replaces them, and detaching sets them to null.
        /// </summary>
        public Action UpdateRegionView = () => { };
        public Action UpdateDetailsRegions = () => { };
    }

    /// <summary>
    /// Wraps one YRegion. The geometry properties read the outline at index ZIndex - 1, so ZIndex
    /// is 1-based and must be in range before they are read.
    /// </summary>
    public class RegionViewModel : ViewModelBase
    {
        /// <summary>
        /// Thickness reported for every filled region, whatever value was stored.
        /// </summary>
        public const int Min_Stroke_Thickness = 2;
        private YRegion sourceObject = null;
        public YRegion SourceObject
        {
            get { return sourceObject; }
            set { sourceObject = value; }
        }
        public YRegions parentSource = null;
        public YRegions ParentSource
        {
            get { return parentSource; }
            set { parentSource = value; }
        }
        public LinkTrees linkTreeSource = null;
        public LinkTrees LinkTreeSource
        {
            get { return linkTreeSource; }
            set { linkTreeSource = value; }
        }
        public string treeName = null;
        public string TreeName
        {
            get { return treeName; }
            set { treeName = value; }
        }
        public HashSet<int> linkedID = new HashSet<int>();
        public HashSet<int> LinkedID
        {
            get { return linkedID; }
            set { linkedID = value; }
        }
        /// <summary>
        /// Changing the index changes every outline-derived property, so all of them are
        /// re-announced.
        /// </summary>
        private int zIndex = 0;
        public int ZIndex
        {
            get { return zIndex; }
            set
            {
                zIndex = value;
                RaisePropertyChanged("CanvasLeft");
                RaisePropertyChanged("CanvasTop");
                RaisePropertyChanged("Width");
                RaisePropertyChanged("Height");
                RaisePropertyChanged("MinRect");
                RaisePropertyChanged("Outline");
            }
        }

        /// <summary>
        /// Computed on first read and cached, with double.MaxValue marking "not computed". Only
        /// outlines with a non-negative X count, e.g. X values -5, 40 and 12 give 12.
        /// </summary>
        private double minCanvasLeft = double.MaxValue;
        public double MinCanvasLeft
        {
            get
            {
                if (minCanvasLeft == double.MaxValue)
                {
                    foreach (Outline outline in SourceObject.ObjectOutline)
                    {
                        if (minCanvasLeft > outline.LocationBaseX && outline.LocationBaseX >= 0)
                        {
                            minCanvasLeft = outline.LocationBaseX;
                        }
                    }
                }
                return minCanvasLeft;
            }
        }
        private double minCanvasTop = double.MaxValue;
        public double MinCanvasTop
        {
            get
            {
                if (minCanvasTop == double.MaxValue)
                {
                    foreach (Outline outline in SourceObject.ObjectOutline)
                    {
                        if (minCanvasTop > outline.LocationBaseY && outline.LocationBaseY >= 0)
                        {
                            minCanvasTop = outline.LocationBaseY;
                        }
                    }
                }
                return minCanvasTop;
            }
        }
        /// <summary>
        /// Largest width over all outlines, cached on first read with double.MinValue as the
        /// marker.
        /// </summary>
        private double maxWidth = double.MinValue;
        public double MaxWidth
        {
            get
            {
                if (maxWidth == double.MinValue)
                {
                    foreach (Outline outline in SourceObject.ObjectOutline)
                    {
                        if (maxWidth < outline.Width)
                        {
                            maxWidth = outline.Width;
                        }
                    }
                }
                return maxWidth;
            }
        }
        private double maxHeight = double.MinValue;
        public double MaxHeight
        {
            get
            {
                if (maxHeight == double.MinValue)
                {
                    foreach (Outline outline in SourceObject.ObjectOutline)
                    {
                        if (maxHeight < outline.Height)
                        {
                            maxHeight = outline.Height;
                        }
                    }
                }
                return maxHeight;
            }
        }
        /// <summary>
        /// Canvas横におく時の座標に利用
        /// </summary>
        public double CanvasLeft
        {
            get { return SourceObject.ObjectOutline[zIndex - 1].LocationBaseX; }
        }
        /// <summary>
        /// Canvas横におく時の座標に利用
        /// </summary>
        public double CanvasTop
        {
            get { return SourceObject.ObjectOutline[zIndex - 1].LocationBaseY; }
        }
        ///<summary> 幅 </summary>
        public double Width
        {
            get { return SourceObject.ObjectOutline[zIndex - 1].Width; }
        }
        ///<summary> 高さ </summary>
        public double Height
        {
            get { return SourceObject.ObjectOutline[zIndex - 1].Height; }
        }

        public System.Windows.Media.Geometry Outline
        {
            get { return SourceObject.ObjectOutline[zIndex - 1].ObjectOutline; }
        }
        public System.Windows.Media.Geometry MinRect
        {
            get { return SourceObject.ObjectOutline[zIndex - 1].MinRect; }
        }

        //DataBind用
        private Brush outlineBrush = null;
        /// <summary>
        /// FillBrush derives from this brush, so both are announced.
        /// </summary>
        public Brush OutlineBrush
        {
            get { return outlineBrush; }
            set
            {
                outlineBrush = value;
                RaisePropertyChanged("OutlineBrush");
                RaisePropertyChanged("FillBrush");
            }
        }

        private bool isFill = true;
        public bool IsFill
        {
            get { return isFill; }
            set
            {
                isFill = value;
                RaisePropertyChanged("IsFill");
                RaisePropertyChanged("FillBrush");
            }
        }

        private double opacity = 1;
        public double Opacity
        {
            get { return opacity; }
            set
            {
                opacity = value;
                RaisePropertyChanged("Opacity");
            }
        }

        /// <summary>
        /// Filled regions use the outline brush for the fill; unfilled ones get a transparent fill.
        /// </summary>
        public Brush FillBrush
        {
            get { return isFill ? OutlineBrush : Brushes.Transparent; }
        }
        private Visibility visibility;
        public Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                RaisePropertyChanged("Visibility");
            }
        }

        /// <summary>
        /// The getter returns Min_Stroke_Thickness whenever IsFill is true, ignoring the stored
        /// value. Changing IsFill does not announce StrokeThickness.
        /// </summary>
        private int strokeThickness;
        public int StrokeThickness
        {
            get { return isFill ? Min_Stroke_Thickness : strokeThickness; }
            set
            {
                strokeThickness = value;
                RaisePropertyChanged("StrokeThickness");
            }
        }

        /// <summary>
        /// Also driven by the control's hover logic, which saves and restores the previous value.
        /// </summary>
        private bool isHighlight;
        public bool IsHighlight
        {
            get { return isHighlight; }
            set
            {
                isHighlight = value;
                RaisePropertyChanged("IsHighlight");
            }
        }

        /// <summary>
        /// Read by UpdateDetailsRegions and by hit testing. Changing it does not update the
        /// control's detail list until UpdateDetailsRegions runs.
        /// </summary>
        private bool isDetails;
        public bool IsDetails
        {
            get { return isDetails; }
            set
            {
                isDetails = value;
                RaisePropertyChanged("IsDetails");
            }
        }
    }
}
