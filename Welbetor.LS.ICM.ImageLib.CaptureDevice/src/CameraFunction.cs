/*
 * Forwards camera operations to the model's IFunction held by a CameraProperty, adding a check of
 * the binning against the specification before parameters are set. Reset rebuilds the camera
 * through CameraProvider from the same parameter. It also defines the grabber callback signature
 * and the event codes that GrabberCamera.OnGrabberEvent switches on.
 */
using System;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// カメラの操作を上位に見せる
    /// 機種のカメラに渡す前にビニングを仕様と照合し、リセットは CameraProvider で生成し直す
    /// </summary>
    public class CameraFunction : ICameraFunction
    {
        /// <summary>
        /// グラバから取り込みのイベントを受け取る処理
        /// </summary>
        /// <param name="ulEvent">EVENT_* の値</param>
        public delegate void CallBackDelegate(uint ulEvent);

        /// <summary>1 フレームの露光が終わった</summary>
        public const uint EVENT_EXPOSURE_END = 0x1;
        /// <summary>1 フレームの転送が終わった(画像を取り出せる)</summary>
        public const uint EVENT_FRAME_END = 0x2;
        /// <summary>取り込みが終わった</summary>
        public const uint EVENT_GRAB_END = 0x4;
        /// <summary>グラバのバッファが溢れた</summary>
        public const uint EVENT_BUFFER_OVERFLOW = 0x40000000;
        /// <summary>フレームが届かなかった</summary>
        public const uint EVENT_FRAME_TIMEOUT = 0x80000000;

        /// <summary>
        /// Supplies both the model camera's operations and the parameter; Function is read through
        /// it on every call.
        /// </summary>
        private readonly CameraProperty property;

        /// <summary>コンストラクタ</summary>
        public CameraFunction(CameraProperty property)
        {
            this.property = property;
        }

        private IFunction Function => this.property.Function;

#pragma warning disable 1591
        public void Open() => this.Function.Open();
        public void Close() => this.Function.Close();
        public ECameraStatus GetStatus() => this.Function.GetStatus();
        public void CaptureStart() => this.Function.CaptureStart();
        public void CaptureStart(int count) => this.Function.CaptureStart(count);
        public void CaptureStop() => this.Function.CaptureStop();

        public bool CanSetParameter(uint exposureTime_us, int gain, int binning, ECameraAcquireMode? acqMode = null, double? frameRate = null, CameraAOI aoi = null)
        {
            // An unsupported binning is refused here before the model camera is asked.
            return this.IsAvailableBinning(binning) && this.Function.CanSetParameter(exposureTime_us, gain, binning, acqMode, frameRate, aoi);
        }

        public void SetParameter(uint exposureTime_us, int gain, int binning)
        {
            // Throws before the model camera is touched, so an unsupported binning changes
            // nothing.
            this.CheckBinning(binning);
            this.Function.SetParameter(exposureTime_us, gain, binning);
        }

        public void SetParameter(uint exposureTime_us, int gain, int binning, ECameraAcquireMode acqMode, double? frameRate = null, CameraAOI aoi = null)
        {
            this.CheckBinning(binning);
            this.Function.SetParameter(exposureTime_us, gain, binning, acqMode, frameRate, aoi);
        }

        public void GetTemperatureStatus(ref string statusText, ref ECameraTemperatureStatus status) => this.Function.GetTemperatureStatus(ref statusText, ref status);
#pragma warning restore 1591

        /// <summary>
        /// カメラを生成し直す(CameraProvider に登録されたカメラも置き換わる)
        /// </summary>
        public CameraAccessor Reset()
        {
            // Returns the new accessor. This object still refers to its original CameraProperty.
            return CameraProvider.Instace.ResetCamera(this.property.Parameter);
        }

        private bool IsAvailableBinning(int binning)
        {
            // Without a binning list only 1 is allowed. With {1, 2, 4}, 2 passes and 3 fails.
            return this.property.AvailableBinnings?.Contains(binning) ?? binning == 1;
        }

        private void CheckBinning(int binning)
        {
            if (!this.IsAvailableBinning(binning))
            {
                throw new ArgumentOutOfRangeException(nameof(binning), binning, "the camera does not support the binning");
            }
        }
    }
}
