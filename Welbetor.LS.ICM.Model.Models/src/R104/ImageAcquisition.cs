/*
 * Drives image capture for one channel's camera. BeginSetCameraParameter picks an acquisition
 * mode, applies exposure, gain, binning and optionally frame rate and crop area to the camera
 * through a setter object, and creates a controller for that mode; the public start methods
 * forward to this controller. The ...Org methods wait for the setter, start exposure, then pull
 * frames from the camera's ring buffer. Each frame is handed, with a cloned cursor, to a single
 * background worker that rotates, corrects and stitches it before passing it to the
 * ImageDeliverer. Callers supply field sequencing, stop conditions and light power through public
 * delegates. Transfer failures are logged and, depending on camera status and retry count, may
 * reset the camera and rerun the capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;


using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.ViewModels;

using IF = Welbetor.LS.ICM.FrameWorkService;
using ModelData = Welbetor.LS.ICM.Models.ModelData.Schema;
using Microsoft.VisualBasic.Devices;

using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.ImageLib;
using Welbetor.LS.ICM.ImageLib.ImageProcessing;
using CameraProviderItems = Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using GalaSoft.MvvmLight.Threading;
using Welbetor.LS.ICM.Models.ModelData.Schema;


namespace Welbetor.LS.ICM.Model.Models.R104
{
    public class ImageAcquisition : IDisposable
    {
        /// <summary>
        /// Retry limit: a timeout or frame skip is marked retryable only while retryCount is below
        /// this, so counts 0 to 4 may retry and count 5 is final.
        /// </summary>
        private const int FASTTIME_RETRY_COUNT = 5;

        /// <summary>
        /// Applies one channel's exposure, gain and binning, plus mode, frame rate and crop area
        /// when the camera accepts them. ThreadPoolCallback runs it and then sets the shared done
        /// event that EndSetCameraParameterOrg waits on; Status and AOI are read after that.
        /// </summary>
        private class AcquisitionParamSetter
        {
            private ManualResetEvent doneEvent;
            private ModelData.Channel channel;
            private ECameraStatus status;
            private ECameraAcquireMode? acqmode;
            private double? fps;
            private CameraAOI aoi;

            /// <summary>
            /// Holds the camera status read at the start of Execute. A later failure inside Execute
            /// is logged and does not change it; it stays Error only when GetStatus itself throws.
            /// </summary>
            public ECameraStatus Status
            {
                get { return status; }
                set { status = value; }
            }
            /// <summary>
            /// Holds the crop area only when the extended SetParameter overload was used, otherwise
            /// null; IsCameraCropEnabled of the outer class reads it.
            /// </summary>
            public CameraAOI AOI
            {
                get { return aoi; }
                private set { aoi = value; }
            }

            public AcquisitionParamSetter(
                ModelData.Channel ch,
                ManualResetEvent doneEvent,
                ECameraAcquireMode? acqmode,
                double? fps,
                CameraAOI aoi)
            {
                this.channel = ch;
                this.doneEvent = doneEvent;
                this.acqmode = acqmode;
                this.fps = fps;
                this.aoi = aoi;
            }

            /// <summary>
            /// Matches WaitCallback so it can be queued. The event is set after the status is
            /// stored, so a waiter on doneEvent sees the status from this run.
            /// </summary>
            public void ThreadPoolCallback(object threadContext)
            {
                this.status = this.Execute();
                this.doneEvent.Set();
            }

            private ECameraStatus Execute()
            {
                var camera = this.channel.CameraSetting.Camera;
                ECameraStatus status = ECameraStatus.Error;
                try
                {
                    status = camera.IFunction.GetStatus();
                    // Refuses to change parameters unless the camera reports Idle; the exception
                    // is caught below, so the caller only sees the non-Idle status.
                    if (status != ECameraStatus.Idle)
                    {
                        throw new ImageAcquisitionException("CameraStatus is " + status.ToString(), false, 0);
                    }
                    // Second guard: waits up to TIMEOUT_MS for the capture-idle signal before any
                    // parameter is touched.
                    if (! camera.IProperty.CaptureIdleEvent.WaitOne(TIMEOUT_MS))
                    {
                        throw new ImageAcquisitionException("Timeout: AcquisitionParamSetter: CaptureIdleEvent", false, 0);
                    }

                    // [usec]
                    UInt32 exposureTime = (UInt32)(channel.LightSource.Exposure * 1000);

                    // Set gain
                    int gain = Int32.MinValue;
                    // Exposure is multiplied by 1000 into microseconds, e.g. 12.5 becomes 12500.
                    // Gain comes from the physical value or the index depending on Gain.Type, and
                    // any other type ends the run through the catch below.
                    if (channel.CameraSetting.Gain.Type == ECameraGainType.PhysicalValue)
                    {
                        gain = channel.CameraSetting.Gain.Value;
                    }
                    else if (channel.CameraSetting.Gain.Type == ECameraGainType.Index)
                    {
                        gain = channel.CameraSetting.Gain.Index.Value;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Operation for gain type [" + channel.CameraSetting.Gain.Type.ToString() + "] is not defined.");
                    }


                    // Set binning
                    int binning = channel.CameraSetting.Binning;


                    // Set camera parameter
                    if (camera.IFunction.CanSetParameter(
                        exposureTime,
                        gain,
                        binning,
                        acqmode,
                        fps,
                        aoi) && acqmode.HasValue)
                    {
                        // This branch runs only when the camera accepts the whole parameter set
                        // and a mode was given. Recording the AOI here is what later turns on
                        // camera-crop handling in correction and stitching.
                        AOI = aoi;
                        camera.IFunction.SetParameter(
                            exposureTime,
                            gain,
                            binning,
                            acqmode.Value, 
                            fps,
                            aoi);
                    }
                    else
                    {
                        // This path leaves mode, rate and area as the camera has them; clearing
                        // AOI makes IsCameraCropEnabled false for this run.
                        AOI = null;
                        camera.IFunction.SetParameter(
                            exposureTime,
                            gain,
                            binning);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged; the caller learns of a failure through Status and
                    // the timeouts in EndSetCameraParameterOrg.
                    IF.Provider.Current.WriteLog(new IF.HandledException { Information = "AcquisitionParamSetter Execute", InnerException = ex });
                }
                return status;
            }
        }

        /// <summary>
        /// With the default delegates, a new or reset instance behaves as a single snap: no next
        /// field is allowed, no count is ever enough, and the callbacks do nothing. The bool is
        /// true when asked inside the transfer loop before waiting for a frame, and false after a
        /// frame or field is done.
        /// </summary>
        public Func<bool, bool> CanNextAcquisitionExecuteFunc = (a) => { return false; };
        public bool CanNextAcquisitionExecute(bool beforeAcuisition = false)
        {
            return this.CanNextAcquisitionExecuteFunc(beforeAcuisition);
        }
        /// <summary>
        /// Receives the current ring-buffer queue count and returns true when live capture already
        /// holds enough frames; the transfer loop then stops the camera.
        /// </summary>
        public Func<int, bool> IsEnoughToAcquireed = (a) => { return false; };
        public Action<FootPrintCursor> SetFootPrintCursor = (a) => { };
        /// <summary>
        /// Called with (false, 0) to move on to the next acquisition. After a retried live failure
        /// it gets (true, failCount), where failCount comes from deleting the failed field's index
        /// entries.
        /// </summary>
        public Action<bool, int> ExecuteNextAcquisition = (a, b) => { };
        /// <summary>
        /// OnLightSourcePower and OffLightSourcePower have no default. They must be assigned before
        /// a live run ends or a failure path invokes them.
        /// </summary>
        public Action OnLightSourcePower;
        public Action OffLightSourcePower;


        /// <summary>
        /// Raised when a live transfer starts fresh (not on a resumed rerun) and again by
        /// LiveAcqisitionEnd. ResetSequentialAcquisitionSetting replaces both with no-op handlers,
        /// dropping every subscriber.
        /// </summary>
        public event Action BeginAcqireFieldImage = () => { };
        public event Action EndAcquireFieldImage = () => { };
        public ImageDeliverer Deliverer
        {
            get { return this.deliverer; }
        }

        /// <summary>
        /// Looked up on each use, so it always follows the experiment's current measurement.
        /// </summary>
        private FlatFieldCorrection FlatFieldCorrector
        {
            get { return this.experiment.CurrentMeasurement.FlatFieldCorrector; }
        }
        public StitchHelper Stitcher { get; set; }
        #region field
        readonly ImageDeliverer deliverer;
        readonly MeasurementContextViewModel context;
        readonly Experiment experiment;
        // FPS関連設定
        readonly SettingProvider setting;
        /// <summary>
        /// Shared wait limit in milliseconds for the parameter setter's idle check, the done event
        /// and the capture-idle signal.
        /// </summary>
        public const int TIMEOUT_MS = 10000;
        /// <summary>
        /// Replaced by each BeginSetCameraParameter. EndSetCameraParameter, ExposureStart and
        /// TransferStart forward to it, so BeginSetCameraParameter must have run first.
        /// </summary>
        IAcquisitionControllable controller;
        private EAcquisitionMode acquisitionMode = EAcquisitionMode.Snap;
        public EAcquisitionMode AcquisitionMode
        {
            get { return acquisitionMode; }
            set { acquisitionMode = value; }
        }
        /// <summary>
        /// Class name used as the prefix of this class's log entries.
        /// </summary>
        private string Name
        {
            get { return typeof(ImageAcquisition).Name; }
        }
        /// <summary>
        /// True only when the current protocol has both flat-field correction and geometric
        /// correction switched on.
        /// </summary>
        private bool DoGeometricCorrection
        {
            get { return experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoCorrection && experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoGeometricCorrection; }
        }
        /// <summary>
        /// Set by AcquisitionExit and never cleared in this class. While set,
        /// EndSetCameraParameterOrg accepts a non-Idle status without raising an error or starting
        /// recovery.
        /// </summary>
        private bool isAcquisitionExit = false;
        /// <summary>
        /// Reset by BeginSetCameraParameter and set when the parameter setter finishes;
        /// EndSetCameraParameterOrg waits on it.
        /// </summary>
        private ManualResetEvent doneEvent;
        private AcquisitionParamSetter acqPrmSetter;
        /// <summary>
        /// Set when a failed transfer is rerun. It stops TransferStartOrgCore from raising
        /// BeginAcqireFieldImage again and from using the longer first-live timeout.
        /// </summary>
        private bool isResumed;
        #endregion



        public ImageAcquisition(
            MeasurementContextViewModel context,
            Experiment experiment,
            SettingProvider setting)
        {
            this.context = context;
            this.experiment = experiment;
            this.setting = setting;
            // Stitcher is public and settable. The helper built here is used to derive the live
            // crop area, build stitched images and merge descriptions.
            this.Stitcher = new StitchHelper
            {
                Stitcher = new Stitcher(),
            };
            this.deliverer = new ImageDeliverer(context, experiment, setting);
            // A ManualResetEvent, so it stays signaled after the setter finishes until the next
            // BeginSetCameraParameter resets it.
            this.doneEvent = new ManualResetEvent(false);
        }


        public bool IsAcquisitionExit
        {
            get { return this.isAcquisitionExit; }
        }

        public void AcquisitionExit()
        {
            isAcquisitionExit = true;
        }

        /// <summary>
        /// Returns sequencing to single-snap defaults and clears deliverer parameters.
        /// IsEnoughToAcquireed and the light-source actions are left as they are.
        /// </summary>
        public void ResetSequentialAcquisitionSetting()
        {
            this.CanNextAcquisitionExecuteFunc = (a) => { return false; };
            this.ExecuteNextAcquisition = (a, b) => { };
            this.BeginAcqireFieldImage = () => { };
            this.EndAcquireFieldImage = () => { };
            this.SetFootPrintCursor = (FootPrintCursor f) => { };
            AcquisitionMode = EAcquisitionMode.Snap;
            Deliverer.ResetDelivParam();
        }

        /// <summary>
        /// When flat-field correction can run for this channel, refreshes the corrector's frames
        /// and returns the corrected image. The refresh uses the channel, the current objective
        /// lens, the geometric flag, interpolation and crop state. Otherwise only the dark frame is
        /// refreshed and the input comes back unchanged; either way callers then read
        /// FlatFieldCorrector.DarkImage.
        /// </summary>
        private YCVImage DoImageCorrection(ModelData.Channel channel, YCVImage originalImage)
        {
            if (FlatFieldCorrection.FlatFieldCorrctionCanExecute(
                channel,
                this.experiment.CurrentImagingProtocol.FlatFieldCorrectSetting))
            {
                // 暗補正画像作成
                var setting = this.experiment.CurrentImagingProtocol.FlatFieldCorrectSetting;
                var lens = this.experiment.CurrentMeasurement.ImagingProtocol.SelectedObjectiveLens;
                this.FlatFieldCorrector.UpdateFrame(
                    channel,
                    lens,
                    FlatFieldCorrection.GeometricCorrctionCanExecute(
                    channel,
                    this.experiment.CurrentImagingProtocol.FlatFieldCorrectSetting),
                    setting.PixelInterpolation,
                    IsCameraCropEnabled);
                // 補正適用
                originalImage = FlatFieldCorrector.GetFlatFieldCorrentionImage(originalImage);
            }
            else
            {
                // The dark frame is refreshed on this path too, so a later read of DarkImage
                // matches this channel and crop state.
                FlatFieldCorrector.UpdateDarkFrame(channel, IsCameraCropEnabled);
            }
            return originalImage;
        }

        /// <summary>
        /// Starts a parameter round: resets the done event, picks the mode, builds and runs a
        /// setter, then creates the controller for that mode. With isgetLiveMaxFps the setter runs
        /// on the calling thread in Live mode with a 0.01 frame rate.
        /// </summary>
        public void BeginSetCameraParameter(ModelData.Channel ch, bool isgetLiveMaxFps = false)
        {
            // Reset before the setter runs; otherwise a wait in EndSetCameraParameterOrg could
            // pass on the previous round's signal.
            this.doneEvent.Reset();

            ModelData.R104.TimelapsSetting timeLapse = this.experiment.CurrentImagingProtocol.TimelapsSetting;

            double? fps = null;
            ECameraAcquireMode? acqmode = null;
            CameraAOI aoi = null;

            // Soft focus forces single snaps whatever AcquisitionMode says, but the probe flag
            // below overrides both.
            EAcquisitionMode mode = context.FootPrintCursor.IsSoftFocus ? EAcquisitionMode.Snap : this.AcquisitionMode;

            //get fps using live for just checking fps not for real Acquisition mode
            mode = isgetLiveMaxFps ? EAcquisitionMode.Live : mode;

            switch (mode)
            {
                case EAcquisitionMode.Snap:
                case EAcquisitionMode.SnapLoop:
                    acqmode = ECameraAcquireMode.SingleAcquisition;
                    break;
                case EAcquisitionMode.Live:
                    acqmode = ECameraAcquireMode.Live;
                    // Live frame rate is null when UseFPS is off, 0.01 when probing, and otherwise
                    // the protocol's FPS; e.g. UseFPS on with FPS 20 gives 20.0.
                    fps = timeLapse.UseFPS ? (isgetLiveMaxFps ? 0.01 : (double)timeLapse.FPS) : (double?)null;// shutterSpeedから算出
                    // When trimmed images are saved, the stitcher merges this channel into an
                    // empty description and the camera gets a crop area built from it.
                    if (this.setting.StitchParameter.CanSaveTrimedImage)
                    {
                        var desc = new ImageDescription();
                        this.Stitcher.Merge(desc, ch);
                        aoi = new CameraAOI(desc);
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }
            this.acqPrmSetter = new AcquisitionParamSetter(
                ch,
                this.doneEvent,
                acqmode,
                fps,
                aoi);
            if (!isgetLiveMaxFps)
            {
                // Normal rounds return at once; EndSetCameraParameterOrg later waits for this work
                // item through doneEvent.
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.acqPrmSetter.ThreadPoolCallback));
            }
            else 
            {
                //set the parameter synchroneously
                this.acqPrmSetter.ThreadPoolCallback(null);
            }
            controller = CreateImgAcqChild(this, mode);
        }

        /// <summary>
        /// Snap gets a SingleAcquisition; SnapLoop and Live both get a SequentialAcquisition. Any
        /// other mode throws, as in the switch above.
        /// </summary>
        private static IAcquisitionControllable CreateImgAcqChild(ImageAcquisition parent, EAcquisitionMode mode)
        {
            IAcquisitionControllable controller;
            switch (mode)
            {
                case EAcquisitionMode.Snap:
                    controller = new SingleAcquisition(parent, mode);
                    break;
                case EAcquisitionMode.SnapLoop:
                case EAcquisitionMode.Live:
                    controller = new SequentialAcquisition(parent, mode);
                    break;
                default:
                    throw new NotImplementedException();
            }
            return controller;
        }

        /// <summary>
        /// These three forward to the controller from the last BeginSetCameraParameter, so calling
        /// one first dereferences a null controller.
        /// </summary>
        public void EndSetCameraParameter(ModelData.Channel ch)
        {
            controller.EndSetCameraParameter(ch);
        }
        public void ExposureStart(ModelData.Channel ch, int retryCount = 0)
        {
            controller.ExposureStart(ch, retryCount);
        }

        public void TransferStart(ModelData.Channel ch, int retryCount = 0)
        {
            controller.TransferStart(ch, retryCount);
        }

        /// <summary>
        /// Waits for the setter, checks its status, then waits for capture-idle, each with
        /// TIMEOUT_MS. Only ImageAcquisitionException is handled and logged. If the setter saw a
        /// non-Idle camera and acquisition has not been exited, the camera is reset and a whole new
        /// Begin/End round runs through the controller. Timeouts with an Idle status are only
        /// logged, and other exceptions reach the caller.
        /// </summary>
        public void EndSetCameraParameterOrg(ModelData.Channel ch)
        {
            try
            {
                if (!this.doneEvent.WaitOne(TIMEOUT_MS))
                {
                    throw new ImageAcquisitionException("Timeout: EndSetCameraParameter doneEvent", false, 0);
                }

                if (this.acqPrmSetter.Status != ECameraStatus.Idle
                    && !this.IsAcquisitionExit)
                {
                    throw new ImageAcquisitionException("CameraStatus is " + this.acqPrmSetter.Status.ToString(), false, 0);
                }

                if (!ch.CameraSetting.Camera.IProperty.CaptureIdleEvent.WaitOne(TIMEOUT_MS))
                {
                    throw new ImageAcquisitionException("Timeout: EndSetCameraParameter: CaptureIdleEvent", false, 0);
                }
            }
            catch (ImageAcquisitionException iaex)
            {
                IF.Provider.Current.WriteLog(new IF.HandledException { Information = Name + " EndSetCameraParameter", InnerException = iaex });

                // If the camera is not idle and the acquisition has not exited, the camera is reset
                // and the call to EndSetCameraParameter will be re-attempted.
                if (this.acqPrmSetter.Status != ECameraStatus.Idle && !this.IsAcquisitionExit)
                {
                    this.ResumeCamera(ch.CameraSetting.Camera);
                    this.BeginSetCameraParameter(ch);
                    //After recovery, there will be exception. Make it propagate to the outside side.
                    this.EndSetCameraParameter(ch);
                }
            }
        }

        /// <summary>
        /// Starts capture for the mode, waits for the exposure-finished signal, then traces elapsed
        /// time and frame rate. It returns the same way whether or not the signal arrived.
        /// </summary>
        public void ExposureStartOrg(ModelData.Channel ch, EAcquisitionMode mode)
        {
            ICameraAccessor camera = ch.CameraSetting.Camera;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Exposure wait limit is the exposure time in microseconds divided by 1000, plus 10 s;
            // e.g. 50000 us gives 50 + 10000 = 10050 ms.
            var acqLocker = TimeSpan.FromMilliseconds(camera.IProperty.ExposureTime_us / 1000 + 10 * 1000);
            switch (mode)
            {
                case EAcquisitionMode.Snap:
                    // FPD/CCD画像内部取得開始(次のフレームまで画像取得)
                    camera.IFunction.CaptureStart(1);
                    break;
                case EAcquisitionMode.Live:
                    // FPD/CCD画像内部取得開始
                    camera.IFunction.CaptureStart();
                    break;
                // SnapLoop and any other mode start no capture here and only wait for the exposure
                // event.
                default:
                    break;
            }
            // ExposureFinishEventを待ち続ける。

            string trace = "";

            // A timeout is only traced, not raised; the transfer still runs and has its own
            // timeout.
            if (camera.IProperty.ExposureFinishEvent.WaitOne(acqLocker))
            {
                trace = "ExposureFinish";
            }
            else
            {
                trace = "ExposureTimeout";
            }

            sw.Stop();
            IF.Provider.Current.WriteLog(new IF.TraceLog { Information = Name + " " + trace + " Elapsed " + sw.ElapsedMilliseconds.ToString() + "ms" });

            float fps = 0f;
            // Logs a rate only when the counter reports that one is available.
            if (this.frameRateCounter.CalcFrameRate(out fps))
            {
                IF.Provider.Current.WriteLog(
                    new IF.TraceLog { Information = Name + " " + fps.ToString("0.00") + " FPS" });
            }
        }

        #region SeqAcqisitionStart

        /// <summary>
        /// Runs repeated single-shot fields. Each pass waits for parameters, exposes and transfers
        /// one frame, optionally paces to the FPS limit, and waits until the deliverer allows the
        /// next field. It then asks the owner whether to continue. Trace logging is suppressed for
        /// the whole run and restored in finally, even on exception.
        /// </summary>
        public void SeqAcqisitionStart(ModelData.Channel ch, EAcquisitionMode mode, int retryCount = 0)
        {
            int startTicks = 0;
            var prevtrace = IF.Provider.Current.SuppressesTraceLog;
            try
            {
                // start, stop Live acquisitionの連発はすねここからのlogが消しきれないので消すことでパフォーマンス向上できる。
                IF.Provider.Current.SuppressesTraceLog = true;

                startTicks = Environment.TickCount;
                var loopCount = 0;
                while (true)
                {
                    //snapやlive等, 撮影のmodeによらず, ここでbeginで受信したeventに対しwaitをかける
                    EndSetCameraParameterOrg(ch);
                    ExposureStartOrg(ch, mode);
                    TransferStartOrg(ch, mode, retryCount);
                    ++loopCount;

                    // SOFTFOCUS中にFPS limitterの値を使っても一般的にはOQE/OQ3に与える影響が小さいため、
                    // SOFTFOCUS中でもFPS limitterの値を使う条件に一旦しておく。
                    // LiveでFPS limitの設定をした時にSOFTFOCUSしたら、
                    // トランセファーされる画像数というかindex/reltiveTimeが画面によっては変わってしまうのは副作用か・・・

                    //FPS上限制限中の処理
                    if (setting.System.SequentialAcquisitionParameter.IsFPSLimitterEnabled && this.CanNextAcquisitionExecute(false))
                    {
                        // Pacing target: pass n may not end before n / limit seconds after start.
                        // E.g. loopCount 3, limit 10 and startTicks 1000 give 3 / 10 * 1000 + 1000
                        // = 1300 ticks, polled in 1 ms sleeps. Pacing applies only while another
                        // acquisition is allowed.
                        var targetTime = (int)((double)loopCount / setting.System.SequentialAcquisitionParameter.FpsLimitterSetting * 1000 + startTicks);
                        while (Environment.TickCount <= targetTime)
                        {
                            Thread.Sleep(1);
                        }
                    }

                    //softfocus中の処理
                    deliverer.WaitForNextFieldMeasurementPossible();
                    // Checked after the deliverer wait; when it returns false the loop ends
                    // without calling ExecuteNextAcquisition.
                    if (!this.CanNextAcquisitionExecute(false))
                    {
                        break;
                    }

                    // Prepares the next field before the loop waits for its parameters again.
                    this.ExecuteNextAcquisition(false, 0);
                }
            }
            finally
            {
                IF.Provider.Current.SuppressesTraceLog = prevtrace;
            }
        }

        #endregion

        /// <summary>
        /// One live run: sizes the live queue from memory first, then makes a single
        /// wait-expose-transfer pass. Repeated frames are handled inside TransferStartOrgCore's own
        /// loop.
        /// </summary>
        public void LiveAcqisitionStart(ModelData.Channel ch, EAcquisitionMode mode, int retryCount = 0)
        {
            UpdateMaxLiveQueueCount(ch.CameraSetting);
            var prevtrace = IF.Provider.Current.SuppressesTraceLog;
            try
            {
                // start, stop Live acquisitionの連発はすねここからのlogが消しきれないので消すことでパフォーマンス向上できる。
                IF.Provider.Current.SuppressesTraceLog = true;

                EndSetCameraParameterOrg(ch);
                ExposureStartOrg(ch, mode);
                TransferStartOrg(ch, mode, retryCount);
            }
            finally
            {
                IF.Provider.Current.SuppressesTraceLog = prevtrace;
            }
        }
        
        /// <summary>
        /// Raises EndAcquireFieldImage with trace logging suppressed, pairing with the
        /// BeginAcqireFieldImage raised when a fresh live transfer starts.
        /// </summary>
        public void LiveAcqisitionEnd()
        {
            var prevtrace = IF.Provider.Current.SuppressesTraceLog;
            try
            {
                // start, stop Live acquisitionの連発はすねここからのlogが消しきれないので消すことでパフォーマンス向上できる。
                IF.Provider.Current.SuppressesTraceLog = true;
                EndAcquireFieldImage();
            }
            finally
            {
                IF.Provider.Current.SuppressesTraceLog = prevtrace;
            }
        }


        /// <summary>
        /// Wraps the transfer loop, tracing runs longer than 1 ms, and picks recovery from
        /// ImageAcquisitionException by camera status. BufferOverrun raises an alarm and returns.
        /// Retryable errors stop live capture and rerun the field, and a non-retryable Cancel is
        /// absorbed. Others reset the camera and either rethrow (Live) or rerun the snap.
        /// Exceptions thrown inside that handler skip the general catch of the same try, which
        /// handles every other exception.
        /// </summary>
        public void TransferStartOrg(ModelData.Channel ch, EAcquisitionMode mode, int retryCount)
        {
            ICameraAccessor camera = ch.CameraSetting.Camera;
            try
            {
                var transferLocker = System.Diagnostics.Stopwatch.StartNew();
                TransferStartOrgCore(ch, camera, mode, retryCount);
                transferLocker.Stop();
                if (transferLocker.Elapsed > TimeSpan.FromMilliseconds(1))
                {
                    IF.Provider.Current.WriteLog(new IF.TraceLog { Information = Name + " TransferLoop Elapsed " + transferLocker.ElapsedMilliseconds.ToString() + "ms" });
                }
            }
            catch (ImageAcquisitionException iaex)
            {
                var status = camera.IFunction.GetStatus();
                IF.Provider.Current.WriteLog(new IF.HandledException { Information = string.Format("{0} TransferStart, mode:{1}, status:{2}, retry:{3}", Name, mode, status, iaex.Retry), InnerException = iaex });
                if (status == ECameraStatus.BufferOverrun)
                {
                    IF.Provider.Current.RaiseAlarm(AlarmDefines.BUFFER_OVERRUN);
                }
                // ERROR以外はキャンセルか、状態不明でエラー再開を試みる。ERRORは再開不可。
                // ERRORでなければ状態不明の場合もあるのでdoCameraResetを実行し、OnSoftFocusの再exec（TransferStart）を試みる。
                else if (iaex.Retry)
                {
                    try
                    {
                        ForceStopLiveAcquisition(camera);
                        // ソフトフォーカスが中途で中断されている場合のため、失敗したPositionを消す処理を実行する
                        FootPrintCursor cursor = deliverer.MeasurementContextViewModel.FootPrintCursor.Clone() as FootPrintCursor;
                        var failCount = 0;
                        // The deliverer fills failCount, which is then passed on to
                        // ExecuteNextAcquisition(true, failCount).
                        this.deliverer.DeleteImageIndexElementsOfSpecifiedOneField(cursor, ref failCount);
                        this.deliverer.SetImageDelivForImageWriterDoCancelParam(false);
                        deliverer.MeasurementContextViewModel.FootPrintCursor.InitTToFirst();

                        this.ExecuteNextAcquisition(true, failCount);

                        // Makes the rerun transfer skip BeginAcqireFieldImage and keep the shorter
                        // timeout.
                        this.isResumed = true;
                        this.OnLightSourcePower();
                        var newRetryCount = iaex.RetryCount + 1;
                        // Goes through the controller with RetryCount + 1, so once
                        // FASTTIME_RETRY_COUNT is reached a new failure is no longer retryable.
                        this.ExposureStart(ch, newRetryCount);
                        this.TransferStart(ch, newRetryCount);
                        // Returning here skips the status-based handling below.
                        return;
                    }
                    catch (Exception resumeEx)
                    {
                        // A failed resume clears isResumed, stops live capture again and rethrows,
                        // so the failure reaches the caller.
                        this.isResumed = false;
                        ForceStopLiveAcquisition(camera);
                        Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.TraceLog() { Information = "ResumeException" + resumeEx.Message });
                        throw resumeEx;
                    }
                }
                else if (status != ECameraStatus.Cancel)
                {
                    // Live failures are not rerun on this path: capture is stopped, the camera
                    // reset, and a wrapped error thrown.
                    if (mode == EAcquisitionMode.Live)
                    {
                        ForceStopLiveAcquisition(camera);
                        ResumeCamera(camera);
                        throw this.GetAcquisitionError("Live acquisition error.", iaex);
                    }
                    else
                    {
                        // Non-live recovery reruns the full sequence on the reset camera: apply
                        // parameters, light on for the exposure only, then transfer with the
                        // raised retry count.
                        ResumeCamera(camera);
                        this.isResumed = true;
                        this.BeginSetCameraParameter(ch);
                        this.EndSetCameraParameter(ch);
                        this.OnLightSourcePower();
                        var newRetryCount = iaex.RetryCount + 1;
                        this.ExposureStart(ch, newRetryCount);
                        this.OffLightSourcePower();
                        this.TransferStart(ch, newRetryCount);
                        Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.TraceLog { Information = Name + " " + status.ToString() + " Handler Executed" });
                    }
                }
            }
            catch (Exception ex)
            {
                // For any other failure, live capture is stopped and the light turned off before
                // the wrapped error is thrown.
                Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.HandledException { Information = Name + " TransferStart, mode" + mode.ToString(), InnerException = ex });
                if (mode == EAcquisitionMode.Live)
                {
                    camera.IFunction.CaptureStop();
                    this.OffLightSourcePower();
                }
                throw this.GetAcquisitionError("Acquisition Error.", ex);
            }
        }

        //MAIN
        private void TransferStartOrgCore(
            ModelData.Channel ch,
            ICameraAccessor camera,
            EAcquisitionMode mode,
            int retryCount)
        {
            // The default frame wait is the transfer time in microseconds divided by 1000, plus 10
            // s; a fresh live run adds 30 s instead. E.g. 20000 us gives 10020 ms, or 30020 ms for
            // a fresh live run.
            TimeSpan acqtimeout = TimeSpan.FromMilliseconds(camera.IProperty.FrameTranceferTime_us / 1000 + 10 * 1000);
            if (mode == EAcquisitionMode.Live && !this.isResumed)
            {
                this.BeginAcqireFieldImage();
                acqtimeout = TimeSpan.FromMilliseconds(camera.IProperty.FrameTranceferTime_us / 1000 + 30 * 1000);
            }

            while (true)
            {
                // Cleared once the loop starts, so the next call of this method is treated as
                // fresh unless recovery sets it again.
                isResumed = false;

                //if its Live AcqMode and It Can NextAcq Then Do 
                // If enough data is taken in live acquisition, set move to the next position and prepare new FF. 
                // So it will cause memory shortage, stop to get images.
                if (mode == EAcquisitionMode.Live && (!this.CanNextAcquisitionExecute(true) || IsEnoughToAcquireed(camera.IProperty.ImageBuffer.GetQueueCount())))
                {
                    // Stopping capture does not leave the loop; it still waits for a buffer signal
                    // below.
                    camera.IFunction.CaptureStop();
                }

                //Wait for buffer arrival, in live 
                int signaledNumber = WaitHandle.WaitAny(
                    camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray, acqtimeout);

                // A timeout is retryable only in Live and only while retryCount is below
                // FASTTIME_RETRY_COUNT.
                if (signaledNumber == WaitHandle.WaitTimeout)
                {
                    bool retry = (mode == EAcquisitionMode.Live && retryCount < FASTTIME_RETRY_COUNT);
                    throw new ImageAcquisitionException("TransferTimeout", retry, retryCount);
                }
                else if (signaledNumber == (int)ImageBufferStateNotifaction.CloseEnable)
                {
                    // The CloseEnable signal ends the loop; in Live it also stops capture and
                    // switches the light off.
                    if (mode != EAcquisitionMode.Live)
                    {
                        break;
                    }
                    camera.IFunction.CaptureStop();
                    this.OffLightSourcePower();
                    break;
                }

                int queueCount = camera.IProperty.ImageBuffer.GetQueueCount();

                //if Queue is Empty
                if (queueCount < 1)
                {
                    // An empty queue after a signal is an error for snaps, but in Live it just
                    // means waiting again.
                    if (mode != EAcquisitionMode.Live)
                    {
                        throw new ImageAcquisitionException("QueueCountZero", false, 0);
                    }
                    else
                        continue;
                }
                // Exceeding the limit set by UpdateMaxLiveQueueCount (3 until that runs) throws a
                // plain Exception, handled by the general catch in TransferStartOrg.
                if (queueCount > MaxLiveQueueCount)
                {
                    throw new Exception("Image buffer ( " + MaxLiveQueueCount + " ) is full." + Environment.NewLine +
                                        "If external storage is selected for this image acquisition, it is recommended to change to internal storage.");
                }

                // Records whether the last frame handled led to a further acquisition; only then
                // does the outer loop wait for another frame.
                bool nextAcqIfExecuted = false;
                // Snaps handle the first queued frame and leave. Live handles each queued frame
                // while a next acquisition is allowed, and stops capture at the first frame where
                // it is not.
                for (int i = 0; i < queueCount; ++i)
                {
                    AddImageToProcessingQueue(ch, camera, mode);
                    if (mode == EAcquisitionMode.Live)
                    {
                        //空転していたら,次の理由でFPS LIMITの値に達していないということ．このまま普通にsoftfocusを継続する.
                        if(camera.IFunction.GetStatus() == ECameraStatus.FrameSkip)
                        {
                            // A frame skip reported after queuing the frame aborts the pass, and
                            // is retryable under the same count limit as a timeout.
                            bool retry = retryCount < FASTTIME_RETRY_COUNT;
                            throw new ImageAcquisitionException("FRAMESKIP", retry, retryCount);
                        }
                        if (this.CanNextAcquisitionExecute(false))
                        {
                            // Next captureStart in Sequential Acquisition
                            this.ExecuteNextAcquisition(false, 0);
                            nextAcqIfExecuted = true;
                            continue;
                        }
                        else
                        {
                            camera.IFunction.CaptureStop();
                        }
                    }
                    nextAcqIfExecuted = false;
                    break;
                }
                // E.g. in Live with 3 queued frames and the next acquisition allowed each time,
                // three frames go to the worker and ExecuteNextAcquisition is called three times.
                // The loop then waits for more.
                if (!nextAcqIfExecuted)
                {
                    break;
                }
            }
        }



        /// <summary>
        /// Ring-buffer count a transfer may reach before it fails.
        /// </summary>
        private int MaxLiveQueueCount
        {
            get { return maxLiveQueueCount; }
            set { maxLiveQueueCount = value; }
        }
        private int maxLiveQueueCount = DEFAULT_MAX_LIVE_QUEUE_COUNT;

        // Channel CAM毎にリングバッファキューの上限値が違うのでChannelが指定されていない場合は固定で値を設定する
        private const double memoryRatioOfUsingLiveBuffer = 0.8;        // 80%
        private const int DEFAULT_MAX_LIVE_QUEUE_COUNT = 3;            //Max to prevent memory exhaustion
        private const int DEFAULT_MAX_WRITER_QUEUE_COUNT = 3;         //Max to prevent memory exhaustion
        /// <summary>
        /// Forces a garbage collection as configured, asks the deliverer for its UI capacity, and
        /// sets the live queue limit to three times that capacity with a floor of 3. It also gives
        /// the deliverer's writer a record count derived from free memory.
        /// </summary>
        private void UpdateMaxLiveQueueCount(ModelData.CameraSetting aqs)
        {
            var beforeGB = GC.GetTotalMemory(false) / (1024 * 1024 * 1024d);
            var limitQueueMsg = ReleaseMemory(aqs, setting.System.SequentialAcquisitionParameter.FastTimeGCMode);
            var afterGB = GC.GetTotalMemory(false) / (1024 * 1024 * 1024d);
            IF.Provider.Current.WriteLog(new IF.TraceLog { Information = string.Format("{0} before:{1}GB, after:{2}GB",
                limitQueueMsg, beforeGB, afterGB) });

            int cap = Deliverer.SetUIDelivParam(aqs);
          
            var header = this.experiment.CurrentImagingProtocol;

            // The size of one frame uses the first enabled channel's bit depth, while the camera
            // setting comes from the argument.
            var memSizeAboutSingleImage_byte = EstimateIndexCalculater.GetImageDataSize_byte(
                aqs, IsCameraCropEnabled, header.EnabledChannels.First().ViewSetting.BitDepth);

            var oneKB_Byte = Math.Pow(2, 10);

            // The 102400 KB fallback is kept when ComputerInfo cannot be read.
            const double defaultGB_inKB = 102400;
            var useDefaultMemSize_KB = defaultGB_inKB; // [KB]

            var error = true;
            try
            {
                var computerInfo = new ComputerInfo();
                // AvailablePhysicalMemory is in bytes, so dividing by 1024 gives KB.
                useDefaultMemSize_KB = computerInfo.AvailablePhysicalMemory / 1024d;//[Byte] -> [KB]
                error = false;
            }
            catch (Exception ex)
            {
                IF.Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.HandledException { Information = MethodBase.GetCurrentMethod().Name, InnerException = ex });
            }

            if (error)
            {
                IF.Provider.Current.WriteLog(new IF.TraceLog { Information = MethodBase.GetCurrentMethod().Name + " use default memory size " + defaultGB_inKB + "KB" });
            }

            // maximum size of virtual address space in a 32-bit process is (2 GiB), literally 0x80000000 bytes.
            if (!Environment.Is64BitProcess)
            {
                // In a 32-bit process the budget is capped at 2 GB (2 * 1024 * 1024 = 2097152 KB)
                // minus this process's private bytes in KB. E.g. 1572864 KB private leaves 524288
                // KB.
                double twoGB_inKB = 2 * oneKB_Byte * oneKB_Byte;
                double currentProcessCommittedMemSize_KB = Process.GetCurrentProcess().PrivateMemorySize64 / oneKB_Byte;
                double availableVirtualAddrSize_KB = twoGB_inKB - currentProcessCommittedMemSize_KB;
                useDefaultMemSize_KB = (useDefaultMemSize_KB < availableVirtualAddrSize_KB) ? useDefaultMemSize_KB : availableVirtualAddrSize_KB;
            }

            // [kB]
            int deliveranceLayerCount_currentMachine = (int)(useDefaultMemSize_KB * memoryRatioOfUsingLiveBuffer / (memSizeAboutSingleImage_byte / Math.Pow(2, 10)));

            // E.g. cap 2 gives max(6, 3) = 6 live slots, and cap 0 gives the floor of 3.
            int supplementQueueCount = Math.Max(cap * 3, DEFAULT_MAX_LIVE_QUEUE_COUNT);
            this.MaxLiveQueueCount = supplementQueueCount;
            IF.Provider.Current.WriteLog(new IF.TraceLog
            {
                Information = "Update MaxLiveQueueCount: " + this.MaxLiveQueueCount
                    + ", AvailableMemory: " + useDefaultMemSize_KB + "KB"
                });

            // The writer count is the number of frames fitting in 80 % of the budget, minus the
            // live slots, at least 3. E.g. 8388608 KB * 0.8 / 8192 KB per frame truncates to 819,
            // and 819 - 6 = 813.
            var sts = Math.Max(deliveranceLayerCount_currentMachine - supplementQueueCount, 3); //1001a point
            this.Deliverer.SetImageDelivForImageWriterRecParam(sts);
        }

        private string ReleaseMemory(ModelData.CameraSetting aqs, FastTimeGCMode mode)
        {
            // FastTimeGCMode.None returns before any collection runs.
            if (mode == FastTimeGCMode.None)
            {
                return "No Action";
            }

            Func<string> op = new Func<string>(() => { return "No Action"; });
            if (mode == FastTimeGCMode.NormalCollection)
            {
                op = new Func<string>(ReleaseMemoryNormalGC);
            }
            else if (mode == FastTimeGCMode.LOHCompaction)
            {
                op = new Func<string>(ReleaseMemoryLOHCompaction);
            }
            else if (mode == FastTimeGCMode.Default)
            {
                // Default uses a normal collection for the one camera product named here and LOH
                // compaction for every other camera.
                if (aqs.CameraConnectionInfo.ProductName == CameraProviderItems.CameraName.ALLIED2X.ToString())
                {
                    op = new Func<string>(ReleaseMemoryNormalGC);
                }
                else
                {
                    op = new Func<string>(ReleaseMemoryLOHCompaction);
                }
            }
            return op();
        }

        /// <summary>
        /// Collect, wait for finalizers, collect again, so objects released by finalizers are
        /// reclaimed in the second pass.
        /// </summary>
        private string ReleaseMemoryNormalGC()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return "Force Normal GC";
        }

        /// <summary>
        /// CompactOnce reverts to Default after the next blocking full collection. It is set again
        /// so the second collection also compacts the large object heap.
        /// </summary>
        private string ReleaseMemoryLOHCompaction()
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            return "Force LOHCompaction GC";
        }

        /// <summary>
        /// CalcFrameRate is called on it once per exposure in ExposureStartOrg.
        /// </summary>
        private FrameRateCounter frameRateCounter = new FrameRateCounter();

        #region ProccesingWorker

        /// <summary>
        /// Created lazily on first access, including from Dispose, with hooks that trace enqueue
        /// and completion waits longer than 1 ms.
        /// </summary>
        BlockingTaskWorker proccesingWorker = null;
        BlockingTaskWorker ProccesingWorker
        {
            get
            {
                if (proccesingWorker == null)
                {
                    proccesingWorker = new BlockingTaskWorker(1)
                    {
                        Name = "ProccesingWorker"
                    };
                    proccesingWorker.WaitCompleted = (span) =>
                    {
                        if (span > TimeSpan.FromMilliseconds(1))
                        {
                            LogHelper.WriteTotalMillisecondsToTraceLog(Name, this.proccesingWorker.Name + " Wait Completion Elapsed", span, true);
                        }
                    };
                    proccesingWorker.EnqueueCompleted = (span) =>
                    {
                        if (span > TimeSpan.FromMilliseconds(1))
                        {
                            LogHelper.WriteTotalMillisecondsToTraceLog(Name, this.proccesingWorker.Name + " Wait Enqueue Elapsed", span, true);
                        }
                    };
                }
                return proccesingWorker;
            }
        }

        /// <summary>
        /// Called before each enqueue and after each wait on the worker, so whatever PopException
        /// reports from earlier tasks is checked on the calling thread at those points.
        /// </summary>
        void ThrowWorkerException()
        {
            ProccesingWorker.PopException();
        }

        #endregion

        /// <summary>
        /// Disposes the worker, creating it if it was never used, and then the deliverer.
        /// </summary>
        public void Dispose()
        {
            ProccesingWorker.Dispose();
            this.Deliverer.Dispose();
        }

        #region WaitTaskCompletion

        /// <summary>
        /// The public overloads differ only in the wait mode and post-process they pass; each
        /// defaults to UI_Analyzer_Writer.
        /// </summary>
        public void WaitTaskCompletion()
        {
            WaitTaskCompletion(ImageDeliverer.EWaitTaskMode.UI_Analyzer_Writer, null);
        }
        public void WaitTaskCompletionForSoftFocus(
            ImageDeliverer.EWaitTaskMode mode = ImageDeliverer.EWaitTaskMode.UI_Analyzer_Writer)
        {
            WaitTaskCompletion(mode, null);
        }

        public void WaitTaskCompletion(
            Action<BlockingTaskWorkerCompletionEventArg> postProcess)
        {
            WaitTaskCompletion(ImageDeliverer.EWaitTaskMode.UI_Analyzer_Writer, postProcess);
        }

        private void WaitTaskCompletion(
            ImageDeliverer.EWaitTaskMode mode = ImageDeliverer.EWaitTaskMode.UI_Analyzer_Writer,
            Action<BlockingTaskWorkerCompletionEventArg> postProcess = null)
        {
            // The processing worker drains first, so every frame it still holds has reached the
            // deliverer. Its pending exception is checked next, and only then are the deliverer's
            // own queues awaited.
            ProccesingWorker.WaitTaskCompletion();
            ThrowWorkerException();
            deliverer.WaitTaskCompletion(mode, postProcess);
        }

        #endregion

        #region AddImageToQueue

        /// <summary>
        /// Takes the frame off the camera buffer on the transfer thread and leaves all processing
        /// to the worker. The cursor is cloned so later moves for the next field do not change the
        /// position tagged to this frame. The clone is queued for alignment in arrival order.
        /// </summary>
        private void AddImageToProcessingQueue(ModelData.Channel ch, ICameraAccessor camera, EAcquisitionMode mode)
        {
            YCVImage image = camera.IProperty.ImageBuffer.GetImage();
            FootPrintCursor cursor = this.deliverer.MeasurementContextViewModel.FootPrintCursor.Clone() as FootPrintCursor;
            SetFootPrintCursor(cursor);
            deliverer.alignmentQueue.Enqueue(cursor);
            ThrowWorkerException();
            ProccesingWorker.EnqueueTask(() =>
            {
                DoProcessingWork(image, ch, cursor, mode);
            });
        }

        /// <summary>
        /// Order: stop capture, light off, drop buffered frames, tell the writer to cancel, then
        /// wait for the worker and the deliverer to finish.
        /// </summary>
        private void ForceStopLiveAcquisition(ICameraAccessor camera)
        {
            camera.IFunction.CaptureStop();
            this.OffLightSourcePower();
            camera.IProperty.ImageBuffer.Clear();
            this.deliverer.SetImageDelivForImageWriterDoCancelParam(flg: true);
            this.WaitTaskCompletion();
        }

        /// <summary>
        /// A RiseErrorException passes through unchanged. Anything else is wrapped with the
        /// message, plus a newline and the inner message when it has one, keeping the original as
        /// InnerException.
        /// </summary>
        private Exception GetAcquisitionError(string message, Exception ex)
        {
            if (ex is Welbetor.LS.ICM.FrameWorkService.RiseErrorException)
            {
                return ex;
            }

            StringBuilder errorMessage = new StringBuilder();
            errorMessage.Append(message);
            if (!string.IsNullOrEmpty(ex.Message))
            {
                errorMessage.AppendLine();
                errorMessage.Append(ex.Message);
            }
            return new Exception(errorMessage.ToString(), ex);
        }

        /// <summary>
        /// Runs on the processing worker. Live frames go out raw for view, and rotation and
        /// correction are deferred to actions on the writer package. Snap frames are rotated,
        /// corrected and optionally stitched here before both packages go out. The elapsed time is
        /// traced either way.
        /// </summary>
        private void DoProcessingWork(
            YCVImage originalImage,
            ModelData.Channel ch,
            FootPrintCursor cursor,
            EAcquisitionMode acqMode)
        {
            Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

            if (acqMode == EAcquisitionMode.Live)
            {
                #region Light

                cursor.IsLiveAcquisition = true;
                // 回転・補正処理
                Action<DelivererDataPackage> action = (DelivererDataPackage p) =>
                {
                    p.Image.RotateFlip(ChannelCamportInfoWrap.GetCamPortImageRotation(ch).ToRotateFlipType());
                    p.Image = DoImageCorrection(ch, p.Image);
                    p.DarkImage = FlatFieldCorrector.DarkImage;
                    p.IsRotateAndCorrectionCompleted = true;
                };

                DelivererDataPackage package = new DelivererDataPackage(0)
                {
                    Image = originalImage,
                };
                // The writer package carries both deferred steps; v, w, i and d are supplied by
                // the deliverer when trimming runs.
                DelivererDataPackage packageForWriter = new DelivererDataPackage(2)//REF STCH
                {
                    Image = originalImage,
                    DoRotateAndCorrection = action,
                    IsRotateAndCorrectionCompleted = false,
                    DoTrimming = (v, w, i, d) =>
                    {
                        // min starts at the top of the ushort range and max at zero, so the first
                        // pixel replaces both.
                        Action<YCVImage> stataticalCalculator = (img) =>
                        {
                            ushort min = 65535, max = 0;
                            ImageHistogramMaker.CalcMinMax(img.data, 0, img.data.Length, ref min, ref max);
                            img.Description.MinIntensity = (int)min;
                            img.Description.MaxIntensity = (int)max;
                        };
                        bool isCorrectionInserted = false;
                        // The w package is trimmed at most once. When stitching runs for it with v
                        // present, the same call fills v as well, which isCorrectionInserted
                        // records.
                        if (w.IsTrimmingCompleted == false)
                        {
                            if (setting.StitchParameter.IsStitchEnabled && !IsCameraCropEnabled)
                            {
                                SetCorrectionImages(v, w, i, d, ch, this.setting.StitchParameter.CanSaveTrimedImage);
                                isCorrectionInserted = v != null;
                            }
                            stataticalCalculator(w.Image);
                            w.IsTrimmingCompleted = true;
                        }

                        // v may be null. When it is set and not yet trimmed, it is stitched only
                        // if the call above did not already do it, and its min and max are then
                        // computed.
                        if (v != null)
                        {
                            if (v.IsTrimmingCompleted == false)
                            {
                                if (!isCorrectionInserted && setting.StitchParameter.IsStitchEnabled && !IsCameraCropEnabled)
                                {
                                    SetCorrectionImages(v, w, i, d, ch, this.setting.StitchParameter.CanSaveTrimedImage);
                                }
                                stataticalCalculator(v.Image);
                                w.IsTrimmingCompleted = true;
                            }
                        }
                    },
                    IsTrimmingCompleted = false,
                };
                package.IsTrimmingCompleted = false;

                deliverer.DeliverNewImage(package, packageForWriter, cursor);

                #endregion
            }
            else
            {
                #region Snap

                // Snap path: rotate by the camera-port setting, apply flat-field correction, then
                // read the dark image that correction just refreshed.
                originalImage.RotateFlip(ChannelCamportInfoWrap.GetCamPortImageRotation(ch).ToRotateFlipType());
                // About Images
                // OQ3 ViewImgのstitchエラーを取りあえず解消しておく

                originalImage = DoImageCorrection(ch, originalImage);
                YCVImage darkImage = FlatFieldCorrector.DarkImage;

                // Both packages start with the same corrected image and dark image; stitching may
                // replace them with stitched copies.
                DelivererDataPackage packageForView = new DelivererDataPackage(0)
                {
                    Image = originalImage,
                    DarkImage = darkImage,
                };
                DelivererDataPackage packageForWriter = new DelivererDataPackage(0)
                {
                    Image = originalImage,
                    DarkImage = darkImage,
                };

                //create both
                if (setting.StitchParameter.IsStitchEnabled && !IsCameraCropEnabled)
                {
                    // The view package is non-null here, so it always gets the stitched images.
                    // The writer package gets them only when CanSaveTrimedImage is on.
                    SetCorrectionImages(
                        packageForView, packageForWriter, originalImage, darkImage, ch, setting.StitchParameter.CanSaveTrimedImage);
                }

                deliverer.DeliverNewImage(packageForView, packageForWriter, cursor);

                #endregion
            }

            clock.Stop();
            IF.Provider.Current.WriteLog(new IF.TraceLog { Information = Name + " Image Processing Elapsed " + clock.ElapsedMilliseconds.ToString() + "ms" });
        }

        /// <summary>
        /// Reads the setter from the last BeginSetCameraParameter, so that call must have run
        /// before any correction or stitching.
        /// </summary>
        private bool IsCameraCropEnabled
        {
            get
            {
                return (acqPrmSetter.AOI != null && acqPrmSetter.AOI.UseAOI);
            }
        }

        /// <summary>
        /// Builds one stitched image and dark image and shares them between the view package and,
        /// when enabled, the writer package. With no view package and writer stitching off, only
        /// the writer image's description is merged with the channel's stitch data.
        /// </summary>
        private void SetCorrectionImages(
            DelivererDataPackage imageForView, DelivererDataPackage imageForWriter,
            YCVImage originalImage, YCVImage originalDarkImage, ModelData.Channel ch, bool isSerectStitchedWriterImageEnable)
        {
            if (imageForView != null || isSerectStitchedWriterImageEnable)
            {
                YCVImage stitchedDarkImage = null;
                var stitchedImage = CreateStitchedImageAndDarkImage(
                    originalImage, originalDarkImage, ch, out stitchedDarkImage);

                if (imageForView != null)
                {
                    imageForView.Image = stitchedImage;
                    imageForView.DarkImage = stitchedDarkImage;
                }
                if (isSerectStitchedWriterImageEnable)
                {
                    imageForWriter.Image = stitchedImage;
                    imageForWriter.DarkImage = stitchedDarkImage;
                }
            }
            else
            {
                Stitcher.Merge(imageForWriter.Image.Description, ch);
            }
        }

        private YCVImage CreateStitchedImageAndDarkImage(
            YCVImage originalImage,
            YCVImage originalDarkImage,
            ModelData.Channel ch,
            out YCVImage stitchedDarkImage)
        {
            var stitchedImage = Stitcher.CreateStitchedImage(originalImage, ch);
            // Without a dark image the stitched dark image is null.
            if (originalDarkImage != null)
            {
                stitchedDarkImage = Stitcher.CreateStitchedImage(originalDarkImage, ch);
                return stitchedImage;
            }
            stitchedDarkImage = null;
            return stitchedImage;

        }
        /// <summary>
        /// Recovery order: close every camera, abort the device interface, clear the aborted flag,
        /// reset this camera, then reassign cameras to channels.
        /// </summary>
        private void ResumeCamera(ICameraAccessor camera)
        {
            CameraAssignManager.Current.CloseAllCamera();
            CameraAssignManager.Current.AbortDeviceInterface(false);
            CameraAssignManager.Current.IsAborted = false;
            camera.IFunction.Reset();
            CameraAssignManager.Current.AssignCameraToEachChannel();
        }
        #endregion


        /// <summary>
        /// Copies calibration files into the current measurement's recording folder under
        /// Calibration. It returns the source paths of the light and dark files, keyed by channel
        /// number. Channels come from cloned main and sub-item lists: light files for enabled
        /// Image-method channels, dark images for all enabled channels.
        /// </summary>
        public void CopyFlatFieldCorrectionImagesToCurrentRecordingItemsFolder(DirectoryInfo srcDir, out Dictionary<int, string> darkPathResult, out Dictionary<int, string> shadingPathResult)
        {
            darkPathResult = new Dictionary<int, string>();
            shadingPathResult = new Dictionary<int, string>();
            // Any exception, including a duplicate channel number passed to Add, ends the method
            // silently. Files are copied only after both dictionaries are filled, so an earlier
            // exception copies nothing.
            try
            {
                Measurement m = this.experiment.CurrentMeasurement;
                DirectoryInfo dst = new DirectoryInfo(Path.Combine(
                    this.experiment.CurrentMeasurement.RecordingItemsFolderName,
                    "Calibration"));


                if (!dst.Exists)
                {
                    dst.Create();
                }

                var chs = new List<ModelData.Channel>();

                // Main
                foreach (var ch in m.ImagingProtocol.Protocol.ChannelList)
                {
                    chs.Add((ModelData.Channel)ch.Clone());
                }
                foreach (var item in m.ImagingProtocol.Protocol.SubItemList)
                {
                    foreach (var ch in item.Channels)
                    {
                        chs.Add((ModelData.Channel)ch.Clone());
                    }
                }
                // Distinct groups shading entries by channel number and dark entries by
                // ChQueryForDark's hash and Equals, so matching settings yield one file.
                var chsShading = chs.Where(ch => ch.IsEnabled && ch.Method == ModelData.MethodType.Image).Select(ch => new ChQueryForLight { Channel = ch }).Distinct().ToList();
                var chsDark = chs.Where(ch => ch.IsEnabled).Select(ch => new ChQueryForDark { Channel = ch }).Distinct().ToList();

                var copyFiles = new List<FileInfo>();
                foreach (var c in chsShading)
                {
                    var info = this.FlatFieldCorrector.CreateLightImageFileInfo(c.Channel, this.experiment.CurrentMeasurement.ImagingProtocol.Protocol.ObjectiveList[c.Channel.ObjectiveIndex]);
                    copyFiles.Add(info);
                    // The recorded path is the source file's, not the copy's.
                    shadingPathResult.Add(c.Channel.Number, info.FullName);
                }

                foreach (var c in chsDark)
                {
                    YCVImage dark = this.FlatFieldCorrector.UpdateDarkImage(c.Channel, false);
                    // Channels whose dark image comes back null get no dark entry.
                    if (dark != null)
                    {
                        string path = dark.Description.FileNameFullPath;
                        copyFiles.Add(new FileInfo(path));
                        darkPathResult.Add(c.Channel.Number, path);
                    }
                }

                foreach (var f in copyFiles)
                {
                    // Missing files are skipped; existing copies in the destination are
                    // overwritten.
                    if (f.Exists)
                    {
                        f.CopyTo(Path.Combine(dst.FullName, f.Name), true);
                    }
                }
            }
            catch
            {
                // nop
            }

        }

        /// <summary>
        /// Equality key for light files: two entries match when their channels have the same
        /// Number, and the hash uses Number alone.
        /// </summary>
        private class ChQueryForLight : IEquatable<ChQueryForLight>
        {
            public ModelData.Channel Channel { get; set; }

            public bool Equals(ChQueryForLight other)
            {
                if (other == null) return false;

                if (this == other) return true;

                // ホワイトバランス設定による光量のちがい。現在光量設定項目が存在しないため未対応
                if (Channel.Number == other.Channel.Number) return true;

                return false;
            }

            public override int GetHashCode()
            {
                return Channel.Number.GetHashCode();
            }
        }

        /// <summary>
        /// Equality key for dark files: entries match when exposures are equal, gain text is equal
        /// and this entry's binning is 1. The hash XORs the exposure, gain and binning hashes.
        /// Distinct calls Equals only on entries whose hashes match.
        /// </summary>
        private class ChQueryForDark : IEquatable<ChQueryForDark>
        {
            public ModelData.Channel Channel { get; set; }

            public bool Equals(ChQueryForDark other)
            {
                if (other == null) return false;

                if (this == other) return true;

                if (Channel.LightSource.Exposure == other.Channel.LightSource.Exposure &&
                    Channel.CameraSetting.Gain.ToString() == other.Channel.CameraSetting.Gain.ToString() &&
                    Channel.CameraSetting.Binning == 1)
                {
                    return true;
                }

                return false;
            }

            public override int GetHashCode()
            {
                int exposure = Channel.LightSource.Exposure.GetHashCode();
                int cameStg = Channel.CameraSetting.Gain.GetHashCode();
                int binning = Channel.CameraSetting.Binning.GetHashCode();
                return exposure ^ cameStg ^ binning;
            }
        }
    }
}
