/*
 * Keeps the viewer state that all tabs share: the 1-based cursor indices, panel visibility,
 * export, auto-play, report and database-access fields, and one child view model per tab. The
 * constructor builds the tab view models first and then links them back to this object. Tabs get
 * either the shared region-list factory or a back-reference, and every tab's mouse-move event goes
 * to one handler that formats pixel and micrometre positions. Per-channel contrast view models for
 * channel numbers 1 to 10 are created on first use. Any contrast, visibility or auto-contrast
 * change on one of them redraws only the tab held in tabSelection. SetupImagePresentationParams
 * refills the bound channel list from the current protocol using those cached instances.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Annotations;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Views;
using Welbetor.LS.ICM.Models.IWatcherService;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Welbetor.LS.ICM.Models.ModelData;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : ViewModelBase
    {
        #region MVVM

        /// <summary>
        /// Holds the channel controls shown in the view. SetupImagePresentationParams fills it with
        /// the cached per-channel view models, so each channel number gets back the same object on
        /// every refill.
        /// </summary>
        private ObservableCollection<ChannelImagePresentationParamViewModel> channelImagePresentationParams = new ObservableCollection<ChannelImagePresentationParamViewModel>();

        /// <summary>
        /// Read-only property over a collection that is never replaced. Bindings stay attached, and
        /// callers change the contents only through Clear and Add.
        /// </summary>
        public ObservableCollection<ChannelImagePresentationParamViewModel> ChannelImagePresentationParams
        {
            get { return channelImagePresentationParams; }
        }

        /// <summary>
        /// 取得したMeasurementの設定を初期値展開するイベントハンドラ
        /// </summary>
        public event Action SettedMeasurement = () => { };

        /// <summary>
        /// コントラスト調整を行っているタブを区別する
        /// </summary>
        private ViewerTabSelection? tabSelection = ViewerTabSelection.ImageView;

        private Dictionary<ViewSetting, Channel> contrastChannelDic = new Dictionary<ViewSetting, Channel>();

        /// <summary>
        /// 画像のFOV、TIndex等の情報を管理するクラス
        /// </summary>
        private ImageCursor cursor = new ImageCursor();

        /// <summary>
        /// Min, max and current value of the F index. The cursor indices here all start at 1, and
        /// ResetCursor sets each current value back to 1.
        /// </summary>
        private int f_Min = 1;
        private int f_Max = 1;
        private int f_Current = 1;

        private int t_Min = 1;
        private int t_Max = 1;
        private int t_Current = 1;

        private int z_Min = 1;
        private int z_Max = 1;
        private int z_Current = 1;

        /// <summary>
        /// The C index has no max field here, only min and current.
        /// </summary>
        private int c_Min = 1;
        private int c_Current = 1;

        private int a_Min = 1;
        private int a_Max = 1;
        private int a_Current = 1;

        private int w_Min = 1;
        private int w_Max = 1;
        private int w_Current = 1;

        /// <summary>
        /// ResetCursor sets this back to 1 but sets w_Current_ArrayIndex to 0, so the two W
        /// positions count from different bases.
        /// </summary>
        private int w_Enabled_Current = 1;

        /// <summary>
        /// JumpToChartFromImageView passes CurrentCol and CurrentLow to JumpToChart as the column
        /// and row.
        /// </summary>
        private int currentLow = 1;

        private int currentCol = 1;

        private ViewerMode viewerMode;

        private bool autoViewFlag = true;

        private int w_Current_ArrayIndex;

        /// <summary>
        /// These three strings back the cursor text that EachTabViewer_InfoImageMouseChanged fills
        /// through its properties on each mouse move.
        /// </summary>
        private string cursorInfomation;

        private string infoImageMouseX;

        private string infoImageMouseY;

        public ZRangeViewModel ZRangeViewModel { get; set; }

        #endregion

        private bool enableDataBase;

        private bool enableDataBaseZ;

        private bool enableDataBaseF;

        /// <summary>
        /// Of the database-enable flags, only the W one starts as true.
        /// </summary>
        private bool enableDataBaseW = true;

        private bool enableDataBaseMIP;

        /// <summary>
        /// 観察数値情報
        /// </summary>
        private DateTime? time = null;

        private string posX = null;

        private string posY = null;

        private string posZ = null;

        private ZImageType viewZImageType;
        /// <summary>
        /// By default the field, area and area-viewer panels are visible, and the well-plate,
        /// row/column and past-map panels are collapsed.
        /// </summary>
        private Visibility wellPlateVisibility = Visibility.Collapsed;
        private Visibility wellRowColVisibility = Visibility.Collapsed;
        private Visibility fieldVisibility = Visibility.Visible;
        private Visibility areaVisibility = Visibility.Visible;
        private Visibility wellPlateViewerVisibility = Visibility.Collapsed;
        private Visibility pastMapViewerVisibility = Visibility.Collapsed;
        private Visibility areaViewerVisibility = Visibility.Visible;
        private bool isAnalysisEnabled = false;

        private ObservableCollection<Brightness> listBrightness = new ObservableCollection<Brightness>();


        /// <summary>
        /// ４章観察情報
        /// 異なるViewの対象となるため、ビューモデルで管理が必要
        /// Preview観察時には、XYZを扱う。GridViewはXYを使わない
        /// Live観察ではXのみ使われる。
        /// </summary>
        private Measurement measurement = null;

        /// <summary>
        /// 4章プロトコル
        /// Viewer機能部で使用する観察情報（IncItCore機能部で取得）を持つためのプロパティ
        /// </summary>
        private ImagingProtocolProvider measurementSettingOnlyViewerViewModel = new ImagingProtocolProvider();

        /// <summary>
        /// GridViewer用のプロトコル
        /// </summary>
        private Area previewArea = new Area();
        private MeasurementContextViewModel measurementContextViewModel;
        private MeasurementPrevirewData measurementPreviewData;
        private MeasurementViewModel measurementViewModel;

        private bool usesSameSettingParWell = false;

        /// <summary>
        /// 各ビューマネージャ
        /// </summary>
        private ViewerIndex viewerIndex;

        /// <summary>
        /// Image Export関係
        /// </summary>
        private ImageExportSetting imageExportSetting = new ImageExportSetting();

        private ImageExportSettingViewModel imageExportSettingViewModel;

        /// <summary>
        /// 解析機能を使った印刷向けのデータ
        /// </summary>
        private ReportMaker reportMaker = new ReportMaker();

        bool canReportData = false;

        /// <summary>
        /// 自動再生の設定
        /// </summary>
        private DispatcherTimer autoDispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Auto-play starts with repeat on, speed 1 and interval 1000. ResetModels stops
        /// AutoPlayDispatcherTimer, so a reset does not leave playback running.
        /// </summary>
        private bool isRepeate = true;

        private int speed = 1;

        private int interval = 1000;

        private DelegateCommand<String> autoPlayCommand = null;

        private bool canAnalysisData = false;
        private DelegateCommand<String> toolOperationCommand;
        /// <summary>
        /// Per-tab handlers keyed by ViewerTabSelection. Their string-argument execute and
        /// can-execute signatures match toolOperationCommand's DelegateCommand&lt;String&gt;.
        /// </summary>
        private Dictionary<ViewerTabSelection, Action<String>> toolHandleDic;
        private Dictionary<ViewerTabSelection, Func<string, bool>> canExecuteDic;
        private DelegateCommand<object> sendToImageJCommand;
        private SendToImageJ sendToImageJ;

        private DelegateCommand openOutputFolderCommand;
        private DelegateCommand<string> saveImageCommand;
        /// <summary>
        /// Image-save actions keyed by an Enum, each taking the rendered RenderTargetBitmap to
        /// store.
        /// </summary>
        private Dictionary<Enum, Action<RenderTargetBitmap>> saveImageDic;
        private DelegateCommand<string> createMovieCommand;
        private bool isMovieWritingBusy = false;
        /// <summary>
        /// Per-tab factories that produce an IMovieWriter; isMovieWritingBusy starts false.
        /// </summary>
        private Dictionary<ViewerTabSelection, Func<IMovieWriter>> createMovieDic;
        private ImageThumbnailSettingWindow imageThumbnailSettingWindow;
        private ImageThumbnailSettingViewModel imageThumbnailSettingViewModel = new ImageThumbnailSettingViewModel();
        private DelegateCommand<string> createImageThumbnailCommand;
        private ImageTiffExportSettingWindow imageTiffExportSettingWindow;
        private ImageTiffExportSettingViewModel imageTiffExportSettingViewModel = new ImageTiffExportSettingViewModel();
        private DelegateCommand<string> exportTiffFileCommand;

        public ViewerViewModel()
        {
            // All seven tab view models must exist before the links below are made and before
            // RegionAdjustViewModel is assigned, because that setter writes into the live and
            // surface tabs.
            LiveViewerViewModel = new LiveViewerViewModel();
            ZstackViewerViewModel = new ZstackViewerViewModel();
            ChannelViewerViewModel = new ChannelViewerViewModel();
            AreaViewerViewModel = new AreaViewerViewModel();
            WellPlateViewerViewModel = new WellPlateViewerViewModel();
            ThumbnailViewerViewModel = new ThumbnailViewerViewModel();
            SurfaceViewerViewModel = new SurfaceViewerViewModel();

            // The live, area, thumbnail and surface tabs share this object's
            // CreateRegionViewModelList method. The z-stack, channel and well-plate tabs are not
            // given it.
            LiveViewerViewModel.CreateRegionViewModelList = CreateRegionViewModelList;
            AreaViewerViewModel.CreateRegionViewModelList = CreateRegionViewModelList;
            ThumbnailViewerViewModel.CreateRegionViewModelList = CreateRegionViewModelList;
            SurfaceViewerViewModel.CreateRegionViewModelList = CreateRegionViewModelList;

            // Only the channel, area, well-plate and thumbnail tabs get a back-reference to this
            // view model.
            ChannelViewerViewModel.ViewerViewModel = this;
            AreaViewerViewModel.ViewerViewModel = this;
            WellPlateViewerViewModel.ViewerViewModel = this;
            ThumbnailViewerViewModel.ViewerViewModel = this;

            // All seven tabs report mouse movement to the same handler, so one set of cursor
            // strings follows whichever tab raised the event.
            LiveViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            ZstackViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            ChannelViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            AreaViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            WellPlateViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            ThumbnailViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;
            SurfaceViewerViewModel.InfoImageMouseChanged += EachTabViewer_InfoImageMouseChanged;

            ListBrightness = new ObservableCollection<Brightness>();

            // The region adjuster is created and subscribed once here. Item changes refresh
            // regions on the active tab, and detail changes refresh regions on the live, area and
            // thumbnail tabs.
            RegionAdjustViewModel = new RegionAdjustViewModel();
            RegionAdjustViewModel.RegionItemChanged += RegionControl_Updated;
            RegionAdjustViewModel.RegionDetailChanged += RegionAdjustViewModel_RegionDetailChanged;

            ViewerIndex = ViewerIndex.T;
        }

        #region Channel

        /**
         * ビューポート：スクロールバーを表示しない状態での表示非表示が可能なチャンネルコントラコールの場所
         */
        #region property

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel1
        {
            get
            {
                // Created on the first read and kept afterwards. Contrast, visibility and
                // auto-contrast callbacks all call OnContrastChanged, so any of the three redraws
                // the active tab. The getters for channels 2 to 10 repeat this pattern with their
                // own fields.
                if (channelImagePresentationParamViewModel1 == null)
                {
                    channelImagePresentationParamViewModel1 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel1;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel2
        {
            get
            {
                if (channelImagePresentationParamViewModel2 == null)
                {
                    channelImagePresentationParamViewModel2 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel2;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel3
        {
            get
            {
                if (channelImagePresentationParamViewModel3 == null)
                {
                    channelImagePresentationParamViewModel3 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel3;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel4
        {
            get
            {
                if (channelImagePresentationParamViewModel4 == null)
                {
                    channelImagePresentationParamViewModel4 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel4;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel5
        {
            get
            {
                if (channelImagePresentationParamViewModel5 == null)
                {
                    channelImagePresentationParamViewModel5 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel5;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel6
        {
            get
            {
                if (channelImagePresentationParamViewModel6 == null)
                {
                    channelImagePresentationParamViewModel6 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel6;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel7
        {
            get
            {
                if (channelImagePresentationParamViewModel7 == null)
                {
                    channelImagePresentationParamViewModel7 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel7;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel8
        {
            get
            {
                if (channelImagePresentationParamViewModel8 == null)
                {
                    channelImagePresentationParamViewModel8 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel8;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel9
        {
            get
            {
                if (channelImagePresentationParamViewModel9 == null)
                {
                    channelImagePresentationParamViewModel9 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel9;
            }
        }

        public ChannelImagePresentationParamViewModel ChannelImagePresentationParamViewModel10
        {
            get
            {
                if (channelImagePresentationParamViewModel10 == null)
                {
                    channelImagePresentationParamViewModel10 = new ChannelImagePresentationParamViewModel(new ChannelImagePresentationParam())
                    {
                        OnUserContrastChanged = OnContrastChanged,
                        OnUserIsVisibleChanged = OnContrastChanged,
                        OnIsAutoContrastEnabledChanged = OnContrastChanged
                    };
                }
                return channelImagePresentationParamViewModel10;
            }
        }

        #endregion

        #region Method

        private void SetupImagePresentationParams()
        {
            // The list is cleared before the null check, so with no MeasurementSetting the bound
            // list ends up empty rather than showing the previous protocol's channels.
            ChannelImagePresentationParams.Clear();
            if (MeasurementSetting == null)
            {
                return;
            }

            // Entries follow the protocol's channel order. For example, channels numbered 3 and 1
            // in that order give view models 3 and 1. A repeated channel number adds the same
            // instance twice.
            foreach (var channel in MeasurementSetting.Protocol.ChannelList)
            {
                var vm = GetChannelImagePresentationParamViewModel(channel.Number);
                // The cached view model is pointed at the current protocol's channel before it is
                // added, so an instance reused from an earlier protocol reflects the new channel.
                vm.UpdateSourceChannel(channel);
                ChannelImagePresentationParams.Add(vm);
            }
        }

        private ChannelImagePresentationParamViewModel GetChannelImagePresentationParamViewModel(int chNo)
        {
            // Numbers 1 to 9 map to their own view model. 10 and every other value, such as 0, a
            // negative number or 12, fall through to view model 10, so those channels share one
            // instance.
            switch (chNo)
            {
                case 1:
                    return ChannelImagePresentationParamViewModel1;
                case 2:
                    return ChannelImagePresentationParamViewModel2;
                case 3:
                    return ChannelImagePresentationParamViewModel3;
                case 4:
                    return ChannelImagePresentationParamViewModel4;
                case 5:
                    return ChannelImagePresentationParamViewModel5;
                case 6:
                    return ChannelImagePresentationParamViewModel6;
                case 7:
                    return ChannelImagePresentationParamViewModel7;
                case 8:
                    return ChannelImagePresentationParamViewModel8;
                case 9:
                    return ChannelImagePresentationParamViewModel9;
                case 10:
                default:
                    return ChannelImagePresentationParamViewModel10;
            }
        }

        #endregion

        #region Field

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel1;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel2;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel3;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel4;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel5;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel6;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel7;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel8;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel9;

        private ChannelImagePresentationParamViewModel channelImagePresentationParamViewModel10;

        #endregion

        #endregion

        private void OnContrastChanged()
        {
            // Only the tab in tabSelection is redrawn. Any value not listed, including null or a
            // surface selection, goes to the thumbnail tab.
            if (tabSelection == ViewerTabSelection.ImageView)
                LiveViewerViewModel.UpdateImageByChannel();
            else if (tabSelection == ViewerTabSelection.ZStack)
                ZstackViewerViewModel.UpdateImageByChannel();
            else if (tabSelection == ViewerTabSelection.Channel)
                ChannelViewerViewModel.UpdateImageByChannel();
            else if (tabSelection == ViewerTabSelection.Area)
                AreaViewerViewModel.UpdateImageByChannel();
            else if (tabSelection == ViewerTabSelection.WellPlate)
                WellPlateViewerViewModel.UpdateImageByChannel();
            else
                ThumbnailViewerViewModel.UpdateImageByChannel();
        }

        public LiveViewerViewModel LiveViewerViewModel { get; set; }
        public ZstackViewerViewModel ZstackViewerViewModel { get; set; }
        public ChannelViewerViewModel ChannelViewerViewModel { get; set; }
        public AreaViewerViewModel AreaViewerViewModel { get; set; }
        public WellPlateViewerViewModel WellPlateViewerViewModel { get; set; }
        public ThumbnailViewerViewModel ThumbnailViewerViewModel { get; set; }
        public SurfaceViewerViewModel SurfaceViewerViewModel { get; set; }

        private RegionAdjustViewModel regionAdjustViewModel;

        public RegionAdjustViewModel RegionAdjustViewModel
        {
            get
            {
                return regionAdjustViewModel;
            }
            set
            {
                // The same RegionAdjustViewModel instance is pushed into the live and surface
                // tabs. This needs both tab properties to be non-null first, which the constructor
                // ensures.
                regionAdjustViewModel = value;
                LiveViewerViewModel.RegionAdjustViewModel = regionAdjustViewModel;
                SurfaceViewerViewModel.RegionAdjustViewModel = regionAdjustViewModel;
            }
        }

        public void ResetModels()
        {
            // Six tab view models are reset; the surface tab is not. The status notice is also
            // reset and auto-play is stopped.
            LiveViewerViewModel.Reset();
            ZstackViewerViewModel.Reset();
            ChannelViewerViewModel.Reset();
            AreaViewerViewModel.Reset();
            WellPlateViewerViewModel.Reset();
            ThumbnailViewerViewModel.Reset();
            StatusNoticeViewModel.RestStatusNotice();
            AutoPlayDispatcherTimer.Stop();
        }

        public void SetMeasurementProtocol()
        {
            // Stores a clone of the target's protocol, so the viewer holds its own object instead
            // of the one MeasurementViewModel refers to. The clone result is cast to
            // MeasurementProtocol.
            MeasurementSettingOnlyViewerViewModel.Source = (MeasurementProtocol)MeasurementViewModel.SourceMesurementSettingArias.Target.MeasurementProtocol.Clone();
        }

        public void ObjectDataReset()
        {
            // Only the live and thumbnail tabs clear their object data.
            LiveViewerViewModel.ObjectDataReset();
            ThumbnailViewerViewModel.ObjectDataReset();
        }

        /// <summary>
        /// 各カーソル値情報のリセット
        /// </summary>
        public void ResetCursor()
        {
            // The backing fields are written directly, so property setters and their side effects
            // are skipped. Each current value is then announced through RaisePropertyChanged so
            // bound controls show 1 (or 0 for the array index).
            w_Current = 1;
            a_Current = 1;
            t_Current = 1;
            f_Current = 1;
            z_Current = 1;
            c_Current = 1;

            w_Enabled_Current = 1;
            w_Current_ArrayIndex = 0;

            // Preview mode on the shared cursor is turned off as part of the reset.
            cursor.IsPreviewMode = false;
            RaisePropertyChanged(nameof(F_Current));
            RaisePropertyChanged(nameof(T_Current));
            RaisePropertyChanged(nameof(Z_Current));
            RaisePropertyChanged(nameof(C_Current));
            RaisePropertyChanged(nameof(A_Current));
            RaisePropertyChanged(nameof(W_Current));
            RaisePropertyChanged(nameof(W_Current_ArrayIndex));
            RaisePropertyChanged(nameof(W_Enabled_Current));
        }

        private Action<bool> Re_DataBaseAccess;

        private bool suppressBaseAccess = false;

        private bool isDataBaseCompleted;

        private bool suppressResetImageInformation = false;

        private bool stopDataBaseBW;

        private ImageCursor dataBaseAccessCursor;

        /// <summary>
        /// Background worker and flags for loading images from the database. stopDataBaseBW, the
        /// suppress flags and isDataBaseCompleted are plain fields, not properties.
        /// </summary>
        private BackgroundWorker dataBaseBW;

        /// <summary>
        /// Per-tab tables for database loading, keyed by ViewerTabSelection: a pre-update action, a
        /// fetch from an ImageCursor and an int to ViewerImageData, an update taking image and
        /// region lists with extra indices, and a post-process action.
        /// </summary>
        private Dictionary<ViewerTabSelection, Action> preDataBaseImageUpdateDic;

        private Dictionary<ViewerTabSelection, Func<ImageCursor, int, ViewerImageData>> dataBaseAccessDic;

        private Dictionary<ViewerTabSelection, Action<List<YCVImage>, List<YRegions>, int, int?, int[]>> dataBaseImageUpdateDic;

        private Dictionary<ViewerTabSelection, Action> posteProcessDataBaseAccessDic;

        /// <summary>
        /// 現在のデータベースアクセス数
        /// </summary>
        private int currentDataBaseJobNumber = 1;

        /// <summary>
        /// 総データベースアクセス数
        /// </summary>
        private int totalDataBaseJobNumber = 1;

        /// <summary>
        /// Image list kept across database accesses; it starts empty, not null.
        /// </summary>
        List<YCVImage> databaseAccessImages = new List<YCVImage>();

        public MainCommands MainCommands
        {
            get
            {
                // Offline measurement-result mode returns null, so callers must check for null
                // before using MainCommands.
                if (ViewerMode == ViewerMode.MeasurementResultOffline)
                    return null;
                return MainViewModel.Current.MainCommands;
            }
        }

        /// <summary>
        /// ステータスノーティス情報
        /// </summary>
        public StatusNoticeViewModel StatusNoticeViewModel
        {
            get
            {
                // Read through MainViewModel.Current on every access rather than cached, so it
                // always follows the current main view model.
                return MainViewModel.Current.StatusNoticeViewModel;
            }
        }

        public void JumpToChartFromImageView(string objectName, long uniqID, long objID)
        {
            // Uses this view model's current column and row as the jump target.
            JumpToChart(CurrentCol, CurrentLow, objectName, uniqID, objID);
        }

        public void JumpToChart(int col, int row, string objectName, long uniqID, long objID)
        {
            // The four delegates are called with Invoke and no null check, so all must be assigned
            // before a jump, or a NullReferenceException is thrown. Each call receives T_Current,
            // column, row, object name and unique ID.
            JumpFromImageViewerToChart1.Invoke(T_Current, col, row, objectName, uniqID);
            JumpFromImageViewerToChart2.Invoke(T_Current, col, row, objectName, uniqID);
            JumpFromImageViewerToChart3.Invoke(T_Current, col, row, objectName, uniqID);
            ShowFeatureTable.Invoke(T_Current, col, row, objectName, uniqID);
        }

        /// <summary>
        /// Public delegate fields that outside code assigns to open charts and the feature table
        /// for a selected object.
        /// </summary>
        public Action<int, int, int, String, Int64> JumpFromImageViewerToChart1;
        public Action<int, int, int, String, Int64> JumpFromImageViewerToChart2;
        public Action<int, int, int, String, Int64> JumpFromImageViewerToChart3;
        public Action<int, int, int, String, Int64> ShowFeatureTable;

        public MapUISizeModel MapUISizeModel { get; set; }

        public Action<int> WellAnalysisUISelected { get; set; }
        public Action<int> WellTableWellUISelected { get; set; }
        public Func<WellKey> GetWellKey { get; set; }

        public Action UpdateWellTableAndChar { get; set; }

        public Action<bool> VisibilityChangedFeatureTable { get; set; }
        private void RegionControl_Updated(object sender, EventArgs e)
        {
            // Only the image-view and thumbnail tabs refresh regions when an item changes; other
            // tabs ignore the event.
            if (TabSelection == ViewerTabSelection.ImageView)
            {
                LiveViewerViewModel.UpdateRegion();
            }
            else if (TabSelection == ViewerTabSelection.Thumbnail)
            {
                ThumbnailViewerViewModel.UpdateRegion();
            }
        }

        private void RegionAdjustViewModel_RegionDetailChanged(object sender, EventArgs e)
        {
            // Applied to the live, area and thumbnail tabs whatever tab is selected.
            LiveViewerViewModel.UpdateRegionDetail();
            AreaViewerViewModel.UpdateRegionDetail();
            ThumbnailViewerViewModel.UpdateRegionDetail();
        }

        void EachTabViewer_InfoImageMouseChanged(object sender, MouseMoveOnImageEventArg e)
        {
            // With no measurement or no imaging protocol, the cursor strings keep their previous
            // text.
            if (Measurement == null || measurement.ImagingProtocol == null)
                return;

            // Pixel size comes from the camera of the first channel. First throws if the channel
            // list is empty.
            var cameraAccessor = Measurement.ImagingProtocol.Protocol.ChannelList.First().CameraSetting.Camera;
            if (cameraAccessor == null)
            {
                return;
            }

            // Horizontal and vertical cell sizes are kept apart so non-square pixels convert
            // correctly on each axis.
            double cameraHSize = (double)(double)cameraAccessor.HorizonalCellSize_um;
            double cameraVSize = (double)(double)cameraAccessor.VerticalCellSize_um;
            InfoImageMouseX = FormatPixelMicro(e.PosX, cameraHSize, e.BinningNumber);
            InfoImageMouseY = FormatPixelMicro(e.PosY, cameraVSize, e.BinningNumber);
            CursorInfomation = MakeCursorInfo(e.PosX, e.PosY, cameraHSize, cameraVSize, e.BinningNumber);
        }

        /// <summary>
        /// Formats one axis as pixels plus micrometres, where micrometres = position × cell size ×
        /// binning ÷ total magnification, both parts rounded by F0. For example, position 100, cell
        /// size 6.5, binning 2 and magnification 20 give 100×6.5×2/20 = 65, so "100 [Pixel](65
        /// [μm])". A null position gives the dashed placeholder.
        /// </summary>
        private string FormatPixelMicro(double? mousePos, double para, double binningNumber)
        {
            string str = null;
            if (mousePos.HasValue)
            {
                // MapUISizeModel must be set before a mouse move with a position arrives. A
                // magnification of zero gives an infinite or NaN double, not an exception.
                var totalMagnification = MapUISizeModel.TotalMagnification;
                str = ((double)mousePos.Value).ToString("F0") + " [Pixel]"
                    + "("
                    + (((double)mousePos.Value * para * binningNumber) / totalMagnification).ToString("F0")
                    + " [μm])";
            }
            else
            {
                str = "---- [Pixel]" + "(" + "----" + " [μm])";
            }
            return str;
        }
    }
}
