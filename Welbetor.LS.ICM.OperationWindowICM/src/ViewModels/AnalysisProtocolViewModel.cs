/*
 * Drives the analysis-protocol panel for the current measurement: it shows and edits the analysis
 * sequence (Z target, Z and T series), the object detection and link settings, and which of three
 * analysis kinds runs. The Measurement setter moves four handlers from the old measurement's
 * analysis provider to the new one, so later changes in the model flow back into this view model's
 * fields and notifications. AnalysisMode and ExecuteAnalysis_All are turned into three flags:
 * ExecuteAnalysis on the analysis protocol, DoAutoAnalysis on the CVPP settings, and
 * DoAutoAnalysisWithProcess on the CPf settings. Modal dialogs edit series, detection, links and
 * templates; most accepted edits run the main ResetAnalysisStatusCommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Keeps the panel state in sync with Measurement and PostprocessListViewModel, which must be
    /// assigned for most members to do anything. Many getters also read MainViewModel.Current, so
    /// that must exist before bindings evaluate.
    /// </summary>
    public class AnalysisProtocolViewModel : ViewModelBase
    {
        /// <summary>
        /// True only after ProtocolSelectorViewModel.Initialize succeeded and the UpdatedProtocol
        /// handler was attached. InitCellPathfinderProtocolSelector reads it to detach that handler
        /// before initializing again, so repeated calls never stack duplicate subscriptions.
        /// </summary>
        private bool isInitializedProtocolSelectorViewModel = false;

        /// <summary>
        /// UpdateAnalysisMode maps each value to one flag: OnTheFly to ExecuteAnalysis,
        /// AutoAnalysis to DoAutoAnalysis, and AutoAnalysisWithProcess to
        /// DoAutoAnalysisWithProcess.
        /// </summary>
        public enum AnalysisModeEnum
        {
            OnTheFly,
            AutoAnalysis,
            AutoAnalysisWithProcess
        }

        /// <summary>
        /// All writes an empty series string to the sequence setting. Selected writes the string
        /// built from the matching editor's SelectedData. When reading back, a series whose
        /// ItemValues is null is shown as All.
        /// </summary>
        public enum SeriesSelectionType
        {
            All,
            Selected
        }

        /// <summary>
        /// Set by ChangeTimelapseMode to true when on-the-fly analysis is allowed or CVPP is
        /// installed.
        /// </summary>
        private bool isEnableExecuteAnalysis_All = true;

        /// <summary>
        /// Cleared by ChangeTimelapseMode for Live timelapse and set again for any other timelapse
        /// type.
        /// </summary>
        private bool isEnableOnTheFlyAnalysis = true;

        private ExperimentViewModel experimentViewModel;

        private Measurement measurement;

        /// <summary>
        /// Master switch for analysis. InitAnalysisMode writes this field directly so that
        /// UpdateAnalysisMode does not run before the mode is known.
        /// </summary>
        private bool executeAnalysis_All = false;

        /// <summary>
        /// Only takes effect through UpdateAnalysisMode, and only while executeAnalysis_All is
        /// true.
        /// </summary>
        private AnalysisModeEnum analysisMode;

        private MeasurementViewModel measurementViewModel;

        /// <summary>
        /// Created up front because the measurement event handlers and UpdateMeasurement call these
        /// two objects without checking for null.
        /// </summary>
        private ObjectDetectListViewModel objectDetectListViewModel = new ObjectDetectListViewModel();
        private ObjectLinkSettingViewModel objectLinkSettingViewModel = new ObjectLinkSettingViewModel();

        /// <summary>
        /// Set to true whenever a sequence-setting refresh runs with a measurement present.
        /// </summary>
        private bool isSelectionZAnalysisType = false;
        private ZTargetType zAnalysisType;
        private SeriesSelectionType zAnalysisSeriesType;

        private bool isSelectionTAnalysisType = false;
        private SeriesSelectionType tAnalysisSeriesType;

        /// <summary>
        /// Supplies both the CVPP and the CPf settings view models. It is null until assigned, and
        /// the getters that depend on it return null or false until then.
        /// </summary>
        private PostprocessListViewModel postprocessListViewModel;

        /// <summary>
        /// A public field that is also exposed through ProtocolSelectorViewModel. Both names refer
        /// to the same instance.
        /// </summary>
        public CellPathfinderProtocolSelectorViewModel protocolSelectorViewModel =
            new CellPathfinderProtocolSelectorViewModel();

        /// <summary>
        /// Rebuilt by UpdateProtocolDetailViewModel each time the CPf source, the channels or the
        /// with-process flag changes.
        /// </summary>
        public CellPathfinderProtocolDetailViewModel protocolDetailViewModel =
            new CellPathfinderProtocolDetailViewModel();

        /// <summary>
        /// Each command is created lazily on the first read of its property and reused after that.
        /// </summary>
        private RelayCommand defineAnalysisProtocolCommand;
        private RelayCommand saveAnalysisSettingCommand;
        /// <summary>
        /// Created only in the SaveAnalysisSettingCommand getter. Both the save action and its
        /// CanExecute rely on that getter having run first.
        /// </summary>
        private SaveMeasurementProtocolCommand saveMeasurementProtocolCommand;
        private RelayCommand selectAutoAnalysisProtocolCommand;
        private RelayCommand<string> viewSeriesSettingCommand;
        private RelayCommand viewAnalysisProtocolTemplateSelectorCommand;
        private RelayCommand viewEditDetectListCommand;
        private RelayCommand viewEditLinkCommand;
        private RelayCommand editCPfProtocolCommand;

        public AnalysisProtocolViewModel()
        {
        }

        /// <summary>
        /// UpdateProtocolDetailViewModel and the CPf edit command read the measurement view model
        /// and the folder path from this object, so it must be set before either runs.
        /// </summary>
        public ExperimentViewModel ExperimentViewModel
        {
            get => experimentViewModel;
            set
            {
                experimentViewModel = value;
                RaisePropertyChanged("ExperimentViewModel");
            }
        }

        /// <summary>
        /// The handlers are detached from the old measurement before it is replaced.
        /// UpdateMeasurement then rebuilds the detect, link and series state directly. Only after
        /// that are the handlers attached to the new measurement. Assigning null clears the
        /// dependent view models and subscribes nothing.
        /// </summary>
        public Measurement Measurement
        {
            get => measurement;
            set
            {
                if (measurement != null)
                {
                    measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent -=
                        Analysis_UpdateObjectDetectSettingListEvent;
                    measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent -=
                        Analysis_UpdateObjectLinkSettingEvent;
                    measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent -=
                        Analysis_UpdateExcuteAnalysisFlagEvent;
                    measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent -=
                        Analysis_UpdateAnalysisSequenceSettingEvent;
                }

                measurement = value;
                // This runs before the new handlers are attached, so it refreshes the state
                // explicitly instead of waiting for model events.
                UpdateMeasurement();

                if (measurement != null)
                {
                    measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent +=
                        Analysis_UpdateObjectDetectSettingListEvent;
                    measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent +=
                        Analysis_UpdateObjectLinkSettingEvent;
                    measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent +=
                        Analysis_UpdateExcuteAnalysisFlagEvent;
                    measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent +=
                        Analysis_UpdateAnalysisSequenceSettingEvent;
                }

                // Notifications go out for every getter below that reads measurement, so bound
                // controls re-evaluate against the new protocol.
                RaisePropertyChanged("Measurement");
                RaisePropertyChanged("ExecuteAnalysis");
                RaisePropertyChanged("ViewExecuteAnalysis");
                RaisePropertyChanged("ViewAnalysisFolderSuffix");
                RaisePropertyChanged("IsEnableSlice");
                RaisePropertyChanged("IsEnableMIP");
                RaisePropertyChanged("IsEnableSum");
                RaisePropertyChanged("IsEnableSliceSelection");
                RaisePropertyChanged("IsEnableTimePointSelection");
            }
        }

        /// <summary>
        /// Setting it pushes the current AnalysisMode onto the three flags. Setting it to false
        /// turns all three flags off.
        /// </summary>
        public bool ExecuteAnalysis_All
        {
            get => executeAnalysis_All;
            set
            {
                executeAnalysis_All = value;
                // The flags are written before the change notification, so listeners see
                // consistent flag values when they re-read.
                UpdateAnalysisMode();
                RaisePropertyChanged("ExecuteAnalysis_All");
            }
        }

        public bool IsEnableExecuteAnalysis_All
        {
            get => isEnableExecuteAnalysis_All;
            set
            {
                isEnableExecuteAnalysis_All = value;
                RaisePropertyChanged("IsEnableExecuteAnalysis_All");
            }
        }

        /// <summary>
        /// When ExecuteAnalysis_All is false, a new mode is stored but every flag stays off.
        /// </summary>
        public AnalysisModeEnum AnalysisMode
        {
            get => analysisMode;
            set
            {
                analysisMode = value;
                UpdateAnalysisMode();
                RaisePropertyChanged("AnalysisMode");
            }
        }

        /// <summary>
        /// Reads DoAnalyze from the analysis protocol. It gives false when there is no measurement
        /// or no analysis protocol.
        /// </summary>
        public bool ExecuteAnalysis
        {
            get
            {
                if (measurement == null || measurement.Protocol.Analysis.AnalysisProtocol == null) return false;
                return measurement.Protocol.Analysis.AnalysisProtocol.DoAnalyze;
            }
            set
            {
                // Without a protocol the value is dropped. The notification below still goes out,
                // so a bound control reverts to the getter's false.
                if (measurement != null && measurement.Protocol.Analysis.AnalysisProtocol != null)
                {
                    measurement.Protocol.Analysis.UpdateExcuteAnalysis(value);
                    // Runs on every write, including each UpdateAnalysisMode pass, so any mode
                    // change also resets the analysis status.
                    MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
                }

                RaisePropertyChanged("ExecuteAnalysis");
            }
        }

        public bool IsEnableOnTheFlyAnalysis
        {
            get => isEnableOnTheFlyAnalysis;
            set
            {
                isEnableOnTheFlyAnalysis = value;
                RaisePropertyChanged("IsEnableOnTheFlyAnalysis");
            }
        }

        /// <summary>
        /// Always the opposite of ViewAnalysisFolderSuffix. Both read ProtocolStatus from the main
        /// measurement view model, not from the MeasurementViewModel property.
        /// </summary>
        public bool ViewExecuteAnalysis
        {
            get
            {
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus ==
                       EProtocolStatus.Idle;
            }
        }

        public bool ViewAnalysisFolderSuffix
        {
            get
            {
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus !=
                       EProtocolStatus.Idle;
            }
        }

        public ObjectDetectListViewModel ObjectDetectListViewModel
        {
            get => objectDetectListViewModel;
            set
            {
                objectDetectListViewModel = value;
                RaisePropertyChanged("ObjectDetectListViewModel");
            }
        }

        public ObjectLinkSettingViewModel ObjectLinkSettingViewModel
        {
            get => objectLinkSettingViewModel;
            set
            {
                objectLinkSettingViewModel = value;
                RaisePropertyChanged("ObjectLinkSettingViewModel");
            }
        }

        /// <summary>
        /// Moves the status-change and channel-registered handlers from the old measurement view
        /// model to the new one, then refreshes IsIdle.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get => measurementViewModel;

            set
            {
                if (measurementViewModel != null)
                {
                    measurementViewModel.MeasurementStatusChanged -=
                        measurementViewModel_MeasurementStatusChanged;
                    measurementViewModel.ChannelRegisted -= measurementViewModel_ChannelRegisted;
                }

                measurementViewModel = value;

                if (measurementViewModel != null)
                {
                    measurementViewModel.MeasurementStatusChanged +=
                        measurementViewModel_MeasurementStatusChanged;
                    measurementViewModel.ChannelRegisted += measurementViewModel_ChannelRegisted;
                }

                RaisePropertyChanged("IsIdle");
            }
        }

        /// <summary>
        /// False when no measurement view model has been assigned. CanExecute checks use it to
        /// block actions outside the idle state.
        /// </summary>
        public bool IsIdle { get { return measurementViewModel != null && measurementViewModel.IsIdle; } }

        public bool IsSelectionZAnalysisType { get => isSelectionZAnalysisType; set { isSelectionZAnalysisType = value; RaisePropertyChanged("IsSelectionZAnalysisType"); } }

        /// <summary>
        /// Writes the new Z target back to the analysis provider and keeps the existing field
        /// analysis and both series strings. isChangedOnlySeries is false, so if the provider
        /// raises its sequence event, ZTarget is read back into zAnalysisType.
        /// </summary>
        public ZTargetType ZAnalysisType
        {
            get => zAnalysisType;
            set
            {
                zAnalysisType = value;

                var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
                if (analysisProtocolProvider != null)
                {
                    var current = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting;

                    analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(current.FiledAnalysis,
                        zAnalysisType,
                        current.ZSeries.Items,
                        current.TSeries.Items,
                        isChangedOnlySeries: false);
                }

                RaisePropertyChanged("ZAnalysisType");
            }
        }

        /// <summary>
        /// Always true while the main protocol is idle. Otherwise it is true when no output image
        /// info exists yet or when that output contains slice images.
        /// </summary>
        public bool IsEnableSlice
        {
            get
            {
                var outputImageInfo = measurement != null
                    ? measurement.MeasurementContext.OutputImageInfo
                    : null;
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus ==
                       EProtocolStatus.Idle ||
                       outputImageInfo == null ||
                       outputImageInfo.ExistsSlice;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means Idle || (slices &gt; 1 &amp;&amp; (no
        /// output info || MIP exists)). While idle it is true even for a single slice. While
        /// running with 1 slice it is false. While running with 5 slices and no output info yet, it
        /// is true.
        /// </summary>
        public bool IsEnableMIP
        {
            get
            {
                var z = measurement != null ? measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices : 0;
                var outputImageInfo = measurement != null
                    ? measurement.MeasurementContext.OutputImageInfo
                    : null;
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus ==
                       EProtocolStatus.Idle ||
                       z > 1 &&
                       (outputImageInfo == null ||
                        outputImageInfo.ExistsMIP);
            }
        }

        /// <summary>
        /// Same rule as IsEnableMIP, using ExistsSUM. Example: running with 3 slices and output
        /// info whose ExistsSUM is false gives false.
        /// </summary>
        public bool IsEnableSum
        {
            get
            {
                var z = measurement != null ? measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices : 0;
                var outputImageInfo = measurement != null
                    ? measurement.MeasurementContext.OutputImageInfo
                    : null;
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus ==
                       EProtocolStatus.Idle ||
                       z > 1 &&
                       (outputImageInfo == null || outputImageInfo.ExistsSUM);
            }
        }

        /// <summary>
        /// All clears the Z series string so every slice is analysed. Selected rebuilds the Z
        /// editor and stores its current selection, which is either the stored Z values or the full
        /// range 1..Slices. The analysis status is reset only when the value really changed.
        /// </summary>
        public SeriesSelectionType ZAnalysisSeriesType
        {
            get => zAnalysisSeriesType;

            set
            {
                // Captured before the field is overwritten, because the write-back below runs even
                // when the same value is set again.
                var isChanged = zAnalysisSeriesType != value;
                zAnalysisSeriesType = value;

                var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
                if (analysisProtocolProvider != null)
                {
                    var current = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting;
                    var zItems = current.ZSeries.Items;

                    switch (zAnalysisSeriesType)
                    {
                        case SeriesSelectionType.All:
                            zItems = string.Empty;
                            analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(current.FiledAnalysis,
                                current.ZTarget,
                                zItems,
                                current.TSeries.Items,
                                isChangedOnlySeries: true);
                            break;
                        case SeriesSelectionType.Selected:
                            // The editor is rebuilt first, so SelectedData reflects the current
                            // measurement's slice count and stored series.
                            InitEditZSeriesVM();
                            zItems = SeriesSetting.ConvertToSting(EditZSeriesVM.SelectedData);
                            analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(current.FiledAnalysis,
                                current.ZTarget,
                                zItems,
                                current.TSeries.Items,
                                isChangedOnlySeries: true);
                            break;
                    }

                    if (isChanged)
                        MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
                }

                RaisePropertyChanged("ZAnalysisSeriesType");
            }
        }

        /// <summary>
        /// Needs more than one slice as well as IsEnableSlice. With no measurement, slices is 0 and
        /// the result is false.
        /// </summary>
        public bool IsEnableSliceSelection
        {
            get
            {
                var slices = measurement != null ? measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices : 0;
                return slices > 1 && IsEnableSlice;
            }
        }

        public bool IsSelectionTAnalysisType { get => isSelectionTAnalysisType; set { isSelectionTAnalysisType = value; RaisePropertyChanged("IsSelectionTAnalysisType"); } }

        /// <summary>
        /// Same pattern as ZAnalysisSeriesType but for time points. All writes an empty T series
        /// string. Selected writes the rebuilt T editor's selection. The current Z target and Z
        /// series are passed through unchanged.
        /// </summary>
        public SeriesSelectionType TAnalysisSeriesType
        {
            get => tAnalysisSeriesType;
            set
            {
                tAnalysisSeriesType = value;

                var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
                if (analysisProtocolProvider != null)
                {
                    var current = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting;
                    var tItems = current.TSeries.Items;

                    switch (tAnalysisSeriesType)
                    {
                        case SeriesSelectionType.All:
                            tItems = string.Empty;
                            analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(current.FiledAnalysis,
                                current.ZTarget,
                                current.ZSeries.Items,
                                tItems,
                                isChangedOnlySeries: true);
                            break;
                        case SeriesSelectionType.Selected:
                            // Rebuilding first clamps the stored time points to the range known
                            // for this measurement before they are written back.
                            InitEditTSeriesVM();
                            tItems = SeriesSetting.ConvertToSting(EditTSeriesVM.SelectedData);
                            analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(current.FiledAnalysis,
                                current.ZTarget,
                                current.ZSeries.Items,
                                tItems,
                                isChangedOnlySeries: true);
                            break;
                    }
                }

                RaisePropertyChanged("TAnalysisSeriesType");
            }
        }

        /// <summary>
        /// True only when the imaging protocol selects more than one timelapse iteration. This
        /// getter does not look at the protocol status.
        /// </summary>
        public bool IsEnableTimePointSelection
        {
            get
            {
                var iterations = measurement != null ? measurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.SelectedIteration
                : 0;
                return iterations > 1;
            }
        }

        /// <summary>
        /// The Initialized handler moves from the old CVPP settings view model to the new one. In
        /// between, InitCellPathfinderProtocolSelector reads CPfAutoAnalysisSettingViewModel.Source
        /// from the new list.
        /// </summary>
        public PostprocessListViewModel PostprocessListViewModel
        {
            get => postprocessListViewModel;
            set
            {
                if (postprocessListViewModel != null
                    && postprocessListViewModel.CVPPSettingViewModel != null)
                {
                    postprocessListViewModel.CVPPSettingViewModel.Initialized -=
                        CVPPSettingViewModel_Initialized;
                }

                postprocessListViewModel = value;

                InitCellPathfinderProtocolSelector();

                if (postprocessListViewModel != null
                    && postprocessListViewModel.CVPPSettingViewModel != null)
                {
                    postprocessListViewModel.CVPPSettingViewModel.Initialized +=
                        CVPPSettingViewModel_Initialized;
                }

                // CVPPSettingViewModel is computed from postprocessListViewModel, so its
                // notification is what refreshes bindings after this assignment.
                RaisePropertyChanged("CVPPSettingViewModel");
            }
        }

        /// <summary>
        /// Null when no postprocess list is assigned. DoAutoAnalysis, ChangeTimelapseMode and
        /// SelectAutoAnalysisProtocol each check for that.
        /// </summary>
        public CVPPSettingViewModel CVPPSettingViewModel
        {
            get
            {
                if (postprocessListViewModel == null)
                    return null;
                else
                    return postprocessListViewModel.CVPPSettingViewModel;
            }
        }

        // 旧CVPP用プロパティ
        public bool DoAutoAnalysis
        {
            // Reads ToAnalysis from the CVPP settings, or false when there are none.
            get
            {
                if (CVPPSettingViewModel == null)
                    return false;
                else
                    return CVPPSettingViewModel.ToAnalysis;
            }
            // Without CVPP settings the value is dropped, but the notification still lets the
            // binding fall back to false.
            set
            {
                if (CVPPSettingViewModel != null)
                    CVPPSettingViewModel.UpdateToAnalysis(value);

                RaisePropertyChanged("DoAutoAnalysis");
            }
        }

        /// <summary>
        /// Null when no postprocess list is assigned. The with-process flag and the detail refresh
        /// read through it.
        /// </summary>
        public CPfAutoAnalysisSettingViewModel CPfAutoAnalysisSettingViewModel
        {
            get
            {
                if (postprocessListViewModel == null)
                    return null;
                else
                    return postprocessListViewModel.CPfAutoAnalysisSettingViewModel;
            }
        }

        // 新CPf用プロパティ
        public bool DoAutoAnalysisWithProcess
        {
            // Reads IsValid from the CPf settings, or false when there are none.
            get
            {
                if (CPfAutoAnalysisSettingViewModel == null)
                    return false;
                else
                    return CPfAutoAnalysisSettingViewModel.IsValid;
            }
            // UpdateToAnalysis runs before the detail refresh, so UpdateProtocolDetailViewModel
            // reads the flag as it is after the update and passes its inverse on.
            set
            {
                if (CPfAutoAnalysisSettingViewModel != null)
                {
                    CPfAutoAnalysisSettingViewModel.UpdateToAnalysis(value);
                    UpdateProtocolDetailViewModel(CPfAutoAnalysisSettingViewModel.Source);
                }

                RaisePropertyChanged("DoAutoAnalysisWithProcess");
            }
        }

        public CellPathfinderProtocolSelectorViewModel ProtocolSelectorViewModel
        {
            get => protocolSelectorViewModel;
            set
            {
                protocolSelectorViewModel = value;
                RaisePropertyChanged("ProtocolSelectorViewModel");
            }
        }

        public CellPathfinderProtocolDetailViewModel ProtocolDetailViewModel
        {
            get => protocolDetailViewModel;
            set
            {
                protocolDetailViewModel = value;
                RaisePropertyChanged("ProtocolDetailViewModel");
            }
        }

        /// <summary>
        /// CanExecute requires IsIdle and, when the main protocol is idle, a Normal timelapse.
        /// </summary>
        public ICommand DefineAnalysisProtocolCommand
        {
            get
            {
                if (defineAnalysisProtocolCommand == null)
                    defineAnalysisProtocolCommand = new RelayCommand(DefineAnalysisProtocol,
                        DefineAnalysisProtocol_CanExecute);
                return defineAnalysisProtocolCommand;
            }
        }

        /// <summary>
        /// This getter also creates saveMeasurementProtocolCommand, which both lambdas call.
        /// CanExecute defers to that command's analysis-only check.
        /// </summary>
        public ICommand SaveAnalysisSettingCommand
        {
            get
            {
                if (saveAnalysisSettingCommand == null)
                {
                    saveMeasurementProtocolCommand = new SaveMeasurementProtocolCommand();

                    saveAnalysisSettingCommand = new RelayCommand(
                        () => SaveAnalysisOnlyProtocolExecute(),
                        () => saveMeasurementProtocolCommand.CanExecute_AnalysisOnly());
                }

                return saveAnalysisSettingCommand;
            }
        }

        /// <summary>
        /// Opens the CVPP protocol picker and is enabled only while idle.
        /// </summary>
        public ICommand SelectAutoAnalysisProtocolCommand
        {
            get
            {
                if (selectAutoAnalysisProtocolCommand == null)
                    selectAutoAnalysisProtocolCommand = new RelayCommand(
                        SelectAutoAnalysisProtocol,
                        SelectAutoAnalysisProtocol_CanExecute);
                return selectAutoAnalysisProtocolCommand;
            }
        }

        /// <summary>
        /// The parameter picks the series. "T" edits time points and "Z" edits slices.
        /// </summary>
        public ICommand ViewSeriesSettingCommand
        {
            get
            {
                if (viewSeriesSettingCommand == null)
                    viewSeriesSettingCommand = new RelayCommand<string>(ViewEditSeries_Exec,
                        ViewEditSeries_CanExecute);
                return viewSeriesSettingCommand;
            }
        }

        /// <summary>
        /// Holds a default editor that starts at 1. InitEditZSeriesVM replaces it with one sized to
        /// the current measurement.
        /// </summary>
        private EditSeriesSettingViewModel editZSeriesVM = CreateEditSeriesSettingViewModel();
        private EditSeriesSettingViewModel EditZSeriesVM { get => editZSeriesVM; set => editZSeriesVM = value; }

        /// <summary>
        /// Reads the current Z editor's TotalCount, which InitEditZSeriesVM sets to the slice
        /// count. No change notification is raised for it here.
        /// </summary>
        public int EditZSeriesTotalCount { get => EditZSeriesVM.TotalCount; }


        /// <summary>
        /// Default time-point editor. InitEditTSeriesVM replaces it with one sized to the available
        /// iterations.
        /// </summary>
        private EditSeriesSettingViewModel editTSeriesVM = CreateEditSeriesSettingViewModel();
        private EditSeriesSettingViewModel EditTSeriesVM { get => editTSeriesVM; set => editTSeriesVM = value; }

        public int EditTSeriesTotalCount { get => EditTSeriesVM.TotalCount; }


        /// <summary>
        /// Series positions are 1-based, so every editor starts with FirstValue 1. Callers then set
        /// LastValue and TotalCount.
        /// </summary>
        private static EditSeriesSettingViewModel CreateEditSeriesSettingViewModel()
        {
            var edtieSeriesVM = new EditSeriesSettingViewModel()
            {
                FirstValue = 1
            };

            return edtieSeriesVM;
        }

        private void ViewEditSeries_Exec(string para)
        {
            ViewEditSeries_ExecDetal(para, true);
        }

        /// <summary>
        /// Rebuilds the chosen editor from the measurement and shows it in a modal dialog. On OK
        /// the selection is converted to a string and written into that series, the other series is
        /// kept, and the analysis status is reset. The editor is disposed whether the dialog was
        /// accepted or cancelled.
        /// </summary>
        private void ViewEditSeries_ExecDetal(string para, bool fromCommand)
        {
            EditSeriesSettingViewModel vm = null;
            if (para == "T")
            {
                InitEditTSeriesVM();
                vm = EditTSeriesVM;
            }
            else if (para == "Z")
            {
                InitEditZSeriesVM();
                vm = EditZSeriesVM;
            }

            // The dialog is owned by and centred on the main window, so it stays modal to the
            // whole application.
            var editSeriesSetting =
                new EditSeriesSettingDialog
                    { Owner = Application.Current.MainWindow, DataContext = vm,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner} as EditSeriesSettingDialog;

            var result = editSeriesSetting.ShowDialog();

            // ShowDialog returns a nullable bool. Only an explicit true counts as acceptance, and
            // cancel or close leaves the protocol untouched.
            if (result.HasValue && result.Value)
            {
                var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
                if (analysisProtocolProvider != null)
                {
                    var analysisSequenceSetting =
                        measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting;

                    // Z target and field analysis come from the current setting, so only the
                    // edited series changes. isChangedOnlySeries true keeps the Z target field
                    // from being re-read.
                    if (para == "T")
                        analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(
                            analysisSequenceSetting.FiledAnalysis, analysisSequenceSetting.ZTarget,
                            analysisSequenceSetting.ZSeries.Items,
                            SeriesSetting.ConvertToSting(vm.SelectedData),
                            isChangedOnlySeries: true);
                    else if (para == "Z")
                        analysisProtocolProvider.UpdateUpdateAnalysisSequenceSetting(
                            analysisSequenceSetting.FiledAnalysis, analysisSequenceSetting.ZTarget,
                            SeriesSetting.ConvertToSting(vm.SelectedData),
                            analysisSequenceSetting.TSeries.Items,
                            isChangedOnlySeries: true);

                    // Runs only when there is a measurement to write to. An accepted dialog with
                    // no measurement changes nothing.
                    MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
                }
            }

            vm.Dispose();
        }

        /// <summary>
        /// CanExecute follows the menu's load-analysis-setting command, so both are available under
        /// the same conditions.
        /// </summary>
        public ICommand ViewAnalysisProtocolTemplateSelectorCommand
        {
            get
            {
                if (viewAnalysisProtocolTemplateSelectorCommand == null)
                    viewAnalysisProtocolTemplateSelectorCommand = new RelayCommand(
                        ViewAnalysisProtocolTemplateSelectorCommand_Exec,
                        ViewAnalysisProtocolTemplateSelectorCommand_CanExecute);
                return viewAnalysisProtocolTemplateSelectorCommand;
            }
        }

        /// <summary>
        /// Always executable. The execute path reads measurement.Protocol directly.
        /// </summary>
        public ICommand ViewEditDetectListCommand
        {
            get
            {
                if (viewEditDetectListCommand == null)
                    viewEditDetectListCommand = new RelayCommand(ViewEditDetectList_Exec,
                        ViewEditDetectList_CanExecute);
                return viewEditDetectListCommand;
            }
        }

        /// <summary>
        /// Always executable. The execute path reads measurement.Protocol.Analysis directly.
        /// </summary>
        public ICommand ViewEditLinkCommand
        {
            get
            {
                if (viewEditLinkCommand == null)
                    viewEditLinkCommand = new RelayCommand(ViewEditLink_Exec, ViewEditLink_CanExecute);
                return viewEditLinkCommand;
            }
        }

        /// <summary>
        /// Enabled only while idle, with the with-process flag on, a protocol in the details view,
        /// and a Preview viewer in either hyper parallel recording mode.
        /// </summary>
        public ICommand EditCPfProtocolCommand
        {
            get
            {
                if (editCPfProtocolCommand == null)
                    editCPfProtocolCommand = new RelayCommand(EditCPfProtocol_Exec, EditCPfProtocol_CanExecute);
                return editCPfProtocolCommand;
            }
        }

        /// <summary>
        /// Reads the AnalysisOnTheFlyEnabled deploy flag, which is separate from the
        /// OnTheFlyEnabled flag that GetAnalysisModeFromSetting uses.
        /// </summary>
        public bool OnTheFlyVisibility => MainViewModel.Current.SystemSetting.DeploySetting.AnalysisOnTheFlyEnabled;
        
        /// <summary>
        /// The order matters. The master switch is derived from the stored flags without side
        /// effects, then setting AnalysisMode runs UpdateAnalysisMode so that at most one flag
        /// stays on. Example: with only DoAutoAnalysis stored true, the switch becomes true, the
        /// mode becomes AutoAnalysis, and the other two flags are cleared.
        /// </summary>
        internal void InitAnalysisMode()
        {
            executeAnalysis_All = ExecuteAnalysis || DoAutoAnalysis || DoAutoAnalysisWithProcess;
            AnalysisMode = GetAnalysisModeFromSetting();

            // While a protocol is running the mode is treated as Normal, so a Live setting cannot
            // disable on-the-fly analysis mid-run.
            var mode = MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle ? Measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType : ETimelapseSelectType.Normal;
            ChangeTimelapseMode(mode);

            // Called directly to raise the flag and mode notifications after the changes above.
            Analysis_UpdateExcuteAnalysisFlagEvent();
        }

        /// <summary>
        /// The default mode depends on the OnTheFlyEnabled deploy flag. With the master switch on,
        /// the stored flags are checked in priority order: ExecuteAnalysis, then DoAutoAnalysis,
        /// then DoAutoAnalysisWithProcess. Example: ExecuteAnalysis true with on-the-fly disabled
        /// in deployment turns the master switch off and returns AutoAnalysisWithProcess.
        /// </summary>
        private AnalysisModeEnum GetAnalysisModeFromSetting()
        {
            var res = MainViewModel.Current.SystemSetting.DeploySetting.OnTheFlyEnabled ? AnalysisModeEnum.OnTheFly : AnalysisModeEnum.AutoAnalysisWithProcess;

            if (ExecuteAnalysis_All)
            {
                if (ExecuteAnalysis)
                {
                    if (MainViewModel.Current.SystemSetting.DeploySetting.OnTheFlyEnabled)
                    {
                        res = AnalysisModeEnum.OnTheFly;
                    }
                    else
                    {
                        // This goes through the setter, whose UpdateAnalysisMode clears all three
                        // flags because the switch is now off. So this read-style method also
                        // changes the protocol.
                        ExecuteAnalysis_All = false;
                        res = AnalysisModeEnum.AutoAnalysisWithProcess;
                    }
                }
                else if (DoAutoAnalysis)
                {
                    res = AnalysisModeEnum.AutoAnalysis;
                }
                else if (DoAutoAnalysisWithProcess)
                {
                    res = AnalysisModeEnum.AutoAnalysisWithProcess;
                }
            }

            return res;
        }

        /// <summary>
        /// With the master switch on, exactly the flag matching analysisMode is set true and the
        /// other two false. Otherwise all three are false. Each assignment goes through its
        /// property setter, so ExecuteAnalysis also resets the analysis status and
        /// DoAutoAnalysisWithProcess also refreshes the CPf details.
        /// </summary>
        private void UpdateAnalysisMode()
        {
            if (ExecuteAnalysis_All)
            {
                ExecuteAnalysis = analysisMode == AnalysisModeEnum.OnTheFly;
                DoAutoAnalysisWithProcess = analysisMode == AnalysisModeEnum.AutoAnalysisWithProcess;
                DoAutoAnalysis = analysisMode == AnalysisModeEnum.AutoAnalysis;
            }
            else
            {
                ExecuteAnalysis = false;
                DoAutoAnalysisWithProcess = false;
                DoAutoAnalysis = false;
            }
        }

        /// <summary>
        /// Detaches the UpdatedProtocol handler if it was attached, then initializes the selector
        /// from the CPf source. The handler is attached again and the details refreshed only when
        /// Initialize reports success.
        /// </summary>
        private void InitCellPathfinderProtocolSelector()
        {
            if (isInitializedProtocolSelectorViewModel)
            {
                ProtocolSelectorViewModel.UpdatedProtocol -=
                    UpdateProtocolDetailViewModel;
            }

            isInitializedProtocolSelectorViewModel = ProtocolSelectorViewModel.Initialize(
                CPfAutoAnalysisSettingViewModel.Source);

            if (isInitializedProtocolSelectorViewModel)
            {
                ProtocolSelectorViewModel.UpdatedProtocol +=
                    UpdateProtocolDetailViewModel;
                UpdateProtocolDetailViewModel(CPfAutoAnalysisSettingViewModel.Source);
            }
        }

        /// <summary>
        /// Once the CVPP settings report they are ready, their flags can be read, so the analysis
        /// mode is derived again and the CPf selector is initialized again.
        /// </summary>
        private void CVPPSettingViewModel_Initialized()
        {
            InitAnalysisMode();
            InitCellPathfinderProtocolSelector();
        }

        /// <summary>
        /// Raises notifications only. The values are re-read from the model through the getters.
        /// </summary>
        private void Analysis_UpdateExcuteAnalysisFlagEvent()
        {
            RaisePropertyChanged("ExecuteAnalysis_All");
            RaisePropertyChanged("ExecuteAnalysis");
            RaisePropertyChanged("DoAutoAnalysis");
            RaisePropertyChanged("AnalysisMode");
        }

        /// <summary>
        /// The detect list is rebuilt first from the analysis provider and imaging protocol, which
        /// are null without a measurement. Then the link settings refresh their references to the
        /// new detect list.
        /// </summary>
        private void Analysis_UpdateObjectDetectSettingListEvent()
        {
            var imagingProtocolModel = measurement != null ? measurement.Protocol.Imaging.Protocol : null;
            var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
            ObjectDetectListViewModel.Initialize(analysisProtocolProvider, imagingProtocolModel);
            ObjectLinkSettingViewModel.UpdateRefObjectDetectSetting();
        }

        /// <summary>
        /// Link markers on the detect list are updated before the link view model is reinitialized
        /// from the provider. This handler is attached only while a measurement is set.
        /// </summary>
        private void Analysis_UpdateObjectLinkSettingEvent()
        {
            ObjectDetectListViewModel.UpdateIsLinkData();
            ObjectLinkSettingViewModel.InitializeSetting(measurement.Protocol.Analysis);
        }

        /// <summary>
        /// Writes the backing fields directly instead of using the property setters, because those
        /// setters write back to the provider and would trigger this event again. When
        /// isChangedOnlySeries is true, the Z target shown in the panel is kept.
        /// </summary>
        private void Analysis_UpdateAnalysisSequenceSettingEvent(bool isChangedOnlySeries)
        {
            var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;

            IsSelectionZAnalysisType = measurement != null;
            IsSelectionTAnalysisType = measurement != null;

            if (analysisProtocolProvider != null)
            {
                if (!isChangedOnlySeries)
                {
                    zAnalysisType = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
                    RaisePropertyChanged("ZAnalysisType");
                }

                var zSeries = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;
                // Example: stored ItemValues {2, 4} gives Selected, and null ItemValues gives All.
                zAnalysisSeriesType = zSeries.ItemValues == null ? SeriesSelectionType.All : SeriesSelectionType.Selected;
                // Both editors are rebuilt so their ranges and selections match the refreshed
                // series.
                InitEditZSeriesVM();
                RaisePropertyChanged("ZAnalysisSeriesType");

                var tSeries = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.TSeries;
                tAnalysisSeriesType = tSeries.ItemValues == null ? SeriesSelectionType.All : SeriesSelectionType.Selected;
                InitEditTSeriesVM();
                RaisePropertyChanged("TAnalysisSeriesType");

                RaisePropertyChanged("IsEnableSliceSelection");
                RaisePropertyChanged("IsEnableTimePointSelection");
            }
        }

        /// <summary>
        /// Builds a new editor covering 1..Slices, with skip enabled and total and selection detail
        /// disabled, and applies it. If the protocol stores Z values, the editor is narrowed to the
        /// first and last stored entries and those values are applied. Example: 10 slices with
        /// stored {3, 5, 7} gives FirstValue 3, LastValue 7 and TotalCount 10. Without a
        /// measurement the existing editor is kept.
        /// </summary>
        public void InitEditZSeriesVM()
        {
            if (measurement != null)
            {
                var imagingProtocol = measurement.Protocol.Imaging.Source.ImagingProtocol;

                var lastIndex = int.MinValue;
                lastIndex = imagingProtocol.ZSetting.Slices;

                // A fresh editor replaces the previous one on every call, so no selection carries
                // over from earlier dialogs.
                EditZSeriesVM = CreateEditSeriesSettingViewModel();
                EditZSeriesVM.LastValue = EditZSeriesVM.TotalCount = lastIndex;
                EditZSeriesVM.IsSkipEnabled = true;
                EditZSeriesVM.IsTotalEnabled = false;
                EditZSeriesVM.IsUsingSelectionDetail = false;
                EditZSeriesVM.ApplyFromCode();

                var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
                if (analysisProtocolProvider != null
                    && analysisProtocolProvider.AnalysisProtocol != null
                    && analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues != null)
                {
                    var currZSeries = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;

                    EditZSeriesVM.FirstValue = currZSeries.ItemValues[0];
                    // Takes the first and last stored values as the range ends, which assumes the
                    // stored array is non-empty and ascending.
                    EditZSeriesVM.LastValue = currZSeries.ItemValues[currZSeries.ItemValues.Length - 1];
                    EditZSeriesVM.ApplyFromCode(currZSeries.ItemValues);
                }
            }
        }

        /// <summary>
        /// Like InitEditZSeriesVM, but the upper bound is the number of time points. That is the
        /// selected iteration count, or the last recorded time point while the source measurement
        /// is in Progress. Here total and selection detail are enabled, and the stored values are
        /// clipped to the available range.
        /// </summary>
        public void InitEditTSeriesVM()
        {
            if (measurement != null)
            {
                var imagingProtocol = measurement.Protocol.Imaging.Source.ImagingProtocol;

                var lastIndex = int.MinValue;
                lastIndex = imagingProtocol.TimelapsSetting.SelectedIteration;
                // This status comes from the MeasurementViewModel property, not from
                // MainViewModel.Current, so that property must be set before this runs.
                if (MeasurementViewModel.SourceMeasurementContextViewModel.ProtocolStatus.Status ==
                    EProtocolStatus.Progress)
                {
                    // Enumerable.Range(1, n).Count() equals n. Example: LastTimePoint 4 gives
                    // lastIndex 4, even when 10 iterations are configured. A negative count makes
                    // Range throw.
                    if (measurement.MeasurementContext.LastTimePoint.HasValue)
                        lastIndex = Enumerable.Range(1, measurement.MeasurementContext.LastTimePoint.Value)
                            .Count();
                }

                EditTSeriesVM = CreateEditSeriesSettingViewModel();
                EditTSeriesVM.LastValue = EditTSeriesVM.TotalCount = lastIndex;
                EditTSeriesVM.IsSkipEnabled = true;
                EditTSeriesVM.IsTotalEnabled = true;
                EditTSeriesVM.IsUsingSelectionDetail = true;
                EditTSeriesVM.ApplyFromCode();

                var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
                if (analysisProtocolProvider != null
                    && analysisProtocolProvider.AnalysisProtocol != null
                    && analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues != null)
                {
                    // Keeps only stored time points within 1..lastIndex, in ascending order. For
                    // example, a stored {2, 5, 8} with lastIndex 4 gives {2}. An empty
                    // intersection leaves the editor at its full range.
                    var all = Enumerable.Range(1, lastIndex);
                    var curr = analysisProtocolProvider.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues;
                    // Intersect also drops duplicate stored values.
                    var intersect = all.Intersect(curr).ToList();

                    if (intersect.Count > 0)
                    {
                        EditTSeriesVM.FirstValue = intersect[0];
                        EditTSeriesVM.LastValue = intersect[intersect.Count - 1];
                        EditTSeriesVM.ApplyFromCode(intersect);
                    }
                }
            }
        }

        /// <summary>
        /// Reinitializes the detect list and link settings for the new provider, which is null when
        /// the measurement is cleared. It then runs a full sequence refresh with false, so the Z
        /// target is re-read as well as both series.
        /// </summary>
        private void UpdateMeasurement()
        {
            var imagingProtocolModel = measurement != null ? measurement.Protocol.Imaging.Protocol : null;
            var analysisProtocolProvider = measurement != null ? measurement.Protocol.Analysis : null;
            ObjectDetectListViewModel.Initialize(analysisProtocolProvider, imagingProtocolModel);
            ObjectLinkSettingViewModel.InitializeSetting(analysisProtocolProvider);

            Analysis_UpdateAnalysisSequenceSettingEvent(false);
        }

        /// <summary>
        /// Live timelapse disables on-the-fly analysis. If OnTheFly was active, the master switch
        /// is turned off, which clears all flags, and with CVPP installed the mode is switched to
        /// AutoAnalysis. The master switch stays usable if either analysis path remains. Example:
        /// Live without CVPP makes IsEnableExecuteAnalysis_All false.
        /// </summary>
        public void ChangeTimelapseMode(ETimelapseSelectType mode)
        {
            var isCVPPInstalled = CVPPSettingViewModel != null && CVPPSettingViewModel.IsCVPPInstalled;

            if (mode == ETimelapseSelectType.Live)
            {
                IsEnableOnTheFlyAnalysis = false;
                if (AnalysisMode == AnalysisModeEnum.OnTheFly)
                {
                    ExecuteAnalysis_All = false;
                    if (isCVPPInstalled) 
                    {
                        // The master switch is already off here, so this only records the mode. No
                        // flag is turned on until the user enables analysis again.
                        AnalysisMode = AnalysisModeEnum.AutoAnalysis; 
                    }
                }
            }
            else
            {
                IsEnableOnTheFlyAnalysis = true;
            }

            // On bools the non-short-circuit | gives the same result as ||.
            IsEnableExecuteAnalysis_All = IsEnableOnTheFlyAnalysis | isCVPPInstalled;
        }



        /// <summary>
        /// Re-announces IsIdle, which the command CanExecute checks read.
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsIdle");
        }

        /// <summary>
        /// A newly registered channel updates the detect list's channels and rebuilds the CPf
        /// details against the current source.
        /// </summary>
        private void measurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            ObjectDetectListViewModel.UpdateChannel();
            UpdateProtocolDetailViewModel(CPfAutoAnalysisSettingViewModel.Source);
        }
        
        /// <summary>
        /// The details are initialized from the given post-process, the target of the experiment's
        /// measurement setting, the application's equipment provider, and the inverse of
        /// DoAutoAnalysisWithProcess. It also serves as the UpdatedProtocol handler, whose
        /// signature takes the changed post-process.
        /// </summary>
        private void UpdateProtocolDetailViewModel(CellPathfinderPostProcess changeTarget)
        {
            var protocol = ExperimentViewModel.MeasurementViewModel.SourceMesurementSettingArias.Target;
            var equipment = AppModel.CurrentInstance.EquipmentProvider;
            ProtocolDetailViewModel.Initialize(changeTarget, protocol, equipment, !DoAutoAnalysisWithProcess);
        }

        #region DetailButtonCommand

        /// <summary>
        /// Requires IsIdle. When the main protocol is idle, the timelapse type must also be Normal.
        /// Example: idle with Live timelapse gives false.
        /// </summary>
        private bool DefineAnalysisProtocol_CanExecute()
        {
            var can = IsIdle;
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle)
                can = can && Measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal;

            return can;
        }

        /// <summary>
        /// Clears the columns of the three thumbnail charts and reinitializes the well information.
        /// When idle in HYPER_PARALLEL recording, it also runs the ignored-wells initialization.
        /// </summary>
        private void DefineAnalysisProtocol()
        {
            var measurementSetting = Measurement.Protocol.MeasurementProtocol;
            MainViewModel.Current.ThumbnailChartViewModel1.ClearColumnList();
            MainViewModel.Current.ThumbnailChartViewModel2.ClearColumnList();
            MainViewModel.Current.ThumbnailChartViewModel3.ClearColumnList();

            //from WellTableViewModel
            MainViewModel.Current.WellTableViewModel.InitializeWellInformation();

            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle &&
                MainViewModel.Current.MeasurementViewModel.RecordingMode ==
                ERecordingMode.HYPER_PARALLEL)
            {
                //from WellTableViewModel
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation_IsEnabledToIgnored();
            }
        }

        /// <summary>
        /// Offers three tabs: the user's analysis protocols as a list, application templates as
        /// images, and analysis protocol templates as images. Each tab points at one folder with a
        /// bool flag. On OK the chosen path is loaded through the menu's load-analysis-setting
        /// command. The selector view model is disposed either way.
        /// </summary>
        private void ViewAnalysisProtocolTemplateSelectorCommand_Exec()
        {
            var vm = new AnalysisProtocolTemplateSelectorViewModel();
            vm.Initialize(new List<Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>>()
            {
                new Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>(
                    Resources.AnalysisProtocol_LIST_User,
                    new List<Tuple<string, bool>>()
                    {
                        new Tuple<string, bool>(FolderUtil.GetUserAnalysisProtocol(), false)
                    },
                    AnalysisProtocolTemplateTabItemViewModel.ViewModeType.List),
                new Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>(
                    Resources.AnalysisProtocol_LIST_Application,
                    new List<Tuple<string, bool>>()
                    {
                        new Tuple<string, bool>(FolderUtil.GetSystemTemplateApplicationFolder(true), true)
                    },
                    AnalysisProtocolTemplateTabItemViewModel.ViewModeType.Image),
                new Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>(
                    Resources.AnalysisProtocol_LIST_Template,
                    new List<Tuple<string, bool>>()
                    {
                        new Tuple<string, bool>(FolderUtil.GetSystemTemplateAnalysisProtocolFolder(), true)
                    },
                    AnalysisProtocolTemplateTabItemViewModel.ViewModeType.Image)
            });
            var ownerProtocolDialog =
                new AnalysisProtocolLoaderDialog
                {
                    Owner = Application.Current.MainWindow,
                    DataContext = vm,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                } as AnalysisProtocolLoaderDialog;

            var result = ownerProtocolDialog.ShowDialog();

            if (result.HasValue && result.Value)
            {
                MainViewModel.Current.MenuCommands.LoadAnalysisSettingCommand_Execute(vm.SelectedProtocolPath);
            }

            vm.Dispose();
        }

        #endregion DetailButtonCommand

        #region Save Analysis Setting

        /// <summary>
        /// Suggests a name made of the current timestamp and the measurement protocol's name,
        /// prefilled with its description. On OK it saves the analysis-only protocol as that name
        /// plus ".xml" in the user analysis protocol folder. PreviewOKFunc checks for an existing
        /// file before the dialog may close.
        /// </summary>
        private void SaveAnalysisOnlyProtocolExecute()
        {
            // 保存ファイル名のデフォルトは、日時＋計測プロトコル名
            //   ただし、既に日時が付与されている場合は、それは削除
            var originalFilename = measurement.Protocol.MeasurementProtocol.ProtocolInformation.Name;
            // Anchored at the start, so only a leading eight-digit, underscore, six-digit,
            // underscore prefix is removed. This keeps repeated saves from stacking timestamps,
            // for example "<timestamp>_Cells" becomes "Cells" before the new timestamp is added.
            var r = new System.Text.RegularExpressions.Regex("^[0-9]{8}_[0-9]{6}_");
            originalFilename = r.Replace(originalFilename, "");
            // Uses the same digit layout as the prefix stripped above, so the next save strips it
            // again.
            var initName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + originalFilename;

            var nadvm = new NameAndDescriptionViewModel
            {
                Header = Resources.AnalysisProtocolView_Title_SaveAnalysisProtocol,
                Name = initName,
                Description = measurement.Protocol.MeasurementProtocol.ProtocolInformation.Description,
                PreviewOKFunc = NameAndDescriptionViewModelPreviewOK
            };
            var nameAndDescriptionDialog = new NameAndDescriptionDialog
            {
                Owner = Application.Current.MainWindow,
                DataContext = nadvm,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            } as NameAndDescriptionDialog;
            var ret = nameAndDescriptionDialog.ShowDialog();

            if (ret.HasValue && ret.Value)
            {
                // Path.GetExtension("MeasurementProtocol.xml") returns ".xml", so the file is
                // saved as the entered name plus ".xml".
                var fullPath = Path.Combine(FolderUtil.GetUserAnalysisProtocol(),
                    nameAndDescriptionDialog.ViewModel.Name + Path.GetExtension("MeasurementProtocol.xml"));
                saveMeasurementProtocolCommand.Execute_SaveAnalysisOnly(fullPath,
                    nameAndDescriptionDialog.ViewModel.Description);
            }

            // Cleared after the dialog closes, so the name dialog's view model no longer holds a
            // reference back to this instance.
            nadvm.PreviewOKFunc = null;
        }

        /// <summary>
        /// Builds the same path as the save step. It returns true when no such file exists.
        /// Otherwise it asks an OK/Cancel question titled with the enum name "Exclamation", and
        /// only OK allows the overwrite.
        /// </summary>
        private bool NameAndDescriptionViewModelPreviewOK(NameAndDescriptionViewModel vm)
        {
            var result = true;
            if (File.Exists(
                Path.Combine(FolderUtil.GetUserAnalysisProtocol(),
                    vm.Name + Path.GetExtension("MeasurementProtocol.xml"))))
            {
                result = MessageBox.Show(vm.Owner, vm.Name + Resources.MSG_AnalysisProtocolView_AlreadyExists,
                             MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OKCancel,
                             MessageBoxImage.Exclamation) ==
                         MessageBoxResult.OK;
            }

            return result;
        }

        #endregion Save Analysis Setting

        #region CVPP

        /// <summary>
        /// Picking a CVPP protocol is allowed only while idle.
        /// </summary>
        private bool SelectAutoAnalysisProtocol_CanExecute()
        {
            return IsIdle;
        }

        /// <summary>
        /// Does nothing when no CVPP settings view model is available.
        /// </summary>
        private void SelectAutoAnalysisProtocol()
        {
            if (CVPPSettingViewModel == null)
                return;
            CVPPSettingViewModel.ShowSelectProtocolWindow();
        }

        #endregion CVPP

        #region SeriesSetting

        /// <summary>
        /// Always true, whatever the parameter is.
        /// </summary>
        private bool ViewEditSeries_CanExecute(string para)
        {
            return true;
        }

        #endregion SeriesSetting

        #region

        /// <summary>
        /// Passes a null parameter to the menu's check.
        /// </summary>
        private bool ViewAnalysisProtocolTemplateSelectorCommand_CanExecute()
        {
            return MainViewModel.Current.MenuCommands.LoadAnalysisSettingCommand_CanExecute(null);
        }

        private bool ViewEditDetectList_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Initializes an editor from the measurement protocol and shows it modally. On OK the
        /// edited detection list replaces the analysis provider's list and the analysis status is
        /// reset. The editor is disposed either way.
        /// </summary>
        private void ViewEditDetectList_Exec()
        {
            var vm = new EditObjectDetectListViewModel();
            vm.Initialize(measurement.Protocol);

            var dialog =
                new EditObjectDetectListDialog
                    { Owner = Application.Current.MainWindow, DataContext = vm, WindowStartupLocation = WindowStartupLocation.CenterOwner} as EditObjectDetectListDialog;

            var result = dialog.ShowDialog();

            if (result.HasValue && result.Value)
            {
                measurement.Protocol.Analysis.UpdateObjectDetectSettingList(vm.GetObjectDetectSettingList(true));
                MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
            }

            vm.Dispose();
        }

        private bool ViewEditLink_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Initializes a link editor from the analysis provider and shows it modally. On OK the
        /// provider's link setting is replaced and the analysis status is reset. The editor is
        /// disposed whether or not the dialog was accepted.
        /// </summary>
        private void ViewEditLink_Exec()
        {
            var vm = new EditObjectLinkSettingViewModel();
            vm.InitializeSetting(measurement.Protocol.Analysis);
            var dialog =
                new EditObjectLinkSettingDialog
                    { Owner = Application.Current.MainWindow, DataContext = vm,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner} as EditObjectLinkSettingDialog;

            var result = dialog.ShowDialog();

            if (result.HasValue && result.Value)
            {
                measurement.Protocol.Analysis.UpdateObjectLinkSetting(vm.GetObjectLinkSetting());
                MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
            }

            vm.Dispose();
        }

        /// <summary>
        /// Every condition must hold. Example: idle with the with-process flag on and a protocol
        /// loaded, but in HYPER_PARALLEL recording with a viewer mode other than Preview, gives
        /// false.
        /// </summary>
        private bool EditCPfProtocol_CanExecute()
        {
            var viewerMode = MainViewModel.Current.ViewerViewModel.ViewerMode;
            var measurementViewModel = ExperimentViewModel.MeasurementViewModel;
            var editableMode = viewerMode == ViewerMode.Preview &&
                (measurementViewModel.RecordingMode == ERecordingMode.HYPER_PARALLEL ||
                measurementViewModel.RecordingMode == ERecordingMode.HYPER_PARALLEL_CNTD);
            var can = IsIdle && DoAutoAnalysisWithProcess
                             && ProtocolDetailViewModel.HasAnalysisProtorol
                             && editableMode;
            return can;
        }

        /// <summary>
        /// The action builds the experiment path from the experiment folder and the current
        /// measurement's recording folder name, then calls RunCellPathfinderWindowMode with the CPf
        /// source. It runs through RunActionWithDialogMessage, which is given the editing message
        /// to display.
        /// </summary>
        private void EditCPfProtocol_Exec()
        {
            Action action = () =>
            {
                var item = ExperimentViewModel.Source.CurrentMeasurement.RecordingItems;
                var experimentPath = Path.Combine(ExperimentViewModel.ExperimentFolderPath,
                    item.FolderName);
                AppModel.CurrentInstance.PostprocessProvider.
                    RunCellPathfinderWindowMode(experimentPath, null, true,
                        CPfAutoAnalysisSettingViewModel.Source, true);
            };
            MainViewModel.Current.RunActionWithDialogMessage(action,
                Resources.MSG_AnalysisProtocolView_EditingAnalysisProtocol, true);

            // Runs after RunActionWithDialogMessage returns, so the selector's protocol list is
            // reloaded once the edit action has been handed off.
            ProtocolSelectorViewModel.UpdateProtocolList();
        }

        #endregion
    }
}
