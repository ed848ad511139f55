/*
 * Base class for SDK manager classes. It owns a FunctionExecutor, started in its constructor, and
 * supplies the executor's DoWork. Each queued call runs only if its canExecute check passes,
 * failures and exceptions are written as trace logs, and the waiting caller is released through
 * the AutoResetEvent. Subclasses define what counts as failure and may react to exceptions.
 * Dispose aborts the executor thread.
 */
using System;
using System.Threading;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common
{
    /// <summary>
    /// カメラ SDK の管理クラスの基底
    /// SDK の関数は全て FunctionExecutor の 1 本のスレッドで実行する
    /// </summary>
    /// <typeparam name="T">SDK の関数の戻り値の型</typeparam>
    abstract class ProviderBase<T> : IDisposable
    {
        /// <summary>
        /// SDK の関数を実行するスレッドを開始する
        /// </summary>
        protected ProviderBase(string executorName)
        {
            // The thread starts inside the base constructor, so it is running before any derived
            // constructor body executes.
            this.FunctionExecutor = new FunctionExecutor<T>(executorName) { DoWork = this.DoWork };
            this.FunctionExecutor.Start();
        }

        /// <summary>SDK の関数を実行する</summary>
        public FunctionExecutor<T> FunctionExecutor { get; }

        /// <summary>接続されているカメラの数</summary>
        public int DeviceCount { get; protected set; }

        /// <summary>ログの出力先</summary>
        public static FrameWorkService.Provider Current => FrameWorkService.Provider.Current;

        /// <summary>トレースログを出力する</summary>
        public static void WriteTraceLog(string information)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog() { Information = information });
        }

        /// <summary>SDK の戻り値が失敗か</summary>
        protected abstract bool IsFailed(T result);

        /// <summary>
        /// FunctionExecutor のスレッドで、実行可能な時だけ関数を実行し、終わったら呼び出し元に通知する
        /// </summary>
        private void DoWork(Func<bool> canExecute, Func<T> func, AutoResetEvent done)
        {
            try
            {
                // When canExecute returns false, func is skipped but done is still set, so the
                // caller is released without the call having run.
                if (canExecute())
                {
                    T result = func();
                    // The result is only checked here to decide whether to log it; this method
                    // does not hand it back.
                    if (this.IsFailed(result))
                    {
                        WriteTraceLog("Error: " + this.FunctionExecutor.Name + " returns " + result);
                    }
                }
            }
            catch (Exception e)
            {
                WriteTraceLog("Error: " + this.FunctionExecutor.Name + " " + e.Message);
                // The exception is not rethrown. After logging, the OnException hook runs on the
                // executor thread.
                this.OnException(e);
            }
            finally
            {
                // Setting done in finally releases the waiting caller on every path; without it, a
                // throwing call would leave the caller blocked.
                done.Set();
            }
        }

        /// <summary>SDK の呼び出しで例外が起きた時の処理</summary>
        protected virtual void OnException(Exception e)
        {
        }

        /// <summary>SDK の関数を実行するスレッドを止める</summary>
        public virtual void Dispose()
        {
            // Stops the executor thread; calls still queued are not run here.
            this.FunctionExecutor.Abort();
        }
    }
}
