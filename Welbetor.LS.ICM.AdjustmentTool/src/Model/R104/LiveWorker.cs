/*
 * Runs live camera acquisition as a DoWork handler. It configures and starts capture, then a
 * background task keeps moving a buffered frame into a lock-guarded slot that signals an
 * AutoResetEvent. The handler's own loop waits on that event, and for each frame newer than the
 * last one shown it applies the requested rotate/flip, builds a histogram and passes both to
 * ImageUpdated. Both loops run until IsLiveStopDlg returns true, and its default returns true at
 * once, so a caller must replace it and set Camera before starting. Capture is stopped when the
 * handler's loop ends.
 */
using System;
using System.Threading.Tasks;
using ICapDevice = Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using System.Drawing;
using System.Threading;

using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using System.ComponentModel;
using System.Diagnostics;

namespace Welbetor.LS.ICM.AdjustmentTool.Model.R104
{
    /// <summary>
    /// Exposure is in microseconds; it is passed with Gain and Binning unchanged to the camera's
    /// CanSetParameter and SetParameter.
    /// </summary>
    public class LiveParameter
    {
        public uint Exposure_us;
        public int Gain;
        public int Binning;

        public RotateFlipType RotateFlipType { get; set; }
    }

    public class LiveWorker
    {
        /// <summary>
        /// Milliseconds the display loop waits for a frame before checking the stop condition
        /// again.
        /// </summary>
        private int liveImageCheckTimeout = 100;
        private object syncObj = new object();
        public CameraAccessor Camera { get; set; }

        public int LiveImageCheckTimeout
        {
            get { return liveImageCheckTimeout; }
            set { liveImageCheckTimeout = value; }
        }


        private YCVImage tempLiveImage;
        private YCVImage currentYcvImage;

        /// <summary>
        /// Set whenever a non-null frame is stored and reset when the slot is cleared. Because it
        /// auto-resets, each successful wait consumes one signal.
        /// </summary>
        private AutoResetEvent LiveImageUpdated = new AutoResetEvent(false);

        public Func<bool> IsLiveStopDlg = () => { return true; };




        private YCVImage TempLiveImage
        {
            get
            { lock (syncObj) return tempLiveImage; }
            // Storing the frame and setting the event under one lock keeps the event state matched
            // to the slot value for the other thread.
            set
            {
                lock (syncObj)
                {
                    tempLiveImage = value;
                    if (tempLiveImage == null)
                    {
                        LiveImageUpdated.Reset();
                    }
                    else
                    {
                        LiveImageUpdated.Set();
                    }
                }
            }
        }


        private void StopLiveAcquisition()
        {
            if (!Camera.IProperty.IsClosed)
            {
                Camera.IFunction.CaptureStop();
            }
        }

        private void StartLiveAcquisition(LiveParameter param)
        {
            // Clearing the slot first drops any frame left from an earlier run. The idle wait then
            // blocks until the camera reports idle, and the buffer is emptied before new
            // parameters apply. If CanSetParameter refuses the values, capture is not started, but
            // the loops in DoLiveAcquisition still run.
            TempLiveImage = null;
            Camera.IProperty.CaptureIdleEvent.WaitOne();
            Camera.IProperty.ImageBuffer.Clear();

            ECameraAcquireMode acqMode = ECameraAcquireMode.Live;
            var frameRate = null as double?;
            if (Camera.IFunction.CanSetParameter(param.Exposure_us, param.Gain, param.Binning, acqMode, frameRate))
            {
                Camera.IFunction.SetParameter(param.Exposure_us, param.Gain, param.Binning, acqMode, frameRate);
                Camera.IFunction.CaptureStart();
            }
        }

        private void UpdateCurrentLiveImage()
        {
            // Blocks until any buffer event fires, takes one image if the queue is non-empty, then
            // clears the remainder so frames do not pile up between display updates.
            WaitHandle.WaitAny(this.Camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray);
            if (Camera.IProperty.ImageBuffer.GetQueueCount() > 0)
            {
                TempLiveImage = Camera.IProperty.ImageBuffer.GetImage();
            }

            Camera.IProperty.ImageBuffer.Clear();
        }

        /// <summary>
        /// Minimum slack in ms that the display loop wants before the next expected frame; see the
        /// throttle at the end of DoLiveAcquisition.
        /// </summary>
        private int overWorkMargin_ms = 50;

        public int OverWorkMargin_ms
        {
            get { return overWorkMargin_ms; }
            set { overWorkMargin_ms = value; }
        }

        public Action<YCVImage, Histogram> ImageUpdated = (a, b) => { };

        private bool IsLiveStop => IsLiveStopDlg();

        public bool CanDoFreeRunning(LiveParameter param)
        {
            ECameraAcquireMode acqMode = ECameraAcquireMode.Live;
            return Camera.IFunction.CanSetParameter(param.Exposure_us, param.Gain, param.Binning, acqMode);
        }

        public void DoLiveAcquisition(object sender, DoWorkEventArgs e)
        {
            var param = e.Argument as LiveParameter;
            StartLiveAcquisition(param);
            Stopwatch sw = Stopwatch.StartNew();
            // For example, an Exposure_us of 30000 gives 30 ms.
            var exposureTime_ms = TimeSpan.FromMilliseconds(param.Exposure_us / 1000d);
            Task.Run(() =>
            {
                while (!IsLiveStop)
                {
                    UpdateCurrentLiveImage();
                }
                ;
            });

            while (!IsLiveStop)
            {
                if (LiveImageUpdated.WaitOne(this.LiveImageCheckTimeout))
                {
                    // Restarting here means the elapsed time checked below counts only this
                    // frame's processing.
                    sw.Restart();
                    var currentImage = currentYcvImage;
                    var tempLiveImage = TempLiveImage;
                    if (tempLiveImage != null && tempLiveImage.Description != null)
                    {
                        bool image_is_new = false;
                        if (currentYcvImage == null)
                        {
                            image_is_new = true;
                        }
                        else
                        {
                            // A frame counts as new only if its timestamp is later. If the current
                            // image has no Description, no later frame is treated as new.
                            if (currentImage.Description != null && currentImage.Description.TimeStamp < tempLiveImage.Description.TimeStamp)
                            {
                                image_is_new = true;
                            }
                        }

                        if (image_is_new)
                        {
                            var image = tempLiveImage;
                            // The flip is applied before the image becomes current, so the
                            // histogram and the ImageUpdated listeners see the rotated frame.
                            image.RotateFlip(param.RotateFlipType);
                            currentYcvImage = image;
                            var hist = ImageHistogramMaker.CreateHistogram(currentYcvImage.data);
                            ImageUpdated(currentYcvImage, hist);
                        }
                    }

                    // With 30 ms exposure and 5 ms of processing, 30 - 5 = 25 is under the default
                    // 50 ms margin, so the loop sleeps 50 ms. With 200 ms exposure the result is
                    // 195, which is not under the margin, so the loop goes straight back to
                    // waiting.
                    if (exposureTime_ms.TotalMilliseconds - sw.ElapsedMilliseconds < OverWorkMargin_ms)
                    {
                        Thread.Sleep(OverWorkMargin_ms);
                    }
                }
            }

            StopLiveAcquisition();
        }
    }
}
