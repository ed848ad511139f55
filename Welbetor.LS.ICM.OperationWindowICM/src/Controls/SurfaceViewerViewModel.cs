/*
 * Backs an image viewer that shows a composite of per-channel images, cuts XY, XZ and YZ section
 * bitmaps from a stack of composites, overlays region outlines, hosts annotation tools (scale
 * bars, text boxes, time stamps) and reports pixel brightness under the mouse. Loading runs in
 * three steps: PreDataBaseImageUpdate clears the stack and allocates the three section bitmaps.
 * Each DataBaseImageUpdate call then composites one set of channel images and appends the result
 * to imagesStack. PostDataBaseImageUpdate restores the images on screen and copies pixels from the
 * stack into the sections. colorImageStack is shared: it builds composites and is also read by
 * ImageMouseMove for brightness values. Zoom limits come from the first channel's camera width.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using System.ComponentModel;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class SurfaceViewerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by ImageMouseMove with the image-pixel position and binning, and by
        /// ImageMouseLeave with null positions.
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = delegate { };

        /// <summary>
        /// Raised after every entry of ListBrightness has been refreshed or cleared.
        /// </summary>
        public event EventHandler BrightnessChanged = delegate { };

        /// <summary>
        /// All three events start with an empty delegate, so they can be raised without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// The composite on screen; UpdateClipBitmap crops from it.
        /// </summary>
        private BitmapSource bmpSource;


        /// <summary>
        /// Column (X) and row (Y) of the camera frame through which the YZ and XZ sections are cut;
        /// each must stay below the frame width or height, because the section loops index source
        /// pixels with it.
        /// </summary>
        private int surfaceX = 256;
        private int surfaceY = 256;

        /// <summary>
        /// Allocated in PreDataBaseImageUpdate as WriteableBitmap and cast back to that type
        /// wherever pixels are written.
        /// </summary>
        private BitmapSource xyWriteableBitmap;
        private BitmapSource xzWriteableBitmap;
        private BitmapSource yzWriteableBitmap;

        /// <summary>
        /// Kept so UpdateClipBitmap can skip re-cropping when the rounded rectangle has not
        /// changed.
        /// </summary>
        RectangleModel clipImageRect = null; //縮尺のTopLeftX/Yは「現像」用イメージの座標
        BitmapSource clipImage = null; //現像用イメージ
        RectangleModel clipImageRectFromCanvas = null;//現像用イメージのCanvasでの座標
        RectangleModel imageScrollViewerRect = null;//現像からの座標


        private RegionAdjustViewModel regionAdjustViewModel;


        private RegionsViewModel regions;

        /// <summary>
        /// Size of the region grid from the first YRegions; the scale properties below convert
        /// region units to image pixels.
        /// </summary>
        private int regionWidth;
        private int regionHeight;
        private double regionScaleWidth;
        private double regionScaleHeight;

        private int imageWidth;
        private int imageHeight;

        /// <summary>
        /// Vertical stretch of the XZ and YZ sections and their canvas offsets;
        /// PreDataBaseImageUpdate sets all four.
        /// </summary>
        private double scaleXZ = 1;
        private double scaleYZ = 1;
        private double canvasLeftYZ = 1;
        private double canvasTopXZ = 1;


        /// <summary>
        /// Zoom factors, clamped to minScale..maxScale in their setters.
        /// </summary>
        private double scaleX = 1;
        private double scaleY = 1;

        private ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer =
            new ObservableCollection<ScaleBarControlViewModel>();
        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer =
            new ObservableCollection<ViewerTextBoxViewModel>();
        private ObservableCollection<TimeStampControlViewModel> timeStampContainer =
            new ObservableCollection<TimeStampControlViewModel>();

        /// <summary>
        /// Only stored and returned; nothing in this class reads it.
        /// </summary>
        private bool isMIPShowing = false;


        private MeasurementViewModel measurementViewModel;
        private ImagingProtocolProvider imagingProtocolProvider = null;


        /// <summary>
        /// Nothing is set up here; ImagingProtocolProvider, ListBrightness,
        /// CreateRegionViewModelList and MoveToSingleRegion must be assigned before the members
        /// that use them run.
        /// </summary>
        public SurfaceViewerViewModel()
        {
            
        }

        public ViewerMode ViewerMode { get; set; }

        public ImageViewerParameter ImageViewerParameter { get; set; }
       

        public BitmapSource BmpSource
        {
            get { return this.bmpSource; }
            set
            {
                this.bmpSource = value;
                PropertyChanged(this, new PropertyChangedEventArgs("BmpSource"));
            }
        }
        /// <summary>
        /// Changing the cut column re-slices the XZ and YZ bitmaps in place before the change is
        /// announced.
        /// </summary>
        public int SurfaceX
        {
            get { return this.surfaceX; }
            set
            {
                surfaceX = value;
                UpdateSurfaceImage();
                PropertyChanged(this, new PropertyChangedEventArgs("SurfaceX"));
            }
        }
        public int SurfaceY
        {
            get { return this.surfaceY; }
            set
            {
                surfaceY = value;
                UpdateSurfaceImage();
                PropertyChanged(this, new PropertyChangedEventArgs("SurfaceY"));
            }
        }

        public BitmapSource XYWriteableBitmap
        {
            get { return this.xyWriteableBitmap; }
            set
            {
                this.xyWriteableBitmap = value;
                PropertyChanged(this, new PropertyChangedEventArgs("XYWriteableBitmap"));
            }
        }
        public BitmapSource XZWriteableBitmap
        {
            get { return this.xzWriteableBitmap; }
            set
            {
                this.xzWriteableBitmap = value;
                PropertyChanged(this, new PropertyChangedEventArgs("XZWriteableBitmap"));
            }
        }
        public BitmapSource YZWriteableBitmap
        {
            get { return this.yzWriteableBitmap; }
            set
            {
                this.yzWriteableBitmap = value;
                PropertyChanged(this, new PropertyChangedEventArgs("YZWriteableBitmap"));
            }
        }

        public BitmapSource ClipImage
        {
            get { return this.clipImage; }
            set
            {
                this.clipImage = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ClipImage"));
            }
        }
        public RectangleModel ClipImageRectFromCanvas
        {
            get { return this.clipImageRectFromCanvas; }
            set
            {
                this.clipImageRectFromCanvas = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ClipImageRectFromCanvas"));
            }
        }
        /// <summary>
        /// Each assignment crops the current composite to the visible area, in steps of 100 source
        /// pixels.
        /// </summary>
        public RectangleModel ImageScrollViewerRect
        {
            get
            {
                return this.imageScrollViewerRect;
            }
            set
            {
                this.imageScrollViewerRect = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageScrollViewerRect"));
                UpdateClipBitmap(this.bmpSource, this.imageScrollViewerRect, 100);
            }
        }

        /// <summary>
        /// Assigned without notification; SelectedRegion calls it to restore view settings.
        /// </summary>
        public RegionAdjustViewModel RegionAdjustViewModel
        {
            get { return this.regionAdjustViewModel; }
            set { this.regionAdjustViewModel = value; }
        }

        public RegionsViewModel Regions
        {
            get { return this.regions; }
            set
            {
                this.regions = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Regions"));
            }
        }
        public int RegionWidth
        {
            get { return this.regionWidth; }
            set
            {
                this.regionWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionWidth"));
            }
        }
        public int RegionHeight
        {
            get { return this.regionHeight; }
            set
            {
                this.regionHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionHeight"));
            }
        }
        public double RegionScaleWidth
        {
            get { return this.regionScaleWidth; }
            set
            {
                this.regionScaleWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleWidth"));
            }
        }
        public double RegionScaleHeight
        {
            get { return this.regionScaleHeight; }
            set
            {
                this.regionScaleHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleHeight"));
            }
        }

        public int ImageWidth
        {
            get { return this.imageWidth; }
            set
            {
                this.imageWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
            }
        }
        public int ImageHeight
        {
            get { return this.imageHeight; }
            set
            {
                this.imageHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        /// <summary>
        /// Number of Z slices in the protocol; it needs ImagingProtocolProvider to be set. It sets
        /// the height of the XZ bitmap and the width of the YZ bitmap.
        /// </summary>
        public int ZPixel
        {
            get
            {
                return this.ImagingProtocolProvider.Source.ImagingProtocol.ZSetting.Slices;
            }
        }

        /// <summary>
        /// Set by PreDataBaseImageUpdate from the z range, objective magnification and camera cell
        /// size.
        /// </summary>
        public double ScaleXZ
        {
            get
            {
                return this.scaleXZ;
            }
            set
            {
                this.scaleXZ = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ScaleXZ"));
            }
        }

        public double ScaleYZ
        {
            get
            {
                return this.scaleYZ;
            }
            set
            {
                this.scaleYZ = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ScaleYZ"));
            }
        }

        /// <summary>
        /// The YZ section is placed 10 units right of the XY image and the XZ section 10 units
        /// below it.
        /// </summary>
        public double CanvasLeftYZ
        {
            get
            {
                return this.canvasLeftYZ;
            }
            set
            {
                this.canvasLeftYZ = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanvasLeftYZ"));
            }
        }

        public double CanvasTopXZ
        {
            get
            {
                return this.canvasTopXZ;
            }
            set
            {
                this.canvasTopXZ = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanvasTopXZ"));
            }
        }
        
        /// <summary>
        /// The value is clamped before it is announced, then every scale bar is rescaled. Example:
        /// a 1200-pixel-wide camera gives limits 0.5 to 10, so 0.2 is stored as 0.5 and 12 as 10.
        /// </summary>
        public double ScaleX
        {
            get
            { return this.scaleX; }
            set
            {
                this.scaleX = value;
                if (scaleX < minScale) scaleX = minScale;
                if (scaleX > maxScale) scaleX = maxScale;
                PropertyChanged(this, new PropertyChangedEventArgs("ScaleX"));

                UpdateScaleBar(this.ImageWidth, this.ImageHeight, this.scaleX);
            }
        }

        /// <summary>
        /// Clamped like ScaleX, but scale bars are not updated.
        /// </summary>
        public double ScaleY
        {
            get { return this.scaleY; }
            set
            {
                this.scaleY = value;
                if (scaleY < minScale) scaleY = minScale;
                if (scaleY > maxScale) scaleY = maxScale;
                PropertyChanged(this, new PropertyChangedEventArgs("ScaleY"));
            }
        }

        /// <summary>
        /// Lower zoom limit: 1.0 for cameras narrower than 1000 pixels, 0.5 below 1500, otherwise
        /// 0.1. With no protocol it is 0.1. Exactly 1000 pixels falls into the 0.5 band.
        /// </summary>
        double minScale
        {
            get
            {
                if (this.MeasurementSetting != null &&
                    MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel < 1000)
                {
                    return 1.0;
                }

                if (this.MeasurementSetting != null &&
                    MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel < 1500)
                {
                    return 0.5;
                }

                return 0.1;
            }
        }

        /// <summary>
        /// Upper zoom limit: 10 for cameras wider than 1000 pixels, otherwise 3, including when
        /// there is no protocol. A 1000-pixel camera therefore gets the range 0.5 to 3.
        /// </summary>
        double maxScale
        {
            get
            {
                if (this.MeasurementSetting != null &&
                    MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel > 1000)
                {
                    return 10.0;
                }

                return 3.0;
            }
        }

        /// <summary>
        /// Containers the view binds to; the Add/Delete/Clear tool methods below change their
        /// contents.
        /// </summary>
        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer
        {
            get { return this._scaleBarContainer; }
            set
            {
                this._scaleBarContainer = value;
            }
        }
        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer
        {
            get { return this.textBlockContainer; }
            set
            {
                this.textBlockContainer = value;
            }
        }

        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer
        {
            get { return this.timeStampContainer; }
            set
            {
                this.timeStampContainer = value;
            }
        }
        /// <summary>
        /// Last mouse position in image pixels; it is stored even when the point lies outside the
        /// image.
        /// </summary>
        public double InfoImageMouseX { get; set; }
        public double InfoImageMouseY { get; set; }

        /// <summary>
        /// One entry per channel, filled by ImageMouseMove; it must be set before mouse events
        /// arrive, because both mouse handlers iterate it.
        /// </summary>
        public ObservableCollection<Brightness> ListBrightness { get; set; }

        public bool IsMIPShowing
        {
            get => this.isMIPShowing;
            set => this.isMIPShowing = value;
        }

        /// <summary>
        /// The setter subscribes to status changes immediately, so the value must not be null; each
        /// assignment adds another subscription, and CloseingViewerWindow removes only the one on
        /// the current instance.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return this.measurementViewModel;
            }
            set
            {
                this.measurementViewModel = value;
                this.measurementViewModel.MeasurementStatusChanged += this.measurementViewModel_MeasurementStatusChanged;
            }
        }

        /// <summary>
        /// When a measurement returns to Idle, scale bars are rescaled to the first channel's full
        /// camera frame at the current ScaleX.
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            if (this.measurementViewModel.MeasurementStatus == EMeasurementStatus.Idle)
            {
                UpdateScaleBar(MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel,
                    MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel,
                    this.ScaleX);
            }
        }

        /// <summary>
        /// A non-null provider copies its selected channel's camera size into ImageWidth and
        /// ImageHeight; assigning null keeps the previous size.
        /// </summary>
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get
            {
                return this.imagingProtocolProvider;
            }

            set
            {
                this.imagingProtocolProvider = value;

                if (this.imagingProtocolProvider != null)
                {
                    this.ImageWidth = this.imagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
                    this.ImageHeight = this.imagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;
                }
            }
        }

        /// <summary>
        /// Null when no provider is set; only minScale and maxScale check for this, the other
        /// readers dereference it directly.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                if (this.imagingProtocolProvider == null) return null;
                return this.imagingProtocolProvider.Protocol;
            }
        }
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        /// <summary>
        /// Empties the channel images, so neither the composite nor the brightness lookup has
        /// anything to read.
        /// </summary>
        private void measurementPrevirewData_ChannelImageStacksCleared(object sender, EventArgs e)
        {
            this.colorImageStack.ChannelImageDic.Clear();
        }

        /// <summary>
        /// Detaches the status handler and drops the shown composite and channel images.
        /// </summary>
        public void CloseingViewerWindow()
        {

            if (measurementViewModel != null) this.measurementViewModel.MeasurementStatusChanged -= this.measurementViewModel_MeasurementStatusChanged;

            this.BmpSource = null;
            this.colorImageStack.ChannelImageDic.Clear();


        }

        #region コンポジット画像

        /// <summary>
        /// Channel images keyed by channel number. It is rebuilt on every DataBaseImageUpdate and
        /// PostDataBaseImageUpdate, and ImageMouseMove reads pixel values from it.
        /// </summary>
        private ImageStackMerge colorImageStack = new ImageStackMerge();
        public ImageStackMerge ColorImageStack
        {
            get { return this.colorImageStack; }
        }

        public void UpdateImageByChannel()
        {
        }
        #endregion

        #region Region
        /// <summary>
        /// Each region needs exactly one adjust item with the same parent object name, because
        /// Single throws otherwise. Multi-colour picks a brush by label modulo the table size, e.g.
        /// label 7 with 5 brushes uses index 2. Clearing ObjectIDFromChart stops later loads from
        /// re-selecting a chart object.
        /// </summary>
        public void UpdateRegion(RegionAdjustViewModel vm)
        {
            if (this.Regions == null) return;

            Brush[] colorBrushTable = RegionAdjustViewModel.RegionColorTable;

            foreach (RegionViewModel item in this.Regions)
            {
                RegionAdjustItemViewModel adjustItem = vm.RegionItems.Where(regionItem => regionItem.ObjectName == item.ParentSource.ObjectName).Single();

                item.OutlineBrush = adjustItem.IsMultiColor ? colorBrushTable[item.SourceObject.Label % colorBrushTable.Length] : adjustItem.Brush;
                item.Opacity = adjustItem.Opacity;
                item.IsFill = adjustItem.IsFill;
                item.Visibility = adjustItem.Visibility;
                item.StrokeThickness = adjustItem.StrokeThickness;
            }
            this.Regions.UpdateRegionView();
            ObjectIDFromChart = null;
        }

        /// <summary>
        /// Single throws if no region, or more than one, has this label.
        /// </summary>
        public void SelectedRegion(long objectID)
        {
            RegionViewModel selectedItem = this.Regions.Where(item => item.SourceObject.Label == objectID).Single();
            SelectedRegion(selectedItem);

        }
        /// <summary>
        /// A non-null item leaves only regions with its label visible and moves the view to it;
        /// null restores the adjust view's settings for every region. MoveToSingleRegion must be
        /// assigned when an item is passed.
        /// </summary>
        public void SelectedRegion(RegionViewModel selectItem)
        {
            if (this.regions == null) return;

            if (selectItem != null)
            {
                foreach (RegionViewModel item in this.Regions)
                {
                    item.Visibility = (selectItem != null && selectItem.SourceObject.Label == item.SourceObject.Label) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                this.RegionAdjustViewModel.SetViewSetting(ref regions);
            }

            this.Regions.UpdateRegionView();

            if (selectItem != null)
            {
                this.MoveToSingleRegion(selectItem);
            }
        }

        public Action<RegionViewModel> MoveToSingleRegion { get; set; }

        #endregion

        #region Measurement
        /// <summary>
        /// One composite per DataBaseImageUpdate call that had images; the section builders use the
        /// list position as the slice index.
        /// </summary>
        private List<WriteableBitmap> imagesStack = new List<WriteableBitmap>();
        private List<YCVImage> shownImages;

        /// <summary>
        /// Called before a series is loaded, so that the stack starts empty and the section bitmaps
        /// match the first channel's camera and the slice count.
        /// </summary>
        public void PreDataBaseImageUpdate()
        {
            this.imagesStack.Clear();
            this.shownImages = null;

            ICameraAccessor camera = MeasurementSetting.ChannelList.First().CameraSetting.Camera;
            int width = camera.EffectiveHorizontalPixels_pixel;
            int height = camera.EffectiveVerticalPixels_pixel;

            this.CanvasTopXZ = height + 10;
            this.CanvasLeftYZ = width + 10;

            // Pbgra32 stores one 32-bit value per pixel, which the section copies move as int.
            this.XYWriteableBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            this.XZWriteableBitmap = new WriteableBitmap(width, this.ZPixel, 96, 96, PixelFormats.Pbgra32, null);
            this.YZWriteableBitmap = new WriteableBitmap(this.ZPixel, height, 96, 96, PixelFormats.Pbgra32, null);

            // Z step over sample pixel size. Example: range 50 µm, 20×, 100 slices, 6.5 µm cells
            // give 50·20/(100·6.5) ≈ 1.54, since each 0.5 µm slice spans about 1.54 lateral pixels
            // of 0.325 µm.
            double zRange = (double)MeasurementSetting.ZSetting.Range;//um
            double magnification = (double)MeasurementSetting.ObjectiveList.First().Magnification;
            this.ScaleXZ = zRange * magnification / (this.ZPixel * (double)camera.HorizonalCellSize_um);
            this.ScaleYZ = zRange * magnification / (this.ZPixel * (double)camera.VerticalCellSize_um);
        }


        /// <summary>
        /// Builds the composite for one z position and that position's region overlay.
        /// </summary>
        public void DataBaseImageUpdate(List<YCVImage> databaseimages, List<YRegions> regions, int zIndex, int[] zSeries)
        {
            this.colorImageStack.ChannelImageDic.Clear();

            if (databaseimages != null && databaseimages.Count > 0)
            {
                foreach (YCVImage itemImage in databaseimages)
                {
                    // A later image with the same channel number replaces the earlier one.
                    this.colorImageStack.ChannelImageDic[itemImage.Description.ChannelNumber] = itemImage;
                }

                // The cast requires the composite to be a WriteableBitmap, because the section
                // builders read its BackBuffer.
                WriteableBitmap bitmap = (WriteableBitmap)this.colorImageStack.GetColorCompositImage(MeasurementSetting.ChannelList);
                // Only the slice matching the viewer's current z becomes BmpSource; its channel
                // images are kept so PostDataBaseImageUpdate can restore them.
                if (zIndex == MainViewModel.Current.ViewerViewModel.Z_Current)
                {
                    this.BmpSource = bitmap;
                    this.shownImages = new List<YCVImage>(databaseimages);
                }
                // A call with no images appends nothing, so stack positions count only calls that
                // had images.
                this.imagesStack.Add(bitmap);
            }
            else
            {
                this.BmpSource = null;
            }


            // CreateRegionViewModelList must be assigned; a null result removes the overlay.
            RegionsViewModel regionsvm = this.CreateRegionViewModelList(regions, zIndex, ZImageType.Slice,zSeries);

            if (regionsvm == null)
            {
                this.Regions = null;
            }
            else
            {
                YRegions baseRegions = regions.First();
                this.RegionWidth = baseRegions.Width;
                this.RegionHeight = baseRegions.Height;
                // Converts region units to image pixels, e.g. a 2048-pixel image over a 512-wide
                // region grid gives 4.
                this.RegionScaleWidth = (double)this.ImageWidth / (double)baseRegions.Width;
                this.RegionScaleHeight = (double)this.ImageHeight / (double)baseRegions.Height;
                this.Regions = regionsvm;
                // Re-applies a selection made from a chart, so it survives the reload.
                if (ObjectIDFromChart != null) SelectedRegion((long)ObjectIDFromChart);
            }
        }

        /// <summary>
        /// Called after the series is loaded.
        /// </summary>
        public void PostDataBaseImageUpdate()
        {
            // Restores the current slice's channel images, since each DataBaseImageUpdate call
            // overwrote the dictionary.
            this.colorImageStack.ChannelImageDic.Clear();
            if (this.shownImages != null)
            {
                foreach (YCVImage itemImage in this.shownImages)
                {
                    this.colorImageStack.ChannelImageDic[itemImage.Description.ChannelNumber] = itemImage;
                }
            }

            UpdateImageByChannel();

            // XY copies the current slice; XZ is cut at row SurfaceY and YZ at column SurfaceX.
            XYSurfaceImage((WriteableBitmap)this.XYWriteableBitmap);
            XZSurfaceImage((WriteableBitmap)this.XZWriteableBitmap, this.SurfaceY);
            YZSurfaceImage((WriteableBitmap)this.YZWriteableBitmap, this.SurfaceX);

            // The bitmaps were changed in place, so change notices are raised explicitly for the
            // view.
            this.PropertyChanged(this, new PropertyChangedEventArgs("XYWriteableBitmap"));
            this.PropertyChanged(this, new PropertyChangedEventArgs("XZWriteableBitmap"));
            this.PropertyChanged(this, new PropertyChangedEventArgs("YZWriteableBitmap"));

            UpdateScaleBar(this.ImageWidth, this.ImageHeight, this.ScaleX);
        }

        /// <summary>
        /// Supplied from outside; it turns raw region data, a z index, an image type and the z
        /// series into region view models.
        /// </summary>
        public Func<List<YRegions>, int?, ZImageType, int[],RegionsViewModel> CreateRegionViewModelList;

        /// <summary>
        /// Label of a region picked from a chart; it is re-selected after each load until
        /// UpdateRegion clears it.
        /// </summary>
        public long? ObjectIDFromChart;

        /// <summary>
        /// Called from the SurfaceX/SurfaceY setters; it returns early before
        /// PreDataBaseImageUpdate has run, and it does not redraw XY.
        /// </summary>
        private void UpdateSurfaceImage()
        {
            if (this.XZWriteableBitmap == null || this.YZWriteableBitmap == null) return;
            XZSurfaceImage((WriteableBitmap)this.XZWriteableBitmap, this.SurfaceY);
            YZSurfaceImage((WriteableBitmap)this.YZWriteableBitmap, this.SurfaceX);
        }

        /// <summary>
        /// Z_Current counts from 1, so stack position Z_Current - 1 is copied; a value past the
        /// stack end returns without drawing. Rows are treated as packed at w pixels.
        /// </summary>
        private unsafe void XYSurfaceImage(WriteableBitmap bitmap)
        {
            int z = MainViewModel.Current.ViewerViewModel.Z_Current - 1;
            if (z >= this.imagesStack.Count) return;
            int* source = (int*)this.imagesStack[z].BackBuffer.ToPointer() ;

            bitmap.Lock();

            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;

            int* buffer = (int*)bitmap.BackBuffer;

            int w = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            int h = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;

            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    buffer[j + i * w] = source[j + i * w];
                }
            }

            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            bitmap.Unlock();
        }

        /// <summary>
        /// Row x of the XZ bitmap is row y of slice x. Example: w = 4, y = 2, slice 3 fills ints
        /// 12..15 from source ints 8..11.
        /// </summary>
        private unsafe void XZSurfaceImage(WriteableBitmap bitmap, int y)
        {
            bitmap.Lock();
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;

            int* buffer = (int*)bitmap.BackBuffer;

            int w = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            int h = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;

            // Stops at whichever is smaller, ZPixel or the number of composites loaded.
            for (int x = 0; x < this.ZPixel && x < this.imagesStack.Count; x++)
            {
                int* source = (int*)this.imagesStack[x].BackBuffer.ToPointer();

                for (int i = 0; i < w; i++)
                {
                    buffer[i + x * w] = source[i + y * w];
                }
            }

            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            bitmap.Unlock();
        }

        /// <summary>
        /// Column z of the YZ bitmap, whose width is ZPixel, is column x of slice z. Example: w =
        /// 8, ZPixel = 10, x = 5, z = 2, row 3 writes buffer[32] from source[29].
        /// </summary>
        private unsafe void YZSurfaceImage(WriteableBitmap bitmap, int x)
        {
            bitmap.Lock();
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;

            int* buffer = (int*)bitmap.BackBuffer;

            int w = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            int h = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;

            for (int z = 0; z < this.ZPixel && z < this.imagesStack.Count; z++)
            {
                int* source = (int*)this.imagesStack[z].BackBuffer.ToPointer();

                for (int i = 0; i < h; i++)
                {
                    buffer[z + i * ZPixel] = source[x + i * w];
                }
            }

            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            bitmap.Unlock();
        }

        #endregion

        #region チャンネル登録

        /// <summary>
        /// Takes the selected channel's camera size after a channel change and rescales every scale
        /// bar to it.
        /// </summary>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            this.ImageWidth = this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            this.ImageHeight = this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;

            foreach (ScaleBarControlViewModel item in this.ScaleBarContainer)
            {
                item.UpdateScale(this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel, this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel);
            }
        }
        #endregion

        /// <summary>
        /// Removes annotation tools, the composite, regions and channel images.
        /// </summary>
        public void Reset()
        {
            this.ClearTool();
            this.BmpSource = null;
            this.Regions = null;
            this.ColorImageStack.Clear();
        }

        #region インフォメーションツール
        /// <summary>
        /// Built on first use; the keys are the command strings accepted by ToolOperation.
        /// </summary>
        Dictionary<string, Action> toolOperationDic;

        /// <summary>
        /// A key other than ScaleBar, TextBox, TimeStamp or Clear throws KeyNotFoundException.
        /// </summary>
        public void ToolOperation(string parameter)
        {
            this.ToolOperationDic[parameter.ToString()]();
        }

        Dictionary<string, Action> ToolOperationDic
        {
            get
            {
                if (this.toolOperationDic == null)
                {
                    this.toolOperationDic = new Dictionary<string, Action>()
                    {
                        {"ScaleBar",()=>{AddScaleBar();} },
                        {"TextBox",()=>{AddTextBlock();} },
                        {"TimeStamp",()=>{AddTimeStamp();} },
                        {"Clear",()=>{ClearTool();} }
                    };
                }
                return this.toolOperationDic;
            }
        }

        /// <summary>
        /// The bar is sized from the selected channel's camera at the current ScaleX, and its
        /// Delete callback removes it from the container.
        /// </summary>
        public void AddScaleBar()
        {
            ICameraAccessor camera = this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera;

            ScaleBarControlViewModel viewModel = new ScaleBarControlViewModel(this.ImagingProtocolProvider
                , camera.EffectiveHorizontalPixels_pixel, camera.EffectiveVerticalPixels_pixel, this.ViewerMode, this.ScaleX);
            viewModel.Delete = DeleteScaleBar;
            // Measurementモードでは動画像再生時にスケールバーが拡大・縮小で晒す倍率がずれていくので修正する
            if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline)
            {
                // MeasurementContextViewModel must be set in these modes.
                viewModel.PastMagnificationRatio = this.MeasurementContextViewModel.CurrentMagnificationRatio;
            }

            this.ScaleBarContainer.Add(viewModel);
        }
        /// <summary>
        /// Each tool gets a Delete callback, so it can remove itself from its container.
        /// </summary>
        public void AddTextBlock()
        {
            ViewerTextBoxViewModel viewModel = new ViewerTextBoxViewModel();
            viewModel.Delete = DeleteTextBlock;
            this.TextBlockContainer.Add(viewModel);
        }

        public void AddTimeStamp()
        {
            TimeStampControlViewModel viewModel = new TimeStampControlViewModel();
            viewModel.Delete = DeleteTimeStamp;
            this.TimeStampContainer.Add(viewModel);
        }
        public void ClearTool()
        {
            this.ScaleBarContainer.Clear();
            this.TextBlockContainer.Clear();
            this.TimeStampContainer.Clear();
        }

        /// <summary>
        /// Passes the frame size and zoom to every scale bar.
        /// </summary>
        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale)
        {
            foreach (ScaleBarControlViewModel item in this.ScaleBarContainer)
            {
                item.UpdateScale(frameWidth, frameHeight, scale);
            }
        }

        /// <summary>
        /// Every time stamp shows the same duration.
        /// </summary>
        public void UpdateTimeStamp(double ts)
        {
            foreach (TimeStampControlViewModel item in this.TimeStampContainer)
            {
                item.Duration = ts;
            }
        }

        public void DeleteScaleBar(ScaleBarControlViewModel scaleBarControlViewModel)
        {
            this.ScaleBarContainer.Remove(scaleBarControlViewModel);
        }

        public void DeleteTextBlock(ViewerTextBoxViewModel viewerTextBoxViewModel)
        {
            this.TextBlockContainer.Remove(viewerTextBoxViewModel);
        }

        public void DeleteTimeStamp(TimeStampControlViewModel timeStampControlViewModel)
        {
            this.TimeStampContainer.Remove(timeStampControlViewModel);
        }
        #endregion
        /// <summary>
        /// Maps a point on a control of size Width×Height to image pixels, using the first
        /// channel's image size. Example: a 2048-wide image shown 512 wide maps p.X = 100 to 400.
        /// It then reads each channel's value at that pixel and raises both events.
        /// </summary>
        public void ImageMouseMove(Point p, double Width, double Height)
        {
            if (this.colorImageStack.ChannelImageDic.Count == 0) return;

            double w = this.colorImageStack.ChannelImageDic.First().Value.Width;
            double h = this.colorImageStack.ChannelImageDic.First().Value.Height;
            double binning = this.colorImageStack.ChannelImageDic.First().Value.Description.BinningNumber;

            Point p2 = new Point()
            {
                X = w * p.X / Width,
                Y = h * p.Y / Height
            };

            InfoImageMouseX = p2.X;
            InfoImageMouseY = p2.Y;

            // The cast truncates toward zero, so positions between -1 and 0 count as pixel 0.
            if ((int)p2.X < 0 || (int)p2.X >= w) return;
            if ((int)p2.Y < 0 || (int)p2.Y >= h) return;

            foreach (Brightness item in this.ListBrightness)
            {
                if (this.colorImageStack.ChannelImageDic.ContainsKey(item.ChannelNumber))
                {
                    //channlはchannelnumber
                    YCVImage image = this.colorImageStack.ChannelImageDic[item.ChannelNumber];
                    double px = p2.X;
                    double py = p2.Y;
                    double width = image.Width;
                    // Each channel is indexed with its own width; a channel missing from the
                    // dictionary reports null.
                    item.BrightnessValue = (int)image.data[(int)p2.X + ((int)p2.Y) * image.Width];
                }
                else
                {
                    item.BrightnessValue = null;
                }
            }
            this.BrightnessChanged(this, EventArgs.Empty);

            MouseMoveOnImageEventArg mouseMoveEventArg = new MouseMoveOnImageEventArg()
            {
                PosX = (int)p2.X,
                PosY = (int)p2.Y,
                BinningNumber = (int)binning
            };
            this.InfoImageMouseChanged(this, mouseMoveEventArg);
        }

        /// <summary>
        /// Clears every brightness value and sends null positions; BinningNumber is left at its
        /// default.
        /// </summary>
        public void ImageMouseLeave()
        {
            foreach (Brightness item in this.ListBrightness)
            {
                item.BrightnessValue = null;
            }
            this.BrightnessChanged(this, EventArgs.Empty);

            MouseMoveOnImageEventArg mouseMoveEventArg = new MouseMoveOnImageEventArg()
            {
                PosX = null,
                PosY = null
            };
            this.InfoImageMouseChanged(this, mouseMoveEventArg);
        }

        /// <summary>
        /// Crops the composite to the visible area plus a margin, snapped to multiples of step.
        /// Example: ImageWidth 2048 over a 1024-pixel source gives hScale 2; view left 850 and
        /// width 700 give source left 400 and width 300 + 200 = 500. The canvas rectangle is then
        /// 800 wide 1000. The field, not the parameter, supplies the rectangle; they are the same
        /// when called from the ImageScrollViewerRect setter.
        /// </summary>
        private void UpdateClipBitmap(BitmapSource source, RectangleModel scrollViewerRect, int step)
        {
            if (source != null)
            {
                double hScale = (double)this.ImageWidth / (double)source.PixelWidth;
                double vScale = (double)this.ImageHeight / (double)source.PixelHeight;

                int left = (int)(this.imageScrollViewerRect.TopLeftX / hScale) / step * step; //step単位に間引いて処理を軽くする
                int top = (int)(this.imageScrollViewerRect.TopLeftY / vScale) / step * step;
                int width = ((int)(this.imageScrollViewerRect.Width / hScale) / step * step) + (step * 2);
                int height = ((int)(this.imageScrollViewerRect.Height / vScale) / step * step) + (step * 2);

                // Keeps the crop inside the source; the width and height shrink when the margin
                // would run past the edge.
                if (left < 0) left = 0;
                if (top < 0) top = 0;
                if (left + width > source.PixelWidth) width = (source.PixelWidth - left);
                if (top + height > source.PixelHeight) height = (source.PixelHeight - top);

                // Same rectangle as last time: the existing crop is kept and no notification is
                // raised.
                if (this.clipImage != null && this.clipImageRect != null &&
                    clipImageRect.TopLeftX == left && clipImageRect.TopLeftY == top &&
                    clipImageRect.Width == width && clipImageRect.Height == height) return;

                this.clipImageRect = new RectangleModel(left, top, width, height);

                // A crop covering the whole source uses the source directly, without a
                // CroppedBitmap.
                if (this.clipImageRect.Width == source.PixelWidth && this.clipImageRect.Height == source.PixelHeight)
                {
                    this.ClipImage = source;
                    this.ClipImageRectFromCanvas = new RectangleModel(0, 0, this.imageWidth, this.imageHeight);
                }
                else
                {
                    Int32Rect rect = new Int32Rect();
                    rect.X = (int)this.clipImageRect.TopLeftX;
                    rect.Y = (int)this.clipImageRect.TopLeftY;
                    rect.Width = (int)this.clipImageRect.Width;
                    rect.Height = (int)this.clipImageRect.Height;
                    this.ClipImage = new CroppedBitmap(source, rect);
                    // Scales the crop back to image coordinates, so the view can place it over the
                    // full image.
                    this.ClipImageRectFromCanvas = new RectangleModel(this.clipImageRect.TopLeftX * hScale, this.clipImageRect.TopLeftY * vScale, this.clipImageRect.Width * hScale, this.clipImageRect.Height * vScale);
                }
            }
            else
            {
                // With no composite, the crop and both of its rectangles are cleared.
                this.ClipImage = null;
                this.clipImageRect = null;
                this.ClipImageRectFromCanvas = null;
            }
        }

    }
}
