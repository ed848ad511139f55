using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Views.InfragisticsView.Chart;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The main window's view model: the one instance (Current) that holds the window's view
    /// models and commands. The view models that need no model are made with it; those bound to
    /// the protocol, the measurement context and the equipment are made when the start-up
    /// (LoaderICM) hands over the AppModel. The device manager and the action and analysis
    /// list makers are handed over the same way and passed on to the commands.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private const int ProtocolTabIndex = 0;
        /// <summary>The sample tab and the sample loader stand in the protocol tab.</summary>
        private const int SampleTabIndex = 0;

        private static MainViewModel current;

        /// <summary>
        /// The one instance the program runs with. It is made on first use; an instance made by
        /// the designer's container before that becomes the current one.
        /// </summary>
        public static MainViewModel Current
        {
            get
            {
                if (current == null)
                {
                    new MainViewModel();
                }
                return current;
            }
        }

        /// <summary>
        /// The cell sampler pane the main dock panel shows on a machine with a handling unit.
        /// </summary>
        public static FrameworkElement GetCellSamplerView()
        {
            return new CellSamplerView { DataContext = Current.CellSamplerViewModel };
        }

        private AppModel appModel;
        private IDeviceManageable deviceManager;
        private ActionListMaker actionListMaker;
        private AnalysisListMaker analysisListMaker;
        private bool showApplicationTab = true;
        private bool showAnalysisTab = true;
        private int controlPanelSelectedTabIndex;
        private string driveFreeInfo;
        private string windowTitle;
        private ICommand measureAFBottomOffsetOnSampleCenterCommand;

        public MainViewModel()
        {
            // Set first, so the view models made below already find this instance through
            // Current.
            if (current == null)
            {
                current = this;
            }

            this.ConnectionManagerViewModel = new ConnectionManagerViewModel();
            this.ConnectionManagerViewModel.Connected += (sender, arg) => this.MainCommands.UpdateCommnads();
            this.MainCommands = new MainCommands();
            this.MenuCommands = new MenuCommands() { ConnectionManagerViewModel = this.ConnectionManagerViewModel };
            this.StatusNoticeViewModel = new StatusNoticeViewModel();
            this.IndicatorController = new IndicatorController();

            this.ViewerViewModel = new ViewerViewModel();
            this.MenuCommands.ViewerViewModel = this.ViewerViewModel;
            this.WellTableViewModel = new WellTableViewModel();
            this.FieldOverViewModel = new FieldOverViewModel();
            this.MapViewModel = new MapViewModel();
            this.MapRestrictedModel = new MapRestrictedModel();
            this.SamplingRestrictedModel = new SamplingRestrictedModel(this.MapRestrictedModel);
            this.MapUISizeModel = new MapUISizeModel();
            this.LensMovingRangeCalculator = new LensMovingRangeCalculator();
            this.AdvancedPreviewPaneViewModel = new AdvancedPreviewPaneViewModel();
            this.ImageAnalysisViewModel = new ImageAnalysisViewModel();
            this.WellAnalysisSelecterViewModel = new WellAnalysisSelecterViewModel();
            this.WellSelecterViewModel = new WellSelecterViewModel(new WellPlateViewModel());
            this.PastMapViewerViewModel = new PastMapViewerViewModel();
            this.AllMapViewerViewModel = new AllMapViewerViewModel();
            this.AnalysisProtocolViewModel = new AnalysisProtocolViewModel();
            this.ProtocolCVViewModel = new ProtocolCVViewModel();
            this.ProtocolLoadViewModel = new MeasurementProtocolLoadViewModel();
            this.TargetSearchProtocolLoadViewModel = new TargetSearchProtocolLoadViewModel();
            this.TargetSearchSettingControlViewModel = new TargetSearchSettingControlViewModel();
            this.FeatureTableViewModel = new FeatureTableViewModel();
            this.AnalysisDataExportViewModel = new AnalysisDataExportViewModel();
            this.PropertyViewerViewModel = new PropertyViewerViewModel();
            this.CellSamplerPropertyViewerViewModel = new CellSamplerPropertyViewerViewModel();
            this.PostprocessListViewModel = new PostprocessListViewModel();
            this.ThumbnailChartViewModel1 = new ThumbnailChartViewModel();
            this.ThumbnailChartViewModel2 = new ThumbnailChartViewModel();
            this.ThumbnailChartViewModel3 = new ThumbnailChartViewModel();
            this.GateTableViewModel = new GateTableViewModel();
            this.GateChartScatterViewModel = new GateChartScatterViewModel();
            this.ExperimentViewModel = new ExperimentViewModel();
            this.CellSamplerViewModel = new CellSamplerViewModel();
            this.TipSampleLoaderViewModel = new TipSampleLoaderViewModel();

            this.IncrementAlarmOccuredEvent();
        }

        #region model handed over by the start-up

        /// <summary>
        /// Setting the AppModel makes the view models bound to its protocol, measurement context
        /// and equipment, and hands the model to the commands.
        /// </summary>
        public AppModel AppModel
        {
            get { return this.appModel; }
            set
            {
                this.appModel = value;
                if (value != null)
                {
                    this.InitializeModelViewModels(value);
                }
                this.RaisePropertyChanged("AppModel");
            }
        }

        public IDeviceManageable DeviceManager
        {
            get { return this.deviceManager; }
            set
            {
                this.deviceManager = value;
                this.MainCommands.DeviceManager = value;
                this.MainCommands.ExtendedDeviceManager = this.ExtendedDeviceManager;
                this.MenuCommands.DeviceManager = value;
            }
        }

        /// <summary>The device manager's extended devices (null when it has none).</summary>
        public IExtendedDeviceManageable ExtendedDeviceManager => this.deviceManager as IExtendedDeviceManageable;

        public ActionListMaker ActionListMaker
        {
            get { return this.actionListMaker; }
            set
            {
                this.actionListMaker = value;
                this.MainCommands.ActionListMaker = value;
            }
        }

        public AnalysisListMaker AnalysisListMaker
        {
            get { return this.analysisListMaker; }
            set
            {
                this.analysisListMaker = value;
                this.MainCommands.AnalysisListMaker = value;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel => this.appModel?.MeasurementContextViewModel;
        public EquipmentProvider EquipmentProvider => this.appModel?.EquipmentProvider;
        public SystemSetting SystemSetting => this.appModel?.SettingProvider?.System;
        public UserSetting UserSetting => this.appModel?.SettingProvider?.User;

        /// <summary>The protocol of the experiment's current measurement.</summary>
        public ProtocolProvider ProtocolProvider => this.appModel?.Experiment?.CurrentProtocol;

        /// <summary>The imaging part of the current protocol, with its selected lens and channel.</summary>
        public ImagingProtocolProvider MeasurementSetting => this.ProtocolProvider?.Imaging;

        #endregion

        #region view models and commands

        public MainCommands MainCommands { get; private set; }
        public MenuCommands MenuCommands { get; private set; }
        public ConnectionManagerViewModel ConnectionManagerViewModel { get; private set; }
        public StatusNoticeViewModel StatusNoticeViewModel { get; private set; }
        public IndicatorController IndicatorController { get; private set; }

        public MeasurementViewModel MeasurementViewModel { get; private set; }
        public ZRangeViewModel ZRangeViewModel { get; private set; }
        public AutofocusConditionViewModel AutofocusConditionViewModel { get; private set; }
        public OutputFileSettingViewModel OutputFileSettingViewModel { get; private set; }
        public ChannelAcquisitionSettingViewModel ChannelAcquisitionSettingViewModel { get; private set; }
        public TimelapseConditionViewModel TimelapsConditionViewModel { get; private set; }
        public EquipmentStatusViewModel EquipmentStatusViewModel { get; private set; }

        public ViewerViewModel ViewerViewModel { get; private set; }
        public MeasurementListViewModel MeasurementListViewModel { get; private set; }
        public WellTableViewModel WellTableViewModel { get; private set; }
        public FieldOverViewModel FieldOverViewModel { get; private set; }
        public MapViewModel MapViewModel { get; private set; }
        public MapRestrictedModel MapRestrictedModel { get; private set; }
        public SamplingRestrictedModel SamplingRestrictedModel { get; private set; }
        public MapUISizeModel MapUISizeModel { get; private set; }
        public LensMovingRangeCalculator LensMovingRangeCalculator { get; private set; }
        public AdvancedPreviewPaneViewModel AdvancedPreviewPaneViewModel { get; private set; }
        public ImageAnalysisViewModel ImageAnalysisViewModel { get; private set; }
        public WellAnalysisSelecterViewModel WellAnalysisSelecterViewModel { get; private set; }
        public WellSelecterViewModel WellSelecterViewModel { get; private set; }
        public PastMapViewerViewModel PastMapViewerViewModel { get; private set; }
        public AllMapViewerViewModel AllMapViewerViewModel { get; private set; }
        public AnalysisProtocolViewModel AnalysisProtocolViewModel { get; private set; }
        public ProtocolCVViewModel ProtocolCVViewModel { get; private set; }
        public ProtocolLoadViewModel ProtocolLoadViewModel { get; private set; }
        public TargetSearchProtocolLoadViewModel TargetSearchProtocolLoadViewModel { get; private set; }
        public TargetSearchSettingControlViewModel TargetSearchSettingControlViewModel { get; private set; }
        public FeatureTableViewModel FeatureTableViewModel { get; private set; }
        public AnalysisDataExportViewModel AnalysisDataExportViewModel { get; private set; }
        public PropertyViewerViewModel PropertyViewerViewModel { get; private set; }
        public CellSamplerPropertyViewerViewModel CellSamplerPropertyViewerViewModel { get; private set; }
        public PostprocessListViewModel PostprocessListViewModel { get; private set; }
        public ThumbnailChartViewModel ThumbnailChartViewModel1 { get; private set; }
        public ThumbnailChartViewModel ThumbnailChartViewModel2 { get; private set; }
        public ThumbnailChartViewModel ThumbnailChartViewModel3 { get; private set; }
        public GateTableViewModel GateTableViewModel { get; private set; }
        public GateChartScatterViewModel GateChartScatterViewModel { get; private set; }
        public ExperimentViewModel ExperimentViewModel { get; private set; }
        public SampleContainerImfomationViewModel SampleContainerImfomationViewModel { get; private set; }
        public CellSamplerViewModel CellSamplerViewModel { get; private set; }
        public TipSampleLoaderViewModel TipSampleLoaderViewModel { get; private set; }
        public ITipLoaderViewModel TipLoaderViewModel => this.TipSampleLoaderViewModel;

        /// <summary>Name of the cell sampling information files and of their stylesheet.</summary>
        public string CellSamplingInfoName => "CellSamplingInfo";

        /// <summary>Set by the main panel: rebuilds the viewers for a measurement.</summary>
        public Action<ViewerMode, Measurement, MeasurementContextViewModel, MapUISizeModel> InitializeCurrentViewerPannel { get; set; }

        /// <summary>Set by the main panel: points the viewers at this view model's viewer models.</summary>
        public Action<MainViewModel> SetDataContextViewerViewModel { get; set; }

        /// <summary>
        /// Runs the laser AF on the sample holder to measure the container's bottom offset.
        /// </summary>
        public ICommand MeasureAFBottomOffsetOnSampleCenterCommand
        {
            get
            {
                return this.measureAFBottomOffsetOnSampleCenterCommand ?? (this.measureAFBottomOffsetOnSampleCenterCommand = new RelayCommand(
                    () => this.MainCommands.AutoFocusExec.Execute(AFExecMode.CheckSampleHolder),
                    () => this.MainCommands.AutoFocusExec != null && this.MainCommands.AutoFocusExec.CanExecute(AFExecMode.CheckSampleHolder)));
            }
        }

        /// <summary>
        /// Makes the view models that read the protocol, the measurement context and the
        /// equipment, and hands them and the model to the commands.
        /// </summary>
        private void InitializeModelViewModels(AppModel model)
        {
            var protocolAlias = new AliasObject<ProtocolProvider>() { TargetObjectProvider = model };
            var context = model.MeasurementContextViewModel;

            // Its export window reads the deploy setting's icon from the AppModel when it is made.
            this.MeasurementListViewModel = new MeasurementListViewModel();

            this.MeasurementViewModel = new MeasurementViewModel(protocolAlias, context, model.EquipmentProvider);
            this.ZRangeViewModel = new ZRangeViewModel(new AliasObject<ZSetting>() { TargetObjectProvider = this.MeasurementViewModel })
            {
                MeasurementContextViewModel = context,
                MeasurementViewModel = this.MeasurementViewModel,
                ZeroPositionUnderMarginFromObsOrg = model.EquipmentProvider.GetZBottomLimit(),
            };
            this.ZRangeViewModel.ZProfileViewModel.MeasurementViewModel = this.MeasurementViewModel;
            this.ZRangeViewModel.ZProfileViewModel.ZeroPositionUnderMarginFromObsOrg = this.ZRangeViewModel.ZeroPositionUnderMarginFromObsOrg;
            this.AutofocusConditionViewModel = new AutofocusConditionViewModel(new AliasObject<FocusSetting>() { TargetObjectProvider = this.MeasurementViewModel });
            this.AutofocusConditionViewModel.ZSoftwareFocusViewModel.MeasurementViewModel = this.MeasurementViewModel;
            // The laser AF list follows the container, a loaded protocol and the lens.
            this.MeasurementViewModel.MeasurementSettingReloaded += this.AutofocusConditionViewModel.MeasurementViewModel_MeasurementSettingReloaded;
            this.MeasurementViewModel.CurrentObjectiveLensChanged2 += this.AutofocusConditionViewModel.MeasurementViewModel_CurrentObjectiveLensChanged2;
            this.OutputFileSettingViewModel = new OutputFileSettingViewModel(new AliasObject<SaveImageFileInfo>() { TargetObjectProvider = this.MeasurementViewModel });
            this.ChannelAcquisitionSettingViewModel = new ChannelAcquisitionSettingViewModel(protocolAlias, model.EquipmentProvider, model.SettingProvider.User, context)
            {
                MainCommands = this.MainCommands,
            };
            this.TimelapsConditionViewModel = new TimelapseConditionViewModel()
            {
                TimelapsConditionAlias = new AliasObject<TimelapsSetting>() { TargetObjectProvider = this.MeasurementViewModel },
                MeasurementSettingAlias = new AliasObject<ImagingProtocol>() { TargetObjectProvider = model },
            };
            this.TimelapsConditionViewModel.SourceChannelDelg = () => this.MeasurementSetting?.SelectedChannel;
            this.TimelapsConditionViewModel.GetDeviceMaxFPS = this.ReadDeviceMaxFPS;
            this.TimelapsConditionViewModel.UpdateCanExcute = () => this.MainCommands.UpdateCommnads();
            this.TimelapsConditionViewModel.MeasurementStatus = context.MeasurementStatus;
            this.ChannelAcquisitionSettingViewModel.GetCalculatedMinExposure = this.TimelapsConditionViewModel.GetMinExposure;
            this.ChannelAcquisitionSettingViewModel.GetCalculatedMaxExposure = this.TimelapsConditionViewModel.GetMaxExposure;
            this.ZRangeViewModel.NumberOfSlicesChanged = (slices, fromSampleSearch) => this.TimelapsConditionViewModel.UpdateEstimateIndexes();
            this.MeasurementViewModel.MeasurementSettingReloaded += this.TimelapsConditionViewModel.SourceReloaded;
            // The channel list of the image tab follows the protocol, and is built once for the one loaded at start.
            this.MeasurementViewModel.MeasurementSettingReloaded += this.ChannelAcquisitionSettingViewModel.measurementViewModel_MeasurementSettingReloaded;
            this.MeasurementViewModel.MeasurementSettingReloadedCompleted += this.ChannelAcquisitionSettingViewModel.MeasurementViewModel_MeasurementSettingReloadedComplete;
            this.MeasurementViewModel.ChannelRegisted += this.ChannelAcquisitionSettingViewModel.ChannelRegisted;
            this.MeasurementViewModel.MeasurementStatusChanged += this.ChannelAcquisitionSettingViewModel.measurementViewModel_MeasurementStatusChanged;
            // The channels the lens allows, once the revolver holds it (the protocol load takes this handler off and on again).
            this.MeasurementViewModel.CurrentObjectiveLensChangeCompleted += this.ChannelAcquisitionSettingViewModel.OnCurrentObjectiveLensChangeCompleted;
            // At connection the lens the revolver holds becomes the selected one.
            this.ConnectionManagerViewModel.Connected += (sender, arg) => this.ReadObjectiveLens();
            this.ChannelAcquisitionSettingViewModel.UpdateMeasurementSetting();
            // The map's imaging areas are the areas of the measurement window's protocol.
            this.MapViewModel.RecSetViewModel.MainViewModel = this;
            this.MapViewModel.RecSetViewModel.MeasurementContextViewModel = context;
            this.MapViewModel.RecSetViewModel.MUISModel = this.MapUISizeModel;
            this.MapViewModel.RecSetViewModel.MapRestrictedModel = this.MapRestrictedModel;
            this.MapViewModel.RecSetViewModel.MeasurementViewModel = this.MeasurementViewModel;
            // The field overview moves the one field on the map of the measurement window.
            this.FieldOverViewModel.MapRestrictedModel = this.MapRestrictedModel;
            this.FieldOverViewModel.MUISModel = this.MapUISizeModel;
            this.FieldOverViewModel.MapViewModel = this.MapViewModel;
            this.FieldOverViewModel.RecSetViewModel = this.MapViewModel.RecSetViewModel;
            this.FieldOverViewModel.MeasurementViewModel = this.MeasurementViewModel;
            // The part of each well the lens may image, computed again when the container or the
            // lens changes; the field overview's limits follow it.
            this.MapUISizeModel.MeasurementViewModel = this.MeasurementViewModel;
            this.MapUISizeModel.MeasurementContextViewModel = context;
            this.MapRestrictedModel.MeasurementViewModel = this.MeasurementViewModel;
            this.MapRestrictedModel.MeasurementContextViewModel = context;
            this.MapRestrictedModel.MUISModel = this.MapUISizeModel;
            this.MapRestrictedModel.RestrictDicCalcCompleted += this.FieldOverViewModel.MapRestrictChanged;
            this.MeasurementViewModel.CurrentObjectiveLensChanged += (sender, e) => this.MapRestrictedModel.Calc_RestrictDic(true);
            // The image tab's well plate shows the current protocol's wells (taken again before its
            // own reload handler reads them) and the measurement window's current well; the map's
            // areas follow the current well.
            WellPlateViewModel wellPlate = this.WellSelecterViewModel.WellPlateViewModel;
            this.MeasurementViewModel.MeasurementSettingReloaded += (sender, e) => wellPlate.MeasurementSetting = this.MeasurementSetting.Protocol;
            wellPlate.MeasurementSetting = this.MeasurementSetting.Protocol;
            wellPlate.MeasurementViewModel = this.MeasurementViewModel;
            wellPlate.MeasurementContextViewModel = context;
            this.MapViewModel.RecSetViewModel.CurrentAreaFieldChanged += wellPlate.RecSetViewModel_CurrentAreaFieldChanged;
            this.MapViewModel.RecSetViewModel.AllWellAllAreaCleared += wellPlate.RecSetViewModel_AllWellAllAreaCleared;
            this.MeasurementViewModel.CurrentWellChanged += this.MapViewModel.RecSetViewModel.WellPlateViewModel_CurrentWellChanged;
            // A chosen container gets the protocol's wells (whose centres a protocol load keeps),
            // the map its size and areas, and the plate its buttons with its first well current;
            // the restriction is then computed for them.
            context.SampleContainerSelected += (sender, container) =>
            {
                this.MeasurementSetting.InitializeWells(container, context.AttachmentProvider, model.EquipmentProvider.MachineType);
                this.MapViewModel.Initialize(false, false);
                wellPlate.WellPlateControlIntialize(container, context.AttachmentProvider);
                this.MapRestrictedModel.Calc_RestrictDic(true);
            };
            context.SampleContainerSelected += this.AutofocusConditionViewModel.MeasurementContextViewModel_SampleContainerSelected;
            this.EquipmentStatusViewModel = new EquipmentStatusViewModel(context.EquipmentStatusMonitor, null);
            this.SampleContainerImfomationViewModel = new SampleContainerImfomationViewModel(this);
            // A chosen or loaded container shows its details and enables Edit and Delete.
            context.SampleContainerSelected += (sender, container) => this.SampleContainerImfomationViewModel.SampleContainerSelected();

            this.ExperimentViewModel.Source = model.Experiment;
            this.MainCommands.AppModel = model;
            this.MainCommands.Experiment = model.Experiment;
            this.MainCommands.EquipmentConfiguration = model.EquipmentProvider.Config;
            this.MainCommands.MeasurementPrevirewData = context.MeasurementPrevirewData;
            this.MainCommands.MeasurementContextViewModel = context;
            this.MainCommands.MeasurementViewModel = this.MeasurementViewModel;
            this.MenuCommands.AppModel = model;
            this.MenuCommands.MeasurementContextViewModel = context;
            this.MenuCommands.MeasurementViewModel = this.MeasurementViewModel;
            this.MenuCommands.ZRangeViewModel = this.ZRangeViewModel;
            this.MeasurementListViewModel.UserSetting = model.SettingProvider.User;
            this.MeasurementListViewModel.MeasurementContextViewModel = context;
            this.MeasurementListViewModel.Experiment = model.Experiment;
            this.InitializeTargetSearch(model.TargetSearchMeasurementProvider, context);
            this.UpdateWindowTitle();
        }

        /// <summary>
        /// The target search runs its passes through the menu's protocol load and the recording
        /// commands; its setting window, progress and commands follow it.
        /// </summary>
        private void InitializeTargetSearch(TargetSearchProvider targetSearch, MeasurementContextViewModel context)
        {
            targetSearch.ProtocolLoader = this.MenuCommands;
            targetSearch.StartRecordingCommand = this.MainCommands.StartRecording;
            targetSearch.StopRecordingCommand = this.MainCommands.StopRecording;
            this.MainCommands.TargetSearchProtocolProvider = targetSearch.ProtocolProvider;
            this.StatusNoticeViewModel.Initialize(targetSearch);

            this.TargetSearchSettingControlViewModel.MeasurementViewModel = this.MeasurementViewModel;
            this.TargetSearchSettingControlViewModel.MeasurementContextViewModel = context;
            this.TargetSearchSettingControlViewModel.ProtocolLoadViewModel = this.ProtocolLoadViewModel;
            this.TargetSearchSettingControlViewModel.Initialize(targetSearch.ProtocolProvider);

            this.ProtocolCVViewModel.TargetSearchSettingControlViewModel = this.TargetSearchSettingControlViewModel;
            this.ProtocolCVViewModel.TargetSearchProtocolLoadViewModel = this.TargetSearchProtocolLoadViewModel;
            this.ProtocolCVViewModel.ProtocolLoadViewModel = this.ProtocolLoadViewModel;
            // Both lists read the containers from the equipment and follow the context's holder and interlock.
            this.ProtocolLoadViewModel.EquipmentProvider = this.EquipmentProvider;
            this.ProtocolLoadViewModel.MeasurementContextViewModel = context;
            this.TargetSearchProtocolLoadViewModel.EquipmentProvider = this.EquipmentProvider;
            this.TargetSearchProtocolLoadViewModel.MeasurementContextViewModel = context;
            this.ProtocolCVViewModel.ExperimentViewModel = this.ExperimentViewModel;
            this.ProtocolCVViewModel.MeasurementContextViewModel = context;
            this.ProtocolCVViewModel.TargetSearchProvider = targetSearch;
        }

        /// <summary>
        /// Reads the highest frame rate the channel's camera allows, through the action list.
        /// Zero when no action list maker is set yet.
        /// </summary>
        private double ReadDeviceMaxFPS(Channel channel)
        {
            double maxFPS = 0;
            if (this.actionListMaker != null && channel != null)
            {
                this.actionListMaker.MakeReadCameraMaxFPS(fps => maxFPS = fps, channel).Exec();
            }
            return maxFPS;
        }

        /// <summary>
        /// Reads the lens the revolver holds and selects it. A revolver position that holds no lens
        /// of the configuration leaves the selection as it is.
        /// </summary>
        private void ReadObjectiveLens()
        {
            try
            {
                this.actionListMaker.MakeReadObjectiveLens(this.MeasurementViewModel.UpdateObjectiveLensSelection, this.EquipmentProvider.OptionUnits.IsTemperatureControlUnit).Exec();
            }
            catch (ActionList.ActionComponents.LensNotMountedException exception)
            {
                Provider.Current.WriteLog(new HandledException() { Information = "ReadObjectiveLens", InnerException = exception });
            }
        }

        #endregion

        #region window state

        public bool ShowApplicationTab
        {
            get { return this.showApplicationTab; }
            set
            {
                this.showApplicationTab = value;
                this.RaisePropertyChanged("ShowApplicationTab");
            }
        }

        public bool ShowAnalysisTab
        {
            get { return this.showAnalysisTab; }
            set
            {
                this.showAnalysisTab = value;
                this.RaisePropertyChanged("ShowAnalysisTab");
            }
        }

        public int ControlPanelSelectedTabIndex
        {
            get { return this.controlPanelSelectedTabIndex; }
            set
            {
                this.controlPanelSelectedTabIndex = value;
                this.RaisePropertyChanged("ControlPanelSelectedTabIndex");
            }
        }

        /// <summary>Free space of the drive holding the experiment folder, as shown to the user.</summary>
        public string DriveFreeInfo
        {
            get { return this.driveFreeInfo; }
            private set
            {
                this.driveFreeInfo = value;
                this.RaisePropertyChanged("DriveFreeInfo");
            }
        }

        public string WindowTitle
        {
            get { return this.windowTitle; }
            private set
            {
                this.windowTitle = value;
                this.RaisePropertyChanged("WindowTitle");
            }
        }

        public void SelectProtocolTab()
        {
            this.ControlPanelSelectedTabIndex = ProtocolTabIndex;
        }

        public void SelectSampleTab()
        {
            this.ControlPanelSelectedTabIndex = SampleTabIndex;
        }

        /// <summary>A door of the sample loader moved: the sample tab, which holds the loader, is shown.</summary>
        public void SelectLoaderTab(object door)
        {
            this.ControlPanelSelectedTabIndex = SampleTabIndex;
        }

        public void RaiseTabItemsPropertyChanged()
        {
            this.RaisePropertyChanged("ShowApplicationTab");
            this.RaisePropertyChanged("ShowAnalysisTab");
            this.RaisePropertyChanged("ControlPanelSelectedTabIndex");
        }

        public void RaiseTabVisiblePropertyChanged()
        {
            this.RaiseTabItemsPropertyChanged();
        }

        /// <summary>The list's full view mode changes only the list, which sits in the control panel's third tab.</summary>
        public void RaisePanelVisiblePropertyChanged()
        {
        }

        /// <summary>Product model, protocol name and language-independent parts of the title.</summary>
        public void UpdateWindowTitle()
        {
            var model = this.EquipmentProvider?.Config?.ProductInformation?.ModelType;
            var protocolName = this.ProtocolProvider?.MeasurementProtocol?.ProtocolInformation?.Name;
            this.WindowTitle = string.IsNullOrEmpty(protocolName) ? model : model + " - " + protocolName;
        }

        public void UpdateDriveFreeInfo()
        {
            var freeGB = this.appModel?.Experiment?.GetDiskFreeGB();
            this.DriveFreeInfo = freeGB.HasValue ? string.Format("Free: {0:F1} GB", freeGB.Value) : "Free: ---";
        }

        #endregion

        #region measurement

        /// <summary>
        /// The measurement the status bar follows: the experiment's current one, with the
        /// context it runs in.
        /// </summary>
        public Measurement GetActiveMeasurement(out MeasurementContextViewModel measurementContextViewModel)
        {
            measurementContextViewModel = this.MeasurementContextViewModel;
            return this.appModel?.Experiment?.CurrentMeasurement;
        }

        /// <summary>
        /// Switches the protocol mode. In SS mode the handling protocol is switched to SS too.
        /// </summary>
        public void ChangeProtocolMode(EProtocolStatus protocolStatus, bool isSSMode = false)
        {
            this.MeasurementContextViewModel.ProtocolStatus.Status = protocolStatus;
            if (isSSMode)
            {
                this.MeasurementContextViewModel.HandlingProtocolStatus.Status = EHandlingProtocolStatus.SS;
            }
            this.RaiseTabItemsPropertyChanged();
            this.MainCommands.UpdateCommnads();
        }

        /// <summary>Clears what the viewers, the well table and the feature table show.</summary>
        public void ResetViewItems()
        {
            this.ViewerViewModel.ResetModels();
            this.WellTableViewModel.Reset();
            this.FeatureTableViewModel.ResetData();
        }

        /// <summary>
        /// Closes the past measurement open in the viewer and shows the current measurement's
        /// preview again: a saved measurement's protocol (HDD) gives way to the current one (Idle).
        /// </summary>
        public void ResetPastMeasurement()
        {
            if (this.appModel?.Experiment == null)
            {
                return;
            }
            this.appModel.Experiment.SelectedPastMeasurement = null;
            if (this.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD)
            {
                this.MeasurementContextViewModel.ProtocolStatus.Status = EProtocolStatus.Idle;
            }
            this.ResetViewItems();
            this.InitializeCurrentViewerPannel?.Invoke(ViewerMode.Preview, this.appModel.Experiment.CurrentMeasurement,
                this.MeasurementContextViewModel, this.MapUISizeModel);
            this.RaiseTabVisiblePropertyChanged();
            this.MainCommands.UpdateCommnads();
        }

        /// <summary>Measures the bottom offset again, on the sample holder's center.</summary>
        public void RemeasureBottomOffset()
        {
            if (this.MeasureAFBottomOffsetOnSampleCenterCommand.CanExecute(null))
            {
                this.MeasureAFBottomOffsetOnSampleCenterCommand.Execute(null);
            }
        }

        /// <summary>
        /// Before the lenses are taken off: the water supply of a water immersion lens is
        /// stopped.
        /// </summary>
        public void DisposeWaterImmersionLens(IEnumerable<ObjectiveLensViewModel> objectiveLenses)
        {
            if (objectiveLenses != null && objectiveLenses.Any(lens => lens.Source != null && lens.Source.Immersion == ImmersionType.Water))
            {
                this.EquipmentStatusViewModel.SetWaterImmersionWaterSupplyCommand_Execute("STOP");
            }
        }

        /// <summary>
        /// Stops whatever acquisition, recording or analysis runs, through the stop commands
        /// that can execute now. The first failure is handed back; the other stops still run.
        /// </summary>
        public bool StopMeasurementImmediately(out Exception innerException)
        {
            innerException = null;
            var stopCommands = new ICommand[]
            {
                this.MainCommands.StopRecording,
                this.MainCommands.StopPreRecording,
                this.MainCommands.StopMapAcquision,
                this.MainCommands.StopCurrentAreaAcquision,
                this.MainCommands.StopOneClickAcquision,
                this.MainCommands.StopTargetSearch,
                this.MainCommands.StopPreAnalysisCommand,
                this.MainCommands.StopPastAnalysisCommand,
                this.MainCommands.LiveStop,
            };
            foreach (var command in stopCommands.Where(command => command != null))
            {
                try
                {
                    if (command.CanExecute(null))
                    {
                        command.Execute(null);
                    }
                }
                catch (Exception exception)
                {
                    Provider.Current.WriteLog(new HandledException() { Information = "StopMeasurementImmediately", InnerException = exception });
                    innerException = innerException ?? exception;
                }
            }
            return innerException == null;
        }

        #endregion

        #region messages

        /// <summary>
        /// While set, message boxes are not shown: the default result is returned, and the
        /// message goes to the log (and to the status bar when asked).
        /// </summary>
        public bool SuppressMessageWindow { get; set; }

        public MessageBoxResult ShowMessageBox(Window owner, string message, string caption, MessageBoxButton button, MessageBoxImage icon, bool isSendMessageToGlowBar)
        {
            return this.ShowMessageBox(owner, message, caption, button, icon, MessageBoxResult.None, isSendMessageToGlowBar);
        }

        /// <summary>
        /// Shows a message box on the UI thread. isModal keeps the box above the owner even
        /// when the owner is not active.
        /// </summary>
        public MessageBoxResult ShowMessageBox(Window owner, string message, string caption, MessageBoxButton button, MessageBoxImage icon,
            MessageBoxResult defaultResult = MessageBoxResult.None, bool isSendMessageToGlowBar = false, bool isModal = false)
        {
            if (isSendMessageToGlowBar)
            {
                this.StatusNoticeViewModel.SetStatusValue(null, null, message, null, null);
            }
            if (this.SuppressMessageWindow)
            {
                Provider.Current.WriteLog(new OperationLog() { Information = "Suppressed message: " + caption + ": " + message });
                return defaultResult;
            }
            Func<MessageBoxResult> show = () =>
            {
                var window = owner ?? Application.Current?.MainWindow;
                if (window == null)
                {
                    return MessageBox.Show(message, caption, button, icon, defaultResult);
                }
                bool topmost = window.Topmost;
                window.Topmost = isModal || topmost;
                try
                {
                    return MessageBox.Show(window, message, caption, button, icon, defaultResult);
                }
                finally
                {
                    window.Topmost = topmost;
                }
            };
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
        }

        public MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage icon,
            MessageBoxResult defaultResult = MessageBoxResult.None, bool isSendMessageToGlowBar = false, Window owner = null)
        {
            return this.ShowMessageBox(owner, message, caption, button, icon, defaultResult, isSendMessageToGlowBar);
        }

        /// <summary>
        /// Sends the message to the main window, which shows it and hands the answer to the
        /// callback. Suppressed messages answer with the button's first choice.
        /// </summary>
        public void ShowDialogMessage(object sender, string message, string caption, Action<MessageBoxResult> callback,
            MessageBoxButton button, MessageBoxImage icon, bool isSendMessageToGlowBar = false)
        {
            if (isSendMessageToGlowBar)
            {
                this.StatusNoticeViewModel.SetStatusValue(null, null, message, null, null);
            }
            if (this.SuppressMessageWindow)
            {
                Provider.Current.WriteLog(new OperationLog() { Information = "Suppressed message: " + caption + ": " + message });
                callback?.Invoke(button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK);
                return;
            }
            this.MessengerInstance.Send(new DialogMessage(sender, message, callback ?? (result => { }))
            {
                Caption = caption,
                Button = button,
                Icon = icon,
            });
        }

        /// <summary>
        /// Runs the action on a worker thread while a dialog shows the message. With isModal the
        /// caller waits until the action has ended, and an exception of the action is thrown
        /// again here.
        /// </summary>
        public void RunActionWithDialogMessage(Action action, string message, bool isModal)
        {
            var dialog = new CVMessageDialog()
            {
                Title = message,
                Message = message,
                WorningLevel = CVMessageDialog.Level.Information,
                Buttons = new EDialogButton[0],
                IsCloseBoxEnabled = false,
                Owner = Application.Current?.MainWindow,
            };
            ExceptionDispatchInfo error = null;
            dialog.Loaded += async (sender, arg) =>
            {
                try
                {
                    await Task.Run(action);
                }
                catch (Exception exception)
                {
                    error = ExceptionDispatchInfo.Capture(exception);
                }
                dialog.Close();
            };
            if (isModal)
            {
                dialog.ShowDialog();
                error?.Throw();
            }
            else
            {
                dialog.Show();
            }
        }

        /// <summary>Alarms are shown again after ReduceAlarmOccuredEvent stopped them.</summary>
        public void IncrementAlarmOccuredEvent()
        {
            Provider.Current.AlarmOccurred -= this.OnAlarmOccurred;
            Provider.Current.AlarmOccurred += this.OnAlarmOccurred;
        }

        /// <summary>Alarms stop being shown, for a run that reports its own results.</summary>
        public void ReduceAlarmOccuredEvent()
        {
            Provider.Current.AlarmOccurred -= this.OnAlarmOccurred;
        }

        /// <summary>
        /// Shows a raised alarm in the alarm dialog, with its buttons; the pressed button goes to
        /// the alarm's callback.
        /// </summary>
        private void OnAlarmOccurred(object sender, AlarmBase alarm)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }
            Action show = () =>
            {
                CVMessageDialog.Level level;
                var dialog = new CVMessageDialog()
                {
                    WorningLevel = CVMessageDialog.AlarmTypeToLevelDic.TryGetValue(alarm.GetType(), out level) ? level : CVMessageDialog.Level.Worning,
                    AlarmTitle = alarm.Title,
                    Message = alarm.ArengedMessage,
                    Action = alarm.ArengedAction,
                    Command = alarm.CausedCommand,
                    Buttons = alarm.DialogButtons,
                    Owner = Application.Current.MainWindow,
                    ClosedCallbackDelegate = (dlg, button) => alarm.DialogResultCallback?.Invoke(button),
                };
                if (alarm.ShowsOnModalDialog == true)
                {
                    dialog.ShowDialog();
                }
                else
                {
                    dialog.Show();
                }
            };
            if (dispatcher.CheckAccess())
            {
                show();
            }
            else
            {
                dispatcher.Invoke(show);
            }
        }

        #endregion

        #region start and end

        /// <summary>
        /// After the main window is shown: connects to the instrument (the connection initializes
        /// the devices) and starts watching its environment and the free disk space.
        /// </summary>
        public void ShowInitialWindow()
        {
            this.UpdateWindowTitle();
            this.UpdateDriveFreeInfo();
            this.SelectProtocolTab();
            this.ConnectionManagerViewModel.MakeConnection();
            this.EquipmentStatusViewModel.StartWatchEnvironment();
        }

        /// <summary>
        /// The main window is closing: while a measurement runs the user is asked first; a
        /// closing that goes on ends the processing.
        /// </summary>
        public void OnClosing(object sender, CancelEventArgs e)
        {
            var status = this.MeasurementContextViewModel?.MeasurementStatus.Status;
            bool isRunning = status.HasValue && status != EMeasurementStatus.Idle && status != EMeasurementStatus.Initial
                && status != EMeasurementStatus.NotConnect;
            if (isRunning && this.ShowMessageBox(sender as Window, "A measurement is running. It will be stopped. Exit anyway?", "Exit",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            this.TerminateProcess();
        }

        public void OnClosed(object sender, EventArgs e)
        {
            this.ReduceAlarmOccuredEvent();
            this.MessengerInstance.Unregister(this);
            Application.Current?.Shutdown();
        }

        /// <summary>
        /// Ends the processing before the program exits: stops the running work, the environment
        /// watch and the device connection, and saves the user settings.
        /// </summary>
        public void TerminateProcess()
        {
            Exception innerException;
            this.StopMeasurementImmediately(out innerException);
            try
            {
                this.EquipmentStatusViewModel?.StopWatchEnvironment();
                this.ConnectionManagerViewModel.CancelMakeConnection();
                if (this.ConnectionManagerViewModel.Source != null)
                {
                    this.ConnectionManagerViewModel.ShutDownCamera();
                    this.ConnectionManagerViewModel.DisconnectReader();
                }
                if (this.appModel?.SettingProvider?.User != null)
                {
                    this.appModel.SettingProvider.User.Save(this.appModel.UserSettingPath);
                }
            }
            catch (Exception exception)
            {
                Provider.Current.WriteLog(new HandledException() { Information = "TerminateProcess", InnerException = exception });
            }
        }

        #endregion

        #region Report items made from a source

        /// <summary>
        /// Writes the source image file as the report image at outputPath (JPEG for a .jpg path,
        /// PNG otherwise).
        /// </summary>
        public static void ConvertImage(string sourcePath, string outputPath)
        {
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(System.IO.Path.GetFullPath(sourcePath)),
                System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            System.Windows.Media.Imaging.BitmapEncoder encoder = string.Equals(System.IO.Path.GetExtension(outputPath), ".jpg", StringComparison.OrdinalIgnoreCase)
                ? (System.Windows.Media.Imaging.BitmapEncoder)new System.Windows.Media.Imaging.JpegBitmapEncoder() : new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(frame);
            using (var stream = System.IO.File.Create(outputPath))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Makes a movie named name in outputDirectory from the images of the source folder, in
        /// file name order, up to lastTime frames when it is a number. Without a setting the movie
        /// is a 1 fps WMV.
        /// </summary>
        public static void ConvertMovie(string sourceFolder, string outputDirectory, string lastTime, string name, ImageExportSetting setting)
        {
            var files = new System.IO.DirectoryInfo(sourceFolder).GetFiles().OrderBy(f => f.Name).Select(f => f.FullName).ToList();
            int frameCount;
            if (int.TryParse(lastTime, out frameCount))
            {
                files = files.Take(frameCount).ToList();
            }
            setting = setting ?? new ImageExportSetting { FileFormat = MovieFileFormat.Wmv, FrameRate_fps = 1 };
            setting.FileName = System.IO.Path.Combine(outputDirectory, name + (setting.FileFormat == MovieFileFormat.Mp4 ? ".mp4" : ".wmv"));
            using (var writer = Welbetor.LS.ICM.Model.Models.Report.MovieWriterMF.CreateMovieWriter(setting))
            {
                foreach (var file in files)
                {
                    using (var stream = System.IO.File.OpenRead(file))
                    {
                        writer.AddMovieFrame(stream);
                    }
                }
                writer.Close();
            }
        }

        #endregion
    }
}
