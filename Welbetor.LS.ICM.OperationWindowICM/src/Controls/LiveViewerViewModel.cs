/*
 * Holds the state a WPF image viewer binds to: the composite bitmap, zoom scales, region overlays
 * and the overlay tools (cell sampling position, scale bar, text box, time stamp). Images arrive
 * along two paths. Live preview stacks come in through LiveImageUpdate and UpdateImage. Stored
 * images come in through PreDataBaseImageUpdate, DataBaseImageUpdate and PostDataBaseImageUpdate.
 * Both paths fill the per-channel dictionary in colorImageStack, which is then composed into
 * BmpSource. Region overlays come from the injected CreateRegionViewModelList delegate and are
 * filtered either by one object ID or by a list of object data, never both. Camera pixel counts
 * from ImagingProtocolProvider drive ImageWidth/ImageHeight, the zoom limits and the sizing of the
 * tools, and the event subscriptions made in two property setters are released only in
 * CloseingViewerWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using Welbetor.LS.ICM.Model.Models;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.ImageLib.Images;
using System.Windows;
using System.Threading;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using System.Windows.Input;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using System.Windows.Controls;
using Welbetor.LS.ICM.Analysis.DBManager;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls {
    /// <summary>
    /// ビューワーのViewModel
    /// </summary>
    public class LiveViewerViewModel : DependencyObject, INotifyPropertyChanged {

        #region メンバー変数

        /// <summary>
        /// Starts at 100 and is overwritten from RegionAdjustViewModel whenever UpdateRegionDetail
        /// runs.
        /// </summary>
        private int maxShowCount = 100;
        private bool isStageAdjustMode = false;
        /// <summary>
        /// Backing value for StageAdjustToolOpacity; only the property setter raises a change
        /// notification, a direct write to this field does not.
        /// </summary>
        public double stageAdjustToolOpacity = 0.5;
        private BitmapSource bmpSource;
        /// <summary>
        /// Last crop rectangle in source-bitmap pixels; UpdateClipBitmap compares against it to
        /// skip re-cropping when the visible area maps to the same rectangle.
        /// </summary>
        private RectangleModel clipImageRect = null;
        private BitmapSource clipImage = null;
        /// <summary>
        /// The current crop rectangle expressed in ImageWidth/ImageHeight coordinates, so the view
        /// can place ClipImage over the full-size canvas.
        /// </summary>
        private RectangleModel clipImageRectFromCanvas = null;
        private RectangleModel imageScrollViewerRect = null;
        private RegionAdjustViewModel regionAdjustViewModel;
        /// <summary>
        /// Zoom factors; the setters clamp them into the camera-dependent range given by minScale
        /// and maxScale.
        /// </summary>
        private double scaleX = 1.0;
        private double scaleY = 1.0;
        private RegionsViewModel regions;
        private int regionWidth;
        private int regionHeight;
        /// <summary>
        /// Ratio of camera image size to region-map size, set in DataBaseImageUpdate so region
        /// overlays drawn in region coordinates line up with the image.
        /// </summary>
        private double regionScaleWidth;
        private double regionScaleHeight;
        private bool showObjectID;
        private bool showHighlightObjectID;
        /// <summary>
        /// Effective camera pixel counts of the selected channel, copied in by the
        /// ImagingProtocolProvider setter and by ChannelRegisted.
        /// </summary>
        private int imageWidth;
        private int imageHeight;

        /// <summary>
        /// One-shot request: SelectedRegions moves the view to the first selected region when this
        /// is true and then clears it.
        /// </summary>
        private bool isJump = false;
        /// <summary>
        /// Picks what UpdateImage shows: the slice at the cursor's Z, the MIP image, or otherwise
        /// the sum image.
        /// </summary>
        private ZImageType viewZImageType;
        /// <summary>
        /// Channel images keyed by channel number, merged into one color composite; the clone
        /// method gives each copy its own instance.
        /// </summary>
        private ImageStackMerge colorImageStack = new ImageStackMerge();
        private MeasurementViewModel measurementViewModel;
        private ImagingProtocolProvider imagingProtocolProvider = null;
        private MeasurementPrevirewData measurementPrevirewData = null;
        private ImageViewerParameter imageViewerParameter;

        private string objectName;
        /// <summary>
        /// objectIDFromChart and objectDatas are kept mutually exclusive: each property setter
        /// nulls the other field, so at most one selection filter is active.
        /// </summary>
        private long? objectIDFromChart = null;
        private List<ObjectData> objectDatas = null;

        /// <summary>
        /// Factory supplied by the owner; DataBaseImageUpdate calls it without a null check, so it
        /// has to be assigned before database images are loaded.
        /// </summary>
        public Func<List<YRegions>, int?, ZImageType, int[], RegionsViewModel> CreateRegionViewModelList;
        #endregion

        /// <summary>
        /// Overlay tool view models shown on the viewer; at most one cell sampling position is
        /// allowed, the other tool types have no limit.
        /// </summary>
        private ObservableCollection<CellSamplingPositionControlViewModel> _cellSamplingPositionContainer = new ObservableCollection<CellSamplingPositionControlViewModel>();
        private ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();
        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();
        private ObservableCollection<TimeStampControlViewModel> timeStampContainer = new ObservableCollection<TimeStampControlViewModel>();
        /// <summary>
        /// Built lazily by ToolOperationDic; reset to null in clones so the lambdas get rebuilt
        /// against the clone.
        /// </summary>
        private Dictionary<string, Action> toolOperationDic;

        #region コンストラクター
        /// <summary>
        /// Everything else is supplied through properties after construction; the events start with
        /// empty handlers, so they can be raised without null checks.
        /// </summary>
        public LiveViewerViewModel() {}
        #endregion

        #region プロパティー

        public ViewerMode ViewerMode { get; set; }

        public double StageAdjustToolOpacity {
            get
            {
                return stageAdjustToolOpacity;
            }
            set
            {
                stageAdjustToolOpacity = value;
                PropertyChanged(this, new PropertyChangedEventArgs("StageAdjustToolOpacity"));
            }
        }

        public bool IsStageAdjustMode {
            get
            {
                return isStageAdjustMode;
            }
            set
            {
                isStageAdjustMode = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IsStageAdjustMode"));
                // IsDoubleClickToPreviewImage is derived from this flag, so its change is
                // announced as well.
                PropertyChanged(this, new PropertyChangedEventArgs("IsDoubleClickToPreviewImage"));
            }
        }

        public bool IsDoubleClickToPreviewImage {
            get
            {
                // Reads ImageViewerParameter directly, so that property must be set before a
                // binding asks for this value.
                return ImageViewerParameter.IsPreviewWithDoubleClick || IsStageAdjustMode;
            }
        }

        public BitmapSource BmpSource {
            get
            {
                return bmpSource;
            }
            set
            {
                bmpSource = value;
                PropertyChanged(this, new PropertyChangedEventArgs("BmpSource"));
            }
        }

        public BitmapSource ClipImage {
            get
            {
                return clipImage;
            }
            set
            {
                clipImage = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ClipImage"));
            }
        }

        public RectangleModel ClipImageRectFromCanvas {
            get
            {
                return clipImageRectFromCanvas;
            }
            set
            {
                clipImageRectFromCanvas = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ClipImageRectFromCanvas"));
            }
        }

        public RectangleModel ImageScrollViewerRect {
            get
            {
                return imageScrollViewerRect;
            }
            set
            {
                imageScrollViewerRect = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageScrollViewerRect"));
            }
        }

        public RegionAdjustViewModel RegionAdjustViewModel {
            get
            {
                return regionAdjustViewModel;
            }
            set
            {
                regionAdjustViewModel = value;
                // A null value is stored but skips the sync of display options.
                if (regionAdjustViewModel == null)
                    return;
                // Copies the object-ID visibility and maximum count from the adjust view model
                // into this viewer's bindable properties.
                UpdateRegionDetail();
            }
        }

        public RegionsViewModel Regions {
            get
            {
                return regions;
            }
            set
            {
                regions = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Regions"));
            }
        }

        public int RegionWidth {
            get
            {
                return regionWidth;
            }
            set
            {
                regionWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionWidth"));
            }
        }

        public int RegionHeight {
            get
            {
                return regionHeight;
            }
            set
            {
                regionHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionHeight"));
            }
        }

        public double RegionScaleWidth {
            get
            {
                return regionScaleWidth;
            }
            set
            {
                regionScaleWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleWidth"));
            }
        }

        public double RegionScaleHeight {
            get
            {
                return regionScaleHeight;
            }
            set
            {
                regionScaleHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("RegionScaleHeight"));
            }
        }

        public bool ShowObjectID {
            get
            {
                return showObjectID;
            }
            set
            {
                showObjectID = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ShowObjectID"));
            }
        }

        public bool ShowHighlightObjectID {
            get
            {
                return showHighlightObjectID;
            }
            set
            {
                showHighlightObjectID = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ShowHighlightObjectID"));
            }
        }

        public int MaxShowCount {
            get
            {
                return maxShowCount;
            }
            set
            {
                maxShowCount = value;
                PropertyChanged(this, new PropertyChangedEventArgs("MaxShowCount"));
            }
        }

        public int ImageWidth {
            get
            {
                return imageWidth;
            }
            set
            {
                imageWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
            }
        }

        public int ImageHeight {
            get
            {
                return imageHeight;
            }
            set
            {
                imageHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        public double ScaleX {
            get
            {
                return scaleX;
            }
            set
            {
                scaleX = value;
                // Clamp example: a 1200-pixel-wide camera gives the range 0.5 to 10.0, so a
                // requested 20 is stored as 10 and 0.2 as 0.5.
                if (scaleX < minScale)
                    scaleX = minScale;

                if (scaleX > maxScale)
                    scaleX = maxScale;

                PropertyChanged(this, new PropertyChangedEventArgs("ScaleX"));
                // Scale bars are refreshed only from the horizontal scale, using ImageWidth and
                // ImageHeight as the frame size.
                UpdateScaleBar(ImageWidth,ImageHeight,scaleX);
            }
        }

        public double ScaleY {
            get
            {
                return scaleY;
            }
            set
            {
                scaleY = value;

                if (scaleY < minScale)
                    scaleY = minScale;

                if (scaleY > maxScale)
                    scaleY = maxScale;

                PropertyChanged(this, new PropertyChangedEventArgs("ScaleY"));
            }
        }

        /// <summary>
        /// Lower zoom bound from the first channel's camera width: under 1000 pixels gives 1.0,
        /// under 1500 gives 0.5, and wider cameras or no camera at all give 0.0455.
        /// </summary>
        private double minScale
        {
            get
            {
                // With no provider, MeasurementSetting is null and the ?. chain yields no camera;
                // when a protocol exists its channel list must hold a channel, since First()
                // throws on an empty list.
                Channel firstChannel = MeasurementSetting?.ChannelList.First();
                ICameraAccessor camera = firstChannel?.CameraSetting.Camera;
                if (camera != null && camera.EffectiveHorizontalPixels_pixel < 1000)
                    return 1.0;
                else if (camera != null && camera.EffectiveHorizontalPixels_pixel < 1500)
                    return 0.5;
                return 0.0455;
            } 
        }

        /// <summary>
        /// Upper zoom bound: cameras wider than 1000 pixels get 10.0, while exactly 1000 pixels or
        /// no camera get 3.0; a 1000-pixel camera therefore ends up with the range 0.5 to 3.0.
        /// </summary>
        private double maxScale
        {
            get
            {
                Channel firstChannel = MeasurementSetting?.ChannelList.First();
                ICameraAccessor camera = firstChannel?.CameraSetting.Camera;
                if (camera != null && camera.EffectiveHorizontalPixels_pixel > 1000)
                    return 10.0;
                return 3.0;
            } 
        }

        /// <summary>
        /// ビューワー上のセルサンプリング位置エリア
        /// </summary>
        public ObservableCollection<CellSamplingPositionControlViewModel> CellSamplingPositionContainer
        {
            // The container setters raise no notification; they exist so that
            // CopyInstanceOfUseOtherControl can give a clone its own collections.
            get { return _cellSamplingPositionContainer; }
            set { _cellSamplingPositionContainer = value; }
        }

        /// <summary>
        /// ビューワー上のスケールバーエリア
        /// </summary>
        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer
        {
            get { return _scaleBarContainer; }
            set { _scaleBarContainer = value; }
        }

        /// <summary>
        /// ビューワー上のテキストボックスエリア
        /// </summary>
        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer
        {
            get { return textBlockContainer; }
            set { textBlockContainer = value; }
        }

        /// <summary>
        /// ビューワー上のタイムスタンプエリア
        /// </summary>
        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer
        {
            get { return timeStampContainer; }
            set { timeStampContainer = value; }
        }

        /// <summary>
        /// Last mouse position in image pixels, written by ImageMouseMove even when the point lies
        /// outside the image.
        /// </summary>
        public double InfoImageMouseX{ get;set; }
        public double InfoImageMouseY{ get;set; }

        /// <summary>
        /// Defaults to returning null, in which case AddCellSamplingPosition leaves a new marker at
        /// its default canvas position.
        /// </summary>
        public Func<Point?> GetCenterOfImageViewArea{ get;set; } = () => { return null; };
        /// <summary>
        /// Per-channel readouts filled by ImageMouseMove and cleared by ImageMouseLeave; both loop
        /// over it, so it must be assigned before mouse events arrive.
        /// </summary>
        public ObservableCollection<Brightness> ListBrightness{ get; set; }

        public bool IsJump
        {
            get
            {
                return isJump;
            }
            set
            {
                isJump = value;
            }
        }

        /// <summary>
        /// Plain setter with no notification; the new type takes effect on the next UpdateImage or
        /// DataBaseImageUpdate call.
        /// </summary>
        public ZImageType ViewZImageType
        {
            get
            {
                return viewZImageType;
            }
            set
            {
                viewZImageType = value;
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                // Subscribes to the assigned instance without detaching any earlier one;
                // CloseingViewerWindow detaches only from whichever instance is current when it
                // runs.
                measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
            }
        }

        /// <summary>
        /// When measurement returns to idle, the scale bars are resized from the first channel's
        /// camera pixel counts instead of ImageWidth/ImageHeight.
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e) {
            if (measurementViewModel.MeasurementStatus == EMeasurementStatus.Idle) {
                Channel firstChannel = MeasurementSetting.ChannelList.First();
                ICameraAccessor camera = firstChannel.CameraSetting.Camera;
                UpdateScaleBar(camera.EffectiveHorizontalPixels_pixel, camera.EffectiveVerticalPixels_pixel, ScaleX);
            }
            // Raised on every status change, so bound views query double-click availability again.
            PropertyChanged(this, new PropertyChangedEventArgs("IsDoubleClickToPreviewImage"));
        }

        public ImagingProtocolProvider ImagingProtocolProvider {
            get { return imagingProtocolProvider; }
            set
            {
                imagingProtocolProvider = value;
                if (imagingProtocolProvider == null)
                    return;
                // Setting a provider syncs the image size from the selected channel's camera;
                // assigning null keeps the previous size.
                ImageWidth = imagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
                ImageHeight = imagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;
            }
        }

        /// <summary>
        /// Null until a provider is set; callers such as UpdateImageByChannel() and the
        /// four-argument DataBaseImageUpdate dereference it without a check.
        /// </summary>
        public ImagingProtocol MeasurementSetting {
            get
            {
                if (imagingProtocolProvider == null)
                    return null;
                return imagingProtocolProvider.Protocol;
            }
        }

        public MeasurementPrevirewData MeasurementPrevirewData
        {
            get
            {
                return measurementPrevirewData;
            }
            set
            {
                measurementPrevirewData = value;
                // When the preview data drops its stacks, the cached channel images here are
                // dropped too, so stale planes are not composited.
                measurementPrevirewData.ChannelImageStacksCleared += measurementPrevirewData_ChannelImageStacksCleared;
            }
        }

        public ImageViewerParameter ImageViewerParameter {
            get
            {
                return imageViewerParameter;
            }
            set
            {
                imageViewerParameter = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageViewerParameter"));
                PropertyChanged(this, new PropertyChangedEventArgs("IsDoubleClickToPreviewImage"));
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel{ get; set; }
     
        #endregion        
     
        /// <summary>
        /// ビューを移動するデリゲート変数
        /// </summary>
        public Func<Point?> MoveCenterOfImage {get;set;}

        /// <summary>
        /// Empties only the channel dictionary; BmpSource keeps its current bitmap until the next
        /// composite.
        /// </summary>
        private void measurementPrevirewData_ChannelImageStacksCleared(object sender, EventArgs e) {
            colorImageStack.ChannelImageDic.Clear();
        }

        /// <summary>
        /// Initialised with empty handlers, so the raise calls below need no null check.
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = (sender, arg) => { };

        public event EventHandler BrightnessChanged = (sender, arg) => { };

        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        /// <summary>
        /// Detaches both event subscriptions and releases the image and cached channels; the
        /// overlay tool containers are left as they are.
        /// </summary>
        public void CloseingViewerWindow() {
            if (measurementPrevirewData != null) {
                measurementPrevirewData.ChannelImageStacksCleared -= measurementPrevirewData_ChannelImageStacksCleared;
            }
            if (measurementViewModel != null) {
                measurementViewModel.MeasurementStatusChanged -= measurementViewModel_MeasurementStatusChanged;
            }
            BmpSource = null;
            colorImageStack.ChannelImageDic.Clear();
        }

        public void LiveImageUpdate(FootPrintCursor footPrintCursor) {
            // Callers off the UI thread are marshalled through this DependencyObject's Dispatcher
            // with BeginInvoke, so they return before the image has changed.
            if (UtilExpress.IsDispatcherThread(Thread.CurrentThread)) {
                UpdateImage(footPrintCursor);
            } else {
                Action<FootPrintCursor> act = UpdateImage;
                Dispatcher.BeginInvoke(act, footPrintCursor);
            }
        }

        public ImageStackMerge ColorImageStack {
            get
            {
                return colorImageStack;
            }
        }

        /// <summary>
        /// Slice mode rebuilds every channel from the plane at the cursor's Z and removes channels
        /// with no plane there. Example: channels 1 and 2 with cursor Z 3 where only channel 1 has
        /// plane 3 gives a composite of channel 1 alone. MIP and sum modes replace only the current
        /// channel's entry, so other channels keep whatever they held before.
        /// </summary>
        public void UpdateImage(FootPrintCursor footPrintCursor) { 
            try {
                if (viewZImageType == ZImageType.Slice) {
                    foreach (int channelNumber in measurementPrevirewData.ChannelImageStacks.Keys) {

                        if (measurementPrevirewData.ChannelImageStacks[channelNumber].ContainsKey(footPrintCursor.Z)) {
                            colorImageStack.ChannelImageDic[channelNumber] = measurementPrevirewData.ChannelImageStacks[channelNumber][footPrintCursor.Z];
                        }
                        else {
                            colorImageStack.ChannelImageDic.Remove(channelNumber);
                        }
                    }
                }
                else if (viewZImageType == ZImageType.MIP) {
                    YCVImage previewImageTmp = measurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].MipImage;
                    colorImageStack.ChannelImageDic[footPrintCursor.CurrentChannel.Number] = previewImageTmp;
                }
                else {
                    YCVImage previewImageTmp = measurementPrevirewData.ChannelImageStacks[footPrintCursor.CurrentChannel.Number].SumImage;
                    colorImageStack.ChannelImageDic[footPrintCursor.CurrentChannel.Number] = previewImageTmp;
                }
            }
            catch { }

            try {
                UpdateImageByChannel();
            }
            catch { }
        }

        public void UpdateImageByChannel() {
            // Uses the protocol's full channel list, so it throws when no provider is set; inside
            // UpdateImage that exception is discarded.
            UpdateImageByChannel(MeasurementSetting.ChannelList);
        }

        public void UpdateImageByChannel(ChannelList chLlist) {
            BitmapSource imageTmp = null;
            // BmpSource is cleared first, so a failed composition leaves the viewer empty rather
            // than showing the previous image.
            BmpSource = null;

            try {
                // A composition failure is discarded and imageTmp stays null, leaving BmpSource
                // null.
                imageTmp = colorImageStack.GetColorCompositImage(chLlist);
            }
            catch { }

            try {
                BmpSource = imageTmp;
            }
            catch (Exception e) {
                throw e;
            }         
        }

        public string ObjectName {
            get
            {
                return objectName;
            }
            set
            {
                objectName = value;
            }
        }

        public long? ObjectIDFromChart {
            get
            {
                return objectIDFromChart;
            }
            set
            {
                objectIDFromChart = value;
                // Selecting one object ID cancels a multi-object selection.
                objectDatas = null;
            }
        }

        public List<ObjectData> ObjectDatas {
            get
            {
                return objectDatas;
            }
            set
            {
                objectDatas = value;
                // Selecting a list of objects cancels a single-ID selection.
                objectIDFromChart = null;
            }
        }

        /// <summary>
        /// Reapplies the view settings to the current regions and then the active filter: a single
        /// ID, otherwise an object list, otherwise a plain refresh of all regions.
        /// RegionAdjustViewModel must be set whenever regions exist.
        /// </summary>
        public void UpdateRegion() {
            if (regions == null) {
                return;
            }
            // Because the field is passed by ref, any replacement made by SetViewSetting lands in
            // regions without a Regions change notification.
            RegionAdjustViewModel.SetViewSetting(ref regions);
            if (ObjectIDFromChart != null) {
                SelectedRegion((long)ObjectIDFromChart);
                return;
            } else if (ObjectDatas != null) {
                SelectedMultiRegions();
                return;
            }

            Regions.UpdateRegionView();
        }

        public void UpdateRegionDetail() {
            // Both display flags are taken from the same ShowObjectID value.
            ShowObjectID = RegionAdjustViewModel.ShowObjectID;
            ShowHighlightObjectID = RegionAdjustViewModel.ShowObjectID;
            MaxShowCount = RegionAdjustViewModel.MaxShowCount;
        }

        /// <summary>
        /// オブジェクトＩＤに対応するRegionを選択　
        /// </summary>
        /// <param name="objectID">オブジェクトＩＤ</param>
        public void SelectedRegion(long objectID) {
            // A null or empty region set is a no-op, so no jump is attempted.
            if (Regions == null || Regions.Count == 0) {
                return;
            }
            // The lookup is keyed by ObjectName together with the ID; ObjectName is whatever the
            // owner last assigned and may be null.
            var selectRegions = Regions.GetRegionViewModels(ObjectName, objectID);
            SelectedRegions(selectRegions);
        }

        /// <summary>
        /// 選択したRegion表示
        /// </summary>
        /// <param name="selectItem">選択したRegion</param>
        public void SelectedRegions(HashSet<RegionViewModel> selectItem) {
            // A non-null set shows its members and collapses every other region. A null set
            // restores the view settings instead. Either way the region view is refreshed, and a
            // pending jump moves to one selected region.
            if(regions == null) {
                return;
            }

            if (selectItem != null) {
                foreach (var item in Regions) {
                    item.Visibility = (selectItem != null && selectItem.Contains(item)) ? Visibility.Visible : Visibility.Collapsed;
                }
            } else {
                RegionAdjustViewModel.SetViewSetting(ref regions);
            }

            Regions.UpdateRegionView();

            if (selectItem != null && selectItem.Count > 0 && isJump) {                
                // First() on a HashSet takes whichever element enumeration yields first; isJump is
                // cleared only after a jump, so a request stays pending while the selection is
                // empty.
                MoveToSingleRegion(selectItem.First());
                isJump = false;
            }
        }

        /// <summary>
        /// Shows only the regions whose object numbers appear in ObjectDatas; unlike
        /// SelectedRegions it never jumps and leaves isJump untouched.
        /// </summary>
        private void SelectedMultiRegions() {
            if (Regions == null || Regions.Count == 0) {
                return;
            }            
            var reginIds = (from data in ObjectDatas select data.ObjectNumber);
            var selectRegions = Regions.GetRegionViewModels(ObjectName, reginIds.ToList());

            var selectedItemList = new HashSet<RegionViewModel>();
            foreach (var region in selectRegions) {
                selectedItemList.Add(region);
            }

            foreach (var item in Regions) {
                item.Visibility = (selectedItemList != null && selectedItemList.Contains(item)) ? Visibility.Visible : Visibility.Collapsed;
            }
            Regions.UpdateRegionView();
        }

        /// <summary>
        /// Supplied by the view; it must be set whenever IsJump can be true, because
        /// SelectedRegions invokes it without a check.
        /// </summary>
        public Action<RegionViewModel> MoveToSingleRegion{ get; set; }

        public void PreDataBaseImageUpdate() {
            // Run before DataBaseImageUpdate so channels missing from the new image set are not
            // composited from the previous load.
            ColorImageStack.ChannelImageDic.Clear();
        }

        public void DataBaseImageUpdate(List<YCVImage> databaseimages, List<YRegions> regions, int? zIndex, int[] zSeries) {
            DataBaseImageUpdate(databaseimages, MeasurementSetting.ChannelList, regions, zIndex, zSeries);
        }

        /// <summary>
        /// Images overwrite stack entries by their channel number, and the stack is composited with
        /// the given channels. Regions are then built by the injected factory, and a null result
        /// clears Regions and ends the method. Otherwise the first region map fixes the scale
        /// ratios and the active object filter is applied again.
        /// </summary>
        public void DataBaseImageUpdate(List<YCVImage> databaseimages, List<Channel> channels, List<YRegions> regions, int? zIndex, int[] zSeries = null) {
            BmpSource = null;
            if (databaseimages != null && databaseimages.Count > 0) {
                foreach (var item in databaseimages) {
                    // Two images with the same channel number leave the later one in the stack.
                    colorImageStack.ChannelImageDic[item.Description.ChannelNumber] = item;
                }
                // Not wrapped in a try block, so a composition failure here reaches the caller,
                // unlike in UpdateImageByChannel.
                var image = colorImageStack.GetColorCompositImage(channels);
                BmpSource = image;
            } else {
                BmpSource = null;  
            }

            // When the factory returns a view model, the region list must be non-null and
            // non-empty, because First() is called on it next.
            var regionsViewModel = CreateRegionViewModelList(regions, zIndex, ViewZImageType,zSeries);
            if (regionsViewModel == null) {
                Regions = null;
                return;
            }

            var regionTmp = regions.First();
            RegionWidth = regionTmp.Width;
            RegionHeight = regionTmp.Height;
            // The cast avoids integer division: an ImageWidth of 2048 over a region width of 512
            // gives 4.0, and over 600 gives about 3.41.
            RegionScaleWidth = (double)ImageWidth / regionTmp.Width;
            RegionScaleHeight = (double)ImageHeight / regionTmp.Height;
            Regions = regionsViewModel;

            // Both checks run, but because of the mutual exclusion of the two properties at most
            // one of them applies.
            if (ObjectIDFromChart != null) {
                SelectedRegion((long)ObjectIDFromChart);
            }
            
            if (ObjectDatas != null) {
                SelectedMultiRegions();
            }          
        }
        #region Dependency Property
        #endregion
        #region Collection hundle
        /// <summary>
        /// Call after the image load to resize the scale bars and sampling markers to the current
        /// image size and zoom.
        /// </summary>
        public void PostDataBaseImageUpdate() {
            UpdateScaleBar(ImageWidth, ImageHeight, ScaleX);
            UpdateCellSamplingPosition();
        }

        /// <summary>
        /// Handler-shaped so it can be attached to a channel registration event; it resyncs the
        /// image size and resizes scale bars from the selected channel's camera, using their
        /// two-argument UpdateScale overload.
        /// </summary>
        public void ChannelRegisted(object sender, EventArgs e) {
            ImageWidth = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            ImageHeight = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;
            foreach (ScaleBarControlViewModel scaleBarControlViewModel in ScaleBarContainer) {
                scaleBarControlViewModel.UpdateScale(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel,
                    ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel);
            }
        }

        public void Reset() {
            // Tools are cleared first, so an existing sampling marker has its target reset before
            // the image and selection state are dropped.
            ClearTool();
            BmpSource = null;
            ColorImageStack.Clear();   
            ObjectDataReset();
        }

        public void ObjectDataReset() {
            Regions = null;
            ObjectName = null;
            ObjectIDFromChart = null;
            ObjectDatas = null;
        }

        public void ToolOperation(string parameter) {
            // Dispatches by the tool name; a key missing from the map throws KeyNotFoundException,
            // and a null parameter throws NullReferenceException.
            ToolOperationDic[parameter.ToString()]();
        }

        private Dictionary<string, Action> ToolOperationDic {
            get
            {
                if(toolOperationDic== null){
                    // Keys are the command parameter strings accepted by ToolOperation; the
                    // lambdas capture this instance.
                    toolOperationDic = new Dictionary<string, Action>() {
                        {"CellSamplingPosition",()=>{ AddCellSamplingPosition();}},
                        {"ScaleBar",()=>{ AddScaleBar();}},
                        {"TextBox",()=>{ AddTextBlock();}},
                        {"TimeStamp",()=>{ AddTimeStamp();}},
                        {"Clear",()=>{ ClearTool();}},
                    };
                }
                return toolOperationDic;
            }
        }

        /// <summary>
        /// Returns null without adding anything when a marker already exists, when recording is in
        /// cell sampling mode, when no tip is selected, or when the lens check fails. The marker is
        /// centred on canvasPoint or on the view centre by subtracting half its ContentLength:
        /// point (400, 300) with ContentLength 60 gives left 370 and top 270.
        /// </summary>
        public CellSamplingPositionControlViewModel AddCellSamplingPosition(Point? canvasPoint = null, bool isAddTarget = true) {
            if (CellSamplingPositionContainer.Count != 0) {
                return null;
            }

            double od;
            double id;
            // Runs before the checks; the diameters fall back to 1 without a tip, but that case
            // returns before they are used.
            SamplingTipType? tip = GetSelectedTipInfo(out od, out id);

            // Reads the recording mode through the application-wide MainViewModel.Current viewer
            // rather than this instance's MeasurementContextViewModel.
            if (MainViewModel.Current.ViewerViewModel.MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.CellSamplingMode) {
                MessageBox.Show(Application.Current.MainWindow, Resources.MSG_LiveView_CellSamplingPosition_WarningMSG1, Resources.COMMON_MSG_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            if (!tip.HasValue) {
                MessageBox.Show(Application.Current.MainWindow, Resources.MSG_LiveView_CellSamplingPosition_WarningMSG2, Resources.COMMON_MSG_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            CellSamplingPositionControlViewModel cellSamplingPositionControlViewModel = null;
            if (MainViewModel.Current.CellSamplerViewModel.Is40xDryLens()) {
                ICameraAccessor camera = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera;
                cellSamplingPositionControlViewModel =
                new CellSamplingPositionControlViewModel(ImagingProtocolProvider,
                camera.EffectiveHorizontalPixels_pixel,
                camera.EffectiveVerticalPixels_pixel,
                ViewerMode,
                ScaleX,od,id,isAddTarget);
                // Lets the marker remove itself through DeleteCellSamplingPosition, which also
                // resets its target.
                cellSamplingPositionControlViewModel.Delete = DeleteCellSamplingPosition;

                if (canvasPoint != null) {
                    cellSamplingPositionControlViewModel.CanvasLeft = ((Point)canvasPoint).X - cellSamplingPositionControlViewModel.ContentLength / 2;
                    cellSamplingPositionControlViewModel.CanvasTop = ((Point)canvasPoint).Y - cellSamplingPositionControlViewModel.ContentLength / 2;
                }
                else {                    
                    var point = GetCenterOfImageViewArea();                    

                    if (point != null) {
                        cellSamplingPositionControlViewModel.CanvasLeft = ((Point)point).X - cellSamplingPositionControlViewModel.ContentLength / 2;
                        cellSamplingPositionControlViewModel.CanvasTop = ((Point)point).Y - cellSamplingPositionControlViewModel.ContentLength / 2;
                    }
                }
                // The marker is added only on the lens-check path; the other path shows a warning
                // and returns null.
                CellSamplingPositionContainer.Add(cellSamplingPositionControlViewModel);
            }
            else {
                string message = Resources.MSG_LiveView_CellSamplingPosition_WarningMSG3;
                MessageBox.Show(Application.Current.MainWindow, message, Resources.COMMON_MSG_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return cellSamplingPositionControlViewModel;
        }

        /// <summary>
        /// Collects the recording mode, focus setting, wells, enabled channel, scan field and stage
        /// X/Y from the given viewer model, and asks the sampling restriction model whether
        /// autofocus data exists for that position and preview area.
        /// </summary>
        internal Tuple<bool, string> CheckAFData(ViewerViewModel viewerVM, Area previewCurrentArea) {
            ERecordingMode recordingModeStatus = viewerVM.MeasurementContextViewModel.RecordingMode.Status;
            var protocol = viewerVM.MeasurementSetting.Protocol;
            var focusReflectionSetting = protocol.FocusSetting;
            int channel = viewerVM.W_Enabled_Current;
            int scanField = viewerVM.F_Current;
            decimal posX = viewerVM.InfoPosX.Value;
            decimal posY = viewerVM.InfoPosY.Value;
            return MainViewModel.Current.SamplingRestrictedModel.HasAFData(recordingModeStatus, focusReflectionSetting, protocol.Wells, channel, scanField, posX, posY, previewCurrentArea);
        }

        private SamplingTipType? GetSelectedTipInfo(out double od, out double id) {
            SamplingTipType? tip;
            // Selects which loader provides the tip from the handling machine type.
            if (MainViewModel.Current.EquipmentProvider.HandlingMachineType.IsSS2000()) {
                tip = MainViewModel.Current.TipSampleLoaderViewModel.SelectedTipType;
            } else {
                ITipLoaderViewModel tipLoaderVM = MainViewModel.Current.TipLoaderViewModel;
                tip = tipLoaderVM.SelectedTipType;
            }
            // Without a selected tip, both diameters default to 1.
            od = tip.HasValue ? tip.Value.GetOuterDiameter() : 1;
            id = tip.HasValue ? tip.Value.GetInnerDiameter() : 1;
            return tip;
        }

        /// <summary>
        /// スケールバー追加
        /// </summary>
        public void AddScaleBar() {           
            ICameraAccessor camera = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera;
            // Built from the selected channel's camera size, the viewer mode and the current X
            // scale; adding a scale bar has no count limit.
            ScaleBarControlViewModel scaleBarControlViewModel = new ScaleBarControlViewModel(ImagingProtocolProvider,  
                camera.EffectiveHorizontalPixels_pixel, camera.EffectiveVerticalPixels_pixel,ViewerMode,ScaleX);
            scaleBarControlViewModel.Delete = DeleteScaleBar;
            if (ViewerMode == OperationWindowICM.ViewerMode.MeasurementResult  || ViewerMode == OperationWindowICM.ViewerMode.MeasurementResultOffline) {
                // In the two measurement-result modes, the scale bar records the magnification
                // ratio that is current when it is added.
                scaleBarControlViewModel.PastMagnificationRatio = MeasurementContextViewModel.CurrentMagnificationRatio;
            }
            ScaleBarContainer.Add(scaleBarControlViewModel);
        }

        /// <summary>
        /// テキストボックス追加
        /// </summary>
        public void AddTextBlock() {
            ViewerTextBoxViewModel viewerTextBoxViewModel = new ViewerTextBoxViewModel();
            // The Delete callback lets the text box remove itself from TextBlockContainer.
            viewerTextBoxViewModel.Delete = DeleteTextBlock;
            TextBlockContainer.Add(viewerTextBoxViewModel);
        }

        /// <summary>
        /// タイムスタンプ追加
        /// </summary>
        public void AddTimeStamp() {
            TimeStampControlViewModel timeStampControlViewModel = new TimeStampControlViewModel();
            // The Delete callback lets the time stamp remove itself from TimeStampContainer.
            timeStampControlViewModel.Delete = DeleteTimeStamp;
            TimeStampContainer.Add(timeStampControlViewModel);
        }

        /// <summary>
        /// ビューワー上の全ツールを消去
        /// </summary>
        public void ClearTool() {
            // Iterates a copy because DeleteCellSamplingPosition removes from the collection, and
            // changing an ObservableCollection during enumeration throws; going through the delete
            // method also resets each marker's target, while the other tool types are simply
            // cleared.
            foreach (var item in CellSamplingPositionContainer.ToList()) {
                DeleteCellSamplingPosition(item);
            }
            ScaleBarContainer.Clear();
            TextBlockContainer.Clear();
            TimeStampContainer.Clear();
        }

        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale) {
            foreach (ScaleBarControlViewModel scaleBarControlViewModel in ScaleBarContainer) {
                // Only the scale bars are resized here; sampling markers are updated by
                // UpdateCellSamplingPosition.
                scaleBarControlViewModel.UpdateScale(frameWidth, frameHeight, scale);
            }
        }

        public void UpdateTimeStamp(double ts) {
            foreach (TimeStampControlViewModel timeStampControlViewModel in TimeStampContainer) {
                // Every time stamp gets the same duration value.
                timeStampControlViewModel.Duration = ts;
            }
        }

        public void UpdateCellSamplingPosition() {
            foreach (CellSamplingPositionControlViewModel cellSamplingPositionControlViewModel in CellSamplingPositionContainer) {
                // The camera is looked up inside the loop, so with no markers the provider is
                // never touched.
                ICameraAccessor camera = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera;
                cellSamplingPositionControlViewModel.UpdateScale(camera.EffectiveHorizontalPixels_pixel,
                    camera.EffectiveVerticalPixels_pixel, ScaleX);
                cellSamplingPositionControlViewModel.UpdateCellSamplerViewModel(false);
            }
        }

        /// <summary>
        /// 個別削除
        /// </summary>
        /// <param name="cellSamplingPositionControlViewModel">削除対象ビューモデル</param>
        public void DeleteCellSamplingPosition(CellSamplingPositionControlViewModel cellSamplingPositionControlViewModel) {
            // The marker leaves the container before its target location is reset and its
            // add-target mode is disabled.
            CellSamplingPositionContainer.Remove(cellSamplingPositionControlViewModel);
            cellSamplingPositionControlViewModel.ResetTargetLocation();
            cellSamplingPositionControlViewModel.DisableAddTarget();
        }

        /// <summary>
        /// 個別削除
        /// </summary>
        /// <param name="scaleBarControlViewModel">削除対象ビューモデル</param>
        public void DeleteScaleBar(ScaleBarControlViewModel scaleBarControlViewModel) {
            ScaleBarContainer.Remove(scaleBarControlViewModel);
        }

        /// <summary>
        /// 個別削除
        /// </summary>
        /// <param name="viewerTextBoxViewModel">削除対象ビューモデル</param>
        public void DeleteTextBlock(ViewerTextBoxViewModel viewerTextBoxViewModel) {
            TextBlockContainer.Remove(viewerTextBoxViewModel);
        }

        /// <summary>
        /// 個別削除
        /// </summary>
        /// <param name="timeStampControlViewModel">削除対象ビューモデル</param>
        public void DeleteTimeStamp(TimeStampControlViewModel timeStampControlViewModel) {
            TimeStampContainer.Remove(timeStampControlViewModel);
        }

        /// <summary>
        /// Maps a point on a control of size Width x Height to pixels of the first cached channel
        /// image. Example: a 1024-pixel-wide image in a 512-wide control maps p.X 100 to 200. The
        /// mouse info is stored before the bounds check. A point outside the image returns without
        /// raising any events.
        /// </summary>
        public void ImageMouseMove(Point p, double Width,double Height) {
            if (colorImageStack.ChannelImageDic.Count == 0) {
                return;
            }        
            // These locals shadow the imageWidth/imageHeight fields and hold the cached image's
            // own size.
            var imageWidth = colorImageStack.ChannelImageDic.First().Value.Width;
            var imageHeight = colorImageStack.ChannelImageDic.First().Value.Height;
            var binning = colorImageStack.ChannelImageDic.First().Value.Description.BinningNumber;

            Point targetPoint = new Point() {X = imageWidth * p.X / Width, Y = imageHeight * p.Y / Height};
            InfoImageMouseX = targetPoint.X;
            InfoImageMouseY = targetPoint.Y;

            if ((int)targetPoint.X < 0 || (int)targetPoint.X >= imageWidth) {
                return;
            }
            if ((int)targetPoint.Y < 0 || (int)targetPoint.Y >= imageHeight) {
                return;
            }

            foreach (Brightness brightness in ListBrightness) {
                if (colorImageStack.ChannelImageDic.ContainsKey(brightness.ChannelNumber)) {
                    var image = colorImageStack.ChannelImageDic[brightness.ChannelNumber];
                    // Pixel data is read row-major, index x + y * width, using each channel
                    // image's own width.
                    brightness.BrightnessValue = image.data[(int)targetPoint.X + (int)targetPoint.Y * image.Width];
                }
                else {
                    // Channels missing from the stack show no value rather than a stale one.
                    brightness.BrightnessValue = null;
                }
            }
            BrightnessChanged(this, EventArgs.Empty);
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg() {
                PosX = (int)targetPoint.X,
                PosY = (int)targetPoint.Y,
                BinningNumber = binning,
            });
        }

        public void ImageMouseLeave() {
            // Clears every readout and reports a null position, so info displays go blank when the
            // pointer leaves.
            foreach (Brightness brightness in ListBrightness) {
                brightness.BrightnessValue = null;
            }
            BrightnessChanged(this, EventArgs.Empty);
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg() {
                PosX = null,
                PosY = null,
            });
        }

        /// <summary>
        /// A double-click that passes every check shifts the stage by the click's offset from the
        /// image centre and runs one-click acquisition. Those checks are: preview by double-click
        /// allowed, measurement idle and connected, command executable, and images cached.
        /// Otherwise the view's move-centre action runs instead.
        /// </summary>
        public void ImageDoubleClick(Action moveCenterAct, Point clickPoint) {
            var command = MainViewModel.Current.MainCommands.StartOneClickAcquision;
            string param = null;
            // Equality means Alt must be the only modifier held to request the same-place color
            // pattern.
            if (Keyboard.Modifiers == ModifierKeys.Alt) {
                param = OneClickAcquisionPatern.SamePlaceColor.ToString();
            }
            if (IsDoubleClickToPreviewImage && MeasurementViewModel.IsIdleAndConnectedAndNormalOperation && command.CanExecute(param) && colorImageStack.ChannelImageDic.Count > 0) {
                var imageDescription = colorImageStack.ChannelImageDic.First().Value.Description;
                // The centre uses integer division of the fields, so 2047 gives 1023. Example: a
                // click at X 1124 with width 2048, binning 2 and 0.65 µm resolution gives (1124 -
                // 1024) / 2 * 0.65 = 32.5 µm.
                var x = ((decimal)clickPoint.X - (decimal)(imageWidth / 2)) / (decimal)imageDescription.BinningNumber * imageDescription.XYResolution_um;
                // Y is negated, so a click above the centre gives a positive stage offset.
                var y = -((decimal)clickPoint.Y - (decimal)(imageHeight / 2)) / (decimal)imageDescription.BinningNumber * imageDescription.XYResolution_um;

                var fieldOver = MainViewModel.Current.FieldOverViewModel;
                // Offsets are rounded to 0.1 µm with halves away from zero, so 32.45 becomes 32.5
                // and -32.45 becomes -32.5.
                fieldOver.XPos_um += Math.Round(x, 1, MidpointRounding.AwayFromZero);
                fieldOver.YPos_um += Math.Round(y, 1, MidpointRounding.AwayFromZero);

                command.Execute(param);
            } else {
                moveCenterAct();
            }                
        }

        /// <summary>
        /// Crops the source to the visible scroll area held in imageScrollViewerRect, expanded to a
        /// step grid with a margin of two steps and clamped to the source. A visible area or source
        /// of null clears all clip state.
        /// </summary>
        private void UpdateClipBitmap(BitmapSource source, RectangleModel scrollViewerRect, int step) {
            if (source == null || imageScrollViewerRect == null) {
                ClipImage = null;
                clipImageRect = null;
                ClipImageRectFromCanvas = null;
                return;
            }
            
            // Ratio of the full image size to the source bitmap: an ImageWidth of 2048 with a
            // 1024-pixel source gives 2.
            double scaleWidth = (double)(ImageWidth) / source.PixelWidth;
            double scaleHeight = (double)(ImageHeight) / source.PixelHeight;
            
            //描画最適化
            //描画する大きさより少し広い座標を使用する
            int x = (int)(imageScrollViewerRect.TopLeftX / scaleWidth) / step * step;
            int y = (int)(imageScrollViewerRect.TopLeftY / scaleHeight) / step * step;
            int width = (int)(imageScrollViewerRect.Width / scaleWidth) / step * step + (step * 2);
            int height = (int)(imageScrollViewerRect.Height / scaleHeight) / step * step + (step * 2);

            //補正
            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;
            // Trims the size so the crop never runs past the right or bottom edge of the source.
            if (x + width > source.PixelWidth)
                width = source.PixelWidth - x;
            if (y + height > source.PixelHeight)
                height = source.PixelHeight - y;

            // An unchanged rectangle with an existing clip returns early, so scrolling within one
            // grid step creates no new bitmap.
            if (clipImage != null && clipImageRect != null
                && clipImageRect.TopLeftX == x && clipImageRect.TopLeftY == y && clipImageRect.Width == width && clipImageRect.Height == height) {
                return;
            }
            clipImageRect = new RectangleModel(x, y, width, height);

            // When the crop covers the whole source, the source itself is used and the canvas
            // rectangle is the full image size.
            if (clipImageRect.Width == source.PixelWidth && clipImageRect.Height == source.PixelHeight) {
                ClipImage = source;
                ClipImageRectFromCanvas = new RectangleModel(0, 0, imageWidth, imageHeight);
            } else {
                var rect = new Int32Rect() {
                    X = (int)clipImageRect.TopLeftX,
                    Y = (int)clipImageRect.TopLeftY,
                    Width = (int)clipImageRect.Width,
                    Height = (int)clipImageRect.Height,
                };
                ClipImage = new CroppedBitmap(source, rect);

                // Maps the crop back to image coordinates: with scale 2, a crop starting at 144 is
                // placed at 288 on the canvas.
                ClipImageRectFromCanvas = new RectangleModel(clipImageRect.TopLeftX * scaleWidth, clipImageRect.TopLeftY * scaleHeight, clipImageRect.Width * scaleWidth, clipImageRect.Height * scaleHeight);
            }
        }

        /// <summary>
        /// TipTypeが変更されたとき、位置を再計算する
        /// </summary>
        public void TipSampleLoaderViewModel_ChangeSelectedTipType(SamplingTipType? selectedTipType) {
            // A non-null tip rescales each marker to the new tip diameters on the UI thread; a
            // null tip deletes every marker through its own DeleteCommand.
            if (selectedTipType != null) {
                double od, id;
                // The diameters are read again from the current loader selection rather than from
                // the parameter.
                GetSelectedTipInfo(out od, out id);
                ICameraAccessor camera = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera;
                foreach (var vm in CellSamplingPositionContainer) {
                    Action act = delegate {
                        vm.UpdateScale(camera.EffectiveHorizontalPixels_pixel,
                            camera.EffectiveVerticalPixels_pixel, ScaleX, od, id);
                        vm.UpdateCellSamplerViewModel(false);
                    };
                    // Dispatcher.Invoke blocks until the update has run on the UI thread.
                    Application.Current.Dispatcher.Invoke(act);
                }
            }else{
                // Iterates a copy because each delete removes the marker from
                // CellSamplingPositionContainer.
                foreach (var vm in CellSamplingPositionContainer.ToList()) {
                    Action act = delegate {
                        vm.DeleteCommand.Execute(null);
                    };
                    Application.Current.Dispatcher.Invoke(act);
                }
            }
        }
        #endregion

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so providers, regions, delegates and the
        /// PropertyChanged and BrightnessChanged subscribers are shared with the source. Per-viewer
        /// state is then replaced: a separate channel dictionary holding the same image objects,
        /// empty tool collections, a cleared tool map, and reset mouse and navigation callbacks.
        /// </summary>
        public LiveViewerViewModel CopyInstanceOfUseOtherControl() {
            var viewer = (LiveViewerViewModel)(this.MemberwiseClone());
            // A separate stack lets either viewer clear or replace its channels without changing
            // the other; the images themselves stay shared.
            viewer.colorImageStack = new ImageStackMerge();
            foreach (var item in colorImageStack.ChannelImageDic) {
                viewer.colorImageStack.ChannelImageDic.Add(item.Key, item.Value);
            }
            viewer.ImageScrollViewerRect = null;
            viewer.CellSamplingPositionContainer = new ObservableCollection<CellSamplingPositionControlViewModel>();
            viewer.ScaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();
            viewer.TextBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();
            viewer.TimeStampContainer = new ObservableCollection<TimeStampControlViewModel>();
            // Without this, the cached lambdas would still add tools to the source viewer's
            // containers.
            viewer.toolOperationDic = null;
            viewer.InfoImageMouseChanged = (sender, arg) => { };
            viewer.MoveCenterOfImage = null;
            viewer.MoveToSingleRegion = null;

            return viewer;
        }
    }
}
