/*
 * Coordinates the image viewer's tabs: it builds the live, z-stack, channel, area, well-plate,
 * thumbnail and surface viewer view models and wires their callbacks back to this instance. It
 * keeps up to ten per-channel presentation parameter view models that send contrast and visibility
 * edits to whichever tab is selected. It also holds the shared position counters (field, time, z,
 * channel, area, well) and resets the viewers and cursor. Jump-to-chart requests go out through
 * four delegates that the host must assign first. The constructor must create the viewers before
 * RegionAdjustViewModel is set, because that setter writes into the live and surface viewers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Welbetor.LS.ICM.ImageLib;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.LocalizeResource;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Model.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private ViewerMode viewerMode;

        private int selectedTabIndex;

        /// <summary>
        /// OnContrastChanged dispatches on this value; it starts on the image view, and null or any
        /// unmatched value falls through to the thumbnail viewer.
        /// </summary>
        private ViewerTabSelection? tabSelection = ViewerTabSelection.ImageView;

        /// <summary>
        /// Reset to 0 by ResetCursor, while the w counters it sits beside are reset to 1.
        /// </summary>
        private int w_Current_ArrayIndex;

        private string cursorInfomation;

        private string infoImageMouseX;

        private string infoImageMouseY;

        private DateTime? time;

        private decimal? posX;

        private decimal? posY;

        private decimal? posZ;

        private ZImageType viewZImageType;

        /// <summary>
        /// Of the five database flags, only enableDataBaseW starts true.
        /// </summary>
        private bool enableDataBase = false;

        private bool enableDataBaseZ = false;

        private bool enableDataBaseF = false;

        private bool enableDataBaseW = true;

        private bool enableDataBaseMIP = false;

        /// <summary>
        /// At start only the field and area panels are visible; the well-plate, row/column,
        /// past-map and area viewer panels start collapsed.
        /// </summary>
        private Visibility wellPlateVisibility = Visibility.Collapsed;

        private Visibility wellRowColVisibility = Visibility.Collapsed;

        private Visibility wellPlateViewerVisibility = Visibility.Collapsed;

        private Visibility pastMapViewerVisibility = Visibility.Collapsed;

        private Visibility fieldVisibility = Visibility.Visible;

        private Visibility areaVisibility = Visibility.Visible;

        private Visibility areaViewerVisibility = Visibility.Collapsed;

        private bool isAnalysisEnabled = false;

        /// <summary>
        /// The constructor replaces this through the ListBrightness property, so the initializer
        /// here is only the value before construction completes.
        /// </summary>
        private ObservableCollection<Brightness> listBrightness = new ObservableCollection<Brightness>();

        /// <summary>
        /// Rebuilt from the protocol's channel list by SetupImagePresentationParams; its items are
        /// the fixed slot objects, not new instances.
        /// </summary>
        private ObservableCollection<ChannelImagePresentationParamViewModel> channelImagePresentationParams = new ObservableCollection<ChannelImagePresentationParamViewModel>();
        public ObservableCollection<ChannelImagePresentationParamViewModel> ChannelImagePresentationParams { get { return channelImagePresentationParams; } }

        /// <summary>
        /// Clearing comes first, so a null MeasurementSetting leaves an empty list rather than
        /// stale channels. Each protocol channel is mapped by number to its slot object, re-pointed
        /// at that channel and appended in protocol order. Channels 0 and 12, for example, both map
        /// to slot 10, so that one object is updated twice and appears twice in the list.
        /// </summary>
        private void SetupImagePresentationParams()
        {
            ChannelImagePresentationParams.Clear();

            if(MeasurementSetting == null)
            {
                return;
            }

            foreach(var ch in MeasurementSetting.Protocol.ChannelList)
            {
                // The slot getter returns the same instance for a number on every call, so
                // rebuilding the list reattaches existing objects and their change hooks instead
                // of creating new ones.
                var vm = GetChannelImagePresentationParamViewModel(ch.Number);
                
                vm.UpdateSourceChannel(ch);

                ChannelImagePresentationParams.Add(vm);
            }
        }

        /// <summary>
        /// Numbers 1 through 9 pick their own slot; every other value, including 0, negatives and
        /// anything above 9, lands on slot 10.
        /// </summary>
        private ChannelImagePresentationParamViewModel GetChannelImagePresentationParamViewModel(int chNo)
        {
            return chNo switch
            {
                1 => ChannelImagePresentationParamViewModel1,
                2 => ChannelImagePresentationParamViewModel2,
                3 => ChannelImagePresentationParamViewModel3,
                4 => ChannelImagePresentationParamViewModel4,
                5 => ChannelImagePresentationParamViewModel5,
                6 => ChannelImagePresentationParamViewModel6,
                7 => ChannelImagePresentationParamViewModel7,
                8 => ChannelImagePresentationParamViewModel8,
                9 => ChannelImagePresentationParamViewModel9,
                _ => ChannelImagePresentationParamViewModel10,
            };
        }

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel1;
        /// <summary>
        /// Created on first read with a default parameter object. The three change hooks all point
        /// at OnContrastChanged, so any user edit on this channel refreshes the active tab. Slots 2
        /// to 10 below follow the same pattern.
        /// </summary>
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel1
        {
            get
            {
                if (channelImagePresentationParamViewModel1 == null)
                {
                    // The empty object initializer leaves every ChannelImagePresentationParam
                    // member at its default.
                    channelImagePresentationParamViewModel1 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        // Contrast edits, visibility toggles and auto-contrast toggles all share
                        // one refresh path.
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel1;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel2;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel2
        {
            get
            {
                if (channelImagePresentationParamViewModel2 == null)
                {
                    channelImagePresentationParamViewModel2 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel2;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel3;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel3
        {
            get
            {
                if (channelImagePresentationParamViewModel3 == null)
                {
                    channelImagePresentationParamViewModel3 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel3;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel4;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel4
        {
            get
            {
                if (channelImagePresentationParamViewModel4 == null)
                {
                    channelImagePresentationParamViewModel4 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel4;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel5;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel5
        {
            get
            {
                if (channelImagePresentationParamViewModel5 == null)
                {
                    channelImagePresentationParamViewModel5 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel5;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel6;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel6
        {
            get
            {
                if (channelImagePresentationParamViewModel6 == null)
                {
                    channelImagePresentationParamViewModel6 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel6;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel7;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel7
        {
            get
            {
                if (channelImagePresentationParamViewModel7 == null)
                {
                    channelImagePresentationParamViewModel7 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel7;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel8;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel8
        {
            get
            {
                if (channelImagePresentationParamViewModel8 == null)
                {
                    channelImagePresentationParamViewModel8 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel8;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel9;
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel9
        {
            get
            {
                if (channelImagePresentationParamViewModel9 == null)
                {
                    channelImagePresentationParamViewModel9 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel9;
            }
        }
        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel10;
        /// <summary>
        /// Besides channel 10, this slot is returned for every channel number outside 1 to 9.
        /// </summary>
        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel10
        {
            get
            {
                if (channelImagePresentationParamViewModel10 == null)
                {
                    channelImagePresentationParamViewModel10 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam
                    {
                    })
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel10;
            }
        }

        /// <summary>
        /// Only the viewer for the current tab is asked to redraw by channel; the other tabs are
        /// not refreshed here. The surface viewer has no branch, so when tabSelection is null or
        /// any value not listed, the thumbnail viewer is the one updated.
        /// </summary>
        private void OnContrastChanged()
        {
            if (tabSelection is ViewerTabSelection.ImageView)
            {
                LiveViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection is ViewerTabSelection.ZStack)
            {
                ZstackViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection is ViewerTabSelection.Channel)
            {
                ChannelViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection is ViewerTabSelection.Area)
            {
                AreaViewerViewModel.UpdateImageByChannel();
            }
            else if (tabSelection is ViewerTabSelection.WellPlate)
            {
                WellPlateViewerViewModel.UpdateImageByChannel();
            }
            else
            {
                ThumbnailViewerViewModel.UpdateImageByChannel();
            }
        }


        private Dictionary<ViewSetting, Channel> contrastChannelDic = new Dictionary<ViewSetting, Channel>();

        public ZRangeViewModel ZRangeViewModel { get; set; }

        /// <summary>
        /// ResetCursor clears IsPreviewMode on this instance.
        /// </summary>
        private ImageCursor cursor = new ImageCursor();

        /// <summary>
        /// Returns null in offline measurement-result mode, so bindings and callers get no command
        /// set there. In every other mode the commands come from MainViewModel.Current.
        /// </summary>
        public MainCommands MainCommands
        {
            get
            {
                if (this.ViewerMode == OperationWindowICM.ViewerMode.MeasurementResultOffline)
                {
                    return null;
                }
                else
                {
                    return MainViewModel.Current.MainCommands;
                }
            }
        }

        /// <summary>
        /// Unlike MainCommands this has no mode check, so ResetModels requires
        /// MainViewModel.Current to be available.
        /// </summary>
        public StatusNoticeViewModel StatusNoticeViewModel
        {
            get
            {
                return MainViewModel.Current.StatusNoticeViewModel;
            }
        }

        public LiveViewerViewModel LiveViewerViewModel { get; set; }

        public ZstackViewerViewModel ZstackViewerViewModel { get; set; }

        public ChannelViewerViewModel ChannelViewerViewModel { get; set; }

        public AreaViewerViewModel AreaViewerViewModel { get; set; }

        public WellPlateViewerViewModel WellPlateViewerViewModel { get; set; }

        public ThumbnailViewerViewModel ThumbnailViewerViewModel { get; set; }

        public SurfaceViewerViewModel SurfaceViewerViewModel { get; set; }

        private RegionAdjustViewModel regionAdjustViewModel;
        /// <summary>
        /// The setter hands the same instance to the live and surface viewers, so both must exist
        /// before any assignment. The constructor relies on this by creating them first.
        /// </summary>
        public RegionAdjustViewModel RegionAdjustViewModel
        {
            get
            {
                return regionAdjustViewModel;
            }
            set
            {
                regionAdjustViewModel = value;
                LiveViewerViewModel.RegionAdjustViewModel = regionAdjustViewModel;
                SurfaceViewerViewModel.RegionAdjustViewModel = regionAdjustViewModel;
            }
        }

        public MapUISizeModel MapUISizeModel { get; set; }

        private Measurement measurement;

        private MeasurementContextViewModel measurementContextViewModel;

        private ImageViewerParameter imageViewerParameter;

        private MeasurementPrevirewData measurementPreviewData;

        /// <summary>
        /// While set, ResetModels returns without resetting anything.
        /// </summary>
        private bool isSuspendLiveImageUpdatedEvent;

        private MeasurementViewModel measurementViewModel;

        private bool usesSameSettingParWell;

        private ViewerIndex viewerIndex;

        private ImagingProtocolProvider measurementSettingOnlyViewerViewModel = new ImagingProtocolProvider();

        /// <summary>
        /// Walks MeasurementViewModel, SourceMesurementSettingArias, Target and
        /// MeasurementProtocol, so each link must be non-null. The cast requires Clone to return a
        /// MeasurementProtocol, or an InvalidCastException is thrown.
        /// </summary>
        public void SetMeasurementProtocol()
        {
            MeasurementSettingOnlyViewerViewModel.Source = (MeasurementProtocol)this.MeasurementViewModel.SourceMesurementSettingArias.Target.MeasurementProtocol.Clone();
        }


        /// <summary>
        /// Starting with an empty delegate lets the event be raised without a null check even when
        /// no one has subscribed.
        /// </summary>
        public event Action SettedMeasurement = delegate () { };

        /// <summary>
        /// Only the live and thumbnail viewers take part in object data reset.
        /// </summary>
        public void ObjectDataReset()
        {
            LiveViewerViewModel.ObjectDataReset();
            ThumbnailViewerViewModel.ObjectDataReset();
        }

        ImageExportSettingViewModel imageExportSettingViewModel;

        private ImageExportSetting imageExportSetting = new ImageExportSetting();

        private ReportMaker reportMaker = new ReportMaker();

        private bool canReportData;

        private bool canAnalysisData;

        /// <summary>
        /// The six tab viewers are reset first, then the info text, then the status notice, and
        /// finally the auto-play timer is stopped. The surface viewer is not part of this reset.
        /// </summary>
        public void ResetModels()
        {
            if (IsSuspendLiveImageUpdatedEvent)
            {
                return;
            }

            LiveViewerViewModel.Reset();
            ZstackViewerViewModel.Reset();
            ChannelViewerViewModel.Reset();
            AreaViewerViewModel.Reset();
            WellPlateViewerViewModel.Reset();
            ThumbnailViewerViewModel.Reset();

            ClearInfo();

            this.StatusNoticeViewModel.RestStatusNotice();

            AutoPlayDispatcherTimer.Stop();
        }

        /// <summary>
        /// Backing fields are written directly, so any logic in the matching property setters does
        /// not run; the explicit notifications afterwards make bindings reread the values. The
        /// names raised must match the property names exactly, and the min and max bounds are left
        /// unchanged.
        /// </summary>
        public void ResetCursor()
        {
            w_Current = 1;
            a_Current = 1;
            t_Current = 1;
            f_Current = 1;
            z_Current = 1;
            c_Current = 1;
            w_Enabled_Current = 1;
            w_Current_ArrayIndex = 0;

            cursor.IsPreviewMode = false;

            this.RaisePropertyChanged("F_Current");
            this.RaisePropertyChanged("T_Current");
            this.RaisePropertyChanged("Z_Current");
            this.RaisePropertyChanged("C_Current");
            this.RaisePropertyChanged("A_Current");
            this.RaisePropertyChanged("W_Current");
            this.RaisePropertyChanged("W_Current_ArrayIndex");
            this.RaisePropertyChanged("W_Enabled_Current");
        }

        /// <summary>
        /// Read through CurrentCol and CurrentLow when a jump to chart starts from the image view.
        /// </summary>
        private int currentLow = 1, currentCol = 1;
        private bool autoViewFlag = true;

        /// <summary>
        /// Together with isRepeate, speed and interval, these fields hold the playback settings;
        /// repeat starts on and speed starts at 1.
        /// </summary>
        private DispatcherTimer autoDispatcherTimer = new DispatcherTimer();
        private bool isRepeate = true;
        private int speed = 1;
        private int interval = 1000;

        private bool _isEnabled = true;

        /// <summary>
        /// These four delegates are called with Invoke and no null check, so every one must be
        /// assigned before JumpToChart runs, or a NullReferenceException stops the remaining calls.
        /// </summary>
        public Action<int, int, int, string, long> JumpFromImageViewerToChart1;

        public Action<int, int, int, string, long> JumpFromImageViewerToChart2;

        public Action<int, int, int, string, long> JumpFromImageViewerToChart3;

        public Action<int, int, int, string, long> ShowFeatureTable;

        //PostProクラスのイベント
        public void JumpToChartFromImageView(string objectName, long uniqID, long objID)
        {
            // Passes the stored column then row, matching JumpToChart's (col, row) order.
            JumpToChart(CurrentCol, CurrentLow, objectName, uniqID, objID);
        }

        /// <summary>
        /// All four handlers get the same five values in a fixed order: current time point, column,
        /// row, object name and unique id. If one throws, the handlers after it are not called.
        /// </summary>
        public void JumpToChart(int col, int row, string objectName, long uniqID, long objID)
        {
            JumpFromImageViewerToChart1.Invoke(T_Current, col, row, objectName, uniqID);
            JumpFromImageViewerToChart2.Invoke(T_Current, col, row, objectName, uniqID);
            JumpFromImageViewerToChart3.Invoke(T_Current, col, row, objectName, uniqID);
            ShowFeatureTable.Invoke(T_Current, col, row, objectName, uniqID);
        }

        /// <summary>
        /// Only the image view tab runs the AF data check, and it passes this instance together
        /// with the area viewer's database area. A null tab or any other tab returns (false, "")
        /// without checking.
        /// </summary>
        public Tuple<bool, string> CheckAFDataOfImageView()
        {
            if (TabSelection != null)
            {
                //ImageView
                if (TabSelection == ViewerTabSelection.ImageView)
                {
                    return LiveViewerViewModel.CheckAFData(this, AreaViewerViewModel.DataBaseArea);
                }
            }
            return new Tuple<bool, string>(false, "");
        }

        /// <summary>
        /// Every counter starts at 1. The channel axis keeps only a minimum and current value, with
        /// no maximum field.
        /// </summary>
        private int f_Min = 1, f_Max = 1, f_Current = 1;
        private int t_Min = 1, t_Max = 1, t_Current = 1;
        private int z_Min = 1, z_Max = 1, z_Current = 1;
        private int c_Min = 1, c_Current = 1;
        private int a_Min = 1, a_Max = 1, a_Current = 1;
        private int w_Min = 1, w_Max = 1, w_Current = 1, w_Enabled_Current = 1;

        private Area previewArea = new Area();

        private bool suppressBaseAccess;

        private bool isDataBaseCompleted;

        /// <summary>
        /// Job counters for database access both start at 1, so before any work runs they read as
        /// one job of one.
        /// </summary>
        private int currentDataBaseJobNumber = 1;
        private int totalDataBaseJobNumber = 1;

        private bool suppressResetImageInformation;

        /// <summary>
        /// A flag set to ask the database BackgroundWorker below to stop.
        /// </summary>
        private bool stopDataBaseBW = false;
        private ImageCursor dataBaseAccessCursor;

        private BackgroundWorker dataBaseBW;

        private Action<bool> Re_DataBaseAccess;
        /// <summary>
        /// Internal so other types in the assembly can read the images collected during database
        /// access.
        /// </summary>
        internal List<YCVImage> databaseAccessImages = new List<YCVImage>();


        //BackgroundWorkerがらみの処理
        private Dictionary<ViewerTabSelection, Action> preDataBaseImageUpdateDic;
        /// <summary>
        /// Each table is keyed by tab selection, so the database load, the image update and the
        /// post-processing step are looked up for the selected tab. A tab with no entry has no
        /// handler in that table.
        /// </summary>
        private Dictionary<ViewerTabSelection, Func<ImageCursor, int, ViewerImageData>> dataBaseAccessDic;
        private Dictionary<ViewerTabSelection, Action<List<YCVImage>, List<YRegions>, int, int?, int[]>> dataBaseImageUpdateDic;
        private Dictionary<ViewerTabSelection, Action> posteProcessDataBaseAccessDic;

        private DelegateCommand<string> autoPlayCommand;

        private DelegateCommand<string> toolOperationCommand;

        /// <summary>
        /// Host-supplied callbacks; none of them is assigned in the constructor shown here.
        /// </summary>
        public Action UpdateWellTableAndChar { get; set; }

        /// <summary>
        /// ウェルアナリシスをする際に使用
        /// </summary>
        public Action<int> WellAnalysisUISelected { get; set; }

        /// <summary>
        /// wellTableから
        /// </summary>
        public Action<int> WellTableWellUISelected { get; set; }

        /// <summary>
        /// ウェルを選択した時にWellのキーを取得
        /// </summary>
        public Func<WellKey> GetWellKey { get; set; }

        public Action<bool> VisibilityChangedFeatureTable { get; set; }

        /// <summary>
        /// Initialized with an empty handler so it can be raised with no subscribers.
        /// </summary>
        public event Action UpdatedImage = () => { };

        /// <summary>
        /// Tool actions and their can-execute checks are looked up per tab, in the same way as the
        /// database tables.
        /// </summary>
        private Dictionary<ViewerTabSelection, Action<string>> toolHandleDic;
        private Dictionary<ViewerTabSelection, Func<string, bool>> canExecuteDic;

        private DelegateCommand<object> sendToImageJCommand;

        private SendToImageJ sendToImageJ;

        private DelegateCommand openOutputFolderCommand;

        private DelegateCommand<string> saveImageCommand;

        /// <summary>
        /// Keyed by Enum, so values from different enum types can share this one table.
        /// </summary>
        private Dictionary<Enum, Action<RenderTargetBitmap>> saveImageDic;

        private DelegateCommand<string> createMovieCommand;

        private bool isMovieWritingBusy;

        private Dictionary<ViewerTabSelection, Func<IMovieWriter>> createMovieDic;

        /// <summary>
        /// The settings windows start null while their view models are created up front, so
        /// settings held in the view models outlast any one window.
        /// </summary>
        ImageThumbnailSettingWindow imageThumbnailSettingWindow = null;

        private DelegateCommand<string> createImageThumbnailCommand;

        ImageThumbnailSettingViewModel imageThumbnailSettingViewModel = new ImageThumbnailSettingViewModel();

        ImageTiffExportSettingWindow imageTiffExportSettingWindow = null;

        private DelegateCommand<string> exportTiffFileCommand;

        ImageTiffExportSettingViewModel imageTiffExportSettingViewModel = new ImageTiffExportSettingViewModel();


        /// <summary>
        /// The seven viewers are built first because every step after this reads them. The live,
        /// area, thumbnail and surface viewers get the region-list builder. The channel, area,
        /// well-plate and thumbnail viewers get a back-reference to this instance, and all seven
        /// report mouse info to one handler. The region adjuster is set last, since its setter
        /// writes into the live and surface viewers.
        /// </summary>
        public ViewerViewModel()
        {
            LiveViewerViewModel = new LiveViewerViewModel();
            ZstackViewerViewModel = new ZstackViewerViewModel();
            ChannelViewerViewModel = new ChannelViewerViewModel();
            AreaViewerViewModel = new AreaViewerViewModel();
            WellPlateViewerViewModel = new WellPlateViewerViewModel();
            ThumbnailViewerViewModel = new ThumbnailViewerViewModel();
            SurfaceViewerViewModel = new SurfaceViewerViewModel();
            // Each lambda forwards to this instance's CreateRegionViewModelList, so all four
            // viewers build region view models in the same way.
            LiveViewerViewModel.CreateRegionViewModelList = (regions, scaleRatio, viewZImageType, array) => CreateRegionViewModelList(regions, scaleRatio, viewZImageType, array);
            AreaViewerViewModel.CreateRegionViewModelList = (regions, scaleRatio, viewZImageType, array) => CreateRegionViewModelList(regions, scaleRatio, viewZImageType, array);
            ThumbnailViewerViewModel.CreateRegionViewModelList = (regions, scaleRatio, viewZImageType, array) => CreateRegionViewModelList(regions, scaleRatio, viewZImageType, array);
            SurfaceViewerViewModel.CreateRegionViewModelList = (regions, scaleRatio, viewZImageType, array) => CreateRegionViewModelList(regions, scaleRatio, viewZImageType, array);
            ChannelViewerViewModel.ViewerViewModel = this;
            AreaViewerViewModel.ViewerViewModel = this;
            WellPlateViewerViewModel.ViewerViewModel = this;
            ThumbnailViewerViewModel.ViewerViewModel = this;
            // All seven viewers report cursor info to one handler, so the shared info display
            // follows whichever viewer raised the event.
            LiveViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            ZstackViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            ChannelViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            AreaViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            WellPlateViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            ThumbnailViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            SurfaceViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;

            // Assigning through the property replaces the collection created by the field
            // initializer.
            ListBrightness = new ObservableCollection<Brightness>();
            // Must follow creation of LiveViewerViewModel and SurfaceViewerViewModel, because the
            // property setter assigns into both.
            RegionAdjustViewModel = new RegionAdjustViewModel();
            RegionAdjustViewModel.RegionItemChanged += RegionControl_Updated;
            RegionAdjustViewModel.RegionDetailChanged += RegionAdjustViewModel_RegionDetailChanged;

            // The viewer index starts on the T axis.
            this.ViewerIndex = ViewerIndex.T;
        }
    }
}
