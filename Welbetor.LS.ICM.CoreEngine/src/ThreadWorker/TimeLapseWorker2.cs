/*
 * Runs a list of Job objects one time point at a time, pacing them with a DispatcherTimer and
 * executing each job on a BackgroundWorker. RunATimeLap prepares a job, fixes its next start time,
 * arms the timer and starts the worker. The completion handler then logs the outcome and either
 * ends the run or advances the counters; depending on the status it waits for the timer tick,
 * starts the next job at once after an overrun, or reports a pause. The job number and status live
 * in SharedPropertyForRecording, and completedLockObject keeps StopMeasurement and the completion
 * handler from both sending the final event. TimelapsJobs and Interval must be set before
 * StartMeasurement.
 */
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 全体の処理を含めた、マルチスレッドバージョン
    /// intervalプロパティが設定されている時も、timerは単独で、Interval間隔の更新のために使用される。
    /// 個別のジョブが、intervalの時間を待たないで、ExecNextで、定義された処理速度で実行される。
    /// </summary>
    public class TimeLapseWorker : IRecordable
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
        /// 次のジョブ実行を待ち始めた
        /// </summary>
        public event EventHandler<NextTimeWaitingEventArgs> NextTimeWaiting = delegate { };
        /// <summary>
        /// 進捗度イベント
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged = delegate { };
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



        #region pivate変数

        /// <summary>
        /// Ticks on the Dispatcher of the thread that created the worker; a tick starts the next
        /// job when waiting, or marks an overrun when the current job is still busy.
        /// </summary>
        private DispatcherTimer timer;//タイムラップ用のタイマー

        /// <summary>
        /// Runs one job per RunWorkerAsync call, receiving the job as its argument.
        /// </summary>
        private BackgroundWorker bw;

        private List<Job> timelapseJobs;
        /// <summary>
        /// Restarts at 0 on resume while currentJobNumber keeps counting.
        /// </summary>
        private int timelapsJobsIndex;//今回実行すべきジョブを指定するためのインデックス

        private int totalJobNumber;//今回の生体計測での総ジョブ数(計測が完了するまでずっと保有)

        private TimeSpan interval;//JOBとJOBの間の指定時間。この時間になったら次回のJOBの実行に入る

        private readonly object completedLockObject = new object();//タイムラプスの完結シーケンスに入る場合は、この値でブロックする
        /// <summary>
        /// Set by StopMeasurement while a job is running, so the completion handler sends Completed
        /// after that job even if it is not the last.
        /// </summary>
        private bool farceCompletedEvent;//bwの処理中に、停止処理が要求されていた事を保持する
        private bool isSendedCompletedEvent;//Completeイベントを送信できる通過テストに引っかかると、この値をTrueとする。再度Completeイベントは送られない。

        //再開時のジョブ番号。最新のシーケンス開始時刻からnextbeginを計算するために保持しておく。
        private int resumedJobNumber;

        /// <summary>
        /// Set by the cancel methods and cleared before each job starts; the completion handler
        /// logs a job as cancelled when this or e.Cancelled is set.
        /// </summary>
        private bool cancelRequired;
        #endregion privete変数

       
        public TimeLapseWorker()
        {
            // Created stopped; StartMeasurement and RunATimeLap set its Interval and start it.
            timer = new DispatcherTimer();
            timer.Tick +=new EventHandler(timer_Tick);

            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(TimelapseThread_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TimelapsThread_RunWorkerCompleted);
        }

        #region Public変数

        /// <summary>
        /// Recordも含めた、処理状態
        /// </summary>
        private EProcessingStatus processingStatus
        {
            get { return SharedPropertyForRecording.ProcessingStatus; }
            set { SharedPropertyForRecording.ProcessingStatus = value; }
        }

        private Int32 currentJobNumber//1～
        {
            get { return SharedPropertyForRecording.CurrentJobNumber; }
            set { SharedPropertyForRecording.CurrentJobNumber = value; }
        }

        /// <summary>
        /// 処理状態
        /// </summary>
        public EProcessingStatus ProcessingStatus
        {
            get { return this.processingStatus; }
            private set { this.processingStatus = value; }
        }
      
        /// <summary>
        /// それぞれのジョブ設定
        /// </summary>
        public List<Job> TimelapsJobs
        {
            get { return this.timelapseJobs; }
            set { this.timelapseJobs = value; }
        }

        /// <summary>
        /// JOBとJOBの間の指定時間
        /// </summary>
        public TimeSpan Interval
        {
            get { return this.interval; }
            set { this.interval = value; }
        }

        /// <summary>
        /// 次回のタイムラップ開始時間(超過時間を考慮しての調整を含む)
        /// </summary>
        public DateTime NextBeginTime { get; set; }

        /// <summary>
        /// 今回の測定の基準時間
        /// </summary>
        public DateTime MeasurementStartTime { get; private set; }

     

        #endregion Public変数

        #region Public関数

        /// <summary>
        /// Clears the status and every stop flag so the next StartMeasurement is a new run that can
        /// send its final event again; counters are left unchanged.
        /// </summary>
        public void ResetStatus()
        {
            this.processingStatus = EProcessingStatus.Idle;
            this.farceCompletedEvent = false;
            this.isSendedCompletedEvent = false;
            this.cancelRequired = false;
        }

        public void StartMeasurement()
        {
            // Each start, including a resume, may send Completed or StopCompleted once more.
            farceCompletedEvent = false;
            isSendedCompletedEvent = false;

            if (this.processingStatus == EProcessingStatus.Pause)
            {
                Resumed(this, EventArgs.Empty);
                this.timelapsJobsIndex = 0;//最初のジョブに戻す
                // Same numbering as on a new start, continued: resuming at job 5 with 6 jobs in
                // the list gives 4 + 6 = 10.
                this.totalJobNumber = (this.currentJobNumber - 1) + this.timelapseJobs.Count;

                // NextBeginTime still holds the slot computed before the pause; if it lies ahead
                // the resume waits for it on the timer, and RunATimeLap later counts the next slot
                // on from it because resumedJobNumber is not updated here.
                TimeSpan toNextTime = NextBeginTime - DateTime.Now;
                if (toNextTime > TimeSpan.Zero)//まだ指定した時刻になっていなければ、次回のジョブの開始時刻まで待つ
                {
                    this.processingStatus = EProcessingStatus.NextTimeWaiting;
                    NextTimeWaiting(this, new NextTimeWaitingEventArgs() { NextTimeLapStarting = NextBeginTime });//次の測定が始まるまで待機状態
                    timer.Interval = toNextTime;
                    timer.Start();
                    return;
                }
                else
                {
                    // If the slot has passed, slots are recounted from now: the resumed job gets
                    // MeasurementStartTime + Interval as its next start.
                    resumedJobNumber = currentJobNumber;//再開時のジョブ番号を保持しておく(Nextbeginの計算時に使用)
                    this.MeasurementStartTime = DateTime.Now;
                    //すぐに次のジョブを実行する
               }
            }
            else
            {
                this.currentJobNumber = 1;//新規開始の場合は、ジョブ順は最初から
                this.totalJobNumber = this.timelapseJobs.Count;//全ジョブを対象にする
                this.timelapsJobsIndex = 0;//最初のジョブに戻す
                this.MeasurementStartTime = DateTime.Now;//最初のシーケンスの開始時刻で、ジョブの開始時間などを決める
                // With 0 here, Math.Max(resumedJobNumber, 1) picks job 1 as the job whose slot
                // counts from MeasurementStartTime.
                this.resumedJobNumber = 0;
                // Serves as the tick interval until RunATimeLap replaces it with the time left to
                // the next slot.
                this.timer.Interval = this.Interval;
            }

            // Runs at once for a new start or an overdue resume; RunNextTimeLap starts nothing if
            // currentJobNumber is already past totalJobNumber.
            RunNextTimeLap();
        }

        /// <summary>
        /// 中断
        /// </summary>
        public void PauseMeasurement()
        {
            // With the timer stopped no tick can start another job; a job already running still
            // finishes.
            this.timer.Stop();
            this.timer.IsEnabled = false;//動作中断

            // Paused is raised here only while waiting between jobs; if a job is running, the
            // completion handler raises it when the job ends because the status is then Pause.
            if (this.processingStatus == EProcessingStatus.NextTimeWaiting)
            {
                this.Paused(this, EventArgs.Empty);
            }

            this.processingStatus = EProcessingStatus.Pause;

        }

        /// <summary>
        /// 完全停止
        /// </summary>
        public void StopMeasurement()
        {
            // The lock makes this check and the completion handler's final-event check take turns,
            // so only one of them sets isSendedCompletedEvent and sends a final event.
            lock (this.completedLockObject)
            {
                this.timer.Stop();
                this.timer.IsEnabled = false;//動作中断

                // With no job running the run ends here with StopCompleted; otherwise the flag
                // makes the completion handler send Completed after the current job.
                if (!this.bw.IsBusy && isSendedCompletedEvent == false)
                {
                    this.isSendedCompletedEvent = true;
                    this.StopCompleted(this, EventArgs.Empty);
                    this.processingStatus = EProcessingStatus.Idle;
                }
                else
                {
                    this.farceCompletedEvent = true;//最終位置で処理が終了した時に報告するように指示
                }
            }
        }

        /// <summary>
        /// 処理中断(現在のジョブの実行を完了させず、直ちに中断する場合)
        /// </summary>
        public void PauseImmediatelyMeasurement()
        {
            // Stop is raised first and cancelRequired is set before PauseMeasurement switches to
            // Pause, so the ending job is logged as cancelled and then reported through Paused,
            // unless it was the last job, which completes the run instead.
            this.Stop(this,EventArgs.Empty);

            this.cancelRequired = true;

            PauseMeasurement();

            CancelBackgroundWorker();
        }

        /// <summary>
        /// 処理停止(現在のジョブの実行を完了させず、直ちに停止する場合)
        /// </summary>
        public void StopMeasurementImmediately()
        {
            // After the cancel, StopMeasurement ends the run as a plain stop does: at once with
            // StopCompleted while no job runs, else through the completion handler's Completed.
            this.timer.Stop();
            this.timer.IsEnabled = false;//動作中断

            CancelBackgroundWorker();
            StopMeasurement();
        }

        public void CancelBackgroundWorker()
        {
            // The flag is what the completion handler checks; CancelAsync only sets
            // CancellationPending, which DoWork reads between ExecNext steps.
            cancelRequired = true;
            this.bw.CancelAsync();
        }

        public bool IsStopActionCompositeFunc()
        {
            // Reports a cancel for the current job only; RunATimeLap clears the flag when the next
            // job starts.
            return cancelRequired;
        }
        #endregion


        #region Timer関連

        /// <summary>
        /// 指定時間になったら、次の撮影に入る
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer_Tick(object sender, EventArgs e)
        {
            // A tick while waiting starts the next job; ticks in Idle, Pause or OverTime do
            // nothing.
            if (this.processingStatus == EProcessingStatus.NextTimeWaiting)//タイムラップ開始を待っている
            {
                RunNextTimeLap();
            }
            else if (this.processingStatus == EProcessingStatus.Busy)//指定した時刻には、現在の測定が終了していない
            {
                // When the slot arrives while a job is still busy, the timer stops and the status
                // becomes OverTime, so the completion handler starts the next job at once instead
                // of waiting.
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "タイムラップ開始時刻に、前回のタイムラップシーケンスが終了していなかった。");
                this.timer.Stop();
                this.processingStatus = EProcessingStatus.OverTime;
            }
        }

        /// <summary>
        /// タイマーでの測定開始処理。
        /// タイムラップを設定された用件であれば、ここでINTERVALの時間毎にスタートさせる
        /// </summary>
        private void RunNextTimeLap()
        {
            // Beyond totalJobNumber nothing is started; the completion handler ends the run at the
            // last job number.
            if (this.currentJobNumber <= this.totalJobNumber)//Jobは全体の測定数以内であれば、まだジョブを実行する
            {
                Job job = this.timelapseJobs[this.timelapsJobsIndex];
                RunATimeLap(job);
            }
        }

        /// <summary>
        /// timelaps処理実行
        /// </summary>
        /// <param name="job"></param>
        private void RunATimeLap(Job job)
        {
            // Fires before the job's Preprocess and before any timing is set.
            this.TimePointCountUp(this, EventArgs.Empty);

            #region job実行有無の事前確認等(hearin処理)
            job.Preprocess();
            #endregion job実行有無の事前確認等(hearin処理)

            processingStatus = EProcessingStatus.Busy;//処理中
            // NextBeginTime is the previous job's planned start plus Interval (MeasurementStartTime
            // for the first job after a start or resume), so overruns do not shift later slots and
            // an Interval changed at a time point counts from there on. With a 10-minute Interval,
            // while job 3 runs the next start is start + 30 min;
            // after resuming at job 5 it is the new start + 10 min, then + 20 min during job 6.
            TimeSpan toNextTime;
            #region 次のシーケンス実行時刻を決定しつつ、Timerのintervalを設定し、Timer開始
            //初めてのシーケンスの開始時間を基準にする
            NextBeginTime = (currentJobNumber == Math.Max(resumedJobNumber, 1) ? MeasurementStartTime : NextBeginTime).Add(Interval);
            job.NextBeginTime = this.NextBeginTime;

            job.Begin = DateTime.Now;
            toNextTime = job.NextBeginTime - job.Begin;
            // With Interval 10 min and a job starting 2 min after its slot, the timer is set to 8
            // min; if the slot has already passed, the timer keeps its previous Interval.
            if (toNextTime > TimeSpan.Zero)
            {
                this.timer.Interval = toNextTime;
            }

            // Started whether or not the interval changed, so the tick for the next slot is armed
            // while this job runs.
            this.timer.Start();
            #endregion 次のシーケンス実行時刻を決定しつつ、Timerのintervalを設定し、Timer開始

            // Share of jobs done before this one: job 4 of 10 gives 3 * 100 / 10 = 30.
            int prog = (currentJobNumber - 1) * 100 / (totalJobNumber);
            ProgressChanged(this, new ProgressChangedEventArgs(prog, new ProgressArg() { JobName = job.JobName, TimeStamp = DateTime.Now, JobIndex = (currentJobNumber - 1), JobCount = totalJobNumber, NextTimeLap = job.NextBeginTime }));

            Provider.Current.WriteLog(new OperationLog() { Information = job.JobName + " start. " + job.Begin.ToString() });

            // Cleared just before the worker starts so a cancel aimed at the previous job does not
            // mark this one as cancelled.
            this.cancelRequired = false;
            // RunWorkerAsync throws InvalidOperationException while the worker is busy; an overrun
            // tick therefore only marks OverTime, and the next start comes from the completion
            // handler.
            this.bw.RunWorkerAsync(job);
            Processing(this, EventArgs.Empty);                   
        }

        #endregion Timer関連

        #region BackgroundWorker関連

        /// <summary>
        /// ジョブの実行処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void TimelapseThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // The job arrives as the RunWorkerAsync argument, so this thread does not read
            // timelapsJobsIndex.
            Job job = e.Argument as Job;
            // A pool thread keeps the name of an earlier job, and a name can be set only once.
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name="TimeLapseWorker-" + job.JobName;

            BackgroundWorker ba = sender as BackgroundWorker;
            int count = 0;
            try
            {

                #region New方式
                //例外が発生しても、BlockingTask解除アクションは、finallyブロックで実行している
                List<Action> beginActions = job.OnJobBegin;

                try
                {
                    // OnJobBegin actions run on the worker thread inside the try, so BlockingWork
                    // still follows if one of them throws.
                    foreach (Action act in beginActions) { act(); }

                    while (true)
                    {
                        if (ba.CancellationPending || job.ExecNext() == false)
                        {
                            break;
                        }

                        count++;
                        // Step progress by integer division: step 3 of ActCount 12 gives 25; an
                        // ActCount of 0 throws DivideByZeroException here, which ends the job as a
                        // failure.
                        ba.ReportProgress(count * 100 / job.ActCount, new ProgressArg() { JobName = job.JobName, TimeStamp = DateTime.Now, JobIndex = count, JobCount = job.ActCount, NextTimeLap = job.NextBeginTime });
                    }

                    // AfterActs run after a normal end and after a cancellation, but not when a
                    // step throws.
                    foreach (Action<Job> act in job.AfterActs) { act(job); }
                }
                finally
                {
                    this.BlockingWork();//全てのJob実行後に、BlockingWorkを実行する
                }
                #endregion
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new TraceLog() { Information = "★Error!! : " + ex.Message + ":" + ex.StackTrace });
                // The exception becomes the result, so the completion handler reports it through
                // JobFailed and the run then moves on to the next job.
                e.Result = ex;
                return;
            }

            e.Result = null;
        }

        public void StartActionCompositeExecIteration()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Job一つの実行が完了した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void TimelapsThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Job job;
            lock (this.completedLockObject)
            {
                // Read before the index is advanced below, so this is the job that just ran.
                job = this.timelapseJobs[this.timelapsJobsIndex];
                job.End = DateTime.Now;//１回の測定が終了し

                if (this.cancelRequired || e.Cancelled)
                {
                    Provider.Current.WriteLog(new OperationLog() { Information = job.JobName + " has Canceled. " + job.Begin.ToString() + "～" + job.End.ToString() });
                }
                else if (e.Result == null)
                {
                    Provider.Current.WriteLog(new OperationLog() { Information = job.JobName + " has completed. " + job.Begin.ToString() + "～" + job.End.ToString() + " = " + (job.End - job.Begin).TotalMilliseconds.ToString() });
                }
                else
                {
                    Exception ex = e.Result as Exception;
                    this.JobFailed(this, new JobFailEventArgs() { InternalException = ex });
                    Provider.Current.WriteLog(new HandledException() { Information = job.JobName + " has aborted. " + job.Begin.ToString() + "～" + job.End.ToString(), InnerException = ex });
                }

                #region 停止チェック各種
                // The final event goes out once: after the last job number, or after any job once
                // StopMeasurement asked for it; returning here leaves the counters at the ending
                // job.
                if ((this.farceCompletedEvent || this.currentJobNumber >= this.totalJobNumber) && this.isSendedCompletedEvent == false)
                {//停止が要求されていたり、最終のジョブが行われたのならば、最終報告を行う
                    isSendedCompletedEvent = true;
                    DoCompleteProcess();
                    return;
                }
                #endregion
            }

            // Counters move outside the lock; each job that does not end the run advances both by
            // one.
            this.currentJobNumber++;
            this.timelapsJobsIndex++;

            // OverTime means the next slot passed during this job, so the next job starts at once
            // and OverTimeProcessing reports how long this one took.
            if (this.processingStatus == EProcessingStatus.OverTime)
            {
                //直ぐに次のジョブを行う
                this.OverTimeProcessing(this, new OverTimeProcessingEventArgs() { ProcessingTime = job.End - job.Begin });
                RunNextTimeLap();
            }
            else if (this.processingStatus == EProcessingStatus.Busy)
            {
                //次の周期に入るのを待つ
                this.processingStatus = EProcessingStatus.NextTimeWaiting;
                // Busy means the slot is still ahead; the timer started in RunATimeLap ticks at
                // it, and timer_Tick, seeing NextTimeWaiting, starts the next job.
                NextTimeWaiting(this, new NextTimeWaitingEventArgs() { NextTimeLapStarting = job.NextBeginTime });
            }
            else if (this.processingStatus == EProcessingStatus.Pause)
            {
                // Pause was set by PauseMeasurement while the job ran; the next StartMeasurement
                // resumes with the advanced job number.
                Paused(this, EventArgs.Empty);
            }
        }

        #endregion BackgroundWorker関連


        /// <summary>
        /// 全JOB完了
        /// </summary>
        private void DoCompleteProcess()//通常Complete
        {
            // Stopping the timer keeps a pending tick from starting another job after the run has
            // ended.
            this.timer.Stop();
            this.timer.IsEnabled = false;//動作中断

            this.processingStatus = EProcessingStatus.Idle;
            this.Completed(this, EventArgs.Empty);  
        }

        public void RunNextField(int currentJob, int totalJob)
        {
            throw new NotImplementedException();
        }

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

        /// <summary>
        /// Run on the worker thread after each job in a finally block; the default does nothing.
        /// </summary>
        private Action blockingWork = delegate { };
        public Action BlockingWork
        {
            get { return this.blockingWork; }
            set { this.blockingWork = value; }
        }
    }
}
