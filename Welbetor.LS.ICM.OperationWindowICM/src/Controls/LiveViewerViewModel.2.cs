/*
 * View model for an image viewer. It merges one image per channel into a colour bitmap, shows
 * region outlines over it, and holds annotation tools: scale bars, text boxes and time stamps.
 * Live frames go through LiveImageUpdate to UpdateImage, which fills the shared ImageStackMerge
 * from the preview data, and then to UpdateImageByChannel, which composes BmpSource. Database
 * playback calls PreDataBaseImageUpdate, DataBaseImageUpdate and PostDataBaseImageUpdate in that
 * order: clear the stack, load images and build regions through the injected factory, then resize
 * the scale bars. Region selection follows either ObjectIDFromChart or ObjectDatas, and setting
 * one clears the other. Image size, scale limits and channel lists come from
 * ImagingProtocolProvider, so most members need it to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Threading;
using System.Collections.ObjectModel;

using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Analysis.DBManager;
using System.Windows;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Deriving from DependencyObject supplies the Dispatcher that LiveImageUpdate uses to move
    /// work onto the UI thread.
    /// </summary>
    public class LiveViewerViewModel : DependencyObject, INotifyPropertyChanged
    {
        #region PrivateField

        private bool isStageAdjustMode = false;
        private BitmapSource bmpSource;
        /// <summary>
        /// Crop rectangle in source-bitmap pixels from the last UpdateClipBitmap call. It is
        /// compared against the next computed rectangle so an unchanged view does not crop again.
        /// </summary>
        private RectangleModel clipImageRect = null;
        private BitmapSource clipImage = null;
        /// <summary>
        /// The same crop expressed in canvas units (ImageWidth by ImageHeight), so the view can
        /// place the cropped bitmap over the full image area.
        /// </summary>
        private RectangleModel clipImageRectFromCanvas = null;
        private RectangleModel imageScrollViewerRect;

        private RegionAdjustViewModel regionAdjustViewModel = null;
        private RegionsViewModel regions = null;
        private int regionWidth;
        private int regionHeight;
        private double regionScaleWidth;
        private double regionScaleHeight;

        private bool showObjectID;
        private bool showHighlightObjectID;

        #endregion

        #region UIproperty
        /// <summary>
        /// Public field behind StageAdjustToolOpacity. Writing it directly bypasses the property
        /// and raises no change notification.
        /// </summary>
        public double stageAdjustToolOpacity = 0.5;

        /// <summary>
        /// Starts at 100 and is overwritten by UpdateRegionDetail whenever a RegionAdjustViewModel
        /// is assigned.
        /// </summary>
        private int maxShowCount = 100;

        private int imageWidth;
        private int imageHeight;

        /// <summary>
        /// Start at 1 (no zoom). The ScaleX and ScaleY setters clamp later values into the
        /// camera-dependent range.
        /// </summary>
        private double scaleX = 1;
        private double scaleY = 1;

        /// <summary>
        /// Replacing any of these three collections through its setter raises no notification, so
        /// bound views keep showing the old collection. Mutate the existing instances instead.
        /// </summary>
        private ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();

        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();

        private ObservableCollection<TimeStampControlViewModel> timeStampContainer = new ObservableCollection<TimeStampControlViewModel>();

        /// <summary>
        /// Both events start with empty handlers, so they can be raised without null checks.
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = (sender, arg) => { };

        public event EventHandler BrightnessChanged = (sender, arg) => { };

        /// <summary>
        /// Map from channel number to image. The live path, the database path and the mouse
        /// brightness readout all share it, so anything left here is composited again and can be
        /// probed by the mouse.
        /// </summary>
        private ImageStackMerge colorImageStack = new ImageStackMerge();
        #endregion

        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        #region MeasureTimeProperty

        /// <summary>
        /// One-shot flag. SelectedRegions reads it, moves to the first selected region, then resets
        /// it to false.
        /// </summary>
        private bool isJump = false;
        /// <summary>
        /// Chooses which image UpdateImage takes from the preview stacks: the plane at the cursor's
        /// Z for LiveImage, MipImage for MaxImage, SumImage for anything else.
        /// </summary>
        private ZImageType viewZImageType;

        #endregion

        #region OriginalField

        private ViewModels.MeasurementViewModel measurementViewModel;

        private ImagingProtocolProvider imagingProtocolProvider;

        private MeasurementPrevirewData measurementPrevirewData;

        private string objectName = null;

        /// <summary>
        /// ObjectIDFromChart and ObjectDatas are kept exclusive by their setters, so at most one of
        /// them is non-null at a time.
        /// </summary>
        private long? objectIDFromChart = null;

        private List<ObjectData> objectDatas = null;

        #endregion

        #region FuncProperty

        /// <summary>
        /// Factory for region view models. It must be assigned before DataBaseImageUpdate. A null
        /// result there clears Regions and skips all region sizing.
        /// </summary>
        public Func<List<YRegions>, int?, ZImageType, int[], RegionsViewModel> CreateRegionViewModelList;

        #endregion

        #region DictionaryField

        /// <summary>
        /// Built lazily on first use by ToolOperationDic.
        /// </summary>
        private Dictionary<string, Action> toolOperationDic = null;

        #endregion

        #region Properties

        public ViewerViewModel ViewerViewModel { get; set; }
        public ViewerMode ViewerMode { get; set; }

        public double StageAdjustToolOpacity
        {
            get { return this.stageAdjustToolOpacity; }
            set 
            {
                this.stageAdjustToolOpacity = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("StageAdjustToolOpacity"));
            }
        }

        public bool IsStageAdjustMode
        {
            get { return this.isStageAdjustMode; }
            set 
            {
                this.isStageAdjustMode = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("IsStageAdjustMode"));
            }
        }

        public BitmapSource BmpSource
        {
            get { return this.bmpSource; }
            set
            {
                this.bmpSource = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("BmpSource"));

            }
        }

        public BitmapSource ClipImage
        {
            get { return this.clipImage; }
            set
            {
                this.clipImage = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ClipImage"));
            }
        }

        public RectangleModel ClipImageRectFromCanvas
        {
            get { return this.clipImageRectFromCanvas; }
            set 
            {
                this.clipImageRectFromCanvas = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ClipImageRectFromCanvas"));
            }

        }

        public RectangleModel ImageScrollViewerRect
        {
            get { return this.imageScrollViewerRect; }
            set 
            {
                this.imageScrollViewerRect = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ImageScrollViewerRect"));
            }
        }


        /// <summary>
        /// Unlike the other setters, this one raises no PropertyChanged. A non-null value instead
        /// copies its display settings into ShowObjectID, ShowHighlightObjectID and MaxShowCount.
        /// </summary>
        public RegionAdjustViewModel RegionAdjustViewModel
        {
            get { return this.regionAdjustViewModel; }
            set 
            {
                this.regionAdjustViewModel = value;
                if (this.regionAdjustViewModel != null) this.UpdateRegionDetail();
            }
        }

        public RegionsViewModel Regions
        {
            get { return this.regions; }
            set 
            {
                this.regions = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("Regions"));
            }
        }

        public int RegionWidth
        {
            get { return this.regionWidth; }
            set 
            {
                this.regionWidth = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("RegionWidth"));
            }
        }

        public int RegionHeight
        {
            get { return this.regionHeight; }
            set 
            {
                this.regionHeight = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("RegionHeight"));
            }
        }

        public double RegionScaleWidth
        {
            get { return this.regionScaleWidth; }
            set 
            {
                this.regionScaleWidth = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleWidth"));
            }
        }

        public double RegionScaleHeight
        {
            get { return this.regionScaleHeight; }
            set 
            {
                this.regionScaleHeight = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleHeight"));
            }
        }

        public bool ShowObjectID
        {
            get { return this.showObjectID; }
            set 
            {
                this.showObjectID = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ShowObjectID"));
            }
        }

        public bool ShowHighlightObjectID
        {
            get { return this.showHighlightObjectID; }
            set 
            {
                this.showHighlightObjectID = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ShowHighlightObjectID"));
            }
        }

        public int MaxShowCount
        {
            get { return this.maxShowCount; }
            set 
            {
                this.maxShowCount = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("MaxShowCount"));
            }
        }

        public int ImageWidth
        {
            get { return this.imageWidth; }
            set 
            {
                this.imageWidth = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
            }
        }

        public int ImageHeight
        {
            get { return this.imageHeight; }
            set
            {
                this.imageHeight = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        /// <summary>
        /// Clamps the value to [minScale, maxScale], notifies, then resizes every scale bar to
        /// ImageWidth by ImageHeight at the clamped scale. For example, with a 2048-pixel-wide
        /// camera the range is 0.0455 to 10, so assigning 20 stores 10.
        /// </summary>
        public double ScaleX
        {
            get { return this.scaleX; }
            set 
            {
                this.scaleX = value;
                if (this.scaleX < minScale)
                {
                    this.scaleX = minScale;
                }
                if (this.scaleX > maxScale)
                {
                    this.scaleX = maxScale;
                }
                this.PropertyChanged(this, new PropertyChangedEventArgs("ScaleX"));
                this.UpdateScaleBar(this.ImageWidth, this.ImageHeight, this.scaleX);
            }
        }

        /// <summary>
        /// Same clamp as ScaleX, but scale bars are not updated, because they follow ScaleX only.
        /// </summary>
        public double ScaleY
        {
            get { return this.scaleY; }
            set
            {
                this.scaleY = value;
                if (this.scaleY < minScale)
                {
                    this.scaleY = minScale;
                }
                if (this.scaleY > maxScale)
                {
                    this.scaleY = maxScale;
                }
                this.PropertyChanged(this, new PropertyChangedEventArgs("ScaleY"));
            }
        }

        /// <summary>
        /// Lower zoom limit, recomputed on each read from the first channel's camera width. Below
        /// 1000 pixels it is 1, below 1500 it is 0.5, and otherwise, or with no protocol or camera,
        /// it is 0.0455. For example, a width of 1200 gives 0.5.
        /// </summary>
        private double minScale
        {
            get 
            {
                var channel = this.MeasurementSetting != null ? this.MeasurementSetting.ChannelList.First() : null;
                var c = channel != null ? channel.CameraSetting.Camera : null;
                if (c != null && c.EffectiveHorizontalPixels_pixel < 1000)
                {
                    return 1;
                }
                if (c != null && c.EffectiveHorizontalPixels_pixel < 1500)
                {
                    return 0.5;
                }
                return 0.0455;
            }
        }

        /// <summary>
        /// Upper zoom limit: 10 when the first channel's camera is wider than 1000 pixels, else 3.
        /// A width of exactly 1000 therefore gives the range 0.5 to 3.
        /// </summary>
        private double maxScale
        {
            get 
            {
                var channel = this.MeasurementSetting != null ? this.MeasurementSetting.ChannelList.First() : null;
                var c = channel != null ? channel.CameraSetting.Camera : null;
                if (c != null && c.EffectiveHorizontalPixels_pixel > 1000)
                {
                    return 10;
                }
                return 3;
            }
            
        }

        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer
        {
            get { return this._scaleBarContainer; }
            set { this._scaleBarContainer = value; }
        }

        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer
        {
            get { return this.textBlockContainer; }
            set { this.textBlockContainer = value; }
        }

        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer
        {
            get { return this.timeStampContainer; }
            set { this.timeStampContainer = value; }
        }

        public double InfoImageMouseX { get; set; }

        public double InfoImageMouseY { get; set; }

        public ObservableCollection<Brightness> ListBrightness { get; set; }

        public bool IsJump
        {
            get { return isJump; }
            set { isJump = value; }
        }

        public ZImageType ViewZImageType
        {
            get { return viewZImageType; }
            set { viewZImageType = value; }
        }

        /// <summary>
        /// Each assignment subscribes to the status event of the new instance, so a null value
        /// cannot be assigned. CloseingViewerWindow detaches the handler.
        /// </summary>
        public ViewModels.MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                this.measurementViewModel = value;
                this.measurementViewModel.MeasurementStatusChanged +=
                    new EventHandler(measurementViewModel_MeasurementStatusChanged);
            }
        }

        /// <summary>
        /// On reaching Ready, scale bars are resized to the first channel's camera frame at the
        /// current ScaleX. This needs a protocol with at least one channel.
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            if (this.measurementViewModel.MeasurementStatus == EMeasurementStatus.Ready)
            {
                this.UpdateScaleBar(
                    this.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel,
                    this.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel,
                    this.ScaleX);
            }
        }

        /// <summary>
        /// A non-null provider immediately sets ImageWidth and ImageHeight from its selected
        /// channel's camera, raising their notifications. A null provider leaves the previous sizes
        /// in place.
        /// </summary>
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get { return this.imagingProtocolProvider; }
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
        /// Null when no provider is set. minScale and maxScale then fall back to their defaults.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                if (this.imagingProtocolProvider == null) return null;
                return this.imagingProtocolProvider.Protocol;
            }
        }

        /// <summary>
        /// Subscribes so that clearing the preview stacks also empties the merged stack, and stale
        /// planes are not composited or probed later.
        /// </summary>
        public MeasurementPrevirewData MeasurementPrevirewData
        {
            get { return this.measurementPrevirewData; }
            set 
            { 
                this.measurementPrevirewData = value;
                this.measurementPrevirewData.ChannelImageStacksCleared += new EventHandler(measurementPrevirewData_ChannelImageStacksCleared);
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        private void measurementPrevirewData_ChannelImageStacksCleared(object sender, EventArgs e)
        {
            this.colorImageStack.ChannelImageDic.Clear();
        }

        #endregion

        #region method

        /// <summary>
        /// Detaches both event handlers, so this view model stops reacting to the shared preview
        /// data and measurement state. It then drops the displayed bitmap and the merged images.
        /// </summary>
        public void CloseingViewerWindow()
        {
            if (this.measurementPrevirewData != null) this.measurementPrevirewData.ChannelImageStacksCleared -= this.measurementPrevirewData_ChannelImageStacksCleared;
            if (this.measurementViewModel != null) this.measurementViewModel.MeasurementStatusChanged
                    -= this.measurementViewModel_MeasurementStatusChanged;

            this.BmpSource = null;
            this.colorImageStack.ChannelImageDic.Clear();
        }

        /// <summary>
        /// On the dispatcher thread the image updates synchronously. From any other thread the
        /// update is queued with BeginInvoke, and this call returns before the image changes.
        /// </summary>
        public void LiveImageUpdate(FootPrintCursor footPrintCursor)
        {
            if (UtilExpress.IsDispatcherThread(Thread.CurrentThread))
            {
                this.UpdateImage(footPrintCursor);
            }
            else
            {
                Action<FootPrintCursor> action = this.UpdateImage;
                this.Dispatcher.BeginInvoke(action, footPrintCursor);
            }
        }

        public ImageStackMerge ColorImageStack
        {
            get { return this.colorImageStack; }
        }

        /// <summary>
        /// Refreshes the merged stack for the cursor position, then recomposes the bitmap. Each
        /// stage swallows its own exceptions, so a failure while picking images still lets the
        /// composite run with whatever the stack already holds.
        /// </summary>
        public void UpdateImage(FootPrintCursor footPrintCursor)
        {
            try
            {
                if (this.viewZImageType == ZImageType.LiveImage)
                {
                    // In live mode every channel is revisited. A channel with no plane at this Z
                    // is removed rather than kept, so a plane from an earlier Z is never shown
                    // mixed with the current one.
                    foreach (var ch in this.measurementPrevirewData.ChannelImageStacks.Keys)
                    {
                        if (this.measurementPrevirewData.ChannelImageStacks[ch].ContainsKey(footPrintCursor.Z))
                        {
                            this.colorImageStack.ChannelImageDic[ch] = this.measurementPrevirewData.ChannelImageStacks[ch][footPrintCursor.Z];
                        }
                        else
                        {
                            this.colorImageStack.ChannelImageDic.Remove(ch);
                        }
                    }
                }
                else if (this.viewZImageType == ZImageType.MaxImage)
                {
                    // Projection modes replace only the cursor's current channel. Other channels
                    // keep whatever entry they already had in the stack.
                    YCVImage image = this.measurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].MipImage;
                    this.colorImageStack.ChannelImageDic[footPrintCursor.CurrentChannel.Number] = image;
                }
                else
                {
                    YCVImage image = this.measurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].SumImage;
                    this.colorImageStack.ChannelImageDic[footPrintCursor.CurrentChannel.Number] = image;
                }
            }
            catch
            {
                // 無視
            }
            try
            {
                this.UpdateImageByChannel();
            }
            catch
            {
                // 無視
            }
        }


        /// <summary>
        /// BmpSource is cleared before compositing, so a failed composite leaves the view empty
        /// rather than showing the previous frame. The channel list must actually be a
        /// List&lt;Channel&gt; for the cast to succeed.
        /// </summary>
        public void UpdateImageByChannel()
        {
            BitmapSource bmpSource = null;
            this.BmpSource = null;
            try
            {
                bmpSource = this.colorImageStack.GetColorCompositImage((List<Channel>)this.MeasurementSetting.ChannelList);
            }
            catch
            { }
            try
            {
                this.BmpSource = bmpSource;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string ObjectName
        {
            get { return this.objectName; }
            set { this.objectName = value; }
        }

        public long? ObjectIDFromChart
        {
            get { return this.objectIDFromChart; }
            set 
            {
                this.objectIDFromChart = value;
                this.objectDatas = null;
            }
        }

        /// <summary>
        /// Assigning a list clears ObjectIDFromChart, just as assigning an ID clears this list, so
        /// UpdateRegion and DataBaseImageUpdate see at most one selection source.
        /// </summary>
        public List<ObjectData> ObjectDatas
        {
            get { return this.objectDatas; }
            set 
            {
                this.objectDatas = value;
                this.objectIDFromChart = null;
            }
        }

        /// <summary>
        /// Reapplies the view settings to the current regions, then selects them in priority order:
        /// a single chart object ID, then the object list, else the regions as the settings left
        /// them. RegionAdjustViewModel must be non-null.
        /// </summary>
        public void UpdateRegion()
        {
            if (this.regions == null)
            {
                return;
            }

            // Passing the field by ref lets SetViewSetting replace the regions object directly,
            // without going through the Regions setter and its notification.
            this.RegionAdjustViewModel.SetViewSetting(ref this.regions);

            if (this.ObjectIDFromChart != null)
            {
                this.SelectedRegion(this.ObjectIDFromChart.Value);
            }
            else if (this.ObjectDatas != null)
            {
                this.SelectedMultiRegions();
            }
            else
            {
                this.Regions.UpdateRegionView();
            }
        }

        /// <summary>
        /// Needs RegionAdjustViewModel to be non-null. The setter of that property calls this only
        /// after checking.
        /// </summary>
        public void UpdateRegionDetail()
        {
            this.ShowObjectID = this.RegionAdjustViewModel.ShowObjectID;
            this.ShowHighlightObjectID = this.RegionAdjustViewModel.ShowObjectID;
            this.MaxShowCount = this.RegionAdjustViewModel.MaxShowCount;
        }

        /// <summary>
        /// Finds the regions matching ObjectName and the given ID, then applies them through
        /// SelectedRegions, including the optional jump.
        /// </summary>
        public void SelectedRegion(long objectID)
        {
            if (this.Regions == null || this.Regions.Count == 0)
            {
                return;
            }
            var selectItem = this.Regions.GetRegionViewModels(this.ObjectName, objectID);
            this.SelectedRegions(selectItem);
        }

        /// <summary>
        /// A non-null set makes exactly its members visible, so an empty set hides every region. A
        /// null set instead restores visibility from the view settings.
        /// </summary>
        public void SelectedRegions(HashSet<RegionViewModel> selectItem)
        {
            if (this.regions == null)
            {
                return;
            }

            if (selectItem != null)
            {
                foreach (var region in this.Regions)
                {
                    region.Visibility = (selectItem != null && selectItem.Contains(region))
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                this.RegionAdjustViewModel.SetViewSetting(ref this.regions);
            }

            this.Regions.UpdateRegionView();

            // The jump happens only when something was selected. If the set was empty, isJump
            // stays true for the next selection. A HashSet has no defined order, so with several
            // matches any of them may be the jump target. MoveToSingleRegion must be assigned
            // whenever IsJump is set.
            if (selectItem != null && selectItem.Count > 0 && this.isJump)
            {
                this.MoveToSingleRegion(selectItem.First());
                this.isJump = false;
            }
        }

        /// <summary>
        /// Collects the ObjectNumber of each entry in ObjectDatas, shows only the regions found for
        /// them under ObjectName, and hides the rest. Unlike SelectedRegions it never jumps.
        /// </summary>
        private void SelectedMultiRegions()
        {
            if (this.Regions == null || this.Regions.Count == 0)
            {
                return;
            }
            var data = this.ObjectDatas.Select(data2 => data2.ObjectNumber);
            HashSet<RegionViewModel> selectItem = new HashSet<RegionViewModel>();
            foreach (var region in this.Regions.GetRegionViewModels(this.ObjectName, data.ToList()))
            {
                selectItem.Add(region);
            }

            foreach (var region in this.Regions)
            {
                region.Visibility = (selectItem != null && selectItem.Contains(region))
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            this.Regions.UpdateRegionView();
        }
        public Action<RegionViewModel> MoveToSingleRegion { get; set; }

        public void PreDataBaseImageUpdate()
        {
            this.ColorImageStack.ChannelImageDic.Clear();
        }

        /// <summary>
        /// Images are written into the merged stack by their channel number. Channels missing from
        /// this batch keep their old images unless PreDataBaseImageUpdate cleared the stack first.
        /// </summary>
        public void DataBaseImageUpdate(
            List<YCVImage> databaseimages,
            List<YRegions> regions,
            int? zIndex,
            int[] zSeries
            )
        {
            // 前回分を消去
            this.BmpSource = null;
            if (databaseimages != null && databaseimages.Count > 0)
            {
                foreach (var image in databaseimages)
                {
                    this.ColorImageStack.ChannelImageDic[image.Description.ChannelNumber] = image;
                }
                var bmpSource = this.ColorImageStack.GetColorCompositImage((List<Channel>)this.MeasurementSetting.ChannelList);

                this.BmpSource = bmpSource;
            }
            else
            {
                this.BmpSource = null;
            }

            // The factory receives the raw region lists, Z index, current Z image type and Z
            // series. When it returns a model, the regions list must be non-empty because its
            // first entry sets the region size.
            var regionviewmodel = this.CreateRegionViewModelList(regions, zIndex, this.ViewZImageType, zSeries);

            if (regionviewmodel == null)
            {
                this.Regions = null;
                return;
            }
            else
            {
                var yregion = regions.First();
                this.RegionWidth = yregion.Width;
                this.RegionHeight = yregion.Height;
                // Ratio of canvas size to region-grid size, used to scale outlines onto the image.
                // For example, ImageWidth 2048 over region width 512 gives 4.0.
                this.RegionScaleWidth = this.ImageWidth / (double)yregion.Width;
                this.RegionScaleHeight = this.ImageHeight / (double)yregion.Height;

                this.Regions = regionviewmodel;

                // Reapplies any pending selection to the new regions. The two selection sources
                // are exclusive, so at most one of these branches runs.
                if (this.ObjectIDFromChart != null)
                {
                    this.SelectedRegion(this.ObjectIDFromChart.Value);
                }
                if (this.ObjectDatas != null)
                {
                    this.SelectedMultiRegions();
                }
            }
        }

        /// <summary>
        /// Called after a database update so scale bars match the current image size and ScaleX.
        /// </summary>
        public void PostDataBaseImageUpdate()
        {

            this.UpdateScaleBar(this.ImageWidth, this.ImageHeight, this.ScaleX);
        }

        /// <summary>
        /// Event handler that refreshes the image size from the selected channel's camera and tells
        /// each scale bar the new frame size.
        /// </summary>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            this.ImageWidth = this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            this.ImageHeight = this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;
            foreach (var scalbar in this.ScaleBarContainer)
            {
                scalbar.UpdateScale(
                    this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel,
                    this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel);
            }
        }

        /// <summary>
        /// Clears the annotation tools, the displayed bitmap, the merged stack through its own
        /// Clear, and all region and selection state.
        /// </summary>
        public void Reset()
        {
            this.ClearTool();

            this.BmpSource = null;
            this.ColorImageStack.Clear();

            ObjectDataReset();
        }

        public void ObjectDataReset()
        {
            this.Regions = null;
            this.ObjectName = null;
            this.ObjectIDFromChart = null;
            this.ObjectDatas = null;
        }

        /// <summary>
        /// Valid keys are "ScaleBar", "TextBox", "TimeStamp" and "Clear". Any other key throws
        /// KeyNotFoundException, and a null parameter throws on ToString.
        /// </summary>
        public void ToolOperation(string parameter)
        {
            this.ToolOperationDic[parameter.ToString()].Invoke();
        }

        private Dictionary<string, Action> ToolOperationDic
        {
            get
            {
                if (this.toolOperationDic == null)
                {
                    this.toolOperationDic = new Dictionary<string, Action>()
                    {
                        {"ScaleBar", () => this.AddScaleBar()},
                        {"TextBox", () => this.AddTextBlock()},
                        {"TimeStamp", () => this.AddTimeStamp()},
                        {"Clear", () => this.ClearTool()}
                    };

                }
                return toolOperationDic;
            }
        }

        /// <summary>
        /// The new scale bar starts at the selected channel's camera frame and the current ScaleX.
        /// Its Delete callback removes it from the container. In both measurement-result modes it
        /// also records the context's current magnification ratio, so MeasurementContextViewModel
        /// must be set there.
        /// </summary>
        public void AddScaleBar()
        {
            var camera = this.ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera;
            var scalebarControlViewModel = new ScaleBarControlViewModel(
                this.ImagingProtocolProvider,
                camera.EffectiveHorizontalPixels_pixel,
                camera.EffectiveVerticalPixels_pixel,
                this.ViewerMode,
                this.ScaleX);

            scalebarControlViewModel.Delete = (scalebar => this.DeleteScaleBar(scalebar));
            if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline)
            {
                scalebarControlViewModel.PastMagnificationRatio = this.MeasurementContextViewModel.CurrentMagnificationRatio;
            }
            this.ScaleBarContainer.Add(scalebarControlViewModel);
        }

        /// <summary>
        /// The Delete callback lets the text box remove itself from TextBlockContainer.
        /// </summary>
        public void AddTextBlock()
        {
            var textblockViewModel = new ViewerTextBoxViewModel();
            textblockViewModel.Delete = textblockcontrol => this.DeleteTextBlock(textblockcontrol);
            this.TextBlockContainer.Add(textblockViewModel);
        }

        /// <summary>
        /// The Delete callback lets the time stamp remove itself from TimeStampContainer.
        /// </summary>
        public void AddTimeStamp()
        {
            var timestampviewmodel = new TimeStampControlViewModel();
            timestampviewmodel.Delete = timestampcontrol => this.DeleteTimeStamp(timestampcontrol);
            this.TimeStampContainer.Add(timestampviewmodel);
        }

        public void ClearTool()
        {
            this.ScaleBarContainer.Clear();
            this.TextBlockContainer.Clear();
            this.TimeStampContainer.Clear();
        }

        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale)
        {
            foreach (var scaleBarControlViewModel in this.ScaleBarContainer)
            {
                scaleBarControlViewModel.UpdateScale(frameWidth, frameHeight, scale);
            }
        }

        /// <summary>
        /// Every time stamp on the viewer receives the same duration value.
        /// </summary>
        public void UpdateTimeStamp(double ts)
        {
            foreach (var timeStampViewModel in this.TimeStampContainer)
            {
                timeStampViewModel.Duration = ts;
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

        /// <summary>
        /// Converts a point in display units to image pixels using the first merged image's size.
        /// For example, a 2048-pixel-wide image shown 1024 units wide maps p.X 300 to 600. Nothing
        /// happens while the stack is empty, and ListBrightness must be non-null.
        /// </summary>
        public void ImageMouseMove(Point p, double Width, double Height)
        {
            if (this.colorImageStack.ChannelImageDic.Count == 0) return;
            double width = this.colorImageStack.ChannelImageDic.First().Value.Width;
            double height =this.colorImageStack.ChannelImageDic.First().Value.Height;
            int bin = this.colorImageStack.ChannelImageDic.First().Value.Description.BinningNumber;
            Point Pos = new Point()
            {
                X = width * p.X / Width,
                Y = height * p.Y / Height
            };
            // Stored before the bounds check, so these can hold positions outside the image even
            // when no events are raised.
            this.InfoImageMouseX = Pos.X;
            this.InfoImageMouseY = Pos.Y;
            // The (int) cast truncates toward zero, so positions between -1 and 0 still count as
            // pixel 0. Anything outside the first image's bounds returns without updating
            // brightness or raising events.
            if ((int)Pos.X < 0) return;
            if ((int)Pos.X >= width) return;
            if ((int)Pos.Y < 0) return;
            if ((int)Pos.Y >= height) return;
            foreach (var item in this.ListBrightness)
            {
                if (this.colorImageStack.ChannelImageDic.ContainsKey(item.ChannelNumber))
                {
                    var image = this.colorImageStack.ChannelImageDic[item.ChannelNumber];
                    // Pixels are stored row by row, so the index is x plus y times that image's
                    // own width. Channels absent from the stack show no value.
                    item.BrightnessValue = (int)image.data[(int)Pos.X + ((int)Pos.Y * image.Width)];
                }
                else
                {
                    item.BrightnessValue = null;
                }
            }
            this.BrightnessChanged(this, EventArgs.Empty);
            this.InfoImageMouseChanged(this, new MouseMoveOnImageEventArg { PosX = (int)Pos.X, PosY = (int)Pos.Y, BinningNumber = bin });
        }

        /// <summary>
        /// Clears every brightness value and reports a null position, with BinningNumber left at
        /// its default.
        /// </summary>
        public void ImageMouseLeave()
        {
            foreach (var item in this.ListBrightness)
            {
                item.BrightnessValue = null;
            }
            this.BrightnessChanged(this, EventArgs.Empty);
            this.InfoImageMouseChanged(this, new MouseMoveOnImageEventArg { PosX = null, PosY = null });
        }
        #endregion

        /// <summary>
        /// Crops the source bitmap to the visible scroll area, in steps of `step` pixels. The
        /// origin is snapped down to a multiple of step, and the size is snapped and padded by two
        /// steps. For example, canvas 2048 over source 1024 gives a ratio of 2. TopLeftX 301
        /// becomes 150, snapped to 148 with step 4. A view width of 500 becomes 250, then 248 plus
        /// 8, giving 256. step must be positive, because it divides.
        /// </summary>
        private void UpdateClipBitmap(BitmapSource source, RectangleModel scrollViewerRect, int step)
        {
            if (source != null && this.imageScrollViewerRect != null)
            {
                double scaleWidth = (double)this.ImageWidth / (double)source.PixelWidth;
                double scaleHeight = (double)this.ImageHeight / (double)source.PixelHeight;

                int x = (int)(this.imageScrollViewerRect.TopLeftX / scaleWidth) / step * step;
                int y = (int)(this.imageScrollViewerRect.TopLeftY / scaleHeight) / step * step;
                int width = (int)(this.imageScrollViewerRect.Width / scaleWidth) / step * step + step * 2;
                int height_ = (int)(this.imageScrollViewerRect.Height / scaleHeight) / step * step + step * 2;

                // The origin is clamped at zero, and the size is then trimmed so the rectangle
                // ends inside the source. CroppedBitmap needs the range within the bitmap.
                if (x < 0) { x = 0; }
                if (y < 0) { y = 0; }

                if (x + width > source.PixelWidth)
                {
                    width = source.PixelWidth - x;
                }
                if (y + height_ > source.PixelHeight)
                {
                    height_ = source.PixelHeight - y;
                }

                // An unchanged rectangle keeps the existing clip and raises no notifications.
                if (this.clipImage != null && this.clipImageRect != null)
                {
                    if (this.clipImageRect.TopLeftX == x &&
                        this.clipImageRect.TopLeftY == y &&
                        this.clipImageRect.Width == width &&
                        this.clipImageRect.Height == height_)
                    {
                        return;
                    }
                }

                this.clipImageRect = new RectangleModel((double)x, (double)y, (double)width, (double)height_);

                // When the crop covers the whole source, the source is used directly and the
                // canvas rectangle is the full image, so no CroppedBitmap is needed.
                if (this.clipImageRect.Width == source.PixelWidth &&
                    this.clipImageRect.Height == source.PixelHeight)
                {
                    this.ClipImage = source;
                    this.ClipImageRectFromCanvas = new RectangleModel(0, 0, this.imageWidth, this.imageHeight);
                    return;
                }

                Int32Rect range = new Int32Rect();
                range.X = (int)this.clipImageRect.TopLeftX;
                range.Y = (int)this.clipImageRect.TopLeftY;
                range.Width = (int)this.clipImageRect.Width;
                range.Height = (int)this.clipImageRect.Height;
                this.ClipImage = new CroppedBitmap(source, range);
                // The canvas rectangle scales the pixel crop back by the same ratios. In the
                // example, an origin of 148 maps to 296 canvas units.
                this.ClipImageRectFromCanvas = new RectangleModel(this.clipImageRect.TopLeftX * scaleWidth, this.clipImageRect.TopLeftY * scaleHeight, this.clipImageRect.Width * scaleWidth, this.clipImageRect.Height * scaleHeight);
            }
            else
            {
                // Without a source or a scroll rectangle, all clip state is reset, so the next
                // call always crops again.
                this.ClipImage = null;
                this.clipImageRect = null;
                this.ClipImageRectFromCanvas = null;
            }
        }
    }
}
