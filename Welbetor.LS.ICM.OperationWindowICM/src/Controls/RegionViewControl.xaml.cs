/*
 * Displays a collection of regions as two bitmaps drawn directly in their back buffers, plus a
 * list of regions whose text is shown. The first bitmap is a BGRA image of every visible region;
 * the second is a 2-bit indexed overlay that highlights the region under the mouse. Assigning
 * Regions runs InitializeRegion, which sorts the regions by bounding area, builds a block grid for
 * hit testing on a separate thread, and redraws both bitmaps at a resolution divided by
 * RegionBitmapBinning, a power of two derived from ViewScale and BinningSize. Drawing groups
 * regions into a pyramid of ever larger blocks, so the block lists of one level can be written in
 * parallel. Mouse moves hit-test through the grid and swap the highlight by erasing the old
 * region's rectangle and drawing the new one, while mouse releases raise the selection and click
 * events.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

using Drawing = System.Drawing;
using System.Windows.Forms.Integration;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Interaction logic for RegionViewControl.xaml
    /// </summary>
#pragma warning disable 0067 // UF_DelegateEventIsAlwaysNull event
    public partial class RegionViewControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Both events start with an empty handler, so the mouse handlers can invoke them without a
        /// null check; Selected_Region only ever receives a non-null region.
        /// </summary>
        public event System.Action<RegionViewModel> Selected_Region = (region) => { };
        /// <summary>
        /// Receives the raw canvas sender and whatever region is under the pointer, which may be
        /// null.
        /// </summary>
        public event System.Action<object, RegionViewModel> Mouse_LeftClick = (sender, region) => { };

        /// <summary>
        /// Also pre-filled with an empty handler, so every raise in this class calls it directly;
        /// the attribute targets the generated backing field.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        /// <summary>
        /// Setting Regions runs OnRegionsChanged, which rewires the view model's redraw callback
        /// and rebuilds every derived structure through InitializeRegion.
        /// </summary>
        public static readonly DependencyProperty RegionsProperty = DependencyProperty.Register("Regions", typeof(RegionsViewModel), typeof(RegionViewControl), new PropertyMetadata(OnRegionsChanged));

        /// <summary>
        /// ViewScale and BinningSize (default 1) both feed SetBitmapBinningSize, which turns their
        /// ratio into the bitmap binning factor; both bind two-way by default.
        /// </summary>
        public static readonly DependencyProperty ViewScaleProperty = DependencyProperty.Register("ViewScale", typeof(double), typeof(RegionViewControl), new FrameworkPropertyMetadata(1.0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewScaleChanged));
        public static readonly DependencyProperty BinningSizeProperty = DependencyProperty.Register("BinningSize", typeof(int), typeof(RegionViewControl), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBinningSizeChanged));

        /// <summary>
        /// ShowViewText and MaxViewTextCount (default 300) both refill ViewTextRegions through
        /// AddShowTextItem, while ShowHighlightViewText only toggles the visibility of
        /// OnMouseRegion.
        /// </summary>
        public static readonly DependencyProperty ShowViewTextProperty = DependencyProperty.Register("ShowViewText", typeof(bool), typeof(RegionViewControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnShowViewTextChanged));
        public static readonly DependencyProperty ShowHighlightViewTextProperty = DependencyProperty.Register("ShowHighlightViewText", typeof(bool), typeof(RegionViewControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnShowHighlightViewTextChanged));
        public static readonly DependencyProperty MaxViewTextCountProperty = DependencyProperty.Register("MaxViewTextCount", typeof(int), typeof(RegionViewControl), new FrameworkPropertyMetadata(300, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnMaxViewTextCountChanged));

        /// <summary>
        /// Masks used by ResetHighlightRectangle on the first byte of a row span in the 2-bit
        /// highlight bitmap; the key is how many pixels at the end of that byte must be cleared,
        /// and the mask keeps the pixels in front of them.
        /// </summary>
        static Dictionary<int, byte> preResetFlagDic = new Dictionary<int, byte>()
        {
            { 1, 0b1111_1100 },
            { 2, 0b1111_0000 },
            { 3, 0b1100_0000 },
        };

        /// <summary>
        /// Masks for the last byte of a row span; the key is how many pixels at the start of that
        /// byte must be cleared, and the mask keeps the pixels after them.
        /// </summary>
        static Dictionary<int, byte> sufixResetFlagDic = new Dictionary<int, byte>()
        {
            { 1, 0b0011_1111 },
            { 2, 0b0000_1111 },
            { 3, 0b0000_0011 },
        };

        /// <summary>
        /// Hit-test grid built by CreateRegionsMap on a worker thread; keys are (column, row) of
        /// mapBlockSize-pixel blocks, and each list holds every region whose bounding box touches
        /// that block.
        /// </summary>
        Dictionary<Tuple<int, int>, List<RegionViewModel>> regionsMap = null;

        /// <summary>
        /// Regions ordered by the MinRectangleArea of their current outline, largest first, or null
        /// while Regions is null; both the draw pyramid and the hit map walk it from the end.
        /// </summary>
        List<RegionViewModel> sortedAreaRegion = null;

        WriteableBitmap regionsBitmap;  // Region描画用Bitmap
        WriteableBitmap highlightBitmap;    //ハイライト描画用Bitmap
        /// <summary>
        /// Regions whose outline area divided by the square of the binning factor falls below this
        /// value are skipped when drawing and when highlighting.
        /// </summary>
        double MinViewScaledArea = 0.1;

        /// <summary>
        /// Side length, in control pixels, of one hit-map block.
        /// </summary>
        int mapBlockSize = 100;

        /// <summary>
        /// Highlight overlay state; its Source is the region under the mouse and is changed through
        /// OnMouseRegionSource so that the highlight bitmap is redrawn.
        /// </summary>
        HighlightRegionViewModel onMouseRegion = new HighlightRegionViewModel();
        /// <summary>
        /// Power-of-two divisor from control coordinates to bitmap pixels, from 1 to 16, chosen by
        /// SetBitmapBinningSize.
        /// </summary>
        int regionBitmapBinning = 1;
        BitmapScalingMode bitmapScalingMode = BitmapScalingMode.NearestNeighbor;

        // 表示文字オブジェクトリスト
        private ObservableCollection<RegionViewModel> viewTextRegions = new ObservableCollection<RegionViewModel>();

        public RegionViewControl()
        {
            InitializeComponent();
            // Bindings inside mainPanel resolve against this control, while the control's own
            // DataContext stays inherited, so outside bindings to Regions and the other properties
            // still use the host's data.
            mainPanel.DataContext = this;
        }

        public RegionsViewModel Regions
        {
            get { return (RegionsViewModel)GetValue(RegionsProperty); }
            set { SetValue(RegionsProperty, value); }
        }

        private static void OnRegionsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControl).OnRegionsChanged(args);
        }

        /// <summary>
        /// Detaches the old view model first, so its UpdateRegionView no longer redraws this
        /// control, and then hooks up the new one. Writing Regions back with the same value does
        /// not raise a second change callback. InitializeRegion then rebuilds the sorting, hit map,
        /// bitmaps and text items for the new collection, or clears them for null.
        /// </summary>
        private void OnRegionsChanged(DependencyPropertyChangedEventArgs args)
        {
            // 変更前インスタンスのイベントを削除
            ResetRegionsViewModelEvent((RegionsViewModel)args.OldValue);

            // 新規イベント設定
            RegionsViewModel newInstance = (RegionsViewModel)args.NewValue;
            SetRegionsViewModelEvent(newInstance);

            Regions = newInstance;
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(Regions)));
            InitializeRegion();
        }

        private void SetRegionsViewModelEvent(RegionsViewModel vm)
        {
            if (vm == null)
                return;

            // The view model can call this to redraw the existing region bitmap in place; that
            // path reuses the current sortedAreaRegion and bitmap size and does not rebuild the
            // hit map.
            vm.UpdateRegionView = this.UpdateRegionsBitmap;
        }

        private void ResetRegionsViewModelEvent(RegionsViewModel vm)
        {
            if (vm == null)
                return;

            vm.UpdateRegionView = null;
        }

        public double ViewScale
        {
            get { return (double)GetValue(ViewScaleProperty); }
            set { SetValue(ViewScaleProperty, value); }
        }

        private static void OnViewScaleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControl).OnViewScaleChanged(args);
        }

        private void OnViewScaleChanged(DependencyPropertyChangedEventArgs args)
        {
            ViewScale = (double)args.NewValue;
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(ViewScale)));
            // SetBitmapBinningSize may change RegionBitmapBinning, whose setter recreates both
            // bitmaps at the new resolution.
            SetBitmapBinningSize();
        }

        public int BinningSize
        {
            get { return (int)GetValue(BinningSizeProperty); }
            set { SetValue(BinningSizeProperty, value); }
        }

        private static void OnBinningSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControl).OnBinningSizeChanged(args);
        }

        private void OnBinningSizeChanged(DependencyPropertyChangedEventArgs args)
        {
            BinningSize = (int)args.NewValue;
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(BinningSize)));
            SetBitmapBinningSize();
        }

        public bool ShowViewText
        {
            get { return (bool)GetValue(ShowViewTextProperty); }
            set { SetValue(ShowViewTextProperty, value); }
        }

        private static void OnShowViewTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControl).OnShowViewTextChanged(args);
        }

        private void OnShowViewTextChanged(DependencyPropertyChangedEventArgs args)
        {
            ShowViewText = (bool)args.NewValue;
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(ShowViewText)));
            AddShowTextItem();
        }
        public bool ShowHighlightViewText
        {
            get { return (bool)GetValue(ShowHighlightViewTextProperty); }
            set { SetValue(ShowHighlightViewTextProperty, value); }
        }

        private static void OnShowHighlightViewTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControl).OnShowHighlightViewTextChanged(args);
        }

        private void OnShowHighlightViewTextChanged(DependencyPropertyChangedEventArgs args)
        {
            ShowHighlightViewText = (bool)args.NewValue;
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(ShowHighlightViewText)));
            // Only the overlay's Visibility changes; the contents of the highlight bitmap are left
            // as they are.
            OnMouseRegion.Visibility = ShowHighlightViewText ? Visibility.Visible : Visibility.Collapsed;
        }

        public int MaxViewTextCount
        {
            get { return (int)GetValue(MaxViewTextCountProperty); }
            set { SetValue(MaxViewTextCountProperty, value); }
        }

        private static void OnMaxViewTextCountChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as RegionViewControl).OnMaxViewTextCountChanged(args);
        }

        private void OnMaxViewTextCountChanged(DependencyPropertyChangedEventArgs args)
        {
            MaxViewTextCount = (int)args.NewValue;
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(MaxViewTextCount)));
            AddShowTextItem();
        }

        public HighlightRegionViewModel OnMouseRegion
        {
            get { return onMouseRegion; }
            set
            {
                onMouseRegion = value;
                OnPropertyChanged(nameof(OnMouseRegion));
            }
        }

        /// <summary>
        /// Setting this erases the previous region from the highlight bitmap and draws the new one
        /// before raising the change, and null only erases. Before any Regions exist the bitmap is
        /// null, and UpdateHighlightBitmap returns without drawing.
        /// </summary>
        public RegionViewModel OnMouseRegionSource
        {
            get { return onMouseRegion.Source; }
            set
            {
                var oldRegion = onMouseRegion.Source;
                onMouseRegion.Source = value;

                UpdateHighlightBitmap(highlightBitmap, oldRegion, onMouseRegion.Source);

                OnPropertyChanged(nameof(OnMouseRegionSource));
            }
        }

        public WriteableBitmap RegionsBitmap
        {
            get { return regionsBitmap; }
            set
            {
                regionsBitmap = value;
                OnPropertyChanged(nameof(RegionsBitmap));
            }
        }

        /// <summary>
        /// Changing the binning resizes and redraws both bitmaps; setting the same value does
        /// nothing.
        /// </summary>
        public int RegionBitmapBinning
        {
            get { return regionBitmapBinning; }
            set
            {
                if (regionBitmapBinning != value)
                {
                    regionBitmapBinning = value;
                    OnPropertyChanged(nameof(RegionBitmapBinning));
                    CreateRegionsBitmap();
                    // This overload passes no regions on to the update, so it only marks the
                    // highlight bitmap dirty and does not draw the current highlight.
                    CreateHighlightBitmap(null, OnMouseRegionSource);
                }
            }
        }

        public WriteableBitmap HighlightBitmap
        {
            get { return highlightBitmap; }
            set
            {
                highlightBitmap = value;
                OnPropertyChanged(nameof(HighlightBitmap));
            }
        }

        public BitmapScalingMode BitmapScalingMode
        {
            get { return bitmapScalingMode; }
            set
            {
                bitmapScalingMode = value;
                OnPropertyChanged(nameof(BitmapScalingMode));
            }
        }

        public ObservableCollection<RegionViewModel> ViewTextRegions
        {
            get
            {
                return viewTextRegions;
            }
        }

        /// <summary>
        /// Rebuilds everything derived from Regions in a fixed order. It clears the highlight and
        /// the text items, sorts, and starts the hit map on its own thread. It then runs the
        /// per-outline contour and image calls in parallel, draws both bitmaps, refills the text
        /// and waits for the map thread. The Join at the end means regionsMap is complete before
        /// this returns. The control's Width and Height are read as explicit sizes for both the hit
        /// map and the bitmaps.
        /// </summary>
        private void InitializeRegion()
        {
            // Clearing first erases the previous highlight while the old bitmap still exists.
            OnMouseRegionSource = null;

            // 表示文字オブジェクトをクリア
            viewTextRegions.Clear();

            if (Regions == null)
            {
                sortedAreaRegion = null;
            }
            else
            {
                // ZIndex selects the outline and is 1-based here, so ZIndex 0 would index
                // ObjectOutline at -1. Example: areas 50, 900 and 300 sort to 900, 300, 50.
                var desRegions = from region in Regions
                                 orderby region.SourceObject.ObjectOutline[region.ZIndex - 1].MinRectangleArea descending
                                 select region;
                sortedAreaRegion = desRegions.ToList();
            }

            // The list and the size travel as one boxed object array because Thread.Start takes a
            // single object argument; a null list makes CreateRegionsMap set regionsMap to null.
            var mapThread = new System.Threading.Thread(obj => {
                var objs = obj as object[];
                CreateRegionsMap(objs[0] as List<RegionViewModel>, (int)objs[1], (int)objs[2]);
            });
            mapThread.Start(new object[] { sortedAreaRegion, (int)this.Width, (int)this.Height });

            if (Regions != null)
            {
                if (sortedAreaRegion.Count > 0)
                {
                    // Partitioner.Create splits the index range into chunks, so each worker loops
                    // over a slice instead of getting one task per region. The return values are
                    // not used here; the same calls are made again when the bitmaps are written.
                    Parallel.ForEach(Partitioner.Create(0, sortedAreaRegion.Count), (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            var region = sortedAreaRegion[i];
                            var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];
                            outline.GetContourPoints(region.StrokeThickness);
                            outline.GetOutlineImage();
                        }
                    });
                }
            }

            // The bitmaps are drawn on the calling thread while the map thread may still be
            // running; both only read sortedAreaRegion.
            CreateRegionsBitmap();
            CreateHighlightBitmap(null, null);

            AddShowTextItem();

            mapThread.Join();
        } //InitializeRegion()

        /// <summary>
        /// Sizes the BGRA bitmap to the control size divided by the binning factor, reuses the
        /// current bitmap when that size is unchanged, and then redraws it fully. Example: a 1000
        /// by 600 control with binning 4 gives a 250 by 150 bitmap.
        /// </summary>
        private void CreateRegionsBitmap()
        {
            if (Regions == null)
            {
                this.RegionsBitmap = null;
                return;
            }

            GetBitmapDPI(out var dpiX, out var dpiY);

            int imageWidth = (int)(this.Width / regionBitmapBinning);
            int imageHeight = (int)(this.Height / regionBitmapBinning);

            //ビットマップを初期化
            if (this.RegionsBitmap == null ||
                imageWidth != this.RegionsBitmap.PixelWidth ||
                imageHeight != this.RegionsBitmap.PixelHeight)
            {
                var writeableBitmap = new WriteableBitmap(imageWidth, imageHeight, dpiX, dpiY, PixelFormats.Bgra32, null);
                this.RegionsBitmap = writeableBitmap;
            }

            UpdateRegionsBitmap(this.RegionsBitmap);
        }

        /// <summary>
        /// Packs a color into one int laid out as A, R, G, B from the high to the low byte, which
        /// on a little-endian machine is the B, G, R, A byte order of Bgra32. Opacity scales only
        /// alpha, and the color channels are not premultiplied. Example: Colors.Transparent (A 0,
        /// R, G and B 255) gives 0x00FFFFFF, and red at opacity 0.5 gives alpha 127, so 0x7FFF0000.
        /// </summary>
        private int ColorToBgra32Int(Color color, double opacity)
        {
            int red = color.R << 16;
            int green = color.G << 8;
            byte blue = color.B; // << 0
            // Alpha 255 shifted by 24 lands in the sign bit, yet the sum still has the intended
            // bit pattern because the four parts never overlap.
            int alpha = (int)(color.A * opacity) << 24;

            return red + green + blue + alpha;
        }

        private void UpdateRegionsBitmap()
        {
            UpdateRegionsBitmap(this.regionsBitmap);
        }

        /// <summary>
        /// Redraws the whole region bitmap in its back buffer: it clears to transparent, groups the
        /// regions into the block pyramid and draws step by step. Steps are drawn one after
        /// another, while the block lists inside a step are drawn in parallel. Filled regions paint
        /// every set pixel of their outline image, outlined regions paint their contour points, and
        /// regions with zero StrokeThickness paint nothing.
        /// </summary>
        unsafe private void UpdateRegionsBitmap(WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return;

            //ビットマップをロックし、更新時に表示されるのを防ぐ
            bitmap.Lock();
            int imageWidth = bitmap.PixelWidth;
            int imageHeight = bitmap.PixelHeight;
            // Counts 32-bit pixels; the loops below place rows imageWidth pixels apart rather than
            // using BackBufferStride.
            int bufferSize = imageWidth * imageHeight;

            //ビットマップの書き込みバッファを直接更新
            int* imagePointer = (int*)bitmap.BackBuffer.ToPointer(); // get image buffer pointer
            int transparentVal = ColorToBgra32Int(Colors.Transparent, 1.0);

            // 全体を透過値に初期化
            for (int i = 0; i < bufferSize; i++)
                imagePointer[i] = transparentVal;

            // 格納ピラミッドの作成
            var stepContainers = this.CreateWriteRegionsPyramid(sortedAreaRegion, (int)this.Width, (int)this.Height, 50);

            // The pyramid puts the step with the largest blocks first, so regions that needed
            // large blocks are drawn before those that fit small ones, and the smaller ones end up
            // on top where they overlap.
            foreach (var step in stepContainers)
            {
                if (step.Count == 0)
                    continue;

                Parallel.ForEach(Partitioner.Create(0, step.Count), (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // Within one block list regions keep the order in which the pyramid added
                        // them, smallest MinRectangleArea first, so a later, larger region
                        // overwrites the pixels of an earlier one.
                        foreach (var region in step[i])
                        {

                            //領域が塗りつぶし有りの場合は塗りつぶしで描く
                            if (region.IsFill)
                            {
                                WriteFillRegion(imagePointer, region, imageWidth, imageHeight);
                            }
                            else
                            {
                                //線の場合は輪郭点で枠線を描く
                                if (region.StrokeThickness > 0)
                                    WriteThickness(imagePointer, region, imageWidth, imageHeight, transparentVal);
                            }
                        }
                    }
                });
            }

            // Bitmapすべての更新を通知。
            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));

            //ビットマップのロックを解除
            bitmap.Unlock();
        }

        /// <summary>
        /// Maps each set bit of the outline's row-major image to the bitmap pixel ((LocationBaseX +
        /// column) / binning, (LocationBaseY + row) / binning). With binning 4, source pixels 8 to
        /// 11 of a row all land on bitmap column 2 and overwrite each other with the same color.
        /// Only the right and bottom edges are clipped. OutlineBrush has to be a SolidColorBrush,
        /// because for any other brush the as-cast gives null and reading Color throws.
        /// </summary>
        private unsafe void WriteFillRegion(int* imagePointer, RegionViewModel region, int width, int height)
        {
            int regionColor = ColorToBgra32Int((region.OutlineBrush as SolidColorBrush).Color, region.Opacity);
            var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];
            BitArray image = outline.GetOutlineImage();

            for (int i = 0; i < outline.Height; i++)
            {
                int baseIpos = i * outline.Width;

                int viewBaseIpos = (outline.LocationBaseY + i) / regionBitmapBinning;
                if (viewBaseIpos >= height)
                    continue;
                int viewBaseYpos = viewBaseIpos * width;

                for (int j = 0; j < outline.Width; j++)
                {
                    if (image[baseIpos + j])
                    {
                        int viewXpos = (j + outline.LocationBaseX) / regionBitmapBinning;

                        if (viewXpos < width)
                            imagePointer[viewBaseYpos + viewXpos] = regionColor;
                    }
                }
            }
        }

        /// <summary>
        /// Contour points are relative to the outline's location and are clipped on both sides of
        /// each axis; each point paints one bitmap pixel after binning.
        /// </summary>
        private unsafe void WriteThickness(int* imagePointer, RegionViewModel region, int width, int height, int transparentVal)
        {
            int regionColor = ColorToBgra32Int((region.OutlineBrush as SolidColorBrush).Color, region.Opacity);
            var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];
            var contourPoints = outline.GetContourPoints(region.StrokeThickness);
            foreach (var pos in contourPoints)
            {
                int viewXPos = (pos.X + outline.LocationBaseX) / regionBitmapBinning;
                int viewYPos = (outline.LocationBaseY + pos.Y) / regionBitmapBinning;

                if (viewXPos > -1 && viewXPos < width && viewYPos > -1 && viewYPos < height)
                {
                    int viewBaseYpos = viewYPos * width;
                    imagePointer[(viewBaseYpos + viewXPos)] = regionColor;
                }
            }
        }

        /// <summary>
        /// Groups visible, large-enough regions into square blocks, starting at startBlockSize and
        /// doubling the size each round. A region stays in the current round only if its box,
        /// widened by two pixels on the left and top, falls within one block; otherwise it is
        /// carried to the next round with blocks twice as large. Empty blocks are dropped, and each
        /// round's non-empty lists are inserted at the front, so the result lists the largest-block
        /// round first. Invisible or too-small regions are dropped rather than carried, and the
        /// loop ends when no region is carried over. A null list returns null.
        /// </summary>
        private List<List<List<RegionViewModel>>> CreateWriteRegionsPyramid(List<RegionViewModel> regions, int width, int height, int startBlockSize)
        {
            if (regions == null)
                return null;

            List<List<List<RegionViewModel>>> stepContainers = new List<List<List<RegionViewModel>>>();
            // ブロックサイズの初期値指定
            int blockSize = startBlockSize;
            List<RegionViewModel> remainigRegions = regions;
            while (remainigRegions.Count > 0)
            {
                // 描画ブロック格納ディクショナリの作成
                int bmpBlockSizeXCount = width / blockSize;
                // Columns and rows round up, so a partial block at the right or bottom edge still
                // gets an entry. Example: width 1030 with block size 50 gives 21 columns.
                if (width % blockSize != 0) bmpBlockSizeXCount++;
                int bmpBlockSizeYCount = height / blockSize;
                if (height % blockSize != 0) bmpBlockSizeYCount++;

                Dictionary<Tuple<int, int>, List<RegionViewModel>> bmpBlocks = new Dictionary<Tuple<int, int>, List<RegionViewModel>>();
                    for (int i = 0; i < bmpBlockSizeYCount; i++)
                    {
                        for (int j = 0; j < bmpBlockSizeXCount; j++)
                        {
                            bmpBlocks.Add(new Tuple<int, int>(j, i), new List<RegionViewModel>());
                        }
                    }

                List<RegionViewModel> newRemainRegions = new List<RegionViewModel>();

                //一枚絵イメージ作成。大きい図形からイメージを積み上げる。
                for (int i = remainigRegions.Count - 1; i > -1; i--)
                {
                    // Walking from the end of the area-sorted list, each block list receives its
                    // regions from the smallest to the largest MinRectangleArea.
                    RegionViewModel region = remainigRegions[i];
                    // Visibility and area are checked again in every round, and a region dropped
                    // here never reaches a later step.
                    if (region.Visibility == Visibility.Visible &&
                        (double)region.SourceObject.ObjectOutline[region.ZIndex - 1].Area / (regionBitmapBinning * regionBitmapBinning) >= MinViewScaledArea)
                    {
                        //評価対象のRegion矩形を取得
                        var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];

                        // Example: LocationBaseX 120 and Width 20 give left 118 and right 139, and
                        // with block size 50 both fall in column 2, so the region stays in this
                        // round. LocationBaseX 90 gives 88 and 109, which are columns 1 and 2, so
                        // the region moves up and fits column 0 only once the block size reaches
                        // 200.
                        int leftRegionPoint = outline.LocationBaseX - 2; //矩形左端座標（マージン２ピクセルつけておく）
                        int topRegionPoint = outline.LocationBaseY - 2; //矩形上端座標
                        int rightRegionPoint = leftRegionPoint + outline.Width - 1 + 2; //矩形右端座標
                        int bottomRegionPoint = topRegionPoint + outline.Height - 1 + 2; //矩形下端座標

                        //いずれかのブロックに内包できるかチェック
                        int minBlockX = leftRegionPoint / blockSize; //矩形左端が含まれるブロック
                        // Clamping to the grid keeps every key present in bmpBlocks, even for
                        // boxes that cross the control's edges.
                        if (minBlockX < 0) minBlockX = 0;
                        int minBlockY = topRegionPoint / blockSize; //矩形上端が含まれるブロック
                        if (minBlockY < 0) minBlockY = 0;
                        int maxBlockX = rightRegionPoint / blockSize; //矩形右端が含まれるブロック
                        if (maxBlockX >= bmpBlockSizeXCount) maxBlockX = bmpBlockSizeXCount - 1;
                        int maxBlockY = bottomRegionPoint / blockSize; //矩形下端が含まれるブロック
                        if (maxBlockY >= bmpBlockSizeYCount) maxBlockY = bmpBlockSizeYCount - 1;

                        if (minBlockX == maxBlockX && minBlockY == maxBlockY)
                        {
                            // 描画予約リストに格納して次領域をチェックする
                            bmpBlocks[new Tuple<int, int>(minBlockX, minBlockY)].Add(region);
                        }
                        else
                        {
                            //ブロックに内包できなかったRegion矩形は次の下層に上げる
                            newRemainRegions.Add(region);
                        }
                    }
                }

                var writeRegions = new List<List<RegionViewModel>>();
                foreach (var blockRegion in bmpBlocks.Values)
                {
                    if (blockRegion.Count > 0)
                        writeRegions.Add(blockRegion);
                }

                // ブロックリストを格納する
                if (writeRegions.Count > 0)
                    stepContainers.Insert(0, writeRegions);

                // 分割候補として残ったRegionを次処理する格納領域に保持
                remainigRegions = newRemainRegions;

                //ブロックの解像度を１段階下げる
                blockSize *= 2;

            }

            //２重化リスト格納領域を返却
            return stepContainers;
        }

        // WPFのアプリケーション本体と異なるDPI値で動作する可能性があるので、
        // 設定によりモニタのDPI値を取得し、描画レイヤに反映する
        private void GetBitmapDPI(out double dpiX, out double dpiY)
        {
            // 既定DPIは96dpi
            double DefaultDpi = 96;
            dpiX = DefaultDpi;
            dpiY = DefaultDpi;

            // Regions must be non-null here, and both callers return earlier when it is null. The
            // display DPI is used only when the control sits in an HwndSource, so a control that
            // has not been shown yet keeps 96.
            if (Regions.IsGetDPIFromDisplaySetting)
            {
                if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source)
                {
                    // GDI+ reports the DPI of the window's device context, and the Graphics object
                    // is disposed right after it is read. WPF's natural size for a bitmap is its
                    // pixel size times 96 divided by its DPI.
                    Drawing.Graphics g = Drawing.Graphics.FromHwnd(source.Handle);

                    dpiX = g.DpiX;
                    dpiY = g.DpiY;

                    g.Dispose();
                }
            }
        }


        /// <summary>
        /// Creates a 2-bit indexed overlay the same size as the region bitmap and reuses it when
        /// the size matches. In the palette, index 0 is transparent, 1 is solid yellow, 2 is yellow
        /// at alpha 60 and 3 is white. The final update passes no regions and only marks the whole
        /// bitmap dirty.
        /// </summary>
        private void CreateHighlightBitmap(RegionViewModel oldRegion, RegionViewModel newRegion)
        {
            if (Regions == null)
            {
                this.HighlightBitmap = null;
                return;
            }

            // WPFのアプリケーション本体と異なるDPI値で動作する可能性があるので、
            // 設定によりモニタのDPI値を取得し、描画レイヤに反映する
            GetBitmapDPI(out var dpiX, out var dpiY);

            int imageWidth = (int)(this.Width / regionBitmapBinning);
            int imageHeight = (int)(this.Height / regionBitmapBinning);

            // ビットマップを初期化
            if (this.HighlightBitmap == null ||
                imageWidth != this.HighlightBitmap.PixelWidth ||
                imageHeight != this.HighlightBitmap.PixelHeight)
            {
                Color paleHilightColor = new Color()
                {
                    A = 60,
                    R = Colors.Yellow.R,
                    G = Colors.Yellow.G,
                    B = Colors.Yellow.B,
                };
                // The palette order defines the 2-bit codes the writers use: 0b01 selects Yellow
                // and 0b10 selects the pale color.
                var palette = new BitmapPalette(new List<Color>()
                {
                    Colors.Transparent,
                    Colors.Yellow,
                    paleHilightColor,
                    Colors.White,
                });

                var writeableBitmap = new WriteableBitmap(imageWidth, imageHeight, dpiX, dpiY, PixelFormats.Indexed2, palette);
                this.HighlightBitmap = writeableBitmap;
            }

            UpdateHighlightBitmap(this.HighlightBitmap);
        }

        private void UpdateHighlightBitmap(WriteableBitmap bitmap)
        {
            UpdateHighlightBitmap(bitmap, null, null);
        }

        /// <summary>
        /// Erases the old region's box first and then draws the new region, so the new one wins
        /// where the two overlap. A filled region is painted with code 0b01 over its image. An
        /// outlined region gets its image in the pale code 0b10 and then its contour in 0b01 on
        /// top. Both regions pass the same minimum-area test that region drawing uses, so a region
        /// too small to be drawn is neither highlighted nor erased.
        /// </summary>
        unsafe private void UpdateHighlightBitmap(WriteableBitmap bitmap, RegionViewModel oldRegion, RegionViewModel newRegion)
        {
            if (bitmap == null)
                return;

            //ビットマップをロックし、更新時に表示されるのを防ぐ
            bitmap.Lock();
            int imageWidth = bitmap.PixelWidth;
            int imageHeight = bitmap.PixelHeight;

            //ビットマップの書き込みバッファを直接更新
            byte* imagePointer = (byte*)bitmap.BackBuffer.ToPointer(); // get image buffer pointer

            // 最後に対象領域枠をハイライトしたビットマップから対象エリアの書き出したビットを元に戻す。
            if (oldRegion != null && (double)oldRegion.SourceObject.ObjectOutline[oldRegion.ZIndex - 1].Area / (regionBitmapBinning * regionBitmapBinning) >= MinViewScaledArea)
            {
                ResetHighlightRectangle(imagePointer, oldRegion, imageWidth, imageHeight, bitmap.BackBufferStride);
            }

            // 対象領域枠のビットを設定。
            if (newRegion != null && (double)newRegion.SourceObject.ObjectOutline[newRegion.ZIndex - 1].Area / (regionBitmapBinning * regionBitmapBinning) >= MinViewScaledArea)
            {
                if (newRegion.IsFill)
                {
                    WriteHighlightImage(imagePointer, newRegion, imageWidth, imageHeight, bitmap.BackBufferStride, 0b01);
                }
                else
                {
                    //対象領域の画像をビット化
                    WriteHighlightImage(imagePointer, newRegion, imageWidth, imageHeight, bitmap.BackBufferStride, 0b10);

                    // 対象領域の周囲にデータが書く場合があるので範囲指定して書き込む。
                    WriteHighlightThickness(imagePointer, newRegion, imageWidth, imageHeight, bitmap.BackBufferStride);
                }
            }

            // Bitmapすべての更新を通知。
            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));

            //ビットマップのロックを解除
            bitmap.Unlock();
        }

        /// <summary>
        /// Writes one 2-bit code per bitmap pixel, four pixels per byte, with the leftmost pixel in
        /// the top two bits as Indexed2 stores them, and addresses rows by stride, the padded byte
        /// count of a row. Example: writeColor 0b10 at bitmap column 6 gives byte 1 and shift 2, so
        /// bits 0b0000_1000 are set under mask 0b0000_1100 and the other three pixels of that byte
        /// are left unchanged.
        /// </summary>
        private unsafe void WriteHighlightImage(byte* imagePointer, RegionViewModel region, int width, int height, int stride, byte writeColor)
        {
            var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];
            BitArray image = outline.GetOutlineImage();
            int colorBitPos = writeColor << 6; // 上位2bitへ移動

            for (int i = 0; i < outline.Height; i++)
            {
                int baseIpos = i * outline.Width;

                // viewはBitmap 1pixel = 2bit
                int viewBaseIpos = (outline.LocationBaseY + i) / RegionBitmapBinning;
                if (viewBaseIpos >= height)
                    continue;
                int viewBaseYpos = viewBaseIpos * stride;

                for (int j = 0; j < outline.Width; j++)
                {
                    if (image[baseIpos + j])
                    {
                        // viewはBitmap 1pixel = 2bit
                        int viewXpos = (outline.LocationBaseX + j) / RegionBitmapBinning;
                        if (viewXpos >= width)
                            continue;

                        var dstbsp = imagePointer + viewBaseYpos + (viewXpos / 4);
                        int rshift = viewXpos % 4;
                        byte settingFlag = (byte)(colorBitPos >> (rshift * 2));
                        byte unsetFlag = (byte)(0b11000000 >> (rshift * 2));
                        // Clears only this pixel's two bits before setting the new code, so
                        // neighbouring pixels in the same byte survive.
                        byte result = (byte)((*dstbsp & ~unsetFlag) | settingFlag);
                        *dstbsp = result;
                    }

                }
            }
        }

        /// <summary>
        /// Uses the same packing as WriteHighlightImage but always writes code 0b01 and clips all
        /// four sides. viewXPos &gt;&gt; 2 is the same byte index as viewXPos / 4 for the
        /// non-negative values that pass the check.
        /// </summary>
        private unsafe void WriteHighlightThickness(byte* imagePointer, RegionViewModel region, int width, int height, int stride)
        {
            var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];
            var contourPoints = outline.GetContourPoints(region.StrokeThickness);
            foreach (var pos in contourPoints)
            {
                // viewはBitmap 1pixel = 2bit
                int viewXPos = (outline.LocationBaseX + pos.X) / RegionBitmapBinning;
                int viewYPos = (outline.LocationBaseY + pos.Y) / RegionBitmapBinning;

                if (viewXPos > -1 && viewXPos < width && viewYPos > -1 && viewYPos < height)
                {
                    int viewBaseYpos = viewYPos * stride;

                    var dstbsp = imagePointer + viewBaseYpos + (viewXPos >> 2);
                    int rshift = viewXPos % 4;
                    byte settingFlag = (byte)(0b01000000 >> (rshift * 2));
                    byte unsetFlag = (byte)(0b11000000 >> (rshift * 2));
                    byte result = (byte)((*dstbsp & ~unsetFlag) | settingFlag);
                    *dstbsp = result;
                }
            }
        }

        /// <summary>
        /// Sets to code 0 the bitmap rectangle that covers the region's outline box, grown by
        /// StrokeThickness - 1 on each side for outlined regions. Left and top are clamped to zero,
        /// the method returns if the box starts past the right or bottom edge, and width and height
        /// are cut at the image edge. Each row is cleared in three parts: the partial first byte
        /// with a preResetFlagDic mask, whole bytes set to zero, and the partial last byte with a
        /// sufixResetFlagDic mask.
        /// </summary>
        private unsafe void ResetHighlightRectangle(byte* imagePointer, RegionViewModel region, int imageWidth, int imageHeight, int stride)
        {
            var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];

            int margin = region.IsFill ? 0 : region.StrokeThickness - 1;
            int viewLocX = (outline.LocationBaseX - margin) / RegionBitmapBinning;
            int viewLocY = (outline.LocationBaseY - margin) / RegionBitmapBinning;
            int viewLocXR = (outline.LocationBaseX + outline.Width + margin) / RegionBitmapBinning;
            int viewLocYB = (outline.LocationBaseY + outline.Height + margin) / RegionBitmapBinning;
            int width = viewLocXR - viewLocX + 1;
            int height = viewLocYB - viewLocY + 1;

            if (viewLocX < 0)
            {
                viewLocX = 0;
            }
            else if (viewLocX >= imageWidth)
            {
                return;
            }

            if (viewLocY < 0)
            {
                viewLocY = 0;
            }
            else if (viewLocY >= imageHeight)
            {
                return;
            }

            if (viewLocX + width > imageWidth)
            {
                width = imageWidth - viewLocX;
            }

            if (viewLocY + height > imageHeight)
            {
                height = imageHeight - viewLocY;
            }

            for (int y = 0; y < height; y++)
            {
                int viewBaseYpos = (viewLocY + y) * stride;
                byte* dstbsp = imagePointer + viewBaseYpos + (viewLocX >> 2);
                // Example: viewLocX 5 and width 10 give preBits 3, which clears pixels 5 to 7 and
                // keeps pixel 4. dataBytes is then 1 and zeroes pixels 8 to 11, and sufixBits 3
                // clears pixels 12 to 14 and keeps 15, ten pixels in all. When viewLocX is a
                // multiple of four, preBits is 0 and the row starts with whole bytes.
                int preBits = ((4 - (viewLocX % 4)) % 4);

                // 1ピクセル未満の中途半端なケースの処理
                if (preBits > 0)
                {
                    byte result = (byte)(*dstbsp & preResetFlagDic[preBits]);
                    *dstbsp = result;
                    dstbsp++;
                }

                // 1ピクセル以上のクリアデータは0クリア
                int dataBytes = (width - preBits) / 4;
                for (int x = 0; x < dataBytes; x++)
                {
                    *dstbsp = 0;
                    dstbsp++;
                }

                // 1ピクセル未満の中途半端なケースの処理
                int sufixBits = (width - preBits) % 4;
                if (sufixBits > 0)
                {
                    byte result = (byte)(*dstbsp & sufixResetFlagDic[sufixBits]);
                    *dstbsp = result;
                    dstbsp++;
                }
            }
        }//ResetHighlightRectangle()

        /// <summary>
        /// Builds the hit-test grid and assigns the field only after the map is complete. Each
        /// region goes into every block its box overlaps, so a large region appears in many lists.
        /// Regions are added from the end of the area-sorted list, so each block list runs from the
        /// smallest to the largest MinRectangleArea. GetHitRegion takes the first match, so it
        /// prefers a smaller region lying over a larger one.
        /// </summary>
        private void CreateRegionsMap(List<RegionViewModel> regions, int width, int height)
        {
            if (regions == null)
            {
                this.regionsMap = null;
                return;
            }

            // マップ初期化
            var regionsMap = new Dictionary<Tuple<int, int>, List<RegionViewModel>>();
            int mapBlockSizeXCount = width / mapBlockSize;
            if (width % mapBlockSize != 0)
                mapBlockSizeXCount++;
            int mapBlockSizeYCount = height / mapBlockSize;
            if (height % mapBlockSize != 0)
                mapBlockSizeYCount++;

            for (int i = 0; i < mapBlockSizeYCount; i++)
            {
                for (int j = 0; j < mapBlockSizeXCount; j++)
                {
                    regionsMap.Add(new Tuple<int, int>(j, i), new List<RegionViewModel>());
                }
            }

            // 上の層が下の層の領域に出来るだけはみ出ないように、
            // 下の層から順番にマップに登録する。
            for (int k = regions.Count - 1; k > -1; k--)
            {
                // Unlike the draw pyramid, this also maps invisible and tiny regions; GetHitRegion
                // checks visibility on each query, so toggling Visibility needs no rebuild.
                var region = regions[k];
                var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];

                int leftPos = outline.LocationBaseX - 2; //矩形左端座標（マージン２ピクセルつけておく）
                int topPos = outline.LocationBaseY - 2; //矩形上端座標
                int rightPos = leftPos + outline.Width - 1 + 2; //矩形右端座標
                int bottomPos = topPos + outline.Height - 1 + 2; //矩形下端座標

                //矩形が含まれるブロック範囲を求める
                int minBlockX = leftPos / mapBlockSize; //矩形左端が含まれるブロック
                if (minBlockX < 0) minBlockX = 0;
                int minBlockY = topPos / mapBlockSize; //矩形上端が含まれるブロック
                if (minBlockY < 0) minBlockY = 0;
                int maxBlockX = rightPos / mapBlockSize; //矩形右端が含まれるブロック
                if (maxBlockX >= mapBlockSizeXCount) maxBlockX = mapBlockSizeXCount - 1;
                int maxBlockY = bottomPos / mapBlockSize; //矩形下端が含まれるブロック
                if (maxBlockY >= mapBlockSizeYCount) maxBlockY = mapBlockSizeYCount - 1;

                //Regionマップに格納
                for (int yBlock = minBlockY; yBlock <= maxBlockY; yBlock++)
                {
                    for (int xBlock = minBlockX; xBlock <= maxBlockX; xBlock++)
                    {
                        regionsMap[new Tuple<int, int>(xBlock, yBlock)].Add(region);
                    }
                }
            }
            this.regionsMap = regionsMap;
        }

        /// <summary>
        /// Looks only in the block that contains (x, y). It returns the first visible region whose
        /// outline image has that pixel set, or, for an outlined region thicker than one pixel,
        /// whose contour contains the exact point within two pixels of its box. Coordinates outside
        /// the grid return null. Integer division truncates toward zero, so an x from -99 to -1
        /// still maps to block 0, where the outline checks then decide.
        /// </summary>
        private RegionViewModel GetHitRegion(int x, int y)
        {

            //座標がどのマップに含まれるかを探す
            int xBlock = x / mapBlockSize;
            int yBlock = y / mapBlockSize;

            RegionViewModel currentRegion = null;

            // ブロック(xBlock, yBlock)にRegionが見つからない場合は
            // 処理せずリターン。
            var key = new Tuple<int, int>(xBlock, yBlock);
            if (regionsMap.ContainsKey(key) == false)
                return null;

            // 含まれるリージョンリストを取得し、領域内にあるかチェック
            foreach (var region in regionsMap[key])
            {
                if (region.Visibility != Visibility.Visible)
                    continue;

                var outline = region.SourceObject.ObjectOutline[region.ZIndex - 1];

                int xLoc = x - outline.LocationBaseX;
                int yLoc = y - outline.LocationBaseY;

                if (0 <= xLoc && xLoc < outline.Width)
                {
                    if (0 <= yLoc && yLoc < outline.Height)
                    {
                        //描画領域（奥から描かれたOutlineから積まれている）と当たり判定
                        int pos = yLoc * outline.Width + xLoc;
                        // RegionImage is indexed row-major by the outline's Width, like the images
                        // drawn by WriteFillRegion.
                        if (outline.RegionImage[pos])
                        {
                            currentRegion = region;
                            break;
                        }
                    }
                }

                // 枠線の当たり判定
                int hitErrorPixels = 2;
                // StrokeThickness 1 is excluded here, so such outlines are hit only through the
                // image test above. cp.Contains compares exact points, so the two-pixel tolerance
                // only widens the box in which the point may lie.
                if (region.IsFill == false && region.StrokeThickness > 1)
                {
                    if (-hitErrorPixels <= xLoc && xLoc < outline.Width + hitErrorPixels)
                    {
                        if (-hitErrorPixels <= yLoc && yLoc < outline.Height + hitErrorPixels)
                        {
                            var cp = outline.GetContourPoints(region.StrokeThickness);
                            if (cp.Contains(new PointInt() { X = xLoc, Y = yLoc }))
                            {
                                currentRegion = region;
                                break;
                            }
                        }
                    }
                }

            }
            return currentRegion;
        }

        /// <summary>
        /// Math.Pow(2, -Math.Log(BinningSize, 2)) equals 1 / BinningSize, so bitmapBinning is
        /// ViewScale / BinningSize. At 1 or above the bitmap keeps full resolution. Below 1 the
        /// binning becomes the smallest power of two from 2 to 16 whose reciprocal is not above
        /// that value. Example: BinningSize 2 and ViewScale 0.3 give 0.15, which first passes at
        /// 0.125, so the binning is 8. A value of 0.01 stops at 1/16 and gives 16.
        /// </summary>
        private void SetBitmapBinningSize()
        {
            double bitmapBinning = Math.Pow(2, -Math.Log(BinningSize, 2)) * ViewScale;

            if (bitmapBinning >= 1)
            {
                RegionBitmapBinning = 1;
                return;
            }

            double compareValue = 0.5;
            while (bitmapBinning >= compareValue == false)
            {
                if (compareValue <= 1.0 / 16) break;
                compareValue *= 0.5;
            }
            int setValue = (int)(1 / compareValue);
            RegionBitmapBinning = setValue > 16 ? 16 : setValue;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the control erases the highlight, so nothing stays lit while the pointer is
            // elsewhere.
            OnMouseRegionSource = null;
        }

        private void Canvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Regions == null)
                return;

            var canvasElement = sender as IInputElement;
            // The canvas position is truncated to whole pixels before the lookup.
            var pos = e.GetPosition(canvasElement); //マウス位置を取得
            var hitRegion = GetHitRegion((int)pos.X, (int)pos.Y);

            // Assigning the same region again still rewrites the highlight bitmap, because the
            // setter does not compare values.
            OnMouseRegionSource = hitRegion;
        }

        private void Region_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Selection fires only when something is highlighted, which is whatever the last mouse
            // move hit.
            if (OnMouseRegionSource != null)
            {
                Selected_Region(OnMouseRegionSource);
            }
        }

        private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Raised on every left-button release, with a null region when nothing is under the
            // pointer.
            Mouse_LeftClick(sender, OnMouseRegionSource);
        }

        /// <summary>
        /// Clears the text list first, so hidden text or a null Regions leaves it empty, and then
        /// fills it from the list that Regions.GetViewTextRegionListFunc returns for
        /// MaxViewTextCount.
        /// </summary>
        private void AddShowTextItem()
        {
            viewTextRegions.Clear();
            if (Regions == null || sortedAreaRegion == null || ShowViewText == false)
                return;

            var regions = Regions.GetViewTextRegionListFunc(MaxViewTextCount);
            foreach (var r in regions)
            {
                viewTextRegions.Add(r);
            }
        }

        /// <summary>
        /// On a background thread with a running Application, the event is posted to the UI
        /// dispatcher asynchronously, so listeners run later on the UI thread. Any other thread,
        /// including a foreground worker, raises it directly. Thread-pool threads, such as those
        /// Parallel.ForEach uses, are background threads.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (Application.Current != null && Thread.CurrentThread.IsBackground)
            {
                Action disp = () => {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(name));
                };
                Application.Current.Dispatcher.BeginInvoke(disp, null);
            }
            else
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #region IDisposable Support
        /// <summary>
        /// Clearing Regions runs OnRegionsChanged, which detaches the view model's redraw callback
        /// and, through InitializeRegion, sets both bitmaps and the hit map to null. Exceptions in
        /// that step are swallowed, so SuppressFinalize still runs. When called from a background
        /// thread the work is queued to the dispatcher, and Dispose returns before it has happened.
        /// </summary>
        public void Dispose()
        {
            Action disp = delegate
            {
                try
                {
                    this.mainPanel.DataContext = null;
                    this.DataContext = null;
                    this.Regions = null;
                }
                catch
                {
                }
                GC.SuppressFinalize(this);
            };

            if (Application.Current != null && Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.BeginInvoke(disp, null);
            }
            else
            {
                disp();
            }
        }
        #endregion
    }
}
