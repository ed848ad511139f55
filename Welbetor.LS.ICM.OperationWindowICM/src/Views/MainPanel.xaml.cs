/*
 * Code-behind for the main panel that connects the application's view models to the controls it
 * hosts. When DataContext becomes a MainViewModel, it hands delegates for its own methods and its
 * dock panel's methods to the view models. InitializeSoftwareStart then wires the viewer, chart,
 * gate, table, export, analysis and progress view models to their controls and to one another.
 * Last, the current measurement is loaded in Preview mode. InitializeCurrentViewerPannel is also
 * handed to MainViewModel as a delegate, so it can be run again later with another mode and
 * measurement. Clicks on the progress control move it from corner to corner, and the left button
 * shows or hides the control panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Analysis.DBManager;
using System.Diagnostics;
using System.Windows.Interactivity;
using System.Windows.Media.Effects;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MainPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class MainPanel : UserControl
    {
        /// <summary>
        /// Corners the progress control cycles through on each mouse-up, in this order: top right,
        /// bottom right, bottom left, top left, then back to the first. Tuple compares by value, so
        /// a pair built from the control's current alignments matches an entry here.
        /// </summary>
        private List<Tuple<VerticalAlignment, HorizontalAlignment>> progressLocationList
            = new List<Tuple<VerticalAlignment, HorizontalAlignment>>() {
                new Tuple<VerticalAlignment, HorizontalAlignment>(VerticalAlignment.Top, HorizontalAlignment.Right),
                new Tuple<VerticalAlignment, HorizontalAlignment>(VerticalAlignment.Bottom, HorizontalAlignment.Right),
                new Tuple<VerticalAlignment, HorizontalAlignment>(VerticalAlignment.Bottom, HorizontalAlignment.Left),
                new Tuple<VerticalAlignment, HorizontalAlignment>(VerticalAlignment.Top, HorizontalAlignment.Left)
            };

        public MainPanel()
        {
            InitializeComponent();
        }


        /// <summary>
        /// The new value must be a MainViewModel: the as-cast yields null for anything else, and
        /// the steps below dereference it. DataContext already holds the new value when this
        /// handler runs, and InitializeCurrentViewerPannel relies on that when it reads its viewer
        /// view model from DataContext.
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // DataContext(MainViewModel)について
            MainViewModel mainViewModel = e.NewValue as MainViewModel;

            /// ここから　MainPanel中のControlに詳細な初期化処理
            /// XAMLの引数(mainViewModel)を渡して、詳細な初期化を行う
            /// 各エレメント初期化、各エレメントviewmodel初期化、イベントなどの登録など、

            //[Measurementtable] - > ターゲットのプレートを表示する
            mainViewModel.MeasurementListViewModel.GetMainPanel = GetMainPannel;
            // DataContextViewer更新処理登録 
            //（ここでは一旦空にして、GUI更新を行うタイミングで、実際の処理を上書きすることとした）
            mainViewModel.MeasurementListViewModel.SetDataContextViewerViewModel = (model) => { };
            // Handing this private method to the view model lets the panels be rebuilt later with
            // another mode, measurement and context, using the same steps as the start-up call at
            // the end of this handler.
            mainViewModel.InitializeCurrentViewerPannel = this.InitializeCurrentViewerPannel;

            //Experimentparameter - > Set Datacontext with MapMainViewer
            mainViewModel.SetDataContextViewerViewModel = (model) => { };


            //[Menu] - > Register a process for DockManager
            mainViewModel.MenuCommands.AddControlToDockManger = this.mainDockPanel.AddFrameworkElement_Execute;
            // Both menu commands call straight into the dock panel to add elements and to change
            // its layout. The dock panel is created by InitializeComponent in the constructor,
            // before any DataContext is set.
            mainViewModel.MenuCommands.ChangeLayoutToDockManeger = this.mainDockPanel.ChangeLayout_Execute;
            // Menuをここでセットしちゃう
            this.menuPanel.menuTop.DataContext = mainViewModel.MenuCommands;

            // [*] - > Initialization Process
            this.InitializeSoftwareStart(mainViewModel);
            
            // Runs after InitializeSoftwareStart, so the view models reset and filled here already
            // have their controls and callbacks attached. The first load uses Preview mode with
            // the experiment's current measurement, the app model's context and the main map UI
            // size.
            this.InitializeCurrentViewerPannel(ViewerMode.Preview, mainViewModel.AppModel.Experiment.CurrentMeasurement,
                mainViewModel.AppModel.MeasurementContextViewModel, mainViewModel.MapUISizeModel);
        }

        /// <summary>
        /// Given to MeasurementListViewModel as its GetMainPanel delegate, so that view model can
        /// reach this panel instance.
        /// </summary>
        public MainPanel GetMainPannel()
        {
            /// ここにメインパネルが存在することを確認
            /// このメソッド自身をサービス側にデリゲート登録して、メインパネルが存在することを認識してもらう
            return this;
        }


        /// <summary>
        /// Toggles the control panel. Collapsed, unlike Hidden, also frees the panel's layout
        /// space. The button style is swapped from this control's resources so its arrow matches
        /// the new state.
        /// </summary>
        private void bntLeft_Click_1(object sender, RoutedEventArgs e)
        {

            if (this.controlPannel.Visibility == Visibility.Visible)//表示されている
            {
                this.controlPannel.Visibility = Visibility.Collapsed;
                this.bntLeft.Style = (Style)this.Resources["RightDirection"];
            }
            else //表示されていない
            {
                this.controlPannel.Visibility = Visibility.Visible;
                this.bntLeft.Style = (Style)this.Resources["LeftDirection"];
            }
        }


        private void bntRight_Click_1(object sender, RoutedEventArgs e)
        {

        }

        private void bntUpdown_Click_1(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Moves the progress control to the next entry of progressLocationList. Example: at
        /// Bottom/Left (index 2) the next index is 3, Top/Left. At Top/Left (index 3) it is (3 + 1)
        /// % 4 = 0, Top/Right. If the current alignments match no entry, such as Stretch or Center,
        /// the click does nothing.
        /// </summary>
        private void progressControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Tuple<VerticalAlignment, HorizontalAlignment> currentProgressPositionLetter =
                new Tuple<VerticalAlignment, HorizontalAlignment>(progressControl.VerticalAlignment, progressControl.HorizontalAlignment);
            if (progressLocationList.Contains(currentProgressPositionLetter))
            {
                int nextIndex = (progressLocationList.IndexOf(currentProgressPositionLetter) + 1) % progressLocationList.Count;
                this.progressControl.VerticalAlignment = progressLocationList[nextIndex].Item1;
                this.progressControl.HorizontalAlignment = progressLocationList[nextIndex].Item2;
            }
        }

        /// <summary>
        /// Loads one measurement into the analysis, viewer, chart, table and map view models for
        /// the given mode. Preview differs from the other modes in well enabling, past-viewer well
        /// settings, viewer database access, well table initialization and the past map viewer. The
        /// measurement, its protocol chain and the context may each be null.
        /// </summary>
        private void InitializeCurrentViewerPannel(ViewerMode viewerMode, Measurement measurement,
            MeasurementContextViewModel measurementContextViewModel, MapUISizeModel mapUISizeModel)
        {
            // Most view models are reached through the static MainViewModel.Current, while the
            // viewer view model is read from this control's DataContext.
            MainViewModel mainViewModel = MainViewModel.Current;
            ViewerViewModel viewerViewModel = (this.DataContext as MainViewModel).ViewerViewModel;

            // Walks measurement, Protocol, MeasurementProtocol and yields null at the first null
            // link. imagingProtocol, attachmentProvider and sampleContainer follow the same
            // pattern, so the calls below can receive null values.
            MeasurementProtocol measurementProtocol =
                (measurement != null && measurement.Protocol != null && measurement.Protocol.MeasurementProtocol != null)
                ? measurement.Protocol.MeasurementProtocol : null;
            ImagingProtocol imagingProtocol = measurementProtocol != null ? measurementProtocol.ImagingProtocol : null;
            AttachmentProvider attachmentProvider = measurementContextViewModel != null ? measurementContextViewModel.AttachmentProvider : null;
            SampleContainer sampleContainer = measurementContextViewModel != null ? measurementContextViewModel.SelectedSampleContainer : null;

            // Only Preview resets the enabled state of the wells in the well selector's plate.
            // Other modes instead get the past-viewer setting and the enabled-well list from the
            // imaging protocol, a few lines below.
            if (viewerMode == ViewerMode.Preview)
            {
                mainViewModel.WellSelecterViewModel.WellPlateViewModel.ResetIsEnabled();
            }
            mainViewModel.WellAnalysisSelecterViewModel.MeasurementSetting = imagingProtocol;
            mainViewModel.WellAnalysisSelecterViewModel.Initialize(attachmentProvider, sampleContainer, false);
            if (viewerMode != ViewerMode.Preview)
            {
                mainViewModel.WellAnalysisSelecterViewModel.WellPlateViewModel.SetSpecialSettingPastViewer(imagingProtocol);
                mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells =
                    measurementProtocol != null ? measurementProtocol.ImagingProtocol.EnabledWells : null;
            }

            mainViewModel.AnalysisProtocolViewModel.Measurement = measurement;
            mainViewModel.ImageAnalysisViewModel.SetMeasurement(measurement, false);
            mainViewModel.PostprocessListViewModel.Measurement = measurement;

            // Viewer
            viewerViewModel.ResetModels();
            // ResetModels on the line above clears the models of the previous load before the new
            // settings go in. Database access, for both the plane and Z, is turned on only outside
            // Preview.
            viewerViewModel.ViewerMode = viewerMode;
            viewerViewModel.EnableDataBase = viewerMode != ViewerMode.Preview;
            viewerViewModel.EnableDataBaseZ = viewerMode != ViewerMode.Preview;
            // Falls back to the main view model's map UI size when the caller passes null.
            viewerViewModel.MapUISizeModel = mapUISizeModel != null ? mapUISizeModel : mainViewModel.MapUISizeModel;
            viewerViewModel.MeasurementContextViewModel = measurementContextViewModel;
            viewerViewModel.Measurement = measurement;

            // Every item in the measurement list gets the same flag: true when the deploy setting
            // enables analysis or the context is in maintenance mode. The maintenance check reads
            // mainViewModel.MeasurementContextViewModel, not the measurementContextViewModel
            // parameter.
            foreach (MeasurementListItemViewModel item in MainViewModel.Current.MeasurementListViewModel.Measurements)
            {
                item.IsAnalysisEnabled = AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled
                    || mainViewModel.MeasurementContextViewModel.IsMaintenanceMode;
            }

            // Chart
            mainViewModel.ThumbnailChartViewModel1.ClearColumnList();
            // Each of the three thumbnail charts has its columns cleared before it receives the
            // new measurement.
            mainViewModel.ThumbnailChartViewModel2.ClearColumnList();
            mainViewModel.ThumbnailChartViewModel3.ClearColumnList();
            mainViewModel.ThumbnailChartViewModel1.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel2.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel3.Measurement = measurement;

            // WellTable
            mainViewModel.WellTableViewModel.Reset();
            // After the reset above, the well table gets the measurement. Well information is
            // filled only when a context is passed; otherwise the table holds just the
            // measurement.
            mainViewModel.WellTableViewModel.Measurement = measurement;
            if (measurementContextViewModel != null)
            {
                mainViewModel.WellTableViewModel.InitializationWellInformation(measurementContextViewModel.SelectedSampleContainer, measurementContextViewModel.AttachmentProvider);
                // Preview fills well information for the sample container selected in the current
                // view; the other modes call InitializeWellInformation.
                if (viewerMode == ViewerMode.Preview)
                {
                    mainViewModel.WellTableViewModel.InitializationWellInformationCurrentViewSampleContainerSelected();
                }
                else
                {
                    mainViewModel.WellTableViewModel.InitializeWellInformation();
                }
            }

            // FeatureTable
            mainViewModel.FeatureTableViewModel.ResetData();
            // The feature table's data is reset on the line above before it gets the new
            // measurement, and the export view model is given the same measurement.
            mainViewModel.FeatureTableViewModel.Measurement = measurement;
            mainViewModel.AnalysisDataExportViewModel.Measurement = measurement;

            if (viewerMode != ViewerMode.Preview)
            {
                // The past map viewer is initialized only outside Preview.
                mainViewModel.PastMapViewerViewModel.Initialize();
            }
            mainViewModel.PropertyViewerViewModel.DisableMeasurementResultView();
            // The timelapse condition view model is initialized only while the main context's
            // protocol status equals default(EProtocolStatus), the enum's zero value.
            if (mainViewModel.MeasurementContextViewModel.ProtocolStatus.Status == default(EProtocolStatus))
            {
                mainViewModel.TimelapsConditionViewModel.Initialize();
            }
        }

        /// <summary>
        /// Called from Window_DataContextChanged before the first viewer load. View models receive
        /// delegates into controls (capture, effect clear, scrolling, drawing, layout update) and
        /// into other view models, and controls receive their DataContext and database-access
        /// callbacks. The gate events are joined with +=, so each call adds another pair of
        /// handlers.
        /// </summary>
        internal void InitializeSoftwareStart(MainViewModel mainViewModel)
        {
            ViewerViewModel viewerViewModel = mainViewModel.ViewerViewModel;

            mainViewModel.WellAnalysisSelecterViewModel.MeasurementPreviewData = mainViewModel.AppModel.MeasurementContextViewModel.MeasurementPrevirewData;
            mainViewModel.WellAnalysisSelecterViewModel.ViewerViewModel = mainViewModel.ViewerViewModel;

            // ImageViewer
            viewerViewModel.GetCaptureImageOnly = this.mainDockPanel.AllImageViewer.GetCaptureImage;
            // Together with the image capture above, the viewer view model gets capture functions
            // from the three thumbnail chart viewers. The Z-stack view model shares the main
            // ZRangeViewModel with the viewer view model.
            viewerViewModel.GetCaptureChartOnly1 = this.mainDockPanel.ThumbnailChartViewer1.GetCaptureImage;
            viewerViewModel.GetCaptureChartOnly2 = this.mainDockPanel.ThumbnailChartViewer2.GetCaptureImage;
            viewerViewModel.GetCaptureChartOnly3 = this.mainDockPanel.ThumbnailChartViewer3.GetCaptureImage;
            viewerViewModel.ZRangeViewModel = mainViewModel.ZRangeViewModel;
            viewerViewModel.ZstackViewerViewModel.ZRangeViewModel = mainViewModel.ZRangeViewModel;
            viewerViewModel.ZstackViewerViewModel.DataClearProcess = this.mainDockPanel.AllImageViewer.zStackViewerControl.DataClearProcess;
            viewerViewModel.ZstackViewerViewModel.UpdateLayoutViewer = this.mainDockPanel.AllImageViewer.zStackViewerControl.zStackItemControl.UpdateLayout;
            viewerViewModel.ZstackViewerViewModel.EffectClear = this.mainDockPanel.AllImageViewer.zStackViewerControl.EffectClear;
            viewerViewModel.MeasurementPreviewData = mainViewModel.AppModel.MeasurementContextViewModel.MeasurementPrevirewData;
            viewerViewModel.MeasurementViewModel = mainViewModel.MeasurementViewModel;
            // These delegates and values come from the well selector and the well table, so the
            // viewer can reach them without holding those view models.
            viewerViewModel.WellAnalysisUISelected = mainViewModel.WellAnalysisSelecterViewModel.WellUISelected;
            viewerViewModel.WellTableWellUISelected = mainViewModel.WellTableViewModel.WellUISelected;
            viewerViewModel.GetWellKey = mainViewModel.WellTableViewModel.GetSingleSeletedWellKey;
            viewerViewModel.UpdateWellTableAndChar = mainViewModel.WellTableViewModel.UpdateWellTableAndChar;
            viewerViewModel.VisibilityChangedFeatureTable = mainViewModel.FeatureTableViewModel.ChangeVisibility;

            // Each sub-viewer of AllImageViewer takes a child view model of viewerViewModel as
            // DataContext. The child view model gets back the control methods it calls, such as
            // grid size, scrolling, effect clear, drawing and show-index calculation.
            this.mainDockPanel.AllImageViewer.DataContext = viewerViewModel;
            this.mainDockPanel.AllImageViewer.liveViewerControl.DataContext = viewerViewModel.LiveViewerViewModel;
            mainViewModel.ViewerViewModel.LiveViewerViewModel.MoveToSingleRegion = this.mainDockPanel.AllImageViewer.liveViewerControl.ScrollChangeToRegion;
            // Joined before the view model is its DataContext, so the first value applies nothing (the
            // control applies an index only once its view model is there).
            this.mainDockPanel.AllImageViewer.zStackViewerControl.SetBinding(ZStackViewerControl.ReducedScaleIndexProperty,
                new System.Windows.Data.Binding(nameof(Slider.Value)) { Source = this.toolPanel.ReducedSizeSlider_ZStack });
            this.mainDockPanel.AllImageViewer.zStackViewerControl.DataContext = viewerViewModel.ZstackViewerViewModel;
            this.mainDockPanel.AllImageViewer.channelViewerControl.DataContext = viewerViewModel.ChannelViewerViewModel;
            viewerViewModel.ChannelViewerViewModel.GetGridSize = this.mainDockPanel.AllImageViewer.channelViewerControl.GetGridSize;
            viewerViewModel.ChannelViewerViewModel.EffectClear = this.mainDockPanel.AllImageViewer.channelViewerControl.EffectClear;
            this.mainDockPanel.AllImageViewer.areaViewerControl.DataContext = viewerViewModel.AreaViewerViewModel;
            // DataBaseAccessThread has two overloads, and the delegate type picks one:
            // Action<bool> here for the area viewer, a plain Action below for the well plate
            // viewer.
            this.mainDockPanel.AllImageViewer.areaViewerControl.DataBaseAccess = new Action<bool>(viewerViewModel.DataBaseAccessThread);
            viewerViewModel.AreaViewerViewModel.Calc_ShowIndexes = this.mainDockPanel.AllImageViewer.areaViewerControl.Calc_ShowIndexs;
            mainViewModel.ViewerViewModel.AreaViewerViewModel.EffectClear = this.mainDockPanel.AllImageViewer.areaViewerControl.EffectClear;
            this.mainDockPanel.AllImageViewer.wellPlateViewerControl.DataContext = viewerViewModel.WellPlateViewerViewModel;
            viewerViewModel.WellPlateViewerViewModel.DrawWellPlate = this.mainDockPanel.AllImageViewer.wellPlateViewerControl.DrawWellplate;
            this.mainDockPanel.AllImageViewer.wellPlateViewerControl.DataBaseAccess = new Action(viewerViewModel.DataBaseAccessThread);
            viewerViewModel.WellPlateViewerViewModel.Calc_ShowIndexes = this.mainDockPanel.AllImageViewer.wellPlateViewerControl.Calc_ShowIndexs;
            this.mainDockPanel.AllImageViewer.thumbnailViewerControl.DataContext = viewerViewModel.ThumbnailViewerViewModel;
            // The explicit Func<List<WellKey>> selects the parameterless GetWellKeys. The export
            // wiring further down uses Func<int, List<WellKey>> to pick the overload that takes an
            // int.
            mainViewModel.ViewerViewModel.ThumbnailViewerViewModel.GetWellKeysFunc = new Func<List<WellKey>>(mainViewModel.WellTableViewModel.GetWellKeys);
            mainViewModel.ViewerViewModel.ThumbnailViewerViewModel.GetControlSize = this.mainDockPanel.AllImageViewer.thumbnailViewerControl.GetControlSize;
            mainViewModel.ViewerViewModel.ThumbnailViewerViewModel.EffectClear = this.mainDockPanel.AllImageViewer.thumbnailViewerControl.EffectClear;
            mainViewModel.ViewerViewModel.ThumbnailViewerViewModel.MoveToSingleRegion = this.mainDockPanel.AllImageViewer.thumbnailViewerControl.ScrollChangeToRegion;
            this.mainDockPanel.AllImageViewer.surfaceViewerControl.DataContext = viewerViewModel.SurfaceViewerViewModel;

            // MapViewer
            mainViewModel.AllMapViewerViewModel.MeasurementContextViewModel = mainViewModel.AppModel.MeasurementContextViewModel;
            // The map viewer, its area list, and the past map viewer with its two layers get their
            // DataContexts. The map viewer also takes the context, equipment configuration,
            // measurement view model and map UI size through its own properties.
            this.mainDockPanel.AllMapViewer.DataContext = mainViewModel.AllMapViewerViewModel;
            this.mainDockPanel.AllMapViewer.MapViewer.DataContext = mainViewModel.MapViewModel;
            this.mainDockPanel.AllMapViewer.MapViewer.AreaListView.DataContext = mainViewModel.MapViewModel.RecSetViewModel;
            this.mainDockPanel.AllMapViewer.MapViewer.MeasurementContextViewModel = mainViewModel.AppModel.MeasurementContextViewModel;
            this.mainDockPanel.AllMapViewer.MapViewer.EquipmentConfiguration = mainViewModel.AppModel.EquipmentProvider.Config;
            this.mainDockPanel.AllMapViewer.MapViewer.MeasurementViewModel = mainViewModel.MeasurementViewModel;
            this.mainDockPanel.AllMapViewer.MapViewer.MVMapControl.MUISModel = mainViewModel.MapUISizeModel;
            this.mainDockPanel.AllMapViewer.PastMapViewer.DataContext = mainViewModel.PastMapViewerViewModel;
            this.mainDockPanel.AllMapViewer.PastMapViewer.CVMapLayer.DataContext = mainViewModel.PastMapViewerViewModel.CVMapViewModel;
            this.mainDockPanel.AllMapViewer.PastMapViewer.RecSetLayer.DataContext = mainViewModel.PastMapViewerViewModel.RecSetViewModel;

            // Chart1
            ((FrameworkElement)this.mainDockPanel.ThumbnailChartViewer1).DataContext = mainViewModel.ThumbnailChartViewModel1;
            // The cast on the line above sends the assignment to FrameworkElement.DataContext
            // rather than to any member of that name the viewer type declares itself. Charts 1 to
            // 3 are wired alike, each with its own CheckedChart method on the well table. All
            // three share the viewer's scatter and histogram database-access methods.
            mainViewModel.ThumbnailChartViewModel1.GetWellKeysFunc = new Func<List<WellKey>>(mainViewModel.WellTableViewModel.GetWellKeys);
            mainViewModel.ThumbnailChartViewModel1.CheckWellTableFunc = mainViewModel.WellTableViewModel.CheckedChart1;
            mainViewModel.ThumbnailChartViewModel1.MeasurementContextViewModel = mainViewModel.MeasurementContextViewModel;
            this.mainDockPanel.ThumbnailChartViewer1.DataBaseAccessToImageViewerFromScatter = viewerViewModel.DataBaseAccessFromScatterChart;
            this.mainDockPanel.ThumbnailChartViewer1.DataBaseAccessToImageViewerFromHistogram = viewerViewModel.DataBaseAccessFromHistogramChart;
            // Lets the image viewer highlight data in chart 1; charts 2 and 3 get matching
            // delegates below.
            viewerViewModel.JumpFromImageViewerToChart1 = mainViewModel.ThumbnailChartViewModel1.CharhighlightFromImageViewer;

            // Chart2
            ((FrameworkElement)this.mainDockPanel.ThumbnailChartViewer2).DataContext = mainViewModel.ThumbnailChartViewModel2;
            mainViewModel.ThumbnailChartViewModel2.GetWellKeysFunc = new Func<List<WellKey>>(mainViewModel.WellTableViewModel.GetWellKeys);
            mainViewModel.ThumbnailChartViewModel2.CheckWellTableFunc = mainViewModel.WellTableViewModel.CheckedChart2;
            mainViewModel.ThumbnailChartViewModel2.MeasurementContextViewModel = mainViewModel.MeasurementContextViewModel;
            this.mainDockPanel.ThumbnailChartViewer2.DataBaseAccessToImageViewerFromScatter = viewerViewModel.DataBaseAccessFromScatterChart;
            this.mainDockPanel.ThumbnailChartViewer2.DataBaseAccessToImageViewerFromHistogram = viewerViewModel.DataBaseAccessFromHistogramChart;
            viewerViewModel.JumpFromImageViewerToChart2 = mainViewModel.ThumbnailChartViewModel2.CharhighlightFromImageViewer;

            // Chart3
            ((FrameworkElement)this.mainDockPanel.ThumbnailChartViewer3).DataContext = mainViewModel.ThumbnailChartViewModel3;
            mainViewModel.ThumbnailChartViewModel3.GetWellKeysFunc = new Func<List<WellKey>>(mainViewModel.WellTableViewModel.GetWellKeys);
            mainViewModel.ThumbnailChartViewModel3.CheckWellTableFunc = mainViewModel.WellTableViewModel.CheckedChart3;
            mainViewModel.ThumbnailChartViewModel3.MeasurementContextViewModel = mainViewModel.MeasurementContextViewModel;
            this.mainDockPanel.ThumbnailChartViewer3.DataBaseAccessToImageViewerFromScatter = viewerViewModel.DataBaseAccessFromScatterChart;
            this.mainDockPanel.ThumbnailChartViewer3.DataBaseAccessToImageViewerFromHistogram = viewerViewModel.DataBaseAccessFromHistogramChart;
            viewerViewModel.JumpFromImageViewerToChart3 = mainViewModel.ThumbnailChartViewModel3.CharhighlightFromImageViewer;

            // Gate
            mainViewModel.GateChartScatterViewModel.GetWellKeysFunc = new Func<List<WellKey>>(mainViewModel.WellTableViewModel.GetWellKeys);
            // Changes raised by the scatter gate chart reach the gate table view model through
            // these two events.
            mainViewModel.GateChartScatterViewModel.GateTableChanged += mainViewModel.GateTableViewModel.GateChartScatterViewModel_GateTableChanged;
            mainViewModel.GateChartScatterViewModel.GateTableValueChanged += mainViewModel.GateTableViewModel.GateChartScatterViewModel_GateTableValueChanged;
            ((FrameworkElement)this.mainDockPanel.GateChartScatter).DataContext = mainViewModel.GateChartScatterViewModel;
            ((FrameworkElement)this.mainDockPanel.GateTable).DataContext = mainViewModel.GateTableViewModel;

            // WellTable
            this.mainDockPanel.WellTable.DataContext = mainViewModel.WellTableViewModel;
            // The well table receives, in this order: the selector's well-index handler; the
            // database-access actions of the viewer, the gate chart and charts 1 to 3; then the
            // color-selected state of charts 1 to 3.
            mainViewModel.WellTableViewModel.InitializationUpdateUIElement(
                new Action<int>(mainViewModel.WellAnalysisSelecterViewModel.WellIndexChangedCommand_Executed),
                new Action(viewerViewModel.DataBaseAccess),
                new Action(mainViewModel.GateChartScatterViewModel.DataBaseAccess),
                new Action(mainViewModel.ThumbnailChartViewModel1.DataBaseAccess),
                new Action(mainViewModel.ThumbnailChartViewModel2.DataBaseAccess),
                new Action(mainViewModel.ThumbnailChartViewModel3.DataBaseAccess),
                new Func<bool>(mainViewModel.ThumbnailChartViewModel1.GetEachColorSelected),
                new Func<bool>(mainViewModel.ThumbnailChartViewModel2.GetEachColorSelected),
                new Func<bool>(mainViewModel.ThumbnailChartViewModel3.GetEachColorSelected));
            mainViewModel.WellTableViewModel.ViewerViewModel = mainViewModel.ViewerViewModel;
            mainViewModel.WellTableViewModel.MeasurementPrevirewData = mainViewModel.MeasurementContextViewModel.MeasurementPrevirewData;
            mainViewModel.WellTableViewModel.MeasurementViewModel = mainViewModel.MeasurementViewModel;
            mainViewModel.WellTableViewModel.minColorList = mainViewModel.ThumbnailChartViewModel1.minColorList;

            // FeatureTable
            this.mainDockPanel.FeatureTable.DataContext = mainViewModel.FeatureTableViewModel;
            mainViewModel.FeatureTableViewModel.MeasurementContextViewModel = mainViewModel.AppModel.MeasurementContextViewModel;

            // Export
            mainViewModel.AnalysisDataExportViewModel.GetWellkeys_SelectedWells = new Func<int, List<WellKey>>(mainViewModel.WellTableViewModel.GetWellKeys);
            // With the line above, export asks the well table for keys three ways: selected wells,
            // the single selected well and all analysis wells, each given an int.
            mainViewModel.AnalysisDataExportViewModel.GetWellkeys_SingleSelectedWell = new Func<int, WellKey>(mainViewModel.WellTableViewModel.GetSingleSeletedWellKey);
            mainViewModel.AnalysisDataExportViewModel.GetWellkeys_AnalysisWells = new Func<int, List<WellKey>>(mainViewModel.WellTableViewModel.GetAllWellKeys);
            // The viewer shows the feature table by calling the feature table view model's
            // UpdateTable.
            mainViewModel.ViewerViewModel.ShowFeatureTable = mainViewModel.FeatureTableViewModel.UpdateTable;

            // Analysis
            mainViewModel.AnalysisProtocolViewModel.MeasurementViewModel = mainViewModel.MeasurementViewModel;
            // The analysis protocol, image analysis and postprocess view models are given the
            // shared measurement, experiment, postprocess list and context objects they work with.
            mainViewModel.AnalysisProtocolViewModel.ExperimentViewModel = mainViewModel.ExperimentViewModel;
            mainViewModel.AnalysisProtocolViewModel.PostprocessListViewModel = mainViewModel.PostprocessListViewModel;
            mainViewModel.ImageAnalysisViewModel.MeasurementViewModel = mainViewModel.MeasurementViewModel;
            mainViewModel.PostprocessListViewModel.MeasurementContextViewModel = mainViewModel.AppModel.MeasurementContextViewModel;

            // Progress
            this.progressControl.DataContext = mainViewModel.StatusNoticeViewModel.ProgressControlViewModel;
        }
    }
}
