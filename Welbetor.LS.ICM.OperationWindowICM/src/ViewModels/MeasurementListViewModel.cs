/*
 * Backs the list of recorded measurements in an experiment folder, and drives opening, deleting
 * and exporting the rows the user selects. It mirrors the experiment's MeasurementResults into
 * MeasurementListItemViewModel rows and lets the user choose the experiment folder. Opening a row
 * reads the protocol, the imaging result and an optional analysis result from disk into a
 * MeasurementContext, then pushes that measurement into the shared viewer and into many panels
 * reached through MainViewModel.Current. Delete, export and custom export each build folder paths
 * under ExperimentFolderPath and check sizes or free space. They then start an asynchronous task
 * whose Completed and ReportProgress callbacks drive a modal progress dialog. The Experiment,
 * UserSetting and MeasurementContextViewModel setters move event subscriptions from the old object
 * to the new one, and those properties and the two view delegates must be set before the commands
 * that use them run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using LocalizeResource = global::Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

    /// <summary>
    /// Inherits RaisePropertyChanged and MessengerInstance from the MVVM Light base; confirmations
    /// and some errors go out as DialogMessage through MessengerInstance, while other messages are
    /// shown directly with MessageBox.
    /// </summary>
    public class MeasurementListViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Does no setup of its own; all dependencies arrive through properties and delegates
        /// assigned after construction.
        /// </summary>
        public MeasurementListViewModel()
        {
        }

        /// <summary>
        /// Re-entrancy guard for SetExperimentFolderPath: it is true while a call is running, so
        /// any nested call made in the meantime returns at once without doing anything.
        /// </summary>
        private bool suppressSetExperimentFolderPath = false;

        private UserSetting userSetting;

        /// <summary>
        /// The setter moves the ChangeRootPathHistory handler from the old setting to the new one,
        /// so only the current setting's history changes raise PreviousExperimentFolderPathes;
        /// assigning null leaves no subscription.
        /// </summary>
        public UserSetting UserSetting
        {
            get { return userSetting; }
            set
            {
                if (userSetting != null)
                {
                    userSetting.UserFolderInfo.ChangeRootPathHistory -= UserFolderInfo_ChangeRootPathHistory;
                }

                userSetting = value;

                if (userSetting != null)
                {
                    userSetting.UserFolderInfo.ChangeRootPathHistory += UserFolderInfo_ChangeRootPathHistory;
                }
            }
        }

        private Experiment experiment;

        /// <summary>
        /// Setting a new experiment detaches the handler from the old MeasurementResults, disposes
        /// and rebuilds the rows from the new experiment, and only then subscribes, so later
        /// additions and removals are mirrored row by row. ExperimentFolderPath is raised as well
        /// because its getter reads through Experiment.
        /// </summary>
        public Experiment Experiment
        {
            get { return experiment; }
            set
            {
                if (Experiment != null)
                {
                    experiment.MeasurementResults.CollectionChanged -= MeasurementResults_CollectionChanged;
                }

                experiment = value;

                InitializeMeasurementList();
                if (experiment != null)
                {
                    experiment.MeasurementResults.CollectionChanged += MeasurementResults_CollectionChanged;
                }

                RaisePropertyChanged("Experiment");
                RaisePropertyChanged("ExperimentFolderPath");
            }
        }

        private bool isAnalysisEnabled;

        /// <summary>
        /// Copied into each row when the row is created, and into all rows when a measurement is
        /// shown; the setter alone only raises the change and does not touch existing rows.
        /// </summary>
        public bool IsAnalysisEnabled
        {
            get { return isAnalysisEnabled; }
            set { isAnalysisEnabled = value; RaisePropertyChanged("IsAnalysisEnabled"); }
        }

        /// <summary>
        /// One row per Measurement in Experiment.MeasurementResults, in source order after a
        /// rebuild; rows added later through the collection event are appended at the end.
        /// </summary>
        private ObservableCollection<MeasurementListItemViewModel> measurements = new ObservableCollection<MeasurementListItemViewModel>();

        public ObservableCollection<MeasurementListItemViewModel> Measurements
        {
            get { return measurements; }
        }

        /// <summary>
        /// Evaluated lazily on each enumeration, so it reflects each row's IsSelected at the moment
        /// it is read; with nothing selected it is empty.
        /// </summary>
        public IEnumerable<MeasurementListItemViewModel> SelectedMeasurements
        {
            get
            {
                return Measurements.Where(x => x.IsSelected);
            }
        }

        /// <summary>
        /// Maps straight onto Experiment.SelectedPastMeasurement, so Experiment must be set before
        /// this property is read or written.
        /// </summary>
        public Measurement LoadedMeasurement
        {
            get { return Experiment.SelectedPastMeasurement; }
            private set
            {
                Experiment.SelectedPastMeasurement = value;
            }
        }

        /// <summary>
        /// Read by GetOpenCellSamplesPath, which returns null while this is null.
        /// </summary>
        public CellSampleData LoadedCellSampeData { get; set; }

        private MeasurementListItemViewModel selectedItem;

        /// <summary>
        /// The setter moves the IsCurrentData flag from the previous row to the new one, so the
        /// flag follows the selection; assigning null clears it from the previous row and marks
        /// none.
        /// </summary>
        public MeasurementListItemViewModel SelectedItem
        {
            get
            {
                return selectedItem;
            }

            set
            {
                if (selectedItem != null)
                {
                    selectedItem.IsCurrentData = false;
                }
                selectedItem = value;
                if (selectedItem != null)
                {
                    selectedItem.IsCurrentData = true;
                }
                RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Reads and writes through to the experiment; a change is raised only when the value
        /// actually differs, so assigning the same path again is quiet.
        /// </summary>
        public string ExperimentFolderPath
        {
            get { return Experiment.ExperimentFolderPath; }
            set
            {
                if (Experiment.ExperimentFolderPath != value)
                {
                    Experiment.ExperimentFolderPath = value;
                    RaisePropertyChanged("ExperimentFolderPath");
                }
            }
        }

        /// <summary>
        /// Raises the path for bindings, then runs SetExperimentFolderPath with the current path.
        /// That validates the folder again, rescans it for measurements, records it in the history
        /// and saves the user settings.
        /// </summary>
        public void UpdateExperimentFolderPath()
        {
            RaisePropertyChanged("ExperimentFolderPath");
            SetExperimentFolderPath(ExperimentFolderPath);
        }

        /// <summary>
        /// Both read through MeasurementContextViewModel, which must be set; IsEnabledOnIdle is
        /// re-raised from MeasurementStatus_SatusChanged whenever the measurement status changes.
        /// </summary>
        public bool IsEnabledOnIdle { get { return MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial(); } }
        public bool IsMaintenanceMode { get { return MeasurementContextViewModel.IsMaintenanceMode; } }

        private MeasurementContextViewModel measurementContextViewModel;

        /// <summary>
        /// The setter moves the status handler from the old context to the new one, so only status
        /// changes of the current context reach this list.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged -= MeasurementStatus_SatusChanged;
                }

                measurementContextViewModel = value;
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
                }
            }
        }


        /// <summary>
        /// Starts in full view; MaxWidth is derived from this flag.
        /// </summary>
        private bool isPanelFullViewMode = true;

        /// <summary>
        /// Also raises MaxWidth because it depends on this flag, and asks the main view model to
        /// refresh panel visibility.
        /// </summary>
        public bool IsPanelFullViewMode
        {
            get { return isPanelFullViewMode; }
            set
            {
                this.isPanelFullViewMode = value;

                RaisePropertyChanged("IsPanelFullViewMode");
                RaisePropertyChanged("MaxWidth");

                MainViewModel.Current.RaisePanelVisiblePropertyChanged();
            }
        }

        /// <summary>
        /// Width limit for the panel: 400 when not in full view, otherwise 65535. For example,
        /// setting IsPanelFullViewMode to false raises MaxWidth, which then reads 400.
        /// </summary>
        public int MaxWidth
        {
            get
            {
                if (!isPanelFullViewMode)
                {
                    return 400;
                }
                else
                {
                    return 65535;
                }
            }
        }


        /// <summary>
        /// True when any selected row's Measurement is a cell-samples directory, and false with
        /// nothing selected; delete and custom export are disabled while it is true.
        /// </summary>
        public bool ContainsCellSamplesDirectory
        {
            get
            {
                return SelectedMeasurements.Any(x => x.Source.IsCellSamplesDirectory);
            }
        }

        /// <summary>
        /// Disposes every existing row before clearing, then creates one row per measurement
        /// carrying the current IsAnalysisEnabled and this list as Parent. With no Experiment the
        /// list stays empty.
        /// </summary>
        public void InitializeMeasurementList()
        {
            foreach (var item in Measurements)
            {
                item.Dispose();
            }
            Measurements.Clear();
            if (Experiment == null)
                return;
            foreach (var c in Experiment.MeasurementResults)
            {
                var item = new MeasurementListItemViewModel() { IsAnalysisEnabled = IsAnalysisEnabled, Source = c, Parent = this };
                Measurements.Add(item);
            }
        }

        /// <summary>
        /// Add appends a row for each new Measurement, and Remove deletes the rows whose Source is
        /// the same object. Every other action (Replace, Move, Reset) rebuilds the whole list.
        /// Items that are not Measurement are skipped.
        /// </summary>
        private void MeasurementResults_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var c in e.NewItems)
                {
                    if (c is Measurement)
                    {
                        var item = new MeasurementListItemViewModel() { IsAnalysisEnabled = IsAnalysisEnabled, Source = c as Measurement, Parent = this };
                        Measurements.Add(item);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var c in e.OldItems)
                {
                    if (c is Measurement)
                    {
                        // Iterates over a snapshot so that removing from Measurements inside the
                        // loop does not break the enumeration; every row pointing at the removed
                        // measurement goes, duplicates included.
                        foreach (var item in Measurements.ToList())
                        {
                            if (c == item.Source)
                            {
                                Measurements.Remove(item);
                            }
                        }
                    }
                }
            }
            else
            {
                InitializeMeasurementList();
            }
        }

        /// <summary>
        /// Hands the selected measurement's folder, plus the directory name of the selected
        /// analysis, to the post-process provider. SelectedItem must be non-null, which the
        /// command's CanExecute ensures.
        /// </summary>
        public void OpenMeasurementDataWithCPf()
        {
            var measurement = SelectedItem.Source;
            string measurementFolderPath = Path.Combine(ExperimentFolderPath, measurement.RecordingItems.FolderName);
            var analysis = SelectedItem.SelectedAnalysis?.Source;
            // The null-conditional chain yields null when no analysis is selected or the analysis
            // has no Directory; in that case the measurement opens with only its folder path.
            string analysisFolderName = ((ProcessingData)analysis)?.Directory?.Name;
            new Action(() =>
                AppModel.CurrentInstance.PostprocessProvider.RunCellPathfinderWindowMode(measurementFolderPath, analysisFolderName)
            ).Invoke();
        }

        /// <summary>
        /// Supplies the MainPanel whose dock panel hosts the past map viewer; it is called every
        /// time a measurement is opened.
        /// </summary>
        public Func<Welbetor.LS.ICM.OperationWindowICM.Views.MainPanel> GetMainPanel { get; set; }

        /// <summary>
        /// Called after the viewer has been filled, to pass MainViewModel on as the viewer's data
        /// context.
        /// </summary>
        public Action<MainViewModel> SetDataContextViewerViewModel { get; set; }

        /// <summary>
        /// 指定した計測フォルダをメジャメントビューアーで表示する。
        /// </summary>
        public void ReadMeasurementViewer()
        {
            // Nothing happens when the experiment folder no longer exists, and the current view is
            // left as it was.
            if (!Directory.Exists(ExperimentFolderPath))
            {
                return;
            }
            // Clears the analysis items of the previously shown measurement, when it has recording
            // items, before another measurement is loaded.
            if (MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement != null
                && MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.RecordingItems != null)
            {
                MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.RecordingItems.ResetAnalysisItem();
            }

            // SelectedItem must be set; ReadRecordingDataCommand is enabled only while it is.
            Measurement measurement = SelectedItem.Source;

            // メジャメントの基準パス
            string measurementFolderPath = System.IO.Path.Combine(ExperimentFolderPath, measurement.RecordingItems.FolderName);
            // A measurement whose folder is missing is dropped before any state changes, so the
            // protocol mode is not switched.
            if (!Directory.Exists(measurementFolderPath))
            {
                return;
            }


            // アナリシスの基準パス
            string analysisFolderPath = (SelectedItem.SelectedAnalysis != null) ? SelectedItem.SelectedAnalysis.Source.Directory.FullName : null;


            // The program now shows a saved measurement (HDD). Set before the viewer is filled: the
            // change of state clears the viewer (MeasurementViewModel's ResetViewItems). When
            // neither can be shown, ResetPastMeasurement below returns the state to Idle.
            MainViewModel.Current.ChangeProtocolMode(EProtocolStatus.HDD);

            // viewerB records whether a read worked and strErr keeps the last failure text. If the
            // analysis opens, no message is shown. If the analysis fails but the measurement
            // opens, the measurement is shown and "Failed to open analysis." is reported. If both
            // fail, or there is no analysis and the measurement fails, the viewer is reset and
            // "Failed to open measurement." is reported.
            bool viewerB = false;
            String strErr = null;
            // Analysisの実験の表示をしようとしてみる。
            if (analysisFolderPath != null)
            {
                // Tries the measurement together with its analysis first.
                viewerB = ReadMeasurementViewer(measurement
                                                , measurementFolderPath
                                                , analysisFolderPath
                                                );
                if (!viewerB)
                {
                    strErr = "Failed to open analysis.";
                }
            }

            // うまくいかなかったらMeasurementのビューアー表示をする。
            if(!viewerB)
            {
                // Falls back to the measurement alone. The null analysis path makes
                // ReadMeasurementContext skip AnalysisResult.xml and sets the analysis mode to
                // MasurementPath.
                viewerB = ReadMeasurementViewer(measurement
                                                , measurementFolderPath
                                                , null
                                                );
                if (!viewerB)
                {
                    strErr = "Failed to open measurement.";
                }
            }

            // ちゃんと表示できないなら、ビューアーをダミーデータに置き換える。
            if (!viewerB)
            {
                // Replaces the partly filled viewer once both reads have failed.
                MainViewModel.Current.ResetPastMeasurement();
            }

            // エラーがあるときは、エラーを表示する。
            if (strErr != null && strErr != "")
            {
                // Shown with the main window as owner, after the viewer has been settled either
                // way.
                MessageBox.Show(Application.Current.MainWindow,
                                strErr, "Error",
                                MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// メジャメント、アナリシスの表示をしようとしてみる。
        /// </summary>
        /// <param name="measurement"></param>
        /// <param name="measurementFolderPath"></param>
        /// <param name="analysisFolderPath"></param>
        private bool ReadMeasurementViewer(  Measurement measurement
                                           , String measurementFolderPath
                                           , String analysisFolderPath)
        {
            // Returns true when the viewer was filled. Any exception from loading files or filling
            // panels is logged with both paths and turns into false, which lets the caller fall
            // back or reset.
            bool re = true;

            try
            {
                // Points the analysis list maker and the experiment at this measurement before the
                // viewer is built from it.
                MainViewModel.Current.AnalysisListMaker.SelectedPastMeasurement = measurement;
                MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement = measurement;


                // GetMainPanel must be set; a null delegate throws here, and the catch below turns
                // that into a failed read.
                MainPanel mainPanel = GetMainPanel();
                MainDockPanel mainDockPanel = mainPanel.mainDockPanel;

                ViewerViewModel viewerViewModel = MainViewModel.Current.ViewerViewModel;
                ShowMeasurementResultViewerBase(ViewerMode.MeasurementResult
                                                , measurement
                                                , measurementFolderPath
                                                , analysisFolderPath
                                                , mainPanel
                                                , mainDockPanel
                                                , MainViewModel.Current
                                                , viewerViewModel
                );

                // Reached only when ShowMeasurementResultViewerBase returned without throwing.
                SetDataContextViewerViewModel(MainViewModel.Current);
                // Uses SelectedItem.Source, which is the same measurement that the public overload
                // passed in.
                MainViewModel.Current.PropertyViewerViewModel.SetMeasurement(SelectedItem.Source);
            }
            catch (Exception ex)
            {
                // The analysis part is added to the log text only when an analysis was tried,
                // giving "Failed to open data. Measurement:<folder>, Analysis:<folder>".
                string analysisPath = analysisFolderPath != null ? ", Analysis:" + analysisFolderPath : null;
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = "Failed to open data. Measurement:" + measurementFolderPath + analysisPath,
                    InnerException = ex
                });
                re = false;
            }

            return re;
        }

        /// <summary>
        /// MainPanel.xaml.cs に持っていた関数を、viewモデルに移動したもの。
        /// 移動というのは、ロジック部分はそのままで、ウインドウのビジュアル描画を viewモデル（あるいはバインディングする View）でやることにして、
        /// サイドエフェクトをなくすために、（ほとんど）すべての引数を使うようにしたもの。
        /// バインディングできないアプリケーションの基盤部分を使っているため、
        /// 当該基盤を使用している部分だけ、引数を指定することでサイドエフェクトを外部に出してしまっている。
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="measurement"></param>
        /// <param name="measurementFolderPath"></param>
        /// <param name="analysisFolder"></param>
        /// <param name="mainPanel"></param>
        /// <param name="mainDockPanel"></param>
        /// <param name="mainViewModel"></param>
        /// <param name="viewerViewModel"></param>
        public void ShowMeasurementResultViewerBase(ViewerMode mode
            , Welbetor.LS.ICM.Model.Models.Measurement measurement
            , string measurementFolderPath
            , String analysisFolder
            , MainPanel mainPanel, MainDockPanel mainDockPanel
            , MainViewModel mainViewModel, ViewerViewModel viewerViewModel)
        {
            // Holds off the viewer's database access while its many properties are set below. The
            // hold is released, and DataBaseAccess is called once, after wells and dimensions are
            // in place.
            viewerViewModel.SuppressBaseAccess = true;

            MeasurementProtocol protocol;
            ImagingResult imagingResult;
            AnalysisResult analysisResult;
            MeasurementContext measurementContext;

            // Loads everything from disk; a required file that cannot be read throws out of this
            // method and reaches the caller's catch.
            ReadMeasurementContext(measurement, measurementFolderPath, analysisFolder, out protocol, out imagingResult, out analysisResult, out measurementContext);

            // A new context view model for this saved measurement, shared by the viewer, both map
            // size models and the past map viewer, so that all of them read the same restored
            // context.
            var measurementContextViewModel = new MeasurementContextViewModel(measurementContext);

            // Takes the plate ID from the stored imaging result.
            measurement.PlateID = imagingResult.ResultInfo.PlateID;

            // 解析用にプロトコルを修正（このままプロトコル変更でデータを保存してしまうと誤ったデータになるため注意）
            MeasurementProtocol analysisProtocol = measurement.Protocol.MeasurementProtocol;
            // Both calls take the protocol by ref and adjust its Z target and Z series against the
            // output image info that ReadMeasurementContext has just attached to the measurement.
            ProtocolProvider.CheckAndChangeAnalysisZTarget(ref analysisProtocol, measurement.MeasurementContext.OutputImageInfo);
            ProtocolProvider.CheckAndChangeAnalysisZSeries(ref analysisProtocol, measurement.MeasurementContext.OutputImageInfo);

            // Index ranges: W comes from the imaging result's well maximum, T from the context's
            // last time point, Z from the Z maximum, and channels from the enabled channel count,
            // together with the folder dividing method.
            var imageIndex = new ImageIndex();

            imageIndex.SetDimensionsRange(imagingResult.ImageDataInfo.DimensionsInfo.W.Max,
                                          measurementContext.LastTimePoint.Value,
                                          imagingResult.ImageDataInfo.DimensionsInfo.Z.Max,
                                          protocol.ImagingProtocol.EnabledChannels.Count,
                                          imagingResult.ImageDataInfo.FolderDividingMethod);

            // Null when no analysis result was loaded, otherwise the imaging result's folder
            // dividing method.
            EFolderDividingMethod? analysisDividingMethod = (analysisResult == null) ? null : (EFolderDividingMethod?)imagingResult.ImageDataInfo.FolderDividingMethod;

            // Reads the recording items of the chosen folders into the experiment's selected past
            // measurement, using the index built above.
            MainViewModel.Current.ExperimentViewModel.Source.ReadRecordingItems_PastMeasurementSelected(
                                                                        measurementFolderPath,
                                                                        analysisFolder,
                                                                        analysisDividingMethod,
                                                                        imageIndex
            );

            // After the recording items are read, the index delegates are pointed at the
            // measurement's imaging protocol for Z slices per channel, the highest channel index
            // per sub item, and well numbers.
            imageIndex.GetZSlicesCountFromChannelIndexDelegate = measurement.ImagingProtocol.GetChannelsZIndexes;
            imageIndex.GetChannelIndexMaxFromSubItemDelegate = measurement.ImagingProtocol.GetChannelIndexMaxFromSubItem;

            imageIndex.GetWellNumberDelegate = measurement.ImagingProtocol.GetWellNumber;

            Exception imageInfoError;
            // Builds the measurement's source image info from the imaging result; problems are
            // reported through imageInfoError.
            measurement.SetSourceImageInfoDic(imagingResult, out imageInfoError);

            // AnalysisPath when an analysis result was loaded, otherwise MasurementPath.
            MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status =
                (analysisResult != null) ? EAnalysisMode.AnalysisPath : EAnalysisMode.MasurementPath;

            // Map size model for the viewer, built from the restored context's minimum and normal
            // map view sizes in pixels.
            var mapUISizeModel = new MapUISizeModel(measurementContext.MapViewUIMinShowSize_Pixel, measurementContext.MapViewUISize_Pixel);
            mapUISizeModel.MeasurementContextViewModel = measurementContextViewModel;
            mapUISizeModel.ImagingProtocolProvider = measurement.ImagingProtocol;

            // Clears earlier models and the cursor first. It then sets the mode, the database
            // flags, the measurement and the context, and starts every cursor index (T, F, Z, A)
            // at 1.
            viewerViewModel.ResetModels();
            viewerViewModel.ResetCursor();
            viewerViewModel.ViewerMode = mode;
            viewerViewModel.EnableDataBase = true;
            viewerViewModel.EnableDataBaseZ = true;

            viewerViewModel.Measurement = measurement;
            viewerViewModel.MeasurementContextViewModel = measurementContextViewModel;
            viewerViewModel.MapUISizeModel = mapUISizeModel;
            viewerViewModel.T_Current = 1;
            viewerViewModel.F_Current = 1;
            viewerViewModel.Z_Current = 1;
            viewerViewModel.A_Current = 1;

            // Maps the analysis protocol's Z target to the viewer's Z image type through the
            // lookup table, only when both an analysis result and an analysis protocol exist. A Z
            // target missing from the table throws and fails the read.
            if (analysisResult != null && measurement.Protocol.MeasurementProtocol.AnalysisProtocol != null)
            {
                ZTargetType zTarget = measurement.Protocol.MeasurementProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
                viewerViewModel.ViewZImageType = ViewerViewModel.viewZTargetConvertZImageTypeDic[zTarget];
            }

            SampleContainer sampleContainer = measurementContext.SelectedSampleContainer;
            AttachmentProvider localAtt = measurementContext.LoadedAttachment;

            // The well selector gets the imaging protocol and is initialized from the loaded
            // attachment and sample container. Its enabled wells list is taken from the viewer's
            // protocol, and W_Max and W_Enabled_Current read this list further down.
            mainViewModel.WellAnalysisSelecterViewModel.MeasurementSetting = protocol.ImagingProtocol;

            mainViewModel.WellAnalysisSelecterViewModel.Initialize(measurementContext.LoadedAttachment, measurementContext.SelectedSampleContainer, true);
            mainViewModel.WellAnalysisSelecterViewModel.WellPlateViewModel.SetSpecialSettingPastViewer(protocol.ImagingProtocol);

            mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells
                    = viewerViewModel.MeasurementSetting.Protocol.EnabledWells;

            // Viewerが開かれていた時にたくさんの数が入っているため念の為呼ぶ
            viewerViewModel.UpdateAreasFieldsMaxOnCurrentWell();

            // T range from the stored imaging result.
            viewerViewModel.T_Max = imagingResult.ImageDataInfo.DimensionsInfo.T.Max;

            // The well table is reset, then refilled for this measurement's container and
            // attachment.
            mainViewModel.WellTableViewModel.Reset();
           mainViewModel.WellTableViewModel.Measurement = measurement;
            mainViewModel.WellTableViewModel.InitializationWellInformation(sampleContainer, localAtt);

            mainViewModel.WellTableViewModel.InitializeWellInformation_IsEnabledToIgnored();

            // With analysis disabled the well table hides its well information; with analysis
            // enabled the information is restored.
            if (!(this.IsAnalysisEnabled))
            {
                mainViewModel.WellTableViewModel.HideWellInformation_forNoAnalysisMode();
            }
            else
            {
                mainViewModel.WellTableViewModel.ResumeWellInformation_forNoAnalysisMode();
            }
            // メジャメントビューワでなおかつアナリシスモードではない時はすべて非表示にして、
            // フィーチャー値が出てこないように見せている。

            foreach (RegionAdjustItemViewModel item in viewerViewModel.RegionAdjustViewModel.RegionItems)
            {
                // With analysis enabled each region keeps its eye state; otherwise it follows
                // maintenance mode. For example, analysis off and maintenance on makes IsEye true
                // for every region, while analysis off and maintenance off makes it false.
                item.IsEye = IsAnalysisEnabled ? item.IsEye : MeasurementContextViewModel.IsMaintenanceMode;
            }
            // Copies the current IsAnalysisEnabled into every row of the list held by
            // MainViewModel.Current.
            foreach (MeasurementListItemViewModel listViewModel
                   in MainViewModel.Current.MeasurementListViewModel.Measurements)
            {
                listViewModel.IsAnalysisEnabled = this.IsAnalysisEnabled;
            }
            // Feature table, analysis export, analysis protocol, image analysis and post-process
            // views all receive this measurement.
            mainViewModel.FeatureTableViewModel.ResetData();
            mainViewModel.FeatureTableViewModel.Measurement = measurement;
            mainViewModel.AnalysisDataExportViewModel.Measurement = measurement;
            mainViewModel.AnalysisProtocolViewModel.Measurement = measurement;
            mainViewModel.ImageAnalysisViewModel.SetMeasurement(measurement, true);

            mainViewModel.PostprocessListViewModel.Measurement = measurement;

            // The well plate strip is made visible when the protocol has more than one well; with
            // a single well its visibility is left unchanged.
            if (measurement.Protocol.MeasurementProtocol.ImagingProtocol.Wells.Count() > 1)
            {
                viewerViewModel.WellPlateVisibility = System.Windows.Visibility.Visible;
            }
            // ウェルプレート
            if (sampleContainer is IWellHandling)
            {
                // Row and column labels are shown for containers that handle wells.
                viewerViewModel.WellRowColVisibility = System.Windows.Visibility.Visible;

                // スペシャル設定の時の判定
                // 全ウェルがとりあえず同じZスライスかどうかみてみる
                if (protocol.ImagingProtocol.Wells.UsesSameSettingParWell)
                {
                    // 念の為判定
                    bool isOn = true;
                    // Collects the Z slice count of each enabled well, asked with the well's
                    // 1-based position and -1. For example, [5, 5, 5] keeps isOn true and shows
                    // the plate viewer, while [5, 7, 5] stops at 7. With no enabled wells the list
                    // is empty and isOn stays true.
                    List<int> sliceList = new List<int>();
                    protocol.ImagingProtocol.EnabledWells.ForEach(w => sliceList.Add(protocol.ImagingProtocol.GetZStackSlicesWellFieldIndex(protocol.ImagingProtocol.EnabledWells.IndexOf(w) + 1 , -1)));
                    foreach(int check in sliceList)
                    {
                        if(check != sliceList.First())
                        {
                            isOn = false;
                            break;
                        }
                    }
                    if(isOn)
                    {
                        viewerViewModel.WellPlateViewerVisibility = System.Windows.Visibility.Visible;
                    }
                }

            }
            // Requires at least one enabled well, because First throws on an empty list and that
            // fails the read. W_Enabled_Current holds the first enabled well's number, and
            // W_Current starts at 1.
            viewerViewModel.W_Max = mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells.Count;
            viewerViewModel.W_Enabled_Current = mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells.First().Number;
            viewerViewModel.W_Current = 1;


            // Releases the hold set at the start and loads data once with the indices set so far.
            viewerViewModel.SuppressBaseAccess = false;
            viewerViewModel.DataBaseAccess();


            // The current area is the shared setting's first area when all wells use the same
            // setting, otherwise the first area of the first enabled well.
            if (protocol.ImagingProtocol.Wells.UsesSameSettingParWell)
            {
                protocol.ImagingProtocol.CurrentArea
                    = protocol.ImagingProtocol.Wells.SameSetting.Areas.First();
            }
            else
            {
                protocol.ImagingProtocol.CurrentArea
                    = protocol.ImagingProtocol.EnabledWells.First().Areas.First();
            }
            //
            // Zスライス数決定ブロック
            // チャンネル単位の設定 => サブ行単位で上書き設定
            //
            MeasurementSettingSubItem subItem = protocol.ImagingProtocol.GetCurrentSubItem();
            // A sub item's channels and Z setting override the protocol-wide ones. Z_Max is 1 when
            // every channel is in Center1 mode, otherwise the slice count. For example, three
            // Center1 channels give 1, while one other channel with 20 slices gives 20.
            if (subItem != null)
            {
                if (IsAllChannelCenter1(subItem.Channels))
                {
                    viewerViewModel.Z_Max = 1;
                }
                else
                {
                    viewerViewModel.Z_Max = subItem.ZSetting.Slices;
                }
            }
            else
            {
                if (IsAllChannelCenter1(protocol.ImagingProtocol.EnabledChannels))
                {
                    viewerViewModel.Z_Max = 1;
                }
                else
                {
                    viewerViewModel.Z_Max = protocol.ImagingProtocol.ZSetting.Slices;
                }
            }
            // The gate table, the three thumbnail charts and the scatter chart are rebuilt from
            // this measurement's protocol and feature database.
            mainViewModel.GateTableViewModel.MeasurementProtocol = measurement.Protocol.MeasurementProtocol;
            mainViewModel.GateTableViewModel.UpdateGateTable();

            mainViewModel.ThumbnailChartViewModel1.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel1.UpdateColumnList();
            mainViewModel.ThumbnailChartViewModel2.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel2.UpdateColumnList();
            mainViewModel.ThumbnailChartViewModel3.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel3.UpdateColumnList();

            mainViewModel.GateChartScatterViewModel.MeasurementProtocol = measurement.Protocol.MeasurementProtocol;
            mainViewModel.GateChartScatterViewModel.FeatureDataBase = measurement.RecordingItems.FeatureDataBase;
            mainViewModel.GateChartScatterViewModel.InitializeColumnList();

            // 過去のマップ画像を表示
            mainViewModel.PastMapViewerViewModel.Initialize();


            // After initialization, the past map viewer is shown, and both its view and its view
            // model get the same map size model and imaging protocol.
            viewerViewModel.PastMapViewerVisibility = System.Windows.Visibility.Visible;

            mainDockPanel.AllMapViewer.PastMapViewer.MUISModel = mapUISizeModel;
            mainDockPanel.AllMapViewer.PastMapViewer.ImagingProtocolProvider = measurement.ImagingProtocol;
            // 上記と同じ所を結線する
            mainViewModel.PastMapViewerViewModel.MeasurementSetting = measurement.ImagingProtocol.Protocol;

            mainViewModel.PastMapViewerViewModel.MUISModel = mapUISizeModel;


            // A second map size model with the same sizes and context, kept as the CV map's
            // temporary model and separate from the one shared by the viewer and the past map
            // viewer.
            var cvMapUiSizeModel = new MapUISizeModel(measurementContext.MapViewUIMinShowSize_Pixel, measurementContext.MapViewUISize_Pixel);
            cvMapUiSizeModel.MeasurementContextViewModel = measurementContextViewModel;
            cvMapUiSizeModel.ImagingProtocolProvider = measurement.ImagingProtocol;
            mainViewModel.PastMapViewerViewModel.CVMapViewModel.TemporaryMUISModel = cvMapUiSizeModel;
            
            // The past map view model and its view share the context view model created above.
            mainViewModel.PastMapViewerViewModel.MeasurementContextViewModel = measurementContextViewModel;
            mainDockPanel.AllMapViewer.PastMapViewer.MeasurementContextViewModel = measurementContextViewModel;

            // Initializes the recording settings for the past viewer, then draws the map for the
            // first enabled well chosen earlier.
            mainViewModel.PastMapViewerViewModel.RecSetViewModel.PastMapViewerInitialize();
            mainViewModel.PastMapViewerViewModel.MapUpdate(viewerViewModel.W_Enabled_Current);


            // メジャメントビューワを表示した時に、検査タブにはいるか
            MainViewModel.Current.RaiseTabVisiblePropertyChanged();
            // Refreshes command states so that buttons reflect the newly opened measurement.
            MainViewModel.Current.MainCommands.UpdateCommnads();
        }

        /// <summary>
        /// Loads a saved measurement: the protocol and the folder it came from, ImagingResult.xml,
        /// AnalysisResult.xml only when an analysis folder is given, and the equipment
        /// configuration, all set into measurement.Protocol. Paths for the attachment, the optional
        /// additional attachment and the sample container are relative to the protocol folder.
        /// OutputImageInfo.xml is optional, and a missing lens calibration file gives an empty
        /// list. The restored context is stored on the measurement and returned. The custom
        /// exporter uses this method too.
        /// </summary>
        private void ReadMeasurementContext(Measurement measurement, string measurementFolderPath, string analysisFolder,
            out MeasurementProtocol protocol, out ImagingResult imagingResult, out AnalysisResult analysisResult, out MeasurementContext measurementContext)
        {
            string protocolFolder;
            protocol = ProtocolProvider.ReadProtocolFromMeasurementData(measurementFolderPath, analysisFolder, out protocolFolder);
            imagingResult = ImagingResult.Load(Path.Combine(measurementFolderPath, "ImagingResult.xml"));
            analysisResult = analysisFolder != null ? AnalysisResult.Load(Path.Combine(analysisFolder, "AnalysisResult.xml")) : null;
            var equipmentConfig = EquipmentProvider.LoadEquipmentConfigurationFromMeasurementData(measurementFolderPath);
            measurement.Protocol.SetProtocol(protocol, equipmentConfig, imagingResult);
            if (measurement.Protocol != null) { measurement.Protocol.Analysis.UpdateExcuteAnalysis(true); }
            var attachment = Attachment.Load(Path.Combine(protocolFolder, protocol.MeasurementTarget.AttachmentPath.Value));
            AdditionalAttachment additionalAttachment = null;
            if (protocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                additionalAttachment = AdditionalAttachment.Load(Path.Combine(protocolFolder, protocol.MeasurementTarget.AdditionalAttachmentPath.Value));
            }
            var outputImageInfoFilepath = Path.Combine(measurementFolderPath, "OutputImageInfo.xml");
            OutputImageInfo outputImageInfo = null;
            if (File.Exists(outputImageInfoFilepath))
            {
                outputImageInfo = OutputImageInfo.Load(outputImageInfoFilepath);
            }

            var attachmentProvider = new AttachmentProvider();
            attachmentProvider.SetAttachment(attachment, additionalAttachment);
            var sampleContainer = SampleContainer.Load(Path.Combine(protocolFolder, protocol.MeasurementTarget.ContainerPath.Value));
            // The container is marked with the CurrentVersion target folder before the context is
            // restored from it.
            sampleContainer.TargetFolder = ETargetFolder.CurrentVersion;
            var lensCalibrationFilename = Path.Combine(measurementFolderPath, "Calibration", "ObjectiveLensCalibrationList.xml");
            var objectiveLensCalibrationList = File.Exists(lensCalibrationFilename)
                ? ObjectiveLensCalibrationList.Load(lensCalibrationFilename)
                : new ObjectiveLensCalibrationList();

            // The magnification ratio is looked up for the protocol's first objective by ID and
            // product name; a protocol without objectives throws here.
            var objectiveLens = protocol.ImagingProtocol.ObjectiveList.First();
            var lensMagnificationRatio = objectiveLensCalibrationList.GetMagnificationRatio(objectiveLens.ID, objectiveLens.ProductInformation.Name);

            // Map parameters come from the application's current system settings, not from the
            // measurement folder.
            var systemSetting = AppModel.CurrentInstance.SettingProvider.System;
            var mapParameter = systemSetting.MapParameter;

            // The time-lapse selection type comes from the stored imaging protocol.
            measurementContext = MeasurementContext.RestoreMeasurementContext(
                imagingResult,
                analysisResult,
                attachmentProvider,
                sampleContainer,
                lensMagnificationRatio,
                mapParameter,
                outputImageInfo,
                protocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType);

            measurement.MeasurementContext = measurementContext;
        }

        /// <summary>
        /// True when every channel uses Center1 Z-stack mode. All returns true for an empty list,
        /// so a list with no channels also leads to Z_Max 1.
        /// </summary>
        private bool IsAllChannelCenter1(List<Channel> channels)
        {
            return channels.All(ch =>
            {
                return ch.ZParameter.ZStackMode == EChannelZStackMode.Center1;
            });
        }

        ICommand selectExperimentFolderCommand;

        /// <summary>
        /// Created once on first access; a folder can be chosen only while the measurement status
        /// is idle or initial.
        /// </summary>
        public ICommand SelectExperimentFolderCommand
        {
            get
            {
                return selectExperimentFolderCommand
                    ?? (selectExperimentFolderCommand = new DelegateCommand<string>(
                        SelectExperimentFolderCommandExecute,
                        SelectExperimentFolderCommandCanExecute));
            }
        }

        public bool SelectExperimentFolderCommandCanExecute(string parameter)
        {
            return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
        }

        /// <summary>
        /// Logs the call, then opens a folder dialog at the application's current experiment
        /// folder. Cancel changes nothing, and OK goes through SetExperimentFolderPath's
        /// validation.
        /// </summary>
        public void SelectExperimentFolderCommandExecute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "SelectExperimentFolderCommandExecute()", Information = (parameter ?? "").ToString() });

            System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
            d.Description = LocalizeResource.MSG_SelectMeasurementFolder;
            d.RootFolder = Environment.SpecialFolder.Desktop;
            d.SelectedPath = AppModel.CurrentInstance.Experiment.ExperimentFolderPath;
            d.ShowNewFolderButton = true;
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SetExperimentFolderPath(d.SelectedPath);
            }
        }

        /// <summary>
        /// Removes a history entry only when it is non-empty, present in the history and not the
        /// current folder, so the folder in use stays in the history.
        /// </summary>
        public void RemoveExperimentFolderHistory(string removeFolder)
        {
            if (removeFolder != null && removeFolder != "")
            {
                if (PreviousExperimentFolderPathes.Contains(removeFolder) && !(ExperimentFolderPath == removeFolder))
                {
                    UserSetting.UserFolderInfo.RemoveRootPathHistory(removeFolder);
                }
            }
        }

        private DelegateCommand readRecordingDataCommand;

        #region ReadRecordingDataCommand

        /// <summary>
        /// Runs the public ReadMeasurementViewer, and is enabled only while a row is selected.
        /// </summary>
        public ICommand ReadRecordingDataCommand
        {
            get
            {
                if (readRecordingDataCommand == null)
                {
                    readRecordingDataCommand = new DelegateCommand(
                        ReadMeasurementViewer,   // 当該コマンドを実行する場合に呼び出されるメソッド
                        () =>   // 当該コマンドを実行可能かを判定するメソッド
                        {
                            return SelectedItem != null;
                        }
                    );
                }
                return readRecordingDataCommand;
            }
        }
        #endregion



        /// <summary>
        /// Re-raises the history list, whose getter builds a new collection on each read.
        /// </summary>
        private void UserFolderInfo_ChangeRootPathHistory()
        {
            RaisePropertyChanged("PreviousExperimentFolderPathes");
        }

        /// <summary>
        /// Validates the folder with Experiment.CanSelectExperimentFolder; a rejected folder shows
        /// the error text and changes nothing. Otherwise it adds the folder to the history, sets it
        /// as ExperimentFolderPath, rescans it, makes it the root path and saves the user settings.
        /// Exceptions are logged, not rethrown, and the guard is cleared in finally so later calls
        /// work again.
        /// </summary>
        internal void SetExperimentFolderPath(string fileName)
        {
            if (suppressSetExperimentFolderPath) { return; }

            suppressSetExperimentFolderPath = true;
            try
            {
                string errorMessage;
                if (!Experiment.CanSelectExperimentFolder(fileName, out errorMessage))
                {
                    this.MessengerInstance.Send(
                        new GalaSoft.MvvmLight.Messaging.DialogMessage(this, errorMessage, (r) => { })
                        { Caption = "Experiment Folder", Button = System.Windows.MessageBoxButton.OK, Icon = System.Windows.MessageBoxImage.Exclamation });
                    return;
                }
                // userSetting must be non-null here; the history is updated before the path is
                // set.
                userSetting.UserFolderInfo.AddRootPathHistory(fileName);
                ExperimentFolderPath = fileName;

                // Rescans after the path has been set, so the lookup uses the new folder.
                Experiment.LookUpMeasurementFolder();

                userSetting.UserFolderInfo.RootPath = fileName;

                //app setting
                AppModel.CurrentInstance.SettingProvider.User.Save(AppModel.CurrentInstance.UserSettingPath);

                // The free-space display is refreshed for the newly chosen folder.
                MainViewModel.Current.UpdateDriveFreeInfo();
            }
            catch (Exception exception)
            {
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = exception.Message,
                    InnerException = exception
                });
            }
            finally
            {
                suppressSetExperimentFolderPath = false;
            }
        }


        /// <summary>
        /// Returns "" when nothing is opened or the opened measurement has no recording items, so
        /// callers comparing paths against it find no match.
        /// </summary>
        public string GetOpenMeasurementPath()
        {
            var m = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;
            if (m?.RecordingItems == null)
            {
                return "";
            }
            return Path.Combine(m.ExperimentFolderPath, m.RecordingItems.FolderName);
        }

        /// <summary>
        /// Returns "" unless an opened measurement has an analysis relative path; otherwise it
        /// joins the experiment folder, the measurement folder name and that relative path.
        /// </summary>
        public string GetOpenAnalysisPath()
        {
            var m = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;
            if (m == null || m.RecordingItems?.AnalysisRelativePath == null)
            {
                return "";
            }
            return Path.Combine(m.ExperimentFolderPath, m.RecordingItems.FolderName, m.RecordingItems.AnalysisRelativePath);
        }

        /// <summary>
        /// Null when no cell sample data is loaded or it has no directory.
        /// </summary>
        public string GetOpenCellSamplesPath()
        {
            return ((ProcessingData)LoadedCellSampeData)?.Directory?.FullName;
        }

        /// <summary>
        /// A new collection copied from the user's root path history on every read; userSetting
        /// must be set.
        /// </summary>
        public ObservableCollection<string> PreviousExperimentFolderPathes
        {
            get { return new ObservableCollection<string>(userSetting.UserFolderInfo.RootPathHistory); }
        }

        /// <summary>
        /// Raises the properties that depend on measurement status, so bindings read
        /// IsEnabledOnIdle again.
        /// </summary>
        private void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            RaisePropertyChanged("IsEnabledOnIdle");

            RaisePropertyChanged("IsNumberOfSlicesEnabled");
        }

        /// <summary>
        /// Enables the viewer only when the protocol status becomes Idle; events where the value
        /// did not change are ignored.
        /// </summary>
        private void ProtocolStatus_StatusChanged(object sender, SatusChangedEventArg<EProtocolStatus> e)
        {
            if (e.PreviousValue == e.NewValue) { return; }

            bool isIdle = e.NewValue == EProtocolStatus.Idle;
            MainViewModel.Current.ViewerViewModel.IsEnabled = isIdle;
        }

        ICommand deleteSelectedRecord;

        /// <summary>
        /// Delete needs a selected row, no export, custom export, measurement delete or analysis
        /// delete task running, no cell-samples directory among the selected rows, and a
        /// measurement status of idle or initial.
        /// </summary>
        public ICommand DeleteSelectedRecordCommand
        {
            get
            {
                return deleteSelectedRecord
                     ?? (deleteSelectedRecord = new DelegateCommand(
                         DeleteMeasurements,
                         () =>
                         {
                             return
                                 SelectedItem != null &&
                                 !MeasurementExporter.IsProcessing &&
                                 !MeasurementDeleteTask.IsProcessing &&
                                 !AnalysisDeleteTask.IsProcessing &&
                                 !MeasurementCustomExporter.IsProcessing &&
                                 !ContainsCellSamplesDirectory &&
                                 MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
                         }));
            }
        }

        /// <summary>
        /// A single delete task reused for every delete; its IsProcessing flag also takes part in
        /// the export command guards.
        /// </summary>
        MeasurementDeleteTask measurementDeleteTask = new MeasurementDeleteTask();
        public MeasurementDeleteTask MeasurementDeleteTask
        {
            get
            {
                return measurementDeleteTask;
            }
        }

        /// <summary>
        /// Its IsProcessing flag is part of every command guard in this class.
        /// </summary>
        internal AnalysisDeleteTask AnalysisDeleteTask { get; set; } = new AnalysisDeleteTask();

        /// <summary>
        /// Asks for confirmation, warning when the opened measurement is among those to delete. It
        /// then deletes the selected folders asynchronously under a modal progress dialog whose
        /// Cancel stops the task.
        /// </summary>
        private void DeleteMeasurements()
        {
            // Works on the selected rows' measurements, and builds their folder paths under the
            // current experiment folder.
            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));

            //実験結果削除メッセージボックス
            var foldernames = selectedMes.Select((Measurement mes) =>
            {
                return Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName);
            }).ToList();
            var openFolderpath = GetOpenMeasurementPath();
            // The opened measurement counts only when its joined path equals one of these exactly,
            // which uses the experiment folder path the measurement itself stores.
            var isOpen = foldernames.Contains(openFolderpath);
            var messageBuilder = new StringBuilder();
            if (isOpen)
            {
                messageBuilder.AppendLine(LocalizeResource.MeasurementList_isOpenDataMSG1);
            }
            var measurementFolderPathMessage = string.Format(LocalizeResource.MeasurementList_isOpenDataMSG2, selectedMes.Count);
            // A single folder gets the single-item text; several get the text formatted with the
            // count.
            messageBuilder.Append(selectedMes.Count > 1 ? measurementFolderPathMessage : LocalizeResource.MeasurementList_isOpenDataMSG3);
            // mr starts as No and changes only if the receiver of the dialog message calls the
            // callback before Send returns; any result other than No continues with the delete.
            var mr = System.Windows.MessageBoxResult.No;
            this.MessengerInstance.Send(
                new GalaSoft.MvvmLight.Messaging.DialogMessage(this, messageBuilder.ToString(), (r) => { mr = r; })
                { Caption = "Delete Confirmation", Button = System.Windows.MessageBoxButton.YesNo, Icon = System.Windows.MessageBoxImage.Question, DefaultResult = System.Windows.MessageBoxResult.No }); //削除確認メッセージボックス
            if (mr == System.Windows.MessageBoxResult.No)
            {
                return;
            }
            //削除サイズ計算
            var totalSize = SIValue.GetFormedText(foldernames.Sum(folder => GetTotalImageFileSize_bytes(folder)));
            var msgdlgMessage = selectedMes.Count.ToString() + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "") + " deleting." + Environment.NewLine + "Total " + totalSize.Item1 + "[" + totalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Measurement Deleting";
            msgdlg.Message = msgdlgMessage;
            msgdlg.WorningLevel = CVMessageDialog.Level.FolderDeleting;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            // Cancel on the progress dialog calls the delete task's CancelExport.
            msgdlg.ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    MeasurementDeleteTask.CancelExport();
                }
            };
            //delete Measurement list
            if (isOpen)
            {
                MainViewModel.Current.ResetPastMeasurement();
            }
            //open check
            if (!AppModel.CurrentInstance.PostprocessProvider.CheckAvailableCellPathfinder(true).Item1)
            {
                foldernames.ForEach((item) =>
                {
                    AppModel.CurrentInstance.PostprocessProvider.CloseMeasurementCQAnalysis(item);
                });
            }

            Application.Current.MainWindow.Cursor = Cursors.Wait;
            // The callbacks are set before DeleteAsync starts. Completion closes the progress
            // dialog, logs, and rescans the folder so deleted rows leave the list. It then sends a
            // summary listing each failing path with its message, or the deleted text formatted
            // with str when nothing failed.
            MeasurementDeleteTask.Completed = (str, exl) =>
            {
                msgdlg.Close();
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Delete Measurement " + str
                });
                Experiment.LookUpMeasurementFolder();
                var exceptionMessages = new StringBuilder();
                foreach (var exception in exl)
                {
                    exceptionMessages.Append("\"" + exception.Item1 + "\"  " + exception.Item2.Message + Environment.NewLine);
                }
                string message = string.Format(LocalizeResource.COMMON_Del_str, str);
                this.MessengerInstance.Send(
                    new GalaSoft.MvvmLight.Messaging.DialogMessage(this,
                        ((exl.Count() == 0 ? message : LocalizeResource.MSG_MeasurementList_ExportMeasurementMSG + Environment.NewLine)) + Environment.NewLine + exceptionMessages.ToString(),
                        (r) => { })
                    { Caption = "Delete Measurement", Button = System.Windows.MessageBoxButton.OK, Icon = System.Windows.MessageBoxImage.Information });
            };
            // An exception in UserState shows its message with the percentage. Otherwise UserState
            // is shown against the total; for example, UserState 2 with five selected at 40% reads
            // "2 / 5  (40%)".
            MeasurementDeleteTask.ReportProgress = (progressChangedEventArgs) =>
            {
                if (progressChangedEventArgs.UserState is Exception)
                {
                    msgdlg.Action = (progressChangedEventArgs.UserState as Exception).Message + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
                }
                else
                {
                    msgdlg.Action = progressChangedEventArgs.UserState?.ToString() + " / " + selectedMes.Count.ToString() + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
                }
            };
            // The task starts before ShowDialog, which then blocks until Completed closes the
            // dialog or the user cancels.
            MeasurementDeleteTask.ExperimentSource = ExperimentFolderPath;
            MeasurementDeleteTask.DeleteAsync(foldernames);
            msgdlg.ShowDialog();
        }

        ICommand openRecordingDataWithCPfCommand;

        /// <summary>
        /// Opens the selected measurement in the post-process provider, and is enabled while a row
        /// is selected.
        /// </summary>
        public ICommand OpenRecordingDataWithCPfCommand
        {
            get
            {
                return openRecordingDataWithCPfCommand
                    ?? (openRecordingDataWithCPfCommand = new DelegateCommand(
                        () => OpenMeasurementDataWithCPf(),
                        () => SelectedItem != null));
            }
        }

        ICommand openFolderCommand;
        /// <summary>
        /// エクスプローラーで実験フォルダを開く
        /// </summary>
        public ICommand OpenFolderCommand
        {
            get
            {
                return openFolderCommand
                    ?? (openFolderCommand = new DelegateCommand(
                        () => OpenFolder(),
                        () => SelectedItem != null));
            }
        }

        /// <summary>
        /// Opens the selected measurement's folder in Explorer; it does nothing if either the
        /// experiment folder or the measurement folder is missing.
        /// </summary>
        private void OpenFolder()
        {
            if (!Directory.Exists(ExperimentFolderPath))
            {
                return;
            }
            var m = SelectedItem.Source;

            var path = Path.Combine(ExperimentFolderPath, m.RecordingItems.FolderName);
            if (!Directory.Exists(path))
            {
                return;
            }

            ExplorerLauncher.Launch(path);
        }

        ICommand exportMeasurementsCommand;

        /// <summary>
        /// Same guard as delete, except that cell-samples directories are allowed.
        /// </summary>
        public ICommand ExportMeasurementsCommand
        {
            get
            {
                return exportMeasurementsCommand
                    ?? (exportMeasurementsCommand = new DelegateCommand(
                        () => Export(),
                        () => { return SelectedItem != null && !MeasurementExporter.IsProcessing && !MeasurementDeleteTask.IsProcessing && !AnalysisDeleteTask.IsProcessing && !MeasurementCustomExporter.IsProcessing && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial(); }));
            }
        }

        /// <summary>
        /// 実験結果のエクスポート
        /// </summary>
        private void Export()
        {
            // Asks for a target folder; cancelling ends the export with nothing changed.
            var d = new System.Windows.Forms.FolderBrowserDialog();
            d.Description = "Export to";
            d.RootFolder = Environment.SpecialFolder.Desktop;
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var exportingRoot = d.SelectedPath;
            // Trailing separators are trimmed on both sides, so "D:\Exp\" and "D:\Exp" match and
            // exporting into the experiment folder itself is refused. With no rows the right side
            // is null, and nothing is refused.
            var exportingRootParent = exportingRoot?.TrimEnd(Path.DirectorySeparatorChar);
            if (exportingRootParent == Measurements?.FirstOrDefault()?.Parent.ExperimentFolderPath.TrimEnd(Path.DirectorySeparatorChar))
            {
                MessageBox.Show(Application.Current.MainWindow, LocalizeResource.MSG_MeasurementList_ExportToMSG, LocalizeResource.MSG_MeasurementList_ExportTo,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            //フリースペース計算
            long? freeByte;
            // Reads the free space on the target drive; an IOException is reported together with
            // the chosen path and ends the export.
            try
            {
                freeByte = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ao)
            {  //https://msdn.microsoft.com/ja-jp/library/system.io.file.writealltext(v=vs.110).aspx
                this.MessengerInstance.Send(
                    new GalaSoft.MvvmLight.Messaging.DialogMessage(this, ao.Message + Environment.NewLine + exportingRoot, (r) => { })
                    { Caption = LocalizeResource.MSG_MeasurementList_ExportMeasurementMSG, Button = System.Windows.MessageBoxButton.OK, Icon = System.Windows.MessageBoxImage.Information });
                return;
            }

            // Each selected measurement maps its folder under the experiment folder to a folder of
            // the same name under the export root.
            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));
            var mesFiles = selectedMes.Select((Measurement mes) =>
            {
                return new FileNamePair()
                {
                    Source = Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName),
                    Destination = Path.Combine(exportingRoot, mes.RecordingItems.FolderName)
                };
            }
            ).ToList();
            var totalSizeByte = mesFiles.Sum(folder => GetTotalImageFileSize_bytes(folder.Source));
            var totalSize = SIValue.GetFormedText(totalSizeByte);
            // A null free-space result counts as 0 bytes, so any non-empty export is refused in
            // that case. The drive name loses its backslash, so a root of "E:\" is shown as "E:".
            if (freeByte.GetValueOrDefault() < totalSizeByte)
            {
                var rootName = Path.GetPathRoot(exportingRoot);
                rootName = rootName.Replace("\\", "");
                var title = string.Format(LocalizeResource.MSG_MeasurementList_FreeSpaceMSG1, rootName);
                var message = string.Format(LocalizeResource.MSG_MeasurementList_FreeSpaceMSG2, totalSize.Item1, totalSize.Item2);
                MessageBox.Show(Application.Current.MainWindow, title + Environment.NewLine + message, LocalizeResource.MSG_MeasurementList_FreeSpace,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var msgdlgMessage = selectedMes.Count.ToString() + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "") + " exporting." + Environment.NewLine + "Total " + totalSize.Item1 + "[" + totalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Exporting";
            msgdlg.WorningLevel = CVMessageDialog.Level.FileCopy;
            msgdlg.Message = msgdlgMessage;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    MeasurementExporter.CancelExport();
                }
            };

            Application.Current.MainWindow.Cursor = Cursors.Wait;
            // Completion closes the progress dialog, logs, rescans, shows a summary with each
            // failure's path and message, and then opens the export root in Explorer.
            MeasurementExporter.Completed = (str, exl) =>
            {
                msgdlg.Close();
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Export Completed"
                });
                Experiment.LookUpMeasurementFolder();
                var exceptionMessages = new StringBuilder();
                foreach (var exception in exl)
                {
                    exceptionMessages.Append("\"" + exception.Item1 + "\"  " + exception.Item2.Message + Environment.NewLine);
                }
                MessageBox.Show(Application.Current.MainWindow,
                    ((exl.Count() == 0 ? LocalizeResource.MSG_MeasurementList_ExportMeasurementMSG + str : LocalizeResource.MSG_MeasurementList_ExportMeasurementMSG + Environment.NewLine))
                               + Environment.NewLine + exceptionMessages.ToString(), LocalizeResource.MSG_MeasurementList_ExportMeasurement, MessageBoxButton.OK, MessageBoxImage.Information);
                ExplorerLauncher.Launch(exportingRoot);
            };

            // Progress reads "<UserState> / <selected count>  (<percent>%)".
            MeasurementExporter.ReportProgress = (progressChangedEventArgs) =>
            {
                msgdlg.Action = progressChangedEventArgs.UserState?.ToString() + " / " + selectedMes.Count.ToString() + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
            };
            // The exporter's inputs are set before ExportAsync, and ShowDialog then blocks until
            // completion or Cancel.
            MeasurementExporter.ExperimentSource = ExperimentFolderPath;
            MeasurementExporter.ExportingRoot = exportingRoot;
            MeasurementExporter.ExportAsync(mesFiles);
            msgdlg.ShowDialog();
        }

        /// <summary>
        /// Reads MeasurementResult.xml in the folder and, when TotalFileSize_MB parses as a number,
        /// converts megabytes to bytes with a factor of 1,000,000, so 12.5 gives 12,500,000.
        /// Without the file, the element or a parsable value, it measures the directory on disk
        /// instead. Custom export also calls it on the Image and Projection subfolders.
        /// </summary>
        public static long GetTotalImageFileSize_bytes(string folderName)
        {
            var filename = Path.Combine(folderName, nameof(Welbetor.LS.ICM.Model.Models.MeasurementResult) + ".xml");
            if (File.Exists(filename))
            {
                var imagingResult = System.Xml.Linq.XElement.Load(filename);
                var totalImageCount = imagingResult.Element("TotalImageCount").Value;
                var totalImageSizeStr = imagingResult.Element("TotalFileSize_MB")?.Value;
                if (totalImageSizeStr != null)
                {
                    var temp = totalImageSizeStr;
                    var sizeMByte = 0d;
                    if (double.TryParse(temp, out sizeMByte))
                    {
                        return (long)(sizeMByte * 1000000); //Mbytes to bytes
                    }
                }
            }
            return DirectoryInfoEnhanceer.GetDirectorySize(new DirectoryInfo(folderName));
        }

        /// <summary>
        /// A single exporter shared across runs; its IsProcessing flag is part of every command
        /// guard.
        /// </summary>
        public MeasurementExporter MeasurementExporter
        {
            get
            {
                return measurementExporter;
            }
        }

        /// <summary>
        /// The settings view model is kept across custom exports, so values that
        /// InitializeCustomExportSettingViewModel does not set carry over into the next run.
        /// </summary>
        MeasurementCustomExportSettingViewModel measurementCustomExportSettingViewModel = new MeasurementCustomExportSettingViewModel();
        MeasurementExporter measurementExporter = new MeasurementExporter();
        MeasurementCustomExportSettingWindow measurementExportSettingWindow = new MeasurementCustomExportSettingWindow();

        ICommand measurementCustomExportCommand;

        /// <summary>
        /// Same guard as delete, including the cell-samples check.
        /// </summary>
        public ICommand MeasurementCustomExportCommand
        {
            get
            {
                return measurementCustomExportCommand
                    ?? (measurementCustomExportCommand = new DelegateCommand(
                        () => MakeCustomExport(),
                        () => { return SelectedItem != null && !MeasurementExporter.IsProcessing && !MeasurementDeleteTask.IsProcessing && !AnalysisDeleteTask.IsProcessing && !MeasurementCustomExporter.IsProcessing && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial() && !this.ContainsCellSamplesDirectory; }));
            }
        }

        /// <summary>
        /// 実験結果のカスタムエクスポート
        /// </summary>
        private void MakeCustomExport()
        {
            // The folder dialog starts at the experiment folder; unlike plain export, exporting
            // into that folder is not refused.
            var d = new System.Windows.Forms.FolderBrowserDialog();
            d.Description = LocalizeResource.MSG_MeasurementList_ExportCustom;
            d.RootFolder = Environment.SpecialFolder.Desktop;
            d.SelectedPath = ExperimentFolderPath;
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var exportingRoot = d.SelectedPath;

            //フリースペース計算
            long? freeByte;
            try
            {
                freeByte = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ao)
            {  //https://msdn.microsoft.com/ja-jp/library/system.io.file.writealltext(v=vs.110).aspx
                this.MessengerInstance.Send(
                    new GalaSoft.MvvmLight.Messaging.DialogMessage(this, ao.Message + Environment.NewLine + exportingRoot, (r) => { })
                    { Caption = LocalizeResource.MSG_MeasurementList_ExportMeasurementMSG, Button = System.Windows.MessageBoxButton.OK, Icon = System.Windows.MessageBoxImage.Information });
                return;
            }

            // Builds MeasurementFiles for the selected measurements, sorted by start time, and
            // asks the custom exporter whether they can be exported; a refusal shows its message
            // and stops.
            var selectedMes = GetTargetMeasurementList(out List<MeasurementFiles> mesFilesList);

            string message;
            if (!measurementCustomExporter.CanCustomExportForFilesAndForOutputImageInfo(mesFilesList, out message))
            {
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, message, LocalizeResource.COMMON_MSG_Error);
                return;
            }

            // Fills the settings view model from the earliest measurement and checks whether
            // time-lapse conversion is possible; afterwards message holds that check's text.
            InitializeCustomExportSettingViewModel(mesFilesList, out message, out bool isEnabledTile, out bool isEnalbedTimelapsConvert);

            // Compression parameters come from the user settings reached through
            // MeasurementContextViewModel, which must be set.
            measurementCustomExportSettingViewModel.ImageCompressParameter = this.MeasurementContextViewModel.SettingProvider.User.ImageCompressParameter;

            measurementExportSettingWindow = new MeasurementCustomExportSettingWindow();
            measurementExportSettingWindow.Owner = Application.Current.MainWindow;
            measurementExportSettingWindow.Closed += measurementExportSettingWindow_Closed;
            measurementExportSettingWindow.DataContext = measurementCustomExportSettingViewModel;

            // The modal settings window returns false when it is closed without confirming, which
            // ends the export.
            var ret = measurementExportSettingWindow.ShowDialog();
            if (!ret.Value) { return; }

            var measurementExportInfoList = GetMeasurementExportInfoList(exportingRoot, mesFilesList, isEnabledTile, isEnalbedTimelapsConvert);

            // Only the subfolders that will be exported are sized: Image when slices are chosen,
            // and Projection when MIP or SUM is chosen. For example, choosing slices and MIP adds
            // both subfolders of every measurement.
            long totalSizeByte = 0;
            if (measurementCustomExportSettingViewModel.IsSlices)
            {
                totalSizeByte += measurementExportInfoList.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "Image")));
            }
            if (measurementCustomExportSettingViewModel.IsMIP || measurementCustomExportSettingViewModel.IsSUM)
            {
                totalSizeByte += measurementExportInfoList.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "Projection")));
            }
            var totalSize = SIValue.GetFormedText(totalSizeByte);

            // Same free-space rule as plain export: a null result counts as 0 bytes.
            if (freeByte.GetValueOrDefault() < totalSizeByte)
            {
                var rootName = Path.GetPathRoot(exportingRoot);
                rootName = rootName.Replace("\\", "");
                var title = string.Format(LocalizeResource.MSG_MeasurementList_FreeSpaceMSG1, rootName);
                var messateText = string.Format(LocalizeResource.MSG_MeasurementList_FreeSpaceMSG2, totalSize.Item1, totalSize.Item2);
                MessageBox.Show(Application.Current.MainWindow, title + Environment.NewLine + messateText, LocalizeResource.MSG_MeasurementList_FreeSpace,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var msgdlgMessage = selectedMes.Count.ToString() + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "") + " exporting(custom)." + Environment.NewLine + "Total " + totalSize.Item1 + "[" + totalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Exporting(Custom)";
            msgdlg.WorningLevel = CVMessageDialog.Level.FileCopy;
            msgdlg.Message = msgdlgMessage;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    MeasurementCustomExporter.CancelExport();
                }
            };

            Application.Current.MainWindow.Cursor = Cursors.Wait;
            // Completion closes the progress dialog, logs, rescans, shows a summary with each
            // failure's path and message, and opens the export root.
            MeasurementCustomExporter.Completed = (str, exl) =>
            {
                msgdlg.Close();
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Export(Custom) Completed"
                });
                Experiment.LookUpMeasurementFolder();
                var exceptionMessages = new StringBuilder();
                foreach (var exception in exl)
                {
                    exceptionMessages.Append("\"" + exception.Item1 + "\"  " + exception.Item2.Message + Environment.NewLine);
                }
                MessageBox.Show(Application.Current.MainWindow,
                    ((exl.Count() == 0 ? LocalizeResource.MSG_MeasurementList_ExportCustom + str  : LocalizeResource.MSG_MeasurementList_ConverttoTileMSG2 + Environment.NewLine))
                               + Environment.NewLine + exceptionMessages.ToString(), LocalizeResource.MSG_MeasurementList_ExportCustom, MessageBoxButton.OK, MessageBoxImage.Information);
                ExplorerLauncher.Launch(exportingRoot);
            };

            MeasurementCustomExporter.ReportProgress = (progressChangedEventArgs) =>
            {
                msgdlg.Action = progressChangedEventArgs.UserState?.ToString() + " / " + selectedMes.Count.ToString() + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
            };
            // The exporter receives the settings provider and this class's ReadMeasurementContext,
            // so it loads each measurement the same way the viewer does.
            MeasurementCustomExporter.SettingProvider = AppModel.CurrentInstance.SettingProvider;
            MeasurementCustomExporter.ReadMeasurementContext = this.ReadMeasurementContext;
            MeasurementCustomExporter.ExportAsync(measurementExportInfoList, measurementCustomExportSettingViewModel);
            msgdlg.ShowDialog();
        }

        /// <summary>
        /// Returns the selected measurements in list order and, through the out list, their
        /// MeasurementFiles opened from each folder and sorted by imaging begin time, earliest
        /// first. The comparer uses the difference truncated to whole seconds, so two starts less
        /// than a second apart compare equal.
        /// </summary>
        private List<Measurement> GetTargetMeasurementList(out List<MeasurementFiles> mesFilesList)
        {
            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));

            mesFilesList = new List<MeasurementFiles>();
            foreach (var mes in selectedMes)
            {
                var fullpath = Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName);
                var measurementFiles = new MeasurementFiles();
                measurementFiles.OpenMeasurementData(new DirectoryInfo(fullpath));
                measurementFiles.Measurement = mes;
                mesFilesList.Add(measurementFiles);
            }
            mesFilesList.Sort((MeasurementFiles file1, MeasurementFiles file2) => (int)(file1.ImagingResult.ResultInfo.BeginTime - file2.ImagingResult.ResultInfo.BeginTime).TotalSeconds);


            return selectedMes;
        }

        /// <summary>
        /// Sets which image kinds exist from the first (earliest) measurement's OutputImageInfo,
        /// and marks tile export unavailable with an empty message. Time-lapse conversion
        /// availability and its message then come from the custom exporter.
        /// </summary>
        private void InitializeCustomExportSettingViewModel(List<MeasurementFiles> mesFilesList, out string message, out bool isEnabledTile, out bool isEnalbedTimelapsConvert)
        {
            var firstMeasurementFiles = mesFilesList.First();
            var outputImageInfo = firstMeasurementFiles.OutputImageInfo;
            measurementCustomExportSettingViewModel.Exist3D = outputImageInfo.ImageFileInfo.ExistsSlice;
            measurementCustomExportSettingViewModel.ExistMIP = outputImageInfo.ImageFileInfo.ExistsMIP;
            measurementCustomExportSettingViewModel.ExistSUM = outputImageInfo.ImageFileInfo.ExistsSUM;

            isEnabledTile = false;
            message = "";
            measurementCustomExportSettingViewModel.IsEnabledTile = isEnabledTile;
            measurementCustomExportSettingViewModel.ErrorMessageForTile = message;
            if (isEnabledTile)
            {
                var imagingResult = firstMeasurementFiles.ImagingResult;
                var overlapArea = imagingResult.ImageDataInfo.EnableArea;
                var overlapWidth = overlapArea != null ? overlapArea.X * 2 : 0;
                var overlapHeight = overlapArea != null ? overlapArea.Y * 2 : 0;
                var halfDiffWidth = (imagingResult.ChannelInfoList[0].PixelWidth.Value - imagingResult.ChannelInfoList[0].StitchROIWidth.Value - overlapWidth) / 4;
                var halfDiffHeight = (imagingResult.ChannelInfoList[0].PixelHeight.Value - imagingResult.ChannelInfoList[0].StitchROIHeight.Value - overlapHeight) / 4;
                var maxSichPixelParameter = halfDiffWidth < halfDiffHeight ? halfDiffWidth : halfDiffHeight;

                measurementCustomExportSettingViewModel.IsEnabledStich = imagingResult.CameraApertureResults.StitchParameter.IsStitchEnabled && !imagingResult.CameraApertureResults.StitchParameter.IsWritingStitchedImageEnabled;
                measurementCustomExportSettingViewModel.MaxChannelNumber = imagingResult.ChannelInfoList.Count;
                measurementCustomExportSettingViewModel.MaxStichPixelParameter = maxSichPixelParameter;

                if (!measurementCustomExportSettingViewModel.IsEnabledStich)
                {
                    measurementCustomExportSettingViewModel.ErrorMessageForTile = LocalizeResource.MSG_MeasurementList_CheckVer;
                }

                if (measurementCustomExportSettingViewModel.IsEnabledStich)
                {
                    measurementCustomExportSettingViewModel.TargetImageOfXYTille = measurementCustomExportSettingViewModel.ExistMIP ? TargetImageOfXYTille.MIP : TargetImageOfXYTille.Slice;
                }
            }

            isEnalbedTimelapsConvert = measurementCustomExporter.CanCustomExportForTimelapsConvert(mesFilesList, out message);
            measurementCustomExportSettingViewModel.IsEnabledTimelapsConvert = isEnalbedTimelapsConvert;
            measurementCustomExportSettingViewModel.ErrorMessageForTimelapsConvert = message;
        }
        /// <summary>
        /// Builds one export entry per measurement in sorted order. Destination names end in a
        /// yyyyMMddTHHmmss suffix taken once, so all entries of a run share it. With time-lapse
        /// conversion on, every entry gets the same destination, named after the first measurement;
        /// otherwise each entry gets its own folder with an "Export_" or "Tile_" suffix.
        /// </summary>
        private List<MeasurementExportInfo> GetMeasurementExportInfoList(string exportingRoot, List<MeasurementFiles> mesFilesList, bool isEnabledTile, bool isEnalbedTimelapsConvert)
        {
            var measurementExportInfoList = new List<MeasurementExportInfo>();

            var firstMeasurement = mesFilesList.First().Measurement;

            DateTime dt = DateTime.Now;
            var ym = dt.ToString("yyyy") + dt.ToString("MM") + dt.ToString("dd");
            var hms = dt.ToString("HH") + dt.ToString("mm") + dt.ToString("ss");
            var customNameSuffix = ym + "T" + hms;

            int StartTimeIndexAddvalue = 1;

            foreach (var measurementFiles in mesFilesList)
            {
                MeasurementExportInfo info = new MeasurementExportInfo();
                info.Source = measurementFiles.DirectoryInfo.FullName;
                if (isEnalbedTimelapsConvert && measurementCustomExportSettingViewModel.IsTimelapsConvert)
                {
                    info.Destination = Path.Combine(exportingRoot, firstMeasurement.RecordingItems.FolderName + "TimelapseConvert_" + customNameSuffix);
                }
                else if (isEnabledTile && measurementCustomExportSettingViewModel.IsTile)
                {
                    info.Destination = Path.Combine(exportingRoot, measurementFiles.Measurement.RecordingItems.FolderName + "Tile_" + customNameSuffix);
                }
                else
                {
                    info.Destination = Path.Combine(exportingRoot, measurementFiles.Measurement.RecordingItems.FolderName + "Export_" + customNameSuffix);
                }


                // With conversion on, StartTIndex numbers time points across measurements: it
                // starts at 1 and grows by each measurement's T count (Max − Min + 1). For
                // example, T 1..10 followed by T 1..5 gives 1 and 11, and a third would start at
                // 16. Without conversion every entry starts at 1.
                info.StartTIndex = isEnalbedTimelapsConvert && measurementCustomExportSettingViewModel.IsTimelapsConvert ? StartTimeIndexAddvalue : 1;
                info.MeasurementFiles = measurementFiles;

                measurementExportInfoList.Add(info);

                var t_max = measurementFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Max;
                var t_min = measurementFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Min;
                var t_count = t_max - t_min + 1;
                StartTimeIndexAddvalue += t_count;
            }

            return measurementExportInfoList;
        }

        /// <summary>
        /// Drops the reference to the closed settings window; MakeCustomExport creates a new window
        /// each time.
        /// </summary>
        void measurementExportSettingWindow_Closed(object sender, EventArgs e)
        {
            measurementExportSettingWindow = null;
        }

        MeasurementCustomExporter measurementCustomExporter = new MeasurementCustomExporter();
        /// <summary>
        /// A single custom exporter shared across runs; its IsProcessing flag gates every command
        /// here, and its checks decide what the settings window offers.
        /// </summary>
        public MeasurementCustomExporter MeasurementCustomExporter
        {
            get
            {
                return measurementCustomExporter;
            }
        }
    }
}
