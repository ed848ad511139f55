/*
 * Runs the Work delegate once on a BackgroundWorker and always runs BlockingWork after it, even
 * when Work throws. Work can call StartActionCompositeExecIteration to run ExecNext step by step.
 * Each step reports progress through RunNextField, which also records the count that CompletedWork
 * receives. Every pause and immediate-stop variant reduces to StopMeasurement, which raises Stop
 * and sets the flag checked before each step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 1 回だけの取込(スナップ、マップ、現在エリア、ワンクリック、Z サーチ)を実行するワーカー。
    /// Work をバックグラウンドで 1 回実行し、終われば CompletedWork を呼んでから Completed
    /// (停止要求があった場合は StopCompleted)を通知する。
    /// </summary>
    public class PreviewWorker : IRecordable
    {
        public event EventHandler TimePointCountUp = delegate { };
        public event EventHandler Completed = delegate { };
        public event EventHandler Paused = delegate { };
        public event EventHandler Resumed = delegate { };
        public event EventHandler Processing = delegate { };
        public event EventHandler<NextTimeWaitingEventArgs> NextTimeWaiting = delegate { };
        public event ProgressChangedEventHandler ProgressChanged = delegate { };
        public event EventHandler<OverTimeProcessingEventArgs> OverTimeProcessing = delegate { };
        public event EventHandler<JobFailEventArgs> JobFailed = delegate { };
        public event EventHandler Stop = delegate { };
        public event EventHandler StopCompleted = delegate { };

        private readonly BackgroundWorker bw;
        private bool cancelRequired;
        /// <summary>
        /// The last step count reported by RunNextField. It is reset to 0 at start and passed to
        /// CompletedWork at the end.
        /// </summary>
        private int completedIndex;

        public PreviewWorker()
        {
            bw = new BackgroundWorker { WorkerSupportsCancellation = true };
            bw.DoWork += DoWork;
            bw.RunWorkerCompleted += RunWorkerCompleted;
        }

        public TimeSpan Interval { get; set; }
        public List<Job> TimelapsJobs { get; set; } = new List<Job>();

        /// <summary>バックグラウンドで実行する取込</summary>
        public Action Work { get; set; }
        /// <summary>取込の後に、最後に実行した位置を受けて呼ばれる</summary>
        public Action<int> CompletedWork { get; set; }
        public Func<bool> ExecNext { get; set; }
        public int ActCount { get; set; }
        public Action BlockingWork { get; set; } = delegate { };

        public bool IsBusy => bw.IsBusy;

        /// <summary>
        /// Clears the stop flag and the step count without starting the worker.
        /// </summary>
        public void ResetStatus()
        {
            cancelRequired = false;
            completedIndex = 0;
        }

        public void StartMeasurement()
        {
            cancelRequired = false;
            completedIndex = 0;
            bw.RunWorkerAsync();
            Processing(this, EventArgs.Empty);
        }

        /// <summary>1 回だけの取込には一時停止がないので、停止と同じに扱う。</summary>
        public void PauseMeasurement()
        {
            StopMeasurement();
        }

        public void StopMeasurement()
        {
            // When the worker is idle, Stop is not raised and the flag stays unchanged.
            if (!bw.IsBusy)
            {
                return;
            }
            Stop(this, EventArgs.Empty);
            CancelBackgroundWorker();
        }

        public void PauseImmediatelyMeasurement()
        {
            StopMeasurement();
        }

        public void StopMeasurementImmediately()
        {
            StopMeasurement();
        }

        public void CancelBackgroundWorker()
        {
            cancelRequired = true;
            bw.CancelAsync();
        }

        /// <summary>
        /// Lets Work poll whether a stop was requested.
        /// </summary>
        public bool IsStopActionCompositeFunc()
        {
            return cancelRequired;
        }

        /// <summary>取込の進捗を通知する(currentJob 件済み / totalJob 件)。</summary>
        public void RunNextField(int currentJob, int totalJob)
        {
            completedIndex = currentJob;
            // Integer division: 2 of 3 gives 66. A total of 0 gives 0.
            int percent = totalJob > 0 ? currentJob * 100 / totalJob : 0;
            ProgressChanged(this, new ProgressChangedEventArgs(percent, new ProgressArg { JobName = "Preview", TimeStamp = DateTime.Now, JobIndex = currentJob, JobCount = totalJob }));
        }

        /// <summary>ExecNext が false を返すまで手順を 1 つずつ実行する。</summary>
        public void StartActionCompositeExecIteration()
        {
            int count = 0;
            // The flag is checked before each step, so a stop lets the current step finish.
            // Percent reaches 100 only when ActCount equals the number of steps ExecNext actually
            // runs.
            while (!cancelRequired && ExecNext != null && ExecNext())
            {
                count++;
                RunNextField(count, ActCount);
            }
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // A pool thread keeps the name of an earlier run, and a name can be set only once.
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "PreviewWorker";
            try
            {
                try
                {
                    Work?.Invoke();
                }
                finally
                {
                    // Runs whether Work succeeded or threw. An exception from BlockingWork is
                    // caught and logged below, just like one from Work.
                    BlockingWork?.Invoke();
                }
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = "PreviewWorker has aborted.", InnerException = ex });
                e.Result = ex;
            }
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result is Exception ex && !cancelRequired)
            {
                JobFailed(this, new JobFailEventArgs { InternalException = ex });
            }
            // CompletedWork runs before Completed or StopCompleted, and it runs even after a
            // failure.
            CompletedWork?.Invoke(completedIndex);
            if (cancelRequired)
            {
                StopCompleted(this, EventArgs.Empty);
            }
            else
            {
                Completed(this, EventArgs.Empty);
            }
        }
    }
}
