using System;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common
{
    /// <summary>
    /// API実行機
    /// </summary>
    /// <typeparam name="T">APIの戻り値の型</typeparam>
    class FunctionExecutor<T>
    {
        /// <summary>
        /// areIn wakes the worker to run the stored function; areOut is passed to DoWork, which
        /// must set it to release the waiting caller.
        /// </summary>
        AutoResetEvent areIn;
        AutoResetEvent areOut;

        /// <summary>
        /// Serialises callers, so only one function is pending at a time and the Func and
        /// CanExecute fields are not overwritten mid-call.
        /// </summary>
        object syncObj = new object();

        public string Name { get; private set; }

        /// <summary>
        /// FuncToDo
        /// </summary>
        Func<T> Func;

        /// <summary>
        /// Executorのスレッド
        /// </summary>
        Task ExecutorTask;

        /// <summary>
        /// Executorのキャンセレーショントークン
        /// </summary>
        CancellationTokenSource ExecutorTaskCanceller;

        #region Jiggering
        public Func<bool> DefaultCanExecute = () => true;

        public Func<bool> CanExecute = () => true;
        #endregion

        public FunctionExecutor(string name)
        {
            areIn = new AutoResetEvent(false);
            areOut = new AutoResetEvent(false);
            this.Name = name;
        }

        /// <summary>
        /// 呼び出し元はこちら
        /// </summary>
        public bool Invoke(Func<T> func)
        {
            return Invoke(DefaultCanExecute, func, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// 呼び出し元はこちら
        /// </summary>
        public bool Invoke( Func<bool> canExecute, Func<T> func )
        {
            return Invoke(canExecute, func, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// 呼び出し元はこちら
        /// </summary>
        public bool Invoke(Func<bool> canExecute, Func<T> func, TimeSpan timeout)
        {
            lock (syncObj)
            {
                // areIn is reset and areOut is replaced so a signal left over from an earlier
                // timed-out call cannot wake the worker or satisfy this wait.
                areIn.Reset();
                areOut = new AutoResetEvent(false);
                // The delegates are stored in fields before areIn is set, because the worker reads
                // them only after it wakes.
                this.CanExecute = canExecute;
                this.Func = func;

                // cantWaitしているスレッドに通知
                areIn.Set();

                // 出力用のイベントハンドルを調べる
                if (areOut.WaitOne(timeout))
                {
                    // 処理正常終了
                    return true;
                }
                else
                {
                    // 処理中断（タイムアウト）
                    Provider.Current.WriteLog(new TraceLog() { Information = "Error: AndorApiExecutor timeout" });
                    // On timeout the worker may still be running the function and may set areOut
                    // later; the next call waits on a new event, so that signal is ignored.
                    return false;
                }
            }
        }

        #region Epoc4th Jiggering
        /// <summary>
        /// The worker never sets areOut itself; if DoWork is null or never sets the event, every
        /// Invoke waits for the full timeout and returns false.
        /// </summary>
        public Action<Func<bool>, Func<T>, AutoResetEvent> DoWork { get; set; }
        #endregion

        private void Run()
        {
            // スレッド名をデバッグ用に指定しておく
            Thread.CurrentThread.Name = "Function Executor: name = " + Name;
            // Blocks until Invoke signals; the loop has no other exit, and the cancellation token
            // is not checked here.
            while (areIn.WaitOne())
            {
                // funcをRunスレッド上で実行
                if (DoWork != null && Func != null && CanExecute != null)
                {
                    DoWork.Invoke(CanExecute, Func, areOut);
                }
            }
        }

        /// <summary>
        /// spawn and start new executor thread for device.
        /// </summary>
        public void Start()
        {
            ExecutorTaskCanceller = new CancellationTokenSource();
            // The token affects only whether the task starts; cancelling a running task does not
            // stop this loop.
            ExecutorTask = Task.Factory.StartNew(Run, ExecutorTaskCanceller.Token);
        }

        /// <summary>
        /// kill the thread
        /// </summary>
        public void Abort()
        {
            // The token is disposed right after cancelling, so Abort can be called only once per
            // Start.
            ExecutorTaskCanceller.Cancel();
            ExecutorTaskCanceller.Dispose();
        }

    }
}
