namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラ機種ごとの操作(CameraFactory が生成する各カメラが実装する)
    /// </summary>
    public interface IFunction
    {
        /// <summary>カメラを開く</summary>
        void Open();

        /// <summary>カメラを閉じる</summary>
        void Close();

        /// <summary>カメラの状態</summary>
        ECameraStatus GetStatus();

        /// <summary>ライブ(停止されるまで)の取り込みを始める</summary>
        void CaptureStart();

        /// <summary>count 枚の取り込みを始める</summary>
        void CaptureStart(int count);

        /// <summary>取り込みを止める</summary>
        void CaptureStop();

        /// <summary>パラメータを設定できるか</summary>
        bool CanSetParameter(uint exposureTime_us, int gain, int binning, ECameraAcquireMode? acqMode = null, double? frameRate = null, CameraAOI aoi = null);

        /// <summary>露光時間・ゲイン・ビニングを設定する</summary>
        void SetParameter(uint exposureTime_us, int gain, int binning);

        /// <summary>取り込みモード・フレームレート・AOI も設定する</summary>
        void SetParameter(uint exposureTime_us, int gain, int binning, ECameraAcquireMode acqMode, double? frameRate = null, CameraAOI aoi = null);

        /// <summary>冷却の状態</summary>
        void GetTemperatureStatus(ref string statusText, ref ECameraTemperatureStatus status);
    }

    /// <summary>
    /// カメラの操作(上位が使う)
    /// </summary>
    public interface ICameraFunction : IFunction
    {
        /// <summary>カメラを生成し直す(全ての機能を初期化する)</summary>
        CameraAccessor Reset();
    }
}
