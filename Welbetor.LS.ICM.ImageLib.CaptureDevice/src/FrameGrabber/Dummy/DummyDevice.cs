/*
 * Simulates a frame grabber without hardware. GrabStart launches one long-running task running
 * Grab. For each frame, Grab waits the exposure time, notifies the registered callback of exposure
 * end, builds a frame in MakeFrame, waits the transfer time, then counts the frame and notifies
 * frame end. MakeFrame swaps a fully built array into the frame field under frameLock, and
 * LockData pins that field under the same lock to produce an image.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dummy
{
    /// <summary>
    /// デバイスの無いグラバ
    /// カメラの仕様の画素数をビニングで割った大きさのフレームを、露光時間と転送時間をかけて作る。
    /// 画素値は黒レベルに、露光時間[ms] × ゲイン倍率 × ビニング面積 × 縞模様(1～64)を足した値(ビット数で飽和)。
    /// </summary>
    internal class DummyDevice : IFrameGrabber
    {
        private readonly CommonItem item = new CommonItem();
        private readonly int darkCharge_ADU;
        private readonly int maxValue;
        private readonly int frameTransferTime_us;
        private readonly object frameLock = new object();
        private CameraFunction.CallBackDelegate callback;
        private ushort[] frame;
        private uint exposure_us;
        private uint binning = 1;
        private CancellationTokenSource grabCanceller;
        private Task grabTask;

        public DummyDevice(CameraParameter param)
        {
            var spec = param.Camera.Spec;
            this.item.frameWidthDefault = this.item.frameWidth = spec.EffectiveHorizontalPixels_pixel;
            this.item.frameHeightDefault = this.item.frameHeight = spec.EffectiveVerticalPixels_pixel;
            this.item.frameBitPerPix = param.Camera.Property.BitDepth;
            this.item.FlipRotateType = param.ImageRotation.ToRotateFlipType();
            this.darkCharge_ADU = param.Camera.Property.DarkCharge_ADU;
            this.frameTransferTime_us = param.Camera.Property.FrameTranceferTime_us;
            // Bit depth is clamped to 1..16 so the ceiling fits a ushort: 12 bits gives 4095, 0
            // gives 1 and 20 gives 65535.
            this.maxValue = (1 << Math.Min(16, Math.Max(1, param.Camera.Property.BitDepth))) - 1;
        }

        /// <summary>ゲインの倍率(%、100 で 1 倍)</summary>
        public int Gain_percent { get; set; } = 100;

        public int FrameHeight => this.item.frameHeight;

        public int FrameWidth => this.item.frameWidth;

        public int GrabTimeOut_ms { get; set; }

        public void Close()
        {
            this.GrabStop();
        }

        public void SetExternalTriggerParameter(uint ulExpCycle, uint ulExposure, int level)
        {
            // Only the exposure is kept, and the grab task reads it at every wait, so a change
            // applies at its next wait.
            this.exposure_us = ulExposure;
        }

        public void ChangeFrameInfo(uint reductionRatio)
        {
            this.binning = reductionRatio;
            // Integer division: 2048 with ratio 3 gives 682, and a ratio of 0 throws
            // DivideByZeroException.
            this.item.frameWidth = this.item.frameWidthDefault / (int)reductionRatio;
            this.item.frameHeight = this.item.frameHeightDefault / (int)reductionRatio;
        }

        public void GrabStart()
        {
            this.GrabStart(0);
        }

        public void GrabStart(uint inputNumber)
        {
            // Stopping first cancels any earlier run before the counters are reset; when called
            // from inside a callback, the old task is cancelled but not awaited.
            this.GrabStop();
            this.item.CurrentNumber = 0;
            this.item.GrabEndNumber = inputNumber;
            // Each run's lambda captures its own token source, so replacing the field later cannot
            // change the token an older task watches.
            var canceller = new CancellationTokenSource();
            this.grabCanceller = canceller;
            this.grabTask = Task.Factory.StartNew(() => this.Grab(canceller.Token), canceller.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void GrabStop()
        {
            var canceller = this.grabCanceller;
            if (canceller == null)
            {
                return;
            }
            canceller.Cancel();
            // コールバックの中(取り込みスレッド)から止められた時は待たない
            if (Task.CurrentId != this.grabTask.Id)
            {
                // Task.CurrentId is null outside a task, so ordinary callers block here until the
                // loop notices the cancellation and returns.
                this.grabTask.Wait();
            }
            this.grabCanceller = null;
        }

        public void RegistCallback(CameraFunction.CallBackDelegate fEventFunc)
        {
            this.callback = fEventFunc;
        }

        public void LockData(out YCVImage image)
        {
            lock (this.frameLock)
            {
                // Pinning keeps the array from moving while ImageCopy reads its raw address, and
                // finally frees the handle even if the copy throws.
                var handle = GCHandle.Alloc(this.frame, GCHandleType.Pinned);
                try
                {
                    this.item.ImageCopy(handle.AddrOfPinnedObject(), out image);
                }
                finally
                {
                    handle.Free();
                }
            }
        }

        public void UnLockData()
        {
        }

        public void SuspendCapturing()
        {
        }

        public void ResumeCapturing()
        {
        }

        /// <summary>
        /// 指定枚数(0 なら止めるまで)のフレームを作り、露光終了・転送終了・取り込み終了を通知する
        /// </summary>
        private void Grab(CancellationToken token)
        {
            while (this.item.GrabEndNumber == 0 || this.item.CurrentNumber < this.item.GrabEndNumber)
            {
                // A tick is 100 ns, so microseconds times 10 gives ticks, and 50000 µs waits 50
                // ms. WaitOne returns true only once cancelled, and returning then skips all later
                // events, EVENT_GRAB_END included.
                if (token.WaitHandle.WaitOne(TimeSpan.FromTicks(this.exposure_us * 10L)))
                {
                    return;
                }
                this.callback?.Invoke(CameraFunction.EVENT_EXPOSURE_END);
                this.MakeFrame((int)this.item.CurrentNumber);
                if (token.WaitHandle.WaitOne(TimeSpan.FromTicks(this.frameTransferTime_us * 10L)))
                {
                    return;
                }
                // The count is raised before EVENT_FRAME_END, so it already includes this frame
                // when the handler runs.
                this.item.CurrentNumber++;
                this.callback?.Invoke(CameraFunction.EVENT_FRAME_END);
            }
            this.callback?.Invoke(CameraFunction.EVENT_GRAB_END);
        }

        private void MakeFrame(int frameNumber)
        {
            int width = this.item.frameWidth;
            int height = this.item.frameHeight;
            // Example: 10000 µs at 200% gain with binning 2 gives 10 × 2 × 4 = 80 per stripe step.
            double signal = this.exposure_us / 1000.0 * this.Gain_percent / 100.0 * this.binning * this.binning;
            var pixels = new ushort[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Diagonal stripes valued 1 to 64 that shift by one pixel per frame number.
                    int stripe = 1 + (x + y + frameNumber) % 64;
                    // Dark 100 with signal 80 at stripe 64 gives 5220, which a 12-bit camera clips
                    // to 4095; the ushort cast drops any fraction.
                    pixels[y * width + x] = (ushort)Math.Min(this.maxValue, this.darkCharge_ADU + signal * stripe);
                }
            }
            lock (this.frameLock)
            {
                this.frame = pixels;
            }
        }
    }
}
