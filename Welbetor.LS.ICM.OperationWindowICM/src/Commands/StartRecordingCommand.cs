/*
 * Decides whether a recording may start, then starts, resumes or rolls back a timelapse recording
 * on the measurement sequencer. CanExecute gates the command on UI and device state. Execute runs
 * a fixed chain of checks, each of which can return early, most of them leaving an error in
 * ResultAtLast, and then calls StartRecording inside a try block whose catch restores idle state.
 * StartRecording turns on device caches and statuses, either continues a paused recording or
 * builds a fresh job list, writes the start files and starts the worker last. OnExitRecordingEvent
 * undoes the caches and protocol status when recording ends and raises ExitRecording. Shared state
 * lives on MainViewModel.Current and AppModel.CurrentInstance, and dialogs appear only if the
 * owner assigns RaiseDialogMessage.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

using GalaSoft.MvvmLight.Messaging;
using Microsoft.VisualBasic;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;

using SettingProvider = Welbetor.LS.ICM.Model.Models.SettingProvider;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using static Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel;
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceManager;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public partial class StartRecordingCommand : ICanExecutUpdate, IStartRecordingCommand
    {
        /// <summary>
        /// Starts with an empty handler so OnExitRecordingEvent can invoke it without a null check,
        /// whether or not anyone has subscribed.
        /// </summary>
        public event Action ExitRecording = () => { };
        /// <summary>
        /// The empty default handler lets RaiseCanExecuteChanged invoke the event directly, even
        /// before a view binds to the command.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };

        /// <summary>
        /// One result object is kept for the command's lifetime. Execute writes most early cancels
        /// and any start failure into it with UpdateResult. It is reset only when a start from Idle
        /// begins, so a resumed recording keeps the earlier outcome until a new error replaces it.
        /// </summary>
        private CommandResult isResultAtLast = new CommandResult();
        public CommandResult ResultAtLast
        {
            get { return isResultAtLast; }
        }

        /// <summary>
        /// Callers invoke this when state read by CanExecute changes, so bound controls query
        /// CanExecute again.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passed as the command parameter for a retry. CanExecute then also accepts a TargetSearch
        /// operation mode that is not idle, and Execute skips the folder and plate dialog.
        /// </summary>
        public const string Retry_Measurement_Parameter = "Retry Measurement";

        /// <summary>The action list's mode for a recording: every field of the protocol's wells, as the pre-recording's is DensityMapPreview.</summary>
        public const ERecordingMode SequenceMode = ERecordingMode.DensityMapRecording;

        /// <summary>
        /// Every condition must hold for true: a sample container is selected, not all wells are
        /// ignored, all channels are available, and the status is idle or paused (or a
        /// target-search run is being continued). An objective lens must be selected, the protocol
        /// must have a field, the equipment must be connected and the interlock cleared, with no
        /// field size or FPS error, an iteration above zero and a non-empty plate ID.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null)
            {
                if (MainViewModel.Current.MeasurementSetting.Protocol.IsAllWellIgnored)
                {
                    return false;
                }
                if (!MainViewModel.Current.ChannelAcquisitionSettingViewModel.IsAvailableAllChannel) { return false; }
                // Only these two parameter strings let the command fire while the measurement is
                // neither idle nor paused, and then only when the operation mode is TargetSearch.
                bool isValidParamFromPostProcessCellSearch = parameter as string == "TargetSearchMode" || parameter as string == Retry_Measurement_Parameter;
                var measurementContext = MainViewModel.Current.MeasurementContextViewModel;
                bool isIdle = MainViewModel.Current.MeasurementViewModel.MeasurementStatus.IsIdleOrPaused() || (isValidParamFromPostProcessCellSearch &&
                    measurementContext.ProtocolOperationMode.Status == EProtocolOperationMode.TargetSearch);

                // Recomputed from the current protocol on every call through the TotalFieldCount
                // property.
                var _totalFieldCountOfProtocol = this.TotalFieldCount;
                bool isSelectedObjectiveLens = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens != null;
                bool isHasFields = _totalFieldCountOfProtocol > 0;
                if (isIdle && isSelectedObjectiveLens && isHasFields &&
                    measurementContext.EcquipmentStatus.Status == EEcquipmentStatus.Connected &&
                    measurementContext.InterlockStatus.Status == EInterlockStatus.Cleared &&
                    !MainViewModel.Current.MapViewModel.HasFieldSizeError && !MainViewModel.Current.TimelapsConditionViewModel.HasFPSError)
                {
                    // When Source is null the lifted comparison null > 0 is false, so the method
                    // falls through to false; a selected iteration of 0 also fails here.
                    if (MainViewModel.Current.TimelapsConditionViewModel.Source?.SelectedIteration > 0)
                    {
                        // Passing every device and state check is not enough: a null or empty
                        // plate ID still disables the command.
                        return !string.IsNullOrEmpty(MainViewModel.Current.ExperimentViewModel.PlateID);
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: save-setting dialog,
        /// interlock, folder dividing, disk space, the folder/analysis/post-process/fast-timelapse
        /// validations, the Z analysis adjustment, then measurement folder and water lens
        /// readiness. The dialog cancel and the interlock cancel return without touching
        /// ResultAtLast; the other failures record an Error there. StartRecording runs only after
        /// all of them pass.
        /// </summary>
        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            var measurementContext = MainViewModel.Current.MeasurementContextViewModel;
            var setting = MainViewModel.Current.AppModel.SettingProvider;
            var experiment = AppModel.CurrentInstance.Experiment;
            var protocolProvider = MainViewModel.Current.ProtocolProvider;
            var postProcessProvider = AppModel.CurrentInstance.PostprocessProvider;
            var measurement = AppModel.CurrentInstance.Experiment.CurrentMeasurement;
            // Paused means a resume: the save dialog is skipped, the result is kept, and
            // StartRecording continues the remaining time points instead of starting a new
            // measurement.
            var isResume = MainViewModel.Current.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Paused;
            var isRetry = parameter as string == Retry_Measurement_Parameter;

            // False only when the folder and plate dialog is shown and not accepted; that cancel
            // is not written to ResultAtLast.
            if (!CheckSettingWithStartRecording(MainViewModel.Current.ExperimentViewModel, measurementContext, setting, isResume, isRetry)) { return; }

            // True when the device reports the interlock engaged; CheckInterlock logs the cancel
            // and the result is left as it was.
            if (CheckInterlock(this.GetType())) { return; }

            // A start from Idle clears the previous result before any check below writes a new
            // one.
            if (MainViewModel.Current.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle)
            {
                ResetCommandResult();
            }

            Provider.Current.WriteLog(new TraceLog() { Information = "Experiment Folder:" + experiment.ExperimentFolderPath });
            string message = string.Empty;
            // True for a fast timelapse that divides folders serially, and for enum values the
            // switches do not list, after a dialog has been raised. In the Serial case message
            // carries the reason that is logged here.
            if (IsFolderDividingNG(ref message))
            {
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = "Canceled. " + message });
                ResultAtLast.UpdateResult(CommandResultType.Error, "Canceled. " + message);
                return;
            }

            // When paused, the estimate covers only the time points still to take, and the dialog
            // explaining the shortfall is raised inside the check.
            if (IsDataSizeOverStrage())
            {
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = "Canceled. Is not enough disk free." });
                ResultAtLast.UpdateResult(CommandResultType.Error, "Canceled. Is not enough disk free." + message);
                return;
            }
            // The else-if chain below keeps only the first failing validation. A non-null
            // exception is the single signal that one failed, and errorMessageName becomes the
            // message box caption.
            string errorMessageName = null;
            Exception exception = null;
            string validatePostProcesseMessage = null;

            if (!Experiment.CanSelectExperimentFolder(experiment.ExperimentFolderPath, out string validationMessage))
            {
                errorMessageName = Resources.MSG_CommandDefine_SaveFolderError;
                exception = new Exception(validationMessage);
            }
            else if (protocolProvider.MeasurementProtocol.AnalysisProtocol != null && protocolProvider.MeasurementProtocol.AnalysisProtocol.DoAnalyze &&
                !protocolProvider.ValidationOfAnalysis(out exception))
            {
                // ValidationOfAnalysis may fail without giving an exception, so a generic one is
                // made; without it a failed analysis validation would pass the exception check
                // below.
                errorMessageName = Resources.MSG_CommandDefine_AnalysisProtocolError;
                if (exception == null)
                {
                    exception = new Exception(Resources.MSG_Commands_FaliedValidation);
                }
            }
            else if (protocolProvider.MeasurementProtocol.PostProcessList != null &&
                     !postProcessProvider.Validate(experiment.ExperimentFolderPath, protocolProvider.MeasurementProtocol.PostProcessList, out validatePostProcesseMessage))
            {
                // Post-process validation runs only when the protocol has a post-process list and
                // every earlier validation passed.
                errorMessageName = Resources.MSG_CommandDefine_APFSettingOrPAError;
                exception = new Exception(validatePostProcesseMessage);
            }
            else if (!ValidationOfFastTimeLapseSimulExpFPS(setting.System.SequentialAcquisitionParameter, measurement, out validatePostProcesseMessage))
            {
                // message now holds the "Maximum Recording Period" text from CheckFastTimeLimit,
                // which ends the detailed text built next.
                message = validatePostProcesseMessage;
                errorMessageName = Resources.MSG_CommandDefine_FastTimelapseLimitError;

                // 設定値の確認の説明に設定を記載する
                validatePostProcesseMessage = "Recording period is exceeded for available by current settings.\r\n\r\n" +
                    "== Reccording Setting ==\r\n" + string.Format("Binning Nubmer : {0}\r\n", measurement.ImagingProtocol.Protocol.ChannelList.First().CameraSetting.Binning) +
                    string.Format("Frame per Seconds : {0} [fps]\r\n", measurement.ImagingProtocol.Protocol.TimelapsSetting.FPS) +
                    string.Format("Reccording Period : {0} [s]\r\n", measurement.ImagingProtocol.Protocol.TimelapsSetting.TotalPeriod.TotalSeconds) +
                    "\r\n" + message;

                exception = new Exception(validatePostProcesseMessage);
            }

            // Any validation failure is logged with the caption as information, shown as a modal
            // error box over the main window, and stored as the command's Error result before
            // returning.
            if (exception != null)
            {
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = errorMessageName,
                    InnerException = exception
                });

                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, exception.Message, errorMessageName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand, MessageBoxResult.OK);

                ResultAtLast.UpdateResult(CommandResultType.Error, exception.Message);
                return;
            }

            // May rewrite the analysis Z target to match the image save setting before recording
            // begins; the user is warned only when analysis is enabled.
            ValidateZAnalysisType(protocolProvider, measurement);
            // The command parameter decides which cell-search post-processing is treated as valid
            // for this run.
            StartCellSearchCommand.UpdateValidParamOfCellSearchPostProcess(protocolProvider.MeasurementProtocol.PostProcessList, parameter);

            // A failure here returns before StartRecording, so none of the recording statuses have
            // been set yet.
            if (!MainViewModel.Current.AppModel.Experiment.IsMeasurementFolderReady(true))
            {
                ResultAtLast.UpdateResult(CommandResultType.Error, "Measurement folder is not ready.");
                return;
            }
            // The water immersion lens must be prepared; a failure is recorded as an Error and
            // recording does not start.
            if (!MainViewModel.Current.MeasurementViewModel.CheckWaterImmersionLensPreparation())
            {
                ResultAtLast.UpdateResult(CommandResultType.Error, "Water lens is not ready.");
                return;
            }
            // Any exception thrown while starting, including from the worker start, is caught here
            // and turned into a rollback instead of reaching the UI.
            try
            {
                StartRecording(isResume);
            }
            catch (Exception exp)
            {
                // Rolls back what StartRecording may already have set: statuses return to Idle,
                // the timelapse timer stops, image delivery to analysis and writer is turned off,
                // the measurement log closes, post-processing is suspended, and caches, the GC
                // counter and thread pool setting are reset. A caution alarm then carries the
                // exception message.
                measurementContext.MeasurementStatus.Status = EMeasurementStatus.Idle;
                measurementContext.ProtocolStatus.Status = EProtocolStatus.Idle;
                MainViewModel.Current.StatusNoticeViewModel.SetTimelapsTimerStatus(false);
                MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToAnalysis = false;
                MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToImageWriter = false;
                Provider.Current.CloseMeasurementLog();
                postProcessProvider.ChangeCVPPStatus(CVPPMode.Suspend);
                this.ResetGCAndParameterCache();
                MainViewModel.Current.StatusNoticeViewModel.SetStatusValue("Stop Completed", null, null, null, null);

                ResultAtLast.UpdateResult(CommandResultType.Error, "StartRecording Error : " + exp.Message);

                Provider.Current.RaiseAlarm(EAlarmKind.Caution, AlarmDefines.ERR_EXCEPTION1, false, null, null, null, null, exp.Message);
            }
        }

        /// <summary>
        /// OnStartRecording
        /// </summary>
        private void StartRecording(bool isResume)
        {
            // Order matters. Device caches and statuses are set first, then the job list is built
            // for a fresh start or continued for a resume, then the start files are written, and
            // the worker starts last so it runs with everything in place.
            var measurementContext = MainViewModel.Current.MeasurementContextViewModel;
            var setting = MainViewModel.Current.AppModel.SettingProvider;
            var equipmentProvider = AppModel.CurrentInstance.EquipmentProvider;
            var experiment = AppModel.CurrentInstance.Experiment;
            var settingProvider = MainViewModel.Current.MeasurementSetting;
            var protocolProvider = MainViewModel.Current.ProtocolProvider;
            var postProcessProvider = AppModel.CurrentInstance.PostprocessProvider;
            var measurement = AppModel.CurrentInstance.Experiment.CurrentMeasurement;

            // The three device caches stay on while recording; ResetGCAndParameterCache turns them
            // off on exit or after a failed start.
            MainViewModel.Current.DeviceManager.DeviceAF.IsCachedAFLDLaserPowerON = true;
            MainViewModel.Current.ExtendedDeviceManager.DeviceFWExtended.IsCachedFilterWheelPosition = true;
            MainViewModel.Current.DeviceManager.DeviceStage.IsCachedStageSpeed = true;

            MainViewModel.Current.ViewerViewModel.SetMeasurementProtocol();
            // RecordingMode must be Rec before the recording items are made or changed below,
            // because both calls receive RecordingMode.Status.
            measurementContext.RecordingMode.Status = ERecordingMode.Rec;
            measurementContext.MeasurementStatus.Status = EMeasurementStatus.Recording;
            // The protocol runs until OnExitRecordingEvent (or a failed start) sets it back to Idle.
            measurementContext.ProtocolStatus.Status = EProtocolStatus.Progress;
            // Records the operation mode in force at the moment of this start.
            measurementContext.LastRecordingOperation = measurementContext.ProtocolOperationMode.Status;
            // Clears the four end flags so the outcome of a previous recording does not carry into
            // this one.
            measurementContext.HasCompleted = false;
            measurementContext.HasForcedRecordingExit = false;
            measurementContext.HasStopedRecording = false;
            measurementContext.HasExceptionExit = false;

            // The GC correct counter is updated for every normal timelapse, and for a fast one
            // only when the system setting enables GC from the viewer; ResetGCAndParameterCache
            // sets it back to true.
            ImageStackMerge.isUpdateGCCorrectCounter = !protocolProvider.Imaging.IsFastTimelapse || setting.System.SequentialAcquisitionParameter.IsEnableGCFromViewer;

            // Thread pool minimum threads follow the fast-timelapse flag; ResetGCAndParameterCache
            // calls this again with false.
            setting.SetThreadPoolMinThreads(protocolProvider.Imaging.IsFastTimelapse);
            var worker = MainViewModel.Current.MainCommands.MeasurementSequencer;
            // Total time points come from the selected iteration, which may have changed while
            // paused.
            measurementContext.TotalTimePoint = settingProvider.Protocol.TimelapsSetting.SelectedIteration;
            // A resume keeps the measurement identifiers, log and counters of the paused run and
            // refreshes only what the settings may have changed.
            if (isResume) { // Resume
                AppModel.CurrentInstance.Experiment.ChangeCurrentMeasurementRecordingItems(measurementContext.RecordingMode.Status);
                if (settingProvider.Protocol.TimelapsSetting.TimelapsEventList.Count == 0)
                {
                    // タイムラプスイベント要素が設定されていない場合のみ、設定インターバルを反映する。
                    worker.Interval = MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.Interval;
                }
                // T_Count is refreshed so that MakeTimelapsSequence, called from ResumeTimeLapse,
                // builds T_Count minus T jobs from the current iteration setting. For example, 10
                // iterations with 4 started time points leave 6 jobs.
                measurementContext.FootPrintCursor.T_Count = settingProvider.Protocol.TimelapsSetting.SelectedIteration;

                // Recomputed after the interval and time point count above are applied.
                MainViewModel.Current.StatusNoticeViewModel.UpdateRemainingTimeToRecording();

                ResumeTimeLapse(worker);
                Provider.Current.WriteLog(new OperationLog() { Information = "Recording Resumed" });
            }
            else
            {
                // Raises warning alarms for soft focus or metadata settings but does not stop the
                // start.
                CheckProtocolAtStartRecording(protocolProvider, equipmentProvider, setting);
                var measurementx = AppModel.CurrentInstance.Experiment.CurrentMeasurement;
                // Each fresh start gets three new identifiers, while a resume keeps the old ones.
                measurementx.MeasurementUUID = Guid.NewGuid();
                measurementx.MeasurementUUID_OmeSum = Guid.NewGuid();
                measurementx.MeasurementUUID_OmeMip = Guid.NewGuid();
                // Post-processing resumes here; Execute's catch suspends it again if the start
                // fails.
                postProcessProvider.ChangeCVPPStatus(CVPPMode.Resume);
                measurementContext.TotalImageCount = 0;
                // The end time starts out equal to the start time, and when no analysis runs, the
                // analysis end time is set to the same value.
                measurementContext.Source.MeasurementEndTime = DateTime.Now;
                if (settingProvider.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Fast)
                {
                    // A fast timelapse restarts its last time point counter at 0; a normal one
                    // keeps the current value.
                    measurementContext.LastTimePoint = 0;
                }
                if (measurement.Protocol.MeasurementProtocol.AnalysisProtocol == null || measurement.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze == false)
                {
                    measurementContext.Source.AnalysisEndTime = measurementContext.Source.MeasurementEndTime;
                }

                // Makes the recording items folder for this run. The log folder below is built
                // from its name, so this must come first.
                AppModel.CurrentInstance.Experiment.MakeRecordingItems(measurementContext.RecordingMode.Status);
                // The interval is assigned before InitializeTimeLapse resets the worker and hands
                // it the job list.
                worker.Interval = MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.Interval;
                InitializeTimeLapse(worker);

                // The sequencer is initialized after its jobs are assigned.
                MainViewModel.Current.MainCommands.InitializeSequencer();

                // Images always go to the writer. They go to analysis only when the protocol
                // analyzes, and then analyzer errors are routed to the main commands' handler.
                MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToImageWriter = true;
                if (measurement.Protocol.MeasurementProtocol.AnalysisProtocol !=
                    null &&
                    measurement.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze)
                {
                    measurementContext.AnalysisMode.Status = EAnalysisMode.SimultaneousMinimumActionRule;
                    MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToAnalysis = true;
                    MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.ImageDelivererForAnalysis.ErrorOccurredImageAnalyzer += MainViewModel.Current.MainCommands.ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer;
                }
                else
                {
                    // Without analysis, the analysis status is reset instead.
                    MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(false);
                }

                // Clears the viewer, the thumbnail charts, the well and feature tables and the
                // stage AF offsets, so the new run starts without the previous run's data.
                MainViewModel.Current.ViewerViewModel.ResetModels();
                MainViewModel.Current.ThumbnailChartViewModel1.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel2.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel3.UpdateColumnList();
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation();
                MainViewModel.Current.FeatureTableViewModel.ResetData();
                MainViewModel.Current.DeviceManager.StageModel.CoordAFOffsetDicClear(true);
                // The measurement log goes to a "Log" folder inside the recording items folder;
                // Execute closes it again if the start fails.
                var logPath = Path.Combine(AppModel.CurrentInstance.Experiment.CurrentMeasurement.RecordingItemsFolderName, "Log");
                Provider.Current.OpenMeasurementLog(logPath);
                Provider.Current.WriteLog(new OperationLog() { Information = "Recording Started" });
            }

            Provider.Current.WriteLog(new TraceLog() { Information = "Recording Folder:" + experiment.CurrentMeasurement.RecordingItemsFolderName });

            // Start files are written for both fresh starts and resumes, after the recording
            // folder is set.
            var writeResultService = new MeasurementResultsWriter();
            writeResultService.SaveFilesOfMeasurementStart(measurementContext, experiment, measurement,
                AppModel.CurrentInstance.EquipmentProvider, setting,
                MainViewModel.Current.EquipmentStatusViewModel.ISITemperature, MainViewModel.Current.MainCommands.ImageAcquisition,
                AppModel.CurrentInstance.TargetSearchMeasurementProvider);
            writeResultService.SaveFilesOfAnalysisStart(experiment.ExperimentFolderPath, measurement,
                    setting, measurementContext.MeasurementStatus.Status);

            // Preview image stacks are cleared just before the worker starts the measurement,
            // which is the last step.
            measurementContext.MeasurementPrevirewData.ClearChannelImageStacks();
            worker.StartMeasurement();
        }
        /// <summary>
        /// 短時間タイムラプスの細胞スクリーニング取得時のチャンネル数やカメラビンニング数のパターン毎に分けられた、高速ループ上限時間と、
        /// ICM-Aの設定値を比較し、取得可能かどうかの Validation 処理。
        /// 違反があった場合、エラーメッセージ任せてなにが悪かったのかのメッセージ（ご指摘があれば）を返却する。
        /// </summary>
        private bool ValidationOfFastTimeLapseSimulExpFPS(SequentialAcquisitionParameter parameter, Measurement measurement, out string message)
        {
            // Only a fast timelapse is checked; any other type passes. The limit is looked up by
            // the largest channel count acquired together and the first channel's binning, and a
            // missing limit means pass. With stitching and stitched image writing both on, the
            // trimming ratios are NaX/100 and NaY/100 (NaX 80 gives 0.8); otherwise both are 1.
            message = string.Empty;
            if (measurement.ImagingProtocol.Protocol.TimelapsSetting.TimelapseSelectType != ETimelapseSelectType.Fast)
            {
                return true;
            }

            var protocol = measurement.ImagingProtocol.Protocol;
            int maxCountChs = protocol.AcquisitionSetting.AcquisitionList.Max(list => list.ChannelNumberList.Count);
            var camera = protocol.ChannelList.First().CameraSetting;
            int bin = camera.Binning;
            SequentialAcquisitionLimitParameter limitParam = parameter.GetLimitParameter(maxCountChs, bin);
            if (limitParam == null)
            {
                return true;
            }

            var fps = protocol.TimelapsSetting.FPS;
            var totalPeriod = (decimal)protocol.TimelapsSetting.TotalPeriod.TotalSeconds;
            var wellStitchParameter = protocol.Wells.StitchParameter;
            var trimmingRatioX = (wellStitchParameter.IsStitchEnabled && wellStitchParameter.IsWritingStitchedImageEnabled) ? (wellStitchParameter.NaX / 100M) : 1M;
            var trimmingRatioY = (wellStitchParameter.IsStitchEnabled && wellStitchParameter.IsWritingStitchedImageEnabled) ? (wellStitchParameter.NaY / 100M) : 1M;
            return CheckFastTimeLimit(limitParam, fps, totalPeriod, trimmingRatioX, trimmingRatioY, camera, ref message);
        }
        /// <summary>
        /// Example: TrimmingRatio 0.5, trimming ratios 0.8, a 2048 x 2048 sensor, limit binning 2,
        /// AcquisitionCount 2, limit FPS 100 over 60 s, and a request of 90 fps for 120 s. Then
        /// totalRatio is 0.81, pixels are 2,097,152, limit frames are 6000 and requested frames
        /// 4374. ratioOfFPS is about 1.372, and the upper limit is 82.30 + 7.29 = 89.6 s. The check
        /// fails with "Maximum Recording Period is 89 [s]."
        /// </summary>
        private static bool CheckFastTimeLimit(SequentialAcquisitionLimitParameter limitParam, decimal fps, decimal totalPeriod, decimal trimmingRatioX, decimal trimmingRatioY, CameraSetting camera, ref string message)
        {
            // 負荷倍率
            decimal trimmingRatio = (decimal)limitParam.TrimmingRatio;
            // Only the given share of the trimmed-away part counts: the ratio is 1 minus the
            // trimmed fraction times TrimmingRatio, so 0.8 with 0.5 gives 0.9.
            decimal ratioX = 1M - (1M - trimmingRatioX) * trimmingRatio;
            decimal ratioY = 1M - (1M - trimmingRatioY) * trimmingRatio;
            decimal totalRatio = ratioX * ratioY;

            // 通常時「最大FPSでの総ピクセル数」
            int binXY = limitParam.Binning * limitParam.Binning;
            int width = camera.Camera.DeviceEffectiveHorizontalPixels_pixel;
            int height = camera.Camera.DeviceEffectiveVerticalPixels_pixel;
            // Pixels per acquisition at the limit's binning, times the limit's acquisition count.
            // Width and height are multiplied in decimal before the division.
            decimal totalPixelsMaxFps = (decimal)width * height / binXY * limitParam.AcquisitionCount;

            // 通常時「計測条件」の総フレーム数（参考値）
            decimal cellSensorTotalFrame = limitParam.FPS * limitParam.TotalPeriod;

            // 短時間時「計測条件」の総フレーム数 （※共通値としてトリミング率を加味）
            // この総処理枚数が　⇒ cellSensorTotalFrame　を超えていたら、範囲外となる。
            decimal icmTotalFrame = fps * limitParam.TotalPeriod * totalRatio;

            //  最大計測時間 ＝ limitParam.TotalPeriod * (cellSensorTotalFrame / icmTotalFrame)
            // 00:05:00 ＝ 000:05:00 * (round→60 / currentExp→120) ＝ （icmTotalFrame < cellSensorTotalFrame）ICM-A実効FPS高パターン

            // 短時間タイムラプスの最大FPS値
            decimal maxFPS = 50000000.00m / (fps * totalPixelsMaxFps * totalRatio);

            // 「通常時」に対して「短時間時」は、通常の最大フレーム数に対して何倍超えているかを計算する
            decimal ratioOfFPS = cellSensorTotalFrame / icmTotalFrame;

            // LimitTotalPeriod単位時間に対して、最大FPS条件で、何回撮影できるか。
            decimal upperLimitTotalPeriod = limitParam.TotalPeriod * ratioOfFPS;

            // When maxFPS reaches 1 the period is not limited. -1 marks this case, and then only
            // the FPS is compared.
            if (maxFPS >= 1)
            {
                // 制限なし
                upperLimitTotalPeriod = -1;
            }
            else
            {
                // If the requested frame count stays below the limit's, the period limit is
                // stretched further by the excess ratio times the limit period times maxFPS.
                if (ratioOfFPS > 1)
                {
                    decimal currentExpSecPer1morep = (ratioOfFPS - 1) * limitParam.TotalPeriod * maxFPS;
                    upperLimitTotalPeriod = upperLimitTotalPeriod + currentExpSecPer1morep;
                }
            }

            bool ret = true;
            // && binds tighter than ||. The check fails when fps exceeds the limit FPS, or when
            // the period exceeds an upper limit other than -1. The message shows the limit
            // truncated to whole seconds.
            if (fps > limitParam.FPS || totalPeriod > upperLimitTotalPeriod && upperLimitTotalPeriod != -1m)
            {
                ret = false;
                message = string.Format("Maximum Recording Period is {0} [s].", (int)upperLimitTotalPeriod);
            }

            return ret;
        }

        /// <summary>
        /// Undoes the cache, GC counter and thread pool settings that StartRecording makes; called
        /// on exit and after a failed start.
        /// </summary>
        private void ResetGCAndParameterCache()
        {
            ImageStackMerge.isUpdateGCCorrectCounter = true;
            MainViewModel.Current.AppModel.SettingProvider.SetThreadPoolMinThreads(false);
            MainViewModel.Current.DeviceManager.DeviceAF.IsCachedAFLDLaserPowerON = false;
            MainViewModel.Current.ExtendedDeviceManager.DeviceFWExtended.IsCachedFilterWheelPosition = false;
            MainViewModel.Current.DeviceManager.DeviceStage.IsCachedStageSpeed = false;
        }

        /// <summary>
        /// Runs when the recording ends: releases the caches, sets the protocol back to Idle, then
        /// notifies ExitRecording subscribers.
        /// </summary>
        public void OnExitRecordingEvent()
        {
            ResetGCAndParameterCache();
            MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status = EProtocolStatus.Idle;
            ExitRecording();
        }

        /// <summary>
        /// タイムラプス画像フォルダー分割機能： タイムポイント 利用時に高速設定が有効になっている場合、
        /// アラートメッセージ表示しフォルダー分割設定無効化
        /// </summary>
        private bool IsFolderDividingNG(ref string message)
        {
            // Starts true, so only the listed cases clear it: a normal timelapse, or a fast one
            // with None, WellSeparate or Separate folder dividing. Fast with Serial gives true
            // with the explanatory text, and any unlisted enum value also stays true with an empty
            // message. Every true result raises a dialog.
            bool result = true;
            message = string.Empty;

            var fastTimelapse = MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.TimelapseSelectType;
            switch (fastTimelapse)
            {
                case ETimelapseSelectType.Normal: //通常
                    result = false; //フォルダー分割無効チェック不要
                    break;
                case ETimelapseSelectType.Fast: //高速
                    //フォルダー分割の設定が有効になっているか
                    var folderDividingMethod = MainViewModel.Current.UserSetting.OtherUserParameters.FolderDividingMethod;
                    switch (folderDividingMethod)
                    {
                        case EFolderDividingMethod.None:
                        case EFolderDividingMethod.WellSeparate:
                        case EFolderDividingMethod.Separate:
                            result = false;
                            break;
                        case EFolderDividingMethod.Serial:
                            //タイムポイント設定有効のためフォルダー分割無効チェック実施
                            result = true;
                            message = Resources.Global_DisableFolderDividingByTimePointUsingFastTimelapse;
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }

            if (result)
            {
                //Dialogbox表示
                this.RaiseDialogMessage(new DialogMessage(this, message, r => { }) { Caption = "Check of folder structure", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Asterisk });
            }

            return result;
        }

        /// <summary>
        /// Estimates the storage that the remaining time points need and compares it with free
        /// space. When space is short it raises a dialog listing the image count, total size, drive
        /// free space and margin, and returns true.
        /// </summary>
        public bool IsDataSizeOverStrage()
        {
            var msStatus = MainViewModel.Current.MeasurementViewModel.MeasurementStatus;
            var meaContext = MainViewModel.Current.MeasurementContextViewModel;
            var exp = AppModel.CurrentInstance.Experiment;
            var imageignProtocol = MainViewModel.Current.MeasurementSetting.Protocol;

            // When paused, only the time points left are estimated: SelectedIteration minus
            // T_Count plus 1, so 12 and 10 give 3. Otherwise the full selected iteration count is
            // used.
            int iteration = msStatus == EMeasurementStatus.Paused ? imageignProtocol.TimelapsSetting.SelectedIteration - meaContext.FootPrintCursor.T_Count + 1 : imageignProtocol.TimelapsSetting.SelectedIteration;
            bool isOver = !EstimateIndexCalculater.IsEnoughStorageFree(imageignProtocol, exp, iteration, out double totalSizeByte, out double storageFreeByte);

            if (isOver == true)
            {
                int imageCount = EstimateIndexCalculater.GetImagesCountAndSizePer1Time(imageignProtocol).Item1 * iteration;
                // The drive root of the experiment folder without backslashes, e.g. "D:\" becomes
                // "D:".
                var pathName = Path.GetPathRoot(exp.ExperimentFolderPath).Trim('\\');
                var storageFreeText = SIValue.GetFormedText(storageFreeByte);
                string storageFreeMessage = string.Format("({0}) {1}{2}B.", pathName, storageFreeText.Item1, storageFreeText.Item2);
                string notEnoughDiskFreeMsg = Resources.Global_NotEnoughDiskFreeToRec;
                var totalSizeText = SIValue.GetFormedText(totalSizeByte);
                // The image count is shown with group separators, and each size is formed into a
                // number and an SI prefix before the "B".
                string resultMessage = string.Format("Total Images: {0:#,#} ({1}{2}B)  /  Disk Free: {3}", imageCount, totalSizeText.Item1, totalSizeText.Item2, storageFreeMessage);

                var marginText = SIValue.GetFormedText(EstimateIndexCalculater.GetMargin(exp.ExperimentFolderPath));
                string msg2 = notEnoughDiskFreeMsg + Environment.NewLine + resultMessage + Environment.NewLine + "(margin " + marginText.Item1 + marginText.Item2 + "B)";

                this.RaiseDialogMessage(new DialogMessage(this, msg2, r => { }) { Caption = "Storage Check", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Asterisk });
            }
            return isOver;
        }

        /// <summary>
        /// A no-op until the owner assigns a handler. Without one, the folder and storage checks
        /// still return their results but no dialog is shown.
        /// </summary>
        private Action<DialogMessage> raiseDialogMessage = (dlgmsg) => { };
        public Action<DialogMessage> RaiseDialogMessage
        {
            get => raiseDialogMessage;
            set => raiseDialogMessage = value;
        }

        /// <summary>
        /// プロトコルに登録されている全てのチャネルの　Z スタックが中央になっているかどうか
        /// </summary>
        private bool IsAllChannelCenter1()
        {
            // All on an empty channel list gives true, so a protocol with no enabled channels
            // counts as all Center1.
            return MainViewModel.Current.MeasurementSetting.Protocol.EnabledChannels.All(ch =>
            {
                return ch.ZParameter.ZStackMode == EChannelZStackMode.Center1;
            });
        }

        /// <summary>
        /// 撮像視野の数
        /// </summary>
        public int TotalFieldCount
        {
            // Total fields of the current protocol; CanExecute requires it to be above zero.
            get { return ImagingProtocol.GetTotalField(MainViewModel.Current.MeasurementSetting.Protocol); }
        }

        /// <summary>
        /// 停止要求確認用状態の取得
        /// </summary>
        public EMeasurementStatus ExitState
        {
            // In any operation mode other than Normal the exit state is OnRetryWaiting; in Normal
            // mode it is Idle.
            get
            {
                if (MainViewModel.Current.MeasurementViewModel.ProtocolOperationModeStatus != EProtocolOperationMode.Normal)
                {
                    return EMeasurementStatus.OnRetryWaiting;
                }
                return EMeasurementStatus.Idle;
            }
        }

        /// <summary>
        /// タイムラプスのジョブを初期化する。プロトコルの条件が変化した場合はジョブも再構成する。
        /// </summary>
        private void InitializeTimeLapse(IRecordable worker)
        {
            // Resets the worker, fills the cursor's counts from the protocol and builds one job
            // per time point. Z_Count is 1 only when every enabled channel is Center1; three
            // channels with one not Center1 and 5 slices give 5.
            worker.ResetStatus();
            var cur = MainViewModel.Current.MeasurementContextViewModel.FootPrintCursor;
            var settingCache = MainViewModel.Current.MeasurementSetting;

            // チャンネルの中に1つでも Stack Center 1 以外のチャンネル存在するとZスタックはその数たけ撮像される。
            // Stack Center 1（一枚だけ撮影）であるチャンネルが多くてもZ数に影響しない。
            if (IsAllChannelCenter1())
            {
                cur.Z_Count = 1;
            }
            else
            {
                cur.Z_Count = settingCache.Protocol.ZSetting.Slices;
            }
            cur.W_Count = settingCache.Protocol.EnabledWells.Count;
            cur.C_Count = settingCache.Protocol.EnabledChannels.Count;
            // The status line reads which enabled channels are taken together (the protocol's own may be null).
            cur.AcqSetting = AcquisitionSetting.RegenerateSetting(settingCache.Protocol.AcquisitionSetting, settingCache.Protocol.EnabledChannels.ToList(), MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
            cur.T_Count = settingCache.Protocol.TimelapsSetting.SelectedIteration;
            // InitToFirst runs before T is set, so the explicit T of 0 is what the worker starts
            // from.
            cur.InitToFirst();
            // The worker's TimePointCountUp raises T before each time point: the first is T0001.
            cur.T = 0;

            // The list built here replaces any jobs the worker held from a previous run.
            var jobs = MakeTimelapsSequence(true, worker);
            worker.TimelapsJobs = jobs;
        }
        /// <summary>
        /// A normal timelapse gets its remaining jobs rebuilt. A fast one keeps the worker's
        /// existing jobs, and only non-ICM machines set the top stage heater position again.
        /// </summary>
        private void ResumeTimeLapse(IRecordable worker)
        {
            if (MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal)
            {
                var jobs = MakeTimelapsSequence(false, worker);
                worker.TimelapsJobs = jobs;
            }
            else
            {
                if (MainViewModel.Current.EquipmentProvider.MachineType != EMachineType.ICM)
                {
                    InitializeTopStageHeaterPosition();
                }
            }
        }

        /// <summary>
        /// One job per time point still to take: all of them at a fresh start, those after the
        /// paused one on resume (the cursor's T counts the started time points). Each job runs the
        /// prediction AF when the protocol uses it, the acquisition of every well, field, channel
        /// and slice in the protocol's priority, then queries the environment; the incubator wait
        /// follows each job, and the first job initializes the top stage heater.
        /// </summary>
        private List<Job> MakeTimelapsSequence(bool isFirst, IRecordable worker)
        {
            var measurementSetting = MainViewModel.Current.MeasurementSetting;
            var cursor = MainViewModel.Current.MeasurementContextViewModel.FootPrintCursor;
            // Example: on resume, T_Count 10 and T 4 give 6 jobs named TimeLapse 5 to TimeLapse
            // 10; on a fresh start all 10 are named TimeLapse 1 to 10.
            int count = isFirst ? cursor.T_Count : cursor.T_Count - cursor.T;
            var jobs = new List<Job>();
            for (int i = 0; i < count; i++)
            {
                var job = new Job { JobName = "TimeLapse " + (cursor.T_Count - count + i + 1) };
                var focusSetting = measurementSetting.Protocol.FocusSetting;
                // The AF choice is fixed when the job list is built, so a later change to the
                // focus setting does not add or remove the pre-AF act.
                if (focusSetting.IsUseAF && focusSetting.LaserAFType == LaserAFType.Prediction)
                {
                    job.Acts.Add(ExecPreAutoFocus);
                }
                job.Acts.Add(() =>
                {
                    // The sequence is built inside the act, so each time point makes a fresh
                    // action list and reads the priority mode when it runs.
                    ActionComponent sequence = measurementSetting.Protocol.ImagingOption.PriorityMode == EPriorityMode.ChannelPriority
                        ? MainViewModel.Current.ActionListMaker.MakeSequenceCHFirstPriority(SequenceMode, worker.IsStopActionCompositeFunc)
                        : MainViewModel.Current.ActionListMaker.MakeSequenceZFirstPriority(SequenceMode, true, false, null, worker.IsStopActionCompositeFunc);
                    sequence.Exec();
                });
                // The environment query runs after each time point's acquisition. The heat
                // retention check runs in the after-acts and receives the job.
                job.Acts.Add(QueryEnvInfoAndGC);
                job.AfterActs.Add(IncubatorHeatRetention);
                jobs.Add(job);
            }
            // Only the first job initializes the top stage heater when it begins.
            SetOnJobBeginOfFirst(jobs.FirstOrDefault(), measurementSetting);
            return jobs;
        }

        private void SetOnJobBeginOfFirst(Job job, ImagingProtocolProvider measurementSetting)
        {
            // Null when no time points remain, e.g. a resume with T equal to T_Count.
            if (job == null) { return; }
            if (MainViewModel.Current.EquipmentProvider.MachineType != EMachineType.ICM)
            {
                job.OnJobBegin.Add(() => InitializeTopStageHeaterPosition());
            }
        }
        private void InitializeTopStageHeaterPosition()
        {
            // Acts only when the temperature control unit option is present; otherwise nothing
            // moves.
            if(AppModel.CurrentInstance.EquipmentProvider.Config.OptionUnitsICM.IsTemperatureControlUnit)
            {
                ActionItemTemperature.InitializeTopStageHeaterPosition(MainViewModel.Current.DeviceManager.DeviceTopTopStageHeater);
            }
        }

        // タイムラプスジョブ：　PreAutoFocus
        private void ExecPreAutoFocus()
        {
            // Logs, runs the pre-AF action item, then sets the status text from the status the AF
            // left: "Pause Waiting" while pausing, "Stop Waiting" while waiting to exit, otherwise
            // "Recording".
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().Name,
                MethodName = "private void ExecPreAutoFocus()",
                Information = "PREAF START. act.Exec()"
            });

            MainViewModel.Current.ActionListMaker.MakeActionItemPreAutoFocus().Exec();

            var statusAfterPreAutoFocus = "Recording";
            switch (AppModel.CurrentInstance.MeasurementContextViewModel.MeasurementStatus.Status)
            {
                case EMeasurementStatus.Pausing:
                    statusAfterPreAutoFocus = "Pause Waiting";
                    break;
                case EMeasurementStatus.OnExitWaiting:
                    statusAfterPreAutoFocus = "Stop Waiting";
                    break;
                default:
                    break;
            }
            
            MainViewModel.Current.StatusNoticeViewModel.UpdateParameterFromRecording(statusAfterPreAutoFocus, true);

            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().Name,
                MethodName = "private void ExecPreAutoFocus()",
                Information = $@"PREAF END. act.Exec() MeasurementStatus.Status = {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.ToString()}"
            });
        }

        // タイムラプスジョブ：　QueryingEnvInfo
        public void QueryEnvInfoAndGC()
        {
            // Runs at the end of each time point: queries environment and equipment status, then
            // forces a full garbage collection before the next time point.
            MainViewModel.Current.EquipmentStatusViewModel.GetEnvironmentCommand_Execute(null);
            MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_Execute(null);
            GC.Collect();
        }
        // タイムラプスジョブ：　TopStageHeat
        private void IncubatorHeatRetention(Job job)
        {
            var imagingProtocol = MainViewModel.Current.MeasurementSetting.Protocol;
            // The minimum gap before the next time point is 5 minutes with a water immersion lens
            // and 1 minute otherwise.
            int notFastTimeMinute = MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens.Immersion == ImmersionType.Water ? 5 : 1;
            // The stage moves only for a non-fast timelapse whose next job begins at least that
            // gap away and that is not at its last time point. A water lens with the next job 3
            // minutes away returns without moving.
            if (!(imagingProtocol.TimelapsSetting.TimelapseSelectType != ETimelapseSelectType.Fast && // 非高速タイムラプス
                !(job.NextBeginTime.Subtract(DateTime.Now).TotalMinutes < notFastTimeMinute) && // 次のインターバルまで時間に余裕がある
                MainViewModel.Current.MeasurementContextViewModel.LastTimePoint != imagingProtocol.TimelapsSetting.SelectedIteration)) // 最後の取込回とはことなる
            {
                return;
            }
            MoveStageCenter();
        }

        public static void MoveStageCenter()
        {
            // Any device exception is logged and swallowed, so a failed move does not stop the
            // recording.
            try
            {
                var deviceManager = MainViewModel.Current.DeviceManager;
                var extDeviceManager = MainViewModel.Current.ExtendedDeviceManager;

                // 水没レンズなら引き脱待ち中の場合、対物を上げてから、ステージとZ軸を退避する。
                if(MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens.Immersion == ImmersionType.Water)
                {
                    // A water immersion lens in the Disconnected state is raised before the stage
                    // and Z axis move.
                    var index = (WIL)MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens.WaterImmersionLensIndex.Value;
                    if (extDeviceManager.DeviceWaterImmersionLens.GetState(index) == WILState.Disconnected)
                    {
                        extDeviceManager.DeviceWaterImmersionLens.SetActionMode(index, WILActionMode.Up);
                    }
                }
                // The cached stage position is invalidated before the moves. Z goes to its top
                // mechanical end before the stage moves, then to the software upper limit for all
                // objectives.
                deviceManager.StageModel.InvalidateStagePosition();
                deviceManager.DeviceZMotor.SetPos(IZMotor_Pos.TopMechanicalEnd);
                deviceManager.DeviceStage.SetPos(0, IStage_Pos.MECHA_MAX);
                deviceManager.DeviceZMotor.SetPos(IZMotor_Pos.SoftwareUpperLimitAllObjective);
            }
            catch (Exception e)
            {
                Provider.Current.WriteLog(
                    new TraceLog() { Information = "MoveStageCenter:" + e.ToString() });
            }
        }

        LowTempLensEscape lowTempLensEscape = new LowTempLensEscape();

        private bool CheckSettingWithStartRecording(ExperimentViewModel experimentViewModel,
            MeasurementContextViewModel measurementContext, SettingProvider setting, bool isResume, bool isRetry)
        {
            bool ret;
            // The folder and plate dialog is skipped when the user setting hides it, in live
            // recording, in target search, in flat field calibration mode, and on resume or retry.
            // Otherwise only an accepted dialog (true from ShowDialog) applies its values and lets
            // recording continue; false or null cancels.
            if ((setting.User.OtherUserParameters.IsShownSaveSettingWindowAtRec == false ||
                measurementContext.OperationMode.Status == EOperationMode.LiveRecording ||
                measurementContext.ProtocolOperationMode.Status == EProtocolOperationMode.TargetSearch ||
                setting.StitchParameter.FlatFieldCorrectionMode == EFlatFieldCorrection.Calibration) ||
                isResume || isRetry)
            {
                ret = true;
            }
            else
            {
                var folderAndPlateSettingViewModel = new FolderAndPlateSettingViewModel(experimentViewModel);
                var folderAndPlateSettingWindow = new FolderAndPlateSettingWindow()
                {
                    Owner = Application.Current.MainWindow,
                    DataContext = folderAndPlateSettingViewModel
                };

                var nullable = folderAndPlateSettingWindow.ShowDialog();
                if (nullable.HasValue && nullable.Value)
                {
                    folderAndPlateSettingViewModel.UpdateViewModel();
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }
        public static void ValidateZAnalysisType(ProtocolProvider protocolProvider, Measurement measurement)
        {
            // Gets the save setting actually used for the slice count and maps the analysis Z
            // target through it. When the mapped target differs, it is written back with a
            // matching Z series item and the unchanged T series items, and the user is warned only
            // when analysis runs.
            int measurementZSlice = measurement.ImagingProtocol.Protocol.ZSetting.Slices;
            SaveImageFileInfo usingSaveSetting = measurement.ImagingProtocol.Protocol.ImageFileInfo.GetActualSaveSetting(measurementZSlice);

            ZTargetType template_ztarget = protocolProvider.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget; // Analysisで行われた設定
            ZTargetType using_ztarget = ProtocolProvider.GetAnalysisZTarget(template_ztarget, usingSaveSetting);
            if (template_ztarget != using_ztarget)
            { // 両方の時ではないときには、反転しているので、それに併せて、Z設定のチェックも設定する
                var v = protocolProvider.Analysis.AnalysisProtocol.AnalysisSequenceSetting;
                string item = ProtocolProvider.GetAnalysisZSeriesItem(v.ZSeries, usingSaveSetting);
                protocolProvider.Analysis.UpdateUpdateAnalysisSequenceSetting(v.FiledAnalysis, using_ztarget, item,
                    v.TSeries.Items, false);
                bool runFlag = protocolProvider.Analysis.AnalysisProtocol.DoAnalyze;
                ShowChangeZAnalysisTypeMessage(template_ztarget, using_ztarget, runFlag);
            }
        }
        /// <summary>
        /// With showDialog false nothing happens, not even the log entry.
        /// </summary>
        internal static void ShowChangeZAnalysisTypeMessage(ZTargetType zTarget, ZTargetType changeZTarget, bool showDialog = true)
        {
            string oldZTarget = ProtocolProvider.ToString(zTarget);
            string newZTarget = ProtocolProvider.ToString(changeZTarget);
            if (showDialog)
            {
                string changeValueMessage = string.Format(Resources.MSG_CommandDefine_ZAnalysisType_WarningMSG2, oldZTarget, newZTarget);
                string changeMessage = Resources.MSG_CommandDefine_ZAnalysisType_WarningMSG1 + Environment.NewLine + changeValueMessage;

                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow,
                     changeMessage, Resources.COMMON_MSG_Warning,
                     MessageBoxButton.OK,
                     MessageBoxImage.Exclamation, MessageBoxResult.OK);
                Provider.Current.WriteLog(new TraceLog { Information = "ValidateZAnalysisType:Change " + oldZTarget + " to " + newZTarget + "." });
            }
        }
        public static void CheckProtocolAtStartRecording(ProtocolProvider protocolProvider, EquipmentProvider equipmentProvider, SettingProvider setting)
        {
            // Raises warning alarms only; nothing here stops the recording. Soft focus on a
            // confocal fluorescence channel lit by a lamp with binning above 1 gives
            // WARN_SOFT_FOCUS.
            var imagingProtocol = protocolProvider.Imaging.Protocol;
            if (imagingProtocol.FocusSetting.IsSoftFocusEnabled)
            {
                var channel = ActionListMaker.GetSoftFocusChannel(imagingProtocol);
                var sfMethodParam = ActionListMaker.GetSFMethodParameter(channel, imagingProtocol.FocusSetting.SFParameter, equipmentProvider.MachineType);
                if (channel.Method.AsBase() == MethodType.ConfocalFluorescence && channel.LightSource.Type == LightSourceType.Lamp && sfMethodParam.Binning > 1)
                {
                    Provider.Current.RaiseAlarm(AlarmDefines.WARN_SOFT_FOCUS, true, new EDialogButton[] { EDialogButton.OK }, null);
                }
            }

            if (setting.User.CV8kMetadataParameter.IsOutput)
            {
                ICameraAccessor cam = protocolProvider.MeasurementProtocol.ImagingProtocol.ChannelList.First().CameraSetting.Camera;
                bool isStitch = setting.StitchParameter.IsWritingStitchedImageEnabled;
                // Crop sizes are 0 when stitched images are written; otherwise they are device
                // pixels minus effective pixels, so 2048 and 2000 give 48.
                int cropWidth = isStitch ? 0 : cam.DeviceEffectiveHorizontalPixels_pixel - cam.EffectiveHorizontalPixels_pixel;
                int cropHeight = isStitch ? 0 : cam.DeviceEffectiveVerticalPixels_pixel - cam.EffectiveVerticalPixels_pixel;
                var result = CV8kMetadataManager.CheckOutputCVFormat(setting.System, setting.User, protocolProvider.MeasurementProtocol, cropWidth, cropHeight);
                if (result != null)
                {
                    // A non-null result from the metadata format check is raised as an alarm with
                    // an OK button.
                    Provider.Current.RaiseAlarm(result.Value, true, new EDialogButton[] { EDialogButton.OK }, null);
                }
            }
        }

        internal static bool CheckInterlock(Type commandType)
        {
            // An interlock value of 1 cancels the start, and the log names the calling command's
            // type.
            bool ret = MainViewModel.Current.DeviceManager.DeviceUtility.GetInterlock() == 1;
            if (ret)
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = commandType.ToString(),
                    MethodName = "CheckInterlock()",
                    Information = "Canceled due to interlock."
                });
            }
            return ret;
        }

        public void ResetCommandResult()
        {
            // Clears the shared result; Execute calls it only when starting from Idle.
            ResultAtLast.Reset();
        }
    }
}
