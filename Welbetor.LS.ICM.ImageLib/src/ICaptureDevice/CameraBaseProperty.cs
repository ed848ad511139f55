/*
 * Holds camera attributes read from the settings file. Unset entries keep their initializers
 * (binning 1, 16-bit depth, optical zoom 1.0) or the type default of zero, null, false or
 * FixedCapture. The dummy grabber takes its bit depth, black level and transfer time from here.
 * CameraAccessor falls back to the black level, flags and dark offset type when no live camera is
 * wrapped.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラの属性(機種の既定値、設定ファイルで変更できる値)
    /// </summary>
    public class CameraBaseProperty : ElementsConvertible
    {
        /// <summary>
        /// 要素から生成する(要素が無ければ既定値のまま)
        /// </summary>
        public static CameraBaseProperty GetInstance(XElement element, XNamespace nn)
        {
            // Filling the properties from the element is left to the inherited CreateFromElement,
            // and only the element is handed over.
            return CreateFromElement<CameraBaseProperty>(element);
        }

        /// <summary>ビニングの既定値</summary>
        public int Binning { get; set; } = 1;

        /// <summary>1 フレームの転送時間</summary>
        public int FrameTranceferTime_us { get; set; }

        /// <summary>画素のビット数</summary>
        public int BitDepth { get; set; } = 16;

        /// <summary>光学系の倍率(画素サイズを割る)</summary>
        public decimal OpticalZooms { get; set; } = 1.0m;

        /// <summary>暗画像取得の露光時間</summary>
        public int ExposureTimesForDarkFrameAcquisition_ms { get; set; }

        /// <summary>暗画像を取得するゲイン(GainIndex の機種)</summary>
        public int[] GainValueForDarkFrameAcquisition_percent { get; set; }

        /// <summary>暗画像を取得するゲイン(GainSelect の機種)</summary>
        public string[] GainSelectForDarkFrameAcquisition_percent { get; set; }

        /// <summary>黒レベル</summary>
        public int DarkCharge_ADU { get; set; }

        /// <summary>フラットフィールド補正に使える上限値</summary>
        public int ThreshLimitForFlatFieldCalibration_ADU { get; set; }

        /// <summary>タイムラプス中、間欠なしで露出や増幅を切り替えるか</summary>
        public bool IsFastTimelaps { get; set; }

        /// <summary>フレームレート指定が無効か</summary>
        public bool IsFPSSettingDisabled { get; set; }

        /// <summary>電源を切る前にセンサーとの接続を切るか</summary>
        public bool IsDisconnectAtPowerOff { get; set; }

        /// <summary>暗画像オフセットの取り方</summary>
        public DarkOffsetType DarkOffsetType { get; set; }
    }
}
