/*
 * Runs one grabber-based capture at a time through a small state machine shared by caller threads
 * and the grabber's callback thread. Open creates the grabber and registers OnGrabberEvent.
 * CaptureStart resets the wait handles, marks the camera Busy and starts grabbing. The callback
 * then signals exposures, copies each finished frame into ImageBuffer and, through Finish, sets
 * the final status and releases CaptureIdleEvent and the buffer's CloseEnableEvent. status,
 * grabbing and the frame counters are guarded by syncObj, but GrabStop and the grabber's Close are
 * called outside it so the callback can still take the lock while the grabber waits for its
 * thread.
 */
using System;
using System.Threading;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera
{
    /// <summary>
    /// フレームグラバで画像を取り込むカメラの基底
    /// 生成時にカメラ設定ファイルの仕様・属性を読み込み、開くとパラメータのグラバを生成する。
    /// グラバのイベントで露光終了を通知し、転送が終わったフレームを ImageBuffer に溜める。
    /// </summary>
    public abstract class GrabberCamera : IFunction, IProperty
    {
        private readonly object syncObj = new object();
        /// <summary>
        /// Starts signalled because a new camera is idle. Start resets it, and Finish or Close sets
        /// it again, so waiters block only while a capture is running.
        /// </summary>
        private readonly ManualResetEvent captureIdleEvent = new ManualResetEvent(true);
        /// <summary>
        /// Auto-reset, so each Set releases one wait. Start resets it so that a signal left over
        /// from the previous capture is not seen.
        /// </summary>
        private readonly AutoResetEvent exposureFinishEvent = new AutoResetEvent(false);
        /// <summary>グラバに渡したデリゲート(グラバが呼ぶ間は回収されないよう保持する)</summary>
        private readonly CameraFunction.CallBackDelegate callback;
        private ECameraStatus status = ECameraStatus.Closed;
        /// <summary>グラバが取り込み中(GrabStop が必要)か</summary>
        private bool grabbing;
        /// <summary>
        /// 0 means no frame limit. Every completion check tests requestedFrames &gt; 0 before
        /// comparing it with capturedFrames.
        /// </summary>
        private int requestedFrames;
        private int capturedFrames;
        /// <summary>
        /// Binning the grabber currently uses. It is reset to 1 on each Open, so SetParameter calls
        /// ChangeFrameInfo only when a different value is asked for.
        /// </summary>
        private int binning;

        /// <summary>
        /// カメラ設定ファイルを読み込む(無い・古い時は機種の既定値で作り直す)
        /// </summary>
        protected GrabberCamera(CameraParameter param)
        {
            this.Parameter = param;
            new ParameterParser<Parameter>().Initialize(param);
            // Stored once, so the same delegate instance is registered on every Open.
            this.callback = this.OnGrabberEvent;
        }

        /// <summary>カメラパラメータ</summary>
        protected CameraParameter Parameter { get; }

        /// <summary>開いているグラバ(閉じている時は null)</summary>
        internal IFrameGrabber Grabber { get; private set; }

        /// <summary>露光トリガの極性(グラバに渡す値)</summary>
        protected virtual int TriggerLevel => 1;

        #region IFunction
        /// <summary>グラバを生成して開く</summary>
        public virtual void Open()
        {
            lock (this.syncObj)
            {
                // A second Open on an open camera does nothing and keeps the current binning and
                // status.
                if (this.Grabber != null)
                {
                    return;
                }
                var grabber = FrameGrabberProvider.CreateFrameGrabber(this.Parameter);
                grabber.RegistCallback(this.callback);
                this.Grabber = grabber;
                // A newly created grabber is taken to be at binning 1.
                this.binning = 1;
                this.status = ECameraStatus.Idle;
            }
        }

        /// <summary>
        /// 取り込みを止めてグラバを閉じる(枚数指定の取り込みが終わっても、グラバのスレッドは取り込み終了を
        /// 通知するまで動くので、CaptureStop と同じくコールバックが使うロックの外で閉じる)
        /// </summary>
        public virtual void Close()
        {
            // Stops first so no capture is left Busy. CaptureStop returns at once when nothing is
            // grabbing.
            this.CaptureStop();
            IFrameGrabber grabber;
            lock (this.syncObj)
            {
                grabber = this.Grabber;
                if (grabber == null)
                {
                    return;
                }
                this.Grabber = null;
                this.status = ECameraStatus.Closed;
                // Releases any waiter on CaptureIdleEvent, even if no capture had finished.
                this.captureIdleEvent.Set();
            }
            grabber.Close();
        }

        /// <summary>
        /// Read without the lock, so it can return a value the callback thread is about to change.
        /// </summary>
        public ECameraStatus GetStatus()
        {
            return this.status;
        }

        public void CaptureStart()
        {
            // Count 0 is passed to the grabber as the frame count. This class then treats the
            // capture as unlimited until CaptureStop or grab end.
            this.Start(0);
        }

        public void CaptureStart(int count)
        {
            // Zero and negative counts are refused here, so 0 keeps its meaning of an unlimited
            // capture.
            if (count < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "CaptureStart: count must be 1 or more");
            }
            this.Start(count);
        }

        /// <summary>
        /// グラバを止める(グラバは取り込みスレッドの終了を待つので、コールバックが使うロックの外で止める)
        /// </summary>
        public void CaptureStop()
        {
            IFrameGrabber grabber;
            lock (this.syncObj)
            {
                // There is nothing to stop when not grabbing. This includes a counted capture that
                // OnFrameEnd has already completed.
                if (!this.grabbing)
                {
                    return;
                }
                grabber = this.Grabber;
                // Cleared before GrabStop, so a second CaptureStop returns early instead of
                // calling GrabStop again.
                this.grabbing = false;
            }
            grabber.GrabStop();
            lock (this.syncObj)
            {
                // Still Busy means no callback has finished the capture. For example, 5 frames
                // requested and 3 captured gives Cancel, while an unlimited capture, or one with
                // all its frames, gives Idle.
                if (this.status == ECameraStatus.Busy)
                {
                    this.Finish(this.requestedFrames > 0 && this.capturedFrames < this.requestedFrames ? ECameraStatus.Cancel : ECameraStatus.Idle);
                }
            }
        }

        /// <summary>
        /// グラバが扱えるパラメータか(フレームレートと AOI の指定は扱わない)
        /// </summary>
        public virtual bool CanSetParameter(uint exposureTime_us, int gain, int binning, ECameraAcquireMode? acqMode = null, double? frameRate = null, CameraAOI aoi = null)
        {
            // Gain and acquisition mode are not checked. Any frame rate is refused, and so is an
            // AOI with UseAOI set.
            return exposureTime_us > 0 && binning > 0 && frameRate == null && (aoi == null || !aoi.UseAOI);
        }

        /// <summary>
        /// ビニングが変わる時はフレームを縮小し、露光時間をトリガに設定する
        /// </summary>
        public void SetParameter(uint exposureTime_us, int gain, int binning)
        {
            lock (this.syncObj)
            {
                if (this.Grabber == null)
                {
                    throw new InvalidOperationException("SetParameter: the camera is closed");
                }
                if (binning != this.binning)
                {
                    this.Grabber.ChangeFrameInfo((uint)binning);
                    this.binning = binning;
                }
                // 周期は露光時間に 1 フレームの転送時間を足した長さ
                uint cycle_us = exposureTime_us + (uint)Math.Max(0, this.Parameter.Camera.Property.FrameTranceferTime_us);
                // A negative FrameTranceferTime_us counts as 0. For example, a 100000 µs exposure
                // with a transfer time of 10000 gives a 110000 µs cycle and a 100000 µs pulse
                // width.
                this.Grabber.SetExternalTriggerParameter(cycle_us, exposureTime_us, this.TriggerLevel);
                this.SetGain(gain);
                // Recorded only after the grabber has accepted the values, so ExposureTime_us
                // keeps its old value if a grabber call throws.
                this.ExposureTime_us = exposureTime_us;
            }
        }

        public void SetParameter(uint exposureTime_us, int gain, int binning, ECameraAcquireMode acqMode, double? frameRate = null, CameraAOI aoi = null)
        {
            if (!this.CanSetParameter(exposureTime_us, gain, binning, acqMode, frameRate, aoi))
            {
                // Every rejection by CanSetParameter is reported against acqMode, whichever
                // argument caused it.
                throw new ArgumentOutOfRangeException(nameof(acqMode), "SetParameter: the camera can't set the parameter");
            }
            this.SetParameter(exposureTime_us, gain, binning);
        }

        /// <summary>冷却を制御しないカメラは NA を返す</summary>
        public virtual void GetTemperatureStatus(ref string statusText, ref ECameraTemperatureStatus status)
        {
            // statusText is left as the caller passed it.
            status = ECameraTemperatureStatus.NA;
        }
        #endregion

        #region IProperty
        /// <summary>
        /// One buffer serves the camera's whole lifetime, and frames from every capture go into it.
        /// </summary>
        public ImageBuffer ImageBuffer { get; } = new ImageBuffer();

        public WaitHandle CaptureIdleEvent => this.captureIdleEvent;

        public WaitHandle ExposureFinishEvent => this.exposureFinishEvent;

        public uint ExposureTime_us { get; private set; }

        /// <summary>
        /// Closed means there is no grabber. CameraLinkCamera.Open relies on this to skip a second
        /// open.
        /// </summary>
        public bool IsClosed => this.Grabber == null;

        /// <summary>機種名と有効画素数</summary>
        public virtual string Information
        {
            get
            {
                var spec = this.Parameter.Camera.Spec;
                // For example, a 2048 by 2048 spec gives the camera name followed by "2048 x
                // 2048".
                return this.Parameter.Camera.Name + " " + spec.EffectiveHorizontalPixels_pixel + " x " + spec.EffectiveVerticalPixels_pixel;
            }
        }

        public virtual double? ActualCoolingTemp_degC => null;

        public virtual double? SettingCoolingTemp_degC => null;

        public virtual double? TempStability_degC => null;
        #endregion

        /// <summary>ゲインを設定する(グラバで設定できない機種は何もしない)</summary>
        protected virtual void SetGain(int gain)
        {
        }

        private void Start(int count)
        {
            lock (this.syncObj)
            {
                if (this.Grabber == null)
                {
                    throw new InvalidOperationException("CaptureStart: the camera is closed");
                }
                if (this.grabbing)
                {
                    throw new InvalidOperationException("CaptureStart: the camera is capturing");
                }
                // Both handles are reset inside the lock before GrabStart, so a signal from the
                // previous capture cannot be taken for this one. Finish sets CloseEnableEvent
                // again.
                this.ImageBuffer.SyncEvents.CloseEnableEvent.Reset();
                this.exposureFinishEvent.Reset();
                this.requestedFrames = count;
                this.capturedFrames = 0;
                // Busy is set before the grabber starts because the completion paths act only on a
                // Busy status.
                this.status = ECameraStatus.Busy;
                this.grabbing = true;
                this.captureIdleEvent.Reset();
                try
                {
                    // Callbacks that take syncObj wait until Start releases it, so frame-end and
                    // grab-end handling see the fully set-up state.
                    this.Grabber.GrabStart((uint)count);
                }
                catch
                {
                    // On failure the capture is ended as Error, which releases waiters on
                    // CaptureIdleEvent before the exception is rethrown.
                    this.grabbing = false;
                    this.Finish(ECameraStatus.Error);
                    throw;
                }
            }
        }

        /// <summary>取り込みを終え、待っている側に知らせる</summary>
        private void Finish(ECameraStatus result)
        {
            // Status is written before the events are set, so a thread woken by them reads the
            // final result.
            this.status = result;
            this.captureIdleEvent.Set();
            this.ImageBuffer.SyncEvents.CloseEnableEvent.Set();
        }

        /// <summary>
        /// グラバのスレッドから呼ばれる
        /// </summary>
        private void OnGrabberEvent(uint ulEvent)
        {
            try
            {
                // Matches exact values, so an event with several bits set fits no case and is
                // ignored.
                switch (ulEvent)
                {
                    case CameraFunction.EVENT_EXPOSURE_END:
                        // Only signals; an exposure end changes no state.
                        this.exposureFinishEvent.Set();
                        break;
                    case CameraFunction.EVENT_FRAME_END:
                        this.OnFrameEnd();
                        break;
                    case CameraFunction.EVENT_GRAB_END:
                        lock (this.syncObj)
                        {
                            // Grab end means the grabber thread has stopped, so a later
                            // CaptureStop skips GrabStop.
                            this.grabbing = false;
                            if (this.status == ECameraStatus.Busy)
                            {
                                // Fewer frames than requested at grab end counts as FrameSkip, for
                                // example 3 of 5. An unlimited capture ends as Idle.
                                this.Finish(this.requestedFrames > 0 && this.capturedFrames < this.requestedFrames ? ECameraStatus.FrameSkip : ECameraStatus.Idle);
                            }
                        }
                        break;
                    case CameraFunction.EVENT_BUFFER_OVERFLOW:
                        // Ends a Busy capture as BufferOverrun. The grabber stays grabbing until
                        // CaptureStop is called.
                        this.FinishWith(ECameraStatus.BufferOverrun);
                        break;
                    case CameraFunction.EVENT_FRAME_TIMEOUT:
                        // Sets the status directly, without the lock and without Finish.
                        // CaptureIdleEvent therefore stays reset, and the Busy checks in later
                        // completion paths no longer match.
                        this.status = ECameraStatus.FrameSkip;
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception from any handler is logged with the event value and ends a Busy
                // capture as Error, instead of propagating into the grabber thread.
                Provider.Current.WriteLog(new HandledException() { Information = "GrabberCamera: grabber event " + ulEvent, InnerException = ex });
                this.FinishWith(ECameraStatus.Error);
            }
        }

        private void OnFrameEnd()
        {
            YCVImage image;
            lock (this.syncObj)
            {
                // A frame that arrives after Close is dropped.
                if (this.Grabber == null)
                {
                    return;
                }
                // 露光終了を通知しないグラバもあるので、転送終了でも露光終了とする
                this.exposureFinishEvent.Set();
                // The image is taken and the grabber's data lock released while syncObj is held,
                // so Close cannot null the grabber between the two calls.
                this.Grabber.LockData(out image);
                this.Grabber.UnLockData();
                this.capturedFrames++;
            }
            // Added outside syncObj, so ImageBuffer.AddImage does not run under the camera's lock.
            this.ImageBuffer.AddImage(image);
            lock (this.syncObj)
            {
                // A counted capture completes on the frame that reaches the count, for example the
                // third of 3. Unlimited captures (requestedFrames 0) never complete here.
                if (this.status == ECameraStatus.Busy && this.requestedFrames > 0 && this.capturedFrames >= this.requestedFrames)
                {
                    // 枚数指定の取り込みはグラバが自分で終える
                    this.grabbing = false;
                    this.Finish(ECameraStatus.Idle);
                }
            }
        }

        /// <summary>
        /// 異常で取り込みを終える(グラバは取り込みスレッドから止められないので、CaptureStop で止める)
        /// </summary>
        private void FinishWith(ECameraStatus result)
        {
            lock (this.syncObj)
            {
                // Only a Busy capture is ended, so a capture already finished by another path
                // keeps its result.
                if (this.status == ECameraStatus.Busy)
                {
                    this.Finish(result);
                }
            }
        }
    }
}
