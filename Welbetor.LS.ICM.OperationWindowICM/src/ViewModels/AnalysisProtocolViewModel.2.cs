/*
 * Binds the analysis part of a measurement protocol to the WPF screen and writes the user's
 * choices back into the model. Assigning Measurement moves four event subscriptions onto the new
 * protocol's Analysis object and rebuilds the child view models from it. When the model raises
 * those events, the handlers reload the backing fields and raise change notifications without
 * writing back. A master switch (ExecuteAnalysis_All) and AnalysisMode together decide whether
 * on-the-fly analysis (the protocol's DoAnalyze flag) or program-driven analysis (the CVPP view
 * model's ToAnalysis flag) is on. Z and T series editing goes through EditSeriesSettingViewModel
 * instances rebuilt from the protocol. Dialog commands write to the model only on OK, and most of
 * them then run the main ResetAnalysisStatusCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using System.IO;
using Welbetor.LS.ICM.OperationWindowICM.Config;
using Welbetor.LS.ICM.Model.Collections;
using Welbetor.LS.ICM.Model.Config;
using Welbetor.LS.ICM.Plugins;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels.Config;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.ViewModel.ViewModelBase;
using Welbetor.LS.ICM.Model.Collections.Data;
using System.Windows.Input;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.Controls.Model.Collections.Data;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.ViewModel;
using InfragisticsView;
using Welbetor.LS.ICM.ViewModel.NaviFileBrowser;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util.Helper;
using System.Diagnostics.CodeAnalysis;
using Welbetor.LS.ICM.Models.Data.Schema;
using System.ComponentModel.DataAnnotations;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Most setters push the user's change into Measurement.Protocol.Analysis. The model's update
    /// events flow back through the Analysis_* handlers, which assign backing fields directly so a
    /// reload does not trigger another write.
    /// </summary>
    public class AnalysisProtocolViewModel : ViewModelBase
    {
        // 表示に関する処理

        /// <summary>解析実行モード</summary>
        public enum AnalysisModeEnum
        {
            /// <summary>
            /// With the master switch on, UpdateAnalysisMode turns this value into ExecuteAnalysis
            /// = true and DoAutoAnalysis = false.
            /// </summary>
            OnTheFly = 0, // オンザフライ
            /// <summary>
            /// With the master switch on, UpdateAnalysisMode turns this value into DoAutoAnalysis =
            /// true and ExecuteAnalysis = false.
            /// </summary>
            AutoAnalysis = 1, // 自動解析

        }

        /// <summary>On The Flyを実行するかどうか</summary>
        private bool isEnableOnTheFlyAnalysis = true; // 初期値はインタフェース上有効

        /// <summary>Execute All Analysisが選択可能かどうか</summary>
        private bool isEnableExecuteAnalysis_All = true; // 初期値はインタフェース上有効

        /// <summary>オンザフライ解析を実行するかどうかのフラグ</summary>
        private bool executeAnalysis_All;

        /// <summary>解析実行モード</summary>
        private AnalysisModeEnum analysisMode;

        /// <summary>オブジェクト検出情報（ObjectDetectListView下バインド対象）</summary>
        private ObjectDetectListViewModel objectDetectListViewModel = new ObjectDetectListViewModel();

        /// <summary>オブジェクトリンク情報（ObjectLinkSettingView下バインド対象）</summary>
        private ObjectLinkSettingViewModel objectLinkSettingViewModel = new ObjectLinkSettingViewModel();

        /// <summary>インスタンスを生成します</summary>
        public AnalysisProtocolViewModel()
        {
        }
        /// <summary>Experiment情報ビューモデル</summary>
        private ExperimentViewModel experimentViewModel;
        /// <summary>Experiment情報ビューモデル</summary>
        public ExperimentViewModel ExperimentViewModel
        {
            get { return this.experimentViewModel; }
            set
            {
                // Only stores the reference and notifies. No events are hooked here, unlike the
                // Measurement and MeasurementViewModel setters.
                this.experimentViewModel = value;
                this.RaisePropertyChanged("ExperimentViewModel");
            }
        }

        /// <summary>測定情報</summary>
        private Measurement measurement;
        /// <summary>測定情報</summary>
        public Measurement Measurement
        {
            get { return this.measurement; }
            set
            {
                // Detach from the previous protocol's Analysis first. Otherwise the old model
                // would keep calling the handlers below, and they would then read the new
                // measurement.
                if (this.measurement != null)
                {
                    this.measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent -= Analysis_UpdateObjectDetectSettingListEvent;
                    this.measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent -= Analysis_UpdateObjectLinkSettingEvent;
                    this.measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent -= Analysis_UpdateExcuteAnalysisFlagEvent;
                    this.measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent -= Analysis_UpdateAnalysisSequenceSettingEvent;
                }
                this.measurement = value;
                // Runs between unsubscribe and subscribe. It re-initialises the detect and link
                // view models and the series state from the new value, or with null arguments when
                // the value is null.
                this.UpdateMeasurement();
                // Handlers are attached only for a non-null measurement. So when the model raises
                // these events, this.measurement is set, which
                // Analysis_UpdateObjectLinkSettingEvent relies on.
                if (this.measurement != null)
                {
                    this.measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent += Analysis_UpdateObjectDetectSettingListEvent;
                    this.measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent += Analysis_UpdateObjectLinkSettingEvent;
                    this.measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent += Analysis_UpdateExcuteAnalysisFlagEvent;
                    this.measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent += Analysis_UpdateAnalysisSequenceSettingEvent;
                }
                // These properties are computed from the measurement, or from the Continuous
                // status plus the measurement, so bindings must re-read all of them after a swap.
                this.RaisePropertyChanged(() => this.Measurement);
                this.RaisePropertyChanged(() => this.ExecuteAnalysis);
                this.RaisePropertyChanged(() => this.ViewExecuteAnalysis);
                this.RaisePropertyChanged(() => this.ViewAnalysisFolderSuffix);
                this.RaisePropertyChanged(() => this.IsEnableSlice);
                this.RaisePropertyChanged(() => this.IsEnableMIP);
                this.RaisePropertyChanged(() => this.IsEnableSum);
                this.RaisePropertyChanged(() => this.IsEnableSliceSelection);
                this.RaisePropertyChanged(() => this.IsEnableTimePointSelection);
            }
        }

        /// <summary>オンザフライ解析を実行するかどうかのフラグ</summary>
        public bool ExecuteAnalysis_All
        {
            get
            {
                return this.executeAnalysis_All;
            }
            set
            {
                // The field must be stored before UpdateAnalysisMode, because that method reads
                // ExecuteAnalysis_All to choose between enabling one analysis kind or clearing
                // both.
                this.executeAnalysis_All = value;
                // This write-through changes the model: ExecuteAnalysis and DoAutoAnalysis are
                // both assigned, and the ExecuteAnalysis setter resets the analysis status.
                this.UpdateAnalysisMode();
                this.RaisePropertyChanged("ExecuteAnalysis_All");
            }
        }

        /// <summary>オンザフライ解析を実行が可能かどうか</summary>
        public bool IsEnableExecuteAnalysis_All
        {
            get { return this.isEnableExecuteAnalysis_All; }
            set
            {
                // Plain UI enable flag. ChangeTimelapseMode sets it to true when either on-the-fly
                // analysis is allowed or CVPP is installed.
                isEnableExecuteAnalysis_All = value;
                this.RaisePropertyChanged(() => this.IsEnableExecuteAnalysis_All);
            }
        }

        /// <summary>解析実行モード</summary>
        public AnalysisModeEnum AnalysisMode
        {
            get { return this.analysisMode; }
            set
            {
                // Store first, so that UpdateAnalysisMode maps the new mode onto ExecuteAnalysis
                // and DoAutoAnalysis. With the master switch off, both stay false whatever the
                // mode.
                this.analysisMode = value;
                this.UpdateAnalysisMode();
                this.RaisePropertyChanged(() => this.AnalysisMode);
            }
        }

        /// <summary>オンザフライ解析を実行するかどうかのフラグ</summary>
        public bool ExecuteAnalysis
        {
            get
            {
                // With no measurement or no AnalysisProtocol, on-the-fly analysis reads as off.
                if (measurement == null || measurement.Protocol.Analysis.AnalysisProtocol == null)
                {
                    return false;
                }
                return measurement.Protocol.Analysis.AnalysisProtocol.DoAnalyze;
            }
            set
            {
                // Without a protocol the value is discarded. The notification below still fires,
                // so the binding re-reads false.
                if (measurement != null && measurement.Protocol.Analysis.AnalysisProtocol != null)
                {
                    // The model is updated through its own method rather than by setting
                    // DoAnalyze, so the UpdateExcuteAnalysisFlagEvent path can run on the model
                    // side.
                    measurement.Protocol.Analysis.UpdateExcuteAnalysis(value);

                    // Any change to the on-the-fly flag resets the analysis status through the
                    // main command, with argument true.
                    MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
                }
                // The notification is raised in both branches.
                this.RaisePropertyChanged(() => this.ExecuteAnalysis);
            }
        }

        /// <summary>On The Flyを実行するかどうか</summary>
        public bool IsEnableOnTheFlyAnalysis
        {
            get { return this.isEnableOnTheFlyAnalysis; }
            set
            {
                // Cleared by ChangeTimelapseMode for continuous time-lapse measurements and set
                // again for any other mode.
                isEnableOnTheFlyAnalysis = value;
                this.RaisePropertyChanged(() => this.IsEnableOnTheFlyAnalysis);
            }
        }


        /// <summary>解析実行モードを表示を判定</summary>
        public bool ViewExecuteAnalysis
        {
            get
            {
                // True only while the main measurement view model's protocol status is Continuous.
                // ViewAnalysisFolderSuffix below is its exact complement, so exactly one of the
                // two is shown.
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Continuous;
            }
        }

        /// <summary>解析フォルダ接尾語を表示を判定</summary>
        public bool ViewAnalysisFolderSuffix
        {
            get
            {
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus != EProtocolStatus.Continuous;
            }
        }

        /// <summary>オブジェクト検出情報（ObjectDetectListView下バインド対象）</summary>
        public ObjectDetectListViewModel ObjectDetectListViewModel
        {
            get { return this.objectDetectListViewModel; }
            set
            {
                // Replacing this instance does not carry over any state. The Analysis_* handlers
                // and UpdateMeasurement call into whichever instance is current.
                objectDetectListViewModel = value;
                this.RaisePropertyChanged(() => this.ObjectDetectListViewModel);
            }
        }

        /// <summary>オブジェクトリンク情報（ObjectLinkSettingView下バインド対象）</summary>
        public ObjectLinkSettingViewModel ObjectLinkSettingViewModel
        {
            get { return this.objectLinkSettingViewModel; }
            set
            {
                objectLinkSettingViewModel = value;
                this.RaisePropertyChanged(() => this.ObjectLinkSettingViewModel);
            }
        }

        /// <summary>計測条件情報</summary>
        private MeasurementViewModel measurementViewModel;
        /// <summary>計測条件情報</summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                if (this.measurementViewModel != null)
                {
                    // Removal with a new delegate works because delegates compare equal when their
                    // target and method match. This detaches from the old MeasurementViewModel
                    // before the reference changes.
                    this.measurementViewModel.MeasurementStatusChanged -= new EventHandler(this.measurementViewModel_MeasurementStatusChanged);
                    this.measurementViewModel.ChannelRegisted -= new EventHandler(this.measurementViewModel_ChannelRegisted);
                }
                this.measurementViewModel = value;
                if (this.measurementViewModel != null)
                {
                    // Status changes only re-raise IsIdle. A channel registration makes the detect
                    // list refresh its channels.
                    this.measurementViewModel.MeasurementStatusChanged += new EventHandler(this.measurementViewModel_MeasurementStatusChanged);
                    this.measurementViewModel.ChannelRegisted += new EventHandler(this.measurementViewModel_ChannelRegisted);
                }
                // IsIdle depends on which MeasurementViewModel is referenced, so it is re-raised
                // after every swap.
                this.RaisePropertyChanged(() => this.IsIdle);
            }
        }

        /// <summary>計測条件情報はアイドル状態か？</summary>
        public bool IsIdle
        {
            // Reports not idle when no MeasurementViewModel is set, which disables the idle-gated
            // commands.
            get { return this.measurementViewModel != null && this.measurementViewModel.IsIdle; }
        }

        /// <summary>Z解析条件を編集可能か</summary>
        private bool isSelectionZAnalysisType;
        /// <summary>Z解析条件を編集可能か</summary>
        public bool IsSelectionZAnalysisType
        {
            get { return this.isSelectionZAnalysisType; }
            set
            {
                // Set by Analysis_UpdateAnalysisSequenceSettingEvent to true exactly when a
                // measurement exists.
                this.isSelectionZAnalysisType = value;
                this.RaisePropertyChanged(() => this.IsSelectionZAnalysisType);
            }
        }

        /// <summary>Z解析条件</summary>
        private ZTargetType zAnalysisType;
        /// <summary>Z解析条件</summary>
        public ZTargetType ZAnalysisType
        {
            get { return this.zAnalysisType; }
            set
            {
                this.zAnalysisType = value;
                // A null measurement only stores the field and notifies.
                var analysis = this.Measurement != null ? this.Measurement.Protocol.Analysis : null;
                if (analysis != null)
                {
                    // Expects AnalysisProtocol to be present whenever Analysis is, because it is
                    // read without a check here.
                    var serring = analysis.AnalysisProtocol.AnalysisSequenceSetting;
                    // Rewrites the sequence setting with the new Z target and the current Z and T
                    // series strings unchanged. The final argument is false here, while the series
                    // setters and dialog pass true.
                    analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, this.zAnalysisType, serring.ZSeries.Items, serring.TSeries.Items, false);
                }
                this.RaisePropertyChanged(() => this.ZAnalysisType);
            }
        }
        /// <summary>SliceでのExecuteAnalysisが表示されているかどうか</summary>
        public bool IsEnableSlice
        {
            get
            {
                // OutputImageInfo is treated as unknown (null) when there is no measurement.
                var saveImageFileInfo = this.Measurement != null ? this.Measurement.MeasurementContext.OutputImageInfo : null;
                // Always true in Continuous status. Otherwise true when no output info exists yet,
                // or when it reports a slice image. For example, in non-continuous status with
                // ExistsSlice false, the slice option is disabled.
                return (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Continuous) || (saveImageFileInfo == null || saveImageFileInfo.ExistsSlice);
            }
        }
        /// <summary>MIPでのExecuteAnalysisが表示されているかどうか</summary>
        public bool IsEnableMIP
        {
            get
            {
                // A missing measurement counts as 0 slices, which fails the slices > 1 test below.
                var slice = this.Measurement != null ? this.Measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices : 0;
                var saveImageFileInfo = this.Measurement != null ? this.Measurement.MeasurementContext.OutputImageInfo : null;
                // Outside Continuous status, MIP needs at least two Z slices and, when output info
                // exists, a stored MIP image. For example, Slices = 1 gives false even if
                // ExistsMIP is true.
                return (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Continuous) || (slice > 1 && (saveImageFileInfo == null || saveImageFileInfo.ExistsMIP));
            }
        }
        /// <summary>SUMでのExecuteAnalysisが表示されているかどうか</summary>
        public bool IsEnableSum
        {
            get
            {
                var slice = this.Measurement != null ? this.Measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices : 0;
                var saveImageFileInfo = this.Measurement != null ? this.Measurement.MeasurementContext.OutputImageInfo : null;
                // Same rule as IsEnableMIP, but checks the stored SUM image instead.
                return (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Continuous) || (slice > 1 && (saveImageFileInfo == null || saveImageFileInfo.ExistsSUM));
            }
        }

        /// <summary>ZSeriesの解析を行うのかどうか</summary>
        private SeriesSelectionType zAnalysisSeriesType;
        /// <summary>ZSeriesの解析を行うのかどうか</summary>
        public SeriesSelectionType ZAnalysisSeriesType
        {
            get { return this.zAnalysisSeriesType; }
            set
            {
                // Compare before assigning, so the analysis status is reset only when the
                // selection type actually changes. Assigning the same value still rewrites the
                // model but skips the reset.
                var flag_IfAnalysedExecution = zAnalysisSeriesType != value;

                this.zAnalysisSeriesType = value;
                var analysis = this.Measurement != null ? this.Measurement.Protocol.Analysis : null;
                if (analysis != null)
                {
                    var serring = analysis.AnalysisProtocol.AnalysisSequenceSetting;
                    // Default to the stored Z series string. It is replaced in both handled cases
                    // below.
                    var stringValue = serring.ZSeries.Items;
                    switch (this.zAnalysisSeriesType)
                    {
                        case SeriesSelectionType.All:
                            {
                                // An empty series string stands for all slices.
                                // Analysis_UpdateAnalysisSequenceSettingEvent reads a null
                                // ItemValues back as All.
                                stringValue = string.Empty;
                                analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, serring.ZTarget, stringValue, serring.TSeries.Items, true);
                            }
                            break;
                        case SeriesSelectionType.Selected:
                            {
                                // Rebuild the Z editor from the protocol first, so that
                                // SelectedData reflects the saved selection. With nothing saved,
                                // that is the full range 1..Slices.
                                this.InitEditZSeriesVM();
                                // The selection is serialised with SeriesSetting.ConvertToSting,
                                // and only the Z series argument changes. Target, field analysis
                                // and T series are passed through as stored.
                                stringValue = SeriesSetting.ConvertToSting(this.EditZSeriesVM.SelectedData);
                                analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, serring.ZTarget, stringValue, serring.TSeries.Items, true);
                            }
                            break;
                    }
                    // Sits inside the analysis check, so with no measurement there is neither a
                    // model write nor a reset.
                    if (flag_IfAnalysedExecution)
                    {
                        MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
                    }
                }
                this.RaisePropertyChanged(() => this.ZAnalysisSeriesType);
            }
        }
        public bool IsEnableSliceSelection
        {
            get
            {
                // Slice selection is offered only with more than one slice and when slice analysis
                // itself is available. For example, Slices = 3 in non-continuous status with
                // ExistsSlice false gives false.
                return (this.Measurement != null ? this.Measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices : 0) > 1 && this.IsEnableSlice;
            }
        }

        /// <summary>T解析条件を編集可能か</summary>
        private bool isSelectionTAnalysisType;
        /// <summary>T解析条件を編集可能か</summary>
        public bool IsSelectionTAnalysisType
        {
            get { return this.isSelectionTAnalysisType; }
            set
            {
                // Set together with IsSelectionZAnalysisType in
                // Analysis_UpdateAnalysisSequenceSettingEvent.
                this.isSelectionTAnalysisType = value;
                this.RaisePropertyChanged(() => this.IsSelectionTAnalysisType);
            }
        }

        /// <summary>TSeriesの解析を行うのかどうか</summary>
        private SeriesSelectionType tAnalysisSeriesType;
        /// <summary>TSeriesの解析を行うのかどうか</summary>
        public SeriesSelectionType TAnalysisSeriesType
        {
            get { return this.tAnalysisSeriesType; }
            set
            {
                // Unlike the Z setter, this one has no change check and never runs
                // ResetAnalysisStatusCommand.
                this.tAnalysisSeriesType = value;
                var analysis = this.Measurement != null ? this.Measurement.Protocol.Analysis : null;
                if (analysis != null)
                {
                    var serring = analysis.AnalysisProtocol.AnalysisSequenceSetting;
                    var stringValue = serring.TSeries.Items;
                    switch (this.TAnalysisSeriesType)
                    {
                        case SeriesSelectionType.All:
                            {
                                stringValue = string.Empty;
                                // Empty string selects all time points. The Z target and Z series
                                // are preserved from the stored setting.
                                analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, serring.ZTarget, serring.ZSeries.Items, stringValue, true);
                            }
                            break;
                        case SeriesSelectionType.Selected:
                            {
                                // The T editor is rebuilt first. Its range follows the iteration
                                // count, or the last acquired time point once the source status is
                                // Measured.
                                this.InitEditTSeriesVM();
                                // Only the T series argument changes. Serialisation uses the same
                                // helper as the Z path.
                                stringValue = SeriesSetting.ConvertToSting(this.EditTSeriesVM.SelectedData);
                                analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, serring.ZTarget, serring.ZSeries.Items, stringValue, true);
                            }
                            break;
                    }
                }

                this.RaisePropertyChanged(() => this.TAnalysisSeriesType);
            }
        }
        public bool IsEnableTimePointSelection
        {
            get
            {
                // Time-point selection needs more than one selected iteration. A missing
                // measurement counts as 0.
                return (this.Measurement != null ? this.Measurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.SelectedIteration : 0) > 1;
            }
        }

        /// <summary>ポストプロセス一覧選択情報</summary>
        PostprocessListViewModel postprocessListViewModel;
        /// <summary>ポストプロセス一覧選択情報</summary>
        public PostprocessListViewModel PostprocessListViewModel
        {
            get { return postprocessListViewModel; }
            set
            {
                // The Initialized handler is moved from the old list's CVPPSettingViewModel to the
                // new one's. The CVPP view model's initialisation is what triggers
                // InitAnalysisMode.
                if (this.postprocessListViewModel != null && this.postprocessListViewModel.CVPPSettingViewModel != null)
                {
                    this.postprocessListViewModel.CVPPSettingViewModel.Initialized -= this.CVPPSettingViewModel_Initialized;
                }
                this.postprocessListViewModel = value;
                if (this.postprocessListViewModel != null && this.postprocessListViewModel.CVPPSettingViewModel != null)
                {
                    this.postprocessListViewModel.CVPPSettingViewModel.Initialized += this.CVPPSettingViewModel_Initialized;
                }
                // Only the derived CVPPSettingViewModel is announced. DoAutoAnalysis, which reads
                // through it, is not re-raised here.
                this.RaisePropertyChanged(() => this.CVPPSettingViewModel);
            }
        }

        /// <summary>ブログラム指定解析実行時情報</summary>
        public CVPPSettingViewModel CVPPSettingViewModel
        {
            get
            {
                // Yields null until a postprocess list is assigned. Callers such as DoAutoAnalysis
                // and ChangeTimelapseMode treat null as "no CVPP".
                if (postprocessListViewModel == null)
                {
                    return null;
                }
                return this.postprocessListViewModel.CVPPSettingViewModel;
            }
        }

        /// <summary>ブログラム指定解析を実行するかどうか</summary>
        public bool DoAutoAnalysis
        {
            get
            {
                // With no CVPP view model, program-driven analysis reads as off.
                if (this.CVPPSettingViewModel == null)
                {
                    return false;
                }
                return this.CVPPSettingViewModel.ToAnalysis;
            }
            set
            {
                // Without a CVPP view model the value is dropped, but the notification still fires
                // so the UI falls back to false.
                if (this.CVPPSettingViewModel != null)
                {
                    this.CVPPSettingViewModel.UpdateToAnalysis(value);
                }
                this.RaisePropertyChanged(() => this.DoAutoAnalysis);
            }
        }

        /// <summary>解析モードの初期化</summary>
        private void InitAnalysisMode()
        {
            // Writes the backing fields directly so that no setter runs UpdateAnalysisMode. That
            // keeps the model's flags from being rewritten during initialisation.
            this.executeAnalysis_All = this.ExecuteAnalysis || this.DoAutoAnalysis;
            // Derives the mode from the model flags. ExecuteAnalysis true with DoAutoAnalysis
            // false gives All on and OnTheFly. Both true gives AutoAnalysis. Both false gives All
            // off and OnTheFly.
            this.analysisMode = (ExecuteAnalysis_All && DoAutoAnalysis) ? AnalysisModeEnum.AutoAnalysis : AnalysisModeEnum.OnTheFly;

            // In Continuous status the time-lapse type comes from the measurement, which must then
            // be set. Any other status is treated as a normal measurement.
            var mode = MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Continuous ? this.Measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType : ETimelapseSelectType.NormalMeasurement;
            // May write through the public setters, for example turning the master switch off for
            // a continuous measurement, which does update the model.
            this.ChangeTimelapseMode(mode);

            // Called directly to announce the four mode-related properties after their fields
            // changed silently.
            Analysis_UpdateExcuteAnalysisFlagEvent();

        }

        /// <summary>解析モードの更新</summary>
        private void UpdateAnalysisMode()
        {
            // Master switch on: exactly one of the two analysis kinds is enabled, chosen by
            // analysisMode. Master switch off: both are cleared.
            if (this.ExecuteAnalysis_All == true)
            {
                // Each assignment here goes through a setter that updates the model. The
                // ExecuteAnalysis assignment also resets the analysis status, even if the value
                // did not change.
                this.ExecuteAnalysis = this.analysisMode == AnalysisModeEnum.OnTheFly;
                this.DoAutoAnalysis = this.analysisMode == AnalysisModeEnum.AutoAnalysis;
            }
            else
            {
                this.ExecuteAnalysis = false;
                this.DoAutoAnalysis = false;
            }
        }

        /// <summary>
        /// Runs when the CVPP settings view model finishes initialising, since DoAutoAnalysis and
        /// IsCVPPInstalled only become meaningful then.
        /// </summary>
        private void CVPPSettingViewModel_Initialized()
        {
            this.InitAnalysisMode();
        }

        private void Analysis_UpdateExcuteAnalysisFlagEvent()
        {
            // Only notifies; the four getters recompute or return fields, so nothing is written
            // back to the model.
            this.RaisePropertyChanged(() => this.ExecuteAnalysis_All);
            this.RaisePropertyChanged(() => this.ExecuteAnalysis);
            this.RaisePropertyChanged(() => this.DoAutoAnalysis);
            this.RaisePropertyChanged(() => this.AnalysisMode);
        }

        private void Analysis_UpdateObjectDetectSettingListEvent()
        {
            // Either argument is null when no measurement is set. Initialize receives them as they
            // are.
            var protocol = this.measurement != null ? this.measurement.Protocol.Imaging.Protocol : null;
            var analysis = this.measurement != null ? this.measurement.Protocol.Analysis : null;
            // The detect list is rebuilt first, then link settings refresh their references to
            // detect settings, so the links see the new list.
            this.ObjectDetectListViewModel.Initialize(analysis, protocol);
            this.ObjectLinkSettingViewModel.UpdateRefObjectDetectSetting();
        }

        private void Analysis_UpdateObjectLinkSettingEvent()
        {
            // Order mirrors the detect handler: link flags on detect entries are refreshed, then
            // the link view model is rebuilt from the analysis.
            this.ObjectDetectListViewModel.UpdateIsLinkData();
            this.ObjectLinkSettingViewModel.InitializeSetting(measurement.Protocol.Analysis);
        }

        private void Analysis_UpdateAnalysisSequenceSettingEvent(bool isChangedOnlySeries)
        {
            var analysis = this.Measurement != null ? this.Measurement.Protocol.Analysis : null;
            // Both series controls become editable exactly when a measurement is present, even if
            // its Analysis is null.
            this.IsSelectionZAnalysisType = this.Measurement != null;
            this.IsSelectionTAnalysisType = this.Measurement != null;
            if (analysis != null)
            {
                // When only the series changed, the Z target shown is left as is. A full reload,
                // as from UpdateMeasurement, also reloads ZTarget.
                if (isChangedOnlySeries == false)
                {
                    this.zAnalysisType = analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
                    this.RaisePropertyChanged(() => this.ZAnalysisType);
                }
                var serring = analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;
                // Null ItemValues means all slices; anything else means a stored subset. The field
                // is set directly so the setter does not write back to the model or reset the
                // status.
                this.zAnalysisSeriesType = serring.ItemValues == null ? SeriesSelectionType.All : SeriesSelectionType.Selected;
                // Rebuilds the Z editor from the new stored values so its range and selection
                // match before the notification is raised.
                this.InitEditZSeriesVM();
                this.RaisePropertyChanged(() => this.ZAnalysisSeriesType);

                serring = analysis.AnalysisProtocol.AnalysisSequenceSetting.TSeries;
                // Same rule for time points: null ItemValues gives All, otherwise Selected.
                this.tAnalysisSeriesType = serring.ItemValues == null ? SeriesSelectionType.All : SeriesSelectionType.Selected;
                this.InitEditTSeriesVM();
                this.RaisePropertyChanged(() => this.TAnalysisSeriesType);

                // Slice and time-point counts may differ in the new protocol, so both availability
                // flags are re-announced.
                this.RaisePropertyChanged(() => this.IsEnableSliceSelection);
                this.RaisePropertyChanged(() => this.IsEnableTimePointSelection);
            }
        }


        #region 編集用データ関係

        /// <summary>
        /// Starts from the factory default (FirstValue 1). InitEditZSeriesVM replaces it with a
        /// fresh instance sized from the protocol.
        /// </summary>
        private EditSeriesSettingViewModel editZSeriesVM = CreateEditSeriesSettingViewModel();
        private EditSeriesSettingViewModel EditZSeriesVM
        {
            get { return this.editZSeriesVM; }
            set { this.editZSeriesVM = value; }
        }
        public int EditZSeriesTotalCount
        {
            get
            {
                // Reads the current instance, which each InitEditZSeriesVM call replaces. The
                // count follows the latest rebuild.
                return this.EditZSeriesVM.TotalCount;
            }
        }

        private EditSeriesSettingViewModel editTSeriesVM = CreateEditSeriesSettingViewModel();
        private EditSeriesSettingViewModel EditTSeriesVM
        {
            get { return this.editTSeriesVM; }
            set { this.editTSeriesVM = value; }
        }
        public int EditTSeriesTotalCount
        {
            get
            {
                // Same as the Z count, but for the T editor. After a Measured rebuild it can be
                // the acquired time-point count rather than the planned iteration count.
                return EditTSeriesVM.TotalCount;
            }
        }


        /// <summary>
        /// Every editor starts with FirstValue 1, so series ranges are 1-based.
        /// </summary>
        private static EditSeriesSettingViewModel CreateEditSeriesSettingViewModel() { return new EditSeriesSettingViewModel() { FirstValue = 1 }; }

        public void InitEditZSeriesVM()
        {
            if (this.measurement != null)
            {
                // Sizes the range from Imaging.Source.ImagingProtocol, the source imaging
                // protocol, rather than from Protocol.MeasurementProtocol used by IsEnableMIP.
                ImagingProtocol imgpro = this.measurement.Protocol.Imaging.Source.ImagingProtocol;
                var max = int.MinValue;
                max = imgpro.ZSetting.Slices;
                // A new instance every time, so earlier unsaved edits are discarded. With Slices =
                // 10 the range is 1..10 and TotalCount is 10.
                this.EditZSeriesVM = CreateEditSeriesSettingViewModel();
                this.EditZSeriesVM.LastValue = this.EditZSeriesVM.TotalCount = max;
                // For Z, skipping is allowed but the total cannot be edited and selection detail
                // is off. The T editor enables both.
                this.EditZSeriesVM.IsSkipEnabled = true;
                this.EditZSeriesVM.IsTotalEnabled = false;
                this.EditZSeriesVM.IsUsingSelectionDetail = false;
                // Applies the default full range first. A stored selection below then overrides
                // it.
                this.EditZSeriesVM.ApplyFromCode();
                var analysis = this.measurement != null ? this.measurement.Protocol.Analysis : null;
                if (analysis != null && analysis.AnalysisProtocol != null)
                {
                    // A stored subset fixes the bounds from its first and last array entries. For
                    // example, saved values {2, 5, 8} give FirstValue 2 and LastValue 8, and the
                    // exact set is then applied.
                    if (analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues != null)
                    {
                        var saveSeries = analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;
                        this.EditZSeriesVM.FirstValue = saveSeries.ItemValues[0];
                        this.EditZSeriesVM.LastValue = saveSeries.ItemValues[saveSeries.ItemValues.Length - 1];
                        this.EditZSeriesVM.ApplyFromCode(saveSeries.ItemValues);
                    }
                }
            }
        }

        public void InitEditTSeriesVM()
        {
            if (this.measurement != null)
            {
                ImagingProtocol imgpro = this.measurement.Protocol.Imaging.Source.ImagingProtocol;
                var max = int.MinValue;
                // Default upper bound is the planned number of time-lapse iterations.
                max = imgpro.TimelapsSetting.SelectedIteration;
                // Requires MeasurementViewModel and its source context to be set. Once the source
                // status is Measured, the bound may shrink to what was actually acquired.
                if (this.MeasurementViewModel.SourceMeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Measured)
                {
                    // The count of Range(1, n) equals n, so LastTimePoint = 7 gives max = 7.
                    // Enumerable.Range throws ArgumentOutOfRangeException for a negative count,
                    // and 0 gives max = 0.
                    if (this.measurement.MeasurementContext.LastTimePoint.HasValue == true)
                    {
                        // 計測中は、最新の撮影済み結果から（キャンセル時、測定終了時は、最後から）で問題ない。←「現在の取得済み回数」に変更。
                        max = Enumerable.Range(1, this.measurement.MeasurementContext.LastTimePoint.Value).Count();
                    }
                }
                this.EditTSeriesVM = CreateEditSeriesSettingViewModel();
                // Last value and total both start at max, so the default selection covers every
                // available time point.
                this.EditTSeriesVM.LastValue = this.EditTSeriesVM.TotalCount = max;
                this.EditTSeriesVM.IsSkipEnabled = true;
                // The T editor allows editing the total and uses selection detail, unlike the Z
                // editor.
                this.EditTSeriesVM.IsTotalEnabled = true;
                this.EditTSeriesVM.IsUsingSelectionDetail = true;
                this.EditTSeriesVM.ApplyFromCode();
                var analysis = this.measurement != null ? this.measurement.Protocol.Analysis : null;
                if (analysis != null && analysis.AnalysisProtocol != null)
                {
                    if (analysis.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues != null)
                    {
                        // Intersect yields elements of the first sequence in its own order,
                        // without duplicates. dataList is therefore ascending even if the saved
                        // array is not, which makes dataList[0] and the last entry valid bounds.
                        var cList = Enumerable.Range(1, max);
                        var saveValue = analysis.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues;
                        var dataList = Enumerable.Intersect(cList, saveValue).ToList();
                        // Only saved time points that are still within 1..max are kept, so a stale
                        // selection beyond the acquired range is dropped. For example, with max =
                        // 5 and saved values {2, 4, 7}, dataList becomes {2, 4}. The first and
                        // last entries of that list become the range bounds. When no saved value
                        // falls inside 1..max, the default full range is kept.
                        if (dataList.Count > 0)
                        {
                            this.EditTSeriesVM.FirstValue = dataList[0];
                            this.EditTSeriesVM.LastValue = dataList[dataList.Count - 1];
                            this.EditTSeriesVM.ApplyFromCode(dataList);
                        }
                    }
                }
            }
        }
        #endregion


        /// <summary>計測条件更新</summary>
        private void UpdateMeasurement()
        {
            // Used by the Measurement setter. With a null measurement both children are
            // initialised with nulls.
            var protocol = this.measurement != null ? this.measurement.Protocol.Imaging.Protocol : null;
            var analysis = this.measurement != null ? this.measurement.Protocol.Analysis : null;
            this.ObjectDetectListViewModel.Initialize(analysis, protocol);
            this.ObjectLinkSettingViewModel.InitializeSetting(analysis);
            // Passing false also reloads the Z target, because the whole protocol changed.
            Analysis_UpdateAnalysisSequenceSettingEvent(false);
        }

        /// <summary>SEQ計測の時の動きを決めて、画面処理を行う</summary>
        public void ChangeTimelapseMode(ETimelapseSelectType mode)
        {
            // Treated as not installed while no CVPP view model exists.
            var isCvppInstalled = this.CVPPSettingViewModel != null && this.CVPPSettingViewModel.IsCVPPInstalled;

            // Continuous measurements cannot run on-the-fly analysis. If that mode was active, the
            // master switch is turned off, which clears both model flags through
            // UpdateAnalysisMode.
            if (mode == ETimelapseSelectType.ContinuousMeasurement)
            {
                this.IsEnableOnTheFlyAnalysis = false;
                if (this.AnalysisMode == AnalysisModeEnum.OnTheFly)
                {
                    this.ExecuteAnalysis_All = false;
                    if (isCvppInstalled)
                    {
                        // Switching to AutoAnalysis reruns UpdateAnalysisMode with the master
                        // switch already off. Both flags stay false, so the user must re-enable
                        // the master switch.
                        this.AnalysisMode = AnalysisModeEnum.AutoAnalysis;
                    }
                }
            }
            else
            {
                this.IsEnableOnTheFlyAnalysis = true;
            }

            // The master switch is usable if either analysis kind is possible. For example, a
            // continuous measurement without CVPP gives false. Non-short-circuit | on bools gives
            // the same result as ||.
            this.IsEnableExecuteAnalysis_All = this.IsEnableOnTheFlyAnalysis | isCvppInstalled;
        }

        #region イベントハンドラ
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            // Idle state drives the CanExecute of the define and select-protocol commands, so
            // bindings must re-read it.
            this.RaisePropertyChanged(() => this.IsIdle);
        }
        private void measurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            // New channels are passed on to the detect list so its channel choices stay current.
            this.ObjectDetectListViewModel.UpdateChannel();
        }

        #endregion

        // オンザフライ解析パラメータ定義条件
        private RelayCommand defineAnalysisProtocolCommand;
        /// <summary>オンザフライ解析パラメータ定義条件</summary>
        public ICommand DefineAnalysisProtocolCommand
        {
            get
            {
                if (this.defineAnalysisProtocolCommand == null)
                {
                    // Created lazily once and reused. CanExecute is re-evaluated through
                    // RelayCommand's own mechanism.
                    this.defineAnalysisProtocolCommand = new RelayCommand(this.DefineAnalysisProtocol, this.DefineAnalysisProtocol_CanExecute);
                }
                return this.defineAnalysisProtocolCommand;
            }
        }
        private bool DefineAnalysisProtocol_CanExecute()
        {
            // Base condition is idle. In Continuous status the time-lapse type must also be a
            // normal measurement, which requires Measurement to be set.
            bool isIdle = this.IsIdle;
            switch (MainViewModel.Current.MeasurementViewModel.ProtocolStatus)
            {
                case EProtocolStatus.Continuous:
                    isIdle &= this.Measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.NormalMeasurement;
                    break;
            }
            return isIdle;
        }
        private void DefineAnalysisProtocol()
        {
            // 撮像プロトコル情報
            var measurementProtocol = this.Measurement.Protocol.MeasurementProtocol;

            // The thumbnail charts and well information are cleared before analysis is redefined.
            MainViewModel.Current.ThumbnailChartViewModel1.ClearColumnList();
            MainViewModel.Current.ThumbnailChartViewModel2.ClearColumnList();
            MainViewModel.Current.ThumbnailChartViewModel3.ClearColumnList();
            MainViewModel.Current.WellTableViewModel.InitializeWellInformation();
            // The ignored-wells reset applies only when status is Continuous and the recording
            // mode is continuous measurement.
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Continuous)
            {
                if (MainViewModel.Current.MeasurementViewModel.RecordingMode == ERecordingMode.ContinuousMeasurementMode)
                {
                    MainViewModel.Current.WellTableViewModel.InitializeWellInformation_IsEnabledToIgnored();
                }
            }
        }

        private RelayCommand saveAnalysisSettingCommand;
        private SaveMeasurementProtocolCommand saveMeasurementProtocolCommand;
        /// <summary>解析のみ実行するプロトコルの設定を保存する</summary>
        public ICommand SaveAnalysisSettingCommand
        {
            get
            {
                if (this.saveAnalysisSettingCommand == null)
                {
                    // The protocol-save command is created with the relay command on first access.
                    // SaveAnalysisOnlyProtocolExecute uses it, so it exists by the time the
                    // command runs.
                    this.saveMeasurementProtocolCommand = new SaveMeasurementProtocolCommand();
                    this.saveAnalysisSettingCommand = new RelayCommand(() => this.SaveAnalysisOnlyProtocolExecute(), () => this.saveMeasurementProtocolCommand.CanExecute_AnalysisOnly());
                }
                return this.saveAnalysisSettingCommand;
            }
        }
        /// <summary>解析のみ実行するプロトコルの設定を保存する実行</summary>
        private void SaveAnalysisOnlyProtocolExecute()
        {
            string defaultName = this.measurement.Protocol.MeasurementProtocol.ProtocolInformation.Name;
            // Strips a leading stamp of eight digits, underscore, six digits, underscore. For
            // example, "12345678_123456_Cells" becomes "Cells", so repeated saves do not stack
            // stamps.
            System.Text.RegularExpressions.Regex r1 = new System.Text.RegularExpressions.Regex(@"^[0-9]{8}_[0-9]{6}_");
            defaultName = r1.Replace(defaultName, "");

            // 名前入力
            NameAndDescriptionViewModel saveasModel = new NameAndDescriptionViewModel() { Header = "Save Analysis Protocol", Name = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + defaultName, Description = this.measurement.Protocol.MeasurementProtocol.ProtocolInformation.Description };
            // Lets the dialog ask about overwriting an existing file before it accepts OK.
            saveasModel.PreviewOKFunc = this.NameAndDescriptionViewModelPreviewOK;
            NameAndDescriptionDialog d = new NameAndDescriptionDialog();
            d.Owner = Application.Current.MainWindow;
            d.DataContext = saveasModel;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var r = d.ShowDialog();
            // The file path is the user analysis-protocol folder plus the entered name plus
            // ".xml", the extension taken from "MeasurementProtocol.xml". It matches the path
            // checked in NameAndDescriptionViewModelPreviewOK.
            if (r == true && r.Value == true)
            {
                var destFilePath = Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetUserAnalysisProtocol(), d.ViewModel.Name + Path.GetExtension("MeasurementProtocol.xml"));
                // Saves under the name and description entered in the dialog. The description
                // defaults to the current protocol's description.
                this.saveMeasurementProtocolCommand.Execute_SaveAnalysisOnly(destFilePath, d.ViewModel.Description);
            }
            // プロトコル名前入力Dialog用
            saveasModel.PreviewOKFunc = null;
        }
        /// <summary>
        /// Returns true when the target file does not exist, or when the user confirms overwriting
        /// with OK. Cancel returns false. The message box title is the text of
        /// MessageBoxImage.Exclamation.
        /// </summary>
        private bool NameAndDescriptionViewModelPreviewOK(NameAndDescriptionViewModel vm)
        {
            bool ret = true;
            string path = Welbetor.LS.ICM.Util.FolderUtil.GetUserAnalysisProtocol();
            string srcFilePath = "MeasurementProtocol.xml";
            var destFilePath = Path.Combine(path, vm.Name + Path.GetExtension(srcFilePath));
            if (File.Exists(destFilePath))
            {
                ret = (MessageBox.Show(vm.Owner, vm.Name + " already exists. Could you overwrite it?", MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK);
            }
            return ret;
        }

        private RelayCommand selectAutoAnalysisProtocolCommand;
        /// <summary>計測中のみ実行するプロトコルの形式を選択し表示する</summary>
        public ICommand SelectAutoAnalysisProtocolCommand
        {
            get
            {
                if (this.selectAutoAnalysisProtocolCommand == null)
                {
                    this.selectAutoAnalysisProtocolCommand = new RelayCommand(this.SelectAutoAnalysisProtocol, this.SelectAutoAnalysisProtocol_CanExecute);
                }
                return this.selectAutoAnalysisProtocolCommand;
            }
        }
        private bool SelectAutoAnalysisProtocol_CanExecute()
        {
            // Selecting an auto-analysis protocol is allowed only while idle.
            return this.IsIdle;
        }
        private void SelectAutoAnalysisProtocol()
        {
            // Without a CVPP view model there is nothing to show, so the command does nothing.
            if (this.CVPPSettingViewModel == null)
            {
                return;
            }
            this.CVPPSettingViewModel.ShowSelectProtocolWindow();
        }

        private RelayCommand<string> viewSeriesSettingCommand;
        /// <summary>post-首長選択解析の対象z-Series</summary>
        public ICommand ViewSeriesSettingCommand
        {
            get
            {
                if (this.viewSeriesSettingCommand == null)
                {
                    // The command parameter is the axis string passed on to
                    // ViewEditSeries_ExecDetal.
                    this.viewSeriesSettingCommand = new RelayCommand<string>(this.ViewEditSeries_Exec, this.ViewEditSeries_CanExecute);
                }
                return this.viewSeriesSettingCommand;
            }
        }
        private bool ViewEditSeries_CanExecute(string para)
        {
            return true;
        }
        private void ViewEditSeries_Exec(string para)
        {
            this.ViewEditSeries_ExecDetal(para, true);
        }
        /// <summary>
        /// "T" and "Z" pick the axis. Each rebuilds its editor from the protocol, so the dialog
        /// opens on the saved selection and earlier unsaved edits are discarded.
        /// </summary>
        private void ViewEditSeries_ExecDetal(string para, bool fromCommand)
        {
            EditSeriesSettingViewModel evm = null;
            if (para == "T")
            {
                InitEditTSeriesVM();
                evm = this.EditTSeriesVM;
            }
            else if (para == "Z")
            {
                InitEditZSeriesVM();
                evm = this.EditZSeriesVM;
            }
            EditSeriesSettingDialog d = new EditSeriesSettingDialog();
            d.Owner = Application.Current.MainWindow;
            d.DataContext = evm;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var r = d.ShowDialog();
            // On OK only the edited axis's series string is replaced. The other axis, the Z target
            // and field analysis are passed through unchanged, and then the analysis status is
            // reset.
            if (r == true && r.Value == true)
            {
                var analysis = this.measurement != null ? this.measurement.Protocol.Analysis : null;
                if (analysis != null)
                {
                    var serring = measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting;
                    if (para == "T")
                    {
                        analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, serring.ZTarget, serring.ZSeries.Items, SeriesSetting.ConvertToSting(evm.SelectedData), true);
                    }
                    else if (para == "Z")
                    {
                        analysis.UpdateUpdateAnalysisSequenceSetting(serring.FiledAnalysis, serring.ZTarget, SeriesSetting.ConvertToSting(evm.SelectedData), serring.TSeries.Items, true);
                    }
                    MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
                }
            }
            // The editor is disposed whether the dialog was accepted or cancelled.
            evm.Dispose();
        }

        private RelayCommand viewAnalysisProtocolTemplateSelectorCommand;
        /// <summary>解析プロトコルテンプレートセレクタ表示コマンド</summary>
        public ICommand ViewAnalysisProtocolTemplateSelectorCommand
        {
            get
            {
                if (this.viewAnalysisProtocolTemplateSelectorCommand == null)
                {
                    this.viewAnalysisProtocolTemplateSelectorCommand = new RelayCommand(this.ViewAnalysisProtocolTemplateSelectorCommand_Exec, this.ViewAnalysisProtocolTemplateSelectorCommand_CanExecute);
                }
                return this.viewAnalysisProtocolTemplateSelectorCommand;
            }
        }
        private bool ViewAnalysisProtocolTemplateSelectorCommand_CanExecute()
        {
            // Enabled under the same condition as the menu's load-analysis-setting command, which
            // this dialog ends up calling.
            return MainViewModel.Current.MenuCommands.LoadAnalysisSettingCommand_CanExecute(null);
        }
        private void ViewAnalysisProtocolTemplateSelectorCommand_Exec()
        {
            // The selector gets three tabs, each with a folder and a flag: User (list view, user
            // analysis-protocol folder, false), Application (image view, true) and Template (image
            // view, true).
            AnalysisProtocolTemplateSelectorViewModel vm = new AnalysisProtocolTemplateSelectorViewModel();
            vm.Initialize(new List<Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>>()
            {
                new Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>(
                    "User",
                    new List<Tuple<string, bool>>() { new Tuple<string, bool>(Welbetor.LS.ICM.Util.FolderUtil.GetUserAnalysisProtocol(), false) },
                    AnalysisProtocolTemplateTabItemViewModel.ViewModeType.List),
                new Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>(
                    "Application",
                    new List<Tuple<string, bool>>() { new Tuple<string, bool>(Welbetor.LS.ICM.Util.FolderUtil.GetSystemTemplateApplicationFolder(true), true) },
                    AnalysisProtocolTemplateTabItemViewModel.ViewModeType.Image),
                new Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>(
                    "Template",
                    new List<Tuple<string, bool>>() { new Tuple<string, bool>(Welbetor.LS.ICM.Util.FolderUtil.GetSystemTemplateAnalysisProtocolFolder(), true) },
                    AnalysisProtocolTemplateTabItemViewModel.ViewModeType.Image),
            });

            // The owned modal dialog is centred on the main window. A true result loads the
            // selected protocol path through the menu command.
            var r = new AnalysisProtocolLoaderDialog { Owner = Application.Current.MainWindow, DataContext = vm, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            if (r == true)
            {
                MainViewModel.Current.MenuCommands.LoadAnalysisSettingCommand_Execute(vm.SelectedProtocolPath);
            }
            // The selector view model is disposed after the dialog closes, on either result.
            vm.Dispose();
        }

        private RelayCommand viewEditDetectListCommand;
        /// <summary>検出物体の設定ダイアログ表示コマンド</summary>
        public ICommand ViewEditDetectListCommand
        {
            get
            {
                if (this.viewEditDetectListCommand == null)
                {
                    this.viewEditDetectListCommand = new RelayCommand(this.ViewEditDetectList_Exec, this.ViewEditDetectList_CanExecute);
                }
                return this.viewEditDetectListCommand;
            }
        }
        private bool ViewEditDetectList_CanExecute()
        {
            return true;
        }
        private void ViewEditDetectList_Exec()
        {
            EditObjectDetectListViewModel vm = new EditObjectDetectListViewModel();
            // The editor is filled from the whole protocol, not just its analysis part.
            vm.Initialize(this.measurement.Protocol);

            EditObjectDetectListDialog d = new EditObjectDetectListDialog();
            d.Owner = Application.Current.MainWindow;
            d.DataContext = vm;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var r = d.ShowDialog();
            if (r == true && r.Value == true)
            {
                // On OK the full detect-setting list from the editor replaces the model's list,
                // and then the analysis status is reset.
                this.measurement.Protocol.Analysis.UpdateObjectDetectSettingList(vm.GetObjectDetectSettingList(true));
                MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
            }
            // Disposed on both OK and cancel.
            vm.Dispose();
        }

        private RelayCommand viewEditLinkCommand;
        /// <summary>オブジェクト間リンクの設定ダイアログ表示コマンド</summary>
        public ICommand ViewEditLinkCommand
        {
            get
            {
                if (this.viewEditLinkCommand == null)
                {
                    this.viewEditLinkCommand = new RelayCommand(this.ViewEditLink_Exec, this.ViewEditLink_CanExecute);
                }
                return this.viewEditLinkCommand;
            }
        }
        private bool ViewEditLink_CanExecute()
        {
            return true;
        }
        private void ViewEditLink_Exec()
        {
            EditObjectLinkSettingViewModel vm = new EditObjectLinkSettingViewModel();
            // The editor starts from the current analysis link settings, so cancelling leaves the
            // model unchanged.
            vm.InitializeSetting(this.measurement.Protocol.Analysis);

            EditObjectLinkSettingDialog d = new EditObjectLinkSettingDialog();
            d.Owner = Application.Current.MainWindow;
            d.DataContext = vm;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var r = d.ShowDialog();
            if (r == true && r.Value == true)
            {
                // On OK the editor's link setting replaces the model's, and then the analysis
                // status is reset.
                this.measurement.Protocol.Analysis.UpdateObjectLinkSetting(vm.GetObjectLinkSetting());
                MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
            }
            vm.Dispose();
        }

        /// <summary>z/Series、t/Seriesの解析条件</summary>
        public enum SeriesSelectionType
        {
            /// <summary>
            /// Stored as an empty series string. It is read back from a null ItemValues.
            /// </summary>
            All = 0,
            /// <summary>
            /// Stored as the serialised selection of the matching editor view model.
            /// </summary>
            Selected = 1
        }

    }
}
