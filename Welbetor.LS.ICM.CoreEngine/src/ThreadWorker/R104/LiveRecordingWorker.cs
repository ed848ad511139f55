/*
 * Runs a list of Job objects as one pass on a BackgroundWorker. Each job is prepared by
 * ExecuteJobPreprocess and stepped through ExecNext until it returns false or cancellation is
 * pending. A caller-supplied blocking step follows, after which the loop prepares whatever job
 * timelapsJobsIndex then points at. The index and job number are moved by StartMeasurement,
 * RunNextTimeLap, RestartMeasurement and the completion handler, never by the worker loop itself.
 * The job number and processing status are kept in SharedPropertyForRecording rather than in the
 * instance. When the loop ends, the completion handler logs the outcome and either finishes the
 * run with Completed or marks it paused so the next StartMeasurement resumes. TimelapsJobs and
 * TimelapseSelectType must be set before StartMeasurement, which throws for any select type other
 * than Normal and Fast.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker.R104
{
    /// <summary>
    /// 生体計測Staightアクションの、Timelapseアクション呼び出し処理
    /// </summary>
    public class LiveRecordingWorker : IRecordable
    {
        #region イベントの定義
        /// <summary>
        /// 一つ目標行を完了した
        /// </summary>
        public event EventHandler TimePointCountUp = delegate { };
        /// <summary>
        /// タイムラップの指定したフレーム撮影が終了
        /// </summary>
        public event EventHandler Completed = delegate { };
        /// <summary>
        /// Timelapseを一時停止した
        /// </summary>
        public event EventHandler Paused = delegate { };
        /// <summary>
        /// 一時停止後に再度Timelapseが開始
        /// </summary>
        public event EventHandler Resumed = delegate { };
        /// <summary>
        /// タイムラップの処理が進んだ
        /// </summary>
        public event EventHandler Processing = delegate { };
        /// <summary>
        /// 次のジョブ開始を待ち始めた
        /// </summary>
        public event EventHandler<NextTimeWaitingEventArgs> NextTimeWaiting = delegate { };
        /// <summary>
        /// 進捗度イベント
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged = delegate { };
        /// <summary>
        /// (Speed Timelapse用) FastTimeBlockingTaskの進捗状態が変わった
        /// </summary>
        public event ProgressChangedEventHandler FastTimeBlockingTaskProgressChanged = delegate { };
        /// <summary>
        /// Intervalが小さすぎて、一つのジョブの実行が完了しなかった
        /// </summary>
        public event EventHandler<OverTimeProcessingEventArgs> OverTimeProcessing = delegate { };
        /// <summary>
        /// ジョブの実行に失敗した
        /// </summary>
        public event EventHandler<JobFailEventArgs> JobFailed = delegate { };
        /// <summary>
        /// 現在実行中の処理の完了を待たず、直ちに停止する場合
        /// </summary>
        public event EventHandler Stop = delegate { };
        /// <summary>
        /// 停止完了処理(キャンセル処理＋終了処理)が完了したというメッセージ
        /// </summary>
        public event EventHandler StopCompleted = delegate { };

        #endregion イベントの定義

        #region Func、Actionの定義

        /// <summary>
        /// Speed Timelapseの場合に、停止を受け付ける条件
        /// </summary>
        public Func<bool> CancelRequestEnabled = () => false;

        /// <summary>
        /// Speed Timelapseの場合に、Forceで中断する条件
        /// </summary>
        public Func<bool> PauseForced = () => false;

        /// <summary>
        /// 最終位置に戻って実際の完了と見做せるか
        /// </summary>
        public Func<bool> IsLastPosition = () => false;

        /// <summary>
        /// 強制リセット時の処理(引数は残り件数)
        /// </summary>
        public Action<int> ForceReset = a => { };

        public Dictionary<int, int> WellIndex = new Dictionary<int, int>();

        public Dictionary<int, int> FieldIndex = new Dictionary<int, int>();

        #endregion

        #region private変数

        /// <summary>
        /// Created once in the constructor and reused by every StartMeasurement;
        /// BackgroundWorker.RunWorkerAsync throws InvalidOperationException if called while a
        /// previous pass is still busy.
        /// </summary>
        private BackgroundWorker bw;  //  mainスレッドのBGとは別物

        /// <summary>
        /// Kept in SharedPropertyForRecording, so the 1-based job number is read and written
        /// through that shared property; it keeps counting across a pause while timelapsJobsIndex
        /// restarts at 0.
        /// </summary>
        private Int32 currentJobNumber//1～
        {
            get { return SharedPropertyForRecording.CurrentJobNumber; }
            set { SharedPropertyForRecording.CurrentJobNumber = value; }
        }

        /// <summary>
        /// Also kept in SharedPropertyForRecording; StartMeasurement reads it to tell a resume
        /// (Pause) from a new start, and DoWork reads it to decide whether a job runs its
        /// OnJobBegin actions.
        /// </summary>
        private EProcessingStatus processingStatus
        {
            get { return SharedPropertyForRecording.ProcessingStatus; }
            set { SharedPropertyForRecording.ProcessingStatus = value; }
        }

        private List<Job> timelapseJobs;

        /// <summary>
        /// Added to each job's Begin only in Normal mode; in Fast mode the next begin time equals
        /// the job's own Begin.
        /// </summary>
        private TimeSpan interval;//JOBとJOBの間の指定時間。この時間になったら次回のJOBの実行に入る

        /// <summary>
        /// Returns the shared status to Idle so the next StartMeasurement is a new start rather
        /// than a resume; counters and flags are left unchanged.
        /// </summary>
        public void ResetStatus()
        {
            this.processingStatus = EProcessingStatus.Idle;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LiveRecordingWorker()
        {
            // Cancellation support lets CancelAsync set CancellationPending, which the DoWork loop
            // checks between ExecNext steps.
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(TimelapseThread_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TimelapsThread_RunWorkerCompleted);
            bw.ProgressChanged += ProgressChanged;
        }

        #endregion private変数

        #region public変数
        /// <summary>
        /// それぞれのジョブ設定
        /// </summary>
        public List<Job> TimelapsJobs
        {
            get { return this.timelapseJobs; }
            set { this.timelapseJobs = value; }
        }

        /// <summary>
        /// 次回のタイムラップ開始時間
        /// </summary>
        private DateTime NextBeginTime { get; set; }

        /// <summary>
        /// JOBとJOBの間の指定時間
        /// </summary>
        public TimeSpan Interval
        {
            get { return this.interval; }
            set { this.interval = value; }
        }

        #endregion public変数

        #region public関数
        /// <summary>
        /// 計測開始
        /// </summary>
        public void StartMeasurement()
        {
            // Normal mode can resume from a pause; Fast mode always starts over from the first job
            // whatever the status, and any other value throws before the worker starts.
            switch (TimelapseSelectType)
            {
                case ETimelapseSelectType.Normal:
                    if (this.processingStatus == EProcessingStatus.Pause)//[一時停止から再開]
                    {
                        Resumed(this, EventArgs.Empty);

                        this.timelapsJobsIndex = 0;//最初のジョブに戻す
                        // The index restarts at 0 while currentJobNumber keeps counting, so the
                        // list is treated as holding the jobs from currentJobNumber onward:
                        // resuming at job 5 with 6 jobs in the list gives totalJobNumber 5 + 6 - 1
                        // = 10.
                        this.totalJobNumber = this.currentJobNumber + this.timelapseJobs.Count - 1;
                    }
                    else//[新規計測開始]新しくタイムラップの測定を開始した場合
                    {
                        this.currentJobNumber = 1;//新規開始の場合は、ジョブ順は最初から
                        this.totalJobNumber = this.timelapseJobs.Count;//全ジョブを対象にする
                        this.timelapsJobsIndex = 0;//最初のジョブに戻す
                    }
                    break;
                case ETimelapseSelectType.Fast:
                    this.currentJobNumber = 1;//新規開始の場合は、ジョブ順は最初から
                    this.totalJobNumber = this.timelapseJobs.Count;//全ジョブを対象にする
                    timelapsJobsIndex = 0;//最初のジョブに戻す
                    break;
                default: throw new NotImplementedException();
            }

            //中断要求を初期化
            this.pauseRequested = false;
            // Both flags are cleared before the worker starts because the completion handler uses
            // them to choose between finishing and pausing; a leftover pauseRequested would turn
            // this run's end into a pause.
            this.cancelRequired = false;
            this.bw.RunWorkerAsync();

            // Raised on the calling thread right after the worker is queued, so it can arrive
            // before the first job has been prepared.
            this.Processing(this, EventArgs.Empty);
        }

        /// <summary>
        /// 中断
        /// </summary>
        public void PauseMeasurement()
        {
            PauseImmediatelyMeasurement();
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void StopMeasurement()
        {
            // Only sets the status and raises Completed; it neither cancels nor waits for the
            // worker, so a running job carries on until its own completion handler runs.
            this.processingStatus = EProcessingStatus.Idle;
            this.Completed(this, EventArgs.Empty);
        }

        /// <summary>
        /// 中断要求発行
        /// </summary>
        public void PauseImmediatelyMeasurement()
        {
            // With pauseRequested set, the completion handler pauses the run instead of completing
            // it, unless IsLastPosition returns true.
            this.pauseRequested = true;
            CancelBackgroundWorker();
        }

        /// <summary>
        /// 停止要求発行
        /// </summary>
        public void StopMeasurementImmediately()
        {
            // Cancels without setting pauseRequested, so the completion handler treats the end as
            // completion and calls DoCompleteProcess.
            CancelBackgroundWorker();
        }

        /// <summary>
        /// BG側へのキャンセル指示＋キャンセル要求フラグの設定
        /// </summary>
        public void CancelBackgroundWorker()
        {
            // cancelRequired is what the completion handler tests, because DoWork leaves its loop
            // on CancellationPending without setting e.Cancel, so e.Cancelled stays false.
            this.cancelRequired = true;
            this.bw.CancelAsync();
        }

        public bool IsStopActionCompositeFunc()
        {
            // In Fast mode a cancel counts as a stop only when CanNextTimeLapExecute is false
            // (current job is the last one, or PauseForced is true) and CancelRequestEnabled
            // allows it; in Normal mode the cancel flag alone decides.
            if (this.TimelapseSelectType == ETimelapseSelectType.Fast)
            {
                //cancelが要求されて、かつ次のジョブが実行できない、かつ、停止を受け付けられる場合
                return cancelRequired && CanNextTimeLapExecute() == false && CancelRequestEnabled();
            }
            else
            {
                return cancelRequired;
            }
        }
        #endregion
        #region 未実装

        public Action Work
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public Action<int> CompletedWork
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

        public void RunNextField(int currentJob, int totalJob)
        {
            throw new NotImplementedException();
        }

        public Func<bool> ExecNext
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public int ActCount
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		#endregion
		#region BG用関数

		/// <summary>
		/// ジョブの実行処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void TimelapseThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each pass of the outer loop runs the job at the current index; the loop ends only by
            // break after the last job or on cancellation, or by returning on an exception.
            // A pool thread keeps the name of an earlier run, and a name can be set only once.
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "LiveRecordingWorker";
            #region new
            while (true)
            {
                try
                {
                    try
                    {
                        #region 最初のジョブの前処理
                        // Set on every pass; the first RestartMeasurement call after it only
                        // clears the flag instead of rewinding to the first job.
                        isfirstJob = true;
                        // Once ExecuteJobPreprocess has set Busy, every later pass sees initial as
                        // true and runs OnJobBegin; only the first job after a resume from Pause
                        // skips it.
                        bool initial = !(this.processingStatus == EProcessingStatus.Pause);//一時停止からの再開でなければ、開始アクションも実行する
                        // The index is changed only by StartMeasurement, RunNextTimeLap,
                        // RestartMeasurement and the completion handler; if none of them ran since
                        // the last pass, the same job is prepared and run again.
                        Job job = this.timelapseJobs[this.timelapsJobsIndex];
                        ExecuteJobPreprocess(job, initial);
                        #endregion

                        #region 指示に従いながら実行
                        while (true)
                        {
                            // Cancellation is checked before each ExecNext call, so a pending
                            // cancel takes effect after the step in progress, not during it.
                            if (bw.CancellationPending || job.ExecNext() == false)
                            {
                                break;
                            }
                        }

                        //最終報告のみ発出
                        if ((this.currentJobNumber >= this.totalJobNumber) || bw.CancellationPending)
                        {
                            foreach (Action<Job> act in job.AfterActs) { act(job); }
                            break;
                        }
                        #endregion
                    }
                    finally
                    {
                        // Runs after every pass, including the last one, a cancelled one and one
                        // that threw, because it sits in a finally block around the job.
                        if (this.TimelapseSelectType == ETimelapseSelectType.Fast)
                        {
                            this.BlockingWorkForFastTimelapse();
                        }
                        else
                        {
                            BlockingWork();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception ends the worker instead of propagating and reaches the
                    // completion handler through e.Result, where any non-null result is treated as
                    // a failure.
                    Provider.Current.WriteLog(new TraceLog() { Information = "★Error!! : " + ex.Message + ":" + ex.StackTrace });
                    e.Result = ex;
                    return;
                }
            }//while
            #endregion

            // A null result tells the completion handler that the loop ended without an exception.
            e.Result = null;
        }

        /// <summary>
        /// 速度優先タイムラプス用のBlockingWork(進捗コールバック付き)
        /// </summary>
        public void BlockingWorkForFastTimelapse()
        {
            // Each completion argument from the blocking step is re-raised as
            // FastTimeBlockingTaskProgressChanged with percentage 0 and the argument as UserState,
            // on whatever thread the blocking step invokes the callback.
            Action<BlockingTaskWorkerCompletionEventArg> callback = p =>
            {
                this.FastTimeBlockingTaskProgressChanged(this, new ProgressChangedEventArgs(0, p));
            };

            this.BlockingWorkWithCallbackEvent(callback);//BlockingTaskWorkerにコールバック設定
        }

        /// <summary>
        /// 再計測時に最初のジョブから実行し直す
        /// </summary>
        public void RestartMeasurement()
        {
            // While isfirstJob is true this call only clears it; a second call in the same pass
            // rewinds to job 1 of the full list and prepares it without OnJobBegin actions.
            if (!isfirstJob)
            {
                this.currentJobNumber = 1;
                this.totalJobNumber = this.timelapseJobs.Count;
                this.timelapsJobsIndex = 0;//最初のジョブに戻す
                Job job = this.timelapseJobs[this.timelapsJobsIndex];
                ExecuteJobPreprocess(job, false);
            }
            isfirstJob = false;

        }

		/// <summary>
		/// 次のジョブを実行できるか
		/// </summary>
		/// <returns></returns>
		public bool CanNextTimeLapExecute(bool beforeAcuisition = false)
        {
            // By default the check looks one job ahead: with 3 jobs and index 2 it returns false
            // because 2 + 1 >= 3; with beforeAcuisition true it fails only once the index itself
            // reaches 3.
            int beforeAcq = 1;
            if (beforeAcuisition == true)
            {
                beforeAcq = 0;
            }
            // Cancellation blocks the next job only in Normal mode and PauseForced only in Fast
            // mode.
            if ((timelapsJobsIndex + beforeAcq) >= TimelapsJobs.Count //　①配列の末尾に達している
                || ((bw.CancellationPending == true) && (TimelapseSelectType == ETimelapseSelectType.Normal))
                || ((PauseForced() == true) && (TimelapseSelectType == ETimelapseSelectType.Fast)))//　③実行中断のリクエストがあったとき
            {
                return false;
            }

            return true;
        }

        public void StartActionCompositeExecIteration()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 残りのジョブ数がバッファ数以下か
        /// </summary>
        public bool IsEnoughToAcquireed(int bufcount)
        {
            // Count - (index + 1) + 1 is the number of jobs from the current one to the end: with
            // 10 jobs and index 7, 3 remain, so a bufcount of 3 or more returns true.
            if (TimelapsJobs.Count - (timelapsJobsIndex + 1) + 1 <= bufcount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 次のジョブの実行指示を出す
        /// </summary>
        public void RunNextTimeLap(bool forceReset, int remaingCount)
        {
            // A forced reset rewinds to the first job and passes remaingCount to ForceReset;
            // totalJobNumber is left unchanged.
            if (forceReset == true)
            {
                this.currentJobNumber = 1;
                this.timelapsJobsIndex = 0;
                ForceReset.Invoke(remaingCount);
            }
            else
            {
                // Job number and index advance together with no bounds check, so the list access
                // below throws once the index passes the last job, the case
                // CanNextTimeLapExecute's default form reports beforehand.
                this.currentJobNumber++;      //+++++ジョブ内回数++++
                this.timelapsJobsIndex++;     //+++++配列内回数++++
            }

            Job job = this.timelapseJobs[this.timelapsJobsIndex];
			// Prepares the new job without its OnJobBegin actions.
			ExecuteJobPreprocess(job, false);
		}

		/// <summary>
		/// 各ジョブの前処理
		/// </summary>
		/// <param name="job"></param>
		private void ExecuteJobPreprocess(Job job, bool doBeginAct = false)
		{
			// Fires before the job's own Preprocess, once for every preparation, including those
			// from RestartMeasurement and RunNextTimeLap.
			this.TimePointCountUp(this, EventArgs.Empty);

			#region job実行有無の事前確認等(hearin処理)
			job.Preprocess();
			#endregion job実行有無の事前確認等(hearin処理)

			processingStatus = EProcessingStatus.Busy;//処理中
			#region 次のシーケンス実行時刻を決定
			job.Begin = DateTime.Now;

			//スピードTimelapseの時は直ぐに次の撮影を行う
			job.NextBeginTime = job.Begin +　(TimelapseSelectType == ETimelapseSelectType.Normal ? this.Interval : TimeSpan.Zero);
			// With Interval 5 min, a job beginning at time T records T + 5 min in Normal mode and
			// T itself in Fast mode.
			NextBeginTime = job.NextBeginTime;

            // Progress is the share of jobs finished before this one, by integer division: job 3
            // of 8 gives 2 * 100 / 8 = 25, and JobIndex is 0-based.
            int prog = (currentJobNumber - 1) * 100 / (totalJobNumber);
            ProgressChanged(this, new ProgressChangedEventArgs(prog, new ProgressArg()
					{ JobName = job.JobName, TimeStamp = DateTime.Now, JobIndex = (currentJobNumber - 1), JobCount = totalJobNumber, NextTimeLap = job.NextBeginTime }));

			Provider.Current.WriteLog(new OperationLog() { Information = job.JobName + " start. " + job.Begin.ToString() });

			#endregion 次のシーケンス実行時刻を決定

			// OnJobBegin runs last, after status, timing, progress and log are set, and only when
			// the caller asks for it.
			if (doBeginAct)
			{
				List<Action> beginActions = job.OnJobBegin;
                foreach (Action act in beginActions) { act(); }
			}
		}

		#region BackGroundWork Code

		/// <summary>
		/// Thread_DoWorkの完了処理(complete通報処理を含む)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void TimelapsThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			#region job終了処理(Log残し処理)
			// The job at the current index is the last one prepared; the index moves only in the
			// pause path below.
			Job job = this.timelapseJobs[this.timelapsJobsIndex];
			job.End = DateTime.Now;//１回の測定が終了し

			// A cancel is logged only in Normal mode and then falls through to the same
			// completion-or-pause decision as a success.
			if (cancelRequired || e.Cancelled)
			{
				if (TimelapseSelectType == ETimelapseSelectType.Normal)
				{
                    Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.OperationLog() { Information = job.JobName + " has Canceled. " + job.Begin.ToString() + "～" + job.End.ToString() });
				}
			}
			else if (e.Result == null)
			{
                Provider.Current.WriteLog(new OperationLog() { Information = job.JobName + " has completed. " + job.Begin.ToString() + "～" + job.End.ToString() });
			}
			else
			{
				#region 失敗時処理
				Exception ex = e.Result as Exception;
				this.JobFailed(this, new JobFailEventArgs() { InternalException = ex });
                Provider.Current.WriteLog(new HandledException() { Information = job.JobName + " has aborted. " + job.Begin.ToString() + "～" + job.End.ToString(), InnerException = ex });

				// A failure always ends the run as a stop: status Idle and Completed, with a
				// progress report only in Fast mode, and the pause path is skipped.
				DoCompleteProcess(true);
				return;//ジョブ失敗時は、以降の終了処理を実行しない
				#endregion 失敗時処理
			}
			#endregion job終了処理(Log残し処理)

			// The run is complete unless a pause was requested, and a pause request still
			// completes it when IsLastPosition returns true.
			if (IsCompletionStatus)
			{
				#region 測定完了項目
				// Reaching the last job number is a normal end with a final progress report;
				// otherwise it is a stop, reported without progress in Normal mode.
				if (currentJobNumber >= totalJobNumber)
				{
					DoCompleteProcess(false);
					return;
				}
				else
				{
					DoCompleteProcess(true);
					return;
				}
				#endregion
			}           
            
			// In Normal mode the counters move past the job that just ended so a resume starts
			// with the next one; Fast mode leaves them because StartMeasurement restarts Fast runs
			// from job 1.
			if (TimelapseSelectType == ETimelapseSelectType.Normal)
			{
				currentJobNumber++;
                timelapsJobsIndex++;
            }

			// The Pause status is what StartMeasurement reads to resume instead of starting fresh.
			this.processingStatus = EProcessingStatus.Pause;
			Paused(this, EventArgs.Empty);
		}

		#endregion BackGroundWork

		#endregion

		#region privateな状態制御コード

		private bool IsCompletionStatus
		{
			get { return this.pauseRequested == false || IsLastPosition(); }
		}

		/// <summary>
		/// 完了処理
		/// </summary>
		private void DoCompleteProcess(bool isStopProcess)
		{
			this.processingStatus = EProcessingStatus.Idle;

            // Progress is reported for a normal finish and for every Fast-mode end: job number 7
            // of 10 gives 7 * 100 / 10 = 70.
            if ((isStopProcess == false) || (this.TimelapseSelectType == ETimelapseSelectType.Fast))
			{
				Int32 prog = currentJobNumber * 100 / totalJobNumber;
                ProgressChanged(this, new ProgressChangedEventArgs(prog, new ProgressArg()
						{ TimeStamp = DateTime.Now, JobIndex = (currentJobNumber), JobCount = totalJobNumber }));
			}
			// Raised for both a finished and a stopped run; the event itself does not tell them
			// apart.
			this.Completed(this, EventArgs.Empty);
        }
        #endregion

        #region 共通通知部分を生体色計測Straightアクションに集約
        private Boolean pauseRequested;

        /// <summary>
        /// The last job number of the run: the list count for a new start, or currentJobNumber plus
        /// the list count minus one on resume.
        /// </summary>
        int totalJobNumber;//全ジョブの件数
        private bool cancelRequired;
        /// <summary>
        /// 0-based position in TimelapsJobs, unlike the 1-based currentJobNumber.
        /// </summary>
        int timelapsJobsIndex;
        ETimelapseSelectType timelapseSelectType;
        private Boolean isfirstJob;

        public ETimelapseSelectType TimelapseSelectType
        {
            get { return this.timelapseSelectType; }
            set { this.timelapseSelectType = value; }
        }



        #endregion 共通通知部分を生体色計測Straightアクションに集約

        /// <summary>
        /// Used instead of BlockingWork in Fast mode; it receives the callback built by
        /// BlockingWorkForFastTimelapse.
        /// </summary>
        private Action<Action<BlockingTaskWorkerCompletionEventArg>> blockingWorkWithCallbackEvent = p => { };
        public Action<Action<BlockingTaskWorkerCompletionEventArg>> BlockingWorkWithCallbackEvent
        {
            get { return this.blockingWorkWithCallbackEvent; }
            set { this.blockingWorkWithCallbackEvent = value; }
        }

        /// <summary>
        /// Run after every DoWork pass in Normal mode; the default does nothing.
        /// </summary>
        private Action blockingWork = delegate { };
        public Action BlockingWork
        {
            get { return this.blockingWork; }
            set { this.blockingWork = value; }
        }
    }
}
