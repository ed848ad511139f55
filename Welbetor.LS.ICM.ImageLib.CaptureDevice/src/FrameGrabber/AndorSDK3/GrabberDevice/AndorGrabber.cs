/*
 * Drives one Andor SDK3 camera through the IAtCoreService reached via Provider.Instance, with each
 * checked call passed to Provider.Instance.Call under a name. The constructor opens the camera,
 * forces Mono16 and reads the frame size. GrabStart queues four unmanaged buffers, starts
 * acquisition and launches a long-running Grab loop. That loop waits for filled buffers, publishes
 * the latest under frameLock, raises callback events and requeues the buffer. GrabStop cancels and
 * joins the loop, stops and flushes the SDK, then frees the buffers. LockData copies whichever
 * buffer was published last.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.NativeDLLWrapper;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.GrabberDevice
{
    /// <summary>
    /// Andor SDK3 のカメラ 1 台のグラバ(16bit で取り込む)
    /// SDK に渡したバッファが埋まるのを取り込みスレッドで待ち、フレーム毎に通知して再び SDK に渡す
    /// </summary>
    internal class AndorGrabber : IFrameGrabber
    {
        /// <summary>
        /// Number of unmanaged buffers allocated and queued to the SDK on every GrabStart.
        /// </summary>
        private const int BUFFER_COUNT = 4;

        /// <summary>
        /// Holds frame width, height, default size, bit depth and rotation, which ImageCopy uses
        /// when LockData builds an image.
        /// </summary>
        private readonly CommonItem item = new CommonItem();
        /// <summary>
        /// Guards latestFrame and buffers between the grab thread, LockData and GrabStop.
        /// </summary>
        private readonly object frameLock = new object();
        private int handle;
        private int bufferSize;
        /// <summary>
        /// Empty until GrabStart. GrabStop frees every entry and resets the array to empty.
        /// </summary>
        private IntPtr[] buffers = new IntPtr[0];
        /// <summary>
        /// Points into one of buffers. It is Zero before the first frame and after GrabStop.
        /// </summary>
        private IntPtr latestFrame = IntPtr.Zero;
        private CameraFunction.CallBackDelegate callback;
        /// <summary>
        /// Null means no grab loop is running. GrabStop uses this as its flag and clears it.
        /// </summary>
        private CancellationTokenSource grabCanceller;
        private Task grabTask;

        internal AndorGrabber(CameraParameter param)
        {
            // The DeviceID from the CameraLink section is passed as the SDK camera index. The
            // handle written here keys every later call.
            this.Call(() => this.Core.Open(param.Grabber.CameraLink.DeviceID, out this.handle), "AT_Open");
            this.item.FlipRotateType = param.ImageRotation.ToRotateFlipType();
            // Set before RefleshFrameInfo, so ImageSizeBytes is read for 16-bit pixels.
            this.Call(() => this.Core.SetEnumString(this.handle, "PixelEncoding", "Mono16"), "PixelEncoding");
            this.RefleshFrameInfo();
            // The defaults are captured only once, from the size read right after opening.
            this.item.frameWidthDefault = this.item.frameWidth;
            this.item.frameHeightDefault = this.item.frameHeight;
        }

        private IAtCoreService Core => Provider.Instance.Core;

        public int FrameHeight => this.item.frameHeight;

        public int FrameWidth => this.item.frameWidth;

        public int GrabTimeOut_ms { get; set; } = 10000;

        public void Close()
        {
            this.GrabStop();
            this.Call(() => this.Core.Close(this.handle), "AT_Close");
        }

        /// <summary>露光時間[us]を設定する(周期と極性は使わない)</summary>
        public void SetExternalTriggerParameter(uint ulExpCycle, uint ulExposure, int level)
        {
            // Converts microseconds to seconds for the SDK; for example 20000 becomes 0.02.
            this.Call(() => this.Core.SetFloat(this.handle, "ExposureTime", ulExposure / 1000000.0), "ExposureTime");
        }

        public void ChangeFrameInfo(uint reductionRatio)
        {
            // A ratio of 2 sends "2x2". The refresh that follows updates the frame size and
            // bufferSize; buffers are allocated with the new size at the next GrabStart.
            this.Call(() => this.Core.SetEnumString(this.handle, "AOIBinning", reductionRatio + "x" + reductionRatio), "AOIBinning");
            this.RefleshFrameInfo();
        }

        public void GrabStart()
        {
            this.GrabStart(0);
        }

        public void GrabStart(uint inputNumber)
        {
            // Stops any previous run first, so its thread has ended and its buffers are freed
            // before new ones are allocated.
            this.GrabStop();
            // A count of 0 selects Continuous. Any other count selects Fixed, with that number
            // written to FrameCount.
            this.Call(() => this.Core.SetEnumString(this.handle, "CycleMode", inputNumber == 0 ? "Continuous" : "Fixed"), "CycleMode");
            if (inputNumber > 0)
            {
                this.Call(() => this.Core.SetInt(this.handle, "FrameCount", inputNumber), "FrameCount");
            }
            this.buffers = new IntPtr[BUFFER_COUNT];
            for (int i = 0; i < BUFFER_COUNT; i++)
            {
                // Each buffer is bufferSize bytes, as last read by RefleshFrameInfo, and all of
                // them are queued before AcquisitionStart.
                IntPtr buffer = this.buffers[i] = Marshal.AllocHGlobal(this.bufferSize);
                this.Call(() => this.Core.QueueBuffer(this.handle, buffer, this.bufferSize), "AT_QueueBuffer");
            }
            this.Call(() => this.Core.Command(this.handle, "AcquisitionStart"), "AcquisitionStart");
            // The lambda captures this local source, so the task keeps its own token after
            // GrabStop clears grabCanceller.
            var canceller = new CancellationTokenSource();
            this.grabCanceller = canceller;
            // LongRunning gives Grab its own thread, because each WaitBuffer can block for up to
            // GrabTimeOut_ms.
            this.grabTask = Task.Factory.StartNew(() => this.Grab(inputNumber, canceller.Token), canceller.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void GrabStop()
        {
            var canceller = this.grabCanceller;
            if (canceller == null)
            {
                return;
            }
            // Cleared before cancelling, so a repeated call, or one made again from inside a
            // callback, returns at once.
            this.grabCanceller = null;
            canceller.Cancel();
            // コールバックの中(取り込みスレッド)から止められた時は待たない
            if (Task.CurrentId != this.grabTask.Id)
            {
                // This wait can last up to GrabTimeOut_ms, because Grab sees the cancellation only
                // after WaitBuffer returns.
                this.grabTask.Wait();
            }
            // Acquisition is stopped and the queue flushed only after the loop has ended, and
            // before the memory handed to the SDK is freed below.
            this.Call(() => this.Core.Command(this.handle, "AcquisitionStop"), "AcquisitionStop");
            this.Call(() => this.Core.Flush(this.handle), "AT_Flush");
            // Taking the lock means LockData can never copy from a buffer while it is being freed.
            lock (this.frameLock)
            {
                foreach (var buffer in this.buffers)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                this.buffers = new IntPtr[0];
                this.latestFrame = IntPtr.Zero;
            }
        }

        public void RegistCallback(CameraFunction.CallBackDelegate fEventFunc)
        {
            // The delegate is invoked on the grab thread. A handler may call GrabStop, which is
            // why GrabStop skips the wait in that case.
            this.callback = fEventFunc;
        }

        public void LockData(out YCVImage image)
        {
            lock (this.frameLock)
            {
                // The copy is made under the lock and LockData returns that copy, so UnLockData
                // has nothing to release.
                this.item.ImageCopy(this.latestFrame, out image);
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

        private void Grab(uint inputNumber, CancellationToken token)
        {
            uint count = 0;
            // With inputNumber 0 the loop runs until cancelled. With 3 it ends after three
            // successful frames, and failed waits do not count.
            while (!token.IsCancellationRequested && (inputNumber == 0 || count < inputNumber))
            {
                IntPtr buffer;
                int size;
                int result = this.Core.WaitBuffer(this.handle, out buffer, out size, (uint)this.GrabTimeOut_ms);
                // Checked right after the wait, so a cancel that arrives during the wait neither
                // raises events nor touches buffers that GrabStop is about to free.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Every non-success result is reported as a frame timeout, and the loop waits
                // again without changing count.
                if (result != AtCoreLib.AT_SUCCESS)
                {
                    this.callback?.Invoke(CameraFunction.EVENT_FRAME_TIMEOUT);
                    continue;
                }
                // The order is exposure end, then latestFrame published, then frame end. A
                // frame-end handler that calls LockData therefore gets the new frame.
                this.callback?.Invoke(CameraFunction.EVENT_EXPOSURE_END);
                lock (this.frameLock)
                {
                    this.latestFrame = buffer;
                }
                this.callback?.Invoke(CameraFunction.EVENT_FRAME_END);
                count++;
                // The buffer goes back into the SDK queue without going through Call.
                this.Core.QueueBuffer(this.handle, buffer, this.bufferSize);
            }
            // Grab end is signalled only when the requested count is reached, never after a
            // cancellation.
            if (!token.IsCancellationRequested)
            {
                this.callback?.Invoke(CameraFunction.EVENT_GRAB_END);
            }
        }

        private void RefleshFrameInfo()
        {
            long width = 0, height = 0, size = 0;
            this.Call(() => this.Core.GetInt(this.handle, "AOIWidth", out width), "AOIWidth");
            this.Call(() => this.Core.GetInt(this.handle, "AOIHeight", out height), "AOIHeight");
            // bufferSize takes the SDK's ImageSizeBytes rather than being computed from width and
            // height.
            this.Call(() => this.Core.GetInt(this.handle, "ImageSizeBytes", out size), "ImageSizeBytes");
            this.item.frameWidth = (int)width;
            this.item.frameHeight = (int)height;
            // Fixed at 16 to match the Mono16 encoding set in the constructor.
            this.item.frameBitPerPix = 16;
            this.bufferSize = (int)size;
        }

        private void Call(Func<int> function, string name)
        {
            // Every named SDK call in this class goes through the shared provider's Call with a
            // name.
            Provider.Instance.Call(function, name);
        }
    }
}
