/*
 * Starts a timelapse recording from the operation window, or resumes a paused one. CanExecute
 * enables the command only when the measurement status, equipment state, interlock, plate ID and
 * field count all allow it. Execute then runs a series of checks: the settings window, folder
 * dividing, disk space, folder, analysis and post-process validation, and measurement folder
 * readiness. Any failing check returns before the recording state is set. After the checks it
 * switches the shared view models to recording, builds or keeps the timelapse jobs on the
 * sequencer, writes the start files and calls StartMeasurement. OnExitRecordingEvent reverts the
 * start-time GC and thread-pool settings and raises ExitRecording.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Correction;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema.V140;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.GlovalResource.Properties;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Dialog実行
    /// </summary>
    public partial class StartRecordingCommand : ICommand, ICanExecutUpdate
    {
        /// <summary>
        /// Retry Measurement で使われるパラメーター
        /// </summary>
        public const string Retry_Measurement_Parameter = "Retry Measurement";
        /// <summary>
        /// 模様で使われる、コマンド結果
        /// </summary>
        internal CommandResult ResultAtLast
        {
            // Returns the one instance held in isResultAtLast. Execute resets it only when
            // starting from Stop. It writes NG with a message when the folder dividing, storage,
            // validation or folder-ready check cancels the start. Cancelling the settings window
            // returns without touching it.
            get { return this.isResultAtLast; }
        }
        /// <summary>
        /// 模様で使われる、コマンド結果
        /// </summary>
        private CommandResult isResultAtLast = new CommandResult();

        private LowTempLensEscape lowTempLensEscape = new LowTempLensEscape();

        /// <summary>
        /// 記録終了時
        /// </summary>
        public event Action ExitRecording = () => { };
        /// <summary>
        /// Both events start with an empty handler, so RaiseCanExecuteChanged and
        /// OnExitRecordingEvent can invoke them without a null check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };
        /// <summary>
        /// Lets callers make WPF query CanExecute again after the state that CanExecute reads has
        /// changed.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            this.CanExecuteChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Returns false when no sample container is selected or every well is ignored. Otherwise
        /// all of these must hold at once: status Stop or Pause, an objective lens present, at
        /// least one field, equipment Ready, interlock OFF, no FPS error and a non-empty plate ID.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            var mainViewModel = OperationWindowICM.ViewModels.MainViewModel.Current;
            var measureContextViewModel = mainViewModel.MeasurementContextViewModel;

            var experiment = measureContextViewModel.SelectedSampleContainer;
            if (experiment == null)
            {
                return false;
            }

            if (mainViewModel.MeasurementSetting.Protocol.IsAllWellIgnored)
            {
                return false;
            }

            // TotalFieldCount comes from ImagingProtocol.GetTotalField, so a protocol with zero
            // fields keeps the command disabled.
            bool existTimelapseTarget = TotalFieldCount > 0;

            // Pause is accepted because Execute treats a paused measurement as a resume rather
            // than a fresh start.
            return (mainViewModel.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Stop || mainViewModel.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Pause)
                && mainViewModel.DeviceManager.MSRevolverModel.CurrentObjectiveLens != null
                && existTimelapseTarget
                && measureContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Ready
                && measureContextViewModel.InterlockStatus.Status == EInterlockStatus.OFF
                && OperationWindowICM.ViewModels.MainViewModel.Current.TimelapsConditionViewModel.HasFPSError == false
                && !string.IsNullOrEmpty(OperationWindowICM.ViewModels.MainViewModel.Current.ExperimentViewModel.PlateID);
        }
        /// <summary>
        /// Runs the pre-start checks in order and stops at the first one that fails. It then
        /// prepares either a resume (status Pause) or a new measurement (status Stop) before
        /// starting the sequencer. Passing the Retry_Measurement_Parameter string marks the call as
        /// a retry, which here only skips the settings window.
        /// </summary>
        public void Execute(object parameter)
        {
            // A null parameter is logged as an empty string.
            Provider.Current.WriteLog(new FrameWorkService.TraceLog()
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString()
            });

            var mainViewModel = MainViewModel.Current;
            var measureContextViewModel = mainViewModel.MeasurementContextViewModel;
            var settingProvider = mainViewModel.AppModel.SettingProvider;

            var equipmentProvider = AppModel.CurrentInstance.EquipmentProvider;
            var experimentProvider = AppModel.CurrentInstance.Experiment;
            var imagingProtocolProvider = mainViewModel.MeasurementSetting;
            var protocolProvider = mainViewModel.ProtocolProvider;
            var postProcessProvider = AppModel.CurrentInstance.PostprocessProvider;

            var measurment = AppModel.CurrentInstance.Experiment.CurrentMeasurement;

            // This is captured before the status is switched to Recording further down, so the
            // resume branch is still chosen after that change.
            bool isResume = mainViewModel.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Pause;
            bool isRetry = (parameter as string) == Retry_Measurement_Parameter;
            // Shows the folder and plate settings window when required. If the user cancels,
            // Execute returns without logging or updating ResultAtLast.
            if(!this.CheckSettingWithStartRecording(mainViewModel.ExperimentViewModel, measureContextViewModel, settingProvider, isResume, isRetry))
            {
                return;
            }
            
            // Execute直前の動作モードがTrialだったら実行結果エレメントをクリアします.
            if (mainViewModel.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Stop)
            {
                // Only a fresh start clears earlier results; a resume keeps what the paused run
                // already recorded.
                this.ResultAtLast.Reset();
            }

            // 記録異常
            string errorMessageFolderDividingError = string.Empty;
            // Refuses a Field timelapse combined with folder dividing per time point. The helper
            // has already shown its own dialog, so only the log entry and the NG result are
            // written here.
            if (this.IsFolderDividingNG(ref errorMessageFolderDividingError))
            {
                Provider.Current.WriteLog(new FrameWorkService.TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "Execute()",
                    Information = "Canceled. " + errorMessageFolderDividingError,
                });

                this.ResultAtLast.UpdateResult(
                    CommandResultType.NG, "Canceled. " + errorMessageFolderDividingError);
                return;
            }
            // 記録異常
            if (this.IsDataSizeOverStrage())
            {
                // The storage check has already shown its dialog with the estimated size and free
                // space before this cancels the start.
                Provider.Current.WriteLog(new FrameWorkService.TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "Execute()",
                    Information = "Canceled. Is not enough disk free.",
                });

                this.ResultAtLast.UpdateResult(
                    CommandResultType.NG, "Canceled. Is not enough disk free." + errorMessageFolderDividingError);
                return;
            }

            // The three checks below form an else-if chain, so at most one error is reported. The
            // save folder is checked first, then analysis validation when analysis is enabled,
            // then post-process validation when a post-process list exists.
            string errorSource = null;
            Exception errorException = null;
            string postProcessErrorMessage = null; // Cpp用設定か記録後処理のエラーメッセージ

            // 記録フォルダー名
            string unableReason;
            if (Experiment.CanSelectExperimentFolder(experimentProvider.ExperimentFolderPath, out unableReason) == false)
            {
                errorSource = "Save Folder Error";
                errorException = new Exception(unableReason);
            }
            // 解析Pluginの異常
            else if (protocolProvider.MeasurementProtocol.AnalysisProtocol != null &&
                protocolProvider.MeasurementProtocol.AnalysisProtocol.DoAnalyze &&
                protocolProvider.ValidationOfAnalysis(out errorException) == false)
            {
                errorSource = "Analysis Protocol Error";

                // Validation can fail without supplying an exception, so a generic one is created
                // to keep the report and message box below working.
                if (errorException == null)
                {
                    errorException = new Exception("Failed validation.");
                }
            }
            // Cpp用設定か記録後処理の異常
            else if (protocolProvider.MeasurementProtocol.PostProcessList != null &&
                postProcessProvider.Validate(experimentProvider.ExperimentFolderPath, protocolProvider.MeasurementProtocol.PostProcessList, ref postProcessErrorMessage) == false)
            {
                errorSource = "CellPathfinder setting or Post-Acquisition Error";
                errorException = new Exception(postProcessErrorMessage);
            }
            // One report path serves all three checks: log the handled exception, show a blocking
            // message box with the source as caption, and record NG with the same message.
            if (errorException != null)
            {
                // ロギング
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = errorSource,
                    InnerException = errorException
                });

                // メッセージボックス出力
                mainViewModel.ShowMessageBox(Application.Current.MainWindow, errorException.Message, errorSource, MessageBoxButton.OK, MessageBoxImage.Hand, false);

                // 模様用コマンド結果
                this.ResultAtLast.UpdateResult(CommandResultType.NG, errorException.Message);
                return;
            }

            // Z解析設定の検証
            ValidateZAnalysisType(protocolProvider, measurment);


            // 測定フォルダの準備ができていなければ中断する
            if (mainViewModel.AppModel.Experiment.IsMeasurementFolderReady(true) == false)
            {
                // A false result cancels the start even though ValidateZAnalysisType above may
                // already have rewritten the analysis Z target.
                this.ResultAtLast.UpdateResult(CommandResultType.NG, "Measurement folder is not ready.");
                return;
            }

            // [OUTPUT 06.Plugin設定ファイル(Protocol_Measurement.xml)]のファイル出力を行う
            mainViewModel.ViewerViewModel.SetMeasurementProtocol();

            // 状態を記録中にする
            measureContextViewModel.RecordingMode.Status = ERecordingMode.Playing;
            // From here on the start is committed. The completion and exit flags are cleared so
            // state from a previous run does not carry into this one.
            measureContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Recording;
            measureContextViewModel.HasCompleted = false;
            measureContextViewModel.HasForcedRecordingExit = false;
            measureContextViewModel.HasStopedRecording = false;
            measureContextViewModel.HasExceptionExit = false;

            // ImageStackMerge モデルに、自動ガベージコレクションを行っていいかの設定を行う。
            ImageStackMerge.isUpdateGCCorrectCounter = !protocolProvider.Imaging.IsFastTimelapse ||
                settingProvider.System.SequentialAcquisitionParameter.IsEnableGCFromViewer;

            // Passes the fast timelapse flag. OnExitRecordingEvent calls the same method with
            // false when recording ends.
            settingProvider.SetThreadPoolMinThreads(protocolProvider.Imaging.IsFastTimelapse);

            // 記録するソース
            IRecordable recordable = mainViewModel.MainCommands.MeasurementSequencer;

            // Both paths set this to the protocol's full iteration count.
            measureContextViewModel.TotalTimePoint = imagingProtocolProvider.Protocol.TimelapsSetting.SelectedIteration;

            if (isResume)
            {
                // RecordingMode.Status was set to Playing just above, so the existing recording
                // items are switched using that mode.
                AppModel.CurrentInstance.Experiment.ChangeCurrentMeasurementRecordingItems(measureContextViewModel.RecordingMode.Status);

                // With an event list, the sequencer interval stays as it was at pause; only a
                // plain timelapse takes the interval from the protocol again.
                if (imagingProtocolProvider.Protocol.TimelapsSetting.TimelapsEventList.Count == 0)
                    recordable.Interval = MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.Interval;

                // T_Count is set to the protocol's full iteration count, the same value
                // InitializeTimeLapse gives it on a new start.
                measureContextViewModel.FootPrintCursor.T_Count = imagingProtocolProvider.Protocol.TimelapsSetting.SelectedIteration;

                MainViewModel.Current.StatusNoticeViewModel.UpdateRemainingTimeToRecording();

                // Timelapsのジョブを作る
                this.ResumeTimeLapse(recordable);

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Recording Resumed"
                });
            }
            else
            {
                // CheckProtocolAtStartRecording has no return value, so Execute does not branch on
                // any alarm it raises.
                CheckProtocolAtStartRecording(protocolProvider, equipmentProvider, settingProvider);

                // 記録開始時の時間
                var measurement = AppModel.CurrentInstance.Experiment.CurrentMeasurement;
                // A new start gets three new identifiers; a resume keeps the ones from the paused
                // run.
                measurement.MeasurementUUID = Guid.NewGuid();
                measurement.MeasurementUUID_OmeSum = Guid.NewGuid();
                measurement.MeasurementUUID_OmeMip = Guid.NewGuid();

                // Cpp状態を記録中に変更
                postProcessProvider.ChangeCVPPStatus(CVPPMode.CVPP_start);

                // 撮影枚数の初期化
                measureContextViewModel.TotalImageCount = 0;

                // The end time starts equal to the current time. When no analysis runs, the
                // analysis end time is copied from it just below.
                measureContextViewModel.Source.MeasurementEndTime = DateTime.Now;

                if(imagingProtocolProvider.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Field)
                {
                    // A Field timelapse restarts its last time point counter from 0.
                    measureContextViewModel.LastTimePoint = 0;
                }

                if (measurment.Protocol.MeasurementProtocol.AnalysisProtocol == null || !measurment.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze)
                {
                    measureContextViewModel.Source.AnalysisEndTime = measureContextViewModel.Source.MeasurementEndTime;
                }

                // Creates the recording items with the Playing mode, whereas the resume path
                // changes the existing ones.
                AppModel.CurrentInstance.Experiment.MakeRecordingItems(measureContextViewModel.RecordingMode.Status);

                recordable.Interval = MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.Interval;

                // Sets the cursor counts and gives the sequencer new timelapse jobs, after the
                // interval has been taken from the protocol.
                this.InitializeTimeLapse(recordable);

                // Deliver(画像送り)で行うActionの設定
                MainViewModel.Current.MainCommands.InitializeSequencer();

                // Deliver(画像送り)を有効にしてブロックが進むようにする
                MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToImageWriter = true;

                // 計測中 の[解析]を行う場合
                if (measurment.Protocol.MeasurementProtocol.AnalysisProtocol != null && measurment.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze)
                {
                    // Analysis mode, the analysis delivery flag and the error handler are set only
                    // when the protocol asks for analysis during measurement. Otherwise the
                    // analysis window state is reset instead.
                    measureContextViewModel.AnalysisMode.Status = EAnalysisMode.Analyzing;

                    //  解析のdelivery(画像送り)を有効にしてブロックが進むようにする
                    MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToAnalysis = true;

                    //  解析のdelivery(画像送り)先の画像解析対象で記録時に解析出来ないブロックがあればエラーが出て終了するイベントを追加
                    MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.ImageDelivererForAnalysis.ErrorOccurredImageAnalyzer += MainViewModel.Current.MainCommands.ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer;
                }
                else
                {
                    // 解析ウィンドウ表示系のみのstart
                    MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(false);
                }

                // 表示系のModel初期化と遮断
                MainViewModel.Current.ViewerViewModel.ResetModels();


                // The three thumbnail charts refresh their columns for the new protocol before the
                // sequencer is started at the end of Execute.
                MainViewModel.Current.ThumbnailChartViewModel1.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel2.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel3.UpdateColumnList();

                MainViewModel.Current.WellTableViewModel.InitializeWellInformation();

                MainViewModel.Current.FeatureTableViewModel.ResetData();

                // Opens the measurement log in a Log subfolder of the current measurement's
                // recording items folder, then writes the start entry.
                var logFolder = Path.Combine(AppModel.CurrentInstance.Experiment.CurrentMeasurement.RecordingItemsFolderName, "Log");
                Provider.Current.OpenMeasurementLog(logFolder);

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Recording Started"
                });
            }

            // 記録内容とメソッドの内容を比較して、MismatchesReason.txtを出力・保存
            MeasurementResultsWriter measurementResultsWriter = new MeasurementResultsWriter();
            // Start files are written on both the resume and the new path, with the current ISI
            // temperature and the image acquisition object passed along.
            measurementResultsWriter.SaveFilesOfMeasurementStart(
                experimentProvider,
                measurment,
                AppModel.CurrentInstance.EquipmentProvider,
                settingProvider,
                MainViewModel.Current.EquipmentStatusViewModel.ISITemperature,
                MainViewModel.Current.MainCommands.ImageAcquisition);
            // The status passed here is Recording, set earlier in this method.
            measurementResultsWriter.SaveFilesOfAnalysisStart(experimentProvider.ExperimentFolderPath, measurment, settingProvider, measureContextViewModel.MeasurementStatus.Status);

            // 測定データのプレビュー領域をクリアする.
            var previewData = measureContextViewModel.MeasurementPrevirewData;
            // Preview stacks are cleared on a resume as well as on a new start, just before the
            // sequencer starts.
            previewData.ClearChannelImageStacks();

            // Recordableのメソッドを実行
            recordable.StartMeasurement();
        }
        /// <summary>
        /// Sets the GC counter flag back to true and the thread pool minimum back to its non-fast
        /// setting. These match the values Execute chooses for a non-fast timelapse. It then
        /// notifies ExitRecording subscribers.
        /// </summary>
        public void OnExitRecordingEvent()
        {
            //ImageStackMerge モデルに、自動ガベージコレクションを行ってはいけないことを通知する
            ImageStackMerge.isUpdateGCCorrectCounter = true;
            MainViewModel.Current.AppModel.SettingProvider.SetThreadPoolMinThreads(false);

            this.ExitRecording();
        }
        /// <summary>
        /// 記録異常
        /// </summary>
        private bool IsFolderDividingNG(ref string message)
        {
            // Starts as refused. Only the All case, and the three listed dividing methods under
            // Field, clear it.
            bool notCanRecording = true;
            message = String.Empty;

            switch (MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.TimelapseSelectType)
            {
                case ETimelapseSelectType.All:
                    {
                        notCanRecording = false;
                        break;
                    }
                case ETimelapseSelectType.Field:
                    {
                        switch (MainViewModel.Current.UserSetting.OtherUserParameters.FolderDividingMethod)
                        {
                            case EFolderDividingMethod.NewPlateFolderPerWell:
                            case EFolderDividingMethod.NewPlateFolder:
                            case EFolderDividingMethod.NewFolderPerPlane:
                                {
                                    notCanRecording = false;
                                    break;
                                }
                            // Dividing per time point is refused for a Field timelapse, and the
                            // resource message explains this in the dialog.
                            case EFolderDividingMethod.NewFolderPerTimePoint:
                                {
                                    notCanRecording = true;
                                    message = Resources.DisableFolderDividingByTimePointUsingFastTimelapse;
                                    break;
                                }
                        }
                        break;
                    }
            }

            // 撮影NGの警告を表示してストップ
            if (notCanRecording)
            {
                // Shown through the RaiseDialogMessage delegate with a callback that ignores the
                // result; only the return value makes Execute stop.
                this.RaiseDialogMessage(new DialogMessage(this, message, (r) => { })
                {
                    Caption = "Check of folder structure",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Asterisk,
                });
            }

            // True means recording must not start.
            return notCanRecording;
        }
        /// <summary>
        /// 空き容量が対象以上か判定します.
        /// </summary>
        public bool IsDataSizeOverStrage()
        {
            // Estimates whether the disk holding the experiment folder can take the rest of the
            // run. If not, it shows a storage dialog and returns true.
            var measurementStatus = MainViewModel.Current.MeasurementViewModel.MeasurementStatus;

            var measurementContext = MainViewModel.Current.MeasurementContextViewModel;

            var experiment = AppModel.CurrentInstance.Experiment;

            var protocol = MainViewModel.Current.MeasurementSetting.Protocol;

            // 記録回数
            // 測定モードで 一時停止 ⇒　記録再開した場合は、記録回数 は 一時停止したサイクル番号 から 記録予定のループ回数　になる
            int timeIteration =
                measurementStatus == EMeasurementStatus.Pause ?
                protocol.TimelapsSetting.SelectedIteration - measurementContext.FootPrintCursor.T_Count + 1 :
                protocol.TimelapsSetting.SelectedIteration;

            double enableSizeAndBackupSize;
            double remainingReciprocal;
            // Also outputs the requested size including backup and the remaining value used in the
            // message. Example: 10 iterations paused with T_Count 4 gives 10 - 4 + 1 = 7 cycles to
            // check.
            var isNotEnoughFree = !EstimateIndexCalculater.IsEnoughStorageFree(
                protocol, experiment, timeIteration,
                out enableSizeAndBackupSize, out remainingReciprocal);

            // 通知
            if (isNotEnoughFree)
            {
                // 計測で得られる推定画像数を取得する.
                var imageCount = EstimateIndexCalculater.GetImagesCountAndSizePer1Time(protocol).Item1 * timeIteration;

                // 残量を取得
                var root = Path.GetPathRoot(experiment.ExperimentFolderPath).Trim(new char[] { '\\' });


                // The drive root has its backslashes trimmed, so "C:\" is shown as "C:". The
                // formatted size parts are joined and followed by "B".
                var remainingSize = SIValue.GetFormedText(remainingReciprocal);
                var remaining = string.Format("({0}) {1}{2}B.",
                    root,
                    remainingSize.Item1,
                    remainingSize.Item2);

                var alertMessage = Resources.NotEnoughDiskFreeToRec;
                var totalReuqestSize = SIValue.GetFormedText(enableSizeAndBackupSize);

                // The {0:#,#} format groups thousands, so 12345 images appear as "12,345"; a count
                // of 0 prints as an empty string.
                var details = string.Format("Total Images: {0:#,#} ({1}{2}B)  /  Disk Free: {3}", imageCount,
                    totalReuqestSize.Item1, totalReuqestSize.Item2,
                    remaining);

                // The margin is computed for the experiment folder and added as a third line of
                // the dialog text.
                var margin = SIValue.GetFormedText(EstimateIndexCalculater.GetMargin(experiment.ExperimentFolderPath));

                var notifyMessage = alertMessage + Environment.NewLine + details + Environment.NewLine
                    + "(margin " + margin.Item1 + margin.Item2 + "B)";

                this.RaiseDialogMessage(
                    new DialogMessage(this, notifyMessage, (r) => { })
                    {
                        Caption = "Storage Check",
                        Button = MessageBoxButton.OK,
                        Icon = MessageBoxImage.Asterisk,
                    });
            }

            return isNotEnoughFree;
        }
        /// <summary>
        /// Defaults to a no-op. If no handler is assigned, the checks still return their result but
        /// show nothing.
        /// </summary>
        private Action<DialogMessage> raiseDialogMessage = (dlgmsg) => { };
        public Action<DialogMessage> RaiseDialogMessage
        {
            get { return this.raiseDialogMessage; }
            set { this.raiseDialogMessage = value; }
        }

        /// <summary>
        /// すべての測定対象チャネルが ｾﾝﾀｰ1 かどうか
        /// </summary>
        private bool IsAllChannelCenter1()
        {
            // All returns true on an empty channel list, which also gives a Z count of 1.
            return MainViewModel.Current.MeasurementSetting.Protocol.EnabledChannels.All(ch => ch.ZParameter.ZStackMode == EChannelZStackMode.CurrentPosition);
        }

        public int TotalFieldCount
        {
            get
            {
                // Computed from the current protocol on each read, not cached.
                return ImagingProtocol.GetTotalField(MainViewModel.Current.MeasurementSetting.Protocol);
            }
        }
        /// <summary>
        /// Sets the footprint cursor sizes for Z, wells, channels and time points and moves it to
        /// the first position. It then gives the worker a new job sequence built with true as the
        /// first argument.
        /// </summary>
        private void InitializeTimeLapse(IRecordable worker)
        {
            var mainViewModel = MainViewModel.Current;
            var footPrintCursor = mainViewModel.MeasurementContextViewModel.FootPrintCursor;

            var imagingProtocolProvider = mainViewModel.MeasurementSetting;
            var settingProvider = mainViewModel.AppModel.SettingProvider.System;

            // When every channel stays at the current position, only one Z slice is counted
            // regardless of ZSetting.Slices.
            if (IsAllChannelCenter1())
            {
                footPrintCursor.Z_Count = 1;
            }
            else
            {
                footPrintCursor.Z_Count = imagingProtocolProvider.Protocol.ZSetting.Slices;
            }

            footPrintCursor.W_Count = imagingProtocolProvider.Protocol.EnabledWells.Count;
            footPrintCursor.C_Count = imagingProtocolProvider.Protocol.EnabledChannelsCount;
            footPrintCursor.T_Count = imagingProtocolProvider.Protocol.TimelapsSetting.SelectedIteration;
            footPrintCursor.InitToFirst();

            var jobs = this.MakeTimelapsSequence(true, worker);
            worker.TimelapsJobs = jobs;
        }
        /// <summary>
        /// 一時停止時の記録再開
        /// </summary>
        private void ResumeTimeLapse(IRecordable worker)
        {
            // 中断中のTimelapsSequenceは捨てて、MakeTimeLapsSequenceする
            if (MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.All)
            {
                // For an All timelapse, the paused sequence is replaced by one built with false as
                // the first argument, unlike a new start.
                var jobs = this.MakeTimelapsSequence(false, worker);
                worker.TimelapsJobs = jobs;
            }
            // 中断中のTimelapsSequenceがフィールドに対し作られている場合は、Topステージのヒーター位置だけ初期化
            else
            {
                // The worker keeps its existing jobs; only the heater position is reset.
                this.InitializeTopStageHeaterPosition();
            }
        }
        /// <summary>
        /// 最初のジョブ開始時のハンドラを追加
        /// </summary>
        private void SetOnJobBeginOfFirst(Job job)
        {
            // A null job is ignored.
            if (job == null)
            {
                return;
            }

            // Adds InitializeTopStageHeaterPosition to the job's begin handlers, so the heater
            // position is reset when that job begins.
            job.OnJobBegin.Add(this.InitializeTopStageHeaterPosition);
        }
        
        /// <summary>
        /// TopStageのHeater位置を初期化します.
        /// ε対応で挿入した
        /// </summary>
        private void InitializeTopStageHeaterPosition()
        {
            // Does nothing unless the equipment configuration includes the temperature control
            // unit.
            if (AppModel.CurrentInstance.EquipmentProvider.Config.OptionUnitsICM.IsTemperatureControlUnit)
            {
                Welbetor.LS.ICM.ActionList.ActionComponents.ActionItemTemperature.InitializeTopStageHeaterPosition(
                    MainViewModel.Current.DeviceManager.DeviceTopTopStageHeater);
            }
        }

        /// <summary>
        /// 環境情報を問い合わせ、GCを実行します.
        /// </summary>
        public void QueryEnvInfoAndGC()
        {
            // Requests environment and equipment status with a null parameter, then forces a full
            // garbage collection.
            MainViewModel.Current.EquipmentStatusViewModel.GetEnvironmentCommand_Execute(null);
            MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_Execute(null);

            GC.Collect();
        }
        /// <summary>
        /// Returns true to continue recording and false when the user cancels the window.
        /// </summary>
        private bool CheckSettingWithStartRecording(
            ExperimentViewModel experimentViewModel, 
            MeasurementContextViewModel measurementContext,
            SettingProvider setting,
            bool isResume, 
            bool isRetry)
        {
            // 設定ウィンドウを表示しない場合は記録続行
            if (!(setting.User.OtherUserParameters.IsShownSaveSettingWindowAtRec &&
                measurementContext.OperationMode.Status != EOperationMode.Acquisition &&
                setting.StitchParameter.FlatFieldCorrectionMode != EFlatFieldCorrection.None) ||
                isResume || isRetry)
            {
                // The window is skipped on resume or retry. It is also skipped when any of these
                // is false: the user setting to show it, an operation mode other than Acquisition,
                // a flat-field correction mode other than None. In Acquisition mode, for example,
                // it is never shown.
                return true;
            }

            // 記録開始時のウィンドウを作成
            var viewModel = new FolderAndPlateSettingViewModel(experimentViewModel);
            // ShowDialog is modal with the main window as owner, so Execute waits here.
            var window = new FolderAndPlateSettingWindow()
            {
                Owner = Application.Current.MainWindow,
                DataContext = viewModel,
            };

            // 画面表示
            var result = window.ShowDialog();

            // OKの場合は記録続行
            if (result.HasValue && result.Value)
            {
                // Only OK pushes the edits back through UpdateViewModel. Closing any other way
                // returns false, because ShowDialog then gives false or null.
                viewModel.UpdateViewModel();
                return true;
            }
            // キャンセルなら記録中断
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Compares the analysis Z target with what the actual save setting for the configured
        /// slice count allows. When they differ, it rewrites the analysis sequence setting with the
        /// new target and Z series name, keeping the field analysis and T series items.
        /// </summary>
        public static void ValidateZAnalysisType(ProtocolProvider protocolProvider, Measurement measurement)
        {
            // 連結数をとる
            int zLevel = measurement.ImagingProtocol.Protocol.ZSetting.Slices;
            // The actual save setting depends on the slice count, so the effective Z target can
            // differ from the configured one.
            SaveImageFileInfo saveImageFileInfo = measurement.ImagingProtocol.Protocol.ImageFileInfo.GetActualSaveSetting(zLevel);


            // 設定されているAnalysisのzTargetType
            ZTargetType zTargetType = protocolProvider.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
            // 実際に有効になるzTargetType
            ZTargetType newZTargetType = ProtocolProvider.GetAnalysisZTarget(zTargetType, saveImageFileInfo);

            // プロトコルの値を更新する
            if (zTargetType != newZTargetType)
            {
                var seqSetting = protocolProvider.Analysis.AnalysisProtocol.AnalysisSequenceSetting;
                string newZSeriesName = ProtocolProvider.GetAnalysisZSeriesItem(seqSetting.ZSeries, saveImageFileInfo);
                protocolProvider.Analysis.UpdateUpdateAnalysisSequenceSetting(
                    seqSetting.FiledAnalysis, newZTargetType, newZSeriesName, seqSetting.TSeries.Items, false);


                // The warning and log entry appear only when analysis is enabled, because this
                // flag is passed as showDialog.
                bool doAnalysis = protocolProvider.Analysis.AnalysisProtocol.DoAnalyze;

                ShowChangeZAnalysisTypeMessage(zTargetType, newZTargetType, doAnalysis);
            }
        }

        /// <summary>
        /// Converts both targets to text. When showDialog is false, nothing is shown or logged.
        /// </summary>
        internal static void ShowChangeZAnalysisTypeMessage(ZTargetType zTarget, ZTargetType changeZTarget, bool showDialog = true)
        {
            string zTargetStr = ProtocolProvider.ToString(zTarget);
            string changeZTargetStr = ProtocolProvider.ToString(changeZTarget);

            if (showDialog)
            {
                const string dialogMessage = "Images will not be saved.{0}It changes the \"Z Analysis Setting\" from {1} to {2}.";
                string message = string.Format(dialogMessage, Environment.NewLine, zTargetStr, changeZTargetStr);
                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, false);

                Provider.Current.WriteLog(new TraceLog() { Information = string.Format("ValidateZAnalysisType:Change {0} to {1}.", zTargetStr, changeZTargetStr) });
            }
        }

        public static void CheckProtocolAtStartRecording(ProtocolProvider protocolProvider, EquipmentProvider equipmentProvider, SettingProvider setting)
        {
            ImagingProtocol protocol = protocolProvider.Imaging.Protocol;

            if (protocol.FocusSetting.IsSoftFocusEnabled == true)
            {
                var sfChannel = ActionListMaker.GetSoftFocusChannel(protocol);
                var sfParam = ActionListMaker.GetSFMethodParameter(sfChannel, protocol.FocusSetting.SFParameter, equipmentProvider.MachineType);

                // The soft focus binning alarm is raised only when soft focus is enabled and its
                // channel uses TTL with an LED light source and binning above 1.
                if (sfChannel.Method == MethodType.TTL && sfChannel.LightSource.Type == LightSourceType.LED && sfParam.Binning > 1)
                {
                    AlarmDefines alarm = (AlarmDefines)AlarmDefines.SF_BINNING_VALUE_UPPER_LIMITED;
                    Provider.Current.RaiseAlarm(alarm, true, new EDialogButton[] { EDialogButton.OK }, null);
                }
            }

            // First() requires at least one channel in the measurement protocol's channel list.
            if (setting.User.CV8kMetadataParameter.IsOutput)
            {
                var cameraAccessor = protocolProvider.MeasurementProtocol.ImagingProtocol.ChannelList.First().CameraSetting.Camera;
                var isStitching = setting.StitchParameter.IsWritingStitchedImageEnabled;
                // Offsets are zero when stitched images are written. Otherwise they are the device
                // effective pixels minus the effective pixels, e.g. 2048 - 2000 = 48 horizontally.
                var offsetX_pixel = isStitching ? 0 : cameraAccessor.DeviceEffectiveHorizontalPixels_pixel - cameraAccessor.EffectiveHorizontalPixels_pixel;
                var offsetY_pixel = isStitching ? 0 : cameraAccessor.DeviceEffectiveVerticalPixels_pixel - cameraAccessor.EffectiveVerticalPixels_pixel;

                AlarmDefines? alarmDefine = CV8kMetadataManager.CheckOutputCVFormat(
                                                setting.System, setting.User, protocolProvider.MeasurementProtocol, offsetX_pixel, offsetY_pixel);
                // An alarm is raised only when the output format check returns a value.
                if (alarmDefine.HasValue)
                {
                    Provider.Current.RaiseAlarm(alarmDefine.Value, true, new EDialogButton[] { EDialogButton.OK }, null);
                }
            }
        }
    }
}
