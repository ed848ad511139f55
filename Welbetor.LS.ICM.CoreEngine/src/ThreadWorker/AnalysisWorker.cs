/*
 * Runs the Work delegate once on a BackgroundWorker and reports how it ended through events.
 * StartAnalysis clears the stop flag and starts the worker. StopAnalysis sets the flag, and Work
 * is expected to poll it through IsStopRequested, because CancelAsync alone does not interrupt
 * Work. An exception from Work is logged and kept as the result. On completion, JobFailed is
 * raised only when no stop was requested; CompletedWork runs next, then StopCompleted or
 * Completed.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 取込済みの画像の解析(事前解析、過去データの解析、単一オブジェクト解析)を
    /// バックグラウンドで実行するワーカー。
    /// </summary>
    public class AnalysisWorker
    {
        public event EventHandler Completed = delegate { };
        public event EventHandler Processing = delegate { };
        public event ProgressChangedEventHandler ProgressChanged = delegate { };
        public event EventHandler Stop = delegate { };
        public event EventHandler StopCompleted = delegate { };
        public event EventHandler<JobFailEventArgs> JobFailed = delegate { };

        private readonly BackgroundWorker bw;
        private bool cancelRequired;

        public AnalysisWorker()
        {
            bw = new BackgroundWorker { WorkerSupportsCancellation = true };
            bw.DoWork += DoWork;
            bw.RunWorkerCompleted += RunWorkerCompleted;
        }

        /// <summary>バックグラウンドで実行する解析</summary>
        public Action Work { get; set; }
        /// <summary>解析の後に、UI スレッドで呼ばれる(停止した場合は true)</summary>
        public Action<bool> CompletedWork { get; set; }

        public bool IsBusy => bw.IsBusy;

        /// <summary>停止が要求されたか(解析の各段で確認する)</summary>
        public bool IsStopRequested => cancelRequired;

        public void StartAnalysis()
        {
            cancelRequired = false;
            // RunWorkerAsync throws InvalidOperationException while the worker is still busy, so
            // check IsBusy before starting again.
            bw.RunWorkerAsync();
            Processing(this, EventArgs.Empty);
        }

        public void StopAnalysis()
        {
            if (!bw.IsBusy)
            {
                return;
            }
            // The flag is set before CancelAsync, so Work sees the stop request on its next check.
            cancelRequired = true;
            Stop(this, EventArgs.Empty);
            bw.CancelAsync();
        }

        /// <summary>解析の進捗を通知する(current 件済み / total 件)。</summary>
        public void ReportProgress(int current, int total)
        {
            // Integer division: 3 of 8 gives 37. A total of 0 gives 0 instead of dividing by zero.
            int percent = total > 0 ? current * 100 / total : 0;
            ProgressChanged(this, new ProgressChangedEventArgs(percent, new ProgressArg { JobName = "Analysis", TimeStamp = DateTime.Now, JobIndex = current, JobCount = total }));
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // A pool thread keeps the name of an earlier run, and a name can be set only once.
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "AnalysisWorker";
            try
            {
                Work?.Invoke();
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = "AnalysisWorker has aborted.", InnerException = ex });
                // The exception is caught here and stored as the result, so RunWorkerCompleted
                // reads it from e.Result and not from e.Error.
                e.Result = ex;
            }
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure during a requested stop is only logged, not reported as JobFailed.
            if (e.Result is Exception ex && !cancelRequired)
            {
                JobFailed(this, new JobFailEventArgs { InternalException = ex });
            }
            CompletedWork?.Invoke(cancelRequired);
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
