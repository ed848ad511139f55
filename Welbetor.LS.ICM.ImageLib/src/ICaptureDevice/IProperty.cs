using System.Threading;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラ機種ごとの状態(CameraFactory が生成する各カメラが実装する)
    /// </summary>
    public interface IProperty
    {
        /// <summary>取り込んだ画像</summary>
        ImageBuffer ImageBuffer { get; }

        /// <summary>取り込んでいない間シグナル状態になる</summary>
        WaitHandle CaptureIdleEvent { get; }

        /// <summary>1 フレームの露光が終わるとシグナル状態になる</summary>
        WaitHandle ExposureFinishEvent { get; }

        /// <summary>設定されている露光時間</summary>
        uint ExposureTime_us { get; }

        /// <summary>閉じているか</summary>
        bool IsClosed { get; }

        /// <summary>機種・撮像素子などの情報</summary>
        string Information { get; }

        /// <summary>冷却温度(取得できなければ null)</summary>
        double? ActualCoolingTemp_degC { get; }

        /// <summary>冷却温度の設定値(取得できなければ null)</summary>
        double? SettingCoolingTemp_degC { get; }

        /// <summary>冷却温度の安定幅(取得できなければ null)</summary>
        double? TempStability_degC { get; }
    }

    /// <summary>
    /// カメラの状態と仕様(上位が使う)
    /// </summary>
    public interface ICameraProperty : IProperty
    {
        /// <summary>設定可能なビニング</summary>
        int[] AvailableBinnings { get; }

        /// <summary>選択式ゲインの選択肢(番号と表示名)</summary>
        System.Collections.Generic.Dictionary<int, string> AvailableGainDetails { get; }

        /// <summary>1 フレームの転送時間</summary>
        int FrameTranceferTime_us { get; }

        /// <summary>フラットフィールド補正に使える上限値</summary>
        int ThreshLimitForFlatFieldCalibration_ADU { get; }

        /// <summary>暗画像取得の露光時間</summary>
        int ExposureTimeForDarkFrameAcquisition_ms { get; }

        /// <summary>暗画像を取得するゲイン</summary>
        int[] GainForDarkFrameAcquisition_percent { get; }
    }
}
