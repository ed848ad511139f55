/*
 * Wraps one DCAM wait handle. The constructor opens it for a camera handle, Start blocks until one
 * of the masked events occurs or the wait ends, and Dispose aborts any pending wait before closing
 * the handle. Every call goes straight to DcamSdk.DcamAPI, and each result is recorded in
 * LastError by the constructor and Start.
 */
using System;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// デバイスの取り込みイベントを待つ(DCAM のウェイトハンドル)
    /// DcamSdk.DcamOpen が FunctionExecutor のスレッドで生成するので、DCAM-API を直接呼ぶ
    /// </summary>
    internal class DcamWaitHandler : IDisposable
    {
        private IntPtr hwait;

        /// <summary>ウェイトハンドルを開く(結果は LastError)</summary>
        public DcamWaitHandler(IntPtr hdcam)
        {
            var param = new DCAMWAIT_OPEN() { size = Marshal.SizeOf(typeof(DCAMWAIT_OPEN)), hdcam = hdcam };
            // hwait is stored even when the open fails, so callers have to check LastError before
            // using Start.
            this.LastError = DcamSdk.DcamAPI.DcamWait_Open(ref param);
            this.hwait = param.hwait;
        }

        /// <summary>最後の DCAM-API の結果</summary>
        public DCAMERR LastError { get; private set; }

        /// <summary>待つ時間</summary>
        public int Timeout { get; set; }

        /// <summary>
        /// mask のいずれかのイベントが起きるまで待ち、起きたイベントを返す
        /// </summary>
        public DCAM_EVENT Start(DCAM_EVENT mask)
        {
            var param = new DCAMWAIT_START()
            {
                size = Marshal.SizeOf(typeof(DCAMWAIT_START)),
                eventmask = (int)mask,
                timeout = this.Timeout,
            };
            this.LastError = DcamSdk.DcamAPI.DcamWait_Start(this.hwait, ref param);
            // Any failing result returns 0, an empty event mask, and LastError holds the reason.
            return this.LastError.Success() ? (DCAM_EVENT)(uint)param.eventhappened : 0;
        }

        /// <summary>待っている Start を中断させ、ウェイトハンドルを閉じる</summary>
        public void Dispose()
        {
            if (this.hwait != IntPtr.Zero)
            {
                // The abort comes before the close so that a thread blocked in Start returns
                // first. Zeroing hwait makes a second Dispose do nothing.
                DcamSdk.DcamAPI.DcamWait_Abort(this.hwait);
                DcamSdk.DcamAPI.DcamWait_Close(this.hwait);
                this.hwait = IntPtr.Zero;
            }
        }
    }
}
