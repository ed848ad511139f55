using System;
using System.Threading;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// API実行機
    /// </summary>
    class DcamApiExecutor
    {
        /// <summary>
        /// areIn hands a function to the worker thread and areOut reports completion; every SDK
        /// call therefore runs on this one thread.
        /// </summary>
        AutoResetEvent areIn;
        AutoResetEvent areOut;

        object syncObj = new object();

        /// <summary>
        /// Guards the call number, the function and the recorded result shared with the worker.
        /// </summary>
        object stateObj = new object();
        int callId;
        int doneId;
        bool doneResult;

        /// <summary>
        /// FuncToDo
        /// </summary>
        Func<bool> Func;

        /// <summary>
        /// Executorのスレッド
        /// </summary>
        Thread ExecutorThread;

        public DcamApiExecutor()
        {
            areIn = new AutoResetEvent(false);
            areOut = new AutoResetEvent(false);

            // The thread starts in the constructor, so a worker exists as soon as the executor is
            // created.
            ExecutorThread = new Thread(Run);
            ExecutorThread.Name = "DcamApiExecutor";
            ExecutorThread.Start();
        }

        /// <summary>
        /// 呼び出し元はこちら
        /// </summary>
        public bool Invoke(Func<bool> func)
        {
            return Invoke(func, TimeSpan.FromSeconds(30));
        }

        public bool Invoke(Func<bool> func, TimeSpan timeout)
        {
            lock (syncObj)
            {
                // Clearing both events drops a completion signal left by an earlier call that
                // timed out.
                areIn.Reset();
                areOut.Reset();
                int id;
                lock (stateObj)
                {
                    id = ++callId;
                    this.Func = func;
                }

                // cantWaitしているスレッドに通知
                areIn.Set();

                // 出力用のイベントハンドルを調べる
                while (areOut.WaitOne(timeout))
                {
                    lock (stateObj)
                    {
                        if (doneId == id)
                        {
                            // DCAMの処理終了
                            return doneResult;
                        }
                    }
                }
                {
                    // DCAMの処理中断（タイムアウト）
                    Provider.Current.WriteLog(new TraceLog() { Information = "Error: DcamApiExecutor timeout" });
                    // The function may still finish later; the next call ignores its late
                    // areOut signal.
                    return false;
                }
            }
        }

        private void Run()
        {

            while (areIn.WaitOne())
            {
                int id;
                Func<bool> func;
                lock (stateObj)
                {
                    id = callId;
                    func = Func;
                }
                bool result = false;
                try
                {
                    // funcをRunスレッド上で実行
                    // if false, there could be some trouble in SDK.
                    if (func.Invoke() == false)
                        throw new Exception("Exception: DcamApiExecutor Run() Method Return false");
                    result = true;
                }
                catch (Exception e)
                {
                    // On any failure the SDK is uninitialised and the status is set back to Init,
                    // so the next CreateGrabberDevice initialises again.
                    DcamSdk.DcamUninit2();
                    DcamDeviceProvider.Status = DcamDeviceProvider.DcamStatus.Init;
                    Provider.Current.WriteLog(new TraceLog() { Information = e.Message });
                }
                finally
                {
                    // This is set in finally so the caller is released on both success and
                    // failure; Invoke returns the recorded result.
                    lock (stateObj)
                    {
                        doneId = id;
                        doneResult = result;
                    }
                    areOut.Set();
                }
            }
        }

        /// <summary>
        /// kill the thread
        /// </summary>
        public void Abort()
        {
            ExecutorThread.Abort();
        }
    }
}
