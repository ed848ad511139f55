/*
 * Adapts one DCAM camera, identified by the Guid from DcamWrapper.Open, to IFrameGrabber by
 * passing almost every operation to DcamWrapper on channel 0. The constructor opens the camera,
 * registers OnChannelEvent for exposure-end and frame-end events, and sizes an unmanaged frame
 * buffer. GrabStart picks the internal trigger for continuous capture, or the software trigger for
 * a counted run; in the counted case OnChannelEvent starts another one-frame grab at each frame
 * end until remainingFrames runs out. LockData copies the latest frame into frameBuffer and then
 * into an image, so frameBuffer is reallocated whenever the size changes.
 */
using System;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// DCAM のカメラ 1 台(チャンネル 0)のグラバ
    /// 枚数指定の取り込みはソフトウェアトリガで 1 枚ずつ、ライブは内部トリガで取り込む
    /// </summary>
    internal class DcamGrabber : IFrameGrabber
    {
        private const int CHANNEL = 0;

        /// <summary>
        /// Filled by Open and used as the key for every DcamWrapper call.
        /// </summary>
        private Guid deviceID;
        private readonly CommonItem item = new CommonItem();
        private readonly CallBackDelegate channelCallback;
        private CameraFunction.CallBackDelegate callback;
        /// <summary>
        /// Starts as Software, so SetAcquireMode sends nothing to the camera until a continuous
        /// GrabStart asks for Internal.
        /// </summary>
        private ECameraAcquireMode acquireMode = ECameraAcquireMode.Software;
        private IntPtr frameBuffer = IntPtr.Zero;
        /// <summary>
        /// Frames still to be taken in a counted run. OnChannelEvent counts it down at each frame
        /// end, and GrabStop zeroes it.
        /// </summary>
        private int remainingFrames;
        /// <summary>
        /// Cached only for the getter, which returns 0 until the setter has been used.
        /// </summary>
        private int grabTimeOut_ms;

        /// <summary>
        /// パラメータの機種情報に一致するカメラを開く
        /// </summary>
        internal DcamGrabber(CameraParameter param)
        {
            // A nonzero result means no camera matched the model information.
            if (DcamWrapper.Open(param.Grabber.Dcam.information, ref this.deviceID) != 0)
            {
                throw new ArgumentOutOfRangeException("can't find" + param.Grabber.Name + param.Grabber.Dcam.information + "device");
            }
            // Open でバッファを確保して取り込みを始めたので、LockData が読むバッファの番号の順を先頭から作る
            DcamWrapper.ResetBufferQueue(this.deviceID);
            this.item.FlipRotateType = param.ImageRotation.ToRotateFlipType();
            // デリゲートはフィールドで保持し、取り込みスレッドから呼ばれる間は回収されないようにする
            this.channelCallback = this.OnChannelEvent;
            DcamWrapper.RegistCallback(this.deviceID, CHANNEL, (uint)(DCAM_EVENT.DCAM_EVENT_VVALIDBEGIN | DCAM_EVENT.DCAM_EVENT_FRAMEEND), this.channelCallback);
            this.RefleshFrameInfo();
            this.item.frameWidthDefault = this.item.frameWidth;
            this.item.frameHeightDefault = this.item.frameHeight;
        }

        public int FrameHeight => this.item.frameHeight;

        public int FrameWidth => this.item.frameWidth;

        public int GrabTimeOut_ms
        {
            get { return this.grabTimeOut_ms; }
            set
            {
                this.grabTimeOut_ms = value;
                // Every set is also passed to the wrapper for channel 0.
                DcamWrapper.SetGrabTimeOut(this.deviceID, CHANNEL, value);
            }
        }

        public void Close()
        {
            // The channel is closed before the frame buffer is freed.
            DcamWrapper.Close(this.deviceID, CHANNEL);
            this.FreeFrameBuffer();
        }

        /// <summary>露光時間[us]を設定する(DCAM は周期と極性を使わない)</summary>
        public void SetExternalTriggerParameter(uint ulExpCycle, uint ulExposure, int level)
        {
            // Converts microseconds to seconds; for example 20000 becomes 0.02.
            DcamWrapper.SetExposureTime(this.deviceID, ulExposure / 1000000.0);
        }

        public void ChangeFrameInfo(uint reductionRatio)
        {
            // The refresh reads the new data size and reallocates frameBuffer to match it.
            DcamWrapper.SetBinning(this.deviceID, (int)reductionRatio);
            this.RefleshFrameInfo();
        }

        public void GrabStart()
        {
            this.GrabStart(0);
        }

        public void GrabStart(uint inputNumber)
        {
            // GrabStart(3) sets the count to 3 and fires one frame. At each frame end the count
            // drops to 2, then 1, with another frame started each time, and stops at 0, giving
            // three frames in all.
            this.remainingFrames = (int)inputNumber;
            this.SetAcquireMode(inputNumber == 0 ? ECameraAcquireMode.Internal : ECameraAcquireMode.Software);
            int result = inputNumber == 0
                ? DcamWrapper.GrabStart(this.deviceID, CHANNEL)
                : DcamWrapper.GrabStart(this.deviceID, CHANNEL, 1);
            // Here 1 means success, unlike Open, where 0 means success.
            if (result != 1)
            {
                throw new InvalidOperationException("DcamGrabStart: " + inputNumber);
            }
        }

        public void GrabStop()
        {
            // Zeroed first, so a frame end that arrives during the stop decrements to -1 and does
            // not start another grab.
            this.remainingFrames = 0;
            DcamWrapper.GrabStop(this.deviceID, CHANNEL);
        }

        public void RegistCallback(CameraFunction.CallBackDelegate fEventFunc)
        {
            this.callback = fEventFunc;
        }

        public void LockData(out YCVImage image)
        {
            DCAMBUF_FRAME frame;
            DcamWrapper.GetLatestFrame(this.deviceID, CHANNEL, out frame);
            // The buffer pointer, size and row pitch are overwritten so the copy lands in
            // frameBuffer. A row is width times 2 bytes; for example 2048 pixels make 4096 bytes.
            frame.buf = this.frameBuffer;
            frame.width = this.item.frameWidth;
            frame.height = this.item.frameHeight;
            frame.rowbytes = this.item.frameWidth * sizeof(ushort);
            // CopyData reports success as 1.
            if (DcamWrapper.CopyData(this.deviceID, ref frame) != 1)
            {
                throw new InvalidOperationException("DcamLockData: dcambuf_copyframe failed");
            }
            // The image is built from frameBuffer, so UnLockData has nothing to release.
            this.item.ImageCopy(this.frameBuffer, out image);
        }

        public void UnLockData()
        {
        }

        /// <summary>カメラのプロパティの値(温度など)</summary>
        internal double GetPropertyValue(DCAMIDPROP property)
        {
            // Returns whatever the wrapper writes into value, which starts at 0.
            double value = 0;
            DcamWrapper.GetPropertyValue(this.deviceID, property, ref value);
            return value;
        }

        /// <summary>ゲインを設定する</summary>
        internal void SetGain(int gain)
        {
            DcamWrapper.SetGain(this.deviceID, CHANNEL, gain);
        }

        public void SuspendCapturing()
        {
            DcamWrapper.SuspendCapturing(this.deviceID, CHANNEL);
        }

        public void ResumeCapturing()
        {
            DcamWrapper.ResumeCapturing(this.deviceID, CHANNEL);
        }

        /// <summary>
        /// トリガモードが変わる時だけ設定し、取り込みスレッドを作り直させる
        /// </summary>
        private void SetAcquireMode(ECameraAcquireMode mode)
        {
            // Nothing is sent when the mode is unchanged, so consecutive counted runs do not reset
            // the channel.
            if (mode != this.acquireMode)
            {
                DcamWrapper.SetAcquireMode(this.deviceID, mode);
                DcamWrapper.ResumeCapturing(this.deviceID, CHANNEL);
                this.acquireMode = mode;
            }
        }

        /// <summary>
        /// チャンネルはフレーム転送終了を 2 でも DCAM_EVENT_FRAMEEND でも知らせるので、2 に揃えて渡す。
        /// ソフトウェアトリガは 1 回で 1 枚なので、指定枚数に達するまでフレーム毎にトリガし直す
        /// </summary>
        private void OnChannelEvent(uint ulEvent)
        {
            // The value 0x10 is turned into EVENT_FRAME_END; 0x1 and every other value are passed
            // on unchanged.
            ulEvent = ulEvent == (uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND ? CameraFunction.EVENT_FRAME_END : ulEvent;
            // The caller's callback runs before any next software-triggered frame is started.
            this.callback?.Invoke(ulEvent);
            // Thanks to short-circuit evaluation, the count is decremented only at a frame end in
            // software mode, so exposure-end events never use up frames.
            if (ulEvent == CameraFunction.EVENT_FRAME_END && this.acquireMode == ECameraAcquireMode.Software && --this.remainingFrames > 0)
            {
                DcamWrapper.GrabStart(this.deviceID, CHANNEL, 1);
            }
        }

        private void RefleshFrameInfo()
        {
            var size = new DCAM_SIZE();
            // The data size is read in pixels.
            DcamWrapper.GetDataSize(this.deviceID, ref size);
            this.item.frameWidth = size.cx;
            this.item.frameHeight = size.cy;
            this.item.frameBitPerPix = 16;
            this.FreeFrameBuffer();
            // Allocates width times height times 2 bytes; for example 2048 by 2048 gives 8,388,608
            // bytes. The old buffer is freed first.
            this.frameBuffer = Marshal.AllocHGlobal(size.cx * size.cy * sizeof(ushort));
        }

        private void FreeFrameBuffer()
        {
            // Because the pointer is zeroed after freeing, Close and later refreshes can each call
            // this without freeing the same block twice.
            if (this.frameBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.frameBuffer);
                this.frameBuffer = IntPtr.Zero;
            }
        }
    }
}
