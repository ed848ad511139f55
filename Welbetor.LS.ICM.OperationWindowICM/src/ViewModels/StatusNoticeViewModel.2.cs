/*
 * Turns measurement, preview and analysis activity into status text, a progress percentage, job
 * counts, and elapsed and remaining times, and writes them into a StatusNoticeControlViewModel and
 * a ProgressControlViewModel. Assigning MainCommands subscribes handlers to the time-lapse,
 * preview, live-recording and analysis workers. Assigning MeasurementContextViewModel subscribes
 * to the measurement and equipment status machines and to live image updates. Starting a run goes
 * through StartActions, which resets per-run counters and estimates only once until idle_Entry
 * clears the flag. Two DispatcherTimers then run: one counts down to the next time lap, the other
 * refreshes elapsed time every second and derives remaining time from completedTime, which is
 * estimated from the per-job workTime.
 */
using GalaSoft.MvvmLight;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Welbetor.LS.ICM.Correction.Execution;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker.R104;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// View Model for ICM Status Notice
    /// </summary>
    public class StatusNoticeViewModel : ViewModelBase
    {
        /// <summary>
        /// It will soon stop
        /// </summary>
        public const string Stop_Wait_Message = "It will soon stop";
        /// <summary>
        /// Under processing
        /// </summary>
        public const string Under_Processing_Message = "Under processing";
        /// <summary>
        /// Completed
        /// </summary>
        public const string Completed_Message = "Completed";
        /// <summary>
        /// Stop Completed
        /// </summary>
        public const string Stop_Completed_Message = "Stop Completed";
        /// <summary>
        /// Analysis Completed
        /// </summary>
        public const string Analysis_Completed_Message = "Analysis Completed";
        /// <summary>
        /// Analysis Stopped
        /// </summary>
        public const string Stop_Analysis_Message = "Analysis Stopped";

        /// <summary>
        /// Default seconds per job used before a measured work time is available
        /// </summary>
        private const int Default_Work_Seconds = 5;

        #region Private Fields

        /// <summary>
        /// Tick intervals in seconds, multiplied by 1000 when each timer is created, so 1 gives a
        /// 1000 ms tick; the timers are created lazily once, so changing these values afterwards
        /// has no effect.
        /// </summary>
        private double timelapsTimerTickSecond = 1;
        private double elapsedTimerTickSecond = 1;

        /// <summary>
        /// Once true, further StartActions calls only change the status text and keep the counters,
        /// timers and estimates of the running job; idle_Entry sets it back to false so the next
        /// start resets everything.
        /// </summary>
        bool initializedWorkElapsedTime = false;
        DispatcherTimer timelapsTimer;
        DispatcherTimer elapsedTimer;
        /// <summary>
        /// Origin of the elapsed time and of every remaining-time estimate; it is reset only when
        /// SetElapsedTimerStatus(true) starts a stopped elapsed timer.
        /// </summary>
        DateTime timerStartDateTime = DateTime.Now;
        /// <summary>
        /// Time of the previous elapsed-timer tick, used to push completedTime forward by one tick
        /// length while fast-time range recording waits for its next time lap.
        /// </summary>
        DateTime preTickEventTimeOfElapsedTimer;

        /// <summary>
        /// Time required for processing equivalent to 1 job
        /// </summary>
        double? workTime;

        /// <summary>
        /// Time to complete all jobs
        /// </summary>
        DateTime? completedTime;

        /// <summary>
        /// Serializes the writers of workTime and completedTime: SetRemainingTimeToJob called from
        /// analysis progress, and UpdateRemainingTime called from the elapsed-timer tick.
        /// </summary>
        object lockObject = new object();

        /// <summary>
        /// Cursor of the previous live image; StartActions nulls it so the first image of a run
        /// always recomputes the remaining time, and its T value drives
        /// UpdateStatusBarProgressForTimelapseWoker.
        /// </summary>
        FootPrintCursor preCursor;

        /// <summary>
        /// Start time of the field currently being timed; reset by time-lapse progress events and
        /// after each completed field in fast-time range recording.
        /// </summary>
        DateTime startOneFiledTime;
        /// <summary>
        /// Sum of measured field durations in seconds during fast-time range recording; dividing it
        /// by the completed job count gives workTime.
        /// </summary>
        double? allWorkTime;
        /// <summary>
        /// Number of fields per time point, taken from the starting command; it is the divisor in
        /// the remaining-time calculations and a factor in SetRecordingMaxJobCount.
        /// </summary>
        int totalFieldCount;

        /// <summary>
        /// Throttle timestamps: blocking-task messages are shown at most once per 200 ms and
        /// fast-time progress at most once per 50 ms; MinValue lets the first event after a start
        /// pass immediately.
        /// </summary>
        DateTime previousFastTimeBlockingTaskShowTime = DateTime.MinValue;
        DateTime previousFastTimeProgressShowTime = DateTime.MinValue;
        /// <summary>
        /// True from a Paused or NextTimeWaiting event until the next Processing event;
        /// CalcRemainingTimeToRecording uses it to treat a finished time point as waiting for the
        /// next lap.
        /// </summary>
        bool isWaiting;

        /// <summary>
        /// Both child view models exist from construction, so handlers can write to them before
        /// either setter is used; replacing one through its setter raises PropertyChanged.
        /// </summary>
        StatusNoticeControlViewModel statusNoticeControlViewModel = new StatusNoticeControlViewModel();
        ProgressControlViewModel progressControlViewModel = new ProgressControlViewModel();
        /// <summary>
        /// Snapshot of the displayed counts, taken when a fast-time blocking task begins and
        /// restored when it ends, so the task's own counts shown in between do not remain
        /// afterwards.
        /// </summary>
        int tempCompleteJobCount;
        int tempMaxJobCount;

        #endregion

        #region Private Property

        private MainCommands mainCommands;
        /// <summary>
        /// Main Commands
        /// </summary>
        public MainCommands MainCommands
        {
            get { return this.mainCommands; }
            // Every assignment subscribes this instance's handlers to the workers of the new
            // MainCommands; nothing is unsubscribed from a previously assigned instance.
            set
            {
                this.mainCommands = value;
                this.SetMainCommandsEvent();
            }
        }

        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// MeasurementContextViewModel
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            set
            {
                // Every assignment subscribes to the status objects and live image event of the
                // new context; subscriptions on a previous context are not removed.
                this.measurementContextViewModel = value;
                this.SetMeasurementContextViewModelEvent();
            }
        }

        Model.Models.Measurement CurrentMeasurement
        {
            // Resolves the active measurement from MainViewModel on each access and discards the
            // context returned through the out parameter; the property chains read from it below
            // assume it is not null.
            get { return MainViewModel.Current.GetActiveMeasurement(out MeasurementContextViewModel context); }
        }

        private TimelapseConditionViewModel timelapseConditionViewModel;
        /// <summary>
        /// Get or Sets ViewModel for estimation of Timelaps requirements.
        /// </summary>
        public TimelapseConditionViewModel TimelapseConditionViewModel
        {
            get { return this.timelapseConditionViewModel; }
            // Supplies EstimatedTimeOfOneTimeLapse for the first recording estimate in
            // SetRemainingTimeToRecording, so it must be set before recording progress with zero
            // completed jobs arrives.
            set { this.timelapseConditionViewModel = value; }
        }

        /// <summary>
        /// Get or Sets Status Notice Control ViewModel
        /// </summary>
        public StatusNoticeControlViewModel StatusNoticeControlViewModel
        {
            get { return this.statusNoticeControlViewModel; }
            set
            {
                this.statusNoticeControlViewModel = value;
                this.RaisePropertyChanged(nameof(StatusNoticeControlViewModel));
            }
        }

        /// <summary>
        /// Get or Sets Progress Control ViewModel
        /// </summary>
        public ProgressControlViewModel ProgressControlViewModel
        {
            get { return this.progressControlViewModel; }
            set
            {
                this.progressControlViewModel = value;
                this.RaisePropertyChanged(nameof(ProgressControlViewModel));
            }
        }

        private DateTime nextTimeLapStartingDateTime;
        /// <summary>
        /// Next timeLap starting time
        /// </summary>
        public DateTime NextTimeLapStartingDateTime
        {
            // Handlers in this class assign the backing field directly without raising
            // PropertyChanged; only this setter notifies bindings, while CheckRecordingStatus and
            // the countdown tick read the value either way.
            get { return this.nextTimeLapStartingDateTime; }
            set
            {
                this.nextTimeLapStartingDateTime = value;
                this.RaisePropertyChanged(nameof(NextTimeLapStartingDateTime));
            }
        }

        #endregion Private Property

        #region Private Methods

        /// <summary>
        /// Status Start Notification Action
        /// </summary>
        /// <param name="status"></param>
        private void StartActions(string status, bool showProgressControl, bool jobMessageVisibilityFromProgressControl, string retainImageStr)
        {
            // A run is already started, for example Recording entered again after Paused: only the
            // status text changes, and counters, timers and estimates keep running.
            if (this.initializedWorkElapsedTime)
            {
                this.SetStatusValue(status);
                return;
            }

            // Starts the elapsed timer, which also resets timerStartDateTime, the origin for all
            // remaining-time estimates of this run.
            this.SetElapsedTimerStatus(true);
            // The empty error message clears any error left from the previous run.
            this.SetStatusValue(status, errorMessage: "");

            this.statusNoticeControlViewModel.ProgressValue = 0;

            // Counts start at zero; callers such as UpdateParameterFromRecording set MaxJobCount
            // after StartActions returns, which is why that call comes first there.
            this.progressControlViewModel.MaxJobCount       = 0;
            this.progressControlViewModel.CompletedJobCount = 0;

            this.progressControlViewModel.Visibility                 = showProgressControl;
            this.progressControlViewModel.JobMessageVisibility       = jobMessageVisibilityFromProgressControl;
            // The retain-image row is shown only when a string is given, which happens for
            // fast-time range recording with more than one Z slice.
            this.progressControlViewModel.RetainImageVisibility      = retainImageStr != null;
            this.progressControlViewModel.RetainImage                = retainImageStr;

            // With completedTime null, UpdateRemainingTime shows nothing until the first estimate
            // is made for the new run.
            this.workTime           = null;
            this.completedTime      = null;
            this.preCursor          = null;
            this.allWorkTime        = null;
            this.isWaiting          = false;
            this.tempMaxJobCount    = 0;
            this.tempCompleteJobCount = 0;

            // MinValue makes the first throttled update of the new run show at once.
            this.previousFastTimeBlockingTaskShowTime = DateTime.MinValue;
            this.previousFastTimeProgressShowTime = DateTime.MinValue;

            // Set last so later StartActions calls in this run skip the reset above.
            this.initializedWorkElapsedTime = true;
        }

        /// <summary>
        /// Changes the text displayed in the ICM status notice area.
        /// </summary>
        /// <param name="statusText">StatusText</param>
        /// <param name="jobStatusText">JobStatusText</param>
        /// <param name="messageAreaText">MessageAreaText</param>
        /// <param name="shortMessage">shortMessage</param>
        public void SetStatusValue(string statusText     = null,
                                   string jobStatusText  = null,
                                   string messageAreaText= null,
                                   string shortMessage   = null,
                                   string errorMessage   = null)
        {
            // A null argument leaves its field unchanged while an empty string clears it, so
            // callers can update any subset of the texts in one call.
            if (statusText != null)
            {
                this.statusNoticeControlViewModel.StatusText = statusText;
                this.progressControlViewModel.Status = statusText;
            }

            if (jobStatusText != null)
            {
                this.statusNoticeControlViewModel.TimelapseProcessingStatusText = jobStatusText;

                // The progress control shows an empty sub-status instead of the "Under processing"
                // text; other texts such as "Completed" pass through unchanged.
                this.progressControlViewModel.SubStatus = jobStatusText == Under_Processing_Message ? "" : jobStatusText;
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
        /// Reset Event Performer
        /// </summary>
        public void RestStatusNotice()
        {
            // Clears job status, message area, error and short message but keeps the main status
            // text, and stops the countdown so its tick cannot write the waiting message back.
            this.SetStatusValue(jobStatusText: "", messageAreaText: "", errorMessage: "", shortMessage: "");
            this.SetTimelapsTimerStatus(false);
        }

        /// <summary>
        /// Get Job Progress Display Text
        /// </summary>
        /// <param name="jobCount"></param>
        /// <param name="maxJobCount"></param>
        /// <returns></returns>
        private string GetJobProgressText(int jobCount, int maxJobCount)
        {
            // Produces for example "3 / 10" from (3, 10); the live image handler compares against
            // this exact format to detect the last time point.
            return jobCount + " / " + maxJobCount;
        }

        /// <summary>
        /// Event registration for MainCommands
        /// </summary>
        private void SetMainCommandsEvent()
        {
            // Assigning null subscribes nothing.
            if (this.mainCommands == null) return;

            // The time-lapse worker drives the waiting countdown, processing state, over-time
            // error and stop message.
            IRecordable recordable = this.mainCommands.GetMeasurementSequencer(typeof(TimeLapseWorker));
            recordable.ProgressChanged += this.TimelapseWorker_ProgressChanged;
            recordable.NextTimeWaiting += this.TimelapseWorker_NextTimeWaiting;
            recordable.Processing      += this.TimelapseWorker_Processing;
            recordable.Paused          += this.TimelapseWorker_Paused;
            recordable.OverTimeProcessing += this.TimelapseWorker_OverTimeProcessing;
            recordable.Stop += this.TimelapseWorker_Stop;

            recordable = this.mainCommands.GetMeasurementSequencer(typeof(PreviewWorker));
            recordable.Completed          += this.PreviewWorker_Completed;
            recordable.Processing         += this.PreviewWorker_Processing;
            recordable.ProgressChanged    += this.PreviewWorker_ProgressChanged;
            recordable.Stop               += this.PreviewWorker_Stop;
            recordable.StopCompleted      += this.PreviewWorker_StopCompleted;

            // The live recording worker reuses the time-lapse progress, processing and pause
            // handlers, but not the waiting, over-time or stop handlers.
            recordable = this.mainCommands.GetMeasurementSequencer(typeof(LiveRecordingWorker));
            recordable.ProgressChanged += this.TimelapseWorker_ProgressChanged;
            recordable.Processing += this.TimelapseWorker_Processing;
            recordable.Paused += this.TimelapseWorker_Paused;

            (recordable as LiveRecordingWorker).FastTimeBlockingTaskProgressChanged += this.LiveRecordingWorker_FastTime_BlockingTaskProcessing;

            // The analysis worker is taken directly from MainCommands rather than through
            // GetMeasurementSequencer.
            AnalysisWorker analysisWorker = this.mainCommands.AnalysisWorker;
            analysisWorker.Completed            += this.AnalysisWorker_Completed;
            analysisWorker.Processing           += this.AnalysisWorker_Processing;
            analysisWorker.ProgressChanged      += this.AnalysisWorker_ProgressChanged;
            analysisWorker.Stop                 += this.AnalysisWorker_Stop;
            analysisWorker.StopCompleted        += this.AnalysisWorker_StopCompleted;
        }

        /// <summary>
        /// Processing when the final result of image acquisition exceeds the set time (recording form)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimelapseWorker_OverTimeProcessing(object sender, OverTimeProcessingEventArgs e)
        {
            // Stops the countdown so its tick does not overwrite the message, then formats the
            // processing time as hours, minutes, seconds and milliseconds, for example 1 min 5.3 s
            // gives "00:01:05.300"; whole days are not included.
            this.SetTimelapsTimerStatus(false);

            string message = GlovalResource.Properties.Resources.Processing_time_exceed_from_Timelaps_interval +
                $"{e.ProcessingTime.Hours:00}:{e.ProcessingTime.Minutes:00}:{e.ProcessingTime.Seconds:00}.{e.ProcessingTime.Milliseconds:0}";

            this.SetStatusValue(errorMessage: message);
        }

        /// <summary>
        /// Event raised when waiting for next field image, not for Plt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimelapseWorker_Paused(object sender, EventArgs e)
        {
            // Waiting for the next field image: the countdown ticks toward
            // nextTimeLapStartingDateTime, which the latest progress event has set from
            // NextTimeLap.
            this.isWaiting = true;

            this.SetTimelapsTimerStatus(true);
            // Clears "Under processing" while waiting.
            this.SetStatusValue(jobStatusText: "");

            // Refreshes the percentage and time-point text from the last cursor.
            this.UpdateStatusBarProgressForTimelapseWoker();
        }

        /// <summary>
        /// Historical Window Event Recording Frame Image (Recording Execution) Starts Performing Data Analysis
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimelapseWorker_Processing(object sender, EventArgs e)
        {
            // Leaving the waiting state; stopping the countdown keeps its tick from overwriting
            // the processing texts.
            this.isWaiting = false;
            this.SetTimelapsTimerStatus(false);

            this.SetStatusValue(jobStatusText: Under_Processing_Message);
        }

        private void LiveRecordingWorker_FastTime_BlockingTaskProcessing(object sender, ProgressChangedEventArgs e)
        {
            // All work runs on the UI dispatcher through Invoke, which blocks the raising thread
            // until the view models are updated.
            Action act = () =>
            {
                this.isWaiting = false;
                this.SetTimelapsTimerStatus(false);
                if (e.UserState != null && e.UserState is BlockingTaskWorkerCompletionEventArg)
                {
                    BlockingTaskWorkerCompletionEventArg blockingTaskWorkerCompletionEventArg
                    = e.UserState as BlockingTaskWorkerCompletionEventArg;
                    DateTime nowTime = DateTime.Now;
                    // Start of a blocking task: the image deliverer flag is switched on and the
                    // current counts are saved so they can be restored at the end.
                    if (blockingTaskWorkerCompletionEventArg.OnBlockingBegin)
                    {
                        MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.SetImageDelivForImageWriterFlashParam(true);
                        this.tempCompleteJobCount = this.progressControlViewModel.CompletedJobCount;
                        this.tempMaxJobCount = this.progressControlViewModel.MaxJobCount;
                    }
                    else if (!blockingTaskWorkerCompletionEventArg.OnBlockingBegin && !blockingTaskWorkerCompletionEventArg.OnBlockingEnd
                        && this.previousFastTimeBlockingTaskShowTime + TimeSpan.FromMilliseconds(200) <= nowTime)
                    {
                        StringBuilder messageBuilder = new StringBuilder();
                        messageBuilder.Append(blockingTaskWorkerCompletionEventArg.Message);
                        // When the task reports a remaining time, its own counts are shown, and
                        // the completion estimate becomes the recording estimate from the saved
                        // counts plus the task's remaining time.
                        if (blockingTaskWorkerCompletionEventArg.RemainingTime != null)
                        {
                            this.progressControlViewModel.CompletedJobCount = blockingTaskWorkerCompletionEventArg.CompleteJobCount;
                            this.progressControlViewModel.MaxJobCount = blockingTaskWorkerCompletionEventArg.MaxJobCount;

                            this.completedTime = this.CalcRemainingTimeToFastTimelapseRecording(nowTime,
                                this.tempCompleteJobCount,
                                this.tempMaxJobCount,
                                0)
                                + blockingTaskWorkerCompletionEventArg.RemainingTime;
                        }

                        this.SetStatusValue(jobStatusText: Under_Processing_Message,
                            shortMessage: messageBuilder.ToString());

                        // The throttle time moves only when something was actually shown.
                        this.previousFastTimeBlockingTaskShowTime = nowTime;
                    }
                    else if (blockingTaskWorkerCompletionEventArg.OnBlockingEnd)
                    {
                        // End of the blocking task: the saved counts are restored and the
                        // deliverer flag is switched off.
                        this.progressControlViewModel.CompletedJobCount = this.tempCompleteJobCount;
                        this.progressControlViewModel.MaxJobCount = this.tempMaxJobCount;
                        MainViewModel.Current.MainCommands.ImageAcquisition.Deliverer.SetImageDelivForImageWriterFlashParam(false);
                    }
                }
            };

            Application.Current.Dispatcher.Invoke(act, null);
        }

        /// <summary>
        /// Event when waiting for the next timeLap (status bar)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimelapseWorker_NextTimeWaiting(object sender, NextTimeWaitingEventArgs e)
        {
            // Waiting for the next time lap; the field is set directly, so bindings to
            // NextTimeLapStartingDateTime are not notified here.
            this.isWaiting = true;
            this.nextTimeLapStartingDateTime = e.NextTimeLapStarting;

            // From now on the countdown tick rewrites the message every second with the remaining
            // wait.
            this.SetTimelapsTimerStatus(true);

            // Shows the target clock time, for example "…14:05:30", and clears the short message
            // and any error.
            var message = GlovalResource.Properties.Resources.Waiting_for_the_next_timelap_until + e.NextTimeLapStarting.ToString("HH:mm:ss");
            this.SetStatusValue(messageAreaText: message, shortMessage: "", errorMessage: "");

            this.UpdateStatusBarProgressForTimelapseWoker();
        }

        /// <summary>
        /// Event when progress is updated in ICM Status Sticky
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimelapseWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A new progress event ends the waiting display, so the countdown message and short
            // message are cleared.
            this.SetStatusValue(messageAreaText: "", shortMessage: "");
            this.NextFieldPreviewUpdated(e);

            var args = e.UserState as ProgressArg;

            // InData starts timing a new field on every progress event; FastTime restarts it only
            // at job index 0, so one timing spans all fast time points of a field.
            switch (this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType)
            {
                case ETimelapseSelectType.InData:

                    this.startOneFiledTime = DateTime.Now;

                    break;
                case ETimelapseSelectType.FastTime:
                    if (args.JobIndex == 0)
                    {
                        this.startOneFiledTime = DateTime.Now;
                    }
                    break;
            }

            // Stores the next lap time for the countdown and for CheckRecordingStatus.
            this.nextTimeLapStartingDateTime = args.NextTimeLap;
            // Only while no per-job rate exists yet; once workTime is set, live image updates keep
            // the estimate current.
            if (workTime == null)
            {
                this.SetRemainingTimeToRecording(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
            }
            
        }

        /// <summary>
        /// Status Bar Event Fire at Abort Process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimelapseWorker_Stop(object sender, EventArgs e)
        {
            // The stop request is acknowledged before the worker actually stops.
            this.SetStatusValue(jobStatusText: Stop_Wait_Message);
        }

        /// <summary>
        /// Status Notice Event Completion Event at Abort Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PreviewWorker_StopCompleted(object sender, EventArgs e)
        {
            // Shown once the preview worker has finished stopping.
            this.SetStatusValue(jobStatusText: Stop_Completed_Message);
        }

        /// <summary>
        /// Status Notice Event While Stopping Processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PreviewWorker_Stop(object sender, EventArgs e)
        {
            // Shown while the preview worker is still stopping.
            this.SetStatusValue(jobStatusText: Stop_Wait_Message);
        }

        /// <summary>
        /// Event when the field image is updated (measured and displayed횞1fps or faster)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PreviewWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Preview progress uses the same display path as time-lapse progress.
            this.NextFieldPreviewUpdated(e);
        }

        /// <summary>
        /// Writes the percentage and "index / count" text. In fast-time range recording, writes are
        /// limited to one per 50 ms, except when the cursor's T equals T_Count, so the final time
        /// point is always shown.
        /// </summary>
        private void NextFieldPreviewUpdated(ProgressChangedEventArgs e)
        {
            var args = e.UserState as ProgressArg;
            if (args != null)
            {
                if (this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.FastTime && MainViewModel.Current.MeasurementViewModel.RecordingMode == ERecordingMode.R104_FastTime_Range)
                {
                    DateTime nowTime = DateTime.Now;
                    if (this.previousFastTimeProgressShowTime + TimeSpan.FromMilliseconds(50) <= nowTime
                        || this.MeasurementContextViewModel.FootPrintCursor.T == this.MeasurementContextViewModel.FootPrintCursor.T_Count)
                    {
                        this.statusNoticeControlViewModel.ProgressValue = e.ProgressPercentage;
                        this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(args.JobIndex, args.JobCount);

                        this.previousFastTimeProgressShowTime = nowTime;
                    }
                }
                else
                {
                    this.statusNoticeControlViewModel.ProgressValue = e.ProgressPercentage;
                    this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(args.JobIndex, args.JobCount);
                }
            }
        }

        /// <summary>
        /// Progress is the last cursor's time point over the configured iterations, for example T =
        /// 3 of 10 gives 30 and "3 / 10"; it does nothing until a live image has set preCursor.
        /// </summary>
        private void UpdateStatusBarProgressForTimelapseWoker()
        {
            MeasurementProtocol protocol = this.CurrentMeasurement.Protocol.MeasurementProtocol;

            if (this.preCursor != null && protocol != null)
            {
                int tMax = protocol.ImagingProtocol.TimelapsSetting.SelectedIteration;
                this.statusNoticeControlViewModel.ProgressValue = (double)this.preCursor.T / tMax * 100;
                this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(this.preCursor.T, tMax);
            }


        }

        /// <summary>
        /// PreviewWorker Start of Process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PreviewWorker_Processing(object sender, EventArgs e)
        {
            // Marks the start of preview processing.
            this.SetStatusValue(jobStatusText: Under_Processing_Message);
        }

        /// <summary>
        /// PreviewWorker process completion event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PreviewWorker_Completed(object sender, EventArgs e)
        {
            // Marks the end of preview processing.
            this.SetStatusValue(jobStatusText: Completed_Message);
        }

        /// <summary>
        /// Analysis Work Event Performed When Analysis is Complete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalysisWorker_StopCompleted(object sender, EventArgs e)
        {
            // Shown once the analysis worker has finished stopping.
            this.SetStatusValue(jobStatusText: Stop_Analysis_Message);
        }

        /// <summary>
        /// The event that was initiated at the time of abort in the Analysis Worker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalysisWorker_Stop(object sender, EventArgs e)
        {
            // Shown while the analysis worker is still stopping.
            this.SetStatusValue(jobStatusText: Stop_Wait_Message);
        }

        /// <summary>
        /// Event performed when Analysis Worker Progress is updated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalysisWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress events without a ProgressArg are ignored.
            var args = e.UserState as ProgressArg;
            if (args != null)
            {
                this.UpdateInfoFromAnalysisWorker(e.ProgressPercentage, args.JobIndex, args.JobCount);
            }
        }

        /// <summary>
        /// Analysis Worker event performed when analysis starts
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalysisWorker_Processing(object sender, EventArgs e)
        {
            // Marks the start of analysis processing.
            this.SetStatusValue(jobStatusText: Under_Processing_Message);
        }

        /// <summary>
        /// Analysis Worker Event Performed as Analysis is Completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalysisWorker_Completed(object sender, EventArgs e)
        {
            // Marks the end of analysis processing.
            this.SetStatusValue(jobStatusText: Analysis_Completed_Message);
        }

        /// <summary>
        /// Get session progress status from Analysis Worker instance
        /// </summary>
        /// <param name="progressPercentage"></param>
        /// <param name="jobIndex"></param>
        /// <param name="jobCount"></param>
        private void UpdateInfoFromAnalysisWorker(int progressPercentage, int jobIndex, int jobCount)
        {
            // jobIndex is treated as the number of completed jobs, so it becomes CompletedJobCount
            // and the basis of the rate estimate.
            this.statusNoticeControlViewModel.ProgressValue = progressPercentage;
            this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(jobIndex, jobCount);

            this.progressControlViewModel.MaxJobCount       = jobCount;
            this.progressControlViewModel.CompletedJobCount = jobIndex;

            // Locked because the elapsed-timer tick reads and rewrites the same estimate fields.
            lock (this.lockObject)
            {
                this.SetRemainingTimeToJob(jobIndex, jobCount);
            }
        }

        /// <summary>
        /// Registering an event for a MeasuredContextViewModel
        /// Register the event of entry by MeasurementContextViewModel to ViewModel of Status Notice by correlation
        /// </summary>
        private void SetMeasurementContextViewModelEvent()
        {
            // Assigning null subscribes nothing.
            if (this.measurementContextViewModel == null) return;

            // Each measurement status object raises Entry and Exit as the state machine moves;
            // only the handlers below change the display.
            StatusObject<EMeasurementStatus> PauseWaitingStatusObject = this.measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Waiting);
            PauseWaitingStatusObject.Entry    += this.pauseWaiting_Entry;
            PauseWaitingStatusObject.Exit     += this.pauseWaiting_Exit;

            this.measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Recording).Entry += this.recording_Entry;
            this.measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Paused).Entry    += this.paused_Entry;

            StatusObject<EMeasurementStatus> IdleStatusObject = this.measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Idle);
            IdleStatusObject.Entry      +=  this.idle_Entry;
            IdleStatusObject.Exit += this.idle_Exit;

            StatusObject<EMeasurementStatus> AnalyzeStatusObject = this.measurementContextViewModel.MeasurementStatus.GetStatusObject(EMeasurementStatus.Analyzing);
            AnalyzeStatusObject.Entry += this.analyze_Entry;
            AnalyzeStatusObject.Exit  += this.analyzeOnly_Exit;

            // Equipment connection state is shown through the same status text.
            StatusObject<EEcquipmentStatus> ConnectStatusObject = this.measurementContextViewModel.EcquipmentStatus.GetStatusObject(EEcquipmentStatus.Connecting);
            ConnectStatusObject.Entry += this.connecting_Entry;
            ConnectStatusObject.Exit  += this.connecting_Exit;

            // Live image updates drive job counting and remaining-time estimates during recording.
            this.measurementContextViewModel.MeasurementPrevirewData.LiveImageUpdated += this.MeasurementPrevirewData_LiveImageUpdated;
        }

        /// <summary>
        /// MeasurementContextViewModel event entering waiting mode
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pauseWaiting_Entry(object sender, EventArgs e)
        {
            // Literal status text; it is not taken from the resources used for the waiting
            // messages.
            this.SetStatusValue(statusText: "Pause Waiting");
        }

        /// <summary>
        /// MeasurementContextViewModel event when exiting wait mode
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pauseWaiting_Exit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// MeasurementContextViewModel event to start recording
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void recording_Entry(object sender, EventArgs e)
        {
            // Fast-time range recording is labelled "Recording" and every other mode "Preview";
            // UpdateParameterFromRecording then chooses the job counts by mode.
            if (MainViewModel.Current.MeasurementViewModel.RecordingMode == ERecordingMode.R104_FastTime_Range)
            {
                this.UpdateParameterFromRecording("Recording");
            }
            else
            {
                this.UpdateParameterFromRecording("Preview");
            }
        }

        private void paused_Entry(object sender, EventArgs e)
        {
            this.SetStatusValue(statusText: "Paused");
        }

        /// <summary>
        /// Recording Frame Image (Recording Execution) Recording Frame Image (Recording Execution) Recording End (Record Execution)
        /// Event at the completion of exposure and display of live images or at the completion of recording frame images
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void idle_Entry(object sender, EventArgs e)
        {
            // Idle ends a run: the elapsed timer stops, pending UI work up to Loaded priority is
            // processed before the progress control is hidden, and the flag is cleared so the next
            // start resets everything.
            this.SetStatusValue(statusText: "Idle");

            this.SetElapsedTimerStatus(false);

            UIThreadUtil.DoEvents(DispatcherPriority.Loaded);
            this.progressControlViewModel.Visibility = false;
            this.initializedWorkElapsedTime = false;
        }

        private void idle_Exit(object sender, EventArgs e)
        {
            // Clears the "Idle" text when leaving Idle.
            this.SetStatusValue(statusText: "");
        }


        /// <summary>
        /// MeasurementContextViewModel Event at the start of analysis only
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void analyze_Entry(object sender, EventArgs e)
        {
            // Analysis-only runs show the progress control without a job message or retain image;
            // counts come from AnalysisWorker progress.
            this.StartActions("Analyze", true, false, null);
        }

        /// <summary>
        /// MeasurementContextViewModel Event performed when analysis only to be processed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void analyzeOnly_Exit(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Event as the device connects
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void connecting_Entry(object sender, EventArgs e)
        {
            // Shows the connecting state of the equipment.
            this.SetStatusValue(statusText: "Connecting");
        }

        private void connecting_Exit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Event when MeasurementPrevirewData is updated in MeasurementContextViewModel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MeasurementPrevirewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            var nextCursor = e.FootPrintCursor;

            // A field is complete when the image is not a soft-focus image and both channel and Z
            // cursors have reached their counts.
            bool isNextField = !e.FootPrintCursor.IsSoftFocus
                && nextCursor.C == nextCursor.C_Count
                && nextCursor.Z == nextCursor.Z_Count;

            // The first image of a run or a completed field updates counts and estimates; every
            // other image only moves preCursor.
            if (this.preCursor == null || isNextField)
            {
                if (isNextField)
                {
                    switch (this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType)
                    {
                        case ETimelapseSelectType.InData:
                            // InData counts one job per completed field.
                            this.progressControlViewModel.CompletedJobCount++;
                            break;
                        case ETimelapseSelectType.FastTime:

                            // FastTime also counts images the deliverer skipped, so a skip count
                            // of 2 adds 3 jobs.
                            this.progressControlViewModel.CompletedJobCount += e.ImageUpdateSkipCount + 1;

                            // At the last time point, if the text still shows the previous one,
                            // for example "19 / 20" with T = 20 and T_Count = 20, it jumps to 100
                            // and "20 / 20".
                            if (e.FootPrintCursor.T == e.FootPrintCursor.T_Count
                                && this.statusNoticeControlViewModel.JobProgressText == this.GetJobProgressText(e.FootPrintCursor.T - 1, e.FootPrintCursor.T_Count))
                            {
                                this.statusNoticeControlViewModel.ProgressValue = 100;
                                this.statusNoticeControlViewModel.JobProgressText = this.GetJobProgressText(e.FootPrintCursor.T, e.FootPrintCursor.T_Count);
                            }

                            break;
                        default:
                            break;
                    }
                }

                // Fast-time range adds this field's duration to allWorkTime, recomputes the
                // estimate, and restarts field timing at now; other modes estimate from the time
                // since the timer started.
                if (this.measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_FastTime_Range)
                {
                    DateTime nowTime = DateTime.Now;
                    // The first completed field initializes the sum instead of adding to null.
                    this.allWorkTime = (this.allWorkTime != null) ? (this.allWorkTime + (nowTime - this.startOneFiledTime).TotalSeconds) : (nowTime - this.startOneFiledTime).TotalSeconds;
                    this.SetRemainingTimeToRecording(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
                    this.startOneFiledTime = nowTime;
                }
                else
                {
                    this.SetRemainingTimeToJob(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
                }
            }

            // Always stored, so the next image is compared against this one.
            this.preCursor = nextCursor;
        }

        /// <summary>
        /// Updated with information from Recording
        /// </summary>
        /// <param name="status"></param>
        private void UpdateParameterFromRecording(string status)
        {
            // Each branch calls StartActions first, because it zeroes MaxJobCount, and only then
            // sets the maximum; modes not listed leave the display unchanged.
            if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_FastTime_Range)
            {
                var imagingProtocol = this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol;
                // The retain-image text is built only when the protocol has more than one Z slice.
                string retainImageStr = imagingProtocol.ZSetting.Slices > 1 ? imagingProtocol.GetImageFileInfoForOutput().ToString() : null;

                this.StartActions(status, true, true, retainImageStr);

                this.SetRecordingMaxJobCount();
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_FastTime_Current)
            {
                this.StartActions(status, true, false, null);

                this.totalFieldCount = this.mainCommands.StartPreRecording.TotalFieldCount;
                this.progressControlViewModel.MaxJobCount = this.totalFieldCount;
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_NormalTime_Current)
            {
                this.StartActions(status, true, false, null);

                this.totalFieldCount = this.mainCommands.StartCurrentAreaAquision.TotalFieldCount;
                this.progressControlViewModel.MaxJobCount = this.totalFieldCount;
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_NormalTime_Range)
            {
                this.StartActions(status, true, false, null);

                this.totalFieldCount = this.mainCommands.StartMapAcquision.TotalFieldCount;
                this.progressControlViewModel.MaxJobCount = this.totalFieldCount;
            }
            else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Reposition 
                || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Focus
                || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Loop)
            {
                // Reposition, Focus and Loop hide the progress control and count a single job.
                this.StartActions(status, false, false, null);

                this.totalFieldCount = 1;
                this.progressControlViewModel.MaxJobCount = 1;
            }
        }

        /// <summary>
        /// During recording, set the maximum number of jobs
        /// </summary>
        private void SetRecordingMaxJobCount()
        {
            // The maximum is fields times iterations, for example 4 fields and 10 iterations give
            // 40 jobs.
            ImagingProtocol protocol = this.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol;

            this.totalFieldCount = this.mainCommands.StartRecording.TotalFieldCount;
            int tMax = protocol.TimelapsSetting.SelectedIteration;
            this.progressControlViewModel.MaxJobCount = this.totalFieldCount * tMax;
        }
        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Determines whether the current status corresponds to the recording status for Status Notice.
        /// </summary>
        public bool CheckRecordingStatus(EMeasurementStatus previousStatus, EMeasurementStatus newStatus)
        {
            bool result = false;

            // Only a transition into Recording can return true.
            if (newStatus == EMeasurementStatus.Recording)
            {
                //According to Spec, the display is based on PltStatus. However, ModelDesign target is MeasureStatus
                //According to Spec, Status also depends on event for preview start. However, since preview is not possible at the time of live image exposure based on ModelDesigni, the previous state is taken into account.
                result = !(previousStatus == EMeasurementStatus.Paused && this.NextTimeLapStartingDateTime >= DateTime.Now);
            }

            return result;
        }

        /// <summary>
        /// Setting the Timelaps Timer on the Status Notice
        /// </summary>
        /// <param name="switchStatus"></param>
        public void SetTimelapsTimerStatus(bool switchStatus)
        {
            // Created once at SystemIdle priority, so countdown ticks run only when the dispatcher
            // has no other pending work.
            if (this.timelapsTimer == null)
            {
                this.timelapsTimer = new DispatcherTimer(DispatcherPriority.SystemIdle);
                this.timelapsTimer.Interval = TimeSpan.FromMilliseconds(this.timelapsTimerTickSecond * 1000);
                this.timelapsTimer.Tick += this._countDownTimer_Tick;
            }

            // Only a real change starts or stops the timer; repeating the current state does
            // nothing.
            if ((switchStatus) && (!this.timelapsTimer.IsEnabled))
            {
                this.timelapsTimer.Start();
            }
            else if ((!switchStatus) && (this.timelapsTimer.IsEnabled))
            {
                this.timelapsTimer.Stop();
            }
        }

        private void _countDownTimer_Tick(object sender, EventArgs e)
        {
            var currentTime = DateTime.Now;

            TimeSpan difference = nextTimeLapStartingDateTime - currentTime;
            // Builds hh:mm:ss from the difference without whole days, for example 10:00:00 against
            // 11:02:05 gives "01:02:05".
            string timeDifferenceAsString = difference.Hours.ToString("00") + ":" + difference.Minutes.ToString("00") + ":" + difference.Seconds.ToString("00");
            var message = GlovalResource.Properties.Resources.Waiting_for_the_next_timelap_until + this.nextTimeLapStartingDateTime.ToString("HH:mm:ss") + "  " + GlovalResource.Properties.Resources.Remaining_time_befor_the_next_timelap + timeDifferenceAsString;
            // Short form of the countdown for the progress control's job message.
            string s = "Waiting time:" + timeDifferenceAsString;

            this.SetStatusValue(messageAreaText: message, shortMessage: s);
        }

        public void SetElapsedTimerStatus(bool switchStatus)
        {
            if (this.elapsedTimer == null)
            {
                // Uses Normal priority, unlike the countdown, so elapsed time keeps updating while
                // the UI is busy.
                this.elapsedTimer = new DispatcherTimer(DispatcherPriority.Normal);
                this.elapsedTimer.Interval = TimeSpan.FromMilliseconds(this.elapsedTimerTickSecond * 1000);
                this.elapsedTimer.Tick += this.elapsedTimer_Tick;
            }

            if (switchStatus && !this.elapsedTimer.IsEnabled)
            {
                // The origin is reset only when a stopped timer starts, so repeated start calls
                // keep the running elapsed time.
                this.timerStartDateTime = DateTime.Now;
                this.elapsedTimer.Start();
            }
            else if (!switchStatus && this.elapsedTimer.IsEnabled)
            {
                this.elapsedTimer.Stop();
            }

            // Passes timerStartDateTime itself, so every call, start or stop, writes an elapsed
            // time of zero.
            this.UpdateElapsedTime(this.timerStartDateTime);
        }

        private void elapsedTimer_Tick(object sender, EventArgs e)
        {
            var currentTime = DateTime.Now;

            // Elapsed time is measured from timerStartDateTime to this tick.
            this.UpdateElapsedTime(currentTime);

            // In fast-time range recording that is paused or looping past the next lap time,
            // completedTime moves forward by the time since the last tick, so the remaining time
            // stays frozen instead of counting down; otherwise the remaining display is refreshed.
            if (this.measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_FastTime_Range
                && (this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Paused ||
                    this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Loop)
                && currentTime >= this.nextTimeLapStartingDateTime)
            {
                this.completedTime = this.completedTime + (currentTime - this.preTickEventTimeOfElapsedTimer);
            }
            else
            {
                this.UpdateRemainingTime(currentTime);
            }

            // Recorded after both branches so the next tick measures exactly one interval.
            this.preTickEventTimeOfElapsedTimer = currentTime;
        }

        private void UpdateElapsedTime(DateTime targetTime)
        {
            Tuple<decimal, string> elapsedTimeInfo = this.GetSecondToTimeStrAndUnit(targetTime - this.timerStartDateTime);
            this.progressControlViewModel.ElapsedTime = elapsedTimeInfo.Item1;
            this.progressControlViewModel.ElapsedUnit = elapsedTimeInfo.Item2;
        }

        /// <summary>
        /// Chooses the largest unit whose total is above 1: 30 s stays 30 "s", 90 s becomes 1.5
        /// "m", and 2 h 30 min becomes 2.5 "h"; exactly 60 s stays 60 "s" because the comparisons
        /// are strict.
        /// </summary>
        private Tuple<decimal, string> GetSecondToTimeStrAndUnit(TimeSpan span)
        {
            decimal value = (decimal)span.TotalSeconds;
            string unit = "s";

            if (span.TotalDays > 1.0)
            {
                value = (decimal)span.TotalDays;
                unit = "day";
            }
            else if (span.TotalHours > 1.0)
            {
                value = (decimal)span.TotalHours;
                unit = "h";
            }
            else if (span.TotalMinutes > 1.0)
            {
                value = (decimal)span.TotalMinutes;
                unit = "m";
            }

            return new Tuple<decimal, string>(value, unit);
        }

        private void UpdateRemainingTime(DateTime nowDateTime)
        {
            // Nothing is shown until some estimate has set completedTime.
            if (this.completedTime != null)
            {
                lock (lockObject)
                {
                    // Without a measured per-job rate, once more than Default_Work_Seconds have
                    // passed since the start, the estimate is rebuilt from the elapsed time and
                    // MaxJobCount.
                    if (this.workTime == null)
                    {
                        if ((nowDateTime - this.timerStartDateTime).TotalSeconds > Default_Work_Seconds)
                        {
                            var diff = (nowDateTime - this.timerStartDateTime).TotalSeconds;
                            this.completedTime = this.timerStartDateTime.AddSeconds(diff * this.progressControlViewModel.MaxJobCount);
                        }
                    }
                    // An estimate already in the past is shown as 0 s.
                    if ((DateTime)this.completedTime > nowDateTime)
                    {
                        Tuple<decimal, string> remainingTimeInfo = this.GetSecondToTimeStrAndUnit((DateTime)this.completedTime - nowDateTime);
                        this.progressControlViewModel.RemainingTime = remainingTimeInfo.Item1;
                        this.progressControlViewModel.RemainingUnit = remainingTimeInfo.Item2;
                    }
                    else
                    {
                        this.progressControlViewModel.RemainingTime = decimal.Zero;
                        this.progressControlViewModel.RemainingUnit = "s";
                    }
                }
            }
        }

        private void SetRemainingTimeToJob(int jobIndex, int jobCount)
        {
            var nowDateTime = DateTime.Now;
            // All jobs are done, so 0 s is shown directly and the estimate is not touched.
            if (jobCount == jobIndex)
            {
                this.progressControlViewModel.RemainingTime = decimal.Zero;
                this.progressControlViewModel.RemainingUnit = "s";
                return;
            }

            // With no job completed, Default_Work_Seconds per job is assumed from the start, for
            // example 12 jobs give start + 60 s; the display refreshes at once and workTime stays
            // null.
            if (jobIndex == 0)
            {
                this.completedTime = this.timerStartDateTime.AddSeconds(Default_Work_Seconds * (jobCount));

                this.UpdateRemainingTime(nowDateTime);

                return;
            }

            // Otherwise the average rate is used: 40 s after 4 jobs gives workTime 10, and 12 jobs
            // give start + 120 s; the display catches up at the next timer tick.
            TimeSpan diff = nowDateTime - this.timerStartDateTime;
            this.workTime = diff.TotalSeconds / jobIndex;
            double totalSeconds = (double)this.workTime * (jobCount);
            this.completedTime = this.timerStartDateTime.AddSeconds(totalSeconds);
        }


        public void UpdateRemainingTimeToRecording()
        {
            // Recomputes the maximum, estimate and progress, for example after the recording
            // settings change, but only for fast-time range recording that is not paused.
            if (this.measurementContextViewModel.RecordingMode.Status == ERecordingMode.R104_FastTime_Range
                && this.measurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.Paused)
            {
                this.SetRecordingMaxJobCount();
                this.SetRemainingTimeToRecording(this.progressControlViewModel.CompletedJobCount, this.progressControlViewModel.MaxJobCount);
                this.UpdateStatusBarProgressForTimelapseWoker();

            }
        }



        private void SetRemainingTimeToRecording(int jobIndex, int jobCount)
        {
            var nowTime = DateTime.Now;
            // All jobs are done, so 0 s is shown and the estimate is left as it is.
            if (jobCount == jobIndex)
            {
                this.progressControlViewModel.RemainingTime = decimal.Zero;
                this.progressControlViewModel.RemainingUnit = "s";
                return;
            }

            // With no job completed, workTime is the estimated duration of one time lap divided by
            // the field count, for example 60 s over 4 fields gives 15 s per job.
            if (jobIndex == 0)
            {
                this.workTime = this.timelapseConditionViewModel.EstimatedTimeOfOneTimeLapse.TotalSeconds / this.totalFieldCount;
                this.completedTime = this.CalcRemainingTimeToRecording(nowTime, jobIndex, jobCount);
                this.UpdateRemainingTime(nowTime);

                return;
            }

            // Later, workTime is the accumulated field time divided by completed jobs; while no
            // field has finished, allWorkTime is null and the estimate is left unchanged.
            if (this.allWorkTime != null && jobIndex > 0)
            {
                this.workTime = this.allWorkTime / jobIndex;
                this.completedTime = this.CalcRemainingTimeToRecording(nowTime, jobIndex, jobCount);
            }
        }

        /// <summary>
        /// Chooses the formula by time-lapse type; any other type returns DateTime.MinValue, which
        /// UpdateRemainingTime shows as 0 s.
        /// </summary>
        private DateTime CalcRemainingTimeToRecording(DateTime nowTime, int jobIndex, int jobCount)
        {
            var completedTime = DateTime.MinValue;

            switch (CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType)
            {
                case ETimelapseSelectType.InData:
                    completedTime = this.CalcRemainingTimeToRecording(nowTime, jobIndex, jobCount, 0);
                    break;
                case ETimelapseSelectType.FastTime:
                    completedTime = this.CalcRemainingTimeToFastTimelapseRecording(nowTime, jobIndex, jobCount, 0);
                    break;
            }

            return completedTime;
        }

        private DateTime CalcRemainingTimeToFastTimelapseRecording(DateTime nowTime, int jobIndex, int jobCount, int timePointOffset)
        {
            TimelapsSetting timelapsSetting = CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting;

            // Fast time orders jobs field by field, each field running all time points. With
            // jobCount 40 over 4 fields (10 per field) and jobIndex 13, point = 12 % 10 + 1 = 3
            // and field = 12 / 10 = 1.
            int point = (jobIndex == 0 ? 1 : ((jobIndex - 1) % (jobCount / this.totalFieldCount)) + 1) + timePointOffset;
            int field = jobIndex == 0 ? 0 : (jobIndex - 1) / (jobCount / this.totalFieldCount);

            // Converts workTime seconds to ticks at 10,000,000 ticks per second.
            TimeSpan awhile = new TimeSpan((long)(this.workTime * 10000000).Value);
            TimeSpan onefield = TimeSpan.Zero;
            // Adds one workTime for each remaining point of the current field; in the example with
            // 10 iterations, points 3 to 9 give 7.
            for (int i = point; i < timelapsSetting.SelectedIteration; i++)
            {
                onefield += awhile;
            }
            // Adds a full run of iterations for each later field; in the example (4 − 2) × 10 =
            // 20, for a total of 27 workTimes, which matches the 40 − 13 jobs left.
            TimeSpan remainingfield = TimeSpan.FromSeconds(awhile.TotalSeconds * (this.totalFieldCount - (field + 1)) * timelapsSetting.SelectedIteration);

            return nowTime + onefield + remainingfield;
        }

        private DateTime CalcRemainingTimeToRecording(DateTime nowTime, int jobIndex, int jobCount, int timePointOffset)
        {
            TimelapsSetting timelapsSetting = CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol.TimelapsSetting;

            // InData orders jobs time point by time point, each covering all fields. With 4 fields
            // and jobIndex 6, point = 5 / 4 + 1 = 2 and field = 5 % 4 = 1.
            int point = jobIndex == 0 ? 1 : ((jobIndex - 1) / totalFieldCount) + 1;
            point += timePointOffset;
            int field = jobIndex == 0 ? 0 : (jobIndex - 1) % totalFieldCount;

            // Waiting applies only when a whole time point has just finished and it is not the
            // last job, for example jobIndex 8 of 20 with 4 fields.
            bool isWaitForNextTimeLap = this.isWaiting && jobIndex % totalFieldCount == 0 && jobIndex != jobCount;

            // Time for one full time point across all fields, for example 4 × workTime.
            TimeSpan awhile = new TimeSpan((long)(this.totalFieldCount * this.workTime * 10000000).Value);
            TimeSpan wait = TimeSpan.Zero;

            if (isWaitForNextTimeLap && nowTime < this.nextTimeLapStartingDateTime)
            {
                wait = nowTime - this.nextTimeLapStartingDateTime;
            }
            else if (!isWaitForNextTimeLap)
            {
                // When not waiting, the part of the current time point already done is subtracted
                // later, for example (1 + 1) × workTime for field 1.
                wait = new TimeSpan((long)((field + 1) * this.workTime * 10000000).Value);
            }

            TimeSpan onefield = awhile;
            // Starts from the base interval; events whose NumberTrigger equals the step replace
            // it, and SingleOrDefault throws if two events share one trigger.
            TimeSpan remainingfield = timelapsSetting.Interval;

            for (int i = 1; i < timelapsSetting.SelectedIteration; i++)
            {
                // The interval change is applied before the skips below, so a change at an earlier
                // step still holds for the later steps.
                TimelapsEvent timeLapsEvent = timelapsSetting.TimelapsEventList.SingleOrDefault(evt => evt.NumberTrigger == i);
                if (timeLapsEvent != null)
                {
                    remainingfield = timeLapsEvent.ChangingInterval;
                }

                if (point > i)
                {
                    continue;
                }

                // While waiting, the step for the current point is skipped, because the remaining
                // wait belongs to the next lap.
                if (isWaitForNextTimeLap && point == i)
                {
                    continue;
                }

                // Each remaining step takes the longer of its interval and one full acquisition of
                // all fields.
                if (remainingfield > awhile)
                {
                    onefield += remainingfield;
                }
                else
                {
                    onefield += awhile;
                }
            }

            // With 5 iterations at point 2 and no waiting, the result is now + awhile + 3 steps −
            // 2 workTimes.
            return nowTime + onefield - wait;
        }

        #endregion Public Methods
    }
}
