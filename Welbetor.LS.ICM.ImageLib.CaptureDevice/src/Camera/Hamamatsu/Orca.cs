/*
 * Reads the ORCA's cooling state through DCAM properties and passes gain to DCAM, both only while
 * the open grabber is a DcamGrabber. The creator classes fill in fixed specification and property
 * defaults for a square sensor, build the camera and register InitialParameterSequence. That
 * sequence applies the dark-frame exposure time and the configured binning on every open. The two
 * concrete creators differ only in pixel count and frame transfer time.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Hamamatsu
{
    /// <summary>
    /// ORCA(sCMOS、DCAM で取り込む)
    /// 冷却温度・冷却の状態は DCAM のプロパティで読み、ゲインは DCAM に渡す(閉じている時は読まない)
    /// </summary>
    public class Orca : GrabberCamera
    {
        /// <summary>コンストラクタ</summary>
        public Orca(CameraParameter param)
            : base(param)
        {
        }

        /// <summary>
        /// Null when the camera is closed or the grabber is not a DcamGrabber. The temperature
        /// properties then return null and SetGain does nothing.
        /// </summary>
        private DcamGrabber Dcam => this.Grabber as DcamGrabber;

        /// <summary>センサーの温度</summary>
        public override double? ActualCoolingTemp_degC => this.Dcam?.GetPropertyValue(DCAMIDPROP.SENSORTEMPERATURE);

        /// <summary>センサーの目標温度</summary>
        public override double? SettingCoolingTemp_degC => this.Dcam?.GetPropertyValue(DCAMIDPROP.SENSORTEMPERATURETARGET);

        /// <summary>冷却の状態の名前(冷却していなければ NotControlling、閉じていれば NA)</summary>
        public override void GetTemperatureStatus(ref string statusText, ref ECameraTemperatureStatus status)
        {
            var dcam = this.Dcam;
            if (dcam == null)
            {
                base.GetTemperatureStatus(ref statusText, ref status);
                return;
            }
            // The property value is cast to int and then to the cooler enum, whose name becomes
            // statusText.
            var cooler = (DCAMPROP.SENSORCOOLERSTATUS)(int)dcam.GetPropertyValue(DCAMIDPROP.SENSORCOOLERSTATUS);
            statusText = cooler.ToString();
            // Only NONE and OFF change status; any other cooler state leaves status as the caller
            // passed it.
            if (cooler == DCAMPROP.SENSORCOOLERSTATUS.NONE || cooler == DCAMPROP.SENSORCOOLERSTATUS.OFF)
            {
                status = ECameraTemperatureStatus.NotControlling;
            }
        }

        /// <summary>ゲインを DCAM に渡す</summary>
        protected override void SetGain(int gain)
        {
            this.Dcam?.SetGain(gain);
        }
    }

    /// <summary>
    /// ORCA の生成
    /// 機種の既定の仕様・属性を設定してカメラを生成し、開く度に既定のビニングと露光時間を設定させる
    /// </summary>
    public abstract class OrcaCameraCreator : ICameraCrator
    {
        /// <summary>有効画素数(正方形)</summary>
        protected abstract int EffectivePixels_pixel { get; }

        /// <summary>1 フレームの転送時間</summary>
        protected abstract int FrameTranceferTime_us { get; }

        /// <summary>カメラを生成する</summary>
        public void Create(CameraParameter param, out IFunction camFunc, out IProperty camProp, ref List<ICameraSequenceMethod> sequenceMethods)
        {
            // Spec and SpecDefault are given the same new object, replacing whatever the parameter
            // held, before the camera is constructed. Both axes use EffectivePixels_pixel, for
            // example 2048 x 2048 for the Flash4.0 V2 creator.
            param.Camera.Spec = param.Camera.SpecDefault = new CameraBaseSpecification()
            {
                EffectiveHorizontalPixels_pixel = this.EffectivePixels_pixel,
                EffectiveVerticalPixels_pixel = this.EffectivePixels_pixel,
                HorizonalCellSize_um = 6.5m,
                VerticalCellSize_um = 6.5m,
                GainType = CameraParameter.ECameraGainType.GainIndex,
                AvailableBinnings = new int[] { 1, 2, 4 }
            };

            // FrameTranceferTime_us set here is the value GrabberCamera.SetParameter adds to the
            // exposure for the trigger cycle, for example 10000 µs for the Flash4.0 V2 creator.
            param.Camera.Property = param.Camera.PropertyDefault = new CameraBaseProperty()
            {
                Binning = 1,
                FrameTranceferTime_us = this.FrameTranceferTime_us,
                BitDepth = 16,
                OpticalZooms = 1.0m,
                ExposureTimesForDarkFrameAcquisition_ms = 100,
                GainValueForDarkFrameAcquisition_percent = new int[] { 0 },
                DarkCharge_ADU = 100,
                ThreshLimitForFlatFieldCalibration_ADU = 10000
            };

            // The same object serves as both the operation interface and the state interface.
            var camera = new Orca(param);
            camFunc = camera;
            camProp = camera;
            // sequenceMethods is appended to, not replaced, with one sequence added per Create
            // call.
            sequenceMethods.Add(new InitialParameterSequence(param));
        }
    }

    /// <summary>ORCA-Flash4.0 V2 の生成</summary>
    public class OrcaFlash4_CameraCreator : OrcaCameraCreator
    {
        /// <summary>有効画素数</summary>
        protected override int EffectivePixels_pixel => 2048;

        /// <summary>1 フレームの転送時間</summary>
        protected override int FrameTranceferTime_us => 10000;
    }

    /// <summary>ORCA-Fusion の生成</summary>
    public class OrcaFusion_CameraCreator : OrcaCameraCreator
    {
        /// <summary>有効画素数</summary>
        protected override int EffectivePixels_pixel => 2304;

        /// <summary>1 フレームの転送時間</summary>
        protected override int FrameTranceferTime_us => 11200;
    }

    /// <summary>
    /// カメラを開く度に、カメラ設定ファイルのビニングと暗画像の露光時間を設定する
    /// </summary>
    public class InitialParameterSequence : ICameraSequenceMethod
    {
        private readonly CameraParameter param;

        /// <summary>コンストラクタ</summary>
        public InitialParameterSequence(CameraParameter param)
        {
            this.param = param;
        }

        /// <summary>開く度</summary>
        public RequestTiming Timing => RequestTiming.EachOpen;

        /// <summary>設定する</summary>
        public void Exec(CameraAccessor accessor)
        {
            var property = this.param.Camera.Property;
            // Milliseconds become microseconds after the uint cast, so the default of 100 ms gives
            // 100000 µs, set with gain 0 and the Property's binning. Property is read at each
            // Exec, so later changes to it are used.
            accessor.IFunction.SetParameter((uint)property.ExposureTimesForDarkFrameAcquisition_ms * 1000, 0, property.Binning);
        }
    }
}
