/*
 * Runs delegates on STA threads, which WPF and some COM objects require, and flushes the current
 * WPF dispatcher's queue.
 */
using System;
using System.Threading;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// UI(STA)スレッドで処理を行うユーティリティ
    /// </summary>
    public static class UIThreadUtil
    {
        /// <summary>
        /// method を STA スレッドで実行する。呼び出し元が STA ならそのまま実行し、そうでなければ
        /// STA のスレッドを起こして実行する(isWait が true なら終わるまで待つ)。
        /// </summary>
        public static void ExecInSTAThread(Delegate method, object[] args, bool isWait)
        {
            // On an STA caller the delegate runs synchronously, whatever isWait says.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                // DynamicInvoke wraps the delegate's exceptions in TargetInvocationException.
                method.DynamicInvoke(args);
                return;
            }
            // A background thread does not keep the process alive. An exception thrown on it is
            // unhandled and ends the process.
            var thread = new Thread(() => method.DynamicInvoke(args)) { IsBackground = true };
            // The apartment state can only be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (isWait)
            {
                // With isWait false, the caller returns at once and the delegate finishes on its
                // own.
                thread.Join();
            }
        }

        /// <summary>
        /// method を STA スレッドで実行し、終わるまで待つ。
        /// </summary>
        public static void ExecInSTAThread(Action method)
        {
            // Null args suit a parameterless Action.
            ExecInSTAThread(method, null, true);
        }

        /// <summary>
        /// 画面のスレッドにたまっている処理(描画など)を今すぐ済ませる。
        /// </summary>
        public static void DoEvents()
        {
            // Background is below Render and Input, so pending drawing and input are handled
            // before this returns.
            DoEvents(System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// 画面のスレッドにたまっている処理のうち、priority 以上の優先度のものを今すぐ済ませる。
        /// </summary>
        public static void DoEvents(System.Windows.Threading.DispatcherPriority priority)
        {
            // Invoke on the current thread's dispatcher returns only after queued work of higher
            // priority than the empty action has run.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(priority, new Action(() => { }));
        }
    }
}
