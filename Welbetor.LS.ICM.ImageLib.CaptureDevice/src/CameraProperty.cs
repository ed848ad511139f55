/*
 * Combines the model camera's live state, read through IProperty, with specification values read
 * from the CameraParameter on every access, so a replaced Spec or Property shows at once. It also
 * holds the parameter and the IFunction that CameraFunction forwards to.
 */
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// カメラの状態(機種のカメラ)と仕様(カメラパラメータ)をまとめて上位に見せる
    /// </summary>
    public class CameraProperty : ICameraProperty
    {
        private readonly IProperty property;

        /// <summary>コンストラクタ</summary>
        /// <param name="param">カメラパラメータ</param>
        /// <param name="iF">機種のカメラの操作</param>
        /// <param name="iP">機種のカメラの状態</param>
        public CameraProperty(CameraParameter param, IFunction iF, IProperty iP)
        {
            this.Parameter = param;
            this.Function = iF;
            this.property = iP;
        }

        /// <summary>カメラパラメータ</summary>
        internal CameraParameter Parameter { get; }

        /// <summary>機種のカメラの操作</summary>
        internal IFunction Function { get; }

#pragma warning disable 1591
        public ImageBuffer ImageBuffer => this.property.ImageBuffer;
        public WaitHandle CaptureIdleEvent => this.property.CaptureIdleEvent;
        public WaitHandle ExposureFinishEvent => this.property.ExposureFinishEvent;
        public uint ExposureTime_us => this.property.ExposureTime_us;
        public bool IsClosed => this.property.IsClosed;
        public string Information => this.property.Information;
        public double? ActualCoolingTemp_degC => this.property.ActualCoolingTemp_degC;
        public double? SettingCoolingTemp_degC => this.property.SettingCoolingTemp_degC;
        public double? TempStability_degC => this.property.TempStability_degC;

        /// <summary>
        /// Can be null when the specification lists no binnings, in which case CameraFunction
        /// allows only binning 1.
        /// </summary>
        public int[] AvailableBinnings => this.Parameter.Camera.Spec.AvailableBinnings;
        /// <summary>
        /// Builds a new dictionary on each read, keyed by list position: labels Low and High give 0
        /// to Low and 1 to High. A null list gives an empty dictionary. Repeated labels are kept
        /// because the keys are indexes.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, string> AvailableGainDetails =>
            (this.Parameter.Camera.Spec.AvailableGainDetails ?? new string[0]).Select((label, index) => new { label, index }).ToDictionary(g => g.index, g => g.label);
        public int FrameTranceferTime_us => this.Parameter.Camera.Property.FrameTranceferTime_us;
        public int ThreshLimitForFlatFieldCalibration_ADU => this.Parameter.Camera.Property.ThreshLimitForFlatFieldCalibration_ADU;
        /// <summary>
        /// Returned in milliseconds as stored. InitialParameterSequence converts the same field to
        /// microseconds.
        /// </summary>
        public int ExposureTimeForDarkFrameAcquisition_ms => this.Parameter.Camera.Property.ExposureTimesForDarkFrameAcquisition_ms;
        public int[] GainForDarkFrameAcquisition_percent => this.Parameter.Camera.Property.GainValueForDarkFrameAcquisition_percent;
#pragma warning restore 1591
    }
}
