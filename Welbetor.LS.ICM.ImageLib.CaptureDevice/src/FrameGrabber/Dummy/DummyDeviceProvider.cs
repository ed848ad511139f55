/*
 * Creates a new DummyDevice from the given parameters on every call and returns it as an
 * IFrameGrabber.
 */
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dummy
{
    /// <summary>
    /// デバイスの無いグラバ(ダミー)を生成する
    /// </summary>
    internal static class DummyDeviceProvider
    {
        /// <summary>パラメータの仕様の大きさのフレームを作るグラバを生成する</summary>
        public static IFrameGrabber CreateDevice(CameraParameter param)
        {
            return new DummyDevice(param);
        }
    }
}
