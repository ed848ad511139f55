/*
 * Turns events from the recording, preview, live-recording and analysis workers, and entry and
 * exit events of the measurement and equipment state objects, into status text, job counts,
 * progress percentages, elapsed time and an estimated remaining time, all held by two child view
 * models. Setting MainCommands subscribes the worker handlers, and setting
 * MeasurementContextViewModel subscribes the state and live-image handlers; both must be set
 * before those events fire. A state entry such as Recording or Analyzing calls StartActions, which
 * fully resets the display only once per run, until idle_Entry clears the run flags. The estimate
 * lives in completedTime and workTime. The SetRemainingTimeTo methods recompute them, and the
 * one-second elapsed timer renders them. A second timer shows a countdown while a timelapse waits,
 * and indicator colour changes pass through IsUpdateIndicator.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker.R104;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Util;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class StatusNoticeViewModel : ViewModelBase
    {
        /// <summary>
        /// Shown in the sub-status area by the worker handlers. SetStatusValue compares against
        /// Under_Processing_Message so that the progress control's SubStatus stays blank while
        /// processing.
        /// </summary>
        public const string Stop_Wait_Message = "It will soon stop";
        public const string Under_Processing_Message = "Under processing";
        public const string Completed_Message = "Completed";
        public const string Stop_Completed_Message = "Stop Completed";
        public const string Analysis_Completed_Message = "Analysis Completed";
        public const string Stop_Analysis_Message = "Analysis Stopped";

        /// <summary>
        /// Seconds per job assumed by SetRemainingTimeToJob before any job has finished.
        /// UpdateRemainingTime also waits this many seconds of run time before it rescales
        /// completedTime from elapsed time.
        /// </summary>
        private const int Default_Work_Seconds = 5;
        /// <summary>
        /// Tick periods in seconds, converted to milliseconds when each timer is first created.
        /// Changing them after the timers exist has no effect on those timers.
        /// </summary>
        private double timelapsTimerTickSecond = 1;
        private double elapsedTimerTickSecond = 1;
        /// <summary>
        /// initializedWorkElapsedTime is set at the end of StartActions and cleared by idle_Entry.
        /// While it is true, further StartActions calls only change the status text. The PreAF flag
        /// plays the same role for UpdateParameterFromRecordingPredictionAF.
        /// </summary>
        private bool initializedWorkElapsedTime;
        private bool initializedWorkElapsedTimePreAF;
        /// <summary>
        /// Both timers are created lazily on the first Set...TimerStatus call and are reused
        /// afterwards. The timelapse timer drives the countdown, and the elapsed timer drives both
        /// elapsed and remaining time.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timelapsTimer;
        private System.Windows.Threading.DispatcherTimer elapsedTimer;
        /// <summary>
        /// Time of the previous elapsed-timer tick. It measures how far completedTime must be
        /// pushed forward while a Rec run sits paused past the next timelapse start.
        /// </summary>
        private System.DateTime preTickEventTimeOfElapsedTimer;

        /// <summary>
        /// Estimated seconds per job, or null when there is no per-job estimate yet. While it is
        /// null, UpdateRemainingTime rescales completedTime from elapsed time, and
        /// TimelapseWorker_ProgressChanged builds the first recording estimate.
        /// </summary>
        private double? workTime;

        /// <summary>
        /// Predicted finish time. Null means there is no estimate, and UpdateRemainingTime then
        /// returns without touching the displayed remaining time.
        /// </summary>
        private DateTime? completedTime;

        //ロックオブジェクト
        private object lockObject = new object();

        //全体時間の計算に利用する
        private DateTime timerStartDateTime = DateTime.Now;

        /// <summary>
        /// Throttles fast-time blocking-task messages to one per 200 ms. StartActions resets it to
        /// MinValue so that the first message of a run shows at once.
        /// </summary>
        private DateTime previousFastTimeBlockingTaskShowTime = DateTime.MinValue;

        /// <summary>
        /// Cursor of the last live image. It is null at run start, so the first image always
        /// refreshes the estimate. While waiting, its T value feeds the status bar.
        /// </summary>
        private FootPrintCursor preCursor;
        /// <summary>
        /// Start of timing for the current field. LiveImageUpdated adds the seconds since this
        /// point to allWorkTime and then restarts it.
        /// </summary>
        private DateTime startOneFiledTime;
        /// <summary>
        /// Sum of measured field seconds in a Rec run. Divided by the completed job count, it gives
        /// the average that SetRemainingTimeToRecording uses.
        /// </summary>
        private double? allWorkTime;
        /// <summary>
        /// Fields per time point. It divides job indices into time points and capture positions in
        /// the remaining-time calculations.
        /// </summary>
        private int totalFieldCount;

        /// <summary>
        /// True from NextTimeWaiting or Paused until the next Processing event.
        /// CalcRemainingTimeToRecording uses it to treat the current time point as already
        /// finished.
        /// </summary>
        private bool isWaiting;

        /// <summary>
        /// フラッシュタスク時の企画カウントの一時保存変数
        /// </summary>
        private int tempCompleteJobCount;


        /// <summary>
        /// フラッシュタスク時の企画最大値の一時保存変数
        /// </summary>
        private int tempMaxJobCount;

        /// <summary>
        /// Pre AF中の企画カウントの一時保存変数
        /// </summary>
        private int tempPreAFCompleteJobCount;

        /// <summary>
        /// Pre AF中の企画最大値の一時保存変数
        /// </summary>
        private int tempPreAFMaxJobCount;

        /// <summary>
        /// Backing fields for the public properties. Only the MainCommands and
        /// MeasurementContextViewModel setters have side effects: they subscribe to events.
        /// </summary>
        private MainCommands mainCommands;
        private MeasurementContextViewModel measurementContextViewModel;
        private TimelapseConditionViewModel timelapseConditionViewModel;
        private DateTime nextTimeLapStartingDateTime;

        /// <summary>
        /// Child view models bound by the view. Replacing either through its setter raises
        /// PropertyChanged for the new instance.
        /// </summary>
        StatusNoticeControlViewModel statusNoticeControlViewModel = new StatusNoticeControlViewModel();
        ProgressControlViewModel progressControlViewModel = new ProgressControlViewModel();

        /// <summary>
        /// Starts true and is set true again when the equipment leaves Connected. The next
        /// idle_Entry then forces the default indicator once and clears the flag.
        /// </summary>
        private bool doSetDefaultIndicatorColor = true;

        /// <summary>
        /// The setter subscribes this object's handlers to every worker that MainCommands exposes.
        /// A null value only clears the reference.
        /// </summary>
        public MainCommands MainCommands
        {
            set
            {
                this.mainCommands = value;
                SetMainCommandsEvent();
            }
            get
            {
                return mainCommands;
            }
        }

        /// <summary>
        /// The setter subscribes to state-object entries and exits and to live image updates. A
        /// null value skips the subscription.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            set
            {
                this.measurementContextViewModel = value;
                SetMeasurementContextViewModelEvent();
            }
            get
            {
                return this.measurementContextViewModel;
            }
        }

        /// <summary>
        /// Looks up the active measurement through MainViewModel.Current on every read and discards
        /// the out view model. Most estimate code dereferences its protocol chain.
        /// </summary>
        private Measurement CurrentMeasurement
        {
            get
            {
                MeasurementContextViewModel viewModel;
                return MainViewModel.Current.GetActiveMeasurement(out viewModel);
            }
        }

        public TimelapseConditionViewModel TimelapseConditionViewModel
        {
            set
            {
                this.timelapseConditionViewModel = value;
            }
            get
            {
                return timelapseConditionViewModel;
            }
        }

        /// <summary>
        /// Changes inside the child object raise their own notifications. This setter only notifies
        /// when the whole instance is swapped.
        /// </summary>
        public StatusNoticeControlViewModel StatusNoticeControlViewModel
        {
            get
            {
                return this.statusNoticeControlViewModel;
            }
            set
            {
                this.statusNoticeControlViewModel = value;
                this.RaisePropertyChanged("StatusNoticeControlViewModel");
            }
        }

        public ProgressControlViewModel ProgressControlViewModel
        {
            get
            {
                return this.progressControlViewModel;
            }
            set
            {
                this.progressControlViewModel = value;
                this.RaisePropertyChanged("ProgressControlViewModel");
            }
        }

        /// <summary>
        /// Hands StartActions to the target-search progress view model as its start callback, so
        /// target-search runs reset the shared progress control the same way.
        /// </summary>
        public void Initialize(TargetSearchProvider targetSearchMeasurementProvider)
        {
            this.ProgressControlViewModel.TargetSearchProgressViewModel.Initialize(targetSearchMeasurementProvider, StartActions, this.progressControlViewModel);
        }

        /// <summary>
        /// The public setter raises PropertyChanged, but the worker handlers write the backing
        /// field directly, so their updates send no notification. CheckRecordingStatus reads this
        /// property.
        /// </summary>
        public DateTime NextTimeLapStartingDateTime
        {
            get
            {
                return this.nextTimeLapStartingDateTime;
            }
            set
            {
                this.nextTimeLapStartingDateTime = value;
                this.RaisePropertyChanged("NextTimeLapStartingDateTime");
            }
        }

        /// <summary>
        /// Prepares the display for a run. The first call after Idle clears counts, estimates and
        /// wait state, starts the elapsed timer and may set a steady dark-blue indicator. Later
        /// calls in the same run only set the status. When isPreAF is set, those later calls first
        /// restore the counts saved by UpdateParameterFromRecordingPredictionAF.
        /// </summary>
        private void StartActions(string status, bool showProgressControl, bool jobMessageVisibilityFromProgressControl, string retainImageStr, bool isPreAF = false)
        {
            // Repeated entries, such as Recording again after Paused, must not zero the counts or
            // restart the elapsed time of the running job.
            if (this.initializedWorkElapsedTime)
            {
                if (isPreAF)
                {
                    //Pre AF中は企画数を変更する
                    this.progressControlViewModel.MaxJobCount = this.tempPreAFMaxJobCount;
                    this.progressControlViewModel.CompletedJobCount = this.tempPreAFCompleteJobCount;
                }
                SetStatusValue(status, null, null, null, null);
                return;
            }

            
            // Captured before Visibility is overwritten below. The indicator is only updated when
            // showing or hiding the progress control actually changes its state.
            bool isChangeProgressVisibility = (this.progressControlViewModel.Visibility != showProgressControl);

            // Starting the timer resets timerStartDateTime only if the timer was stopped, so the
            // elapsed time is measured from this first start.
            SetElapsedTimerStatus(true);

            // Empty strings, unlike null, clear the job status, message area, short message and
            // error text.
            SetStatusValue(status,"","","","");
            this.statusNoticeControlViewModel.ProgressValue = 0;
            this.progressControlViewModel.MaxJobCount = 0;
            this.progressControlViewModel.CompletedJobCount = 0;
            this.progressControlViewModel.Visibility = showProgressControl;
            this.progressControlViewModel.JobMessageVisibility = jobMessageVisibilityFromProgressControl;
            // The retain image is shown only when a text is given. UpdateParameterFromRecording
            // passes one only for Rec runs whose Z setting has more than one slice.
            this.progressControlViewModel.RetainImageVisibility = retainImageStr != null ? true : false;
            this.progressControlViewModel.RetainImage = retainImageStr;
            // Without an estimate, no remaining time is drawn until a progress or image event
            // calls one of the SetRemainingTimeTo methods.
            this.workTime = null;
            this.completedTime = null;
            this.preCursor = null;
            this.allWorkTime = null;
            this.isWaiting = false;
            this.tempMaxJobCount = 0;
            this.tempCompleteJobCount = 0;
            this.previousFastTimeBlockingTaskShowTime = DateTime.MinValue;

            // Passes isForceUpdate false, so the indicator changes only on a visibility change
            // with a valid protocol, or in the special recording modes.
            if (this.IsUpdateIndicator(isChangeProgressVisibility, false))
            {
                MainViewModel.Current.IndicatorController.SetIndicator(IndicatorColor.DarkBlue, IndicatorPattern.Steady);
            }

            // Set last, so that every call until the next Idle takes the short path above.
            this.initializedWorkElapsedTime = true;
        }

        /// <summary>
        /// A null argument leaves that field unchanged, and an empty string clears it. The status
        /// goes to both controls, the job status to both controls, and the message and error only
        /// to the status notice control.
        /// </summary>
        public void SetStatusValue(string statusText, string jobStatusText, string messageAreaText, string shortMessage, string errorMessage)
        {
            if (statusText != null)
            {
                this.statusNoticeControlViewModel.StatusText = statusText;
                this.progressControlViewModel.Status = statusText;
            }

            if (jobStatusText != null)
            {
                this.statusNoticeControlViewModel.TimelapseProcessingStatusText = jobStatusText;
                // For example, "Completed" appears in both places, while "Under processing"
                // appears only in the status notice and leaves SubStatus empty.
                this.progressControlViewModel.SubStatus = jobStatusText == StatusNoticeViewModel.Under_Processing_Message ? "" : jobStatusText;
            }

            if (messageAreaText != null)
            {
                this.statusNoticeControlViewModel.Message = messageAreaText;
            }

            if (shortMessage != null)
            {
                this.progressControlViewModel.JobMessage = shortMessage;
            }

            if (errorMessage != null)
            {
                this.statusNoticeControlViewModel.ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Clears every text except the main status and stops the countdown, so no waiting message
        /// keeps refreshing.
        /// </summary>
        public void RestStatusNotice()
        {
            SetStatusValue(null, "", "", "", "");
            SetTimelapsTimerStatus(false);
        }

        /// <summary>
        /// For example, 3 and 10 give "3 / 10". LiveImageUpdated also compares the shown text
        /// against this format to detect the last time point.
        /// </summary>
        private string GetJobProgressText(int jobCount, int maxJobCount)
        {
            string jobEvaluationText = jobCount.ToString() + " / " + maxJobCount.ToString();
            return jobEvaluationText;
        }

        #region イベントの設定
        /// <summary>
        /// The timelapse and live-recording workers share the timelapse handlers, while preview and
        /// analysis have their own. Workers are fetched by their type from MainCommands.
        /// </summary>
        private void SetMainCommandsEvent()
        {

            if (this.mainCommands == null)
            {
                return;
            }

            IRecordable timeLapse = this.mainCommands.GetMeasurementSequencer(typeof(TimeLapseWorker));
            timeLapse.ProgressChanged += TimelapseWorker_ProgressChanged;
            timeLapse.NextTimeWaiting += TimelapseWorker_NextTimeWaiting;
            timeLapse.Processing += TimelapseWorker_Processing;
            timeLapse.Paused += TimelapseWorker_Paused;
            timeLapse.OverTimeProcessing += TimelapseWorker_OverTimeProcessing;
            timeLapse.Stop += TimelapseWorker_Stop;

            IRecordable previewRecording = this.mainCommands.GetMeasurementSequencer(typeof(PreviewWorker));
            previewRecording.Completed += PreviewWorker_Completed;
            previewRecording.Processing += PreviewWorker_Processing;
            previewRecording.ProgressChanged += PreviewWorker_ProgressChanged;
            previewRecording.Stop += PreviewWorker_Stop;
            previewRecording.StopCompleted += PreviewWorker_StopCompleted;

            // Live recording gets only the progress, processing and paused handlers. It never
            // raises the countdown, overtime or stop messages here.
            IRecordable liveRecording = this.mainCommands.GetMeasurementSequencer(typeof(LiveRecordingWorker));
            liveRecording.ProgressChanged += TimelapseWorker_ProgressChanged;
            liveRecording.Processing += TimelapseWorker_Processing;
            liveRecording.Paused += TimelapseWorker_Paused;
            // The fast-time progress event exists only on LiveRecordingWorker, so the sequencer is
            // cast to reach it.
            LiveRecordingWorker worker = liveRecording as LiveRecordingWorker;
            worker.FastTimeBlockingTaskProgressChanged += this.LiveRecordingWorker_FastTime_BlockingTaskProcessing;

            AnalysisWorker analysis = this.mainCommands.AnalysisWorker;
            analysis.Completed += this.AnalysisWorker_Completed;
            analysis.Processing += this.AnalysisWorker_Processing;
            analysis.ProgressChanged += this.AnalysisWorker_ProgressChanged;
            analysis.Stop += this.AnalysisWorker_Stop;
            analysis.StopCompleted += this.AnalysisWorker_StopCompleted;
        }

        /// <summary>
        /// Stops the countdown and appends the processing time to the localized error text. For
        /// example, 1 min 5 s 250 ms becomes "00:01:05.250".
        /// </summary>
        private void TimelapseWorker_OverTimeProcessing(object sender, OverTimeProcessingEventArgs e)
        {
            SetTimelapsTimerStatus(false);
            string str = Resources.Global_Processing_time_exceed_from_Timelaps_interval;
            str = str + string.Format("{0:00}:{1:00}:{2:00}.{3:0}", e.ProcessingTime.Hours, e.ProcessingTime.Minutes, e.ProcessingTime.Seconds, e.ProcessingTime.Milliseconds);
            SetStatusValue(null, null, null, null, str);
        }

        /// <summary>
        /// Marks the run as waiting, runs the countdown, clears the job status and redraws the
        /// status bar from the last cursor, because no new images arrive while paused.
        /// </summary>
        private void TimelapseWorker_Paused(object sender, EventArgs e)
        {
            this.isWaiting = true;
            SetTimelapsTimerStatus(true);
            SetStatusValue(null, "", null, null, null);
            UpdateStatusBarProgressForTimelapseWoker();
        }

        /// <summary>
        /// Ends the waiting state and stops the countdown, so the waiting message stops being
        /// refreshed.
        /// </summary>
        private void TimelapseWorker_Processing(object sender, EventArgs e)
        {
            this.isWaiting = false;
            SetTimelapsTimerStatus(false);
            SetStatusValue(null, StatusNoticeViewModel.Under_Processing_Message, null, null, null);
        }

        /// <summary>
        /// Handles a blocking-task phase of a fast timelapse. Begin turns the image deliverer's
        /// flash parameter on and saves the outer job counts. Middle events show the task's own
        /// counts and a combined estimate. End restores the saved counts and turns the parameter
        /// off.
        /// </summary>
        private void LiveRecordingWorker_FastTime_BlockingTaskProcessing(object sender, ProgressChangedEventArgs e)
        {
            // Invoke runs the callback on the UI thread and blocks the raising thread until the
            // callback finishes, because the progress view model and the timers belong to the
            // dispatcher.
            Action callback = () =>
            {
                this.isWaiting = false;
                SetTimelapsTimerStatus(false);

                if (e.UserState != null && e.UserState is BlockingTaskWorkerCompletionEventArg)
                {
                    BlockingTaskWorkerCompletionEventArg threadWorkerEventArg = e.UserState as BlockingTaskWorkerCompletionEventArg;
                    DateTime nowTime = DateTime.Now;

                    // The saved counts are restored at the end phase, so the outer progress bar
                    // resumes where it stood before the block.
                    if (threadWorkerEventArg.OnBlockingBegin)
                    {
                        MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.SetImageDelivForImageWriterFlashParam(true);
                        tempCompleteJobCount = this.progressControlViewModel.CompletedJobCount;
                        tempMaxJobCount = this.progressControlViewModel.MaxJobCount;
                    }
                    else if (!threadWorkerEventArg.OnBlockingBegin && !threadWorkerEventArg.OnBlockingEnd && previousFastTimeBlockingTaskShowTime + TimeSpan.FromMilliseconds(200) <= nowTime)
                    {
                        // Reached only between begin and end, and at most every 200 ms. For
                        // example, events at 0, 50 and 250 ms show messages at 0 and 250 ms.
                        StringBuilder blcokingTaskMessage = new StringBuilder();
                        blcokingTaskMessage.Append(threadWorkerEventArg.Message);

                        //最初のブロッキングはまだ残り時間の補間が含まれていない
                        if (threadWorkerEventArg.RemainingTime != null)
                        {
                            // During the block, the progress control shows the task's own counts
                            // instead of the run's.
                            this.progressControlViewModel.CompletedJobCount = threadWorkerEventArg.CompleteJobCount;
                            this.progressControlViewModel.MaxJobCount = threadWorkerEventArg.MaxJobCount;

                            // Estimates the rest of the run from the saved outer counts, then adds
                            // the task's remaining time. A null RemainingTime skips this whole
                            // block.
                            this.completedTime = this.CalcRemainingTimeToFastTimelapseRecording(nowTime, tempCompleteJobCount, tempMaxJobCount, 0) + threadWorkerEventArg.RemainingTime;
                        }

                        SetStatusValue(null, StatusNoticeViewModel.Under_Processing_Message, null, blcokingTaskMessage.ToString(), null);
                        previousFastTimeBlockingTaskShowTime = nowTime;
                    }
                    else if (threadWorkerEventArg.OnBlockingEnd)
                    {
                        // Puts back the outer counts that were saved at the begin phase.
                        this.progressControlViewModel.CompletedJobCount = tempCompleteJobCount;
                        this.progressControlViewModel.MaxJobCount = tempMaxJobCount;

                        MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.SetImageDelivForImageWriterFlashParam(false);
                    }
                }
            };
            // The lambda captures e, so the handler's arguments are read on the UI thread.
            Application.Current.Dispatcher.Invoke(callback);
        }

        /// <summary>
        /// Stores the next start for the countdown and CheckRecordingStatus, starts the countdown,
        /// and shows the target time. It clears the short and error messages.
        /// </summary>
        private void TimelapseWorker_NextTimeWaiting(object sender, NextTimeWaitingEventArgs e)
        {
            this.isWaiting = true;
            this.nextTimeLapStartingDateTime = e.NextTimeLapStarting;
            SetTimelapsTimerStatus(true);
            string nextTimeLapStartingMessage = Resources.Global_Waiting_for_the_next_timelap_until + e.NextTimeLapStarting.ToString("HH:mm:ss");
            SetStatusValue(null,null,nextTimeLapStartingMessage, "", "");
            UpdateStatusBarProgressForTimelapseWoker();
        }

        private void TimelapseWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            // Clears the message area and short message, which the countdown or blocking-task
            // messages may have filled.
            SetStatusValue(null, null, "", "", null);

            NextFieldPreviewUpdated(e);

            ProgressArg progArg = e.UserState as ProgressArg;

            // Normal timelapses time each field from its own progress event. Fast timelapses
            // restart the timing only at JobIndex 0, the start of a fast sequence.
            switch ((this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType))
            {
                case ETimelapseSelectType.Normal:
                    startOneFiledTime = System.DateTime.Now;
                    break;
                case ETimelapseSelectType.Fast:
                    if (progArg.JobIndex == 0)
                    {
                        startOneFiledTime = System.DateTime.Now;
                    }
                    break;
                default:
                    break;
            }

            // Kept so that the countdown and the remaining-time estimate use the worker's next
            // start.
            this.nextTimeLapStartingDateTime = progArg.NextTimeLap;

            // Only the first estimate of a run is built here. Later ones come from
            // LiveImageUpdated, which has measured field times.
            if (!this.workTime.HasValue)
            {
                SetRemainingTimeToRecording(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
            }
        }

        /// <summary>
        /// The stop handlers show the matching constant in the sub-status while the workers wind
        /// down and after they finish.
        /// </summary>
        private void TimelapseWorker_Stop(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Stop_Wait_Message, null, null, null);
        }
        private void PreviewWorker_StopCompleted(object sender, EventArgs e)
        {
            //PreviewWorker stop
            SetStatusValue(null, StatusNoticeViewModel.Stop_Completed_Message, null, null, null);
        }

        private void PreviewWorker_Stop(object sender, EventArgs e)
        {
            //PreviewWorker stop
            SetStatusValue(null, StatusNoticeViewModel.Stop_Wait_Message, null, null, null);
        }

        private void PreviewWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            NextFieldPreviewUpdated(e);
        }

        /// <summary>
        /// Ignores events whose UserState is not a ProgressArg, leaving the bar unchanged.
        /// </summary>
        private void NextFieldPreviewUpdated(System.ComponentModel.ProgressChangedEventArgs e)
        {
            ProgressArg progArg = e.UserState as ProgressArg;
            if (progArg != null)
            {
                this.statusNoticeControlViewModel.ProgressValue = e.ProgressPercentage;
                this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(progArg.JobIndex, progArg.JobCount);
            }
        }

        /// <summary>
        /// While waiting, no images arrive, so progress is derived from the last cursor. For
        /// example, T 3 of 12 iterations gives 25 and "3 / 12".
        /// </summary>
        private void UpdateStatusBarProgressForTimelapseWoker()
        {
            MeasurementProtocol measurementProtocol = this.CurrentMeasurement.Protocol.MeasurementProtocol;

            // Before the first image of a run, preCursor is null and the status bar is left as it
            // is.
            if (preCursor != null && measurementProtocol != null)
            {
                //Update the status bar while waiting during timelapse. No preview image update.
                int maxJobCount = measurementProtocol.ImagingProtocol.TimelapsSetting.SelectedIteration;
                this.statusNoticeControlViewModel.ProgressValue = (double)preCursor.T / (double)maxJobCount * 100;
                this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(preCursor.T, maxJobCount);
            }
        }

        private void PreviewWorker_Processing(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Under_Processing_Message, null, null, null);
        }

        private void PreviewWorker_Completed(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Completed_Message, null, null, null);
        }
        #endregion



        #region AnalysisWorkerイベント
        private void AnalysisWorker_StopCompleted(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Stop_Analysis_Message, null, null, null);
        }

        private void AnalysisWorker_Stop(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Stop_Wait_Message, null, null, null);
        }

        /// <summary>
        /// Events without a ProgressArg are ignored, so neither the counts nor the estimate move.
        /// </summary>
        private void AnalysisWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressArg progArg = e.UserState as ProgressArg;
            if (progArg != null)
            {
                UpdateInfoFromAnalysisWorker(e.ProgressPercentage, progArg.JobIndex, progArg.JobCount);
            }
        }

        private void AnalysisWorker_Processing(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Under_Processing_Message, null, null, null);
        }

        private void AnalysisWorker_Completed(object sender, EventArgs e)
        {
            SetStatusValue(null, StatusNoticeViewModel.Analysis_Completed_Message, null, null, null);
        }
        #endregion


        /// <summary>
        /// The analysis job index is used directly as the completed count. For example, index 4 of
        /// 10 shows 4 completed jobs and "4 / 10".
        /// </summary>
        private void UpdateInfoFromAnalysisWorker(int progressPercentage, int jobIndex, int jobCount)
        {
            this.statusNoticeControlViewModel.ProgressValue = progressPercentage;
            this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(jobIndex, jobCount);

            this.progressControlViewModel.MaxJobCount = jobCount;
            this.progressControlViewModel.CompletedJobCount = jobIndex;

            //TimerのイベントハンドラからProgressChangeイベントがあるため、同期
            lock (lockObject)
            {
                SetRemainingTimeToJob(jobIndex, jobCount);
            }
        }

        #region 測定コンテキストイベントの設定
        /// <summary>
        /// Each state object raises Entry and Exit when the measurement or equipment state machine
        /// moves, and the handlers below map those moves to status text and run setup.
        /// </summary>
        private void SetMeasurementContextViewModelEvent()
        {

            if (measurementContextViewModel == null)
            {
                return;
            }
            // The Pausing, Recording, Paused, Idle and Analyzing measurement states and the
            // Connecting and Connected equipment states are the only ones observed.
            var pauseWaiting = measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Pausing);
            pauseWaiting.Entry += pauseWaiting_Entry;
            pauseWaiting.Exit += pauseWaiting_Exit;
            measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Recording).Entry += recording_Entry;
            measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Paused).Entry += paused_Entry;
            var measurementIdling = measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Idle);
            measurementIdling.Entry += idle_Entry;
            measurementIdling.Exit += idle_Exit;
            var measurementAnalyze = measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Analyzing);
            measurementAnalyze.Entry += analyze_Entry;
            measurementAnalyze.Exit += analyzeOnly_Exit;

            var equipmentConnecting = measurementContextViewModel.EcquipmentStatus.GetStatusObject(EEcquipmentStatus.Connecting);
            equipmentConnecting.Entry += connecting_Entry;
            var equipemntConnected = measurementContextViewModel.EcquipmentStatus.GetStatusObject(EEcquipmentStatus.Connected);
            equipemntConnected.Exit += connected_Exit;

            // Live images drive the job count and the Rec-mode estimate, so this subscription is
            // needed for progress during recording.
            measurementContextViewModel.MeasurementPrevirewData.LiveImageUpdated += MeasurementPrevirewData_LiveImageUpdated;
        }

        #region pause waiting
        /// <summary>
        /// pauseWaitingモードに入った際の挙動を設定
        /// </summary>
        private void pauseWaiting_Entry(object sender, EventArgs e)
        {
            SetStatusValue("Pause Waiting", null, null, null, null);
        }

        private void pauseWaiting_Exit(object sender, EventArgs e)
        {
        }
        #endregion

        #region Recording
        /// <summary>
        /// Recordingモードに入った際の挙動を設定
        /// </summary>
        private void recording_Entry(object sender, EventArgs e)
        {
            // The mode is read from MainViewModel.Current here, while UpdateParameterFromRecording
            // reads it from measurementContextViewModel to pick its branch.
            if (MainViewModel.Current.MeasurementViewModel.RecordingMode == ERecordingMode.Rec)
            {
                // Prediction AF runs have their own first-entry setup, which counts enabled
                // prediction wells instead of using the recording field count.
                if (MainViewModel.Current.AutofocusConditionViewModel.SelectedLaserAFType.Item1 != LaserAFType.Prediction)
                {
                    UpdateParameterFromRecording("Recording", false);
                }
                else
                {
                    UpdateParameterFromRecordingPredictionAF("Recording (Prediction AF)");
                }
            }
            else
            {
                //Bilevelの場合
                this.UpdateParameterFromRecording("Preview", false);
            }
        }

        private void paused_Entry(object sender, EventArgs e)
        {
            SetStatusValue("Paused", null, null, null, null);
        }
        #endregion

        #region Idle
        /// <summary>
        /// Closes a run. It hides the progress control, stops the elapsed timer, may reset the
        /// indicator and clears both run flags, so the next entry performs a full reset.
        /// </summary>
        private void idle_Entry(object sender, EventArgs e)
        {
            // If the control was visible, hiding it counts as a visibility change for the
            // indicator check.
            bool isChangeProgressVisibility = this.progressControlViewModel.Visibility;
            this.progressControlViewModel.Visibility = false;

            SetStatusValue("Idle", null, null, null, null);

            // Stopping the timer also redraws the elapsed time through UpdateElapsedTime with
            // timerStartDateTime itself, so the display shows 0 s.
            SetElapsedTimerStatus(false);

            UIThreadUtil.DoEvents(DispatcherPriority.Loaded);

            // doSetDefaultIndicatorColor forces the update once after a new connection. After
            // that, only a visibility change with a valid protocol, or a special mode, updates it.
            if (this.IsUpdateIndicator(isChangeProgressVisibility, doSetDefaultIndicatorColor))
            {
                MainViewModel.Current.IndicatorController.SetIndicator(IndicatorColor.DarkBlue, IndicatorPattern.Default);
                doSetDefaultIndicatorColor = false;
            }

            // Without clearing these flags, the next run's StartActions would skip the reset and
            // keep the old counts and timers.
            this.initializedWorkElapsedTime = false;
            this.initializedWorkElapsedTimePreAF = false;
        }

        private void idle_Exit(object sender, EventArgs e)
        {
            SetStatusValue("", null, null, null, null);
        }
        #endregion

        #region Analyze
        private void analyze_Entry(object sender, EventArgs e)
        {
            // Analysis shows the progress control without the job message or the retain image.
            StartActions("Analyze", true, false, null);
        }
        private void analyzeOnly_Exit(object sender, EventArgs e)
        {
        }
        #endregion

        #region Connection
        private void connecting_Entry(object sender, EventArgs e)
        {
            SetStatusValue("Connecting", null, null, null, null);
        }
        private void connected_Exit(object sender, EventArgs e)
        {
            // Makes the next idle_Entry reset the indicator to its default regardless of
            // visibility.
            doSetDefaultIndicatorColor = true;
        }
        #endregion

        /// <summary>
        /// FootPrintの更新に伴いステータスバー情報と保存画像等の次画像の情報を更新する
        /// </summary>
        private void MeasurementPrevirewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            // An image completes a field only when it is not a soft-focus image, is on the last
            // channel (a single channel, or C equal to the last acquisition entry's CurrentNumber)
            // and is on the last Z slice. For example, with 2 channels and 5 slices, only C2, Z5
            // counts.
            var cursor = e.FootPrintCursor;
            bool isLastCursor = !e.FootPrintCursor.IsSoftFocus && (cursor.C_Count == 1 || cursor.C == cursor.AcqSetting.AcquisitionList.Last().CurrentNumber) && cursor.Z == cursor.Z_Count;

            // The first image after a reset refreshes the estimate even when it does not complete
            // a field, because preCursor is still null.
            if (preCursor == null || isLastCursor)
            {
                if (isLastCursor)
                {
                    switch (this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType)
                    {
                        case ETimelapseSelectType.Normal:
                            // A normal timelapse counts one job per field. A fast one adds the
                            // skipped images as well; for example, a skip count of 3 adds 4.
                            this.progressControlViewModel.CompletedJobCount++;
                            break;
                        case ETimelapseSelectType.Fast:
                            this.progressControlViewModel.CompletedJobCount += e.ImageUpdateSkipCount + 1;
                            // On the last time point, if the bar still shows the previous one, it
                            // is forced to 100%. For example, "9 / 10" becomes "10 / 10".
                            if (e.FootPrintCursor.T == e.FootPrintCursor.T_Count &&
                                this.statusNoticeControlViewModel.JobProgressText == this.GetJobProgressText(e.FootPrintCursor.T - 1, e.FootPrintCursor.T_Count))
                            {
                                this.statusNoticeControlViewModel.ProgressValue = 100;
                                this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(e.FootPrintCursor.T, e.FootPrintCursor.T_Count);
                            }
                            break;
                    }
                }

                // In Rec mode, the estimate uses the average of measured field times. Other modes
                // use SetRemainingTimeToJob, which averages elapsed run time per completed job.
                if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
                {
                    DateTime nowTime = System.DateTime.Now;

                    // Adds the seconds since the field started. For example, fields of 9 s and 11
                    // s give allWorkTime 20.
                    if (allWorkTime != null)
                        allWorkTime += (nowTime - startOneFiledTime).TotalSeconds;
                    else
                        allWorkTime = (nowTime - startOneFiledTime).TotalSeconds;

                    SetRemainingTimeToRecording(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);

                    startOneFiledTime = nowTime;
                }
                else
                {
                    // Non-Rec modes have no per-field timing, so the average comes from elapsed
                    // time since timerStartDateTime.
                    SetRemainingTimeToJob(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
                }
            }

            // Updated after every image, final or not, so the status bar always uses the newest T.
            preCursor = cursor;
        }

        /// <summary>
        /// 記録開始時の状態と処理数の反映
        /// </summary>
        /// <param name="status">ステータス</param>
        private void UpdateParameterFromRecordingPredictionAF(string status)
        {
            // On later entries in the same run, the current counts are saved so that StartActions
            // called with isPreAF can restore them. The first entry sets up the run itself,
            // without StartActions.
            if (this.initializedWorkElapsedTimePreAF)
            {
                tempPreAFMaxJobCount = this.progressControlViewModel.MaxJobCount;
                tempPreAFCompleteJobCount = this.progressControlViewModel.CompletedJobCount;
                SetStatusValue("Recording (Prediction AF)", "", null, null, null);
            }
            else
            {
                // Each enabled prediction well adds one to totalFieldCount. The counter is not
                // zeroed here first.
                AliasObject<FocusSetting> focusSetting = new AliasObject<FocusSetting>();
                focusSetting.TargetObjectProvider = MainViewModel.Current.MeasurementViewModel;
                foreach (var well in focusSetting.Target.PredictionAFParameter.PredictionWells)
                {
                    if (well.IsEnabled)
                        totalFieldCount++;
                }

                // Starts the elapsed time and shows the progress control with zero counts and a
                // fixed prediction-AF job message.
                SetElapsedTimerStatus(true);
                SetStatusValue("Recording (Prediction AF)", "", null, "Laser Autofocus Mode in Prediction.", null);
                this.progressControlViewModel.Visibility = true;
                this.progressControlViewModel.RetainImageVisibility = false;
                this.progressControlViewModel.CompletedJobCount = 0;
                this.progressControlViewModel.MaxJobCount = 0;
                // Passes true as the visibility change, so a valid protocol is enough for the
                // steady indicator.
                if (this.IsUpdateIndicator(true, false))
                {
                    MainViewModel.Current.IndicatorController.SetIndicator(IndicatorColor.DarkBlue, IndicatorPattern.Steady);
                }

                this.initializedWorkElapsedTimePreAF = true;
            }
        }

        /// <summary>
        /// 記録開始時の状態と処理数の反映
        /// </summary>
        /// <param name="status">ステータス</param>
        public void UpdateParameterFromRecording(string status, bool isPreAF = false)
        {
            // Chooses the setup by recording mode. Modes not listed here change nothing, and in
            // every listed branch StartActions runs first, because it zeroes MaxJobCount.
            if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
                ImagingProtocol imagingProtocol = CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol;
                // The image file info becomes the retain image text only for Z stacks with more
                // than one slice; otherwise it is null and the image is hidden.
                string imageFileInfo = imagingProtocol.ZSetting.Slices > 1 ? imagingProtocol.GetImageFileInfoForOutput().ToString() : null;
                StartActions(status, true, true, imageFileInfo, isPreAF);
                // Must follow StartActions, otherwise the reset to 0 would overwrite the computed
                // maximum.
                this.SetRecordingMaxJobCount();
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.PreRec)
            {
                StartActions(status, true, false, null);
                // PreRec, CurrentArea and Map take the field count from their own start command,
                // with one job per field.
                this.totalFieldCount = mainCommands.StartPreRecording.TotalFieldCount;
                this.progressControlViewModel.MaxJobCount = totalFieldCount;
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.CurrentArea)
            {
                StartActions(status, true, false, null);
                this.totalFieldCount = mainCommands.StartCurrentAreaAquision.TotalFieldCount;
                this.progressControlViewModel.MaxJobCount = totalFieldCount;
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Map)
            {
                StartActions(status, true, false, null);
                this.totalFieldCount = mainCommands.StartMapAcquision.TotalFieldCount;
                this.progressControlViewModel.MaxJobCount = totalFieldCount;
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.PreviewImage ||
                     measurementContextViewModel.RecordingMode.Status == ERecordingMode.BrightImageAcquisition ||
                     measurementContextViewModel.RecordingMode.Status == ERecordingMode.StandardCoatedPlateAcquisition)
            {
                // Single-image modes hide the progress control and count exactly one job.
                StartActions(status, false, false, null);
                this.totalFieldCount = 1;
                this.progressControlViewModel.MaxJobCount = 1;
            }
        }

        /// <summary>
        /// The maximum is the number of fields times the timelapse iterations. For example, 6
        /// fields and 10 iterations give 60 jobs.
        /// </summary>
        private void SetRecordingMaxJobCount()
        {
            this.totalFieldCount = mainCommands.StartRecording.TotalFieldCount;
            int maxJobCount = this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.SelectedIteration;
            this.progressControlViewModel.MaxJobCount = this.totalFieldCount * maxJobCount;
        }

        /// <summary>
        /// 記録開始時の状態と処理数の反映
        /// </summary>
        /// <param name="previousStatus">前回値</param>
        /// <param name="newStatus">新規値</param>
        public bool CheckRecordingStatus(EMeasurementStatus previousStatus, EMeasurementStatus newStatus)
        {
            // Returns true only on entering Recording, except when resuming from Paused while the
            // next timelapse start is still now or later. For example, with the next start at
            // 10:05, the result is false at 10:04 and true at 10:06.
            bool isBegin = false;
            //記録開始の処理を記述
            if (newStatus == EMeasurementStatus.Recording)
            {
                //Pause時はタイマーを開始しない
                isBegin = !(previousStatus == EMeasurementStatus.Paused && NextTimeLapStartingDateTime >= DateTime.Now);
            }
            return isBegin;
        }

        /// <summary>
        /// キャプチャ間隔の経過時間表示を行う。使用UI間の時刻差異により、継続して設定値と経過時間の差異が発生するためリアルタイムに計算し表示する。
        /// </summary>
        public void SetTimelapsTimerStatus(bool switchStatus)
        {
            // Start and stop are idempotent: starting a running timer or stopping a stopped one
            // does nothing.
            if (timelapsTimer == null)
            {
                // SystemIdle priority lets the countdown ticks yield to other dispatcher work.
                timelapsTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.SystemIdle);
                timelapsTimer.Interval = TimeSpan.FromMilliseconds(timelapsTimerTickSecond * 1e3);
                timelapsTimer.Tick += new EventHandler(_countDownTimer_Tick);
            }

            if (switchStatus && !timelapsTimer.IsEnabled)
            {
                timelapsTimer.Start();
            }
            else if (!switchStatus && timelapsTimer.IsEnabled)
            {
                timelapsTimer.Stop();
            }
        }

        /// <summary>
        /// Redraws the countdown to nextTimeLapStartingDateTime each tick. When the start time has
        /// passed, it shows the overrun with a leading minus sign.
        /// </summary>
        private void _countDownTimer_Tick(object sender, EventArgs e)
        {
            DateTime nowDateTime = System.DateTime.Now;
            TimeSpan diffTime;
            string minus;
            // TotalSeconds is truncated toward zero, so up to one second late still shows no sign.
            // For example, 0.6 s late shows "00:00:00", and 1.2 s late shows "-00:00:01".
            if ((int)(nextTimeLapStartingDateTime - nowDateTime).TotalSeconds >= 0)
            {
                diffTime = (this.nextTimeLapStartingDateTime - nowDateTime);
                minus = "";
            }
            else
            {
                diffTime = (nowDateTime - this.nextTimeLapStartingDateTime);
                minus = "-";
            }
            // Only the hours, minutes and seconds components are shown, so whole days are not part
            // of the text.
            string countDownTime = minus + diffTime.Hours.ToString("00") + ":" + diffTime.Minutes.ToString("00") + ":" + diffTime.Seconds.ToString("00");

            string nextTimeLapStartingMessage = Resources.Global_Waiting_for_the_next_timelap_until +
                                                this.nextTimeLapStartingDateTime.ToString("HH:mm:ss") +
                                                "  " +
                                                Resources.Global_Remaining_time_befor_the_next_timelap +
                                                countDownTime;

            string jobMessageText = "Waiting time:" + countDownTime;

            SetStatusValue(null,null, nextTimeLapStartingMessage, jobMessageText, null);
        }

        /// <summary>
        /// 処理中の経過時間と残り時間を表示する。
        /// </summary>
        public void SetElapsedTimerStatus(bool switchStatus)
        {
            // Uses Normal priority, unlike the countdown. Every call, even one that changes
            // nothing, writes an elapsed time of 0 until the next tick.
            if (elapsedTimer == null)
            {
                elapsedTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                elapsedTimer.Interval = TimeSpan.FromMilliseconds(elapsedTimerTickSecond * 1e3);
                elapsedTimer.Tick += elapsedTimer_Tick;
            }

            // timerStartDateTime is reset only when the timer actually starts, which keeps the
            // run's start time across repeated start calls.
            if (switchStatus && !elapsedTimer.IsEnabled)
            {
                timerStartDateTime = DateTime.Now;
                elapsedTimer.Start();
            }
            else if (!switchStatus && elapsedTimer.IsEnabled)
            {
                elapsedTimer.Stop();
            }

            this.UpdateElapsedTime(this.timerStartDateTime);

            return;
        }

        /// <summary>
        /// Redraws elapsed time, then either the remaining time or, in a Rec run paused past the
        /// next timelapse start, moves completedTime forward by the time since the last tick.
        /// </summary>
        private void elapsedTimer_Tick(object sender, EventArgs e)
        {
            DateTime nowTime = System.DateTime.Now;

            this.UpdateElapsedTime(nowTime);

            // While paused past the next start, the recording cannot progress, so the remaining
            // time is frozen instead of counting down.
            if (!((this.measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec) &&
                  (this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Paused ||
                   this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Pausing) &&
                  nowTime >= this.nextTimeLapStartingDateTime))
            {
                this.UpdateRemainingTime(nowTime);
            }
            else
            {
                // For example, ticks one second apart move completedTime one second later. A null
                // completedTime stays null.
                this.completedTime = completedTime + (nowTime - this.preTickEventTimeOfElapsedTimer);
            }

            // Recorded on every tick so that the next paused tick adds only one interval.
            this.preTickEventTimeOfElapsedTimer = nowTime;
            return;
        }

        /// <summary>
        /// Elapsed time is measured from timerStartDateTime, which is reset whenever the elapsed
        /// timer starts.
        /// </summary>
        private void UpdateElapsedTime(DateTime targetTime)
        {
            Tuple<decimal, string> targetTimeInfo = GetSecondToTimeStrAndUnit(targetTime - timerStartDateTime);

            this.progressControlViewModel.ElapsedTime = targetTimeInfo.Item1;
            this.progressControlViewModel.ElapsedUnit = targetTimeInfo.Item2;
        }

        /// <summary>
        /// Picks the largest unit whose total exceeds 1. For example, 90 s gives 1.5 m, 5400 s
        /// gives 1.5 h, and exactly 60 s stays 60 s because the test is strict.
        /// </summary>
        private Tuple<decimal, string> GetSecondToTimeStrAndUnit(TimeSpan span)
        {
            decimal displayTime = (decimal)span.TotalSeconds;
            string unit = "s";
            if (span.TotalDays > 1)
            {
                displayTime = (decimal)span.TotalDays;
                unit = "day";
            }
            else if (span.TotalHours > 1)
            {
                displayTime = (decimal)span.TotalHours;
                unit = "h";
            }
            else if (span.TotalMinutes > 1)
            {
                displayTime = (decimal)span.TotalMinutes;
                unit = "m";
            }
            return new Tuple<decimal, string>(displayTime, unit);
        }

        /// <summary>
        /// 終了時間を経過時間表示と同様に計算するためにスレッドワーカーに依存しない処理(ジョブに依存しない処理)とする
        /// </summary>
        /// <param name="nowDateTime"></param>
        private void UpdateRemainingTime(DateTime nowDateTime)
        {
            // Without an estimate, the remaining time is left as it was.
            if (this.completedTime == null)
            {
                return;
            }
            lock (lockObject)
            {
                if (!workTime.HasValue)
                {
                    // With no per-job time after 5 s, the elapsed time is taken as one job. For
                    // example, 8 s elapsed with 20 jobs gives a finish at start plus 160 s.
                    if ((nowDateTime - timerStartDateTime).TotalSeconds > Default_Work_Seconds)
                    {
                        double proccessingSec = (nowDateTime - this.timerStartDateTime).TotalSeconds;

                        this.completedTime = timerStartDateTime.AddSeconds(proccessingSec * this.progressControlViewModel.MaxJobCount);
                    }
                }

                // A finish time in the past, including DateTime.MinValue, shows 0 s instead of a
                // negative value.
                if (completedTime.Value <= nowDateTime)
                {
                    this.progressControlViewModel.RemainingTime = 0;
                    this.progressControlViewModel.RemainingUnit = "s";
                    return;
                }

                // The remaining time uses the same unit scaling as the elapsed time.
                Tuple<decimal, string> workRemainingTime = GetSecondToTimeStrAndUnit(this.completedTime.Value - nowDateTime);
                this.progressControlViewModel.RemainingTime = workRemainingTime.Item1;
                this.progressControlViewModel.RemainingUnit = workRemainingTime.Item2;
            }
        }

        /// <summary>
        /// 処理の指示を行った時にAnalysisWorkerやPreviewWorkerの処理が計算を行い、これを表示する。
        /// </summary>
        /// <param name="jobIndex"></param>
        /// <param name="jobCount"></param>
        private void SetRemainingTimeToJob(int jobIndex, int jobCount)
        {
            // Called with the lock held from UpdateInfoFromAnalysisWorker. Its nested lock in
            // UpdateRemainingTime is allowed because a C# lock can be re-entered by the same
            // thread.
            DateTime nowDateTime = System.DateTime.Now;

            // Also matches 0 of 0, which shows 0 s.
            if (jobCount == jobIndex)
            {
                this.progressControlViewModel.RemainingTime = 0;
                this.progressControlViewModel.RemainingUnit = "s";
                return;
            }
            else if (jobIndex == 0)
            {
                // With no finished job, 5 s per job is assumed. For example, 12 jobs give a finish
                // at start plus 60 s, drawn at once.
                this.completedTime = timerStartDateTime.AddSeconds(Default_Work_Seconds * jobCount);
                UpdateRemainingTime(nowDateTime);
            }
            else
            {
                // For example, 30 s after 3 of 10 jobs gives workTime 10 and a finish at start
                // plus 100 s. The display waits for the next tick.
                TimeSpan span = nowDateTime - timerStartDateTime;
                this.workTime = span.TotalSeconds / jobIndex; //秒で整列
                double proccessingSec = this.workTime.Value * jobCount;
                this.completedTime = timerStartDateTime.AddSeconds(proccessingSec);
            }

            return;
        }

        /// <summary>
        /// 撮影中の終了時間の見積もり
        /// </summary>
        public void UpdateRemainingTimeToRecording()
        {
            // Only recomputes in a Rec run that is not paused. The maximum is refreshed first, so
            // the estimate uses the current field count.
            if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec &&
                measurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.Paused)
            {
                //作業中のReRecording等を考慮して安全に実施するため
                this.SetRecordingMaxJobCount();
                this.SetRemainingTimeToRecording(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
                this.UpdateStatusBarProgressForTimelapseWoker();
            }
        }

        /// <summary>
        /// 分析での計算方式と異なり撮影中で画像処理を伴わないため、画像撮影時間の平均を使用する。
        /// </summary>
        /// <param name="jobIndex"></param>
        /// <param name="jobCount"></param>
        private void SetRemainingTimeToRecording(int jobIndex, int jobCount)
        {
            // At job 0, the per-field time comes from the configured one-timelapse estimate. After
            // that, it is the measured average in allWorkTime; if that is still null, nothing
            // changes.
            DateTime nowDateTime = System.DateTime.Now;

            if (jobCount == jobIndex)
            {
                this.progressControlViewModel.RemainingTime = 0;
                this.progressControlViewModel.RemainingUnit = "s";
                return;
            }
            else if (jobIndex == 0)
            {
                // For example, an estimated 60 s timelapse over 6 fields gives 10 s per field.
                this.workTime = timelapseConditionViewModel.EstimatedTimeOfOneTimeLapse.TotalSeconds / this.totalFieldCount;
                completedTime = this.CalcRemainingTimeToRecording(nowDateTime, jobIndex, jobCount);
                UpdateRemainingTime(nowDateTime);
            }
            else if (allWorkTime != null && jobIndex > 0)
            {
                // For example, 90 s measured over 9 jobs gives 10 s per job.
                this.workTime = this.allWorkTime / (double)jobIndex;

                completedTime = this.CalcRemainingTimeToRecording(nowDateTime, jobIndex, jobCount);
            }

        }

        /// <summary>
        /// Dispatches on the timelapse type. Any other type returns DateTime.MinValue, which
        /// UpdateRemainingTime shows as 0 s.
        /// </summary>
        private DateTime CalcRemainingTimeToRecording(DateTime nowTime, int jobIndex, int jobCount)
        {
            DateTime calcedRemainingTime = DateTime.MinValue;
            
            switch (this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType)
            {
                case ETimelapseSelectType.Normal:
                    calcedRemainingTime = this.CalcRemainingTimeToRecording(nowTime, jobIndex, jobCount, 0);
                    break;
                case ETimelapseSelectType.Fast:
                    calcedRemainingTime = this.CalcRemainingTimeToFastTimelapseRecording(nowTime, jobIndex, jobCount, 0);
                    break;
                // Nothing is computed for other timelapse types, so the MinValue result stands.
                default:
                    break;
            }

            return calcedRemainingTime;
        }

        /// <summary>
        /// 高速タイムラプスの場合の計算処理
        /// </summary>
        private DateTime CalcRemainingTimeToFastTimelapseRecording(DateTime nowTime, int jobIndex, int jobCount, int timePointOffset)
        {
            // In a fast timelapse, each block of jobCount / totalFieldCount jobs runs the
            // iterations in a row. The result is the rest of the current block plus whole blocks
            // for the remaining fields.
            TimelapsSetting timelapseSetting = this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting;

            // For example, 60 jobs over 6 fields give blocks of 10. Job 13 is position 3 in block
            // 1, counting blocks from 0.
            var FastTimeJobIndex = (jobIndex == 0 ? 1 : (jobIndex - 1) % (jobCount / totalFieldCount) + 1) + timePointOffset;
            var fastTimelapseTimePoint = jobIndex == 0 ? 0 : (jobIndex - 1) / (jobCount / totalFieldCount);

            // This local allWorkTime is the time of one job, not the field of the same name.
            TimeSpan allWorkTime = new TimeSpan((long)(this.workTime * 1e+7));
            TimeSpan restWork = TimeSpan.Zero;
            // Continuing the example with 10 iterations, i runs from 3 to 9, adding 7 job times.
            for (int i = FastTimeJobIndex; i < timelapseSetting.SelectedIteration; i++)
            {
                restWork += allWorkTime;
            }

            // Remaining blocks after the current one: (6 - 2) × 10 = 40 job times. With workTime 2
            // s, the total is 47 × 2 = 94 s from now.
            TimeSpan lastInterval = TimeSpan.FromSeconds(allWorkTime.TotalSeconds * (totalFieldCount - (fastTimelapseTimePoint + 1)) * timelapseSetting.SelectedIteration);
            return nowTime + restWork + lastInterval;
        }

        /// <summary>
        /// タイムラプスの時間推定を行うため。タイムラプス記録の時点は温存し処理時間のみ合算した時点で演算を行う
        /// </summary>
        /// <param name="nowTime"></param>
        /// <param name="jobIndex"></param>
        /// <param name="jobCount"></param>
        private DateTime CalcRemainingTimeToRecording(DateTime nowTime, int jobIndex, int jobCount, int timePointOffset)
        {
            // Each time point costs the larger of its interval and a full pass over all fields.
            // The part of the current time point already done, or the wait still ahead, is then
            // subtracted or added.
            TimelapsSetting timelapseSetting = this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting;

            //Timepointの値は1から始まるのでJobIndexを計算してTimepointを求める
            int timePoint = jobIndex == 0 ? 1 : (jobIndex - 1) / totalFieldCount + 1;
            timePoint = timePoint + timePointOffset;

            //撮影枚数は0から
            int captureIndex = jobIndex == 0 ? 0 : (jobIndex - 1) % totalFieldCount;
            // Waiting at a time point means the last job closed a time point and the run is not
            // finished. For example, with 4 fields, job 8 while waiting counts.
            bool isWaitingAtTimelaps = this.isWaiting && jobIndex % totalFieldCount == 0 && !(jobIndex == jobCount);

            TimeSpan allWorkTime = new TimeSpan((long)((this.totalFieldCount * this.workTime) * 1e+7));
            TimeSpan overTime = TimeSpan.Zero;
            // When waiting before the next start, overTime is negative, so the remaining wait is
            // added. For example, being 30 s early adds 30 s.
            if (isWaitingAtTimelaps && nowTime < this.nextTimeLapStartingDateTime)
            {
                overTime = nowTime - this.nextTimeLapStartingDateTime;
            }
            else if (!isWaitingAtTimelaps)
            {
                int captureField = captureIndex + 1;
                // For example, with 4 fields, workTime 10 s and job 6, the second capture of time
                // point 2 gives 20 s already done.
                overTime = new TimeSpan((long)((captureField * this.workTime) * 1e+7));
            }
            TimeSpan restWork = allWorkTime;
            TimeSpan restInterval = timelapseSetting.Interval;
            // Covers the SelectedIteration - 1 intervals after time point 1. With 5 iterations, a
            // 60 s interval and a 40 s pass, job 6 adds 3 × 60 to 40, minus 20, for 200 s.
            for (int i = 1; i < timelapseSetting.SelectedIteration; i++)
            {
                //設定があるのは次のタイミングなのでiが入るループの中で記述する。
                TimelapsEvent timelapsEvent = timelapseSetting.TimelapsEventList.SingleOrDefault(evt => evt.NumberTrigger == i);
                // An event whose trigger equals i changes the interval from that step on.
                // SingleOrDefault throws if two events share the same trigger.
                if (timelapsEvent != null)
                {
                    restInterval = timelapsEvent.ChangingInterval;
                }

                //現在のタイムポイント((現在のタイムポイント + 1) < iであるため、=も処理する必要がある。
                if (timePoint <= i && !(isWaitingAtTimelaps && timePoint == i)) //(isWaitingAtTimelaps && timePoint == i)の場合は待ち中でタイムポイントに重複
                {
                    // An interval shorter than a full pass of fields cannot be kept, so the longer
                    // of the two is used.
                    if (restInterval > allWorkTime)
                        restWork += restInterval;
                    else
                        restWork += allWorkTime;
                }
            }

            // Subtracting the completed part of the current time point gives the finish time,
            // which the elapsed timer then counts down.
            return nowTime + restWork - overTime;
        }
        #endregion


        #region private

        /// <summary>
        /// インジケーターを更新するかどうかチェックする
        /// </summary>
        /// <param name="isChangeProgressVisibility">プログレスコントロールの表示状態が変更かどうか</param>
        /// <returns></returns>
        private bool IsUpdateIndicator(bool isChangeProgressVisibility, bool isForceUpdate)
        {
            // The indicator is never changed without a controller, while the equipment is not
            // connected, or while self-diagnosis is busy, even when an update is forced.
            if (MainViewModel.Current.IndicatorController == null)
            {
                return false;
            }
            if (this.MeasurementContextViewModel.EcquipmentStatus.Status != EEcquipmentStatus.Connected)
            {
                return false;
            }
            if (SelfDiagnosisCommand.IsWokerBusy)
            {
                return false;
            }

            // & and && bind tighter than ||. This reads: forced, or (protocol valid and visibility
            // changed), or standard coated plate, or (Preview and ZStack).
            return isForceUpdate ||
                    this.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Valid & isChangeProgressVisibility ||
                    this.MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.StandardCoatedPlateAcquisition ||
                    this.MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreviewImage &&
                    this.MeasurementContextViewModel.StackMode == Model.Models.StackMode.ZStack;
        }
        #endregion
    }
}
