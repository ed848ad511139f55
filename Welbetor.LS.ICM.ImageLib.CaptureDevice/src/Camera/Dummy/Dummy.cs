/*
 * Camera without hardware whose gain acts only when the grabber is a DummyDevice, where gain
 * becomes a pixel scale in percent.
 */
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dummy;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Dummy
{
    /// <summary>
    /// デバイスの無いカメラ
    /// カメラ設定ファイルの仕様の大きさの画像を、設定した露光時間・ゲイン・ビニングで作る(グラバはパラメータのもの、通常は Nodevice)
    /// </summary>
    public class Dummy : GrabberCamera
    {
        /// <summary>コンストラクタ</summary>
        public Dummy(CameraParameter param)
            : base(param)
        {
        }

        /// <summary>ゲインは画素値の倍率[%](0 以下は 100%)</summary>
        protected override void SetGain(int gain)
        {
            if (this.Grabber is DummyDevice device)
            {
                // Gain of zero or less falls back to 100, so gain 0 gives 100% and gain 150 gives
                // 150%. With any other grabber the call does nothing.
                device.Gain_percent = gain > 0 ? gain : 100;
            }
        }
    }
}
