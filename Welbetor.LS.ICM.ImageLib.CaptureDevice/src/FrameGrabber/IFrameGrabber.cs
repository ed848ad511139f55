using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber
{
    /// <summary>
    /// フレームグラバ(取り込みボード・カメラ SDK)の操作
    /// </summary>
    interface IFrameGrabber
    {
        /// <summary>デバイスを閉じる</summary>
        void Close();

        /// <summary>露光のトリガ(周期・露光時間[us]・極性)を設定する</summary>
        void SetExternalTriggerParameter(uint ulExpCycle, uint ulExposure, int level);

        /// <summary>フレームを 1/reductionRatio に縮小する(ビニング)</summary>
        void ChangeFrameInfo(uint reductionRatio);

        /// <summary>inputNumber 枚の取り込みを始める(0 なら止めるまで)</summary>
        void GrabStart(uint inputNumber);

        /// <summary>止めるまでの取り込みを始める</summary>
        void GrabStart();

        /// <summary>取り込みを止める</summary>
        void GrabStop();

        /// <summary>フレームの高さ</summary>
        int FrameHeight { get; }

        /// <summary>フレームの幅</summary>
        int FrameWidth { get; }

        /// <summary>取り込みのイベントを受け取る処理を登録する</summary>
        void RegistCallback(CameraFunction.CallBackDelegate fEventFunc);

        /// <summary>最新のフレームを画像にする</summary>
        void LockData(out YCVImage image);

        /// <summary>フレームのロックを解除する</summary>
        void UnLockData();

        /// <summary>取り込みを一時停止する</summary>
        void SuspendCapturing();

        /// <summary>取り込みを再開する</summary>
        void ResumeCapturing();

        /// <summary>1 フレームを待つ時間</summary>
        int GrabTimeOut_ms { get; set; }
    }
}
